/*
 * Records describing an outgoing invitation and a lease for opening it, both keyed by invitation
 * id with an optional game id.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using Evvilio.Game;

namespace Evvilio.Client;

internal sealed record OutgoingInvitationBookmark(
    string ActorId,
    string RequestId,
    string InvitationId,
    string RecipientName,
    int TargetPoints,
    string? GameId = null);

internal sealed record OutgoingInvitationOpenLease(
    Guid Token,
    string InvitationId,
    string? GameId);
