/*
 * Installs, registers and removes the app for the current user. Install creates the target folder
 * and places the three payload files there, from an embedded zip resource when one exists or else
 * from a validated source folder. It then copies the running installer beside them, writes a
 * per-user uninstall registry entry whose command line calls that copy with --uninstall, and
 * creates or deletes shortcuts. Uninstall undoes these steps. When the file to clean up is the
 * running executable itself, it hands that deletion to a hidden batch script. Payload probing
 * walks up from the executable's folder to find a folder that holds every payload file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MDKTrackerSetup;

internal static class InstallerOperations
{
    public const string AppName = "MDK Tracker";
    public const string PublisherName = "MDK Tracker";
    public const string AppExecutableName = "MDKTracker.exe";
    public const string HookLibraryName = "MDKTrackerHook.dll";
    public const string ConfigFileName = "config.json";
    public const string InstallerExecutableName = "MDKTrackerSetup.exe";

    /// <summary>
    /// These are the files an install must provide. Directory validation, copying, the embedded-zip
    /// check and uninstall deletion all iterate this list, so a new entry here affects all four.
    /// </summary>
    private static readonly string[] PayloadFiles =
    [
        AppExecutableName,
        HookLibraryName,
        ConfigFileName
    ];

    /// <summary>
    /// Manifest resource name looked up in this assembly; if the resource is present, install
    /// extracts from it and ignores any source folder.
    /// </summary>
    private const string EmbeddedPayloadResourceName = "MDKTrackerSetup.Payload.zip";
    /// <summary>
    /// The key sits under HKEY_CURRENT_USER, so writing it needs no elevation and it applies only
    /// to the current user; uninstall deletes the whole key.
    /// </summary>
    private const string UninstallRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MDKTracker";

    public static IReadOnlyList<string> RequiredPayloadFiles => PayloadFiles;

    /// <summary>
    /// This is a per-user folder under Local AppData\Programs. It is also the target uninstall
    /// falls back to when --target is absent or blank.
    /// </summary>
    public static string GetDefaultInstallDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "MDKTracker"
        );
    }

    public static string GetInstalledExecutablePath(string installDirectory)
    {
        return Path.Combine(installDirectory, AppExecutableName);
    }

    public static string GetInstalledInstallerPath(string installDirectory)
    {
        return Path.Combine(installDirectory, InstallerExecutableName);
    }

    /// <summary>
    /// Installed state depends only on the app executable existing in the folder; the registry
    /// entry is not consulted.
    /// </summary>
    public static bool IsInstalled(string installDirectory)
    {
        return File.Exists(GetInstalledExecutablePath(installDirectory));
    }

    public static bool HasEmbeddedPayload()
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceInfo(EmbeddedPayloadResourceName) is not null;
    }

    public static bool IsPayloadAvailable()
    {
        return HasEmbeddedPayload() || DetectPayloadDirectory() is not null;
    }

    /// <summary>
    /// Returns fixed text for an embedded payload, otherwise the first valid probe folder,
    /// otherwise a not-found message; the result is plain display text.
    /// </summary>
    public static string GetPayloadSourceDescription()
    {
        if (HasEmbeddedPayload())
        {
            return "Installer icine gomulu payload";
        }

        return DetectPayloadDirectory() ?? "Payload bulunamadi.";
    }

    /// <summary>
    /// Probes are checked lazily in EnumeratePayloadProbes order and the first folder holding every
    /// payload file wins; null means none qualified.
    /// </summary>
    public static string? DetectPayloadDirectory()
    {
        foreach (string candidate in EnumeratePayloadProbes())
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            PayloadValidationResult validation = ValidatePayloadDirectory(candidate);
            if (validation.IsValid)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Only checks that the files exist, not what they contain. A folder that does not exist is
    /// reported with every payload file listed as missing.
    /// </summary>
    public static PayloadValidationResult ValidatePayloadDirectory(string directory)
    {
        List<string> missing = [];

        if (!Directory.Exists(directory))
        {
            return new PayloadValidationResult(directory, PayloadFiles);
        }

        foreach (string fileName in PayloadFiles)
        {
            string candidate = Path.Combine(directory, fileName);
            if (!File.Exists(candidate))
            {
                missing.Add(fileName);
            }
        }

        return new PayloadValidationResult(directory, missing);
    }

    /// <summary>
    /// Step order matters. The payload must exist before WriteUninstallRegistration reads the app
    /// executable's file version, and the installer copy it registers must already be in place. An
    /// exception stops the sequence, and earlier steps stay done.
    /// </summary>
    public static string Install(InstallOptions options)
    {
        Directory.CreateDirectory(options.InstallDirectory);

        // When a payload is embedded, options.SourceDirectory is not used.
        InstallPayload(options.SourceDirectory, options.InstallDirectory);
        CopyInstallerExecutable(options.InstallDirectory);
        WriteUninstallRegistration(options.InstallDirectory);

        if (options.CreateDesktopShortcut)
        {
            CreateDesktopShortcut(options.InstallDirectory);
        }
        else
        {
            DeleteDesktopShortcut();
        }

        if (options.CreateStartMenuShortcut)
        {
            CreateStartMenuShortcut(options.InstallDirectory);
        }
        else
        {
            DeleteStartMenuShortcut();
        }

        return "Kurulum tamamlandi.";
    }

    /// <summary>
    /// Paths are made absolute so the comparison with the running executable's path below is not
    /// affected by relative forms.
    /// </summary>
    public static string Uninstall(UninstallOptions options)
    {
        string fullInstallDirectory = Path.GetFullPath(options.InstallDirectory);
        string currentExecutablePath = Path.GetFullPath(Application.ExecutablePath
            ?? throw new InvalidOperationException("Installer yolu alinamadi."));

        // With no cleanup path given, the installed copy of the installer becomes the file to remove.
        string cleanupPath = string.IsNullOrEmpty(options.CleanupPath)
            ? GetInstalledInstallerPath(fullInstallDirectory)
            : Path.GetFullPath(options.CleanupPath);

        // These steps tolerate missing items, since DeleteFileIfExists checks first and the
        // registry key is deleted without throwing if absent, so a partial install can still be
        // removed.
        DeleteDesktopShortcut();
        DeleteStartMenuShortcut();
        DeleteUninstallRegistration();

        // Only the known payload files are deleted; any other file left in the folder keeps
        // DeleteDirectoryIfEmpty from removing it.
        foreach (string fileName in PayloadFiles)
        {
            string candidate = Path.Combine(fullInstallDirectory, fileName);
            DeleteFileIfExists(candidate);
        }

        // A different running copy can delete the cleanup file directly. With the registered
        // command line, --cleanup names the installed installer, so running that copy makes the
        // paths equal and takes the scheduled path instead.
        if (!cleanupPath.Equals(currentExecutablePath, StringComparison.OrdinalIgnoreCase))
        {
            DeleteFileIfExists(cleanupPath);
            // The installed installer copy is removed even when --cleanup named some other file.
            DeleteFileIfExists(GetInstalledInstallerPath(fullInstallDirectory));
            DeleteDirectoryIfEmpty(fullInstallDirectory);
            return "Kaldirma tamamlandi.";
        }

        // The running executable cannot delete its own file, so a background script deletes it
        // after this process releases it and then tries to remove the folder.
        ScheduleSelfCleanup(fullInstallDirectory, cleanupPath);
        return "Kaldirma tamamlandi. Kalan installer dosyasi arka planda silinecek.";
    }

    /// <summary>
    /// Returns 0 on success and 1 when the user declines or any exception occurs. Quiet mode skips
    /// the confirmation, so it uninstalls without asking and shows neither the result nor the
    /// error.
    /// </summary>
    public static int RunUninstallFromCommandLine(UninstallOptions options)
    {
        try
        {
            if (!options.Quiet)
            {
                DialogResult confirmation = MessageBox.Show(
                    "MDK Tracker kaldirilacak. Devam edilsin mi?",
                    "MDK Tracker Setup",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );

                if (confirmation != DialogResult.Yes)
                {
                    return 1;
                }
            }

            string message = Uninstall(options);

            if (!options.Quiet)
            {
                MessageBox.Show(message, "MDK Tracker Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return 0;
        }
        catch (Exception ex)
        {
            if (!options.Quiet)
            {
                MessageBox.Show(ex.Message, "MDK Tracker Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return 1;
        }
    }

    /// <summary>
    /// Returns true only if --uninstall appears somewhere. Flags may come in any order, unknown
    /// arguments are ignored, and a later --target or --cleanup overrides an earlier one. A missing
    /// value after --target or --cleanup throws ArgumentException to the caller.
    /// </summary>
    public static bool TryParseUninstallArguments(string[] args, out UninstallOptions options)
    {
        bool uninstallRequested = false;
        string? targetDirectory = null;
        string? cleanupPath = null;
        bool quiet = false;

        for (int index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--uninstall":
                    uninstallRequested = true;
                    break;

                case "--target":
                    if (index + 1 >= args.Length)
                    {
                        throw new ArgumentException("--target sonrasinda klasor yolu gelmeli.");
                    }

                    // Pre-incrementing consumes the value so it is not matched as a flag. For
                    // ["--uninstall","--target","D:\\App"], index moves from 1 to 2, and the loop
                    // then ends at 3.
                    targetDirectory = args[++index];
                    break;

                case "--cleanup":
                    if (index + 1 >= args.Length)
                    {
                        throw new ArgumentException("--cleanup sonrasinda dosya yolu gelmeli.");
                    }

                    cleanupPath = args[++index];
                    break;

                case "--quiet":
                    quiet = true;
                    break;
            }
        }

        if (!uninstallRequested)
        {
            // The out parameter must still be assigned; when false is returned its empty directory
            // is not meant to be used.
            options = new UninstallOptions(string.Empty, null, quiet);
            return false;
        }

        // A blank or whitespace-only --target value falls back to the default per-user folder.
        string installDirectory = string.IsNullOrWhiteSpace(targetDirectory)
            ? GetDefaultInstallDirectory()
            : targetDirectory;

        options = new UninstallOptions(installDirectory, cleanupPath, quiet);
        return true;
    }

    /// <summary>
    /// Throws FileNotFoundException when the executable is absent; otherwise the shell starts it
    /// with the install folder as working directory, and the method does not wait for it.
    /// </summary>
    public static void LaunchInstalledApplication(string installDirectory)
    {
        string executablePath = GetInstalledExecutablePath(installDirectory);
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException("MDKTracker.exe bulunamadi.", executablePath);
        }

        ProcessStartInfo startInfo = new()
        {
            FileName = executablePath,
            WorkingDirectory = installDirectory,
            UseShellExecute = true
        };

        Process.Start(startInfo);
    }

    private static void InstallPayload(string sourceDirectory, string installDirectory)
    {
        if (HasEmbeddedPayload())
        {
            ExtractEmbeddedPayload(installDirectory);
            return;
        }

        CopyPayloadFromDirectory(sourceDirectory, installDirectory);
    }

    /// <summary>
    /// For the executable's folder and each ancestor up to the root, yields its "payload" subfolder
    /// and then its build\x64\Release subfolder. Finally it yields build\x64\Release under the
    /// current working directory. The set drops repeats, ignoring case. Example: from C:\a\b it
    /// yields C:\a\b\payload, C:\a\b\build\x64\Release, C:\a\payload, and so on up to
    /// C:\build\x64\Release.
    /// </summary>
    private static IEnumerable<string> EnumeratePayloadProbes()
    {
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);

        DirectoryInfo? current = new(AppContext.BaseDirectory);
        while (current is not null)
        {
            string payloadCandidate = Path.Combine(current.FullName, "payload");
            if (visited.Add(payloadCandidate))
            {
                yield return payloadCandidate;
            }

            string buildCandidate = Path.Combine(current.FullName, "build", "x64", "Release");
            if (visited.Add(buildCandidate))
            {
                yield return buildCandidate;
            }

            current = current.Parent;
        }

        string currentDirectoryBuild = Path.Combine(Environment.CurrentDirectory, "build", "x64", "Release");
        if (visited.Add(currentDirectoryBuild))
        {
            yield return currentDirectoryBuild;
        }
    }

    /// <summary>
    /// Validation runs before any file is copied, so a source missing a file fails without copying
    /// any payload file.
    /// </summary>
    private static void CopyPayloadFromDirectory(string sourceDirectory, string installDirectory)
    {
        PayloadValidationResult validation = ValidatePayloadDirectory(sourceDirectory);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException($"Payload eksik: {string.Join(", ", validation.MissingFiles)}");
        }

        foreach (string fileName in PayloadFiles)
        {
            CopyPayloadFile(
                Path.Combine(sourceDirectory, fileName),
                Path.Combine(installDirectory, fileName)
            );
        }
    }

    /// <summary>
    /// Files are matched by name at any folder depth to confirm each payload file is in the zip.
    /// Every file entry is then extracted under its relative path, overwriting existing files
    /// except an existing config file.
    /// </summary>
    private static void ExtractEmbeddedPayload(string installDirectory)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedPayloadResourceName)
            ?? throw new InvalidOperationException("Installer icine gomulu payload bulunamadi.");
        using ZipArchive archive = new(stream, ZipArchiveMode.Read);

        // Entries with an empty Name are folder entries, whose full name ends in a slash, so they
        // are excluded here and skipped during extraction.
        HashSet<string> entryNames = new(
            archive.Entries
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
                .Select(entry => Path.GetFileName(entry.FullName)),
            StringComparer.OrdinalIgnoreCase
        );

        string[] missingExpectedFiles = PayloadFiles
            .Where(fileName => !entryNames.Contains(fileName))
            .ToArray();

        if (missingExpectedFiles.Length > 0)
        {
            throw new InvalidOperationException($"Gomulu payload eksik: {string.Join(", ", missingExpectedFiles)}");
        }

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
                continue;
            }

            // Zip entry names use forward slashes, so they are converted before combining with the
            // install folder.
            string relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            string destinationPath = Path.Combine(installDirectory, relativePath);
            string? destinationFolder = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }

            // An existing config file is left untouched so settings survive a reinstall;
            // CopyPayloadFile applies the same rule.
            if (Path.GetFileName(destinationPath).Equals(ConfigFileName, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(destinationPath))
            {
                continue;
            }

            entry.ExtractToFile(destinationPath, true);
        }
    }

    private static void CopyPayloadFile(string sourcePath, string destinationPath)
    {
        if (Path.GetFileName(destinationPath).Equals(ConfigFileName, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(destinationPath))
        {
            return;
        }

        File.Copy(sourcePath, destinationPath, true);
    }

    /// <summary>
    /// Gives the uninstall entry an executable that stays in the install folder. Copying is skipped
    /// when the installer already runs from there, because a file cannot be copied onto itself.
    /// </summary>
    private static void CopyInstallerExecutable(string installDirectory)
    {
        string sourceInstaller = Path.GetFullPath(Application.ExecutablePath
            ?? throw new InvalidOperationException("Installer yolu alinamadi."));
        string destinationPath = Path.GetFullPath(GetInstalledInstallerPath(installDirectory));

        if (sourceInstaller.Equals(destinationPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        File.Copy(sourceInstaller, destinationPath, true);
    }

    private static void WriteUninstallRegistration(string installDirectory)
    {
        string installerPath = GetInstalledInstallerPath(installDirectory);
        string appPath = GetInstalledExecutablePath(installDirectory);
        // Reads the version from the just-installed app executable; "1.0.0" is used when the file
        // carries no file version.
        string version = FileVersionInfo.GetVersionInfo(appPath).FileVersion ?? "1.0.0";

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallRegistryKey, true)
            ?? throw new InvalidOperationException("Uninstall registry anahtari olusturulamadi.");

        key.SetValue("DisplayName", AppName, RegistryValueKind.String);
        key.SetValue("Publisher", PublisherName, RegistryValueKind.String);
        key.SetValue("DisplayVersion", version, RegistryValueKind.String);
        key.SetValue("InstallLocation", installDirectory, RegistryValueKind.String);
        key.SetValue("DisplayIcon", appPath, RegistryValueKind.String);
        // UTC date written as yyyyMMdd, the string form used by the uninstall entry.
        key.SetValue("InstallDate", DateTime.UtcNow.ToString("yyyyMMdd"), RegistryValueKind.String);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

        // Each path is quoted so spaces survive parsing. Because --cleanup names the installed
        // installer, running this command makes Uninstall take the self-cleanup path. The quiet
        // variant appends --quiet, which TryParseUninstallArguments accepts in any position.
        string uninstallString = $"\"{installerPath}\" --uninstall --target \"{installDirectory}\" --cleanup \"{installerPath}\"";
        key.SetValue("UninstallString", uninstallString, RegistryValueKind.String);
        key.SetValue("QuietUninstallString", uninstallString + " --quiet", RegistryValueKind.String);
    }

    private static void DeleteUninstallRegistration()
    {
        // Passing false makes a missing key a no-op instead of an error.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistryKey, false);
    }

    private static void CreateDesktopShortcut(string installDirectory)
    {
        string shortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"{AppName}.lnk"
        );

        CreateShortcut(shortcutPath, GetInstalledExecutablePath(installDirectory), installDirectory, "Launch MDK Tracker");
    }

    private static void DeleteDesktopShortcut()
    {
        DeleteFileIfExists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"{AppName}.lnk"
        ));
    }

    private static void CreateStartMenuShortcut(string installDirectory)
    {
        string startMenuDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            AppName
        );

        Directory.CreateDirectory(startMenuDirectory);

        CreateShortcut(
            Path.Combine(startMenuDirectory, $"{AppName}.lnk"),
            GetInstalledExecutablePath(installDirectory),
            installDirectory,
            "Launch MDK Tracker"
        );
    }

    private static void DeleteStartMenuShortcut()
    {
        string startMenuDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            AppName
        );

        DeleteFileIfExists(Path.Combine(startMenuDirectory, $"{AppName}.lnk"));
        // The app's Start Menu subfolder is removed only when nothing else remains in it.
        DeleteDirectoryIfEmpty(startMenuDirectory);
    }

    /// <summary>
    /// Creates the .lnk through the WScript.Shell COM object, setting properties and calling Save
    /// by name via late binding. The finally block releases both COM objects even when a call
    /// throws.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory, string description)
    {
        object shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell baslatilamadi.");
        Type shellType = shell.GetType();

        object? shortcut = null;
        try
        {
            shortcut = shellType.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                null,
                shell,
                [shortcutPath]
            ) ?? throw new InvalidOperationException("Kisayol olusturulamadi.");

            Type shortcutType = shortcut.GetType();
            shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, [targetPath]);
            shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, [workingDirectory]);
            shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, [description]);
            shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, Array.Empty<object>());
        }
        finally
        {
            if (shortcut is not null && Marshal.IsComObject(shortcut))
            {
                Marshal.ReleaseComObject(shortcut);
            }

            if (Marshal.IsComObject(shell))
            {
                Marshal.ReleaseComObject(shell);
            }
        }
    }

    /// <summary>
    /// Writes a uniquely named .cmd file to the temp folder and starts it hidden without waiting.
    /// The script pauses about two seconds with ping, force-deletes the file, and repeats while the
    /// file still exists. It then tries a non-recursive rmdir, which leaves a non-empty folder in
    /// place, and deletes itself through %~f0.
    /// </summary>
    private static void ScheduleSelfCleanup(string installDirectory, string cleanupPath)
    {
        string cleanupScript = Path.Combine(Path.GetTempPath(), $"mdktracker-cleanup-{Guid.NewGuid():N}.cmd");
        // Percent signs are doubled because cmd expands %...% inside batch lines, which would
        // otherwise alter paths containing "%".
        string escapedCleanupPath = cleanupPath.Replace("%", "%%");
        string escapedInstallDirectory = installDirectory.Replace("%", "%%");
        string[] lines =
        [
            "@echo off",
            // The file stays locked while the installer runs, e.g. showing its final dialog, so
            // the delete is retried until it succeeds.
            ":retry",
            "ping 127.0.0.1 -n 3 > nul",
            $"del /f /q \"{escapedCleanupPath}\" > nul 2>&1",
            $"if exist \"{escapedCleanupPath}\" goto retry",
            $"rmdir \"{escapedInstallDirectory}\" > nul 2>&1",
            "del /f /q \"%~f0\" > nul 2>&1"
        ];

        File.WriteAllLines(cleanupScript, lines);

        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{cleanupScript}\"",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            UseShellExecute = false
        });
    }

    /// <summary>
    /// Attributes are reset first because File.Delete fails on read-only files.
    /// </summary>
    private static void DeleteFileIfExists(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    /// <summary>
    /// Any file or subfolder keeps the folder; deletion is never recursive.
    /// </summary>
    private static void DeleteDirectoryIfEmpty(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        if (Directory.EnumerateFileSystemEntries(directory).Any())
        {
            return;
        }

        Directory.Delete(directory);
    }
}
