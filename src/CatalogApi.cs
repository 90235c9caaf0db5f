namespace FenvaRa.Native;

internal static class CatalogApi
{
    public static string ValidateStream(string url)
    {
        // Only absolute web URLs reach the player; a local path or another scheme is refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException("Lien de lecture invalide.");
        }
        return url;
    }
}
