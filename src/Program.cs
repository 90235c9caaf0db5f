internal static class ApplicationConfiguration
{
    /// <summary>
    ///  Initializes application configuration for Windows Forms.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // These settings must be applied before the first form is created.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
