/*
 * Manages the window's friends panel. Adding a friend goes through a server preview and then a
 * confirmed save; the panel also shows a sortable friend list with actions on each row, polls for
 * incoming requests and sends requests from lobby entries. Each network path records
 * accountGeneration before awaiting and skips its UI updates if that value has changed meanwhile,
 * so a reply meant for an earlier account never reaches the current one. friendSending and
 * friendPreview together decide, through SetFriendBusy, which inputs are editable. Prompts go
 * through ShowFriendDialog, which opens only when CanShowFriendDialog holds and stores itself in
 * friendDialog, so one friend dialog is open at a time and ClearFriends can close it.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Evvilio.Client;

public sealed partial class MainWindow
{
    /// <summary>
    /// First step of adding a friend. It checks the typed name and contact locally, asks the server
    /// for a preview, and on success shows the confirmation panel with the returned values. It does
    /// nothing while the account is blocked, while busy, while a preview is already open, or when
    /// the friends tab is hidden.
    /// </summary>
    private async Task PreviewFriendContact()
    {
        if (accountBlocked || friendSending || friendPreview != null || !FriendsTabContent.IsVisible)
            return;
        var contact = FriendContactBox.Text ?? "";
        var name = FriendNameBox.Text?.Trim(' ') ?? "";
        // Names are trimmed of spaces at both ends, then need at least one ASCII letter or digit
        // and may contain only ASCII letters, digits and spaces. "Ann 2" passes; "Zoë" fails on
        // the ë; "   " trims to empty and fails.
        if (name.Length == 0 || !name.Any(char.IsAsciiLetterOrDigit) || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == ' '))
        {
            ShowFriendStatus(T("יש להזין שם או כינוי באותיות באנגלית, בספרות או ברווחים.",
                "Enter a name or nickname using English letters, numbers, or spaces."));
            return;
        }
        // A name made only of digits, or "Al 7" with two letters, passes the check above but stops
        // here.
        if (name.Count(char.IsAsciiLetter) < 3)
        {
            ShowFriendStatus(T("יש להזין לפחות שלוש אותיות באנגלית בשם או בכינוי.",
                "Enter at least three English letters in the name or nickname."));
            return;
        }
        // The contact is neither trimmed nor format-checked. Only empty or all-whitespace input is
        // rejected here; the server judges the rest.
        if (string.IsNullOrWhiteSpace(contact))
        {
            ShowFriendStatus(T("יש להזין כתובת דוא״ל או מספר טלפון.", "Enter an email address or phone number."));
            return;
        }
        // Snapshot of the account generation. After each await, the reply is applied only if this
        // still equals accountGeneration, so an answer for a previous account is dropped.
        var generation = accountGeneration;
        SetFriendBusy(true);
        // Clears any earlier message before the request starts.
        ShowFriendStatus();
        try
        {
            using var response = await friendHttp.PostAsJsonAsync("api/session/friends/preview", new { contact, name });
            if (!response.IsSuccessStatusCode)
            {
                // FriendErrorText reads the body before the generation check, but the message is
                // shown only if the account is still the same.
                var failure = await FriendErrorText(response);
                if (generation == accountGeneration) ShowFriendStatus(failure);
                return;
            }
            var preview = await response.Content.ReadFromJsonAsync<FriendPreview>();
            if (generation != accountGeneration) return;
            if (preview == null)
            {
                ShowFriendStatus(T("לא הצלחנו לבדוק את הפרטים. אפשר לנסות שוב.",
                    "We couldn’t check the details. Try again."));
                return;
            }
            // A new request id is made for each preview. FriendConfirm_Click sends it with the
            // save, so confirming the same preview twice reuses it, while Edit followed by a new
            // preview gives a new id.
            friendPreview = preview;
            friendSaveRequestId = Guid.NewGuid().ToString("N");
            FriendConfirmationTitle.Text = FriendConfirmationLabel(preview);
            FriendConfirmationName.Text = preview.Name;
            FriendConfirmationContact.Text = preview.Contact;
            // friendPreview is already set when the finally block calls SetFriendBusy(false), so
            // the inputs stay read-only and Send stays disabled while the panel is open.
            FriendConfirmationPanel.IsVisible = true;
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException)
        {
            // Network failure, cancellation and unreadable JSON all show one generic message;
            // other exception types propagate.
            if (generation == accountGeneration)
                ShowFriendStatus(T("לא הצלחנו לבדוק את הפרטים. אפשר לנסות שוב.",
                    "We couldn’t check the details. Try again."));
        }
        finally
        {
            // Runs on every path, including the early returns inside the try block.
            SetFriendBusy(false);
        }
    }

    /// <summary>
    /// Reads the error code of a failed friend call, only from a JSON body, as a message for the
    /// user; any other body gives the generic text.
    /// </summary>
    private async Task<string> FriendErrorText(HttpResponseMessage response)
    {
        // The body is parsed only when its media type is application/json; any other body leaves
        // the error code null.
        var failure = response.Content.Headers.ContentType?.MediaType == "application/json"
            ? await response.Content.ReadFromJsonAsync<FriendError>()
            : null;
        // FriendRequestError.Text turns the code, or null, into the text shown to the user.
        return FriendRequestError.Text(failure?.ErrorCode, T);
    }

    /// <summary>
    /// Saves the previewed friend. The save carries the preview the user saw under the request id
    /// made for it, so a repeated confirm is the same request.
    /// </summary>
    private async void FriendConfirm_Click(object? sender, RoutedEventArgs e)
    {
        // The pattern matches copy the preview and request id into locals, so a ClearFriendPreview
        // during the await cannot change what is sent.
        if (accountBlocked || friendSending || friendPreview is not { } preview || friendSaveRequestId is not { } requestId)
            return;
        var generation = accountGeneration;
        SetFriendBusy(true);
        try
        {
            // InvitationRequest builds the POST with the preview the user saw as its body,
            // together with the request id.
            using var request = InvitationRequest(HttpMethod.Post, "api/session/friends", preview, requestId);
            using var response = await friendHttp.SendAsync(request);
            // Unlike the preview path, the generation check here comes before any error body is
            // read.
            if (generation != accountGeneration) return;
            if (!response.IsSuccessStatusCode)
            {
                ShowFriendStatus(await FriendErrorText(response));
                return;
            }
            // Both boxes are emptied before ClearFriendPreview, which makes them editable again
            // once busy ends.
            FriendNameBox.Text = FriendContactBox.Text = "";
            ClearFriendPreview();
            // This refresh runs inside the try block, so its network failures also reach the
            // handler below.
            await RefreshFriends(true);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException)
        {
            if (generation == accountGeneration)
                ShowFriendStatus(T("לא הצלחנו לשמור את החבר. אפשר לנסות שוב.", "We couldn’t save the friend. Try again."));
        }
        finally
        {
            SetFriendBusy(false);
        }
    }

    /// <summary>
    /// Returns from the confirmation panel to the input boxes. Their text is kept so the user can
    /// correct it and preview again.
    /// </summary>
    private void FriendEdit_Click(object? sender, RoutedEventArgs e)
    {
        ClearFriendPreview();
        ShowFriendStatus();
        FriendContactBox.Focus();
    }

    /// <summary>
    /// With the preview and request id dropped, a later confirm click does nothing until a new
    /// preview exists. SetFriendBusy(friendSending) reapplies the enabled and read-only states
    /// without changing the busy flag.
    /// </summary>
    private void ClearFriendPreview()
    {
        friendPreview = null;
        friendSaveRequestId = null;
        FriendConfirmationPanel.IsVisible = false;
        FriendConfirmationContact.Text = "";
        FriendConfirmationName.Text = "";
        SetFriendBusy(friendSending);
    }

    /// <summary>
    /// Send is enabled only when idle with no open preview, and the inputs are editable only in
    /// that same case. Confirm and Edit are disabled only while busy. For example, not busy with a
    /// preview open gives Send off, inputs read-only, and Confirm and Edit on.
    /// </summary>
    private void SetFriendBusy(bool busy)
    {
        friendSending = busy;
        FriendSendButton.IsEnabled = !busy && friendPreview == null;
        FriendContactBox.IsReadOnly = busy || friendPreview != null;
        FriendNameBox.IsReadOnly = busy || friendPreview != null;
        FriendConfirmButton.IsEnabled = FriendEditButton.IsEnabled = !busy;
    }

    /// <summary>
    /// The default empty text clears the status line.
    /// </summary>
    private void ShowFriendStatus(string text = "")
    {
        FriendStatus.Text = text;
    }

    /// <summary>
    /// Rebuilds the four header cells. The three sortable ones are buttons, and the column equal to
    /// friendSort gets an arrow: ▲ when ascending, ▼ when descending.
    /// </summary>
    private void UpdateFriendHeaders()
    {
        string[] labels =
        [
            T("שם או כינוי", "Name or nickname"),
            T("סטטוס הזמנה", "Invitation status"),
            T("חיבור", "Online status")
        ];
        FriendHeaders.Children.Clear();
        for (var index = 0; index < labels.Length; index++)
        {
            // Copies the loop index so each click handler keeps its own column instead of the
            // final loop value.
            var column = index;
            var label = WhiteLabel(JoinDirectionArrow(labels[index], friendSort == index, friendAscending));
            label.FontSize = 12;
            var header = new Button
            {
                Content = label,
                FontSize = 12,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Padding = new Avalonia.Thickness(5, 10),
                ClickMode = ClickMode.Release
            };
            header.Classes.Add("column");
            header.Click += (_, _) =>
            {
                // Clicking a different column selects it ascending; clicking the current column
                // flips its direction. From column 0 ascending, clicking 0 gives descending, and
                // clicking 2 gives column 2 ascending.
                friendAscending = column != friendSort || !friendAscending;
                friendSort = column;
                // Headers are rebuilt so the arrow moves, then the rows are drawn again in the new
                // order.
                UpdateFriendHeaders();
                RenderFriendRows();
            };
            Grid.SetColumn(header, column);
            FriendHeaders.Children.Add(header);
        }
        var actionHeader = new TextBlock
        {
            Text = T("פעולה", "Action"),
            Foreground = Avalonia.Media.Brushes.Wheat,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        // The fourth column is a plain label and cannot be sorted.
        Grid.SetColumn(actionHeader, 3);
        FriendHeaders.Children.Add(actionHeader);
    }

    /// <summary>
    /// Replaces every row control from renderedFriends in the current order; when that is null no
    /// rows are shown.
    /// </summary>
    private void RenderFriendRows()
    {
        FriendRows.Children.Clear();
        foreach (var row in SortedFriends())
            FriendRows.Children.Add(FriendListRow(row));
    }

    /// <summary>
    /// Column 1 sorts by the Status string, column 2 by Online (false before true), and any other
    /// value by DisplayName ignoring case. Ties fall back to Name and then Id, so rows with equal
    /// keys still come out in a fixed order. Descending reverses the whole sequence, tie-breakers
    /// included.
    /// </summary>
    private IEnumerable<FriendRow> SortedFriends()
    {
        var rows = renderedFriends ?? [];
        var sorted = (friendSort switch
        {
            1 => rows.OrderBy(row => row.Status),
            2 => rows.OrderBy(row => row.Online),
            _ => rows.OrderBy(row => row.DisplayName, StringComparer.OrdinalIgnoreCase)
        }).ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
         .ThenBy(row => row.Id);
        return friendAscending ? sorted : sorted.Reverse();
    }

    /// <summary>
    /// Appends a space and ▲ or ▼ only to the active column's label.
    /// </summary>
    private static string JoinDirectionArrow(string label, bool active, bool ascending) =>
        active ? label + (ascending ? " ▲" : " ▼") : label;

    /// <summary>
    /// Builds one friend row as a four-column grid: name, invitation status, online state and
    /// actions. The local Cell function adds each text to the grid as it creates it.
    /// </summary>
    private Control FriendListRow(FriendRow row)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,1.25*,0.95*,1.35*"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        var name = Cell(row.DisplayName, 0, Avalonia.Media.Brushes.White, true);
        // The contact appears only as a tooltip on the name. It is forced left-to-right so emails
        // and phone numbers keep their order in a right-to-left layout.
        if (!string.IsNullOrEmpty(row.Contact))
            ToolTip.SetTip(name, new TextBlock { Text = row.Contact, FlowDirection = Avalonia.Media.FlowDirection.LeftToRight });
        // Any status other than "accepted" or "declined" is shown as invited.
        var status = row.Status switch
        {
            "accepted" => T("מאושר", "Approved"),
            "declined" => T("נדחה", "Declined"),
            _ => T("הוזמן", "Invited")
        };
        Cell(status, 1, Avalonia.Media.Brushes.Wheat, false);
        // Online state is shown only for accepted friends, in green when online; every other row
        // shows a dash.
        Cell(row.Status == "accepted" ? row.Online ? T("מחובר", "Online") : T("לא זמין", "Unavailable") : "—",
            2, row.Online && row.Status == "accepted" ? Avalonia.Media.Brushes.PaleGreen : Avalonia.Media.Brushes.Wheat, false);

        // One button covers three cases, checked in this order: incoming requests open the
        // request, accepted friends get the icon-only ⊘ to unfriend, and all others remove the
        // invitation.
        var remove = new Button
        {
            Content = WhiteLabel(row.Incoming ? T("פתיחת הבקשה", "View request") :
                row.Status == "accepted" ? "⊘" : T("הסרה", "Remove")),
            ClickMode = ClickMode.Release
        };
        remove.Classes.Add("gameOption");
        // The icon-only button gets a tooltip and an accessibility name, since it has no text
        // label.
        if (row.Status == "accepted")
        {
            var tooltip = T("ניתוק חברות", "Remove friend");
            ToolTip.SetTip(remove, tooltip);
            Avalonia.Automation.AutomationProperties.SetName(remove, tooltip);
        }
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(actions, 3);
        // Play appears only for accepted friends that have a FriendId, and it is disabled while
        // the friend is offline.
        if (row.Status == "accepted" && row.FriendId != null)
        {
            var play = new Button { Content = WhiteLabel(T("שחק", "Play")), Margin = new Avalonia.Thickness(0),
                IsEnabled = row.Online, ClickMode = ClickMode.Release };
            play.Classes.Add("primaryAction");
            play.Click += InviteFriendClick(row);
            actions.Children.Add(play);
        }
        actions.Children.Add(remove);
        grid.Children.Add(actions);
        // The dialog matches the button. An incoming row offers accept and decline, an accepted
        // row offers remove, and any other row offers to cancel the invitation. Every choice
        // except the incoming ones is styled as destructive.
        remove.Click += async (_, _) =>
        {
            var incoming = row.Incoming;
            await ShowFriendDialog(row.Player, row.Name,
                incoming ? T("בקשת חברות", "Friend request") :
                row.Status == "accepted" ? T("ניתוק חברות", "Remove friend") :
                T("ביטול ההזמנה", "Cancel invitation"),
                primaryLabel: incoming ? T("אישור חברות", "Accept friend request") :
                    row.Status == "accepted" ? T("ניתוק חברות", "Remove friend") :
                    T("ביטול ההזמנה", "Cancel invitation"),
                primaryAction: () => ChangeFriend(row.Id, incoming ? "accept" : row.Status == "accepted" ? "remove" : "cancel"),
                secondaryLabel: incoming ? T("דחייה", "Decline") : null,
                secondaryAction: incoming ? () => ChangeFriend(row.Id, "decline") : null,
                destructive: !incoming);
        };
        return new Border
        {
            Padding = new Avalonia.Thickness(10, 8),
            CornerRadius = new Avalonia.CornerRadius(6),
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#173A31")),
            Child = grid
        };

        // Creates a text cell in the given column of the enclosing grid and returns it so the
        // caller can attach a tooltip. Only the name cell is trimmed with an ellipsis.
        TextBlock Cell(string text, int column, Avalonia.Media.IBrush brush, bool trim)
        {
            var cell = new TextBlock
            {
                Text = text,
                Foreground = brush,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = trim ? Avalonia.Media.TextTrimming.CharacterEllipsis : Avalonia.Media.TextTrimming.None
            };
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
            return cell;
        }
    }

    /// <summary>
    /// True only when no overlay, dialog, game or lobby action is in the way and the window is not
    /// minimized. Callers check it before starting work and again after awaits, because this state
    /// can change while a request is pending.
    /// </summary>
    private bool CanShowFriendDialog
        => embeddedDialogEscape == null && !accountBlocked && !GameHost.IsVisible && !AwayOverlay.IsVisible &&
           !AccountOverlay.IsVisible && !LobbyMessageOverlay.IsVisible && !RequiredUpdateOverlay.IsVisible &&
           !ExitOverlay.IsVisible && !invitationDialogOpen &&
           !lobbyActionInFlight && friendDialog == null && WindowState != WindowState.Minimized;

    /// <summary>
    /// Checks for incoming friend requests at most once every five seconds and shows the first one
    /// that is not deferred. The next poll time is moved forward before the request is sent, so a
    /// slow or failing call does not trigger repeated polls.
    /// </summary>
    private async Task PollFriendRequests()
    {
        if (!CanShowFriendDialog || DateTimeOffset.UtcNow < nextFriendRequestPoll)
            return;
        nextFriendRequestPoll = DateTimeOffset.UtcNow.AddSeconds(5);
        var generation = accountGeneration;
        var pending = await friendHttp.GetFromJsonAsync<PendingFriend[]>("api/session/friends/pending", lobbyNetwork.Token);
        if (generation != accountGeneration || !CanShowFriendDialog || pending == null)
            return;
        // Keeps only the deferred ids that are still pending, so answered or withdrawn requests
        // drop out and the set does not keep growing.
        deferredFriendRequests.IntersectWith(pending.Select(request => request.Id));
        // Skips deferred requests, so a request already shown is not shown again by polling while
        // it stays pending.
        var request = pending.FirstOrDefault(request => !deferredFriendRequests.Contains(request.Id));
        if (request != null) await ReviewFriendRequest(request);
    }

    /// <summary>
    /// Marks the request deferred before showing it, so choosing Later, or closing the dialog any
    /// other way, leaves it out of later polls.
    /// </summary>
    private async Task ReviewFriendRequest(PendingFriend pending)
    {
        if (!CanShowFriendDialog) return;
        deferredFriendRequests.Add(pending.Id);
        await ShowFriendDialog(pending.Player, pending.Player.Name, T("בקשת חברות", "Friend request"),
            T("אישור חברות", "Accept friend request"), () => ChangeFriend(pending.Id, "accept"),
            T("דחייה", "Decline"), () => ChangeFriend(pending.Id, "decline"));
    }

    /// <summary>
    /// Posts an action such as accept, decline, remove or cancel for the given friend id. On a
    /// failed status, EnsureSuccessStatusCode throws HttpRequestException, which ShowFriendDialog's
    /// button handler shows as a retryable error.
    /// </summary>
    private async Task ChangeFriend(string id, string action)
    {
        using var request = InvitationRequest(HttpMethod.Post, $"api/session/friends/{id}/{action}");
        using var response = await friendHttp.SendAsync(request);
        response.EnsureSuccessStatusCode();
        await RefreshFriends(true);
    }

    /// <summary>
    /// Sends a friend request for a lobby entry, using the entry's bot id and its player details.
    /// </summary>
    private Task RequestLobbyFriend(LobbyEntry entry)
        => RequestFriend(entry.Bot.Id, new FriendPlayer(entry.Name, entry.Avatar, entry.Portrait, entry.Rating));

    /// <summary>
    /// Sends a friend request by player id, passing resultId to the server as well.
    /// friendRequestsInFlight.Add fails for a player whose request is already running, so a double
    /// click sends only one request.
    /// </summary>
    private async Task RequestFriend(string playerId, FriendPlayer player, string? resultId = null)
    {
        if (!CanShowFriendDialog || !CanRequestFriend(playerId) || !friendRequestsInFlight.Add(playerId)) return;
        var generation = accountGeneration;
        try
        {
            using var request = InvitationRequest(HttpMethod.Post, "api/session/friends/lobby", new { playerId, resultId });
            using var response = await friendHttp.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var failure = response.Content.Headers.ContentType?.MediaType == "application/json"
                    ? await response.Content.ReadFromJsonAsync<FriendError>()
                    : null;
                // A duplicate means the server already has this friend, so the list is refreshed
                // before the error is reported.
                if (failure?.ErrorCode == "friend_duplicate")
                    await RefreshFriends(true);
                // A too-many-requests status and a full friend list both become the same limited
                // code.
                if (response.StatusCode == HttpStatusCode.TooManyRequests || failure?.ErrorCode == "friend_list_full")
                    throw new FriendRequestException("friend_request_limited");
                throw new FriendRequestException(failure?.ErrorCode);
            }
            // sentFriendRequests.Add returns true only the first time for this player; only then
            // are the single, match and recent-game lists rebuilt.
            if (generation == accountGeneration && sentFriendRequests.Add(playerId))
            {
                BuildRows(Filtered(single), SingleRows, singleSort, singleAscending, true);
                BuildRows(Filtered(match), MatchRows, matchSort, matchAscending, true);
                RenderRecentGames(recentFriendGames);
            }
            await RefreshFriends(true);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException)
        {
            if (generation != accountGeneration) return;
            if (error is not FriendRequestException)
                await RefreshFriends(true);
            // No error notice is shown if a request to this player is already recorded as sent, or
            // when no dialog can open now.
            if (sentFriendRequests.Contains(playerId) || !CanShowFriendDialog) return;
            var text = FriendRequestError.Text((error as FriendRequestException)?.Code, T);
            // Shows a notice-only dialog whose single button just closes it.
            await ShowFriendDialog(null, "", text, T("סגירה", "Close"), () => Task.CompletedTask, noticeOnly: true);
        }
        finally
        {
            // Always releases the player id so a later request can be made.
            friendRequestsInFlight.Remove(playerId);
        }
    }

    /// <summary>
    /// Shows a modal friend prompt and completes when the prompt closes. The primary and secondary
    /// actions run on click. If an action succeeds the dialog closes; if it fails with a network,
    /// cancellation or JSON error, an error line appears and the buttons are enabled again for a
    /// retry.
    /// </summary>
    private async Task ShowFriendDialog(FriendPlayer? player, string name, string title, string primaryLabel, Func<Task> primaryAction,
        string? secondaryLabel = null, Func<Task>? secondaryAction = null, bool noticeOnly = false,
        bool destructive = false)
    {
        if (!CanShowFriendDialog) return;
        // RunContinuationsAsynchronously keeps the code awaiting the dialog from running inside
        // TrySetResult, for example inside a button's click handler.
        var dialog = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var avatar = new TextBlock { FontSize = 28, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        AvatarPortrait.Show(avatar, player?.Avatar ?? "👤", player?.Portrait);
        var avatarFrame = new Border
        {
            Width = 60,
            Height = 60,
            CornerRadius = new Avalonia.CornerRadius(30),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#285951")),
            Child = avatar
        };
        var error = new TextBlock { Foreground = Avalonia.Media.Brushes.Wheat, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        var buttons = new WrapPanel { ItemSpacing = 8, LineSpacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        // In a notice, the primary button has no action and only closes the dialog.
        AddDialogButton(primaryLabel, noticeOnly ? "dismissAction" : destructive ? "dangerAction" : "continueAction",
            noticeOnly ? null : primaryAction);
        if (secondaryLabel != null) AddDialogButton(secondaryLabel, "dangerAction", secondaryAction);
        // Dialogs that are not notices get a closing button: Cancel when there is one choice,
        // Later when there is a secondary action.
        if (!noticeOnly) AddDialogButton(secondaryLabel == null ? T("ביטול", "Cancel") : T("אחר כך", "Later"),
            "dismissAction", null);
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock { Text = title, Foreground = Avalonia.Media.Brushes.Wheat, FontSize = 23,
            FontWeight = Avalonia.Media.FontWeight.Bold, TextAlignment = Avalonia.Media.TextAlignment.Center,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        body.Children.Add(avatarFrame);
        body.Children.Add(new TextBlock { Text = name, Foreground = Avalonia.Media.Brushes.White, FontSize = 18,
            TextAlignment = Avalonia.Media.TextAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        if (noticeOnly)
        {
            // Removes index 2 (the name) before index 1 (the avatar) so the first removal does not
            // shift the second; a notice keeps only its title.
            body.Children.RemoveAt(2);
            body.Children.RemoveAt(1);
        }
        if (player != null)
        {
            // The rank name is derived from the rating points and shown next to the rating.
            var rank = Evvilio.Game.PlayerRanks.FromPoints(player.Rating);
            body.Children.Add(new TextBlock { Text = $"{UiText.Rank(languageCode, rank.Name)}  •  {player.Rating}",
                Foreground = Avalonia.Media.Brushes.Wheat, TextAlignment = Avalonia.Media.TextAlignment.Center });
        }
        body.Children.Add(error);
        body.Children.Add(buttons);
        body.Margin = new Avalonia.Thickness(20);
        // Set just before awaiting, so CanShowFriendDialog is false while this dialog is open and
        // ClearFriends can complete it.
        friendDialog = dialog;
        // The callback lets the dialog be completed when it is dismissed. The finally block clears
        // friendDialog only if it still refers to this dialog.
        try { await ShowEmbeddedDialog(body, 460, dialog, () => dialog.TrySetResult()); }
        finally { if (ReferenceEquals(friendDialog, dialog)) friendDialog = null; }

        void AddDialogButton(string label, string style, Func<Task>? action)
        {
            var button = new Button { Content = WhiteLabel(label) };
            button.Classes.Add(style);
            button.Click += async (_, _) =>
            {
                if (action == null)
                {
                    dialog.TrySetResult();
                    return;
                }
                // Every button is disabled while the action runs, so the same action cannot start
                // twice.
                foreach (var child in buttons.Children) child.IsEnabled = false;
                error.IsVisible = false;
                try
                {
                    await action();
                    dialog.TrySetResult();
                }
                catch (Exception failure) when (failure is HttpRequestException or OperationCanceledException or JsonException)
                {
                    error.Text = T("הפעולה נכשלה. אפשר לנסות שוב.", "The action failed. Try again.");
                    error.IsVisible = true;
                    foreach (var child in buttons.Children) child.IsEnabled = true;
                }
            };
            buttons.Children.Add(button);
        }
    }

    /// <summary>
    /// Resets all friend state the window keeps. It completes any open friend dialog, forgets
    /// deferred, sent and lobby friend ids, and makes the next poll and refresh due at once.
    /// </summary>
    private void ClearFriends()
    {
        // Completing the dialog lets ShowFriendDialog return and clear friendDialog.
        friendDialog?.TrySetResult();
        deferredFriendRequests.Clear();
        nextFriendRequestPoll = default;
        ClearLobbyMessages();
        ClearOpenSeries();
        ClearFriendPreview();
        FriendContactBox.Text = "";
        FriendNameBox.Text = "";
        ShowFriendStatus();
        renderedFriends = null;
        lobbyFriendIds.Clear();
        sentFriendRequests.Clear();
        recentFriendGames = [];
        nextFriendRefresh = default;
        friendRefreshPending = false;
        FriendRows.Children.Clear();
    }

    /// <summary>
    /// Raises a synthetic Escape key-down event on the window, as if the user had pressed Escape.
    /// </summary>
    private void Escape()
    {
        RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
    }

    /// <summary>
    /// Throws InvalidOperationException carrying the explanation when the condition is false.
    /// </summary>
    private static void Check(bool condition, string explanation)
    {
        if (!condition)
            throw new InvalidOperationException(explanation);
    }
}
