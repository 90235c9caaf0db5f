namespace FenvaRa.Native;

/// <summary>
/// What the player reports back for one title; Season and Episode stay null for films.
/// </summary>
internal record PlaybackProgress(string Key, string CatalogId, string Title, string EpisodeTitle,
    string Cover, string Type, int? Season, int? Episode, double CurrentTime, double Duration, string ProfileId);
