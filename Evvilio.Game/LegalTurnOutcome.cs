/*
 * Pairs the moves played in one turn with the resulting state.
 */
namespace Evvilio.Game;

public sealed record LegalTurnOutcome(IReadOnlyList<Move> Moves, GameState After);
