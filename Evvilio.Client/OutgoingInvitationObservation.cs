namespace Evvilio.Client;

/// <summary>What an invitation snapshot means for the invitation this window sent (OutgoingInvitationTracker.Observe).</summary>
internal enum OutgoingInvitationObservation
{
    Ignored,
    Pending,
    Accepted,
    Terminal
}
