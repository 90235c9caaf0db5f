/*
 * Keeps one HttpClient whose cookie container is seeded at construction with the token from
 * SessionVault, so every call to the auth endpoint carries the stored session. LoadAsync,
 * AuthenticateAsync and LogoutAsync all go through SendAsync. SendAsync copies whatever session
 * cookie the container then holds back into the vault and parses the JSON reply. User holds the
 * account from the last reply, or null. A failed status becomes an InvalidOperationException
 * carrying the server's error text.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace FenvaRa.Native;

/// <summary>
/// Signs in, registers and signs out against the site for the account window. The session cookie
/// goes to the same SessionVault the main window restores at start.
/// </summary>
internal sealed class AccountService
{
    private readonly SessionVault vault = new();
    private readonly HttpClientHandler handler = new() { CookieContainer = new CookieContainer() };
    private readonly HttpClient http;

    public AccountService()
    {
        http = new HttpClient(handler) { BaseAddress = FlutterHost.Origin, Timeout = TimeSpan.FromSeconds(30) };
        var token = vault.Load();
        if (token is not null)
        {
            // The path "/" makes the cookie go out with every request to the origin, including
            // /api/auth.php.
            handler.CookieContainer.Add(FlutterHost.Origin, new Cookie("fenvara_session", token, "/"));
        }
    }

    public AccountUser? User { get; private set; }

    /// <summary>
    /// A null body makes this a GET, and a reply without a user object leaves User null.
    /// </summary>
    public async Task LoadAsync() => User = await SendAsync("me", null);

    public async Task AuthenticateAsync(string username, string password, bool register) =>
        User = await SendAsync(register ? "register" : "login", new { username, password });

    public async Task LogoutAsync()
    {
        // The empty object turns the call into a POST. User is cleared only if the call returns
        // without throwing.
        await SendAsync("logout", new { });
        User = null;
    }

    private async Task<AccountUser?> SendAsync(string action, object? body)
    {
        // The request is a GET when there is no body and a POST with a JSON body otherwise.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, $"/api/auth.php?action={action}");
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            request.Headers.TryAddWithoutValidation("Origin", FlutterHost.Origin.GetLeftPart(UriPartial.Authority));
        }
        // The vault is synchronised before the status is checked, so even a refused login updates
        // the stored token.
        using var response = await http.SendAsync(request);
        // As in the main window, an auth answer that leaves no session cookie clears the vault.
        var token = handler.CookieContainer.GetCookies(FlutterHost.Origin)["fenvara_session"]?.Value;
        if (token is { Length: > 0 }) vault.Save(token);
        else vault.Clear();
        // The body is parsed before the status check, so a reply that is not JSON throws
        // JsonException.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = document.RootElement;
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(root.TryGetProperty("error", out var error) ? error.GetString() : $"Erreur serveur {(int)response.StatusCode}.");
        }
        // The user must be a JSON object. A missing username throws, and a null one becomes an
        // empty string.
        return root.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object
            ? new AccountUser(user.GetProperty("username").GetString() ?? "")
            : null;
    }
}
