/*
 * Event handlers for MainWindow that keep the window's normal placement and maximized flag
 * current, put the window back at its saved origin, route the start-up update check or lobby
 * start, switch the UI language, and open the account overlay. Placement events only post
 * CaptureNormalPlacement to the dispatcher. Cancellable lobby and account requests live in fields,
 * so ReleaseLobbyResources can cancel them and free lobby resources on teardown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The saved origin counts as shown only when the point 12 pixels right and down of it lies on
    /// the screen; saved (100, 50) checks (112, 62).
    /// </summary>
    private static bool ShowsSavedPlacement(Screen screen, WindowPlacement saved) =>
        screen.Bounds.Contains(new PixelPoint(saved.X + 12, saved.Y + 12));

    /// <summary>
    /// The capture is posted at background priority, so it runs after the move is handled rather
    /// than inside the event.
    /// </summary>
    private void PlacementMoved(object? sender, PixelPointEventArgs e) =>
        Dispatcher.UIThread.Post(CaptureNormalPlacement, DispatcherPriority.Background);

    private void PlacementResized(object? sender, WindowResizedEventArgs e) =>
        Dispatcher.UIThread.Post(CaptureNormalPlacement, DispatcherPriority.Background);

    private void PlacementStateChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        // Minimized is skipped so the flag keeps the state the window had before it was minimized.
        if (change.Property == WindowStateProperty && WindowState != WindowState.Minimized)
            wasMaximized = WindowState == WindowState.Maximized;
    }

    /// <summary>
    /// Makes the next game view read the saved preferences, its sound choice included, from the
    /// server instead of a cached copy.
    /// </summary>
    private void ApplyAudioPreferences() => GetGamePreferences().CheckedAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Once open, the saved origin is applied again when a screen still shows it, since a window
    /// manager may place a new window by itself.
    /// </summary>
    private void RestoreConfigurationPosition()
    {
        try
        {
            // A missing file, a read failure or bad JSON leaves the position where the window
            // manager put it.
            if (File.Exists(WindowFile) && JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(WindowFile)) is { } saved &&
                Screens.All.Any(screen => ShowsSavedPlacement(screen, saved)))
                Position = new PixelPoint(saved.X, saved.Y);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
    }

    private static bool IsSeriesHost(LobbyEntry entry, OpenSeriesRow row) =>
        entry.Bot.Id == row.HostId;

    private async void OpenSeriesAction(OpenSeriesRow row, bool own)
    {
        // For the caller's own series the action deletes it; for anyone else's series it joins.
        if (own)
            await WriteSeries(HttpMethod.Delete, "api/invitations/series/" + row.Id, null);
        else
            await JoinOpenSeries(row);
    }

    private void ReleaseLobbyResources(HttpClient? lobbyTransport)
    {
        signInAttempt?.Cancel();
        accountEmailRequest?.Cancel();
        accountLease?.Dispose();
        // The lobby client is disposed only when no transport was passed in.
        if (lobbyTransport is null) lobbyHttp.Dispose();
    }

    private void DisposeFriendHttp(object? sender, EventArgs e) => friendHttp.Dispose();

    private async void SaveFriendAvailability_Click(object? sender, RoutedEventArgs e) =>
        await SaveFriendAvailability();

    private async void PollInvitations_Tick(object? sender, EventArgs e) =>
        await PollInvitations();

    private async void MainWindow_Opened(object? sender, EventArgs e)
    {
        ApplyNativeTitleBarColors();
        // In visual QA, or without managed updates, the lobby starts at once.
        if (!visualQa && UpdateService.SupportsManagedUpdates)
            await CheckStartupUpdateAsync(false);
        else
            await StartLobbyAsync();
    }

    private void UpdateTimer_Tick(object? sender, EventArgs e)
    {
        // No new check starts while an update is being applied or before the next scheduled time.
        if (CanApplyUpdate && !applyingUpdate && DateTimeOffset.UtcNow >= nextUpdateCheck)
            CheckGameUpdateAsync();
    }

    private async void StartVisualQa(object? sender, EventArgs e) =>
        await RunMultilingualVisualQa();

    private void SelectLanguage(string[] codes)
    {
        if (LanguageBox.SelectedIndex < 0) return;
        // The selected index maps straight into codes, so the array must list languages in the
        // picker's order.
        languageCode = codes[LanguageBox.SelectedIndex];
        rightToLeft = UiText.IsRtl(languageCode);
        // Visual QA runs switch languages without saving the choice.
        if (!visualQa)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LanguageFile)!);
            File.WriteAllText(LanguageFile, languageCode);
        }
        ApplyPickerLanguage();
        ApplyLanguage();
        UpdateInstallerLabel();
    }

    private async void RequestHistoryOpponentFriend(HistoryGame game, string opponentId) =>
        await RequestFriend(opponentId,
            new FriendPlayer(game.Opponent, game.OpponentAvatar, null, game.OpponentRating),
            game.Id);

    private async void OpenAccountOverlay(object? sender, RoutedEventArgs e)
    {
        // The overlay opens only when no other lobby action, invitation dialog or game view is
        // active.
        if (AccountOverlay.IsVisible || lobbyActionInFlight || invitationDialogOpen ||
            GameHost.IsVisible) return;
        // A blocked account or missing token leads to the connect flow instead of the overlay.
        if (accountBlocked || DeviceSignIn.Token is not { } token)
        {
            await ConnectGameAccount();
            return;
        }
        AccountOverlay.IsVisible = true;
        LobbyRoot.IsEnabled = false;
        AccountCloseButton.Focus(NavigationMethod.Unspecified);
        ShowAccountStatus(T("טוענים את פרטי החשבון…", "Loading account details…"));
        using var request = new CancellationTokenSource();
        // Kept in a field so ReleaseLobbyResources can cancel the lookup.
        accountEmailRequest = request;
        try
        {
            try
            {
                var email = await DeviceSignIn.AccountEmail(new Uri(WebBase), token, request.Token);
                // The result is dropped if the request was cancelled or the token changed while
                // waiting.
                if (request.IsCancellationRequested || token != DeviceSignIn.Token) return;
                AccountEmailText.Text = email;
                ShowAccountStatus(null);
            }
            catch (Exception)
            {
                // A failure after cancellation is ignored; only a live request shows the error.
                if (!request.IsCancellationRequested)
                    ShowAccountStatus(T("לא ניתן לטעון את כתובת הדוא״ל.",
                        "Could not load the account email."));
            }
        }
        finally
        {
            // The field is cleared only if no later call has replaced it with its own request.
            if (accountEmailRequest == request) accountEmailRequest = null;
        }
    }
}
