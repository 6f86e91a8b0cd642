/*
 * Polls the server for lobby messages, shows them as paged overlays built from a small XML markup,
 * runs their button actions, drives the required-update path, and sizes and places the window at
 * startup. CheckMessagesAsync runs on invitationTimer ticks and stores a reply in lobbyMessage and
 * lobbyMessagePage. It then calls RenderLobbyMessage, which turns page markup into controls
 * through LobbyMarkup and wires the buttons to RunLobbyMessageAction. The flags messageRequest,
 * messageAction and applyingUpdate stop overlapping polls, actions and updates, and
 * ReferenceEquals checks on lobbyMessage drop results for a message that was replaced meanwhile.
 * Window placement reads a saved JSON placement, fits it to a screen, and cascades later instances
 * from the first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using System.Xml;
using System.Xml.Linq;
using System.ComponentModel;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// True only while the lobby itself is on screen with no game, overlay, dialog, blocked account
    /// or pending lobby action over it. Polling, rendering, button clicks, keyboard dismissal and
    /// update attempts all check it, so a message waits instead of stacking on another view.
    /// </summary>
    private bool CanShowLobbyMessage => IsVisible && LobbyRoot.IsVisible && !GameHost.IsVisible &&
        !AwayOverlay.IsVisible && !accountBlocked && !invitationDialogOpen && !lobbyActionInFlight &&
        !AccountOverlay.IsVisible && !ExitOverlay.IsVisible && !RequiredUpdateOverlay.IsVisible;

    /// <summary>
    /// Play counts as blocked when the update service says the recorded minimum game version needs
    /// an update, or when the current message is itself a required-update or block-play message.
    /// While blocked, the overlay refuses to close.
    /// </summary>
    private bool LobbyVersionBlocked => UpdateService.RequiresUpdate(lobbyGameMinimum) ||
        lobbyMessage?.Mode is "required-update" or "block-play";

    /// <summary>
    /// GET polls and POSTed results both use this address, with the locale and client version in
    /// the query string.
    /// </summary>
    private Uri MessageEndpoint(string locale) => new(new Uri(WebBase), $"/api/device/lobby-messages?lang={locale}&version={MessageClientVersion}");

    /// <summary>
    /// Ties the shared HTTP client's lifetime to the window and hooks polling onto the invitation
    /// timer, so messages are checked on its ticks rather than on a timer of their own.
    /// </summary>
    private void InitializeLobbyMessages()
    {
        Closed += (_, _) => messageHttp.Dispose();
        // The task is discarded; CheckMessagesAsync catches and logs its own errors, and its
        // guards make most ticks return at once.
        invitationTimer.Tick += (_, _) => _ = CheckMessagesAsync();
    }

    private async Task CheckMessagesAsync(bool force = false)
    {
        // A 426 response pins the next check to the maximum time, so polling stops until something
        // resets it, and turns the view into a synthetic required-update message. When the server
        // names the automatic method, the message is marked for an automatic update.
        // One request at a time, so a reply can be matched to the message shown when it was sent.
        if (CanShowLobbyMessage && !messageRequest && (force || DateTimeOffset.UtcNow >= nextMessageCheck))
            try
            {
                // Set before the await so a tick arriving during the request skips the poll; the
                // finally clears it on every path.
                messageRequest = true;
                // Snapshot of the message on screen at send time, compared by reference once the
                // reply is in.
                var shown = lobbyMessage;
                using var response = await messageHttp.GetAsync(MessageEndpoint(languageCode));
                // A message answered or replaced while this request was out is not shown again from
                // its stale reply.
                if (!ReferenceEquals(shown, lobbyMessage)) return;
                if ((int)response.StatusCode == 426)
                {
                    nextMessageCheck = DateTimeOffset.MaxValue;
                    // Keeps the previous minimum when the header is missing or is not a version.
                    lobbyGameMinimum = Version.TryParse(response.Headers.TryGetValues("x-evvilio-min-version", out var values) ? values.FirstOrDefault() : null, out var minimum) ? minimum : lobbyGameMinimum;
                    var automaticApply = response.Headers.TryGetValues("x-evvilio-update-method", out var methods) && methods.Any(method => string.Equals(method, "automatic", StringComparison.Ordinal));
                    // The synthetic message has empty page and button dictionaries, so
                    // RenderLobbyMessage finds no buttons and, because the version is now blocked,
                    // falls back to the built-in out-of-date text and an Update now button.
                    lobbyMessage = new LobbyMessage("required-update", 0, "required-update", lobbyGameMinimum?.ToString() ?? string.Empty, "required", automaticApply, new Dictionary<string, string>(), new Dictionary<string, MessageButton[]>());
                    lobbyMessagePage = null;
                    RenderLobbyMessage();
                    return;
                }
                if (response.StatusCode == HttpStatusCode.NoContent) nextMessageCheck = DateTimeOffset.UtcNow.AddHours(55 + Random.Shared.Next(-300, 301));
                else if (response.IsSuccessStatusCode)
                {
                    // A body that is not valid JSON throws into the outer catch, which only logs.
                    var message = JsonSerializer.Deserialize<LobbyMessage>(await response.Content.ReadAsStreamAsync());
                    // Accepted only if it has a page, differs from the current message in id or
                    // revision, and fits its mode: a required-update or block-play message needs
                    // no minimum or one above this client's version; otherwise only notice passes.
                    // Example: minimum 2.1 on client 2.0 is shown; minimum 2.0 on client 2.0 is
                    // ignored. An unparseable minimum throws and is logged.
                    if (message is not null && message.Pages.Count > 0 && (lobbyMessage?.Id != message.Id || lobbyMessage.Revision != message.Revision) && (message.Mode is "required-update" or "block-play" ? string.IsNullOrEmpty(message.MinimumVersion) || Version.Parse(message.MinimumVersion) > MessageClientVersion : message.Mode == "notice"))
                    {
                        lobbyMessage = message;
                        // Falls back to the first page key when the named start page is missing.
                        lobbyMessagePage = message.Pages.ContainsKey(message.Start) ? message.Start : message.Pages.Keys.First();
                        lobbyMessageHistory.Clear();
                        messageAutomaticAttempt = message.Mode == "required-update";
                        // The recorded minimum only rises: a message naming 1.5 after 2.0 was
                        // recorded leaves 2.0 in place.
                        lobbyGameMinimum = Version.TryParse(message.MinimumVersion, out var minimum) && (lobbyGameMinimum is null || minimum > lobbyGameMinimum) ? minimum : lobbyGameMinimum;
                        // A required update takes precedence over other overlays. They are hidden
                        // and the lobby is re-enabled, so CanShowLobbyMessage becomes true and the
                        // render below can show the message.
                        if (lobbyMessage.Mode == "required-update") { RequiredUpdateOverlay.IsVisible = false; ExitOverlay.IsVisible = false; AwayOverlay.IsVisible = false; AccountOverlay.IsVisible = false; LobbyRoot.Opacity = 1; LobbyRoot.IsEnabled = true; }
                        RenderLobbyMessage();
                        // Starts an automatic update in the background only when the message asks
                        // for it and the update service allows a forced update for this minimum.
                        // Here retry is false, unlike the button paths, which pass true.
                        if (lobbyMessage?.Mode == "required-update" && lobbyMessage.AutoUpdate && UpdateService.CanForceUpdate(await UpdateService.CheckAsync(CancellationToken.None), lobbyGameMinimum, UpdateService.LastForcedAttempt(), false)) _ = ApplyLobbyMessageUpdate(false);
                    }
                }
        } catch (Exception error) { UpdateService.Log($"message {error.GetType().Name}"); } finally { messageRequest = false; }
    }

    private void RefreshLobbyMessageLanguage()
    {
        // Makes the next tick poll at once, so a message is fetched in the new language.
        nextMessageCheck = DateTimeOffset.MinValue;
        // With no message stored, the overlay can only be showing the built-in out-of-date text or
        // update status, so it is redrawn here to switch its T() texts.
        if (LobbyMessageOverlay.IsVisible && lobbyMessage is null) RenderLobbyMessage();
    }

    private void CloseLobbyMessage()
    {
        // Required-update and version-blocked states are not closed here.
        if (lobbyMessage?.Mode == "required-update")
            return;
        if (LobbyVersionBlocked) return;
        // Closing also drops a failed-update state, so the next render shows a message instead of
        // the retry view.
        messageUpdateFailed = false;
        LobbyMessageOverlay.IsVisible = false;
        LobbyRoot.IsEnabled = true;
        LobbyMessageContent.Children.Clear();
        LobbyMessageButtons.Children.Clear();
    }

    /// <summary>
    /// Resets all message state and schedules an immediate poll. lobbyMessage and lobbyGameMinimum
    /// are cleared before CloseLobbyMessage, because it refuses to close while they mark the lobby
    /// as blocked.
    /// </summary>
    private void ClearLobbyMessages()
    {
        lobbyMessage = null;
        messageUpdateFailed = false;
        lobbyGameMinimum = null;
        lobbyMessagePage = null;
        lobbyMessageHistory.Clear();
        messageAutomaticAttempt = false;
        nextMessageCheck = DateTimeOffset.MinValue;
        CloseLobbyMessage();
    }

    /// <summary>
    /// Keyboard dismissal acts like clicking a back button when one of the shown buttons returns to
    /// the previous page, otherwise a close button. Nothing happens while blocked or busy, or when
    /// the page has neither.
    /// </summary>
    private async Task DismissLobbyMessageFromKeyboard()
    {
        if (LobbyVersionBlocked || messageAction || !CanShowLobbyMessage || lobbyMessage is not { } message || lobbyMessagePage is not { } page || !message.Buttons.TryGetValue(page, out var buttons))
            return;
        // Only the first four buttons are rendered, so only those are considered.
        var renderedButtons = buttons.Take(4).ToArray();
        var backAction = renderedButtons.FirstOrDefault(button => IsLobbyMessageBackAction(button));
        var closeAction = renderedButtons.FirstOrDefault(button => button.Action == "close");
        if ((backAction ?? closeAction) is { } action)
            await RunLobbyMessageAction(message, action);
    }

    /// <summary>
    /// A show button counts as back when it targets the page on top of the history stack; such
    /// buttons pop the history instead of pushing and are styled as dismissal.
    /// </summary>
    private bool IsLobbyMessageBackAction(MessageButton button) =>
        button.Action == "show" && lobbyMessageHistory.TryPeek(out var previous) && button.Value == previous;

    private void RenderLobbyMessage()
    {
        // Skipped while an action or update runs, so the update status view is not overwritten.
        if (!CanShowLobbyMessage || messageAction) return;
        // After a failed update, the retry view replaces any message until CloseLobbyMessage
        // clears the flag.
        if (messageUpdateFailed) { RenderUpdateAttempt(true); return; }
        // Blocking states tint the lobby behind the overlay; notices leave it visible through a
        // transparent background.
        LobbyMessageOverlay.Background = LobbyVersionBlocked || lobbyMessage?.Mode == "required-update"
            ? new SolidColorBrush(Color.Parse("#B8000000"))
            : Brushes.Transparent;
        LobbyMessageStatus.IsVisible = false;
        LobbyMessageContent.Children.Clear();
        LobbyMessageButtons.Children.Clear();
        // A page needs both markup and a button list; a page missing either gets no buttons and
        // falls into the empty-buttons handling below.
        if (lobbyMessage is { } message && lobbyMessagePage is { } page && message.Pages.TryGetValue(page, out var markup) && message.Buttons.TryGetValue(page, out var buttons))
            try
            {
                foreach (var control in LobbyMarkup(markup)) LobbyMessageContent.Children.Add(control);
                foreach (var item in buttons.Take(4))
                    LobbyMessageButtons.Children.Add(LobbyMessageActionButton(item.Label, item.Primary,
                        () => RunLobbyMessageAction(message, item), IsLobbyMessageBackAction(item) ? "close" : item.Action));
            }
            catch (Exception error) when (error is XmlException or InvalidOperationException or ArgumentException)
            {
                // Bad markup closes a normal message. A blocking one keeps the overlay and drops
                // to the built-in update text, since no buttons remain.
                if (!LobbyVersionBlocked)
                {
                    CloseLobbyMessage();
                    return;
                }
                LobbyMessageContent.Children.Clear();
                LobbyMessageButtons.Children.Clear();
            }
        // With no buttons the user would have no control, so unless the version is blocked the
        // message is closed instead of shown.
        if (LobbyMessageButtons.Children.Count == 0)
        {
            if (!LobbyVersionBlocked)
            {
                CloseLobbyMessage();
                return;
            }
            LobbyMessageContent.Children.Add(new TextBlock { Text = T("הגרסה שלך ישנה. יש לעדכן כדי להמשיך לשחק.", "Your version is out of date. Update to keep playing."), Foreground = Brushes.White, FontSize = 21, TextWrapping = TextWrapping.Wrap });
            LobbyMessageButtons.Children.Add(LobbyMessageActionButton(T("עדכן עכשיו", "Update now"), true, () => ApplyLobbyMessageUpdate(true)));
        }
        LobbyMessageOverlay.IsVisible = true;
        // A required update leaves the lobby enabled, since its rival overlays were hidden when it
        // arrived; everything else disables the lobby underneath.
        if (lobbyMessage?.Mode != "required-update") LobbyRoot.IsEnabled = false;
        // Focus goes to the first button so keyboard input lands in the overlay.
        if (LobbyMessageButtons.Children.FirstOrDefault() is Button first) first.Focus();
    }

    /// <summary>
    /// The action string only picks a style class; the behaviour comes from run. Back buttons are
    /// passed as close so they look like dismissal.
    /// </summary>
    private Button LobbyMessageActionButton(string label, bool primary, Func<Task> run, string? action = null)
    {
        var button = new Button { Content = label, Margin = new Thickness(0), MinHeight = 38 };
        button.Classes.Add(action switch
        {
            "close" => "dismissAction",
            "url" or "show" => "detailsAction",
            "reply" => "continueAction",
            _ => primary ? "primaryAction" : "friendSecondary",
        });
        // Clicks are ignored while another action runs or the overlay could not be shown, which
        // also blocks double submits.
        button.Click += async (_, _) => { if (!messageAction && CanShowLobbyMessage) await run(); };
        return button;
    }

    private async Task RunLobbyMessageAction(LobbyMessage message, MessageButton item)
    {
        // Buttons capture the message they were built for, so a click on a stale one does nothing.
        if (!ReferenceEquals(lobbyMessage, message)) return;
        // Show only moves to a page that exists. A back button pops the history, any other page
        // change pushes the current page, and choosing the current page leaves the history
        // unchanged.
        if (item.Action == "show" && item.Value is { } page && message.Pages.ContainsKey(page))
        {
            if (IsLobbyMessageBackAction(item)) lobbyMessageHistory.Pop();
            else if (lobbyMessagePage is { } current && page != current) lobbyMessageHistory.Push(current);
            lobbyMessagePage = page;
            RenderLobbyMessage();
        }
        else if (item.Action == "url" && Uri.TryCreate(item.Value, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps && url.UserInfo.Length == 0)
        {
            // Only absolute https links without user info are opened, through the shell's default
            // handler; the process handle is disposed at once, and a start failure shows the error
            // line instead of throwing.
            try { using var process = Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception) { ShowLobbyMessageError(); }
        }
        else if (item.Action == "update")
            await ApplyLobbyMessageUpdate(true);
        else if ((item.Action is "close" or "reply") && message.Mode == "notice")
        {
            // Held across the POST so buttons, keyboard dismissal and rendering pause until the
            // answer is known.
            messageAction = true;
            try
            {
                // Posts the message id, revision and chosen button id to the same endpoint.
                using var response = await messageHttp.PostAsJsonAsync(MessageEndpoint(languageCode), new PostedMessageResult(message.Id, message.Revision, item.Id));
                // If another message arrived during the POST, that one is left on screen.
                if (!ReferenceEquals(lobbyMessage, message)) return;
                // 409 Conflict is handled like success; other failures keep the message open and
                // show the error line.
                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Conflict)
                {
                    ShowLobbyMessageError();
                    return;
                }
                lobbyMessage = null;
                lobbyMessagePage = null;
                lobbyMessageHistory.Clear();
                CloseLobbyMessage();
                // Cleared after closing so the next tick polls at once for any following message.
                nextMessageCheck = DateTimeOffset.MinValue;
            }
            catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { ShowLobbyMessageError(); }
            finally { messageAction = false; }
        }
    }

    private void ShowLobbyMessageError()
    {
        LobbyMessageStatus.Text = T("הפעולה לא הושלמה. אפשר לנסות שוב.", "The action could not be completed. Try again.");
        LobbyMessageStatus.IsVisible = true;
    }

    /// <summary>
    /// Shows update status in place of the message content. A failed attempt adds a retry button;
    /// the in-progress view has none, so it cannot be restarted.
    /// </summary>
    private void RenderUpdateAttempt(bool failed)
    {
        LobbyMessageContent.Children.Clear();
        LobbyMessageButtons.Children.Clear();
        LobbyMessageStatus.Text = failed
            ? T("עדכון הגרסה נכשל. נסו שוב.", "Software update failed. Try again.")
            : T("מעדכן...", "Updating...");
        LobbyMessageStatus.IsVisible = LobbyMessageOverlay.IsVisible = true;
        LobbyRoot.IsEnabled = false;
        if (failed) LobbyMessageButtons.Children.Add(LobbyMessageActionButton(T("עדכן עכשיו", "Update now"), true, () => ApplyLobbyMessageUpdate(true)));
    }

    private async Task ApplyLobbyMessageUpdate(bool retry)
    {
        // Returns if an action or update is already running, the overlay cannot show, or the app
        // lacks a classic desktop lifetime, which is needed to shut down after staging.
        if (messageAction || applyingUpdate || !CanShowLobbyMessage) return;
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
        // The captured account generation is passed as a condition to the staging call and checked
        // again afterwards, so a switch of account during the await skips the failure view.
        var generation = accountGeneration;
        messageAction = applyingUpdate = true;
        RenderUpdateAttempt(false);
        var staged = false;
        try
        {
            var manifest = await UpdateService.CheckAsync(CancellationToken.None);
            var minimum = lobbyGameMinimum;
            // The effective minimum is the higher of the recorded one and the message's own:
            // recorded 2.0 and message 2.3 gives 2.3.
            if (Version.TryParse(lobbyMessage?.MinimumVersion, out var messageMinimum) && (minimum is null || messageMinimum > minimum)) minimum = messageMinimum;
            // With no minimum, any available manifest is staged; with one, the update service must
            // allow a forced update. retry is true from the buttons and false from the automatic
            // path.
            if (manifest is not null && (minimum is null || UpdateService.CanForceUpdate(manifest, minimum, UpdateService.LastForcedAttempt(), retry)))
                staged = await UpdateService.StageAndRestartAsync(manifest, () => generation == accountGeneration && CanShowLobbyMessage, minimum is not null);
            // A staged update ends the app so the restart can take over; the return skips the
            // failure view.
            if (staged) { desktop.Shutdown(); return; }
        }
        catch (Exception error)
        {
            UpdateService.Log(error);
        }
        finally { applyingUpdate = false; messageAction = false; }
        // Reached when nothing was staged or an error was logged; the failure view appears only if
        // the same account is still on a visible lobby.
        if (generation != accountGeneration || !CanShowLobbyMessage) return;
        messageUpdateFailed = true;
        RenderUpdateAttempt(true);
    }

    /// <summary>
    /// Parses page markup as XML wrapped in a root element, so bare text and several top-level
    /// elements are allowed. Errors surface as exceptions that RenderLobbyMessage catches.
    /// </summary>
    private static IEnumerable<Control> LobbyMarkup(string html)
    {
        if (html.Length > 5000) throw new InvalidOperationException("Message too large.");
        using var reader = new StringReader("<root>" + html + "</root>");
        // The 5200-character cap leaves room for the 13 characters of the wrapper around the
        // 5000-character input limit; DTDs and external resolution are refused.
        using var xml = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5200 });
        return BuildLobbyMarkup(XElement.Load(xml, LoadOptions.PreserveWhitespace), 0);
    }

    private static List<Control> BuildLobbyMarkup(XElement root, int depth)
    {
        // Nesting beyond ten levels throws; BuildLobbyMarkup and AddMessageInlines share the depth
        // count.
        if (depth > 10) throw new InvalidOperationException("Message nesting is too deep.");
        var output = new List<Control>();
        foreach (var node in root.Nodes())
        {
            // Non-blank text directly inside a block container becomes its own trimmed paragraph;
            // whitespace-only text between tags is dropped.
            if (node is XText text && !string.IsNullOrWhiteSpace(text.Value)) output.Add(new TextBlock { Text = text.Value.Trim(), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, FontSize = 16 });
            if (node is not XElement element) continue;
            var name = element.Name.LocalName;
            if (name == "img")
            {
                // Images name one of three bundled assets by key; any other or missing src is
                // skipped.
                var asset = (string?)element.Attribute("src") switch { "dice" => "evvilio-five-pip.png", "board" => "lobby-board-perspective-v3.png", "logo" => "evvilio-logo-a-dark.png", _ => null };
                if (asset is null) continue;
                // Decoded bitmaps are cached in MessageArtwork by file name, so repeated renders
                // reuse them.
                if (!MessageArtwork.TryGetValue(asset, out var image)) { using var stream = AssetLoader.Open(new Uri("avares://Evvilio.Client/Assets/" + asset)); MessageArtwork[asset] = image = new Bitmap(stream); }
                output.Add(new Image { Source = image, MaxHeight = 145, MaxWidth = 410, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center });
                continue;
            }
            // Inline style is split into name and value on ';' and the first ':', so "color: #fff;
            // text-align:center" gives two pairs. A repeated key keeps its first value, because
            // lookup takes the first match.
            var style = ((string?)element.Attribute("style") ?? string.Empty).Split(';').Select(item => item.Split(':', 2)).Where(item => item.Length == 2).ToArray();
            string? StyleValue(string key) => style.FirstOrDefault(item => string.Equals(item[0].Trim(), key, StringComparison.OrdinalIgnoreCase))?[1].Trim();
            IBrush? StyleBrush(string key) => StyleValue(key) is { } value && Color.TryParse(value, out var color) ? new SolidColorBrush(color) : null;
            Control control;
            // div, ul and ol become vertical panels whose children are built recursively; every
            // other element, unknown names included, becomes a single text block.
            if (name == "div" || name == "ul" || name == "ol")
                control = new StackPanel { Spacing = 7 };
            else
            {
                var block = new TextBlock
                {
                    Foreground = StyleBrush("color") ?? Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = StyleValue("text-align") switch { "center" => TextAlignment.Center, "left" => TextAlignment.Left, "right" => TextAlignment.Right, _ => TextAlignment.Start },
                    FontSize = name switch { "h1" => 27, "h2" => 24, "h3" => 20, _ => 16 },
                    FontWeight = name is "h1" or "h2" or "h3" ? FontWeight.Bold : FontWeight.Normal,
                };
                // li gets a bullet and br a line break before the element's own content.
                if (name == "li") block.Inlines!.Add(new Run("• "));
                if (name == "br") block.Inlines!.Add(new LineBreak());
                // The element's own tag sets the starting bold and italic state handed to its
                // inline children.
                AddMessageInlines(block.Inlines!, element, depth, name is "b" or "strong", name is "em" or "i");
                control = block;
            }
            if (control is StackPanel list) foreach (var child in BuildLobbyMarkup(element, depth + 1)) list.Children.Add(child);
            // A valid background colour wraps the control in a rounded, padded border.
            if (StyleBrush("background-color") is { } background) control = new Border { Child = control, Background = background, CornerRadius = new CornerRadius(6), Padding = new Thickness(9) };
            output.Add(control);
        }
        return output;
    }

    /// <summary>
    /// Flattens an element's subtree into runs on one text block. Bold and italic accumulate
    /// downward, nested block tags add their text inline rather than a new panel, and a nested img
    /// adds nothing.
    /// </summary>
    private static void AddMessageInlines(InlineCollection target, XElement element, int depth, bool bold, bool italic)
    {
        if (depth > 10) throw new InvalidOperationException("Message nesting is too deep.");
        foreach (var node in element.Nodes())
        {
            if (node is XText text) target.Add(new Run(text.Value) { FontWeight = bold ? FontWeight.Bold : FontWeight.Normal, FontStyle = italic ? FontStyle.Italic : FontStyle.Normal });
            else if (node is XElement child)
            {
                if (child.Name == "br") target.Add(new LineBreak());
                else AddMessageInlines(target, child, depth + 1, bold || child.Name.LocalName is "strong" or "b", italic || child.Name.LocalName is "em" or "i");
            }
        }
    }

    /// <summary>
    /// Picks the screen holding the saved top-left corner, or the primary one, and fits the window
    /// size to that screen's working area in window units before placing it. Only instance 0
    /// restores and saves placement; other instances cascade from the same origin once opened, when
    /// the real frame size is known.
    /// </summary>
    private void InitializeWindowPlacement(int instanceIndex)
    {
        WindowPlacement? saved = null;
        // A missing, unreadable or malformed placement file counts as no saved placement.
        try { if (File.Exists(WindowFile)) saved = JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(WindowFile)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        var savedScreen = saved is null ? null : Screens.All.FirstOrDefault(screen => new PixelRect(saved.X, saved.Y, 1, 1).Intersects(screen.WorkingArea));
        var screen = savedScreen ?? Screens.Primary;
        if (screen is null) return;
        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        // Working-area pixels are divided by the screen scaling, leaving margin for the frame: a
        // 1920 by 1040 area at scale 1.5 allows at most 1264 by about 654.7.
        var maxDeviceWidth = Math.Max(1, (area.Width - 24) / scale);
        var maxDeviceHeight = Math.Max(1, (area.Height - 58) / scale);
        // Minimums are lowered first so Math.Clamp never gets a minimum above its maximum.
        MinWidth = Math.Min(MinWidth, maxDeviceWidth);
        MinHeight = Math.Min(MinHeight, maxDeviceHeight);
        // Saved sizes of zero or less fall back to the current size.
        Width = Math.Clamp(saved is { Width: > 0 } ? saved.Width : Width, MinWidth, maxDeviceWidth);
        Height = Math.Clamp(saved is { Height: > 0 } ? saved.Height : Height, MinHeight, maxDeviceHeight);
        // The outer size in pixels is estimated by adding a frame allowance to the scaled client
        // size, since the frame is unknown before opening.
        var estimatedWidth = (int)Math.Ceiling(Width * scale) + 16;
        var estimatedHeight = (int)Math.Ceiling(Height * scale) + 40;
        // A saved position is reused only when it lies on a present screen; otherwise the window
        // is centred in the working area.
        var origin = savedScreen is not null && saved is not null
            ? new PixelPoint(saved.X, saved.Y)
            : new PixelPoint(area.X + (area.Width - estimatedWidth) / 2, area.Y + (area.Height - estimatedHeight) / 2);
        // Instance 0 is pulled fully onto the screen; other instances keep the raw origin and are
        // shifted in Opened.
        Position = instanceIndex == 0
            ? FitWindowOrigin(origin, area, estimatedWidth, estimatedHeight)
            : origin;
        savePlacement = instanceIndex == 0;
        // A maximized state is only remembered for the instance that saves placement.
        wasMaximized = savePlacement && saved?.State == (int)WindowState.Maximized;
        Opened += (_, _) =>
        {
            if (instanceIndex == 0)
            {
                ApplyAudioPreferences();
                RestoreConfigurationPosition();
                if (saved?.State == (int)WindowState.Maximized)
                    WindowState = WindowState.Maximized;
                return;
            }
            // The measured frame replaces the estimate when one is available.
            var frame = FrameSize;
            int width = frame is { } value ? (int)Math.Ceiling(value.Width) : estimatedWidth;
            int height = frame is { } value2 ? (int)Math.Ceiling(value2.Height) : estimatedHeight;
            // The 36-pixel step is scaled by this screen's working-area height against the primary
            // screen's: 2160 against 1080 gives 72.
            int offset = (int)Math.Round(36d * area.Height / Screens.Primary!.WorkingArea.Height);
            int moveX = CascadeStep(Position.X, area.X, Math.Max(area.X, area.Right - width), area.Width, offset);
            int moveY = CascadeStep(Position.Y, area.Y, Math.Max(area.Y, area.Bottom - height), area.Height, offset);
            // Each instance moves instanceIndex steps from the shared origin, so instance 2 lands
            // twice as far as instance 1.
            Position = new PixelPoint(Position.X + instanceIndex * moveX, Position.Y + instanceIndex * moveY);
            ApplyAudioPreferences();
        };
    }

    /// <summary>
    /// Clamps the origin so the whole window fits; a window larger than the area is pinned to its
    /// top-left. With an area from 0 to 1920 and width 800, origin 1500 becomes 1120.
    /// </summary>
    internal static PixelPoint FitWindowOrigin(PixelPoint origin, PixelRect area, int width, int height) =>
        new(Math.Clamp(origin.X, area.X, Math.Max(area.X, area.Right - width)),
            Math.Clamp(origin.Y, area.Y, Math.Max(area.Y, area.Bottom - height)));

    /// <summary>
    /// Same cascade as in InitializeWindowPlacement, but the step is scaled by the given factor:
    /// scale 1.25 gives 45 pixels per step.
    /// </summary>
    internal static PixelPoint CascadePosition(PixelPoint origin, PixelRect area, int width, int height, double scale, int instanceIndex)
    {
        int maxX = Math.Max(area.X, area.Right - width);
        int maxY = Math.Max(area.Y, area.Bottom - height);
        int offset = (int)Math.Round(36 * scale);
        int moveX = CascadeStep(origin.X, area.X, maxX, area.Width, offset);
        int moveY = CascadeStep(origin.Y, area.Y, maxY, area.Height, offset);
        return new PixelPoint(origin.X + instanceIndex * moveX, origin.Y + instanceIndex * moveY);
    }
}
