namespace Evvilio.Game;

/// <summary>
/// Whether an invitation may be offered for a single game, a match, or both.
/// </summary>
public sealed record InvitationAvailability(
    bool Single = false,
    bool Match = false
)
{
    /// <summary>
    /// The argument selects which kind is asked about: true for a match, false for a single game.
    /// </summary>
    public bool Allows(bool match) => match ? Match : Single;
}
