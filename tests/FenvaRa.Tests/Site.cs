using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenvaRa.Tests;

/// <summary>
/// The website API stand-in on a free loopback port, and the environment the program runs in:
/// its origin, a temporary local data folder, and a GL renderer name.
/// </summary>
public sealed class Site : IDisposable
{
    private readonly Process server;

    public Site()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        server = Process.Start(new ProcessStartInfo("python3", $"-u \"{Path.Combine(root, "stubs", "api", "server.py")}\" 0")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        Origin = server.StandardOutput.ReadLine()!;
        Environment.SetEnvironmentVariable("FENVARA_ORIGIN", Origin);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        // Debian's libmpv 0.35 closes file descriptor 0 when it falls back from a software GL
        // renderer to its DRM context; naming the renderer keeps it on X11.
        Environment.SetEnvironmentVariable("force_gl_renderer", "Xvfb");
    }

    public string Origin { get; }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "fenvara-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public void Dispose()
    {
        server.Kill();
        server.Dispose();
    }
}

[CollectionDefinition("site")]
public sealed class SiteCollection : ICollectionFixture<Site>;
