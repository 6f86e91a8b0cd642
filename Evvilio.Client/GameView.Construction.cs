/*
 * Builds the game screen once, inside the constructor. It chooses or creates the HTTP client,
 * loads the sound effects and translates every label for the chosen language. It then styles the
 * controls held in the fields below and nests them into the board layers, the double-offer, result
 * and analysis overlays, and a mouse-warning overlay. Board events, button clicks and option
 * toggles are wired to methods in the other parts of this class. The last steps start the
 * one-second clock, log that the view opened, set up automated play and load preferences.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
    /// <summary>
    /// Readonly, so every game started by one instance of the view uses this same opponent id.
    /// </summary>
    private readonly string opponentId = "bot-01";
    /// <summary>
    /// Starts at "Expert". Unlike opponentId it is writable, so the level can change while the view
    /// lives.
    /// </summary>
    private string botLevel = "Expert";
    /// <summary>
    /// gameId and current stay null until a game is known. Handlers below, such as the next-game
    /// click, check them before using them.
    /// </summary>
    private string? gameId;
    private GameEnvelope? current;
    /// <summary>
    /// Both gates start at one free slot with a maximum of one, so any code that waits on them runs
    /// strictly one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim moveAnimationGate = new(1, 1);
    private readonly SemaphoreSlim requestGate = new(1, 1);
    private readonly ClientStateCursor stateCursor = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// -1 is the not-yet-set marker here, as for the other long fields initialized to -1L further
    /// down.
    /// </summary>
    private long presentationVersion = -1L;
    /// <summary>
    /// Not readonly and not reset here. The mouse-warning acknowledge button clears it with Reset
    /// before redrawing.
    /// </summary>
    private MoveUndoPattern moveUndoPattern = new MoveUndoPattern();
    private readonly PreferencesSession preferences;
    private bool loadingPreferences = true;

    /// <summary>
    /// The parameters after languageCode are optional in effect: a null transport, timeout or
    /// preferences session each get a default below. Callers can therefore pass only the language
    /// and let the view build everything else.
    /// </summary>
    internal GameView(
        string languageCode,
        HttpClient? transport,
        TimeSpan? timeout,
        PreferencesSession? preferences = null)
    {
        // A null session is replaced by one built from two nulls, so the rest of the class never
        // has to check preferences for null.
        this.preferences = preferences ?? new PreferencesSession(null, null);
        // Records whether the client was created here rather than passed in, so the class can tell
        // which of the two it holds.
        ownsHttp = transport is null;
        // A client built here gets the session identity handler, the shared base address and a 55
        // second timeout that caps every request through it. A supplied client is used as it is.
        http = transport ?? new HttpClient(new SessionIdentityHandler())
        {
            BaseAddress = ClientConnection.BaseAddress,
            Timeout = TimeSpan.FromSeconds(55)
        };
        // Without a timeout argument, mutations get 10 seconds. This is kept apart from the 55
        // second client timeout.
        mutationTimeout = timeout ?? TimeSpan.FromSeconds(10);
        // UiText.Translate takes the English text before the Hebrew, while the T helper used
        // further down takes the Hebrew first. Swapping the order shows the wrong language.
        board.UndoLabel = UiText.Translate(languageCode, "Undo", "חזרה");
        board.ContinueLabel = UiText.Translate(languageCode, "Continue", "המשך");
        board.RollLabel = UiText.Translate(languageCode, "Roll dice", "הטל קוביות");
        // The lambda reads the gameId field when the board raises the event, not when it
        // subscribes. Each log entry therefore carries the game current at that moment, or null
        // before one is set.
        board.InputObserved += detail => LogClient(
            "board_input",
            new { gameId, detail, summary = StateSummary() });
        // rightToLeft is computed from the language code here and then drives the view's
        // FlowDirection below. Each LoadSound call returns a pair of sound data and player.
        this.languageCode = languageCode;
        rightToLeft = UiText.IsRtl(languageCode);
        (diceSoundData, diceSound) = LoadSound("dice-on-wood.wav");
        (checkerSoundData, checkerSound) = LoadSound("checker-place.wav");
        (hitSoundData, hitSound) = LoadSound("checker-hit.wav");
        (enterSoundData, enterSound) = LoadSound("checker-enter.wav");
        (bearOffSoundData, bearOffSound) = LoadSound("checker-bear-off.wav");
        (undoSoundData, undoSound) = LoadSound("checker-undo.wav");
        (decisionSoundData, decisionSound) = LoadSound("decision-on-wood.wav");
        (turnBellSoundData, turnBellSound) = LoadSound("hotel-desk-bell.wav");
        // The same dark base color is reused as the result overlay background later on.
        Background = new SolidColorBrush(Color.Parse("#07131B"));
        FlowDirection = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The view mirrors for right-to-left languages, but the board is pinned left-to-right so
        // its points are never mirrored. Only its action area follows the view, through
        // ActionFlowDirection below.
        board.FlowDirection = FlowDirection.LeftToRight;
        // The value returned by SubmitCheckerIntent is discarded, so the board's event returns
        // without waiting for the move request.
        board.MoveRequested += intent => SubmitCheckerIntent(intent);
        board.DragStateChanged += active =>
        {
            // Only a release (active false) schedules automation. Starting a drag schedules
            // nothing.
            if (!active) ScheduleAutomation("checker-drag-released");
        };
        // The board's roll request and the roll button both call RollDice, so either path rolls
        // the same way.
        board.RollRequested += () => RollDice();
        board.ContinueRequested += () => ContinueTurn();
        // Double and undo requests go straight to their methods. A layout change only schedules a
        // preference save.
        board.DoubleRequested += RequestDouble;
        board.UndoRequested += UndoMove;
        board.LayoutChanged += SavePreferencesSoon;
        // The watchdog ticks every two seconds from here on, before any game has been loaded.
        gameWatchdog.Tick += GameWatchdogTick;
        gameWatchdog.Start();
        roll.Content = WhiteLabel(T("הטל קוביות", "Roll dice"));
        cube.Content = WhiteLabel(T("הכפל", "Double"));
        resign.Content = WhiteLabel(T("פרישה", "Resign"));
        acceptDouble.Content = WhiteLabel(T("קבל הכפלה", "Accept double"));
        declineDouble.Content = WhiteLabel(T("פרוש", "Decline double"));
        closeDoubleNotice.Content = T("סגור", "Close");
        nextGame.Content = WhiteLabel(T("משחק נוסף", "Next game"));
        summaryLobby.Content = T("חזרה ללובי", "Back to lobby");
        // Style classes mark each button's role (continue, details, danger, dismiss). The same
        // roles are reused for the result, double-offer and warning buttons below.
        roll.Classes.Add("continueAction");
        cube.Classes.Add("detailsAction");
        board.ActionFlowDirection = FlowDirection;
        // The five progress bars follow the view's direction, so under a right-to-left language
        // their fill grows from the right.
        foreach (var progress in new[]
        {
            doubleProgress,
            humanTurnProgress,
            opponentTurnProgress,
            humanBankProgress,
            opponentBankProgress
        })
            progress.FlowDirection = FlowDirection;
        resign.Classes.Add("resignAction");
        resign.Classes.Add("dangerAction");
        declineDouble.Classes.Add("dangerAction");
        acceptDouble.Classes.Add("continueAction");
        nextGame.Classes.Add("continueAction");
        summaryLobby.Classes.Add("dismissAction");
        closeDoubleNotice.Classes.Add("dismissAction");
        // The three double-offer buttons start hidden. The offer overlay that holds them is hidden
        // further down as well.
        declineDouble.IsVisible = acceptDouble.IsVisible = closeDoubleNotice.IsVisible = false;
        roll.Click += async (_, _) => await RollDice();
        cube.Click += async (_, _) => await RequestDouble();
        resign.Click += (_, _) => RequestResignation();
        // The server's next-round action wins: when present, the button starts a new game.
        // Otherwise a rematch is raised only if it has not expired, none is pending, the envelope
        // allows one with no series decision open, and a game id exists. Example: an expired
        // rematch with no next-round action does nothing here, and the clock tick below also
        // disables the button.
        nextGame.Click += async (_, _) =>
        {
            if (HasAction("next-round")) await StartNew();
            else if (!RematchExpired && !rematchPending
                     && current is { CanRequestRematch: true, SeriesDecisionPending: false }
                     && gameId is not null)
                RematchRequested?.Invoke(
                    gameId,
                    current.Opponent.Id,
                    current.Opponent.Name,
                    current.State.TargetPoints);
        };
        summaryLobby.Click += ReturnFromSummary;
        summaryLobby.IsVisible = nextGame.IsVisible = false;
        acceptDouble.Click += async (_, _) => await RespondToOffer(true);
        declineDouble.Click += async (_, _) => await RespondToOffer(false);
        // TrySetResult does not throw if the completion source is already completed. The
        // null-conditional call skips the click when no notice is being awaited.
        closeDoubleNotice.Click += (_, _) => doubleResultDismissed?.TrySetResult(true);
        backButton.Content = LobbyButtonContent();
        backButton.Classes.Add("dismissAction");
        backButton.Click += (_, _) =>
        {
            // While CanReturnToLobby is false, the player only gets a status message and
            // BackRequested is not raised.
            if (!CanReturnToLobby)
            {
                SetStatus(T("אי אפשר לעזוב משחק פעיל.", "You cannot leave an active game."));
                return;
            }
            PlayCue(390, 18);
            BackRequested?.Invoke();
        };
        // The development button starts hidden. Its click toggles the development panel
        // asynchronously.
        optionButton.Content = InlineActionContent(
            WhiteLabel("⚙"),
            WhiteLabel(T("פיתוח", "Development")));
        optionButton.Foreground = Brushes.White;
        optionButton.Background = new SolidColorBrush(Color.Parse("#243D49"));
        optionButton.IsVisible = false;
        optionButton.Click += async (_, _) => await ToggleDevelopmentPanel();
        human.Text = "—";
        human.Foreground = Brushes.White;
        human.FontSize = 17;
        human.FontWeight = FontWeight.Bold;
        opponent.Text = "—";
        opponent.Foreground = Brushes.White;
        opponent.FontSize = 17;
        opponent.FontWeight = FontWeight.Bold;
        // Both clock texts share the gold color and the compact option font size.
        foreach (var clockText in new[] { humanTime, opponentTime })
        {
            clockText.Foreground = new SolidColorBrush(Color.Parse("#D8B86B"));
            clockText.FontSize = CompactOptionFontSize;
        }
        status.Foreground = new SolidColorBrush(Color.Parse("#8EE0B3"));
        status.FontWeight = FontWeight.SemiBold;
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.VerticalAlignment = VerticalAlignment.Center;
        PrepareOptionToggle(reverse, T("הפוך כיוון", "Reverse direction"));
        // Assigned before its handler is attached, so this starting value triggers no save.
        reverse.IsChecked = false;
        // Stay consistent with the persisted default even before the asynchronous
        // preference load completes.
        board.Reversed = true;
        // The toggle is inverted: unchecked means a reversed board. Example: IsChecked false gives
        // Reversed = !false = true, which matches the value set just above; checking it sets
        // Reversed to false.
        reverse.IsCheckedChanged += (_, _) =>
        {
            board.Reversed = !reverse.IsChecked.GetValueOrDefault();
            board.InvalidateVisual();
            SavePreferencesSoon();
        };
        PrepareOptionToggle(dark, T("הפוך צבע", "Swap colors"));
        dark.IsCheckedChanged += (_, _) =>
        {
            // Not inverted: a checked toggle gives PlayerUsesDark true, and an unset (null) state
            // counts as false.
            board.PlayerUsesDark = dark.IsChecked.GetValueOrDefault();
            board.InvalidateVisual();
            SavePreferencesSoon();
        };
        PrepareOptionToggle(autoRoll, T("זריקה אוט׳", "Auto roll"));
        autoRoll.IsCheckedChanged += (_, _) =>
        {
            // Turning auto roll on turns manual rolling off and hides the roll button. Update then
            // refreshes the view, and automation is rescheduled under the auto-roll-option reason.
            board.ManualRollEnabled = !autoRoll.IsChecked.GetValueOrDefault();
            roll.IsVisible = !autoRoll.IsChecked.GetValueOrDefault();
            Update();
            ScheduleAutomation("auto-roll-option");
            SavePreferencesSoon();
        };
        PrepareOptionToggle(sound, T("צלילים", "Sound"));
        // Sound starts on. The value is set before its handler is attached, so construction
        // triggers no save.
        sound.IsChecked = true;
        sound.IsCheckedChanged += (_, _) => SavePreferencesSoon();
        PrepareOptionToggle(
            autoBearOff,
            T("הוצאה אוט׳", "Auto bear-off"));
        autoBearOff.IsCheckedChanged += (_, _) =>
        {
            ScheduleAutomation("auto-bear-off-option");
            SavePreferencesSoon();
        };
        PrepareOptionToggle(fastAnimations, T("מהיר", "Fast"));
        // Fast animations only save the preference. This toggle is not among those that play the
        // click cue below.
        fastAnimations.IsCheckedChanged += (_, _) => SavePreferencesSoon();
        PrepareOptionToggle(layoutGuide, T("מפת מיקום", "Layout map"));
        // The layout map only redraws the board. Unlike the other toggles, it triggers no
        // preference save.
        layoutGuide.IsCheckedChanged += (_, _) =>
        {
            board.ShowLayoutGuide = layoutGuide.IsChecked.GetValueOrDefault();
            board.InvalidateVisual();
        };
        // Six of the seven toggles play the click cue; fastAnimations is left out.
        foreach (
            var option in new[]
            {
                reverse,
                dark,
                autoRoll,
                sound,
                autoBearOff,
                layoutGuide
            }
        )
            option.Click += (_, _) => PlayCue(560, 30);
        layoutShot.Content = WhiteLabel(T("צילום", "Capture"));
        layoutShot.Foreground = Brushes.White;
        layoutShot.Background = new SolidColorBrush(Color.Parse("#276E70"));
        // The status line shows "Saved: " followed by whatever SaveLayoutSnapshot returns.
        layoutShot.Click += (_, _) =>
        {
            PlayCue(640, 35);
            SetStatus(T("נשמר: ", "Saved: ") + board.SaveLayoutSnapshot());
        };
        layoutReset.Content = WhiteLabel(T("איפוס", "Reset"));
        layoutReset.Foreground = Brushes.White;
        layoutReset.Background = new SolidColorBrush(Color.Parse("#5A3425"));
        layoutReset.Click += (_, _) =>
        {
            PlayCue(330, 55);
            board.ResetLayout();
        };
        PrepareTestButton(testPoint);
        PrepareTestButton(testWhiteBar);
        PrepareTestButton(testRedBar);
        PrepareTestButton(testWhiteOff);
        PrepareTestButton(testRedOff);
        // Each test button changes board.State in place, then refreshes the test labels and
        // redraws.
        testPoint.Click += (_, _) =>
        {
            // Point 1 cycles by size through 0, 5, 9, 12, 15 and back to 0. Example: a count of -3
            // has size 3 and becomes 5; 9 becomes 12; 15 falls to the last arm and becomes 0. The
            // value written is never negative, whatever sign the point had.
            var point = Math.Abs(board.State.Points[1]);
            board.State.Points[1] = point switch
            {
                < 5 => 5,
                < 9 => 9,
                < 12 => 12,
                < 15 => 15,
                _ => 0
            };
            RefreshTestLabels();
            board.InvalidateVisual();
        };
        testWhiteBar.Click += (_, _) =>
        {
            // NextBar supplies the next white bar count. The red bar button below uses the same
            // helper.
            board.State.WhiteBar = NextBar(board.State.WhiteBar);
            RefreshTestLabels();
            board.InvalidateVisual();
        };
        testRedBar.Click += (_, _) =>
        {
            board.State.RedBar = NextBar(board.State.RedBar);
            RefreshTestLabels();
            board.InvalidateVisual();
        };
        testWhiteOff.Click += (_, _) =>
        {
            // Borne-off counts step by one and wrap: 14 becomes 15, and 15 or anything above
            // becomes 0. The red counter below follows the same rule.
            board.State.WhiteOff = board.State.WhiteOff >= 15
                ? 0
                : board.State.WhiteOff + 1;
            RefreshTestLabels();
            board.InvalidateVisual();
        };
        testRedOff.Click += (_, _) =>
        {
            board.State.RedOff = board.State.RedOff >= 15 ? 0 : board.State.RedOff + 1;
            RefreshTestLabels();
            board.InvalidateVisual();
        };
        // Called once here so the test labels show the starting counts before any click.
        RefreshTestLabels();
        boardOptionsButton.Content = WhiteLabel("⚙");
        boardOptionsButton.Classes.Add("gameOption");
        ToolTip.SetTip(boardOptionsButton, T("אפשרויות", "Settings"));
        AutomationProperties.SetName(boardOptionsButton, T("אפשרויות", "Settings"));
        // The flyout holds only the reverse and dark toggles. The other user toggles sit directly
        // in the userOptions row.
        var boardOptionsFlyout = new Flyout { Placement = PlacementMode.Bottom };
        var boardOptionsPanel = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#102E39")),
            BorderBrush = new SolidColorBrush(Color.Parse("#C89545")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6),
            FlowDirection = FlowDirection
        };
        var boardOptionsStack = new StackPanel();
        boardOptionsStack.Children.Add(reverse);
        boardOptionsStack.Children.Add(dark);
        boardOptionsPanel.Child = boardOptionsStack;
        boardOptionsFlyout.Content = boardOptionsPanel;
        boardOptionsButton.Flyout = boardOptionsFlyout;
        // Keep production settings available without covering the table.
        userOptions.Orientation = Orientation.Horizontal;
        userOptions.ItemSpacing = 2;
        userOptions.LineSpacing = 2;
        userOptions.HorizontalAlignment = HorizontalAlignment.Center;
        userOptions.Children.Add(boardOptionsButton);
        userOptions.Children.Add(autoRoll);
        userOptions.Children.Add(autoBearOff);
        userOptions.Children.Add(sound);
        userOptions.Children.Add(fastAnimations);
        // Both turn bars share these colors. Their 0 to 120 range comes from the field
        // initializers.
        humanTurnProgress.Foreground =
            opponentTurnProgress.Foreground =
                new SolidColorBrush(Color.Parse("#E5B84F"));
        humanTurnProgress.Background =
            opponentTurnProgress.Background =
                new SolidColorBrush(Color.Parse("#29404A"));
        // Both header cards are assigned before BuildGameHeader runs. The final argument is true
        // only for the human card.
        opponentHeaderCard = PlayerCard(
            opponent,
            opponentTime,
            opponentPips,
            opponentAvatar,
            opponentTurnProgress,
            false);
        humanHeaderCard = PlayerCard(
            human,
            humanTime,
            humanPips,
            humanAvatar,
            humanTurnProgress,
            true);
        BuildGameHeader();
        // The options row holds the layout and test tools and starts hidden. NaN item sizes let
        // each child take its own size.
        options.IsVisible = false;
        options.ItemWidth = double.NaN;
        options.ItemHeight = double.NaN;
        options.Margin = new Thickness(14, 4);
        options.Orientation = Orientation.Horizontal;
        options.HorizontalAlignment = HorizontalAlignment.Center;
        options.Children.Add(layoutGuide);
        options.Children.Add(layoutShot);
        options.Children.Add(layoutReset);
        options.Children.Add(testPoint);
        options.Children.Add(testWhiteBar);
        options.Children.Add(testRedBar);
        options.Children.Add(testWhiteOff);
        options.Children.Add(testRedOff);
        BuildGameFooter();
        doubleOfferArt.Text = "◆  ×2";
        doubleOfferArt.FontSize = 30;
        doubleOfferArt.FontWeight = FontWeight.Bold;
        doubleOfferArt.Foreground = new SolidColorBrush(Color.Parse("#D8A94F"));
        doubleOfferArt.HorizontalAlignment = HorizontalAlignment.Center;
        doubleOfferText.FontSize = 18;
        doubleOfferText.FontWeight = FontWeight.SemiBold;
        doubleOfferText.Foreground = Brushes.White;
        doubleOfferText.TextAlignment = TextAlignment.Center;
        doubleOfferText.HorizontalAlignment = HorizontalAlignment.Center;
        doubleProgress.Foreground = new SolidColorBrush(Color.Parse("#D8A94F"));
        doubleProgress.Background = new SolidColorBrush(Color.Parse("#243D49"));
        doubleProgress.IsVisible = false;
        doubleProgress.ShowProgressText = false;
        doubleProgress.Height = 16;
        // The outline's visibility is bound to the bar's, so hiding or showing doubleProgress also
        // hides or shows its frame.
        var doubleProgressOutline = OutlinedProgress(doubleProgress);
        doubleProgressOutline.Bind(
            Visual.IsVisibleProperty,
            doubleProgress.GetObservable(Visual.IsVisibleProperty));
        var doubleOfferContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        doubleOfferContent.Children.Add(declineDouble);
        doubleOfferContent.Children.Add(acceptDouble);
        doubleOfferContent.Children.Add(closeDoubleNotice);
        // An alpha of 248 out of 255 lets the board show faintly behind the offer.
        doubleOfferOverlay.Background = new SolidColorBrush(Color.FromArgb(248, 13, 35, 43));
        doubleOfferOverlay.BorderBrush = new SolidColorBrush(Color.Parse("#C89545"));
        doubleOfferOverlay.BorderThickness = new Thickness(2);
        doubleOfferOverlay.CornerRadius = new CornerRadius(12);
        doubleOfferOverlay.Padding = new Thickness(28, 20);
        doubleOfferOverlay.HorizontalAlignment = HorizontalAlignment.Center;
        doubleOfferOverlay.VerticalAlignment = VerticalAlignment.Center;
        doubleOfferOverlay.MinWidth = 430;
        var doubleOfferStack = new StackPanel { Spacing = 12 };
        doubleOfferStack.Children.Add(doubleOfferArt);
        doubleOfferStack.Children.Add(doubleOfferText);
        doubleOfferStack.Children.Add(doubleProgressOutline);
        doubleOfferStack.Children.Add(doubleOfferContent);
        doubleOfferOverlay.Child = doubleOfferStack;
        doubleOfferOverlay.IsVisible = false;
        // Resignation dialogs are set up here. Their overlay joins the layer grid further down.
        SetupResignationDialogs();
        resultTitle.FontSize = 30;
        resultTitle.FontWeight = FontWeight.Bold;
        resultTitle.Foreground = Brushes.White;
        resultTitle.HorizontalAlignment = HorizontalAlignment.Center;
        resultStats.Foreground = new SolidColorBrush(Color.Parse("#BFD1D3"));
        resultStats.FontSize = 14;
        resultStats.TextAlignment = TextAlignment.Center;
        resultStats.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        resultAnalysis.Foreground = new SolidColorBrush(Color.Parse("#8EE0B3"));
        resultAnalysis.FontSize = 15;
        resultAnalysis.FontWeight = FontWeight.SemiBold;
        resultAnalysis.TextAlignment = TextAlignment.Center;
        resultAnalysis.HorizontalAlignment = HorizontalAlignment.Center;
        // Two equal columns: the human die goes in column 0 and the opponent's in column 1.
        var resultDice = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 12,
            MaxWidth = 520
        };
        resultDice.Children.Add(SummaryDie(
            resultHumanAvatar,
            resultHumanSeries,
            true));
        var resultOpponentDie = SummaryDie(
            resultOpponentAvatar,
            resultBotSeries,
            false);
        Grid.SetColumn(resultOpponentDie, 1);
        resultDice.Children.Add(resultOpponentDie);
        var resultActions = new WrapPanel
        {
            ItemSpacing = 10,
            LineSpacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        resultActions.Children.Add(summaryLobby);
        resultActions.Children.Add(nextGame);
        var resultStack = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        resultStack.Children.Add(resultTitle);
        resultStack.Children.Add(resultStats);
        resultStack.Children.Add(resultDice);
        resultStack.Children.Add(resultAnalysis);
        resultStack.Children.Add(resultActions);
        // SetupSeriesSummary gets the stack while resultActions is still its last child. The
        // actions are then removed and moved below the scroll area.
        SetupSeriesSummary(resultStack);
        resultStack.Children.Remove(resultActions);
        // Row 0 scrolls the summary and row 1 (Auto) holds the actions, so the buttons stay
        // visible when the summary is taller than the overlay.
        var resultScroll = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        var resultScrollViewer = new ScrollViewer
        {
            Content = resultStack,
            VerticalScrollBarVisibility =
                Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility =
                Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        resultScroll.Children.Add(resultScrollViewer);
        resultActions.Margin = new Thickness(0, 10, 0, 0);
        Grid.SetRow(resultActions, 1);
        resultScroll.Children.Add(resultActions);
        resultOverlay.Background = new SolidColorBrush(Color.FromRgb(7, 19, 27));
        resultOverlay.VerticalAlignment = VerticalAlignment.Center;
        resultOverlay.HorizontalAlignment = HorizontalAlignment.Stretch;
        resultOverlay.MaxWidth = 690;
        resultOverlay.Margin = new Thickness(14, 8);
        resultOverlay.BorderBrush = new SolidColorBrush(Color.Parse("#C89545"));
        resultOverlay.BorderThickness = new Thickness(2);
        resultOverlay.CornerRadius = new CornerRadius(18);
        // CompactOptionHeight is reused as the inner horizontal padding.
        var resultInner = new Border
        {
            Background = FinishedTableBackground(),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(CompactOptionHeight, 14),
            Child = resultScroll
        };
        resultOverlay.Child = resultInner;
        resultOverlay.IsVisible = false;
        // All layers share one grid cell, and children added later draw on top. The stacking order
        // is board, double offer, resignation, then analysis.
        var layers = new Grid();
        layers.Children.Add(board);
        layers.Children.Add(doubleOfferOverlay);
        layers.Children.Add(resignationOverlay);
        resultReason.Foreground = new SolidColorBrush(Color.Parse("#8EE0B3"));
        resultReason.FontSize = 17;
        resultReason.FontWeight = FontWeight.Bold;
        resultReason.TextAlignment = TextAlignment.Center;
        resultReason.HorizontalAlignment = HorizontalAlignment.Center;
        // resultReason goes to index 1, right under the title. resultAnalysis is taken out of the
        // summary stack, and the analysis button, inserted first among the actions, opens the
        // analysis overlay.
        resultStack.Children.Insert(1, resultReason);
        resultStack.Children.Remove(resultAnalysis);
        analysisButton.Content = WhiteLabel(T("ניתוח משחק", "Game analysis"));
        closeAnalysis.Content = T("חזרה לסיכום", "Back to summary");
        analysisButton.Classes.Add("detailsAction");
        closeAnalysis.Classes.Add("dismissAction");
        analysisButton.IsVisible = false;
        resultActions.Children.Insert(0, analysisButton);
        analysisButton.Click += OpenAnalysis;
        closeAnalysis.Click += (_, _) => CloseAnalysis();
        analysisTitle.Text = T("ניתוח המשחק שלך", "Your game analysis");
        analysisTitle.Foreground = Brushes.White;
        analysisTitle.FontSize = 28;
        analysisTitle.FontWeight = FontWeight.Bold;
        analysisTitle.HorizontalAlignment = HorizontalAlignment.Center;
        // Three rows: title, a scrolling star row for the analysis content, and the close button.
        var analysisStack = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(30)
        };
        analysisStack.Children.Add(analysisTitle);
        var analysisScroll = new ScrollViewer
        {
            Content = analysisContent,
            Margin = new Thickness(0, 18),
            MaxWidth = 960,
            VerticalScrollBarVisibility =
                Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility =
                Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        Grid.SetRow(analysisScroll, 1);
        analysisStack.Children.Add(analysisScroll);
        Grid.SetRow(closeAnalysis, 2);
        closeAnalysis.HorizontalAlignment = HorizontalAlignment.Center;
        analysisStack.Children.Add(closeAnalysis);
        // An alpha of 252 makes the analysis overlay nearly opaque over the board.
        analysisOverlay.Background = new SolidColorBrush(Color.FromArgb(252, 7, 19, 27));
        analysisOverlay.BorderBrush = new SolidColorBrush(Color.Parse("#C89545"));
        analysisOverlay.BorderThickness = new Thickness(2);
        analysisOverlay.CornerRadius = new CornerRadius(18);
        analysisOverlay.Margin = new Thickness(70, 30);
        analysisOverlay.Child = analysisStack;
        analysisOverlay.IsVisible = false;
        layers.Children.Add(analysisOverlay);
        var mouseWarningText = new TextBlock
        {
            Text = T(
                "זוהו הזזות וביטולים חוזרים רבים. ייתכן שיש תקלה בעכבר. "
                    + "אם הדבר יימשך, ייתכן שהחשבון יוגבל.",
                "Many repeated moves and undos were detected. Your mouse may "
                    + "be malfunctioning. Continued activity may lead to an "
                    + "account restriction."),
            Foreground = Brushes.White,
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 620
        };
        mouseAcknowledge.Content = T(
            "הבנתי, אבדוק את העכבר שלי",
            "I understand — I will check my mouse");
        mouseAcknowledge.Classes.Add("dismissAction");
        mouseAcknowledge.HorizontalAlignment = HorizontalAlignment.Center;
        // Acknowledging hides the warning and clears the recorded move and undo pattern, so
        // counting starts again from nothing. Update then redraws the view.
        mouseAcknowledge.Click += (_, _) =>
        {
            mouseWarningOverlay.IsVisible = false;
            moveUndoPattern.Reset();
            Update();
        };
        mouseWarningOverlay.Background = new SolidColorBrush(
            Color.FromArgb(252, 7, 19, 27));
        var mouseWarningBox = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#102E39")),
            BorderBrush = new SolidColorBrush(Color.Parse("#E6B85C")),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(32),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var mouseWarningStack = new StackPanel { Spacing = 20 };
        mouseWarningStack.Children.Add(mouseWarningText);
        mouseWarningStack.Children.Add(mouseAcknowledge);
        mouseWarningBox.Child = mouseWarningStack;
        mouseWarningOverlay.Child = mouseWarningBox;
        mouseWarningOverlay.IsVisible = false;
        // BuildGameLayout receives the layers only after every overlay above has been filled.
        BuildGameLayout(layers);
        // Each one-second tick refreshes both clocks, the turn clock and the bank warning. It then
        // disables Next game once the rematch has expired with no next-round action, and updates
        // the series countdown.
        clockTimer.Tick += (_, _) =>
        {
            RefreshClocks();
            RefreshTurnClock();
            RefreshBankWarning();
            if (RematchExpired && !HasAction("next-round"))
                nextGame.IsEnabled = false;
            RefreshSeriesCountdown();
        };
        // The double timer is wired here but not started. Once started, it ticks every 200 ms.
        doubleTimer.Tick += DoubleTimerTick;
        clockTimer.Start();
        // Called at once so the clocks show values before the first tick, one second later.
        RefreshClocks();
        // Logging, automated-play setup and preference loading come last, after every handler
        // above is attached.
        LogClient("game_view_opened", null);
        InitializeAutomatedPlay();
        LoadPreferences();
    }

    /// <summary>
    /// Ticks every two seconds. The constructor starts it.
    /// </summary>
    private readonly DispatcherTimer gameWatchdog = new()
        { Interval = TimeSpan.FromSeconds(2) };

    private readonly Button continueAfterResignation = new();
    private readonly StackPanel resignationForm = new() { Spacing = 16 };
    private readonly StackPanel resignationDeclined = new() { Spacing = 16 };
    /// <summary>
    /// The series details, progress bar and games overlay all start hidden.
    /// </summary>
    private readonly StackPanel seriesDetails = new() { Spacing = 5, IsVisible = false };
    private readonly Button seriesGames = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Border seriesGamesOverlay = new()
    {
        IsVisible = false,
        Background = Brushes.Transparent
    };
    private readonly TextBlock seriesScore = new()
    {
        Foreground = Brushes.White,
        FontSize = 16,
        FontWeight = FontWeight.Bold,
        TextAlignment = TextAlignment.Center
    };
    private readonly TextBlock seriesNotice = new()
    {
        Foreground = Brushes.Wheat,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// Range 0 to 60, the same as the double-offer progress bar.
    /// </summary>
    private readonly ProgressBar seriesProgress = new()
    {
        Minimum = 0,
        Maximum = 60,
        Height = 9,
        ShowProgressText = false,
        IsVisible = false,
        Foreground = new SolidColorBrush(Color.Parse("#D8A94F")),
        Background = new SolidColorBrush(Color.Parse("#243D49"))
    };
    private readonly Avalonia.Controls.Primitives.ToggleButton automatedTestPlayer =
        new() { IsVisible = false };
    private readonly Grid gameHeader = new();
    /// <summary>
    /// Five rows: two auto-sized, one fixed at 28, a star row that takes the remaining height, and
    /// a final auto row.
    /// </summary>
    private readonly Grid gameLayout = new()
    {
        RowDefinitions = new RowDefinitions("Auto,Auto,28,*,Auto")
    };
    /// <summary>
    /// Equal outer star columns keep the auto-sized middle column centered. The footer stays
    /// left-to-right even for right-to-left languages.
    /// </summary>
    private readonly Grid gameFooter = new()
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
        FlowDirection = FlowDirection.LeftToRight
    };
    private readonly Grid footerRight = new()
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        ColumnSpacing = 8
    };
    /// <summary>
    /// The sorted dictionary keeps queued events ordered by their long key, so enumeration runs
    /// from the lowest key to the highest.
    /// </summary>
    private readonly SortedDictionary<long, PresentationEvent> queuedPresentation = new();
    /// <summary>
    /// All three start at -1, the same unset marker used for presentationVersion.
    /// </summary>
    private long queuedPresentationGap = -1L;
    private long pendingFreshOpeningSession = -1L;
    private long pendingFreshOpeningAfterVersion = -1L;
    private readonly Button analysisButton = new();
    private readonly Button closeAnalysis = new();
    private readonly Button mouseAcknowledge = new();
    private readonly Border analysisOverlay = new();
    private readonly StackPanel analysisContent = new();
    private readonly TextBlock analysisTitle = new();
    private readonly Border resignationOverlay = new();
    private readonly Border mouseWarningOverlay = new();
    private readonly BoardControl board = new();
    private readonly TextBlock status = new();
    private readonly TextBlock human = new();
    private readonly TextBlock opponent = new();
    private readonly TextBlock humanTime = new();
    private readonly TextBlock opponentTime = new();
    private readonly Button roll = new();
    private readonly Button cube = new();
    private readonly Button resign = new();
    private readonly Button acceptDouble = new();
    private readonly Button declineDouble = new();
    private readonly Button closeDoubleNotice = new();
    private readonly Button nextGame = new();
    private readonly Button summaryLobby = new();
    private readonly Button backButton = new();
    private readonly Button optionButton = new();
    private readonly Avalonia.Controls.Primitives.ToggleButton reverse = new();
    private readonly Avalonia.Controls.Primitives.ToggleButton dark = new();
    private readonly Avalonia.Controls.Primitives.ToggleButton autoRoll = new();
    private readonly Avalonia.Controls.Primitives.ToggleButton sound = new();
    private readonly Avalonia.Controls.Primitives.ToggleButton autoBearOff = new();
    private readonly Avalonia.Controls.Primitives.ToggleButton layoutGuide = new();
    private readonly Button layoutShot = new();
    private readonly Button layoutReset = new();
    private readonly Button testPoint = new();
    private readonly Button testWhiteBar = new();
    private readonly Button testRedBar = new();
    private readonly Button testWhiteOff = new();
    private readonly Button testRedOff = new();
    private readonly WrapPanel options = new();
    private readonly WrapPanel userOptions = new();
    private readonly DispatcherTimer clockTimer = new()
        { Interval = TimeSpan.FromSeconds(1) };
    private readonly TextBlock resultTitle = new();
    private readonly TextBlock resultReason = new();
    private readonly TextBlock resultStats = new();
    private readonly TextBlock resultAnalysis = new();
    private readonly TextBlock resultHumanSeries = new();
    private readonly TextBlock resultBotSeries = new();
    private readonly Border resultOverlay = new();
    /// <summary>
    /// clockMark starts at the construction time in UTC, and clockSide starts at Red.
    /// </summary>
    private DateTime clockMark = DateTime.UtcNow;
    private Side clockSide = Side.Red;
    private readonly TextBlock humanRank = new();
    private readonly TextBlock opponentRank = new();
    private readonly Avalonia.Controls.Primitives.ToggleButton fastAnimations = new();
    private readonly Button boardOptionsButton = new();
    private long suspendedAtVersion = -1L;
    /// <summary>
    /// Two separate gate instances, so roll playback and move sounds each keep their own state.
    /// </summary>
    private readonly RollPlaybackGate rollPlayback = new();
    private readonly RollPlaybackGate moveSoundPlayback = new();
    private readonly List<GameResult> results = new();
    private readonly Border doubleOfferOverlay = new();
    private readonly TextBlock doubleOfferText = new();
    private readonly TextBlock doubleOfferArt = new();
    /// <summary>
    /// Range 0 to 60, with a minimum width so the bar stays readable inside the offer overlay.
    /// </summary>
    private readonly ProgressBar doubleProgress = new()
    {
        Minimum = 0,
        Maximum = 60,
        Height = 12,
        MinWidth = 360
    };
    /// <summary>
    /// Ticks every 200 ms, five times per second, much finer than the one-second clock timer.
    /// </summary>
    private readonly DispatcherTimer doubleTimer = new()
        { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly TextBlock humanPips = new();
    private readonly TextBlock opponentPips = new();
    private readonly TextBlock humanAvatar = new() { Text = "🦊" };
    private readonly TextBlock opponentAvatar = new() { Text = "🎲" };
    private readonly TextBlock resultHumanAvatar = new();
    private readonly TextBlock resultOpponentAvatar = new();
    /// <summary>
    /// Both turn bars span 0 to 120.
    /// </summary>
    private readonly ProgressBar humanTurnProgress = new()
    {
        Minimum = 0,
        Maximum = 120,
        Height = 7
    };
    private readonly ProgressBar opponentTurnProgress = new()
    {
        Minimum = 0,
        Maximum = 120,
        Height = 7
    };
    /// <summary>
    /// -1 means no bell has been recorded yet. lastBankBell uses the same marker.
    /// </summary>
    private int lastTurnBell = -1;
    private int matchTarget = 1;
    /// <summary>
    /// Only the height is set on the bank bars, so their range keeps the ProgressBar defaults of 0
    /// to 100.
    /// </summary>
    private readonly ProgressBar humanBankProgress = new() { Height = 6 };
    private readonly ProgressBar opponentBankProgress = new() { Height = 6 };
    private readonly TextBlock humanBankLabel = new() { FontSize = 12 };
    private readonly TextBlock opponentBankLabel = new() { FontSize = 12 };
    private int lastBankBell = -1;
}
