using System.Text.Json;

namespace Evvilio.ServerStub;

// Stands in for the Evvilio website (EVVILIO_WEBSITE_URL): device pairing, completed by the stand-in
// itself after a short delay in place of the person at the browser, each pairing making a new
// account; the account e-mail, sign-out, enrolment files, and the lobby messages read from the file
// given by --messages.
static partial class Stub
{
    sealed class Pairing
    {
        public required string Id;
        public DateTimeOffset CreatedAt;
        public string? Token;
    }

    static readonly TimeSpan PairingDelay = TimeSpan.FromSeconds(2);
    static readonly Dictionary<string, Pairing> Pairings = [];
    static readonly Dictionary<string, string> Enrollments = [];
    static readonly List<JsonElement> Messages = [];
    static readonly HashSet<string> AnsweredMessages = [];

    static void LoadMessages(string file)
    {
        // The file holds one message or an array of them, each in the client's LobbyMessage form;
        // an optional "Lang" limits a message to one interface language.
        var root = JsonDocument.Parse(File.ReadAllText(file)).RootElement.Clone();
        Messages.AddRange(root.ValueKind == JsonValueKind.Array ? root.EnumerateArray() : [root]);
    }

    static string MessageId(JsonElement message) => message.TryGetProperty("Id", out var id) ? id.ToString() : "";
    static long MessageRevision(JsonElement message) => message.TryGetProperty("Revision", out var revision) && revision.TryGetInt64(out var value) ? value : 0;

    public static void MapWebsite(WebApplication app)
    {
        app.On("POST", "/api/device/pairings", c =>
        {
            var pairing = new Pairing { Id = Guid.NewGuid().ToString("N"), CreatedAt = c.Now };
            Pairings[pairing.Id] = pairing;
            var request = c.Http.Request;
            return Results.Json(new { pairingId = pairing.Id, browserUrl = $"{request.Scheme}://{request.Host}/device/pair/{pairing.Id}?lang={c.Text("language")}" });
        }, identify: false);

        app.On("GET", "/device/pair/{id}", c => Pairings.ContainsKey(c.Route("id"))
            ? Results.Text("This computer is being connected; the stand-in approves the request by itself.")
            : Results.NotFound(), identify: false);

        app.On("GET", "/api/device/pairings/{id}", c =>
        {
            if (!Pairings.TryGetValue(c.Route("id"), out var pairing)) return Error(404, "pairing_unknown");
            if (c.Now - pairing.CreatedAt > TimeSpan.FromMinutes(10)) return Error(410, "pairing_expired");
            if (c.Now - pairing.CreatedAt < PairingDelay) return Results.StatusCode(202);
            if (pairing.Token is null)
            {
                pairing.Token = NewToken();
                NewAccount($"Player{Accounts.Count + 1}", pairing.Token);
            }
            return Results.Json(new { token = pairing.Token });
        }, identify: false);

        app.On("GET", "/api/device/account", c => c.Token.Length == 0
            ? Error(401, "unauthorized") : Results.Json(new { email = c.Me.Email }));

        app.On("POST", "/api/device/sign-out", c =>
        {
            if (c.Token.Length == 0) return Error(401, "unauthorized");
            Revoked.Add(c.Token);
            return Results.NoContent();
        });

        app.On("POST", "/api/device/enrollments", c =>
        {
            // The same enrolment file always gives the same account.
            if (c.Body.ValueKind != JsonValueKind.Object) return Error(400, "enrollment_invalid");
            var key = Hash(c.Body.GetRawText());
            if (!Enrollments.TryGetValue(key, out var token))
            {
                Enrollments[key] = token = NewToken();
                NewAccount($"Player{Accounts.Count + 1}", token);
            }
            return Results.Json(new { token });
        }, identify: false);

        app.On("GET", "/api/device/lobby-messages", c =>
        {
            var language = c.Query("lang");
            foreach (var message in Messages)
            {
                if (message.TryGetProperty("Lang", out var only) && only.GetString() != language) continue;
                if (AnsweredMessages.Contains($"{c.Me.Id}|{MessageId(message)}|{MessageRevision(message)}")) continue;
                return Results.Text(message.GetRawText(), "application/json");
            }
            return Results.NoContent();
        });

        app.On("POST", "/api/device/lobby-messages", c =>
        {
            var id = c.Text("id");
            var message = Messages.FirstOrDefault(m => MessageId(m) == id);
            if (message.ValueKind == JsonValueKind.Undefined) return Error(404, "message_unknown");
            if (c.Number("revision") != MessageRevision(message)) return Error(409, "message_revised");
            var button = c.Text("buttonId");
            if (message.TryGetProperty("Buttons", out var pages) && pages.ValueKind == JsonValueKind.Object &&
                !pages.EnumerateObject().Any(page => page.Value.ValueKind == JsonValueKind.Array &&
                    page.Value.EnumerateArray().Any(b => b.TryGetProperty("Id", out var bid) && bid.GetString() == button)))
                return Error(400, "button_unknown");
            AnsweredMessages.Add($"{c.Me.Id}|{id}|{MessageRevision(message)}");
            return Results.NoContent();
        });
    }
}
