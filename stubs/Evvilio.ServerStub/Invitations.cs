using Evvilio.Game;

namespace Evvilio.ServerStub;

// Stands in for the game server's invitations: ids from ProtocolIds.Invitation(sender, request id),
// so a repeated request gets the same invitation; a bot answers at once by its own settings, a
// player through his heartbeat; quick play pairs two waiting players or else picks a bot; open
// series on the match tab; rematches. A pending invitation expires after its time to live.
static partial class Stub
{
    sealed class Invitation
    {
        public required string Id;
        public required string SenderId;
        public string RecipientId = "";
        public int TargetPoints = 1;
        public string Pace = "normal";
        public DateTimeOffset CreatedAt;
        public DateTimeOffset ExpiresAt;
        public string Status = "pending";
        public string? GameId;
        public string? SeriesOfferId;
        public required string Kind;
        public string? RematchOf;
        public string? OpponentHint;
    }

    sealed class OpenSeries
    {
        public required string Id;
        public required string HostId;
        public required string RequestId;
        public int Points;
        public string Pace = "normal";
        public DateTimeOffset ExpiresAt;
    }

    static readonly TimeSpan InvitationTtl = TimeSpan.FromSeconds(60);
    static readonly TimeSpan MatchmakeWait = TimeSpan.FromSeconds(10);
    static readonly Dictionary<string, Invitation> Invitations = [];
    static readonly Dictionary<string, OpenSeries> SeriesOffers = [];

    static object Show(Invitation i)
    {
        var sender = Player(i.SenderId);
        return new
        {
            id = i.Id, senderId = i.SenderId, recipientId = i.RecipientId, senderName = sender?.Name ?? "",
            senderAvatar = sender?.Avatar ?? "🎲", senderRating = sender?.Rating ?? 0, gameType = i.TargetPoints > 1 ? "match" : "single",
            targetPoints = i.TargetPoints, createdAt = i.CreatedAt, expiresAt = i.ExpiresAt, status = i.Status, gameId = i.GameId,
            recipientConfirmed = i.Status == "accepted", pace = i.Pace, seriesOfferId = i.SeriesOfferId, requiresBoth = false
        };
    }

    static bool Actionable(Invitation i, string me, DateTimeOffset now) =>
        i.RecipientId == me && (i.Status == "pending" || i.Status == "accepted" && i.SeriesOfferId is not null && i.ExpiresAt > now) ||
        i.SenderId == me && i.Status == "pending";

    static void SweepInvitations(DateTimeOffset now)
    {
        foreach (var i in Invitations.Values.Where(i => i.Status == "pending"))
        {
            if (i.Kind == "matchmake" && now - i.CreatedAt >= MatchmakeWait) MatchBot(i, now);
            else if (now > i.ExpiresAt) i.Status = "expired";
        }
        foreach (var s in SeriesOffers.Values.Where(s => now > s.ExpiresAt).ToList()) SeriesOffers.Remove(s.Id);
    }

    static void Accept(Invitation i, string recipient, Game game)
    {
        i.RecipientId = recipient;
        i.Status = "accepted";
        i.GameId = game.Id;
    }

    /// <summary>A bot takes the game when its availability allows the kind and it accepts the sender.</summary>
    static void BotAnswer(Invitation i, BotProfile bot, DateTimeOffset now)
    {
        if (bot.Invitations.Allows(i.TargetPoints > 1) && bot.CanReceiveInvitationFrom(i.SenderId))
            Accept(i, bot.Id, CreateGame(i.SenderId, bot.Id, i.TargetPoints, i.Pace, now));
        else
        {
            i.RecipientId = bot.Id;
            i.Status = "declined";
        }
    }

    /// <summary>Quick play's bot: among the bots that would accept, the one rated closest to the
    /// sender, other than the last opponent when another one is left.</summary>
    static void MatchBot(Invitation i, DateTimeOffset now)
    {
        var willing = BotRoster.All.Where(b => b.Invitations.Allows(i.TargetPoints > 1) && b.CanReceiveInvitationFrom(i.SenderId)).ToList();
        if (willing.Any(b => b.Id != i.OpponentHint)) willing.RemoveAll(b => b.Id == i.OpponentHint);
        var rating = Player(i.SenderId)?.Rating ?? 0;
        if (willing.MinBy(b => Math.Abs(b.Points - rating)) is { } bot) BotAnswer(i, bot, now);
        else i.Status = "declined";
    }

    /// <summary>Why a player cannot get this invitation now, or null.</summary>
    static IResult? Refusal(Account recipient, string kind, int target, DateTimeOffset now)
    {
        if (Busy(recipient)) return Error(409, "player_busy");
        if (!Online(recipient, now, awayCounts: kind != "rematch") || !recipient.AcceptsInvitations ||
            kind == "lobby" && !recipient.Availability.Allows(target > 1))
            return Error(409, "player_unavailable");
        return null;
    }

    static IResult Invite(Call c, string recipientId, int target, string? pace, string kind, string? rematchOf = null)
    {
        if (c.Header("-Request-Id") is not { } requestId) return Error(400, "request_id_required");
        var id = ProtocolIds.Invitation(c.Me.Id, requestId);
        if (Invitations.TryGetValue(id, out var known)) return Results.Json(Show(known));
        if (recipientId == c.Me.Id) return Error(400, "invitation_self");
        var invitation = new Invitation
        {
            Id = id, SenderId = c.Me.Id, RecipientId = recipientId, TargetPoints = Math.Clamp(target, 1, 25),
            Pace = pace is "fast" or "relaxed" ? pace : "normal", CreatedAt = c.Now, ExpiresAt = c.Now + InvitationTtl, Kind = kind, RematchOf = rematchOf
        };
        if (BotRoster.Find(recipientId) is { } bot) BotAnswer(invitation, bot, c.Now);
        else if (!Accounts.TryGetValue(recipientId, out var recipient)) return Error(404, "player_unknown");
        else if (rematchOf is not null && Invitations.Values.FirstOrDefault(i => i.RematchOf == rematchOf && i.SenderId == recipientId && i.Status == "pending") is { } crossed)
        {
            // Both players asked for the rematch: the game starts for both.
            var game = CreateGame(recipientId, c.Me.Id, invitation.TargetPoints, invitation.Pace, c.Now);
            Accept(crossed, c.Me.Id, game);
            Accept(invitation, recipientId, game);
        }
        else if (Refusal(recipient, kind, invitation.TargetPoints, c.Now) is { } refusal) return refusal;
        Invitations[id] = invitation;
        return Results.Json(Show(invitation));
    }

    static Invitation? Addressed(Call c) =>
        Invitations.TryGetValue(c.Route("id"), out var i) && i.RecipientId == c.Me.Id ? i : null;

    public static void MapInvitations(WebApplication app)
    {
        app.On("POST", "/api/invitations", c =>
            Invite(c, c.Text("recipientId") ?? "", (int)(c.Number("targetPoints") ?? 1), c.Text("satirePolicy"), "lobby"));

        app.On("POST", "/api/invitations/matchmake", c =>
        {
            if (c.Header("-Request-Id") is not { } requestId) return Error(400, "request_id_required");
            var id = ProtocolIds.Invitation(c.Me.Id, requestId);
            if (Invitations.TryGetValue(id, out var known)) return Results.Json(Show(known));
            var pace = c.Text("Clock");
            var invitation = new Invitation
            {
                Id = id, SenderId = c.Me.Id, TargetPoints = (int)Math.Clamp(c.Number("Games") ?? 1, 1, 25), Pace = pace is "fast" or "relaxed" ? pace : "normal",
                CreatedAt = c.Now, ExpiresAt = c.Now + InvitationTtl, Kind = "matchmake", OpponentHint = c.Text("OpponentId")
            };
            Invitations[id] = invitation;
            // Another player already waiting for the same length is paired at once; while other
            // players are idle in the lobby the search waits a little for them, otherwise a bot.
            if (Invitations.Values.FirstOrDefault(i => i.Kind == "matchmake" && i.Status == "pending" && i.SenderId != c.Me.Id &&
                    i.TargetPoints == invitation.TargetPoints && Online(Accounts[i.SenderId], c.Now) && !Busy(Accounts[i.SenderId])) is { } waiting)
            {
                var game = CreateGame(waiting.SenderId, c.Me.Id, invitation.TargetPoints, waiting.Pace, c.Now);
                Accept(waiting, c.Me.Id, game);
                Accept(invitation, waiting.SenderId, game);
            }
            else if (!Accounts.Values.Any(a => a != c.Me && Online(a, c.Now) && !Busy(a))) MatchBot(invitation, c.Now);
            return Results.Json(Show(invitation));
        });

        app.On("POST", "/api/invitations/rematch", c =>
        {
            var game = c.Header("-Game-Id") is { } gameId ? Games.GetValueOrDefault(gameId) : null;
            var seat = game is null ? -1 : Array.IndexOf(game.Seats, c.Me.Id);
            if (game is null || seat < 0) return Error(404, "game_unknown");
            if (!game.Decided) return Error(409, "game_not_finished");
            return Invite(c, game.Seats[1 - seat], game.Target, game.Pace, "rematch", game.Id);
        });

        app.On("GET", "/api/invitations", c =>
        {
            var tracked = c.Query("invitationId");
            var actionable = c.Query("actionable") == "1";
            return Results.Json(Invitations.Values
                .Where(i => (i.SenderId == c.Me.Id || i.RecipientId == c.Me.Id) &&
                    (tracked is not null ? i.Id == tracked : !actionable || Actionable(i, c.Me.Id, c.Now)))
                .Select(Show));
        });

        app.On("POST", "/api/invitations/{id}/accept", c =>
        {
            if (Addressed(c) is not { } i) return Error(404, "invitation_unknown");
            if (i.Status == "pending")
            {
                if (Busy(Accounts[i.SenderId])) i.Status = "cancelled";
                else Accept(i, c.Me.Id, CreateGame(i.SenderId, c.Me.Id, i.TargetPoints, i.Pace, c.Now));
            }
            return i.Status == "accepted"
                ? Results.Json(new { invitation = Show(i), gameId = i.GameId })
                : Error(409, "invitation_" + i.Status);
        });

        app.On("POST", "/api/invitations/{id}/decline", c =>
        {
            if (Addressed(c) is not { } i) return Error(404, "invitation_unknown");
            if (i.Status == "pending") i.Status = "declined";
            return Results.Json(Show(i));
        });

        app.On("POST", "/api/invitations/cancel-attempt", c =>
        {
            // Cancels the creation made with that request id; one that has not arrived yet is
            // recorded as cancelled, so it stays cancelled if it arrives later.
            if (c.Text("requestId") is not { } requestId) return Error(400, "request_id_required");
            var id = ProtocolIds.Invitation(c.Me.Id, requestId);
            if (!Invitations.TryGetValue(id, out var i))
                Invitations[id] = i = new Invitation { Id = id, SenderId = c.Me.Id, CreatedAt = c.Now, ExpiresAt = c.Now, Status = "cancelled", Kind = "cancelled" };
            else if (i.Status == "pending") i.Status = "cancelled";
            return Results.Json(new { status = i.Status, invitationId = i.Id, gameId = i.GameId });
        });

        app.On("GET", "/api/invitations/series", c => Tagged(c, SeriesOffers.Values.OrderBy(s => s.ExpiresAt).Select(s =>
        {
            var host = Accounts[s.HostId];
            return new
            {
                id = s.Id, hostId = s.HostId, hostName = host.Name, targetPoints = s.Points, expiresAt = s.ExpiresAt,
                available = s.HostId == c.Me.Id || Online(host, c.Now) && !Busy(host), pace = s.Pace
            };
        }).ToArray()));

        app.On("POST", "/api/invitations/series", c =>
        {
            if (c.Header("-Request-Id") is not { } requestId) return Error(400, "request_id_required");
            var own = SeriesOffers.Values.FirstOrDefault(s => s.HostId == c.Me.Id);
            if (own is not null && own.RequestId != requestId) return Error(409, "series_exists");
            if (own is null)
            {
                var pace = c.Text("pace");
                own = new OpenSeries
                {
                    Id = Guid.NewGuid().ToString("N"), HostId = c.Me.Id, RequestId = requestId, Points = (int)Math.Clamp(c.Number("points") ?? 5, 1, 25),
                    Pace = pace is "fast" or "relaxed" ? pace : "normal", ExpiresAt = c.Now.AddMinutes(30)
                };
                SeriesOffers[own.Id] = own;
            }
            return Results.Json(new { id = own.Id, targetPoints = own.Points, pace = own.Pace, expiresAt = own.ExpiresAt });
        });

        app.On("DELETE", "/api/invitations/series/{id}", c =>
            SeriesOffers.TryGetValue(c.Route("id"), out var s) && s.HostId == c.Me.Id && SeriesOffers.Remove(s.Id)
                ? Results.NoContent() : Error(404, "series_unknown"));

        app.On("POST", "/api/invitations/series/{id}/join", c =>
        {
            // The joiner gets an accepted invitation at once; the host sees the same one, with the
            // series id, in his heartbeat and opens the game from there.
            if (c.Header("-Request-Id") is not { } requestId) return Error(400, "request_id_required");
            var id = ProtocolIds.Invitation(c.Me.Id, requestId);
            if (Invitations.TryGetValue(id, out var known)) return Results.Json(Show(known));
            if (!SeriesOffers.TryGetValue(c.Route("id"), out var s)) return Error(404, "series_unknown");
            if (s.HostId == c.Me.Id) return Error(409, "series_own");
            if (Refusal(Accounts[s.HostId], "series", s.Points, c.Now) is { } refusal) return refusal;
            var invitation = new Invitation
            {
                Id = id, SenderId = c.Me.Id, TargetPoints = s.Points, Pace = s.Pace, CreatedAt = c.Now, ExpiresAt = c.Now + InvitationTtl,
                Kind = "series", SeriesOfferId = s.Id
            };
            Accept(invitation, s.HostId, CreateGame(s.HostId, c.Me.Id, s.Points, s.Pace, c.Now));
            Invitations[id] = invitation;
            SeriesOffers.Remove(s.Id);
            return Results.Json(Show(invitation));
        });
    }
}
