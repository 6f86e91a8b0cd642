using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using System.Net.Http.Json;
using System.Text.Json;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private async Task ObserveMyInvitation(HumanInvitation invitation, ProgressBar progress)
    {
        // The token source is captured once so a later replacement of the field does not change
        // which cancellation ends this loop.
        var stop = invitationStop!;
        InvitationStatus? terminalStatus = null;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    using var snapshot = InvitationRequest(HttpMethod.Get, OutgoingInvitationTracker.RecoveryPath(invitation.Id));
                    using var response = await lobbyHttp.SendAsync(snapshot, stop.Token);
                    // A failed status waits here and then again at the end of the iteration, so
                    // the effective retry gap is about one second.
                    if (!response.IsSuccessStatusCode) { await Task.Delay(500, stop.Token); continue; }
                    var all = await response.Content.ReadFromJsonAsync<HumanInvitation[]>(
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, stop.Token) ?? [];
                    var pending = all.FirstOrDefault(value => value.Id == invitation.Id);
                    // The tracker's pending id is checked after the fetch, so a response that
                    // arrives after the outgoing invitation was replaced or cleared is dropped
                    // rather than applied to the newer one.
                    if (outgoingInvitation.Pending?.InvitationId != invitation.Id) break;
                    if (pending is null) { await Task.Delay(500, stop.Token); continue; }
                    // The bar shows seconds left until ExpiresAt, floored at 0; for example, 12.4
                    // seconds left gives a value of 12.4.
                    await Dispatcher.UIThread.InvokeAsync(() => progress.Value = Math.Max(0, (pending.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds));
                    // Only Declined or Expired end the loop with a status to report; other
                    // observations keep polling.
                    if (outgoingInvitation.Observe(pending.Id, pending.Status, pending.GameId) is OutgoingInvitationObservation.Declined or OutgoingInvitationObservation.Expired)
                    { terminalStatus = pending.Status; break; }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception) { }
                try { await Task.Delay(500, stop.Token); }
                catch (OperationCanceledException) { return; }
            }
        }
        catch (OperationCanceledException) { return; }
        // Reached on break, and also when cancellation is only seen by the loop condition; then
        // the status is null.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            SetLobbyStatus(terminalStatus);
        });
    }

    private void ShowIncomingInvitation(HumanInvitation invitation)
    {
        var stop = invitationStop!;
        var dialog = new Window
        {
            Title = T("הזמנה למשחק", "Game invitation"), Width = 420, Height = 230, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#FFFDF8"),
            FlowDirection = Language == AppLanguage.Hebrew ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        ConfigureResponsiveDialog(dialog, 360, 210);
        ApplyNativeDialogPolish(dialog);
        dialog.Opened += (_, _) => ApplyNativeTitleBarColors(dialog, true);
        var from = string.IsNullOrWhiteSpace(invitation.InviterDisplayName) ? T("שחקן", "A player") : invitation.InviterDisplayName;
        var heading = new TextBlock { Text = $"{from} {T("מזמין אותך למשחק.", "invited you to a game.")}", Foreground = Brush.Parse("#235E4A"), FontWeight = FontWeight.Bold, FontSize = 17, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
        var progress = new ProgressBar { Minimum = 0, Maximum = HumanInvitationTtl.TotalSeconds, Height = 10 };
        var accept = new Button { Content = WhiteLabel(T("קבל הזמנה", "Accept")), MinWidth = 132, Height = 40, Background = Brush.Parse("#235E4A"), BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center };
        var decline = new Button { Content = WhiteLabel(T("דחה הזמנה", "Decline")), MinWidth = 132, Height = 40, HorizontalContentAlignment = HorizontalAlignment.Center };
        void ShowWaitingForOpponent()
        {
            accept.IsEnabled = false;
            accept.Content = WhiteLabel(T("ממתינים להחלטת היריב", "Request sent to opponent"));
        }
        accept.Click += async (_, _) =>
        {
            // Guards against a second click, including one raised before the disabled state takes
            // effect.
            if (!accept.IsEnabled) return;
            // Reusing an existing acceptance context keeps the same RequestId across retries, so a
            // repeated accept after an unknown outcome is sent with the first attempt's id instead
            // of a fresh one.
            PendingIncomingAcceptance context = pendingIncomingAcceptance ??= new(invitation);
            context.InFlight = true;
            accept.IsEnabled = decline.IsEnabled = false;
            try
            {
                using var request = InvitationRequest(HttpMethod.Post, $"api/invitations/{invitation.Id}/accept", requestId: context.RequestId);
                using var response = await lobbyHttp.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<InvitationAccept>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (result?.Invitation.Id == invitation.Id && !string.IsNullOrWhiteSpace(result.GameId))
                    {
                        context.GameId = result.GameId;
                        dialog.Close();
                    }
                    else if (result?.Invitation.Id == invitation.Id && result.Invitation.RecipientConfirmed)
                    {
                        context.Confirmed = true;
                        ShowWaitingForOpponent();
                    }
                    else context.UnknownOutcome = true;
                }
                else
                {
                    var code = (int)response.StatusCode;
                    // A 4xx other than 408 is taken as a definite rejection and drops the context,
                    // but only if no earlier attempt had an unknown outcome; once an outcome is
                    // unknown the context is kept so polling can reconcile it.
                    if (!context.UnknownOutcome && code is >= 400 and < 500 and not 408)
                        pendingIncomingAcceptance = null;
                    else context.UnknownOutcome = true;
                }
            }
            catch (Exception)
            {
                context.UnknownOutcome = true;
            }
            finally
            {
                context.InFlight = false;
                // After a confirmed acceptance, accept stays disabled while decline is re-enabled,
                // so the player can still withdraw while waiting for the opponent.
                accept.IsEnabled = !context.Confirmed; decline.IsEnabled = true;
                EndLobbyAction();
            }
        };
        decline.Click += async (_, _) =>
        {
            if (!decline.IsEnabled) return;
            accept.IsEnabled = decline.IsEnabled = false;
            try
            {
                using var request = InvitationRequest(HttpMethod.Post, $"api/invitations/{invitation.Id}/decline");
                using var response = await lobbyHttp.SendAsync(request);
                await ReconcileIncomingAcceptance();
            }
            catch (Exception)
            {
            }
            finally
            {
                dialog.Close();
            }
        };
        // Escape is routed through the decline button, so it obeys the same enabled check and
        // decline path.
        dialog.KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; decline.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); } };
        dialog.Content = new StackPanel { Spacing = 16, Margin = new Thickness(28), Children = { heading, progress, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Children = { accept, decline } } } };
        // Set before the first timer tick so the bar is correct as soon as the dialog shows.
        progress.Value = Math.Max(0, (invitation.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) =>
        {
            var left = Math.Max(0, (invitation.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds);
            progress.Value = left;
            // Closing on expiry does not send a decline; the server-side expiry governs.
            if (left <= 0) dialog.Close();
        };
        timer.Start();
        _ = PollAcceptedInvitation();
        ShowDialog(dialog);

        async Task PollAcceptedInvitation()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(500, stop.Token);
                    // Polling runs from dialog open but only fetches once an acceptance context
                    // for this invitation exists; until then each tick just waits.
                    if (pendingIncomingAcceptance?.Invitation.Id != invitation.Id) continue;
                    using var request = InvitationRequest(HttpMethod.Get, OutgoingInvitationTracker.RecoveryPath(invitation.Id));
                    using var response = await lobbyHttp.SendAsync(request, stop.Token);
                    if (!response.IsSuccessStatusCode) continue;
                    var all = await response.Content.ReadFromJsonAsync<HumanInvitation[]>(
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, stop.Token) ?? [];
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        // Any state other than this invitation still pending, including its
                        // absence from the list, hands over to reconciliation; this runs on the UI
                        // thread because the reconciliation is UI-side.
                        if (!all.Any(value => value.Id == invitation.Id && value.Status == InvitationStatus.Pending))
                            await ReconcileIncomingAcceptance();
                    });
                }
                catch (OperationCanceledException) { return; }
                catch (Exception) { }
            }
        }
    }
}
