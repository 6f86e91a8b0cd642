/*
 * Checks the backgammon rules on hand-built positions. Points holds positive counts for White's
 * checkers and negative counts for Red's, and RemainingDice holds the dice still to play. Each
 * test asks LegalNextMoves or LegalMoves what is allowed, or drives Apply, EndTurn and Roll in
 * turn order. It then asserts on the moves, the turn, the dice, or the win kind and score.
 */
using Evvilio.Game;

namespace Evvilio.Tests;

public class RulesTests
{
    private static GameState Empty(int die1, int die2)
    {
        var state = new GameState { Die1 = die1, Die2 = die2 };
        // Doubles give four entries, because a double is played four times: Empty(6, 6) yields [6,
        // 6, 6, 6].
        state.RemainingDice = die1 == die2 ? [die1, die1, die1, die1] : [die1, die2];
        return state;
    }

    [Fact]
    public void A_checker_on_the_bar_must_enter_before_any_other_move()
    {
        var state = GameState.Opening();
        // With a checker on the bar, every listed move starts from Move.Bar, and Apply of an
        // ordinary move such as 13 to 10 throws.
        state.Points[24] = 1;
        state.WhiteBar = 1;
        state.Die1 = 3; state.Die2 = 1; state.RemainingDice = [3, 1];

        var moves = BackgammonRules.LegalNextMoves(state);

        Assert.NotEmpty(moves);
        Assert.All(moves, move => Assert.Equal(Move.Bar, move.From));
        Assert.Throws<InvalidOperationException>(() => BackgammonRules.Apply(state, new Move(13, 10, 3)));
    }

    [Fact]
    public void When_only_one_die_can_be_played_the_higher_one_is_required()
    {
        var state = Empty(6, 5);
        // Trace: 20 to 14 with the 6 leaves the 5 landing on Red's pair at 9, and 20 to 15 with
        // the 5 leaves the 6 landing on 9. Only one die can be played, so only the 6 is offered.
        state.Points[20] = 1;
        state.Points[9] = -2;

        Assert.Equal([new Move(20, 14, 6)], BackgammonRules.LegalNextMoves(state));
    }

    [Fact]
    public void A_first_move_that_would_leave_a_die_unplayable_is_refused()
    {
        var state = Empty(6, 5);
        // Playing the 6 from 20 to 14 leaves the 5 blocked at 9 and at 5. Playing the 5 from 20 to
        // 15 still lets 10 to 4 use the 6, and 10 to 4 first still lets 20 to 15 follow.
        state.Points[20] = 1;
        state.Points[10] = 1;
        state.Points[9] = -2;
        state.Points[5] = -2;

        var moves = BackgammonRules.LegalNextMoves(state);

        Assert.Contains(new Move(20, 15, 5), moves);
        Assert.Contains(new Move(10, 4, 6), moves);
        Assert.DoesNotContain(new Move(20, 14, 6), moves);
        Assert.Throws<InvalidOperationException>(() => BackgammonRules.Apply(state, new Move(20, 14, 6)));
    }

    [Fact]
    public void A_larger_die_bears_off_only_from_the_highest_point()
    {
        var state = Empty(6, 6);
        // All 15 White checkers are home, counting 13 off and the checkers on 4 and 2. A 6 is
        // higher than the highest occupied point, 4, so only that checker bears off.
        state.Points[4] = 1;
        state.Points[2] = 1;
        state.WhiteOff = 13;

        Assert.Equal([new Move(4, Move.Off, 6)], BackgammonRules.LegalMoves(state, 6));

        // A checker on 8 is outside the home board, with the total kept at 15, so no bearing off
        // is allowed at all.
        state.Points[8] = 1;
        state.WhiteOff = 12;
        Assert.DoesNotContain(BackgammonRules.LegalMoves(state, 6), move => move.To == Move.Off);
    }

    [Fact]
    public void EndTurn_is_refused_while_legal_moves_remain_and_passes_the_turn_after()
    {
        var state = GameState.Opening();
        state.Die1 = 3; state.Die2 = 1; state.RemainingDice = [3, 1];

        // EndTurn throws while moves remain. Playing 8 to 5 with the 3 and 6 to 5 with the 1 uses
        // up both dice, after which it passes the turn to Red and clears Die1 to 0.
        Assert.Throws<InvalidOperationException>(() => BackgammonRules.EndTurn(state));

        BackgammonRules.Apply(state, new Move(8, 5, 3));
        BackgammonRules.Apply(state, new Move(6, 5, 1));
        BackgammonRules.EndTurn(state);

        Assert.Equal(Side.Red, state.Turn);
        Assert.Equal(0, state.Die1);
        // A seeded Random makes the roll repeatable.
        BackgammonRules.Roll(state, new Random(1));
        Assert.NotEmpty(state.RemainingDice);
    }

    [Fact]
    public void Win_kinds_and_game_points_follow_the_loser_position_and_the_cube()
    {
        // White has all 15 off and Red has borne one off, so the win is single and worth the cube
        // value: 1 × 2 = 2.
        var state = new GameState { WhiteOff = 15, RedOff = 1, CubeValue = 2 };
        state.Points[20] = -14;
        Assert.True(state.Finished);
        Assert.Equal(WinKind.Single, state.WinKind);
        Assert.Equal(2, state.GamePoints);

        state.RedOff = 0;
        // Red has none off, so the win is a gammon: 2 × cube 4 = 8.
        state.Points[20] = -15;
        state.CubeValue = 4;
        Assert.Equal(WinKind.Gammon, state.WinKind);
        Assert.Equal(8, state.GamePoints);

        state.Points[20] = -14;
        // A Red checker still in White's home board makes it a backgammon: 3 × 4 = 12.
        state.Points[3] = -1;
        Assert.Equal(WinKind.Backgammon, state.WinKind);
        Assert.Equal(12, state.GamePoints);

        state.WhiteOff = 0;
        // With WinnerOverride set and no White checkers off, the win is single and the game still
        // counts as over, so Roll throws.
        state.WinnerOverride = Side.Red;
        Assert.Equal(WinKind.Single, state.WinKind);
        Assert.Throws<InvalidOperationException>(() => BackgammonRules.Roll(state));
    }
}
