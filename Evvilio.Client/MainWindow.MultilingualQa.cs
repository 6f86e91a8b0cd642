/*
 * Drives the window through scripted visual QA runs: it fixes the window size, creates a
 * timestamped "visual-qa" folder under the application directory, and then runs one scenario
 * chosen by the NINO65_QA_SCOPE environment variable. The lobby-header, match-picker, friend-form
 * and lobby-message scenarios check layout or behaviour and throw InvalidOperationException on the
 * first failed check. They save screenshots through CaptureQa, and each one closes the app by
 * clicking ExitConfirmButton. When the variable names none of them, every language is cycled
 * through the lobby, a test-bot game and the return to the lobby.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evvilio.Game;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window {
#pragma warning disable CS0618
    /// <summary>
    /// Only one branch runs per call, because each scope branch exits the window and returns before
    /// the default language loop.
    /// </summary>
    private async Task RunMultilingualVisualQa() {
        Width = 1280;
        Height = 854;
        // The pause lets the resize settle before ClientSize is read into qaSize.
        await Task.Delay(300);
        qaSize = ClientSize;
        // Folder names have one-second resolution, so two runs in the same second share a folder.
        qaFolder = Path.Combine(AppContext.BaseDirectory,
            "visual-qa", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(qaFolder);
        // Prefixes some capture names with three digits, so 1 gives "001".
        int sequence = 1;
        // An unset variable is null and matches none of the scopes, which leads to the default
        // loop at the end.
        if (Environment.GetEnvironmentVariable("NINO65_QA_SCOPE") == "interaction") {
            await RunInteractionVisualQa();
            ExitConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return;
        }
        if (Environment.GetEnvironmentVariable("NINO65_QA_SCOPE") == "lobby-header") {
            // Lowering MinWidth to 800 lets the 800-wide pass actually shrink the window.
            MinWidth = 800;
            foreach (double width in new double[] { 960, 800 }) {
                Width = width;
                foreach (string code in UiText.Codes) {
                    LanguageBox.SelectedIndex = Array.IndexOf(UiText.Codes, code);
                    // Checks the header twice for each width and language, once per lobby tab.
                    foreach (bool match in new[] { false, true }) {
                        SetLobbyTab(match, false);
                        // The widths below are explicit hard requirements; use
                        // the actual physical header instead of Avalonia's
                        // slightly larger desired-size estimates.
                        await Task.Delay(100);
                        qaSize = ClientSize;
                        // Only visible controls are compared, so hidden ones cannot fail the
                        // checks below.
                        Rect[] bounds = new Control[] {
                            SingleTabButton, MatchTabButton, StatusFilter,
                            LanguageBox, LobbyLogo
                        }.Where(control => control.IsVisible)
                            .Select(control => control.Bounds).ToArray();
                        // A default Rect means a control got no layout. The pair test compares
                        // each rect with every earlier one, so each pair is tested once: five
                        // visible controls give ten pairs.
                        if (bounds.Any(rect => rect == default) ||
                            bounds.SelectMany((rect, index) => bounds.Take(index)
                                .Select(other => rect.Intersects(other)))
                            .Any(overlap => overlap))
                            throw new InvalidOperationException(
                                $"Lobby header controls overlap or clip at {width} in {code}.");
                        // Only at 960 must every control lie within 2 pixels of both window edges;
                        // at 800 just the overlap test applies.
                        if (width == 960 && bounds.Any(rect =>
                            rect.X < 2 || rect.Right > Width - 2))
                            throw new InvalidOperationException(
                                $"Lobby header does not fit on one row at {width} in {code}.");
                        // Screenshots are limited to Hebrew and English, named like
                        // "960-he-match".
                        if (code is "he" or "en")
                            await CaptureQa($"{width}-{code}-{(match ? "match" : "single")}");
                    }
                }
            }
            ExitConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return;
        }
        if (Environment.GetEnvironmentVariable("NINO65_QA_SCOPE") == "match-picker") {
            MatchTabButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            foreach (string code in new[] { "he", "ru", "ja" }) {
                LanguageBox.SelectedIndex = Array.IndexOf(UiText.Codes, code);
                await Task.Delay(100);
                // Requires at least one available entry in match and at least one enabled button
                // among MatchRows' descendants after the language change.
                if (!match.Any(entry => entry.Status == "available") ||
                    !MatchRows.GetVisualDescendants().OfType<Button>().Any(button => button.IsEnabled))
                    throw new InvalidOperationException(
                        "Changing language disabled available match actions.");
                await CaptureQa($"{sequence++:000}-{code}-match-picker");
            }
            ExitConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return;
        }
        if (Environment.GetEnvironmentVariable("NINO65_QA_SCOPE") == "friend-form") {
            LanguageBox.SelectedIndex = Array.IndexOf(UiText.Codes, "he");
            Width = 960;
            SetLobbyTab(false, true);
            // Two synthetic rows replace renderedFriends, so the sort checks run on known names.
            renderedFriends = new[] {
                new FriendRow("test", "test-friend", "Test Friend 1",
                    "a.long.friend.address@example.test",
                    true, true, false, null, false, null),
                new FriendRow("test2", null, "Another Friend",
                    "+14155550100", false, false, false, null, false, null)
            };
            RenderFriendRows();
            // Ascending name order puts "Another Friend" first; clicking the first header button
            // must flip it so "Test Friend 1" leads.
            if (SortedFriends().First().Name != "Another Friend")
                throw new InvalidOperationException(
                    "Friend list is not initially sorted by name.");
            FriendHeaders.Children.OfType<Button>().First()
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (SortedFriends().First().Name != "Test Friend 1")
                throw new InvalidOperationException(
                    "Friend header did not reverse the name sort.");
            await Task.Delay(150);
            qaSize = ClientSize;
            // Stores the header's top edge in window coordinates, to check that showing a status
            // message does not move it.
            var anchor = FriendHeaders
                .TranslatePoint(new Point(0, 0), this)!.Value;
            double rowTop = anchor.Y;
            // A long Hebrew validation message is shown, then the header position and ClientSize
            // must match what was recorded before it.
            ShowFriendStatus(
                "יש להזין שם או כינוי באותיות באנגלית, בספרות או ברווחים.");
            await Task.Delay(120);
            anchor = FriendHeaders
                .TranslatePoint(new Point(0, 0), this)!.Value;
            if (anchor.Y != rowTop || ClientSize != qaSize)
                throw new InvalidOperationException(
                    "Friend validation shifted the layout.");
            foreach (string code in new[] { "he", "en", "ar" }) {
                LanguageBox.SelectedIndex = Array.IndexOf(UiText.Codes, code);
                await Task.Delay(120);
                qaSize = ClientSize;
                bool rtl = UiText.IsRtl(code);
                // Assumes the first friend row is a Border whose Child is a Grid; any other shape
                // throws InvalidCastException rather than the QA message.
                var cells = ((Grid)((Border)FriendRows.Children[0]).Child).Children;
                var name = (TextBlock)cells[0];
                var address = (TextBlock)cells[1];
                var alignment = rtl
                    ? TextAlignment.Right : TextAlignment.Left;
                // For a right-to-left language such as "ar", the name cell's centre must lie right
                // of the address cell's centre and its text must align right, while its
                // FlowDirection stays LeftToRight. Rows and headers must each keep four cells.
                if (name.Bounds.Center.X > address.Bounds.Center.X != rtl ||
                    name.TextAlignment != alignment ||
                    name.FlowDirection != FlowDirection.LeftToRight ||
                    cells.Count != 4 ||
                    FriendHeaders.Children.Count != 4)
                    throw new InvalidOperationException(
                        $"Friends layout did not follow {code}.");
                await CaptureQa($"friend-form-{code}");
            }
            // Returns to Hebrew on the match tab for the final screenshot and the QuickPlayButton
            // visibility check.
            LanguageBox.SelectedIndex = Array.IndexOf(UiText.Codes, "he");
            SetLobbyTab(true, false);
            await Task.Delay(150);
            await CaptureQa("series-search-he");
            if (!QuickPlayButton.IsVisible)
                throw new InvalidOperationException("Find a match is hidden.");
            ExitConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return;
        }
        if (Environment.GetEnvironmentVariable("NINO65_QA_SCOPE") == "lobby-message") {
            // Clears the blocked flag and shows the lobby, so neither state can hide the message
            // being tested.
            accountBlocked = false;
            LobbyRoot.IsVisible = true;
            // Two pages: "main" holds a heading, a "dice" image and a Continue button that shows
            // "next"; "next" holds only a Close button.
            var message = new LobbyMessage("synthetic", 1, "notice", null, "main", false,
                new Dictionary<string, string> {
                    ["main"] = "<h2>Survey</h2><img src=\"dice\"/><p>How was the <strong>game</strong>?</p>",
                    ["next"] = "<p>Thanks</p>"
                }, new Dictionary<string, MessageButton[]> {
                    ["main"] = new[] { new MessageButton("continue", "Continue", "show", "next", true) },
                    ["next"] = new[] { new MessageButton("close", "Close", "close", null, true) }
                });
            lobbyMessage = message;
            lobbyMessagePage = message.Start;
            // With GameHost visible the message must stay hidden, so it cannot cover an active
            // game.
            GameHost.IsVisible = true;
            RenderLobbyMessage();
            if (LobbyMessageOverlay.IsVisible)
                throw new InvalidOperationException("Message appeared during a game.");
            GameHost.IsVisible = false;
            RenderLobbyMessage();
            // Once the game is hidden, the overlay must show, the lobby behind it must be
            // disabled, and the img tag must have produced an Image control.
            if (!LobbyMessageOverlay.IsVisible || LobbyRoot.IsEnabled ||
                !LobbyMessageContent.Children.OfType<Avalonia.Controls.Image>().Any())
                throw new InvalidOperationException(
                    "Lobby message or its configured art did not render.");
            await Task.Delay(120);
            await CaptureQa("lobby-message");
            // Runs the Continue action directly; it must switch to page "next", which has exactly
            // one button.
            await RunLobbyMessageAction(message, message.Buttons["main"][0]);
            if (lobbyMessagePage != "next" ||
                LobbyMessageButtons.Children.Count != 1)
                throw new InvalidOperationException(
                    "Configured page transition did not render.");
            // Clearing the messages must hide the overlay and re-enable the lobby.
            ClearLobbyMessages();
            if (LobbyMessageOverlay.IsVisible || !LobbyRoot.IsEnabled)
                throw new InvalidOperationException("Lobby was not restored.");
            Console.WriteLine(
                "PASS lobby message rendering, page action and active game boundary");
            ExitConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return;
        }
        for (int i = 0; i < UiText.Codes.Length; ++i) {
            string code = UiText.Codes[i];
            LanguageBox.SelectedIndex = i;
            await Task.Delay(100);
            await CaptureQa($"{sequence++:000}-{code}-lobby");
            // testBotAction may be null; then no game starts and the GameView branch below is
            // skipped.
            testBotAction?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(750);
            // Game captures are named with the language code and the label supplied by the game
            // view.
            if (GameHost.Content is GameView game)
                await game.RunVisualQa(async label => await CaptureQa($"{code}-{label}"));
            await Task.Delay(200);
            await CaptureQa($"{sequence++:000}-{code}-lobby-returned");
        }
        // The exit screenshot uses languageCode, which at this point reflects the last language
        // selected in the loop.
        ExitOverlay.IsVisible = true;
        await CaptureQa($"{sequence++:000}-{languageCode}-exit-confirmation");
        ExitConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
#pragma warning restore CS0618
}
