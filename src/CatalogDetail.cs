/*
 * Carries one catalog entry's text fields, stream address, seasons and anime flag.
 */
namespace FenvaRa.Native;

internal record CatalogDetail(string Id, string Title, string Kind, string Description,
    string Quality, string Cover, string Stream, IReadOnlyList<CatalogSeason> Seasons, bool IsAnime);
