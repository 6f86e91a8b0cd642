/*
 * Manages the game view's lifetime and the server snapshots that drive it. AcceptSnapshot filters
 * each incoming envelope, resets per-round state when the game or round changes, adopts it as
 * current, queues it for presentation and raises rating events. DrainPresentationEvents then
 * replays the queued opponent rolls, moves and undos in version order for as long as its session
 * stays current. Dispose tears down the cursor, timers, HTTP client and sound resources once, and
 * it also runs when the control leaves the visual tree. HandleEscape closes the top visible
 * overlay, and static helpers back the view's regression checks.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;
#pragma warning disable CA1416

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
    public event Action? BackRequested;
    internal event Action<GameView, string>? AccountRejected;
    /// <summary>
    /// Carries the human's id and the series rating when one exists, otherwise the human's own
    /// rating.
    /// </summary>
    internal event Action<string, int>? RatingSettled;
    public event Action<string, string, string, int>? RematchRequested;

    public GameView(string languageCode, string opponentId) : this(languageCode) => this.opponentId = opponentId;
    public GameView(string languageCode, string opponentId, int matchTarget) : this(languageCode, opponentId) => this.matchTarget = matchTarget;
    public GameView(string languageCode) : this(languageCode, null, null, null) { }
    /// <summary>
    /// The chained constructor gets null opponent and target, so both are assigned here after it
    /// has run.
    /// </summary>
    internal GameView(string languageCode, string opponent, int target, PreferencesSession preferences) : this(languageCode, null, null, preferences)
    {
        opponentId = opponent;
        matchTarget = target;
    }

    /// <summary>
    /// Stops when the view is disposed or the cursor's session changes, so a newer snapshot stream
    /// ends an older drain even between awaits. With a confirmedOwnRollVersion, the player's own
    /// roll animates only if that roll carries that version. With null, every roll that has dice
    /// animates.
    /// </summary>
    async Task DrainPresentationEvents(long session, long? confirmedOwnRollVersion = null)
    {
        while (!disposed && session == stateCursor.Session)
        {
            // A recorded gap moves presentationVersion past everything queued up to it, and -1
            // clears the marker. For example, version 7 with a gap at 12 drops entries 8 to 12 on
            // the next line.
            if (queuedPresentationGap > presentationVersion)
            {
                LogClient("presentation_gap", new { gameId, presentationVersion, queuedPresentationGap });
                presentationVersion = queuedPresentationGap;
                queuedPresentationGap = -1;
            }
            // Copied to an array first so that entries can be removed while the keys are being
            // enumerated.
            foreach (var stale in queuedPresentation.Keys.Where(key => key <= presentationVersion).ToArray()) queuedPresentation.Remove(stale);
            if (queuedPresentation.Count is 0)
            {
                // With nothing left, the version catches up to the current state, so later queued
                // items at or below it count as stale.
                if (current is not null && current.StateVersion > presentationVersion) presentationVersion = current.StateVersion;
                return;
            }
            var pair = queuedPresentation.First();
            var item = pair.Value;
            // The turn before the event tells whose action it was. Only Red's moves and undos are
            // animated here.
            var opponentEvent = item.Before.Turn == Side.Red;
            if (item.Kind == "roll" && item.After.Die1 > 0 && (opponentEvent || item.StateVersion == confirmedOwnRollVersion || confirmedOwnRollVersion is null))
                await AnimateDice(item, session);
            if (opponentEvent)
            {
                if (item.Kind == "move" && item.Move is { } move)
                {
                    await board.AnimateMove(item.Before, item.After, move, MoveDelay(move));
                    presentedMoveCount++;
                    PlayMoveSound(item.Before, move, item.StateVersion);
                    if (item.After.Finished) await HoldFinalBoard(item.After, session);
                }
                else if (item.Kind == "undo" && item.Move is { } undone)
                {
                    await board.AnimateMove(item.Before, item.After, undone, MoveDelay(undone));
                    PlaySound(undoSound);
                }
            }
            // The version advances and the entry is removed even when nothing was animated, so
            // each item is handled once.
            presentationVersion = item.StateVersion;
            queuedPresentation.Remove(pair.Key);
        }
    }
    /// <summary>
    /// Record returns 0 when it raises no warning. PlayAndUndo records a move and then its undo (a
    /// null move) after equal gaps, and it bumps the version each time so the steps stay
    /// consecutive.
    /// </summary>
    static void VerifyMoveUndoWarning()
    {
        var detector = new MoveUndoPattern();
        var roll = new MoveUndoPattern.Roll(1, "game", "round", "roll");
        var primary = new Move(24, 21, 3);
        var secondary = new Move(24, 23, 1);
        var gap = TimeSpan.FromMilliseconds(100);
        var time = TimeSpan.Zero;
        long version = 10;
        int PlayAndUndo(MoveUndoPattern.Roll activeRoll, Move move, TimeSpan gap)
        {
            time += gap;
            Require(detector.Record(activeRoll, version++, time, move) is 0, "a move triggered the undo warning");
            time += gap;
            return detector.Record(activeRoll, version++, time, null);
        }
        for (var index = 0; index < 14; index++)
        {
            // Changing the roll id each time and leaving two seconds between attempts must both
            // keep the count from building up.
            Require(PlayAndUndo(roll with { Id = $"roll-{index}" }, primary, gap) is 0, "undo count carried over to another roll");
            Require(PlayAndUndo(roll, primary, TimeSpan.FromSeconds(2)) is 0, "deliberate repeated moves triggered the warning");
        }
        for (var index = 0; index < 14; index++)
            Require(PlayAndUndo(roll, index % 2 == 0 ? primary : secondary, gap) is 0, "trying different legal moves triggered the warning");
        // Skipping one version breaks the run of consecutive versions before the repeated undos
        // below.
        version++;
        // Ten rapid identical move-undo pairs must return 0, and the eleventh must return 11. The
        // earlier alternating undos of the same move must not add to that count after the version
        // gap.
        for (var index = 1; index <= 11; index++) Require(PlayAndUndo(roll, secondary, gap) == (index == 11 ? 11 : 0), "a version gap or rapid repeated identical moves were counted incorrectly");
    }
    /// <summary>
    /// Builds a test envelope whose allowed actions come from the rules for White: roll and double
    /// before dice, or pass-closed-home when the bar is blocked, and move or end-turn after dice.
    /// </summary>
    static GameEnvelope Envelope(GameState state, long version)
    {
        // Auto bear-off is offered once White has 11 or more checkers off.
        var autoBearOff = state.WhiteOff >= 11;
        // Doubling can be queued only outside Crawford, below a cube of 64, with the cube centred
        // or owned by White.
        var queueDouble = !state.Finished && !state.Crawford && state.CubeValue < 64 && (state.CubeOwner is null || state.CubeOwner == Side.White);
        // Actions are empty when the game is finished or it is not White's turn. Before dice, a
        // fully blocked bar gives pass-closed-home, and Crawford drops "double". After dice, no
        // legal move gives the end-turn and pass set.
        return new()
        {
            GameId = "test-game", ProtocolVersion = 1, State = state.Clone(), StateVersion = version, ServerNow = DateTimeOffset.UtcNow,
            ControlStartedAt = DateTimeOffset.UtcNow, ControlSide = state.Turn, Phase = "playing", RollId = "test-roll",
            LegalMoves = BackgammonRules.LegalNextMoves(state).ToArray(),
            Human = new() { Id = "a", Name = "Player A", Avatar = "A" }, Opponent = new() { Id = "b", Name = "Player B", Avatar = "B" },
            CanAutoBearOffTurn = autoBearOff, CanQueueDouble = queueDouble,
            AllowedActions = state.Finished || state.Turn != Side.White ? [] : state.Die1 is 0 ? BackgammonRules.BarEntryCompletelyBlocked(state, Side.White) ? ["pass-closed-home", "resign"] : state.Crawford ? ["roll", "resign"] : ["roll", "double", "resign"]
                : BackgammonRules.LegalNextMoves(state).Count > 0 ? ["move", "resign"] : ["end-turn", "pass-blocked-turn", "complete-auto-bear-off", "resign"]
        };
    }
    /// <summary>
    /// Polls every 10 ms and throws TimeoutException once the deadline passes, which is 2 seconds
    /// by default.
    /// </summary>
    static async Task WaitUntil(Func<bool> predicate, TimeSpan? timeout = null)
    {
        var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(2));
        while (!predicate()) { if (DateTime.UtcNow >= end) throw new TimeoutException("View regression condition did not complete."); await Task.Delay(10); }
    }
    static void Require(bool condition, string reason) { if (!condition) throw new InvalidOperationException($"Game view regression: {reason}"); }

    /// <summary>
    /// A summaryShownAt of 0 means no summary is showing. Otherwise it is a Stopwatch timestamp,
    /// and the rematch expires one minute after it.
    /// </summary>
    bool RematchExpired => summaryShownAt != 0 && Stopwatch.GetElapsedTime(summaryShownAt) >= TimeSpan.FromMinutes(1);

    /// <summary>
    /// Offered only for a finished game with no rating refill, no pending series decision and no
    /// next-round action. It must also be within the minute, or a rematch must already be pending.
    /// </summary>
    public string? RematchOpponentId =>
        current is { State: { Finished: true } } envelope && envelope.RatingRefillPlayerId is null && !envelope.SeriesDecisionPending && !HasAction("next-round") && (!RematchExpired || rematchPending)
            ? envelope.Opponent.Id
            : null;

    public void ShowRematchPending()
    {
        rematchPending = true;
        // The result overlay is hidden while the invitation is outstanding. RestoreResult clears
        // the flag and re-renders.
        resultOverlay.IsVisible = false;
        SetStatus(T("ההזמנה נשלחה", "Invitation sent"));
    }
    public void ShowRematchEnded() => SetStatus(UiText.OpponentLeft(languageCode));
    public void RestoreResult()
    {
        rematchPending = false;
        Update();
    }
    public bool CanReturnToLobby => current is null || current.State.Finished;

    /// <summary>
    /// Returns true when there is nothing to leave. When leaving has a cost and is not yet
    /// confirmed, it sets seriesLeaveRequested and returns false so the rendered view can ask for
    /// confirmation.
    /// </summary>
    public async Task<bool> LeaveSeriesAsync(bool confirmed = false)
    {
        if (!HasAction("leave-series")) return true;
        if (!confirmed && current?.Series is { LeaveCost: > 0 })
        {
            seriesLeaveRequested = true;
            Update();
            return false;
        }
        return await Post("api/session-game/commands/leave-series", null);
    }

    public void Dispose()
    {
        // The disposed flag makes repeat calls do nothing, including the call from detaching after
        // an explicit Dispose.
        if (disposed) return;
        disposed = true;
        StopAutomatedPlay();
        // Closing the cursor changes what the session checks see, so any running drain stops at
        // its next check.
        stateCursor.Close();
        lifetime.Cancel();
        gameWatchdog.Stop();
        clockTimer.Stop();
        doubleTimer.Stop();
        board.CubeRequestQueued = false;
        if (ownsHttp) http.Dispose();
        if (OperatingSystem.IsWindows())
        {
            // Each player's errors are swallowed so that one failing player cannot stop the rest
            // from being released.
            foreach (var player in new[] { diceSound, checkerSound, hitSound, enterSound, bearOffSound, undoSound, decisionSound, turnBellSound })
            {
                try
                {
                    player?.Stop();
                    player?.Dispose();
                }
                catch
                {
                }
            }
        }
        if (OperatingSystem.IsWindows())
        {
            outcomePlayer?.Stop();
            outcomePlayer?.Dispose();
        }
        // The sound data buffers are disposed after the players that use them.
        outcomeData?.Dispose();
        foreach (var data in new[] { diceSoundData, checkerSoundData, hitSoundData, enterSoundData, bearOffSoundData, undoSoundData, decisionSoundData, turnBellSoundData })
            data?.Dispose();
        LogClient("game_view_disposed", new { gameId });
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        Dispose();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Returns false for rejected snapshots, which leaves current unchanged.
    /// </summary>
    bool AcceptSnapshot(GameEnvelope snapshot, long session)
    {
        if (snapshot.ProtocolVersion != 1)
        {
            LogClient("protocol_version_rejected", new { snapshot.ProtocolVersion });
            return false;
        }
        // A snapshot without profiles reuses the current ones only for the same game and profile
        // revision. Otherwise it is rejected, since it has nothing to fill them from.
        if (snapshot.ProfilesUnchanged)
        {
            if (snapshot.ProfileRevision is null || current?.GameId != snapshot.GameId || current.ProfileRevision != snapshot.ProfileRevision) return false;
            snapshot.Human = current.Human;
            snapshot.Opponent = current.Opponent;
        }
        if (!stateCursor.TryAccept(session, snapshot.GameId, snapshot.StateVersion, snapshot.ServerNow))
        {
            LogClient("stale_snapshot_ignored", new { snapshot.GameId, snapshot.StateVersion, session });
            return false;
        }
        // Detects the cube exactly doubling, from 2 to 4 for example, with an "accept" decision
        // while the view was waiting on the opponent.
        var opponentAcceptedDouble = current is not null && current.State.CubeValue < snapshot.State.CubeValue && current.State.CubeValue * 2 == snapshot.State.CubeValue
            && snapshot.DoubleDecision == "accept" && current.AwaitingOpponentDecision;
        // A new game or round resets the clocks, result, resignation and series-leave state.
        if (current is null || current.GameId != snapshot.GameId || current.RoundId != snapshot.RoundId)
        {
            summaryShownAt = 0;
            resultRecorded = outcomeSoundPlayed = false;
            humanElapsed = opponentElapsed = TimeSpan.Zero;
            clockMark = DateTime.UtcNow;
            // The baseline starts at the snapshot's own rejection time, so a rejection that came
            // before this round is not shown.
            presentedResignationRejection = snapshot.ResignationRejectedAt;
            resignationRequested = resignationRejectionPending = false;
            resignationSelection = null;
            seriesLeaveRequested = false;
        }
        if (snapshot.ResignationRejectedAt > presentedResignationRejection)
        {
            presentedResignationRejection = snapshot.ResignationRejectedAt;
            resignationRejectionPending = true;
        }
        // True only on the change from unfinished to finished within the same game and round, with
        // a previous rating present.
        var roundSettled = current?.State is { Finished: false } && current.GameId == snapshot.GameId && current.RoundId == snapshot.RoundId
            && snapshot.State.Finished && snapshot.Human.PreviousRating is not null;
        var seriesRatingChanged = snapshot.Series?.Rating is int seriesRating && seriesRating != current?.Series?.Rating;
        if (!snapshot.SeriesDecisionPending) seriesLeaveRequested = false;
        if (current?.GameId != snapshot.GameId || current?.RoundId != snapshot.RoundId)
            analysisSummaryRevision = analysisDetailsRevision = null;
        // current is replaced before presentation is queued, so a drain that empties the queue
        // catches up to this state.
        current = snapshot;
        gameId = snapshot.GameId;
        QueuePresentation(snapshot);
        if (!snapshot.State.Finished)
        {
            resultOverlay.IsVisible = false;
            CloseSeriesGames(false);
            analysisDetailsRequested = false;
        }
        if (roundSettled || seriesRatingChanged)
            RatingSettled?.Invoke(snapshot.Human.Id, snapshot.Series?.Rating ?? snapshot.Human.Rating);
        SyncCheckerInput();
        // Checks every 300 ms while waiting on the opponent and every 2 seconds otherwise.
        gameWatchdog.Interval = !snapshot.State.Finished && (snapshot.State.Turn == Side.Red || snapshot.AwaitingOpponentDecision)
            ? TimeSpan.FromMilliseconds(300)
            : TimeSpan.FromSeconds(2);
        // The double overlay stays up while any offer or decision is pending, or in the QA overlay
        // mode.
        if (!snapshot.AwaitingOpponentDecision && !snapshot.DoubleOfferPending && !snapshot.ResignationOfferPending && !qaDoubleOverlay)
        {
            StopDoubleCountdown();
            doubleOfferOverlay.IsVisible = false;
            acceptDouble.IsVisible = declineDouble.IsVisible = false;
        }
        // The offset is the server time minus the local time when the snapshot is handled.
        serverClockOffset = snapshot.ServerNow - DateTimeOffset.UtcNow;
        if (opponentAcceptedDouble)
        {
            // The status is shown for five seconds.
            transientStatus = T($"היריב קיבל את הצעת ההכפלה. קוביית ההכפלה היא כעת {snapshot.State.CubeValue}.", $"The opponent accepted the double. The doubling cube is now {snapshot.State.CubeValue}.");
            transientStatusUntil = DateTimeOffset.UtcNow.AddSeconds(5);
            LogClient("opponent_double_acceptance_shown", new { snapshot.State.CubeValue, snapshot.StateVersion });
        }
        return true;
    }

    /// <summary>
    /// Returns true when a layer consumed the key. Layers are checked from the mouse warning down
    /// to the board notice.
    /// </summary>
    public bool HandleEscape()
    {
        if (mouseWarningOverlay.IsVisible)
        {
            mouseAcknowledge.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return true;
        }
        if (boardOptionsButton.Flyout?.IsOpen ?? false)
        {
            boardOptionsButton.Flyout.Hide();
            return true;
        }
        if (analysisOverlay.IsVisible)
        {
            CloseAnalysis();
            return true;
        }
        if (seriesGamesOverlay.IsVisible)
        {
            CloseSeriesGames(true);
            return true;
        }
        if (resultOverlay.IsVisible)
        {
            if (seriesLeaveRequested)
            {
                seriesLeaveRequested = false;
                Update();
            }
            else
            {
                // A pending series decision swallows Escape so that the result cannot be left
                // without choosing.
                if (current?.SeriesDecisionPending ?? false) return true;
                BackRequested?.Invoke();
            }
            return true;
        }
        if (resignationOverlay.IsVisible)
        {
            if (resignationRejectionPending) DismissResignationRejection();
            else CancelResignation();
            return true;
        }
        if (doubleOfferOverlay.IsVisible)
        {
            // Escape is consumed even when the close notice is hidden, and the offer stays open.
            if (closeDoubleNotice.IsVisible) doubleResultDismissed?.TrySetResult(true);
            return true;
        }
        return board.DismissBoardNotice();
    }
}
