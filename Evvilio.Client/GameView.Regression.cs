/*
 * Runs the isolated game-view regression and hosts three view routines it exercises: the dice
 * travel animation, the preference load, and automatic bearing off. RunNetworkRegression builds
 * each case by putting a fresh GameView into the window over an in-process TestTransport. It
 * changes what that transport serves, waits on predicates, checks the outcome with Require, and
 * records the check's name. The small nested scope classes hold the view or transport a predicate
 * needs, so their methods can be passed to WaitUntil as delegates. LoadPreferences ends by
 * clearing loadingPreferences, which Loaded waits on before any check starts. MaybeAutoBearOff
 * holds moveAnimationGate for as long as it posts and animates moves, and AutoBearOffScope watches
 * for that gate's release.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evvilio.Game;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
    private sealed partial class ScreenshotScope
    {
        /// <summary>
        /// The window whose content is checked and rendered; it must be set before
        /// CaptureClientScreenshot runs, or the null-forgiving default throws on first use.
        /// </summary>
        public Window owner = null!;

        /// <summary>
        /// Waits briefly, checks that the turn progress bars stay inside their player cards and saves a screenshot of the window.
        /// </summary>
        /// <param name="name">The screenshot file name to write.</param>
        /// <returns>Completes after rendering and the screenshot file have been written.</returns>
        public async Task CaptureClientScreenshot(string name)
        {
            // The pause lets pending layout and render passes run, so the bounds read below
            // describe the current content.
            await Task.Delay(100);
            // CreateDirectory does nothing when the directory already exists, so the save below
            // always has a folder to write into.
            Directory.CreateDirectory(ClientPaths.DataDirectory);
            // The progress checks run only when the window shows a GameView; any other content is
            // just rendered and saved.
            if (owner.Content is GameView game)
                foreach (var progress in new ProgressBar?[] { game.humanTurnProgress, game.opponentTurnProgress })
                {
                    // The player card is taken to be the nearest Border ancestor whose child is a
                    // Grid; First throws if the bar has no such ancestor, and a null bar throws
                    // here through the null-forgiving access.
                    var card = progress!.GetVisualAncestors().OfType<Border>().First(border => border.Child is Grid);
                    // A missing transform becomes an exception, so a bar that is not under its
                    // card fails loudly instead of being skipped.
                    var transform = progress.TransformToVisual(card) ?? throw new InvalidOperationException("Progress has no player card.");
                    // The bar's own rectangle, from its origin at its arranged size, is mapped
                    // into card coordinates and enclosed in an axis-aligned box, so any render
                    // transform is counted too.
                    var bounds = new Rect(progress.Bounds.Size).TransformToAABB(transform);
                    // The 0.01 tolerance absorbs layout rounding: in a 200-wide card a right edge
                    // at 200.005 passes, while one at 200.02 fails.
                    Require(bounds.Left >= -.01 && bounds.Top >= -.01 && bounds.Right <= card.Bounds.Width + .01 && bounds.Bottom <= card.Bounds.Height + .01, "turn progress extends beyond player card");
                    // Comparing the arranged height with the card's declared Height catches a bar
                    // that makes the card grow, even when the bar still fits inside the grown
                    // card.
                    Require(Math.Abs(card.Bounds.Height - card.Height) < .01, "player card height changed with turn progress");
                }
            // Window bounds are truncated to whole pixels at 96 DPI, which gives one bitmap pixel
            // per device-independent unit; a width of 1280.6, for example, becomes 1280 pixels.
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)owner.Bounds.Width, (int)owner.Bounds.Height), new Vector(96, 96));
            bitmap.Render(owner);
            bitmap.Save(Path.Combine(ClientPaths.DataDirectory, name));
        }
    }
    /// <summary>
    /// Wraps the die choice so DisplayedFace can be called with only a travel value.
    /// </summary>
    private sealed class DiceFaceScope
    {
        public bool secondDie;

        public int DisplayedFace(double travel)
        {
            // The rolled value is always 6 here, so the regression expects 6 at travel 0 and a
            // face from 1 to 5 at any travel in flight.
            return BoardControl.DisplayedDiceFace(6, travel, secondDie);
        }
    }
    /// <summary>
    /// Finds the filled part of a turn progress bar and tests whether it is drawn at a partial
    /// width.
    /// </summary>
    private sealed class ProgressFillScope
    {
        public ProgressBar? progress;
        public Control? fill;
        public ArrowScope? arrowScope;

        public bool FillVisible()
        {
            // The fill is looked up by its template part name and kept in fill; it is null until
            // the bar's template has been applied.
            fill = progress!.GetVisualDescendants().OfType<Control>().FirstOrDefault(control => control.Name == "PART_Indicator");
            // True only when the fill exists, is wider than zero but narrower than half the bar,
            // and can be mapped into the owner window, which needs both to share a visual tree.
            return fill is not null
                && fill.Bounds.Width > 0
                && fill.Bounds.Width < progress.Bounds.Width / 2
                && fill.TranslatePoint(default, arrowScope!.screenshot!.owner) is not null;
        }
    }
    /// <summary>
    /// Tests whether the resign button has built its visual content.
    /// </summary>
    private sealed class ResignScope
    {
        public GameView? view;

        public bool ResignPresented()
        {
            // A ContentPresenter below the button appears only once the button's template is
            // applied, so this waits for the button to be fully built rather than merely created.
            return view!.resign.GetVisualDescendants().OfType<ContentPresenter>().Any();
        }
    }
    private sealed class OpponentRollScope
    {
        public GameView? view;
        /// <summary>
        /// Compared with the view's current RollId; when it is left null, OpponentRollAnimating
        /// matches only a current envelope without a roll id.
        /// </summary>
        public string? opponentRollId;

        public bool OpponentRollAnimating()
        {
            // Requires the view to have a current envelope; current! throws when none is loaded.
            return view!.board.DiceAnimating && view.current!.RollId == opponentRollId;
        }

        public bool WhiteRolledThreeOne()
        {
            // True once the dice have stopped and White's state shows 3 and 1, the roll the
            // regression expects the transport to produce.
            return !view!.board.DiceAnimating && view.board.State!.Turn == Side.White && view.board.State.Die1 == 3 && view.board.State.Die2 == 1;
        }

        public bool RedDiceAnimating()
        {
            // AnimationDiceSide tells which side's dice are in flight, so this separates the
            // opponent's roll animation from the player's.
            return view!.board.DiceAnimating && view.board.AnimationDiceSide == Side.Red;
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
            // An ordinal suffix match over every recorded mutation path, so a /move posted at any
            // earlier point also counts.
            return wire!.MutationPaths.Any(path => path.EndsWith("/move", StringComparison.Ordinal));
        }
    }
    private sealed class BearOffScope
    {
        public GameView? view;

        public bool DiceShown()
        {
            // Die1 above zero means the state carries a roll, and diceRolling being false means
            // its animation has finished.
            return view!.current!.State!.Die1 > 0 && !view.diceRolling;
        }

        public bool MostlyBorneOff()
        {
            // The fixture starts with 11 White checkers off; after the two dropped checkers are
            // borne off it holds 13.
            return view!.current!.State!.WhiteOff >= 13;
        }
    }
    private sealed class OpponentTurnScope
    {
        public GameView? view;

        /// <summary>
        /// A null current makes the comparison false, so the predicate waits through a view that
        /// has no game yet.
        /// </summary>
        public bool OpponentTurn()
        {
            return view!.current?.State!.Turn == Side.Red;
        }

        /// <summary>
        /// Same condition as OpponentTurn, kept under its own name for the wait after the turn has
        /// been handed back.
        /// </summary>
        public bool OpponentTurnAgain()
        {
            return view!.current?.State!.Turn == Side.Red;
        }
    }
    /// <summary>
    /// Reads the transport's server-side envelope instead of the view's, so both sides of the wire
    /// can be checked to agree.
    /// </summary>
    private sealed class TransportTurnScope
    {
        public TestTransport? wire;

        public bool OpponentTurn()
        {
            return wire!.Current.State!.Turn == Side.Red;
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
            // All 15 White checkers are off, the routine has cleared its flag, and the gate is
            // back at a count of one, which only happens after MaybeAutoBearOff's finally has
            // released it.
            return view!.current!.State!.WhiteOff == 15 && !view.autoBearingOff && view.moveAnimationGate.CurrentCount == 1;
        }
    }
    private sealed class OpponentDecisionScope
    {
        public GameView? view;

        public bool AwaitingOpponent()
        {
            // The comparison with true turns a missing envelope into false.
            return view!.current?.AwaitingOpponentDecision == true;
        }
    }
    private sealed class OpeningRollScope
    {
        public GameView? view;

        public bool OpeningRollVisible()
        {
            // Read from the board, so this tracks what is drawn rather than the envelope.
            return view!.board.OpeningRollVisible;
        }
    }
    private sealed class PresentationScope
    {
        public GameView? view;

        public bool PresentationInFlight()
        {
            // Polled while Resume is still in flight, to prove the opening roll is held as a
            // presentation.
            return view!.presentationInFlight;
        }
    }
    private sealed class PresentationWaitScope
    {
        public GameView? view;

        public bool PresentationInFlight()
        {
            // Used after the next-round click, so the check waits for the new game's presentation
            // to finish.
            return view!.presentationInFlight;
        }
    }
    private sealed class FrameTimingScope
    {
        /// <summary>
        /// Started once before the timer, so every tick measures against the same clock.
        /// </summary>
        public Stopwatch? time;
        public List<double>? frameIntervals;
        /// <summary>
        /// Starts at zero, so the first interval runs from the stopwatch start to the first tick.
        /// </summary>
        public double previous;

        public void OnFrame(object? sender, EventArgs? e)
        {
            double current = time!.Elapsed.TotalMilliseconds;
            frameIntervals!.Add(current - previous);
            previous = current;
            // Each tick writes a log line tagged with the fixture text; the routine-log check
            // later counts those lines in client.log against the number of ticks.
            LogClient("board_input", new { frames = frameIntervals.Count, fixture = "routine-load-fixture" });
        }
    }
    private sealed class PauseScope
    {
        public GameView? view;
        /// <summary>
        /// Only the transport from this tuple is read, to see the automated requests it received.
        /// </summary>
        public (GameView client, TestTransport wire, HttpClient http) fixture;

        public bool PausedWithOptions()
        {
            // Both the options panel and the paused clock are needed; either one alone does not
            // satisfy the wait.
            return view!.options.IsVisible && view.current?.ClockPaused == true;
        }

        public bool AutomatedRequestSent()
        {
            return fixture.wire.AutomatedPaths.Count > 0;
        }

        public bool ReachedVersion()
        {
            // Waits for version 13; the development fixture starts at version 10.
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
        /// <summary>
        /// Set by the BackRequested handler; staying false proves the next round started in place
        /// without leaving the view.
        /// </summary>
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
            // Maps the control's own rectangle into the view's coordinates; a control outside the
            // view gives a null transform, and .Value then throws InvalidOperationException.
            return new Rect(control.Bounds.Size).TransformToAABB(control.TransformToVisual(view!)!.Value);
        }

        public double FrameLeft(GameView.PlayerHeaderCard card)
        {
            // Only the left edge is needed to tell which card sits on the left.
            return BoundsInView(card.Frame).X;
        }

        /// <summary>
        /// The scope is passed by reference but only its language is read.
        /// </summary>
        public void CheckRankLine(GameView.PlayerHeaderCard card, GameView.PlayerSummary player, ref LanguageScope scope)
        {
            // The line must read as rank, two spaces, bullet, two spaces, rating, and lay out as
            // one uncollapsed line inside the card frame within 0.01; in compact layout the rank
            // sits below the name, otherwise above it, and the message records every measured box.
            Require(card.Rank.IsVisible && card.Rank.Text == $"{UiText.Rank(scope.language, player.Level)}  •  {player.Rating}" && card.Rank.TextLayout.TextLines.Count == 1 && !card.Rank.TextLayout.TextLines[0].HasCollapsed && BoundsInView(card.Rank).Bottom <= BoundsInView(card.Frame).Bottom + .01 && BoundsInView(card.Rank).Right <= BoundsInView(card.Frame).Right + .01 && ((view!.compactLayout && BoundsInView(card.Name).Bottom <= BoundsInView(card.Rank).Top + .01) || (!view.compactLayout && BoundsInView(card.Rank).Bottom <= BoundsInView(card.Name).Top + .01)), $"the rank and rating line did not fit in {scope.language}: rank={BoundsInView(card.Rank)}, name={BoundsInView(card.Name)}, " + $"card={BoundsInView(card.Frame)}, lines={card.Rank.TextLayout.TextLines.Count}, collapsed={card.Rank.TextLayout.TextLines[0].HasCollapsed}");
        }
    }
    private sealed class RatingScope
    {
        public List<(string, int)>? ratings;

        /// <summary>
        /// Records each RatingSettled event in arrival order, so duplicates show up as extra
        /// entries.
        /// </summary>
        public void AddRating(string actor, int rating)
        {
            ratings!.Add((actor, rating));
        }
    }
    private sealed class RejectionScope
    {
        public int rejections;
        public GameView? view;

        /// <summary>
        /// Counts the event, requires that it names the view under test, and disposes that view,
        /// which the account check then reads through its disposed flag.
        /// </summary>
        public void OnRejected(GameView game, string reason)
        {
            rejections++;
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
            // True when the arrow has a width and can be mapped into the owner window, that is, it
            // is laid out and attached.
            return arrow!.Bounds.Width > 0
                && arrow.TranslatePoint(default, screenshot!.owner) is not null;
        }
    }

    /// <summary>
    /// A struct passed by reference to CheckRankLine, carrying the language under test.
    /// </summary>
    private struct LanguageScope
    {
        public string language;
    }

    /// <summary>
    /// The isolated regression behind --self-test-game-view. Each check drives a real GameView in
    /// the given window against the in-process TestTransport, and its name is returned once it
    /// passed; the first failure throws.
    /// </summary>
    internal static async Task<string[]> RunNetworkRegression(Window window)
    {
        // Check names are appended only after a check's Require calls pass, so the returned array
        // lists the checks that completed, in order.
        List<string> passed = [];
        var screenshot = new ScreenshotScope { owner = window };
        // The timeout passed to waits that need a server round trip; the waits without it use
        // WaitUntil's own default.
        var wait = TimeSpan.FromSeconds(10);

        (GameView client, TestTransport wire, HttpClient http) Fixture(GameEnvelope initial, string language = "en", PreferencesSession? preferences = null, bool development = false)
        {
            // The development flag turns on both development capabilities of the transport at
            // once.
            var wire = new TestTransport(initial) { CanUseDevelopment = development, CanAutoPlayDevelopment = development };
            // The transport is the client's message handler, so every request stays in process.
            var http = new HttpClient(wire) { BaseAddress = ClientConnection.BaseAddress };
            var client = new GameView(language, http, TimeSpan.FromSeconds(8), preferences ?? new PreferencesSession());
            // Replacing the window's content detaches and disposes the previous view.
            window.Content = client;
            // The transport is returned alongside the view, so a case can change what the server
            // answers next.
            return (client, wire, http);
        }
        // Unlike Fixture, this also resumes the game and waits for preferences to finish loading,
        // so a check starts from a settled view.
        async Task<(GameView client, TestTransport wire, HttpClient http)> Loaded(GameEnvelope initial, string language = "en", PreferencesSession? preferences = null, bool development = false)
        {
            var fixture = Fixture(initial, language, preferences, development);
            Require(await fixture.client.Resume("test-game"), "the view did not load the game");
            await WaitUntil(() => !fixture.client.loadingPreferences);
            return fixture;
        }
        // Overwrites the dice of the given state and returns that same object; a double grants
        // four remaining dice, so 6 and 6 gives [6, 6, 6, 6] and 3 and 1 gives [3, 1].
        static GameState Rolled(GameState state, int die1, int die2)
        {
            state.Die1 = die1;
            state.Die2 = die2;
            state.RemainingDice = die1 == die2 ? [die1, die1, die1, die1] : [die1, die2];
            return state;
        }

        VerifyMoveUndoWarning();
        passed.Add("move-undo-warning");
        await BoardControl.CheckerInputRegression();
        passed.Add("checker-input");

        // A settled die shows its rolled face; in flight neither die shows it, and the two dice
        // tumble through different faces.
        foreach (var secondDie in new[] { false, true })
        {
            var dice = new DiceFaceScope { secondDie = secondDie };
            Require(dice.DisplayedFace(0) == 6, "a settled die did not show its rolled face");
            for (var travel = .05; travel <= 1; travel += .05)
                Require(dice.DisplayedFace(travel) is >= 1 and <= 5, "a die in flight showed its final face");
        }
        // At the same travel of 0.2 the first and second die must show different faces.
        Require(new DiceFaceScope().DisplayedFace(.2) != new DiceFaceScope { secondDie = true }.DisplayedFace(.2), "both dice tumbled through the same faces");
        passed.Add("dice-face");

        {
            var initial = Envelope(GameState.Opening(), 1);
            // 70 of the 120 turn seconds are gone, so the turn bar is less than half full.
            initial.ControlStartedAt = DateTimeOffset.UtcNow.AddSeconds(-70);
            // This is the case the start time above applies to; the screenshot also runs the
            // progress bar containment checks.
            var (client, _, _) = await Loaded(initial);
            await screenshot.CaptureClientScreenshot("game-view-regression.png");
            // The back button's content must be a Panel holding exactly one PathIcon; Single
            // throws otherwise.
            var arrow = new ArrowScope { arrow = ((Panel)client.backButton.Content!).Children.OfType<PathIcon>().Single(), screenshot = screenshot };
            await WaitUntil(arrow.ArrowVisible);
            await WaitUntil(new ProgressFillScope { progress = client.humanTurnProgress, arrowScope = arrow }.FillVisible);
            await WaitUntil(new ResignScope { view = client }.ResignPresented);
            // Every visible option is tested with IsHiddenOrBelowUserOptions; one clipped option
            // fails the check.
            Require(!client.userOptions.Children.OfType<Control>().Where(option => option.IsVisible).Any(client.IsHiddenOrBelowUserOptions), "a game option is clipped");
            passed.Add("layout");
        }

        foreach (var language in UiText.Codes)
        {
            var (client, _, _) = await Loaded(Envelope(GameState.Opening(), 1), language);
            var header = new HeaderLayoutScope { view = client };
            var scope = new LanguageScope { language = language };
            // Waits until both rank lines have a width and the header's arrangement is valid, so
            // the measured bounds are final.
            await WaitUntil(() => client.humanHeaderCard!.Rank.Bounds.Width > 0 && client.opponentHeaderCard!.Rank.Bounds.Width > 0 && client.gameHeader.IsArrangeValid);
            header.CheckRankLine(client.humanHeaderCard!, client.current!.Human, ref scope);
            header.CheckRankLine(client.opponentHeaderCard!, client.current.Opponent, ref scope);
            // The header keeps left to right inside a mirrored view, so on screen the opponent's card
            // stays on the left in every language: in the view's own coordinates the order flips for
            // a right-to-left language.
            Require(header.FrameLeft(client.opponentHeaderCard!) < header.FrameLeft(client.humanHeaderCard!) != client.rightToLeft, $"the player cards changed sides in {language}");
        }
        passed.Add("header-rank");

        {
            // The first preference write is held: later changes wait for it, and only the latest
            // of them is written next.
            var writes = new PreferenceWriteTransport();
            // The preference session gets its own client over the write transport, so its writes
            // can be held and released.
            var writeHttp = new HttpClient(writes) { BaseAddress = ClientConnection.BaseAddress };
            var (client, _, _) = await Loaded(Envelope(GameState.Opening(), 1), preferences: new PreferencesSession(writeHttp));
            // The first change starts a write that the transport holds open.
            client.sound.IsChecked = true;
            await writes.FirstRequest.Task.WaitAsync(wait);
            // These two changes arrive while that write is held and must be merged into one later
            // write.
            client.fastAnimations.IsChecked = true;
            client.dark.IsChecked = true;
            Require(writes.Saved.Count == 1, "a preference write overlapped the one in flight");
            writes.Release.TrySetResult();
            // PendingSave completes only after the write queued behind the released one has
            // finished.
            await client.preferences.PendingSave.WaitAsync(wait);
            // The first write carries only the sound change; the second carries all three, so the
            // state with fast animations but no dark theme was never written on its own.
            Require(writes.Saved.Count == 2 && writes.Saved[0] is { Sound: true, FastAnimations: false } && writes.Saved[1] is { Sound: true, FastAnimations: true, PlayerUsesDark: true }, "the latest preferences were not the ones written last");
            passed.Add("preferences-latest-wins");
        }

        {
            var (client, wire, _) = await Loaded(Envelope(GameState.Opening(), 1));
            var transport = new TransportTurnScope { wire = wire };
            var rolls = new OpponentRollScope { view = client };
            // RollDice is awaited, so the roll post has completed before it is checked.
            await client.RollDice();
            Require(transport.RollPosted(), "the roll was not posted");
            await WaitUntil(rolls.WhiteRolledThreeOne);
            string rollId = client.current!.RollId!;
            // Counts dice sound starts recorded for this roll id; the roll must sound exactly
            // once.
            Require(CountDiceSoundStarts(rollId) == 1, "the roll did not sound exactly once");
            var reads = wire.ReadCalls;
            // Waits for at least one more state read after the roll, with the watchdog idle, to
            // prove a read of the same roll does not replay it.
            await WaitUntil(() => wire.ReadCalls > reads && !client.watchdogRefreshInFlight, wait);
            Require(CountDiceSoundStarts(rollId) == 1 && client.current.StateVersion == 2, "a state read replayed the roll");
            var moves = new MoveAnimationScope { view = client, wire = wire };
            await WaitUntil(() => !moves.DiceAnimating() && client.CanAcceptInput());
            // The checker on point 8 moved with the 3 lands on point 5.
            var tap = client.current.LegalMoves.First(move => move.From == 8 && move.Die == 3);
            // Point 5 must hold one checker in both the envelope and the board, so the state and
            // its drawing agree.
            Require(await client.SubmitCheckerIntent(new CheckerMoveIntent([tap], false)) && moves.MovePosted() && client.current.State.Points[5] == 1 && client.board.State.Points[5] == 1, "the tapped move was not played");
            // The query must name version 2, the version on screen, and the transport must never
            // have seen two commands at once.
            Require(wire.MutationQuery == "?afterVersion=2" && wire.MaximumConcurrentMutations == 1, "a command did not name the presented version or overlapped another");
            passed.Add("roll-and-move");

            // A state read that is answered after a newer command must not take the game back.
            wire.HoldNextRead = true;
            // The refresh is not awaited; the transport holds its read until the move below has
            // been played.
            _ = client.RefreshServerState();
            await wire.ReadStarted.Task.WaitAsync(wait);
            // Moving from point 6 with the 1 adds a second checker to point 5.
            var drop = client.current.LegalMoves.First(move => move.From == 6 && move.Die == 1);
            Require(await client.SubmitCheckerIntent(new CheckerMoveIntent([drop], true)), "a state read in flight blocked a move");
            var version = client.current.StateVersion;
            // The held read is answered now, after the newer move.
            wire.ReleaseRead.TrySetResult();
            await WaitUntil(() => !client.watchdogRefreshInFlight);
            Require(client.current.StateVersion == version && client.current.State.Points[5] == 2, "a late state read took the game back");
            passed.Add("stale-read");
        }

        {
            var (client, wire, _) = await Loaded(Envelope(GameState.Opening(), 1));
            // The roll is applied but its reply is lost: the state read names the pending command
            // and the server's receipt confirms it.
            wire.LoseNextMutation = true;
            // The roll is not awaited yet, so the receipt can be set while the command is in
            // flight.
            var roll = client.RollDice();
            await wire.MutationStarted.Task.WaitAsync(wait);
            // The receipt names the lost command's id and the current version, which the view's
            // state read will find.
            wire.Current.CommandReceipt = new(wire.MutationId!, wire.Current.StateVersion);
            await roll.WaitAsync(wait);
            await WaitUntil(() => !client.presentationInFlight && client.board.State.Die1 == 3);
            // The read must carry the pending command's id, and the transport must have seen only
            // one roll, so nothing was resent.
            Require(wire.PendingQueryId == wire.MutationId && wire.MutationCalls == 1 && client.current!.StateVersion == 2, "a lost reply was not confirmed by the state read");
            passed.Add("lost-reply-confirmed");

            // A server error leaves the outcome unknown: the move is sent again under its request
            // id once a state read shows it did not land.
            wire.RejectNextMutation = HttpStatusCode.InternalServerError;
            // Mutation calls are counted from here so the resend can be checked.
            var calls = wire.MutationCalls;
            var move = client.current!.LegalMoves.First(legal => legal.From == 8 && legal.Die == 3);
            Require(!await client.SubmitCheckerIntent(new CheckerMoveIntent([move], false)), "a failed move counted as played");
            var requestId = wire.MutationId;
            // Two calls are expected, the failed one and the resend, and the resend takes the game
            // to version 3.
            await WaitUntil(() => wire.MutationCalls == calls + 2 && client.current.StateVersion == 3, wait);
            // The resend must reuse the same request id and place the checker from point 8 on
            // point 5.
            Require(wire.MutationId == requestId && client.current.State.Points[5] == 1, "the unconfirmed move was not sent again under its request id");
            passed.Add("ambiguous-retry");

            // An applied move whose reply is empty is not sent again: the state read shows it landed.
            wire.NullNextMutation = true;
            calls = wire.MutationCalls;
            move = client.current.LegalMoves.First(legal => legal.From == 6 && legal.Die == 1);
            // A null reply counts as unconfirmed for the caller, even though the move was applied.
            Require(!await client.SubmitCheckerIntent(new CheckerMoveIntent([move], true)), "an empty reply counted as confirmed");
            // Waits for version 4, no interrupted play, an idle watchdog and no requests in
            // flight, so every follow-up has finished.
            await WaitUntil(() => client.current.StateVersion == 4 && client.interruptedPlay is null && !client.watchdogRefreshInFlight && client.requestsInFlight == 0, wait);
            // One new call only, and no illegal commands, which means the state read stopped a
            // resend.
            Require(wire.MutationCalls == calls + 1 && wire.IllegalCommands == 0, "an applied move was sent again");
            passed.Add("applied-not-resent");
        }

        {
            var red = GameState.Opening();
            // The opening position starts with Red to move.
            red.Turn = Side.Red;
            var (client, wire, _) = await Loaded(Envelope(red, 1));
            var opponentTurn = new OpponentTurnScope { view = client };
            var transport = new TransportTurnScope { wire = wire };
            Require(opponentTurn.OpponentTurn() && transport.OpponentTurn(), "the game did not open on the opponent's turn");
            // The opponent rolls on the server; the view learns of it only through its state read.
            var rolls = new OpponentRollScope { view = client, opponentRollId = Guid.NewGuid().ToString("N") };
            // The roll is applied to a clone, so red stays the before-state of the presentation
            // event.
            var rolled = Rolled(red.Clone(), 6, 5);
            var next = Envelope(rolled, 2);
            next.RollId = rolls.opponentRollId;
            next.PresentationEvents = [new PresentationEvent { StateVersion = 2, Kind = "roll", Before = red, After = rolled.Clone(), RollId = rolls.opponentRollId }];
            // Replacing the transport's envelope is how the server changes; the view sees it only
            // on its next read.
            wire.Current = next;
            await WaitUntil(() => rolls.OpponentRollAnimating() && rolls.RedDiceAnimating(), wait);
            // The opponent moves and hands over; the player's 6-6 cannot enter from the bar, so
            // the view passes the turn back by itself.
            var moved = rolled.Clone();
            var opponentMove = new Move(1, 7, 6);
            // The opponent's move is applied to a clone with the game's own rules.
            BackgammonRules.Apply(moved, opponentMove);
            var blocked = moved.Clone();
            blocked.Turn = Side.White;
            // One White checker is lifted from point 24 onto the bar.
            blocked.Points[24]--;
            blocked.WhiteBar = 1;
            // The envelope is version 4 while the move event is version 3, so the view must
            // present the event and then take the newer state.
            var handed = Envelope(Rolled(blocked, 6, 6), 4);
            handed.PresentationEvents = [new PresentationEvent { StateVersion = 3, Kind = "move", Before = rolled, After = moved, Move = opponentMove }];
            wire.Current = handed;
            // First waits until version 4 arrives, then until the pass has brought Red's turn
            // back.
            await WaitUntil(() => client.current?.StateVersion >= 4, wait);
            await WaitUntil(opponentTurn.OpponentTurnAgain, wait);
            // The roll sound must still have played once, and the only command sent must be the
            // pass of the blocked turn.
            Require(CountDiceSoundStarts(rolls.opponentRollId) == 1 && wire.MutationPaths.SequenceEqual(["/api/session-game/commands/pass-blocked-turn"]) && transport.OpponentTurn(), "the blocked roll was not passed automatically");
            passed.Add("opponent-turn");
        }

        {
            var (client, wire, _) = await Loaded(Envelope(GameState.Opening(), 1));
            var decision = new OpponentDecisionScope { view = client };
            // Awaited, so the double has been posted before the overlay and decision are checked.
            await client.RequestDouble();
            Require(decision.AwaitingOpponent() && client.doubleOfferOverlay.IsVisible && wire.MutationPaths.Last().EndsWith("/double", StringComparison.Ordinal), "the double was not offered");
            // The opponent takes the double on the server.
            var doubled = client.current!.State.Clone();
            doubled.CubeValue = 2;
            doubled.CubeOwner = Side.Red;
            // The opponent's acceptance is published as version 3 with the cube at 2 and owned by
            // Red.
            var taken = Envelope(doubled, 3);
            taken.DoubleDecision = "accept";
            wire.Current = taken;
            await WaitUntil(() => client.current?.StateVersion == 3, wait);
            // A transient status must be present once the taken double is shown.
            Require(!decision.AwaitingOpponent() && !client.doubleOfferOverlay.IsVisible && client.board.State.CubeValue == 2 && client.transientStatus is not null, "the taken double was not shown");
            client.RequestResignation();
            Require(client.resignationOverlay.IsVisible && client.resignationOverlay.Child == client.resignationForm, "the resignation dialog did not open");
            // The form must hold exactly one StackPanel; its second button, at index 1, is the one
            // clicked.
            var gammon = client.resignationForm.Children.OfType<StackPanel>().Single().Children.OfType<Button>().ElementAt(1);
            // Raising Click drives the button's own handler, as a pointer click would.
            gammon.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await WaitUntil(() => decision.AwaitingOpponent() && client.current?.DecisionKind == "resign", wait);
            Require(wire.MutationPaths.Last().EndsWith("/resign", StringComparison.Ordinal) && !client.resignationOverlay.IsVisible, "the resignation was not offered");
            passed.Add("double-and-resignation");
        }

        {
            // White has 11 off and two checkers each on points 1 and 2; all 15 Red checkers stand
            // on point 24.
            var home = new GameState { WhiteOff = 11 };
            home.Points[1] = 2;
            home.Points[2] = 2;
            home.Points[24] = -15;
            var (client, wire, _) = await Loaded(Envelope(Rolled(home, 3, 1), 1));
            var bearOff = new BearOffScope { view = client };
            await WaitUntil(bearOff.DiceShown);
            foreach (var die in new[] { 3, 1 })
            {
                // Each die bears off one checker, the 3 first and then the 1.
                var move = client.current!.LegalMoves.First(legal => legal.To == Game.Move.Off && legal.Die == die);
                Require(await client.SubmitCheckerIntent(new CheckerMoveIntent([move], true)), $"bearing off with the {die} failed");
            }
            Require(bearOff.MostlyBorneOff(), "the dropped checkers were not borne off");
            // With automatic rolling and bearing off, the spent turn is passed, and the next turn
            // is rolled and borne off to the end of the game.
            client.autoRoll.IsChecked = true;
            client.autoBearOff.IsChecked = true;
            var opponentTurn = new OpponentTurnScope { view = client };
            var transport = new TransportTurnScope { wire = wire };
            // Both the view and the transport must show Red to move before the turn is handed
            // back.
            await WaitUntil(() => opponentTurn.OpponentTurn() && transport.OpponentTurn(), wait);
            var back = wire.Current.State.Clone();
            back.Turn = Side.White;
            // The turn returns to White without dice at the next version, so automatic rolling has
            // to roll first.
            wire.Current = Envelope(back, wire.Current.StateVersion + 1);
            await WaitUntil(new AutoBearOffScope { view = client }.BearOffComplete, wait);
            // Four moves in total: the two played by hand and two borne off automatically, with no
            // overlapping commands.
            Require(client.current!.State.Finished && wire.MutationPaths.Count(path => path.EndsWith("/move", StringComparison.Ordinal)) == 4 && transport.RollPosted() && wire.MaximumConcurrentMutations == 1, "automatic bear-off did not finish the game");
            passed.Add("bear-off");
        }

        {
            var opening = Rolled(GameState.Opening(), 5, 3);
            var initial = Envelope(opening, 1);
            var openingId = Guid.NewGuid().ToString("N");
            // The opening-roll event is attached to version 1 itself, so loading the game has to
            // present it.
            initial.PresentationEvents = [new PresentationEvent { StateVersion = 1, Kind = "opening-roll", Before = opening.Clone(), After = opening.Clone(), RollId = openingId }];
            // Fixture rather than Loaded, so the resume can be observed while it is still in
            // flight.
            var (client, _, _) = Fixture(initial);
            var shown = new OpeningRollScope { view = client };
            var presentation = new PresentationScope { view = client };
            var resumed = client.Resume("test-game", true);
            // Only the board's opening roll is waited for; the resume task stays pending.
            await WaitUntil(shown.OpeningRollVisible);
            Require(presentation.PresentationInFlight(), "the opening roll was not held as a presentation");
            // The resume must complete successfully once the presentation has finished.
            Require(await resumed, "the game did not load with its opening roll");
            Require(!shown.OpeningRollVisible() && !presentation.PresentationInFlight() && CountDiceSoundStarts(openingId) == 1 && client.board.State.Die1 == 5, "the opening roll did not settle on the game");
            passed.Add("opening-roll");
        }

        {
            var finished = GameState.Opening();
            finished.Kind = MatchKind.Match;
            finished.TargetPoints = 3;
            finished.WinnerOverride = Side.White;
            // A finished round of a three-point match that White has won, published as version 5
            // with a series decision pending.
            var round = Envelope(finished, 5);
            round.AllowedActions = ["next-round", "leave-series"];
            round.SeriesDecisionPending = true;
            round.Series = new SeriesSummary(1, [new SeriesRound(true, 1)], DateTimeOffset.UtcNow.AddSeconds(60), 0, null, null, 0, null, null);
            var (client, wire, _) = Fixture(round);
            var next = new NextGameScope { view = client };
            // Any navigation away is recorded, so the check can prove the next game started in
            // place.
            client.BackRequested += next.OnNavigated;
            Require(await client.Resume("test-game"), "the finished round did not load");
            await WaitUntil(() => client.resultOverlay.IsVisible && next.NextGamePresented());
            client.nextGame.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var presentation = new PresentationWaitScope { view = client };
            // Waits for the next-round command, an unfinished game and a finished presentation
            // together.
            await WaitUntil(() => wire.MutationPaths.Contains("/api/session-game/commands/next-round") && client.current?.State.Finished == false && !presentation.PresentationInFlight(), wait);
            Require(!next.navigated && !next.DiceAnimating() && !client.resultOverlay.IsVisible && client.board.State.Die1 == 3 && client.current!.State.Kind == MatchKind.Match, "the next game of the match did not start in place");
            passed.Add("next-game");
        }

        {
            var (client, wire, _) = await Loaded(Envelope(GameState.Opening(), 1));
            var ratings = new RatingScope { ratings = [] };
            client.RatingSettled += ratings.AddRating;
            var won = GameState.Opening();
            won.WinnerOverride = Side.White;
            var settled = Envelope(won, 2);
            // The settled envelope shows the rating moving from 100 to 104.
            settled.Human.PreviousRating = 100;
            settled.Human.Rating = 104;
            wire.Current = settled;
            await WaitUntil(() => client.current?.StateVersion == 2, wait);
            var reads = wire.ReadCalls;
            // Waits for at least one more read after version 2, so a repeated report would show
            // up.
            await WaitUntil(() => wire.ReadCalls > reads && !client.watchdogRefreshInFlight, wait);
            // Exactly one report, carrying the new rating of 104.
            Require(ratings.ratings.SequenceEqual([("a", 104)]), "the settled rating was not reported exactly once");
            passed.Add("rating-settled");
        }

        {
            // The development fixture starts at version 10, which ReachedVersion counts from.
            var (client, wire, _) = await Loaded(Envelope(GameState.Opening(), 10), development: true);
            var pause = new PauseScope { view = client, fixture = (client, wire, client.http) };
            // Both development controls are shown only when the loaded capabilities allow them.
            await WaitUntil(() => client.optionButton.IsVisible && client.automatedTestPlayer.IsVisible);
            client.optionButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await WaitUntil(pause.PausedWithOptions, wait);
            Require(!client.OptionsHidden(), "the development options did not open with the pause");
            // The automated player resumes the clock and then plays with the development header.
            client.automatedTestPlayer.IsChecked = true;
            client.automatedTestPlayer.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await WaitUntil(pause.AutomatedRequestSent, wait);
            Require(client.OptionsHidden(), "the development options stayed open while the automated player runs");
            await WaitUntil(pause.ReachedVersion, wait);
            // A refused automated command hides the development tools.
            wire.RejectNextMutation = HttpStatusCode.Forbidden;
            await WaitUntil(pause.AutomatedPlayerHidden, wait);
            // Both the option button and the running automated play must be gone.
            Require(!client.optionButton.IsVisible && client.automatedPlay is null, "a refused automated command left the development tools on");
            passed.Add("development-pause");
        }

        {
            var (client, wire, _) = await Loaded(Envelope(GameState.Opening(), 1));
            var rejection = new RejectionScope { view = client };
            client.AccountRejected += rejection.OnRejected;
            // Unauthorized on the roll must raise AccountRejected for this view.
            wire.RejectNextMutation = HttpStatusCode.Unauthorized;
            await client.RollDice();
            // One rejection, and the handler's Dispose must have taken effect.
            Require(rejection.rejections == 1 && client.disposed, "a rejected account token was not reported for this view");
            passed.Add("account-rejection");
        }

        {
            // Board input is logged on every frame: the UI thread keeps its pace, and every line
            // reaches the log through the queue.
            var log = Path.Combine(ClientPaths.DataDirectory, "client.log");
            // Counts lines carrying the fixture tag and gives zero when the log does not exist
            // yet.
            int Logged() => File.Exists(log) ? File.ReadLines(log).Count(line => line.Contains("routine-load-fixture", StringComparison.Ordinal)) : 0;
            // Lines already in the log from earlier runs are taken as a baseline and subtracted
            // later.
            var before = Logged();
            var frames = new FrameTimingScope { time = Stopwatch.StartNew(), frameIntervals = [] };
            // A 16 ms timer at render priority stands in for frames; each tick logs one board
            // input line.
            var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            timer.Tick += frames.OnFrame;
            timer.Start();
            await Task.Delay(1000);
            timer.Stop();
            // At least 20 ticks in one second and no gap of 250 ms or more; a stalled UI thread
            // would fail either test.
            Require(frames.frameIntervals.Count >= 20 && frames.frameIntervals.Max() < 250, "routine logging held up the UI thread");
            // Every tick's line must reach the file, so the queued writer loses none of them.
            await WaitUntil(() => Logged() - before == frames.frameIntervals.Count, wait);
            passed.Add("routine-log");
        }

        // Clearing the content leaves the window without a view once the run is over.
        window.Content = null;
        return [.. passed];
    }

    private async Task AnimateCommittedDiceMotion(long session)
    {
        // The dice take 220 ms with fast animations and 420 ms otherwise.
        int duration = fastAnimations.IsChecked == true ? 220 : 420;
        long started = Stopwatch.GetTimestamp();
        try
        {
            // The loop also ends when the view is disposed or the state session changes, so a
            // newer state stops an older animation.
            while (!disposed && session == stateCursor.Session)
            {
                double elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                if (elapsed >= duration)
                    break;
                // Travel runs from 1 down to 0; for example, 105 ms into a 420 ms roll gives 1 −
                // 0.25 = 0.75.
                board.DiceTravel = 1 - elapsed / duration;
                board.InvalidateVisual();
                // Cancelling the lifetime token throws out of the delay, and the finally below
                // still settles the dice.
                await Task.Delay(20, lifetime.Token);
            }
        }
        finally
        {
            // Travel 0 makes each die show its rolled face, so the dice always end on the result,
            // however the loop exits.
            board.DiceTravel = 0;
            board.InvalidateVisual();
        }
    }

    private async Task LoadPreferences()
    {
        try
        {
            // The server is asked only when nothing is cached or the cache is older than 30
            // seconds; otherwise the cached values are applied again.
            if (preferences.Value is null || DateTimeOffset.UtcNow - preferences.CheckedAt > TimeSpan.FromSeconds(30))
            {
                // The capabilities query may be answered in two shapes, told apart by a
                // preferences property.
                var response = await http.GetFromJsonAsync<JsonElement>("api/preferences?capabilities=1", GameJson, lifetime.Token);
                if (response.TryGetProperty("preferences", out var values))
                {
                    preferences.Value = JsonSerializer.Deserialize<UserPreferences>(values, GameJson);
                    // A capability counts only when it is the JSON literal true; a missing
                    // property or any other value means false.
                    preferences.CanUseDevelopment = response.TryGetProperty("canUseDevelopment", out var development) && development.ValueKind == JsonValueKind.True;
                    preferences.CanAutoPlayDevelopment = response.TryGetProperty(DevelopmentWindow.Capability, out var autoPlay) && autoPlay.ValueKind == JsonValueKind.True;
                }
                else
                {
                    // In the other shape the whole response is the preferences, development access
                    // comes from the local profile, and auto-play stays off.
                    preferences.Value = JsonSerializer.Deserialize<UserPreferences>(response, GameJson);
                    var profile = await http.GetFromJsonAsync<LocalProfile>("api/local/profile", GameJson, lifetime.Token);
                    preferences.CanUseDevelopment = profile?.CanUseDevelopment ?? false;
                    preferences.CanAutoPlayDevelopment = false;
                }
                // The time is stamped only after a successful fetch, so a failed load retries on
                // the next call.
                preferences.CheckedAt = DateTimeOffset.UtcNow;
            }
            // A view disposed during the fetch applies nothing; the finally block still runs.
            if (disposed)
                return;
            var saved = preferences.Value;
            if (saved is not null)
            {
                reverse.IsChecked = saved.Reversed;
                // The board's Reversed is set to the opposite of the saved flag, while the reverse
                // toggle takes the flag as saved.
                board.Reversed = !saved.Reversed;
                dark.IsChecked = saved.PlayerUsesDark;
                autoRoll.IsChecked = saved.AutoRoll;
                autoBearOff.IsChecked = saved.AutoBearOff;
                sound.IsChecked = saved.Sound;
                fastAnimations.IsChecked = saved.FastAnimations;
                botLevel = saved.BotLevel;
                board.ImportLayout(saved.LayoutJson);
            }
            // The development controls follow the loaded capabilities, and the automated player
            // also needs auto-play.
            optionButton.IsVisible = preferences.CanUseDevelopment;
            automatedTestPlayer.IsVisible = preferences.CanUseDevelopment && preferences.CanAutoPlayDevelopment;
        }
        catch (OperationCanceledException) when (disposed)
        {
        }
        catch (Exception error)
        {
            // Any failure other than cancellation after dispose hides the option button and logs
            // the message.
            optionButton.IsVisible = false;
            LogClient("preferences_load_failed", new { error.Message });
        }
        finally
        {
            // Clearing this flag releases Loaded's wait; development play, the view refresh and
            // automation all start from here whether the load succeeded or not.
            loadingPreferences = false;
            StartPairedDevelopmentPlayWhenReady();
            Update();
            ScheduleAutomation("preferences-loaded");
        }
    }

    private async Task MaybeAutoBearOff()
    {
        // Leaves at once when automation is off or busy, the gate is already taken, or the state
        // allows no automatic bear-off or move.
        if (disposed || automationSuspended || diceRolling || autoBearOff.IsChecked != true || autoBearingOff || moveAnimationGate.CurrentCount == 0 || current?.CanAutoBearOffTurn != true || !HasAction("move"))
            return;
        // The flag is set before the first await, so a second call made meanwhile returns at the
        // guard.
        autoBearingOff = true;
        // The gate keeps other move animations out until the finally releases it.
        await moveAnimationGate.WaitAsync();
        LogClient("auto_bear_off_started", StateSummary());
        try
        {
            while (!disposed && autoBearOff.IsChecked == true && current is { State: { Turn: Side.White, Finished: false }, CanAutoBearOffTurn: true } && HasAction("move"))
            {
                // Only bear-off moves are taken; when none is legal the loop ends.
                var move = current.LegalMoves.FirstOrDefault(m => m.To == Game.Move.Off);
                if (move is null)
                    break;
                var before = current.State.Clone();
                deferSummary = true;
                // A failed post ends the loop; the state after a successful post is read back from
                // current.
                if (!await Post("api/session-game/commands/move", new { move.From, move.To, move.Die }, false, null, false, null))
                    break;
                var after = current.State.Clone();
                long version = current.StateVersion;
                await board.AnimateMove(before, after, move, MoveDelay(move));
                PlayMoveSound(before, move, version);
                // On the final move the finished board is held before the summary is allowed.
                if (after.Finished)
                    await HoldFinalBoard(after, stateCursor.Session);
                deferSummary = false;
                Update();
            }
            // When White still has dice but no legal moves after the loop, the server is told the
            // automatic bear-off is complete.
            if (!disposed && !automationSuspended && current is { State: { Turn: Side.White, Finished: false } } && current.State.Die1 > 0 && current.LegalMoves.Length == 0)
                await Post("api/session-game/commands/complete-auto-bear-off", null, false, null, false, null);
        }
        finally
        {
            // Cleanup runs on every exit: the summary and flag are reset, the gate is released and
            // automation is scheduled again.
            deferSummary = false;
            autoBearingOff = false;
            moveAnimationGate.Release();
            Update();
            LogClient("auto_bear_off_finished", StateSummary());
            ScheduleAutomation("auto-bear-off-finished");
        }
    }
}
