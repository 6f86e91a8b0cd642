/*
 * Refreshes the lobby's friend data and the signed-in player's profile over HTTP, and resumes
 * lobby polling after an away period. Each refresh uses an in-flight flag against overlapping runs
 * and a next-allowed time as a throttle. Each also snapshots accountGeneration first and drops
 * results if the account changed during the await. ReturnFromAwayAsync replaces the cancellation
 * source both requests use and clears several throttle times so the next checks run at once.
 * Request, cancellation and parse failures are swallowed, leaving the existing UI as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private async Task RefreshFriends(bool afterSave = false)
    {
        if (accountBlocked || GameHost.IsVisible || AwayOverlay.IsVisible) return;
        // A call that arrives during a run is dropped, but a save-triggered one sets
        // friendRefreshPending so the finally block replays it once with afterSave true.
        if (friendRefreshInFlight)
        {
            friendRefreshPending |= afterSave;
            return;
        }
        // A save-triggered refresh bypasses the one-minute throttle.
        if (!afterSave && DateTimeOffset.UtcNow < nextFriendRefresh) return;
        friendRefreshInFlight = true;
        // The throttle is set before the request, so a failed fetch also waits a minute before the
        // next ordinary try.
        nextFriendRefresh = DateTimeOffset.UtcNow.AddMinutes(1);
        int generation = accountGeneration;
        try
        {
            try
            {
                using HttpResponseMessage response = await friendHttp.GetAsync("api/session/friends", lobbyNetwork.Token);
                if (!response.IsSuccessStatusCode) return;
                FriendList? list = await response.Content.ReadFromJsonAsync<FriendList>();
                FriendRow[]? friends = list?.Friends;
                // Checked after both awaits: a switched account or a started game discards the
                // fetched list.
                if (generation != accountGeneration || GameHost.IsVisible || friends == null) return;
                // While an availability save is under way, the checkbox keeps the user's pending
                // choice rather than the server value.
                if (!friendAvailabilitySaving)
                {
                    FriendAvailability.IsChecked = list!.AcceptsInvitations;
                    FriendAvailability.IsEnabled = true;
                }
                // Only rows whose status is "accepted" count as friends, and OfType drops rows
                // with a null FriendId.
                HashSet<string> friendIds = friends
                    .Where(row => row.Status == "accepted")
                    .Select(row => row.FriendId)
                    .OfType<string>()
                    .ToHashSet(StringComparer.Ordinal);
                HashSet<string> requested = (list!.RequestedPlayers ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
                // Rows are compared in order with FriendRow's own equality, so a reorder or a
                // changed field triggers a rebuild just like a changed id set.
                bool changed = !lobbyFriendIds.SetEquals(friendIds)
                    || !sentFriendRequests.SetEquals(requested)
                    || renderedFriends == null
                    || !new ReadOnlySpan<FriendRow>(renderedFriends).SequenceEqual(new ReadOnlySpan<FriendRow>(friends));
                // Stored even when nothing changed, so the next comparison runs against the latest
                // response.
                renderedFriends = friends;
                if (changed)
                {
                    lobbyFriendIds = friendIds;
                    sentFriendRequests = requested;
                    // Recent games and both lobby tables are rebuilt because they show friend and
                    // request markers drawn from these sets.
                    RenderRecentGames(recentFriendGames);
                    BuildRows(Filtered(single), SingleRows, singleSort, singleAscending, true);
                    BuildRows(Filtered(match), MatchRows, matchSort, matchAscending, true);
                    RenderFriendRows();
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException) { }
        }
        finally
        {
            friendRefreshInFlight = false;
            if (friendRefreshPending)
            {
                friendRefreshPending = false;
                await RefreshFriends(true);
            }
        }
    }

    private async Task RefreshOwnProfile(bool force = false)
    {
        // Unlike the friend refresh, a call made during a run is simply dropped; force skips only
        // the three-second spacing set in the finally block.
        if (visualQa || AwayOverlay.IsVisible || profileRefreshInFlight || !force && DateTimeOffset.UtcNow < profileRefreshAfter) return;
        profileRefreshInFlight = true;
        int generation = accountGeneration;
        // Revisions are snapshotted so local edits made during the request win over the server's
        // older values.
        int availabilityRevision = invitationAvailabilityRevision;
        int ratingRevisionAtStart = ratingRevision;
        try
        {
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lobbyNetwork.Token);
                // Linked to lobbyNetwork, so the two-second limit also covers the history refresh
                // below, which reuses this token.
                timeout.CancelAfter(TimeSpan.FromSeconds(2));
                using HttpRequestMessage request = new(HttpMethod.Get, "api/local/profile");
                using HttpResponseMessage response = await lobbyHttp.SendAsync(request, timeout.Token);
                if (timeout.IsCancellationRequested || generation != accountGeneration) return;
                // A 401 rejects the device session only when no sign-in is running and the login
                // overlay is hidden.
                if (response.StatusCode == HttpStatusCode.Unauthorized && DeviceSignIn.RequiresAccount)
                {
                    if (signInAttempt == null && !LoginOverlay.IsVisible)
                        RejectDeviceSession(request.Headers.Authorization?.Parameter);
                    return;
                }
                response.EnsureSuccessStatusCode();
                LocalProfile? profile = await response.Content.ReadFromJsonAsync<LocalProfile>(new JsonSerializerOptions(JsonSerializerDefaults.Web), timeout.Token);
                if (profile == null || timeout.IsCancellationRequested || generation != accountGeneration) return;
                // Once a lease is held, the profile must belong to localUserId; a null result
                // blocks the account instead of switching identity.
                LocalProfile? bound = ProfileForBoundActor(profile, accountLease != null ? localUserId : null);
                if (bound == null)
                {
                    accountBlocked = true;
                    QuickPlayButton.IsEnabled = false;
                    return;
                }
                bool newLease = accountLease == null;
                if (newLease)
                {
                    // A failed lease means another account holds this computer, so the lobby stays
                    // blocked with an explanation.
                    accountLease = LocalAccountLease.TryAcquire(bound.ActorId, bound.CredentialId, null);
                    if (accountLease == null)
                    {
                        accountBlocked = true;
                        QuickPlayButton.IsEnabled = false;
                        MyNameText.Text = T("חשבון אחר פתוח במחשב זה. סגור את חלונותיו לפני החלפת חשבון.", "Another account is open on this computer. Close its windows before switching accounts.");
                        return;
                    }
                }
                if (LoginOverlay.IsVisible)
                {
                    LoginOverlay.IsVisible = false;
                    LobbyRoot.IsEnabled = true;
                    QuickPlayButton.IsEnabled = true;
                }
                // A rating changed locally during the request is kept instead of being
                // overwritten.
                if (ratingRevisionAtStart == ratingRevision) currentRating = bound.Rating;
                accountBlocked = false;
                localUserId = bound.ActorId;
                localName = bound.Username;
                localAvatar = bound.Avatar;
                AvatarPortrait.Show(MyAvatarText, bound.Avatar, bound.Portrait);
                MyNameText.Text = bound.Username;
                ToolTip.SetTip(MyNameText, bound.Username);
                UpdateOwnRank();
                OpenTestWindowButton.Content = WhiteLabel(T("הפעלת זוג בדיקה", "Start a test pair"));
                OpenTestWindowButton.IsVisible = OperatingSystem.IsWindows() && !DevelopmentWindow.IsActive && bound.CanUseDevelopment;
                // A new lease clears availability; otherwise the server value is shown only when
                // no local availability change is pending, saving or newer.
                if (newLease) ClearInvitationAvailability();
                else if (pendingAvailability == null && !savingInvitationAvailability && availabilityRevision == invitationAvailabilityRevision)
                    ShowInvitationAvailability(bound.Invitations);
                // History is refetched at most every 20 seconds unless forced or on a new lease.
                if (force || newLease || DateTimeOffset.UtcNow >= nextHistoryRefresh)
                {
                    nextHistoryRefresh = DateTimeOffset.UtcNow.AddSeconds(20);
                    await RefreshRecentGames(timeout.Token, generation);
                }
            }
            catch (Exception) { }
        }
        finally
        {
            profileRefreshInFlight = false;
            profileRefreshAfter = DateTimeOffset.UtcNow.AddSeconds(3);
            // If the account switched during this run, a forced refresh starts for the new
            // account.
            if (generation != accountGeneration) _ = RefreshOwnProfile(true);
        }
    }

    private async Task ReturnFromAwayAsync()
    {
        lastLobbyInput = Environment.TickCount64;
        lobbyNetwork.Dispose();
        // Requests begun from here on use the new source's token.
        lobbyNetwork = new CancellationTokenSource();
        AwayOverlay.IsVisible = false;
        LobbyRoot.IsEnabled = !accountBlocked && !LobbyMessageOverlay.IsVisible && !AccountOverlay.IsVisible;
        // MinValue makes each of these throttle checks pass on the next poll.
        nextDirectoryRefresh = profileRefreshAfter = nextMessageCheck = nextUpdateCheck = DateTimeOffset.MinValue;
        invitationTimer.Start();
        _ = CheckMessagesAsync(false);
        await PollInvitations();
    }
}
