using System.Globalization;
using System.Text.Json;

namespace FenvaRa.Native;

/// <summary>
/// The player: an mpv surface over a control bar. FlutterHost embeds it over its client area and
/// reads back, once it has closed, where playback stopped and what the viewer asked for next.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly bool embedded;
    private readonly ProgressStore store = new();
    private readonly PlayerVideoSurface surface = new() { Dock = DockStyle.Fill, BackColor = Color.Black };
    private readonly FlowLayoutPanel bar = new() { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, BackColor = Color.FromArgb(20, 47, 73), Padding = new Padding(8) };
    private readonly TrackBar seek = new() { TickStyle = TickStyle.None, Width = 320, Maximum = 0, BackColor = Color.FromArgb(20, 47, 73) };
    private readonly TrackBar volume = new() { TickStyle = TickStyle.None, Width = 110, Maximum = 100, Value = 100, BackColor = Color.FromArgb(20, 47, 73) };
    private readonly Label time = new() { AutoSize = true, ForeColor = Color.White, Text = "0:00 / 0:00", Margin = new Padding(6, 10, 6, 0) };
    private readonly Label status = new() { AutoSize = true, ForeColor = Color.FromArgb(189, 210, 230), Margin = new Padding(6, 10, 6, 0) };
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 250 };
    private readonly Button pause;
    private readonly Button versions;
    private readonly Button next;
    private readonly Button saga;
    private MpvPlayer? mpv;
    private PlaybackProgress? playback;
    private bool fullscreen;

    public MainForm(bool embedded)
    {
        this.embedded = embedded;
        Text = "FenvaRa";
        Size = new Size(1280, 760);
        BackColor = Color.FromArgb(10, 25, 42);
        Font = new Font("Segoe UI", 10);
        var page = new GradientPage { Dock = DockStyle.Fill };
        Controls.Add(page);
        // The surface is added first so that the bar docks to the bottom and the video fills the
        // rest.
        page.Controls.Add(surface);
        page.Controls.Add(bar);
        AddButton("Retour", Close);
        pause = AddButton("Pause", () => mpv!.Paused = !mpv.Paused);
        bar.Controls.Add(seek);
        bar.Controls.Add(time);
        bar.Controls.Add(volume);
        AddMenu("Audio", () => mpv!.Tracks.Where(track => track.Type == "audio")
            .Select(track => Item(TrackName(track), track.Selected, () => mpv.SelectAudio(track.Id))));
        AddMenu("Sous-titres", () =>
        {
            var tracks = mpv!.Tracks;
            return new[]
            {
                Item("Automatique : forcés", mpv.AutomaticSubtitles && !mpv.FullSubtitles, () => mpv.UseSubtitleMode(false)),
                Item("Automatique : complets", mpv.AutomaticSubtitles && mpv.FullSubtitles, () => mpv.UseSubtitleMode(true))
            }.Concat(tracks.Where(track => track.Type == "sub")
                .Select(track => Item(TrackName(track), !mpv.AutomaticSubtitles && track.Selected, () => mpv.SelectSubtitle(track.Id))));
        });
        // Switching version closes the player; the result carries the version, position and
        // pause state so that the UI can reopen the title where it was.
        versions = AddMenu("Versions", () => PlaybackVersions.Select(version => Item(version.Label, false, () =>
        {
            VersionRequested = version.Id;
            VersionPosition = mpv!.Position;
            VersionPaused = mpv.Paused;
            Close();
        })));
        next = AddButton("Épisode suivant", () =>
        {
            NextRequested = true;
            Close();
        });
        saga = AddButton("Saga", () =>
        {
            SagaRequested = true;
            Close();
        });
        AddButton("Plein écran", () => SetFullscreen(!fullscreen));
        bar.Controls.Add(status);
        seek.Scroll += (_, _) => mpv?.Seek(seek.Value);
        volume.Scroll += (_, _) => mpv?.SetVolume(volume.Value);
        // Arrow keys and Space would otherwise move focus or press a button instead of reaching
        // the surface.
        surface.PreviewKeyDown += (_, e) => e.IsInputKey = true;
        surface.KeyDown += (_, e) => PressKey(e.KeyCode);
        surface.Click += (_, _) => surface.Focus();
        surface.DoubleClick += (_, _) => SetFullscreen(!fullscreen);
        poll.Tick += (_, _) => Poll();
    }

    public (string Id, string Label)[] PlaybackVersions { get; set; } = [];
    public bool HasNextEpisode { get; set; }
    public bool HasSaga { get; set; }
    public PlaybackProgress? LastPlayback { get; private set; }
    public bool PlaybackCompleted { get; private set; }
    public bool NextRequested { get; private set; }
    public string? VersionRequested { get; private set; }
    public double VersionPosition { get; private set; }
    public bool VersionPaused { get; private set; }
    public bool SagaRequested { get; private set; }
    public string? PlaybackDiagnostic { get; private set; }

    public event Action? FullscreenRequested;
    public event Action? FullscreenExitRequested;

    public Task StartEmbeddedAsync(string url, PlaybackProgress playback, bool anime, JsonElement preferences, double? startAt, bool paused)
    {
        this.playback = playback;
        versions.Visible = PlaybackVersions.Length > 1;
        next.Visible = HasNextEpisode;
        saga.Visible = HasSaga;
        mpv = new MpvPlayer(surface.Handle, anime);
        // Pointer events go to the surface rather than mpv's own window, so that a double-click
        // toggles fullscreen.
        mpv.SetProperty("input-cursor", "no");
        if (preferences.ValueKind == JsonValueKind.Object)
        {
            // Absent or unreadable preferences leave the player's defaults.
            if (preferences.TryGetProperty("subtitles", out var subtitles) && subtitles.ValueKind == JsonValueKind.String && subtitles.GetString() == "complete")
            {
                mpv.UseSubtitleMode(true);
            }
            if (preferences.TryGetProperty("volume", out var level) && level.ValueKind == JsonValueKind.Number)
            {
                volume.Value = Math.Clamp((int)level.GetDouble(), 0, 100);
                mpv.SetVolume(volume.Value);
            }
        }
        // Without an explicit start the title resumes where it was last left on this PC.
        var start = startAt ?? store.Get(playback.Key);
        if (start > 0) mpv.SetProperty("start", start.ToString(CultureInfo.InvariantCulture));
        if (paused) mpv.Paused = true;
        mpv.Load(url);
        poll.Start();
        surface.Focus();
        return Task.CompletedTask;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        poll.Stop();
        if (mpv is not null)
        {
            store.Save(playback!.Key, RecordPosition());
            mpv.Dispose();
        }
        base.OnFormClosing(e);
    }

    private void Poll()
    {
        var position = RecordPosition();
        seek.Maximum = (int)Math.Ceiling(LastPlayback?.Duration ?? 0);
        seek.Value = Math.Min(seek.Maximum, (int)position);
        time.Text = $"{Clock(position)} / {Clock(LastPlayback?.Duration ?? 0)}";
        pause.Text = mpv!.Paused ? "Lecture" : "Pause";
        // Reading the tracks lets automatic subtitles pick a track as soon as the file lists them.
        _ = mpv.Tracks;
        // keep-open holds the last frame at the end, where mpv reports eof-reached.
        if (mpv.Property("eof-reached") == "yes")
        {
            PlaybackCompleted = true;
            NextRequested = HasNextEpisode;
            Close();
            return;
        }
        // A file that fails to load leaves mpv idle with no current playlist entry.
        if (PlaybackDiagnostic is null && mpv.Property("playlist-pos") == "-1")
        {
            PlaybackDiagnostic = "Lecture impossible : le flux n’a pas pu être chargé.";
        }
        status.Text = PlaybackDiagnostic ?? (mpv.Buffering ? "Chargement…" : "");
    }

    /// <summary>
    /// Records the current position in LastPlayback once mpv knows the duration, and returns it.
    /// </summary>
    private double RecordPosition()
    {
        double position = mpv!.Position, duration = mpv.Duration;
        if (duration > 0) LastPlayback = playback! with { CurrentTime = position, Duration = duration };
        return position;
    }

    private void PressKey(Keys key)
    {
        switch (key)
        {
            case Keys.Space when mpv is not null:
                mpv.Paused = !mpv.Paused;
                break;
            case Keys.Left or Keys.Right when mpv is not null:
                mpv.Seek(mpv.Position + (key == Keys.Left ? -10 : 10));
                break;
            case Keys.Up or Keys.Down when mpv is not null:
                volume.Value = Math.Clamp(volume.Value + (key == Keys.Up ? 5 : -5), 0, 100);
                mpv.SetVolume(volume.Value);
                break;
            case Keys.F:
                SetFullscreen(!fullscreen);
                break;
            case Keys.Escape when fullscreen:
                SetFullscreen(false);
                break;
            case Keys.Escape:
                Close();
                break;
        }
    }

    private void SetFullscreen(bool value)
    {
        // Embedded, the host window goes fullscreen around the player; alone, the form does.
        if (embedded)
        {
            (value ? FullscreenRequested : FullscreenExitRequested)?.Invoke();
        }
        else
        {
            FormBorderStyle = value ? FormBorderStyle.None : FormBorderStyle.Sizable;
            WindowState = value ? FormWindowState.Maximized : FormWindowState.Normal;
        }
        fullscreen = value;
    }

    private Button AddButton(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(25, 55, 82), ForeColor = Color.White };
        button.FlatAppearance.BorderSize = 0;
        // Focus goes back to the surface so that the player's keys keep working after a click.
        button.Click += (_, _) =>
        {
            click();
            if (!IsDisposed) surface.Focus();
        };
        bar.Controls.Add(button);
        return button;
    }

    private Button AddMenu(string text, Func<IEnumerable<ToolStripMenuItem>> items)
    {
        var menu = new ContextMenuStrip();
        // The entries are rebuilt at each opening so that they follow the file's current tracks.
        menu.Opening += (_, e) =>
        {
            menu.Items.Clear();
            if (mpv is not null) menu.Items.AddRange(items().ToArray());
            e.Cancel = menu.Items.Count == 0;
        };
        Button? button = null;
        button = AddButton(text, () => menu.Show(button!, new Point(0, 0), ToolStripDropDownDirection.AboveRight));
        button.ContextMenuStrip = menu;
        return button;
    }

    private static ToolStripMenuItem Item(string text, bool selected, Action pick) =>
        new(text, null, (_, _) => pick()) { Checked = selected };

    private static string TrackName(MpvTrack track) =>
        track.Title != "" ? track.Title : track.Language != "" ? track.Language : $"Piste {track.Id}";

    private static string Clock(double seconds) => $"{(int)seconds / 60}:{(int)seconds % 60:00}";
}
