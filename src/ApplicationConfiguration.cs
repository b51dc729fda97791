namespace MDKTrackerSetup;

/// <summary>
/// The start-up settings that newer .NET generates under this name; written out for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
