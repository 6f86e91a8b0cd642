/*
 * Partial GameView code covering three areas: the series summary and player header card records,
 * two in-process HTTP handlers, and several UI event handlers. The header card switches its parts
 * between a tall layout and a compact one. Each handler reads request bodies and answers without a
 * network. The event handlers refresh clocks on each tick and decide whether user input may be
 * taken.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;
using System.Net.Http.Json;
using System.Text.Json;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
    sealed record SeriesRound(bool Won, int Points);

    sealed record SeriesSummary(int GameNumber, SeriesRound[] Rounds, DateTimeOffset? ContinueUntil, int LeaveCost, bool? Won, string? EndReason, int PenaltyPoints, bool? Forfeited, int? Rating);

    sealed record PlayerHeaderCard(Border Frame, Grid Row, StackPanel Details, Border Avatar, TextBlock AvatarText, TextBlock Name, TextBlock Rank, TextBlock Clock, TextBlock Pips, TextBlock TurnLabel, TextBlock BankLabel)
    {
        /// <summary>
        /// Each branch sets every property the other branch changes, so the card can switch either
        /// way any number of times. Compact uses a 68-high frame with Name on row 0 and Rank on row
        /// 1. Full uses a 110-high frame with Rank on row 0 across three columns and Name below it.
        /// </summary>
        public void ApplyCompact(bool compact)
        {
            Frame.Height = compact ? 68 : 110;
            Frame.Padding = compact ? new Thickness(7, 2) : new Thickness(12, 8);
            Row.RowSpacing = compact ? 0 : 2;
            Grid.SetRow(Name, compact ? 0 : 1);
            Grid.SetColumnSpan(Name, 2);
            Grid.SetRow(Rank, compact ? 1 : 0);
            Grid.SetColumnSpan(Rank, compact ? 2 : 3);
            Details.Spacing = compact ? 0 : 1;
            Avatar.Width = Avatar.Height = compact ? 36 : 52;
            // Half the width rounds the square avatar into a circle, for example a 52-wide avatar
            // gets radius 26. This must follow the width assignment above it.
            Avatar.CornerRadius = new CornerRadius(Avatar.Width / 2);
            Grid.SetRow(Avatar, compact ? 0 : 1);
            Grid.SetRowSpan(Avatar, compact ? 3 : 2);
            AvatarText.FontSize = compact ? 18 : 24;
            Name.FontSize = compact ? 14 : 17;
            Rank.VerticalAlignment = Name.VerticalAlignment = VerticalAlignment.Center;
            Clock.FontSize = Pips.FontSize = compact ? 10 : 13;
            TurnLabel.FontSize = BankLabel.FontSize = compact ? 9.5 : CompactOptionFontSize;
            if (compact)
            {
                Name.LineHeight = 16;
                Rank.LineHeight = 14;
                Clock.LineHeight = Pips.LineHeight = 12;
                TurnLabel.LineHeight = BankLabel.LineHeight = CompactOptionFontSize;
            }
            else
            {
                // Clearing the local value returns line height to the style or default value,
                // rather than leaving the compact numbers pinned.
                foreach (var text in new[] { Name, Rank, Clock, Pips, TurnLabel, BankLabel })
                    text.ClearValue(TextBlock.LineHeightProperty);
            }
            Clock.TextTrimming = Pips.TextTrimming = TurnLabel.TextTrimming = BankLabel.TextTrimming =
                compact ? TextTrimming.CharacterEllipsis : TextTrimming.None;
        }
    }

    sealed class PreferenceWriteTransport : HttpMessageHandler
    {
        public readonly List<UserPreferences> Saved = [];
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting these tasks from running inline
        /// inside TrySetResult on the handler's own flow.
        /// </summary>
        public readonly TaskCompletionSource FirstRequest = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously);
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            string body = await request.Content!.ReadAsStringAsync(token);
            Saved.Add(JsonSerializer.Deserialize<UserPreferences>(body, GameJson)!);
            // Only the first request is held, until Release completes or the token cancels. Later
            // requests are recorded and answered OK at once, so a caller can see further writes
            // arrive while the first is held.
            if (Saved.Count == 1)
            {
                FirstRequest.TrySetResult();
                await Release.Task.WaitAsync(token);
            }
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK);
        }
    }

    sealed partial class TestTransport : HttpMessageHandler
    {
        public GameEnvelope Current;
        public readonly List<string> MutationPaths = [];
        public readonly List<string> AutomatedPaths = [];
        public readonly TaskCompletionSource MutationStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource ReadStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource ReleaseRead = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool LoseNextMutation;
        public bool NullNextMutation;
        public bool HoldNextRead;
        public bool CanUseDevelopment;
        public bool CanAutoPlayDevelopment;
        public TimeSpan MutationDelay;
        public GameEnvelope? NextRollReply;
        public string? MutationId;
        public string? MutationQuery;
        public string? PendingQueryId;
        public HttpStatusCode? RejectNextMutation;
        public HttpStatusCode? RejectNextRead;
        public int MutationCalls, ReadCalls, IllegalCommands, MaximumConcurrentMutations;
        int active;
        public TestTransport(GameEnvelope initial) { Current = initial; }
    }

    /// <summary>
    /// Cycles 0, 1, up to 15 and back to 0, and any value of 15 or more resets to 0. The labels and
    /// board are redrawn so the new count shows at once.
    /// </summary>
    private void OnCycleRedOffClick(object? sender, RoutedEventArgs e){board.State.RedOff = board.State.RedOff >= 15 ? 0 : board.State.RedOff + 1;RefreshTestLabels();board.InvalidateVisual();}
    private void OnCloseAnalysisClick(object? sender, RoutedEventArgs e){CloseAnalysis();}
    /// <summary>
    /// Clears moveUndoPattern before Update runs, so the view is rebuilt from a reset pattern.
    /// </summary>
    private void OnDismissMouseWarningClick(object? sender, RoutedEventArgs e){mouseWarningOverlay.IsVisible=false;moveUndoPattern.Reset();Update();}
    private void OnClockTick(object? sender, EventArgs e)
    {
        RefreshClocks(); RefreshTurnClock(); RefreshBankWarning();
        // The next-game button is only disabled here and never re-enabled. A next-round action
        // that is still offered keeps the button usable past expiry.
        if (RematchExpired && !HasAction("next-round"))
        {
            nextGame.IsEnabled = false;
        }
        RefreshSeriesCountdown();
    }
    private void OnTestCueClick(object? sender, RoutedEventArgs e){PlayCue(440, 25);}
    /// <summary>
    /// Input is refused while any request or presentation is running, or while the animation gate
    /// has no free count. This keeps a click from acting on a state that is about to change.
    /// </summary>
    private bool CanAcceptInput()
    {
        return current != null && requestsInFlight == 0 && !presentationInFlight
                && moveAnimationGate.CurrentCount > 0;
    }
    private bool IsHiddenOrBelowUserOptions(Control control)
    {
        // The one-unit margin lets a control that overhangs the options area by rounding still
        // count as shown. A zero width counts as hidden.
        return control.Bounds.Width <= 0 || control.Bounds.Bottom > userOptions.Bounds.Height + 1;
    }
    private bool OptionsHidden()
    {
        return !options.IsVisible;
    }
    private void FlushBoardTaps()
    {
        board.FlushAnimationTaps();
    }
}
