/*
 * Friendships live in a dictionary keyed by a generated id, and each row is shown from the
 * caller's side: outgoing when the caller is its sender, so only then the typed name and contact
 * appear. A request by contact takes two calls. The preview lowercases an e-mail or strips a phone
 * number to its digits and an optional plus, and checks the name. It then signs caller, contact,
 * name and a ten-minute expiry with HMAC-SHA256 under a key drawn at start. The save compares that
 * signature in fixed time and checks the expiry before Befriend runs. Befriend answers a repeated
 * request id with the earlier row, accepts a pending request coming the other way, and refuses
 * duplicates.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Evvilio.Game;

namespace Evvilio.ServerStub;

// Stands in for the game server's friend list: requests from a lobby or history row, requests by
// e-mail or phone (a signed preview, then the save after it), accept, decline, remove, cancel,
// friend-offer availability and inviting a friend to play. A public bot takes every request.
static partial class Stub
{
    sealed class Friendship
    {
        public required string Id;
        public required string From;
        public string? To;
        public string? Contact;
        public string? Name;
        public string Status = "pending";
        public string? RequestId;
    }

    static readonly Dictionary<string, Friendship> Friendships = [];
    static readonly byte[] ProofKey = RandomNumberGenerator.GetBytes(32);

    static object? FriendPlayer(string? id) =>
        id is not null && Player(id) is { } p ? new { name = p.Name, avatar = p.Avatar, portrait = (string?)null, rating = p.Rating } : null;

    static bool FriendOnline(string? id, DateTimeOffset now) =>
        id is not null && (BotRoster.Find(id) is not null || Accounts.TryGetValue(id, out var a) && Online(a, now));

    static object FriendRow(Friendship f, string me, DateTimeOffset now)
    {
        var outgoing = f.From == me;
        var other = outgoing ? f.To : f.From;
        return new
        {
            id = f.Id, friendId = other, name = outgoing ? f.Name : null, contact = outgoing ? f.Contact : null,
            enteredGame = other is not null && (BotRoster.Find(other) is not null || Accounts[other].LastSeen > DateTimeOffset.MinValue),
            online = FriendOnline(other, now), registered = other is not null, player = FriendPlayer(other),
            incoming = !outgoing && f.Status == "pending", status = f.Status
        };
    }

    static string Proof(string me, string contact, string name, long expires) =>
        Convert.ToBase64String(HMACSHA256.HashData(ProofKey, Encoding.UTF8.GetBytes($"{me}|{contact}|{name}|{expires}")));

    static string? Contact(string? text)
    {
        text = text?.Trim();
        if (text is null) return null;
        if (Regex.IsMatch(text, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return text.ToLowerInvariant();
        var digits = Regex.Replace(text, @"[\s().-]", "");
        return Regex.IsMatch(digits, @"^\+?\d{7,15}$") ? digits : null;
    }

    /// <summary>Adds a request, or completes the other side's pending request to the caller.</summary>
    static IResult Befriend(Call c, string? to, string? contact, string? name)
    {
        var requestId = c.Header("-Request-Id");
        if (Friendships.Values.FirstOrDefault(f => f.From == c.Me.Id && f.RequestId is not null && f.RequestId == requestId) is { } repeated)
            return Results.Json(FriendRow(repeated, c.Me.Id, c.Now));
        if (to == c.Me.Id) return Error(400, "friend_self");
        if (to is not null && Friendships.Values.FirstOrDefault(f => f.From == to && f.To == c.Me.Id) is { Status: "pending" } mutual)
        {
            mutual.Status = "accepted";
            return Results.Json(FriendRow(mutual, c.Me.Id, c.Now));
        }
        if (Friendships.Values.Any(f => f.From == c.Me.Id && (to is not null && f.To == to || contact is not null && f.Contact == contact) ||
                f.From == to && f.To == c.Me.Id))
            return Error(409, "friend_duplicate");
        if (to is not null && Player(to) is { AcceptsInvitations: false }) return Error(409, "friend_unavailable");
        var friendship = new Friendship { Id = "f-" + Guid.NewGuid().ToString("N")[..12], From = c.Me.Id, To = to, Contact = contact, Name = name, RequestId = requestId };
        if (to is not null && BotRoster.Find(to) is not null) friendship.Status = "accepted";
        Friendships[friendship.Id] = friendship;
        return Results.Json(FriendRow(friendship, c.Me.Id, c.Now));
    }

    public static void MapFriends(WebApplication app)
    {
        app.On("GET", "/api/session/friends", c => Results.Json(new
        {
            friends = Friendships.Values.Where(f => f.From == c.Me.Id || f.To == c.Me.Id && f.Status != "declined").Select(f => FriendRow(f, c.Me.Id, c.Now)),
            requestedPlayers = Friendships.Values.Where(f => f.From == c.Me.Id && f.To is not null && f.Status != "accepted").Select(f => f.To),
            acceptsInvitations = c.Me.AcceptsInvitations
        }));

        app.On("GET", "/api/session/friends/pending", c => Results.Json(Friendships.Values
            .Where(f => f.To == c.Me.Id && f.Status == "pending").Select(f => new { id = f.Id, player = FriendPlayer(f.From) })));

        app.On("POST", "/api/session/friends/{id}/{action}", c =>
        {
            if (!Friendships.TryGetValue(c.Route("id"), out var f) || f.From != c.Me.Id && f.To != c.Me.Id) return Error(404, "friend_unknown");
            var incoming = f.To == c.Me.Id && f.Status == "pending";
            switch (c.Route("action"))
            {
                case "accept" when incoming: f.Status = "accepted"; break;
                case "decline" when incoming: f.Status = "declined"; break;
                case "remove" when f.Status == "accepted":
                case "cancel" when f.From == c.Me.Id && f.Status != "accepted": Friendships.Remove(f.Id); break;
                default: return Error(409, "friend_state");
            }
            return Results.NoContent();
        });

        app.On("POST", "/api/session/friends/lobby", c => c.Text("playerId") is { } player && Player(player) is not null
            ? Befriend(c, player, null, null) : Error(404, "friend_player_unknown"));

        app.On("POST", "/api/session/friends/preview", c =>
        {
            if (Contact(c.Text("contact")) is not { } contact) return Error(400, "friend_contact_invalid");
            var name = c.Text("name")?.Trim(' ') ?? "";
            if (!name.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == ' ') || name.Count(char.IsAsciiLetter) < 3) return Error(400, "friend_name_invalid");
            var expires = c.Now.AddMinutes(10).ToUnixTimeMilliseconds();
            return Results.Json(new { contact, expires, proof = Proof(c.Me.Id, contact, name, expires), name });
        });

        // The save after a preview: the preview's four values posted back, with the request id the
        // client made for that preview. An e-mail that belongs to an account makes a request to it.
        app.On("POST", "/api/session/friends", c =>
        {
            if (c.Text("contact") is not { } contact || c.Text("name") is not { } name || c.Number("expires") is not long expires ||
                c.Text("proof") is not { } proof ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(proof), Encoding.UTF8.GetBytes(Proof(c.Me.Id, contact, name, expires))))
                return Error(400, "friend_proof_invalid");
            if (expires < c.Now.ToUnixTimeMilliseconds()) return Error(400, "friend_preview_expired");
            return Befriend(c, Accounts.Values.FirstOrDefault(a => a.Email == contact)?.Id, contact, name);
        });

        app.On("PUT", "/api/session/friends/availability", c =>
        {
            if (!bool.TryParse(c.Query("enabled"), out var enabled)) return Error(400, "availability_invalid");
            c.Me.AcceptsInvitations = enabled;
            return Results.NoContent();
        });

        // The friend is named by the friendship's row id or by the friend's player id.
        app.On("POST", "/api/session/friends/{id}/play", c =>
        {
            var id = c.Route("id");
            if (Friendships.Values.FirstOrDefault(f => f.Status == "accepted" && (f.From == c.Me.Id || f.To == c.Me.Id) &&
                    (f.Id == id || (f.From == c.Me.Id ? f.To : f.From) == id)) is not { } f)
                return Error(404, "friend_unknown");
            var friend = f.From == c.Me.Id ? f.To! : f.From;
            if (c.Text("friendId") is { } named && named != friend) return Error(400, "friend_unknown");
            return Invite(c, friend, (int)(c.Number("points") ?? 1), c.Text("clock"), "friend");
        });
    }
}
