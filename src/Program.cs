namespace FenvaRa.Native;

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

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Contains("--account"))
        {
            var account = new AccountService();
            // The window opens on sign-out when the saved session is still valid.
            account.LoadAsync().GetAwaiter().GetResult();
            Application.Run(new AccountDialog(account));
            return 0;
        }
        bool smoke = args.Contains("--smoke");
        using var host = new FlutterHost(smoke);
        Application.Run(host);
        // A smoke run reports through its exit code whether the UI came up with titles.
        return smoke && !host.SmokeSucceeded ? 1 : 0;
    }
}
