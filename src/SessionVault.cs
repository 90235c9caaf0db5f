using System.Security.Cryptography;
using System.Text;

namespace FenvaRa.Native;

/// <summary>
/// Keeps the site's session token between starts, encrypted for the current Windows user.
/// </summary>
internal sealed class SessionVault
{
    private readonly string path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvaRa", "session.bin");

    public string? Load()
    {
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
        }
        // A missing file, or one another user or machine wrote, means no session.
        catch (Exception exception) when (exception is IOException or CryptographicException)
        {
            return null;
        }
    }

    public void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        File.WriteAllBytes(temporary, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        File.Move(temporary, path, overwrite: true);
    }

    public void Clear()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
