/*
 * Drives the resignation dialog and the match-series summary of the game view from the current
 * game snapshot and a set of local flags. The resignation flow moves through three steps:
 * RequestResignation raises a request flag, a value button records the chosen kind, and
 * SubmitResignation posts it and clears the flags again. Each step calls Update, and
 * RefreshResignationDialog works out from those flags and the snapshot whether the value form, the
 * rejection notice or nothing is shown. The series summary is built once in SetupSeriesSummary,
 * then RefreshSeriesSummary fills its title, score and notice from the snapshot's series data.
 */
using System.Media;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable {
    /// <summary>
    /// Set when the player opens the resignation form; cleared on cancel, on submit, or once
    /// resigning is no longer possible.
    /// </summary>
    private bool resignationRequested;
    /// <summary>
    /// True for the whole time the resign command is being posted, so the resign button stays
    /// disabled until the post finishes.
    /// </summary>
    private bool resignationSending;
    private bool resignationRejectionPending;
    /// <summary>
    /// Holds the kind picked in the form; while it is set, further value clicks are ignored and the
    /// form stays hidden.
    /// </summary>
    private WinKind? resignationSelection;
    private bool seriesLeaveRequested;
    private CancellationTokenSource? automatedPlay;
    private bool automatedActionInFlight;
    private bool startPairedDevelopmentPlay;
    private const double CompactOptionHeight = 22;
    private const double CompactOptionFontSize = 11;
    private PlayerHeaderCard? opponentHeaderCard;
    private PlayerHeaderCard? humanHeaderCard;
    private bool compactLayout;
    private int openingRollPresentationCount;
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    private readonly TimeSpan mutationTimeout;
    private readonly string languageCode;
    private readonly bool rightToLeft;
    private bool autoRollInFlight;
    private bool diceRolling;
    private bool autoBearingOff;
    private bool automationScheduled;
    private bool doubleFlowInFlight;
    private TimeSpan humanElapsed;
    private TimeSpan opponentElapsed;
    private TaskCompletionSource<bool>? doubleResultDismissed;
    private long presentedResignationRejection;
    private readonly MemoryStream diceSoundData;
    private readonly MemoryStream checkerSoundData;
    private readonly MemoryStream hitSoundData;
    private readonly MemoryStream enterSoundData;
    private readonly MemoryStream bearOffSoundData;
    private readonly MemoryStream undoSoundData;
    private readonly MemoryStream decisionSoundData;
    private readonly MemoryStream turnBellSoundData;
    private readonly SoundPlayer diceSound;
    private readonly SoundPlayer checkerSound;
    private readonly SoundPlayer hitSound;
    private readonly SoundPlayer enterSound;
    private readonly SoundPlayer bearOffSound;
    private readonly SoundPlayer undoSound;
    private readonly SoundPlayer decisionSound;
    private readonly SoundPlayer turnBellSound;
    private bool resultRecorded;
    private bool outcomeSoundPlayed;
    private bool deferSummary;
    private bool doubleRequested;
    private bool presentationInFlight;
    private bool noMoveAdvance;
    private bool qaDoubleOverlay;
    private bool watchdogRefreshInFlight;
    private bool disposed;
    private bool automationSuspended;
    private int presentedMoveCount;
    private string? transientStatus;
    private DateTimeOffset transientStatusUntil;
    private bool clockRunning;
    private long summaryShownAt;
    private bool rematchPending;
    private TimeSpan serverClockOffset;
    private DateTimeOffset observedControlStartedAt;
    private int turnBellEmissionCount;
    private bool turnExpiryWarningShown;
    private bool bankWarningShown;
    private string? bankBellRound;
    private const string RollCommandPath = "api/session-game/commands/roll";
    private int? lastDoubleBell;
    private const string UndoCommandPath = "api/session-game/commands/undo";
    private SoundPlayer? outcomePlayer;
    private MemoryStream? outcomeData;
    private DateTimeOffset lastTimerBellAt;
    private int requestsInFlight;
    private PendingCommand? pendingCommand;
    private InterruptedPlay? interruptedPlay;
    private CancellationTokenSource? gameChangeWait;
    private DateTimeOffset lastFullGameRefresh;
    private bool analysisDetailsRequested;
    private string? analysisSummaryRevision;
    private string? analysisDetailsRevision;
    private bool closedHomePassInFlight;

    /// <summary>
    /// True only while the game is unfinished and either a resignation can be queued or "resign" is
    /// among the offered actions; a null snapshot gives false.
    /// </summary>
    private bool CanRequestResignation =>
        current?.State is { Finished: false } &&
        (current.CanQueueResignation || HasAction("resign"));

    /// <summary>
    /// Reports whether any overlay or pending decision would cover the dialog.
    /// </summary>
    private bool ResignationDialogBlocked {
        get {
            if (mouseWarningOverlay.IsVisible || qaDoubleOverlay || doubleResultDismissed is not null) return true;
            // The negated property pattern also returns true when current is null, so a missing
            // snapshot always blocks the dialog.
            return current is not {
                State.Finished: false,
                AwaitingOpponentDecision: false,
                DoubleOfferPending: false,
                ResignationOfferPending: false
            };
        }
    }

    /// <summary>
    /// Every listed condition must hold at once: no drag, animation, dice roll or request in
    /// flight, and the clock known to be running. ClockPaused == false is false when current is
    /// null.
    /// </summary>
    private bool CanProcessResignation =>
        !ResignationDialogBlocked && HasAction("resign") && !automationSuspended &&
        !board.IsDraggingChecker && !presentationInFlight && !doubleFlowInFlight && !diceRolling &&
        requestsInFlight == 0 && moveAnimationGate.CurrentCount > 0 && current?.ClockPaused == false;

    private void SetupResignationDialogs() {
        resignationForm.Children.Add(ResignationTitle(T("בחר את ערך הפרישה", "Choose resignation value")));
        resignationForm.Children.Add(ResignationText(T("בפרישה רגילה או בגמון נדרש אישור היריב.",
            "A single or gammon resignation requires your opponent's approval.")));
        var choices = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Builds one button per resignation kind, labelled with its name and with the kind's
        // integer value shown as the multiplier.
        foreach (var (kind, label) in new[] {
                     (WinKind.Single, T("רגיל", "Single")),
                     (WinKind.Gammon, T("גמון", "Gammon")),
                     (WinKind.Backgammon, T("בקגמון", "Backgammon"))
                 }) {
            var button = new Button();
            var multiplier = WhiteLabel($"×{(int)kind}");
            // Forces left-to-right so the "×n" label keeps its order in a right-to-left layout.
            multiplier.FlowDirection = FlowDirection.LeftToRight;
            StyleResignationButton(button, InlineActionContent(WhiteLabel(label), multiplier),
                kind == WinKind.Backgammon ? "#8E3B32" : "#276E70");
            button.Click += (_, _) => {
                // Accepts a click only while a request is open, nothing has been chosen yet and
                // the form is the overlay's current child, so a second click on the same form does
                // nothing.
                if (!resignationRequested || resignationSelection is not null ||
                    resignationOverlay.Child != resignationForm) return;
                resignationSelection = kind;
                Update();
            };
            choices.Children.Add(button);
        }
        resignationForm.Children.Add(choices);
        var cancel = new Button {
            Content = T("ביטול", "Cancel"),
            HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 120
        };
        cancel.Classes.Add("dismissAction");
        cancel.Click += (_, _) => CancelResignation();
        resignationForm.Children.Add(cancel);

        resignationDeclined.Children.Add(ResignationTitle(T("הצעת פרישה", "Resignation offer")));
        resignationDeclined.Children.Add(ResignationText(T("היריב דחה את הצעת הפרישה. המשחק ממשיך.",
            "Your opponent declined the resignation. Play continues.")));
        continueAfterResignation.Content = T("המשך", "Continue");
        continueAfterResignation.Classes.Add("dismissAction");
        continueAfterResignation.HorizontalAlignment = HorizontalAlignment.Center;
        continueAfterResignation.MinWidth = 120;
        continueAfterResignation.Click += (_, _) => DismissResignationRejection();
        resignationDeclined.Children.Add(continueAfterResignation);

        // The overlay is shared by the value form and the rejection notice;
        // RefreshResignationDialog swaps its Child between the two.
        resignationOverlay.Background = new SolidColorBrush(Color.FromArgb(248, 13, 35, 43));
        resignationOverlay.BorderBrush = new SolidColorBrush(Color.Parse("#C89545"));
        resignationOverlay.BorderThickness = new Thickness(2);
        resignationOverlay.CornerRadius = new CornerRadius(12);
        resignationOverlay.Padding = new Thickness(28, 20);
        resignationOverlay.HorizontalAlignment = HorizontalAlignment.Center;
        resignationOverlay.VerticalAlignment = VerticalAlignment.Center;
        resignationOverlay.MinWidth = 430;
        resignationOverlay.IsVisible = false;
    }

    private static TextBlock ResignationTitle(string text) => new() {
        Text = text,
        Foreground = new SolidColorBrush(Color.Parse("#D8A94F")),
        FontSize = 30,
        FontWeight = FontWeight.Bold,
        HorizontalAlignment = HorizontalAlignment.Center
    };

    private static TextBlock ResignationText(string text) => new() {
        Text = text,
        Foreground = Brushes.White,
        FontSize = 18,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        MaxWidth = 480
    };

    private static void StyleResignationButton(Button button, Control content, string background) {
        button.Content = content;
        button.Background = new SolidColorBrush(Color.Parse(background));
        button.Foreground = Brushes.White;
        button.Padding = new Thickness(14, 10);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.MinWidth = 120;
    }

    /// <summary>
    /// Ignored while resigning is not allowed or a request or send is already under way, so
    /// repeated clicks open only one form.
    /// </summary>
    private void RequestResignation() {
        if (!CanRequestResignation || resignationRequested || resignationSending) return;
        resignationRequested = true;
        Update();
    }

    private void CancelResignation() {
        resignationRequested = false;
        resignationSelection = null;
        Update();
    }

    private void DismissResignationRejection() {
        resignationRejectionPending = false;
        Update();
    }

    /// <summary>
    /// Resets the resignation state for the current snapshot and then derives what the overlay
    /// shows.
    /// </summary>
    private void RefreshResignationDialog() {
        // Drops an open request or selection as soon as resigning stops being possible, for
        // example once the game ends.
        if (!CanRequestResignation) {
            resignationRequested = false;
            resignationSelection = null;
        }
        if (current?.State.Finished == true) resignationRejectionPending = false;
        // A pending rejection takes precedence: if both it and a request are pending, showForm is
        // false and the declined notice is shown.
        var showRejection = resignationRejectionPending && !ResignationDialogBlocked;
        var showForm = !resignationRejectionPending && resignationRequested &&
                       resignationSelection is null && CanProcessResignation;
        // Focus moves to Continue only when the notice first appears, not on every refresh while
        // it stays on screen.
        var focusContinue = showRejection &&
                            (!resignationOverlay.IsVisible || resignationOverlay.Child != resignationDeclined);
        // When neither view is shown the child still becomes the form, but the overlay is hidden
        // on the next line.
        resignationOverlay.Child = showRejection ? resignationDeclined : resignationForm;
        resignationOverlay.IsVisible = showRejection || showForm;
        if (focusContinue) continueAfterResignation.Focus();
        resign.IsVisible = current?.State is { Finished: false };
        resign.IsEnabled = CanRequestResignation && !resignationRequested && !resignationSending;
    }

    /// <summary>
    /// Clears the request and selection before awaiting the post, so the form closes at once while
    /// resignationSending keeps the button disabled.
    /// </summary>
    private async Task SubmitResignation(WinKind kind) {
        resignationRequested = false;
        resignationSelection = null;
        resignationSending = true;
        PlayDecisionSound();
        try {
            await Post("api/session-game/commands/resign", new { kind }, false, null, false, null);
        } finally {
            resignationSending = false;
            if (!disposed) Update();
        }
    }

    /// <summary>
    /// Wraps seriesProgress in an outlined container whose visibility follows seriesProgress
    /// through the binding.
    /// </summary>
    private void SetupSeriesSummary(StackPanel summary) {
        var progress = OutlinedProgress(seriesProgress);
        progress.Bind(IsVisibleProperty, seriesProgress.GetObservable(IsVisibleProperty));
        seriesGames.Content = WhiteLabel(T("משחקי הסדרה", "Match games"));
        seriesGames.Classes.Add("detailsAction");
        seriesGames.Click += (_, _) => {
            // Opens the games list only for a finished game whose series has at least one recorded
            // round.
            if (current is { State.Finished: true, Series.Rounds: { Length: > 0 } rounds } snapshot)
                ShowSeriesGames(snapshot, rounds);
        };
        seriesDetails.Children.Add(seriesScore);
        seriesDetails.Children.Add(seriesNotice);
        seriesDetails.Children.Add(progress);
        // Insert needs the summary panel to already hold at least two children; with fewer it
        // throws ArgumentOutOfRangeException.
        summary.Children.Insert(2, seriesDetails);
        summary.Children.Insert(3, seriesGames);
    }

    /// <summary>
    /// When a series leave was requested, navigation back happens only if LeaveSeriesAsync reports
    /// success; otherwise the summary stays open.
    /// </summary>
    private async void ReturnFromSummary(object? sender, RoutedEventArgs args) {
        if (seriesLeaveRequested && !await LeaveSeriesAsync(true)) return;
        BackRequested?.Invoke();
    }

    /// <summary>
    /// For example, game 3 with target 5 and scores 2 to 1 gives "Game 3 · Target 5 · You 2 ·
    /// Opponent 1".
    /// </summary>
    private string SeriesScore(GameState state, int gameNumber) =>
        T($"משחק {gameNumber} · יעד {state.TargetPoints} · אני {state.WhiteScore} · יריב {state.RedScore}",
          $"Game {gameNumber} · Target {state.TargetPoints} · You {state.WhiteScore} · Opponent {state.RedScore}");

    private void RefreshSeriesSummary(GameEnvelope snapshot) {
        var series = snapshot.Series;
        // Single games and snapshots without series data hide both series controls and close any
        // open games list.
        if (snapshot.State.Kind != MatchKind.Match || series is null) {
            CloseSeriesGames(true);
            seriesDetails.IsVisible = seriesGames.IsVisible = false;
            return;
        }
        seriesDetails.IsVisible = true;
        resultTitle.Text = snapshot.State.Winner.GetValueOrDefault() == Side.White
            ? T("ניצחת במשחק", "You won this game")
            : T("הפסדת במשחק", "You lost this game");
        seriesScore.Text = SeriesScore(snapshot.State, series.GameNumber);
        // A null Won means the series is still undecided, so the outcome line stays empty.
        var outcome = series.Won is bool won
            ? won ? T("ניצחת בסדרה", "You won the match") : T("הפסדת בסדרה", "You lost the match")
            : "";
        // Forfeited == true means the local player left or timed out; false or null is read as the
        // opponent doing so.
        var reason = series.EndReason switch {
            "series_forfeit" => series.Forfeited == true
                ? T($"פרשת מהסדרה והפסדת {series.PenaltyPoints} נקודות דירוג.",
                    $"You left the match and lost {series.PenaltyPoints} rating points.")
                : T($"היריב פרש מהסדרה. קיבלת {series.PenaltyPoints} נקודות דירוג.",
                    $"Your opponent left the match. You gained {series.PenaltyPoints} rating points."),
            "series_timeout" => series.Forfeited == true
                ? T($"לא אישרת בזמן והפסדת {series.PenaltyPoints} נקודות דירוג.",
                    $"You did not confirm in time and lost {series.PenaltyPoints} rating points.")
                : T($"היריב לא אישר בזמן. קיבלת {series.PenaltyPoints} נקודות דירוג.",
                    $"Your opponent did not confirm in time. You gained {series.PenaltyPoints} rating points."),
            "series_no_continuation" => T("אף שחקן לא אישר להמשיך. הסדרה הסתיימה.",
                "Neither player confirmed. The match ended."),
            _ => ""
        };
        // While a continuation decision is pending and leaving has a rating cost, this warning
        // replaces any end reason, and an already requested leave relabels the lobby button as a
        // confirmation.
        if (snapshot.SeriesDecisionPending && series.LeaveCost > 0) {
            reason = T($"ליריב יש {snapshot.State.RedScore} מתוך {snapshot.State.TargetPoints}. אם תפרוש, {series.LeaveCost} נקודות הדירוג הנותרות יעברו אליו.",
                $"Your opponent has {snapshot.State.RedScore} of {snapshot.State.TargetPoints} points. Leaving awards them the remaining {series.LeaveCost} rating points.");
            if (seriesLeaveRequested)
                summaryLobby.Content = WhiteLabel(T("אשר פרישה", "Confirm leaving match"));
        }
        // Joins the non-empty parts with a newline; for example "You won the match" plus a forfeit
        // reason gives two lines, while two empty parts leave the notice hidden.
        seriesNotice.Text = string.IsNullOrEmpty(outcome) ? reason
            : string.IsNullOrEmpty(reason) ? outcome
            : outcome + "\n" + reason;
        seriesNotice.IsVisible = seriesNotice.Text.Length > 0;
        seriesGames.IsVisible = series.Rounds is { Length: > 0 };
        RefreshSeriesCountdown();
    }

    /// <summary>
    /// Does nothing when the games list is already hidden; otherwise it clears the list and
    /// re-enables the result overlay beneath it.
    /// </summary>
    private void CloseSeriesGames(bool restoreFocus = true) {
        if (!seriesGamesOverlay.IsVisible) return;
        seriesGamesOverlay.IsVisible = false;
        seriesGamesOverlay.Child = null;
        resultOverlay.IsEnabled = true;
        // Focus goes back to the games button only when the result overlay is still visible to
        // hold it.
        if (restoreFocus && resultOverlay.IsVisible) seriesGames.Focus();
    }
}
