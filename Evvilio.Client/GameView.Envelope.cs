/*
 * Declares the nested shapes GameView uses to hold a game snapshot, its move analysis,
 * presentation events and an analysis refresh keyed by game id and state version. It also switches
 * the automated test player on or off. Turning it on first resumes a paused clock through a
 * development command post. It then rechecks the view, because the view can change while the post
 * is awaited, and only then starts automation under a cancellation source tied to the view's
 * lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;
using System.Net.Http.Json;
using System.Text.Json;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl,IDisposable
{
    /// <summary>
    /// CanUseDevelopment defaults to false, so a profile built without arguments has development
    /// features off.
    /// </summary>
    sealed record LocalProfile(bool CanUseDevelopment = false);
    /// <summary>
    /// Each moment pairs a turn and its position with what was played and what was recommended, as
    /// text and as move arrays; the arrays start empty and Position starts at the opening state
    /// rather than null.
    /// </summary>
    sealed class AnalysisMoment
    {
        public int Turn{get;set;}
        public string Impact{get;set;}="";
        public string Played{get;set;}="";
        public string Recommended{get;set;}="";
        public GameState Position{get;set;}=GameState.Opening();
        public Move[] PlayedMoves{get;set;}=[];
        public Move[] RecommendedMoves{get;set;}=[];
    }
    sealed class GameAnalysis
    {
        /// <summary>
        /// Available starts false, so a default instance reports no analysis and has an empty
        /// Moments array.
        /// </summary>
        public bool Available{get;set;}
        public string Headline{get;set;}="";
        public int Decisions{get;set;}
        public int Good{get;set;}
        public int Doubtful{get;set;}
        public int Bad{get;set;}
        public int VeryBad{get;set;}
        public int Failures{get;set;}
        public AnalysisMoment[] Moments{get;set;}=[];
    }
    sealed record AnalysisRefresh(
        string GameId,
        long StateVersion,
        GameAnalysis Analysis,
        bool AnalysisPending,
        string Revision);
    sealed class PresentationEvent
    {
        public long StateVersion{get;set;}
        public string Kind{get;set;}="";
        /// <summary>
        /// Before and After start as fresh GameState objects, so readers never see null positions
        /// on a default event.
        /// </summary>
        public GameState Before{get;set;}=new();
        public GameState After{get;set;}=new();
        public Move? Move{get;set;}
        public string? RollId{get;set;}
    }
    sealed class GameEnvelope
    {
        /// <summary>
        /// ProfileRevision and CommandReceipt start null despite their non-nullable types, so code
        /// reading them assumes they were assigned; unassigned timing fields fall back to 15, 120
        /// and 180 seconds, ProtocolVersion to 1 and CanRequestRematch to true.
        /// </summary>
        public string ProfileRevision{get;set;}=null!;
        public bool ProfilesUnchanged{get;set;}
        public CommandReceipt CommandReceipt{get;set;}=null!;
        public DateTimeOffset? ControlExpiresAt{get;set;}
        public bool PresentationGap{get;set;}
        public string? DecisionKind{get;set;}
        public long ResignationRejectedAt{get;set;}
        public bool CanQueueResignation{get;set;}
        public DateTimeOffset? DecisionExpiresAt{get;set;}
        public bool SeriesDecisionPending{get;set;}
        public bool WaitingForNextRound{get;set;}
        public SeriesSummary? Series{get;set;}
        public string? RatingRefillPlayerId{get;set;}
        public bool CanQueueDouble{get;set;}
        public bool AnalysisPending{get;set;}
        public bool ClockPaused{get;set;}
        public string? RollId{get;set;}
        public long StateVersion{get;set;}
        public DateTimeOffset ServerNow{get;set;}
        public Side ControlSide{get;set;}
        public DateTimeOffset ControlStartedAt{get;set;}
        public double WhiteBankSeconds{get;set;}
        public double RedBankSeconds{get;set;}
        public string? EndReason{get;set;}
        public bool CanUndo{get;set;}
        public bool CanAutoBearOffTurn{get;set;}
        public bool DoubleOfferPending{get;set;}
        public bool AwaitingOpponentDecision{get;set;}
        public bool ResignationOfferPending{get;set;}
        public WinKind? ResignationOfferKind{get;set;}
        public string RoundId{get;set;}="";
        public string[] AllowedActions{get;set;}=[];
        public PresentationEvent[] PresentationEvents{get;set;}=[];
        public bool CanRequestRematch{get;set;}=true;
        public MoveCorrection? MoveCorrection{get;set;}
        public int ProtocolVersion{get;set;}=1;
        public string GameId{get;set;}="";
        public GameState State{get;set;}=GameState.Opening();
        public string Phase{get;set;}="";
        public int TurnGraceSeconds{get;set;}=15;
        public int TurnHardLimitSeconds{get;set;}=120;
        public int BankInitialSeconds{get;set;}=180;
        public Move[] LegalMoves{get;set;}=[];
        public Move? LastMove{get;set;}
        public PlayerSummary Human{get;set;}=new();
        public PlayerSummary Opponent{get;set;}=new();
        public GameAnalysis Analysis{get;set;}=new();
        public string? DoubleDecision{get;set;}
    }
    /// <summary>
    /// async void, so exceptions are not returned to any caller; the checkbox state decides between
    /// stopping and starting.
    /// </summary>
    private async void RefreshAutomatedPlayEnablement()
    {
        if(!automatedTestPlayer.IsChecked.GetValueOrDefault())
        {
            StopAutomatedPlay();
            // Only the unchecked path schedules automation after stopping, passing a reason
            // string.
            ScheduleAutomation("test-player-disabled");
            return;
        }
        // Stops without scheduling when the toggle is hidden, current is null, its State is null,
        // or the game is finished.
        if(!automatedTestPlayer.IsVisible||current is not{State.Finished:false})
        {
            StopAutomatedPlay();
            return;
        }
        // Disabling the toggle while the resume post is awaited keeps the user from re-entering
        // this method midway; the finally block re-enables it even on early return or exception.
        automatedTestPlayer.IsEnabled=false;
        try
        {
            if(current.ClockPaused&&!await Post("api/session-game/commands/development/resume",
                null,false))
            {
                StopAutomatedPlay();
                return;
            }
            // The await can let the view be disposed or the toggle hidden, so both are checked
            // again before starting.
            if(disposed||!automatedTestPlayer.IsVisible)
            {
                StopAutomatedPlay();
                return;
            }
            doubleRequested=false;
            automationSuspended=false;
            // Linking to lifetime means disposing the view also cancels automated play.
            automatedPlay=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            options.IsVisible=false;
            ScheduleAutomation("test-player-enabled");
        }
        finally
        {
            automatedTestPlayer.IsEnabled=true;
        }
    }
}
