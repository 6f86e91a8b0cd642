using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evvilio.Game;

namespace Evvilio.ServerStub;

// Stands in for the game server's accounts and request handling: every bearer token is an account
// (a request without one is the default account), all state sits behind one lock, and header names
// are matched on their suffix whatever their prefix.
sealed class Account
{
    public required string Id;
    public required string Name;
    public required string Avatar;
    public required string Email;
    public required string CredentialId;
    public string InstallationId = "";
    public int Rating = 500;
    public bool Development;
    public InvitationAvailability Availability = new(false, false);
    public bool AcceptsInvitations = true;
    public JsonElement? Preferences;
    public DateTimeOffset LastSeen = DateTimeOffset.MinValue;
    public bool Away;
    public string? GameId;
    public List<HistoryRow> History = [];
}

sealed record HistoryRow(string Id, int OpponentRating, string Opponent, string OpponentAvatar, string Result, int Points,
    string Reason, string PlayedAt, string? OpponentId, bool AcceptsInvitations);

sealed class Call(HttpContext http, JsonElement body, Account? me, string token, DateTimeOffset now)
{
    public HttpContext Http => http;
    public Account Me => me!;
    public string Token => token;
    public DateTimeOffset Now => now;
    public string? Query(string name) => http.Request.Query[name].FirstOrDefault();
    public string Route(string name) => http.Request.RouteValues[name]?.ToString() ?? "";
    public string? Header(string suffix) =>
        http.Request.Headers.FirstOrDefault(h => h.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault();

    // Body members are looked up ignoring case: some callers send camelCase, others PascalCase.
    public JsonElement? Field(string name) =>
        body.ValueKind == JsonValueKind.Object
            ? body.EnumerateObject().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => (JsonElement?)p.Value).FirstOrDefault()
            : null;
    public string? Text(string name) => Field(name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
    public long? Number(string name) => Field(name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var number) ? number : null;
    public bool? Flag(string name) => Field(name) is { ValueKind: JsonValueKind.True or JsonValueKind.False } value ? value.GetBoolean() : null;
    public JsonElement Body => body;
}

static partial class Stub
{
    static readonly object Gate = new();
    static readonly Dictionary<string, Account> Accounts = [];
    static readonly Dictionary<string, Account> Tokens = [];
    static readonly HashSet<string> Revoked = [];
    static readonly string[] Avatars = "🙂 😎 🤠 🦉 🐢 🐙 🦋 🍀 🔥 🎯".Split(' ');
    static HashSet<string> developmentNames = new(StringComparer.OrdinalIgnoreCase);
    static string? releases;

    public static void Configure(IConfiguration configuration)
    {
        developmentNames = new((configuration["development"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
        releases = configuration["releases"];
        if (configuration["messages"] is { } file) LoadMessages(file);
        if (configuration.GetValue<int?>("seed") is int seed) (Dice, Bot) = (new Random(seed), new RandomTestBot(seed));
    }

    /// <summary>Maps one route; the handler runs under the lock after the sweep of timed state.</summary>
    public static void On(this WebApplication app, string method, string pattern, Func<Call, IResult> handler, bool identify = true) =>
        app.MapMethods(pattern, [method], async (HttpContext http) =>
        {
            var text = await new StreamReader(http.Request.Body).ReadToEndAsync();
            JsonElement body = default;
            try { if (text.Length > 0) body = JsonDocument.Parse(text).RootElement.Clone(); }
            catch (JsonException) { return Error(400, "invalid_json"); }
            var header = http.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
            lock (Gate)
            {
                var now = DateTimeOffset.UtcNow;
                SweepInvitations(now);
                SweepGames(now);
                Account? me = null;
                if (identify)
                {
                    if (Revoked.Contains(token)) return Error(401, "unauthorized");
                    me = Tokens.GetValueOrDefault(token) ?? NewAccount(NameFor(token), token);
                    // The directory is also read while signed out, so it does not count as being seen.
                    if (http.Request.Path != "/api/players") me.LastSeen = now;
                }
                return handler(new Call(http, body, me, token, now));
            }
        });

    static string NameFor(string token) =>
        token.Length == 0 ? "Player" : Regex.IsMatch(token, "^[A-Za-z][A-Za-z0-9_-]{0,15}$") ? token : $"Player{Accounts.Count + 1}";

    static Account NewAccount(string name, string token, bool development = false)
    {
        var account = new Account
        {
            Id = $"p-{Accounts.Count + 1:D4}",
            Name = name,
            Avatar = Avatars[Accounts.Count % Avatars.Length],
            Email = $"{name.ToLowerInvariant()}@players.evvilio.test",
            CredentialId = "c-" + Hash(token)[..12],
            Development = development || developmentNames.Contains(name)
        };
        Accounts[account.Id] = account;
        Tokens[token] = account;
        return account;
    }

    static string NewToken() => "g65." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    static IResult Error(int status, string code) => Results.Json(new { errorCode = code }, statusCode: status);

    /// <summary>Name, avatar, rating and friend-offer acceptance of a bot or an account.</summary>
    static (string Name, string Avatar, int Rating, bool AcceptsInvitations)? Player(string id) =>
        BotRoster.Find(id) is { } bot ? (bot.UserName, bot.Avatar, bot.Points, !bot.IsPrivate)
        : Accounts.TryGetValue(id, out var account) ? (account.Name, account.Avatar, account.Rating, account.AcceptsInvitations)
        : null;

    static bool Online(Account account, DateTimeOffset now, bool awayCounts = true) =>
        now - account.LastSeen < TimeSpan.FromSeconds(15) && (!awayCounts || !account.Away);

    static bool Busy(Account account) => account.GameId is { } id && Games.TryGetValue(id, out var game) && !game.Decided;

    /// <summary>An ETag from the payload itself, so it changes exactly when the answer does.</summary>
    static IResult Tagged(Call c, object payload)
    {
        var tag = "\"" + Hash(JsonSerializer.Serialize(payload))[..16] + "\"";
        if (c.Http.Request.Headers.IfNoneMatch.ToString() == tag) return Results.StatusCode(304);
        c.Http.Response.Headers.ETag = tag;
        return Results.Json(payload);
    }
}
