/*
 * Headless Avalonia tests that open the main window after calling Use on a StandIn server with a
 * uniquely suffixed name, then drive the window by key, combo box and button. One test waits for
 * at least twenty lobby rows, then opens the exit dialog with Escape and confirms it. The other
 * switches the language box and checks flow direction, lobby title and the saved language file.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Headless;
using Evvilio.Client;

namespace Evvilio.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public async Task The_window_opens_on_the_lobby_and_closes_from_the_exit_dialog()
    {
        using var server = new StandIn();
        // The random six-character suffix gives each run its own name.
        server.Use("window-" + Guid.NewGuid().ToString("N")[..6]);
        var window = new MainWindow();
        var closed = false;
        // The flag is set by the Closed event and read by the final wait.
        window.Closed += (_, _) => closed = true;
        window.Show();
        var rows = window.Named<StackPanel>("SingleRows");
        await Ui.Until(() => rows.Children.Count >= 20, "the bots in the lobby");

        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        await Ui.Until(() => window.Named<Control>("ExitOverlay").IsVisible, "the exit dialog");
        window.Named<Button>("ExitConfirmButton").Press();
        await Ui.Until(() => closed, "the window to close");
    }

    [AvaloniaFact]
    public async Task The_language_box_switches_between_hebrew_right_to_left_and_english_left_to_right()
    {
        using var server = new StandIn();
        server.Use("language-" + Guid.NewGuid().ToString("N")[..6]);
        var window = new MainWindow();
        window.Show();
        var box = window.Named<ComboBox>("LanguageBox");

        // Index 1 is English and index 0 is Hebrew, as the assertions after each selection show.
        box.SelectedIndex = 1;
        Assert.Equal(FlowDirection.LeftToRight, window.FlowDirection);
        Assert.Equal("Backgammon club", window.Named<TextBlock>("LobbyTitle").Text);

        box.SelectedIndex = 0;
        Assert.Equal(FlowDirection.RightToLeft, window.FlowDirection);
        Assert.Equal("מועדון השש־בש", window.Named<TextBlock>("LobbyTitle").Text);
        // Selecting Hebrew writes "he" to language.txt in the test data directory.
        Assert.Equal("he", File.ReadAllText(Path.Combine(TestApp.DataDirectory, "language.txt")));
        window.Close();
    }
}
