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
            FlowDirection = hebrew ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        scope.dialog.Opened += scope.OnDialogOpened;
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
        if (scope.invitation.RecipientConfirmed)
        {
            pendingIncomingAcceptance = new PendingIncomingAcceptance(scope.invitation);
            scope.ConfirmRecipient();
        }
        scope.stop = new CancellationTokenSource();
        try
        {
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
            Task watch = Task.Run(scope.WatchInvitationAsync);
            timer.Start();
            try
            {
                await scope.dialog.ShowDialog(this);
            }
            finally
            {
                scope.stop.Cancel();
                timer.Stop();
                try
                {
                    await watch;
                }
                catch (OperationCanceledException)
                {
                }
                invitationDialogOpen = false;
                EndLobbyAction();
            }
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

    private async Task StartLobby()
    {
        if (lobbyStarted || !IsVisible)
        {
            return;
        }
        lobbyStarted = true;
        GameSurface.IsEnabled = true;
        RequiredUpdateOverlay.IsVisible = false;
        string? pairGameId = DevelopmentWindow.PairGameId;
        bool paired = pairGameId != null && await OpenSessionGame(pairGameId);
        if (paired && GameHost.Content is GameView gameView)
        {
            gameView.StartPairedDevelopmentPlay();
            invitationTimer.Start();
            return;
        }
        if (!visualQa)
        {
            CheckGameUpdateAsync();
            await PrepareInstalledAccount();
        }
        await LoadLocalProfile();
        if (!GameHost.IsVisible)
        {
            await RefreshDirectory();
        }
        if (!visualQa)
        {
            invitationTimer.Start();
        }
        if (Environment.GetCommandLineArgs().Contains("--game"))
        {
            await ShowGame();
        }
    }

    private async Task ShowOutgoingInvitation(HumanInvitation invitation, string opponentName)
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
        if (invitationDialogOpen || outgoingInvitation.Pending?.InvitationId != scope.context.invitation.Id)
        {
            return;
        }
        invitationDialogOpen = true;
        scope.terminalStatus = null;
        scope.dialog = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        scope.progress = new ProgressBar
        {
            FlowDirection = hebrew ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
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
                await ShowEmbeddedDialog(content, 520, scope.dialog, scope.CancelFromEscape);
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
                if (!outgoingInvitation.HasOutstanding)
                {
                    pendingInvitationCreation = null;
                }
                EndLobbyAction();
            }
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
            await OpenTrackedInvitation();
        }
        finally
        {
            scope.stop?.Dispose();
        }
    }
}
