/*
 * Runs the built client as its own process with one command-line switch and checks the exit code
 * and printed output. Every run gets a fresh data folder through EVVILIO_DATA_DIR. Window tests
 * also get a Display whose name goes into DISPLAY, and network tests get a StandIn whose URL
 * replaces the client's base URL. The crash test runs two processes in order on the same data
 * folder: the first leaves a queued report and the second uploads and clears it.
 */
namespace Evvilio.Tests;

/// <summary>The client's command-line self-tests and crash probes, run as the built program.</summary>
public class SwitchTests
{
    /// <summary>
    /// A new data directory on each call keeps runs from seeing each other's files.
    /// </summary>
    static Dictionary<string, string?> Environment(string? display = null) => new()
    {
        ["EVVILIO_DATA_DIR"] = ClientProcess.NewDataDirectory(),
        ["DISPLAY"] = display,
    };

    [Theory]
    [InlineData("--self-test-outgoing-invitation", "outgoing_invitation_self_test passed")]
    [InlineData("--self-test-lobby-profile", "lobby_profile_self_test passed")]
    [InlineData("--self-test-account-lease", "account_lease_self_test passed")]
    [InlineData("--self-test-client-state", "client_state_self_test passed")]
    [InlineData("--self-test-roll-playback", "roll_playback_self_test passed")]
    [InlineData("--self-test-turn-bell", "turn_bell_self_test passed")]
    public async Task A_self_test_switch_prints_its_passed_line(string switchName, string passed)
    {
        var (exitCode, output) = await ClientProcess.Run(Environment(), switchName);
        // The output is the assertion message, so a failure shows what the client printed.
        Assert.True(exitCode == 0, output);
        Assert.Contains(passed, output);
    }

    [Fact]
    public async Task The_game_view_regression_passes_in_a_real_window()
    {
        using var display = new Display();
        var (exitCode, output) = await ClientProcess.Run(Environment(display.Name), "--self-test-game-view");
        Assert.True(exitCode == 0, output);
        Assert.Matches(@"game_view_regression passed \d+", output);
    }

    [Fact]
    public async Task A_crash_is_queued_then_uploaded_to_the_server_and_removed()
    {
        using var server = new StandIn();
        var environment = Environment();
        environment["EVVILIO_DIAGNOSTIC_PROBE"] = "1";
        environment["EVVILIO_BASE_URL"] = server.Url;
        // The queue path comes from the same data folder, which is why both crash runs reuse one
        // environment dictionary.
        var queue = Path.Combine(environment["EVVILIO_DATA_DIR"]!, "crash-queue");

        var (crashCode, _) = await ClientProcess.Run(environment, "--probe-crash");
        Assert.NotEqual(0, crashCode);
        Assert.Single(Directory.GetFiles(queue));

        var (uploadCode, output) = await ClientProcess.Run(environment, "--probe-upload-crash");
        Assert.True(uploadCode == 0, output);
        Assert.Empty(Directory.GetFiles(queue));
    }

    [Fact]
    public async Task Visual_qa_walks_every_language_and_writes_its_screenshots()
    {
        using var server = new StandIn();
        using var display = new Display();
        var environment = Environment(display.Name);
        environment["EVVILIO_BASE_URL"] = environment["EVVILIO_WEBSITE_URL"] = server.Url;
        var started = DateTime.Now;

        var (exitCode, output) = await ClientProcess.Run(environment, "--visual-qa");

        Assert.True(exitCode == 0, output);
        // Screenshots go to a folder beside the executable. Single picks the one folder created
        // since the run began, with a second of slack for timestamp rounding, and fails if there
        // are none or several.
        var folder = Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(ClientProcess.Executable)!, "visual-qa"))
            .Single(path => Directory.GetCreationTime(path) >= started.AddSeconds(-1));
        var shots = Directory.GetFiles(folder, "*.png").Select(Path.GetFileName).ToArray();
        foreach (var language in new[] { "he", "en", "ja", "ar" })
            Assert.Contains(shots, shot => shot!.Contains($"{language}-game-summary"));
        // Besides each language's game summary, the exit confirmation must have been captured.
        Assert.Contains(shots, shot => shot!.EndsWith("exit-confirmation.png"));
    }
}
