/*
 * Handles the account side of the main window and the lobby tables. Sign-out and token rejection
 * both go through ReturnToSignIn and BlockForAccount. These clear invitation, availability and
 * profile state, then show the login overlay. While an account is required, the account panel
 * closes without re-enabling the lobby. Website pages open in the system browser using WebBase,
 * and launch failures are swallowed. Lobby tables are filtered by status and sorted by a column.
 * They are then matched against the existing row controls, so rows whose presentation is unchanged
 * are kept and only moved, while others are inserted or removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Resolved on every read, so a changed environment variable takes effect on the next page
    /// opened. The EVVILIO variable wins over the NINO65 one, and the built-in address is used
    /// only when both are unset.
    /// </summary>
    internal static string WebBase
    {
        get
        {
            // The first variable that is not null is used. A malformed value makes the Uri
            // constructor throw each time the property is read.
            var address = new Uri(
                Environment.GetEnvironmentVariable("EVVILIO_WEBSITE_URL")
                ?? Environment.GetEnvironmentVariable("NINO65_WEBSITE_URL")
                ?? "https://game-portal.example");
            if (!address.IsLoopback && address.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("Website requires HTTPS.");
            }

            // AbsoluteUri gives a bare host a trailing slash. Trimming it lets callers append
            // paths such as "/contact" without a double slash.
            return address.AbsoluteUri.TrimEnd('/');
        }
    }

    private void ApplyAccountLanguage()
    {
        AccountTitle.Text = T("החשבון שלי", "My account");
        AccountEmailLabel.Text = T(
            "הנך מחובר למשחק באמצעות כתובת הדוא״ל",
            "You are signed in to the game with this email address");
        AccountSignOutButton.Content = WhiteLabel(T("יציאה מהחשבון", "Sign Out"));
        AccountWebsiteButton.Content = WhiteLabel(T("החשבון שלי באתר", "My account on the website"));
        AccountCloseButton.Content = T("סגור", "Close");
    }

    private void ShowAccountStatus(string? message)
    {
        AccountStatus.Text = message;
        // Null hides the status line, and any other text shows it.
        AccountStatus.IsVisible = message is not null;
    }

    private void DismissAccountPanel()
    {
        // Returning when the panel is already hidden means repeated calls, such as the one from
        // BlockForAccount, cancel nothing and move no focus.
        if (!AccountOverlay.IsVisible)
        {
            return;
        }

        accountEmailRequest?.Cancel();
        AccountOverlay.IsVisible = false;
        AccountEmailText.Text = null;
        ShowAccountStatus(null);
        // The lobby is re-enabled and AccountButton focused only when no account is required.
        // While blocked, focus stays with the login overlay.
        LobbyRoot.IsEnabled = !accountBlocked;
        if (!accountBlocked)
        {
            AccountButton.Focus();
        }
    }

    private void AccountClose_Click(object? sender, RoutedEventArgs e)
    {
        // The close button does nothing while signOutInFlight is set.
        if (!signOutInFlight)
        {
            DismissAccountPanel();
        }
    }

    private void AccountWebsite_Click(object? sender, RoutedEventArgs e)
    {
        OpenAccountPage();
    }

    private void Help_Click(object? sender, RoutedEventArgs e)
    {
        OpenWebsitePage("/help");
    }

    private void Contact_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Unlike OpenWebsitePage, this adds no lang query. An invalid WebBase or a failed
            // browser launch is swallowed, so the click then has no effect.
            Process.Start(new ProcessStartInfo(WebBase + "/contact") { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    private void OpenAccountPage(string fragment = "")
    {
        OpenWebsitePage("/account", fragment);
    }

    private void OpenWebsitePage(string path, string fragment = "")
    {
        try
        {
            var uri = new Uri(new Uri(WebBase), $"{path}?lang={Uri.EscapeDataString(languageCode)}{fragment}");
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    private async void Login_Click(object? sender, RoutedEventArgs e)
    {
        // A click while a sign-in attempt exists cancels it instead of starting a second one.
        // UpdateLoginLabels shows the button as Cancel in that state.
        var attempt = signInAttempt;
        if (attempt is not null)
        {
            attempt.Cancel();
            return;
        }

        await ConnectGameAccount();
    }

    private void ManageDevices_Click(object? sender, RoutedEventArgs e)
    {
        OpenAccountPage("#devices");
    }

    private void UpdateLoginLabels()
    {
        bool waiting = signInAttempt is not null;
        LoginButton.Classes.Set("primaryAction", !waiting);
        LoginButton.Classes.Set("dismissAction", waiting);
        LoginButton.Content = waiting ? T("ביטול", "Cancel") : T("כניסה", "Sign in");
        ManageDevicesButton.Content = WhiteLabel(T("ניהול מחשבים", "Manage computers"));
    }

    private void ShowLoginStatus(string? message)
    {
        LoginStatus.Text = message;
        LoginStatus.IsVisible = message is not null;
    }

    private void ReleaseAccountLease()
    {
        accountLease?.Dispose();
        accountLease = null;
    }

    private void OnGameAccountRejected(GameView game, string rejectedToken)
    {
        // Only the game view currently hosted can trigger a rejection. Views already replaced are
        // ignored.
        if (!ReferenceEquals(GameHost.Content, game))
        {
            return;
        }

        RejectDeviceSession(rejectedToken);
    }

    private void RejectDeviceSession(string rejectedToken)
    {
        try
        {
            // A file-access failure while clearing the rejected token is ignored, so the user
            // still returns to sign-in.
            DeviceSignIn.ClearRejected(rejectedToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        ReturnToSignIn();
    }

    private void ReturnToSignIn()
    {
        // Account-bound state (generation, friends, lease, invitations) is dropped before the game
        // view closes and the lobby is blocked.
        accountGeneration++;
        ClearFriends();
        ReleaseAccountLease();
        outgoingInvitation.Reset();
        pendingInvitationCreation = null;
        pendingIncomingAcceptance = null;
        CloseGameView();
        BlockForAccount();
        EndLobbyAction();
    }

    private void BlockForAccount()
    {
        DevelopmentWindow.Hide(OpenTestWindowButton);
        // Availability saving is reset. The failure count goes to zero and the retry time to
        // MinValue, so the retry time is already past after the next sign-in.
        accountBlocked = true;
        savingInvitationAvailability = false;
        pendingAvailability = null;
        availabilitySaveFailures = 0;
        availabilityRetryAt = DateTimeOffset.MinValue;
        ShowInvitationAvailability(null);
        // A fresh Guid ensures the next account does not reuse the previous automaticLobbyId.
        automaticLobbyId = Guid.NewGuid();
        InvitationSaveStatus.IsVisible = false;
        // accountBlocked is already true here, so DismissAccountPanel keeps LobbyRoot disabled and
        // does not focus AccountButton. LoginButton takes focus next.
        DismissAccountPanel();
        LoginOverlay.IsVisible = true;
        LobbyRoot.IsEnabled = false;
        QuickPlayButton.IsEnabled = false;
        LoginButton.Focus();
        ShowLoginStatus(null);
        ManageDevicesButton.IsVisible = false;
        MyNameText.Text = T("התחברו לחשבון", "Connect your account");
        AvatarPortrait.Show(MyAvatarText, "🎲", null);
        ToolTip.SetTip(MyNameText, null);
        // The rating goes back to 100 before UpdateOwnRank redraws the rank.
        currentRating = 100;
        UpdateOwnRank();
        RecentGames.Children.Clear();
    }

    private static bool NeedsAccountAtStartup()
    {
        // An active development window skips the account requirement entirely.
        if (DevelopmentWindow.IsActive)
        {
            return false;
        }

        // Any one condition requires an account: DeviceSignIn.RequiresAccount, an --installed
        // argument, or a server off loopback with no usable session token. A whitespace-only token
        // counts as missing. An EVVILIO token of whitespace still hides the NINO65 one, because ??
        // only skips null.
        return DeviceSignIn.RequiresAccount
            || Environment.GetCommandLineArgs().Contains("--installed", StringComparer.Ordinal)
            || (!ClientConnection.BaseAddress.IsLoopback
                && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("EVVILIO_SESSION_TOKEN")
                    ?? Environment.GetEnvironmentVariable("NINO65_SESSION_TOKEN")));
    }

    private async Task PrepareInstalledAccount()
    {
        if (!NeedsAccountAtStartup())
        {
            return;
        }

        // RequireAccount is called for every startup that needs an account, before the --installed
        // check.
        DeviceSignIn.RequireAccount();

        string[] arguments = Environment.GetCommandLineArgs();
        if (!arguments.Contains("--installed", StringComparer.Ordinal))
        {
            return;
        }

        // [13..] drops the 13-character "--enrollment=" prefix, so "--enrollment=a.json" gives
        // "a.json". Only the first matching argument is used.
        string? enrollmentFile = arguments.FirstOrDefault(argument => argument.StartsWith("--enrollment=", StringComparison.Ordinal))?[13..];
        if (enrollmentFile is not null)
        {
            // Enrollment gets 20 seconds. A timeout or any other failure is swallowed, and startup
            // continues without enrollment.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try
            {
                await DeviceSignIn.Enroll(enrollmentFile, null, timeout.Token);
            }
            catch (Exception)
            {
                return;
            }
        }
    }

    private void SetLobbyTab(bool showMatch, bool showFriends = false)
    {
        SingleTabContent.IsVisible = !showMatch && !showFriends;
        MatchTabContent.IsVisible = showMatch;
        FriendsTabContent.IsVisible = showFriends;
        // The friends tab hides the status filter and the quick-play controls.
        StatusFilter.IsVisible = QuickPlayButton.IsVisible = !showFriends;
        QuickPlayControls.IsVisible = !showFriends;
        // Quick play stretches on the match tab and is centered on the single tab.
        QuickPlayButton.HorizontalAlignment = showMatch
            ? HorizontalAlignment.Stretch
            : HorizontalAlignment.Center;
        if (!showMatch)
        {
            SeriesActionError.IsVisible = false;
        }
        SingleTabButton.Classes.Set("selected", SingleTabContent.IsVisible);
        MatchTabButton.Classes.Set("selected", showMatch);
        FriendsTabButton.Classes.Set("selected", showFriends);
        // The caption is only refreshed when no lobby action is in flight.
        if (!lobbyActionInFlight)
        {
            QuickPlayButton.Content = QuickPlayCaption(QuickPlayLabel());
        }
    }

    private void Filter_Changed(object? sender, RoutedEventArgs e)
    {
        // Returns when either row host is null, in which case nothing is rebuilt.
        if (SingleRows is null || MatchRows is null)
        {
            return;
        }
        // Both tables are rebuilt with their current column and direction. Unlike Sort, this never
        // toggles the direction.
        BuildRows(Filtered(single), SingleRows, singleSort, singleAscending, playable: true);
        BuildRows(Filtered(match), MatchRows, matchSort, matchAscending, playable: true);
    }

    private List<LobbyEntry> Filtered(List<LobbyEntry> source)
    {
        // Index 0, or any index not listed, means no filtering. A new list is always returned.
        string? status = StatusFilter.SelectedIndex switch
        {
            1 => "available",
            2 => "playing",
            3 => "private",
            _ => null
        };
        return source.Where(entry => status is null || entry.Status == status).ToList();
    }

    private void SortSingle_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // The button Tag names the column, and a missing Tag sorts by Name.
            Sort(ref singleSort, ref singleAscending, button.Tag?.ToString() ?? "Name", Filtered(single), SingleRows!, playable: true);
        }
    }

    private void SortMatch_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            Sort(ref matchSort, ref matchAscending, button.Tag?.ToString() ?? "Name", Filtered(match), MatchRows!, playable: true);
        }
    }

    private void Sort(ref string current, ref bool ascending, string column, List<LobbyEntry> source, StackPanel host, bool playable)
    {
        // Clicking the current column flips the direction, and a new column starts ascending. For
        // example, Name ascending, then a click on Name gives descending, then a click on Viewers
        // gives ascending.
        ascending = current == column ? !ascending : true;
        current = column;
        BuildRows(source, host, current, ascending, playable);
    }

    private void BuildRows(List<LobbyEntry> source, StackPanel host, string column, bool ascending, bool playable = true)
    {
        // "Action" shares the Status order, and any unknown column sorts by Rating. Descending is
        // made by reversing the whole ascending order, ties included.
        IEnumerable<LobbyEntry> ordered = column switch
        {
            "Name" => source.OrderBy(row => row.Name),
            "Opponent" => source.OrderBy(row => row.Opponent),
            "Status" or "Action" => source.OrderBy(row => row.Status),
            "Viewers" => source.OrderBy(row => row.Viewers),
            _ => source.OrderBy(row => row.Rating)
        };
        if (!ascending)
        {
            ordered = ordered.Reverse();
        }
        // Existing rows are indexed by Bot.Id, and TryAdd keeps the first control for a duplicate
        // id. In visualQa mode the index stays empty, so every row is built anew.
        Dictionary<string, Control> existingRows = new(StringComparer.Ordinal);
        if (!visualQa)
        {
            foreach (Control control in host.Children)
            {
                if (control.Tag is LobbyRowPresentation presentation)
                {
                    existingRows.TryAdd(presentation.Entry.Bot.Id, control);
                }
            }
        }

        // Players from both lists are keyed by Name, keeping the first entry per name. This lets
        // each row attach its opponent's entry, or null when the opponent is not listed.
        Dictionary<string, LobbyEntry> players = single
            .Concat(match)
            .DistinctBy(row => row.Name)
            .ToDictionary(row => row.Name, row => row, StringComparer.Ordinal);
        List<Control> displayed = [];
        foreach (LobbyEntry row in ordered)
        {
            string playerId = row.Bot.Id;
            var presentation = new LobbyRowPresentation(
                row,
                players.GetValueOrDefault(row.Opponent),
                languageCode,
                playable,
                lobbyActionInFlight,
                lobbyFriendIds.Contains(playerId),
                playerId != localUserId && CanRequestFriend(playerId),
                5);
            // An old control is reused only when its previous Tag equals the new presentation.
            // Removing it from the dictionary means a repeated id in the ordered rows gets a fresh
            // control.
            if (!existingRows.Remove(playerId, out Control? control) || !Equals(control.Tag, presentation))
            {
                control = Row(row, playable, displayed.Count, host == MatchRows);
            }
            control.Tag = presentation;
            // The stripe depends on the row's new position, so it is recomputed for every row. It
            // is assigned only when the brush instance differs.
            IBrush desired = RowBackground(row.Status == "private", displayed.Count);
            if (control is Border stripe && !ReferenceEquals(stripe.Background, desired))
            {
                stripe.Background = desired;
            }
            displayed.Add(control);
        }

        HashSet<Control> retained = displayed.ToHashSet();
        // Iterating backwards keeps RemoveAt from shifting children not yet checked.
        for (int i = host.Children.Count - 1; i >= 0; i--)
        {
            if (!retained.Contains(host.Children[i]))
            {
                host.Children.RemoveAt(i);
            }
        }

        // Each earlier slot already holds its final control, so every control is inserted or moved
        // into exactly its index. The children end in displayed order.
        for (int index = 0; index < displayed.Count; index++)
        {
            int current = host.Children.IndexOf(displayed[index]);
            if (current < 0)
            {
                host.Children.Insert(index, displayed[index]);
            }
            else if (current != index)
            {
                host.Children.Move(current, index);
            }
        }
    }

    private static IBrush RowBackground(bool isPrivate, int index)
    {
        // Normal rows alternate between entries 0 and 1, and private rows between 2 and 3. For
        // example, a private row at index 5 uses 2 + 1 = 3.
        return RowStripes[(isPrivate ? 2 : 0) + index % 2];
    }
}
