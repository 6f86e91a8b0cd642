/*
 * Handles the main window's localized captions, profile and recent-games refresh, the in-app
 * update button and saving invitation availability. Captions are rewritten through T from
 * ApplyLanguage, which ends by rebuilding both lobby tables, while ApplyPickerLanguage relabels
 * the status filter in place. Network calls capture accountGeneration when they start and discard
 * their result if the account has changed by the time they finish. Invitation availability keeps a
 * requested value in pendingAvailability apart from the confirmed one and retries failed saves
 * with a capped backoff.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class MainWindow
{
    /// <summary>
    /// Does nothing unless the button is visible. A launch that throws InvalidOperationException or
    /// Win32Exception becomes an on-screen message, and any other exception still propagates.
    /// </summary>
    private void OpenTestWindow_Click(object? sender, RoutedEventArgs e)
    {
        if (!OpenTestWindowButton.IsVisible) return;
        try { DevelopmentWindow.LaunchPair(); }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            // Unlike T, this call takes the English text before the Hebrew.
            GameInstanceSlot.ShowMessage(
                "The test window could not start.",
                "לא ניתן היה לפתוח את חלון הבדיקה.");
        }
    }

    /// <summary>
    /// Rebuilds the preferences session lazily whenever the account generation has moved on. The
    /// session's predicate compares a captured generation with the live field. For example, a
    /// session built at generation 3 sees false once the account switches to 4, and the next call
    /// here replaces it.
    /// </summary>
    private GameView.PreferencesSession GetGamePreferences()
    {
        if (gamePreferencesGeneration != accountGeneration)
        {
            // The chained assignment copies the generation into a local, so the lambda keeps the
            // value it was built with instead of reading the field later.
            var generation = gamePreferencesGeneration = accountGeneration;
            gamePreferences = new GameView.PreferencesSession(lobbyHttp,
                () => generation == accountGeneration);
        }
        return gamePreferences;
    }

    /// <summary>
    /// Forces a profile refresh first, so the blocked flag and the lease are current before the
    /// resume check. A game against BotRoster.Default opens only when NINO65_RESUME_GAME_ID is
    /// non-blank and no game is already showing.
    /// </summary>
    private async Task LoadLocalProfile()
    {
        await RefreshOwnProfile(force: true);
        if (!accountBlocked && accountLease is not null &&
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("NINO65_RESUME_GAME_ID")) &&
            !GameHost.IsVisible)
            await OpenGame(BotRoster.Default);
    }

    /// <summary>
    /// Accepts a snapshot only if it has a non-blank ActorId and either no actor is bound or the
    /// ids match. The self-test below traces this: a snapshot for "alpha" passes for "alpha" and
    /// for null, and yields null for "beta".
    /// </summary>
    private static LocalProfile? ProfileForBoundActor(
        LocalProfile snapshot, string? boundActor) =>
        !string.IsNullOrWhiteSpace(snapshot.ActorId) &&
        (boundActor is null || snapshot.ActorId == boundActor) ? snapshot : null;

    private async Task RefreshRecentGames(CancellationToken token, int generation)
    {
        // Conditional GET: the stored ETag is sent only when it was recorded for the same account
        // generation, so one account's tag is never reused for another.
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/account?limit=20&revision=1");
        if (historyRevision.generation == generation && historyRevision.etag is not null)
            request.Headers.TryAddWithoutValidation("If-None-Match", historyRevision.etag);
        using var response = await lobbyHttp.SendAsync(request, token);
        // A 304 Not Modified reply is outside the 2xx range, so an unchanged history returns here
        // and leaves the list as it is.
        if (!response.IsSuccessStatusCode) return;
        // A null body, or an account switch during the request, drops the reply without touching
        // the stored ETag or the list.
        if (await response.Content.ReadFromJsonAsync<AccountHistory>(token) is not { } snapshot ||
            generation != accountGeneration) return;
        historyRevision = (generation, response.Headers.ETag?.ToString());
        // Compares with HistoryGame's default equality, so the panel is rebuilt only when the
        // content differs from what is cached.
        if (!recentFriendGames.AsSpan().SequenceEqual(snapshot.Games)) RenderRecentGames(snapshot.Games);
    }

    /// <summary>
    /// async void is required by the event signature. Passing true marks this as a user retry of
    /// the startup check.
    /// </summary>
    private async void RequiredUpdateRetry_Click(object? sender, RoutedEventArgs e) =>
        await CheckStartupUpdateAsync(true);

    private void UpdateInstallerLabel()
    {
        // Precedence is applying, then failed, then idle, so a retry in progress hides the earlier
        // failure text.
        InstallerUpdateText.Text = applyingUpdate ? T("עדכון תוכנה…", "Updating software…") :
            updateFailed ? T("עדכון הגרסה נכשל. נסו שוב.", "Software update failed. Try again.") : T("לחץ לעדכון גרסה", "Click to update");
    }

    private async void InstallerUpdate_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores the click when there is no update, one is already being applied, applying is not
        // allowed now, or the app is not running with a classic desktop lifetime it could shut
        // down.
        if (gameUpdate is null || applyingUpdate || !CanApplyUpdate ||
            Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return;
        // The flag is set before the first await, so a second click during staging is rejected by
        // the guard above.
        applyingUpdate = true;
        updateFailed = false;
        UpdateInstallerLabel();
        try
        {
            // CanApplyUpdate is passed as a delegate so the service can re-check it while staging.
            // Only a true result shuts the app down with exit code 0. A false result is not
            // treated as a failure, and the label returns to idle.
            if (await UpdateService.StageAndRestartAsync(
                gameUpdate, () => CanApplyUpdate, false)) lifetime.Shutdown(0);
        }
        catch (Exception error)
        {
            // Any exception is logged and reported through the label rather than escaping the
            // async void handler, where it could not be observed.
            UpdateService.Log(error);
            updateFailed = true;
        }
        finally
        {
            // Always clears the busy flag, so the button works again after a failure or a declined
            // staging.
            applyingUpdate = false;
            UpdateInstallerLabel();
        }
    }

    private void RenderRecentGames(IEnumerable<HistoryGame> games)
    {
        // Caps the list at 20 and caches it as an array, which RefreshRecentGames later compares
        // with the next snapshot.
        recentFriendGames = games.Take(20).ToArray();
        RecentGames.Children.Clear();
        foreach (var game in recentFriendGames)
        {
            // Only the exact string "win" counts as a win. Any other result gets the loss colour
            // and no plus sign.
            var won = game.Result == "win";
            var tone = new SolidColorBrush(Color.Parse(won ? "#54D38A" : "#F07167"));
            var line = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
            // A blank avatar falls back to a die, and one specific emoji sequence is swapped for
            // another before display.
            line.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(game.OpponentAvatar) ? "🎲" : game.OpponentAvatar.Replace("👨‍🎨", "🎨", StringComparison.Ordinal), FontSize = 15 });
            line.Children.Add(new TextBlock { Text = game.Opponent, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 92 });
            // Left-to-right flow keeps the sign before the number inside a right-to-left layout. A
            // win of 3 shows "+3", and a loss of -2 shows "-2" through the integer's own minus
            // sign.
            var points = new TextBlock { Text = (won ? "+" : "") + game.Points, Foreground = tone, FontWeight = FontWeight.Bold, FlowDirection = Avalonia.Media.FlowDirection.LeftToRight, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            var grid = new Grid { ColumnDefinitions = new("*,Auto") };
            grid.Children.Add(line); grid.Children.Add(points); Grid.SetColumn(points, 1);
            // The add-friend button appears only when the opponent accepts invitations, has a
            // non-empty id, and CanRequestFriend allows a request.
            if (game.AcceptsInvitations &&
                game.OpponentId is { Length: > 0 } opponentId && CanRequestFriend(opponentId))
            {
                var add = new Button { Content = WhiteLabel("＋"), Classes = { "rowAction" }, Padding = new(5, 1) };
                ToolTip.SetTip(add, T("הוספת חבר", "Add a friend"));
                AutomationProperties.SetName(add, T("הוספת חבר", "Add a friend"));
                // The handler captures this iteration's game and opponentId, so each row requests
                // its own opponent.
                add.Click += async (_, _) => await RequestFriend(opponentId, new(game.Opponent, game.OpponentAvatar, null, game.OpponentRating), game.Id);
                // Index 1 places the button between the avatar and the opponent's name.
                line.Children.Insert(1, add);
            }
            // The three-pixel leading border repeats the win or loss colour as a stripe on each
            // row.
            RecentGames.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#263A31")),
                BorderBrush = tone, BorderThickness = new(3, 0, 0, 0), CornerRadius = new(4), Padding = new(7, 5), Child = grid,
            });
        }
        // Checked after the loop, so an empty or all-filtered history shows a placeholder instead
        // of a blank panel.
        if (RecentGames.Children.Count == 0)
            RecentGames.Children.Add(new TextBlock
            {
                Text = T("עדיין אין משחקים שהסתיימו", "No completed games yet"),
                Foreground = new SolidColorBrush(Color.Parse("#B9C5C8")), TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
            });
    }

    /// <summary>
    /// Throws if ProfileForBoundActor loses the snapshot's fields on a match, accepts a different
    /// bound actor, or rejects the unbound case.
    /// </summary>
    internal static void ProfileProjectionSelfTest()
    {
        var snapshot = new LocalProfile("Updated", "🐺", 96, "User", "", "",
            "alpha", "", null, null, true, false);
        var accepted = ProfileForBoundActor(snapshot, "alpha");
        if (accepted?.Rating != 96 || accepted.Avatar != "🐺" ||
            accepted.Username != "Updated" ||
            ProfileForBoundActor(snapshot, "beta") is not null ||
            ProfileForBoundActor(snapshot, null) is null)
            throw new InvalidOperationException(
                "Lobby profile projection failed actor/rating/avatar guards.");
    }

    private void ApplyNativeTitleBarColors() => ApplyNativeTitleBarColors(this, false);

    private static void ApplyNativeTitleBarColors(Window window, bool dialog)
    {
        // Only Windows gets these caption colours. Without a native handle, such as before the
        // window is realised, the call does nothing.
        if (!OperatingSystem.IsWindows()) return;
        var handle = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (handle == IntPtr.Zero) return;

        const int attributeCaptionColor = 35, attributeTextColor = 36;
        // Dialogs get a different caption colour from the main window, and the text colour is
        // shared by both.
        int caption = dialog ? 0x00392E10 : 0x000F1621;
        int text = 0x00DEF5FF;
        // Each attribute is passed by reference with its byte size, as the DWM call expects.
        DwmSetWindowAttribute(handle, attributeCaptionColor, ref caption, sizeof(int));
        DwmSetWindowAttribute(handle, attributeTextColor, ref text, sizeof(int));
    }

    private void Seed()
    {
        // Runs only in visual-QA mode and fills the single and match lists with bot rows, so the
        // lobby can be inspected without a server.
        if (!visualQa) return;
        // Deterministic, statistically varied activity for visually validating the
        // redesigned lobby. The production client starts without forged rooms.
        var seedBots = BotRoster.All
            .Where(bot => bot.Points < PlayerRanks.Grandmaster.MinimumPoints)
            .ToArray();
        for (var i = 0; i < seedBots.Length; i++)
        {
            var bot = seedBots[i];
            // Every fifth non-private bot (i = 4, 9, 14…) is shown as playing. Its numeric field
            // is 1 + i % 8, which for i = 4 gives 5, and idle rows get 0.
            var playing = !bot.IsPrivate && i % 5 == 4;
            // The modulo by 20 assumes there are at least 20 entries in seedBots.
            var opponent = playing ? seedBots[(i + 7) % 20].UserName : "";
            single.Add(new(bot, opponent, bot.IsPrivate ? "private" : playing ? "playing" : "available",
                playing ? 1 + i % 8 : 0, null, null));
        }
        for (var i = 0; i < seedBots.Length; i++)
        {
            // The offset of 8 rotates the bot order so the match tab does not mirror the single
            // tab. Here every fourth non-private bot is playing, with values from 2 to 11.
            var bot = seedBots[(i + 8) % seedBots.Length];
            var playing = !bot.IsPrivate && i % 4 == 0;
            var opponent = playing ? seedBots[(i + 13) % 20].UserName : "";
            match.Add(new(bot, opponent, bot.IsPrivate ? "private" : playing ? "playing" : "available",
                playing ? 2 + i % 10 : 0, null, null));
        }
        // Builds eight history entries from the first eight bots. Each index divisible by 3 is a
        // loss of -2, and the others are wins of 1 + i % 3 (i = 1 gives 2, i = 2 gives 3). Entry i
        // is dated i days ago in round-trip "O" format.
        RenderRecentGames(Enumerable.Range(0, 8).Select(i => new HistoryGame(
            "qa-" + i, 900 + i * 17, BotRoster.All[i].UserName, BotRoster.All[i].Avatar,
            i % 3 == 0 ? "loss" : "win", i % 3 == 0 ? -2 : 1 + i % 3, "qa",
            DateTimeOffset.UtcNow.AddDays(-i).ToString("O"), null)));
    }

    private void UpdateOwnRank()
    {
        // The rank text is localized through UiText.Rank, and its colour is parsed from the rank's
        // own colour string.
        var rank = PlayerRanks.FromPoints(currentRating);
        MyRatingText.Text = T($"דירוג {currentRating}", $"Rating {currentRating}");
        MyRankText.Text = UiText.Rank(languageCode, rank.Name);
        MyRankText.Foreground = new SolidColorBrush(Color.Parse(rank.Color));
    }

    private void ApplyLanguage()
    {
        ReturnFromAwayButton.Content = WhiteLabel(T("חזרה ללובי", "Return to lobby"));
        // Flow direction is set before the direction-dependent helpers that follow, so they read
        // the new value.
        FlowDirection = rightToLeft ? Avalonia.Media.FlowDirection.RightToLeft : Avalonia.Media.FlowDirection.LeftToRight;
        ApplyFriendsDirection();
        RefreshLobbyMessageLanguage();
        LobbyTitle.Text = T("מועדון השש־בש", "Backgammon club");
        LobbyHint.Text = T("בחרו חדר ושחקן — המשחק הבא במרחק לחיצה", "Choose a room and a player — your next game is one click away");
        ShowLobbyCounts();
        RecentGamesTitle.Text = T("משחקים אחרונים", "Recent games");
        UpdateOwnRank();
        QuickPlayButton.Content = QuickPlayCaption(QuickPlayLabel());
        HelpButton.Content = WhiteLabel(T("עזרה", "Help"));
        AccountButton.Content = WhiteLabel(T("החשבון שלי", "My account"));
        ContactButton.Content = WhiteLabel(T("צור קשר", "Contact"));
        ApplyAccountLanguage();
        UpdateLoginLabels();
        SingleTabButton.Content = WhiteLabel(T("משחק יחיד", "Single game"));
        MatchTabButton.Content = WhiteLabel(T("סדרה", "Match"));
        ExitTitle.Text = T("יציאה מהמשחק", "Exit Evvilio");
        ExitQuestion.Text = T("האם לצאת מהיישום?", "Do you want to exit the application?");
        ExitDontAskAgain.Content = T("אל תשאל שוב", "Don't ask again");
        ExitCancelButton.Content = T("ביטול", "Cancel");
        ExitConfirmButton.Content = WhiteLabel(T("יציאה", "Exit"));
        SetHeaders(SingleNameHeader, SingleOpponentHeader, SingleRatingHeader, SingleStatusHeader, SingleViewersHeader, SingleActionHeader);
        SetHeaders(MatchNameHeader, MatchOpponentHeader, MatchRatingHeader, MatchStatusHeader, MatchViewersHeader, MatchActionHeader);
        // Row rebuilding comes last so the rows pick up every caption and direction set above.
        BuildRows(Filtered(single), SingleRows, singleSort, singleAscending, true); BuildRows(Filtered(match), MatchRows, matchSort, matchAscending, true);
    }

    /// <summary>The header counts of the single-game list, also refreshed when the directory changes.</summary>
    private void ShowLobbyCounts()
    {
        // Counts exact status strings, so a row with any other status falls into none of the three
        // totals.
        var availableCount = single.Count(x => x.Status == "available");
        var playingCount = single.Count(x => x.Status == "playing");
        var privateCount = single.Count(x => x.Status == "private");
        AvailableCountText.Text = T($"● {availableCount} פנויים", $"● {availableCount} available");
        ActiveCountText.Text = T($"◆ {playingCount} פעילים  •  {privateCount} פרטיים", $"◆ {playingCount} active  •  {privateCount} private");
    }

    /// <summary>
    /// Shared by both tables, so the single and match headers always carry the same six captions.
    /// </summary>
    private void SetHeaders(Button name, Button opponent, Button rating, Button status, Button viewers, Button action)
    {
        name.Content = WhiteLabel(T("שחקן", "Player")); opponent.Content = WhiteLabel(T("יריב", "Opponent")); rating.Content = WhiteLabel(T("דירוג", "Rating"));
        status.Content = WhiteLabel(T("מצב", "Status")); viewers.Content = WhiteLabel(T("צופים", "Views")); action.Content = WhiteLabel(T("פעולה", "Action"));
    }

    private static TextBlock WhiteLabel(string text) => new() { Text = text, Foreground = Brushes.White };
    private void ApplyPickerLanguage()
    {
        ApplyStatusFilterDirection();
        RefreshSeriesLabels();
        ApplyInvitationLanguage();
        // ComboBoxItem.Content is a plain string, not a bindable element, so
        // walking the interface back to an already-chosen language has to
        // rewrite the realised items' text in place — the same wholesale
        // refresh the lobby tables get via BuildRows. Resetting and then
        // restoring the selection is what makes the closed picker's caption
        // (which reads SelectionBoxItem, not the item) follow too. The Status
        // filter has no "All" value, only a placeholder caption until the
        // first selection, so nothing visible changes there but its prompt.
        string[][] StatusFilterLabels =
        [
            ["הכל", "פנוי", "משחק", "פרטי"], ["All", "Available", "Playing", "Private"],
            ["Tümü", "Uygun", "Oyunda", "Özel"], ["همه", "آماده", "در حال بازی", "خصوصی"],
            ["Όλα", "Διαθέσιμος", "Παίζει", "Ιδιωτικό"], ["Все", "Свободен", "Играет", "Приватный"],
            ["Alle", "Verfügbar", "Im Spiel", "Privat"], ["الكل", "متاح", "يلعب", "خاص"], 
            ["すべて", "参加可能", "対局中", "非公開"], ["ყველა", "თავისუფალი", "თამაშობს", "პირადი"],
        ];
        // Finds this language's row by its position in UiText.Codes, so the table rows must follow
        // that order. An unknown code gives -1, which Math.Max turns into row 0.
        var languageRow = Math.Max(0, Array.IndexOf(UiText.Codes, languageCode));
        var previousSelection = StatusFilter.SelectedIndex;
        // Each table row holds four labels in the same order as the filter's items, and an item
        // that is not a ComboBoxItem is skipped.
        for (var item = 0; item < 4; item++)
        {
            if (StatusFilter.Items[item] is ComboBoxItem comboItem)
                comboItem.Content = StatusFilterLabels[languageRow][item];
        }
        StatusFilter.SelectedIndex = -1;
        StatusFilter.SelectedIndex = previousSelection;
        // In QA mode this verifies that the restored selection's caption really switched to the
        // new label, failing loudly otherwise. It is skipped when nothing was selected.
        if (visualQa && previousSelection >= 0 &&
            StatusFilter.SelectionBoxItem?.ToString() != StatusFilterLabels[languageRow][previousSelection])
            throw new InvalidOperationException(
                "Selected filter caption did not change with the interface language.");
    }
    /// <summary>
    /// Call sites pass Hebrew first, and this swaps the pair into the English-first order of
    /// UiText.Translate.
    /// </summary>
    private string T(string hebrew, string english) => UiText.Translate(languageCode, english, hebrew);

    /// <summary>
    /// Follows whichever tab is visible, so the quick-play caption must be refreshed when the tab
    /// changes.
    /// </summary>
    private string QuickPlayLabel() =>
        MatchTabContent.IsVisible
            ? T("מצא לי סדרה", "Find me a match")
            : T("מצא לי משחק", "Find me a game");

    private void ApplyInvitationLanguage()
    {
        InvitationPreferencesTitle.Text = T("פתוח להזמנות", "Open to invitations");
        SingleInvitationBox.Content = new TextBlock { Text = T("משחק בודד", "Single game"), Foreground = new SolidColorBrush(Color.Parse("#FFF5DE")) };
        MatchInvitationBox.Content = new TextBlock { Text = T("סדרה", "Match"), Foreground = new SolidColorBrush(Color.Parse("#FFF5DE")) };
        // Only the text is set here, and SavePendingAvailability decides when this status is
        // visible.
        InvitationSaveStatus.Text = T("שומרים את הזמינות…", "Saving your availability…");
    }

    private void ShowInvitationAvailability(InvitationAvailability? availability)
    {
        // The confirmed value is stored, while the checkboxes prefer any unsaved request, so the
        // user sees their latest choice. A null value clears both boxes, and the panel stays
        // disabled until a confirmed value exists.
        invitationAvailability = availability;
        var visible = pendingAvailability ?? availability;
        SingleInvitationBox.IsChecked = visible?.Single == true;
        MatchInvitationBox.IsChecked = visible?.Match == true;
        InvitationPreferences.IsEnabled = availability is not null;
    }

    private void ClearInvitationAvailability()
    {
        // Skipped in QA mode, when the account is blocked, or when there is no lease to save
        // against.
        if (visualQa || accountBlocked || accountLease is null) return;
        pendingAvailability = new(false, false);
        // Resets the backoff so the save below is not delayed by earlier failures.
        availabilityRetryAt = DateTimeOffset.MinValue;
        invitationAvailabilityRevision++;
        // Passing the pending value here also records it as the shown availability, which enables
        // the panel.
        ShowInvitationAvailability(pendingAvailability);
        // Fire-and-forget: the save reports its outcome through fields and the panel, not to this
        // caller.
        _ = SavePendingAvailability();
    }

    private async Task SavePendingAvailability()
    {
        var requested = pendingAvailability;
        // Returns without saving when nothing is pending, a save is already in flight, the account
        // is blocked, the away overlay is showing, or the backoff time has not passed.
        if (requested is null || savingInvitationAvailability || accountBlocked ||
            AwayOverlay.IsVisible || DateTimeOffset.UtcNow < availabilityRetryAt) return;
        var generation = accountGeneration;
        savingInvitationAvailability = true;
        var token = lobbyNetwork.Token;
        InvitationAvailability? confirmed = null;
        try
        {
            var failed = false;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Put, "api/presence/preferences")
                { Content = JsonContent.Create(requested) };
                using var response = await lobbyHttp.SendAsync(request, token);
                if (generation != accountGeneration) return;
                // A 401 while device sign-in requires an account rejects the session, using the
                // bearer token this request carried.
                if (response.StatusCode == HttpStatusCode.Unauthorized &&
                    DeviceSignIn.RequiresAccount)
                {
                    RejectDeviceSession(request.Headers.Authorization?.Parameter);
                    return;
                }
                // Any other non-success status throws HttpRequestException and is handled like a
                // transport failure.
                response.EnsureSuccessStatusCode();
                confirmed = await response.Content.ReadFromJsonAsync<InvitationAvailability>(token);
            }
            catch (Exception error) when (error is HttpRequestException or OperationCanceledException
                or JsonException)
            {
                failed = true;
            }
            if (failed && !token.IsCancellationRequested && generation == accountGeneration)
            {
                // A lost response does not always mean the setting did not commit.
                // Fetch the profile once before concluding the save failed.
                try
                {
                    var profile = await lobbyHttp.GetFromJsonAsync<LocalProfile>("api/local/profile", token);
                    // Counts the save as done only if the profile belongs to the local user and
                    // holds exactly the requested values.
                    if (profile?.ActorId == localUserId && profile.Invitations == requested)
                        confirmed = requested;
                }
                catch (Exception error) when (error is HttpRequestException or OperationCanceledException
                    or JsonException)
                {
                }
            }
        }
        finally
        {
            // State is updated only for the account that started the save. A reply for a replaced
            // account leaves the newer account's state untouched.
            if (generation == accountGeneration)
            {
                savingInvitationAvailability = false;
                invitationAvailabilityRevision++;
                if (confirmed is not null)
                {
                    invitationAvailability = confirmed;
                    // A newer request made while this save ran stays pending, and only an
                    // unchanged request is cleared.
                    if (pendingAvailability == requested) pendingAvailability = null;
                    availabilitySaveFailures = 0;
                    availabilityRetryAt = DateTimeOffset.MinValue;
                }
                else
                {
                    // Failures are capped at 5, and the delay is min(15, 2^n) seconds: 2, 4 and 8
                    // seconds, then 15 for the fourth and fifth failures.
                    availabilitySaveFailures = Math.Min(5, availabilitySaveFailures + 1);
                    availabilityRetryAt = DateTimeOffset.UtcNow.AddSeconds(
                        Math.Min(15, 1 << availabilitySaveFailures));
                }
                // The saving notice appears only after two or more consecutive failures while a
                // request is still pending, so a single blip stays silent.
                InvitationSaveStatus.IsVisible = pendingAvailability is not null && availabilitySaveFailures >= 2;
                ShowInvitationAvailability(invitationAvailability);
            }
        }
    }

    private void SingleTab_Click(object? sender, RoutedEventArgs e) => SetLobbyTab(false, false);
    private void ApplyStatusFilterDirection()
    {
        // Copies the window's current direction so the picker follows language changes.
        StatusFilter.FlowDirection = FlowDirection;
    }
    private void MatchTab_Click(object? sender, RoutedEventArgs e)
    {
        SetLobbyTab(true, false);
        // Switching to the match tab also refreshes the open series list.
        RefreshOpenSeries();
    }
}
