using Evvilio.Game;

namespace Evvilio.Client;

/// <summary>Represents one committed movement of a single checker.</summary>
/// <param name="Moves">Complete capture sequence. Supporting moves may be hidden in the UI.</param>
/// <param name="IsDrop">True when the player dragged the checker to its destination.</param>
/// <param name="ReplacesLastMove">True for destination changes that should remain one undo step.</param>
internal sealed record CheckerMoveIntent(
    IReadOnlyList<Move> Moves,
    bool IsDrop,
    bool ReplacesLastMove = false);
