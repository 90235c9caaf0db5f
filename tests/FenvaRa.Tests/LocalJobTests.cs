/*
 * Starts the program as a child process through NativeSession, each time with a fresh data folder.
 * The tests check the smoke-run exit code, how bootstrap merges stored favourites and progress,
 * the round trip of cache, settings and favourites, and the error envelope for refused calls.
 */
using System.Text.Json;

namespace FenvaRa.Tests;

/// <summary>
/// The site collection shares one Site fixture, and test parallelisation is disabled for the
/// assembly.
/// </summary>
[Collection("site")]
public sealed class LocalJobTests
{
    [Fact]
    public void Smoke_run_exits_zero_only_when_the_ui_reports_titles()
    {
        // Each pair is a title count and the exit code expected for it: 3 titles give 0 and 0
        // titles give 1.
        foreach (var (titles, expected) in new[] { (3, 0), (0, 1) })
        {
            using var program = new NativeSession(Site.NewFolder(), "--smoke");
            // A successful call answers [null].
            Assert.Equal(JsonValueKind.Null, program.Call("ui.ready", new { titles })[0].ValueKind);
            Assert.Equal(expected, program.WaitForExit());
        }
    }

    [Fact]
    public void Bootstrap_merges_the_shared_and_the_older_progress()
    {
        var home = Site.NewFolder();
        var storage = Directory.CreateDirectory(Path.Combine(home, "FenvaRa")).FullName;
        File.WriteAllText(Path.Combine(storage, "favorites.json"), """["abc","xyz"]""");
        File.WriteAllText(Path.Combine(storage, "shared-progress.json"), """[{"key":"film:abc","catalogId":"abc","currentTime":42}]""");
        // film:abc is also in the shared file, the series key encodes season 2 and episode 5, and
        // broken fits no key pattern. The assertions expect two entries, with the shared value 42
        // winning over the older 5.
        File.WriteAllText(Path.Combine(storage, "progress.json"), """{"film:abc":5,"series:xyz:s2:e5":30,"broken":7}""");
        using var program = new NativeSession(home);

        var result = program.Call("bootstrap")[0];

        Assert.Equal("windows", result.GetProperty("platform").GetString());
        Assert.Equal(["abc", "xyz"], result.GetProperty("favorites").EnumerateArray().Select(id => id.GetString()));
        var progress = result.GetProperty("progress").EnumerateArray().ToArray();
        Assert.Equal(2, progress.Length);
        Assert.Equal(42, progress[0].GetProperty("currentTime").GetDouble());
        Assert.Equal("xyz", progress[1].GetProperty("catalogId").GetString());
        Assert.Equal(2, progress[1].GetProperty("season").GetInt32());
        Assert.Equal(5, progress[1].GetProperty("episode").GetInt32());
        Assert.Equal(30, progress[1].GetProperty("currentTime").GetDouble());
    }

    [Fact]
    public void Local_state_is_written_then_read_and_a_corrupt_cache_reads_as_null()
    {
        var home = Site.NewFolder();
        using var program = new NativeSession(home);

        program.Call("cache.write", new { value = new { titles = new[] { "abc" } } });
        program.Call("settings.save", new { value = new { autoplay = true } });
        program.Call("favorites.save", new { ids = new[] { "abc" } });

        Assert.Equal("abc", program.Call("cache.read")[0].GetProperty("titles")[0].GetString());
        Assert.True(program.Call("settings.read")[0].GetProperty("autoplay").GetBoolean());
        Assert.Equal("abc", program.Call("bootstrap")[0].GetProperty("favorites")[0].GetString());
        // The cache file is truncated mid-array after a successful write, so the next cache.read
        // must return null.
        File.WriteAllText(Path.Combine(home, "FenvaRa", "catalog-cache.json"), "{\"titles\": [");
        Assert.Equal(JsonValueKind.Null, program.Call("cache.read")[0].ValueKind);
    }

    [Fact]
    public void Refused_calls_answer_the_error_envelope()
    {
        using var program = new NativeSession(Site.NewFolder());

        // The link is refused, and the reply is ["native", "Lien invalide.", null].
        var link = program.Call("openLink", new { path = "/ailleurs" });
        var unknown = program.Call("catalog.delete");

        Assert.Equal(["native", "Lien invalide.", null], link.EnumerateArray().Select(item => item.GetString()));
        Assert.Equal("Action native inconnue.", unknown[1].GetString());
    }
}
