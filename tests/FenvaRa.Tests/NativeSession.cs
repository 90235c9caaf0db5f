using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace FenvaRa.Tests;

/// <summary>
/// FenvaRa.exe under Mono, driven as the Flutter UI drives it: one call a line on stdin, and the
/// reply to line N printed as "N reply".
/// </summary>
internal sealed class NativeSession : IDisposable
{
    private readonly Process process;
    private readonly BlockingCollection<string> lines = [];
    private int calls;

    public NativeSession(string dataHome, params string[] args)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "FenvaRa.exe")}\" {string.Join(" ", args)}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => lines.Add(e.Data ?? "");
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// Sends one call and returns its reply: [result] on success, ["native", message, null] on
    /// refusal.
    /// </summary>
    public JsonElement Call(string method, object? args = null)
    {
        var number = ++calls;
        // The default encoder escapes every non-ASCII character, so the line is plain ASCII.
        process.StandardInput.WriteLine(JsonSerializer.Serialize(new { method, args }));
        process.StandardInput.Flush();
        while (lines.TryTake(out var line, TimeSpan.FromSeconds(90)))
        {
            if (line.StartsWith($"{number} ", StringComparison.Ordinal))
            {
                using var reply = JsonDocument.Parse(line.Substring(line.IndexOf(' ') + 1));
                return reply.RootElement.Clone();
            }
        }
        throw new TimeoutException($"Pas de réponse à {method}.");
    }

    public int WaitForExit()
    {
        Assert.True(process.WaitForExit(90_000), "Le programme ne s’est pas fermé.");
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }
}
