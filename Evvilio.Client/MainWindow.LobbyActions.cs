/*
 * Runs the lobby's user actions: browser device sign-in and sign-out, Escape-key routing across
 * overlays, invitation availability toggles, quick-play matchmaking and the player directory poll.
 * signInAttempt and signOutInFlight stop a second sign-in or sign-out from starting while one is
 * pending, and Escape cancels a pending sign-in through signInAttempt. A successful sign-in
 * increments accountGeneration, and a directory refresh that started earlier sees the changed
 * value and drops its result. Directory polling is throttled to one request per five seconds
 * unless forced, and the lobby lists are rebuilt only when the fetched entries differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Evvilio.Game;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private async Task ConnectGameAccount()
    {
        // A non-null signInAttempt means a browser sign-in is already pending, so repeated clicks
        // do nothing.
        if (signInAttempt is not null) return;
        BlockForAccount();
        using var attempt = new CancellationTokenSource();
        signInAttempt = attempt;
        UpdateLoginLabels();
        ShowLoginStatus(T("ממתינים להשלמת הכניסה בדפדפן.", "Waiting for browser sign-in to complete."));
        try
        {
            try
            {
                var error = await DeviceSignIn.PairInBrowser(new Uri(WebBase), languageCode, attempt.Token);
                // Escape cancels the token, and a cancelled attempt clears the status without
                // reporting an error.
                if (attempt.IsCancellationRequested)
                {
                    ShowLoginStatus(null);
                    return;
                }
                if (error == "device_limit")
                {
                    ShowLoginStatus(T("כבר מחוברים שלושה מחשבים. נתקו אחד ונסו שוב.", "Three computers are connected. Disconnect one and retry."));
                    ManageDevicesButton.IsVisible = true;
                    return;
                }
                if (error is not null)
                {
                    ShowLoginStatus(T("החיבור לא הושלם. נסו שוב.", "Connection failed. Try again."));
                    return;
                }
                // Advancing the generation makes any directory refresh that captured the old value
                // discard its response.
                accountGeneration++;
                ReleaseAccountLease();
                await RefreshOwnProfile(true);
                EndLobbyAction();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
            }
            catch (Exception)
            {
                ShowLoginStatus(T("החיבור לא הושלם. נסו שוב.", "Connection failed. Try again."));
            }
        }
        finally
        {
            // Clearing the field lets a new attempt start, and the Escape handler stops calling
            // Cancel on this source.
            signInAttempt = null;
            UpdateLoginLabels();
        }
    }

    private async void AccountSignOut_Click(object? sender, RoutedEventArgs e)
    {
        // Re-entry guard: the sign-out and close buttons stay disabled until the finally block
        // runs.
        if (signOutInFlight) return;
        signOutInFlight = true;
        AccountSignOutButton.IsEnabled = AccountCloseButton.IsEnabled = false;
        accountEmailRequest?.Cancel();
        try
        {
            // The server sign-out runs only when a token exists, but the window returns to sign-in
            // either way unless that call throws.
            if (DeviceSignIn.Token is { } token) await DeviceSignIn.SignOut(token);
            ReturnToSignIn();
        }
        catch (Exception)
        {
            // The failure is shown only if the account panel is still open to display it.
            if (AccountOverlay.IsVisible) ShowAccountStatus(T("היציאה לא הושלמה. נסו שוב.", "Sign-out failed. Try again."));
        }
        finally
        {
            signOutInFlight = false;
            AccountSignOutButton.IsEnabled = AccountCloseButton.IsEnabled = true;
        }
    }

    private async void MainWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter and Space are marked handled while a game is shown, unless an embedded dialog or
        // the required-update overlay is active.
        if (e.Key is Key.Enter or Key.Space && embeddedDialogEscape is null && !RequiredUpdateOverlay.IsVisible
            && GameHost.IsVisible)
            e.Handled = true;

        // Escape means the visible sheet's close/back action. Sign-in keeps using Escape to cancel a pending login.
        if (e.Key != Key.Escape) return;
        // Checks run in precedence order: open dropdowns first, then the update overlay (which
        // ignores Escape), embedded dialog, message and exit prompts, the main views, and finally
        // opening the exit prompt.
        e.Handled = true;
        if (LanguageBox.IsDropDownOpen) { LanguageBox.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false); return; }
        if (StatusFilter.IsDropDownOpen) { StatusFilter.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false); return; }
        if (RequiredUpdateOverlay.IsVisible) return;
        if (embeddedDialogEscape is { } escape) { escape(); return; }
        if (LobbyMessageOverlay.IsVisible) { await DismissLobbyMessageFromKeyboard(); return; }
        if (ExitOverlay.IsVisible) { ExitCancel_Click(sender, e); return; }
        // The game view reports whether it consumed Escape, so the event is left unhandled when it
        // did not.
        if (GameHost.IsVisible)
            e.Handled = GameHost.Content is GameView gameView && gameView.HandleEscape();
        else if (AwayOverlay.IsVisible) ReturnFromAway_Click(sender, e);
        else if (AccountOverlay.IsVisible) { if (!signOutInFlight) DismissAccountPanel(); }
        else if (LoginOverlay.IsVisible && signInAttempt is { } attempt) attempt.Cancel();
        else { ExitOverlay.IsVisible = true; ExitCancelButton.Focus(); }
    }

    private async void AvailabilityChanged(object? sender, RoutedEventArgs e)
    {
        // Toggles are ignored until the current availability has been loaded or while the account
        // is blocked.
        if (invitationAvailability is null || accountBlocked) return;
        pendingAvailability = new InvitationAvailability(SingleInvitationBox.IsChecked == true, MatchInvitationBox.IsChecked == true);
        // Resetting the retry time lets this user change be saved at once instead of waiting for a
        // retry.
        availabilityRetryAt = DateTimeOffset.MinValue;
        invitationAvailabilityRevision++;
        await SavePendingAvailability();
    }

    private async void QuickPlay_Click(object? sender, RoutedEventArgs e)
    {
        // The same button cancels an outstanding outgoing invitation or a pending incoming
        // acceptance instead of searching.
        if (outgoingInvitation.HasOutstanding)
        {
            await CancelOutstandingInvitation();
            return;
        }
        if (pendingIncomingAcceptance is not null)
        {
            await ReconcileIncomingAcceptance(null);
            return;
        }
        // The default game count is 5 on the match tab and 1 otherwise, and the clock dialog's
        // Target replaces it.
        var games = MatchTabContent.IsVisible ? 5 : 1;
        if (await ChooseClock(T("חפש יריב", "Find an opponent"), games, games > 1, false, false) is not { } choice
            || !BeginLobbyAction("searching", false))
            return;
        games = choice.Target;
        try
        {
            QuickPlayButton.Content = QuickPlayCaption(T("מחפש יריב…", "Finding an opponent…"));
            // Random.Next excludes its upper bound, so the wait is 2000 to 3000 ms.
            await Task.Delay(Random.Shared.Next(2000, 3001));
            BeginOutgoingInvitation("api/invitations/matchmake", new { OpponentId = lastOpponentId, Games = games, Clock = choice.Pace }, T("יריב", "Opponent"), games, null);
            await SendPendingInvitation();
        }
        finally
        {
            // Runs even if sending throws, so the lobby never stays stuck in the searching state.
            EndLobbyAction();
        }
    }

    private async Task RefreshDirectory(bool force = false)
    {
        // Skips while away or while another refresh runs, and before the five-second throttle ends
        // unless forced.
        if (AwayOverlay.IsVisible || directoryRefreshInFlight || !force && DateTimeOffset.UtcNow < nextDirectoryRefresh) return;
        directoryRefreshInFlight = true;
        // The next slot is set before the request, so failed requests also wait five seconds.
        nextDirectoryRefresh = DateTimeOffset.UtcNow.AddSeconds(5);
        var cancel = lobbyNetwork.Token;
        var generation = accountGeneration;
        try
        {
            using var response = await lobbyHttp.GetAsync("api/players", cancel);
            if (!response.IsSuccessStatusCode) return;
            var players = await response.Content.ReadFromJsonAsync<DirectoryPlayer[]>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancel)
                ?? Array.Empty<DirectoryPlayer>();
            // Results are dropped if the lobby token was cancelled or the account changed while
            // the request was pending.
            if (visualQa || cancel.IsCancellationRequested || generation != accountGeneration) return;
            var singleEntries = new List<LobbyEntry>();
            var matchEntries = new List<LobbyEntry>();
            foreach (var player in players)
            {
                var entry = new LobbyEntry(new BotProfile(player.Id, player.Name, player.Rating, "", default(AccountPresence), null),
                    player.Opponent ?? "", player.Status, player.Viewers, player.Avatar, player.Portrait, player.AcceptsInvitations);
                var playing = player.Status == "playing";
                // Players in a game are placed by game type. Idle players are placed by their
                // invitation flags and appear in both lists when Invitations is null. For example,
                // an idle player with Single=false and Match=true appears only in the match list.
                if (playing ? player.GameType != "match" : player.Invitations?.Single ?? true) singleEntries.Add(entry);
                if (playing ? player.GameType == "match" : player.Invitations?.Match ?? true) matchEntries.Add(entry);
            }
            // Rows are rebuilt only when either list changed, which avoids redrawing identical
            // data on every poll.
            if (!single.SequenceEqual(singleEntries) || !match.SequenceEqual(matchEntries))
            {
                single.Clear();
                single.AddRange(singleEntries);
                match.Clear();
                match.AddRange(matchEntries);
                BuildRows(Filtered(single), SingleRows, singleSort, singleAscending, true);
                BuildRows(Filtered(match), MatchRows, matchSort, matchAscending, true);
                ShowLobbyCounts();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException)
        {
        }
        finally
        {
            // Always released, so a failed or cancelled request does not block later refreshes.
            directoryRefreshInFlight = false;
        }
    }
}
