/*
 * Tests that run InstallerOperations against a fake payload of one text file per required name:
 * install into a temporary folder, then check the copied files, the setup copy, the per-user
 * uninstall registry key and the shortcuts, and uninstall either in-process or through a child
 * process run by mono. xUnit builds a new InstallationTests for each test case, so the constructor
 * gives each case its own payload and install folders, and Dispose deletes them afterwards. The
 * registry key and shortcuts are per user rather than per folder, so each test that makes them
 * also uninstalls. The second class checks payload validation, argument parsing and failure
 * results without installing.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using Microsoft.Win32;
using Xunit;

namespace MDKTrackerSetup.Tests;

/// <summary>
/// Runs install and uninstall end to end. Kept in one class because every test here writes the same
/// uninstall registry key, the desktop and the Start menu shortcut, so they must not run in parallel.
/// </summary>
public sealed class InstallationTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits without dashes, so each instance, and thus each test
    /// case, gets its own root.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "mdktracker-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string payloadDirectory;
    private readonly string installDirectory;

    public InstallationTests()
    {
        payloadDirectory = Path.Combine(root, "payload");
        // The space in the name makes the UninstallString assertion check that the target path is
        // quoted.
        installDirectory = Path.Combine(root, "install dir");
        Directory.CreateDirectory(payloadDirectory);
        foreach (string fileName in InstallerOperations.RequiredPayloadFiles)
        {
            File.WriteAllText(Path.Combine(payloadDirectory, fileName), "payload " + fileName);
        }
    }

    public void Dispose()
    {
        // Recursive, because an uninstall that leaves a user file also leaves the install folder
        // in place.
        Directory.Delete(root, true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InstallFromFolder_ThenQuietUninstall_RemovesEverythingButUserFiles(bool leaveUserFile)
    {
        // Both booleans false means no shortcuts, as the reinstall test shows by turning them on
        // and off.
        InstallOptions options = new(payloadDirectory, installDirectory, false, false);
        // Install returns its result as a message, so the exact success text is compared.
        Assert.Equal("Kurulum tamamlandi.", InstallerOperations.Install(options));

        foreach (string fileName in InstallerOperations.RequiredPayloadFiles)
        {
            Assert.True(File.Exists(Path.Combine(installDirectory, fileName)), fileName);
        }

        string setupCopy = InstallerOperations.GetInstalledInstallerPath(installDirectory);
        Assert.True(File.Exists(setupCopy));
        Assert.True(InstallerOperations.IsInstalled(installDirectory));

        using (RegistryKey? key = OpenUninstallKey())
        {
            Assert.NotNull(key);
            Assert.Equal("MDK Tracker", key!.GetValue("DisplayName"));
            Assert.Equal(installDirectory, key.GetValue("InstallLocation"));
            Assert.Contains($"--uninstall --target \"{installDirectory}\"", (string)key.GetValue("UninstallString")!);
        }

        string installedConfig = Path.Combine(installDirectory, InstallerOperations.ConfigFileName);
        // A second install over an existing one must keep the user's edited config rather than
        // copying the payload's config over it.
        File.WriteAllText(installedConfig, "edited");
        InstallerOperations.Install(options);
        Assert.Equal("edited", File.ReadAllText(installedConfig));

        string userFile = Path.Combine(installDirectory, "notes.txt");
        if (leaveUserFile)
        {
            File.WriteAllText(userFile, "mine");
        }

        // The setup copy is passed as the cleanup path, so a quiet uninstall removes it along with
        // the payload.
        int exitCode = InstallerOperations.RunUninstallFromCommandLine(new UninstallOptions(installDirectory, setupCopy, true));

        Assert.Equal(0, exitCode);
        foreach (string fileName in InstallerOperations.RequiredPayloadFiles)
        {
            Assert.False(File.Exists(Path.Combine(installDirectory, fileName)), fileName);
        }

        Assert.False(File.Exists(setupCopy));
        Assert.Null(OpenUninstallKey());
        // The folder survives only when a file the installer did not put there is left inside it.
        Assert.Equal(leaveUserFile, Directory.Exists(installDirectory));
        Assert.Equal(leaveUserFile, File.Exists(userFile));
    }

    [Fact]
    public void UninstallFromTheInstalledCopy_RemovesTheCopyOnceItIsNoLongerInUse()
    {
        InstallerOperations.Install(new InstallOptions(payloadDirectory, installDirectory, false, false));
        string setupCopy = InstallerOperations.GetInstalledInstallerPath(installDirectory);
        // The setup copy is overwritten with the real assembly so that the child process can run
        // it.
        File.Copy(typeof(InstallerOperations).Assembly.Location, setupCopy, true);

        // UseShellExecute must be false for the EnvironmentVariables set below to reach the child.
        ProcessStartInfo start = new("mono", $"\"{setupCopy}\" --uninstall --target \"{installDirectory}\" --cleanup \"{setupCopy}\" --quiet")
        {
            UseShellExecute = false
        };
        // Four levels up from the test output directory is the repository's stubs folder, put
        // first on the child's PATH.
        start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"))
            + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

        // While mapped, the copy is in use, as it is while the installer still shows its last dialog.
        using (MemoryMappedFile mapped = MemoryMappedFile.CreateFromFile(setupCopy, FileMode.Open, null, 0, MemoryMappedFileAccess.Read))
        using (mapped.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
        {
            using Process uninstall = Process.Start(start)!;
            uninstall.WaitForExit();
            // The uninstall process exits with 0 even though the copy it should clean up is still
            // mapped.
            Assert.Equal(0, uninstall.ExitCode);
            Thread.Sleep(3000);
            // After three seconds the mapped copy still exists, so its removal waits until the
            // file is no longer in use.
            Assert.True(File.Exists(setupCopy));
        }

        // Polls up to 40 times 250 ms, about 10 seconds, for the deferred cleanup to remove the
        // folder once the map is released.
        for (int attempt = 0; attempt < 40 && Directory.Exists(installDirectory); attempt++)
        {
            Thread.Sleep(250);
        }

        Assert.False(Directory.Exists(installDirectory));
    }

    [Fact]
    public void Reinstall_WithShortcutsUnticked_RemovesTheShortcuts()
    {
        string desktopShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MDK Tracker.lnk");
        string startMenuShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MDK Tracker", "MDK Tracker.lnk");

        InstallerOperations.Install(new InstallOptions(payloadDirectory, installDirectory, true, true));
        try
        {
            // The stub shortcut is plain text with a TargetPath line, so the installed
            // executable's path can be found by reading the file.
            Assert.Contains(InstallerOperations.GetInstalledExecutablePath(installDirectory), File.ReadAllText(desktopShortcut));
            Assert.True(File.Exists(startMenuShortcut));

            // Reinstalling with both shortcut flags off removes shortcuts that an earlier install
            // created.
            InstallerOperations.Install(new InstallOptions(payloadDirectory, installDirectory, false, false));
            Assert.False(File.Exists(desktopShortcut));
            Assert.False(File.Exists(startMenuShortcut));
        }
        finally
        {
            // Uninstalls even when an assertion fails, so the shared shortcuts and registry key do
            // not carry over into other tests.
            InstallerOperations.RunUninstallFromCommandLine(new UninstallOptions(
                installDirectory, InstallerOperations.GetInstalledInstallerPath(installDirectory), true));
        }
    }

    private static RegistryKey? OpenUninstallKey()
    {
        // Returns null when the key is absent, which the uninstall test uses as proof that the key
        // was removed.
        return Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MDKTracker");
    }
}

public sealed class InstallerOperationsTests
{
    [Fact]
    public void ValidatePayloadDirectory_NamesTheMissingFiles()
    {
        string directory = Path.Combine(Path.GetTempPath(), "mdktracker-tests-" + Guid.NewGuid().ToString("N"));
        // A folder that does not exist reports every required file as missing, in the order of
        // RequiredPayloadFiles.
        Assert.Equal(InstallerOperations.RequiredPayloadFiles, InstallerOperations.ValidatePayloadDirectory(directory).MissingFiles);

        Directory.CreateDirectory(directory);
        try
        {
            File.WriteAllText(Path.Combine(directory, InstallerOperations.AppExecutableName), "");
            File.WriteAllText(Path.Combine(directory, InstallerOperations.ConfigFileName), "{}");

            PayloadValidationResult result = InstallerOperations.ValidatePayloadDirectory(directory);

            Assert.False(result.IsValid);
            // With the executable and config present, only the hook library is reported missing.
            Assert.Equal([InstallerOperations.HookLibraryName], result.MissingFiles);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void TryParseUninstallArguments_ReadsFlagsAndFallsBack()
    {
        // Flags are recognised in any order, and --quiet sets the third value to true.
        Assert.True(InstallerOperations.TryParseUninstallArguments(
            ["--target", "/opt/mdk", "--uninstall", "--cleanup", "/tmp/setup.exe", "--quiet"],
            out UninstallOptions options));
        Assert.Equal(new UninstallOptions("/opt/mdk", "/tmp/setup.exe", true), options);

        // Without --uninstall the arguments are not an uninstall request and parsing returns
        // false.
        Assert.False(InstallerOperations.TryParseUninstallArguments(["--target", "/opt/mdk", "--quiet"], out _));

        // A blank --target value falls back to the default install directory.
        Assert.True(InstallerOperations.TryParseUninstallArguments(["--uninstall", "--target", " "], out options));
        Assert.Equal(InstallerOperations.GetDefaultInstallDirectory(), options.InstallDirectory);

        // --cleanup with no following value throws rather than returning false.
        Assert.Throws<ArgumentException>(() => InstallerOperations.TryParseUninstallArguments(["--uninstall", "--cleanup"], out _));
    }

    [Fact]
    public void RunUninstallFromCommandLine_Quiet_ReturnsOneWhenUninstallFails()
    {
        // An empty install directory makes the uninstall fail, and in quiet mode that failure
        // comes back as exit code 1.
        Assert.Equal(1, InstallerOperations.RunUninstallFromCommandLine(new UninstallOptions(string.Empty, "/tmp/setup.exe", true)));
    }

    [Fact]
    public void LaunchInstalledApplication_WithoutTheExecutable_Throws()
    {
        // The temp folder holds no installed executable, so launching throws
        // FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => InstallerOperations.LaunchInstalledApplication(Path.GetTempPath()));
    }
}
