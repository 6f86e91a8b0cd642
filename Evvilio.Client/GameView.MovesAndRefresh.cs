/*
 * The GameView's move submission, server state refresh and automation loop, which share one
 * session counter. Each await is followed by a session check, so work from an earlier session is
 * dropped. Move and the automation guard both consult moveAnimationGate: moves run one at a time,
 * and automation stays idle while a move holds the gate. A refresh can confirm a pending command
 * from the server's receipt and then resend a command whose outcome was unknown. Every path out of
 * Move schedules automation again, so automated play resumes once a human move settles.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
    /// <summary>
    /// Returns true only when every move in the list was posted and presented; it stops at the
    /// first move that fails validation or posting, so earlier moves in a split stay applied.
    /// </summary>
    private async Task<bool> Move(IReadOnlyList<Move> moves, bool isDrop, bool replacesLastMove, bool automatedTest = false)
    {
        if (disposed || moves.Count == 0)
            return false;

        // The session is captured before the gate wait so a new game started meanwhile can be
        // detected afterwards.
        long session = stateCursor.Session;
        try
        {
            // Only a disposal-driven cancellation is caught here; any other cancellation
            // propagates to the caller.
            await moveAnimationGate.WaitAsync(lifetime.Token);
        }
        catch (OperationCanceledException) when (disposed)
        {
            return false;
        }
        try
        {
            // Checked again after the gate because disposal or a session change may have happened
            // while waiting.
            if (disposed || session != stateCursor.Session)
                return false;
            automationSuspended = false;
            foreach (var move in moves)
            {
                // Each move is revalidated against the latest state. A normal move must be in
                // LegalMoves, while a replacement must be one of MoveCorrection's alternatives.
                if (disposed || session != stateCursor.Session || (!replacesLastMove
                    ? !HasAction("move") || current is null || !current.LegalMoves.Contains(move)
                    : current?.MoveCorrection?.Alternatives.Contains(move) != true))
                    return false;

                var endpoint = replacesLastMove ? "replace-move" : "move";
                LogClient("human_move",
                    new { from = move.From, to = move.To, die = move.Die, split = moves.Count > 1, drop = isDrop, replace = replacesLastMove });
                // The state is cloned before posting so the bear-off animation and move sound can
                // compare the pre-move and post-move boards.
                var previous = current.State.Clone();
                bool animateBearOff = !isDrop && move.To == Game.Move.Off;
                deferSummary = true;
                // A committed move is passed only for a single normal move; splits and
                // replacements pass null.
                Move? committed = !replacesLastMove && moves.Count == 1 ? move : null;
                if (!await Post(
                    $"api/session-game/commands/{endpoint}",
                    new { from = move.From, to = move.To, die = move.Die },
                    deferPresentation: false,
                    committed,
                    automatedTest: automatedTest))
                    return false;
                var next = current.State.Clone();
                if (animateBearOff)
                    await board.AnimateMove(previous, next, move, MoveDelay(move));
                // The state version is read after the post, so the sound is tied to the version
                // that includes this move.
                PlayMoveSound(previous, move, current.StateVersion);
                if (next.Finished)
                    await HoldFinalBoard(next, stateCursor.Session);
                // The summary is cleared before Update so the finished board, after HoldFinalBoard
                // returns, shows its summary.
                deferSummary = false;
                Update();
            }
            return true;
        }
        finally
        {
            // Repeated in finally so an early return or exception never leaves the summary
            // deferred or the gate held.
            deferSummary = false;
            moveAnimationGate.Release();
            Update();
            ScheduleAutomation("move-animation-finished");
        }
    }

    /// <summary>
    /// This async void handler returns early while the button is hidden. The overlay shows the
    /// current analysis at once, and the refresh replaces it with details once the server reports
    /// the analysis done.
    /// </summary>
    private async void OpenAnalysis(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!analysisButton.IsVisible)
            return;
        analysisOverlay.IsVisible = true;
        analysisDetailsRequested = true;
        BuildAnalysis();
        await RefreshServerState();
    }

    /// <summary>
    /// Re-reads the game, as Resume does, for the watchdog and the analysis. A pending command is
    /// named so the server's receipt can confirm it, and a command whose outcome stayed unknown is
    /// sent again afterwards; Post drops it when the state read shows the game moved on.
    /// </summary>
    private async Task RefreshServerState()
    {
        // The flag allows at most one refresh at a time; overlapping calls return without reading.
        if (disposed || watchdogRefreshInFlight || gameId is null)
            return;
        watchdogRefreshInFlight = true;
        long session = stateCursor.Session;
        PendingCommand? command = pendingCommand;
        // The watchdog cancels this wait to start a fresh read while a command is pending.
        var wait = gameChangeWait = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        bool refreshed = false;
        try
        {
            // afterVersion tells the server which presentation version the client already holds.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"api/session-game?afterVersion={presentationVersion}");
            request.Headers.TryAddWithoutValidation("X-Elvonex-Game-Id", gameId);
            request.Headers.TryAddWithoutValidation("X-Elvonex-Compact-Snapshot", "1");
            // When no snapshot has been received yet, the profile revision is sent as "none".
            request.Headers.TryAddWithoutValidation("X-Evvilio-Profile-Revision", current?.ProfileRevision ?? "none");
            if (command is not null)
                request.Headers.TryAddWithoutValidation("X-Elvonex-Pending-Command-Id", command.Id);
            using var response = await http.SendAsync(request, wait.Token);
            // An account rejection or non-success status ends the refresh with refreshed still
            // false, so no retry is sent.
            if (HandleAccountRejection(response, request, session) || !response.IsSuccessStatusCode)
                return;
            var snapshot = await response.Content.ReadFromJsonAsync<GameEnvelope>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, wait.Token);
            // A snapshot is ignored if the view was disposed, the session changed during the read,
            // or AcceptSnapshot refuses it.
            if (snapshot is null || disposed || session != stateCursor.Session || !AcceptSnapshot(snapshot, session))
                return;
            refreshed = true;
            // The receipt names the last command the server applied. Post stops waiting for that
            // command's reply and takes the state accepted here as its outcome.
            if (command is { Confirmed: false } && ReferenceEquals(command, pendingCommand) && snapshot.CommandReceipt?.Id == command.Id)
            {
                command.Confirmed = true;
                command.ResponseWait.Cancel();
            }
            await PresentRemoteEvents(snapshot, session);
            // Requested analysis details replace the progress view once the server has finished
            // the analysis.
            if (analysisDetailsRequested && !snapshot.AnalysisPending)
            {
                analysisDetailsRequested = false;
                BuildAnalysis();
            }
            Update();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            LogClient("game_refresh_failed", new { gameId, exception.Message });
        }
        finally
        {
            watchdogRefreshInFlight = false;
            gameChangeWait = null;
            wait.Dispose();
        }
        // The retry runs after the in-flight flag is cleared and only after a successful read, so
        // Post can compare it with fresh state.
        if (refreshed && !disposed && interruptedPlay is { } retry)
        {
            interruptedPlay = null;
            // The slot is emptied before posting, so a retry runs once per successful refresh.
            await Post(retry.Path, retry.Body, false, null, false, retry);
        }
    }

    /// <summary>
    /// Keeps a command whose outcome is unknown, so the next state read sends it again under the
    /// same request id.
    /// </summary>
    private void QueueAmbiguousRetry(string path, object? body, string requestId, long session, long? expectedVersion)
    {
        if (disposed || session != stateCursor.Session || gameId is null || expectedVersion is null)
            return;
        // A single slot holds the command, so a later ambiguous command replaces an earlier one.
        // It is skipped without an expected version.
        interruptedPlay = new(requestId, gameId, session, expectedVersion.Value, path, body!);
    }

    private async Task RunAutomation(string reason)
    {
        if (disposed)
            return;
        // A chosen resignation is submitted and ends this pass; otherwise Update runs only if the
        // overlay is not yet visible.
        if (resignationRequested && !resignationRejectionPending && CanProcessResignation)
        {
            if (resignationSelection is { } selection)
            {
                await SubmitResignation(selection);
                return;
            }
            if (!resignationOverlay.IsVisible)
                Update();
        }
        // While automated play is active, it takes over every pass and stops once the game is
        // finished.
        if (automatedPlay is not null)
        {
            if (current?.State.Finished == true)
                StopAutomatedPlay();
            else
                await RunAutomatedPlay();
            return;
        }
        // Automation acts only on the local player's (White's) turn and only when no drag,
        // animation, request or pending decision is in progress.
        if (resignationOverlay.IsVisible || automationSuspended || board.IsDraggingChecker || presentationInFlight || doubleFlowInFlight || diceRolling || requestsInFlight > 0 ||
            moveAnimationGate.CurrentCount == 0 || current is null || current.State.Finished ||
            current.State.Turn != Side.White || current.AwaitingOpponentDecision || current.DoubleOfferPending ||
            current.ResignationOfferPending || current.ClockPaused)
            return;
        LogClient("automation_started", new { reason, state = StateSummary() });
        // Actions are tried in priority order and at most one branch runs per pass.
        if (HasAction("pass-closed-home"))
            await MaybePassClosedHome();
        else if (HasAction("pass-blocked-turn"))
            await MaybeAdvanceBlockedTurn();
        else if (HasAction("double") && doubleRequested)
        {
            // If a requested double is not offered and auto-roll is checked, the turn falls back
            // to rolling.
            if (!await OfferDouble() && autoRoll.IsChecked == true)
                await MaybeAutoRoll();
        }
        else if (autoRoll.IsChecked == true && HasAction("roll"))
            await MaybeAutoRoll();
        else if (autoBearOff.IsChecked == true && current.CanAutoBearOffTurn)
            await MaybeAutoBearOff();
        LogClient("automation_finished", new { reason, state = StateSummary() });
    }
}
