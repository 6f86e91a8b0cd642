/*
 * Builds the series-games table overlay, the header, footer and board layout with its compact
 * variant, and an automated test player that plays allowed actions after random delays. It also
 * sequences the presentation of opening rolls and queued remote events. The automation run is held
 * in automatedPlay; StopAutomatedPlay replaces it, and RunAutomatedPlay checks it by reference
 * after every await so a stale run stops acting. Automation and presentation share
 * presentationInFlight and moveAnimationGate: while a presentation holds the gate, AutomatedAction
 * returns null. When a presentation ends, ScheduleAutomation is called again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evvilio.Game;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
    /// <summary>
    /// Builds one table row per round, with running totals that add each round's points to the
    /// winner's side. For example, rounds won for 2, lost for 1, then won for 4 show 2–0, 2–1 and
    /// 6–1. The result overlay is disabled while this overlay is open.
    /// </summary>
    private void ShowSeriesGames(GameEnvelope snapshot, SeriesRound[] rounds)
    {
        string title = T("משחקי הסדרה", "Match games");
        StackPanel rows = new() { Spacing = 4 };
        Row(rows, "#", T("מנצח", "Winner"), T("נקודות", "points"),
            T("תוצאה מצטברת", "Cumulative score"), true);
        int humanTotal = 0, opponentTotal = 0;
        for (int index = 0; index < rounds.Length; index++)
        {
            SeriesRound round = rounds[index];
            // Won credits the human and anything else credits the opponent, so each round adds to
            // exactly one total.
            if (round.Won)
                humanTotal += round.Points;
            else
                opponentTotal += round.Points;
            // The score is wrapped in Unicode left-to-right isolate marks so that the
            // "human–opponent" order is not reversed inside right-to-left text.
            Row(rows, (index + 1).ToString(),
                round.Won ? snapshot.Human.Name : snapshot.Opponent.Name,
                round.Points.ToString(), $"\u2066{humanTotal}–{opponentTotal}\u2069", false);
        }
        Button close = new()
        {
            Content = T("סגור", "Close"),
            Classes = { "dismissAction" },
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Closing reverses the two steps at the end of this method: it hides this overlay and
        // re-enables the result overlay.
        close.Click += (_, _) =>
        {
            seriesGamesOverlay.IsVisible = false;
            resultOverlay.IsEnabled = true;
        };
        seriesGamesOverlay.Child = new Border
        {
            MaxWidth = 620, MaxHeight = 450, Margin = new Thickness(24), Padding = new Thickness(20),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Color.Parse("#102E39")),
            BorderBrush = new SolidColorBrush(Color.Parse("#C89545")),
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(14),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12,
                Children =
                {
                    new TextBlock { Text = title, Foreground = Brushes.Wheat,
                        FontSize = 22, TextAlignment = TextAlignment.Center },
                    new ScrollViewer { Content = rows }.WithRow(1),
                    close.WithRow(2)
                }
            }
        };
        // The result overlay stays visible underneath but cannot be used until Close is clicked.
        resultOverlay.IsEnabled = false;
        seriesGamesOverlay.IsVisible = true;
        // Focusing Close lets the keyboard dismiss the overlay at once.
        close.Focus();
    }

    /// <summary>
    /// One line of the match games table: number, winner, points and cumulative score. The header
    /// line is bold and gold, the game lines white.
    /// </summary>
    private static void Row(StackPanel rows, string number, string winner, string points, string score, bool header)
    {
        // Fixed widths for the number, points and score columns keep the rows aligned, while
        // ellipsis trimming keeps a long winner name inside its star column.
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("40,*,80,150"), ColumnSpacing = 8 };
        foreach ((string text, int column) in new[] { (number, 0), (winner, 1), (points, 2), (score, 3) })
            row.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = header ? Brushes.Wheat : Brushes.White,
                FontWeight = header ? FontWeight.Bold : FontWeight.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis
            }.WithColumn(column));
        rows.Children.Add(row);
    }

    /// <summary>
    /// Shows the countdown only while the result overlay is up, a series decision is pending and
    /// the server has given a continue deadline. The value is the seconds left on the server clock,
    /// clamped to the range from 0 to the maximum.
    /// </summary>
    private void RefreshSeriesCountdown()
    {
        seriesProgress.IsVisible = resultOverlay.IsVisible &&
            current is { SeriesDecisionPending: true } &&
            current.Series?.ContinueUntil is not null;
        if (!seriesProgress.IsVisible || current?.Series?.ContinueUntil is not { } deadline)
            return;
        // The bar's range is 60 seconds when the view waits for the next round or may send
        // next-round, and 8 otherwise. A deadline 5 seconds away with a maximum of 8 fills the bar
        // to 5/8.
        seriesProgress.Maximum = current is { WaitingForNextRound: true } ||
            HasAction("next-round") ? 60 : 8;
        seriesProgress.Value = Math.Clamp(
            (deadline - (DateTimeOffset.UtcNow + serverClockOffset)).TotalSeconds, 0,
            seriesProgress.Maximum);
        // Once the deadline has passed, the next-game and lobby buttons are disabled.
        if (seriesProgress.Value <= 0)
            nextGame.IsEnabled = summaryLobby.IsEnabled = false;
    }
    /// <summary>
    /// Sets the request flag before trying, so a request that cannot start yet stays pending for a
    /// later call to StartPairedDevelopmentPlayWhenReady.
    /// </summary>
    internal void StartPairedDevelopmentPlay()
    {
        startPairedDevelopmentPlay = true;
        StartPairedDevelopmentPlayWhenReady();
    }

    private void StartPairedDevelopmentPlayWhenReady()
    {
        // Start is blocked while preferences load, while the toggle is hidden, while a run exists,
        // or when there is no unfinished game; a null current also makes Finished != false true.
        if (!startPairedDevelopmentPlay || loadingPreferences ||
            !automatedTestPlayer.IsVisible || current?.State?.Finished != false ||
            automatedPlay is not null)
            return;
        // The flag is cleared first so the paired start happens at most once per request.
        startPairedDevelopmentPlay = false;
        automatedTestPlayer.IsChecked = true;
        // Linking to the lifetime token makes the run cancel when the view's lifetime ends.
        automatedPlay = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        ScheduleAutomation("paired-test-player-enabled");
    }

    private void InitializeAutomatedPlay()
    {
        PrepareOptionToggle(automatedTestPlayer, T("שחקן בדיקות אוטומטי", "Automated test player"));
        automatedTestPlayer.Click += async (_, _) =>
        {
            // A null IsChecked counts as unchecked.
            if (!automatedTestPlayer.IsChecked ?? true)
            {
                StopAutomatedPlay();
                ScheduleAutomation("test-player-disabled");
                return;
            }
            // The toggle cannot enable play without a visible toggle and an unfinished game, and
            // in that case it is reset to unchecked.
            if (!automatedTestPlayer.IsVisible || current?.State?.Finished != false)
            {
                StopAutomatedPlay();
                return;
            }
            // The toggle is disabled across the awaited resume so repeated clicks cannot start two
            // runs; finally re-enables it on every path.
            automatedTestPlayer.IsEnabled = false;
            try
            {
                // A paused clock is resumed on the server first, and if Post reports failure the
                // run is not started.
                if (current.ClockPaused &&
                    !await Post("api/session-game/commands/development/resume", null))
                {
                    StopAutomatedPlay();
                    return;
                }
                // The view may have been disposed or the toggle hidden during the await, so both
                // are checked again before the run is created.
                if (disposed || !automatedTestPlayer.IsVisible)
                {
                    StopAutomatedPlay();
                    return;
                }
                doubleRequested = false;
                automationSuspended = false;
                automatedPlay = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                options.IsVisible = false;
                ScheduleAutomation("test-player-enabled");
            }
            finally { automatedTestPlayer.IsEnabled = true; }
        };
        // Inserting at index 0 places the toggle first in the options panel.
        options.Children.Insert(0, automatedTestPlayer);
    }

    /// <summary>
    /// The field is cleared before cancelling, so a RunAutomatedPlay still waiting on this run
    /// fails its ReferenceEquals check. When there is no run, only the toggle is unchecked.
    /// </summary>
    private void StopAutomatedPlay()
    {
        CancellationTokenSource? run = automatedPlay;
        automatedPlay = null;
        interruptedPlay = null;
        run?.Cancel();
        run?.Dispose();
        automatedTestPlayer.IsChecked = false;
    }

    /// <summary>
    /// Stops any run, turns off both development permissions, sets CheckedAt back to its minimum,
    /// and hides the toggle, the options panel and the button that opens it.
    /// </summary>
    private void HideDevelopment()
    {
        StopAutomatedPlay();
        preferences.CanUseDevelopment = preferences.CanAutoPlayDevelopment = false;
        preferences.CheckedAt = DateTimeOffset.MinValue;
        automatedTestPlayer.IsVisible = options.IsVisible = optionButton.IsVisible = false;
    }

    /// <summary>
    /// Returns null while anything is pending or animating; a gate count of zero means a
    /// presentation or animation holds moveAnimationGate. Otherwise Array.Find returns the first
    /// entry in AllowedActions order that is in the playable set, so allowed actions ["double",
    /// "roll"] give "roll".
    /// </summary>
    private string? AutomatedAction(GameEnvelope snapshot) =>
        disposed || snapshot is null || snapshot.State.Finished ||
        snapshot.ClockPaused || automationSuspended ||
        board.IsDraggingChecker || resignationOverlay.IsVisible ||
        mouseWarningOverlay.IsVisible || presentationInFlight ||
        doubleFlowInFlight || diceRolling || requestsInFlight > 0 ||
        moveAnimationGate.CurrentCount == 0 ? null : Array.Find(
            snapshot.AllowedActions,
            action => action is "roll" or "move" or "end-turn" or
                "pass-closed-home" or "double/accept" or "resign/accept");

    /// <summary>
    /// Performs at most one action at a time, guarded by automatedActionInFlight. The run, snapshot
    /// and session are captured first so the result can be checked after the delay.
    /// </summary>
    private async Task RunAutomatedPlay()
    {
        if (automatedActionInFlight || automatedPlay is not { } run) return;
        GameEnvelope? snapshot = current;
        string? action = AutomatedAction(snapshot);
        if (action is null) return;
        automatedActionInFlight = true;
        long session = stateCursor.Session;
        try
        {
            // The delays vary with the action (roll 1.5–3.5 s, move 0.9–2.3 s, others 0.8–1.8 s;
            // upper bounds exclusive), and the run's token cuts them short on stop.
            await Task.Delay(action switch
            {
                "roll" => Random.Shared.Next(1_500, 3_500),
                "move" => Random.Shared.Next(900, 2_300),
                _ => Random.Shared.Next(800, 1_800)
            }, run.Token);
            // The action is dropped if, during the delay, the run was replaced, the session
            // changed, the state version moved, or the chosen action is no longer the one
            // AutomatedAction returns.
            if (!ReferenceEquals(run, automatedPlay) || session != stateCursor.Session ||
                current?.StateVersion != snapshot.StateVersion ||
                AutomatedAction(current) != action) return;
            switch (action)
            {
                case "roll":
                    await RollDice(true);
                    break;
                // A "move" with no legal moves matches no case and does nothing; otherwise one
                // legal move is chosen uniformly at random.
                case "move" when snapshot.LegalMoves.Length > 0:
                    Move move = snapshot.LegalMoves[
                        Random.Shared.Next(snapshot.LegalMoves.Length)];
                    await Move([move], false, false, automatedTest: true);
                    break;
                case "double/accept" or "resign/accept":
                    await RespondToOffer(true, automatedTest: true);
                    break;
                case "end-turn" or "pass-closed-home":
                    await ContinueTurn(true);
                    break;
            }
        }
        catch (OperationCanceledException) when (disposed || !ReferenceEquals(run, automatedPlay))
        {
            return;
        }
        finally
        {
            // If a newer run exists or the state changed during the action, another pass is
            // scheduled so the next action is not missed.
            automatedActionInFlight = false;
            if (automatedPlay is not null &&
                (!ReferenceEquals(run, automatedPlay) ||
                    current?.StateVersion != snapshot?.StateVersion))
                ScheduleAutomation("test-player-state-changed");
        }
    }
    /// <summary>
    /// The header has three columns: the opponent card in column 0 by default, the options in the
    /// middle and the human card on the right. Left-to-right flow keeps that order under
    /// right-to-left text.
    /// </summary>
    private void BuildGameHeader()
    {
        gameHeader.ColumnDefinitions = new ColumnDefinitions("1.35*,2.3*,1.35*");
        gameHeader.Margin = new Thickness(20, 8);
        gameHeader.ColumnSpacing = 8;
        gameHeader.FlowDirection = FlowDirection.LeftToRight;
        userOptions.VerticalAlignment = VerticalAlignment.Center;
        userOptions.WithColumn(1);
        humanHeaderCard.Frame.WithColumn(2);
        gameHeader.Children.Add(opponentHeaderCard.Frame);
        gameHeader.Children.Add(userOptions);
        gameHeader.Children.Add(humanHeaderCard.Frame);
    }

    /// <summary>
    /// The footer's left column holds the option button and the version text, the middle holds
    /// resign, and the right holds footerRight with the back button in its column 1.
    /// </summary>
    private void BuildGameFooter()
    {
        gameFooter.Margin = new Thickness(20, 8, 20, 14);
        // The text uses the first three parts of the assembly version; with no version it is just
        // "v".
        TextBlock version = new()
        {
            Text = "v" + typeof(GameView).Assembly.GetName().Version?.ToString(3),
            Foreground = new SolidColorBrush(Color.Parse("#A98F69")),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        gameFooter.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 12,
            Children = { optionButton, version }
        });
        resign.WithColumn(1);
        gameFooter.Children.Add(resign);
        footerRight.WithColumn(2);
        backButton.WithColumn(1);
        footerRight.Children.Add(backButton);
        gameFooter.Children.Add(footerRight);
        roll.IsVisible = cube.IsVisible = false;
    }

    /// <summary>
    /// Stacks header, options, status, board host and footer in rows 0 to 4. The analysis overlay
    /// is moved out of the board host because the overlays then span all five rows. They are added
    /// last so they draw above the rows.
    /// </summary>
    private void BuildGameLayout(Avalonia.Controls.Grid boardHost)
    {
        boardHost.Children.Remove(analysisOverlay);
        boardHost.ClipToBounds = true;
        // Zero minimum sizes let the board shrink with the window instead of forcing overflow, and
        // the host clips whatever extends past it.
        board.MinWidth = board.MinHeight = 0;
        gameLayout.Children.Add(gameHeader);
        gameLayout.Children.Add(options.WithRow(1));
        gameLayout.Children.Add(status.WithRow(2));
        gameLayout.Children.Add(boardHost.WithRow(3));
        gameLayout.Children.Add(gameFooter.WithRow(4));
        analysisOverlay.Margin = new Thickness(0);
        analysisOverlay.CornerRadius = new CornerRadius(0);
        foreach (Border overlay in new[] {
            resultOverlay, seriesGamesOverlay, analysisOverlay,
            mouseWarningOverlay }) {
            Grid.SetRowSpan(overlay, 5);
            gameLayout.Children.Add(overlay);
        }
        Content = gameLayout;
    }

    /// <summary>
    /// Switches to the compact layout below 745 high or 1050 wide, and only when the mode actually
    /// changes. Infinite sizes do not switch the layout. For example, 1280×700 is compact.
    /// </summary>
    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        if (double.IsFinite(availableSize.Width) && double.IsFinite(availableSize.Height))
        {
            bool compact = availableSize.Height < 745 || availableSize.Width < 1050;
            if (compactLayout != compact) ApplyCompactLayout(compact);
        }
        return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// Moves the status text from grid row 2, whose height drops to 0, into footerRight's row 0.
    /// Each control is removed from its old parent before being added to the new one, because a
    /// control can have only one parent.
    /// </summary>
    private void ApplyCompactLayout(bool compact)
    {
        compactLayout = compact;
        gameHeader.Margin = compact ? new(10, 1, 10, 2)
            : new(20, 8);
        gameHeader.ColumnDefinitions = compact ? new("1.4*,2.2*,1.4*")
            : new("1.35*,2.3*,1.35*");
        gameFooter.Margin = compact ? new(10, 1) : new(20, 8, 20, 14);
        gameLayout.RowDefinitions[2].Height = new(compact ? 0 : 28);
        (compact ? gameLayout : footerRight).Children.Remove(status);
        status.WithRow(compact ? 0 : 2);
        (compact ? footerRight : gameLayout).Children.Add(status);
        status.TextTrimming = compact
            ? TextTrimming.CharacterEllipsis : TextTrimming.None;
        // ClearValue restores the styled default instead of fixing a new size.
        if (compact) status.FontSize = 12;
        else status.ClearValue(TextBlock.FontSizeProperty);
        humanHeaderCard.ApplyCompact(compact);
        opponentHeaderCard.ApplyCompact(compact);
        humanTurnProgress.Height = opponentTurnProgress.Height = compact ? 5 : 7;
        humanBankProgress.Height = opponentBankProgress.Height = compact ? 5 : 6;
        userOptions.HorizontalAlignment = compact
            ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
        userOptions.ItemsAlignment = compact
            ? WrapPanelItemsAlignment.Center : WrapPanelItemsAlignment.Start;
        userOptions.LineSpacing = compact ? 1 : 2;
        foreach (Button option in new[] { boardOptionsButton, autoRoll, autoBearOff, sound,
            fastAnimations })
        {
            option.Margin = compact ? new(1, 0) : new(4, 2);
            option.Padding = compact ? new(4, 1) : new(10, 6);
            SetCompactButton(option, compact, CompactOptionHeight, CompactOptionFontSize);
        }
        // The footer buttons use a 25-pixel height and the default 12-point font when compact.
        foreach (Button action in new[] { resign, backButton, optionButton })
        {
            if (compact) action.Padding = new(9, 2);
            else action.ClearValue(Button.PaddingProperty);
            SetCompactButton(action, compact, 25);
        }
    }

    /// <summary>
    /// Scales a TextBlock in the button content, or directly in a StackPanel content, by
    /// fontSize/16. A 16-point label with a fontSize of 12 becomes 12. Leaving compact mode resets
    /// text to 16, and a "hooks" path gets a thinner stroke when compact.
    /// </summary>
    private static void SetCompactButton(Button button, bool compact,
        double height, double fontSize = 12)
    {
        void scale(object? control)
        {
            switch (control)
            {
                case TextBlock text:
                    text.FontSize = compact ? text.FontSize * fontSize / 16 : 16;
                    break;
                case Avalonia.Controls.Shapes.Path path:
                    path.StrokeThickness = path.Tag is "hooks" && compact ? 1 : 1.55;
                    break;
            }
        }
        if (button.Content is StackPanel panel)
            foreach (Control child in panel.Children) scale(child);
        else scale(button.Content);
        if (compact)
        {
            button.Height = height;
            button.MinHeight = 0;
            button.FontSize = fontSize;
        }
        else
        {
            button.ClearValue(Layoutable.HeightProperty);
            button.ClearValue(Layoutable.MinHeightProperty);
            button.ClearValue(TemplatedControl.FontSizeProperty);
        }
    }

    /// <summary>
    /// A version of -1 marks "nothing presented yet"; PresentQueuedRemoteEvents then only records a
    /// baseline.
    /// </summary>
    private void ResetPresentation()
    {
        presentationVersion = -1;
        queuedPresentation.Clear();
        queuedPresentationGap = -1;
    }

    /// <summary>
    /// Drops entries at or below the presented version, using ToArray so the dictionary is not
    /// changed while it is enumerated. New events are then queued by version, and a later event
    /// with the same version replaces an earlier one. With 10 presented, events 9, 11 and 12 queue
    /// only 11 and 12.
    /// </summary>
    private void QueuePresentation(GameEnvelope snapshot)
    {
        foreach (long version in queuedPresentation.Keys
            .Where(key => key <= presentationVersion).ToArray())
            queuedPresentation.Remove(version);
        // A gap flag keeps the highest state version seen with a gap.
        if (snapshot.PresentationGap)
            queuedPresentationGap = Math.Max(queuedPresentationGap,
                snapshot.StateVersion);
        foreach (PresentationEvent item in snapshot.PresentationEvents)
            if (item.StateVersion > presentationVersion)
                queuedPresentation[item.StateVersion] = item;
    }

    /// <summary>
    /// Animates the last opening-roll or next-round event, then drains the queued events. When the
    /// game is finished or no opening event exists, it jumps straight to the snapshot's version
    /// instead.
    /// </summary>
    private async Task PresentFreshOpening(GameEnvelope snapshot, long session)
    {
        // A pending fresh opening for this session is cleared once an unfinished snapshot passes
        // the version it was waiting after.
        if (session == pendingFreshOpeningSession && !snapshot.State.Finished &&
            snapshot.StateVersion > pendingFreshOpeningAfterVersion)
            pendingFreshOpeningSession = -1;
        PresentationEvent? opening = snapshot.PresentationEvents
            .LastOrDefault(item => item.Kind is
            "opening-roll" or "next-round");
        if (snapshot.State.Finished || opening is null)
        {
            presentationVersion = snapshot.StateVersion;
            queuedPresentation.Clear();
            presentationInFlight = false;
            Update();
            return;
        }
        // Holding the gate keeps AutomatedAction and other animations idle until finally releases
        // it.
        await moveAnimationGate.WaitAsync(lifetime.Token);
        presentationInFlight = true;
        deferSummary = true;
        board.IsBusy = true;
        SyncCheckerInput();
        try
        {
            // next-round shows the state after the event and opening-roll the state before it.
            GameState openingState = opening.Kind == "next-round"
                ? opening.After! : opening.Before!;
            presentationVersion = opening.StateVersion;
            board.State = openingState.Clone();
            board.InvalidateVisual();
            Update();
            // The higher die goes to the side whose turn it is: with dice 2 and 5 and Red to move,
            // the call receives (2, 5), otherwise (5, 2).
            int first = Math.Max(openingState.Die1, openingState.Die2);
            int second = Math.Min(openingState.Die1, openingState.Die2);
            await AnimateOpeningRoll(opening.RollId, openingState.Turn == Side.Red
                ? second : first, openingState.Turn == Side.Red ? first : second,
                openingState.Turn);
            await DrainPresentationEvents(session);
        }
        finally
        {
            presentationInFlight = false;
            deferSummary = false;
            board.OpeningRollVisible = false;
            moveAnimationGate.Release();
            if (!disposed)
            {
                Update();
                ScheduleAutomation("opening-presentation-finished");
            }
        }
    }

    /// <summary>
    /// Returns at once if a presentation is running. The first call after a reset only sets the
    /// baseline version, so earlier events are never replayed.
    /// </summary>
    private async Task PresentQueuedRemoteEvents(GameEnvelope snapshot, long session,
        long? confirmedOwnRollVersion = null)
    {
        if (presentationInFlight) return;
        if (presentationVersion < 0)
        {
            presentationVersion = snapshot.StateVersion;
            queuedPresentation.Clear();
            return;
        }
        // The earlier deferSummary value is restored afterwards because a caller may already be
        // deferring the summary.
        bool alreadyDeferred = deferSummary;
        presentationInFlight = true;
        board.IsBusy = true;
        deferSummary = true;
        SyncCheckerInput();
        try { await DrainPresentationEvents(session, confirmedOwnRollVersion); }
        finally
        {
            deferSummary = alreadyDeferred;
            presentationInFlight = false;
            // The board stays busy if requests are still pending or another holder keeps the gate.
            board.IsBusy = requestsInFlight > 0 ||
                moveAnimationGate.CurrentCount == 0;
        }
    }
}
