/*
 * Drives the real MainWindow on the headless platform against a fresh StandIn server for each
 * test. Use sets the process environment, Show creates the window, and Ui.Until pumps the
 * dispatcher until the lobby has loaded. The tests then press buttons, flip toggles and read
 * TextBlock texts as a user would. An HttpClient carrying the same bearer token checks what the
 * server recorded. Every window shares TestApp's data folder, so a test that writes files there
 * deletes them in finally, and each window is closed in finally.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Evvilio.Client;

namespace Evvilio.Tests;

/// <summary>The lobby jobs of issue 6, driven through the real MainWindow against the server stand-in.</summary>
public class LobbyJobTests
{
    static MainWindow Show()
    {
        var window = new MainWindow();
        window.Show();
        // The language selection is fixed at index 1 on every window, because the captions the
        // tests look for depend on the language.
        window.Named<ComboBox>("LanguageBox").SelectedIndex = 1;
        return window;
    }

    static async Task<MainWindow> OpenLobby(StandIn server, string token)
    {
        server.Use(token);
        var window = Show();
        // Twenty or more single-game rows means the bot list has arrived; MyNameText equal to the
        // token means the profile of the account named by that token has loaded.
        await Ui.Until(() => window.Named<StackPanel>("SingleRows").Children.Count >= 20, "the bots in the lobby");
        await Ui.Until(() => window.Named<TextBlock>("MyNameText").Text == token, "the own profile");
        return window;
    }

    /// <summary>
    /// Adds six hex digits of a new GUID, e.g. "lobby" + "3f9a1c" gives "lobby3f9a1c", so each test
    /// signs in as a fresh account.
    /// </summary>
    static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// TextBlock texts in visual order, with null read as ""; rows are matched on whole texts, not
    /// substrings.
    /// </summary>
    static string[] Texts(Control root) => root.All<TextBlock>().Select(block => block.Text ?? "").ToArray();

    /// <summary>
    /// Unlike ButtonWith, this also requires the button to be enabled and never throws, so it can
    /// serve as a wait condition.
    /// </summary>
    static bool Shown(Control root, string text) => root.All<Button>().Any(b => b.IsEffectivelyVisible && b.IsEffectivelyEnabled && b.Text().Contains(text));

    /// <summary>
    /// A row's rating is the TextBlock in grid column 2; int.Parse throws if that cell is missing
    /// or is not a number.
    /// </summary>
    static int Rating(Control row) => int.Parse(row.All<TextBlock>().First(block => Grid.GetColumn(block) == 2).Text!);

    static void Toggle(ToggleButton box)
    {
        // Sets the new state itself, then raises Click so Click handlers see the flipped value, as
        // after a user's click.
        box.IsChecked = !box.IsChecked;
        box.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// Relative paths such as "api/local/profile" resolve against BaseAddress; the caller disposes
    /// the client.
    /// </summary>
    static HttpClient Api(StandIn server, string token) => new()
    {
        BaseAddress = new Uri(server.Url),
        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
    };

    /// <summary>Invites a bot from its single-game row and waits for the game view.</summary>
    static async Task<GameView> PlayBot(MainWindow window, string bot)
    {
        // Picks the row with a TextBlock whose whole text equals the bot's name; First throws if
        // the bot is not listed.
        window.Named<StackPanel>("SingleRows").Children.First(row => Texts(row).Contains(bot)).ButtonWith("Play").Press();
        await Ui.Until(() => Shown(window, "Send invitation"), "the pace dialog");
        window.ButtonWith("Send invitation").Press();
        var host = window.Named<ContentControl>("GameHost");
        // The game counts as open once GameHost is visible and holds a GameView.
        await Ui.Until(() => host.IsVisible && host.Content is GameView, "the game");
        return (GameView)host.Content!;
    }

    [AvaloniaFact]
    public async Task Sign_in_pairs_the_device_over_https_shows_the_account_email_and_signs_out()
    {
        // The device token travels to HTTPS destinations only, so the stand-in serves HTTPS with the
        // publisher's local certificate, whose CA this user's store trusts for the test's length.
        var certificates = Directory.CreateTempSubdirectory("evvilio-cert-").FullName;
        // The publisher's certificate command writes server.pfx and ca.pem into the temporary
        // folder; its exit code is not checked.
        using var publisher = Process.Start("dotnet", [Repo.Output("stubs/Evvilio.ReleasePublisher", "Evvilio.ReleasePublisher.dll"), "certificate", certificates]);
        await publisher.WaitForExitAsync();
        var httpsPort = StandIn.FreePort();
        // The server keeps its HTTP port for the readiness check and adds HTTPS on httpsPort with
        // the made certificate.
        using var server = new StandIn("--https-port", httpsPort.ToString(), "--certificate", Path.Combine(certificates, "server.pfx"));
        using var authority = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(certificates, "ca.pem")));
        // The CurrentUser root store belongs to the whole user account, so finally removes the CA
        // again even when an assertion fails.
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(authority);
        // Both files live in the shared data folder and are deleted in finally, so later tests in
        // this process find neither.
        var required = Path.Combine(TestApp.DataDirectory, "account-required");
        var tokenFile = Path.Combine(TestApp.DataDirectory, "device-token.txt");
        // Use sets all three variables; the next lines swap both URLs for the HTTPS port and
        // remove the session token, so the client has no account until it pairs.
        server.Use("");
        Environment.SetEnvironmentVariable("EVVILIO_BASE_URL", $"https://127.0.0.1:{httpsPort}");
        Environment.SetEnvironmentVariable("EVVILIO_WEBSITE_URL", $"https://127.0.0.1:{httpsPort}");
        Environment.SetEnvironmentVariable("EVVILIO_SESSION_TOKEN", null);
        File.WriteAllText(required, "");
        var window = Show();
        try
        {
            var login = window.Named<Control>("LoginOverlay");
            // The bot rows load behind the overlay before the sign-in shows.
            await Ui.Until(() => window.Named<StackPanel>("SingleRows").Children.Count >= 20, "the bots behind the sign-in");
            await Ui.Until(() => login.IsVisible, "the sign-in");
            Assert.Equal("Connect your account", window.Named<TextBlock>("MyNameText").Text);

            window.Named<Button>("LoginButton").Press();
            // Pairing can take longer, so this wait is stretched to 30 seconds.
            await Ui.Until(() => !login.IsVisible, "the pairing", 30);
            var name = window.Named<TextBlock>("MyNameText").Text!;
            Assert.StartsWith("Player", name);
            // Pairing leaves the device token in device-token.txt; the test keeps it for the API
            // call after sign-out.
            var token = File.ReadAllText(tokenFile);
            Assert.StartsWith("g65.", token);

            window.Named<Button>("AccountButton").Press();
            // The e-mail is the display name in lowercase plus the test domain, e.g. "PlayerAb"
            // must show as "playerab" followed by that domain.
            await Ui.Until(() => window.Named<SelectableTextBlock>("AccountEmailText").Text == name.ToLowerInvariant() + "@players.evvilio.test", "the account e-mail");
            window.Named<Button>("AccountSignOutButton").Press();
            await Ui.Until(() => login.IsVisible && !window.Named<Control>("AccountOverlay").IsVisible, "the sign-in again");
            Assert.False(File.Exists(tokenFile));
            using var api = Api(server, token);
            // The token kept from before sign-out now gets 401, so signing out revoked it on the
            // server and did not only delete the file.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.GetAsync("api/local/profile")).StatusCode);
        }
        finally
        {
            // The window is closed before its files and the CA are removed.
            window.Close();
            File.Delete(required);
            File.Delete(tokenFile);
            store.Remove(authority);
            Directory.Delete(certificates, true);
        }
    }

    [AvaloniaFact]
    public async Task The_lobby_lists_the_bots_in_tabs_sorts_filters_and_shows_the_profile_and_a_finished_game()
    {
        using var server = new StandIn();
        var window = await OpenLobby(server, NewName("lobby"));
        try
        {
            var singleRows = window.Named<StackPanel>("SingleRows");
            // A fresh account starts at rating 500 with the rank caption shown.
            Assert.Equal("Rating 500", window.Named<TextBlock>("MyRatingText").Text);
            Assert.Equal("Casual Player", window.Named<TextBlock>("MyRankText").Text);
            // Counts rows that hold the status word as a whole text, so the header counts must
            // match the rows, e.g. 12 Available rows expect "● 12 available".
            var listed = (string status) => singleRows.Children.Count(row => Texts(row).Contains(status));
            Assert.Equal($"● {listed("Available")} available", window.Named<TextBlock>("AvailableCountText").Text);
            Assert.Equal($"◆ 0 active  •  {listed("Private")} private", window.Named<TextBlock>("ActiveCountText").Text);

            // The first press sorts ratings ascending and the second reverses them; each order is
            // checked against the ratings parsed from the rows.
            window.Named<Button>("SingleRatingHeader").Press();
            var ratings = singleRows.Children.Select(Rating).ToArray();
            Assert.Equal(ratings.Order(), ratings);
            window.Named<Button>("SingleRatingHeader").Press();
            ratings = singleRows.Children.Select(Rating).ToArray();
            Assert.Equal(ratings.OrderDescending(), ratings);

            // Filter index 3 leaves only Private rows, and a name sort afterwards must keep the
            // filter; index 0 restores the full list for the bot lookup below.
            window.Named<ComboBox>("StatusFilter").SelectedIndex = 3;
            Assert.All(singleRows.Children, row => Assert.Contains("Private", Texts(row)));
            window.Named<Button>("SingleNameHeader").Press();
            Assert.All(singleRows.Children, row => Assert.Contains("Private", Texts(row)));
            window.Named<ComboBox>("StatusFilter").SelectedIndex = 0;

            // Zerko9 is listed for matches and MaviTilki is not, so each tab has its own bot list;
            // the friends tab hides the status filter.
            window.Named<Button>("MatchTabButton").Press();
            Assert.True(window.Named<Control>("MatchTabContent").IsVisible);
            Assert.Contains(window.Named<StackPanel>("MatchRows").Children, row => Texts(row).Contains("Zerko9"));
            Assert.DoesNotContain(window.Named<StackPanel>("MatchRows").Children, row => Texts(row).Contains("MaviTilki"));
            window.Named<Button>("FriendsTabButton").Press();
            Assert.True(window.Named<Control>("FriendsTabContent").IsVisible);
            Assert.False(window.Named<Control>("StatusFilter").IsVisible);
            window.Named<Button>("SingleTabButton").Press();

            // A single game against a bot, resigned at once as a backgammon, lands in the recent games.
            var game = await PlayBot(window, "MaviTilki");
            // Pressed until the choices show: a press early in the opening does not always open them.
            await Ui.Until(() =>
            {
                // Each poll presses Resign if it is visible and enabled, then looks for the
                // Backgammon choice, so repeated presses are harmless until the choices open.
                if (game.All<Button>().FirstOrDefault(b => b.IsEffectivelyVisible && b.IsEffectivelyEnabled && b.Text() == "Resign") is { } resign) resign.Press();
                return Shown(game, "Backgammon");
            }, "the resignation choices");
            game.ButtonWith("Backgammon").Press();
            await Ui.Until(() => Shown(game, "Back to lobby"), "the summary");
            game.ButtonWith("Back to lobby").Press();
            await Ui.Until(() => !window.Named<Control>("GameHost").IsVisible, "the lobby again");
            var recent = window.Named<StackPanel>("RecentGames");
            // The recent list may update after the lobby is back, so it gets 30 seconds to show
            // exactly one game against MaviTilki.
            await Ui.Until(() => recent.Children.Count == 1 && Texts(recent.Children[0]).Contains("MaviTilki"), "the game in the recent games", 30);
            // Some text in that row starts with '-', a negative value for the lost game.
            Assert.Contains(Texts(recent.Children[0]), text => text.StartsWith('-'));
            // The rating caption has to move away from its starting value once the game is scored.
            await Ui.Until(() => window.Named<TextBlock>("MyRatingText").Text != "Rating 500", "the new rating");
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task Invitation_availability_is_saved_and_read_back_through_the_profile()
    {
        using var server = new StandIn();
        var token = NewName("avail");
        var window = await OpenLobby(server, token);
        try
        {
            var single = window.Named<CheckBox>("SingleInvitationBox");
            var match = window.Named<CheckBox>("MatchInvitationBox");
            using var api = Api(server, token);
            // The toggle is pressed only after the preferences panel becomes enabled.
            await Ui.Until(() => window.Named<Control>("InvitationPreferences").IsEnabled, "the availability");
            Toggle(single);
            JsonElement invitations = default;
            // Each pass reads the server's profile, blocking on Result, until single is true; the
            // last JSON read stays in invitations for the match check.
            await Ui.Until(() =>
            {
                invitations = api.GetFromJsonAsync<JsonElement>("api/local/profile").Result.GetProperty("invitations");
                return invitations.GetProperty("single").GetBoolean();
            }, "the saved availability");
            // Only single was toggled, so match is still false.
            Assert.False(invitations.GetProperty("match").GetBoolean());

            // Another window of the account makes it match only: the lobby shows it from its profile.
            await api.PutAsJsonAsync("api/presence/preferences", new { single = false, match = true });
            // The lobby picks the change up from the profile and sets both boxes.
            await Ui.Until(() => single.IsChecked == false && match.IsChecked == true, "the availability read back");
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task Five_idle_minutes_show_the_away_screen_and_return_resumes_the_lobby()
    {
        using var server = new StandIn();
        var window = await OpenLobby(server, NewName("away"));
        try
        {
            // Reflection writes the private lastLobbyInput field as TickCount64 minus 300 000 ms,
            // five minutes before now; GetField returns null if the field is absent, and the
            // null-forgiving call then throws NullReferenceException.
            var away = window.Named<Control>("AwayOverlay");
            // The away clock is monotonic time of the last input; it is set back five minutes as the
            // window's own away fixture (VerifyAwayNetwork) does, and the lobby timer notices it.
            typeof(MainWindow).GetField("lastLobbyInput", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(window, Environment.TickCount64 - (long)TimeSpan.FromMinutes(5).TotalMilliseconds);
            await Ui.Until(() => away.IsVisible, "the away screen");
            // The away screen disables the lobby beneath it.
            Assert.False(window.Named<Control>("LobbyRoot").IsEnabled);

            window.Named<Button>("ReturnFromAwayButton").Press();
            await Ui.Until(() => !away.IsVisible && window.Named<Control>("LobbyRoot").IsEnabled, "the lobby again");
            // The return restarted the idle clock, so the next timer ticks keep the lobby.
            await Task.Delay(2000);
            Assert.False(away.IsVisible);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task A_lobby_message_is_shown_paged_and_answered()
    {
        // The message file lives in its own temporary folder and reaches the server through
        // --messages.
        var messages = Path.Combine(Directory.CreateTempSubdirectory("evvilio-messages-").FullName, "messages.json");
        // Start names the first page; a "show" button switches to the page named by Value, and a
        // "reply" button answers, so Rules, Back, Got it walks main, rules, main and then replies.
        File.WriteAllText(messages, """
            {"Id": "welcome", "Revision": 2, "Mode": "notice", "MinimumVersion": "", "Start": "main", "AutoUpdate": false,
             "Pages": {"main": "Welcome to the club", "rules": "Matches are played to 3, 5 or 7 points"},
             "Buttons": {"main": [{"Id": "more", "Label": "Rules", "Action": "show", "Value": "rules", "Primary": false},
                                  {"Id": "ok", "Label": "Got it", "Action": "reply", "Value": "", "Primary": true}],
                         "rules": [{"Id": "back", "Label": "Back", "Action": "show", "Value": "main", "Primary": false}]}}
            """);
        using var server = new StandIn("--messages", messages);
        var token = NewName("message");
        var window = await OpenLobby(server, token);
        try
        {
            var overlay = window.Named<Control>("LobbyMessageOverlay");
            var content = window.Named<StackPanel>("LobbyMessageContent");
            await Ui.Until(() => overlay.IsVisible && Texts(content).Contains("Welcome to the club"), "the message");
            window.ButtonWith("Rules").Press();
            // There is no wait after Rules, so the page switch must happen during the click
            // itself.
            Assert.Contains("Matches are played to 3, 5 or 7 points", Texts(content));
            window.ButtonWith("Back").Press();
            window.ButtonWith("Got it").Press();
            await Ui.Until(() => !overlay.IsVisible, "the message answered");
            // A poll already under way when it was answered must not bring it back.
            await Task.Delay(1500);
            Assert.False(overlay.IsVisible);
            using var api = Api(server, token);
            // Once the reply is in, the server has nothing more for this account and answers 204
            // No Content.
            Assert.Equal(HttpStatusCode.NoContent, (await api.GetAsync("api/device/lobby-messages?lang=en")).StatusCode);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task A_development_account_pauses_the_game_captures_the_board_and_lets_the_automated_player_move()
    {
        var token = NewName("dev");
        // Passing the token with --development marks that account for the development features.
        using var server = new StandIn("--development", token);
        var window = await OpenLobby(server, token);
        try
        {
            var game = await PlayBot(window, "MaviTilki");
            // The human's card comes last in the header.
            var human = () => Texts(game).LastOrDefault(text => text.EndsWith("pips remaining"));
            // The header cards and the Development button are both awaited before it is pressed.
            await Ui.Until(() => human() is not null && Shown(game, "Development"), "the game and its development button");
            game.ButtonWith("Development").Press();
            await Ui.Until(() => Shown(game, "Capture"), "the development panel");
            game.ButtonWith("Capture").Press();
            // Capture must already have written a layout-*.png into the shared data folder, since
            // this check does not wait; the pixels come from TestApp's Skia drawing.
            Assert.NotEmpty(Directory.GetFiles(TestApp.DataDirectory, "layout-*.png"));

            // The human's pip text is recorded, so a change in it shows that the automated player
            // moved.
            var start = human();
            // Single throws unless exactly one toggle mentions the automated player.
            Toggle(game.All<ToggleButton>().Single(b => b.Text().Contains("Automated test player")));
            await Ui.Until(() => human() != start, "the automated player's move", 30);
        }
        finally { window.Close(); }
    }
}
