/*
 * Builds and styles the Avalonia controls of the game view: option toggles, player header cards,
 * outlined progress bars, end-of-game summary dice and test buttons. It also holds three game-flow
 * entry points: resuming a session from the server, animating the opening roll and rolling the
 * dice. Every visible string goes through T, which picks Hebrew or English by languageCode. Resume
 * and RollDice read and set view state shared with the rest of the partial class, such as
 * disposed, presentationInFlight, diceRolling and current, and redraw through Update once their
 * work settles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvilio.Client;

public sealed partial class GameView : UserControl, IDisposable
{
	/// <summary>
	/// Opens the embedded finished-table image and wraps it in a brush that fills and crops to its
	/// target, drawn at 42% opacity.
	/// </summary>
	static IBrush FinishedTableBackground()
	{
		using var stream = AssetLoader.Open(new Uri("avares://Evvilio.Client/Assets/finished-table.jpg"));
		return new ImageBrush(new Bitmap(stream)) { Stretch = Stretch.UniformToFill, Opacity = .42 };
	}

	/// <summary>
	/// Callers pass Hebrew first and English second, while UiText.Translate takes them in the
	/// opposite order, so the swap happens here.
	/// </summary>
	string T(string hebrew, string english) => UiText.Translate(languageCode, english, hebrew);

	/// <summary>
	/// The caption is written once now and again on every IsChecked change, reading as "label on"
	/// or "label off". An indeterminate (null) state counts as off.
	/// </summary>
	void PrepareOptionToggle(ToggleButton button, string label)
	{
		button.Classes.Add("gameOption");
		button.Margin = new(4, 2);
		button.Padding = new(10, 6);
		button.Foreground = Brushes.White;
		button.IsCheckedChanged += (_, _) => button.Content = WhiteLabel((button.IsChecked ?? false) ? $"{label} {T("פעיל", "on")}" : $"{label} {T("כבוי", "off")}");
		button.Content = WhiteLabel((button.IsChecked ?? false) ? $"{label} {T("פעיל", "on")}" : $"{label} {T("כבוי", "off")}");
	}

	/// <summary>
	/// Copies the view's FlowDirection so that in a right-to-left layout the order of the two
	/// controls mirrors along with the rest of the view.
	/// </summary>
	Control InlineActionContent(Control first, Control second)
	{
		var result = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
		result.FlowDirection = FlowDirection;
		result.Children.Add(first);
		result.Children.Add(second);
		return result;
	}

	Control LobbyButtonContent()
	{
		var chevron = new PathIcon { Data = Geometry.Parse("M14,6 H4.8 L8.6,2.2 L7.2,0.8 L0,7 L7.2,13.2 L8.6,11.8 L4.8,8 H14 Z"), Width = 15, Height = 15, Foreground = Brushes.White };
		return InlineActionContent(chevron, WhiteLabel(T("לובי", "Lobby")));
	}

	/// <summary>
	/// The right flag picks the human's bank bar, bank label, rank block and red avatar, and false
	/// picks the opponent's with a teal avatar. Name, rank, time, pips and progress controls are
	/// owned by the caller and only styled and placed here. The result is a 3-column, 3-row grid
	/// with the stats in row 2 across the first two columns and the avatar in column 2.
	/// </summary>
	PlayerHeaderCard PlayerCard(TextBlock name, TextBlock time, TextBlock pips, TextBlock avatarText, ProgressBar turnProgress, bool right)
	{
		avatarText.FontSize = 24;
		avatarText.HorizontalAlignment = HorizontalAlignment.Center;
		avatarText.VerticalAlignment = VerticalAlignment.Center;
		var avatar = new Border
		{
			Width = 52,
			Height = 52,
			CornerRadius = new(26),
			Background = new SolidColorBrush(Color.Parse(right ? "#B63A32" : "#3E6574")),
			BorderBrush = new SolidColorBrush(Color.Parse("#F3E3BD")),
			BorderThickness = new(2),
			Child = avatarText
		};
		name.TextTrimming = TextTrimming.CharacterEllipsis;
		name.TextWrapping = TextWrapping.NoWrap;
		pips.Foreground = new SolidColorBrush(Color.Parse("#F2D79A"));
		pips.FontSize = 13;
		pips.FontWeight = FontWeight.SemiBold;
		turnProgress.HorizontalAlignment = HorizontalAlignment.Stretch;
		turnProgress.MinWidth = 0;
		var bank = right ? humanBankProgress : opponentBankProgress;
		var bankLabel = right ? humanBankLabel : opponentBankLabel;
		bank.Maximum = bank.Value = 180;
		bank.Foreground = new SolidColorBrush(Color.Parse("#6ACCBF"));
		// Gives the cumulative-wait bar the same track background as the per-turn bar so the two
		// read as a pair.
		bank.Background = turnProgress.Background;
		bankLabel.Foreground = new SolidColorBrush(Color.Parse("#BCE5DF"));
		bankLabel.Text = T("המתנה מצטברת", "Cumulative waiting");
		// Time goes in column 0 and pips in column 1. Forcing LeftToRight keeps that order when
		// the view itself is right-to-left.
		var numbers = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 8, FlowDirection = FlowDirection.LeftToRight };
		Grid.SetColumn(pips, 1);
		numbers.Children.Add(time);
		numbers.Children.Add(pips);
		bankLabel.FontSize = CompactOptionFontSize;
		bankLabel.TextAlignment = TextAlignment.Center;
		bankLabel.HorizontalAlignment = HorizontalAlignment.Stretch;
		time.FontSize = pips.FontSize;
		time.FontWeight = pips.FontWeight;
		time.HorizontalAlignment = HorizontalAlignment.Left;
		time.VerticalAlignment = pips.VerticalAlignment = VerticalAlignment.Center;
		var turnLabel = new TextBlock
		{
			Text = T("המתנה בתור זה", "This turn"),
			FontSize = CompactOptionFontSize,
			Foreground = turnProgress.Foreground,
			TextAlignment = TextAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		// The tooltips repeat the text of the small timer captions.
		ToolTip.SetTip(turnLabel, turnLabel.Text);
		ToolTip.SetTip(bankLabel, bankLabel.Text);
		var turnPanel = new StackPanel { Spacing = 1 };
		turnPanel.Children.Add(OutlinedProgress(turnProgress));
		turnPanel.Children.Add(turnLabel);
		var bankPanel = new StackPanel { Spacing = 1 };
		bankPanel.Children.Add(OutlinedProgress(bank));
		bankPanel.Children.Add(bankLabel);
		// The bank bar sits in the left column and the per-turn bar in the right, again with the
		// direction fixed to LeftToRight.
		var timers = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 8, FlowDirection = FlowDirection.LeftToRight };
		timers.Children.Add(bankPanel);
		Grid.SetColumn(turnPanel, 1);
		timers.Children.Add(turnPanel);
		var rank = right ? humanRank : opponentRank;
		rank.FontSize = 12;
		rank.FontWeight = FontWeight.SemiBold;
		rank.Foreground = Brushes.White;
		rank.TextTrimming = TextTrimming.CharacterEllipsis;
		var stats = new StackPanel { Spacing = 1 };
		stats.Children.Add(numbers);
		stats.Children.Add(timers);
		var layout = new Grid
		{
			ColumnDefinitions = new("*,Auto,Auto"),
			RowDefinitions = new("Auto,Auto,Auto"),
			ColumnSpacing = 6,
			VerticalAlignment = VerticalAlignment.Center,
			FlowDirection = FlowDirection.LeftToRight
		};
		Grid.SetRow(stats, 2);
		Grid.SetColumnSpan(stats, 2);
		Grid.SetColumn(avatar, 2);
		layout.Children.Add(rank);
		layout.Children.Add(name);
		layout.Children.Add(stats);
		layout.Children.Add(avatar);
		var root = new Border
		{
			Background = new SolidColorBrush(Color.Parse("#102630")),
			BorderBrush = new SolidColorBrush(Color.Parse("#44636E")),
			BorderThickness = new(1),
			CornerRadius = new(10),
			Child = layout
		};
		var card = new PlayerHeaderCard(root, layout, stats, avatar, avatarText, name, rank, time, pips, turnLabel, bankLabel);
		// Every card starts in the non-compact arrangement.
		card.ApplyCompact(false);
		return card;
	}

	/// <summary>
	/// MinWidth 0 lets the bar shrink inside a star column. Clipping on both the bar and the border
	/// cuts the fill to the rounded 4px corners, and the outline takes the bar's foreground colour.
	/// </summary>
	static Border OutlinedProgress(ProgressBar bar)
	{
		bar.MinWidth = 0;
		bar.HorizontalAlignment = HorizontalAlignment.Stretch;
		bar.ClipToBounds = true;
		return new Border
		{
			BorderBrush = bar.Foreground,
			BorderThickness = new(1),
			CornerRadius = new(4),
			ClipToBounds = true,
			Child = bar
		};
	}

	/// <summary>
	/// Draws a die-shaped card with four corner pips around an avatar disc and a wrapped caption of
	/// up to six lines. The outer border is stored in text.Tag so StyleSummaryDie can recolour the
	/// whole die later given only the caption.
	/// </summary>
	static Border SummaryDie(TextBlock avatar, TextBlock text, bool winner)
	{
		avatar.FontSize = 38;
		avatar.HorizontalAlignment = HorizontalAlignment.Center;
		text.Foreground = Brushes.White;
		text.FontSize = 14;
		text.FontWeight = FontWeight.SemiBold;
		text.TextAlignment = TextAlignment.Center;
		text.TextWrapping = TextWrapping.Wrap;
		text.TextTrimming = TextTrimming.CharacterEllipsis;
		text.MaxLines = 6;
		var center = new Grid();
		// Four 13px pips, one per corner, each inset 20px from the edges.
		foreach (var corner in new[] { (HorizontalAlignment.Left, VerticalAlignment.Top), (HorizontalAlignment.Right, VerticalAlignment.Top), (HorizontalAlignment.Left, VerticalAlignment.Bottom), (HorizontalAlignment.Right, VerticalAlignment.Bottom) })
			center.Children.Add(new Ellipse
			{
				Width = 13,
				Height = 13,
				Fill = new SolidColorBrush(Color.Parse("#789098")),
				HorizontalAlignment = corner.Item1,
				VerticalAlignment = corner.Item2,
				Margin = new(20)
			});
		center.Children.Add(new StackPanel
		{
			Spacing = 7,
			Margin = new(24, 12),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Center,
			Children =
			{
				new Border
				{
					Width = 54,
					Height = 54,
					HorizontalAlignment = HorizontalAlignment.Center,
					CornerRadius = new(32),
					Background = new SolidColorBrush(Color.Parse("#F1D8A6")),
					Child = avatar
				},
				text
			}
		});
		var result = new Border
		{
			MinHeight = 188,
			BorderThickness = new(3),
			CornerRadius = new(34),
			Child = center
		};
		// Tag must be set before StyleSummaryDie runs, because that method does nothing when the
		// Tag is not the die's border.
		text.Tag = result;
		StyleSummaryDie(text, winner);
		return result;
	}

	/// <summary>
	/// Returns without effect for a caption not built by SummaryDie, meaning one whose Tag is not a
	/// Border or whose border child is not a Grid. A winner gets a green face with gold border and
	/// pips, and anyone else gets slate. The non-winner pip colour equals the fill SummaryDie first
	/// gives them.
	/// </summary>
	static void StyleSummaryDie(TextBlock text, bool winner)
	{
		if (text.Tag is not Border border || border.Child is not Grid center)
			return;
		border.Background = new SolidColorBrush(Color.Parse(winner
			? "#1E5145" : "#263A43"));
		border.BorderBrush = new SolidColorBrush(Color.Parse(winner
			? "#D3A447" : "#587078"));
		foreach (var corner in center.Children.OfType<Ellipse>())
			corner.Fill = new SolidColorBrush(Color.Parse(winner
				? "#D3A447" : "#789098"));
	}

	void PrepareTestButton(Button button)
	{
		button.Foreground = Brushes.White;
		button.Background = new SolidColorBrush(Color.Parse("#3F5560"));
		button.Margin = new(4, 2);
		button.Padding = new(8, 5);
		// Every click also plays PlayCue(440, 25), in addition to any other Click handlers
		// attached elsewhere.
		button.Click += (_, _) => PlayCue(440, 25);
	}

	/// <summary>
	/// Steps a value to the next of 3, 5, 6 and 8, then wraps to 0. Below 3 gives 3, 3 or 4 give 5,
	/// 5 gives 6, 6 or 7 give 8, and 8 or more give 0, so 0 cycles as 3, 5, 6, 8, 0.
	/// </summary>
	static int NextBar(int value) => value < 3 ? 3 : value < 5 ? 5 : value < 6 ? 6 : value < 8 ? 8 : 0;

	void RefreshTestLabels()
	{
		// The Points[1] count is shown as an absolute value, so the sign of that entry is not
		// displayed.
		testPoint.Content = WhiteLabel(T($"משולש: {Math.Abs(board.State.Points[1])}", $"Point: {Math.Abs(board.State.Points[1])}"));
		testWhiteBar.Content = WhiteLabel(T($"נאכלו שלי: {board.State.WhiteBar}", $"My bar: {board.State.WhiteBar}"));
		testRedBar.Content = WhiteLabel(T($"נאכלו יריב: {board.State.RedBar}", $"Opponent bar: {board.State.RedBar}"));
		testWhiteOff.Content = WhiteLabel(T($"מגש שלי: {board.State.WhiteOff}", $"My off: {board.State.WhiteOff}"));
		testRedOff.Content = WhiteLabel(T($"מגש יריב: {board.State.RedOff}", $"Opponent off: {board.State.RedOff}"));
	}

	static TextBlock WhiteLabel(string text) => new() { Text = text, Foreground = Brushes.White };

	/// <summary>
	/// Returns true only when the server answers successfully and AcceptSnapshot takes the snapshot
	/// for the session token opened here. Automated play is stopped and the presentation reset
	/// first, so nothing from the previous game keeps animating while the request is pending.
	/// </summary>
	public async Task<bool> Resume(string id, bool showOpeningRoll = false)
	{
		if (disposed) return false;
		StopAutomatedPlay();
		var session = stateCursor.Begin(id);
		ResetPresentation();
		pendingFreshOpeningSession = -1;
		presentationInFlight = showOpeningRoll;
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, "api/session-game");
			// Sends the game id, asks for a compact snapshot and sends the profile revision as
			// "none".
			request.Headers.TryAddWithoutValidation("X-Elvonex-Game-Id", id);
			request.Headers.TryAddWithoutValidation("X-Elvonex-Compact-Snapshot", "1");
			request.Headers.TryAddWithoutValidation("X-Evvilio-Profile-Revision", "none");
			using var response = await http.SendAsync(request, lifetime.Token);
			// An account rejection is handled before the status check, and in both cases no
			// snapshot is read.
			if (HandleAccountRejection(response, request, session) || !response.IsSuccessStatusCode) return false;
			var snapshot = await response.Content.ReadFromJsonAsync<GameEnvelope>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
			if (snapshot is null || !AcceptSnapshot(snapshot, session)) return false;
			// Clears the per-game flags so recording the result, the outcome sound and a rematch
			// apply afresh to the resumed game.
			resultRecorded = false;
			outcomeSoundPlayed = false;
			rematchPending = false;
			if (showOpeningRoll)
				await PresentFreshOpening(snapshot, session);
			else
			{
				// Without the opening roll, the presentation version jumps straight to the
				// snapshot's version and queued presentation is dropped, so earlier events are not
				// animated again.
				presentationVersion = snapshot.StateVersion;
				queuedPresentation.Clear();
				Update();
				LogClient("dice_sound_skipped", new { eventId = snapshot.RollId, cause = "resume", reason = "state_read" });
			}
			LogClient("game_resumed", new { gameId, finished = snapshot.State.Finished, openingRoll = showOpeningRoll });
			return true;
		}
		catch (OperationCanceledException) when (disposed)
		{
			return false;
		}
		catch (Exception exception)
		{
			LogClient("game_resume_failed", new { message = exception.Message, requestedGameId = id });
			return false;
		}
		finally
		{
			// presentationInFlight was raised only for the opening-roll path, so only that path
			// lowers it here. The redraw is skipped once the view is disposed.
			if (showOpeningRoll)
			{
				presentationInFlight = false;
				if (!disposed) Update();
			}
		}
	}

	/// <summary>
	/// Does nothing after disposal or when BeginRollAnimation declines this roll id. The finally
	/// block stops the roll sound and hides the overlay even if the closing delay is cancelled
	/// through lifetime.Token.
	/// </summary>
	async Task AnimateOpeningRoll(string rollId, int humanDie, int opponentDie, Side starter)
	{
		if (disposed || !BeginRollAnimation(rollId, "opening")) return;
		openingRollPresentationCount++;
		board.OpeningRollVisible = true;
		board.OpeningHumanDie = humanDie;
		board.OpeningOpponentDie = opponentDie;
		try
		{
			SetStatus(T("זריקת פתיחה — קובייה לכל שחקן", "Opening roll — one die each"));
			PlaySound(diceSound);
			await AnimateCommittedDiceMotion(stateCursor.Session);
			// Side.White is the human. Each message puts the winner's die first, so a 5 against 3
			// by the opponent reads 5–3.
			SetStatus(starter == Side.White
				? T($"ניצחת בזריקת הפתיחה {humanDie}–{opponentDie} — אתה מתחיל", $"You won the opening roll {humanDie}–{opponentDie}")
				: T($"היריב ניצח בזריקת הפתיחה {opponentDie}–{humanDie} — הוא מתחיל", $"Opponent won the opening roll {opponentDie}–{humanDie}"));
			await Task.Delay(220, lifetime.Token);
		}
		finally
		{
			StopRollSound(rollId, "opening");
			board.OpeningRollVisible = false;
			board.InvalidateVisual();
		}
	}

	Task<bool> SubmitCheckerIntent(CheckerMoveIntent intent) => Move(intent.Moves, intent.IsDrop, intent.ReplacesLastMove);

	void SavePreferencesSoon()
	{
		if (disposed || loadingPreferences) return;
		// Does nothing after disposal or while loadingPreferences is set. Any toggle left in the
		// null state is saved as false.
		preferences.Save(new(reverse.IsChecked.GetValueOrDefault(), dark.IsChecked.GetValueOrDefault(), autoRoll.IsChecked.GetValueOrDefault(), autoBearOff.IsChecked.GetValueOrDefault(), sound.IsChecked.GetValueOrDefault(), board.ExportLayout(), 3, botLevel, fastAnimations.IsChecked.GetValueOrDefault()), http);
	}

	async Task RollDice(bool automatedTest = false)
	{
		// current?.State.Finished != false also stops the roll when there is no current game.
		// Passing a closed home board takes precedence and posts its own command without setting
		// diceRolling.
		if (disposed || doubleFlowInFlight || diceRolling || current?.State.Finished != false) return;
		automationSuspended = false;
		if (HasAction("pass-closed-home")) { await Post("api/session-game/commands/pass-closed-home", null, false, null, automatedTest); return; }
		diceRolling = true;
		LogClient("roll_started", StateSummary());
		try
		{
			// A pending double request turns the roll into a double offer when that action is
			// allowed. Otherwise the request is dropped and the normal roll goes ahead.
			if (doubleRequested)
			{
				if (HasAction("double")) { await OfferDouble(); return; }
				doubleRequested = false;
			}
			if (!HasAction("roll")) return;
			await Post(RollCommandPath, null, false, null, automatedTest);
		}
		finally
		{
			// Runs on every exit from the try block, including the early returns, so diceRolling
			// never stays set and automation is rescheduled.
			diceRolling = false;
			LogClient("roll_finished", StateSummary());
			ScheduleAutomation("roll-finished");
			Update();
		}
	}
}
