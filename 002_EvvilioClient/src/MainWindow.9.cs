using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private sealed record OpenSeriesRow(
        string Id,
        string HostId,
        string HostName,
        int TargetPoints,
        DateTimeOffset ExpiresAt,
        bool Available = true,
        string Pace = "normal");

    private void ShowLobby()
    {
        // Detach the close handler so closing the window from the lobby never asks about an
        // invitation.
        Closing -= LeaveOutgoingInvitationOnClose;
        cancelInvitationButton.IsVisible = false;
        if (cancelInvitationDialog != null)
            cancelInvitationDialog.IsVisible = false;
        starterPane.IsVisible = true;
        gameLayout.IsVisible = false;
        lobbyTitle.Text = T("הלובי שלך", "Your lobby");
        name.Clear();
        RenderBotLobby();
        statusText.Text = T("המשחקים שבהם אפשר להצטרף", "Games you can join");
        lastResult.Text = T(
            "בחר שחקן ממשיך או הרץ משחק חדש",
            "Pick an existing player or create a new match");
    }

    private void RenderBotLobby()
    {
        lobby.Children.Clear();
        var entries = CombinedLobbyEntries().ToArray();
        // Counts go only by these three status strings, so an entry with any other status is shown
        // as a card but counted in none of them.
        var availableCount = entries.Count(x => x.Status == "available");
        var playingCount = entries.Count(x => x.Status == "playing");
        var friendCount = entries.Count(x => x.Status == "private");
        lobbyTitle.Text = T("הלובי שלך", "Your lobby");
        lobbyMetrics.Text = string.Format(
            CultureInfo,
            T("{0} חופשיים • {1} משחקים • {2} חברים", "{0} free • {1} playing • {2} friends"),
            availableCount,
            playingCount,
            friendCount);
        lobby.Children.Add(PerformanceLoadAdvisory());
        lobby.Children.Add(FriendsPanel());
        if (entries.Length == 0)
        {
            lobby.Children.Add(new TextBlock
            {
                Text = T("אין משחקים פתוחים כרגע. ההזמנות שאתה הצטרפת נשמרות גם כשסוגרים את הפתיחה.",
                    "There are no joinable games right now. Games you joined stay saved when intake is paused."),
                Foreground = new SolidColorBrush(Color.Parse("#596b5e")),
                Margin = new Thickness(20, 20, 20, 12)
            });
            // The rematch invitation must still be shown on an empty lobby, because the early
            // return skips the call after the loop.
            ShowActiveOrTerminalRematchInvitation();
            return;
        }

        foreach (var entry in entries)
        {
            lobby.Children.Add(BotCard(entry));
        }

        ShowActiveOrTerminalRematchInvitation();
    }

    /// <summary>
    /// Handles window closing while an invitation may be open. It asks only on a user close,
    /// because the Close() it issues itself is programmatic.
    /// </summary>
    private async void LeaveOutgoingInvitationOnClose(object? sender, WindowClosingEventArgs closing)
    {
        // A joined card can remain after its source game has already paired or left the lobby.
        // In that terminal state leave no server cleanup behind when the client exits.
        if (outgoingInvitation.Pending?.GameId != null)
            return;
        if (!closing.IsProgrammatic && outgoingInvitation.Pending != null)
        {
            bool cancelInvitation = await ShowCustomConfirmation(
                T("ביטול ההזמנה", "Cancel the invitation"),
                T(
                    "ההזמנה שלך עדיין ממתינה. ביטול ייצא אותך מהתור ויציג הודעת ביטול כזאת ליריב, גם אם הוא כבר סיים את המשחק הנוכחי.",
                    "Your invitation is still pending. Cancelling leaves the queue and sends this same cancellation across to your opponent, even if they already finished the current game."));
            if (!cancelInvitation)
            {
                closing.Cancel = true;
                return;
            }
        }
        // Capture the pending invitation before clearing it, since the game cleanup below still
        // needs its id and token.
        CancelPending();
        var pending = outgoingInvitation.Pending;
        outgoingInvitation = default;
        ClearOutgoingInvitation();
        if (pending?.GameId == null)
            return;
        // A started game is closed on the server only if it was auto-started and its request has
        // not expired. For example, an invitation expiring at 10:05 closed at 10:06 leaves the
        // game alone.
        bool stillGameRequested = pending.AutoStart && pending.ExpiresAt > DateTimeOffset.UtcNow;
        Task closeTask = Task.CompletedTask;
        if (stillGameRequested && pending.GameId is { } gameId
            && !string.IsNullOrWhiteSpace(pending.Token))
            closeTask = CloseGameAsync(gameId, pending.Token);
        // Keep the window open while the server calls run. The Close() below then ends it once
        // they finish.
        if (stillGameRequested)
            closing.Cancel = true;
        // A purge that has not already completed successfully is awaited, and any failure is
        // ignored so closing still goes ahead.
        if (!presenceClient.PurgeQueues().IsCompletedSuccessfully)
            try { await presenceClient.PurgeQueues(); } catch { }
        await closeTask;
        if (stillGameRequested)
            Close();
    }
}
