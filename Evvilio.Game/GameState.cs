/*
 * Holds the full mutable state of one backgammon game: checker counts per point, bar and borne-off
 * counts, whose turn it is, the dice, the doubling cube and the match score. Winner and WinKind
 * are worked out on each read from borne-off counts and checker positions, unless the override
 * fields are set. GamePoints multiplies the cube value by the win's multiplier. Opening builds the
 * starting layout, and Clone makes an independent copy.
 */
namespace Evvilio.Game;

public sealed class GameState
{
    /// <summary>
    /// Opening fills points 1–24 only; a positive count means White checkers and a negative count
    /// means Red checkers.
    /// </summary>
    public int[] Points { get; init; } = new int[25];
    public int WhiteBar { get; set; }
    public int RedBar { get; set; }
    public int WhiteOff { get; set; }
    public int RedOff { get; set; }
    public Side Turn { get; set; } = Side.White;
    public int Die1 { get; set; }
    public int Die2 { get; set; }
    public List<int> RemainingDice { get; set; } = [];
    public int CubeValue { get; set; } = 1;
    public Side? CubeOwner { get; set; }
    public MatchKind Kind { get; set; }
    public int TargetPoints { get; set; } = 1;
    public int WhiteScore { get; set; }
    public int RedScore { get; set; }
    public bool Crawford { get; set; }
    public Side? WinnerOverride { get; set; }
    public WinKind? WinKindOverride { get; set; }

    /// <summary>
    /// An override takes precedence; otherwise the side with all 15 checkers borne off wins, and
    /// White is checked first.
    /// </summary>
    public Side? Winner =>
        WinnerOverride ?? (WhiteOff == 15 ? Side.White : RedOff == 15 ? Side.Red : null);

    public WinKind? WinKind
    {
        get
        {
            if (Winner is null)
            {
                return null;
            }

            if (WinKindOverride is not null)
            {
                return WinKindOverride;
            }

            // A forced winner with no forced kind always scores as a single game.
            if (WinnerOverride is not null)
            {
                return Game.WinKind.Single;
            }

            var winner = Winner.Value;
            // If the loser has borne off even one checker, the result is a single game whatever
            // the position.
            if ((winner == Side.White ? RedOff : WhiteOff) > 0)
            {
                return Game.WinKind.Single;
            }

            var loserOnBar = winner == Side.White ? RedBar > 0 : WhiteBar > 0;
            // White's home board is points 1–6 and Red's is 19–24, so a Red checker left on point
            // 3 when White wins makes a backgammon.
            var loserInWinnerHome = winner == Side.White
                ? Enumerable.Range(1, 6).Any(point => Points[point] < 0)
                : Enumerable.Range(19, 6).Any(point => Points[point] > 0);
            return loserOnBar || loserInWinnerHome ? Game.WinKind.Backgammon : Game.WinKind.Gammon;
        }
    }

    /// <summary>
    /// The enum's integer value is the multiplier, and a game with no result counts as Single.
    /// </summary>
    public int WinMultiplier => (int)(WinKind ?? Game.WinKind.Single);
    public int GamePoints => Winner is null ? 0 : CubeValue * WinMultiplier;
    public bool Aborted { get; set; }
    public bool Finished => Winner is not null || Aborted;

    public static GameState Opening()
    {
        var state = new GameState();
        state.Points[24] = 2;
        state.Points[13] = 5;
        state.Points[8] = 3;
        state.Points[6] = 5;
        state.Points[1] = -2;
        state.Points[12] = -5;
        state.Points[17] = -3;
        state.Points[19] = -5;
        return state;
    }

    /// <summary>
    /// The points array and the dice list are copied, so changing the clone leaves this state
    /// untouched.
    /// </summary>
    public GameState Clone()
    {
        return new GameState
        {
            Points = (int[])Points.Clone(),
            WhiteBar = WhiteBar,
            RedBar = RedBar,
            WhiteOff = WhiteOff,
            RedOff = RedOff,
            Turn = Turn,
            Die1 = Die1,
            Die2 = Die2,
            RemainingDice = RemainingDice.ToList(),
            CubeValue = CubeValue,
            CubeOwner = CubeOwner,
            Kind = Kind,
            TargetPoints = TargetPoints,
            WhiteScore = WhiteScore,
            RedScore = RedScore,
            Crawford = Crawford,
            WinnerOverride = WinnerOverride,
            WinKindOverride = WinKindOverride,
            Aborted = Aborted
        };
    }
}
