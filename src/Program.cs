/*
 * Runs as a command-line uninstaller, exiting with its result code, when --uninstall is passed,
 * and otherwise opens the installer window.
 */
namespace MDKTrackerSetup;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (InstallerOperations.TryParseUninstallArguments(args, out UninstallOptions uninstallOptions))
        {
            Environment.Exit(InstallerOperations.RunUninstallFromCommandLine(uninstallOptions));
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new InstallerForm());
    }
}
