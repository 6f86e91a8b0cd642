/*
 * Provides three things: a preferences store that merges saves into one background writer, a fake
 * HTTP handler that stands in for the game server in view tests, and small data types for
 * commands, players, results and preferences. PreferencesSession.Save updates the cached value at
 * once and posts only the newest waiting value, one request at a time. TestTransport answers
 * preference and profile calls directly and serves GETs as JSON copies of its current envelope. It
 * turns every other request into a state change chosen by the path suffix. One-shot flags and task
 * sources let a test reject, hold, delay, lose or blank a single reply and see when it began.
 */
#pragma warning disable CS1998
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
    /// <summary>
    /// Keeps one account's preferences: Value is what the view reads, and pending is what still has
    /// to reach the server.
    /// </summary>
    internal sealed class PreferencesSession
    {
        readonly HttpClient? sessionTransport;
        readonly Func<bool>? isCurrentAccount;
        internal UserPreferences? Value;
        /// <summary>
        /// Holds the newest value not yet posted, or null when nothing is waiting. Saves made
        /// during a post overwrite it, so values in between are never sent.
        /// </summary>
        UserPreferences? pending;
        /// <summary>
        /// The single running write loop. It starts completed, so the first Save starts a loop.
        /// </summary>
        Task writer = Task.CompletedTask;
        internal bool CanUseDevelopment;
        internal bool CanAutoPlayDevelopment;
        internal DateTimeOffset CheckedAt;
        public PreferencesSession(HttpClient? sessionTransport = null, Func<bool>? isCurrentAccount = null)
        {
            this.sessionTransport = sessionTransport;
            this.isCurrentAccount = isCurrentAccount;
        }
        /// <summary>
        /// Lets a caller await the write loop that is running now, for example before leaving the
        /// account.
        /// </summary>
        internal Task PendingSave => writer;
        /// <summary>
        /// Value changes at once, even if the post later fails.
        /// </summary>
        internal void Save(UserPreferences value, HttpClient viewTransport)
        {
            Value = pending = value;
            // A loop that is still running will pick up the new pending value itself, so a second
            // loop is started only when none is active. This keeps posts one at a time and in
            // order.
            if (writer.IsCompleted) writer = WritePending(sessionTransport ?? viewTransport);
        }
        async Task WritePending(HttpClient transport)
        {
            while (pending != null)
            {
                // When the account is no longer current, the loop stops but leaves pending set. A
                // later Save then starts a new loop that sends the newest value.
                if (!(isCurrentAccount?.Invoke() ?? true)) break;
                // The value is taken before the await, so any Save during the post becomes the
                // next turn of the loop.
                var value = pending; pending = null;
                // A failed post is not retried. The value is dropped unless it is saved again, and
                // CheckedAt is cleared so the session reads as never checked.
                try { using var response = await transport.PostAsJsonAsync("api/preferences", value); response.EnsureSuccessStatusCode(); }
                catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or ObjectDisposedException)
                { CheckedAt = DateTimeOffset.MinValue; }
            }
        }
    }

    private sealed partial class TestTransport : HttpMessageHandler
    {
        /// <summary>
        /// Acts as the server for tests. It records every call in counters and state fields on the
        /// handler, which the test then inspects.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var path = request.RequestUri!.AbsolutePath;
            // Answers both GET and POST here before any counting. It returns the wrapped form with
            // development flags only when auto-play is allowed, and otherwise the bare preferences
            // object.
            if (path == "/api/preferences") { var value = new { Reversed = false, PlayerUsesDark = false, AutoRoll = false, Sound = false, LayoutJson = "Expert" }; return CanAutoPlayDevelopment ? Json(new { preferences = value, canUseDevelopment = CanUseDevelopment, canAutoPlayDevelopment = CanAutoPlayDevelopment }) : Json(value); }
            if (path == "/api/local/profile") return Json(new { CanUseDevelopment });
            if (request.Method == HttpMethod.Get)
            {
                // The pending-command header is optional, but if present it must have exactly one
                // value.
                ++ReadCalls; PendingQueryId = request.Headers.TryGetValues("X-Elvonex-Pending-Command-Id", out var values) ? values.Single() : null;
                if (RejectNextRead is { } read) { RejectNextRead = null; return new HttpResponseMessage(read); }
                // Copies the state before any hold. A held read therefore returns the state as it
                // was when the read arrived, even if mutations land while it waits.
                var snapshot = Copy(Current!); snapshot.ServerNow = DateTimeOffset.UtcNow;
                // Signals ReadStarted and then waits for the test to complete ReleaseRead, or for
                // the request to be cancelled. It applies to one read only.
                if (HoldNextRead) { HoldNextRead = false; ReadStarted.TrySetResult(); await ReleaseRead.Task.WaitAsync(token); }
                return Json(snapshot);
            }
            // Every non-GET counts as a mutation. active counts requests in flight, and the
            // finally block lowers it on every exit from the try, so the maximum shows how many
            // commands overlapped.
            ++MutationCalls; MutationPaths.Add(path); ++active; MaximumConcurrentMutations = Math.Max(MaximumConcurrentMutations, active);
            if (request.Headers.Contains(DevelopmentWindow.AutomatedPlayHeader)) AutomatedPaths.Add(path);
            // The request-id header must be present with exactly one value, or GetValues and
            // Single throw.
            MutationId = request.Headers.GetValues("X-Nino65-Request-Id").Single(); MutationQuery = request.RequestUri!.Query;
            try
            {
                // A one-shot rejection. It is still counted as a mutation but leaves the state
                // unchanged.
                if (RejectNextMutation is { } rejected)
                { RejectNextMutation = null; return new HttpResponseMessage(rejected) { Content = new StringContent("{\"errorCode\":\"state_changed\"}") }; }
                if (MutationDelay > TimeSpan.Zero) await Task.Delay(MutationDelay, token);
                // The checks below use independent ifs on the path suffix. A path that matches
                // none still returns the current state, with no version bump.
                if (path.EndsWith("/development/pause", StringComparison.Ordinal) || path.EndsWith("/development/resume", StringComparison.Ordinal))
                {
                    Current = Envelope(Current!.State, Current.StateVersion + 1);
                    Current.ClockPaused = path.EndsWith("/pause", StringComparison.Ordinal);
                    if (Current.ClockPaused) Current.AllowedActions = [];
                }
                if (path.EndsWith("/next-round", StringComparison.Ordinal))
                {
                    // Starts a fresh opening position that keeps the finished game's kind, target
                    // and scores, with the dice fixed at 3 and 1.
                    var finished = Current!.State.Clone(); var opening = GameState.Opening();
                    opening.Kind = finished.Kind; opening.TargetPoints = finished.TargetPoints; opening.WhiteScore = finished.WhiteScore; opening.RedScore = finished.RedScore;
                    opening.Die1 = 3; opening.Die2 = 1; opening.RemainingDice = [3, 1];
                    Current = Envelope(opening, Current.StateVersion + 1);
                    // After is a clone, so later changes to the live state do not alter the
                    // recorded event.
                    Current.PresentationEvents = [new PresentationEvent { StateVersion = Current.StateVersion, Kind = "next-round", Before = finished, After = opening.Clone(), RollId = "next-round-proof" }];
                }
                if (path.EndsWith("/double", StringComparison.Ordinal))
                {
                    Current = Envelope(Current!.State, Current.StateVersion + 1);
                    Current.AwaitingOpponentDecision = true; Current.CanQueueDouble = false; Current.AllowedActions = [];
                    Current.DecisionKind = "double"; Current.DecisionExpiresAt = DateTimeOffset.UtcNow.AddMinutes(1);
                }
                if (path.EndsWith("/resign", StringComparison.Ordinal))
                {
                    Require(request.Content != null, "resignation omitted its selected value");
                    Current = Envelope(Current!.State, Current.StateVersion + 1);
                    Current.AwaitingOpponentDecision = true; Current.DecisionKind = "resign"; Current.AllowedActions = [];
                }
                if (path.EndsWith("/roll", StringComparison.Ordinal))
                {
                    // A scripted roll reply replaces the whole envelope once and does not bump the
                    // version.
                    if (NextRollReply is { } scripted) { Current = scripted; NextRollReply = null; }
                    else
                    {
                        var before = Current!.State.Clone(); var rolled = before.Clone();
                        rolled.Die1 = 3; rolled.Die2 = 1; rolled.RemainingDice = [3, 1];
                        // The "N" format gives 32 hex digits without hyphens, so each default roll
                        // gets a new id.
                        Current = Envelope(rolled, Current.StateVersion + 1); Current.RollId = Guid.NewGuid().ToString("N");
                        Current.PresentationEvents = [new PresentationEvent { StateVersion = Current.StateVersion, Kind = "roll", Before = before, After = rolled, RollId = Current.RollId }];
                    }
                }
                if (path.EndsWith("/move", StringComparison.Ordinal))
                {
                    var move = JsonSerializer.Deserialize<Move>(await request.Content!.ReadAsStringAsync(token), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
                    // The rules run on a clone, so an illegal move throws and leaves Current
                    // untouched. The caller then gets 409 with illegal_move.
                    try { var next = Current!.State.Clone(); BackgammonRules.Apply(next, move); Current = Envelope(next, Current.StateVersion + 1); Current.CanUndo = !next.Finished; }
                    catch (InvalidOperationException)
                    {
                        ++IllegalCommands;
                        return new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("{\"errorCode\":\"illegal_move\"}") };
                    }
                }
                if (path.EndsWith("/pass-closed-home", StringComparison.Ordinal) || path.EndsWith("/pass-blocked-turn", StringComparison.Ordinal) || path.EndsWith("/complete-auto-bear-off", StringComparison.Ordinal))
                {
                    // The second argument is true only for the pass-closed-home path.
                    var next = Current!.State.Clone(); BackgammonRules.EndTurn(next, path.EndsWith("/pass-closed-home", StringComparison.Ordinal)); Current = Envelope(next, Current.StateVersion + 1);
                }
                // Fires only after the state has already changed.
                MutationStarted.TrySetResult();
                // Simulates a lost reply: the state has changed, but the response waits until the
                // request is cancelled.
                if (LoseNextMutation)
                { LoseNextMutation = false; await Task.Delay(Timeout.InfiniteTimeSpan, token); }
                // Sends the literal JSON null as the body.
                if (NullNextMutation) { NullNextMutation = false; return Json(null); }
                return Json(Copy(Current!));
            }
            finally { --active; }
        }
        /// <summary>
        /// Makes a deep copy through a JSON round trip with default options, so callers never share
        /// objects with Current.
        /// </summary>
        static GameEnvelope Copy(GameEnvelope value) => JsonSerializer.Deserialize<GameEnvelope>(JsonSerializer.Serialize(value))!;
        /// <summary>
        /// Uses default serializer options, so property names are written as declared.
        /// </summary>
        static HttpResponseMessage Json(object? value) => new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(value), System.Text.Encoding.UTF8, "application/json") };
    }

    sealed record CommandReceipt(string Id, long Version);
    /// <summary>
    /// Only Confirmed can change after construction. ResponseWait is the token source that belongs
    /// to this command's wait for a reply.
    /// </summary>
    sealed class PendingCommand
    {
        public PendingCommand(string id, string game, long session, long expectedVersion, CancellationTokenSource responseWait)
        { Id = id; Game = game; Session = session; ExpectedVersion = expectedVersion; ResponseWait = responseWait; }
        public string Id { get; }
        public string Game { get; }
        public long Session { get; }
        public long ExpectedVersion { get; }
        public CancellationTokenSource ResponseWait { get; }
        public bool Confirmed { get; set; }
    }
    sealed record InterruptedPlay(string Id, string Game, long Session, long Version, string Path, object Body);
    sealed class PlayerSummary
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Defaults apply to any field the source omits.
        /// </summary>
        public int Rating { get; set; } = 100;
        public int? PreviousRating { get; set; }
        public string Level { get; set; } = "Beginner";
        public string Icon { get; set; } = "◆";
        public string Color { get; set; } = "#78909C";
        public string Avatar { get; set; } = "🎲";
        public string? Portrait { get; set; }
    }
    sealed record GameResult(
        bool HumanWon,
        int CubeValue,
        int Multiplier,
        int GamePoints,
        string WinKind,
        int WhiteOff,
        int RedOff,
        TimeSpan HumanTime,
        TimeSpan BotTime);

    internal sealed partial record UserPreferences(
        bool Reversed,
        bool PlayerUsesDark,
        bool AutoRoll,
        bool AutoBearOff,
        bool Sound,
        string LayoutJson,
        int Version = 0,
        string BotLevel = "Expert",
        bool FastAnimations = false);

}
