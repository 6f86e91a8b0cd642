/*
 * Drives the client's MainWindow headlessly against a StandIn server started with a fixed seed,
 * through four game scenarios. Each test opens a lobby window for a fresh account and reaches a
 * game in one of two ways: it presses a bot row's Play button, or it uses quick play for a match.
 * The nested Table wraps the opened GameView and its BoardControl. It turns point numbers into
 * window coordinates from the board image's aspect ratio and the board's layout, then sends mouse
 * moves, clicks and drags there. Its Play method is a polling loop that answers the bot's offers
 * and keeps the player's turn moving until a condition holds. The tests then assert on the
 * GameState and on the texts shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Evvilio.Client;
using Evvilio.Game;

namespace Evvilio.Tests;

/// <summary>The issue-6 game jobs against the stand-in's bots, played through the window's own controls:
/// buttons, and the board's own pointer handling under headless mouse input. The stand-in's --seed fixes
/// the dice, so each game takes the same course on every run.</summary>
public class GameJobTests
{
    static async Task<MainWindow> Lobby(StandIn server, string account)
    {
        // Six hex characters of a new GUID are appended to the account name, so each call uses a
        // different name on the same server.
        server.Use(account + Guid.NewGuid().ToString("N")[..6]);
        var window = new MainWindow();
        window.Show();
        window.Named<ComboBox>("LanguageBox").SelectedIndex = 1;
        // Waits for at least 20 rows in SingleRows, so Invite can look for a bot row as soon as
        // this returns.
        await Ui.Until(() => window.Named<StackPanel>("SingleRows").Children.Count >= 20, "the bots in the lobby");
        return window;
    }

    /// <summary>A bot row's Play button, then the clock choice's Send invitation; the bot accepts at once.</summary>
    static async Task<Table> Invite(MainWindow window, string bot)
    {
        var rows = window.Named<StackPanel>("SingleRows");
        await Ui.Until(() => rows.Children.Any(row => row.Text().Contains(bot) && row.Text().Contains("Play")), "the Play button of " + bot);
        ((Visual)rows.Children.First(row => row.Text().Contains(bot))).ButtonWith("Play").Press();
        await Ui.Until(() => Table.Shown(window, "Send invitation"), "the clock choice");
        window.ButtonWith("Send invitation").Press();
        // Table.Opened waits for a GameView holding a BoardControl in GameHost and starts watching
        // the opening-roll line.
        return await Table.Opened(window);
    }

    [AvaloniaFact]
    public async Task A_single_game_against_a_bot_is_played_to_its_summary_and_listed_in_the_history()
    {
        using var server = new StandIn("--seed", "3");
        var window = await Lobby(server, "single");
        var table = await Invite(window, "VERYLONGNAME");
        // The opening roll is shown with the starter's die the higher one.
        await Ui.Until(() => table.Opening.Length > 0, "the opening roll");
        Assert.Matches(@"won the opening roll (\d)–(\d)", table.Opening);
        // Takes the last word of the line and splits it on the en dash. For example, "…won the
        // opening roll 5–2" gives [5, 2].
        var dice = table.Opening.Split(' ')[^1].Split('–').Select(int.Parse).ToArray();
        Assert.True(dice[0] > dice[1], table.Opening);
        table.Click(table.Option("Fast"));

        await table.MyTurn();
        await table.Roll();
        var rolled = table.State.Clone();
        // A backward drop is refused by the board: nothing is sent.
        var from = table.Board.LegalMoves.Where(move => move.To != 0).Min(move => move.From);
        // Pips weights a White checker on point p by p, so White moves toward point 1, and from +
        // 1 is a backward target.
        table.Drag(table.Spot(from), table.Spot(from + 1));
        // Nothing observable is expected to change, so a fixed pause stands in for a wait on a
        // condition.
        await Task.Delay(500);
        Assert.Equal(rolled.Points, table.State.Points);
        Assert.False(table.Board.CanUndo);
        // A legal drop plays the move; Continue stays unavailable while moves remain; Undo takes it back.
        var dropped = table.Board.LegalMoves.First(move => move.To != 0);
        table.Drag(table.Spot(dropped.From), table.Spot(dropped.To));
        await Ui.Until(() => table.Idle && table.State.RemainingDice.Count < rolled.RemainingDice.Count, "the dropped move");
        // White checkers count as positive in Points, so a positive count on the target shows the
        // checker landed there.
        Assert.True(table.State.Points[dropped.To] > 0 && table.Board.CanUndo);
        Assert.NotEmpty(table.Board.LegalMoves);
        Assert.False(table.Board.CanContinue);
        // The left board action is used here as Undo.
        table.Click(table.BoardAction(false));
        await Ui.Until(() => table.Idle && table.State.RemainingDice.Count == rolled.RemainingDice.Count, "the undo");
        Assert.Equal(rolled.Points, table.State.Points);
        // A click plays the highest die from the point; once the dice are used, Continue ends the turn.
        var tapped = table.Board.LegalMoves.Where(move => move.From == from).MaxBy(move => move.Die)!;
        table.Click(table.Spot(from));
        await Ui.Until(() => table.Idle && table.State.RemainingDice.Count < rolled.RemainingDice.Count, "the clicked move");
        Assert.Equal(rolled.Points[from] - 1, table.State.Points[from]);
        Assert.True(table.State.Points[tapped.To] > 0);
        // Plays on until the board offers Continue, that is, until every die has been used.
        await table.Play(() => table.Board.CanContinue);
        // The right board action is used here as Continue; elsewhere it also rolls.
        table.Click(table.BoardAction(true));
        await Ui.Until(() => table.State.Turn == Side.Red, "the bot's turn");

        table.Click(table.Option("Auto roll"));
        table.Click(table.Option("Auto bear-off"));
        await table.MyTurn();
        await Ui.Until(() => table.Idle && table.State.Die1 > 0, "the automatic roll");
        // The condition never holds, so this plays until the game is finished, within 240 seconds.
        await table.Play(() => false, seconds: 240);
        // Play sets AutomaticBearOffs to White's borne-off checkers minus the clicks it made while
        // all White checkers were home.
        Assert.True(table.AutomaticBearOffs > 0, "no checker was borne off automatically");
        await Ui.Until(() => table.Shows(table.State.Winner == Side.White ? "You won" : "You lost"), "the summary");

        await table.Press("Game analysis");
        await Ui.Until(() => table.Shows("Your game analysis") && table.Shows("good decisions out of"), "the analysis");
        await table.Press("Back to summary");
        await table.Press("Back to lobby");
        await Ui.Until(() => window.Named<Control>("LobbyRoot").IsVisible, "the lobby");
        // The history can take longer to show the game, so this wait allows 30 seconds.
        await Ui.Until(() => window.Named<StackPanel>("RecentGames").Text().Contains("VERYLONGNAME"), "the game in the recent games", 30);
        await Close(window);
    }

    [AvaloniaFact]
    public async Task Doubles_and_a_resignation_are_offered_and_answered_by_the_pip_rules()
    {
        using var server = new StandIn("--seed", "9");
        var table = await Invite(await Lobby(server, "cube"), "VERYLONGNAME");
        await table.MyTurn();
        // Single is less than the backgammon the bot threatens at the start, and it does not trail: refused.
        Assert.True(table.Pips(Side.Red) <= table.Pips(Side.White));
        await table.Press("Resign");
        await table.Press("Single");
        await Ui.Until(() => table.Shows("Your opponent declined the resignation. Play continues."), "the refusal");
        await table.Press("Continue");
        Assert.False(table.State.Finished);
        // If the dice are already rolled, the turn is played through to the next roll, so the
        // double is offered before rolling.
        if (table.State.Die1 > 0) await table.Play(() => table.Board.CanRoll);
        // The bot takes a double while its pips are at most 115% of the doubler's.
        Assert.True(table.Board.CanDouble);
        table.Click(table.Cube);
        await Ui.Until(() => table.Shows("The opponent is considering your doubling offer"), "the offer");
        await Ui.Until(() => table.State.CubeValue == 2, "the bot's answer");
        Assert.Equal(Side.Red, table.State.CubeOwner);
        // Multiplying both sides keeps the 115% check in integers. With Red at 115 pips and White
        // at 100, 11500 <= 11500 passes.
        Assert.True(table.Pips(Side.Red) * 100 <= table.Pips(Side.White) * 115);
        // The bot redoubles once its pips are at most 80% of the player's; the player declines.
        await table.Play(() => table.Shows("The opponent offers to double to 4 points"), seconds: 240);
        // This is 80% as an integer check. With Red at 80 and White at 100, 400 <= 400 passes.
        Assert.True(table.Pips(Side.Red) * 5 <= table.Pips(Side.White) * 4);
        await table.Press("Decline double");
        await Ui.Until(() => table.Shows("You declined the double"), "the summary");
        // The cube stood at 2 when the double to 4 was declined, so the loss is 2 points.
        Assert.True(table.Shows("You lost") && table.Shows("2 points"));
        await table.Close();
    }

    [AvaloniaFact]
    public async Task A_match_to_three_points_goes_to_the_next_round_ends_in_a_rematch_and_is_left()
    {
        using var server = new StandIn("--seed", "2");
        var window = await Lobby(server, "match");
        window.Named<Button>("MatchTabButton").Press();
        window.Named<Button>("QuickPlayButton").Press();
        await Ui.Until(() => Table.Shown(window, "3 games"), "the match length choice");
        // The match-length dialog is taken as the last child of the window's content panel.
        var dialog = (Visual)((Panel)window.Content!).Children[^1];
        dialog.ButtonWith("3 games").Press();
        dialog.ButtonWith("Find an opponent").Press();
        // Finding an opponent may take longer than an invitation, so 30 seconds are allowed.
        var table = await Table.Opened(window, 30);
        await Ui.Until(() => table.Shows("Game 1 · Target 3 · You 0 · Opponent 0"), "the match");

        await table.ResignWhenTheBotTrails("Single");
        await Ui.Until(() => table.Shows("Game 1 · Target 3 · You 0 · Opponent 1"), "the first round's summary");
        // WatchOpening keeps the last opening line it saw, so it is cleared here. Without that,
        // the next wait would match the first round's roll.
        table.Opening = "";
        await table.Press("Continue to next game");
        await Ui.Until(() => table.Shows("Game 2 · Target 3 · You 0 · Opponent 1") && table.Opening.Length > 0, "the next round's opening");
        await table.MyTurn();
        // Backgammon is at least what any position threatens: accepted, and the bot wins the match.
        await table.Press("Resign");
        await table.Press("Backgammon");
        await Ui.Until(() => table.Shows("You lost the match"), "the match's end");

        await table.Press("Another match");
        await Ui.Until(() => table.Shows("Game 1 · Target 3 · You 0 · Opponent 0") && !table.State.Finished, "the rematch in the same view");
        // The rematch must reuse the same GameView rather than place a new one in GameHost.
        Assert.Same(table.View, window.Named<ContentControl>("GameHost").Content);
        await table.ResignWhenTheBotTrails("Single");
        await table.Press("Leave match");
        await table.Press("Confirm leaving match");
        await Ui.Until(() => window.Named<Control>("LobbyRoot").IsVisible, "the lobby");
        await Close(window);
    }

    [AvaloniaFact]
    public async Task In_game_options_are_saved_and_come_back_in_the_next_game_view()
    {
        using var server = new StandIn("--seed", "4");
        var window = await Lobby(server, "options");
        var table = await Invite(window, "VERYLONGNAME");
        await table.MyTurn();
        table.Click(table.Option("Auto bear-off"));
        table.Click(table.Option("Fast"));
        // An option's text ends with "on" or "off"; the later checks rely on that.
        Assert.EndsWith("on", table.Option("Fast").Text());
        await table.Close();

        // A new window reads the preferences back from the server.
        var again = new MainWindow();
        again.Show();
        again.Named<ComboBox>("LanguageBox").SelectedIndex = 1;
        var next = await Invite(again, "VERYLONGNAME");
        await Ui.Until(() => next.Option("Fast").Text().EndsWith("on"), "the saved options");
        Assert.EndsWith("on", next.Option("Auto bear-off").Text());
        // Auto roll was never switched on in the first window, so it must come back off.
        Assert.EndsWith("off", next.Option("Auto roll").Text());
        await next.Close();
    }

    static async Task Close(Window window)
    {
        var closed = false;
        // Subscribes before calling Close, so a Closed event raised during the call is not missed.
        window.Closed += (_, _) => closed = true;
        window.Close();
        await Ui.Until(() => closed, "the window to close");
    }

    /// <summary>A game view in the window, driven as a player would: mouse input on the board and its
    /// options, buttons in its overlays.</summary>
    sealed class Table(MainWindow window, GameView view, BoardControl board)
    {
        /// <summary>
        /// Loaded once for all tables; only its width-to-height ratio is used, to find where the
        /// image sits inside the board's bounds.
        /// </summary>
        static readonly Size BoardImage = new Bitmap(AssetLoader.Open(new Uri("avares://Evvilio.Client/Assets/bearoff_board.png"))).Size;
        public GameView View => view;
        public BoardControl Board => board;
        public GameState State => board.State;
        public string Opening = "";
        public int AutomaticBearOffs;
        /// <summary>
        /// Idle means the board is not busy, it is White's turn and the game is not finished. Play
        /// and MyTurn wait on this.
        /// </summary>
        public bool Idle => !board.IsBusy && State.Turn == Side.White && !State.Finished;

        /// <summary>
        /// Only effectively visible buttons count, so a button in a hidden overlay does not match.
        /// </summary>
        public static bool Shown(Visual root, string text) => root.All<Button>().Any(button => button.IsEffectivelyVisible && button.Text().Contains(text));

        public static async Task<Table> Opened(MainWindow window, double seconds = 20)
        {
            var host = window.Named<ContentControl>("GameHost");
            await Ui.Until(() => host.Content is GameView view && view.All<BoardControl>().Any(), "the game view", seconds);
            var view = (GameView)host.Content!;
            var table = new Table(window, view, view.All<BoardControl>().Single());
            table.WatchOpening();
            return table;
        }

        /// <summary>Keeps the last opening-roll line the status showed.</summary>
        void WatchOpening()
        {
            // Polls every 40 ms while the view is shown. Opening keeps the last matching line even
            // after the status stops showing it.
            var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            timer.Tick += (_, _) =>
            {
                if (view.All<TextBlock>().FirstOrDefault(text => text.Text?.Contains("the opening roll") == true) is { } line) Opening = line.Text!;
                // The timer stops once the view has left its parent, for example when GameHost
                // shows something else.
                if (view.Parent is null) timer.Stop();
            };
            timer.Start();
        }

        public bool Shows(string text) => view.All<TextBlock>().Any(block => block.IsEffectivelyVisible && block.Text?.Contains(text) == true);

        public ToggleButton Option(string name) => view.All<ToggleButton>().First(option => option.Text().StartsWith(name));

        /// <summary>
        /// A checker on the bar counts 25 pips. A point counts only when its sign matches the
        /// side's numeric value. White's checkers count p pips each and Red's count 25 − p; for
        /// example, a Red checker on point 6 counts 19.
        /// </summary>
        public int Pips(Side side) =>
            (side == Side.White ? State.WhiteBar : State.RedBar) * 25 +
            Enumerable.Range(1, 24).Sum(p => State.Points[p] * (int)side > 0 ? Math.Abs(State.Points[p]) * (side == Side.White ? p : 25 - p) : 0);

        /// <summary>A spot of the board's image, given in its own 0..1 coordinates, in the window.</summary>
        Point Image(double x, double y)
        {
            var bounds = board.Bounds;
            var ratio = BoardImage.Width / BoardImage.Height;
            // Fits the image inside the bounds, keeping its ratio. With a ratio of 1.5 and bounds
            // of 900×400, 2.25 > 1.5 gives an image 600 wide that starts at x = 150 and fills the
            // height.
            var image = bounds.Width / bounds.Height > ratio
                ? new Rect((bounds.Width - bounds.Height * ratio) / 2, 0, bounds.Height * ratio, bounds.Height)
                : new Rect(0, (bounds.Height - bounds.Width / ratio) / 2, bounds.Width, bounds.Width / ratio);
            // Converts from board coordinates to window coordinates, because the headless mouse
            // events are sent to the window.
            return board.TranslatePoint(new Point(image.X + image.Width * x, image.Y + image.Height * y), window)!.Value;
        }

        /// <summary>The first checker's spot of a point, or of White's bar (25).</summary>
        public Point Spot(int point)
        {
            var layout = board.Layout;
            if (point == 25) return Image(layout.BarX, layout.BarBottom);
            // Points 13–24 lie on the top row and 1–12 on the bottom. Point 24 and point 1 both
            // take slot 0, and points 13 and 12 take slot 11.
            var top = point >= 13;
            var slot = top ? 24 - point : point - 1;
            // When the board is reversed, the slot index is mirrored, so slot 0 uses the x of
            // PointXs[11].
            return Image(layout.PointXs[board.Reversed ? 11 - slot : slot], top ? layout.TopBase : layout.BottomBase);
        }

        /// <summary>
        /// Both actions sit at mid height, at 31% or 69% of the image's width.
        /// </summary>
        public Point BoardAction(bool right) => Image(right ? .69 : .31, .5);

        /// <summary>
        /// An unowned cube sits at mid height in the off area on the side chosen by Reversed. An
        /// owned cube is centred horizontally, near the top for Red and near the bottom for White.
        /// </summary>
        public Point Cube => Image(State.CubeOwner is null ? board.Reversed ? board.Layout.OffRightX : board.Layout.OffLeftX : .5,
            State.CubeOwner switch { Side.Red => .105, Side.White => .895, _ => .5 });

        public void Click(Point at)
        {
            // Moves the pointer first, so the press happens over the target rather than at the
            // previous pointer position.
            window.MouseMove(at);
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }

        public void Click(Control control) => Click(control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value);

        public void Drag(Point from, Point to)
        {
            window.MouseMove(from);
            window.MouseDown(from, MouseButton.Left);
            // Passes through 25%, 50%, 75% and 100% of the way, so the board sees several moves
            // between the press and the release.
            for (var step = 1; step <= 4; step++) window.MouseMove(from + (to - from) * (step / 4.0));
            window.MouseUp(to, MouseButton.Left);
        }

        /// <summary>
        /// Either the board offers a roll, or the dice are already rolled, for example by Auto
        /// roll.
        /// </summary>
        public Task MyTurn() => Ui.Until(() => Idle && (board.CanRoll || State.Die1 > 0), "the player's turn", 30);

        public async Task Press(string text)
        {
            await Ui.Until(() => Shown(view, text), "the button " + text);
            view.ButtonWith(text).Press();
        }

        public async Task Roll()
        {
            // Fails at once rather than clicking and waiting for a roll that cannot come.
            Assert.True(board.CanRoll, "the board offers no roll");
            Click(BoardAction(true));
            await Ui.Until(() => Idle && State.Die1 > 0, "the roll");
        }

        /// <summary>Plays on until the condition holds or the game ends: the board's Roll, a click on a
        /// legal move's point, Continue; a double offered by the bot is taken, its resignation refused.
        /// Once every checker is home, moves are left to the automatic bear-off while it is on.</summary>
        public async Task Play(Func<bool> until, double seconds = 60)
        {
            // Reset whenever the board is not idle, so the 3-second grace below counts from the
            // moment the player's turn became idle.
            var idleSince = DateTime.UtcNow;
            var clicksAtHome = 0;
            await Ui.Until(() =>
            {
                if (until() || State.Finished) return true;
                // All White checkers are home when none is on the bar and no positive count is
                // left from index 7 on, since Skip(7) drops indices 0–6.
                var home = State.WhiteBar == 0 && State.Points.Skip(7).All(count => count <= 0);
                // Offers are answered before the idle check, because they can appear while it is
                // not the player's turn.
                if (Shown(view, "Accept double")) view.ButtonWith("Accept double").Press();
                else if (Shown(view, "Reject")) view.ButtonWith("Reject").Press();
                else if (!Idle) idleSince = DateTime.UtcNow;
                else if (board.CanRoll) Click(BoardAction(true));
                else if (board.LegalMoves.Count > 0 && (!home || !Option("Auto bear-off").Text().EndsWith("on") || DateTime.UtcNow - idleSince > TimeSpan.FromSeconds(3)))
                {
                    // Counts the clicks made at home, so they can be subtracted from the borne-off
                    // checkers at the end.
                    clicksAtHome += home ? 1 : 0;
                    // Prefers a move whose target is not 0; otherwise it falls back to the first
                    // legal move.
                    Click(Spot((board.LegalMoves.FirstOrDefault(move => move.To != 0) ?? board.LegalMoves[0]).From));
                }
                else if (board.CanContinue) Click(BoardAction(true));
                return false;
            }, "the game to go on", seconds);
            // For example, 15 checkers off after 4 clicks at home give 11 automatic bear-offs.
            AutomaticBearOffs = State.WhiteOff - clicksAtHome;
        }

        /// <summary>Resigns the game if it still runs, goes back to the lobby and closes the window.</summary>
        public async Task Close()
        {
            if (!State.Finished)
            {
                await Press("Resign");
                // The tests treat a Backgammon resignation as always accepted, so this ends the
                // game before returning to the lobby.
                await Press("Backgammon");
            }
            await Press("Back to lobby");
            // Qualified with the class name, because this instance method hides the static Close
            // of the outer class.
            await GameJobTests.Close(window);
        }

        public async Task ResignWhenTheBotTrails(string kind)
        {
            // Stops on the player's idle turn with every die used and Red's pip count above
            // White's, then offers the resignation.
            await Play(() => Idle && board.CanContinue && Pips(Side.Red) > Pips(Side.White));
            await Press("Resign");
            await Press(kind);
        }
    }
}
