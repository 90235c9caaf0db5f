/*
 * Drives the native program through `NativeSession.Call` and the account types directly, against
 * the shared site fixture. In each `Call` result, element 0 holds the reply and element 1 the
 * refusal message. Usernames get a random GUID suffix so tests sharing the server never collide.
 * Most tests use a fresh home folder, so session, update and progress files start empty.
 */
using System.Text.Json;
using FenvaRa.Native;

namespace FenvaRa.Tests;

[Collection("site")]
public sealed class SiteJobTests(Site site)
{
    /// <summary>
    /// Builds a `request` payload for an `auth.php` action. The shared default password lets a
    /// later sign-in match the registration.
    /// </summary>
    private static object Auth(string action, string username, string password = "secret") =>
        new { path = $"/api/auth.php?action={action}", body = new { username, password } };

    [Fact]
    public void Request_allows_only_listed_routes_surfaces_refusals_and_keeps_the_session()
    {
        var home = Site.NewFolder();
        // Eight hex characters of a new GUID give a name such as "ana3f2a9c1b".
        var username = "ana" + Guid.NewGuid().ToString("N").Substring(0, 8);
        using (var program = new NativeSession(home))
        {
            Assert.Equal(2, program.Call("request", new { path = "/api/catalog.php" })[0].GetProperty("titles").GetArrayLength());
            Assert.Equal("Route non autorisée.", program.Call("request", new { path = "/api/admin.php" })[1].GetString());
            // A protocol-relative path naming another host gets the same refusal as an unlisted
            // route, so only a plain local path counts.
            Assert.Equal("Route non autorisée.", program.Call("request", new { path = "//evil.example/api/catalog.php" })[1].GetString());
            Assert.Equal("Titre introuvable.", program.Call("request", new { path = "/api/catalog.php?id=absent" })[1].GetString());
            // Registering also signs in, which writes the session the restarted program reads
            // below.
            Assert.Equal(username, program.Call("request", Auth("register", username))[0].GetProperty("user").GetProperty("username").GetString());
        }
        // The first session is disposed before this one opens, so the signed-in state can only
        // come from what was stored under home.
        using var restarted = new NativeSession(home);
        var me = restarted.Call("request", new { path = "/api/auth.php?action=me" })[0];
        Assert.Equal(username, me.GetProperty("user").GetProperty("username").GetString());
        restarted.Call("request", new { path = "/api/auth.php?action=logout", body = new { } });
        // Logging out must remove the stored session file, not just clear it in memory.
        Assert.False(File.Exists(Path.Combine(home, "FenvaRa", "session.bin")));
    }

    [Fact]
    public async Task Account_registers_refuses_a_wrong_password_signs_in_and_out()
    {
        var username = "bob" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var account = new AccountService();
        await account.AuthenticateAsync(username, "secret", register: true);
        await account.LogoutAsync();

        // The refusal surfaces as an `InvalidOperationException` carrying the server's message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => account.AuthenticateAsync(username, "wrong", register: false));
        Assert.Equal("Pseudo ou mot de passe incorrect.", refused.Message);
        await account.AuthenticateAsync(username, "secret", register: false);
        // A separate `AccountService` only learns the user through `LoadAsync`, which proves
        // sign-in persisted the session.
        var reopened = new AccountService();
        await reopened.LoadAsync();
        Assert.Equal(username, reopened.User?.Username);

        await reopened.LogoutAsync();
        // After logout the vault holds nothing, so the next `LoadAsync` leaves `User` null.
        Assert.Null(new SessionVault().Load());
        var signedOut = new AccountService();
        await signedOut.LoadAsync();
        Assert.Null(signedOut.User);
    }

    [Fact]
    public void Update_check_offers_the_release_and_downloads_its_installer_again_after_a_failure()
    {
        var home = Site.NewFolder();
        // The installer name embeds the offered version, 0.11.0-beta.
        var installer = Path.Combine(home, "FenvaRa", "FenvaRa-0.11.0-beta-setup.exe");
        // A folder where the partial download goes makes the first attempts fail.
        Directory.CreateDirectory(installer + ".part");
        using var program = new NativeSession(home);
        // Polls `update.check` up to 100 times, 200 ms apart (about 20 seconds), until the offered
        // action matches, since the check and download run in the background.
        JsonElement Offer(string action)
        {
            var offer = program.Call("update.check")[0];
            for (int attempt = 0; attempt < 100 && offer.GetProperty("action").GetString() != action; attempt++)
            {
                Thread.Sleep(200);
                offer = program.Call("update.check")[0];
            }
            Assert.Equal(action, offer.GetProperty("action").GetString());
            return offer;
        }

        var failed = Offer("Réessayer la mise à jour");
        Assert.Equal("0.11.0-beta", failed.GetProperty("version").GetString());
        Assert.Equal("Lecteur plus rapide et reprise de la lecture.", failed.GetProperty("notes").GetString());
        Directory.Delete(installer + ".part");
        // With the blocking folder gone, `update.action` retries the download.
        program.Call("update.action");
        Offer("Installer la mise à jour");
        // The full 262144-byte file proves the retried download completed.
        Assert.Equal(262144, new FileInfo(installer).Length);
    }

    [Fact]
    public void Play_signed_in_runs_to_the_end_and_syncs_the_progress()
    {
        var home = Site.NewFolder();
        using var program = new NativeSession(home);
        // Playback only syncs progress for a signed-in user.
        program.Call("request", Auth("register", "eve" + Guid.NewGuid().ToString("N").Substring(0, 8)));

        var result = program.Call("play", new
        {
            url = $"{site.Origin}/media/sample.mkv", mediaId = "lumiere-du-nord", kind = "film", season = 0, episode = 0,
            title = "Lumière du Nord", episodeTitle = "", cover = "", anime = false, preferences = new { }
        })[0];

        Assert.True(result.GetProperty("completed").GetBoolean());
        using var shared = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, "FenvaRa", "shared-progress.json")));
        // The progress key joins kind and `mediaId`: "film" and "lumiere-du-nord".
        Assert.Equal("film:lumiere-du-nord", shared.RootElement[0].GetProperty("key").GetString());
        Assert.True(shared.RootElement[0].GetProperty("completed").GetBoolean());
        var synced = program.Call("request", new { path = "/api/user_sync.php?action=progress" })[0];
        Assert.Equal("film:lumiere-du-nord", synced.GetProperty("progress").GetProperty("main")[0].GetProperty("key").GetString());
    }
}
