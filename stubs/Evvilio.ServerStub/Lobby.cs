using System.Text.Json;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.ServerStub;

// Stands in for the game server's lobby: the own profile, the player directory (the BotRoster bots
// and the players seen lately), the presence heartbeat that also carries invitations, availability,
// preferences, the game history, crash and launch reports, the session bootstrap, development
// windows, and the client release checks read from the --releases folder.
static partial class Stub
{
    static readonly Dictionary<string, JsonElement> CrashReports = [];
    static readonly Dictionary<string, JsonElement> LaunchReports = [];
    static readonly Dictionary<string, string> Installations = [];
    static readonly Dictionary<string, string> DevelopmentTokens = [];
    static readonly Dictionary<string, string> PairGames = [];
    // Nothing saved yet is answered as null, so the client keeps its own defaults (sound on).
    static readonly JsonElement NoPreferences = JsonDocument.Parse("null").RootElement.Clone();

    static object Profile(Account a) => new
    {
        username = a.Name, avatar = a.Avatar, rating = a.Rating, role = "User", email = a.Email,
        installationId = a.InstallationId, actorId = a.Id, credentialId = a.CredentialId, invitations = a.Availability,
        portrait = (string?)null, acceptsInvitations = a.AcceptsInvitations,
        canUseDevelopment = a.Development, canAutoPlayDevelopment = a.Development
    };

    public static void MapLobby(WebApplication app)
    {
        app.On("GET", "/api/local/profile", c => Results.Json(Profile(c.Me)));

        app.On("PUT", "/api/presence/preferences", c =>
        {
            if (c.Flag("single") is not bool single || c.Flag("match") is not bool match) return Error(400, "availability_invalid");
            c.Me.Availability = new(single, match);
            return Results.Json(c.Me.Availability);
        });

        app.On("GET", "/api/players", c =>
        {
            var bots = BotRoster.All.Select(bot => new
            {
                id = bot.Id, name = bot.UserName, avatar = bot.Avatar, rating = bot.Points,
                status = bot.IsPrivate ? "private" : "available", opponent = (string?)null, viewers = 0, gameType = "single",
                invitations = bot.Invitations, portrait = (string?)null, acceptsInvitations = true
            });
            var people = Accounts.Values
                .Where(a => a != c.Me && c.Now - a.LastSeen < TimeSpan.FromMinutes(2))
                .Select(a =>
                {
                    var game = Busy(a) ? Games[a.GameId!] : null;
                    return new
                    {
                        id = a.Id, name = a.Name, avatar = a.Avatar, rating = a.Rating,
                        status = game is not null ? "playing" : Online(a, c.Now) ? "available" : "unavailable",
                        opponent = game is null ? null : Player(game.Seats[1 - Array.IndexOf(game.Seats, a.Id)])?.Name,
                        viewers = 0, gameType = game?.Target > 1 ? "match" : "single",
                        invitations = a.Availability, portrait = (string?)null, acceptsInvitations = a.AcceptsInvitations
                    };
                });
            return Results.Json(bots.Concat(people));
        });

        app.On("POST", "/api/presence", c =>
        {
            c.Me.Away = c.Query("away") == "1";
            var tracked = c.Query("invitationId");
            return Results.Json(new
            {
                invitations = Invitations.Values
                    .Where(i => (i.SenderId == c.Me.Id || i.RecipientId == c.Me.Id) &&
                        (i.Id == tracked || Actionable(i, c.Me.Id, c.Now) || i.SenderId == c.Me.Id && c.Now - i.CreatedAt < TimeSpan.FromMinutes(2)))
                    .Select(Show)
            });
        });

        app.On("GET", "/api/account", c =>
        {
            var limit = int.TryParse(c.Query("limit"), out var n) ? Math.Clamp(n, 1, 100) : 20;
            return Tagged(c, new { rating = c.Me.Rating, games = c.Me.History.Take(limit) });
        });

        app.On("GET", "/api/preferences", c => c.Query("capabilities") == "1"
            ? Results.Json(new { preferences = c.Me.Preferences ?? NoPreferences, canUseDevelopment = c.Me.Development, canAutoPlayDevelopment = c.Me.Development })
            : Results.Json(c.Me.Preferences ?? NoPreferences));

        app.On("POST", "/api/preferences", c =>
        {
            if (c.Body.ValueKind != JsonValueKind.Object) return Error(400, "preferences_invalid");
            c.Me.Preferences = c.Body;
            return Results.NoContent();
        });

        app.On("POST", "/api/session/crash-reports", c =>
        {
            // Reports are kept by their id, so a report sent again is stored once.
            if (c.Text("id") is not { } id || c.Text("fingerprint") is null) return Error(400, "report_invalid");
            CrashReports[id] = c.Body;
            return Results.NoContent();
        });

        app.On("POST", "/api/client/launch-report", c =>
        {
            if (c.Text("version") is null) return Error(400, "report_invalid");
            LaunchReports[c.Me.Id] = c.Body;
            return Results.NoContent();
        });

        app.On("POST", "/api/session/bootstrap", c =>
        {
            // One account per installation, so a client that lost its cached token gets it back.
            if (c.Text("installationId") is not { Length: > 0 } installation) return Error(400, "installation_invalid");
            if (!Installations.TryGetValue(installation, out var token))
            {
                Installations[installation] = token = NewToken();
                NewAccount($"Player{Accounts.Count + 1}", token).InstallationId = installation;
            }
            return Results.Json(new { token });
        }, identify: false);

        app.On("POST", "/api/session/development-window/{slot:int}", c =>
        {
            if (!c.Me.Development) return Error(403, "development_access_required");
            var pair = c.Query("pair");
            if (pair is null) return Results.Json(new { token = DevelopmentToken($"slot|{c.Me.Id}|{c.Route("slot")}", $"{c.Me.Name}-test{c.Route("slot")}"), gameId = (string?)null });
            if (pair.Length != 32 || c.Query("side") is not ("1" or "2") || c.Query("side") != c.Route("slot")) return Error(400, "pair_invalid");
            // Both windows of a pair get their own test account and one shared game, seat 1 for side 1.
            var first = DevelopmentToken($"pair|{pair}|1", $"{c.Me.Name}-pair1");
            var second = DevelopmentToken($"pair|{pair}|2", $"{c.Me.Name}-pair2");
            if (!PairGames.TryGetValue(pair, out var gameId))
                PairGames[pair] = gameId = CreateGame(Tokens[first].Id, Tokens[second].Id, 1, "normal", c.Now).Id;
            return Results.Json(new { token = c.Query("side") == "1" ? first : second, gameId });
        });

        app.On("GET", "/api/client/release", c =>
        {
            ReleaseManifest? newest = null;
            if (releases is not null && Directory.Exists(releases))
                foreach (var file in Directory.GetDirectories(releases).Select(d => Path.Combine(d, "release.json")).Where(File.Exists))
                    try
                    {
                        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(File.ReadAllText(file), JsonSerializerOptions.Web);
                        if (manifest is not null && Version.TryParse(manifest.Version, out var version) &&
                            (newest is null || version > Version.Parse(newest.Version))) newest = manifest;
                    }
                    catch (JsonException) { }
            return newest is null ? Results.NoContent() : Results.Json(newest);
        }, identify: false);

        app.On("GET", "/api/client/minimum-version", c =>
        {
            var file = releases is null ? null : Path.Combine(releases, "minimum-version.txt");
            return file is not null && File.Exists(file) && Version.TryParse(File.ReadAllText(file).Trim(), out var minimum)
                ? Results.Json(new { version = minimum.ToString() }) : Results.NoContent();
        }, identify: false);

        app.On("GET", "/releases/{version}/package.zip", c =>
        {
            var version = c.Route("version");
            var file = releases is null || !Version.TryParse(version, out var parsed) || parsed.ToString() != version
                ? null : Path.GetFullPath(Path.Combine(releases, version, "package.zip"));
            return file is not null && File.Exists(file) ? Results.File(file, "application/zip") : Results.NotFound();
        }, identify: false);
    }

    static string DevelopmentToken(string key, string name)
    {
        if (!DevelopmentTokens.TryGetValue(key, out var token))
        {
            DevelopmentTokens[key] = token = NewToken();
            NewAccount(name, token, development: true);
        }
        return token;
    }
}
