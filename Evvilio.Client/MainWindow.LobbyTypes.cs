/*
 * Declares private nested types the main window uses for its lobby: a fake HTTP handler that
 * answers every request with an empty JSON array and can stall player-directory requests, two
 * mutable trackers for invitations being sent or accepted, and immutable records for lobby rows,
 * heartbeats, cancel results, player entries and the local profile.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Evvilio.Game;
using Evvilio.Update;
using System.Text.Json.Nodes;
namespace Evvilio.Client;
public sealed partial class MainWindow : Window
{
    private sealed class AwayTestTransport : HttpMessageHandler
    {
        public int Requests;
        public bool HoldDirectory = true;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Counts every request, including ones that are later held or cancelled.
            Requests++;
            if (HoldDirectory && request.RequestUri?.AbsolutePath == "/api/players")
            {
                // Waits until the token is cancelled, then throws OperationCanceledException, so a
                // held directory request never gets a response.
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            return new(HttpStatusCode.OK)
            {
                Content = new StringContent("[]", Encoding.UTF8, "application/json")
            };
        }
    }

    private sealed class PendingInvitationCreation
    {
        public PendingInvitationCreation(string path, string json, string name, string opponentId)
        {
            Path = path;
            Json = json;
            OpponentName = name;
            OpponentId = opponentId;
        }

        public string Path;
        public string Json;
        public string OpponentName;
        public string OpponentId;
        /// <summary>
        /// Attempts, the flags and RetryAt start at their defaults (0, false, MinValue); the
        /// constructor sets only the request and opponent details.
        /// </summary>
        public int Attempts;
        public bool InFlight;
        public bool UnknownOutcome;
        public bool CancelRequested;
        public DateTimeOffset RetryAt;
    }

    private sealed class PendingIncomingAcceptance
    {
        public PendingIncomingAcceptance(HumanInvitation invitation)
        {
            Invitation = invitation;
            // Each new tracker gets a fresh id in N format (32 hex digits, no hyphens), so two
            // trackers for the same invitation have different ids.
            RequestId = Guid.NewGuid().ToString("N");
            // Starts from the invitation's own recipient-confirmed flag.
            Confirmed = invitation.RecipientConfirmed;
        }

        public HumanInvitation Invitation;
        public string RequestId;
        public string? GameId;
        public bool Opening;
        public bool InFlight;
        public bool UnknownOutcome;
        public bool Confirmed;
    }

    private sealed record LobbyRowPresentation(
        LobbyEntry Entry,
        LobbyEntry Opponent,
        string Language,
        bool Playable,
        bool ActionInFlight,
        bool IsFriend,
        bool CanAddFriend,
        int MatchTarget);

    private sealed record LobbyHeartbeat(HumanInvitation[] Invitations);

    private sealed record CancelAttemptResult(
        string Status,
        string InvitationId,
        string? GameId = null);

    /// <summary>
    /// Name and Rating read straight from the bot profile; Avatar uses AvatarOverride whenever it
    /// is non-null, otherwise the bot's avatar.
    /// </summary>
    private sealed record LobbyEntry(BotProfile Bot, string Opponent, string Status, int Viewers, string? AvatarOverride = null, string? Portrait = null, bool AcceptsInvitations = true)
    {
        public string Name => Bot.UserName;
        public int Rating => Bot.Points;
        public string Avatar => AvatarOverride ?? Bot.Avatar;
    }

    /// <summary>
    /// Only Username, Avatar and Rating are required; Role defaults to "User", invitations are
    /// accepted and development use is off.
    /// </summary>
    private sealed record LocalProfile(string Username, string Avatar, int Rating, string Role = "User", string Email = "", string InstallationId = "", string ActorId = "", string CredentialId = "", InvitationAvailability? Invitations = null, string? Portrait = null, bool AcceptsInvitations = true, bool CanUseDevelopment = false);
}
