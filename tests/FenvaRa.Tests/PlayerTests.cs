/*
 * Runs MpvPlayer and MainForm in this process against media served by the Site fixture. Until
 * polls a value every 50 ms while pumping Windows messages, and fails the test if the condition is
 * not met within 20 seconds. The tests cover audio and subtitle choice for anime, SubtitlePolicy's
 * fallbacks, ProgressStore's lower limit, and how picking a version closes the player.
 */
using System.Text.Json;
using FenvaRa.Native;

namespace FenvaRa.Tests;

[Collection("site")]
public sealed class PlayerTests(Site site)
{
    /// <summary>
    /// The tests expect this sample to list four tracks, titled Japonais, Français and Français
    /// forcés among them.
    /// </summary>
    private string Sample => $"{site.Origin}/media/sample.mkv";

    private static T Until<T>(Func<T> read, Func<T, bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        var value = read();
        while (!done(value) && DateTime.UtcNow < deadline)
        {
            // The player form's timer runs on this thread's message loop.
            Application.DoEvents();
            Thread.Sleep(50);
            value = read();
        }
        // This returns the last value read, so callers can use it once the condition holds.
        Assert.True(done(value), "Délai dépassé.");
        return value;
    }

    /// <summary>
    /// Single throws unless exactly one track of the type is selected.
    /// </summary>
    private static string SelectedTitle(MpvPlayer player, string type) => player.Tracks.Single(track => track.Type == type && track.Selected).Title;

    [Fact]
    public void Player_prefers_japanese_audio_for_anime_and_applies_the_subtitle_rules()
    {
        // A zero handle with headless mode runs the player without a video surface.
        using var player = new MpvPlayer(nint.Zero, anime: true, headless: true);
        player.Paused = true;
        player.Load(Sample);
        Until(() => player.Tracks, tracks => tracks.Count == 4);

        // With anime set, Japanese audio is chosen and automatic subtitles start on the forced
        // French track.
        Assert.Equal("Japonais", SelectedTitle(player, "audio"));
        Assert.Equal("Français forcés", SelectedTitle(player, "sub"));
        // Switching to complete subtitles moves the selection to the full French track.
        player.UseSubtitleMode(true);
        Assert.Equal("Français", SelectedTitle(player, "sub"));
        var forced = player.Tracks.Single(track => track.Title == "Français forcés").Id;
        player.SelectSubtitle(forced);
        // A file without tracks, then the sample again, changes the catalogue; the hand-picked
        // track stays.
        player.Load($"{site.Origin}/media/absent.mkv");
        Until(() => player.Tracks, tracks => tracks.Count == 0);
        player.Load(Sample);
        Until(() => player.Tracks, tracks => tracks.Count == 4);
        Assert.Equal("Français forcés", SelectedTitle(player, "sub"));
        // A disposed player reads as stopped, without tracks or properties.
        player.Dispose();
        // After Dispose, the player reports not paused, not buffering and no tracks, and returns
        // null for any property.
        Assert.False(player.Paused || player.Buffering);
        Assert.Empty(player.Tracks);
        Assert.Null(player.Property("pause"));
    }

    [Fact]
    public void Subtitle_policy_shows_none_without_french_and_falls_back_to_a_forced_track()
    {
        // With no French subtitle track, no subtitle is chosen, even in complete mode.
        Assert.Null(SubtitlePolicy.Choose([new MpvTrack(1, "sub", "eng", "English", false), new MpvTrack(2, "audio", "fra", "Français", true)], complete: true));
        // Here a track with no language and the title FR Signes is treated as a forced French
        // track and chosen in both modes.
        MpvTrack[] forcedOnly = [new MpvTrack(3, "sub", "", "FR Signes", false)];
        Assert.Equal(3, SubtitlePolicy.Choose(forcedOnly, complete: true));
        Assert.Equal(3, SubtitlePolicy.Choose(forcedOnly, complete: false));
    }

    [Fact]
    public void Progress_store_keeps_no_position_under_one_second()
    {
        // Two separate stores write, and a third reads from disk. 0.6 seconds reads back as 0,
        // while 75.5 is kept exactly.
        new ProgressStore().Save("film:court", 0.6);
        new ProgressStore().Save("film:long", 75.5);

        var reloaded = new ProgressStore();
        Assert.Equal(0, reloaded.Get("film:court"));
        Assert.Equal(75.5, reloaded.Get("film:long"));
    }

    [Fact]
    public void Version_pick_closes_the_player_with_the_version_position_and_pause()
    {
        var playback = new PlaybackProgress("film:lumiere-du-nord", "lumiere-du-nord", "Lumière du Nord", "", "", "film", null, null, 0, 0, "main");
        // With two versions the Versions button becomes visible, since it shows only for more than
        // one.
        using var form = new MainForm(true) { PlaybackVersions = [("vf", "VF"), ("vostfr", "VOSTFR")] };
        form.Show();
        // The default JsonElement is not an object, so preferences are skipped. startAt 2
        // overrides any stored position.
        form.StartEmbeddedAsync(Sample, playback, false, default, startAt: 2, paused: true);
        // LastPlayback is set only once mpv knows the duration, so this waits for the file to
        // open.
        Until(() => form.LastPlayback, last => last is not null);

        var versions = All(form).OfType<Button>().Single(button => button.Text == "Versions");
        versions.PerformClick();
        // Clicking VOSTFR records the version, position and pause state and then closes the form.
        // Because it was shown modelessly, closing also disposes it.
        versions.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == "VOSTFR").PerformClick();

        Assert.True(form.IsDisposed);
        Assert.Equal("vostfr", form.VersionRequested);
        Assert.Equal(2, form.VersionPosition, 0.5);
        Assert.True(form.VersionPaused);
    }

    /// <summary>
    /// Each child is listed before its own descendants, so every control in the tree is reached
    /// depth-first.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
}
