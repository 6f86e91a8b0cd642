/*
 * Starts the desktop client. Main first looks for self-test and probe switches; each runs its
 * check, prints a result or sets an exit code, and returns before any window opens. Otherwise it
 * records unhandled exceptions to the crash queue and may hand the launch to an installed copy. On
 * Windows it then claims an instance slot or development pair, exiting with code 1 if none is
 * free, and holds it while Avalonia runs. RollPlaybackGate lets each roll id start playback once.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Evvilio.Game;
using Microsoft.Win32;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Net.WebSockets;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Evvilio.Client;

/// <summary>
/// The set of seen ids belongs to one gate instance, so a new gate accepts every id again.
/// </summary>
internal sealed class RollPlaybackGate
{
    private readonly HashSet<string> seen = new(StringComparer.Ordinal);

    /// <summary>
    /// True only the first time a non-blank id arrives; null, empty or whitespace ids never start
    /// and are not stored. The comparison is ordinal, so ids differing only in case are distinct.
    /// </summary>
    public bool TryStart(string? rollId) =>
        !string.IsNullOrWhiteSpace(rollId) && seen.Add(rollId);

    /// <summary>
    /// Each id is tried twice and then null once; with 100 rolls that gives started=100 and
    /// skipped=101, and any other tally throws.
    /// </summary>
    public static (int Started, int Skipped) SelfTest(int uniqueRolls)
    {
        var gate = new RollPlaybackGate();
        var started = 0;
        var skipped = 0;
        for (var index = 0; index < uniqueRolls; index++)
        {
            // Zero-padded ids, for example index 7 gives "qa-roll-007".
            var rollId = $"qa-roll-{index:000}";
            if (gate.TryStart(rollId)) started++; else skipped++;
            if (gate.TryStart(rollId)) started++; else skipped++;
        }

        if (gate.TryStart(null)) started++; else skipped++;
        if (started != uniqueRolls || skipped != uniqueRolls + 1)
            throw new InvalidOperationException($"Roll playback gate failed: started={started}, skipped={skipped}");
        return (started, skipped);
    }
}

internal class Program
{
    /// <summary>
    /// Set once in Main from the slot's index; it stays 0 whenever TryAcquire is not called, such
    /// as off Windows or for a development pair.
    /// </summary>
    internal static int InstanceIndex { get; private set; }
    [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    public static void Main(string[] args)
    {
        // Switches are tested in this order and each returns, so only the first one present runs.
        if (Array.IndexOf(args, "--self-test-outgoing-invitation") >= 0)
        {
            OutgoingInvitationTracker.SelfTest().GetAwaiter().GetResult();
            Console.WriteLine("outgoing_invitation_self_test passed lost-ack stable-id single-resume cross-window cancel-race failed-resume stale-lease");
            return;
        }
        if (Array.IndexOf(args, "--self-test-lobby-profile") >= 0)
        {
            MainWindow.ProfileProjectionSelfTest();
            Console.WriteLine("lobby_profile_self_test passed fresh-rating avatar name bound-actor rejection");
            return;
        }
        var leaseIndex = Array.IndexOf(args, "--account-lease-probe");
        if (leaseIndex >= 0)
        {
            // Reads the two arguments after the switch, passing the second before the first. Exit
            // code 13 means no lease was acquired; the using releases an acquired lease on return.
            using var lease = LocalAccountLease.TryAcquire(args[leaseIndex + 2], "test-credential", args[leaseIndex + 1]);
            Environment.ExitCode = lease is null ? 13 : 0;
            return;
        }
        if (Array.IndexOf(args, "--self-test-account-lease") >= 0)
        {
            LocalAccountLease.SelfTest().GetAwaiter().GetResult();
            Console.WriteLine("account_lease_self_test passed two-process same-actor different-actor closed-owner stale-pid");
            return;
        }
        if (Array.IndexOf(args, "--self-test-client-state") >= 0)
        {
            ClientStateCursor.SelfTest();
            SessionIdentityHandler.SelfTest();
            BoardControl.LayoutCalibrationSelfTest();
            UpdateService.SelfTest();
            SoundAssets.SelfTest();
            Console.WriteLine("client_state_self_test passed stale-poll cross-game old-session detached-view update-https-checksum sound-cue-riff");
            return;
        }
        if (Array.IndexOf(args, "--self-test-roll-playback") >= 0)
        {
            (int started, int skipped) = RollPlaybackGate.SelfTest(100);
            Console.WriteLine($"roll_playback_self_test passed started={started} skipped={skipped}");
            return;
        }
        if (Array.IndexOf(args, "--self-test-turn-bell") >= 0)
        {
            Console.WriteLine("turn_bell_self_test passed thresholds=" + string.Join(',', TurnBellSchedule.SelfTest()));
            return;
        }
        // Hooked after the self-tests, so only probes and real launches record unhandled
        // exceptions.
        AppDomain.CurrentDomain.UnhandledException += (_, failure) => CrashQueue.Record(failure.ExceptionObject);
        // Probe switches are honoured only when the probe variable is exactly "1" and a data
        // directory is given.
        if (Environment.GetEnvironmentVariable("EVVILIO_DIAGNOSTIC_PROBE") == "1" &&
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("EVVILIO_DATA_DIR")))
        {
            if (Array.IndexOf(args, "--probe-crash") >= 0)
                throw new InvalidOperationException("Isolated crash-report probe.");
            if (Array.IndexOf(args, "--probe-upload-crash") >= 0)
            {
                Environment.ExitCode = CrashQueue.UploadAsync().GetAwaiter().GetResult() ? 0 : 1;
                return;
            }
        }
        // True means the launch was handed off, so this process ends here.
        if (UpdateService.TryRedirectInstalledLaunch(args)) return;

        var diagnosticsBypassLauncher = Array.IndexOf(args, "--self-test-game-view") >= 0;
        // The game-view self-test skips slot limits, and development windows are recognised only
        // when limits apply.
        var limitInstances = OperatingSystem.IsWindows() && !diagnosticsBypassLauncher;
        var developmentWindow = limitInstances && Array.IndexOf(args, DevelopmentWindow.Argument) >= 0;
        DevelopmentWindow.Pair? developmentPair = null;
        // A development switch with an unparseable pair exits with code 1 before any slot is
        // taken.
        if (developmentWindow && !DevelopmentWindow.TryParsePair(args, out developmentPair))
        {
            Environment.ExitCode = 1;
            return;
        }
        var instanceIndex = 0;
        // A pair takes precedence; without limits no slot is acquired and slot stays null.
        var slot = developmentPair is null
            ? (limitInstances ? GameInstanceSlot.TryAcquire(out instanceIndex, developmentWindow) : null)
            : GameInstanceSlot.TryAcquirePair(developmentPair);
        try
        {
            // Development launches still report ready to the launcher so it does not wait; only
            // single-window launches show the limit message.
            if (limitInstances && slot is null)
            {
                if (developmentWindow) LauncherHealth.Ready();
                if (developmentPair is null)
                {
                    GameInstanceSlot.ShowLimit(developmentWindow);
                }
                Environment.ExitCode = 1;
                return;
            }
            InstanceIndex = instanceIndex;
            try
            {
                // The first argument is the instance index minus 2, for example index 4 gives 2.
                if (developmentWindow && !DevelopmentWindow.TryConnect(
                    InstanceIndex - 3 + 1, developmentPair).GetAwaiter().GetResult())
                {
                    LauncherHealth.Ready();
                    GameInstanceSlot.ShowMessage(
                        "Test windows require a supported development account on the home network.",
                        "חלונות בדיקה דורשים חשבון פיתוח מורשה ברשת הביתית.");
                    Environment.ExitCode = 1;
                    return;
                }
                // Set before any window is created so taskbar grouping uses this id.
                if (OperatingSystem.IsWindows()) SetCurrentProcessExplicitAppUserModelID("Evvilio.Client");
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
            finally
            {
                // Runs after the desktop lifetime ends; the inner finally releases the slot before
                // the outer one disposes it.
                slot?.ReleaseMutex();
            }
        }
        finally
        {
            slot?.Dispose();
        }
    }

    /// <summary>
    /// Shared app builder: platform detection, the Inter font and logging to trace.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
