/*
 * Turns the latest game snapshot held in `current` into what the game screen shows: the status
 * line, the board's input flags, the doubling and resignation overlay, and the end-of-game
 * summary. Update is the central refresh. It pushes snapshot fields onto the board, computes pip
 * counts, picks overlay and cube-hover text, records a GameResult when a game finishes, and then
 * calls SetStatus. SetStatus rewrites the status message with higher-priority notices such as
 * pending doubles, automatic passes, transient messages and turn-timeout warnings. The flags
 * resultRecorded, outcomeSoundPlayed and summaryShownAt keep the one-time end-of-game steps from
 * repeating on later refreshes. FriendlyError and ActionName turn server error payloads and
 * command paths into user text, and BuildAnalysis fills the analysis panel with either a progress
 * view or the completed analysis.
 */
using System.Threading.Channels;
using Evvilio.Game;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Globalization;
namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
    /// <summary>
    /// Overrides are checked in a fixed order: a pending double offer comes first, then an
    /// automatic pass, then an unexpired transient status while the game is running, then the
    /// timeout warning. yourTurn is true only for the two routine turn messages ("Your turn" and
    /// "Opponent is playing…"). As a result, every override except the pending double only replaces
    /// those routine messages and leaves errors and custom statuses untouched.
    /// </summary>
    private void SetStatus(string text)
    {
        if (disposed) return;
        // The invitation-pending message, in either language, is replaced by the "Starting game…"
        // text before any other check runs.
        if (text == "היריב שוקל את ההזמנה…" || text == "The opponent is considering the invitation…") text = T("פותח משחק…", "Starting game…");
        bool yourTurn = text == T("התור שלך", "Your turn") || text == T("היריב משחק…", "Opponent is playing…");
        // The offered value is always twice the current cube value, so a cube at 2 reads "double
        // to 4".
        if (current?.DoubleOfferPending == true)
            text = T($"היריב החליט להכפיל ל־{current.State.CubeValue * 2}. קבל את ההכפלה או ותר על המשחק.", $"The opponent decided to double to {current.State.CubeValue * 2}. Accept or decline.");
        else if (yourTurn && WillPassTurnAutomatically)
        {
            // If a pass-closed-home action exists, the bar-entry message is shown. Otherwise, when
            // CanUndo is true only the pass notice is shown, and when it isn't the "no legal move"
            // sentence is placed before the pass notice.
            string pass = T("התור עובר אוטומטית", "The turn passes automatically");
            text = HasAction("pass-closed-home")
                ? T("אין כניסה מהבר — התור עובר אוטומטית", "No entry from the bar — the turn passes automatically")
                : current?.CanUndo == true
                    ? pass
                    : T("אין מהלך חוקי בקוביות האלה.", "No legal move is available.") + " " + pass;
        }
        else if (current?.State.Finished != true && yourTurn && transientStatus != null && DateTimeOffset.UtcNow < transientStatusUntil)
            text = transientStatus;
        else if (yourTurn && TurnWarningDue())
            text = T("התור שלך עומד להסתיים בהפסד, שחק עכשיו כדי להמשיך", "Your turn is about to end in a loss. Play now to continue.");
        // The SeriesScore prefix is added only while a game in a series is still running, giving
        // text like "<score>  •  Your turn". Finished games and single games show the bare text.
        if (current is { State: { Finished: false }, Series: not null })
            text = $"{SeriesScore(current.State, current.Series!.GameNumber)}  •  {text}";
        status.Text = text;
        SetTextDirection(status, text);
        ToolTip.SetTip(status, text);
    }

    /// <summary>
    /// Returns true only when White (the local player) holds control, the game is unfinished, the
    /// clock is not paused, the hard limit is exactly 120 seconds, and 30 or fewer seconds remain.
    /// Any other limit never produces the warning.
    /// </summary>
    private bool TurnWarningDue()
    {
        if (current is not { ControlSide: Side.White,
            State.Finished: false, ClockPaused: false, TurnHardLimitSeconds: 120 })
            return false;
        return RemainingControlSeconds(current) <= 30;
    }

    /// <summary>
    /// Uses the server's explicit expiry when given, and otherwise the control start time plus the
    /// hard limit. The local clock is shifted by serverClockOffset so both times are on the
    /// server's clock. Example: start 12:00:00, limit 120, server now 12:01:45 gives 15; past
    /// expiry gives 0, and the result never exceeds the limit.
    /// </summary>
    private double RemainingControlSeconds(GameEnvelope snapshot)
    {
        DateTimeOffset expiresAt = snapshot.ControlExpiresAt ??
            snapshot.ControlStartedAt.AddSeconds(snapshot.TurnHardLimitSeconds);
        DateTimeOffset now = DateTimeOffset.UtcNow + serverClockOffset;
        return Math.Clamp((expiresAt - now).TotalSeconds, 0, snapshot.TurnHardLimitSeconds);
    }

    /// <summary>
    /// Reads an "errorCode" property from the JSON error body. A body that is not valid JSON raises
    /// JsonException, which is swallowed, so code stays null and the generic "state is updating"
    /// message is returned.
    /// </summary>
    private string FriendlyError(string path, string error)
    {
        string? code = null;
        try
        {
            using var document = JsonDocument.Parse(error);
            if (document.RootElement.TryGetProperty("errorCode", out var value))
                code = value.GetString();
        }
        catch (JsonException) { }
        // Several server codes share one message (for example "stale_version" and
        // "state_changed"). Any unknown or missing code falls to the last arm.
        return code switch
        {
            "stale_version" or "state_changed" =>
                T("מצב המשחק עודכן. בחר שוב פעולה.", "The game state changed. Choose your action again."),
            "not_your_turn" or "wrong_turn" => T("ממתינים לתור שלך.", "Waiting for your turn."),
            "game_finished" or "match_finished" => T("המשחק הסתיים", "Game finished"),
            "illegal_move" or "invalid_move" => T("המהלך לא זמין. בחר כלי ויעד מסומנים.", "That move is unavailable. Choose a highlighted checker and destination."),
            "decision_pending" => T("יש להשיב להצעה הממתינה לפני שממשיכים.", "Respond to the pending offer before continuing."),
            "cube_owned_by_opponent" => T("הקובייה אצל היריב — רק הוא רשאי להכפיל", "Opponent owns the cube"),
            "cube_maximum" => T("הקובייה הגיעה לערך המרבי 64", "Maximum cube value: 64"),
            "undo_not_allowed" or "no_undo" => T("אין מהלך זמין לביטול.", "There is no move available to undo."),
            "unauthorized" or "forbidden" => T("יש להתחבר לחשבון כדי להמשיך.", "Sign in to your account to continue."),
            _ => T("הפעולה לא הושלמה. מצב המשחק מתעדכן.", "The action was not completed. The game state is updating."),
        };
    }

    /// <summary>
    /// Exact command paths are matched first. Any path that begins with the new-game prefix then
    /// counts as starting a game, whatever follows it, and every other path gets the generic
    /// "server request" label.
    /// </summary>
    private string ActionName(string path) => path switch
    {
        RollCommandPath => T("הטלת הקוביות", "Rolling the dice"),
        "api/session-game/commands/move" => T("הזזת הכלי", "Moving the checker"),
        UndoCommandPath => T("ביטול המהלך", "Undoing the move"),
        "api/session-game/commands/end-turn" => T("סיום התור", "Ending the turn"),
        "api/session-game/commands/double" => T("שליחת הצעת ההכפלה", "Sending the double offer"),
        "api/session-game/commands/double/accept" => T("קבלת ההכפלה", "Accepting the double"),
        "api/session-game/commands/double/decline" => T("דחיית ההכפלה", "Declining the double"),
        "api/session-game/commands/resign" => T("הפרישה מהמשחק", "Resigning the game"),
        _ when path.StartsWith("api/session-game/commands/new") => T("פתיחת המשחק", "Starting the game"),
        _ => T("בקשת השרת", "The server request"),
    };

    /// <summary>
    /// Returns early when the view is disposed or there is no snapshot yet. The turn clock is
    /// refreshed only when a snapshot exists.
    /// </summary>
    private void Update()
    {
        if (disposed) return;
        if (current is not null) RefreshTurnClock();
        if (current is null) return;
        RefreshResignationDialog();
        // The clock runs only while the game is unfinished and the phase string does not contain
        // "thinking". That match is ordinal and case-sensitive.
        SyncClock(current.ControlSide, !current.State.Finished &&
            !current.Phase.Contains("thinking", StringComparison.Ordinal));
        // The board's position is replaced only when no presentation is running and the animation
        // gate has a free count. While an animation plays, the board keeps the position it is
        // animating, but legal moves, corrections and the last move below still update.
        if (!presentationInFlight && moveAnimationGate.CurrentCount > 0)
            board.State = current.State;
        board.LegalMoves = current.LegalMoves;
        board.MoveCorrection = current.MoveCorrection;
        board.CanUndo = HasAction("undo");
        board.LastMove = current.LastMove;
        // Any open overlay, outstanding request, running animation, paused clock or pending offer
        // or decision marks the board busy.
        board.IsBusy = mouseWarningOverlay.IsVisible || resignationOverlay.IsVisible || requestsInFlight > 0 ||
            presentationInFlight || moveAnimationGate.CurrentCount == 0 ||
            current.ClockPaused || current.AwaitingOpponentDecision ||
            current.DoubleOfferPending || current.ResignationOfferPending;
        // Continue is hidden whenever the turn will pass by itself. Otherwise it is enabled by
        // either an end-turn or a pass-closed-home action.
        board.HideContinue = WillPassTurnAutomatically;
        board.CanContinue = !board.HideContinue && (HasAction("end-turn") ||
            HasAction("pass-closed-home"));
        // With auto-roll checked, the manual roll button stays off unless automation is suspended.
        board.CanRoll = HasAction("roll") && (autoRoll.IsChecked != true || automationSuspended);
        board.InvalidateVisual();
        SyncCheckerInput();
        // Queued taps are thrown away while automation is suspended. Ready taps are flushed
        // through a posted dispatcher call, so they run after this refresh has finished.
        if (automationSuspended)
            board.DiscardQueuedTaps();
        else if (board.HasReadyQueuedTaps)
            Dispatcher.UIThread.Post(FlushBoardTaps);
        // When a finished game triggered a rating refill, both players' rank lines are hidden.
        bool ratingRefillApplies = current.State.Finished && current.RatingRefillPlayerId != null;
        UpdatePlayerIdentity(human, humanRank, humanAvatar,
            current.Human, !ratingRefillApplies);
        UpdatePlayerIdentity(opponent, opponentRank, opponentAvatar,
            current.Opponent, !ratingRefillApplies);
        // The bar counts 25 pips per checker. Positive point counts are White checkers, and each
        // costs its point number. Negative counts are Red checkers, and each costs 25 minus the
        // point. Example: two White checkers on point 6 plus one on the bar give 2×6+25 = 37;
        // three Red checkers on point 19 give 3×6 = 18. Empty points fall to the else branch and
        // add 0.
        int whitePips = current.State.WhiteBar * 25;
        int redPips = current.State.RedBar * 25;
        for (int point = 1; point <= 24; point++)
        {
            int count = current.State.Points[point];
            if (count > 0) whitePips += count * point;
            else redPips += -count * (25 - point);
        }
        // The human panel shows White's count and the opponent panel shows Red's, matching the
        // White-is-human convention used throughout.
        humanPips.Text = T($"{whitePips} נקודות להוצאה", $"{whitePips} pips remaining");
        opponentPips.Text = T($"{redPips} נקודות להוצאה", $"{redPips} pips remaining");
        SetTextDirection(humanPips, humanPips.Text);
        SetTextDirection(opponentPips, opponentPips.Text);
        // The overlay appears for any pending offer or decision while the game is unfinished.
        // Accept and decline appear only when the local player must answer, not while waiting on
        // the opponent. qaDoubleOverlay forces both on.
        doubleOfferOverlay.IsVisible = qaDoubleOverlay ||
            (!current.State.Finished && (current.DoubleOfferPending ||
                current.AwaitingOpponentDecision || current.ResignationOfferPending));
        acceptDouble.IsVisible = declineDouble.IsVisible = qaDoubleOverlay ||
            ((current.DoubleOfferPending || current.ResignationOfferPending) && !current.State.Finished);
        // The close-notice button is hidden on every refresh here.
        closeDoubleNotice.IsVisible = false;
        // The decision countdown keeps running only while an unfinished game has an offer or
        // decision outstanding.
        if (current.State.Finished || (!current.DoubleOfferPending && !current.ResignationOfferPending && !current.AwaitingOpponentDecision))
            StopDoubleCountdown();
        else
            RefreshDecisionCountdown();
        // The cube is usable by White when White owns it or when it has no owner, that is, when it
        // is centred.
        bool whiteCube = current.State.CubeOwner == Side.White ||
            current.State.CubeOwner == null;
        // 64 is treated as the ceiling, and reaching it blocks queued requests and changes the
        // hover text.
        bool maximumCube = current.State.CubeValue >= 64;
        // canOfferDouble is used only to choose the cube hover message, not to enable the cube.
        bool canOfferDouble = HasAction("double") &&
            !diceRolling && !autoRollInFlight && !autoBearingOff && !doubleFlowInFlight;
        // The queued-request marker shows for a local request or while the opponent weighs our
        // double. It shows only in an active, non-Crawford game, with the cube available to White
        // and below 64.
        board.CubeRequestQueued = (doubleRequested ||
            (current.AwaitingOpponentDecision && current.DecisionKind == "double")) &&
            !current.State.Finished && !current.State.Crawford && whiteCube && !maximumCube;
        // Doubling is allowed when the server offers an immediate double action or allows a double
        // to be queued, and no overlay, offer or doubling flow is in progress.
        board.CanDouble = !resignationOverlay.IsVisible &&
            !current.State.Finished && (HasAction("double") || current.CanQueueDouble) &&
            !current.AwaitingOpponentDecision && !current.DoubleOfferPending &&
            !current.ResignationOfferPending && !doubleFlowInFlight;
        // Precedence runs from top to bottom: finished, Crawford, maximum cube, incoming offer,
        // awaiting the opponent, cube owned by Red, active local request (clicking cancels),
        // double possible now, and finally the prompt to queue one for the next roll.
        board.CubeHoverMessage = current.State.Finished
            ? T("המשחק הסתיים", "Game finished")
            : current.State.Crawford
                ? T("אין הכפלות בסיבוב הזה", "No doubles in this round")
                : maximumCube
                    ? T("הקובייה הגיעה לערך המרבי 64", "Maximum cube value: 64")
                    : current.DoubleOfferPending
                        ? T($"היריב מציע הכפלה ל־{current.State.CubeValue * 2}", $"Opponent offers {current.State.CubeValue * 2}")
                        : current.AwaitingOpponentDecision
                            ? T("הבקשה נשלחה להחלטת היריב", "Request sent to opponent")
                            : current.State.CubeOwner == Side.Red
                                ? T("הקובייה אצל היריב — רק הוא רשאי להכפיל", "Opponent owns the cube")
                                : doubleRequested ? T("הבקשה פעילה — לחץ שוב לביטול", "Request active — click again to cancel")
                                : canOfferDouble ? T("לחץ על הקובייה כדי להציע הכפלה", "Click the cube to offer a double")
                                : T("לחץ כדי לבקש הכפלה לפני ההטלה הבאה", "Click to queue a double before the next roll");
        // The overlay has three modes: an incoming resignation offer, waiting on the opponent
        // about our resignation offer, and the doubling mode. The waiting mode leaves the button
        // labels unchanged, because accept and decline are hidden then.
        if (current.ResignationOfferPending)
        {
            // A null kind, or any kind other than Gammon or Backgammon, is labelled as a single ×1
            // result.
            string label = current.ResignationOfferKind switch
            {
                Game.WinKind.Gammon => T("גמון ×2", "Gammon ×2"),
                Game.WinKind.Backgammon => T("בקגמון ×3", "Backgammon ×3"),
                _ => T("הפסד רגיל ×1", "Single ×1"),
            };
            doubleOfferArt.Text = T("הצעת פרישה", "Resignation offer");
            doubleOfferText.Text = T(
                $"היריב מציע לפרוש בתוצאת {label}.\nלקבל או לדחות את ההצעה?",
                $"The opponent offers to resign for {label}.\nAccept or reject the offer?");
            acceptDouble.Content = WhiteLabel(T("קבל הצעה", "Accept"));
            declineDouble.Content = WhiteLabel(T("דחה הצעה", "Reject"));
        }
        else if (current.AwaitingOpponentDecision && current.DecisionKind == "resign")
        {
            doubleOfferArt.Text = T("הצעת פרישה", "Resignation offer");
            doubleOfferText.Text = T("היריב שוקל את הצעת הפרישה…", "The opponent is considering the resignation offer…");
        }
        else
        {
            doubleOfferArt.Text = T("בקשת הכפלה", "Doubling offer");
            // While qaDoubleOverlay is set, the overlay's existing body text is kept.
            if (!qaDoubleOverlay)
                doubleOfferText.Text = current.DoubleOfferPending
                    ? T($"היריב מציע להכפיל ל־{current.State.CubeValue * 2} נקודות.\nלקבל את ההכפלה או לוותר על המשחק?",
                        $"The opponent offers to double to {current.State.CubeValue * 2} points.\nAccept the double or concede the game?")
                    : T("היריב שוקל את הצעת ההכפלה שלך…", "The opponent is considering your doubling offer…");
            acceptDouble.Content = WhiteLabel(T("קבל הכפלה", "Accept double"));
            declineDouble.Content = WhiteLabel(T("פרוש", "Decline double"));
        }
        // Text may be null here, so an empty string is passed instead.
        SetTextDirection(doubleOfferText, doubleOfferText.Text ?? "");
        // The points line set here remains for finished games. The aborted branch below overwrites
        // it.
        if (current.State.Finished)
        {
            resultReason.Text = T($"{current.State.GamePoints} נקודות", $"{current.State.GamePoints} points");
            SetTextDirection(resultReason, resultReason.Text);
        }
        // The analysis button needs a finished game that was not aborted, with analysis either
        // pending or available and containing at least one decision.
        analysisButton.IsVisible = current.State.Finished && !current.State.Aborted &&
            (current.AnalysisPending || current.Analysis is { Available: true, Decisions: > 0 });
        // The series panels are hidden first on every refresh.
        seriesGames.IsVisible = seriesDetails.IsVisible = false;
        // While the summary is deferred or a rematch is pending, the overlay is hidden and the
        // method returns. The sound, result recording and status update then wait for a later
        // refresh.
        if (current.State.Finished && (deferSummary || rematchPending))
        {
            resultOverlay.IsVisible = false;
            return;
        }
        // A value of 0 means "not yet shown", so the timestamp is taken once, at the first refresh
        // of a finished game.
        if (current.State.Finished && summaryShownAt == 0) summaryShownAt = Stopwatch.GetTimestamp();
        // The winner's summary entry is highlighted. An aborted game highlights neither.
        StyleSummaryDie(resultHumanSeries, !current.State.Aborted && current.State.Winner == Side.White);
        StyleSummaryDie(resultBotSeries, !current.State.Aborted && current.State.Winner == Side.Red);
        // An aborted game gets its own summary. No sound is played, no result is recorded, and the
        // method returns before the rating-refill note and series summary.
        if (current.State.Aborted)
        {
            nextGame.IsVisible = summaryLobby.IsVisible = true;
            resign.IsVisible = cube.IsVisible = false;
            resultOverlay.IsVisible = true;
            resultTitle.Text = T("המשחק נסגר ללא תוצאה", "Game closed without a result");
            resultReason.Text = T(
                "אירעה תקלה טכנית ולא ניתן להמשיך את המשחק. המשחק נסגר ללא תוצאה וללא שינוי בדירוג.",
                "A technical problem prevented the game from continuing. It was closed without a result or rating change.");
            resultStats.Text = resultAnalysis.Text = "";
            AvatarPortrait.Show(resultHumanAvatar, current.Human.Avatar, current.Human.Portrait);
            AvatarPortrait.Show(resultOpponentAvatar, current.Opponent.Avatar, current.Opponent.Portrait);
            resultHumanSeries.Text =
                $"{current.Human.Name}\n{current.Human.Level} · {current.Human.Rating}";
            resultBotSeries.Text =
                $"{current.Opponent.Name}\n{current.Opponent.Level} · {current.Opponent.Rating}";
            SetTextDirection(resultHumanSeries, resultHumanSeries.Text);
            SetTextDirection(resultBotSeries, resultBotSeries.Text);
            SetTextDirection(resultTitle, resultTitle.Text);
            SetTextDirection(resultReason, resultReason.Text);
            SetStatus(T("המשחק נסגר ללא תוצאה", "Game closed without a result"));
            return;
        }
        // The outcome sound plays once per finished game, guarded by the flag set just before it.
        if (current.State.Finished && !outcomeSoundPlayed)
        {
            outcomeSoundPlayed = true;
            PlayOutcomeSound(current.State.Winner == Side.White);
        }
        if (current.State.Finished)
        {
            // resultRecorded stops repeated refreshes of a finished game from adding the same
            // result again. results[^1] below then reads the most recently recorded entry.
            if (!resultRecorded)
            {
                // A missing win kind is recorded as Single.
                results.Add(new GameResult(
                    current.State.Winner == Side.White, current.State.CubeValue,
                    current.State.WinMultiplier, current.State.GamePoints,
                    (current.State.WinKind ?? Game.WinKind.Single).ToString(),
                    current.State.WhiteOff, current.State.RedOff,
                    humanElapsed, opponentElapsed));
                resultRecorded = true;
                LogClient("game_summary_recorded", StateSummary());
            }
            nextGame.IsVisible = summaryLobby.IsVisible = true;
            cube.IsVisible = resign.IsVisible = false;
            resultOverlay.IsVisible = true;
            var summary = results[^1];
            // The emoji in each title string is removed and trailing space trimmed, so the title
            // shows text only.
            resultTitle.Text = summary.HumanWon ? T("ניצחת! 😊", "You won! 😊").Replace("😊", "").TrimEnd() : T("הפסדת ☹", "You lost ☹").Replace("☹", "").TrimEnd();
            string matchNote = summary.WinKind switch
            {
                "Gammon" => T("גמון ×2 — המפסיד לא הוציא כלים", "Gammon ×2 — loser bore off no checkers"),
                "Backgammon" => T("בקגמון ×3 — ללא כלים בחוץ וכלי בבית היריב או על הבר", "Backgammon ×3 — none borne off and a checker in the winner's home or on the bar"),
                _ => T("סיום רגיל ×1", "Single result ×1"),
            };
            resultStats.Text =
                $"{(matchNote.Length == 0 ? "" : matchNote + "\n")}{T("קוביית הכפלה", "Doubling cube")} {summary.CubeValue}" +
                $"  •  {ResultReason()}";
            resultAnalysis.Text = AnalysisSummary(current.Analysis);
            resultHumanAvatar.Text = current.Human.Avatar;
            resultOpponentAvatar.Text = current.Opponent.Avatar;
            // The human line uses White's borne-off count and human time. The opponent line uses
            // Red's count and bot time, with the win flag reversed.
            resultHumanSeries.Text = SummaryPlayerText(
                current.Human, summary.HumanWon, summary.GamePoints,
                summary.WhiteOff, summary.HumanTime);
            resultBotSeries.Text = SummaryPlayerText(
                current.Opponent, !summary.HumanWon, summary.GamePoints,
                summary.RedOff, summary.BotTime);
            SetTextDirection(resultHumanSeries, resultHumanSeries.Text);
            SetTextDirection(resultBotSeries, resultBotSeries.Text);
            SetTextDirection(resultAnalysis, resultAnalysis.Text);
            resultHumanSeries.TextAlignment = resultBotSeries.TextAlignment = TextAlignment.Center;
            SetStatus(T("המשחק הסתיים", "Game finished"));
        }
        else
        {
            resultOverlay.IsVisible = false;
            nextGame.IsVisible = summaryLobby.IsVisible = false;
            // The cube is hidden during any pending offer or decision.
            cube.IsVisible = !current.DoubleOfferPending && !current.AwaitingOpponentDecision && !current.ResignationOfferPending;
            // Status priority is: opponent resignation offer, then waiting on the opponent
            // (resignation or double), then an incoming double, then whose turn it is. Automation
            // is scheduled only on this unfinished-game path.
            SetStatus(current.ResignationOfferPending ? T("היריב מציע פרישה. קבל או דחה את ההצעה.", "The opponent offers to resign. Accept or reject.") : current.AwaitingOpponentDecision ? current.DecisionKind == "resign" ? T("היריב שוקל את הצעת הפרישה…", "The opponent is considering the resignation offer…") : T("היריב שוקל אם לקבל את ההכפלה…", "The opponent is considering the double…") : current.DoubleOfferPending ? T("היריב מציע להכפיל. קבל את ההכפלה או ותר על המשחק.", "The opponent offers a double. Accept or decline the game.") : current.State.Turn == Side.White ? T("התור שלך", "Your turn") : T("היריב משחק…", "Opponent is playing…"));
            ScheduleAutomation("state-updated");
        }
        if (current.State.Finished)
        {
            AvatarPortrait.Show(resultHumanAvatar,
                current.Human.Avatar, current.Human.Portrait);
            AvatarPortrait.Show(resultOpponentAvatar,
                current.Opponent.Avatar, current.Opponent.Portrait);
            // The refill note says who ran out of rating points by comparing the refill player's
            // id with the human's id.
            if (ratingRefillApplies)
            {
                resultStats.Text += "\n" +
                    (current.RatingRefillPlayerId == current.Human.Id
                        ? T("אין לך מספיק נקודות כדי להמשיך או לשחק שוב מול אותו יריב מהמשחק הזה.",
                            "You ran out of rating points and cannot continue with this opponent.")
                        : T("ליריב אין מספיק נקודות, ולכן אי אפשר להמשיך או לשחק שוב מהמשחק הזה.",
                            "Your opponent ran out of rating points, so this game cannot continue."));
            }
            summaryLobby.IsEnabled = true;
            // A rating refill hides Next Game. While a series decision is pending, the button
            // shows only if the next round is allowed or we are already waiting for it.
            nextGame.IsVisible = !ratingRefillApplies && (!current.SeriesDecisionPending ||
                HasAction("next-round") || current.WaitingForNextRound);
            // The button is enabled by a next-round action, or by a rematch that is allowed, not
            // expired, and not blocked by a pending series decision.
            nextGame.IsEnabled = !ratingRefillApplies && (HasAction("next-round") ||
                (!current.SeriesDecisionPending && current.CanRequestRematch &&
                    !RematchExpired));
            // Label priority is: waiting for the opponent, then next game in the series, then a
            // rematch (a whole match or a single game), then the opponent-left text.
            nextGame.Content = WhiteLabel(current.WaitingForNextRound
                    ? T("ממתינים להחלטת היריב", "Request sent to opponent")
                    : current.SeriesDecisionPending || HasAction("next-round")
                        ? T("המשחק הבא", "Continue to next game")
                        : current.CanRequestRematch
                            ? current.State.Kind == Game.MatchKind.Match
                                ? T("סדרה נוספת", "Another match") : T("משחק נוסף", "Next game")
                    : UiText.OpponentLeft(languageCode));
            // While a series decision is pending, the lobby button becomes a danger-styled "Leave
            // match". Otherwise it is a plain dismiss back to the lobby.
            summaryLobby.Classes.Set("dismissAction", !current.SeriesDecisionPending);
            summaryLobby.Classes.Set("dangerAction", current.SeriesDecisionPending);
            summaryLobby.Content = current.SeriesDecisionPending
                ? T("פרוש מהסדרה", "Leave match") : T("חזרה ללובי", "Back to lobby");
            RefreshSeriesSummary(current);
        }
    }

    /// <summary>
    /// When showRating is false the rank line is hidden and its text and tooltip are cleared. The
    /// name colour is parsed from the player's colour string on every call.
    /// </summary>
    private void UpdatePlayerIdentity(TextBlock name, TextBlock rank, TextBlock avatar,
        PlayerSummary player, bool showRating)
    {
        name.Text = player.Name;
        AvatarPortrait.Show(avatar, player.Avatar, player.Portrait);
        name.Foreground = new SolidColorBrush(Color.Parse(player.Color));
        SetTextDirection(name, player.Name);
        ToolTip.SetTip(name, player.Name);
        rank.IsVisible = showRating;
        rank.Text = showRating ? $"{UiText.Rank(languageCode, player.Level)}  •  {player.Rating}" : "";
        SetTextDirection(rank, rank.Text);
        ToolTip.SetTip(rank, rank.Text);
    }

    /// <summary>
    /// For the player who triggered the rating refill, the final rating is shown as the previous
    /// rating minus the game points, for example 500 − 4 = 496. Everyone else shows their current
    /// Rating.
    /// </summary>
    private string SummaryPlayerText(PlayerSummary player, bool won, int points,
        int borneOff, TimeSpan elapsed)
    {
        int finalRating = current?.RatingRefillPlayerId == player.Id && player.PreviousRating is int previous
            ? previous - points : player.Rating;
        // The arrow points left for right-to-left layouts. Without a previous rating only the
        // current rating is shown, formatted with the invariant culture.
        string ratingChange = player.PreviousRating is int beforeRating
            ? rightToLeft ? $"{beforeRating} ← {finalRating}" : $"{beforeRating} → {finalRating}"
            : player.Rating.ToString(CultureInfo.InvariantCulture);
        // U+2066 and U+2069 wrap the number in a left-to-right isolate, so digits and arrows keep
        // their order inside Hebrew text.
        string rating = T("דירוג \u2066" + ratingChange + "\u2069", "Rating " + ratingChange);
        string sign = won ? "+" : "-";
        // The Hebrew form puts the sign after the number and uses U+2212 for minus. The English
        // form puts an ASCII sign before it. The time shows only minutes and seconds.
        string signedPoints = $"\u2066{points}{(won ? "+" : "−")}\u2069";
        return T(
            $"{player.Name}\n{rating}\nנקודות {signedPoints}\n{borneOff} כלים הוצאו\nזמן {elapsed:mm\\:ss}",
            $"{player.Name}\n{rating}\n{sign}{points} points\n{borneOff} checkers borne off\nTime {elapsed:mm\\:ss}");
    }

    /// <summary>
    /// Explicit end reasons map to fixed messages. For "turn_timeout" and "double_declined", the
    /// side at fault is the loser, so a White win means the opponent timed out or declined. With no
    /// known reason, whoever bore off all 15 checkers is named, and otherwise a generic message is
    /// shown.
    /// </summary>
    private string ResultReason() => current?.EndReason switch
    {
        "human_resignation_accepted" => T("היריב קיבל את הצעת הפרישה שלך", "Opponent accepted your resignation offer"),
        "opponent_resignation_accepted" => T("קיבלת את הצעת הפרישה של היריב", "You accepted the opponent's resignation offer"),
        "human_declined_double" => T("ויתרת על ההכפלה", "You declined the double"),
        "opponent_declined_double" => T("היריב ויתר על ההכפלה", "Opponent declined the double"),
        "human_timeout" => T("הזמן שלך לביצוע פעולה הסתיים", "Your time to act expired"),
        "opponent_timeout" => T("הזמן של היריב לביצוע פעולה הסתיים", "The opponent's time to act expired"),
        "turn_timeout" => current.State.Winner == Side.White
            ? T("הזמן של היריב לביצוע פעולה הסתיים", "The opponent's time to act expired")
            : T("הזמן שלך לביצוע פעולה הסתיים", "Your time to act expired"),
        "double_declined" => current.State.Winner == Side.White
            ? T("היריב ויתר על ההכפלה", "Opponent declined the double")
            : T("ויתרת על ההכפלה", "You declined the double"),
        "resignation_accepted" => T("הצעת הפרישה התקבלה", "The resignation offer was accepted"),
        _ => current?.State.WhiteOff == 15
            ? T("הוצאת את כל כליך", "You bore off all your checkers")
            : current?.State.RedOff == 15
                ? T("היריב הוציא את כל כליו", "Opponent bore off all checkers")
                : T("המשחק הסתיים", "Game finished"),
    };

    /// <summary>
    /// The panel is cleared on every call. When details were requested or analysis is still
    /// pending, it shows a heading and an indeterminate progress bar, hides the title, and returns.
    /// Otherwise it hands the completed analysis to BuildCompletedAnalysis.
    /// </summary>
    private void BuildAnalysis()
    {
        analysisContent.Children.Clear();
        analysisContent.Spacing = 18;
        if (current == null) return;
        bool detailed = analysisDetailsRequested || current.AnalysisPending;
        analysisTitle.IsVisible = !detailed;
        if (detailed)
        {
            analysisContent.Children.Add(new TextBlock
            {
                Text = T("אנו מנתחים עכשיו את המשחק שלך",
                    "We are analyzing your game"),
                Foreground = Brushes.White,
                FontSize = 24,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
            analysisContent.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                ShowProgressText = false,
                Height = 12,
                MaxWidth = 360,
                Foreground = new SolidColorBrush(Color.Parse("#D8A94F")),
            });
            return;
        }
        BuildCompletedAnalysis(current.Analysis);
    }
}
