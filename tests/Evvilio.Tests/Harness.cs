/*
 * Provides the shared fixtures the tests run on. TestApp runs the client's App in-process on
 * Avalonia's headless platform, using one temporary data folder. Repo finds the solution root and
 * the newest build outputs. StandIn starts the ServerStub build as a child process and waits until
 * it answers HTTP. Ui finds, reads and presses controls, and pumps the dispatcher while it waits.
 * Display and ClientProcess run Xvfb and the built client as separate processes, and configuration
 * travels in process-wide environment variables, so the assembly attribute turns off parallel
 * tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evvilio.Client;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Evvilio.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvilio.Tests;

/// <summary>The client's own App, on Avalonia's headless platform with Skia drawing.</summary>
public static class TestApp
{
    /// <summary>One data folder for every in-process client: the client reads it once per process.</summary>
    public static readonly string DataDirectory = Directory.CreateTempSubdirectory("evvilio-test-").FullName;

    /// <summary>
    /// The headless test framework named in the assembly attribute calls this to build the
    /// application for each UI test.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        // The variable is set before the App is configured, so the client finds the temporary
        // folder when it starts.
        Environment.SetEnvironmentVariable("EVVILIO_DATA_DIR", DataDirectory);
        // UseHeadlessDrawing = false keeps Skia rendering real pixels instead of the headless
        // platform's no-op drawing.
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

/// <summary>
/// Locates the repository by its solution file and the build outputs of its projects.
/// </summary>
public static class Repo
{
    public static readonly string Root = FindRoot();
    static string FindRoot()
    {
        // Walks up from the test binaries' folder until a directory holds Evvilio.slnx; if none
        // does, GetDirectoryName returns null at the filesystem root and Path.Combine throws.
        var directory = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "Evvilio.slnx"))) directory = Path.GetDirectoryName(directory)!;
        return directory;
    }
    /// <summary>
    /// Searches every subfolder of the project's bin for the file name and takes the most recently
    /// written copy, so whichever configuration or framework was built last wins; First throws
    /// InvalidOperationException if nothing was built.
    /// </summary>
    public static string Output(string project, string file) =>
        Directory.EnumerateFiles(Path.Combine(Root, project, "bin"), file, SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
}

/// <summary>The server stand-in (stubs/Evvilio.ServerStub) as a process on a free loopback port.</summary>
public sealed class StandIn : IDisposable
{
    readonly Process process;
    public int Port { get; }
    /// <summary>
    /// Plain HTTP on the loopback port; an HTTPS listener requested through the options has a port
    /// of its own.
    /// </summary>
    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>
    /// Options follow --port unchanged, e.g. new StandIn("--messages", path) runs the server DLL
    /// with "--port 41234 --messages path".
    /// </summary>
    public StandIn(params string[] options)
    {
        Port = FreePort();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Repo.Output("stubs/Evvilio.ServerStub", "Evvilio.ServerStub.dll"));
        start.ArgumentList.Add("--port");
        start.ArgumentList.Add(Port.ToString());
        foreach (var option in options) start.ArgumentList.Add(option);
        process = Process.Start(start)!;
        // Empty handlers plus the asynchronous reads below keep draining both redirected pipes, so
        // a chatty server never blocks on a full pipe buffer.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Any HTTP response counts as up, since GetAsync throws only when no response arrives;
        // attempts 0 to 99 sleep 100 ms after a failure, about ten seconds, and the failure at
        // attempt 100 is not caught and leaves the constructor.
        for (var attempt = 0; ; attempt++)
        {
            try { http.GetAsync(Url + "/api/players").GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) when (attempt < 100) { Thread.Sleep(100); }
        }
    }

    /// <summary>Points the in-process client at this stand-in as the account named by token.</summary>
    public void Use(string token)
    {
        // These are process-wide, so they stay in force for every later window until they are
        // overwritten.
        Environment.SetEnvironmentVariable("EVVILIO_BASE_URL", Url);
        Environment.SetEnvironmentVariable("EVVILIO_WEBSITE_URL", Url);
        Environment.SetEnvironmentVariable("EVVILIO_SESSION_TOKEN", token);
    }

    /// <summary>
    /// Binding port 0 lets the OS pick an unused port, which is released when the listener is
    /// disposed so the server process can bind it.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree; an InvalidOperationException from a process that
        // has already gone is ignored, so the handle is still disposed.
        try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}

/// <summary>Finding and using the controls of a real window, as a user would.</summary>
public static class Ui
{
    /// <summary>
    /// A missing name fails at once with that name, instead of as a null reference later.
    /// </summary>
    public static T Named<T>(this Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new InvalidOperationException("No control " + name);

    /// <summary>
    /// Walks the visual tree, so only realized controls are found, in tree order.
    /// </summary>
    public static IEnumerable<T> All<T>(this Visual root) where T : Visual => root.GetVisualDescendants().OfType<T>();

    /// <summary>
    /// Flattens text recursively: a Button whose Content is a StackPanel holding TextBlocks "Play"
    /// and "now" takes the inner case, the panel falls to the last case, and the result is "Play
    /// now"; null text reads as "".
    /// </summary>
    public static string Text(this Control control) => control switch
    {
        TextBlock block => block.Text ?? "",
        ContentControl { Content: string text } => text,
        ContentControl { Content: Control inner } => inner.Text(),
        _ => string.Join(" ", control.GetVisualChildren().OfType<Control>().Select(Text))
    };

    /// <summary>
    /// Takes the first effectively visible button in tree order whose text contains the substring,
    /// so "Play" also matches a longer caption and hidden buttons are skipped.
    /// </summary>
    public static Button ButtonWith(this Visual root, string text) =>
        root.All<Button>().FirstOrDefault(button => button.IsEffectivelyVisible && button.Text().Contains(text))
        ?? throw new InvalidOperationException("No button " + text);

    public static void Press(this Button button)
    {
        // Click is raised directly rather than through pointer input, so this check makes pressing
        // a disabled button fail, as a user could not click it.
        if (!button.IsEffectivelyEnabled) throw new InvalidOperationException("Button is disabled: " + button.Text());
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>Lets the dispatcher run until the condition holds, or fails after the timeout.</summary>
    public static async Task Until(Func<bool> condition, string what, double seconds = 20)
    {
        var watch = Stopwatch.StartNew();
        // The condition is checked before the deadline, so one that holds at the last moment still
        // passes.
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Timed out waiting for " + what);
            // Runs the queued UI-thread work, then the delay yields to timers and network
            // callbacks.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }
}

/// <summary>An Xvfb display for a client process that opens a window.</summary>
public sealed class Display : IDisposable
{
    readonly Process process;
    public string Name { get; }

    public Display()
    {
        // The display number is random from 100 to 899; e.g. 345 gives the name ":345" and the
        // socket /tmp/.X11-unix/X345.
        var number = 100 + Random.Shared.Next(800);
        Name = ":" + number;
        // A 1280x900 screen at 24-bit depth, reachable through the local socket only, with TCP
        // turned off.
        process = Process.Start(new ProcessStartInfo("Xvfb", $"{Name} -screen 0 1280x900x24 -nolisten tcp") { RedirectStandardError = true })!;
        // Waits up to 100 × 50 ms, five seconds, for Xvfb's socket; the constructor returns even
        // if it never appears.
        for (var attempt = 0; !File.Exists($"/tmp/.X11-unix/X{number}") && attempt < 100; attempt++) Thread.Sleep(50);
    }

    public void Dispose()
    {
        try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}

/// <summary>The built client run as a process with its own data folder.</summary>
public static class ClientProcess
{
    public static string Executable => Repo.Output("Evvilio.Client", "Evvilio.Client.dll");

    /// <summary>
    /// Starts the newest client DLL through the dotnet host with the given arguments and
    /// environment.
    /// </summary>
    public static async Task<(int ExitCode, string Output)> Run(IDictionary<string, string?> environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Executable);
        foreach (var argument in args) start.ArgumentList.Add(argument);
        // Entries override variables inherited from the test process; all others pass through to
        // the child.
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Both streams are read from the start and at the same time, so neither pipe fills and
        // stalls the client before it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        // After five minutes the client's process tree is killed and the cancellation is rethrown,
        // failing the test.
        try { await process.WaitForExitAsync(deadline.Token); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        // Standard output comes first, then standard error, joined with no separator.
        return (process.ExitCode, await output + await error);
    }

    /// <summary>
    /// A fresh folder on each call, so a client run here starts with empty data instead of
    /// TestApp's shared folder.
    /// </summary>
    public static string NewDataDirectory() => Directory.CreateTempSubdirectory("evvilio-client-").FullName;
}
