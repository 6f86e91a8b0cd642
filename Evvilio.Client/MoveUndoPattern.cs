/*
 * Record takes each action, a move or null for an undo, and checks it against the roll, version
 * and time saved by the previous call. A move arms an undo, and an undo consumes it and adds a
 * cycle.
 */
using Avalonia.Threading;
using Evvilio.Game;

namespace Evvilio.Client;

/// <summary>
/// Counts a player alternating between a move and its immediate undo within the same
/// roll and state version, and reports the count once it reaches the warning threshold.
/// </summary>
internal sealed class MoveUndoPattern
{
    private const int WarningCycles = 11;
    private static readonly TimeSpan MaximumActionGap = TimeSpan.FromSeconds(1);

    private Roll previousRoll;
    private long previousVersion;
    private TimeSpan previousAction;
    private Move? previousMove;
    private bool canUndo;
    private int cycles;

    public int Record(Roll roll, long expectedVersion, TimeSpan actionTime, Move? move)
    {
        // The chain breaks if no move is held, the roll changed, the version is not the last plus
        // one, or more than a second passed.
        if (previousMove == null
            || roll != previousRoll
            || expectedVersion != previousVersion
            || actionTime - previousAction > MaximumActionGap)
        {
            Reset();
        }

        if (move != null)
        {
            // Repeating the same move after an undo keeps the count, while anything else restarts
            // it.
            if (canUndo || move != previousMove)
                cycles = 0;
            previousMove = move;
            canUndo = true;
        }
        else if (canUndo)
        {
            canUndo = false;
            ++cycles;
        }
        else
        {
            Reset();
            return 0;
        }

        previousRoll = roll;
        previousVersion = expectedVersion + 1;
        previousAction = actionTime;
        // Only the undo that brings the count to exactly 11 reports it, so each chain warns once.
        return move == null && cycles == WarningCycles ? cycles : 0;
    }

    public void Reset()
    {
        previousMove = null;
        canUndo = false;
        cycles = 0;
    }

    internal readonly record struct Roll(
        long Session,
        string Game,
        string Round,
        string Id);
}
