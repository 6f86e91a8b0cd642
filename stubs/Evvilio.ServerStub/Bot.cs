using Evvilio.Game;

namespace Evvilio.ServerStub;

// Stands in for the game server's bots and its game analysis. A bot plays each turn with
// RandomTestBot; its cube and resignation decisions follow plain pip-count rules (a checker's pips
// are its distance from bearing off, 25 for one on the bar):
// - it doubles at the start of its turn, when the cube rules let it, if its pip count is at most
//   80% of the opponent's;
// - it takes a double if its pip count is at most 115% of the doubler's, and declines otherwise
//   (it answers 1.2 s after the offer, on the next request);
// - once per game, at the start of its turn, it offers to resign when it has borne off nothing and
//   the opponent's pip count is at most a third of its own, offering the kind it is threatened with;
// - it accepts a resignation offering at least the kind the position threatens (backgammon when the
//   resigner has borne off nothing and has a checker on the bar or in the bot's home board, gammon
//   when it has borne off nothing, otherwise single), and any resignation while it trails in pips.
// The analysis scores every turn of a player that had more than one possible result with a plain
// evaluation (pip lead, opponent checkers on the bar, own blots, own home-board points) and compares
// the played result with the best one.
static partial class Stub
{
    static readonly TimeSpan BotThinking = TimeSpan.FromSeconds(1.2);
    // A --seed start option makes the dice and the bots' choices repeat from run to run.
    static Random Dice = Random.Shared;
    static RandomTestBot Bot = new();

    static int Pips(GameState s, Side side)
    {
        var total = 25 * (side == Side.White ? s.WhiteBar : s.RedBar);
        for (var p = 1; p <= 24; p++)
            if (s.Points[p] * (int)side > 0) total += s.Points[p] * (int)side * (side == Side.White ? p : 25 - p);
        return total;
    }

    static WinKind Threatened(GameState s, Side loser)
    {
        if ((loser == Side.White ? s.WhiteOff : s.RedOff) > 0) return WinKind.Single;
        var winnerHome = loser == Side.White ? Enumerable.Range(19, 6) : Enumerable.Range(1, 6);
        return (loser == Side.White ? s.WhiteBar : s.RedBar) > 0 || winnerHome.Any(p => s.Points[p] * (int)loser > 0)
            ? WinKind.Backgammon : WinKind.Gammon;
    }

    static bool BotTakes(Game g, int seat) => Pips(g.State, SideOf(seat)) * 100 <= Pips(g.State, SideOf(1 - seat)) * 115;

    static bool BotAcceptsResignation(Game g, int seat, WinKind kind) =>
        kind >= Threatened(g.State, SideOf(1 - seat)) || Pips(g.State, SideOf(seat)) > Pips(g.State, SideOf(1 - seat));

    static void BotDecides(Game g, Offer offer, DateTimeOffset now)
    {
        if (offer.Kind == "double" && BotTakes(g, offer.To)) AcceptDouble(g, now);
        else if (offer.Kind == "double")
        {
            g.DoubleDecision = "decline";
            Finish(g, now, offer.From, null, "declined_double");
        }
        else if (BotAcceptsResignation(g, offer.To, offer.ResignKind)) Finish(g, now, offer.To, offer.ResignKind, "resignation_accepted");
        else RejectResignation(g, now);
    }

    /// <summary>Plays the bot's turns for as long as the bot has the dice and nothing waits for an answer.</summary>
    static void BotAct(Game g, DateTimeOffset now)
    {
        while (!g.State.Finished && g.Offer is null && g.PausedAt is null && IsBot(g.Seats[g.TurnSeat]))
        {
            var seat = g.TurnSeat;
            var s = g.State;
            var own = Pips(s, s.Turn);
            var other = Pips(s, Other(s.Turn));
            if (s.Die1 == 0)
            {
                if (CanDouble(g, seat) && own * 5 <= other * 4)
                {
                    MakeOffer(g, "double", seat, WinKind.Single, now);
                    return;
                }
                if (!g.BotResigned && (s.Turn == Side.White ? s.WhiteOff : s.RedOff) == 0 && other * 3 <= own)
                {
                    g.BotResigned = true;
                    MakeOffer(g, "resign", seat, Threatened(s, s.Turn), now);
                    return;
                }
                if (BackgammonRules.BarEntryCompletelyBlocked(s, s.Turn))
                {
                    EndTurn(g, "pass-closed-home", now);
                    continue;
                }
                Roll(g);
            }
            foreach (var move in Bot.ChooseTurn(g.State))
            {
                PlayMove(g, move, now);
                if (g.State.Finished) return;
            }
            EndTurn(g, "end-turn", now);
        }
    }

    static double Evaluate(GameState s, Side side)
    {
        var sign = (int)side;
        var home = side == Side.White ? Enumerable.Range(1, 6) : Enumerable.Range(19, 6);
        return Pips(s, Other(side)) - Pips(s, side) + 8 * (side == Side.White ? s.RedBar : s.WhiteBar)
            - 4 * Enumerable.Range(1, 24).Count(p => s.Points[p] * sign == 1) + 2 * home.Count(p => s.Points[p] * sign >= 2);
    }

    static string Notation(IEnumerable<Move> moves, int seat) => string.Join(" ", moves.Select(m => View(m, seat)!)
        .Select(m => (m.From == Move.Bar ? "bar" : m.From.ToString()) + "/" + (m.To == Move.Off ? "off" : m.To.ToString())));

    static object Analyze(Game g, int seat)
    {
        int decisions = 0, good = 0, doubtful = 0, bad = 0, veryBad = 0, failures = 0, turn = 0;
        var moments = new List<(double Loss, object Moment)>();
        foreach (var record in g.Turns.Where(t => t.Seat == seat))
        {
            turn++;
            var side = record.Position.Turn;
            var outcomes = BackgammonRules.LegalTurnOutcomes(record.Position);
            var values = outcomes.Select(o => Evaluate(o.After, side)).ToArray();
            if (values.Distinct().Count() < 2) continue;
            var played = record.Position.Clone();
            try
            {
                foreach (var move in record.Played) BackgammonRules.Apply(played, move);
            }
            catch (InvalidOperationException)
            {
                failures++;
                continue;
            }
            var best = Array.IndexOf(values, values.Max());
            var loss = values[best] - Evaluate(played, side);
            decisions++;
            if (loss <= 1) good++;
            else if (loss <= 4) doubtful++;
            else if (loss <= 10) bad++;
            else veryBad++;
            if (loss > 4)
                moments.Add((loss, new
                {
                    turn, impact = loss > 10 ? "large" : "medium", played = Notation(record.Played, seat), recommended = Notation(outcomes[best].Moves, seat),
                    position = View(record.Position, seat), playedMoves = record.Played.Select(m => View(m, seat)).ToArray(),
                    recommendedMoves = outcomes[best].Moves.Select(m => View(m, seat)).ToArray()
                }));
        }
        return new
        {
            available = true, headline = $"{good} of {decisions} decisions matched the best plain evaluation",
            decisions, good, doubtful, bad, veryBad, failures,
            moments = moments.OrderByDescending(m => m.Loss).Take(3).Select(m => m.Moment).ToArray()
        };
    }
}
