/*
 * Runs visual QA passes over rendered buttons, checks for game updates in the background and at
 * startup, and shows a themed clock-choice dialog inside the main window. The background check
 * stores the latest release in gameUpdate and drives the installer link. The startup check either
 * starts the lobby or stages a required update and shuts the app down, and it leaves a retry view
 * when neither happens. ChooseClock builds its controls and hands them to ShowEmbeddedDialog,
 * which keeps them on screen until one TaskCompletionSource completes. The clockDialogOpen and
 * embeddedDialogEscape fields keep a second dialog from opening over the first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evvilio.Game;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private async Task CheckButtons(string screen, Control parent)
    {
        // Visibility and bounds are read after this 80 ms wait, so any layout that runs during the
        // wait is reflected in the button list.
        await Task.Delay(80);
        // ToggleButton derives from Button, so OfType keeps it. The exact-type test then drops
        // every other Button subclass.
        var buttons = parent.GetVisualDescendants().OfType<Button>()
            .Where(button => button.GetType() == typeof(Button) || button.GetType() == typeof(ToggleButton))
            .Where(button => button.IsEffectivelyVisible && button.Bounds.Width > 0 && button.Bounds.Height > 0)
            .ToArray();
        Check(buttons.Length != 0, $"No buttons rendered in {screen}.");
        await CaptureQa(screen + "-normal");

        foreach (var button in buttons)
        {
            // Single throws unless the button template holds exactly one part with each of these
            // names, so a button with a different template fails the pass.
            var surface = button.GetVisualDescendants().OfType<Border>()
                .Single(part => part.Name == "ActionSurface");
            var presenter = button.GetVisualDescendants().OfType<ContentPresenter>()
                .First(part => part.Name == "PART_ContentPresenter");
            var feedback = button.GetVisualDescendants().OfType<Border>()
                .Single(part => part.Name == "ActionFeedback");
            var background = surface.Background;
            var borders = surface.BorderThickness;
            var textBrush = presenter.Foreground;
            SetQaHover(button, true);
            // Reference equality on the brushes means hover must keep the very same brush objects,
            // not only equal colors.
            Check(ReferenceEquals(surface.Background, background) &&
                  ReferenceEquals(presenter.Foreground, textBrush) &&
                  surface.BorderThickness == borders,
                  $"Hover changed the text or added a border in {screen}.");
            // An enabled button must show a feedback background on hover. A disabled one must dim
            // its content below full opacity and show no feedback.
            Check(button.IsEffectivelyEnabled
                    ? feedback.Background != null
                    : presenter.Opacity < 1 && feedback.Background == null,
                  $"Hover or disabled feedback failed in {screen}.");
        }
        await CaptureQa(screen + "-hover");

        // All buttons are pressed together so that one capture shows every pressed state. The
        // color is then checked on enabled buttons only.
        foreach (var button in buttons)
            ((IPseudoClasses)button.Classes).Set(":pressed", true);
        await CaptureQa(screen + "-pressed");
        const string expectedPressedColor = "#30000000";
        foreach (var button in buttons)
        {
            var feedback = button.GetVisualDescendants().OfType<Border>()
                .Single(part => part.Name == "ActionFeedback");
            if (button.IsEffectivelyEnabled)
                Check(feedback.Background is ISolidColorBrush
                    {
                        Color: var color
                    } && color == Color.Parse(expectedPressedColor),
                        $"Pressed feedback failed in {screen}.");
            ((IPseudoClasses)button.Classes).Set(":pressed", false);
            SetQaHover(button, false);
        }
        // Each button adds one line to the TSV, holding the screen name, a tab and the button's
        // ToString text.
        File.AppendAllLines(Path.Combine(qaFolder, "button-states.tsv"),
            buttons.Select(button => screen + "\t" + button));
    }

    private async Task CheckGameUpdateAsync()
    {
        if (DevelopmentWindow.IsActive) return;
        // The next check time is set before the network await, so it counts from when this check
        // started.
        nextUpdateCheck = DateTimeOffset.UtcNow.AddMinutes(1);
        var last = await UpdateService.CheckAsync(lobbyNetwork.Token);
        // A result that arrives while an update is being applied, or while the window is hidden or
        // away, is dropped and the current link stays as it is.
        if (applyingUpdate || !IsVisible || AwayOverlay.IsVisible) return;
        gameUpdate = last;
        UpdateInstallerLabel();
        InstallerUpdateLink.IsVisible = gameUpdate != null;
    }

    private async Task CheckStartupUpdateAsync(bool retry)
    {
        // The flag stops overlapping runs, and no check runs once the lobby has started. The
        // finally block clears the flag again.
        if (checkingStartupUpdate || lobbyStarted) return;
        checkingStartupUpdate = true;
        GameSurface.IsEnabled = false;
        RequiredUpdateOverlay.IsVisible = RequiredUpdateProgress.IsVisible = true;
        RequiredUpdateRetry.IsVisible = false;
        RequiredUpdateText.Text = T("Evvilio נטען עכשיו...", "Evvilio is loading...");
        var restarting = false;
        try
        {
            try
            {
                try
                {
                    // If this call throws, startupMinimum keeps its earlier value, which may be
                    // null. In that case the lobby starts below.
                    startupMinimum = await UpdateService.MinimumVersionAsync();
                }
                catch (Exception exc)
                {
                    UpdateService.Log(exc);
                }

                // Returning here still runs the finally block, but IsVisible is false there, so no
                // failure text is shown.
                if (!IsVisible) return;
                var required = startupMinimum;
                if (required == null || !UpdateService.RequiresUpdate(required))
                {
                    UpdateService.LastForcedAttempt();
                    await StartLobbyAsync();
                    return;
                }

                RequiredUpdateText.Text = T("עדכון תוכנה…", "Updating software…");
                var release = await UpdateService.CheckAsync();
                // A restart needs both the CanForceUpdate decision and a classic desktop lifetime
                // to shut down. Without either, the code falls through to the failure view.
                if (UpdateService.CanForceUpdate(release, required, UpdateService.LastForcedAttempt(), retry) &&
                    Avalonia.Application.Current?.ApplicationLifetime is
                        IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    restarting = await UpdateService.StageAndRestartAsync(release!,
                        () => IsVisible, true);
                    if (restarting)
                        lifetime.Shutdown();
                }
            }
            catch (Exception exc)
            {
                UpdateService.Log(exc);
            }
        }
        finally
        {
            checkingStartupUpdate = false;
            // Any exit that neither starts the lobby nor restarts the app leaves the overlay up
            // with GameSurface disabled and offers Retry. Caught exceptions end up here too.
            if (!lobbyStarted && !restarting && IsVisible)
            {
                RequiredUpdateText.Text = T("עדכון הגרסה נכשל. נסו שוב.", "Software update failed. Try again.");
                RequiredUpdateProgress.IsVisible = false;
                RequiredUpdateRetry.Content = WhiteLabel(T("נסה שוב", "Retry"));
                RequiredUpdateRetry.IsVisible = true;
            }
        }
    }

    // One themed dialog for a clock choice. Every user action completes
    // a single TaskCompletionSource; an escape callback closes the overlay while answering null.
    private async Task<(int Target, string Pace)?> ChooseClock(string confirmLabel, int target,
        bool chooseTarget = false, bool publishingSeries = false, bool allowSingle = false)
    {
        // The dialog refuses to open over another dialog, over a blocked account, or while the
        // game or away overlay shows. Callers then get null, as they would after Cancel.
        if (clockDialogOpen || embeddedDialogEscape != null || accountBlocked || GameHost.IsVisible || AwayOverlay.IsVisible)
            return null;
        var title = publishingSeries ? confirmLabel : T("משך וקצב המשחק", "Game length and pace");
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var paces = new[] { "fast", "normal", "relaxed" };
        var targets = allowSingle ? new[] { 1, 3, 5, 7 } : new[] { 3, 5, 7 };
        var pace = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = paces.Select(value => DialogChoice(ClockLabel(value))).ToArray(),
            SelectedIndex = 1
        };
        var points = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = targets.Select(value => DialogChoice(allowSingle && value == 1 ? T("משחק בודד", "Single game")
                : value + (rightToLeft ? " סיבובים" : " games"))).ToArray(),
            SelectedIndex = allowSingle ? 0 : target == 3 ? 0 : target == 7 ? 2 : 1
        };
        var paceChoices = ClockChoices(pace);
        var pointChoices = ClockChoices(points);
        foreach (var combo in new[] { pace, points })
        {
            combo.Background = new SolidColorBrush(Color.Parse("#173A31"));
            combo.Foreground = Brushes.White;
            combo.BorderBrush = new SolidColorBrush(Color.Parse("#C89545"));
            combo.MinHeight = 42;
            // The cast holds because every item in both lists was built by DialogChoice.
            foreach (ComboBoxItem item in combo.ItemsSource!) item.Foreground = Brushes.White;
        }

        var ok = new Button { Content = WhiteLabel(confirmLabel) };
        ok.Classes.Add("primaryAction");
        var cancel = new Button { Content = T("ביטול", "Cancel") };
        cancel.Classes.Add("dismissAction");
        ok.Background = new SolidColorBrush(Color.Parse("#B63526"));
        ok.Height = cancel.Height = 44;
        ok.Margin = cancel.Margin = new Thickness(0);
        ok.Padding = cancel.Padding = new Thickness(12, 0);
        ok.FontWeight = FontWeight.Bold;
        (int Target, string Pace)? answer = null;
        // When chooseTarget is false, the caller's target is returned unchanged. For example,
        // target 7 with the relaxed pace answers (7, "relaxed").
        ok.Click += (_, _) => { answer = (chooseTarget ? targets[points.SelectedIndex] : target,
            paces[pace.SelectedIndex]); closed.TrySetResult(); };
        // Cancel and the escape callback both complete the task without setting answer, so the
        // caller receives null.
        cancel.Click += (_, _) => closed.TrySetResult();
        var content = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Brushes.Wheat,
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center
        });
        if (chooseTarget)
        {
            content.Children.Add(WhiteLabel(allowSingle ? T("סוג משחק", "Game type") : T("יעד נקודות", "Point target")));
            content.Children.Add(pointChoices);
        }
        content.Children.Add(WhiteLabel(T("משך וקצב המשחק", "Game length and pace")));
        content.Children.Add(paceChoices);
        content.Children.Add(new WrapPanel { ItemSpacing = 8, Children = { ok, cancel } });
        clockDialogOpen = true;
        try
        {
            // A series publish gets a 470-wide sheet, and every other use gets 400.
            await ShowEmbeddedDialog(content, publishingSeries ? 470 : 400, closed,
                () => closed.TrySetResult());
        }
        finally { clockDialogOpen = false; }
        return answer;
    }

    private static ComboBoxItem DialogChoice(string text) => new() { Content = text };

    /// <summary>
    /// Shows content as a sheet over the whole window until closed completes. The sheet is the last
    /// child of the root panel; its transparent background takes the clicks without dimming the
    /// lobby, and Escape runs the escape callback while it is shown.
    /// </summary>
    private async Task ShowEmbeddedDialog(Control content, double width, TaskCompletionSource closed, Action escape)
    {
        // The cast assumes the window content is a Panel, and it throws if it is not.
        var root = (Panel)Content!;
        var sheet = new Border
        {
            Background = Brushes.Transparent,
            Child = new Border
            {
                Child = content,
                MaxWidth = width,
                Background = new SolidColorBrush(Color.Parse("#102E39")),
                BorderBrush = new SolidColorBrush(Color.Parse("#C89545")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        root.Children.Add(sheet);
        embeddedDialogEscape = escape;
        try
        {
            await closed.Task;
        }
        finally
        {
            // The finally block removes the sheet even if the await faults.
            root.Children.Remove(sheet);
            // The escape callback is cleared only when it is still this dialog's own, so a
            // callback set later by another dialog is kept.
            if (embeddedDialogEscape == escape) embeddedDialogEscape = null;
        }
    }

    /// <summary>
    /// After the away screen the update link is checked at once instead of at the next minute.
    /// </summary>
    private Task ScheduleGameUpdateCheckAsync() =>
        CanApplyUpdate ? CheckGameUpdateAsync() : Task.CompletedTask;
}
