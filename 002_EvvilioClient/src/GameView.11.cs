using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evvilio.Game;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
    private sealed partial class ScreenshotScope
    {
        /// <summary>
        /// Waits briefly, checks that the turn progress bars stay inside their player cards and saves a screenshot of the window.
        /// </summary>
        /// <param name="name">The screenshot file name to write.</param>
        /// <returns>Completes after rendering and the screenshot file have been written.</returns>
        public async Task CaptureClientScreenshot(string name)
        {
            // The short delay lets layout and rendering catch up before bounds are measured and
            // the window is captured.
            await Task.Delay(100);
            Directory.CreateDirectory(ClientPaths.DataDirectory);
            if (owner.Content is GameView game)
                foreach (var progress in new ProgressBar?[] { game.humanTurnProgress, game.opponentTurnProgress })
                {
                    // The player card is the nearest Border ancestor whose child is a Grid. First
                    // throws when there is no such ancestor.
                    var card = progress!.GetVisualAncestors().OfType<Border>().First(border => border.Child is Grid);
                    var transform = progress.TransformToVisual(card) ?? throw new InvalidOperationException("Progress has no player card.");
                    var bounds = new Rect(progress.Bounds.Size).TransformToAABB(transform);
                    // The 0.01 tolerance absorbs floating-point rounding in the transformed
                    // bounds.
                    Require(bounds.Left >= -.01 && bounds.Top >= -.01 && bounds.Right <= card.Bounds.Width + .01 && bounds.Bottom <= card.Bounds.Height + .01, "turn progress extends beyond player card");
                    // The card's laid-out height must equal its fixed Height, so showing the
                    // progress bar must not stretch the card.
                    Require(Math.Abs(card.Bounds.Height - card.Height) < .01, "player card height changed with turn progress");
                }
            // Width and height are truncated to whole pixels at 96 DPI, which is one pixel per
            // device-independent unit.
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)owner.Bounds.Width, (int)owner.Bounds.Height), new Vector(96, 96));
            bitmap.Render(owner);
            bitmap.Save(Path.Combine(ClientPaths.DataDirectory, name));
        }
    }
    private sealed class DiceFaceScope
    {
        public bool secondDie;

        public int DisplayedFace(double travel)
        {
            return BoardControl.DisplayedDiceFace(6, travel, secondDie);
        }
    }
    private sealed class ProgressFillScope
    {
        public ProgressBar? progress;
        public Control? fill;
        public ArrowScope? arrowScope;

        public bool FillVisible()
        {
            fill = progress!.GetVisualDescendants().OfType<Control>().FirstOrDefault(control => control.Name == "PART_Indicator");
            // The fill must have started but be under half the bar's width, and it must be
            // reachable in the window's visual tree.
            return fill is not null
                && fill.Bounds.Width > 0
                && fill.Bounds.Width < progress.Bounds.Width / 2
                && fill.TranslatePoint(default, arrowScope!.screenshot!.owner) is not null;
        }
    }
    private sealed class ResignScope
    {
        public GameView? view;

        public bool ResignPresented()
        {
            return view!.resign.GetVisualDescendants().OfType<ContentPresenter>().Any();
        }
    }
    private sealed class OpponentRollScope
    {
        public GameView? view;
        public string? opponentRollId;

        public bool OpponentRollAnimating()
        {
            return view!.board.DiceAnimating && view.current!.RollId == opponentRollId;
        }

        public bool WhiteRolledThreeOne()
        {
            return !view!.board.DiceAnimating && view.board.State!.Turn == Side.White && view.board.State.Die1 == 3 && view.board.State.Die2 == 1;
        }

        public bool BlackDiceAnimating()
        {
            return view!.board.DiceAnimating && view.board.AnimationDiceSide == Side.Black;
        }
    }
    private sealed class MoveAnimationScope
    {
        public GameView? view;
        public TestTransport? wire;

        public bool DiceAnimating()
        {
            return view!.board.DiceAnimating;
        }

        public bool MovePosted()
        {
            return wire!.MutationPaths.Any(path => path.EndsWith("/move", StringComparison.Ordinal));
        }
    }
    private sealed class BearOffScope
    {
        public GameView? view;

        public bool DiceShown()
        {
            return view!.current!.State!.Die1 > 0 && !view.diceRolling;
        }

        public bool MostlyBorneOff()
        {
            // Thirteen of the fifteen checkers have been borne off.
            return view!.current!.State!.WhiteOff >= 13;
        }
    }
    private sealed class OpponentTurnScope
    {
        public GameView? view;

        public bool OpponentTurn()
        {
            return view!.current?.State!.Turn == Side.Black;
        }

        public bool OpponentTurnAgain()
        {
            return view!.current?.State!.Turn == Side.Black;
        }
    }
    private sealed class TransportTurnScope
    {
        public TestTransport? wire;

        public bool OpponentTurn()
        {
            return wire!.Current.State!.Turn == Side.Black;
        }

        public bool RollPosted()
        {
            return wire!.MutationPaths.Any(path => path.EndsWith("/roll", StringComparison.Ordinal));
        }
    }
    private sealed class AutoBearOffScope
    {
        public GameView? view;

        public bool BearOffComplete()
        {
            // Completion needs all 15 white checkers off, the auto bear-off flag cleared and the
            // move gate released back to a count of 1.
            return view!.current!.State!.WhiteOff == 15 && !view.autoBearingOff && view.moveAnimationGate.CurrentCount == 1;
        }
    }
    private sealed class OpponentDecisionScope
    {
        public GameView? view;

        public bool AwaitingOpponent()
        {
            return view!.current?.AwaitingOpponentDecision == true;
        }
    }
    private sealed class OpeningRollScope
    {
        public GameView? view;

        public bool OpeningRollVisible()
        {
            return view!.board.OpeningRollVisible;
        }
    }
    private sealed class PresentationScope
    {
        public GameView? view;

        public bool PresentationInFlight()
        {
            return view!.presentationInFlight;
        }
    }
    private sealed class PresentationWaitScope
    {
        public GameView? view;

        public bool PresentationInFlight()
        {
            return view!.presentationInFlight;
        }
    }
    private sealed class FrameTimingScope
    {
        public Stopwatch? time;
        public List<double>? frameIntervals;
        public double previous;

        public void OnFrame(object? sender, EventArgs? e)
        {
            double current = time!.Elapsed.TotalMilliseconds;
            // Each entry is the gap in milliseconds since the previous frame. The first gap is
            // measured from the starting value of previous.
            frameIntervals!.Add(current - previous);
            previous = current;
            LogClient("board_input", new { frames = frameIntervals.Count, fixture = "routine-load-fixture" });
        }
    }
    private sealed class PauseScope
    {
        public GameView? view;
        public (GameView client, TestTransport wire, HttpClient http) fixture;

        public bool PausedWithOptions()
        {
            return view!.options.IsVisible && view.current?.ClockPaused == true;
        }

        public bool AutomatedRequestSent()
        {
            return fixture.wire.AutomatedPaths.Count > 0;
        }

        public bool ReachedVersion()
        {
            return view!.current?.StateVersion == 13;
        }

        public bool AutomatedPlayerHidden()
        {
            return !view!.automatedTestPlayer.IsVisible;
        }
    }
    private sealed class NextGameScope
    {
        public GameView? view;
        public bool navigated;

        public bool NextGamePresented()
        {
            return view!.nextGame.GetVisualDescendants().OfType<ContentPresenter>().Any();
        }

        public void OnNavigated()
        {
            navigated = true;
        }

        public bool DiceAnimating()
        {
            return view!.board.DiceAnimating;
        }
    }
    private sealed class HeaderLayoutScope
    {
        public GameView? view;

        public Rect BoundsInView(Control control)
        {
            return new Rect(control.Bounds.Size).TransformToAABB(control.TransformToVisual(view!)!.Value);
        }

        public double FrameLeft(GameView.PlayerHeaderCard card)
        {
            return BoundsInView(card.Frame).X;
        }

        public void CheckRankLine(GameView.PlayerHeaderCard card, GameView.PlayerSummary player, ref LanguageScope scope)
        {
            Require(card.Rank.IsVisible && card.Rank.Text == $"{UiText.Rank(scope.language, player.Level)}  •  {player.Rating}" && card.Rank.TextLayout.TextLines.Count == 1 && !card.Rank.TextLayout.TextLines[0].HasCollapsed && BoundsInView(card.Rank).Bottom <= BoundsInView(card.Frame).Bottom + .01 && BoundsInView(card.Rank).Right <= BoundsInView(card.Frame).Right + .01 && ((view!.compactLayout && BoundsInView(card.Name).Bottom <= BoundsInView(card.Rank).Top + .01) || (!view.compactLayout && BoundsInView(card.Rank).Bottom <= BoundsInView(card.Name).Top + .01)), $"the rank and rating line did not fit in {scope.language}: rank={BoundsInView(card.Rank)}, name={BoundsInView(card.Name)}, " + $"card={BoundsInView(card.Frame)}, lines={card.Rank.TextLayout.TextLines.Count}, collapsed={card.Rank.TextLayout.TextLines[0].HasCollapsed}");
        }
    }
    private sealed class RatingScope
    {
        public List<(string, int)>? ratings;

        public void AddRating(string actor, int rating)
        {
            ratings!.Add((actor, rating));
        }
    }
    private sealed class RejectionScope
    {
        public int rejections;
        public GameView? view;

        public void OnRejected(GameView game, string reason)
        {
            rejections++;
            // The rejection must come from the view under test. That view is then disposed inside
            // the handler.
            Require(game == view, "authentication rejection was raised for the wrong game");
            game.Dispose();
        }
    }
    private sealed class ArrowScope
    {
        public PathIcon? arrow;
        public GameView.ScreenshotScope? screenshot;

        public bool ArrowVisible()
        {
            return arrow!.Bounds.Width > 0
                && arrow.TranslatePoint(default, screenshot!.owner) is not null;
        }
    }

    private async Task AnimateDiceTravel(long session)
    {
        // With fast animations at 220 ms, after 110 ms the travel is 1 - 110/220 = 0.5, which puts
        // the dice halfway to rest.
        int duration = fastAnimations.IsChecked == true ? 220 : 420;
        long started = Stopwatch.GetTimestamp();
        try
        {
            // The loop stops early when the view is disposed or a newer state session starts, so
            // an old roll cannot keep driving the dice.
            while (!disposed && session == stateCursor.Session)
            {
                double elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                if (elapsed >= duration)
                    break;
                board.DiceTravel = 1 - elapsed / duration;
                board.InvalidateVisual();
                // The delay throws when the view's lifetime is cancelled. The finally block still
                // resets the dice to rest.
                await Task.Delay(20, lifetime.Token);
            }
        }
        finally
        {
            // Travel 0 is the settled position. It is set on every exit path so the dice never
            // stay drawn mid-flight.
            board.DiceTravel = 0;
            board.InvalidateVisual();
        }
    }

    private async Task LoadPreferences()
    {
        try
        {
            // Saved preferences are cached and fetched again only when none are held yet or the
            // last check is more than 30 seconds old. A load that throws leaves CheckedAt
            // unchanged, so the next call fetches again.
            if (preferences.Value is null || DateTimeOffset.UtcNow - preferences.CheckedAt > TimeSpan.FromSeconds(30))
            {
                var response = await http.GetFromJsonAsync<JsonElement>("api/preferences?capabilities=1", GameJson, lifetime.Token);
                // The server can answer in two shapes. One wraps the settings in a "preferences"
                // property next to the capability flags. The other is the bare settings object. In
                // that case the development capability comes from the local profile, and auto-play
                // is always turned off.
                if (response.TryGetProperty("preferences", out var values))
                {
                    preferences.Value = JsonSerializer.Deserialize<UserPreferences>(values, GameJson);
                    // A capability counts only when it is literally JSON true. A missing property,
                    // false, a string or null all leave it off.
                    preferences.CanUseDevelopment = response.TryGetProperty("canUseDevelopment", out var development) && development.ValueKind == JsonValueKind.True;
                    preferences.CanAutoPlayDevelopment = response.TryGetProperty("canAutoPlayDevelopment", out var autoPlay) && autoPlay.ValueKind == JsonValueKind.True;
                }
                else
                {
                    preferences.Value = JsonSerializer.Deserialize<UserPreferences>(response, GameJson);
                    var profile = await http.GetFromJsonAsync<LocalProfile>("api/local/profile", GameJson, lifetime.Token);
                    preferences.CanUseDevelopment = profile?.CanUseDevelopment ?? false;
                    preferences.CanAutoPlayDevelopment = false;
                }
                preferences.CheckedAt = DateTimeOffset.UtcNow;
            }
            // The view may have been disposed while the request was awaited. Controls are then
            // left untouched, but the finally block still runs.
            if (disposed)
                return;
            var saved = preferences.Value;
            if (saved is not null)
            {
                reverse.IsChecked = saved.Reversed;
                // The board's Reversed flag is set to the opposite of the saved Reversed value,
                // while the checkbox shows the saved value itself. Both lines must change
                // together.
                board.Reversed = !saved.Reversed;
                dark.IsChecked = saved.PlayerUsesDark;
                autoRoll.IsChecked = saved.AutoRoll;
                autoBearOff.IsChecked = saved.AutoBearOff;
                sound.IsChecked = saved.Sound;
                fastAnimations.IsChecked = saved.FastAnimations;
                botLevel = saved.BotLevel;
                board.ImportLayout(saved.LayoutJson);
            }
            optionButton.IsVisible = preferences.CanUseDevelopment;
            automatedTestPlayer.IsVisible = preferences.CanUseDevelopment && preferences.CanAutoPlayDevelopment;
        }
        catch (OperationCanceledException) when (disposed)
        {
        }
        catch (Exception error)
        {
            optionButton.IsVisible = false;
            LogClient("preferences_load_failed", new { error.Message });
        }
        finally
        {
            // This runs on success, failure and cancellation alike, so the loading flag is always
            // cleared and the waiting automation is always rescheduled.
            loadingPreferences = false;
            StartPairedDevelopmentPlayWhenReady();
            Update();
            ScheduleAutomation("preferences-loaded");
        }
    }

    private async Task RunAutoBearOff()
    {
        // A count of 0 on the move gate means a move animation is already running. In that case,
        // and while dice roll or an auto bear-off is active, this call does nothing.
        if (disposed || automationSuspended || diceRolling || autoBearOff.IsChecked != true || autoBearingOff || moveAnimationGate.CurrentCount == 0 || current?.CanAutoBearOffTurn != true || !HasAction("move"))
            return;
        // The flag is set before awaiting the gate, so a second call made during the wait returns
        // at the guard above.
        autoBearingOff = true;
        await moveAnimationGate.WaitAsync();
        LogClient("auto_bear_off_started", StateSummary());
        try
        {
            while (!disposed && autoBearOff.IsChecked == true && current is { State: { Turn: Side.White, Finished: false }, CanAutoBearOffTurn: true } && HasAction("move"))
            {
                // A destination of 0 is a bear-off move, and the first one in the legal list is
                // taken. When none is left, the loop ends.
                var move = current.LegalMoves.FirstOrDefault(m => m.To == 0);
                if (move is null)
                    break;
                // The position is cloned before posting because a successful Post replaces the
                // current state. This copy is the only "before" the animation can start from.
                var before = current.State.Clone();
                // The summary update is held back until this move has been animated, then released
                // at the end of the iteration.
                deferSummary = true;
                if (!await Post("api/session-game/commands/move", new { move.From, move.To, move.Die }, false, null, false, null))
                    break;
                var after = current.State.Clone();
                long version = current.StateVersion;
                await board.AnimateMove(before, after, move, MoveDelay(move));
                PlayMoveSound(before, move, version);
                if (after.Finished)
                    await HoldFinalBoard(after, stateCursor.Session);
                deferSummary = false;
                Update();
            }
            // Dice are rolled but no legal moves remain. The server is told to end the automatic
            // bear-off turn so play can move on.
            if (!disposed && !automationSuspended && current is { State: { Turn: Side.White, Finished: false } } && current.State.Die1 > 0 && current.LegalMoves.Length == 0)
                await Post("api/session-game/commands/complete-auto-bear-off", null, false, null, false, null);
        }
        finally
        {
            deferSummary = false;
            autoBearingOff = false;
            // The gate is always released, even after a failed post or a disposal. Otherwise every
            // later move animation would wait forever.
            moveAnimationGate.Release();
            Update();
            LogClient("auto_bear_off_finished", StateSummary());
            ScheduleAutomation("auto-bear-off-finished");
        }
    }
}
