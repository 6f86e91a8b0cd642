using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Evvilio.Update;

namespace Evvilio.Client;

/// <summary>
/// Finds a signed newer release on the server, installs it where the launcher looks for it and
/// restarts through the launcher, which verifies it again and rolls back a release that never
/// reports healthy.
/// </summary>
internal static class UpdateService
{
    private static readonly HttpClient Http = new();
    private static readonly Version Current = Version.Parse(typeof(UpdateService).Assembly.GetName().Version!.ToString(3));

    // The launcher's data root (Evvilio.Launcher/Program.cs), where it reads current.json and versions/.
    private static string DataRoot => ClientPaths.InstalledDataDirectory;
    private static string ForcedAttemptFile => Path.Combine(DataRoot, "forced-update.txt");

    /// <summary>Staging needs the launcher that started this process; test windows never update.</summary>
    public static bool SupportsManagedUpdates =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("EVVILIO_LAUNCHER_PATH")) && !DevelopmentWindow.IsActive;

    /// <summary>The newest published release if its signature verifies and it is newer than this client, else null.</summary>
    public static async Task<ReleaseManifest?> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await Http.GetAsync(new Uri(ClientConnection.BaseAddress, "api/client/release"), cancellationToken);
            if (response.StatusCode == HttpStatusCode.NoContent) return null;
            response.EnsureSuccessStatusCode();
            var release = await response.Content.ReadFromJsonAsync<ReleaseManifest>(cancellationToken);
            if (release is null) return null;
            SignedRelease.Verify(release, ReleaseKey());
            return Version.Parse(release.Version) > Current ? release : null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception error)
        {
            // Callers run this from timers without a handler, so a failed check means no update.
            Log(error);
            return null;
        }
    }

    /// <summary>The server's minimum client version, or null when none is set.</summary>
    public static async Task<Version?> MinimumVersionAsync()
    {
        using var response = await Http.GetAsync(new Uri(ClientConnection.BaseAddress, "api/client/minimum-version"));
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        var minimum = await response.Content.ReadFromJsonAsync<MinimumVersion>();
        return minimum?.Version is { } version ? Version.Parse(version) : null;
    }

    public static bool RequiresUpdate(Version? minimum) => minimum is not null && Current < minimum;

    /// <summary>
    /// The version a forced update last staged, while this client has not reached it (the launcher
    /// rolled it back); a record this client has reached is removed.
    /// </summary>
    public static Version? LastForcedAttempt()
    {
        if (!File.Exists(ForcedAttemptFile)) return null;
        if (Version.TryParse(File.ReadAllText(ForcedAttemptFile).Trim(), out var attempted) && attempted > Current) return attempted;
        File.Delete(ForcedAttemptFile);
        return null;
    }

    /// <summary>
    /// A release may be forced when it is newer than this client and meets the minimum, unless the
    /// same version was already forced and rolled back and the user has not asked to retry.
    /// </summary>
    public static bool CanForceUpdate(ReleaseManifest? release, Version? minimum, Version? lastForcedAttempt = null, bool retry = false) =>
        release is not null && Version.TryParse(release.Version, out var version) && version > Current &&
        (minimum is null || version >= minimum) && (retry || version != lastForcedAttempt);

    /// <summary>
    /// Downloads, verifies and installs the release under versions/, points the launcher at it with
    /// this version as the rollback, and starts the launcher to restart after this process exits.
    /// False when the caller no longer wants the update; true means the caller shuts down.
    /// </summary>
    public static async Task<bool> StageAndRestartAsync(ReleaseManifest release, Func<bool> stillWanted, bool forced)
    {
        var launcher = Environment.GetEnvironmentVariable("EVVILIO_LAUNCHER_PATH");
        if (string.IsNullOrEmpty(launcher)) throw new InvalidOperationException("The client was not started by the launcher.");
        var package = await DownloadAsync(release);
        // Unpacking and hashing run off the UI thread.
        await Task.Run(() => Install(release, package));
        if (!stillWanted()) return false;
        SignedRelease.WritePointer(DataRoot, new ReleasePointer(release.Version, Current.ToString()));
        if (forced) File.WriteAllText(ForcedAttemptFile, release.Version);
        var start = new ProcessStartInfo(launcher) { WorkingDirectory = Path.GetDirectoryName(launcher), UseShellExecute = false };
        start.ArgumentList.Add("--restart-after");
        start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        using (Process.Start(start) ?? throw new InvalidOperationException("The launcher did not start."))
        {
        }
        return true;
    }

    // Only the UTC time and the exception type name are logged, as the launcher does.
    public static void Log(Exception error) => Log(error.GetType().Name);

    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(DataRoot);
            File.AppendAllText(Path.Combine(DataRoot, "update-errors.log"), $"{DateTimeOffset.UtcNow:O} {message}\n");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A direct start (not by the launcher, not a test window) of a client older than the installed
    /// update that current.json names hands the launch to the launcher with the same arguments.
    /// </summary>
    public static bool TryRedirectInstalledLaunch(string[] args)
    {
        if ((Environment.GetEnvironmentVariable("EVVILIO_LAUNCH_HEALTH_FILE") ?? Environment.GetEnvironmentVariable("NINO65_LAUNCH_HEALTH_FILE")) is not null ||
            Array.IndexOf(args, DevelopmentWindow.Argument) >= 0) return false;
        var pointerPath = Path.Combine(DataRoot, "current.json");
        ReleasePointer? pointer;
        try { pointer = File.Exists(pointerPath) ? JsonSerializer.Deserialize<ReleasePointer>(File.ReadAllText(pointerPath)) : null; }
        catch (JsonException) { return false; }
        if (!Version.TryParse(pointer?.Version, out var installed) || installed <= Current) return false;
        // The launcher sits beside the bundled build, or above it in app/ when named Evvilio.exe.
        var launcher = Environment.GetEnvironmentVariable("EVVILIO_LAUNCHER_PATH") ??
            new[] { Path.Combine(AppContext.BaseDirectory, "Evvilio"), Path.Combine(AppContext.BaseDirectory, "..", "Evvilio.exe") }.FirstOrDefault(File.Exists);
        if (launcher is null) return false;
        var start = new ProcessStartInfo(Path.GetFullPath(launcher)) { WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(launcher)), UseShellExecute = false };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using (Process.Start(start) ?? throw new InvalidOperationException("The launcher did not start."))
        {
        }
        return true;
    }

    /// <summary>Plain HTTP package addresses and packages with a wrong checksum are refused before anything is installed.</summary>
    public static void SelfTest()
    {
        var package = new byte[] { 1, 2, 3 };
        var release = new ReleaseManifest("0.1.0", "http://127.0.0.1/package.zip", Convert.ToHexString(SHA256.HashData(package)), SignedRelease.SupportedProtocol,
            new Dictionary<string, string> { ["Evvilio.Client.exe"] = new string('b', 64) }, "");
        Refuse(() => DownloadAsync(release).GetAwaiter().GetResult());
        Refuse(() => Install(release with { Sha256 = new string('a', 64) }, package));
    }

    private static async Task<byte[]> DownloadAsync(ReleaseManifest release)
    {
        var address = new Uri(release.WindowsUrl, UriKind.Absolute);
        SignedRelease.RequireHttps(address);
        return await Http.GetByteArrayAsync(address);
    }

    private static void Install(ReleaseManifest release, byte[] package)
    {
        SignedRelease.VerifyPackage(release, package);
        var directory = SignedRelease.VersionDirectory(DataRoot, release.Version);
        // A folder left by an earlier attempt at this version is replaced.
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
        using (var archive = new ZipArchive(new MemoryStream(package))) archive.ExtractToDirectory(directory);
        // The launcher reads release.json with default JsonSerializer naming.
        File.WriteAllText(Path.Combine(directory, "release.json"), JsonSerializer.Serialize(release));
        SignedRelease.VerifyDirectory(release, directory);
    }

    private static string ReleaseKey()
    {
        using var stream = typeof(UpdateService).Assembly.GetManifestResourceStream("Evvilio.Client.update-release-public-key.pem") ??
            throw new CryptographicException("The client has no provisioned release trust key.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static void Refuse(Action action)
    {
        try { action(); }
        catch (InvalidDataException) { return; }
        throw new InvalidOperationException("An unsafe release was accepted.");
    }

    private sealed record MinimumVersion(string? Version);
}
