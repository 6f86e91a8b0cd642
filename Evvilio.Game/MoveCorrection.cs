/*
 * Pairs a submitted move with the moves that could replace it.
 */
namespace Evvilio.Game;

public sealed record MoveCorrection(Move Original, Move[] Alternatives);
