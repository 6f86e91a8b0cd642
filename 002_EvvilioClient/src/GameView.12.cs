using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Game.Mcts;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
    private async Task<bool> ReplayMoves(IReadOnlyList<Move> moves, bool replacesLastMove, bool isDrop, bool automatedTest)
    {
        if (disposed || moves.Count == 0)
            return false;

        // Capture the session before waiting so a game reset during the wait is detected
        // afterwards and the replay stops.
        long session = stateCursor.Session;
        try
        {
            await moveAnimationGate.WaitAsync(lifetime.Token);
        }
        catch (OperationCanceledException) when (disposed)
        {
            return false;
        }
        try
        {
            if (disposed || session != stateCursor.Session)
                return false;
            automationSuspended = false;
            foreach (var move in moves)
            {
                // Each move is revalidated against the latest server state, because the previous
                // post may have changed the legal moves or ended the turn.
                if (disposed || session != stateCursor.Session || (!replacesLastMove
                    ? !HasAction("move") || current is null || !current.LegalMoves.Contains(move)
                    : current?.MoveCorrection?.Alternatives.Contains(move) != true))
                    return false;

                var endpoint = replacesLastMove ? "replace-move" : "move";
                LogClient("human_move",
                    new { from = move.From, to = move.To, die = move.Die, split = moves.Count > 1, drop = isDrop, replace = replacesLastMove });
                var previous = current.State.Clone();
                // Only moves that end on point 0 and were not dropped by hand are animated here; a
                // dropped checker is already in place on the board.
                bool screenMove = !isDrop && move.To == 0;
                deferSummary = true;
                // A committed move is passed only for a single fresh move; split or replacement
                // moves get none.
                Move? committed = !replacesLastMove && moves.Count == 1 ? move : null;
                if (!await Post(
                    $"api/session-game/commands/{endpoint}",
                    new { from = move.From, to = move.To, die = move.Die },
                    animate: false,
                    committed,
                    automated: automatedTest))
                    return false;
                // Cloned after the post so the animation compares the board before and after the
                // server applied the move.
                var next = current.State.Clone();
                if (screenMove)
                    await board.AnimateMove(previous, next, move, MoveDelay(move));
                PlayMoveSound(previous, move, current.StateVersion);
                if (next.Finished)
                    await HoldFinalBoard(next, stateCursor.Session);
                deferSummary = false;
                Update();
            }
            return true;
        }
        finally
        {
            // Reset again here because an early return or an exception skips the reset inside the
            // loop, which would leave the summary deferred.
            deferSummary = false;
            moveAnimationGate.Release();
            Update();
            // Automation is rescheduled after the gate is released, since the automation checks
            // skip while the gate is held.
            ScheduleAutomation("move-animation-finished");
        }
    }

    private async void RefreshAnalysis()
    {
        if (!analysisButton.IsVisible)
            return;
        analysisOverlay.IsVisible = true;
        analysisDetailsRequested = true;
        BuildAnalysis();
        await RefreshServerState();
    }

    private async Task ProcessResignation(string reason)
    {
        if (disposed)
            return;
        // A chosen resignation is submitted before any automated play or automatic turn action.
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
        if (automatedPlay is not null)
        {
            if (current?.State.Finished == true)
                StopAutomatedPlay();
            else
                await RunAutomatedPlay();
            return;
        }
        // Automation acts only on Black's turn and only when no drag, animation, request or
        // pending decision is in progress.
        if (resignationOverlay.IsVisible || automationSuspended || board.IsDraggingChecker || presentationInFlight || doubleFlowInFlight || diceRolling || requestsInFlight > 0 ||
            moveAnimationGate.CurrentCount == 0 || current is null || current.State.Finished ||
            current.State.Turn != Side.Black || current.AwaitingOpponentDecision || current.DoubleOfferPending ||
            current.ResignationOfferPending || current.ClockPaused)
            return;
        LogClient("automation_started", new { reason, state = StateSummary() });
        if (HasAction("pass-closed-home"))
            await MaybePassClosedHome();
        else if (HasAction("pass-blocked-turn"))
            await MaybeAdvanceBlockedTurn();
        else if (HasAction("double") && doubleRequested)
        {
            // If the double is not offered and auto-roll is on, the turn falls through to a roll.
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
