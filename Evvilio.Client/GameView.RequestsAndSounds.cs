/*
 * Handles the player's doubling cube requests, the decision countdown, automatic passing of
 * blocked turns, dice animation, sound cues and Post, which sends every state-changing command to
 * the server. RequestDouble either posts a double at once through OfferDouble or, while the double
 * cannot be sent yet, keeps it as a queued request that a second click cancels. Post lets only one
 * request through requestGate at a time and tags game commands with the game id and expected
 * version. On failure or an unusable reply it suspends automation and queues an ambiguous retry;
 * on success it presents the remote events. Async steps read stateCursor.Session first and drop
 * their work if the session has moved on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Evvilio.Game;

namespace Evvilio.Client;

public sealed partial class GameView:UserControl,IDisposable
{
 /// <summary>
 /// The checks run in a fixed order, each showing a short notice and returning early. A queued
 /// request is cancelled before any limit check, so a second click still cancels even if the cube
 /// state has changed since the first.
 /// </summary>
 private async System.Threading.Tasks.Task RequestDouble()
 {
  if(current==null||current.State.Finished)return;
  if(current.AwaitingOpponentDecision)
  {
   board.ShowCubeNotice(T("הבקשה כבר נשלחה להחלטת היריב","Request sent to opponent"),1800);
   return;
  }
  if(doubleRequested)
  {
   doubleRequested=false;
   Update();
   PlayDecisionSound();
   board.ShowCubeNotice(T("בקשת ההכפלה בוטלה","Double request cancelled"),1800);
   return;
  }
  if(current.State.CubeValue>=64)
  {
   board.ShowCubeNotice(T("הקובייה בערך המרבי 64","Maximum cube value is 64"),1800);
   return;
  }
  // A null owner (a centred cube) passes; only a cube held by the other side refuses the double.
  if(current.State.CubeOwner is {} cubeOwner&&cubeOwner!=Side.White)
  {
   board.ShowCubeNotice(T("אי אפשר להכפיל — הקובייה אצל היריב","Cannot double — opponent owns the cube"),1800);
   return;
  }
  // Outside Crawford this passes when the server allows "double" now or the envelope says a double
  // can be queued.
  if(current.State.Crawford||!(HasAction("double")||current.CanQueueDouble))
  {
   board.ShowCubeNotice(T("אין הכפלות בסיבוב הזה","No doubles in this round"),1800);
   return;
  }
  // Here the double cannot be posted immediately, so it is kept in doubleRequested. CanQueueDouble
  // is checked again because the step above also lets through the case where only HasAction was
  // true; if dice are rolling in that case, the click is silently ignored.
  if(!HasAction("double")||diceRolling||autoRollInFlight||autoBearingOff)
  {
   if(!current.CanQueueDouble)return;
   doubleRequested=true;
   Update();
   PlayDecisionSound();
   board.ShowCubeNotice(T("הבקשה פעילה — לחץ שוב לביטול","Request active — click again to cancel"),1800);
   return;
  }
  // Reaching this line means "double" is allowed and no roll, auto roll or auto bear-off is in
  // progress.
  board.ShowCubeNotice(T("בקשת ההכפלה התקבלה","Double request accepted"),1800);
  await OfferDouble();
 }
 private async System.Threading.Tasks.Task<bool> OfferDouble()
 {
  // doubleFlowInFlight stops a second offer while one is posting. The queued request is cleared
  // before posting so it is not sent twice, and the finally block always refreshes the view and
  // reschedules automation.
  if(disposed||doubleFlowInFlight||current==null||!HasAction("double"))return false;
  doubleFlowInFlight=true;
  doubleRequested=false;
  PlayDecisionSound();
  try{return await Post("api/session-game/commands/double");}
  finally{doubleFlowInFlight=false;Update();ScheduleAutomation("double-flow-finished");}
 }
 private async System.Threading.Tasks.Task ShowAcceptedDouble()
 {
  // RunContinuationsAsynchronously keeps whoever completes this source from running the rest of
  // this method inline. The result stays up until it is dismissed or for 5 seconds, whichever
  // comes first.
  doubleResultDismissed=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
  Update();
  await System.Threading.Tasks.Task.WhenAny(doubleResultDismissed.Task,System.Threading.Tasks.Task.Delay(5000));
  doubleResultDismissed=null;
  Update();
 }
 private void RefreshDecisionCountdown()
 {DoubleTimerTick(null,EventArgs.Empty);doubleProgress.IsVisible=true;if(!doubleTimer.IsEnabled)doubleTimer.Start();}
 private void StopDoubleCountdown()
 {lastDoubleBell=null;doubleTimer.Stop();doubleProgress.IsVisible=false;}
 private void DoubleTimerTick(object?sender,EventArgs e)
 {
  if(current==null)
   return;
  // Without a decision deadline, the deadline is one minute after control started. Remaining
  // seconds are measured on the server clock and clamped to 0..60; for example, a deadline of
  // 12:00:40 with a local time plus offset of 12:00:15 gives 25.
  var expiresAt=current.DecisionExpiresAt??current.ControlStartedAt.AddMinutes(1);
  doubleProgress.Value=Math.Clamp((expiresAt-(DateTimeOffset.UtcNow+serverClockOffset)).TotalSeconds,0,60);
  // Rings only for White's decision in an unfinished game at 30 seconds or fewer, and only when
  // the threshold differs from the last one rung, so each threshold sounds once per countdown.
  if(current.ControlSide==Side.White&&!current.State.Finished&&doubleProgress.Value<=30
   &&TurnBellSchedule.Threshold(doubleProgress.Value)is{} bell&&lastDoubleBell!=bell)
  {
   lastDoubleBell=bell;
   PlayTimerBell();
  }
 }

 /// <summary>
 /// Requires auto roll to be checked, a move to undo, an empty White bar and no positive count at
 /// any Points index from 7 upward.
 /// </summary>
 private bool CanAutoFinishBearOff(GameEnvelope snapshot)=>
  autoRoll.IsChecked==true&&snapshot.CanUndo&&snapshot.State.WhiteBar==0
   &&!snapshot.State.Points.Skip(7).Any(point=>point>0);

 /// <summary>
 /// A blocked roll passes automatically when the server offers "pass-blocked-turn" and either no
 /// move has been made yet or the position already qualifies for the auto bear-off finish.
 /// </summary>
 private bool CanAutoPassBlockedRoll(GameEnvelope snapshot)=>
  snapshot.AllowedActions.Contains("pass-blocked-turn",StringComparer.Ordinal)
  &&(!snapshot.CanUndo||CanAutoFinishBearOff(snapshot));

 /// <summary>
 /// True when automation is not suspended, it is White's turn in an unfinished game, the clock is
 /// running, and a closed-home pass, an auto-passable blocked roll or a completable auto bear-off
 /// is available.
 /// </summary>
 private bool WillPassTurnAutomatically=>
  !automationSuspended
  &&current is {State:{Turn:Side.White,Finished:false}state}
  &&!current.ClockPaused
  &&(HasAction("pass-closed-home")||CanAutoPassBlockedRoll(current)
   ||autoBearingOff&&HasAction("complete-auto-bear-off"));

 private async System.Threading.Tasks.Task MaybeAdvanceBlockedTurn()
 {
  // The snapshot is kept so that, after the pause, the code can confirm the same game, round and
  // version are still current. noMoveAdvance stops overlapping runs.
  var snapshot=current;
  if(noMoveAdvance||snapshot is not{State:{Turn:Side.White,Finished:false}}
   ||!CanAutoPassBlockedRoll(snapshot))
   return;
  noMoveAdvance=true;
  try
  {
   // The visible blocked roll gets a short beat before the automatic end.
   await System.Threading.Tasks.Task.Delay(snapshot.CanUndo?650:240,lifetime.Token);
   // After the pause of 650 ms (a move can be undone) or 240 ms, everything is checked again. Any
   // state change, a checker drag, the resignation overlay or another request in flight cancels
   // the pass.
   if(!disposed&&!automationSuspended&&current is{State:{Turn:Side.White,Finished:false}}live
    &&live.GameId==snapshot.GameId&&live.RoundId==snapshot.RoundId
    &&live.StateVersion==snapshot.StateVersion&&!board.IsDraggingChecker
    &&!resignationOverlay.IsVisible&&requestsInFlight==0
    &&CanAutoPassBlockedRoll(live))
    await Post("api/session-game/commands/pass-blocked-turn");
  }
  catch(OperationCanceledException) when(disposed){}
  finally
  {
   // If the version moved while this was waiting, automation is rescheduled so the new state is
   // evaluated; cancellation is swallowed only after disposal.
   noMoveAdvance=false;
   if(!disposed&&current?.StateVersion!=snapshot.StateVersion)
    ScheduleAutomation("blocked-turn-updated");
  }
 }
 private async System.Threading.Tasks.Task AnimateDice(PresentationEvent roll,long session)
 {
  // Animations from an older session are dropped, and BeginRollAnimation lets each roll id animate
  // and sound only once. The board shows the Before position while the After dice values tumble,
  // then switches to After.
  string rollSource=roll.Before.Turn==Side.White?"human":"opponent";
  if(disposed||session!=stateCursor.Session
   ||!BeginRollAnimation(roll.RollId,rollSource))
   return;
  board.State=roll.Before;
  board.AnimationDiceSide=roll.Before.Turn;
  board.AnimationDie1=roll.After.Die1;
  board.AnimationDie2=roll.After.Die2;
  board.DiceAnimating=true;
  SetStatus(roll.Before.Turn==Side.White?T("התור שלך","Your turn"):T("היריב משחק…","Opponent is playing…"));
  try
  {
   PlaySound(diceSound);
   await AnimateCommittedDiceMotion(session);
   // If the session changed during the motion, the final state is not applied; the finally block
   // still stops the sound and clears the animation flag.
   if(disposed||session!=stateCursor.Session)
    return;
   board.State=roll.After;
   board.DiceAnimating=false;
   board.InvalidateVisual();
   await System.Threading.Tasks.Task.Delay(20,lifetime.Token);
  }
  finally
  {
   // Runs on every exit, including cancellation of the short delay, so the board never stays in
   // the animating state.
   StopRollSound(roll.RollId,rollSource);
   board.DiceAnimating=false;
   board.InvalidateVisual();
  }
 }
 private bool BeginRollAnimation(string? rollId,string source)
 {
  // TryStart refuses a blank or already seen roll id; the logged reason tells the two apart by
  // whether the id is blank.
  if(!rollPlayback.TryStart(rollId))
  {
   LogClient("dice_sound_skipped",new{rollId,source,reason=string.IsNullOrWhiteSpace(rollId)?"missing_roll_id":"already_played"});
   return false;
  }
  LogClient("dice_sound_started",new{rollId,source});
  return true;
 }
 private void StopRollSound(string rollId,string source)
 {
  // The stop is attempted only on Windows and its errors are ignored, but it is logged on every
  // platform.
  if(OperatingSystem.IsWindows())
   try{diceSound?.Stop();}catch{}
  LogClient("dice_sound_stopped",new{rollId,source});
 }

 private async System.Threading.Tasks.Task ContinueTurn(bool automatedTest=false)
 {
  // Clears the suspension so automation resumes once the player ends the turn; the closed-home
  // pass is used when the server offers it, otherwise end-turn.
  automationSuspended=false;
  LogClient("human_turn_end_requested",StateSummary());
  await Post(HasAction("pass-closed-home")
   ?"api/session-game/commands/pass-closed-home"
   :"api/session-game/commands/end-turn",null,false,null,automatedTest);
 }
 private async System.Threading.Tasks.Task RespondToOffer(bool accept,bool automatedTest=false)
 {
  // The countdown and overlay are closed before posting. A pending resignation offer takes
  // precedence, so the same accept flag maps to resign/accept or resign/reject before
  // double/accept or double/decline.
  StopDoubleCountdown();doubleOfferOverlay.IsVisible=false;
  PlayDecisionSound();
  var action=current?.ResignationOfferPending==true
   ?(accept?"resign/accept":"resign/reject")
   :(accept?"double/accept":"double/decline");
  await Post($"api/session-game/commands/{action}",null,false,null,automatedTest);
 }

 /// <summary>
 /// Delays in milliseconds: fast mode gives 110 for bearing off, 210 for entering from the bar and
 /// 180 otherwise; normal mode gives 558, 675 and 585.
 /// </summary>
 private int MoveDelay(Move move)=>fastAnimations.IsChecked==true
  ? move.To==Game.Move.Off ? 110 : move.From==Game.Move.Bar ? 210 : 180
  : move.To==Game.Move.Off ? 558 : move.From==Game.Move.Bar ? 675 : 585;

 /// <summary>The committed position rests on the board for a short pause,
 /// so the player sees the final board plainly.</summary>
 private async System.Threading.Tasks.Task HoldFinalBoard(GameState final,long session)
 {
  // Skipped for a stale session; the 500 ms hold ends early only through cancellation after
  // disposal.
  if(disposed||session!=stateCursor.Session)
   return;
  board.State=final;
  board.InvalidateVisual();
  try{await System.Threading.Tasks.Task.Delay(500,lifetime.Token);}
  catch(OperationCanceledException)when(disposed){}
 }

 /// <summary>
 /// A null envelope counts as not allowed; names are compared ordinally.
 /// </summary>
 private bool HasAction(string action)=>current?.AllowedActions.Contains(action,StringComparer.Ordinal)==true;
 private async System.Threading.Tasks.Task UndoMove()
 {
  // The undo sound plays only when the server accepted the undo.
  if(await Post(UndoCommandPath))PlaySound(undoSound);
 }
 private void ShowMouseWarning(int cycles)
 {
  mouseWarningOverlay.IsVisible=true;
  Update();
  LogClient("repeated_move_undo_warning",new{cycles,gameId});
 }

 private void PlayCue(int frequency,int duration)
 {
  // Console.Beep is used only on Windows, and errors are ignored.
  if(disposed||sound.IsChecked!=true)return;
  try{if(OperatingSystem.IsWindows())Console.Beep(frequency,duration);}catch{}
 }
 private void PlayOutcomeSound(bool won)
 {
  if(!OperatingSystem.IsWindows()||disposed||sound.IsChecked!=true)return;
  try
  {
   // The previous player and its data stream are disposed before loading, so only one outcome
   // sound is held at a time. Unlike PlaySound, this needs a visible window but not an active one.
   outcomePlayer?.Dispose();outcomeData?.Dispose();
   (outcomeData,outcomePlayer)=LoadSound(won?"victory-applause.wav":"defeat-crowd.wav");
   if(TopLevel.GetTopLevel(this)is Window&&TopLevel.GetTopLevel(this)!.IsVisible)
    outcomePlayer?.Play();
  }
  catch(Exception ex){LogClient("outcome_sound_failed",new{ex.Message});}
 }
 private void PlayMoveSound(GameState? before,Move move,long? committedVersion=null)
 {
  if(disposed)return;
  // The version falls back to the current envelope, then -1. The key, for example "g1:12:13:8:5",
  // lets each move of a committed version sound once.
  var version=committedVersion??current?.StateVersion??-1;
  var key=$"{gameId}:{version}:{move.From}:{move.To}:{move.Die}";
  if(!moveSoundPlayback.TryStart(key))
  {
   LogClient("move_sound_skipped",new{key,reason="already-played"});
   return;
  }
  SoundPlayer? player;
  string kind;
  // With no prior state, the checker sound plays. Otherwise a hit is tested first, so entering
  // from the bar onto a point holding exactly the negated Turn value plays the hit sound; then
  // entry, bearing off and the checker sound follow.
  if(before is null)
  {
   kind="checker";player=checkerSound;
  }
  else if(move.To is>=1 and<=24&&before.Points[move.To]==-(int)before.Turn)
  {
   kind="hit";player=hitSound;
  }
  else if(move.From==Game.Move.Bar)
  {
   kind="enter";player=enterSound;
  }
  else if(move.To==Game.Move.Off)
  {
   kind="bear-off";player=bearOffSound;
  }
  else
  {
   kind="checker";player=checkerSound;
  }
  LogClient("move_sound_requested",new{key,kind,version,move.From,move.To,move.Die});
  PlaySound(player);
 }
 private void PlayTimerBell()
 {
  // Like PlayOutcomeSound, this needs only a visible window, not an active one.
  if(!OperatingSystem.IsWindows()||disposed||sound.IsChecked!=true
   ||TopLevel.GetTopLevel(this)is not Window||!TopLevel.GetTopLevel(this)!.IsVisible)
   return;
  // At most one chime per second.
  var now=DateTimeOffset.UtcNow;
  if((now-lastTimerBellAt).TotalSeconds<1)return;
  // lastTimerBellAt moves only when Play did not throw, so a failed chime does not block the next
  // second.
  try{turnBellSound?.Play();lastTimerBellAt=now;}
  catch(Exception ex){LogClient("timer_bell_failed",new{ex.Message});}
 }
 private void PlayDecisionSound()=>PlaySound(decisionSound);
 private void PlaySound(SoundPlayer? player)
 {
  // Needs an active, visible Window. Stop followed by Play restarts a sound that is already
  // playing; errors are ignored.
  if(!OperatingSystem.IsWindows()||disposed||sound.IsChecked!=true
   ||TopLevel.GetTopLevel(this)is not Window{IsActive:true}
   ||!TopLevel.GetTopLevel(this)!.IsVisible)return;
  try{player?.Stop();player?.Play();}catch{}
 }
 /// <summary>Load a committed sound and surface any load failure.</summary>
 private static (MemoryStream?,SoundPlayer?) LoadSound(string name)
 {
  if(!OperatingSystem.IsWindows())return(null,null);
  try
  {
   // The bear-off name is served by the checker-place asset, and the dice asset is cut down by
   // SoundAssets.FirstDiceClatter. The caller owns both the returned stream and the player and
   // disposes them, as PlayOutcomeSound does; a failure is logged and yields nulls, which the
   // sound helpers skip.
   var assetName=name=="checker-bear-off.wav"?"checker-place.wav":name;
   using var stream=AssetLoader.Open(new Uri("avares://Evvilio.Client/Assets/"+assetName));
   using var buffer=new MemoryStream();
   stream.CopyTo(buffer);
   var data=new MemoryStream(name=="dice-on-wood.wav"
    ?SoundAssets.FirstDiceClatter(buffer.ToArray())
    :buffer.ToArray());
   var player=new SoundPlayer(data);
   player.Load();
   return(data,player);
  }
  catch(Exception ex)
  {
   LogClient("sound_asset_failed",new{name,ex.Message});
   return(null,null);
  }
 }

 /// <summary>One state-changing request.</summary>
 private async System.Threading.Tasks.Task<bool> Post(string path,object?body=null,bool deferPresentation=false,Move?monitoredMove=null,bool automatedTest=false,InterruptedPlay? retry=null)
 {
  if(disposed)return false;
  // Read once: the request belongs to the session and test run it started in.
  var session=stateCursor.Session;
  var testRun=automatedPlay;
  // If the wait is cancelled, the gate was never taken, so it returns without releasing.
  try{await requestGate.WaitAsync(lifetime.Token);}
  catch(OperationCanceledException){return false;}
  // After acquiring the gate, everything is checked again: a changed session, a test request whose
  // test run was replaced, or a retry for another game, session or version releases the gate and
  // fails.
  if(disposed||session!=stateCursor.Session
   ||(automatedTest&&(testRun is null||!ReferenceEquals(testRun,automatedPlay)))
   ||(retry!=null&&(retry.Game!=gameId||retry.Session!=session
    ||retry.Version!=current?.StateVersion)))
  {requestGate.Release();return false;}
  var before=current;
  var expectedVersion=before?.StateVersion;
  // Elapsed time since timestamp 0, a monotonic reading passed to moveUndoPattern.Record.
  var actionTime=Stopwatch.GetElapsedTime(0);
  bool recordedMoveUndoAction=false;
  var game=gameId;
  // A queued retry reuses the request id it recorded.
  var requestId=retry?.Id??Guid.NewGuid().ToString("N");
  // Game commands carry the game identity and the expected version.
  var isGameCommand=game is not null&&path.StartsWith("api/session-game/commands/",StringComparison.Ordinal);
  // Linked to lifetime so disposal cancels the response wait; a game command hands it to
  // PendingCommand with the request id, game, session and expected version.
  var responseWait=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  try
  {
  // PendingCommand exists only for game commands with a known version. The in-flight counter and
  // busy board are undone in the inner finally block.
  var command=isGameCommand&&expectedVersion is not null
   ?new PendingCommand(requestId,game!,session,expectedVersion.Value,responseWait)
   :null;pendingCommand=command;requestsInFlight++;board.IsBusy=true;board.InvalidateVisual();
  LogClient("request",new{path,body,gameId,state=StateSummary()});
  try
  {
   using var request=new HttpRequestMessage(HttpMethod.Post,
    isGameCommand?$"{path}?afterVersion={presentationVersion}":path);
   request.Headers.TryAddWithoutValidation("X-Nino65-Request-Id",requestId);
   if(automatedTest)
    request.Headers.TryAddWithoutValidation(DevelopmentWindow.AutomatedPlayHeader,"1");
   request.Headers.TryAddWithoutValidation("X-Nino65-Compact-Snapshot","1");
   // The last acknowledged profile revision.
   request.Headers.TryAddWithoutValidation("X-Evvilio-Profile-Revision",
    isGameCommand?current?.ProfileRevision??"none":"none");
   if(body is not null)request.Content=JsonContent.Create(body);
   if(isGameCommand)
   {
    request.Headers.TryAddWithoutValidation("X-Nino65-Game-Id",game!);
    request.Headers.TryAddWithoutValidation("X-Nino65-Expected-Version",expectedVersion?.ToString());
   }
   GameEnvelope? snapshot=null;
   try
   {
    using var response=await BoundedMutationTransport.SendAsync(
     http,request,responseWait.Token,mutationTimeout);
    // Once the command is confirmed, its result is taken from the current state.
    if(command?.Confirmed!=true)
    {
     // A handled 401 ends the request with false and skips the other failure handling.
     if(HandleAccountRejection(response,request,session))return false;
     if(!response.IsSuccessStatusCode)
     {
      var rejected=await response.Content.ReadAsStringAsync();
      // Forbidden development access hides the development controls.
      if(response.StatusCode==System.Net.HttpStatusCode.Forbidden
       &&(automatedTest||rejected.Contains("development_access_required",StringComparison.Ordinal)))
       HideDevelopment();
      // A 5xx response leaves the outcome unclear, so a retry is queued with the same request id;
      // other failures are not retried.
      SuspendAutomation(session,expectedVersion);
      if((int)response.StatusCode>=500)
       QueueAmbiguousRetry(path,body,requestId,session,expectedVersion);
      LogClient("request_failed",new{path,status=(int)response.StatusCode,body=rejected});
      if(!disposed&&session==stateCursor.Session)
      {
       // The friendly error stays visible for a few seconds.
       transientStatus=FriendlyError(path,rejected);
       transientStatusUntil=DateTimeOffset.UtcNow.AddSeconds(5);
       SetStatus(transientStatus);
      }
      return false;
     }
     snapshot=await response.Content.ReadFromJsonAsync<GameEnvelope>(new JsonSerializerOptions{PropertyNameCaseInsensitive=true});
    }
   }
   catch(OperationCanceledException) when(command?.Confirmed==true)
   {
     // A confirmed command is not abandoned on cancellation.
    }
   if(disposed||session!=stateCursor.Session)return false;
   var received=snapshot;
   // A confirmed command takes the current state. A rejected body is accepted only as a
   // retransmit, when it is protocol 1, for this game, newer than the expected version and not
   // newer than the cursor; otherwise it is null.
   if(command?.Confirmed==true)snapshot=current;
   else if(snapshot!=null&&!AcceptSnapshot(snapshot,session))
    // A body the cursor has already moved past is a retransmit of a state
    // already presented: the current state stands as the outcome.
    snapshot=command!=null&&snapshot.ProtocolVersion==1&&snapshot.GameId==command.Game
     &&snapshot.StateVersion>command.ExpectedVersion&&stateCursor.GameId==command.Game
     &&stateCursor.Version>=snapshot.StateVersion?current:null;
   // A missing, unreadable or unusable body suspends automation and queues a retry, because the
   // command may have committed.
   if(snapshot==null)
   {
    SuspendAutomation(session,expectedVersion);
    QueueAmbiguousRetry(path,body,requestId,session,expectedVersion);
    LogClient("mutation_snapshot_unusable",new{path,expectedGame=gameId,expectedSession=session,receivedProtocol=received?.ProtocolVersion,receivedVersion=received?.StateVersion});
    return false;
   }
   // Moves and undos within the same roll count towards the repeated undo warning.
   if((monitoredMove!=null||path==UndoCommandPath)&&before is{State:{Turn:Side.White}}
    &&before.RollId is{Length:>0}rollBeforeResponse&&before.GameId==snapshot.GameId
    &&before.RoundId==snapshot.RoundId&&rollBeforeResponse==snapshot.RollId
    &&snapshot.State.Turn==Side.White&&!snapshot.State.Finished
    &&snapshot.StateVersion==before.StateVersion+1)
   {
    // This requires exactly one version step within the same roll id, still on White's unfinished
    // turn. A positive cycle count from Record shows the warning.
    var actionDescriptor=new MoveUndoPattern.Roll(session,snapshot.GameId,snapshot.RoundId,rollBeforeResponse);
    var cycles=moveUndoPattern.Record(
     actionDescriptor,
     before.StateVersion,
     actionTime,
     monitoredMove);
    recordedMoveUndoAction=true;
    if(cycles>0)
    {ShowMouseWarning(cycles);}
   }
   LogClient("response",new{path,gameId,state=StateSummary(),snapshot.CanAutoBearOffTurn});
   if(!deferPresentation)
   {
    // A roll's committed version is the one after the expected version.
    var confirmedRollVersion=path==RollCommandPath
     ? expectedVersion+1
     : null;
    // For a roll with expected version 41, the confirmed roll version is 42; other paths pass
    // null.
    await PresentRemoteEvents(snapshot,session,confirmedRollVersion);
    this.Update();
   }
   return true;
  }
  catch(OperationCanceledException) when(disposed){return false;}
  catch(Exception ex)
  {
   SuspendAutomation(session,expectedVersion);
   QueueAmbiguousRetry(path,body,requestId,session,expectedVersion);
   LogClient("request_exception",new{path,ex.Message,ex.StackTrace,inner=ex.InnerException?.Message});
   LogClient("request_outcome_unknown",new{path,gameId,session});
   // The request may have committed before the transport failed; the player
   // waits for the game state to update.
   if(!disposed&&session==stateCursor.Session)
    SetStatus(T("ייתכן שהפעולה כבר נקלטה. המתן לעדכון מצב המשחק.",
     "The action may already have been received. Wait for the game state to update."));
   return false;
  }
  finally
  {
   // Any request not recorded above resets the move-undo pattern, so an unrelated request breaks
   // the cycle count.
   if(!recordedMoveUndoAction)moveUndoPattern.Reset();
   pendingCommand=null;requestsInFlight--;requestGate.Release();
   // The board stays busy while other requests are in flight or a move animation holds
   // moveAnimationGate.
   board.IsBusy=requestsInFlight>0||moveAnimationGate.CurrentCount==0;
   if(!disposed)
   {
    Update();
    if(!automationSuspended)ScheduleAutomation("request-finished");
   }
  }
  }
  finally
  {
   // The linked wait is disposed on every exit.
   responseWait?.Dispose();
  }
 }
 /// <summary>On 401, reports the rejected account token to the owner.</summary>
 private bool HandleAccountRejection(HttpResponseMessage response,HttpRequestMessage request,long session)
 {
  // Other statuses return false so the caller continues. A stale session swallows the 401 and
  // returns true. With no subscriber it returns false, and normal failure handling follows;
  // otherwise the bearer parameter is reported.
  if(response.StatusCode!=System.Net.HttpStatusCode.Unauthorized)return false;
  if(disposed||session!=stateCursor.Session)return true;
  var handler=AccountRejected;
  if(handler==null)return false;
  handler.Invoke(this,request.Headers.Authorization?.Parameter);
  return true;
 }
 /// <summary>Automation may pause only for the generation it read.</summary>
 private void SuspendAutomation(long session,long? version)
 {
  // A stale session is ignored; -1 is recorded when no version was known.
  if(session!=stateCursor.Session)return;
  automationSuspended=true;
  suspendedAtVersion=version??-1;
 }
 private void CloseAnalysis()
 {analysisOverlay.IsVisible=false;analysisDetailsRequested=false;}
 private async void GameWatchdogTick(object?sender,EventArgs e)
 {
  // While a command is pending, cancel the game change wait before refreshing.
  if(pendingCommand!=null)
   gameChangeWait?.Cancel();
  await RefreshServerState();
 }
 /// <summary>Presents the queued remote events up to the snapshot.
 /// <paramref name="confirmedOwnRollVersion"/> is the committed version of the
 /// player's own roll, if the command was a roll.</summary>
 private System.Threading.Tasks.Task PresentRemoteEvents(GameEnvelope snapshot,long session,long? confirmedOwnRollVersion=null)
  => PresentQueuedRemoteEvents(snapshot,session,confirmedOwnRollVersion);
}
