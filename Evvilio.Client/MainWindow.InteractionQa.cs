/*
 * Runs a scripted interaction check over the lobby UI, first in Hebrew and then in English. It
 * drives controls with synthetic hover, key and click events and asserts colors, visibility and
 * state through Check. Each pass visits the lobby tabs, both pickers, the pace picker, the friends
 * list and its removal dialog, the account panel, a two-page notice and the exit overlay, calling
 * CheckButtons on each surface. After each surface opens, Escape must close only the innermost
 * layer and never confirm it. Fields such as qaSize, renderedFriends and lobbyMessage are
 * overwritten with fixture values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Evvilio.Game;
using Evvilio.Update;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Input;
using Color = Avalonia.Media.Color;
using Colors = Avalonia.Media.Colors;
using Brushes = Avalonia.Media.Brushes;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private async Task RunInteractionVisualQa()
    {
        var languages = new[] { "he", "en" };
        for (var index = 0; index < languages.Length; index++)
        {
            var language = languages[index];
            LanguageBox.SelectedIndex = Array.IndexOf(UiText.Codes, language);
            // The Hebrew pass uses a narrower 960 width and the English pass 1280, so two layouts
            // are exercised.
            Width = language == "he" ? 960 : 1280;
            // The short delay lets the resize take effect before ClientSize is stored in qaSize.
            await Task.Delay(150);
            qaSize = ClientSize;
            // Resets blocking, tab and invitation state so each language pass starts from the same
            // lobby.
            accountBlocked = false;
            SetLobbyTab(false, false);
            InvitationPreferences.IsEnabled = true;
            SingleInvitationBox.IsChecked = MatchInvitationBox.IsChecked = true;
            await CheckButtons($"{language}-single", LobbyRoot);
            foreach (var control in new ComboBox[] { LanguageBox, StatusFilter })
            {
                SetQaHover(control, true);
                // Single throws unless the template has exactly one Border named Background, which
                // aborts the run.
                var surface = control.GetVisualDescendants().OfType<Border>().Single(part => part.Name == "Background").Background as ISolidColorBrush;
                Check(surface is not null && surface.Color == Color.Parse("#513B2C"), "A lobby picker did not keep its dark hover surface.");
                await CaptureQa($"{language}-{control.Name}-hover");
                control.Focus(NavigationMethod.Unspecified);
                // F4 is raised on the focused picker to open its dropdown from the keyboard rather
                // than by pointer.
                control.RaiseEvent(new KeyEventArgs
                {
                    RoutedEvent = InputElement.KeyDownEvent,
                    Key = Key.F4
                });
                await CaptureQa($"{language}-{control.Name}-open");
                Check(control.IsDropDownOpen, "The picker did not open.");
                var selectedForeground = ((ComboBoxItem)control.SelectedItem!)
                    .GetVisualDescendants().OfType<ContentPresenter>().First().Foreground as ISolidColorBrush;
                Check(selectedForeground is not null && selectedForeground.Color == Color.Parse("#FFF5DE"), "The selected list item lost its readable foreground.");
                Escape();
                // Escape must close the dropdown without falling through to the exit overlay.
                Check(!control.IsDropDownOpen && !ExitOverlay.IsVisible, "Escape did not close only the picker.");
                SetQaHover(control, false);
            }
            SetLobbyTab(true, false);
            await CheckButtons($"{language}-match", LobbyRoot);
            // The pace picker task stays pending until after Escape. A null result with
            // embeddedDialogEscape cleared means it was dismissed, not submitted.
            var clock = ChooseClock(T("מצא לי משחק", "Find me a game"), 5, true, false, true);
            // The last child of the root panel is taken to be the pace picker that was just added.
            await CheckButtons($"{language}-pace", ((Panel)Content!).Children.Last());
            Escape();
            Check((await clock) is null && embeddedDialogEscape is null, "Escape submitted the pace picker.");
            SetLobbyTab(false, true);
            // Two fixture rows replace the rendered friends so the friends tab shows known
            // content.
            renderedFriends = new FriendRow[]
            {
                new("test", "test-friend", "Test Friend", "", true, true, false),
                new("offline", "offline-friend", "Offline Friend", "", true, false, false)
            };
            RenderFriendRows();
            await CheckButtons($"{language}-friends", LobbyRoot);
            // The confirm action throws, so a removal confirmed by Escape counts as a failure.
            var removal = ShowFriendDialog(null, "Test Friend", T("להסיר מרשימת החברים?", "Remove from your friends list?"),
                T("הסרה", "Remove"), () => throw new InvalidOperationException("Escape confirmed removal."));
            var dialog = (Border)((Panel)Content!).Children.Last();
            Check(Equals(dialog.Background, Brushes.Transparent), "Routine dialog dimmed the lobby.");
            await CheckButtons($"{language}-remove-friend", dialog);
            Escape();
            await removal;
            AccountEmailText.Text = "account@example.test";
            AccountOverlay.IsVisible = true;
            // Disabling the lobby mimics the modal state that Escape is expected to undo.
            LobbyRoot.IsEnabled = false;
            await CheckButtons($"{language}-account", AccountOverlay);
            Escape();
            Check(!AccountOverlay.IsVisible && LobbyRoot.IsEnabled,
                "Escape did not restore the account panel's parent.");
            // The fixture notice has a main page whose button shows details and a details page
            // whose button returns to main.
            lobbyMessage = new LobbyMessage("qa", 1, "notice", null, "main", false, new Dictionary<string, string>
            {
                ["main"] = "<p>Test notice</p>",
                ["details"] = "<p>Notice details</p>"
            }, new Dictionary<string, MessageButton[]>
            {
                ["main"] = [new("details", "Details", "show", "details", true)],
                ["details"] = [new("back", "Back", "show", "main", false)]
            });
            lobbyMessagePage = lobbyMessage.Start;
            RenderLobbyMessage();
            Check(Equals(LobbyMessageOverlay.Background, Brushes.Transparent), "Routine lobby notice dimmed its parent.");
            await CheckButtons($"{language}-notice", LobbyMessageOverlay);
            var detailsButton = LobbyMessageButtons.Children.OfType<Button>().Single();
            detailsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(lobbyMessagePage == "details", "Click did not open the message details.");
            // Escape on the details page should step back one page and leave the overlay open.
            Escape();
            Check(lobbyMessagePage == "main" && LobbyMessageOverlay.IsVisible,
                "Escape did not return to the parent message.");
            ClearLobbyMessages();
            ExitOverlay.IsVisible = true;
            await CheckButtons($"{language}-exit", ExitOverlay);
            Escape();
            Check(!ExitOverlay.IsVisible, "Escape confirmed exit.");
        }
    }
}
