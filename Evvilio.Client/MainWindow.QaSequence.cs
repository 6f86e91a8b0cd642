/*
 * Runs a scripted visual pass over the window and also saves the friend-availability setting to
 * the server. The QA pass switches languages, hovers and clicks tabs, sort headers and actions,
 * and hands off to the game view's own pass. It then calls Close and works the ExitCancel and
 * ExitConfirm buttons, saving a named capture through CaptureQa after each step. The availability
 * save blocks overlapping saves, and it uses accountGeneration to ignore results that arrive after
 * the account has changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;
using System.Buffers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private async Task RunQaSequenceAsync()
    {
        // qaSize holds the client size read after this pause.
        await Task.Delay(300);
        qaSize = ClientSize;
        // Each run gets its own folder named after the local time to the second, so two runs in
        // the same second share a folder.
        qaFolder = Path.Combine(AppContext.BaseDirectory, "visual-qa", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(qaFolder);
        // Gives captures a running two-digit prefix. With three language codes, the lobby shots
        // are 01 to 03 and the header hover shot is 04.
        var index = 1;
        foreach (var currentIndex in Enumerable.Range(0, UiText.Codes.Length))
        {
            // Each language is selected by position, and its code goes into the capture name.
            LanguageBox.SelectedIndex = currentIndex;
            await Task.Delay(80);
            await CaptureQa($"{index++:00}-lobby-{UiText.Codes[currentIndex]}");
        }
        // Returns to the first language before the remaining captures.
        LanguageBox.SelectedIndex = 0;
        SetQaHover(SingleNameHeader, true);
        await CaptureQa($"{index++:00}-hover-sort-header");
        SetQaHover(SingleNameHeader, false);
        // When testBotAction is null the hover capture is skipped, so later numbers shift down by
        // one.
        if (testBotAction is not null)
        {
            SetQaHover(testBotAction, true);
            await CaptureQa($"{index++:00}-hover-player-action");
            SetQaHover(testBotAction, false);
        }
        SetQaHover(MatchTabButton, true);
        await CaptureQa($"{index++:00}-hover-tab");
        SetQaHover(MatchTabButton, false);
        foreach (var header in new[] { SingleNameHeader, SingleOpponentHeader, SingleRatingHeader, SingleStatusHeader, SingleViewersHeader, SingleActionHeader })
        {
            // Raising ClickEvent runs the header's Click handlers. The capture name uses the
            // header's Tag.
            header.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await CaptureQa($"{index++:00}-single-sort-{header.Tag}");
        }
        MatchTabButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await CaptureQa($"{index++:00}-match-tab");
        foreach (var header in new[] { MatchNameHeader, MatchOpponentHeader, MatchRatingHeader, MatchStatusHeader, MatchViewersHeader, MatchActionHeader })
        {
            header.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await CaptureQa($"{index++:00}-match-sort-{header.Tag}");
        }
        // If matchPreviewAction is null, no click happens, but the capture is still taken and
        // numbered.
        matchPreviewAction?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await CaptureQa($"{index++:00}-match-preview-click");
        SingleTabButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        testBotAction?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Waits 700 ms after the tab switch and bot click before checking what GameHost shows.
        await Task.Delay(700);
        // A GameView takes its own captures through the same CaptureQa delegate. Those names are
        // not given the running index.
        if (GameHost.Content is GameView game)
            await game.RunVisualQa(CaptureQa);
        await Task.Delay(200);
        await CaptureQa($"{index++:00}-back-to-lobby");
        // After Close, the exit buttons are hovered and captured, and cancel is clicked. Close is
        // called again before the final click on ExitConfirmButton.
        Close();
        await Task.Delay(100);
        SetQaHover(ExitCancelButton, true);
        await CaptureQa($"{index++:00}-exit-hover-cancel");
        SetQaHover(ExitCancelButton, false);
        SetQaHover(ExitConfirmButton, true);
        await CaptureQa($"{index++:00}-exit-hover-confirm");
        SetQaHover(ExitConfirmButton, false);
        ExitCancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await CaptureQa($"{index++:00}-exit-cancelled");
        Close();
        await Task.Delay(100);
        await CaptureQa($"{index++:00}-exit-confirmation-final");
        ExitConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private async Task SaveFriendAvailability()
    {
        // Returns at once while a save is running, so a toggle made then is not sent.
        if (accountBlocked || friendAvailabilitySaving)
            return;
        // Lets later steps tell whether the account changed during the awaits.
        var generation = accountGeneration;
        var enabled = FriendAvailability.IsChecked == true;
        friendAvailabilitySaving = true;
        FriendAvailability.IsEnabled = false;
        try
        {
            try
            {
                // bool.ToString gives "True" or "False", so it is lowercased for the query.
                using var request = InvitationRequest(HttpMethod.Put, $"api/session/friends/availability?enabled={enabled.ToString().ToLowerInvariant()}");
                using var response = await friendHttp.SendAsync(request);
                response.EnsureSuccessStatusCode();
                // Only turning offers off shows a dialog.
                if (!enabled && generation == accountGeneration)
                    await ShowFriendDialog(null, "", T("כיבית את האפשרות לקבל הצעות חברות. אפשר להפעיל אותה מחדש בכל עת.", "Friendship offers are off. You can turn them back on at any time."), T("סגירה", "Close"), () => Task.CompletedTask, null, null, true);
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
            {
                if (generation == accountGeneration)
                    ShowFriendStatus(T("הפעולה לא הושלמה. אפשר לנסות שוב.", "The action could not be completed. Try again."));
            }
        }
        finally
        {
            // The flag is cleared even after failure. Friends are reloaded only for the same
            // account.
            friendAvailabilitySaving = false;
            if (generation == accountGeneration)
                await RefreshFriends(true);
        }
    }
}
