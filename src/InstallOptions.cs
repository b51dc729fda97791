/*
 * Immutable records carrying install choices (source, target, shortcut flags) and uninstall
 * choices (target, cleanup path, quiet).
 */
namespace MDKTrackerSetup;

internal sealed record InstallOptions(
    string SourceDirectory,
    string InstallDirectory,
    bool CreateDesktopShortcut,
    bool CreateStartMenuShortcut);

internal sealed record UninstallOptions(
    string InstallDirectory,
    string CleanupPath,
    bool Quiet);
