/*
 * Keeps the window's normal bounds on disk and runs the lobby's list of open series: publishing,
 * cancelling, joining and refreshing it over the lobby HTTP client. Writes and refreshes each
 * snapshot accountGeneration before awaiting and drop their results if it changed meanwhile.
 * Separate in-flight flags keep one write and one refresh running at a time. A refresh sends the
 * stored ETag only when it was captured under the current generation, and RenderOpenSeries
 * rebuilds every row from openSeries. ClearOpenSeries resets the rows and the revision, so the
 * next refresh fetches the full list.
 */
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
        static readonly string LanguageFile = Path.Combine(ClientPaths.DataDirectory, "language.txt");
        static readonly string LastOpponentFile = Path.Combine(ClientPaths.DataDirectory, "last-opponent.txt");
        /// <summary>
        /// The hex strings are parsed into brushes once, during static initialization.
        /// </summary>
        static readonly IBrush[] RowStripes = new[] { "#174432", "#1D503A", "#28333A", "#303C43" }.Select(hex => (IBrush)new SolidColorBrush(Color.Parse(hex))).ToArray();
        static readonly Version MessageClientVersion = Version.Parse(typeof(MainWindow).Assembly.GetName().Version!.ToString(3));
        /// <summary>
        /// Keys are compared ordinally, so lookups are case-sensitive.
        /// </summary>
        static readonly Dictionary<string, Bitmap> MessageArtwork = new(StringComparer.Ordinal);
        static readonly string WindowFile = Path.Combine(ClientPaths.DataDirectory, "window.json");

    /// <summary>
    /// Clamps origin into [start, end] and caps the step at half the larger free side, with a floor
    /// of half the desired step. Example: origin 100, range 0–1000, desired 40 gives room 900/100,
    /// maximum 450, minimum 20, so the result is +40. With range 0–30, origin 25, work length 100
    /// and desired 40, the maximum of 12 is below 20, and 25 is under the midpoint of 50, so the
    /// result is +20.
    /// </summary>
    static int CascadeStep(int origin, int start, int end, int workLength, int desiredStep) {
        var anchor = Math.Clamp(origin, start, end);
        var roomAfter = end - anchor;
        var roomBefore = anchor - start;
        var maximum = Math.Max(roomAfter, roomBefore) / 2;
        var minimum = Math.Max(1, desiredStep / 2);
        if (maximum < minimum) return origin >= start + workLength / 2 ? -minimum : minimum;
        return (roomAfter >= roomBefore ? 1 : -1) * Math.Min(desiredStep, maximum);
    }

    /// <summary>
    /// Records bounds only in the Normal state with a positive size, so maximizing or minimizing
    /// never overwrites the last normal bounds.
    /// </summary>
    void CaptureNormalPlacement() {
        if (WindowState == WindowState.Normal && ClientSize.Width > 0 && ClientSize.Height > 0)
            normalPlacement = new(Position.X, Position.Y, ClientSize.Width, ClientSize.Height, 0);
    }
    void SaveWindowPlacement() {
        if (!savePlacement) return;
        CaptureNormalPlacement();
        if (normalPlacement is not { } placement) return;
        try {
            Directory.CreateDirectory(ClientPaths.DataDirectory);
            // The saved state comes from wasMaximized rather than the current WindowState.
            var state = wasMaximized ? (int)WindowState.Maximized : (int)WindowState.Normal;
            // The placement is written as a copy with only State replaced.
            File.WriteAllText(WindowFile, JsonSerializer.Serialize(placement with { State = state }));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    void RefreshSeriesLabels() {
        AddSeriesButton.Content = WhiteLabel(T("הוספת סדרה", "Add a series"));
        RenderOpenSeries();
    }
    static TextBlock QuickPlayCaption(string text) => new() {
        Text = text,
        Foreground = Brushes.White,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center
    };

    async void AddSeries_Click(object? sender, RoutedEventArgs e) {
        // Publishing is refused while the account is blocked, while another write or lobby action
        // is running, or while the user already hosts a listed series.
        if (accountBlocked || seriesWriteInFlight || lobbyActionInFlight || openSeries.Any(row => row.HostId == localUserId)) return;
        (int points, string pace)? choice = await ChooseClock(T("פרסום סדרה", "Publish series"), 5, chooseTarget: true, publishingSeries: true);
        // A null choice means the dialog produced no selection, so nothing is sent.
        if (choice is { } selected) await WriteSeries(HttpMethod.Post, "api/invitations/series", new { points = selected.points, pace = selected.pace });
    }

    async Task WriteSeries(HttpMethod method, string path, object? input = null) {
        if (accountBlocked || seriesWriteInFlight) return;
        var generation = accountGeneration;
        seriesWriteInFlight = true;
        try {
            using var request = InvitationRequest(method, path, input);
            using var response = await lobbyHttp.SendAsync(request);
            // The account changed during the await, so the response is ignored and no error is
            // shown.
            if (generation != accountGeneration) return;
            if (response.IsSuccessStatusCode) {
                SeriesActionError.IsVisible = false;
                await RefreshOpenSeries();
            } else ShowSeriesError();
        } catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) {
            // Network failures and cancellations show the error only if the same account is still
            // active.
            if (generation == accountGeneration) ShowSeriesError();
        } finally { seriesWriteInFlight = false; }
    }

    void ShowSeriesError() {
        SeriesActionError.Text = T("הפעולה לא הושלמה. אפשר לנסות שוב.", "The action could not be completed. Try again.");
        SeriesActionError.IsVisible = true;
    }

    async Task RefreshOpenSeries() {
        // Refreshing is skipped unless the match tab is visible, the away overlay is hidden and no
        // refresh is already running.
        if (visualQa || accountBlocked || AwayOverlay.IsVisible || !MatchTabContent.IsVisible || seriesRefreshInFlight) return;
        var generation = accountGeneration;
        seriesRefreshInFlight = true;
        try {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/invitations/series?revision=1");
            // The ETag is reused only when it was captured under the current generation.
            if (seriesRevision.generation == generation && seriesRevision.tag is { } tag) request.Headers.TryAddWithoutValidation("If-None-Match", tag);
            using var response = await lobbyHttp.SendAsync(request, lobbyNetwork.Token);
            // A non-2xx status, including 304 Not Modified, keeps the current rows and tag
            // unchanged.
            if (!response.IsSuccessStatusCode) return;
            var rows = await response.Content.ReadFromJsonAsync<OpenSeriesRow[]>();
            if (rows is null || generation != accountGeneration) return;
            // The tag is stored only after the body deserialized for the same account.
            seriesRevision = (generation, response.Headers.ETag?.ToString());
            // Identical rows skip the rebuild, so the UI is not churned on every poll.
            if (rows.AsSpan().SequenceEqual(openSeries)) return;
            openSeries = rows;
            RenderOpenSeries();
        } catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException) { }
        finally { seriesRefreshInFlight = false; }
    }

    void RenderOpenSeries() {
        // The add button stays disabled while the user hosts a series.
        AddSeriesButton.IsEnabled = !openSeries.Any(row => row.HostId == localUserId);
        OpenSeriesRows.Children.Clear();
        if (openSeries.Length == 0) return;
        foreach (var row in openSeries) {
            var own = row.HostId == localUserId;
            // The user's own row offers Cancel and stays enabled, while other rows are enabled
            // only when Available.
            var action = new Button {
                Content = WhiteLabel(own ? T("בטל", "Cancel") : row.Available ? T("שחק", "Play") : T("לא זמין", "Unavailable")),
                IsEnabled = own || row.Available,
                Margin = new(6, 4),
                Classes = { "rowAction", "available" }
            };
            // Each handler captures its own row and own value.
            action.Click += async (_, _) => { if (own) await WriteSeries(HttpMethod.Delete, $"api/invitations/series/{row.Id}"); else await JoinOpenSeries(row); };
            var line = new Grid {
                ColumnDefinitions = new("2.2*,1.8*,1.15*,1.25*,1*,1.25*"),
                Background = new SolidColorBrush(Color.Parse("#23463A")),
                MinHeight = 42
            };
            AddIdentity(line, row.HostName, 0);
            AddCell(line, "—", 1);
            // The rating is looked up among match entries by bot id, and "—" is shown when none
            // matches.
            var hostEntry = match.FirstOrDefault(entry => entry.Bot.Id == row.HostId);
            AddCell(line, hostEntry?.Rating.ToString() ?? "—", 2);
            AddCell(line, $"{T($"{row.TargetPoints} נקודות", $"{row.TargetPoints} points")} · {ClockLabel(row.Pace)}", 3);
            AddCell(line, "0", 4);
            action.SetValue(Grid.ColumnProperty, 5);
            line.Children.Add(action);
            OpenSeriesRows.Children.Add(line);
        }
    }

    async Task JoinOpenSeries(OpenSeriesRow row) {
        // EndLobbyAction runs only when BeginLobbyAction succeeded, because the early return
        // happens before the try.
        if (!BeginLobbyAction("joining-series")) return;
        try {
            SeriesActionError.IsVisible = false;
            BeginOutgoingInvitation($"api/invitations/series/{row.Id}/join", new { }, row.HostName, row.TargetPoints, row.HostId);
            await SendPendingInvitation();
        } finally { EndLobbyAction(); }
    }

    void ClearOpenSeries() {
        openSeries = [];
        // Generation -1 never matches a real generation, so the next refresh sends no
        // If-None-Match.
        seriesRevision = (-1, null);
        AddSeriesButton.IsEnabled = true;
        OpenSeriesRows.Children.Clear();
        SeriesActionError.IsVisible = false;
    }
}
