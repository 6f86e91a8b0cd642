/*
 * Implements backgammon turn rules on a shared GameState whose Points array holds signed counts
 * per point, positive for White and negative for Red. White moves from 24 toward 1 and Red from 1
 * toward 24. A turn runs Roll, then Apply for each move, then EndTurn. Apply and EndTurn both
 * check against LegalTurnOutcomes, which searches every die order depth-first on cloned states
 * through LegalMoves and ApplyUnchecked, then keeps only the sequences that use the most dice. The
 * other public helpers answer bar-blocking and bear-off questions about a position.
 */
namespace Evvilio.Game;

public static class BackgammonRules
{
    public static void Roll(GameState state, Random? random = null)
    {
        // Any nonzero die or leftover die means the current roll is still in play, so a second
        // roll is refused.
        if (state.Finished || state.Die1 != 0 || state.Die2 != 0 || state.RemainingDice.Count != 0)
            throw new InvalidOperationException("Rolling is not allowed in the current state.");
        random ??= Random.Shared;
        state.Die1 = random.Next(1, 7);
        state.Die2 = random.Next(1, 7);
        // Doubles grant four moves of the same value, so 4-4 gives [4,4,4,4]; otherwise each die
        // is used once.
        state.RemainingDice =
            state.Die1 == state.Die2
                ? [state.Die1, state.Die1, state.Die1, state.Die1]
                : [state.Die1, state.Die2];
    }

    public static IReadOnlyList<Move> LegalMoves(GameState state, int die)
    {
        List<Move> moves = [];
        if (state.Finished || die is < 1 or > 6)
            return moves;

        var sign = (int)state.Turn;
        // A side with checkers on the bar may only enter, so this branch returns without scanning
        // the board.
        if ((state.Turn == Side.White ? state.WhiteBar : state.RedBar) > 0)
        {
            // White enters on 19..24, where a 1 lands on 24; Red enters on 1..6.
            var entry = state.Turn == Side.White ? 25 - die : die;
            if (Open(state, entry, sign))
                moves.Add(new Move(Move.Bar, entry, die, Hit(state, entry, sign)));
            return moves;
        }

        for (var from = 1; from <= 24; from++)
        {
            // Skips points that hold no checker of the side to move.
            if (state.Points[from] * sign <= 0)
                continue;

            var to = state.Turn == Side.White ? from - die : from + die;
            // A target off the board edge can only be a bear-off, which CanBearOff then checks.
            if (to is >= 1 and <= 24)
            {
                if (Open(state, to, sign))
                    moves.Add(new Move(from, to, die, Hit(state, to, sign)));
            }
            else if (CanBearOff(state, from, die))
            {
                moves.Add(new Move(from, Move.Off, die, false));
            }
        }

        return moves;
    }

    public static IReadOnlyList<IReadOnlyList<Move>> LegalTurnSequences(GameState state) =>
        LegalTurnOutcomes(state).Select(outcome => outcome.Moves).ToArray();

    public static IReadOnlyList<LegalTurnOutcome> LegalTurnOutcomes(
        GameState state,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        List<LegalTurnOutcome> outcomes = [];
        Search(state.Clone(), [], outcomes, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Players must use as many dice as possible, so sequences shorter than the longest are
        // dropped.
        var max = outcomes.Count == 0 ? 0 : outcomes.Max(x => x.Moves.Count);
        var exact = outcomes.Where(x => x.Moves.Count == max).ToList();
        // When only one die of a non-double can be played, the higher die must be used if any
        // sequence allows it; with 5-2 and only one move possible, a sequence playing the 5 is
        // kept.
        if (state.Die1 != state.Die2 && max == 1 && state.RemainingDice.Count == 2)
        {
            var high = Math.Max(state.Die1, state.Die2);
            List<LegalTurnOutcome> preferred = exact.Where(x => x.Moves[0].Die == high).ToList();
            if (preferred.Count > 0)
                return preferred;
        }

        // Shorter sequences are still kept when their resulting state records the mover as winner.
        return exact
            .Concat(
                outcomes.Where(x => x.Moves.Count < max && x.After.Winner == state.Turn)
            )
            .ToList();
    }

    /// <summary>
    /// Apply accepts only moves that begin some legal full sequence, which enforces the
    /// maximum-dice rule one move at a time.
    /// </summary>
    public static IReadOnlyList<Move> LegalNextMoves(GameState state) =>
        state.Finished
            ? []
            : LegalTurnSequences(state)
                .Where(x => x.Count > 0)
                .Select(x => x[0])
                .Distinct()
                .ToArray();

    private static void Search(
        GameState state,
        List<Move> path,
        List<LegalTurnOutcome> output,
        CancellationToken cancellationToken
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        var continued = false;
        // Distinct stops a double from exploring the same branch once per copy of the die.
        foreach (var die in state.RemainingDice.Distinct().ToArray())
        {
            foreach (var move in LegalMoves(state, die))
            {
                continued = true;
                // Each branch works on its own clone and path copy, so sibling moves start from
                // the same position.
                var next = state.Clone();
                ApplyUnchecked(next, move);
                Search(next, [.. path, move], output, cancellationToken);
            }
        }

        // A leaf is recorded when no die can be played, including when every die has been used.
        if (!continued)
            output.Add(new LegalTurnOutcome(path.AsReadOnly(), state));
    }

    public static void Apply(GameState state, Move move)
    {
        if (state.Finished)
            throw new InvalidOperationException("The game has finished.");
        if (!state.RemainingDice.Contains(move.Die))
            throw new InvalidOperationException("Die is not available.");
        if (!LegalNextMoves(state).Any(x => x.From == move.From && x.To == move.To && x.Die == move.Die))
            throw new InvalidOperationException("Illegal move or mandatory dice usage would be lost.");
        ApplyUnchecked(state, move);
    }

    private static void ApplyUnchecked(GameState state, Move move)
    {
        var sign = (int)state.Turn;
        if (move.From == Move.Bar)
        {
            if (sign == 1)
                state.WhiteBar--;
            else
                state.RedBar--;
        }
        else
        {
            state.Points[move.From] -= sign;
        }

        if (move.To == Move.Off)
        {
            if (sign == 1)
                state.WhiteOff++;
            else
                state.RedOff++;
        }
        else
        {
            // A lone opposing checker is hit: the point is cleared and that checker is sent to its
            // bar before the mover's checker is placed.
            if (state.Points[move.To] == -sign)
            {
                state.Points[move.To] = 0;
                if (sign == 1)
                    state.RedBar++;
                else
                    state.WhiteBar++;
            }

            state.Points[move.To] += sign;
        }

        // Removes one matching die, so the other copies of a double stay available.
        state.RemainingDice.Remove(move.Die);
    }

    public static void EndTurn(GameState state, bool allowUnrolled = false)
    {
        if (state.Finished)
            throw new InvalidOperationException("The game has finished.");
        if (state.Die1 == 0)
        {
            // Without a roll, a turn may only be forfeited when explicitly
            // allowed and the player's entire bar entry is blocked.
            if (!allowUnrolled || !BarEntryCompletelyBlocked(state, state.Turn))
                throw new InvalidOperationException("The dice have not been rolled.");
        }
        // Ending the turn is refused while any nonempty legal sequence exists.
        if (state.RemainingDice.Count > 0
            && LegalTurnSequences(state).Any(x => x.Count > 0))
        {
            throw new InvalidOperationException("Legal moves remain.");
        }

        state.RemainingDice.Clear();
        state.Turn = state.Turn == Side.White ? Side.Red : Side.White;
        // Zeroed dice are what let the next Roll pass its check.
        state.Die1 = state.Die2 = 0;
    }

    /// <summary>
    /// A point is open when it is empty, holds the mover's checkers, or holds one opposing checker.
    /// </summary>
    private static bool Open(GameState s, int point, int sign) => s.Points[point] * sign >= -1;

    private static bool Hit(GameState s, int point, int sign) => s.Points[point] == -sign;

    public static bool BarEntryCompletelyBlocked(GameState s, Side side)
    {
        if (side == Side.White)
        {
            // White enters on 19..24, so it is blocked when Red holds two or more checkers on each
            // of those points.
            return s.WhiteBar > 0 && Enumerable.Range(19, 6).All(point => s.Points[point] <= -2);
        }

        return s.RedBar > 0 && Enumerable.Range(1, 6).All(point => s.Points[point] >= 2);
    }

    public static bool AutoBearOffIsSafe(GameState s, Side side)
    {
        if (side == Side.White)
        {
            if (s.RedBar > 0)
                return false;
            // Finds White's farthest home checker and returns true when no Red checker sits on a
            // lower point and Red has none on the bar. With the farthest checker on 5, points 1..4
            // are checked; an empty home board gives an empty range and true.
            var highest = Enumerable.Range(1, 6).Where(p => s.Points[p] > 0).DefaultIfEmpty(0).Max();
            return !Enumerable.Range(1, Math.Max(0, highest - 1)).Any(p => s.Points[p] < 0);
        }
        else
        {
            if (s.WhiteBar > 0)
                return false;
            // Red mirror: the lowest Red point in 19..24, then points above it are checked for
            // White; the default 25 gives an empty range.
            var highest = Enumerable.Range(19, 6).Where(p => s.Points[p] < 0).DefaultIfEmpty(25).Min();
            return !Enumerable.Range(highest + 1, Math.Max(0, 24 - highest)).Any(p => s.Points[p] > 0);
        }
    }

    private static bool CanBearOff(GameState s, int from, int die)
    {
        var side = s.Turn;
        if (side == Side.White)
        {
            // Bearing off requires every White checker to be on 1..6, since Range(7,18) covers
            // points 7..24.
            if (Enumerable.Range(7, 18).Any(p => s.Points[p] > 0))
                return false;
            if (from == die)
                return true;
            // A larger die may bear off only the farthest checker: a 6 can bear off from point 4
            // only if points 5 and 6 hold no White.
            return from < die && !Enumerable.Range(from + 1, 6 - from).Any(p => s.Points[p] > 0);
        }
        else
        {
            if (Enumerable.Range(1, 18).Any(p => s.Points[p] < 0))
                return false;
            var dist = 25 - from;
            if (dist == die)
                return true;
            // Red mirror: with a 5 from point 22, points 19..21 must hold no Red.
            return dist < die && !Enumerable.Range(19, from - 19).Any(p => s.Points[p] < 0);
        }
    }
}
