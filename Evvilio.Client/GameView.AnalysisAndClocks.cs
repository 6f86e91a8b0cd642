/*
 * Builds the post-game analysis view, keeps the game, bank and turn clocks and their bells
 * current, and wires the game screen's buttons and toggles. The analysis view has a summary line
 * followed by one card per key moment, with two read-only mini boards per card. Clock time is kept
 * in two ways. Per-side game time is banked in humanElapsed/opponentElapsed whenever SyncClock
 * switches sides, and RefreshClocks adds the live slice on top. Bank and turn limits are instead
 * computed from the server snapshot in current, shifted by serverClockOffset. Automation is
 * funneled through ScheduleAutomation, which coalesces requests into one background dispatcher
 * pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;
public sealed partial class GameView : UserControl, IDisposable
{
 /// <summary>
 /// The summary always comes first. Then either a single "nothing found" line appears, or one
 /// bordered card per moment. Each card shows the same pre-decision position twice: on the left
 /// with the played moves in red, on the right with the recommended moves in green.
 /// </summary>
 private void BuildCompletedAnalysis(GameAnalysis value)
 {
  var summary=new TextBlock{Text=AnalysisSummary(value),Foreground=new SolidColorBrush(Color.Parse("#8EE0B3")),FontSize=16,FontWeight=FontWeight.SemiBold,TextWrapping=TextWrapping.Wrap,MaxWidth=1000};
  SetTextDirection(summary,summary.Text);
  analysisContent.Children.Add(summary);
  if(value.Moments.Length==0)
  {
   analysisContent.Children.Add(new TextBlock{Text=T("לא נמצאו החלטות משמעותיות להצגה על הלוח.","No significant decisions were found to show on the board."),Foreground=new SolidColorBrush(Color.Parse("#BFD1D3")),FontSize=15});
   return;
  }
  foreach(var moment in value.Moments)
  {
   var title=new TextBlock{Text=T($"החלטה {moment.Turn} — השפעה {Impact(moment.Impact)}",$"Decision {moment.Turn} — {Impact(moment.Impact)} impact"),Foreground=new SolidColorBrush(Color.Parse("#F2D79A")),FontSize=18,FontWeight=FontWeight.Bold};
   SetTextDirection(title,title.Text);
   var boards=new Grid{ColumnDefinitions=new("*,*"),ColumnSpacing=14};
   // Each board receives only its own move list and an empty list for the other kind, so each
   // board draws just one set of arrows.
   var played=AnalysisBoardPanel(T("המהלך שלך","Your move"),moment.Played,moment.Position,moment.PlayedMoves,Array.Empty<Move>(),"#EF5350");
   boards.Children.Add(played);
   var recommended=AnalysisBoardPanel(T("ההמלצה","Recommendation"),moment.Recommended,moment.Position,Array.Empty<Move>(),moment.RecommendedMoves,"#43D17C");
   Grid.SetColumn(recommended,1);
   boards.Children.Add(recommended);
   analysisContent.Children.Add(new Border
   {
    Background=new SolidColorBrush(Color.Parse("#102630")),
    BorderBrush=new SolidColorBrush(Color.Parse("#44636E")),
    BorderThickness=new(1),
    CornerRadius=new(12),
    Padding=new(18),
    Child=new StackPanel{Spacing=12,Children={title,boards}}
   });
  }
 }
 /// <summary>
 /// The mini board ignores hit testing, so it never takes checker input. It is forced left-to-right
 /// so the board geometry is not mirrored under a right-to-left UI. It copies Reversed and
 /// PlayerUsesDark from the main board so it matches the orientation and colors the player is used
 /// to.
 /// </summary>
 private Control AnalysisBoardPanel(string label,string notation,GameState position,IReadOnlyList<Move> played,IReadOnlyList<Move> recommended,string color)
 {
  var title=AnalysisMoveRow(label,notation,color);
  var miniBoard=new BoardControl{State=position,Height=260,MinWidth=420,IsHitTestVisible=false,FlowDirection=FlowDirection.LeftToRight,Reversed=board.Reversed,PlayerUsesDark=board.PlayerUsesDark,AnalysisMode=true,AnalysisPlayedMoves=played,AnalysisRecommendedMoves=recommended};
  return new StackPanel{Spacing=8,Children={title,miniBoard}};
 }
 /// <summary>
 /// The notation block stays left-to-right so move notation is not reordered, while the row itself
 /// follows the UI direction to put the swatch on the reading-start side.
 /// </summary>
 private Control AnalysisMoveRow(string label,string notation,string color)
 {
  var swatch=new Ellipse{Width=13,Height=13,Fill=new SolidColorBrush(Color.Parse(color)),VerticalAlignment=VerticalAlignment.Center};
  var text=new TextBlock{Text=label+":",Foreground=Brushes.White,FontSize=16,VerticalAlignment=VerticalAlignment.Center};
  var notationText=new TextBlock{Text=notation,FlowDirection=FlowDirection.LeftToRight,TextAlignment=TextAlignment.Left,Foreground=Brushes.White,FontSize=16,FontWeight=FontWeight.SemiBold,VerticalAlignment=VerticalAlignment.Center};
  return new StackPanel{Orientation=Orientation.Horizontal,FlowDirection=rightToLeft?FlowDirection.RightToLeft:FlowDirection.LeftToRight,Spacing=8,Children={swatch,text,notationText}};
 }
 /// <summary>
 /// A status prefix is built first, and a pending analysis outranks a partial one. With no usable
 /// decisions, only that status or the "not enough decisions" text is returned.
 /// </summary>
 private string AnalysisSummary(GameAnalysis value)
 {
  var analysisState=current?.AnalysisPending==true?T("הניתוח עדיין מתעדכן.","Analysis is still updating."):value.Failures>0?T("הניתוח חלקי: לא כל התורים נבדקו.","Partial analysis: not all turns were reviewed."):"";
  if(!value.Available||value.Decisions<=0) return analysisState.Length>0?analysisState:T("לא היו מספיק החלטות כדי להפיק המלצות.","There were not enough decisions to produce recommendations.");
  // The verdict is ordered from worst to best. For example, Good=5, VeryBad=0, Bad=0 and
  // Doubtful=1 gives "well-played", Doubtful=2 gives "solid with a few", and Good=0 always gives
  // the worst verdict.
  var verdict=value.Good==0||value.VeryBad>0?T("יש כמה החלטות חשובות שכדאי לשפר.","Several important decisions can be improved."):value.Bad>0||value.Doubtful>1?T("משחק יציב, עם כמה החלטות שכדאי לשפר.","A solid game with a few decisions to improve."):T("משחק טוב עם החלטות מדויקות.","A well-played game.");
  return (analysisState.Length>0?analysisState+"\n":"")+verdict+"\n"+T($"{value.Good} החלטות טובות מתוך {value.Decisions} שנבדקו. המצבים החשובים מוצגים על הלוח למטה.",$"{value.Good} good decisions out of {value.Decisions} reviewed. Important positions are shown on the boards below.");
 }
 /// <summary>
 /// The text is wrapped in Unicode left-to-right isolate marks (U+2066 … U+2069) so notation keeps
 /// its order inside Hebrew text. The bar and off tokens are replaced as plain substrings.
 /// </summary>
 string MoveText(string text)=>"\u2066"+text.Replace("bar",T("הבר","bar")).Replace("off",T("הוצאה","bear off"))+"\u2069";
 /// <summary>
 /// Any value other than "large" or "medium" is shown as small.
 /// </summary>
 string Impact(string impact)=>impact=="large"?T("גדולה","large"):impact=="medium"?T("בינונית","medium"):T("קטנה","small");
 private void SetTextDirection(TextBlock block,string text)
 {
  // Direction and alignment come from the current language code via UiText.IsRtl, not from the
  // characters in the text.
  var rtl=UiText.IsRtl(languageCode);
  block.FlowDirection=rtl?FlowDirection.RightToLeft:FlowDirection.LeftToRight;
  block.TextAlignment=rtl?TextAlignment.Right:TextAlignment.Left;
 }
 /// <summary>
 /// The bank is charged only for control time beyond the grace period. The charge at now minus the
 /// charge at the snapshot's server time gives what accrued since the snapshot. For example, with
 /// grace 10, a snapshot 12 s into control and now 15 s in, the result is 5-2=3. Finished or paused
 /// games accrue nothing.
 /// </summary>
 private double BankChargeSinceSnapshot(GameEnvelope snapshot,DateTimeOffset now)
 {
  double ChargeAt(DateTimeOffset at)=>Math.Max(0,(at-snapshot.ControlStartedAt).TotalSeconds-snapshot.TurnGraceSeconds);
  if(snapshot.State.Finished||snapshot.ClockPaused)return 0;
  return Math.Max(0,ChargeAt(now)-ChargeAt(snapshot.ServerNow));
 }
 private void RefreshBankWarning()
 {
  double ChargeAt(DateTimeOffset at)=>Math.Max(0,(at-current!.ControlStartedAt).TotalSeconds-current.TurnGraceSeconds);
  if(current==null)return;
  // Local UTC is moved into the server's time base because ControlStartedAt and ServerNow are
  // server times.
  var now=DateTimeOffset.UtcNow+serverClockOffset;
  var charging=!current.State.Finished&&!current.ClockPaused;
  var chargeSinceSnapshot=BankChargeSinceSnapshot(current,now);
  // Only the side in control is charged, and each bank is clamped at zero.
  var white=Math.Max(0,current.WhiteBankSeconds-(current.ControlSide==Side.White?chargeSinceSnapshot:0));
  var red=Math.Max(0,current.RedBankSeconds-(current.ControlSide==Side.Red?chargeSinceSnapshot:0));
  humanBankProgress.Value=white;
  opponentBankProgress.Value=red;
  var waitingLabel=T("המתנה מצטברת","Cumulative waiting");
  humanBankLabel.Text=waitingLabel;
  opponentBankLabel.Text=waitingLabel;
  // The bell counter is keyed by game and round, so a new round starts ringing from the first step
  // again.
  var round=current.GameId+":"+current.RoundId;
  if(bankBellRound!=round)
  {
   bankBellRound=round;
   lastBankBell=-1;
  }
  // The bell rings only while White is in control, the clock is running, turn time remains, grace
  // has passed and the bank is in (0,30].
  if(charging&&current.ControlSide==Side.White&&RemainingControlSeconds(current)>0&&ChargeAt(now)>0&&white>0&&white<=30)
  {
   // Bell index is one step per 5 seconds spent: a bank of 30 gives 0, 24 gives 1, and 4 gives 5.
   // The lastBankBell check rings each step once.
   var bell=(int)Math.Floor((30-white)/5);
   if(bell>lastBankBell)
   {
    lastBankBell=bell;
    PlayTimerBell();
   }
  }
  if(current.State.Finished)return;
  // The snapshot bank rising above a minute re-arms the warning, so it can show again after a
  // later drop.
  if(current.WhiteBankSeconds>60)
  {
   bankWarningShown=false;
   return;
  }
  if(current.ControlSide==Side.White&&!bankWarningShown)
  {
   bankWarningShown=true;
   SetStatus(T("נותרה לך פחות מדקה במכסת ההמתנה. המשך השהיה יגרור הפסד.","Less than one minute remains in your waiting allowance. Further delay will result in a loss."));
  }
 }
 /// <summary>
 /// Time since clockMark is credited to the side that was running before the mark moves. This
 /// method must run at every side change or pause, otherwise elapsed time lands on the wrong
 /// player.
 /// </summary>
 private void SyncClock(Side next,bool running)
 {
  var now=DateTime.UtcNow;
  var elapsed=now-clockMark;
  if(clockRunning)
  {
   if(clockSide==Side.White)humanElapsed+=elapsed;else opponentElapsed+=elapsed;
  }
  clockMark=now;clockSide=next;
  clockRunning=running&&current?.ClockPaused!=true;
  RefreshClocks();
 }
 /// <summary>
 /// The live slice is added to copies only. Committing happens only in SyncClock, so repeated
 /// refreshes never double-count. The mm\:ss format shows the minutes and seconds components only.
 /// </summary>
 private void RefreshClocks()
 {
  var human=humanElapsed;var opponent=opponentElapsed;
  var live=DateTime.UtcNow-clockMark;
  if(clockRunning){if(clockSide==Side.White)human+=live;else opponent+=live;}
  humanTime.Text=T($"משחק {human:mm\\:ss}",$"Game time {human:mm\\:ss}");
  opponentTime.Text=T($"משחק {opponent:mm\\:ss}",$"Game time {opponent:mm\\:ss}");
  SetTextDirection(humanTime,humanTime.Text);SetTextDirection(opponentTime,opponentTime.Text);
 }
 private void SyncCheckerInput(){
  if(current==null)return;
  // Board input is tagged with the session, round and roll ids current at this moment.
  board.InputTurn=(stateCursor.Session,current.RoundId,current.RollId);
  // Taps are buffered only while a presentation, dice roll or auto bear-off is animating and White
  // could otherwise legally move right now with no overlay, pause or pending offer blocking.
  board.BufferTapsDuringAnimation=(presentationInFlight||diceRolling||autoBearingOff)
   &&!automationSuspended&&!mouseWarningOverlay.IsVisible&&!resignationOverlay.IsVisible
   &&!current.State.Finished&&current.State.Turn==Side.White&&current.State.Die1>0&&!current.ClockPaused
   &&!current.AwaitingOpponentDecision&&!current.DoubleOfferPending&&!current.ResignationOfferPending
   &&current.LegalMoves.Length>0;
 }
 private void RefreshTurnClock()
 {
  // Bars are zeroed and made transparent rather than hidden, so the layout keeps their space.
  if(disposed||current==null||current.State.Finished||current.ClockPaused){humanTurnProgress.Value=opponentTurnProgress.Value=0;humanTurnProgress.Opacity=opponentTurnProgress.Opacity=0;return;}
  humanTurnProgress.Opacity=opponentTurnProgress.Opacity=1;
  var remaining=RemainingControlSeconds(current);
  var human=current.ControlSide==Side.White;
  humanTurnProgress.IsVisible=opponentTurnProgress.IsVisible=true;
  // Progress is shown only for turns whose hard limit is 120 seconds, and only on the bar of the
  // side in control.
  humanTurnProgress.Value=human&&current.TurnHardLimitSeconds==120?remaining:0;
  opponentTurnProgress.Value=!human&&current.TurnHardLimitSeconds==120?remaining:0;
  // A new ControlStartedAt marks a new control period, so the bell state and the expiry warning
  // are reset for it.
  if(current.ControlStartedAt!=observedControlStartedAt)
  {
   observedControlStartedAt=current.ControlStartedAt;
   lastTurnBell=-1;
   turnExpiryWarningShown=false;
  }
  // Only the player's clock makes sound.
  if(human&&current.TurnHardLimitSeconds==120&&TurnBellSchedule.Threshold(remaining) is {} threshold&&threshold!=lastTurnBell)
  {
   lastTurnBell=threshold;
   turnBellEmissionCount++;
   PlayTimerBell();
   LogClient("turn_bell_played",new{threshold,sound=sound.IsChecked.GetValueOrDefault()});
  }
  // The status message shows once per control period, when 30 seconds or less remain.
  if(!turnExpiryWarningShown&&human&&current.TurnHardLimitSeconds==120&&remaining<=30)
  {turnExpiryWarningShown=true;SetStatus(T("התור שלך","Your turn"));}
 }
 /// <summary>
 /// While a posted run is pending, further requests are dropped. The flag is cleared before
 /// RunAutomation starts, so requests made during a run queue one more pass. Background priority
 /// lets pending UI work go first, and nothing runs while preferences are loading.
 /// </summary>
 private void ScheduleAutomation(string reason){if(disposed||automationScheduled||loadingPreferences)return;automationScheduled=true;LogClient("automation_scheduled",new{reason,state=StateSummary()});Dispatcher.UIThread.Post(async()=>{automationScheduled=false;await RunAutomation(reason);},DispatcherPriority.Background);}
 /// <summary>
 /// A reentrancy flag allows one pass attempt at a time. When resigning is possible, the pass waits
 /// 3 s, and disposal cancels that wait.
 /// </summary>
 async Task MaybePassClosedHome()
 {
  if(closedHomePassInFlight)return;
  closedHomePassInFlight=true;
  try{
  var snapshot=current;
  if(HasAction("resign"))await Task.Delay(3000,lifetime.Token);
  // After the delay the snapshot may be stale. The pass is posted only if the game, round and
  // state version are unchanged, the pass is still offered, and no request is in flight.
  if(disposed||automationSuspended||snapshot==null||current==null||current.GameId!=snapshot.GameId||
   current.RoundId!=snapshot.RoundId||current.StateVersion!=snapshot.StateVersion||!HasAction("pass-closed-home")||
   resignationOverlay.IsVisible||requestsInFlight!=0)return;
  await Post("api/session-game/commands/pass-closed-home");
  }catch(OperationCanceledException) when(disposed){}
  finally{closedHomePassInFlight=false;
   // If the pass is still offered afterwards, because it was skipped or failed, automation is
   // rescheduled so it gets retried.
   if(!disposed&&!automationSuspended&&HasAction("pass-closed-home"))ScheduleAutomation("closed-home-pass-updated");}
 }
 async Task MaybeAutoRoll(){
  if(automationSuspended||doubleFlowInFlight||autoRollInFlight||diceRolling||!HasAction("roll"))return;
  autoRollInFlight=true;
  try{await RollDice(false);}finally{autoRollInFlight=false;}
 }
 /// <summary>
 /// Web defaults give camelCase property names and case-insensitive reading.
 /// </summary>
 static readonly JsonSerializerOptions GameJson=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// One JSON line {"type":…,"data":…} per event in client.log. Board input is the hot, routine event
 /// and goes through the log's queue; every other event is written at once.
 /// </summary>
 static void LogClient(string type,object? data)=>ClientGameLog.Write(JsonSerializer.Serialize(new{type,data},GameJson),type=="board_input");
 /// <summary>
 /// This compact state snapshot for log entries is null when no game is loaded.
 /// </summary>
 object StateSummary()=>current is{}?new{current.State.Turn,current.State.Finished,current.State.Die1,current.State.Die2,remaining=current.State.RemainingDice.ToArray(),current.State.WhiteOff,current.State.RedOff,legalMoveCount=current.LegalMoves.Length,can=current.CanAutoBearOffTurn,autoRoll=autoRoll.IsChecked,autoBearOff=autoBearOff.IsChecked,diceRolling,autoRollInFlight,autoBearingOff,requestsInFlight,boardBusy=board.IsBusy}:null;
 /// <summary>
 /// Hit testing is turned off instead of IsEnabled, and the button is dimmed to 0.45 opacity.
 /// </summary>
 static void SetAvailable(Button button,bool available){button.IsHitTestVisible=available;button.Opacity=available?1.0:0.45;}
 private void OnCancelResignation(object? sender,RoutedEventArgs e)=>CancelResignation();
 private void OnRejectionOk(object? sender,RoutedEventArgs e)=>DismissResignationRejection();
 private void OnSeriesGames(object?sender,RoutedEventArgs e)
 {
  if(current is{State.Finished:true,Series:{Rounds.Length:>0}series})ShowSeriesGames(current,series.Rounds);
 }
 /// <summary>
 /// The whole of client.log is read, with every line parsed as JSON. A line lacking type, data or
 /// data.rollId throws. The method counts dice_sound_started entries for the given roll id.
 /// </summary>
 internal static int CountDiceSoundStarts(string id)
 {
  var count=0;
  foreach(var line in File.ReadLines(System.IO.Path.Combine(ClientPaths.DataDirectory,"client.log")))
  {
   using var document=JsonDocument.Parse(line);
   var root=document.RootElement;
   if(root.GetProperty("type").GetString()=="dice_sound_started"&&root.GetProperty("data").GetProperty("rollId").GetString()==id)count++;
  }
  return count;
 }
 private void LogBoardInput(object detail)=>LogClient("board_input",new{gameId,detail,state=StateSummary()});
 private void OnCheckerDragChanged(bool active){if(!active)ScheduleAutomation("checker-drag-released");}
 private Task RollFromBoard()=>RollDice(false);
 private Task ContinueFromBoard()=>ContinueTurn(false);
 private async void OnRollAsync(object? sender,RoutedEventArgs e)=>await RollDice(false);
 private async void OnDoubleAsync(object? sender,RoutedEventArgs e)=>await RequestDouble();
 private void OnResign(object? sender,RoutedEventArgs e)=>RequestResignation();
 private async void OnLobbyAsync(object?sender,RoutedEventArgs e)
 {
  // The next round takes precedence. Otherwise a rematch request is raised with the opponent and
  // target points, but only when rematching is allowed and not already pending.
  if(HasAction("next-round"))await StartNew();
  else if(!RematchExpired&&!rematchPending&&current is{CanRequestRematch:true,SeriesDecisionPending:false}&&gameId!=null)RematchRequested?.Invoke(gameId,current.Opponent.Id,current.Opponent.Name,current.State.TargetPoints);
 }
 private async void OnAcceptAsync(object? sender,RoutedEventArgs e)=>await RespondToOffer(true,false);
 private async void OnDeclineAsync(object? sender,RoutedEventArgs e)=>await RespondToOffer(false,false);
 private void OnDoubleResultOk(object?sender,RoutedEventArgs e)=>doubleResultDismissed?.TrySetResult(true);
 private void OnBack(object? sender,RoutedEventArgs e)
 {
  // Leaving is refused with a status message while CanReturnToLobby is false.
  if(!CanReturnToLobby){SetStatus(T("אי אפשר לעזוב משחק פעיל.","You cannot leave an active game."));return;}
  PlayCue(390,18);BackRequested?.Invoke();
 }
 private async void OnDevelopmentAsync(object? sender,RoutedEventArgs e)=>await ToggleDevelopmentPanel();
 private void OnPreview(object? sender,RoutedEventArgs e)
 {board.Reversed=!reverse.IsChecked!.Value;board.InvalidateVisual();SavePreferencesSoon();}
 private void OnDark(object? sender,RoutedEventArgs e)
 {board.PlayerUsesDark=dark.IsChecked!.Value;board.InvalidateVisual();SavePreferencesSoon();}
 /// <summary>
 /// Turning auto-roll on hides the manual roll button, and scheduling automation lets a roll that
 /// is due happen right away.
 /// </summary>
 private void OnAutoRoll(object? sender,RoutedEventArgs e){board.ManualRollEnabled=!autoRoll.IsChecked!.Value;roll.IsVisible=!autoRoll.IsChecked!.Value;Update();ScheduleAutomation("auto-roll-option");SavePreferencesSoon();}
 private void OnOptionChanged(object? sender,RoutedEventArgs e)=>SavePreferencesSoon();
 private void OnAutoBearOff(object? sender,RoutedEventArgs e){ScheduleAutomation("auto-bear-off-option");SavePreferencesSoon();}
 private void OnSavePreferenceChanged(object? sender,RoutedEventArgs e)=>SavePreferencesSoon();
 private void OnLayoutGuide(object? sender,RoutedEventArgs e){board.ShowLayoutGuide=layoutGuide.IsChecked!.Value;board.InvalidateVisual();}
 private void OnPreviewSound(object? sender,RoutedEventArgs e)=>PlayCue(560,30);
 private void OnSaveLayout(object? sender,RoutedEventArgs e){PlayCue(640,35);SetStatus(T("נשמר: ","Saved: ")+board.SaveLayoutSnapshot());}
 private void OnResetLayout(object? sender,RoutedEventArgs e){PlayCue(330,55);board.ResetLayout();}
 /// <summary>
 /// Point 1's checker count cycles through 5, 9, 12, 15 and 0. For example, 7 becomes 9 and 15
 /// becomes 0. The absolute value is read, and a positive count is written back.
 /// </summary>
 private void OnTestPoint(object? sender,RoutedEventArgs e){var count=Math.Abs(board.State.Points[1]);board.State.Points[1]=count<5?5:count<9?9:count<12?12:count<15?15:0;RefreshTestLabels();board.InvalidateVisual();}
 private void OnTestBar(object? sender,RoutedEventArgs e){board.State.WhiteBar=NextBar(board.State.WhiteBar);RefreshTestLabels();board.InvalidateVisual();}
 private void OnTestRedBar(object? sender,RoutedEventArgs e){board.State.RedBar=NextBar(board.State.RedBar);RefreshTestLabels();board.InvalidateVisual();}
 /// <summary>
 /// White's borne-off count steps up by one and wraps from 15 back to 0.
 /// </summary>
 private void OnTestOff(object? sender,RoutedEventArgs e){board.State.WhiteOff=board.State.WhiteOff>=15?0:board.State.WhiteOff+1;RefreshTestLabels();board.InvalidateVisual();}
}
