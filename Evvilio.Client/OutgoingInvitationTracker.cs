/*
 * Keeps at most one outgoing invitation per tracker under exclusive ownership until its server
 * outcome is known. Begin records a bookmark before creation is sent; CreateFailed, Observe and
 * the open-lease pair then move it toward release, all under one lock over the shared bookmark,
 * open lease and may-have-committed flag. A bookmark is released only by a 4xx before any sign of
 * commit, a declined, cancelled or expired status before a game is known, a successful open, or
 * Reset. SelfTest drives these paths through a fake HTTP handler that loses the creation
 * acknowledgement.
 */
using System.Net.Http.Json;

namespace Evvilio.Client;

internal sealed class OutgoingInvitationTracker
{
    /// <summary>
    /// Guards all three fields below, so every read and transition sees them together.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The exclusive bookmark; non-null means no new invitation may begin.
    /// </summary>
    private OutgoingInvitationBookmark? pending;
    /// <summary>
    /// The single open attempt currently allowed for the accepted game; its token tells a current
    /// completion apart from a stale one.
    /// </summary>
    private OutgoingInvitationOpenLease? opening;
    /// <summary>
    /// Set once any evidence suggests the server may have stored the invitation, after which a 4xx
    /// can no longer release the bookmark.
    /// </summary>
    private bool creationMayHaveCommitted;

    public OutgoingInvitationBookmark? Pending
    {
        get { lock (gate) return pending; }
    }

    public bool HasOutstanding
    {
        get { lock (gate) return pending is not null; }
    }

    /// <summary>
    /// Only advisory, since another caller may begin between this check and a Begin call; Begin
    /// repeats the check under the lock.
    /// </summary>
    public bool CanBegin => !HasOutstanding;

    /// <summary>
    /// With no id this returns the plain listing path; with an id it builds a query for that one
    /// invitation.
    /// </summary>
    public static string RecoveryPath(string? invitationId = null)
    {
        if (invitationId is null) return "api/invitations";
        // Requires exactly 32 lowercase hex characters, so "../foreign" (10 characters) or an
        // uppercase id throws before reaching the URL.
        if (invitationId.Length != 32 || invitationId.Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new ArgumentException("Invalid invitation identity.", nameof(invitationId));
        return $"api/invitations?{Uri.EscapeDataString("invitationId")}={invitationId}";
    }

    /// <summary>
    /// Must be called before the creation request is sent, so that a lost response still leaves a
    /// bookmark to recover from.
    /// </summary>
    public OutgoingInvitationBookmark Begin(string actorId, string? requestId = null, string recipientName = "", int targetPoints = 1)
    {
        if (string.IsNullOrWhiteSpace(actorId))
            throw new ArgumentException("An invitation needs an authenticated actor.", nameof(actorId));
        // The default is a fresh Guid in "N" format, 32 hex characters, which passes the 1 to 128
        // length check below.
        requestId ??= Guid.NewGuid().ToString("N");
        if (requestId.Length is < 1 or > 128 || requestId.Any(char.IsControl))
            throw new ArgumentException("Invalid invitation request identity.", nameof(requestId));
        if (targetPoints < 1) throw new ArgumentOutOfRangeException(nameof(targetPoints));
        lock (gate)
        {
            if (pending is not null)
                throw new InvalidOperationException("An outgoing invitation is still being reconciled.");
            pending = new OutgoingInvitationBookmark(actorId, requestId,
                Evvilio.Game.ProtocolIds.Invitation(actorId, requestId), recipientName, targetPoints);
            // A new bookmark starts with no open lease and no commit evidence left over from an
            // earlier invitation.
            opening = null;
            creationMayHaveCommitted = false;
            return pending;
        }
    }

    public OutgoingInvitationObservation Observe(string invitationId, string status, string? gameId)
    {
        lock (gate)
        {
            // Snapshots for any other invitation, or arriving with no bookmark, are ignored, so
            // one tracker never adopts another's game.
            if (pending is null || pending.InvitationId != invitationId)
                return OutgoingInvitationObservation.Ignored;
            // Any matching snapshot proves the server stored the invitation, which blocks a later
            // 4xx from releasing it.
            creationMayHaveCommitted = true;
            // Once a game id is known every later status, including "cancelled", reports Accepted,
            // so a stale cancellation cannot discard the game.
            if (pending.GameId is not null) return OutgoingInvitationObservation.Accepted;
            if (status == "accepted")
            {
                // A malformed response claiming acceptance without an identity is
                // unknown rather than terminal; later valid polling must recover the
                // established deterministic game identity.
                if (string.IsNullOrWhiteSpace(gameId))
                    return OutgoingInvitationObservation.Pending;
                pending = pending with { GameId = gameId };
                return OutgoingInvitationObservation.Accepted;
            }
            // Every non-accepted definitive server outcome releases the exclusive
            // bookmark, including decline, owner cancellation, and expiry.
            if (status is "declined" or "cancelled" or "expired")
            {
                pending = null;
                opening = null;
                return OutgoingInvitationObservation.Terminal;
            }
            // Unrecognised statuses such as "unknown" keep the bookmark and report Pending.
            return OutgoingInvitationObservation.Pending;
        }
    }

    /// <summary>
    /// Returns true only when the failure released the bookmark.
    /// </summary>
    public bool CreateFailed(string invitationId, System.Net.HttpStatusCode? statusCode)
    {
        lock (gate)
        {
            // A null status code stands for a transport failure with no response at all.
            int? status = statusCode is null ? null : (int)statusCode.Value;
            // If there is no bookmark, pending?.InvitationId is null and differs from the given
            // id, so the right side is never reached.
            if (pending?.InvitationId != invitationId || pending.GameId is not null) return false;
            // Example: a first 400 releases; but after a 500 has set the flag, a later 400 returns
            // false and the bookmark stays. A 408 never releases.
            if (!creationMayHaveCommitted && status is >= 400 and < 500 &&
                statusCode != System.Net.HttpStatusCode.RequestTimeout)
            {
                pending = null;
                opening = null;
                return true;
            }
            // Five hundreds, timeouts, an exception, or ambiguous loss may already
            // have committed before later status polling; retain exclusive ownership.
            creationMayHaveCommitted = true;
            return false;
        }
    }

    /// <summary>
    /// Grants at most one open attempt at a time, and only once a game id is recorded.
    /// </summary>
    public bool TryBeginOpen(string invitationId, out OutgoingInvitationOpenLease? lease)
    {
        lock (gate)
        {
            lease = null;
            if (pending?.InvitationId != invitationId || pending.GameId is null || opening is not null) return false;
            // A fresh Guid token distinguishes this lease from any earlier or later lease for the
            // same invitation.
            opening = new OutgoingInvitationOpenLease(Guid.NewGuid(), pending.InvitationId, pending.GameId);
            lease = opening;
            return true;
        }
    }

    public bool CompleteOpen(OutgoingInvitationOpenLease lease, bool opened)
    {
        lock (gate)
        {
            // Only the holder of the still-current lease, for the still-current
            // invitation, may release it. A stale completion can neither release a
            // retried open's lease nor erase a newer invitation's bookmark.
            if (opening?.Token != lease.Token || pending?.InvitationId != lease.InvitationId) return false;
            // The lease is cleared whether or not the open succeeded, so a failed attempt can be
            // retried through TryBeginOpen.
            opening = null;
            // A failed open keeps the bookmark so the accepted game is not lost.
            if (!opened) return false;
            pending = null;
            return true;
        }
    }

    /// <summary>
    /// Drops all state unconditionally, unlike the outcome-driven paths above.
    /// </summary>
    public void Reset()
    {
        lock (gate)
        {
            pending = null;
            opening = null;
            creationMayHaveCommitted = false;
        }
    }

    /// <summary>
    /// Throws on the first failed check; each step relies on the tracker state left by the previous
    /// steps.
    /// </summary>
    public static async Task SelfTest()
    {
        Check(RecoveryPath() == "api/invitations", "Untracked discovery was restricted.");
        var rejected = false;
        try { RecoveryPath("../foreign"); } catch (ArgumentException) { rejected = true; }
        Check(rejected, "Unsafe recovery identity was accepted.");
        var tracker = new OutgoingInvitationTracker();
        // Each fixture uses a fresh tracker, so these identity checks leave the shared tracker
        // untouched.
        foreach (var fixture in new[]
        {
            ("alpha", "request-01", "8b30351b8701c692d877b58ec1b2cc28"),
            ("נינו", "בקשה-1", "19bc22102f7edff3f672083ea1e57c39"),
            ("a|b", "c", "5656f8116569b974aaad4628d5595e23"),
            ("a", "b|c", "b040e799f6c4e57dec66299bfe956bc9"),
            ("emoji-🦊", "quoted\"<&+", "4ddbcdbcecbaccd6a7856196529d7099"),
        }.Cast<(string Actor, string Request, string Id)>())
        {
            Check(new OutgoingInvitationTracker().Begin(fixture.Actor, fixture.Request).InvitationId == fixture.Id,
                "Cross-runtime invitation identity fixture failed.");
        }
        var bookmark = tracker.Begin("actor-1", "request-1", "Opponent", 5);
        Check(bookmark.InvitationId == "044e8910d615bd50bf80a34fa7046e82",
            "Invitation identity differs from the server's stable hash.");
        // BeginRejected here proves the bookmark exists before the POST is sent.
        Check(tracker.HasOutstanding && BeginRejected(tracker), "The bookmark was not established before sending.");

        using var handler = new LostAcknowledgementHandler(bookmark);
        using var http = new HttpClient(handler) { BaseAddress = new Uri("https://isolated.invalid/") };
        using (var request = new HttpRequestMessage(HttpMethod.Post, "api/invitations"))
        {
            request.Headers.Add("X-Ixrolia65-Request-Id", bookmark.RequestId);
            request.Content = System.Net.Http.Json.JsonContent.Create(new { opponent = "opponent", targetPoints = bookmark.TargetPoints });
            var lost = false;
            // The handler throws on POST, so the catch path runs and CreateFailed receives a null
            // status, which keeps the bookmark.
            try { using var response = await http.SendAsync(request); } catch (HttpRequestException)
            {
                lost = true;
                tracker.CreateFailed(bookmark.InvitationId, null);
            }
            Check(lost && BeginRejected(tracker), "A lost POST acknowledgement released the outstanding invitation.");
        }

        var snapshots = await http.GetFromJsonAsync<InvitationSnapshot[]>(
            RecoveryPath(bookmark.InvitationId));
        var recovered = snapshots!.Single();
        // Its bookmark uses a different request id, so the recovered snapshot's id is expected not
        // to match and Observe must return Ignored.
        var otherWindow = new OutgoingInvitationTracker();
        otherWindow.Begin("actor-1", "request-2", recipientName: "");
        Check(otherWindow.Observe(recovered.Id, recovered.Status, recovered.GameId) ==
            OutgoingInvitationObservation.Ignored,
            "A second window attached the first window's game.");
        Check(tracker.Observe(recovered.Id, recovered.Status, recovered.GameId) == OutgoingInvitationObservation.Accepted,
            "Polling failed to recover the committed invitation.");
        Check(tracker.TryBeginOpen(recovered.Id, out var lease) && lease is not null,
            "Accepted invitation did not acquire a resume lease.");
        // A second lease is refused while the first is outstanding, and Begin stays blocked.
        Check(!tracker.TryBeginOpen(recovered.Id, out _) && BeginRejected(tracker), "Reentrant polling duplicated resume or allowed another invitation.");
        using (var request = new HttpRequestMessage(HttpMethod.Get, "api/session-game"))
        {
            request.Headers.Add("X-Ixrolia65-Game-Id", lease!.GameId);
            using var resume = await http.SendAsync(request);
            Check(resume.IsSuccessStatusCode && tracker.CompleteOpen(lease, true), "Successful resume failed to clear its bookmark.");
        }
        // Exactly one POST and one resume must have reached the handler, and the POST must have
        // carried the bookmark's request id.
        Check(tracker.CanBegin && handler.Creates == 1 && handler.Resumes == 1 &&
            handler.RequestId == bookmark.RequestId,
            "Lost-ack recovery duplicated creation or game resume.");

        // A stale cancellation from another window must not discard a committed game.
        var raceBookmark = tracker.Begin("actor-1", "cancel-race");
        Check(tracker.Observe(raceBookmark.InvitationId, "accepted", "accepted-game") == OutgoingInvitationObservation.Accepted,
            "Cancel race lost the accepted game.");
        Check(tracker.Observe(raceBookmark.InvitationId, "cancelled", null) == OutgoingInvitationObservation.Accepted &&
            BeginRejected(tracker), "A stale cancellation erased an accepted game.");
        Check(tracker.TryBeginOpen(raceBookmark.InvitationId, out var firstRaceLease), "Cancel race could not resume accepted game.");
        // A failed open returns false and keeps the bookmark, but clears the first lease so a
        // second can be taken.
        Check(!tracker.CompleteOpen(firstRaceLease!, false) && BeginRejected(tracker),
            "A failed resume cleared the bookmark.");
        // The first lease's token no longer matches, so completing it with success changes
        // nothing.
        Check(tracker.TryBeginOpen(raceBookmark.InvitationId, out var secondRaceLease) &&
            !tracker.CompleteOpen(firstRaceLease!, true) && BeginRejected(tracker),
            "A stale resume completion consumed the newer lease.");
        Check(tracker.CompleteOpen(secondRaceLease!, true) && tracker.CanBegin,
            "Retried resume could not complete.");

        // An ambiguous creation response retains exclusivity until a later accepted,
        // terminal, or confirmed 4xx/no-commit outcome occurs.
        var ambiguous = tracker.Begin("actor-1", "failure");
        Check(!tracker.CreateFailed(ambiguous.InvitationId, System.Net.HttpStatusCode.InternalServerError) &&
            !tracker.CreateFailed(ambiguous.InvitationId, System.Net.HttpStatusCode.RequestTimeout) &&
            BeginRejected(tracker), "An ambiguous HTTP outcome cleared the bookmark.");
        // The earlier 500 set the commit flag, so this 400 no longer releases.
        Check(!tracker.CreateFailed(ambiguous.InvitationId, System.Net.HttpStatusCode.BadRequest) &&
            BeginRejected(tracker), "A retry rejection erased a prior ambiguous creation.");
        Check(tracker.Observe(ambiguous.InvitationId, "cancelled", null) == OutgoingInvitationObservation.Terminal &&
            tracker.CanBegin, "Confirmed cancellation did not release an ambiguous creation.");
        var definitive = tracker.Begin("actor-1", "definitive-rejection");
        // With no prior commit evidence a first 400 releases the bookmark immediately.
        Check(tracker.CreateFailed(definitive.InvitationId, System.Net.HttpStatusCode.BadRequest) && tracker.CanBegin,
            "A definitive first creation rejection did not release the intent.");

        // Unknown or malformed status responses keep exclusivity. A definitive
        // 200 snapshot (cancel/expire) still releases it, including after such
        // contradictory statuses.
        var terminal = tracker.Begin("actor-1", "terminal");
        // An "accepted" status without a game id is treated as Pending, not as acceptance.
        Check(tracker.Observe(terminal.InvitationId, "unknown", null) == OutgoingInvitationObservation.Pending &&
            tracker.Observe(terminal.InvitationId, "accepted", null) == OutgoingInvitationObservation.Pending,
            "Unknown or malformed status cleared the intent.");
        Check(tracker.Observe(terminal.InvitationId, "expired", null) == OutgoingInvitationObservation.Terminal &&
            tracker.CanBegin, "A definitive expiry did not release the intent.");
    }

    private sealed record InvitationSnapshot(string Id, string Status, string? GameId);

    /// <summary>
    /// Simulates a server that stores the POST but loses its reply, then answers recovery and
    /// resume requests for the same bookmark.
    /// </summary>
    private sealed class LostAcknowledgementHandler(OutgoingInvitationBookmark bookmark) : HttpMessageHandler
    {
        public int Creates { get; private set; }
        public int Resumes { get; private set; }
        public string? RequestId { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method == HttpMethod.Post)
            {
                Creates++;
                RequestId = request.Headers.GetValues("X-Ixrolia65-Request-Id").Single();
                // Counting before the fault lets the test prove the request reached the server
                // even though the client saw an exception.
                return Task.FromException<HttpResponseMessage>(new HttpRequestException("Simulated lost acknowledgement."));
            }
            if (request.RequestUri!.AbsolutePath == "/api/invitations")
            {
                // The query must name exactly the bookmark's invitation id, proving recovery did
                // not list unrelated invitations.
                if (request.RequestUri.Query != $"?invitationId={bookmark.InvitationId}")
                    throw new InvalidOperationException("Recovery did not select the known invitation identity.");
                return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = System.Net.Http.Json.JsonContent.Create(new[]
                    {
                        new InvitationSnapshot(bookmark.InvitationId, "accepted", "one-game"),
                    }),
                });
            }
            if (request.RequestUri.AbsolutePath == "/api/session-game")
            {
                if (request.Headers.GetValues("X-Ixrolia65-Game-Id").Single() != "one-game") throw new InvalidOperationException("Resumed an unrelated game.");
                Resumes++;
                return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = System.Net.Http.Json.JsonContent.Create(new { connected = true }),
                });
            }
            // Any other request fails the test rather than being silently answered.
            throw new InvalidOperationException("Unexpected fake HTTP request.");
        }
    }

    internal static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    internal static bool BeginRejected(OutgoingInvitationTracker tracker)
    {
        // Tries to start another invitation; a rejection proves a bookmark is outstanding, while a
        // success leaves the tracker holding the new bookmark.
        try { tracker.Begin("actor-1"); return false; } catch (InvalidOperationException) { return true; }
    }
}
