/*
 * Drives two full client windows inside one headless Avalonia test process, both talking to the
 * same StandIn. Each Client loads its own copy of the client assembly in a separate load context,
 * so its static state is its own. It prepares a data folder with a bootstrap token and English as
 * the language, then opens the real MainWindow. Tests act only as a user would: finding controls
 * by name or text, pressing buttons, and sending mouse and keyboard input. Ui.Until polls until
 * each expected change shows on both windows. Client internals are read by member name through
 * Reflected.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Evvilio.Game;

namespace Evvilio.Tests;

/// <summary>Two real clients, each with its own account and data folder, meeting through the stand-in.</summary>
public class TwoClientTests
{
    /// <summary>Alice and Bob in the lobby, each ticked available and seeing the other.</summary>
    static async Task Meet(Client alice, Client bob)
    {
        await alice.Available();
        await bob.Available();
        // Both ticks must land before either lobby can list the other, so the wait covers both
        // rows.
        await Ui.Until(() => alice.Row("Bob") is not null && bob.Row("Alice") is not null, "each in the other's lobby");
    }

    /// <summary>Alice presses Play on Bob's row and sends the invitation from the clock choice.</summary>
    static async Task<Window> Invite(Client alice, Client bob)
    {
        // Waiting for an enabled Play button, not just a present one, keeps the press from going
        // to a disabled button.
        await Ui.Until(() => alice.Row("Bob")?.All<Button>().Any(b => b.Text() == "Play" && b.IsEffectivelyEnabled) == true, "Bob to be invitable");
        alice.Row("Bob")!.ButtonWith("Play").Press();
        await Ui.Until(() => alice.SheetButton("Send invitation") is not null, "the clock choice");
        alice.SheetButton("Send invitation")!.Press();
        await Ui.Until(() => alice.Waiting, "Alice's waiting dialog");
        await Ui.Until(() => bob.Dialog("Game invitation") is not null, "Bob's invitation dialog");
        // Bob's dialog is returned so the caller chooses accept or decline.
        return bob.Dialog("Game invitation")!;
    }

    [AvaloniaFact]
    public async Task One_invites_the_other_and_cancels()
    {
        using var server = new StandIn();
        using var alice = Client.Start(server, "Alice");
        using var bob = Client.Start(server, "Bob");
        await Meet(alice, bob);
        var invitation = await Invite(alice, bob);
        // The invitation names its sender.
        Assert.Contains(invitation.All<TextBlock>(), t => t.Text!.Contains("Alice"));
        alice.SheetButton("Cancel invitation")!.Press();
        await Ui.Until(() => bob.Dialog("Game invitation") is null, "Bob's dialog to close");
        await Ui.Until(() => !alice.Waiting, "Alice's waiting dialog to close");
        // After a cancel, neither window may show a game.
        Assert.False(alice.Named<ContentControl>("GameHost").IsVisible);
        Assert.False(bob.Named<ContentControl>("GameHost").IsVisible);
    }

    [AvaloniaFact]
    public async Task One_declines()
    {
        using var server = new StandIn();
        using var alice = Client.Start(server, "Alice");
        using var bob = Client.Start(server, "Bob");
        await Meet(alice, bob);
        var invitation = await Invite(alice, bob);
        invitation.ButtonWith("Decline").Press();
        await Ui.Until(() => bob.Dialog("Game invitation") is null, "Bob's dialog to close");
        await Ui.Until(() => !alice.Waiting, "Alice's waiting dialog to close");
        // Play enabled again on Bob's row means Alice is no longer engaged.
        await Ui.Until(() => alice.Row("Bob")!.ButtonWith("Play").IsEffectivelyEnabled, "Alice's lobby to be free again");
        Assert.False(alice.Named<ContentControl>("GameHost").IsVisible);
    }

    [AvaloniaFact]
    public async Task One_accepts_and_they_play_to_the_end_with_a_double_taken_and_a_rematch()
    {
        using var server = new StandIn();
        using var alice = Client.Start(server, "Alice");
        using var bob = Client.Start(server, "Bob");
        await Meet(alice, bob);
        (await Invite(alice, bob)).ButtonWith("Accept and play").Press();
        await Ui.Until(() => alice.Board is not null && bob.Board is not null, "the game on both windows");
        await Ui.Until(() => alice.OnTurn || bob.OnTurn, "the opening roll");
        // Each client sees itself as White (OnTurn requires Turn == White), so whichever is on
        // turn after the opening roll plays first.
        var (first, second) = alice.OnTurn ? (alice, bob) : (bob, alice);
        await first.PlayTurn();
        // The other sees the same board from his side: mirrored, colours swapped.
        await Ui.Until(() => Enumerable.Range(1, 24).All(p => second.State.Points[25 - p] == -first.State.Points[p]), "the moves on the other board");
        // Once first's clock for the opponent leaves 00:00, the second player's time has started
        // running.
        await Ui.Until(() => first.Game!.Get<TextBlock>("opponentTime").Text != "Game time 00:00", first.Name + "'s clock of the opponent's turn");

        // The second player doubles before his roll and the first takes it.
        await Ui.Until(() => second.Board!.Get<bool>("CanDouble"), second.Name + " able to double");
        // The click lands on the cube's drawn rectangle, as a user would double.
        second.ClickBoard("DoublingCubeRect");
        await Ui.Until(() => first.Game!.All<Button>().Any(b => b.Text() == "Accept double" && b.IsEffectivelyVisible), "the double offer");
        first.Game!.ButtonWith("Accept double").Press();
        // The taker sees himself as White and the doubler sees him as Red, so both views agree
        // that the taker owns the cube.
        await Ui.Until(() => second.State.CubeValue == 2 && first.State.CubeOwner == Side.White && second.State.CubeOwner == Side.Red, "the cube at 2 owned by the taker");
        await second.PlayTurn();

        // The first resigns a single game on his turn; the second accepts: the game ends.
        await Ui.Until(() => first.OnTurn && first.Game!.ButtonWith("Resign").IsEffectivelyEnabled, first.Name + "'s turn");
        first.Game!.ButtonWith("Resign").Press();
        first.Game!.ButtonWith("Single").Press();
        await Ui.Until(() => second.Game!.All<Button>().Any(b => b.Text() == "Accept" && b.IsEffectivelyVisible), "the resignation offer");
        second.Game!.ButtonWith("Accept").Press();
        await Ui.Until(() => first.State.Finished && second.State.Finished, "the game to end");
        // Each view calls itself White, so the resigner sees Red win and the winner sees White.
        // The points are single × cube 2 = 2.
        Assert.Equal(Side.Red, first.State.Winner);
        Assert.Equal(Side.White, second.State.Winner);
        Assert.Equal(2, second.State.GamePoints);

        // The winner asks for a rematch from the summary; the loser accepts it in the same view.
        var summary = second.Game!;
        await Ui.Until(() => summary.All<Button>().Any(b => b.Text() == "Next game" && b.IsEffectivelyVisible), "the summary");
        summary.ButtonWith("Next game").Press();
        await Ui.Until(() => first.Dialog("Game invitation") is not null, "the rematch invitation");
        var previous = first.Game;
        first.Dialog("Game invitation")!.ButtonWith("Accept and play").Press();
        await Ui.Until(() => !first.State.Finished && !second.State.Finished, "the rematch to start");
        Assert.Same(previous, first.Game);
        Assert.Same(summary, second.Game);
    }

    [AvaloniaFact]
    public async Task Quick_play_pairs_them()
    {
        using var server = new StandIn();
        using var alice = Client.Start(server, "Alice");
        using var bob = Client.Start(server, "Bob");
        await Meet(alice, bob);
        alice.Named<Button>("QuickPlayButton").Press();
        alice.SheetButton("Find an opponent")!.Press();
        await Ui.Until(() => alice.Waiting, "Alice waiting for an opponent");
        bob.Named<Button>("QuickPlayButton").Press();
        bob.SheetButton("Find an opponent")!.Press();
        // Pairing is shown by both windows holding the same game id.
        await Ui.Until(() => alice.GameId is { } game && game == bob.GameId, "one game on both windows");
    }

    [AvaloniaFact]
    public async Task One_publishes_a_series_and_the_other_joins_it()
    {
        using var server = new StandIn();
        using var alice = Client.Start(server, "Alice");
        using var bob = Client.Start(server, "Bob");
        await Meet(alice, bob);
        alice.Named<Button>("MatchTabButton").Press();
        alice.Named<Button>("AddSeriesButton").Press();
        alice.SheetButton("7 games")!.Press();
        alice.SheetButton("Publish series")!.Press();
        var own = alice.Named<StackPanel>("OpenSeriesRows");
        // One row appears for Alice's own series, and she can cancel it.
        await Ui.Until(() => own.Children.Count == 1, "Alice's series");
        Assert.True(own.ButtonWith("Cancel").IsEffectivelyEnabled);

        bob.Named<Button>("MatchTabButton").Press();
        var rows = bob.Named<StackPanel>("OpenSeriesRows");
        await Ui.Until(() => rows.All<TextBlock>().Any(t => t.Text == "Alice"), "Alice's series on Bob's match tab");
        // Choosing "7 games" is expected to appear as a 7-point series, which the match state
        // confirms through TargetPoints.
        Assert.Contains(rows.All<TextBlock>(), t => t.Text!.StartsWith("7 points"));
        rows.ButtonWith("Play").Press();
        await Ui.Until(() => alice.GameId is { } game && game == bob.GameId, "one match on both windows");
        Assert.Equal(7, alice.State.TargetPoints);
    }

    [AvaloniaFact]
    public async Task They_become_friends_one_invites_the_other_from_the_friends_tab_then_removes_him()
    {
        using var server = new StandIn();
        using var alice = Client.Start(server, "Alice");
        using var bob = Client.Start(server, "Bob");
        await Meet(alice, bob);
        // Bob adds Alice by her name and e-mail, checks and confirms; Alice accepts the request when it reaches her.
        bob.Named<Button>("FriendsTabButton").Press();
        // Typed through the keyboard, so the text box receives real text input.
        bob.Type(bob.Named<TextBox>("FriendNameBox"), "Alice");
        bob.Type(bob.Named<TextBox>("FriendContactBox"), "alice@players.evvilio.test");
        bob.Named<Button>("FriendSendButton").Press();
        // Sending first shows a confirmation of the contact, and only pressing confirm completes
        // the request.
        await Ui.Until(() => bob.Named<Control>("FriendConfirmationPanel").IsVisible, "the contact to confirm");
        Assert.Equal("Confirm the email address", bob.Named<TextBlock>("FriendConfirmationTitle").Text);
        bob.Named<Button>("FriendConfirmButton").Press();
        await Ui.Until(() => bob.Named<StackPanel>("FriendRows").All<TextBlock>().Any(t => t.Text == "Invited"), "Alice invited on Bob's friends tab");
        await Ui.Until(() => alice.SheetButton("Accept friend request") is not null, "the friend request");
        alice.SheetButton("Accept friend request")!.Press();

        alice.Named<Button>("FriendsTabButton").Press();
        var rows = alice.Named<StackPanel>("FriendRows");
        // Approved appears on Alice's side once she has accepted.
        await Ui.Until(() => rows.All<TextBlock>().Any(t => t.Text == "Approved"), "Bob approved on Alice's friends tab");
        rows.ButtonWith("Play").Press();
        alice.SheetButton("Single game")!.Press();
        alice.SheetButton("Send invitation")!.Press();
        await Ui.Until(() => bob.Dialog("Game invitation") is not null, "Bob's invitation dialog");
        bob.Dialog("Game invitation")!.ButtonWith("Decline").Press();
        await Ui.Until(() => !alice.Waiting, "Alice's waiting dialog to close");

        // Waiting until the lobby is free again before removing the friend.
        await Ui.Until(() => alice.Named<Button>("QuickPlayButton").IsEnabled, "Alice's lobby to be free again");
        // The ⊘ button on the friend's row opens the remove dialog.
        rows.ButtonWith("⊘").Press();
        await Ui.Until(() => alice.SheetButton("Remove friend") is not null, "the remove dialog");
        alice.SheetButton("Remove friend")!.Press();
        await Ui.Until(() => rows.Children.Count == 0, "Bob gone from Alice's friends");
    }
}

/// <summary>Members of a client's objects, reached by name: they belong to the client's own load context.</summary>
static class Reflected
{
    /// <summary>
    /// Non-public members are included, so private fields such as gameId and flatBoard can be
    /// reached.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Fields are tried before properties. A field whose value is null also falls through to a
    /// property lookup, and null comes back when neither exists.
    /// </summary>
    public static object? Member(this object target, string name) =>
        target.GetType().GetField(name, Any)?.GetValue(target) ?? target.GetType().GetProperty(name, Any)?.GetValue(target);

    /// <summary>
    /// For a value type such as bool, a missing member makes the cast throw; for reference types it
    /// yields null.
    /// </summary>
    public static T Get<T>(this object target, string name) => (T)target.Member(name)!;

    /// <summary>
    /// The name must pick out one method: GetMethod by name alone throws when overloads share it.
    /// </summary>
    public static object? Call(this object target, string name, params object?[] arguments) =>
        target.GetType().GetMethod(name, Any)!.Invoke(target, arguments);
}

/// <summary>
/// One client: its own copy of Evvilio.Client in its own load context (so its statics, the data
/// folder among them, are its own), its own data folder with the loopback bootstrap token, and its
/// real MainWindow. Avalonia and Evvilio.Game are shared with the test.
/// </summary>
sealed class Client : IDisposable
{
    /// <summary>
    /// A unique name per instance lets both clients' contexts coexist. Only Evvilio.Client is
    /// loaded from the path; returning null leaves every other assembly to the default context.
    /// </summary>
    sealed class Context(string path) : AssemblyLoadContext("evvilio-client-" + Guid.NewGuid().ToString("N"))
    {
        protected override Assembly? Load(AssemblyName name) => name.Name == "Evvilio.Client" ? LoadFromAssemblyPath(path) : null;
    }

    public required Window Window { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// Environment variables are process-wide, so they are set for each client just before its
    /// window is built. The session token variable is removed from the process environment.
    /// </summary>
    public static Client Start(StandIn server, string token)
    {
        Environment.SetEnvironmentVariable("EVVILIO_BASE_URL", server.Url);
        Environment.SetEnvironmentVariable("EVVILIO_WEBSITE_URL", server.Url);
        Environment.SetEnvironmentVariable("EVVILIO_SESSION_TOKEN", null);
        var data = ClientProcess.NewDataDirectory();
        Directory.CreateDirectory(Path.Combine(data, "auth"));
        // With $$ the single braces stay literal and {{token}} is interpolated: the token "Alice"
        // writes {"token":"Alice"}.
        File.WriteAllText(Path.Combine(data, "auth", "local-bootstrap.json"), $$"""{"token":"{{token}}"}""");
        File.WriteAllText(Path.Combine(data, "language.txt"), "en");
        // A fresh load of the same file the test references, kept apart from the copy in the
        // default context.
        var assembly = new Context(typeof(Evvilio.Client.MainWindow).Assembly.Location).LoadFromAssemblyName(new AssemblyName("Evvilio.Client"));
        var previous = Environment.GetEnvironmentVariable("EVVILIO_DATA_DIR");
        // The data folder is set only while the type initializers and MainWindow's constructor
        // run, then restored.
        Environment.SetEnvironmentVariable("EVVILIO_DATA_DIR", data);
        try
        {
            // Type initializers normally run lazily. Forcing them now makes them see this client's
            // data folder rather than whatever is set later, for example by the other client.
            foreach (var name in new[] { "ClientPaths", "UpdateService", "MainWindow" })
                RuntimeHelpers.RunClassConstructor(assembly.GetType("Evvilio.Client." + name, true)!.TypeHandle);
            var window = (Window)Activator.CreateInstance(assembly.GetType("Evvilio.Client.MainWindow", true)!)!;
            window.Show();
            // The name is the token, so it matches the "Alice" and "Bob" text the other client
            // shows.
            return new Client { Window = window, Name = token };
        }
        finally { Environment.SetEnvironmentVariable("EVVILIO_DATA_DIR", previous); }
    }

    public T Named<T>(string name) where T : Control => Window.Named<T>(name);

    /// <summary>The game view on the window, once a game is shown.</summary>
    public Control? Game => Named<ContentControl>("GameHost") is { IsVisible: true, Content: Control game } ? game : null;

    /// <summary>
    /// A private field read by name, since the game view's type belongs to the client's context.
    /// </summary>
    public string? GameId => Game?.Get<string?>("gameId");

    /// <summary>
    /// Matched by type name, because BoardControl from the client's context cannot be named
    /// statically.
    /// </summary>
    public Control? Board => Game?.All<Control>().FirstOrDefault(control => control.GetType().Name == "BoardControl");

    public GameState State => Board!.Get<GameState>("State");

    /// <summary>
    /// A client is on turn when its board is idle, the game is unfinished and it is White's turn,
    /// and there is either a roll or a legal move to make.
    /// </summary>
    public bool OnTurn => Board is { } board && !board.Get<bool>("IsBusy") && board.Get<GameState>("State") is { Finished: false, Turn: Side.White } &&
        (board.Get<bool>("CanRoll") || board.Get<IReadOnlyList<Move>>("LegalMoves").Count > 0);

    /// <summary>A real click on the board where one of its own geometry methods places a part of its drawn image.</summary>
    public void ClickBoard(string method, params object[] arguments)
    {
        var board = Board!;
        // The board's own geometry is computed against the destination of its drawn image, which
        // is passed first to the chosen method.
        var image = board.Call("ImageDestination", board.Member("flatBoard"));
        // A method may return a Rect, whose centre is used, or a Point.
        var at = board.Call(method, [image, .. arguments]) switch { Rect rect => rect.Center, var spot => (Point)spot! };
        // Board coordinates are converted to window coordinates for the mouse events.
        var point = board.TranslatePoint(at, Window)!.Value;
        Window.MouseDown(point, MouseButton.Left);
        Window.MouseUp(point, MouseButton.Left);
    }

    /// <summary>Rolls if the dice are not rolled yet, taps a legal checker until none is left, then continues.</summary>
    public async Task PlayTurn()
    {
        await Ui.Until(() => OnTurn, Name + "'s turn");
        var board = Board!;
        bool Ready() => !board.Get<bool>("IsBusy");
        if (board.Get<bool>("CanRoll"))
        {
            ClickBoard("BoardActionRect", true);
            // After the roll the board must be idle and no longer offer a roll.
            await Ui.Until(() => Ready() && !board.Get<bool>("CanRoll"), Name + "'s roll");
        }
        while (State is { Finished: false, Turn: Side.White })
        {
            // The turn may pass during the wait, so either condition ends it.
            await Ui.Until(() => Ready() || State.Turn != Side.White, Name + "'s board");
            var moves = board.Get<IReadOnlyList<Move>>("LegalMoves");
            // The turn is checked again after reading the moves, in case it passed meanwhile.
            if (State.Turn != Side.White) break;
            if (moves.Count > 0)
            {
                var before = State;
                ClickBoard("LocationCenter", before, moves[0].From, Side.White, true);
                // A move is detected by State becoming a different object, followed by the board
                // going idle.
                await Ui.Until(() => !ReferenceEquals(before, State) && Ready(), Name + "'s move from " + moves[0].From);
            }
            else if (board.Get<bool>("CanContinue"))
            {
                ClickBoard("BoardActionRect", true);
                await Ui.Until(() => State.Turn != Side.White, Name + "'s turn to end");
            }
            else await Task.Delay(50);
        }
    }

    /// <summary>Ticks the single-game invitation box once the profile has loaded, as a user would.</summary>
    public async Task Available()
    {
        var box = Named<CheckBox>("SingleInvitationBox");
        // The preferences panel is enabled only once the profile has loaded; ticking before that
        // is not awaited.
        await Ui.Until(() => Named<StackPanel>("InvitationPreferences").IsEffectivelyEnabled, Name + "'s availability to load");
        // A real click, so the client's own handler changes IsChecked.
        Click(box);
        await Ui.Until(() => box.IsChecked == true, Name + "'s availability");
    }

    /// <summary>Types into the box through the keyboard.</summary>
    public void Type(TextBox box, string text)
    {
        box.Focus();
        // The text goes to whichever control has focus, hence the Focus call first.
        Window.KeyTextInput(text);
    }

    /// <summary>A button of the embedded dialog: the window's last layer, so the last such button.</summary>
    public Button? SheetButton(string text) => Window.All<Button>().LastOrDefault(b => b.IsEffectivelyVisible && b.Text() == text);

    /// <summary>Whether the sheet waiting for the reply to an outgoing invitation is shown.</summary>
    public bool Waiting => Window.All<TextBlock>().Any(t => t.Text == "Waiting for a reply from");

    /// <summary>The open dialog window of this client with that title.</summary>
    public Window? Dialog(string title) => Window.OwnedWindows.FirstOrDefault(w => w.Title == title && w.IsVisible);

    /// <summary>The row naming the player on the single-game tab.</summary>
    public Control? Row(string player) =>
        Named<StackPanel>("SingleRows").Children.FirstOrDefault(row => row.All<TextBlock>().Any(text => text.Text == player));

    /// <summary>A real mouse click in the middle of the control.</summary>
    public static void Click(Control control)
    {
        var top = (Window)TopLevel.GetTopLevel(control)!;
        // The control's centre is translated into its top-level window's coordinates before the
        // mouse events are sent.
        var center = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(center, MouseButton.Left);
        top.MouseUp(center, MouseButton.Left);
    }

    /// <summary>Closes the window, first putting away a game that would keep it open.</summary>
    public void Dispose()
    {
        (Game as IDisposable)?.Dispose();
        // Game was read just before this step, because once GameHost is hidden Game returns null.
        Named<ContentControl>("GameHost").IsVisible = false;
        Window.Close();
    }
}
