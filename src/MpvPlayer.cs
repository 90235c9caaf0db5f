/*
 * Drives an embedded libmpv player through P/Invoke, drawing into a native window or, when
 * headless, sending audio and video to null outputs. The constructor sets every option, including
 * languages and one fixed subtitle style, before mpv_initialize; if any step fails it disposes the
 * instance and rethrows. After that, every property read and command goes through the single
 * handle, and negative libmpv codes become exceptions through Check. Reading Tracks also applies
 * automatic subtitle selection from SubtitlePolicy whenever the set of subtitle tracks changes,
 * and UseSubtitleMode forces that choice again. Dispose swaps the handle to zero, after which
 * getters read null or zero.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace FenvaRa.Native;

internal sealed class MpvPlayer : IDisposable
{
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_create")]
    private static extern nint MpvCreate();

    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_set_option_string")]
    private static extern int MpvSetOptionString(nint context,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_initialize")]
    private static extern int MpvInitialize(nint context);

    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_command")]
    private static extern int MpvCommand(nint context, nint arguments);

    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_get_property")]
    private static extern int MpvGetProperty(nint context,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, out double value);

    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_get_property_string")]
    private static extern nint MpvGetPropertyStringNative(nint context,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_set_property_string")]
    private static extern int MpvSetPropertyString(nint context,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_free")]
    private static extern void MpvFree(nint data);

    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_terminate_destroy")]
    private static extern void MpvTerminateDestroy(nint context);

    /// <summary>
    /// Zero before creation succeeds and after Dispose; every getter checks it before calling
    /// libmpv.
    /// </summary>
    private nint handle;
    /// <summary>
    /// Fingerprint of the subtitle tracks the automatic choice was last made for; it starts empty,
    /// so no choice is made while a file has no subtitle tracks.
    /// </summary>
    private string subtitleCatalog = "";
    /// <summary>
    /// Cleared when a specific subtitle track is picked, so later Tracks reads keep that pick until
    /// UseSubtitleMode turns automatic mode back on.
    /// </summary>
    public bool AutomaticSubtitles { get; private set; } = true;
    public bool FullSubtitles { get; private set; }

    public MpvPlayer(nint videoWindow, bool anime = false, bool headless = false)
    {
        // Only headless mode, which has null outputs, may run without a window.
        if (videoWindow == nint.Zero && !headless)
        {
            throw new ArgumentException("Fenêtre vidéo absente.");
        }
        handle = MpvCreate();
        if (handle == nint.Zero)
        {
            throw new InvalidOperationException("Impossible d’initialiser libmpv.");
        }
        try
        {
            if (headless)
            {
                Check(MpvSetOptionString(handle, "vo", "null"), "Sortie vidéo de test");
                Check(MpvSetOptionString(handle, "ao", "null"), "Sortie audio de test");
            }
            else
            {
                // The window handle is passed as the decimal of its low 32 bits; for example,
                // 0x1A2B becomes "6699".
                Check(MpvSetOptionString(handle, "wid",
                    ((uint)videoWindow.ToInt64()).ToString()), "Fenêtre vidéo");
            }
            Check(MpvSetOptionString(handle, "hwdec", "auto-safe"), "Décodage vidéo");
            Check(MpvSetOptionString(handle, "keep-open", "yes"), "Fin de lecture");
            Check(MpvSetOptionString(handle, "alang", anime ? "ja,jpn" : "fr,fra"), "Langue audio");
            Check(MpvSetOptionString(handle, "slang", "fr,fra"), "Langue des sous-titres");
            // Subtitles stay off until Tracks sees the loaded tracks and applies the policy.
            Check(MpvSetOptionString(handle, "sid", "no"), "Sous-titres avant chargement des pistes");
            foreach ((string name, string value) in new (string Name, string Value)[]
            {
                // Strip the cue's own styling so every track renders through
                // the one uniform style below.
                ("sub-ass-override", "strip"),
                ("sub-color", "#FFFFFFFF"),
                ("sub-back-color", "#00000000"),
                // Black outline, no shadow.
                ("sub-border-color", "#FF000000"), ("sub-border-size", "2.5"),
                ("sub-shadow-offset", "0"), ("sub-font", "sans-serif"),
                ("sub-font-size", "34"),
                ("sub-bold", "yes"),
            })
            {
                Check(MpvSetOptionString(handle, name, value), "Style des sous-titres");
            }
            // Options set after this call would not go through the option path, so this must come
            // last.
            Check(MpvInitialize(handle), "Initialisation libmpv");
        }
        catch
        {
            // Frees the created instance so a failed constructor leaves nothing behind.
            Dispose();
            throw;
        }
    }

    public void Load(string url)
    {
        CatalogApi.ValidateStream(url);
        // The "replace" mode swaps the current file for the new URL.
        Command("loadfile", url, "replace");
    }

    public bool Paused
    {
        // A null read, as after disposal, counts as not paused.
        get => MpvGetPropertyString(handle, "pause") == "yes";
        set => Check(MpvSetPropertyString(handle, "pause", value ? "yes" : "no"), "Pause");
    }

    public double Position => Number("time-pos");
    public double Duration => Number("duration");
    public bool Buffering => MpvGetPropertyString(handle, "paused-for-cache") == "yes";

    /// <summary>
    /// Negative targets clamp to 0, and the invariant culture gives "12.5" rather than "12,5" under
    /// a French culture.
    /// </summary>
    public void Seek(double seconds) => Check(MpvSetPropertyString(handle, "time-pos",
            Math.Max(0, seconds).ToString(CultureInfo.InvariantCulture)), "Position");

    /// <summary>
    /// Out-of-range values clamp; for example, 150 is sent as "100".
    /// </summary>
    public void SetVolume(int value) => Check(MpvSetPropertyString(handle, "volume",
        Math.Clamp(value, 0, 100).ToString()), "Volume");

    public void SetProperty(string name, string value) => Check(MpvSetPropertyString(handle, name, value), name);

    public string? Property(string name) => MpvGetPropertyString(handle, name);

    public IReadOnlyList<MpvTrack> Tracks
    {
        get
        {
            // An unreadable count, such as before a file loads, gives an empty list.
            if (!int.TryParse(MpvGetPropertyString(handle, "track-list/count"),
                out int total))
            {
                return [];
            }
            List<MpvTrack> tracks = [];
            // At most 64 entries are scanned; video tracks and entries without a numeric id are
            // skipped.
            for (int index = 0; index < Math.Min(total, 64); index++)
            {
                string prefix = $"track-list/{index}/";
                string? type = MpvGetPropertyString(handle, prefix + "type");
                if ((type is "audio" or "sub")
                    && int.TryParse(MpvGetPropertyString(handle, prefix + "id"), out int id))
                {
                    tracks.Add(new MpvTrack(id, type,
                        MpvGetPropertyString(handle, prefix + "lang") ?? "",
                        MpvGetPropertyString(handle, prefix + "title") ?? "",
                        MpvGetPropertyString(handle, prefix + "selected") == "yes",
                        MpvGetPropertyString(handle, prefix + "forced") == "yes"));
                }
            }
            // The fingerprint joins id, language, title and forced flag; for example, track 3 in
            // "fr" with no title and forced set gives "3:fr::True".
            string subtitleCatalog = string.Join("|", tracks
                .Where(track => track.Type == "sub")
                .Select(track => $"{track.Id}:{track.Language}:{track.Title}:{track.Forced}"));
            // The policy runs once per new subtitle set, so repeated reads do not override the
            // choice.
            if (AutomaticSubtitles && subtitleCatalog != this.subtitleCatalog)
            {
                int? selected = SubtitlePolicy.Choose(tracks, FullSubtitles);
                this.subtitleCatalog = subtitleCatalog;
                // A null choice from the policy turns subtitles off.
                SetProperty("sid", selected?.ToString() ?? "no");
                // The Selected flags were read before sid changed, so the returned list is rebuilt
                // to match the new choice.
                tracks = [.. tracks.Select(track =>
                    track.Type == "sub" ? track with { Selected = track.Id == selected } : track)];
            }
            return tracks;
        }
    }

    public void SelectAudio(int id) => Check(MpvSetPropertyString(handle, "aid", id.ToString()), "Piste audio");

    public void SelectSubtitle(int? id)
    {
        // Null means go back to automatic selection in the non-full mode.
        if (id is null)
        {
            UseSubtitleMode(false);
            return;
        }
        AutomaticSubtitles = false;
        Check(MpvSetPropertyString(handle, "sid", id.ToString()), "Sous-titres");
    }

    public void UseSubtitleMode(bool complete)
    {
        FullSubtitles = complete;
        AutomaticSubtitles = true;
        // Force immediate reselection for the unchanged track catalogue.
        subtitleCatalog = "\0";
        // Reading Tracks applies the policy at once, using the reset fingerprint.
        _ = Tracks;
    }

    /// <summary>
    /// Format 5 is libmpv's double format; a failed read, a non-finite value or a negative value
    /// all give 0, for example the duration before a file loads.
    /// </summary>
    private double Number(string name) => handle != nint.Zero &&
        MpvGetProperty(handle, name, 5, out double value) >= 0 && double.IsFinite(value)
            ? Math.Max(0, value)
            : 0;

    private void Command(params string[] args)
    {
        // The extra slot stays zero and acts as the null terminator that mpv_command expects.
        IntPtr[] pointers = new IntPtr[args.Length + 1];
        IntPtr array = IntPtr.Zero;
        try
        {
            for (int index = 0; index < args.Length; index++)
            {
                pointers[index] = Marshal.StringToCoTaskMemUTF8(args[index]);
            }
            // libmpv takes the argument list as one unmanaged array of string pointers.
            array = Marshal.AllocHGlobal(IntPtr.Size * pointers.Length);
            Marshal.Copy(pointers, 0, array, pointers.Length);
            Check(MpvCommand(handle, array), "Commande de lecture");
        }
        finally
        {
            foreach (nint pointer in pointers)
            {
                // Slots not yet filled when an exception occurs are still zero, so they are
                // skipped.
                if (pointer != nint.Zero)
                {
                    Marshal.FreeCoTaskMem(pointer);
                }
            }
            if (array != nint.Zero)
            {
                Marshal.FreeHGlobal(array);
            }
        }
    }

    private static void Check(int result, string operation)
    {
        // libmpv reports errors as negative codes, and the message carries the operation label and
        // the code.
        if (result < 0)
        {
            throw new InvalidOperationException($"{operation} : erreur libmpv {result}");
        }
    }

    public void Dispose()
    {
        // The exchange hands the live handle to only one caller, so a second Dispose finds zero
        // and does nothing.
        nint current = Interlocked.Exchange(ref handle, nint.Zero);
        if (current != nint.Zero)
        {
            MpvTerminateDestroy(current);
        }
    }

    private static string? MpvGetPropertyString(nint context, string name)
    {
        // A disposed player has no context left; it reads as an unreadable property.
        nint value = context == nint.Zero ? nint.Zero : MpvGetPropertyStringNative(context, name);
        if (value == nint.Zero)
        {
            return null;
        }
        try
        {
            // The text is copied into a managed string before the finally block returns the native
            // buffer to libmpv.
            return Marshal.PtrToStringUTF8(value);
        }
        finally
        {
            MpvFree(value);
        }
    }
}

internal record MpvTrack(int Id, string Type, string Language, string Title,
    bool Selected, bool Forced = false);
