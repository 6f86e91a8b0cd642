/*
 * Runs the main window's lobby: it sets up networking, language, window placement and update
 * checks, and it switches to an away screen after five minutes without input. The constructor
 * wires the handlers: a one-second timer polls invitations and may start update checks, and the
 * Opened event runs either the startup update check or the lobby start. Tunnel handlers record
 * each pointer or key input in lastLobbyInput, and CheckLobbyActivity compares that time with the
 * tick count. When it shows the away overlay, it stops the timer and cancels the shared
 * lobbyNetwork token. ReturnFromAway replaces that token, refreshes and resumes polling.
 * VerifyAwayNetwork runs this sequence against a request-counting transport.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;
namespace Evvilio.Client
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Milliseconds from Environment.TickCount64, compared with the current tick count to
        /// measure idle time.
        /// </summary>
        long lastLobbyInput = Environment.TickCount64;
        /// <summary>
        /// Set while a game is showing, so that the first check after the game ends resets the idle
        /// clock instead of measuring from before the game.
        /// </summary>
        bool recentlyInGame;
        /// <summary>
        /// Cancelled when the away screen appears and when the window closes, and replaced by
        /// ReturnFromAway. Holders of the old token lose their requests.
        /// </summary>
        CancellationTokenSource lobbyNetwork = new();
        LocalAccountLease? accountLease;
        bool accountBlocked = false;
        readonly List<LobbyEntry> single=[],match=[];
        bool rightToLeft=true;
        string languageCode="he",singleSort="Rating",matchSort="Rating";
        bool singleAscending=false,matchAscending=false;
        bool lobbyActionInFlight;
        int currentRating=100;
        readonly bool visualQa;
        string? qaFolder;
        Size qaSize;
        string? lastOpponentId;
        readonly HttpClient lobbyHttp;
        /// <summary>
        /// Each one-second tick polls invitations and, outside visual QA, may start a game update
        /// check.
        /// </summary>
        readonly DispatcherTimer invitationTimer=new(){Interval=TimeSpan.FromSeconds(1)};
        string localUserId="Research01",localName="Research01",localAvatar="🦊";
        bool invitationPollInFlight,invitationDialogOpen;
        readonly OutgoingInvitationTracker outgoingInvitation=new();
        PendingInvitationCreation? pendingInvitationCreation;
        PendingIncomingAcceptance? pendingIncomingAcceptance;
        bool profileRefreshInFlight;
        DateTimeOffset profileRefreshAfter = DateTimeOffset.MinValue;
        DateTimeOffset nextHistoryRefresh;
        (int generation,string? etag) historyRevision=(-1,null);
        int accountGeneration;
        int gamePreferencesGeneration=-1;
        GameView.PreferencesSession? gamePreferences=new(null,null);
        Guid automaticLobbyId=Guid.NewGuid();
        InvitationAvailability invitationAvailability=default;
        InvitationAvailability? pendingAvailability;
        DateTimeOffset availabilityRetryAt;
        int availabilitySaveFailures;
        bool savingInvitationAvailability;
        int invitationAvailabilityRevision;
        int ratingRevision;
        ReleaseManifest? gameUpdate;
        DateTimeOffset nextUpdateCheck;
        bool applyingUpdate,updateFailed;
        bool lobbyStarted;
        bool checkingStartupUpdate;
        Version? startupMinimum;
        CancellationTokenSource? accountEmailRequest;
        bool signOutInFlight;
        CancellationTokenSource? signInAttempt;
        bool directoryRefreshInFlight;
        DateTimeOffset nextDirectoryRefresh;
        GameView? rematchView;
        string? rematchGameId;
        bool waitingForPreferenceSave;
        bool closingAfterPreferenceSave;
        bool clockDialogOpen=false;
        Action? embeddedDialogEscape;
        Button? testBotAction,matchPreviewAction;
        /// <summary>
        /// Uses a 12-second timeout, and the Closed handler added in the constructor disposes it.
        /// </summary>
        readonly HttpClient friendHttp=new(new SessionIdentityHandler()){BaseAddress=ClientConnection.BaseAddress,Timeout=TimeSpan.FromSeconds(12)};
        FriendRow[] renderedFriends;
        bool friendAvailabilitySaving;
        readonly HashSet<string> friendRequestsInFlight=new(StringComparer.Ordinal);
        HistoryGame[] recentFriendGames=[];
        HashSet<string> sentFriendRequests=new(StringComparer.Ordinal);
        HashSet<string> lobbyFriendIds=new(StringComparer.Ordinal);
        DateTimeOffset nextFriendRefresh;
        bool friendRefreshInFlight,friendRefreshPending,friendSending;
        FriendPreview? friendPreview;
        string? friendSaveRequestId;
        int friendSort;
        bool friendAscending=true;
        readonly HashSet<string> deferredFriendRequests=[];
        DateTimeOffset nextFriendRequestPoll = DateTimeOffset.MinValue;
        TaskCompletionSource? friendDialog;
        /// <summary>
        /// Uses a 7-second timeout, and HttpClient rejects buffered responses larger than 96,000
        /// bytes.
        /// </summary>
        readonly HttpClient messageHttp=new(new SessionIdentityHandler()){Timeout=TimeSpan.FromSeconds(7),MaxResponseContentBufferSize=96000};
        LobbyMessage? lobbyMessage;
        string? lobbyMessagePage;
        readonly Stack<string> lobbyMessageHistory=new();
        Version? lobbyGameMinimum;
        DateTimeOffset nextMessageCheck;
        bool messageRequest,messageAction,messageAutomaticAttempt,messageUpdateFailed;
        WindowPlacement normalPlacement;
        bool wasMaximized,savePlacement;
        const int BotSeriesTarget=5;
        OpenSeriesRow[] openSeries=[];
        (int generation,string? tag) seriesRevision=(-1,null);
        readonly HashSet<string> openedPublishedSeries=new();
        bool seriesRefreshInFlight,seriesWriteInFlight;

        /// <summary>
        /// Windows Desktop Window Manager call that sets a window attribute and returns an HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// True only while the window is visible and no game, away overlay, lobby action,
        /// invitation dialog or account overlay is active, so an update never interrupts the
        /// player.
        /// </summary>
        internal bool CanApplyUpdate=>IsVisible&&!GameHost.IsVisible&&!AwayOverlay.IsVisible
            &&!lobbyActionInFlight&&!invitationDialogOpen&&!AccountOverlay.IsVisible;

        void InitializeLobbyActivity()
        {
            // All four handlers use tunnel routing, so the window sees the input before child
            // controls can handle it.
            AddHandler(
                InputElement.PointerMovedEvent,
                RecordLobbyInput,
                RoutingStrategies.Tunnel,
                handledEventsToo: false);
            AddHandler(
                InputElement.PointerPressedEvent,
                RecordLobbyInput,
                RoutingStrategies.Tunnel,
                handledEventsToo: false);
            AddHandler(
                InputElement.PointerWheelChangedEvent,
                RecordLobbyInput,
                RoutingStrategies.Tunnel,
                handledEventsToo: false);
            AddHandler(
                InputElement.KeyDownEvent,
                RecordLobbyInput,
                RoutingStrategies.Tunnel,
                handledEventsToo: false);
            // Stops polling and cancels outstanding lobby requests before the token source is
            // disposed.
            Closed += (_, _) =>
            {
                invitationTimer.Stop();
                lobbyNetwork.Cancel();
                lobbyNetwork.Dispose();
            };
        }

        /// <summary>
        /// Input is ignored while the away overlay is up, so only ReturnFromAway resets the idle
        /// clock.
        /// </summary>
        void RecordLobbyInput(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
        { if(!AwayOverlay.IsVisible) lastLobbyInput=Environment.TickCount64; }

        void CheckLobbyActivity()
        {
            // The lobby must not impose an away screen over an active turn.
            if(visualQa||accountBlocked||accountLease==null
                ||GameHost.IsVisible||recentlyInGame)
            {
                // Each exempt state restarts the idle clock. Because recentlyInGame copies the
                // game visibility, the check right after a game closes still lands here once and
                // gives the player a fresh five minutes.
                lastLobbyInput=Environment.TickCount64;
                recentlyInGame=GameHost.IsVisible;
                return;
            }
            // Example: with the last input at tick 1,000,000 and now 1,250,000, the gap is 250,000
            // ms, below 300,000, so the method returns. At 1,300,000 the gap equals the limit and
            // the away screen appears unless an overlay, dialog or action is open.
            if(AwayOverlay.IsVisible||Environment.TickCount64-lastLobbyInput<TimeSpan.FromMinutes(5).TotalMilliseconds
                ||AccountOverlay.IsVisible||ExitOverlay.IsVisible||LobbyMessageOverlay.IsVisible
                ||RequiredUpdateOverlay.IsVisible||invitationDialogOpen
                ||friendDialog!=null||lobbyActionInFlight||applyingUpdate
                ||messageAction) return;
            // Stops polling and cancels in-flight lobby requests before the overlay disables the
            // lobby.
            invitationTimer.Stop();
            lobbyNetwork.Cancel();
            AwayOverlay.IsVisible=true;
            LobbyRoot.IsEnabled=false;
            ReturnFromAwayButton.Focus();
        }

        async void ReturnFromAway_Click(object? sender,
            Avalonia.Interactivity.RoutedEventArgs args)=>await ReturnFromAwayAsync();
        /// <summary>
        /// Returns early when the overlay is not showing, so repeated clicks do nothing.
        /// </summary>
        async Task ReturnFromAway()
        {
            if(!AwayOverlay.IsVisible) return;
            // The overlay is hidden and the cancelled token source replaced first, since requests
            // are suppressed while the overlay is visible; the refresh then replaces stale entries.
            lobbyNetwork.Dispose();lobbyNetwork=new();
            AwayOverlay.IsVisible=false;
            LobbyRoot.IsEnabled=true;
            // Refreshes the directory and invitations together, and restarts the timer only after
            // both finish.
            await Task.WhenAll(RefreshDirectory(),PollInvitations());
            // Resets the idle clock after the refresh, so time spent waiting on the network does
            // not count toward the next away check.
            lastLobbyInput=Environment.TickCount64;recentlyInGame=false;
            invitationTimer.Start();
            await CheckMessagesAsync(false);
            if(!applyingUpdate) ScheduleGameUpdateCheckAsync();
        }

        internal static async Task VerifyAwayNetwork()
        {
            // The stub transport counts requests. Its HoldDirectory flag is set to false before
            // the return, after the away checks.
            using var wire=new AwayTestTransport();
            using var client=new HttpClient(wire){BaseAddress=new Uri("http://127.0.0.1")};
            // Instance 0 with the stub client; since a transport is supplied, the window will not
            // dispose it.
            var window=new MainWindow(0,client);
            try
            {
                window.accountLease=LocalAccountLease.TryAcquire(
                    "away-regression","away-regression",null)
                    ?? throw new InvalidOperationException(
                        "Away fixture failed to acquire the account lease.");
                window.accountBlocked=false;
                // Pushes the profile and friend refresh times to the maximum, so only the
                // directory and invitation requests are counted.
                window.profileRefreshAfter=DateTimeOffset.MaxValue;
                window.nextFriendRefresh=window.nextFriendRequestPoll
                    =DateTimeOffset.MaxValue;
                window.MatchTabContent.IsVisible=false;
                window.invitationTimer.Start();

                // Starts a forced directory refresh and leaves it pending, so the away check must
                // cancel a live request.
                var inFlight=window.RefreshDirectory(force:true);
                // Back-dates the last input by exactly five minutes, which meets the away
                // threshold.
                window.lastLobbyInput=Environment.TickCount64
                    -(long)TimeSpan.FromMinutes(5).TotalMilliseconds;
                window.CheckLobbyActivity();
                // WaitAsync throws a TimeoutException if the cancelled refresh has not finished
                // within two seconds.
                await inFlight.WaitAsync(TimeSpan.FromSeconds(2));
                if(!window.AwayOverlay.IsVisible||window.invitationTimer.IsEnabled
                    ||wire.Requests!=1)
                    throw new InvalidOperationException(
                        "The away screen did not stop and cancel lobby refreshes.");

                // While away, both calls must return without sending, so the count must stay at 1.
                await window.PollInvitations();
                await window.RefreshDirectory(force:true);
                if(wire.Requests!=1) throw new InvalidOperationException(
                    "The away screen sent another request.");

                wire.HoldDirectory=false;
                await window.ReturnFromAwayAsync();
                if(window.AwayOverlay.IsVisible||!window.invitationTimer.IsEnabled
                    ||wire.Requests<=1)
                    throw new InvalidOperationException(
                        "Returning from away did not resume lobby requests.");
            }
            finally
            {
                // Stops the timer, cancels requests and releases the lease even when a check
                // throws.
                window.invitationTimer.Stop();
                window.lobbyNetwork.Cancel();
                window.accountLease?.Dispose();
            }
        }
        public MainWindow() : this(0) { }

        /// <summary>
        /// A supplied transport lets tests replace the network. Otherwise a session-identity client
        /// with a 5-second timeout is created here and owned by the window.
        /// </summary>
        internal MainWindow(int instanceIndex,HttpClient? lobbyTransport=null)
        {
            lobbyHttp=lobbyTransport??new HttpClient(new SessionIdentityHandler())
            { BaseAddress=ClientConnection.BaseAddress,Timeout=TimeSpan.FromSeconds(5)};
            Closed+=(_,_)=>
            {
                signInAttempt?.Cancel();
                accountEmailRequest?.Cancel();
                accountLease?.Dispose();
                // Disposes the lobby client only when this constructor created it.
                if(lobbyTransport==null) lobbyHttp.Dispose();
            };
            InitializeComponent();
            InitializeLobbyActivity();
            Closed+=(_,_)=>friendHttp.Dispose();
            FriendNameBox.AddHandler(InputElement.TextInputEvent,FriendName_TextInput,RoutingStrategies.Tunnel,handledEventsToo:false);
            FriendAvailability.Click+=async(_,_)=>await SaveFriendAvailability();
            InitializeLobbyMessages();
            VersionText.Text="v"+typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
            // The saved opponent id is trimmed of surrounding whitespace, and it is null when the
            // file is missing.
            lastOpponentId=File.Exists(LastOpponentFile)?File.ReadAllText(LastOpponentFile).Trim():null;
            visualQa=Environment.GetCommandLineArgs().Contains("--visual-qa");
            Seed();
            AddHandler(InputElement.KeyDownEvent,MainWindow_KeyDown,
                RoutingStrategies.Tunnel,handledEventsToo:false);
            Closing+=MainWindow_Closing;
            if(!visualQa) InitializeWindowPlacement(instanceIndex);
            invitationTimer.Tick+=async(_,_)=>
            {
                await PollInvitations();
            };
            // When managed updates are supported outside visual QA, the startup update check runs
            // first. Otherwise the lobby starts directly.
            Opened+=async(_,_)=>
            {
                ApplyNativeTitleBarColors();
                if(!visualQa&&UpdateService.SupportsManagedUpdates)
                    await CheckStartupUpdateAsync(false);
                else await StartLobbyAsync();
            };
            // Visual QA never checks for updates on the timer.
            if(!visualQa)
            invitationTimer.Tick+=(_,_)=>
            {
                if(CanApplyUpdate&&!applyingUpdate&&DateTimeOffset.UtcNow>=nextUpdateCheck)
                    CheckGameUpdateAsync();
            };
            string[] codes=UiText.Codes;
            // Uses the saved language if present, otherwise the UI culture's two-letter code.
            languageCode=File.Exists(LanguageFile)?File.ReadAllText(LanguageFile).Trim():
                CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Example: a code such as "xx" that is not in UiText.Codes gives index -1, so the
            // picker selects 0 and languageCode becomes codes[0].
            int i=Array.IndexOf(codes,languageCode);
            LanguageBox.SelectedIndex=i<0?0:i;
            languageCode=codes[LanguageBox.SelectedIndex];
            rightToLeft=UiText.IsRtl(languageCode);
            LanguageBox.SelectionChanged+=(_,_)=>
            {
                // A negative index happens while the selection is being cleared, and it is skipped
                // to avoid indexing codes with -1.
                if(LanguageBox.SelectedIndex<0)return;
                languageCode=codes[LanguageBox.SelectedIndex];
                rightToLeft=UiText.IsRtl(languageCode);
                // Saves the choice so the next launch reads it from LanguageFile. Visual QA leaves
                // the file untouched.
                if(!visualQa){Directory.CreateDirectory(Path.GetDirectoryName(LanguageFile)!);File.WriteAllText(LanguageFile,languageCode);}
                ApplyPickerLanguage();ApplyLanguage();UpdateInstallerLabel();
            };
            ApplyPickerLanguage();ApplyLanguage();
            // Shows the account block at once when an account is required at startup and no device
            // sign-in token exists.
            if(!visualQa&&NeedsAccountAtStartup()&&DeviceSignIn.Token==null)BlockForAccount();
            if(visualQa)Opened+=async(_,_)=>await RunMultilingualVisualQa();
            if(DevelopmentWindow.IsActive){
                // Formats the player number with two digits, so player 3 shows as desk03.
                Title=$"Evvilio — *desk{DevelopmentWindow.PlayerNumber:00}";
                AccountButton.IsVisible=false;
            }
        }
    }
}
