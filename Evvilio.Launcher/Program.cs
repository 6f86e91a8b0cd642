/*
 * Launches the game client only after its release files verify against a release public key
 * embedded in the launcher, and falls back through several candidate versions. The versions come
 * from two sources: a bundled Setup baseline manifest and a current.json pointer in the data
 * folder. Run tries them in order: the baseline (when the pointer is not newer), then the pointer
 * version, then the pointer's previous version, then the baseline again. A successful fallback
 * rewrites the pointer. RunClient counts a launch as good only when the client writes back a
 * per-run nonce within 20 seconds.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Evvilio.Update;

static async Task Run(string[] args)
{
    // The EVVILIO variable wins over the NINO65 one; the local application data folder is the last
    // choice.
    var data = Path.GetFullPath(Environment.GetEnvironmentVariable("EVVILIO_DATA_DIR") ?? Environment.GetEnvironmentVariable("NINO65_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvilio"));
    var baseDirectory = AppContext.BaseDirectory;
    var launcher = Environment.ProcessPath!;
    // When the launcher runs as Evvilio.exe (case-insensitive), the game files are expected in an
    // app subfolder; otherwise they sit beside the launcher. A baseline.json there marks a Setup
    // install.
    var bundledGame = string.Equals(Path.GetFileName(launcher), "Evvilio.exe", StringComparison.OrdinalIgnoreCase) ? Path.Combine(baseDirectory, "app") : baseDirectory;
    var baselinePath = Path.Combine(bundledGame, "baseline.json");
    var pointerPath = Path.Combine(data, "current.json");
    var fromSetup = File.Exists(baselinePath);
    var launchArgs = args;
    Directory.CreateDirectory(data);

    try
    {
        // Matches only exactly two arguments with a parsable process id. The launcher waits up to
        // 15 seconds for that process to exit, and the restart arguments are not forwarded to the
        // client. ArgumentException means the process is already gone.
        if (args is ["--restart-after", { } parentPid] && int.TryParse(parentPid, out var parent))
        {
            launchArgs = [];
            try
            {
                using var previous = Process.GetProcessById(parent);
                if (!previous.WaitForExit(15_000)) throw new TimeoutException("The previous game process did not close.");
            }
            catch (ArgumentException)
            {
            }
        }

        // Without the embedded key no manifest can be verified, so the launch fails before any
        // version is tried.
        using var trustMaterial = Assembly.GetExecutingAssembly().GetManifestResourceStream("Evvilio.Launcher.update-release-public-key.pem") ?? throw new CryptographicException("The launcher has no provisioned release trust key.");
        using var keyReader = new StreamReader(trustMaterial);
        var key = keyReader.ReadToEnd();
        var baseline = fromSetup ? ReadManifest(baselinePath, key) : null;
        var pointer = ReadPointer();

        // Returns false instead of throwing so the caller can move on to the next candidate,
        // logging each failure. The bundled baseline checks only the client executable, while
        // other versions read their own release.json and verify the whole directory.
        async Task<bool> TryStart(string version, ReleaseManifest? baseline)
        {
            try
            {
                string directory;
                if (baseline?.Version == version)
                {
                    directory = bundledGame;
                    SignedRelease.VerifyFile(baseline, "Evvilio.Client.exe", Path.Combine(directory, "Evvilio.Client.exe"));
                }
                else
                {
                    directory = SignedRelease.VersionDirectory(data, version);
                    var manifest = ReadManifest(Path.Combine(directory, "release.json"), key);
                    if (manifest.Version != version) throw new InvalidDataException("Installed release version does not match.");
                    SignedRelease.VerifyDirectory(manifest, directory);
                }
                return await RunClient(directory);
            }
            catch (Exception error)
            {
                LogError(error);
                return false;
            }
        }

        if (baseline is not null)
        {
            // The baseline runs when the pointer is missing, unparsable or not newer; for example,
            // pointer 1.2.0 against baseline 1.3.0 starts the baseline. If it fails here, no other
            // version is tried.
            if (!Version.TryParse(pointer?.Version, out var selected) || selected <= Version.Parse(baseline.Version))
            {
                if (!await TryStart(baseline.Version, baseline)) throw new InvalidOperationException("The Setup version could not start.");
                return;
            }
        }

        if (pointer is not null)
        {
            if (await TryStart(pointer.Version, baseline)) return;
        }

        // The rollback is tried only when it differs from the pointer version that just failed. On
        // success the pointer is rewritten so later launches start from it.
        var rollback = pointer?.PreviousVersion;
        if (rollback is not null && rollback != pointer?.Version)
        {
            if (await TryStart(rollback, baseline))
            {
                SignedRelease.WritePointer(data, new ReleasePointer(rollback));
                return;
            }
        }

        // Skipped when the rollback already was the baseline version, since that attempt has
        // failed.
        if (baseline is not null && rollback != baseline.Version)
        {
            if (await TryStart(baseline.Version, baseline))
            {
                SignedRelease.WritePointer(data, new ReleasePointer(baseline.Version));
                return;
            }
        }

        throw new InvalidOperationException("No verified Evvilio version could start.");
    }
    catch (Exception error)
    {
        // Any failure that reaches here is logged and turns into exit code 1.
        LogError(error);
        Environment.ExitCode = 1;
    }

    async Task<bool> RunClient(string directory)
    {
        // 32 random bytes give a 64-character hex nonce, and the GUID gives each launch its own
        // health file.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var health = Path.Combine(data, $"launch-health-{Guid.NewGuid():N}.json");
        var startInfo = new ProcessStartInfo(Path.Combine(directory, "Evvilio.Client.exe"))
        {
            WorkingDirectory = directory,
            UseShellExecute = false
        };
        startInfo.Environment["EVVILIO_LAUNCH_HEALTH_FILE"] = health;
        startInfo.Environment["EVVILIO_LAUNCH_HEALTH_NONCE"] = nonce;
        startInfo.Environment["EVVILIO_LAUNCHER_PATH"] = launcher;
        // Setup installs get --installed once, placed ahead of the forwarded arguments.
        if (fromSetup && !launchArgs.Contains("--installed")) startInfo.ArgumentList.Add("--installed");
        foreach (var argument in launchArgs) startInfo.ArgumentList.Add(argument);
        using var child = Process.Start(startInfo) ?? throw new InvalidOperationException("The client process did not start.");
        var watch = Stopwatch.StartNew();
        try
        {
            // Polls every 100 ms for up to 20 seconds. A client that exits early or never writes
            // the nonce counts as failed.
            while (watch.Elapsed < TimeSpan.FromSeconds(20) && !child.HasExited)
            {
                // Healthy only when the client writes back exactly this run's nonce into this
                // run's file; a stale or foreign health file never matches. A file the client still
                // holds locked is read again at the next poll.
                try { if (File.Exists(health) && File.ReadAllText(health) == nonce) return true; }
                catch (IOException) { }
                await Task.Delay(100);
            }
            // A client still running after the time limit is killed and awaited, so a failed
            // candidate is not left behind when the next one starts.
            if (!child.HasExited)
            {
                child.Kill();
                await child.WaitForExitAsync();
            }
            return false;
        }
        finally
        {
            // The health file is removed whether the launch succeeded or not.
            if (File.Exists(health)) File.Delete(health);
        }
    }

    ReleasePointer? ReadPointer()
    {
        // A missing pointer file yields null, and malformed JSON is logged and also treated as no
        // pointer.
        try { return File.Exists(pointerPath) ? JsonSerializer.Deserialize<ReleasePointer>(File.ReadAllText(pointerPath)) : null; }
        catch (JsonException error) { LogError(error); return null; }
    }

    // Only a UTC timestamp and the exception type name are recorded, not the message.
    void LogError(Exception error) => File.AppendAllText(Path.Combine(data, "launcher-errors.log"), $"{DateTimeOffset.UtcNow:O} {error.GetType().Name}\n");
}

// A JSON null throws, and any manifest is returned only after its signature checks against the
// key.
static ReleaseManifest ReadManifest(string path, string key)
{
    var manifest = JsonSerializer.Deserialize<ReleaseManifest>(File.ReadAllText(path)) ?? throw new InvalidDataException("Installed release manifest is missing.");
    SignedRelease.Verify(manifest, key);
    return manifest;
}

// --self-test anywhere in the arguments runs only the self-test; otherwise the top-level code
// blocks until Run completes.
if (args.Contains("--self-test"))
    SignedRelease.SelfTest();
else
    Run(args).GetAwaiter().GetResult();
