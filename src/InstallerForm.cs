/*
 * Builds a Windows Forms setup window where the user picks a target folder, then installs or
 * updates, uninstalls, or launches the application through InstallerOperations. Each action reads
 * the install folder text box, trimmed, as its only path input, and that box's TextChanged event
 * re-evaluates which buttons are enabled. RefreshState redraws the payload source, the status
 * summary and the buttons, and runs after install and uninstall so the window reflects the
 * folder's current state. Install and uninstall wrap themselves in SetBusyState, whose isBusy flag
 * stops RefreshButtons from re-enabling buttons until the action ends.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MDKTrackerSetup;

/// <summary>
/// The three action buttons are kept as fields because SetBusyState and RefreshButtons toggle them
/// long after construction.
/// </summary>
internal sealed class InstallerForm : Form
{
    private readonly TextBox sourceDirectoryTextBox;
    private readonly TextBox installDirectoryTextBox;
    private readonly CheckBox desktopShortcutCheckBox;
    private readonly CheckBox startMenuShortcutCheckBox;
    private readonly TextBox statusTextBox;
    private readonly Button installButton;
    private readonly Button uninstallButton;
    private readonly Button launchButton;

    /// <summary>
    /// True while an install or uninstall runs; RefreshButtons checks it first, so RefreshState
    /// calls and text edits during the action leave the buttons disabled.
    /// </summary>
    private bool isBusy;

    public InstallerForm()
    {
        Text = "MDK Tracker Setup";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(760, 520);
        Size = new Size(760, 520);
        TryApplyApplicationIcon();

        var mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            Padding = new Padding(18),
            AutoSize = false
        };
        // Three columns: field labels size to content, the middle column takes all spare width,
        // and the right column fits the Yenile and Sec buttons.
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Row 5, the status box, is the only percentage row, so it absorbs all extra height on
        // resize while the other six rows size to their content.
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var titleLabel = new Label
        {
            Text = "MDK Tracker Setup",
            AutoSize = true,
            Font = new Font(Font.FontFamily, 16f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 8)
        };
        mainLayout.Controls.Add(titleLabel, 0, 0);
        mainLayout.SetColumnSpan(titleLabel, 3);

        var descriptionLabel = new Label
        {
            Text = "C# tabanli installer, MDKTracker.exe ve MDKTrackerHook.dll dosyalarini secilen klasore kurar.",
            AutoSize = true,
            MaximumSize = new Size(680, 0),
            Margin = new Padding(0, 0, 0, 18)
        };
        mainLayout.Controls.Add(descriptionLabel, 0, 1);
        mainLayout.SetColumnSpan(descriptionLabel, 3);

        mainLayout.Controls.Add(CreateFieldLabel("Payload"), 0, 2);
        sourceDirectoryTextBox = CreateReadOnlyTextBox();
        mainLayout.Controls.Add(sourceDirectoryTextBox, 1, 2);
        var refreshButton = new Button { Text = "Yenile", AutoSize = true, Margin = new Padding(8, 0, 0, 8) };
        // Yenile re-runs RefreshState so the payload and status text pick up changes made outside
        // the window.
        refreshButton.Click += (_, _) => RefreshState();
        mainLayout.Controls.Add(refreshButton, 2, 2);

        mainLayout.Controls.Add(CreateFieldLabel("Kurulum klasoru"), 0, 3);
        installDirectoryTextBox = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8) };
        // Editing the path only re-checks the buttons, so Kaldir and Uygulamayi Ac follow whether
        // the typed folder holds an install; the status text is rebuilt only by RefreshState.
        installDirectoryTextBox.TextChanged += (_, _) => RefreshButtons();
        mainLayout.Controls.Add(installDirectoryTextBox, 1, 3);
        var browseButton = new Button { Text = "Sec...", AutoSize = true, Margin = new Padding(8, 0, 0, 8) };
        browseButton.Click += (_, _) => BrowseInstallDirectory();
        mainLayout.Controls.Add(browseButton, 2, 3);

        var optionsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 10)
        };
        desktopShortcutCheckBox = new CheckBox
        {
            Text = "Masaustu kisayolu",
            AutoSize = true,
            Checked = true,
            Margin = new Padding(0, 0, 18, 0)
        };
        optionsPanel.Controls.Add(desktopShortcutCheckBox);
        startMenuShortcutCheckBox = new CheckBox
        {
            Text = "Start menu kisayolu",
            AutoSize = true,
            Checked = true
        };
        optionsPanel.Controls.Add(startMenuShortcutCheckBox);
        // The checkbox row starts in column 1 so it lines up under the text boxes, spanning the
        // two right columns.
        mainLayout.Controls.Add(optionsPanel, 1, 4);
        mainLayout.SetColumnSpan(optionsPanel, 2);

        statusTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = SystemColors.Window,
            Margin = new Padding(0, 4, 0, 12)
        };
        mainLayout.Controls.Add(statusTextBox, 0, 5);
        mainLayout.SetColumnSpan(statusTextBox, 3);

        // Right-to-left flow puts the first added button, install, at the far right, with
        // uninstall and launch following leftward.
        var buttonsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true
        };
        installButton = new Button
        {
            Text = "Kur / Guncelle",
            AutoSize = true,
            Padding = new Padding(12, 4, 12, 4)
        };
        installButton.Click += (_, _) => InstallOrUpdate();
        buttonsPanel.Controls.Add(installButton);
        uninstallButton = new Button
        {
            Text = "Kaldir",
            AutoSize = true,
            Padding = new Padding(12, 4, 12, 4)
        };
        uninstallButton.Click += (_, _) => Uninstall();
        buttonsPanel.Controls.Add(uninstallButton);
        launchButton = new Button
        {
            Text = "Uygulamayi Ac",
            AutoSize = true,
            Padding = new Padding(12, 4, 12, 4)
        };
        launchButton.Click += (_, _) => LaunchApplication();
        buttonsPanel.Controls.Add(launchButton);
        mainLayout.Controls.Add(buttonsPanel, 0, 6);
        mainLayout.SetColumnSpan(buttonsPanel, 3);

        Controls.Add(mainLayout);

        // Assigned only after all buttons exist, because setting Text raises TextChanged and
        // RefreshButtons would otherwise touch null fields; RefreshState then fills the payload
        // and status boxes.
        installDirectoryTextBox.Text = InstallerOperations.GetDefaultInstallDirectory();
        RefreshState();
    }

    /// <summary>
    /// Reuses the icon associated with the running executable; the extracted icon is disposed by
    /// the using, so a clone is assigned, and any failure leaves the default form icon in place.
    /// </summary>
    private void TryApplyApplicationIcon()
    {
        try
        {
            using Icon? icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (icon is not null)
            {
                Icon = (Icon)icon.Clone();
            }
        }
        catch
        {
        }
    }

    private static Label CreateFieldLabel(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 4, 12, 8)
        };
    }

    private static TextBox CreateReadOnlyTextBox()
    {
        return new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Margin = new Padding(0, 0, 0, 8)
        };
    }

    /// <summary>
    /// The dialog opens at the currently typed folder; cancelling leaves the text unchanged, while
    /// accepting a folder raises TextChanged and refreshes the buttons.
    /// </summary>
    private void BrowseInstallDirectory()
    {
        using var dialog = new FolderBrowserDialog
        {
            SelectedPath = installDirectoryTextBox.Text,
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            installDirectoryTextBox.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Rebuilds the displayed state in order: payload source line, status summary, then buttons.
    /// </summary>
    private void RefreshState()
    {
        sourceDirectoryTextBox.Text = InstallerOperations.GetPayloadSourceDescription();
        statusTextBox.Text = BuildStatusText();
        RefreshButtons();
    }

    /// <summary>
    /// Returns early while busy so only SetBusyState decides button state during an action. Each
    /// button needs a non-blank trimmed path, so a path of only spaces trims to empty and disables
    /// all three; install also needs a payload, while uninstall and launch need an existing
    /// install.
    /// </summary>
    private void RefreshButtons()
    {
        if (isBusy)
        {
            return;
        }

        string installDirectory = installDirectoryTextBox.Text.Trim();
        installButton.Enabled = !string.IsNullOrWhiteSpace(installDirectory) && InstallerOperations.IsPayloadAvailable();
        uninstallButton.Enabled = !string.IsNullOrWhiteSpace(installDirectory) && InstallerOperations.IsInstalled(installDirectory);
        launchButton.Enabled = !string.IsNullOrWhiteSpace(installDirectory) && InstallerOperations.IsInstalled(installDirectory);
    }

    /// <summary>
    /// Chooses one of three payload sections: an embedded payload wins even if a directory is also
    /// detected, a missing directory lists the expected files and search places, and a found
    /// directory shows its path and files. The install-state lines follow in every case, and
    /// TrimEnd drops the final newline.
    /// </summary>
    private string BuildStatusText()
    {
        StringBuilder builder = new();
        string installDirectory = installDirectoryTextBox.Text.Trim();
        bool embeddedPayload = InstallerOperations.HasEmbeddedPayload();
        string? payloadDirectory = InstallerOperations.DetectPayloadDirectory();

        if (embeddedPayload)
        {
            builder.AppendLine("Payload kaynagi: Installer icine gomulu");
            builder.AppendLine();
            builder.AppendLine("Kopyalanacak dosyalar:");
            foreach (string fileName in InstallerOperations.RequiredPayloadFiles)
            {
                builder.AppendLine($"- {fileName}");
            }
        }
        else if (payloadDirectory is null)
        {
            builder.AppendLine("Payload bulunamadi.");
            builder.AppendLine("Beklenen dosyalar:");
            foreach (string fileName in InstallerOperations.RequiredPayloadFiles)
            {
                builder.AppendLine($"- {fileName}");
            }

            builder.AppendLine();
            builder.AppendLine("Installer su kaynaklari arar:");
            builder.AppendLine("- yayin klasoru altindaki payload");
            builder.AppendLine("- repo altindaki build\\x64\\Release");
        }
        else
        {
            builder.AppendLine($"Payload kaynagi: {payloadDirectory}");
            builder.AppendLine();
            builder.AppendLine("Kopyalanacak dosyalar:");
            foreach (string fileName in InstallerOperations.RequiredPayloadFiles)
            {
                builder.AppendLine($"- {fileName}");
            }
        }

        builder.AppendLine();
        builder.AppendLine($"Kurulu mu: {(InstallerOperations.IsInstalled(installDirectory) ? "Evet" : "Hayir")}");
        builder.AppendLine($"Kurulum klasoru: {installDirectory}");
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Re-checks the preconditions because the payload or path may have changed since the button
    /// was enabled; if they fail it only refreshes the display.
    /// </summary>
    private void InstallOrUpdate()
    {
        string installDirectory = installDirectoryTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(installDirectory) || !InstallerOperations.IsPayloadAvailable())
        {
            RefreshState();
            return;
        }

        SetBusyState(true);
        try
        {
            // When no payload directory is detected but a payload is still reported available, an
            // empty source path is passed on.
            var options = new InstallOptions(
                InstallerOperations.DetectPayloadDirectory() ?? string.Empty,
                installDirectory,
                desktopShortcutCheckBox.Checked,
                startMenuShortcutCheckBox.Checked);

            string result = InstallerOperations.Install(options);
            // RefreshState replaces the whole status text, so the result is appended only after
            // it; swapping these lines would erase the result from the box.
            RefreshState();
            statusTextBox.AppendText(Environment.NewLine + Environment.NewLine + result);
            MessageBox.Show(result, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // On failure the display is refreshed to show the folder's present state before the
            // exception message appears as an error.
            RefreshState();
            MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusyState(false);
            RefreshButtons();
        }
    }

    /// <summary>
    /// Requires a non-blank path with an existing install and an explicit Yes; declining returns
    /// before the busy state is touched.
    /// </summary>
    private void Uninstall()
    {
        string installDirectory = installDirectoryTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(installDirectory) || !InstallerOperations.IsInstalled(installDirectory))
        {
            RefreshState();
            return;
        }

        DialogResult confirm = MessageBox.Show(
            "MDK Tracker kaldirilacak. Devam edilsin mi?",
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        // Both paths are normalized with GetFullPath before comparing, so relative or differently
        // written forms of the same file still match.
        string currentPath = Path.GetFullPath(Application.ExecutablePath);
        string installerCopyPath = Path.GetFullPath(InstallerOperations.GetInstalledInstallerPath(installDirectory));
        SetBusyState(true);
        try
        {
            // The installed installer copy is passed as CleanupPath, with Quiet false for this
            // interactive run.
            string result = InstallerOperations.Uninstall(new UninstallOptions(installDirectory, installerCopyPath, false));
            RefreshState();
            statusTextBox.AppendText(Environment.NewLine + Environment.NewLine + result);
            MessageBox.Show(result, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

            // If this process is that installed copy, the window closes after a successful
            // uninstall; the comparison ignores case, matching Windows path rules.
            if (currentPath.Equals(installerCopyPath, StringComparison.OrdinalIgnoreCase))
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            RefreshState();
            MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusyState(false);
            RefreshButtons();
        }
    }

    /// <summary>
    /// Not wrapped in SetBusyState; any exception from launching is shown as an error message and
    /// leaves the buttons as they were.
    /// </summary>
    private void LaunchApplication()
    {
        try
        {
            InstallerOperations.LaunchInstalledApplication(installDirectoryTextBox.Text.Trim());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Entering busy disables all three action buttons and shows the wait cursor; leaving it clears
    /// isBusy before calling RefreshButtons, since that method returns early while the flag is
    /// still true.
    /// </summary>
    private void SetBusyState(bool busy)
    {
        isBusy = busy;
        UseWaitCursor = busy;
        if (busy)
        {
            installButton.Enabled = false;
            uninstallButton.Enabled = false;
            launchButton.Enabled = false;
        }
        else
        {
            RefreshButtons();
        }
    }
}
