/*
 * Game holds every piece of a match's state, and each command reaches one route. That route
 * answers a request id already in the seat's Receipts with the current envelope instead of
 * applying it again. Otherwise the command is checked against Actions (replace-move has its own
 * test) and applied through helpers that clone the state before changing it and then call Bump,
 * and BotAct runs after it. Envelope mirrors state, moves and events for seat 1 through View and
 * sends the events after the client's version, remembering in LastSent the highest version sent.
 * Charge takes time past grace off the controlling seat's bank at each hand-over, and Bank gives
 * the live figure. Finish scores the round, rates accounts by 8 × points × (result − expected), at
 * least one point either way, analyzes human seats, and then decides the match or opens the
 * continuation window that SweepGames later closes.
 */
using Evvilio.Game;

namespace Evvilio.ServerStub;

// Stands in for the game server's games. One canonical game per match: seat 0 plays White on the
// canonical board and seat 1 is sent it mirrored (point p shown as 25 - p, colours swapped), so each
// client sees itself as White. Every change raises the game's version by one and is kept as a
// presentation event of the current round; a bot's turn is played within the request that hands it
// the dice. Clocks: a turn lasts at most 120 s and time past the pace's grace period comes off a
// 180 s bank; an offer is answered within 60 s; a finished match round waits 60 s for both players.
sealed record GameEvent(long Version, string Kind, GameState Before, GameState After, Move? Move, string? RollId);

sealed record TurnRecord(int Seat, GameState Position, Move[] Played);

sealed class Offer
{
    public required string Kind;
    public int From;
    public int To => 1 - From;
    public WinKind ResignKind;
    public DateTimeOffset At;
    public DateTimeOffset ExpiresAt;
}

sealed class Game
{
    public required string Id;
    public required string[] Seats;
    public int Target = 1;
    public string Pace = "normal";
    public GameState State = GameState.Opening();
    public long Version;
    public int Round;
    public string RoundId = "";
    public List<GameEvent> Events = [];
    public string? RollId;
    public Move? LastMove;
    public List<(GameState Before, Move Move)> Moves = [];
    public List<TurnRecord> Turns = [];
    public Offer? Offer;
    public string? DoubleDecision;
    public long[] ResignationRejectedAt = new long[2];
    public bool BotResigned;
    public DateTimeOffset ControlStartedAt;
    public double[] Bank = new double[2];
    public DateTimeOffset? PausedAt;
    public string? EndReason;
    public int Loser;
    public Dictionary<string, long>[] Receipts = [new(), new()];
    public string?[] LastCommand = new string?[2];
    public long[] LastSent = [-1, -1];
    public List<(int Winner, int Points)> Rounds = [];
    public bool[] Confirmed = new bool[2];
    public DateTimeOffset? ContinueUntil;
    public int? SeriesWinner;
    public string? SeriesEnd;
    public int? Forfeiter;
    public int Penalty;
    public bool CrawfordPlayed;
    public int?[] PreviousRating = new int?[2];
    public object?[] Analysis = new object?[2];

    public bool Decided => State.Finished && (Target == 1 || SeriesWinner is not null || SeriesEnd is not null);
    public bool SeriesPending => State.Finished && !Decided;
    public int TurnSeat => State.Turn == Side.White ? 0 : 1;
    public int Controller => Offer?.To ?? TurnSeat;
    public int Grace => Pace switch { "fast" => 8, "relaxed" => 30, _ => 15 };
}

static partial class Stub
{
    const int TurnLimit = 120, BankSeconds = 180, DecisionSeconds = 60;
    static readonly Dictionary<string, Game> Games = [];
    static readonly Dictionary<string, string> NewGameRequests = [];

    static Side SideOf(int seat) => seat == 0 ? Side.White : Side.Red;
    static Side Other(Side side) => side == Side.White ? Side.Red : Side.White;
    static bool IsBot(string id) => BotRoster.Find(id) is not null;
    static int MirrorPoint(int point) => point is >= 1 and <= 24 ? 25 - point : point;

    static GameState View(GameState s, int seat)
    {
        if (seat == 0) return s.Clone();
        var points = new int[25];
        for (var p = 1; p <= 24; p++) points[25 - p] = -s.Points[p];
        return new GameState
        {
            Points = points, WhiteBar = s.RedBar, RedBar = s.WhiteBar, WhiteOff = s.RedOff, RedOff = s.WhiteOff, Turn = Other(s.Turn),
            Die1 = s.Die1, Die2 = s.Die2, RemainingDice = s.RemainingDice.ToList(), CubeValue = s.CubeValue,
            CubeOwner = s.CubeOwner is { } owner ? Other(owner) : null, Kind = s.Kind, TargetPoints = s.TargetPoints,
            WhiteScore = s.RedScore, RedScore = s.WhiteScore, Crawford = s.Crawford,
            WinnerOverride = s.WinnerOverride is { } winner ? Other(winner) : null, WinKindOverride = s.WinKindOverride, Aborted = s.Aborted
        };
    }

    static Move? View(Move? move, int seat) =>
        move is null || seat == 0 ? move : move with { From = MirrorPoint(move.From), To = MirrorPoint(move.To) };

    static Game CreateGame(string first, string second, int target, string pace, DateTimeOffset now)
    {
        var game = new Game { Id = Guid.NewGuid().ToString("N"), Seats = [first, second], Target = target, Pace = pace };
        Games[game.Id] = game;
        foreach (var id in game.Seats)
            if (Accounts.TryGetValue(id, out var account)) account.GameId = game.Id;
        StartRound(game, now);
        return game;
    }

    /// <summary>Starts the first or the next round: scores carry over, the Crawford game comes once
    /// when a side first stands one point from the target, and each side throws one die until they
    /// differ; the higher die moves first with both dice.</summary>
    static void StartRound(Game g, DateTimeOffset now)
    {
        var finished = g.State.Clone();
        var s = GameState.Opening();
        s.Kind = g.Target > 1 ? MatchKind.Match : MatchKind.Single;
        s.TargetPoints = g.Target;
        if (g.Round > 0) (s.WhiteScore, s.RedScore) = (finished.WhiteScore, finished.RedScore);
        if (g.Target > 1 && !g.CrawfordPlayed && (s.WhiteScore == g.Target - 1 || s.RedScore == g.Target - 1)) s.Crawford = g.CrawfordPlayed = true;
        int white, red;
        do (white, red) = (Dice.Next(1, 7), Dice.Next(1, 7));
        while (white == red);
        s.Die1 = white;
        s.Die2 = red;
        s.RemainingDice = [white, red];
        s.Turn = white > red ? Side.White : Side.Red;
        g.State = s;
        g.Round++;
        g.RoundId = $"{g.Id}-{g.Round}";
        g.Events.Clear();
        g.Moves.Clear();
        g.Turns.Clear();
        (g.Offer, g.DoubleDecision, g.BotResigned, g.LastMove, g.EndReason, g.ContinueUntil) = (null, null, false, null, null, null);
        (g.Confirmed, g.PreviousRating, g.Analysis) = (new bool[2], new int?[2], new object?[2]);
        g.Bank = [BankSeconds, BankSeconds];
        g.ControlStartedAt = now;
        g.RollId = Guid.NewGuid().ToString("N");
        g.Version++;
        g.Events.Add(new(g.Version, g.Round == 1 ? "opening-roll" : "next-round", g.Round == 1 ? s.Clone() : finished, s.Clone(), null, g.RollId));
        BotAct(g, now);
    }

    static void Bump(Game g, string kind, GameState before, Move? move = null)
    {
        g.Version++;
        g.Events.Add(new(g.Version, kind, before, g.State.Clone(), move, g.RollId));
    }

    /// <summary>Takes the controlling side's time past the grace period off its bank and starts a new
    /// control period.</summary>
    static void Charge(Game g, DateTimeOffset now)
    {
        if (g.PausedAt is null) g.Bank[g.Controller] = Bank(g, g.Controller, now);
        g.ControlStartedAt = now;
    }

    static double Bank(Game g, int seat, DateTimeOffset now) =>
        g.Controller != seat || g.State.Finished || g.PausedAt is not null ? g.Bank[seat]
            : Math.Max(0, g.Bank[seat] - Math.Max(0, (now - g.ControlStartedAt).TotalSeconds - g.Grace));

    static DateTimeOffset ControlExpires(Game g) =>
        g.Offer?.ExpiresAt ?? g.ControlStartedAt.AddSeconds(Math.Min(TurnLimit, g.Grace + g.Bank[g.Controller]));

    static bool CanDouble(Game g, int seat) =>
        !g.State.Finished && !g.State.Crawford && g.Offer is null && g.PausedAt is null && g.TurnSeat == seat && g.State.Die1 == 0 &&
        g.State.CubeValue < 64 && (g.State.CubeOwner is null || g.State.CubeOwner == SideOf(seat));

    static string[] Actions(Game g, int seat)
    {
        var s = g.State;
        if (g.PausedAt is not null) return [];
        if (s.Finished) return !g.SeriesPending ? [] : g.Confirmed[seat] ? ["leave-series"] : ["next-round", "leave-series"];
        if (g.Offer is { } offer)
            return offer.To != seat ? [] : offer.Kind == "double" ? ["double/accept", "double/decline"] : ["resign/accept", "resign/reject"];
        if (g.TurnSeat != seat) return [];
        string[] undo = g.Moves.Count > 0 ? ["undo"] : [];
        if (s.Die1 == 0)
            return BackgammonRules.BarEntryCompletelyBlocked(s, s.Turn) ? ["pass-closed-home", "resign"]
                : CanDouble(g, seat) ? ["roll", "double", "resign"] : ["roll", "resign"];
        return BackgammonRules.LegalNextMoves(s).Count > 0 ? ["move", "resign", .. undo]
            : ["end-turn", "pass-blocked-turn", "complete-auto-bear-off", "resign", .. undo];
    }

    static MoveCorrection? Correction(Game g, int seat)
    {
        // The last checker moved may be dragged to where the same checker could have gone instead.
        if (g.Moves.Count == 0) return null;
        var (before, last) = g.Moves[^1];
        var alternatives = BackgammonRules.LegalNextMoves(before).Where(m => m.From == last.From && m.To != last.To).Select(m => View(m, seat)!).ToArray();
        return alternatives.Length == 0 ? null : new MoveCorrection(View(last, seat)!, alternatives);
    }

    static object Summary(Game g, int seat)
    {
        var player = Player(g.Seats[seat])!.Value;
        var rank = PlayerRanks.FromPoints(Math.Max(0, player.Rating));
        return new
        {
            id = g.Seats[seat], name = player.Name, rating = player.Rating, previousRating = g.PreviousRating[seat],
            level = rank.Name, icon = rank.Icon, color = rank.Color, avatar = player.Avatar, portrait = (string?)null
        };
    }

    static string? EndReason(Game g, int seat) => g.EndReason is null ? null : (g.Loser == seat ? "human_" : "opponent_") + g.EndReason;

    static object? Series(Game g, int seat) => g.Target == 1 ? null : new
    {
        gameNumber = g.Round,
        rounds = g.Rounds.Select(r => new { won = r.Winner == seat, points = r.Points }).ToArray(),
        continueUntil = g.SeriesPending ? g.ContinueUntil : null,
        leaveCost = g.SeriesPending ? LeaveCost(g, seat) : 0,
        won = g.SeriesWinner is int winner ? winner == seat : (bool?)null,
        endReason = g.SeriesEnd,
        penaltyPoints = g.Forfeiter == seat ? g.Penalty : 0,
        forfeited = g.Forfeiter is int forfeiter ? forfeiter == seat : (bool?)null,
        rating = Accounts.TryGetValue(g.Seats[seat], out var account) ? account.Rating : (int?)null
    };

    /// <summary>The game as one seat sees it, with the events after the given version (or after the
    /// last version this seat was sent).</summary>
    static object Envelope(Game g, int seat, DateTimeOffset now, long? after = null, string? pending = null)
    {
        var view = View(g.State, seat);
        var actions = Actions(g, seat);
        var mine = g.TurnSeat == seat && !g.State.Finished && g.Offer is null && g.PausedAt is null;
        var from = after ?? g.LastSent[seat];
        g.LastSent[seat] = Math.Max(g.LastSent[seat], g.Version);
        var receipt = pending is not null && g.Receipts[seat].ContainsKey(pending) ? pending : g.LastCommand[seat];
        var offer = g.Offer;
        var resignationOffered = offer is { Kind: "resign" } && offer.To == seat;
        return new
        {
            protocolVersion = 1, gameId = g.Id, roundId = g.RoundId, stateVersion = g.Version, serverNow = now, state = view,
            phase = g.State.Finished ? "finished" : g.PausedAt is not null ? "paused" : g.Controller == seat ? "playing" : "opponent-turn",
            allowedActions = actions,
            legalMoves = actions.Contains("move") ? BackgammonRules.LegalNextMoves(view).ToArray() : Array.Empty<Move>(),
            lastMove = View(g.LastMove, seat), moveCorrection = mine ? Correction(g, seat) : null,
            canUndo = mine && g.Moves.Count > 0,
            canAutoBearOffTurn = mine && view.WhiteBar == 0 && view.Points.Skip(7).All(p => p <= 0) && BackgammonRules.AutoBearOffIsSafe(view, Side.White),
            canQueueDouble = !g.State.Finished && !g.State.Crawford && offer is null && g.State.CubeValue < 64 && view.CubeOwner is null or Side.White,
            canQueueResignation = !g.State.Finished && offer is null,
            rollId = g.RollId,
            presentationEvents = g.Events.Where(e => e.Version > from).Select(e => new
            {
                stateVersion = e.Version, kind = e.Kind, before = View(e.Before, seat), after = View(e.After, seat), move = View(e.Move, seat), rollId = e.RollId
            }).ToArray(),
            presentationGap = false,
            controlSide = g.Controller == seat ? Side.White : Side.Red, controlStartedAt = g.ControlStartedAt, controlExpiresAt = ControlExpires(g),
            turnGraceSeconds = g.Grace, turnHardLimitSeconds = TurnLimit, bankInitialSeconds = BankSeconds,
            whiteBankSeconds = Bank(g, seat, now), redBankSeconds = Bank(g, 1 - seat, now), clockPaused = g.PausedAt is not null,
            doubleOfferPending = offer is { Kind: "double" } && offer.To == seat,
            resignationOfferPending = resignationOffered, resignationOfferKind = resignationOffered ? offer!.ResignKind : (WinKind?)null,
            awaitingOpponentDecision = offer is not null && offer.From == seat,
            decisionKind = offer?.Kind, decisionExpiresAt = offer?.ExpiresAt, doubleDecision = g.DoubleDecision,
            resignationRejectedAt = g.ResignationRejectedAt[seat], endReason = EndReason(g, seat),
            human = Summary(g, seat), opponent = Summary(g, 1 - seat),
            profileRevision = Hash(string.Join("|", g.Seats.Select(id => Player(id)))).Substring(0, 12), profilesUnchanged = false,
            commandReceipt = new { id = receipt ?? "", version = receipt is null ? 0 : g.Receipts[seat][receipt] },
            canRequestRematch = g.Decided, ratingRefillPlayerId = (string?)null,
            series = Series(g, seat),
            seriesDecisionPending = g.SeriesPending && !g.Confirmed[seat], waitingForNextRound = g.SeriesPending && g.Confirmed[seat],
            analysis = g.Analysis[seat] ?? new { available = false }, analysisPending = false
        };
    }

    static (Game? Game, int Seat) Seated(Call c)
    {
        var game = (c.Header("-Game-Id") ?? c.Me.GameId) is { } id ? Games.GetValueOrDefault(id) : null;
        var seat = game is null ? -1 : Array.IndexOf(game.Seats, c.Me.Id);
        return seat < 0 ? (null, -1) : (game, seat);
    }

    static long? AfterVersion(Call c) => long.TryParse(c.Query("afterVersion"), out var version) ? version : null;

    public static void MapGames(WebApplication app)
    {
        app.On("GET", "/api/session-game", c => Seated(c) is ({ } game, var seat)
            ? Results.Json(Envelope(game, seat, c.Now, AfterVersion(c), c.Header("-Pending-Command-Id")))
            : Error(404, "game_unknown"));

        app.On("POST", "/api/session-game/new", c =>
        {
            var key = $"{c.Me.Id}|{c.Header("-Request-Id")}";
            if (!NewGameRequests.TryGetValue(key, out var id))
            {
                if (BotRoster.Find(c.Text("opponentId") ?? "") is not { } bot) return Error(404, "player_unknown");
                var target = (int)Math.Clamp(c.Number("target") ?? 1, 1, 25);
                if (!bot.Invitations.Allows(target > 1) || !bot.CanReceiveInvitationFrom(c.Me.Id)) return Error(409, "player_unavailable");
                NewGameRequests[key] = id = CreateGame(c.Me.Id, bot.Id, target, "normal", c.Now).Id;
            }
            return Results.Json(Envelope(Games[id], 0, c.Now, AfterVersion(c)));
        });

        app.On("POST", "/api/session-game/commands/{**command}", c =>
        {
            if (Seated(c) is not ({ } game, var seat)) return Error(404, "game_unknown");
            // A command seen before answers with the current state and is not applied again.
            var requestId = c.Header("-Request-Id");
            if (requestId is null || !game.Receipts[seat].ContainsKey(requestId))
            {
                if (c.Header("-Development-Autoplay") == "1" && !c.Me.Development) return Error(403, "development_access_required");
                if (Command(c, game, seat, c.Route("command")) is { } refused) return refused;
                BotAct(game, c.Now);
                if (requestId is not null) (game.Receipts[seat][requestId], game.LastCommand[seat]) = (game.Version, requestId);
            }
            return Results.Json(Envelope(game, seat, c.Now, AfterVersion(c), requestId));
        });
    }

    static string Refused(Game g, int seat, string command) =>
        g.State.Finished ? "game_finished" : g.PausedAt is not null ? "state_changed" : g.Offer is not null ? "decision_pending"
        : g.TurnSeat != seat ? "not_your_turn"
        : command == "double" && g.State.CubeValue >= 64 ? "cube_maximum"
        : command == "double" && g.State.CubeOwner is { } owner && owner != SideOf(seat) ? "cube_owned_by_opponent"
        : command == "undo" ? "no_undo" : command is "move" or "replace-move" ? "illegal_move" : "state_changed";

    static IResult? Command(Call c, Game g, int seat, string command)
    {
        var now = c.Now;
        if (command is "development/pause" or "development/resume")
        {
            if (!c.Me.Development) return Error(403, "development_access_required");
            if (g.State.Finished) return Error(409, "game_finished");
            if (command == "development/pause" && g.PausedAt is null)
            {
                g.PausedAt = now;
                Bump(g, "development-pause", g.State.Clone());
            }
            else if (command == "development/resume" && g.PausedAt is { } pausedAt)
            {
                // The clocks resume where they stopped.
                g.ControlStartedAt += now - pausedAt;
                if (g.Offer is { } paused) (paused.At, paused.ExpiresAt) = (paused.At + (now - pausedAt), paused.ExpiresAt + (now - pausedAt));
                g.PausedAt = null;
                Bump(g, "development-resume", g.State.Clone());
            }
            return null;
        }
        var allowed = command == "replace-move"
            ? g.Moves.Count > 0 && g.TurnSeat == seat && g.Offer is null && g.PausedAt is null && !g.State.Finished
            : Actions(g, seat).Contains(command);
        if (!allowed) return Error(409, Refused(g, seat, command));
        var before = g.State.Clone();
        switch (command)
        {
            case "roll":
                Roll(g);
                break;
            case "move" or "replace-move":
                if (c.Number("from") is not long from || c.Number("to") is not long to || c.Number("die") is not long die) return Error(400, "move_invalid");
                var wanted = View(new Move((int)from, (int)to, (int)die), seat)!;
                var origin = command == "move" ? g.State : g.Moves[^1].Before;
                if (BackgammonRules.LegalNextMoves(origin).FirstOrDefault(m => m.From == wanted.From && m.To == wanted.To && m.Die == wanted.Die) is not { } legal)
                    return Error(409, "illegal_move");
                if (command == "replace-move") Undo(g);
                PlayMove(g, legal, now);
                break;
            case "undo":
                Undo(g);
                break;
            case "end-turn" or "pass-blocked-turn" or "complete-auto-bear-off" or "pass-closed-home":
                EndTurn(g, command, now);
                break;
            case "double":
                MakeOffer(g, "double", seat, WinKind.Single, now);
                break;
            case "double/accept":
                AcceptDouble(g, now);
                break;
            case "double/decline":
                g.DoubleDecision = "decline";
                Finish(g, now, g.Offer!.From, null, "declined_double");
                break;
            case "resign":
                if (c.Number("kind") is not long kind || kind is < 1 or > 3) return Error(400, "resignation_invalid");
                MakeOffer(g, "resign", seat, (WinKind)kind, now);
                break;
            case "resign/accept":
                Finish(g, now, seat, g.Offer!.ResignKind, "resignation_accepted");
                break;
            case "resign/reject":
                RejectResignation(g, now);
                break;
            case "next-round":
                g.Confirmed[seat] = true;
                if (g.Confirmed.All(confirmed => confirmed)) StartRound(g, now);
                else Bump(g, "next-round-confirmed", before);
                break;
            case "leave-series":
                Forfeit(g, seat, "series_forfeit", now);
                break;
            default:
                return Error(404, "command_unknown");
        }
        return null;
    }

    static void Roll(Game g)
    {
        var before = g.State.Clone();
        BackgammonRules.Roll(g.State, Dice);
        g.RollId = Guid.NewGuid().ToString("N");
        Bump(g, "roll", before);
    }

    static void PlayMove(Game g, Move move, DateTimeOffset now)
    {
        var before = g.State.Clone();
        BackgammonRules.Apply(g.State, move);
        g.Moves.Add((before, move));
        g.LastMove = move;
        Bump(g, "move", before, move);
        if (g.State.Finished) Finish(g, now, null, null, null);
    }

    static void Undo(Game g)
    {
        var (before, move) = g.Moves[^1];
        g.Moves.RemoveAt(g.Moves.Count - 1);
        var undone = g.State;
        g.State = before.Clone();
        g.LastMove = g.Moves.Count > 0 ? g.Moves[^1].Move : null;
        Bump(g, "undo", undone, move);
    }

    static void RecordTurn(Game g)
    {
        if (g.Moves.Count > 0) g.Turns.Add(new(g.TurnSeat, g.Moves[0].Before, g.Moves.Select(m => m.Move).ToArray()));
        g.Moves.Clear();
    }

    static void EndTurn(Game g, string kind, DateTimeOffset now)
    {
        var before = g.State.Clone();
        Charge(g, now);
        RecordTurn(g);
        BackgammonRules.EndTurn(g.State, allowUnrolled: kind == "pass-closed-home");
        Bump(g, kind, before);
    }

    static void MakeOffer(Game g, string kind, int seat, WinKind resignKind, DateTimeOffset now)
    {
        var before = g.State.Clone();
        Charge(g, now);
        g.Offer = new Offer { Kind = kind, From = seat, ResignKind = resignKind, At = now, ExpiresAt = now.AddSeconds(DecisionSeconds) };
        g.DoubleDecision = null;
        Bump(g, kind, before);
    }

    static void AcceptDouble(Game g, DateTimeOffset now)
    {
        var before = g.State.Clone();
        Charge(g, now);
        var offer = g.Offer!;
        g.Offer = null;
        g.State.CubeValue *= 2;
        g.State.CubeOwner = SideOf(offer.To);
        g.DoubleDecision = "accept";
        Bump(g, "double-accepted", before);
    }

    static void RejectResignation(Game g, DateTimeOffset now)
    {
        var before = g.State.Clone();
        Charge(g, now);
        g.ResignationRejectedAt[g.Offer!.From] = now.ToUnixTimeMilliseconds();
        g.Offer = null;
        Bump(g, "resignation-rejected", before);
    }

    /// <summary>Ends the round: the score, the ratings and history, the analysis, and for a match
    /// either its end or the wait for both players to continue.</summary>
    static void Finish(Game g, DateTimeOffset now, int? winner, WinKind? kind, string? reason)
    {
        var before = g.State.Clone();
        RecordTurn(g);
        g.Offer = null;
        if (winner is int forced) (g.State.WinnerOverride, g.State.WinKindOverride) = (SideOf(forced), kind);
        var won = g.State.Winner == Side.White ? 0 : 1;
        var points = g.State.GamePoints;
        if (g.Target > 1 && won == 0) g.State.WhiteScore += points;
        else if (g.Target > 1) g.State.RedScore += points;
        g.Rounds.Add((won, points));
        (g.EndReason, g.Loser) = (reason, 1 - won);
        Rate(g, won, points, now);
        for (var seat = 0; seat < 2; seat++)
            if (!IsBot(g.Seats[seat])) g.Analysis[seat] = Analyze(g, seat);
        if (g.Target > 1 && (won == 0 ? g.State.WhiteScore : g.State.RedScore) >= g.Target) g.SeriesWinner = won;
        else if (g.Target > 1)
        {
            g.ContinueUntil = now.AddSeconds(DecisionSeconds);
            g.Confirmed = [IsBot(g.Seats[0]), IsBot(g.Seats[1])];
        }
        Bump(g, "finish", before);
    }

    static void Forfeit(Game g, int seat, string reason, DateTimeOffset now)
    {
        var before = g.State.Clone();
        g.Penalty = LeaveCost(g, seat);
        if (Accounts.TryGetValue(g.Seats[seat], out var leaver)) leaver.Rating = Math.Max(0, leaver.Rating - g.Penalty);
        (g.Forfeiter, g.SeriesWinner, g.SeriesEnd, g.ContinueUntil) = (seat, 1 - seat, reason, null);
        Bump(g, "leave-series", before);
    }

    static int RatingDelta(int own, int opponent, int points, bool won)
    {
        var expected = 1 / (1 + Math.Pow(10, (opponent - own) / 400.0));
        var delta = (int)Math.Round(8 * points * ((won ? 1 : 0) - expected));
        return won ? Math.Max(1, delta) : Math.Min(-1, delta);
    }

    /// <summary>Leaving a match between rounds costs the rating of losing the points the opponent
    /// still needs.</summary>
    static int LeaveCost(Game g, int seat) => IsBot(g.Seats[seat]) ? 0
        : -RatingDelta(Player(g.Seats[seat])!.Value.Rating, Player(g.Seats[1 - seat])!.Value.Rating,
            Math.Max(1, g.Target - (seat == 0 ? g.State.RedScore : g.State.WhiteScore)), false);

    static void Rate(Game g, int winner, int points, DateTimeOffset now)
    {
        var ratings = g.Seats.Select(id => Player(id)!.Value.Rating).ToArray();
        for (var seat = 0; seat < 2; seat++)
        {
            if (!Accounts.TryGetValue(g.Seats[seat], out var account)) continue;
            var opponent = Player(g.Seats[1 - seat])!.Value;
            var delta = RatingDelta(ratings[seat], ratings[1 - seat], points, seat == winner);
            g.PreviousRating[seat] = account.Rating;
            account.Rating = Math.Max(0, account.Rating + delta);
            account.History.Insert(0, new HistoryRow(g.RoundId, ratings[1 - seat], opponent.Name, opponent.Avatar, seat == winner ? "win" : "loss",
                delta, EndReason(g, seat) ?? "bore_off", now.ToString("O"), g.Seats[1 - seat], opponent.AcceptsInvitations));
        }
    }

    static void SweepGames(DateTimeOffset now)
    {
        foreach (var g in Games.Values.Where(g => !g.Decided && g.PausedAt is null).ToList())
        {
            if (g.State.Finished)
            {
                if (g.ContinueUntil is not { } until || now <= until) continue;
                // Only one side asked to continue: the other forfeits the match; neither: it just ends.
                if (g.Confirmed[0] != g.Confirmed[1]) Forfeit(g, g.Confirmed[0] ? 1 : 0, "series_timeout", now);
                else
                {
                    (g.SeriesEnd, g.ContinueUntil) = ("series_no_continuation", null);
                    Bump(g, "series-ended", g.State.Clone());
                }
                continue;
            }
            if (g.Offer is { } offer && IsBot(g.Seats[offer.To]) && now - offer.At >= BotThinking) BotDecides(g, offer, now);
            else if (now > ControlExpires(g))
            {
                if (g.Offer is { Kind: "double" } unanswered) Finish(g, now, unanswered.From, null, "timeout");
                else if (g.Offer is not null) RejectResignation(g, now);
                else if (!IsBot(g.Seats[g.TurnSeat])) Finish(g, now, 1 - g.TurnSeat, null, "timeout");
            }
            BotAct(g, now);
        }
    }
}
