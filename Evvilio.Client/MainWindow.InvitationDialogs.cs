/*
 * Runs the lobby's two invitation dialogs: a separate window for an invitation received from
 * another player, and an embedded sheet shown while the player waits on one they sent. Each dialog
 * keeps its controls and a CancellationTokenSource in a small scope object whose handlers are
 * wired to those controls. It also starts a thread-pool watcher that polls the invitation's
 * recovery path every half second. The invitationDialogOpen flag keeps these two dialogs from
 * showing together, and each is cleared only after its watcher has been cancelled and awaited.
 * StartLobbyAsync starts the lobby once, and the invitation timer it starts is what leads to these
 * dialogs.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Immutable brushes shared as static fields, so one instance can be reused by many controls
    /// and from any thread.
    /// </summary>
    private static readonly IBrush PanelBrush = new ImmutableSolidColorBrush(0xFF172722u);
    private static readonly IBrush PanelAlternateBrush = new ImmutableSolidColorBrush(0xFF172722u);
    private static readonly IBrush PanelAccentBrush = new ImmutableSolidColorBrush(0xFF21372Fu);

    private async Task ShowIncomingInvitation(HumanInvitation invitation)
    {
        IncomingInvitationDialog scope = new()
        {
            owner = this,
            invitation = invitation
        };
        // Only one invitation dialog shows at a time; an incoming invitation that arrives while
        // another dialog is open is dropped here, not queued, and the scope built above is
        // discarded.
        if (invitationDialogOpen)
        {
            return;
        }
        invitationDialogOpen = true;
        scope.dialog = new Window
        {
            Title = T("הזמנה למשחק", "Game invitation"),
            Width = 430,
            Height = 330,
            CanResize = false,
            Topmost = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#102E39")),
            FlowDirection = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        scope.dialog.Opened += scope.OnDialogOpened;
        // The bar shows seconds left until ExpiresAt on a 0–60 scale; a past expiry clamps to 0,
        // e.g. ExpiresAt 42.3 s ahead gives a value of 42.3.
        scope.progress = new ProgressBar
        {
            FlowDirection = scope.dialog.FlowDirection,
            Minimum = 0,
            Maximum = 60,
            Height = 10,
            Value = Math.Max(0, (scope.invitation.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds)
        };
        Button accept = new()
        {
            Content = WhiteLabel(T("קבל ושחק", "Accept and play"))
        };
        accept.Classes.Add("continueAction");
        accept.Padding = new Thickness(18, 9);
        scope.accept = accept;
        Button decline = new()
        {
            Content = T("דחה", "Decline")
        };
        decline.Classes.Add("dismissAction");
        scope.decline = decline;
        // When the server already marks this recipient as confirmed, an acceptance is recorded
        // before the dialog opens, so the step after closing sees it, and accept starts disabled
        // with the waiting label.
        if (scope.invitation.RecipientConfirmed)
        {
            pendingIncomingAcceptance = new PendingIncomingAcceptance(scope.invitation);
            scope.ConfirmRecipient();
        }
        // This token is shared with the watcher; the outer finally disposes it only after the
        // watcher has finished.
        scope.stop = new CancellationTokenSource();
        try
        {
            // A DispatcherTimer ticks on the UI thread, so OnTimerTick may touch the bar and close
            // the window directly.
            DispatcherTimer timer = new()
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            timer.Tick += scope.OnTimerTick;
            scope.accept.Click += scope.OnAcceptClick;
            scope.decline.Click += scope.OnDeclineClick;
            scope.dialog.KeyDown += scope.OnDialogKeyDown;
            Border border = new()
            {
                Padding = new Thickness(28)
            };
            StackPanel panel = new()
            {
                Spacing = 13
            };
            panel.Children.Add(new TextBlock
            {
                Text = T("הזמנה למשחק", "Game invitation"),
                Foreground = Brushes.White,
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = scope.invitation.SenderAvatar + "  " + scope.invitation.SenderName,
                Foreground = Brushes.White,
                FontSize = 20,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = T($"דירוג {scope.invitation.SenderRating}  •  {InvitationDescription(scope.invitation)}", $"Rating {scope.invitation.SenderRating}  •  {InvitationDescription(scope.invitation)}"),
                Foreground = new SolidColorBrush(Color.Parse("#D8B86B")),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            panel.Children.Add(scope.progress);
            StackPanel buttons = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            buttons.Children.Add(scope.decline);
            buttons.Children.Add(scope.accept);
            panel.Children.Add(buttons);
            border.Child = panel;
            scope.dialog.Content = border;
            // The watcher runs off the UI thread; any UI work it does is marshalled back through
            // the dispatcher.
            Task watch = Task.Run(scope.WatchInvitationAsync);
            timer.Start();
            try
            {
                await scope.dialog.ShowDialog(this);
            }
            finally
            {
                // Cancel must come before awaiting the watcher, because its loop never ends on its
                // own; the cancellation surfaces as OperationCanceledException, which is swallowed
                // below.
                scope.stop.Cancel();
                timer.Stop();
                try
                {
                    await watch;
                }
                catch (OperationCanceledException)
                {
                }
                // The flag is cleared only after the watcher has ended, so no poll from this
                // dialog can overlap a dialog opened next.
                invitationDialogOpen = false;
                EndLobbyAction();
            }
            // Any acceptance still recorded after the window closes, whether or not it has a game
            // yet, is handed to OpenIncomingAcceptance; a cleared record means the dialog ended in
            // a decline, expiry or refusal.
            PendingIncomingAcceptance? pending = pendingIncomingAcceptance;
            if (pending != null)
            {
                await OpenIncomingAcceptance(pending);
            }
        }
        finally
        {
            scope.stop?.Dispose();
        }
    }

    private async Task StartLobbyAsync()
    {
        // The lobby starts once per window, and only while the window is visible; later calls
        // return here.
        if (lobbyStarted || !IsVisible)
        {
            return;
        }
        lobbyStarted = true;
        GameSurface.IsEnabled = true;
        RequiredUpdateOverlay.IsVisible = false;
        string? pairGameId = DevelopmentWindow.PairGameId;
        // OpenSessionGame runs only when a pair game id exists; a paired game that opens into a
        // GameView skips the profile, update and directory steps below.
        bool paired = pairGameId != null && await OpenSessionGame(pairGameId, T("יריב", "Opponent"), 1);
        if (paired && GameHost.Content is GameView gameView)
        {
            gameView.StartPairedDevelopmentPlay();
            invitationTimer.Start();
            return;
        }
        // In visual QA mode the update check, account preparation and invitation polling are all
        // skipped, and only the local profile and directory load.
        if (!visualQa)
        {
            CheckGameUpdateAsync();
            await PrepareInstalledAccount();
        }
        await LoadLocalProfile();
        // The directory is refreshed only when no game view is showing, e.g. after
        // LoadLocalProfile leaves the host hidden.
        if (!GameHost.IsVisible)
        {
            await RefreshDirectory();
        }
        if (!visualQa)
        {
            invitationTimer.Start();
        }
        // The --game command-line switch opens the game after the lobby is set up.
        if (Environment.GetCommandLineArgs().Contains("--game"))
        {
            await ShowGame();
        }
    }

    /// <summary>
    /// Shows the waiting sheet for a sent invitation until it is accepted, ended or cancelled, then
    /// routes a rematch and opens whatever the tracker still holds.
    /// </summary>
    private async Task WaitForInvitation(HumanInvitation invitation, string opponentName)
    {
        OutgoingInvitationContext context = new()
        {
            owner = this,
            invitation = invitation
        };
        OutgoingInvitationDialog scope = new()
        {
            context = context
        };
        // A call for an invitation that is no longer the tracker's pending one is ignored, as is
        // any call while another dialog is open.
        if (invitationDialogOpen || outgoingInvitation.Pending?.InvitationId != scope.context.invitation.Id)
        {
            return;
        }
        invitationDialogOpen = true;
        scope.terminalStatus = null;
        // RunContinuationsAsynchronously stops TrySetResult, which is called from click and
        // watcher handlers, from running the rest of this method inline inside those handlers.
        scope.closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Unlike the incoming dialog, this bar has no timer; the watcher refreshes it once per
        // loop.
        scope.progress = new ProgressBar
        {
            FlowDirection = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            Minimum = 0,
            Maximum = 60,
            Height = 10,
            Foreground = new SolidColorBrush(Color.Parse("#168BD2")),
            Background = new SolidColorBrush(Color.Parse("#243D49"))
        };
        scope.message = new TextBlock
        {
            Text = T("ממתינים לתשובה מאת", "Waiting for a reply from"),
            Foreground = Brushes.White,
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        TextBlock opponent = new()
        {
            Text = opponentName,
            Foreground = Brushes.Wheat,
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Button cancel = new()
        {
            Content = T("בטל הזמנה", "Cancel invitation")
        };
        cancel.Classes.Add("dismissAction");
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        scope.cancel = cancel;
        scope.stop = new CancellationTokenSource();
        try
        {
            scope.cancel.Click += scope.OnCancelClick;
            StackPanel content = new()
            {
                Margin = new Thickness(28),
                Spacing = 16
            };
            content.Children.Add(new TextBlock
            {
                Text = "✉",
                FontSize = 28,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            StackPanel names = new()
            {
                Spacing = 4
            };
            names.Children.Add(scope.message);
            names.Children.Add(opponent);
            content.Children.Add(names);
            content.Children.Add(scope.progress);
            content.Children.Add(scope.cancel);
            Task watch = Task.Run(scope.WatchInvitationAsync);
            try
            {
                // The sheet stays up until closed completes; Escape is routed to CancelFromEscape.
                await ShowEmbeddedDialog(content, 520, scope.closed, scope.CancelFromEscape);
            }
            finally
            {
                scope.stop.Cancel();
                try
                {
                    await watch;
                }
                catch (OperationCanceledException)
                {
                }
                invitationDialogOpen = false;
                // The creation record is dropped only when nothing is outstanding, so an
                // invitation still being tracked keeps it.
                if (!outgoingInvitation.HasOutstanding)
                {
                    pendingInvitationCreation = null;
                }
                EndLobbyAction();
            }
            // Inside a rematch, a declined or expired invitation ends the rematch; any other
            // ending (cancelled, accepted, or no status) returns to the lobby.
            if (rematchView != null && !outgoingInvitation.HasOutstanding)
            {
                if (scope.terminalStatus is "declined" or "expired")
                {
                    await FinishRefusedRematch();
                }
                else
                {
                    ReturnToLobby();
                }
            }
            // This runs after every close, including after the rematch routing above.
            await OpenTrackedInvitation();
        }
        finally
        {
            scope.stop?.Dispose();
        }
    }

    /// <summary>
    /// State of the incoming-invitation dialog. Accepting posts under the acceptance's request id,
    /// which is kept across retries; the watcher closes the dialog once the invitation is no longer
    /// pending, and the caller then opens an acceptance that has its game.
    /// </summary>
    private sealed class IncomingInvitationDialog
    {
        /// <summary>
        /// The owning window, used for text, HTTP and the shared acceptance state.
        /// </summary>
        public MainWindow owner = null!;
        public HumanInvitation invitation = null!;
        public Window dialog = null!;
        public ProgressBar progress = null!;
        public Button accept = null!;
        public Button decline = null!;
        /// <summary>
        /// Stops the watcher; it is cancelled and disposed by ShowIncomingInvitation.
        /// </summary>
        public CancellationTokenSource stop = null!;

        /// <summary>
        /// Title bar colours are applied once the native window exists, which is why this waits for
        /// Opened.
        /// </summary>
        public void OnDialogOpened(object? sender, EventArgs e) => ApplyNativeTitleBarColors(dialog, true);

        /// <summary>
        /// After a confirmed acceptance, accept stays disabled while decline stays available, so
        /// the player can still withdraw while the opponent decides.
        /// </summary>
        public void ConfirmRecipient()
        {
            accept.IsEnabled = false;
            accept.Content = WhiteLabel(owner.T("ממתינים להחלטת היריב", "Request sent to opponent"));
        }

        public void OnTimerTick(object? sender, EventArgs e)
        {
            // The same clamp as the initial bar value; at 250 ms per tick the bar moves in
            // quarter-second steps.
            var left = Math.Max(0, (invitation.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds);
            progress.Value = left;
            // Closing on expiry sends no decline; the server's expiry governs.
            if (left <= 0) dialog.Close();
        }

        /// <summary>
        /// An async void handler, so every failure must be caught here; the enabled check stops a
        /// second click from sending while one is in flight.
        /// </summary>
        public async void OnAcceptClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!accept.IsEnabled) return;
            // Reusing the recorded acceptance keeps its RequestId, so a retry after an unknown
            // outcome posts under the same id.
            PendingIncomingAcceptance context = owner.pendingIncomingAcceptance ??= new(invitation);
            context.InFlight = true;
            accept.IsEnabled = decline.IsEnabled = false;
            try
            {
                using var request = owner.InvitationRequest(HttpMethod.Post, $"api/invitations/{invitation.Id}/accept", requestId: context.RequestId);
                using var response = await owner.lobbyHttp.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<InvitationAccept>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A reply naming this invitation with a game id finishes the acceptance; a
                    // reply that is only confirmed waits for the opponent; any other reply leaves
                    // the outcome unknown.
                    if (result?.Invitation.Id == invitation.Id && !string.IsNullOrWhiteSpace(result.GameId))
                    {
                        context.GameId = result.GameId;
                        dialog.Close();
                    }
                    else if (result?.Invitation.Id == invitation.Id && result.Invitation.RecipientConfirmed)
                    {
                        context.Confirmed = true;
                        ConfirmRecipient();
                    }
                    else context.UnknownOutcome = true;
                }
                // A 4xx other than 408 is a definite refusal unless an earlier attempt had an
                // unknown outcome; then the watcher reconciles it.
                else if (!context.UnknownOutcome && (int)response.StatusCode is >= 400 and < 500 and not 408)
                    owner.pendingIncomingAcceptance = null;
                else context.UnknownOutcome = true;
            }
            catch (Exception)
            {
                // A network failure or unreadable body may hide a server-side success, so it is
                // marked unknown rather than refused.
                context.UnknownOutcome = true;
            }
            finally
            {
                context.InFlight = false;
                // Accept comes back only when a retry makes sense. A 503 leaves the acceptance
                // recorded and unconfirmed, so accept returns. A 404 clears the record, so accept
                // stays off and only decline remains.
                accept.IsEnabled = !context.Confirmed && owner.pendingIncomingAcceptance is not null;
                decline.IsEnabled = true;
                owner.EndLobbyAction();
            }
        }

        /// <summary>
        /// Declining sends no request id, and the response status is not checked;
        /// ReconcileIncomingAcceptance then runs before closing.
        /// </summary>
        public async void OnDeclineClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!decline.IsEnabled) return;
            accept.IsEnabled = decline.IsEnabled = false;
            try
            {
                using var request = owner.InvitationRequest(HttpMethod.Post, $"api/invitations/{invitation.Id}/decline");
                using var response = await owner.lobbyHttp.SendAsync(request);
                await owner.ReconcileIncomingAcceptance();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Closing in finally means a decline always ends the dialog, even when the request
                // throws.
                dialog.Close();
            }
        }

        /// <summary>
        /// Escape goes through the decline button, so it obeys the same enabled check.
        /// </summary>
        public void OnDialogKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            decline.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// The loop ends only when the stop token cancels the delay, the request or the read. Other
        /// errors are swallowed, so a network or JSON failure just waits for the next round.
        /// </summary>
        public async Task WatchInvitationAsync()
        {
            while (true)
            {
                await Task.Delay(500, stop.Token);
                try
                {
                    using var request = owner.InvitationRequest(HttpMethod.Get, OutgoingInvitationTracker.RecoveryPath(invitation.Id));
                    using var response = await owner.lobbyHttp.SendAsync(request, stop.Token);
                    if (!response.IsSuccessStatusCode) continue;
                    var all = await response.Content.ReadFromJsonAsync<HumanInvitation[]>(
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, stop.Token) ?? [];
                    // Any pending copy of this id means nothing has changed yet. A null body
                    // becomes an empty list, which counts as not pending and goes on to
                    // reconciliation.
                    if (all.Any(value => value.Id == invitation.Id && value.Status == "pending")) continue;
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await owner.ReconcileIncomingAcceptance(all);
                        // A withdrawn invitation, or an acceptance that has its game, closes the
                        // dialog; the caller opens the game.
                        if (owner.pendingIncomingAcceptance?.Invitation.Id != invitation.Id ||
                            owner.pendingIncomingAcceptance.GameId != null)
                            dialog.Close();
                    });
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Holds the owner and the sent invitation for the waiting sheet's handlers and watcher.
    /// </summary>
    private sealed class OutgoingInvitationContext
    {
        public MainWindow owner = null!;
        public HumanInvitation invitation = null!;
    }

    /// <summary>
    /// State of the "waiting for a reply" sheet. The watcher reads the invitation by its recovery
    /// path while the lobby poll is paused for the dialog, and the sheet closes once the tracker
    /// reports it accepted or ended.
    /// </summary>
    private sealed class OutgoingInvitationDialog
    {
        public OutgoingInvitationContext context = null!;
        /// <summary>
        /// Set to the server status when the watcher sees a terminal state, or to "cancelled" by a
        /// successful cancel; WaitForInvitation reads it to choose the rematch path.
        /// </summary>
        public string? terminalStatus;
        /// <summary>
        /// Completing this closes the sheet; TrySetResult lets both the cancel handler and the
        /// watcher complete it without throwing.
        /// </summary>
        public TaskCompletionSource closed = null!;
        public ProgressBar progress = null!;
        public TextBlock message = null!;
        public Button cancel = null!;
        public CancellationTokenSource stop = null!;

        public async void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Disabling first keeps a double click or a repeated Escape from sending two cancels.
            if (!cancel.IsEnabled) return;
            cancel.IsEnabled = false;
            var owner = context.owner;
            await owner.CancelOutstandingInvitation();
            // A cancel that lost the race with an acceptance leaves the game to open.
            if (owner.outgoingInvitation.Pending is not { } pending || pending.GameId != null)
            {
                // ??= keeps a status the watcher already recorded, e.g. "declined", rather than
                // overwriting it with "cancelled".
                terminalStatus ??= "cancelled";
                closed.TrySetResult();
            }
            else cancel.IsEnabled = true;
        }

        /// <summary>
        /// Escape goes through the cancel button, so it obeys the same enabled check.
        /// </summary>
        public void CancelFromEscape() => cancel.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        public async Task WatchInvitationAsync()
        {
            var owner = context.owner;
            var invitation = context.invitation;
            while (true)
            {
                // The bar is refreshed before each delay, so it updates about every half second
                // plus the time the request takes.
                await Dispatcher.UIThread.InvokeAsync(() =>
                    progress.Value = Math.Max(0, (invitation.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds));
                await Task.Delay(500, stop.Token);
                try
                {
                    using var request = owner.InvitationRequest(HttpMethod.Get, OutgoingInvitationTracker.RecoveryPath(invitation.Id));
                    using var response = await owner.lobbyHttp.SendAsync(request, stop.Token);
                    if (!response.IsSuccessStatusCode) continue;
                    var mine = (await response.Content.ReadFromJsonAsync<HumanInvitation[]>(
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, stop.Token) ?? [])
                        .FirstOrDefault(value => value.Id == invitation.Id);
                    // A reply without this invitation is skipped rather than treated as an ending.
                    if (mine is null) continue;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Observe runs on the UI thread, so the tracker is updated only from
                        // there. When it reports Terminal with Status "declined", terminalStatus
                        // becomes "declined" and a rematch is finished as refused.
                        var observation = owner.outgoingInvitation.Observe(mine.Id, mine.Status, mine.GameId);
                        if (observation == OutgoingInvitationObservation.Terminal)
                        {
                            terminalStatus = mine.Status;
                            owner.pendingInvitationCreation = null;
                        }
                        // The sheet also closes when the tracker's pending invitation is no longer
                        // this one, e.g. after it was replaced or cleared elsewhere.
                        if (observation is OutgoingInvitationObservation.Terminal or OutgoingInvitationObservation.Accepted
                            || owner.outgoingInvitation.Pending?.InvitationId != invitation.Id)
                            closed.TrySetResult();
                    });
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                }
            }
        }
    }
}
