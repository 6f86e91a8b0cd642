/*
 * Drives the client side of sending, cancelling and opening game invitations, and of swapping the
 * lobby for a hosted game view and back; it also sets up the friends tab. A send records a pending
 * creation and posts it. The server's reply goes to outgoingInvitation, whose observation
 * (Terminal, Accepted or Pending) decides whether to clear state, open the game or show a waiting
 * dialog. Incoming acceptances are rechecked against the server and opened once they are accepted
 * with a game id. The shared fields pendingInvitationCreation, pendingIncomingAcceptance,
 * rematchView and rematchGameId link these steps, and most paths finish with EndLobbyAction.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private async Task SendPendingInvitation()
    {
        var bookmark = outgoingInvitation.Pending;
        var creation = pendingInvitationCreation;
        // Refuses to send without a tracked bookmark and creation, while another attempt is
        // running, or after a cancel was requested; InFlight is reset in finally so that a later
        // attempt can run.
        if (bookmark == null || creation == null || creation.InFlight || creation.CancelRequested) return;
        creation.InFlight = true;
        creation.Attempts++;
        // RetryAt marks the earliest next attempt, two seconds after this one starts.
        creation.RetryAt = DateTimeOffset.UtcNow.AddSeconds(2);
        try
        {
            using var request = InvitationRequest(
                HttpMethod.Post,
                creation.Path,
                null,
                bookmark.RequestId);
            request.Content = new StringContent(creation.Json, Encoding.UTF8, "application/json");
            // For a rematch, the previous game's id travels in a header alongside the JSON body.
            if (rematchGameId != null) request.Headers.Add("X-Nino65-Game-Id", rematchGameId);
            using var response = await lobbyHttp.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // A failure status is final only if no earlier attempt ended with an unknown
                // outcome and the tracker accepts the failure; otherwise the creation is only
                // marked as having an unknown outcome.
                if (!creation.UnknownOutcome &&
                    outgoingInvitation.CreateFailed(bookmark.InvitationId, response.StatusCode))
                {
                    pendingInvitationCreation = null;
                    // A 409 Conflict during a rematch is shown as a refused rematch, which later
                    // returns to the lobby.
                    if (rematchView != null && response.StatusCode == HttpStatusCode.Conflict)
                    {
                        await FinishRefusedRematch();
                        return;
                    }
                    // For non-friend invitations with a known opponent, a Conflict whose JSON body
                    // has error code player_busy shows a hint and forces a directory refresh; a
                    // body that is not valid JSON is ignored.
                    if (!creation.Path.StartsWith("api/session/friends/", StringComparison.Ordinal) &&
                        response.StatusCode == HttpStatusCode.Conflict && creation.OpponentId != null)
                    {
                        try
                        {
                            var failure = await response.Content.ReadFromJsonAsync<FriendError>();
                            if (failure?.ErrorCode == "player_busy")
                            {
                                LobbyHint.Text = T("היריב משחק…", "Opponent is playing…");
                                RefreshDirectory(force: true);
                            }
                        }
                        catch (JsonException) { }
                    }
                }
                else creation.UnknownOutcome = true;
                return;
            }
            var invitation = await response.Content.ReadFromJsonAsync<HumanInvitation>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The reply must name the bookmark's invitation id and sender; an empty or mismatched
            // reply is reported as a failure with no status code, and the outcome stays unknown.
            if (invitation == null || invitation.Id != bookmark.InvitationId ||
                invitation.SenderId != bookmark.ActorId)
            {
                creation.UnknownOutcome = true;
                outgoingInvitation.CreateFailed(bookmark.InvitationId, null);
                return;
            }
            creation.OpponentId = invitation.RecipientId;
            // The display name comes from the single and match bot entries whose id equals the
            // recipient; if none matches, the earlier name is kept.
            creation.OpponentName = single.Concat(match)
                .FirstOrDefault(value => value.Bot.Id == invitation.RecipientId)?.Name
                ?? creation.OpponentName;
            // showWaiting is true here, so a still-pending invitation opens the waiting dialog.
            await ObserveOutgoingInvitation(invitation, showWaiting: true);
        }
        catch (Exception)
        {
            // Any exception, network errors included, leaves the outcome unknown instead of final.
            creation.UnknownOutcome = true;
            outgoingInvitation.CreateFailed(bookmark.InvitationId, null);
        }
        finally
        {
            creation.InFlight = false;
            // Runs on every path, including the early returns above.
            EndLobbyAction();
        }
    }

    /// <summary>
    /// Passes the server's view of an invitation to the tracker and acts on its verdict. Terminal
    /// clears the creation and, for a rematch, shows the refusal unless the status is cancelled.
    /// Accepted opens the game unless the invitation dialog is already open. Pending shows the
    /// waiting dialog only when asked to. The waiting label falls back from the creation's opponent
    /// name, to the bookmark's recipient name, to the raw recipient id.
    /// </summary>
    private async Task ObserveOutgoingInvitation(HumanInvitation invitation, bool showWaiting)
    {
        var observation = outgoingInvitation.Observe(invitation.Id, invitation.Status, invitation.GameId);
        if (observation == OutgoingInvitationObservation.Terminal)
        {
            pendingInvitationCreation = null;
            EndLobbyAction();
            if (rematchView != null && invitation.Status != "cancelled") await FinishRefusedRematch();
            return;
        }
        if (observation == OutgoingInvitationObservation.Accepted)
        {
            if (!invitationDialogOpen) await OpenTrackedInvitation();
            return;
        }
        if (observation == OutgoingInvitationObservation.Pending && showWaiting && !invitationDialogOpen)
        {
            await WaitForInvitation(invitation,
                pendingInvitationCreation?.OpponentName ?? outgoingInvitation.Pending?.RecipientName ?? invitation.RecipientId);
        }
    }

    /// <summary>
    /// Opens the game of an accepted outgoing invitation under a lease from the tracker and returns
    /// at once when TryBeginOpen gives none. CompleteOpen runs in finally, so the tracker learns
    /// the outcome even if OpenSessionGame throws. Its result decides whether creation and rematch
    /// state are cleared.
    /// </summary>
    private async Task OpenTrackedInvitation()
    {
        var bookmark = outgoingInvitation.Pending;
        if (bookmark == null || !outgoingInvitation.TryBeginOpen(bookmark.InvitationId, out var lease)) return;
        var opened = false;
        try
        {
            opened = await OpenSessionGame(
                lease.GameId, pendingInvitationCreation?.OpponentName ?? bookmark.RecipientName,
                bookmark.TargetPoints);
            if (opened && pendingInvitationCreation?.OpponentId is { } opponentId)
            {
                lastOpponentId = opponentId;
                // The opponent id is saved only after a successful open; write errors are ignored
                // so they cannot undo the opened game.
                try { Directory.CreateDirectory(ClientPaths.DataDirectory); File.WriteAllText(LastOpponentFile, opponentId); }
                catch (Exception) { }
            }
        }
        finally
        {
            if (outgoingInvitation.CompleteOpen(lease, opened))
            {
                pendingInvitationCreation = null;
                rematchView = null; rematchGameId = null;
            }
            EndLobbyAction();
        }
    }

    /// <summary>
    /// Asks the server to cancel the tracked invitation. A bookmark that already has a game id is
    /// opened instead of cancelled.
    /// </summary>
    private async Task CancelOutstandingInvitation()
    {
        var bookmark = outgoingInvitation.Pending;
        if (bookmark == null) return;
        if (bookmark.GameId != null)
        {
            if (!invitationDialogOpen) await OpenTrackedInvitation();
            return;
        }
        // CancelRequested stops SendPendingInvitation from starting another attempt while the
        // cancel is running.
        if (pendingInvitationCreation is { } creation) creation.CancelRequested = true;
        try
        {
            using var request = InvitationRequest(
                HttpMethod.Post, "api/invitations/cancel-attempt", new { requestId = bookmark.RequestId });
            using var response = await lobbyHttp.SendAsync(request);
            if (!response.IsSuccessStatusCode) return;
            var result = await response.Content.ReadFromJsonAsync<CancelAttemptResult>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The result is applied only if it names the tracked invitation; Accepted means the
            // invitation was accepted before the cancel, so the game is opened.
            if (result?.InvitationId == bookmark.InvitationId)
            {
                var observation = outgoingInvitation.Observe(
                    result.InvitationId, result.Status, result.GameId);
                if (observation == OutgoingInvitationObservation.Terminal)
                    pendingInvitationCreation = null;
                else if (observation == OutgoingInvitationObservation.Accepted && !invitationDialogOpen)
                    await OpenTrackedInvitation();
            }
        }
        catch (Exception) { }
        finally { EndLobbyAction(); }
    }

    /// <summary>
    /// For example, a match with TargetPoints 5 and pace "fast" reads "Match to 5 points · Fast" in
    /// English.
    /// </summary>
    private string InvitationDescription(HumanInvitation invitation) =>
        (invitation.GameType == "match" ? T($"סדרה עד {invitation.TargetPoints} נקודות", $"Match to {invitation.TargetPoints} points") : T("משחק יחיד", "Single game")) + " · " + ClockLabel(invitation.Pace);

    /// <summary>
    /// Checks an incoming acceptance against the server. It uses the supplied list, or fetches one
    /// from the tracker's recovery path when none is given. Statuses other than accepted-with-game,
    /// declined, cancelled or expired leave the intent for a later call.
    /// </summary>
    private async Task ReconcileIncomingAcceptance(HumanInvitation[]? invitations = null)
    {
        var intent = pendingIncomingAcceptance;
        if (intent == null || intent.Opening) return;
        try
        {
            if (invitations == null)
            {
                using var request = InvitationRequest(HttpMethod.Get,
                    OutgoingInvitationTracker.RecoveryPath(intent.Invitation.Id));
                using var response = await lobbyHttp.SendAsync(request);
                if (!response.IsSuccessStatusCode) return;
                invitations = await response.Content.ReadFromJsonAsync<HumanInvitation[]>(
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? Array.Empty<HumanInvitation>();
            }
            // The intent may have been replaced or cleared during the fetch; results for a stale
            // intent are dropped.
            if (!ReferenceEquals(intent, pendingIncomingAcceptance)) return;
            var invitation = invitations.FirstOrDefault(value =>
                value.Id == intent.Invitation.Id && value.RecipientId == localUserId);
            if (invitation == null) return;
            // With |=, Confirmed stays true once the server has reported it.
            intent.Confirmed |= invitation.RecipientConfirmed;
            if (invitation.Status == "accepted" && !string.IsNullOrWhiteSpace(invitation.GameId))
            {
                intent.GameId = invitation.GameId;
                if (!invitationDialogOpen) await OpenIncomingAcceptance(intent);
            }
            else if (invitation.Status is "declined" or "cancelled" or "expired")
            {
                pendingIncomingAcceptance = null;
                EndLobbyAction();
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Opening blocks reentry here and in ReconcileIncomingAcceptance. The intent is cleared only
    /// if the game opened and the intent is still the current one.
    /// </summary>
    private async Task OpenIncomingAcceptance(PendingIncomingAcceptance intent)
    {
        if (!ReferenceEquals(pendingIncomingAcceptance, intent) || intent.Opening ||
            intent.GameId == null) return;
        intent.Opening = true;
        var opened = false;
        try
        {
            opened = await OpenSessionGame(
                intent.GameId, intent.Invitation.SenderName, intent.Invitation.TargetPoints);
        }
        finally
        {
            intent.Opening = false;
            if (opened && ReferenceEquals(pendingIncomingAcceptance, intent))
                pendingIncomingAcceptance = null;
            EndLobbyAction();
        }
    }

    private async Task<bool> OpenSessionGame(string id, string opponentName, int target)
    {
        // When the hosted view is a series with a rematch opponent, the new game resumes inside
        // that view instead of in a new one.
        if (GameHost.Content is GameView activeSeries && activeSeries.RematchOpponentId != null)
        {
            var resumed = await activeSeries.Resume(id, true);
            if (resumed) ClearInvitationAvailability();
            return resumed;
        }
        var game = new GameView(languageCode, opponentName, target, GetGamePreferences());
        // These four subscriptions must match the four removals in CloseGameView.
        game.BackRequested += RequestReturnToLobby;
        game.AccountRejected += OnGameAccountRejected;
        game.RatingSettled += OnGameRatingSettled;
        game.RematchRequested += OnRematchRequested;
        LobbyRoot.IsVisible = false;
        GameHost.Content = game;
        GameHost.IsVisible = true;
        try
        {
            if (await game.Resume(id, true))
            {
                // A fresh automaticLobbyId is issued on each successful open.
                automaticLobbyId = Guid.NewGuid();
                ClearInvitationAvailability();
                return true;
            }
        }
        catch (Exception) { }
        // On failure or exception, returns to the lobby only if this view is still hosted, so a
        // view that replaced it is left alone.
        if (ReferenceEquals(GameHost.Content, game)) ReturnToLobby();
        return false;
    }

    private async Task OpenGame(BotProfile bot)
    {
        lastOpponentId = bot.Id;
        Directory.CreateDirectory(Path.GetDirectoryName(LastOpponentFile)!);
        File.WriteAllText(LastOpponentFile, bot.Id);
        // The series target is BotSeriesTarget when the match tab is visible; otherwise it is 1, a
        // single game.
        var game = new GameView(languageCode, bot.Id, MatchTabContent.IsVisible ? BotSeriesTarget : 1, GetGamePreferences());
        game.BackRequested += RequestReturnToLobby;
        game.AccountRejected += OnGameAccountRejected;
        game.RatingSettled += OnGameRatingSettled;
        game.RematchRequested += OnRematchRequested;
        LobbyRoot.IsVisible = false; GameHost.Content = game; GameHost.IsVisible = true;
        ClearInvitationAvailability();
        // A game id from NINO65_RESUME_GAME_ID is resumed first; a new game starts when the
        // variable is blank or the resume fails.
        var resume = Environment.GetEnvironmentVariable("NINO65_RESUME_GAME_ID");
        if (string.IsNullOrWhiteSpace(resume) || !await game.Resume(resume, false)) await game.StartNew();
    }

    private void OnGameRatingSettled(string actor, int rating)
    {
        // Only the local user's settlement changes the shown rating; ratingRevision rises with
        // each one.
        if (actor != localUserId) return;
        ratingRevision++;
        currentRating = rating;
        UpdateOwnRank();
    }

    private async void OnRematchRequested(string previousGameId, string recipientId, string name, int target)
    {
        // Async void event handler; it does nothing unless a game view is hosted and the "rematch"
        // lobby action can begin.
        if (GameHost.Content is not GameView previous || !BeginLobbyAction("rematch", true))
            return;
        rematchView = previous;
        rematchGameId = previousGameId;
        previous.ShowRematchPending();
        try
        {
            BeginOutgoingInvitation("api/invitations/rematch", new { }, name, target, recipientId);
            await SendPendingInvitation();
        }
        finally
        {
            // If nothing is outstanding after the send and the rematch state still points at this
            // view, the previous result is shown again.
            if (!outgoingInvitation.HasOutstanding && ReferenceEquals(rematchView, previous))
            {
                rematchView = null; rematchGameId = null;
                previous.RestoreResult();
            }
            EndLobbyAction();
        }
    }

    private async Task FinishRefusedRematch()
    {
        var previous = rematchView;
        if (previous == null) return;
        previous.ShowRematchEnded();
        // After one second, returns to the lobby only if the same rematch view is still current
        // and still hosted.
        await Task.Delay(1000);
        if (ReferenceEquals(rematchView, previous) && ReferenceEquals(GameHost.Content, previous)) ReturnToLobby();
    }

    private void CloseGameView()
    {
        // Rematch state is cleared first, so awaits still pending for the old view see it as
        // stale.
        rematchView = null; rematchGameId = null;
        if (GameHost.Content is GameView finished)
        {
            finished.BackRequested -= RequestReturnToLobby;
            finished.AccountRejected -= OnGameAccountRejected;
            finished.RatingSettled -= OnGameRatingSettled;
            finished.RematchRequested -= OnRematchRequested;
            finished.Dispose();
        }
        GameHost.IsVisible = false; GameHost.Content = null; LobbyRoot.IsVisible = true;
    }

    private void ReturnToLobby()
    {
        CloseGameView();
        EndLobbyAction();
        RefreshOwnProfile(force: true);
        RefreshDirectory(force: true);
    }

    private async void RequestReturnToLobby()
    {
        // Leaves only if the view allows it and LeaveSeriesAsync succeeds; the reference check
        // skips the return if another view was hosted during the await.
        if (GameHost.Content is GameView game && game.CanReturnToLobby && await game.LeaveSeriesAsync(false) &&
            ReferenceEquals(GameHost.Content, game)) ReturnToLobby();
    }

    private async void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        // With a game open, closing is cancelled and turned into a return to the lobby. With an
        // unfinished preference save, closing waits up to two seconds. It then sets
        // closingAfterPreferenceSave and calls Close again, which skips this branch.
        // waitingForPreferenceSave makes repeated close attempts during the wait return at once.
        if (visualQa) return;
        if (GameHost.IsVisible)
        {
            e.Cancel = true;
            if (GameHost.Content is GameView game && game.CanReturnToLobby)
                RequestReturnToLobby();
            return;
        }
        if (!closingAfterPreferenceSave && gamePreferences.PendingSave is { IsCompleted: false } pendingSave)
        {
            e.Cancel = true;
            if (waitingForPreferenceSave) return;
            waitingForPreferenceSave = true;
            try { await pendingSave.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (TimeoutException) { }
            closingAfterPreferenceSave = true;
            Close();
            return;
        }
        SaveWindowPlacement();
    }

    private void ExitCancel_Click(object? sender, RoutedEventArgs e) => ExitOverlay.IsVisible = false;
    private void ExitConfirm_Click(object? sender, RoutedEventArgs e) => Close();

    public async Task ShowGame() => await OpenGame(BotRoster.Default);

    internal static void SetQaHover(Control control, bool on)
    {
        // Reads StyledElement's non-public PseudoClasses property by reflection to toggle
        // :pointerover, and returns quietly if the property is not found.
        if (typeof(Avalonia.StyledElement).GetProperty("PseudoClasses",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(control)
            is not IPseudoClasses pseudo) return;
        if (on) pseudo.Add(":pointerover"); else pseudo.Remove(":pointerover");
    }

    private async Task CaptureQa(string name)
    {
        // Waits 120 ms before capture and throws if the client size differs from qaSize. The
        // bitmap is sized by render scaling at 96 × scale DPI and is at least 1 pixel each way.
        // For example, 800×600 bounds at scale 1.5 give a 1200×900 image at 144 DPI.
        await Task.Delay(120);
        if (ClientSize != qaSize) throw new InvalidOperationException(
            $"Window size changed from {qaSize} to {ClientSize} at {name}");
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        using (var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(
            new PixelSize(Math.Max(1, (int)(Bounds.Width * scale)),
                Math.Max(1, (int)(Bounds.Height * scale))),
            new Avalonia.Vector(96 * scale, 96 * scale)))
        {
            bitmap.Render(this);
            bitmap.Save(Path.Combine(qaFolder, name + ".png"));
        }
        // Asks for an optimized, non-blocking generation-0 collection after each capture.
        GC.Collect(0, GCCollectionMode.Optimized, blocking: false);
    }

    /// <summary>
    /// Any pace other than fast or relaxed shows as Normal.
    /// </summary>
    private string ClockLabel(string pace) => pace switch
    {
        "fast" => T("מהיר", "Fast"), "relaxed" => T("נינוח", "Relaxed"), _ => T("רגיל", "Normal")
    };

    /// <summary>
    /// Builds one row of buttons mirroring a combo box whose ItemsSource holds ComboBoxItems; a
    /// click selects the matching item, so the combo box stays the single source of the selection.
    /// </summary>
    private static Panel ClockChoices(ComboBox selection)
    {
        var choices = selection.ItemsSource!.Cast<ComboBoxItem>().ToArray();
        var grid = new UniformGrid { Rows = 1, Columns = choices.Length };
        for (var visualIndex = 0; visualIndex < choices.Length; visualIndex++)
        {
            // A per-iteration copy of the index, captured by the handlers below.
            var choice = visualIndex;
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Color.Parse("#3F4B63")),
                Foreground = Brushes.White,
                Content = new TextBlock
                {
                    Text = choices[visualIndex].Content?.ToString(),
                    TextAlignment = TextAlignment.Center,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap
                },
                Margin = new Thickness(3), Padding = new Thickness(7, 9), MinHeight = 48
            };
            button.BorderBrush = new SolidColorBrush(Color.Parse("#E7C36E"));
            // The selected choice gets a 3-pixel gold border, and the others 1 pixel; when the
            // combo box is disabled, unselected buttons drop to 0.72 opacity.
            void Synchronize()
            {
                var active = ReferenceEquals(selection.SelectedItem, choices[choice]);
                button.BorderBrush = new SolidColorBrush(Color.Parse(active ? "#E7C36E" : "#75809D"));
                button.BorderThickness = new Thickness(active ? 3 : 1);
                button.Opacity = selection.IsEnabled || active ? 1 : 0.72;
                button.IsEnabled = selection.IsEnabled;
            }
            Synchronize();
            // Only SelectionChanged resyncs the buttons, so an IsEnabled change on the combo box
            // shows at the next selection change.
            selection.SelectionChanged += (_, _) => Synchronize();
            button.Click += (_, _) =>
            {
                if (!button.IsEnabled) return;
                selection.SelectedItem = choices[choice];
                selection.Focus();
            };
            grid.Children.Add(button);
        }
        return grid;
    }

    /// <summary>
    /// False if a request was already sent, the id is already a lobby friend, or a rendered row
    /// shows it as invited; a null row list counts as no such row.
    /// </summary>
    private bool CanRequestFriend(string id) => !sentFriendRequests.Contains(id) &&
        !lobbyFriendIds.Contains(id) && renderedFriends?.Any(row => row.FriendId == id && row.Status == "invited") != true;

    private void InitializeFriends()
    {
        // A tunnel handler, so the filter sees typed text before the name box inserts it.
        FriendNameBox.AddHandler(InputElement.TextInputEvent, FriendName_TextInput,
            RoutingStrategies.Tunnel, handledEventsToo: false);
        // The friends HTTP client is disposed when the window closes.
        Closed += (_, _) => friendHttp.Dispose();
    }

    private void ApplyFriendLabels()
    {
        FriendsTabButton.Content = T("חברים", "Friends");
        FriendAvailability.Content = WhiteLabel(T("זמין להזמנות", "Available for invitations"));
        FriendInviteTitle.Text = T("הוספת חבר", "Add a friend");
        FriendNameBox.Watermark = T("שם או כינוי", "Name or nickname");
        FriendContactBox.Watermark = T("כתובת דוא״ל או מספר טלפון", "Email address or phone number");
        FriendSendButton.Content = T("בדיקה", "Check");
        FriendConfirmButton.Content = T("אישור והוספה", "Confirm and add");
        FriendEditButton.Content = WhiteLabel(T("תיקון", "Edit details"));
        AutomationProperties.SetName(FriendContactBox, FriendContactBox.Watermark);
        AutomationProperties.SetName(FriendNameBox, FriendNameBox.Watermark);
        UpdateFriendHeaders();
        if (friendPreview is { } preview)
            FriendConfirmationTitle.Text = FriendConfirmationLabel(preview);
    }

    private TextAlignment FriendDataAlignment =>
        rightToLeft ? TextAlignment.Right : TextAlignment.Left;

    private void ApplyFriendsDirection()
    {
        ApplyFriendLabels();
        FriendConfirmationName.TextAlignment = FriendConfirmationContact.TextAlignment =
            FriendDataAlignment;
        RenderFriendRows();
    }

    /// <summary>
    /// Any '@' in the contact makes it an email; otherwise it is treated as a phone number.
    /// </summary>
    private string FriendConfirmationLabel(FriendPreview preview) =>
        preview.Contact.Contains('@') ? T("אשר את כתובת הדוא״ל",
            "Confirm the email address") : T("אשר את המספר", "Confirm the phone number");

    private void FriendsTab_Click(object? sender, RoutedEventArgs e)
    {
        SetLobbyTab(false, true);
        RefreshFriends(afterSave: false);
    }

    private async void FriendContact_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter is marked handled and starts the preview instead of reaching the box.
        e.Handled = true;
        await PreviewFriendContact();
    }

    private void FriendName_TextInput(object? sender, TextInputEventArgs e)
    {
        var text = e.Text;
        // Null text passes, as does text of only ASCII letters, digits and spaces. Any other
        // character rejects the whole input chunk and shows a hint.
        if (text == null || text.All(c => char.IsAsciiLetterOrDigit(c) || c == ' ')) return;
        e.Handled = true;
        ShowFriendStatus(T("יש להזין שם או כינוי באותיות באנגלית, בספרות או ברווחים.",
            "Enter a name or nickname using English letters, numbers, or spaces."));
    }

    private async void FriendSend_Click(object? sender, RoutedEventArgs e) =>
        await PreviewFriendContact();
}
