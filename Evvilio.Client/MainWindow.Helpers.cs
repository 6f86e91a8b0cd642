/*
 * Helpers for the main window. They name QA screenshot steps and check layout by measuring
 * controls in window coordinates. They also build combo box items and friend-table cells, and wrap
 * a TaskCompletionSource or ComboBox in event handlers so dialogs can await a click, close or
 * detach. Friend-row and lobby-message handlers run their async work between guard checks, and the
 * invite handler releases the lobby action in a finally block.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Evvilio.Game;
using Evvilio.Update;
using System.Collections;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
namespace Evvilio.Client;
public sealed partial class MainWindow:Window{
/// <summary>
/// The step counter is formatted before it is incremented, so step 7 yields "07-name" and leaves
/// step at 8.
/// </summary>
Task CaptureQaStep(ref int step,string name)=>CaptureQa($"{step++:00}-{name}");
/// <summary>
/// Same as above but pads to three digits, so step 7 with code "ab" gives "007-ab-name".
/// </summary>
Task CaptureQaStep(ref int step,string code,string name)=>CaptureQa($"{step++:000}-{code}-{name}");
/// <summary>
/// Expects the first friend row to be a Border whose Grid child holds a TextBlock as its first
/// cell.
/// </summary>
string? PrimaryInviteButtonText()=>((TextBlock)((Grid)((Border)FriendRows.Children[0]).Child!).Children[0]).Text;
/// <summary>
/// Maps the control's local bounds through its transform to the window, giving an axis-aligned box
/// in window coordinates.
/// </summary>
Rect Box(Control control)=>new Rect(control.Bounds.Size).TransformToAABB(control.TransformToVisual(this)!.Value);
bool Offscreen(Rect box)=>box.Left<0||box.Right>ClientSize.Width||box.Width<=0;
/// <summary>
/// Only boxes after index are compared, so walking every index checks each pair once.
/// </summary>
static IEnumerable<bool> Overlaps(Rect[] bounds,Rect box,int index)=>bounds.Skip(index+1).Select(other=>box.Intersects(other));
/// <summary>
/// A box counts as off the row when its vertical centre is more than 2 pixels from the first box's
/// centre.
/// </summary>
static bool OffRow(Rect[] bounds,Rect box)=>Math.Abs(box.Center.Y-bounds[0].Center.Y)>2;
ComboBoxItem ClockItem(string code)=>new(){Tag=code,Content=ClockLabel(code)};
/// <summary>
/// A value of 1 means a single game rather than a points match, and the Hebrew label uses a shorter
/// word.
/// </summary>
ComboBoxItem PointsItem(int value)=>new(){Tag=value,Content=value==1?languageCode=="he"?"יחיד":T("משחק יחיד","Single game"):T($"{value} נקודות",$"{value} points")};
/// <summary>
/// The chosen points are used only when chooseTarget is set and the selected tag is an int;
/// otherwise the given target is kept, and pace falls back to "normal".
/// </summary>
static (int,string) ClockAnswer(bool chooseTarget,ComboBox points,int target,ComboBox pace)=>((chooseTarget&&(points.SelectedItem as ComboBoxItem)?.Tag is int chosen)?chosen:target,(pace.SelectedItem as ComboBoxItem)?.Tag as string??"normal");
/// <summary>
/// TrySetResult lets several of these handlers fire on one dialog without throwing.
/// </summary>
static EventHandler<RoutedEventArgs> CompleteOnClick(TaskCompletionSource closed)=>(_,_)=>closed.TrySetResult();
static EventHandler CompleteOnClose(TaskCompletionSource closed)=>(_,_)=>closed.TrySetResult();
static EventHandler<VisualTreeAttachmentEventArgs> CompleteOnDetach(TaskCompletionSource closed)=>(_,_)=>closed.TrySetResult();
static Action Complete(TaskCompletionSource closed)=>()=>closed.TrySetResult();
/// <summary>
/// The button matching the selected index gets a 2-pixel border; all others get none.
/// </summary>
static void ShowChoice(Button button,ComboBox selection,int choice)=>button.BorderThickness=selection.SelectedIndex==choice?new Thickness(2):new Thickness(0);
static EventHandler<SelectionChangedEventArgs> ShowChoiceOnChange(Button button,ComboBox selection,int choice)=>(_,_)=>ShowChoice(button,selection,choice);
static EventHandler<RoutedEventArgs> PickChoice(ComboBox selection,int choice)=>(_,_)=>selection.SelectedIndex=choice;
/// <summary>
/// Clicking the current column flips the direction, and a new column always starts ascending.
/// </summary>
void SortFriends(int column){friendAscending=column!=friendSort||!friendAscending;friendSort=column;UpdateFriendHeaders();RenderFriendRows();}
/// <summary>
/// A null value shows a dash; ltr cells get left-to-right flow and the friend data alignment.
/// </summary>
TextBlock FriendCell(Grid grid,string? value,int column,IBrush color,bool ltr=false){var text=new TextBlock{Text=value??"—",Foreground=color,TextWrapping=TextWrapping.Wrap,TextAlignment=ltr?FriendDataAlignment:TextAlignment.Start,Margin=new Thickness(5,2),VerticalAlignment=VerticalAlignment.Center};if(ltr)text.FlowDirection=FlowDirection.LeftToRight;Grid.SetColumn(text,column);grid.Children.Add(text);return text;}
/// <summary>
/// If the clock dialog is cancelled or the lobby action is refused, the handler returns before the
/// try block, so EndLobbyAction runs only after a successful BeginLobbyAction. A target of 1 is
/// sent as single mode.
/// </summary>
EventHandler<RoutedEventArgs> InviteFriendClick(FriendRow row)=>async(_,_)=>{var answer=await ChooseClock(T("שלח הזמנה","Send invitation"),1,true,false,true);if(answer is not {} choice||!BeginLobbyAction("inviting-friend",false))return;
try{BeginOutgoingInvitation($"api/session/friends/{row.Id}/play",new{friendId=row.FriendId,mode=choice.Target==1?"single":"match",points=choice.Target,clock=choice.Pace},row.DisplayName,choice.Target,row.FriendId);await SendPendingInvitation();await RefreshFriends(true);RenderFriendRows();}
finally{EndLobbyAction();}};
/// <summary>
/// Incoming requests with a known player go to review; every other row opens the dialog that offers
/// removal.
/// </summary>
EventHandler<RoutedEventArgs> OpenFriendClick(FriendRow row)=>async(_,_)=>{if(row.Incoming&&row.Player is {} player)await ReviewFriendRequest(new PendingFriend(row.Id,player));else await ShowFriendDialog(row.Player,row.DisplayName,T("להסיר מרשימת החברים?","Remove from your friends list?"),T("הסרה","Remove"),()=>ChangeFriend(row.Id,"remove"),null,null,false,true);};
static void AddDialogButton(WrapPanel buttons,string caption,string role,EventHandler<RoutedEventArgs> click){var button=new Button{Content=caption,Padding=new Thickness(14,9)};button.Classes.Add(role);button.Click+=click;buttons.Children.Add(button);}
/// <summary>
/// Dismissal is ignored while the buttons are disabled.
/// </summary>
static void CloseFriendDialog(WrapPanel buttons,TaskCompletionSource dialog){if(buttons.IsEnabled)dialog.TrySetResult();}
/// <summary>
/// Produces one tab-separated line: screen, the button name or its comma-joined classes, and
/// whether it is effectively enabled.
/// </summary>
static string ButtonAudit(string screen,Button button)=>$"{screen}\t{button.Name??string.Join(",",button.Classes)}\t{button.IsEffectivelyEnabled}";
Func<Task> LobbyMessageRefresh()=>()=>ApplyLobbyMessageUpdate(true);
Func<Task> LobbyMessageAction(LobbyMessage message,MessageButton item)=>()=>RunLobbyMessageAction(message,item);
/// <summary>
/// Clicks are dropped while a message action is running or the lobby message cannot be shown.
/// </summary>
EventHandler<RoutedEventArgs> LobbyMessageClick(Func<Task> run)=>async(_,_)=>{if(messageAction||!CanShowLobbyMessage)return;await run();};
}
