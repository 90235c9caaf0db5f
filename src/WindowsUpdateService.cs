/*
 * CheckAsync reads the newest Windows release from the update endpoint and returns it only when
 * its VersionCode is above the one given to the constructor. DownloadAsync then streams that
 * release's installer into the local application data folder, reporting progress as it goes.
 * Install hands the finished file to the shell. The client has no timeout, so only the
 * cancellation token ends a stalled check or transfer.
 */
using System.Diagnostics;
using System.Text.Json;

namespace FenvaRa.Native;

/// <summary>
/// Asks the site for the newest Windows release and fetches its installer.
/// </summary>
internal sealed class WindowsUpdateService(int versionCode)
{
    private readonly HttpClient http = new() { BaseAddress = FlutterHost.Origin, Timeout = Timeout.InfiniteTimeSpan };

    public async Task<WindowsRelease?> CheckAsync(CancellationToken cancellation)
    {
        using var response = await http.GetAsync("/api/update.php?platform=windows", cancellation);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = document.RootElement;
        // versionCode, versionName and url are required and throw when absent, while notes is
        // optional and defaults to an empty string.
        var release = new WindowsRelease(
            root.GetProperty("versionCode").GetInt32(),
            root.GetProperty("versionName").GetString() ?? "",
            root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : "",
            root.GetProperty("url").GetString() ?? "");
        // Only a release newer than the running build is offered.
        return release.VersionCode > versionCode ? release : null;
    }

    public async Task<string> DownloadAsync(WindowsRelease release, IProgress<UpdateTransfer> progress, CancellationToken cancellation)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvaRa");
        Directory.CreateDirectory(folder);
        var destination = Path.Combine(folder, $"FenvaRa-{release.VersionName}-setup.exe");
        // With ResponseHeadersRead the body is read as a stream, not buffered whole, so progress
        // can be reported during the transfer.
        using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        // This is null when the server sends no Content-Length.
        var total = response.Content.Headers.ContentLength;
        // The installer is written beside its final name and only moved there once complete, so an
        // interrupted download never looks installable.
        var temporary = destination + ".part";
        using (var source = await response.Content.ReadAsStreamAsync())
        using (var target = File.Create(temporary))
        {
            // Each read takes at most 81920 bytes. For a 200000-byte installer delivered in full
            // buffers, the reports would be 81920, 163840 and 200000.
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellation)) > 0)
            {
                await target.WriteAsync(buffer, 0, read, cancellation);
                received += read;
                progress.Report(new UpdateTransfer(received, total));
            }
        }
        // A finished download of the same version replaces the earlier file.
        File.Move(temporary, destination, overwrite: true);
        return destination;
    }

    /// <summary>
    /// UseShellExecute lets the shell run the installer, and the call returns without waiting for
    /// it.
    /// </summary>
    public static void Install(string installer) => Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
}
