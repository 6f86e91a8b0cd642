/*
 * Runs a scripted visual check of the game screen, starts a new game or the next match round
 * through the server, and toggles a development pause panel. RunVisualQa waits for an idle view,
 * then edits options, board state and the current game step by step, calling the capture callback
 * after each change and throwing when an expected overlay, text or timer state is missing.
 * StartNew saves result flags and identifiers before posting, so a rejected or ineffective request
 * can restore them. ToggleDevelopmentPanel flips the panel only when no server pause is needed or
 * the server accepts it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Evvilio.Update;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
    private static class OpponentTiming
    {
        public const int DiceFrameMs = 20;
    }

    /// <summary>
    /// Each capture name labels the screen state set up just before it, and the run leaves the view
    /// detached, so it can only run once per view.
    /// </summary>
    internal async Task RunVisualQa(Func<string, Task> capture)
    {
        // Waits up to ten seconds for a loaded game with no pending requests, no presentation in
        // progress and a free animation gate; the null check below covers a wait that ends without
        // a game.
        await WaitUntil(() => current != null && requestsInFlight == 0 && !presentationInFlight && moveAnimationGate.CurrentCount > 0, TimeSpan.FromSeconds(10.0));
        if (current == null)
        {
            throw new InvalidOperationException("QA requires a loaded game.");
        }
        gameWatchdog.Stop();
        sound.IsChecked = false;
        autoRoll.IsChecked = false;
        autoBearOff.IsChecked = false;
        reverse.IsChecked = false;
        board.Reversed = true;
        Update();
        await capture("game-flat");
        // Every visible option must have positive width and a bottom edge within the panel height
        // plus one pixel; with a 300-pixel panel, a bottom of 300.8 passes and 301.5 fails.
        if (userOptions.Children.OfType<Control>().Where(x => x.IsVisible).ToArray().Any(x => x.Bounds.Width <= 0.0 || x.Bounds.Bottom > userOptions.Bounds.Height + 1.0))
        {
            throw new InvalidOperationException("A game option is clipped at minimum window size.");
        }
        // The cube value is forced to 2 only for the doubled capture and then put back without
        // another Update.
        int cubeValue = current.State.CubeValue;
        current.State.CubeValue = 2;
        Update();
        await capture("game-doubled");
        current.State.CubeValue = cubeValue;
        // The first click opens the options panel and the second closes it; the wait confirms it
        // actually hid within three seconds.
        optionButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await capture("game-options");
        optionButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await WaitUntil(() => !options.IsVisible, TimeSpan.FromSeconds(3.0));
        // The resignation dialog is checked only when the game currently offers a resign action,
        // and Escape dismisses it again.
        if (HasAction("resign"))
        {
            RequestResignation();
            if (!resignationOverlay.IsVisible)
            {
                throw new InvalidOperationException("Graphical resignation dialog did not open.");
            }
            await capture("game-resignation-dialog");
            HandleEscape();
        }
        // The warning must both show its overlay and mark the board busy; afterwards the overlay
        // is hidden directly and the move/undo pattern is reset so it does not fire again.
        ShowMouseWarning(11);
        if (!mouseWarningOverlay.IsVisible || !board.IsBusy)
        {
            throw new InvalidOperationException("Repeated move/undo warning did not block interaction.");
        }
        await capture("game-mouse-warning");
        mouseWarningOverlay.IsVisible = false;
        moveUndoPattern.Reset();
        Update();
        qaDoubleOverlay = true;
        Update();
        await capture("game-double-offer");
        qaDoubleOverlay = false;
        Update();
        reverse.IsChecked = true;
        await capture("game-reversed");
        dark.IsChecked = true;
        await capture("game-dark-checkers");
        // Dice are written straight into the board state and redrawn with InvalidateVisual,
        // skipping Update; leaving only the 2 shows the six as used.
        board.State.Die1 = 6;
        board.State.Die2 = 2;
        board.State.RemainingDice = new List<int>(2) { 6, 2 };
        board.InvalidateVisual();
        await capture("game-rolled");
        board.State.RemainingDice = new List<int>(1) { 2 };
        board.InvalidateVisual();
        await capture("game-one-die-used");
        // Analysis fixture: an opening position rolled 4-2 with one bad decision, where played and
        // recommended moves differ only in the second checker (8→6 versus 6→4).
        Evvilio.Game.GameState gameState = Evvilio.Game.GameState.Opening();
        gameState.Die1 = 4;
        gameState.Die2 = 2;
        gameState.RemainingDice = new List<int>(2) { 4, 2 };
        current.Analysis = new GameAnalysis
        {
            Available = true,
            Decisions = 1,
            Bad = 1,
            Moments = new AnalysisMoment[1]
            {
                new AnalysisMoment
                {
                    Turn = 1,
                    Impact = "large",
                    Position = gameState,
                    Played = "8→4, 8→6",
                    Recommended = "8→4, 6→4",
                    PlayedMoves = new Evvilio.Game.Move[2]
                    {
                        new Evvilio.Game.Move(8, 4, 4, Hit: false),
                        new Evvilio.Game.Move(8, 6, 2, Hit: false)
                    },
                    RecommendedMoves = new Evvilio.Game.Move[2]
                    {
                        new Evvilio.Game.Move(8, 4, 4, Hit: false),
                        new Evvilio.Game.Move(6, 4, 2, Hit: false)
                    }
                }
            }
        };
        // Summary fixture: White has all 15 off while the other side has one off and 14 stored as
        // a negative count on point 8, so the check below expects White to win exactly one point.
        gameState = new Evvilio.Game.GameState
        {
            WhiteOff = 15,
            RedOff = 1
        };
        gameState.Points[8] = -14;
        current.State = gameState;
        current.EndReason = null;
        current.LegalMoves = Array.Empty<Evvilio.Game.Move>();
        current.CanUndo = false;
        resultRecorded = false;
        outcomeSoundPlayed = true;
        Update();
        if (current.State.Winner != Evvilio.Game.Side.White || current.State.GamePoints != 1 || string.IsNullOrWhiteSpace(resultHumanSeries.Text) || string.IsNullOrWhiteSpace(resultBotSeries.Text))
        {
            throw new InvalidOperationException("Summary fixture is inconsistent or player data is missing.");
        }
        await capture("game-summary");
        analysisButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await capture("game-analysis");
        closeAnalysis.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Timeout fixture: the winner comes from the override, and the reason text must equal the
        // timeout message in either language rather than a bear-off explanation.
        current.State = Evvilio.Game.GameState.Opening();
        current.State.WinnerOverride = Evvilio.Game.Side.Red;
        current.EndReason = "human_timeout";
        resultRecorded = false;
        Update();
        if (ResultReason() != T("הזמן שלך לביצוע פעולה הסתיים", "Your time to act expired"))
        {
            throw new InvalidOperationException("Timeout summary used a false bear-off explanation.");
        }
        await capture("game-timeout-summary");
        // Aborted fixture: no winner may be declared, yet both avatars and both series texts must
        // still be filled.
        current.State = Evvilio.Game.GameState.Opening();
        current.State.Aborted = true;
        current.EndReason = "technical_failure";
        Update();
        if (current.State.Winner.HasValue || string.IsNullOrWhiteSpace(resultHumanAvatar.Text) || string.IsNullOrWhiteSpace(resultOpponentAvatar.Text) || string.IsNullOrWhiteSpace(resultHumanSeries.Text) || string.IsNullOrWhiteSpace(resultBotSeries.Text))
        {
            throw new InvalidOperationException("Neutral failure summary lost player data or declared a winner.");
        }
        await capture("game-technical-abort-summary");
        // Going back must dispose the view and stop the watchdog, clock and double timers.
        backButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (!disposed || gameWatchdog.IsEnabled || clockTimer.IsEnabled || doubleTimer.IsEnabled)
        {
            throw new InvalidOperationException("Detached game view retained active timers.");
        }
    }

    internal async Task StartNew()
    {
        if (disposed)
        {
            return;
        }
        StopAutomatedPlay();
        automationSuspended = false;
        long session = stateCursor.Begin(null);
        ResetPresentation();
        Evvilio.Game.GameState state = current?.State;
        // A next round is requested only after a finished match game where neither score has
        // reached the target; with a target of 5, scores 3 and 4 continue the match, while 5 and 2
        // start a new game.
        bool nextRound = state != null && state.Kind == Evvilio.Game.MatchKind.Match && state.Finished && current.State.WhiteScore < current.State.TargetPoints && current.State.RedScore < current.State.TargetPoints;
        // Uses -1 when there is no current game, so any server state counts as newer.
        long version = current?.StateVersion ?? -1L;
        string previousGameId = gameId;
        string previousRoundId = current?.RoundId;
        bool previousResultRecorded = resultRecorded;
        bool previousOutcomeSoundPlayed = outcomeSoundPlayed;
        // Only a next-round request registers a pending fresh opening for this session; the
        // rejection path below checks it.
        pendingFreshOpeningSession = nextRound ? session : -1L;
        pendingFreshOpeningAfterVersion = version;
        resultRecorded = outcomeSoundPlayed = doubleRequested = false;
        transientStatus = null;
        CloseSeriesGames(true);
        resultOverlay.IsVisible = nextGame.IsVisible = summaryLobby.IsVisible = false;
        humanElapsed = opponentElapsed = TimeSpan.Zero;
        clockMark = DateTime.UtcNow;
        // A next-round request posts no body, while a new game sends the opponent and target.
        string path = nextRound ? "api/session-game/commands/next-round" : "api/session-game/new";
        LogClient("new_game_requested", new
        {
            opponentId = opponentId,
            target = matchTarget,
            match = nextRound
        });
        // Both flags stay set for the whole request and are cleared in finally before the last
        // Update.
        presentationInFlight = true;
        deferSummary = true;
        try
        {
            bool accepted = await Post(path, nextRound ? null : new
            {
                opponentId = opponentId,
                target = matchTarget
            }, true);
            if (nextRound)
            {
                Evvilio.Game.GameState roundState = current?.State;
                // A still-finished state with the same round id means the round did not advance,
                // so the saved result flags are restored.
                if (roundState != null && roundState.Finished && current.RoundId == previousRoundId)
                {
                    resultRecorded = previousResultRecorded;
                    outcomeSoundPlayed = previousOutcomeSoundPlayed;
                    return;
                }
            }
            if (!accepted)
            {
                Evvilio.Game.GameState failedState = current?.State;
                // Even when rejected, an unfinished state newer than the saved version whose
                // session is still pending gets its opening presented; otherwise, if game and
                // version are unchanged, the saved flags come back.
                if (failedState != null && !failedState.Finished && pendingFreshOpeningSession == session && current.StateVersion > version)
                {
                    await PresentFreshOpening(current, session);
                }
                else if (gameId == previousGameId && current?.StateVersion == version)
                {
                    resultRecorded = previousResultRecorded;
                    outcomeSoundPlayed = previousOutcomeSoundPlayed;
                }
                return;
            }
            // A newer session started while awaiting makes this result stale, so nothing is
            // presented.
            if (current == null || stateCursor.Session != session)
            {
                return;
            }
            await PresentFreshOpening(current, session);
            // Automation is scheduled only if the view is alive and the session did not change
            // during the opening presentation.
            if (!disposed && stateCursor.Session == session)
            {
                ScheduleAutomation("new-game");
            }
        }
        finally
        {
            presentationInFlight = false;
            deferSummary = false;
            if (!disposed)
            {
                Update();
            }
        }
    }

    private async Task ToggleDevelopmentPanel()
    {
        if (!optionButton.IsVisible || !automatedTestPlayer.IsEnabled)
        {
            return;
        }
        PlayCue(460, 18);
        // A visible panel means play is paused, so closing it resumes and opening it pauses.
        string action = options.IsVisible ? "development/resume" : "development/pause";
        // No server command is needed while automated play runs, with no game, or once the game is
        // finished; otherwise the panel changes only if the server accepts.
        bool toggle = automatedPlay != null || current == null || current.State.Finished;
        if (!toggle)
        {
            toggle = await Post("api/session-game/commands/" + action, null, false);
        }
        if (toggle)
        {
            options.IsVisible = !options.IsVisible;
        }
    }
}
