/*
 * Picks a French subtitle track id from mpv's track list, matching French by language code or
 * title prefix and forced tracks by flag or title words; a full track is preferred when complete
 * is set, otherwise only a forced one qualifies.
 */
namespace FenvaRa.Native;

internal static class SubtitlePolicy
{
    public static bool French(MpvTrack track)
    {
        string language = track.Language.ToLowerInvariant();
        return language is "fr" or "fra" or "fre" ||
            track.Title.StartsWith("FR ", StringComparison.OrdinalIgnoreCase) ||
            track.Title.StartsWith("French", StringComparison.OrdinalIgnoreCase) ||
            track.Title.StartsWith("Français", StringComparison.OrdinalIgnoreCase);
    }

    public static bool Forced(MpvTrack track) =>
        track.Forced || new[] { "forc", "signs", "signes" }.Any(word => track.Title.Contains(word, StringComparison.OrdinalIgnoreCase));

    public static int? Choose(IEnumerable<MpvTrack> tracks, bool complete)
    {
        MpvTrack[] french = tracks.Where(track => track.Type == "sub" && French(track)).ToArray();
        // With complete set, a forced track is the fallback; the result is null when no French
        // subtitle qualifies.
        MpvTrack? selected = complete
            ? french.FirstOrDefault(track => !Forced(track)) ?? french.FirstOrDefault(Forced)
            : french.FirstOrDefault(Forced);
        return selected?.Id;
    }
}
