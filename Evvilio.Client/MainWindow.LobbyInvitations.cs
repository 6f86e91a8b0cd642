/*
 * Builds the rows of the lobby's single-game and match tables and runs the polling loop that sends
 * and tracks game invitations. Row fills a six-column grid through AddIdentity and AddCell, and
 * reads lobbyActionInFlight to decide whether its Play button is enabled. BeginLobbyAction and
 * EndLobbyAction set and clear that flag and rebuild both tables, so every button follows it.
 * PollInvitations sends a presence heartbeat, falls back to a plain invitations GET when that
 * fails, and then handles exactly one branch: the outgoing invitation, an incoming acceptance, a
 * joined series, a pending invitation, or friend requests. SendInvitation records a pending
 * creation through BeginOutgoingInvitation before sending it, which lets later polls resend the
 * same body.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;
using System.Text.Json;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using System.Net.WebSockets;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Avalonia.Automation;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private Control Row(LobbyEntry entry, bool playable, int index, bool matchRow)
    {
        // An entry can be invited only if it accepts invitations and its status is "available". In
        // the match table its id must also start with "bot-", so a match row whose id is "user-7"
        // is never invitable.
        bool invitable = entry.AcceptsInvitations && entry.Status == "available" &&
                         (!matchRow || entry.Bot.Id.StartsWith("bot-", StringComparison.Ordinal));
        bool privatePlayer = entry.Status == "private";
        // The label follows the same three cases as the style class below: Private, Play when
        // invitable and playable, and Unavailable otherwise. The button is also disabled while any
        // lobby action is in flight.
        var action = new Button
        {
            Content = WhiteLabel(privatePlayer ? T("פרטי", "Private") :
                                    invitable && playable ? T("שחק", "Play") : T("לא זמין", "Unavailable")),
            MinWidth = 44,
            IsEnabled = invitable && playable && !lobbyActionInFlight,
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold,
            FontSize = 10
        };
        action.Classes.Add("rowAction");
        action.Classes.Add(privatePlayer ? "private" : invitable && playable ? "available" : "soon");
        if (invitable && playable)
            action.Click += async (_, _) =>
            {
                // In visualQa mode the game opens directly against the bot, and no server
                // invitation is made.
                if (visualQa) await OpenGame(entry.Bot);
                else await SendInvitation(entry, matchRow);
            };
        // testBotAction keeps the first invitable button across rebuilds. matchPreviewAction keeps
        // the first button that is neither playable nor private, because ??= never replaces a
        // value that is already set.
        if (testBotAction is null && invitable) testBotAction = action;
        if (!playable && !privatePlayer) matchPreviewAction ??= action;

        // The columns hold identity, opponent, rating, status, viewers and the action button, in
        // that order. The flow direction is mirrored when the UI is right-to-left.
        var grid = new Grid
        {
            ColumnDefinitions = new("2.2*,1.8*,1.15*,1.25*,1*,1.25*"),
            MinHeight = 42,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ClipToBounds = true,
            FlowDirection = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        var rank = entry.Bot.Rank;
        var identity = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0)
        };
        identity.Children.Add(new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.Parse(rank.Color)),
            BorderBrush = new SolidColorBrush(Color.Parse("#F3E3BD")),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = entry.Avatar, Foreground = Brushes.White,
                FontWeight = FontWeight.Bold, FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        identity.Children.Add(new StackPanel
        {
            Spacing = 0, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = entry.Name,
                    Foreground = new SolidColorBrush(Color.Parse("#FFF5DE")),
                    FontWeight = FontWeight.SemiBold
                },
                new TextBlock
                {
                    Text = UiText.Rank(languageCode, rank.Name),
                    Foreground = new SolidColorBrush(Color.Parse(rank.Color)),
                    FontSize = 9, FontWeight = FontWeight.Bold
                }
            }
        });
        grid.Children.Add(identity);
        // Friends get a badge. Other entries get add-friend controls, but only outside visualQa,
        // for someone other than the local user, with a non-empty id that accepts invitations, and
        // only when CanRequestFriend allows it.
        if (lobbyFriendIds.Contains(entry.Bot.Id))
        {
            identity.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#102E39")),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 2), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = T("חבר", "Friend"),
                    Foreground = Brushes.PaleGreen, FontSize = 10
                }
            });
        }
        else if (!visualQa && entry.Bot.Id != localUserId && entry.AcceptsInvitations &&
               !string.IsNullOrEmpty(entry.Bot.Id) && CanRequestFriend(entry.Bot.Id))
        {
            var friendInvitation = new MenuItem { Header = T("הוספת חבר", "Add a friend") };
            friendInvitation.Click += async (_, _) => await RequestLobbyFriend(entry);
            identity.ContextMenu = new ContextMenu { Items = { friendInvitation } };
            // A transparent background makes the whole identity panel receive pointer input, so
            // the context menu opens anywhere on it and not only over its text.
            identity.Background = Brushes.Transparent;
            var add = new Button
            {
                Content = WhiteLabel("＋"), FontSize = 13, Padding = new Thickness(5, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            add.Classes.Add("rowAction");
            string accessibleName = T("הוספת חבר", "Add a friend");
            AutomationProperties.SetName(add, accessibleName);
            ToolTip.SetTip(add, accessibleName);
            add.Click += async (_, _) => await RequestLobbyFriend(entry);
            // Inserting at index 1 puts the + button between the avatar badge and the name stack.
            identity.Children.Insert(1, add);
        }
        AddIdentity(grid, entry.Opponent, 1);
        AddCell(grid, entry.Rating.ToString(), 2);
        // The status text is chosen in this order: "unavailable" shows Unavailable, then private
        // shows Private. An invitable entry shows "5 points · clock" in the match table and
        // Available in the single table. Every other case shows Playing.
        AddCell(grid, entry.Status == "unavailable" ? T("לא זמין", "Unavailable") :
                      privatePlayer ? T("פרטי", "Private") : invitable ? matchRow ?
                      T("5 נקודות", "5 points") + " · " + ClockLabel("normal") :
                      T("פנוי", "Available") : T("משחק", "Playing"), 3);
        // Private players show a dash in place of their viewer count.
        AddCell(grid, privatePlayer ? "—" : entry.Viewers.ToString(), 4);
        Grid.SetColumn(action, 5);
        action.Margin = new Thickness(8, 5);
        grid.Children.Add(action);
        return new Border { HorizontalAlignment = HorizontalAlignment.Stretch, Background = RowBackground(privatePlayer, index),
            BorderBrush = new SolidColorBrush(Color.Parse("#8C6638")),
            BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
    }

    /// <summary>
    /// The opponent is looked up by display name across the single list and then the match list,
    /// and the first match wins. A blank name becomes a dash cell. An unknown name falls back to
    /// grey, a generic avatar glyph and an empty rank line.
    /// </summary>
    private void AddIdentity(Grid grid, string name, int column)
    {
        if (string.IsNullOrWhiteSpace(name)) { AddCell(grid, "—", column); return; }
        LobbyEntry? player = single.Concat(match).FirstOrDefault(candidate => candidate.Name == name);
        BotProfile? profile = player?.Bot;
        string color = profile?.Rank.Color ?? "#78909C";
        var avatar = new TextBlock
        {
            Text = player?.Avatar ?? "👤", FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var badge = new Border
        {
            Width = 25, Height = 25, CornerRadius = new CornerRadius(13),
            Background = new SolidColorBrush(Color.Parse(color)),
            Child = avatar
        };
        AvatarPortrait.Show(avatar, player?.Avatar ?? "👤", player?.Portrait);
        var text = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = name,
                Foreground = new SolidColorBrush(Color.Parse("#FFF5DE")),
                FontWeight = FontWeight.SemiBold
            });
        text.Children.Add(new TextBlock
        {
            Text = profile is null ? "" : UiText.Rank(languageCode, profile.Rank.Name),
            Foreground = new SolidColorBrush(Color.Parse(color)),
            FontSize = 9
        });
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Margin = new Thickness(8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(badge);
        panel.Children.Add(text);
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);
    }

    /// <summary>
    /// Plain text cell for a grid column. Long text is cut with an ellipsis so the row keeps its
    /// height.
    /// </summary>
    private static void AddCell(Grid grid, string text, int column)
    {
        var block = new TextBlock
        {
            Text = text, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = new SolidColorBrush(Color.Parse("#F1E4C8")),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(12, 0)
        };
        Grid.SetColumn(block, column);
        grid.Children.Add(block);
    }

    /// <summary>
    /// Returns false and changes nothing if the account is blocked, the lobby version is blocked, a
    /// message overlay is open, the lease is missing outside visualQa, another action is running,
    /// or an invitation or acceptance is still outstanding. It also refuses while a game is shown,
    /// unless fromGame is set.
    /// </summary>
    private bool BeginLobbyAction(string state, bool fromGame = false)
    {
        if (accountBlocked || LobbyVersionBlocked ||
            LobbyMessageOverlay.IsVisible || (!visualQa && accountLease is null) ||
            lobbyActionInFlight ||
            outgoingInvitation.HasOutstanding || pendingIncomingAcceptance is not null ||
            (!fromGame && GameHost.IsVisible))
        {
            return false;
        }
        lobbyActionInFlight = true;
        QuickPlayButton.IsEnabled = false;
        // Rebuilding both tables now disables every row's Play button, because Row reads
        // lobbyActionInFlight.
        BuildRows(Filtered(single), SingleRows, singleSort, singleAscending);
        BuildRows(Filtered(match), MatchRows, matchSort, matchAscending);
        return true;
    }

    private void EndLobbyAction()
    {
        // The flag stays true while an outgoing invitation or an incoming acceptance is still
        // open, so the rows stay disabled until the poll loop settles it.
        lobbyActionInFlight = outgoingInvitation.HasOutstanding || pendingIncomingAcceptance is not null;
        QuickPlayButton.IsEnabled = !accountBlocked && !GameHost.IsVisible &&
                                    !invitationDialogOpen && pendingInvitationCreation?.InFlight != true;
        // The quick-play caption becomes Cancel invitation while an outgoing invitation is
        // outstanding, or Continue while an acceptance is pending. Otherwise it shows the normal
        // label.
        QuickPlayButton.Content = QuickPlayCaption(outgoingInvitation.HasOutstanding ?
            T("בטל הזמנה", "Cancel invitation") : pendingIncomingAcceptance is not null ?
            T("המשך", "Continue") : QuickPlayLabel());
        BuildRows(Filtered(single), SingleRows, singleSort, singleAscending);
        BuildRows(Filtered(match), MatchRows, matchSort, matchAscending);
    }

    private HttpRequestMessage InvitationRequest(HttpMethod method,
                                                 string path,
                                                 object? body = null,
                                                 string? requestId = null)
    {
        var request = new HttpRequestMessage(method, path);
        // Only POST requests get a request-id header. A caller can pass the same id to repeat a
        // request; otherwise a new 32-hex-digit GUID ("N" format) is used.
        if (method == HttpMethod.Post)
            request.Headers.TryAddWithoutValidation(
                "X-Nino65-Request-Id", requestId ?? Guid.NewGuid().ToString("N"));
        if (body is not null) request.Content = JsonContent.Create(body);
        return request;
    }

    /// <summary>
    /// True only when the window is shown and not minimized, no blocking overlay or dialog is open,
    /// the account holds a lease, availability is not being saved, and no invitation or acceptance
    /// is in progress.
    /// </summary>
    private bool CanReceiveLobbyPair =>
        !AwayOverlay.IsVisible && WindowState != WindowState.Minimized &&
        CanApplyUpdate && !LobbyMessageOverlay.IsVisible && !ExitOverlay.IsVisible &&
        !accountBlocked && accountLease is not null && friendDialog is null &&
        pendingAvailability is null && !savingInvitationAvailability &&
        !outgoingInvitation.HasOutstanding && pendingIncomingAcceptance is null;

    private async Task<HumanInvitation[]?> SendLobbyHeartbeat(string? tracked,
                                                              CancellationToken token)
    {
        // Asks the server for a 5-point pairing when the match tab is visible or availability is
        // match-only, and a single game (target 1) otherwise.
        int target = MatchTabContent.IsVisible || invitationAvailability is { Single: false, Match: true } ? 5 : 1;
        // When the client cannot take a pairing right now, it reports paused presence without a
        // target.
        string path = CanReceiveLobbyPair
            ? $"api/presence?lobby={automaticLobbyId:N}&target={target}&pair=1"
            : $"api/presence?lobby={automaticLobbyId:N}&paused=1";
        if (AwayOverlay.IsVisible || GameHost.IsVisible) path += "&away=1";
        path += "&includeInvitations=1";
        if (tracked is not null)
            path += "&invitationId=" + Uri.EscapeDataString(tracked);
        using var request = new HttpRequestMessage(HttpMethod.Post, path);
        using HttpResponseMessage response = await lobbyHttp.SendAsync(request, token);
        // A failed status or an empty body returns null. PollInvitations treats that null as a
        // signal to fetch invitations directly.
        return response.IsSuccessStatusCode
            ? (await response.Content.ReadFromJsonAsync<LobbyHeartbeat>(token))?.Invitations
            : null;
    }

    private async Task PollInvitations()
    {
        CheckLobbyActivity();
        // A poll runs only when no dialog is open, the user is not away, and no earlier poll is
        // still running. While a game is shown, it runs only if that game view offers a rematch.
        bool idle = !AwayOverlay.IsVisible && !clockDialogOpen &&
                    !invitationPollInFlight && !invitationDialogOpen &&
                    friendDialog is null &&
                    (!GameHost.IsVisible ||
                     (GameHost.Content as GameView) is { RematchOpponentId: not null });
        if (!idle) return;
        invitationPollInFlight = true;
        var token = lobbyNetwork.Token;
        try
        {
            SavePendingAvailability();
            if (!GameHost.IsVisible) { RefreshOwnProfile(); RefreshDirectory(); }
            // The heartbeat tracks the outgoing invitation first, and the incoming acceptance only
            // when there is no outgoing one.
            string? tracked = outgoingInvitation.Pending?.InvitationId ??
                              pendingIncomingAcceptance?.Invitation.Id;
            HumanInvitation[]? invitations =
                accountBlocked
                    ? null
                    : await SendLobbyHeartbeat(tracked, token);
            // Stops here, before touching UI state, if the lobby network token was cancelled while
            // the heartbeat was awaited.
            token.ThrowIfCancellationRequested();
            RefreshFriends();
            RefreshOpenSeries();
            if (accountBlocked) return;
            if (invitations is null)
            {
                // Without a tracked id the fallback asks for every actionable invitation. With
                // one, it uses the tracker's recovery path for that id.
                string path = tracked is null ? "api/invitations?actionable=1" :
                    OutgoingInvitationTracker.RecoveryPath(tracked);
                using var request = InvitationRequest(HttpMethod.Get, path);
                using var response = await lobbyHttp.SendAsync(request, token);
                if (!response.IsSuccessStatusCode) return;
                invitations = await response.Content.ReadFromJsonAsync<HumanInvitation[]>(token) ?? Array.Empty<HumanInvitation>();
            }
            // An overlay may have opened during the awaits above. If so, nothing is acted on in
            // this poll.
            if (AwayOverlay.IsVisible || AccountOverlay.IsVisible || LobbyMessageOverlay.IsVisible)
                return;
            if (outgoingInvitation.Pending is { } bookmark)
            {
                // Our invitation is matched by both its id and its sender. If the server does not
                // yet list it, an unsent creation is retried after RetryAt, as long as it is not
                // cancelled and has made fewer than 3 attempts.
                if (invitations.FirstOrDefault(value =>
                    value.Id == bookmark.InvitationId && value.SenderId == bookmark.ActorId) is { } mine)
                    await ObserveOutgoingInvitation(mine, true);
                else if (pendingInvitationCreation is { InFlight: false } creation
                         && !creation.CancelRequested && creation.Attempts < 3
                         && DateTimeOffset.UtcNow >= creation.RetryAt)
                    await SendPendingInvitation();
                EndLobbyAction();
            }
            else if (pendingIncomingAcceptance is not null)
            {
                await ReconcileIncomingAcceptance(invitations);
            }
            else if (lobbyActionInFlight)
            {
                // Another lobby action owns the UI, so no invitation is shown or opened.
                return;
            }
            else
            {
                string? rematchOpponentId = (GameHost.Content as GameView)?.RematchOpponentId;
                // Finds an accepted series game addressed to us that has a game id, does not need
                // both players to confirm, has not expired, and has not been opened yet.
                HumanInvitation? joined = GameHost.IsVisible || AccountOverlay.IsVisible ? null : invitations
                    .FirstOrDefault(value => value.RecipientId == localUserId &&
                        value.Status == "accepted" && value.SeriesOfferId is not null &&
                        !value.RequiresBoth && value.GameId is not null &&
                        !openedPublishedSeries.Contains(value.Id) &&
                        value.ExpiresAt > DateTimeOffset.UtcNow);
                // The id is recorded only when OpenSessionGame reports success, so a failed open
                // is tried again on the next poll.
                if (joined is not null && await OpenSessionGame(
                    joined.GameId, joined.SenderName, joined.TargetPoints))
                    openedPublishedSeries.Add(joined.Id);
                else if (invitations.Where(value =>
                    (rematchOpponentId is null || value.SenderId == rematchOpponentId) &&
                    value.RecipientId == localUserId && value.Status == "pending" &&
                    value.ExpiresAt > DateTimeOffset.UtcNow)
                    .OrderBy(value => value.CreatedAt)
                    .FirstOrDefault() is { } invitation)
                    await ShowIncomingInvitation(invitation);
                else await PollFriendRequests();
            }
        }
        catch { }
        finally { invitationPollInFlight = false; }
    }

    private async Task SendInvitation(LobbyEntry entry, bool matchRow)
    {
        int target = matchRow ? BotSeriesTarget : 1;
        (int points, string clock)? selected = matchRow
            ? (BotSeriesTarget, "normal")
            : await ChooseClock(T("שלח הזמנה", "Send invitation"), target);
        if (selected is null) return;
        target = selected.Value.points;
        if (!BeginLobbyAction("inviting")) return;
        try
        {
            // Any target above 1 is sent as a "match". For example, 3 points gives game "match"
            // and targetPoints 3, while 1 point gives "single".
            BeginOutgoingInvitation("api/invitations", new {
                recipientId = entry.Bot.Id, game = target > 1 ? "match" : "single",
                targetPoints = target, satirePolicy = selected.Value.clock
            }, entry.Name, target, entry.Bot.Id);
            await SendPendingInvitation();
        }
        finally { EndLobbyAction(); }
    }

    /// <summary>
    /// Registers the invitation with the tracker and serializes the body once, so every retry from
    /// PollInvitations resends the same JSON to the same path.
    /// </summary>
    private void BeginOutgoingInvitation(string path, object body, string name,
                                         int target, string opponentId)
    {
        outgoingInvitation.Begin(localUserId, null, name, target);
        pendingInvitationCreation = new PendingInvitationCreation(
            path, JsonSerializer.Serialize(body), name, opponentId);
    }
}
