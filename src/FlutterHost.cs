/*
 * Embeds a Flutter engine's window inside a Windows Forms window and answers the JSON requests the
 * Flutter code sends over one message channel. Each message is copied out of the native buffer,
 * handled on the form's thread, and answered with either a one-element result array or a
 * three-element error array. Handlers read JSON files in a per-user folder and replace them
 * through a temporary file. They also proxy a fixed set of site API paths through one
 * cookie-carrying HttpClient, whose session cookie is mirrored into the vault. Playback runs an
 * embedded player over the Flutter view until it closes. A shared cancellation source and the
 * controller handle tie pending work to the window's lifetime.
 */
using System.Net;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenvaRa.Native;

/// <summary>
/// Hosts the Flutter view as a child window and answers calls on the "fenvara/native" channel. It
/// stores JSON state under the local app data folder and swaps in an embedded player during
/// playback.
/// </summary>
sealed class FlutterHost : Form
{
    /// <summary>
    /// Set only by ui.ready, and true when the UI reported more than zero titles. Program turns a
    /// false value in a smoke run into exit code 1.
    /// </summary>
    public bool SmokeSucceeded { get; private set; }
    /// <summary>
    /// FENVARA_ORIGIN points the program at another copy of the site, such as a local one.
    /// </summary>
    internal static readonly Uri Origin = new(Environment.GetEnvironmentVariable("FENVARA_ORIGIN") ?? "https://fenvara.example");
    /// <summary>
    /// Passed to the update service when it is constructed. Version is the text that bootstrap
    /// reports to the UI.
    /// </summary>
    private const int VersionCode = 24;
    private const string Version = "0.10.0-beta";
    /// <summary>
    /// Every JSON file, temporary copy and log lives here. Writers create the folder on demand, and
    /// readers treat a missing folder or file as empty through their IOException catches.
    /// </summary>
    private readonly string storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvaRa");
    private readonly SessionVault vault = new();
    /// <summary>
    /// One cookie container holds the site session for every request. RequestAsync reads the
    /// session cookie back out of it after each response.
    /// </summary>
    private readonly HttpClientHandler handler = new() { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.All };
    private readonly HttpClient api;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable for as long as the
    /// form lives.
    /// </summary>
    private readonly FlutterNative.MessageCallback callback;
    private readonly WindowsUpdateService updates = new(VersionCode);
    /// <summary>
    /// Canceled in Shutdown. HTTP calls, saves and the update download all take its token, so
    /// closing the window stops them.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Non-zero from StartEngine until Shutdown. WndProc and the reply path both check it, so
    /// nothing is sent to the engine after the view is destroyed.
    /// </summary>
    private IntPtr controller;
    private IntPtr flutterWindow;
    private IntPtr messenger;
    /// <summary>
    /// Non-null only while playback is open. It blocks a second play request and update.action, and
    /// it stops Activated from moving focus to the Flutter window.
    /// </summary>
    private MainForm? player;
    private WindowsRelease? release;
    /// <summary>
    /// Path of a downloaded installer. While it is set, update.action installs instead of
    /// downloading.
    /// </summary>
    private string? installer;
    /// <summary>
    /// The running or last download. It is restarted only after it faulted or was canceled, so
    /// repeated checks never start parallel downloads.
    /// </summary>
    private Task? download;
    private Rectangle normalBounds;
    private bool fullscreen;
    /// <summary>
    /// Returned by update.check until an installer exists. DownloadUpdateAsync rewrites it with
    /// progress, completion or a retry prompt.
    /// </summary>
    private string updateLabel = "Mise à jour disponible";
    private readonly bool smoke;
    private System.Windows.Forms.Timer? smokeTimeout;

    /// <summary>
    /// The engine start is wired to Shown, so the form handle exists before the Flutter window is
    /// parented to it.
    /// </summary>
    public FlutterHost(bool smoke = false)
    {
        this.smoke = smoke;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // Without a primary screen, a 1440 by 900 area is assumed. A 1366 by 728 working area
        // gives a 1306 by 668 window, and larger screens are capped at 1380 by 900.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1440, 900);
        Text = "FenvaRa";
        Size = new Size(Math.Min(1380, area.Width - 60), Math.Min(900, area.Height - 60));
        MinimumSize = new Size(800, 560);
        BackColor = Color.FromArgb(18, 34, 56);
        StartPosition = FormStartPosition.CenterScreen;
        // A smoke run keeps the window invisible and out of the taskbar, while the UI still starts
        // normally.
        if (smoke)
        {
            Opacity = 0;
            ShowInTaskbar = false;
        }
        // Must be assigned before StartEngine registers it with the messenger.
        callback = ReceiveMessage;
        api = new HttpClient(handler) { BaseAddress = Origin, Timeout = TimeSpan.FromSeconds(30) };
        api.DefaultRequestHeaders.UserAgent.ParseAdd("FenvaRaShared/0.6");
        // A saved token is replayed as the session cookie on the site root path, so the first API
        // call already carries the session.
        var token = vault.Load();
        if (token is not null)
        {
            handler.CookieContainer.Add(Origin, new Cookie("fenvara_session", token, "/"));
        }
        Shown += (_, _) => StartEngine();
        Resize += (_, _) => ResizeView();
        // While a player is embedded, it keeps focus. Otherwise, reactivating the window hands
        // keyboard focus back to the Flutter child window.
        Activated += (_, _) =>
        {
            if (player is null && flutterWindow != IntPtr.Zero)
            {
                FlutterNative.SetFocus(flutterWindow);
            }
        };
        FormClosing += (_, _) => Shutdown();
    }

    /// <summary>
    /// The channel callback is registered before the view controller is created. The view is
    /// reparented and sized before it is shown and redrawn. A zero engine or controller handle
    /// aborts with an exception.
    /// </summary>
    private void StartEngine()
    {
        var properties = new FlutterNative.Properties
        {
            Assets = Path.Combine(AppContext.BaseDirectory, "data", "flutter_assets"),
            Icu = Path.Combine(AppContext.BaseDirectory, "data", "icudtl.dat"),
            Aot = Path.Combine(AppContext.BaseDirectory, "data", "app.so"),
            UiThreadPolicy = 1
        };
        var engine = FlutterNative.FlutterDesktopEngineCreate(ref properties);
        if (engine == IntPtr.Zero) throw new InvalidOperationException("Le moteur d’interface Flutter n’a pas démarré.");
        messenger = FlutterNative.FlutterDesktopEngineGetMessenger(engine);
        FlutterNative.FlutterDesktopMessengerSetCallback(messenger, "fenvara/native", callback, IntPtr.Zero);
        controller = FlutterNative.FlutterDesktopViewControllerCreate(ClientSize.Width, ClientSize.Height, engine);
        if (controller == IntPtr.Zero) throw new InvalidOperationException("La fenêtre Flutter n’a pas démarré.");
        var view = FlutterNative.FlutterDesktopViewControllerGetView(controller);
        flutterWindow = FlutterNative.FlutterDesktopViewGetHWND(view);
        // Making the Flutter window a child of this form lets ResizeView place it in client
        // coordinates.
        FlutterNative.SetParent(flutterWindow, Handle);
        ResizeView();
        FlutterNative.ShowWindow(flutterWindow, 5);
        FlutterNative.SetFocus(flutterWindow);
        FlutterNative.FlutterDesktopViewControllerForceRedraw(controller);
        // If ui.ready never arrives within 60 seconds, the timer logs the timeout and closes the
        // window, leaving SmokeSucceeded false.
        if (smoke)
        {
            smokeTimeout = new System.Windows.Forms.Timer { Interval = 60_000 };
            smokeTimeout.Tick += (_, _) =>
            {
                Log("La validation du démarrage Flutter a expiré.");
                Close();
            };
            smokeTimeout.Start();
        }
    }

    /// <summary>
    /// Fills the whole client area with the Flutter window. It runs on every resize and once at
    /// start, and does nothing before the view exists.
    /// </summary>
    private void ResizeView()
    {
        if (flutterWindow != IntPtr.Zero)
        {
            FlutterNative.MoveWindow(flutterWindow, 0, 0, ClientSize.Width, ClientSize.Height, true);
        }
    }

    /// <summary>
    /// The Flutter controller gets the first look at every top-level message. If it reports the
    /// message handled, its result is returned and the form's own processing is skipped. The
    /// message id and WParam are reinterpreted as unsigned values without overflow checks.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        if (controller != IntPtr.Zero && FlutterNative.FlutterDesktopViewControllerHandleTopLevelWindowProc(
            controller,
            Handle,
            unchecked((uint)message.Msg),
            (nuint)(nint)message.WParam,
            message.LParam,
            out var result))
        {
            message.Result = result;
            return;
        }
        base.WndProc(ref message);
    }

    /// <summary>
    /// The payload and the response handle are copied out of the native message before anything is
    /// posted. BeginInvoke then runs the handling on the form's thread.
    /// </summary>
    private void ReceiveMessage(IntPtr nativeMessenger, IntPtr nativeMessage, IntPtr _)
    {
        var raw = Marshal.PtrToStructure<FlutterNative.Message>(nativeMessage);
        var response = raw.Response;
        // checked throws instead of wrapping if the length does not fit in an int.
        var incoming = new byte[checked((int)raw.Length)];
        Marshal.Copy(raw.Data, incoming, 0, incoming.Length);
        // The async lambda becomes an async void Action, so the single try below is what turns
        // every failure into a reply instead of an unobserved exception.
        BeginInvoke(new Action(async () =>
        {
            byte[] outgoing;
            try
            {
                using var document = JsonDocument.Parse(incoming);
                var method = document.RootElement.GetProperty("method").GetString() ?? "";
                // A missing args leaves a default JsonElement, so handlers that read it throw and
                // the caller gets an error reply. The clone lets args outlive the parsed document.
                var args = document.RootElement.TryGetProperty("args", out var value) ? value.Clone() : default;
                var result = await HandleAsync(method, args);
                // Success replies are a one-element array, for example [null] after a save.
                outgoing = JsonSerializer.SerializeToUtf8Bytes(new object?[] { result });
            }
            catch (Exception exception)
            {
                // Errors are sent as the code native, the exception message and a null third
                // element.
                outgoing = JsonSerializer.SerializeToUtf8Bytes(new object?[] { "native", exception.Message, null });
            }
            // No reply is sent when the controller is already destroyed or when the message
            // carries no response handle.
            if (controller != IntPtr.Zero && response != IntPtr.Zero)
            {
                FlutterNative.FlutterDesktopMessengerSendResponse(nativeMessenger, response, outgoing, (nuint)outgoing.Length);
            }
        }));
    }

    /// <summary>
    /// Dispatches on the method name, and unknown names throw into an error reply. The two read
    /// methods return null when their file is missing or is not valid JSON.
    /// </summary>
    private async Task<object?> HandleAsync(string method, JsonElement args)
    {
        switch (method)
        {
            case "bootstrap":
                return Bootstrap();
            case "request":
                return await RequestAsync(args);
            case "cache.read":
                try
                {
                    using var document = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(storage, "catalog-cache.json")));
                    return document.RootElement.Clone();
                }
                catch (Exception exception) when (exception is IOException or JsonException)
                {
                    return null;
                }
            case "cache.write":
                // The raw JSON text of args.value is stored unchanged.
                await SaveJsonAsync("catalog-cache.json", args.GetProperty("value").GetRawText());
                return null;
            case "favorites.save":
                await SaveJsonAsync("favorites.json", args.GetProperty("ids").GetRawText());
                return null;
            case "settings.read":
                try
                {
                    using var document = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(storage, "experience-settings.json")));
                    return document.RootElement.Clone();
                }
                catch (Exception exception) when (exception is IOException or JsonException)
                {
                    return null;
                }
            case "settings.save":
                await SaveJsonAsync("experience-settings.json", args.GetProperty("value").GetRawText());
                return null;
            case "play":
                return await PlayAsync(args);
            case "openLink":
            {
                var path = args.GetProperty("path").GetString();
                // Only these four paths are opened in the default browser, joined to the origin's
                // scheme and authority.
                if (path is not ("/applications" or "/propositions" or "/uploads" or "/admin"))
                {
                    throw new InvalidOperationException("Lien invalide.");
                }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"{Origin.GetLeftPart(UriPartial.Authority)}{path}") { UseShellExecute = true });
                return null;
            }
            case "update.check":
                // Each check replaces the stored release. A null release returns null to the UI.
                release = await updates.CheckAsync(lifetime.Token);
                if (release is null) return null;
                // A running or finished download is kept, and a new one starts only when none
                // exists or the last one faulted or was canceled.
                if (download is null || download.IsFaulted || download.IsCanceled) download = DownloadUpdateAsync();
                // The action text becomes Installer la mise à jour once the installer path is set.
                // Otherwise it is the current progress or retry label.
                return new { action = installer is null ? updateLabel : "Installer la mise à jour", version = release.VersionName, notes = release.Notes };
            case "update.action":
            {
                if (player is not null) throw new InvalidOperationException("Ferme le lecteur avant d’installer une mise à jour.");
                if (installer is not null)
                {
                    WindowsUpdateService.Install(installer);
                }
                else if (release is not null && (download is null || download.IsFaulted || download.IsCanceled))
                {
                    download = DownloadUpdateAsync();
                }
                return null;
            }
            case "ui.ready":
                // A title count above zero marks the smoke run successful. Close is posted rather
                // than called, so this reply is sent before the window closes.
                SmokeSucceeded = args.GetProperty("titles").GetInt32() > 0;
                if (smoke)
                {
                    BeginInvoke(Close);
                }
                return null;
            default:
                throw new InvalidOperationException("Action native inconnue.");
        }
    }

    /// <summary>
    /// Gathers the platform, version, favorites and progress entries for the UI's start. Each file
    /// is optional, and a missing or unparsable file adds nothing.
    /// </summary>
    private object Bootstrap()
    {
        string[] favorites;
        try
        {
            favorites = JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(storage, "favorites.json"))) ?? [];
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            favorites = [];
        }
        var progress = new List<object?>();
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(storage, "shared-progress.json")));
            // Entries from shared-progress.json are added first, cloned so they outlive the
            // document.
            progress.AddRange(document.RootElement.EnumerateArray().Select(entry => (object?)entry.Clone()));
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
        }
        try
        {
            // Older progress.json maps keys to seconds. Each entry is converted only if its key
            // has at least two parts, its value is finite, and no newer entry has the same key.
            var legacy = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(Path.Combine(storage, "progress.json"))) ?? new Dictionary<string, double>();
            foreach (var pair in legacy)
            {
                var parts = pair.Key.Split(':');
                if (parts.Length < 2 || !double.IsFinite(pair.Value) || progress.OfType<JsonElement>().Any(entry => entry.GetProperty("key").GetString() == pair.Key))
                {
                    continue;
                }
                int? season = null;
                int? episode = null;
                // For series:abc:s2:e5, dropping the first letter of the last two parts gives
                // season 2 and episode 5. For film:abc, season and episode stay null, and
                // catalogId is abc in both cases.
                if (parts.Length == 4 && int.TryParse(parts[2].AsSpan(1), out var parsedSeason) && int.TryParse(parts[3].AsSpan(1), out var parsedEpisode))
                {
                    season = parsedSeason;
                    episode = parsedEpisode;
                }
                progress.Add(new { key = pair.Key, catalogId = parts[1], currentTime = pair.Value, season, episode });
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
        }
        return new { platform = "windows", version = Version, favorites, progress };
    }

    /// <summary>
    /// A body turns the call into a JSON POST with an Origin header. Without a body it is a GET
    /// against the path, resolved relative to the client's base address.
    /// </summary>
    private async Task<JsonElement> RequestAsync(JsonElement args)
    {
        var path = args.GetProperty("path").GetString() ?? "";
        // For example, /api/catalog/list and /api/auth.php?action=x pass. /api/auth.php without a
        // query string, or any other route, is refused.
        if ((!path.StartsWith("/api/catalog", StringComparison.Ordinal)
             && !path.StartsWith("/api/auth.php?", StringComparison.Ordinal)
             && !path.StartsWith("/api/user_sync.php?", StringComparison.Ordinal)
             && !path.StartsWith("/api/experience.php?", StringComparison.Ordinal)
             && !path.StartsWith("/api/discovery.php?", StringComparison.Ordinal))
            || path.StartsWith("//", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Route non autorisée.");
        }
        var hasBody = args.TryGetProperty("body", out var body);
        using var request = new HttpRequestMessage(hasBody ? HttpMethod.Post : HttpMethod.Get, path);
        if (hasBody)
        {
            request.Content = new StringContent(body.GetRawText(), System.Text.Encoding.UTF8, "application/json");
            request.Headers.TryAddWithoutValidation("Origin", Origin.GetLeftPart(UriPartial.Authority));
        }
        using var response = await api.SendAsync(request, lifetime.Token);
        // The jar is checked after every response and any session token is saved. An auth call
        // that leaves no session cookie clears the stored token.
        var token = handler.CookieContainer.GetCookies(Origin)["fenvara_session"]?.Value;
        if (!string.IsNullOrEmpty(token)) vault.Save(token);
        else if (path.StartsWith("/api/auth.php?", StringComparison.Ordinal)) vault.Clear();
        using var stream = await response.Content.ReadAsStreamAsync(lifetime.Token);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: lifetime.Token);
        // The body is parsed even for failures. A server message in its error property is passed
        // on; otherwise the status code is reported, as in Erreur serveur 503.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : $"Erreur serveur {(int)response.StatusCode}.");
        }
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Writes to a sibling .shared.tmp file and then moves it over the destination. An interrupted
    /// or canceled write therefore leaves the previous file in place.
    /// </summary>
    private async Task SaveJsonAsync(string name, string json)
    {
        Directory.CreateDirectory(storage);
        var destination = Path.Combine(storage, name);
        var temporary = destination + ".shared.tmp";
        await File.WriteAllTextAsync(temporary, json, lifetime.Token);
        File.Move(temporary, destination, true);
    }

    /// <summary>
    /// Embeds a fresh player over the Flutter view and waits until that player closes. It then
    /// stores the last position locally, tries to sync it to the server, and returns the flags the
    /// player set.
    /// </summary>
    private async Task<object?> PlayAsync(JsonElement args)
    {
        if (player is not null) throw new InvalidOperationException("Un lecteur est déjà ouvert.");
        var validatedUrl = CatalogApi.ValidateStream(args.GetProperty("url").GetString() ?? "");
        var mediaId = args.GetProperty("mediaId").GetString() ?? "";
        // mediaId must be 1 to 180 letters, digits, underscores or hyphens, since it becomes part
        // of the progress key.
        if (!Regex.IsMatch(mediaId, "^[a-zA-Z0-9_-]{1,180}$")) throw new InvalidOperationException("Titre invalide.");
        var kind = args.GetProperty("kind").GetString() ?? "film";
        // season and episode must be present as numbers even for films, because they are read
        // unconditionally.
        var season = args.GetProperty("season").GetInt32();
        var episode = args.GetProperty("episode").GetInt32();
        // For kind serie, mediaId abc, season 2 and episode 5, the key is series:abc:s2:e5. Any
        // other kind gives film:abc and drops season and episode.
        var key = kind == "serie" ? $"series:{mediaId}:s{season}:e{episode}" : $"film:{mediaId}";
        var playback = new PlaybackProgress(
            Key: key,
            CatalogId: mediaId,
            Title: args.GetProperty("title").GetString() ?? "",
            EpisodeTitle: args.GetProperty("episodeTitle").GetString() ?? "",
            Cover: args.GetProperty("cover").GetString() ?? "",
            Type: kind,
            Season: kind == "serie" ? season : null,
            Episode: kind == "serie" ? episode : null,
            CurrentTime: 0,
            Duration: 0,
            ProfileId: args.TryGetProperty("profileId", out var profileValue) ? profileValue.GetString() ?? "main" : "main");
        // Completed by the player's FormClosed handler.
        var finished = new TaskCompletionSource();
        // The player is a borderless child control filling the form, not a separate window.
        player = new MainForm(true) { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill };
        // The player field is nulled when the form closes, but the code below still needs this
        // instance.
        var currentPlayer = player;
        if (args.TryGetProperty("versions", out var options) && options.ValueKind == JsonValueKind.Array)
        {
            // Options lacking an id or a label are dropped. A null id becomes empty, and a null
            // label becomes a generic text.
            player.PlaybackVersions = options
                .EnumerateArray()
                .Where(option => option.TryGetProperty("id", out _) && option.TryGetProperty("label", out _))
                .Select(option => (option.GetProperty("id").GetString() ?? "", option.GetProperty("label").GetString() ?? "Version disponible"))
                .ToArray();
        }
        // Only a JSON true enables these flags. A missing property or any other value means false.
        player.HasNextEpisode = args.TryGetProperty("hasNext", out var hasNext) && hasNext.ValueKind == JsonValueKind.True;
        player.HasSaga = args.TryGetProperty("hasSaga", out var hasSaga) && hasSaga.ValueKind == JsonValueKind.True;
        player.FullscreenRequested += ToggleFullscreen;
        player.FullscreenExitRequested += () =>
        {
            if (fullscreen)
            {
                ToggleFullscreen();
            }
        };
        // The player is detached and fullscreen is left before the Flutter view is restored. Only
        // then is the waiting PlayAsync released.
        player.FormClosed += (_, _) =>
        {
            Controls.Remove(currentPlayer);
            player = null;
            if (fullscreen) ToggleFullscreen();
            // Returning from native playback must restore the Flutter
            // presentation immediately. Focus alone left Windows showing the
            // last transferred frame until the user resized or minimized the
            // window.
            FlutterNative.ShowWindow(flutterWindow, 5);
            FlutterNative.SetFocus(flutterWindow);
            FlutterNative.FlutterDesktopViewControllerForceRedraw(controller);
            finished.TrySetResult();
        };
        Controls.Add(player);
        FlutterNative.ShowWindow(flutterWindow, 0);
        player.Show();
        player.BringToFront();
        player.Focus();
        try
        {
            // startAt is used only when it is a number, otherwise null is passed. anime and
            // preferences are required.
            await player.StartEmbeddedAsync(
                validatedUrl,
                playback,
                args.GetProperty("anime").GetBoolean(),
                args.GetProperty("preferences"),
                args.TryGetProperty("startAt", out var startValue) && startValue.TryGetDouble(out var startAt) ? startAt : null,
                args.TryGetProperty("paused", out var pausedValue) && pausedValue.ValueKind == JsonValueKind.True);
            // The method returns only after the player has closed, not when StartEmbeddedAsync
            // finishes.
            await finished.Task;
            // The local history must not depend on an immediate server round
            // trip. A temporary account/network error would otherwise discard
            // the just-completed playback and drop it from Récements.
            var last = currentPlayer.LastPlayback;
            if (last is not null)
            {
                // With a current time of 570 and a duration of 600, percent is 95 and completed is
                // true, since 0.95 is the threshold.
                var snapshot = new
                {
                    key = last.Key,
                    catalogId = last.CatalogId,
                    title = last.Title,
                    episodeTitle = last.EpisodeTitle,
                    cover = last.Cover,
                    type = last.Type,
                    season = last.Season,
                    episode = last.Episode,
                    currentTime = last.CurrentTime,
                    duration = last.Duration,
                    percent = last.CurrentTime * 100 / last.Duration,
                    completed = last.CurrentTime / last.Duration >= 0.95,
                    updatedAt = DateTimeOffset.UtcNow.ToString("O")
                };
                // The new snapshot goes first and any older entry with the same key is dropped, so
                // the list holds one entry per key with the latest in front.
                var viewedEntries = new List<JsonElement> { JsonSerializer.SerializeToElement(snapshot) };
                try
                {
                    using var current = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(storage, "shared-progress.json")));
                    viewedEntries.AddRange(current.RootElement.EnumerateArray()
                        .Where(entry => entry.GetProperty("key").GetString() != last.Key)
                        .Select(entry => entry.Clone()));
                }
                catch (Exception exception) when (exception is IOException or JsonException)
                {
                }
                // Only the main profile writes the local file. Other profiles are only sent to the
                // server.
                if (playback.ProfileId == "main")
                {
                    await SaveJsonAsync("shared-progress.json", JsonSerializer.Serialize(viewedEntries));
                }
                var session = handler.CookieContainer.GetCookies(Origin)["fenvara_session"]?.Value;
                // The sync is tried only with a session cookie. Failures other than cancellation
                // are logged and do not change the returned result.
                if (!string.IsNullOrEmpty(session))
                {
                    try
                    {
                        await RequestAsync(JsonSerializer.SerializeToElement(new { path = "/api/user_sync.php?action=sync_progress", body = new { progress = snapshot, profileId = playback.ProfileId } }));
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        Log("Synchronisation différée : " + exception.Message);
                    }
                }
            }
            return new
            {
                completed = currentPlayer.PlaybackCompleted,
                forward = currentPlayer.NextRequested,
                version = currentPlayer.VersionRequested,
                position = currentPlayer.VersionPosition,
                paused = currentPlayer.VersionPaused,
                saga = currentPlayer.SagaRequested,
                diagnostic = currentPlayer.PlaybackDiagnostic
            };
        }
        catch
        {
            // Closes the player if it is still set, then passes the error on as an error reply.
            player?.Close();
            throw;
        }
    }

    /// <summary>
    /// Going through Normal first lets the borderless maximize apply even if the window was already
    /// maximized. Leaving restores the border and the bounds saved on entry.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (!fullscreen)
        {
            normalBounds = Bounds;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = normalBounds;
        }
        fullscreen = !fullscreen;
    }

    /// <summary>
    /// Progress rewrites updateLabel; for example, 30 of 120 units received shows Mise à jour :
    /// 25%. An unknown or zero total shows a plain downloading text.
    /// </summary>
    private async Task DownloadUpdateAsync()
    {
        try
        {
            var progress = new Progress<UpdateTransfer>(transfer =>
                updateLabel = transfer.Total is > 0 ? $"Mise à jour : {transfer.Received * 100 / transfer.Total}%" : "Téléchargement de la mise à jour…");
            // release is set by update.check before any call starts this download.
            installer = await updates.DownloadAsync(release!, progress, lifetime.Token);
            updateLabel = "Installer la mise à jour";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // The task is left faulted so that update.check and update.action start it again.
            updateLabel = "Réessayer la mise à jour";
            throw;
        }
    }

    /// <summary>
    /// Cancels pending work first, then closes the player and destroys the controller. The handle
    /// is zeroed before destruction, so WndProc and pending replies treat the engine as gone.
    /// </summary>
    private void Shutdown()
    {
        lifetime.Cancel();
        smokeTimeout?.Stop();
        smokeTimeout?.Dispose();
        player?.Close();
        if (controller != IntPtr.Zero)
        {
            var destroy = controller;
            controller = IntPtr.Zero;
            FlutterNative.FlutterDesktopViewControllerDestroy(destroy);
        }
        api.Dispose();
    }

    /// <summary>
    /// Appends a timestamped line. It records the smoke timeout and deferred sync failures.
    /// </summary>
    private void Log(string text)
    {
        Directory.CreateDirectory(storage);
        File.AppendAllText(Path.Combine(storage, "shared-startup-error.log"), $"{DateTimeOffset.Now} {text}{Environment.NewLine}");
    }
}
