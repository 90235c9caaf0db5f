namespace FenvaRa.Native;

/// <summary>
/// One season of a series: its number and the titles of its episodes, in order.
/// </summary>
internal record CatalogSeason(int Number, IReadOnlyList<string> Episodes);
