/*
 * Tests the launcher's install, update, verification and rollback end to end. PublishedReleases
 * publishes 1.0.0, together with its installed launcher, and 1.1.0 once for the class. Each test
 * builds a ReleaseRun with its own data folder, a copy of the chosen releases served over HTTPS by
 * a StandIn on the fixture's fixed port, and its own Xvfb display. Launch starts the installed
 * launcher and waits for it to exit. The tests then find the run's processes in /proc by their
 * data-folder variable, read current.json through Pointer and check launcher-errors.log.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evvilio.Update;

namespace Evvilio.Tests;

/// <summary>
/// The release jobs with the built launcher and client as processes under Xvfb: versions made by
/// the release publisher stand-in, served by the server stand-in over HTTPS with its made
/// certificate, which the client trusts through SSL_CERT_FILE.
/// </summary>
public class ReleaseJobTests(PublishedReleases releases) : IClassFixture<PublishedReleases>
{
    [Fact]
    public async Task A_published_version_started_through_the_launcher_reports_healthy()
    {
        // With only 1.0.0 offered, the setup copy in the install folder runs, and exactly that one
        // client process remains.
        using var run = new ReleaseRun(releases, "1.0.0");
        Assert.Equal(0, await run.Launch());
        Assert.Equal([Path.Combine(releases.Install, "Evvilio.Client.exe")], run.Clients());
        // No error log means the launch raised nothing the launcher records.
        Assert.False(File.Exists(run.Data("launcher-errors.log")));
    }

    [Fact]
    public async Task Clicking_the_update_link_installs_the_newer_version_and_restarts_into_it()
    {
        using var run = new ReleaseRun(releases, "1.0.0", "1.1.0");
        Assert.Equal(0, await run.Launch());
        // Screenshots are polled until the update link shows, then its centre is clicked on the
        // run's display.
        var (x, y) = await run.Until(run.UpdateLink, "the update link in the lobby");
        run.Xdotool("mousemove", $"{x}", $"{y}", "click", "1");
        // The list pattern requires exactly one client process, and it must be the copy installed
        // under data/versions/1.1.0.
        await run.Until(() => run.Clients() is [var client] && client == run.Installed("1.1.0"), "1.1.0 to run");
        Assert.Equal(new ReleasePointer("1.1.0", "1.0.0"), run.Pointer());
        Assert.False(File.Exists(run.Data("launcher-errors.log")));
    }

    [Fact]
    public async Task A_required_minimum_version_is_installed_at_start()
    {
        using var run = new ReleaseRun(releases, "1.0.0", "1.1.0");
        // With minimum-version.txt at 1.1.0, the newer version is installed during start, with no
        // click.
        run.Require("1.1.0");
        Assert.Equal(0, await run.Launch());
        await run.Until(() => run.Clients() is [var client] && client == run.Installed("1.1.0"), "1.1.0 to run");
        Assert.Equal(new ReleasePointer("1.1.0", "1.0.0"), run.Pointer());
    }

    [Fact]
    public async Task A_tampered_installed_release_is_refused_and_the_setup_version_runs()
    {
        using var run = new ReleaseRun(releases, "1.0.0", "1.1.0");
        run.Require("1.1.0");
        Assert.Equal(0, await run.Launch());
        await run.Until(() => run.Clients() is [var client] && client == run.Installed("1.1.0"), "1.1.0 to run");
        // The clients are stopped before the tampering, so the next launch starts with nothing
        // running.
        run.StopClients();
        // Appending bytes changes the installed DLL's SHA-256, so it no longer matches the
        // per-file hash in the signed manifest.
        File.AppendAllText(Path.Combine(run.Data("versions"), "1.1.0", "Evvilio.Client.dll"), "tampered");

        Assert.Equal(0, await run.Launch());
        Assert.Equal([Path.Combine(releases.Install, "Evvilio.Client.exe")], run.Clients());
        // The refusal appears as an InvalidDataException in the launcher's error log, and the
        // pointer falls back to 1.0.0 alone.
        Assert.Contains("InvalidDataException", File.ReadAllText(run.Data("launcher-errors.log")));
        Assert.Equal(new ReleasePointer("1.0.0"), run.Pointer());
    }

    [Fact]
    public async Task A_release_that_never_reports_healthy_is_rolled_back_to_the_previous_version()
    {
        using var run = new ReleaseRun(releases, "1.0.0");
        // A signed 1.2.0 whose client hangs without opening a window.
        releases.SignChanged("1.1.0", "1.2.0", run.Releases, folder => File.WriteAllText(Path.Combine(folder, "Evvilio.Client.exe"), "#!/bin/sh\nexec sleep 120\n"));
        run.Require("1.2.0");
        Assert.Equal(0, await run.Launch());
        // current.json is checked for existence first because Pointer throws on a missing file;
        // 120 seconds are allowed for the rollback.
        await run.Until(() => File.Exists(run.Data("current.json")) && run.Pointer() == new ReleasePointer("1.0.0"), "the rollback to 1.0.0", 120);
        await run.Until(() => run.Clients() is [var client] && client == Path.Combine(releases.Install, "Evvilio.Client.exe"), "1.0.0 to run again");
        // The rejected 1.2.0 stays installed on disk after the rollback.
        Assert.True(File.Exists(run.Installed("1.2.0")));
    }

    [Fact]
    public async Task A_health_file_still_locked_by_the_client_is_read_again_and_no_second_version_starts()
    {
        // The script below takes an flock on the file named by EVVILIO_LAUNCH_HEALTH_FILE, writes
        // EVVILIO_LAUNCH_HEALTH_NONCE into it, holds the lock for one second and then execs sleep,
        // so the process ends up running sleep.
        using var run = new ReleaseRun(releases, "1.0.0");
        // A signed 1.2.0 whose client writes its health file under an exclusive lock held for a second.
        releases.SignChanged("1.1.0", "1.2.0", run.Releases, folder => File.WriteAllText(Path.Combine(folder, "Evvilio.Client.exe"),
            "#!/bin/sh\nflock \"$EVVILIO_LAUNCH_HEALTH_FILE\" -c 'printf %s \"$EVVILIO_LAUNCH_HEALTH_NONCE\" > \"$EVVILIO_LAUNCH_HEALTH_FILE\"; sleep 1'\nexec sleep 120\n"));
        run.Require("1.2.0");
        Assert.Equal(0, await run.Launch());
        // Waits for exactly one process of the run running sleep and none running the launcher
        // named Evvilio, which means the relaunched launcher has exited.
        await run.Until(() => run.Clients("sleep").Length == 1 && run.Clients("Evvilio").Length == 0, "the restarted launcher to finish", 120);
        // exec replaced the shell with sleep, so no process of the run has Evvilio.Client.exe as
        // its executable, and a single sleep shows that no second version started.
        Assert.Empty(run.Clients());
        // The pointer keeps 1.2.0 current, so the health file was accepted once the lock was gone.
        Assert.Equal(new ReleasePointer("1.2.0", "1.0.0"), run.Pointer());
        Assert.False(File.Exists(run.Data("launcher-errors.log")));
    }
}

/// <summary>1.0.0 (installed with its launcher) and 1.1.0, published once for the class.</summary>
public sealed class PublishedReleases : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("evvilio-releases-").FullName;
    /// <summary>
    /// One HTTPS port for the whole class: the published manifests embed it in their package URLs,
    /// so every run's server has to listen on exactly this port.
    /// </summary>
    public int HttpsPort { get; } = StandIn.FreePort();
    public string Install => Path.Combine(Root, "install");
    public string Published => Path.Combine(Root, "published");
    public string Certificate => Path.Combine(Root, "certificate");

    public PublishedReleases()
    {
        // The certificate comes first; 1.0.0 is published with an install folder holding its
        // launcher, and 1.1.0 only into the releases folder, both under the HTTPS base.
        Publisher("certificate", Certificate);
        Publisher("publish", "1.0.0", "--https-base", $"https://127.0.0.1:{HttpsPort}", "--install", Install, "--releases", Published);
        Publisher("publish", "1.1.0", "--https-base", $"https://127.0.0.1:{HttpsPort}", "--releases", Published);
    }

    static void Publisher(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Repo.Output("stubs/Evvilio.ReleasePublisher", "Evvilio.ReleasePublisher.dll"));
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // The streams are read at the same time, before the wait, so a full pipe cannot stall the
        // publisher; a nonzero exit throws with the subcommand and both outputs.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"publisher {args[0]}: {output.Result}{error.Result}");
    }

    /// <summary>A published version's files under another version, changed and signed with the repository's local release key.</summary>
    public void SignChanged(string from, string version, string releasesFolder, Action<string> change)
    {
        var folder = Directory.CreateTempSubdirectory("evvilio-release-").FullName;
        // Starts from the files of a published version, e.g. from "1.1.0" to make "1.2.0".
        ZipFile.ExtractToDirectory(Path.Combine(Published, from, "package.zip"), folder);
        change(folder);
        var target = Directory.CreateDirectory(Path.Combine(releasesFolder, version)).FullName;
        ZipFile.CreateFromDirectory(folder, Path.Combine(target, "package.zip"));
        // Hashes each file as lowercase hex SHA-256, keyed by its path relative to the package
        // root with forward slashes, e.g. "lib/a.dll" on any OS.
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(
            path => Path.GetRelativePath(folder, path).Replace('\\', '/'), path => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))));
        // The manifest names the version, its download URL on the class's HTTPS port, the zip's
        // own hash, the supported protocol and the file hashes; it is signed with the PEM key from
        // the publisher's folder into release.json.
        var manifest = new ReleaseManifest(version, $"https://127.0.0.1:{HttpsPort}/releases/{version}/package.zip",
            Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(target, "package.zip")))), SignedRelease.SupportedProtocol, files, "");
        var key = File.ReadAllText(Path.Combine(Repo.Root, "stubs", "Evvilio.ReleasePublisher", "release-signing-key.pem"));
        File.WriteAllText(Path.Combine(target, "release.json"), JsonSerializer.Serialize(SignedRelease.Sign(manifest, key)));
        // Only the zip and release.json remain under the releases folder.
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Removes everything published for the class, the install folder included.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>One run: a data folder, a releases folder served by the server stand-in, and a display.</summary>
public sealed class ReleaseRun : IDisposable
{
    readonly PublishedReleases published;
    readonly string root = Directory.CreateTempSubdirectory("evvilio-run-").FullName;
    readonly StandIn server;
    /// <summary>
    /// Field initializers run before the constructor body, so the folder and the Xvfb display exist
    /// before the releases are copied and the server starts.
    /// </summary>
    readonly Display display = new();

    public ReleaseRun(PublishedReleases published, params string[] versions)
    {
        this.published = published;
        // Copies each requested version's published files into this run's releases folder, so a
        // test can add or change versions without touching the class's copies.
        foreach (var version in versions)
        {
            Directory.CreateDirectory(Path.Combine(Releases, version));
            foreach (var file in Directory.GetFiles(Path.Combine(published.Published, version)))
                File.Copy(file, Path.Combine(Releases, version, Path.GetFileName(file)));
        }
        // This run's releases are served over HTTPS on the class's port with the made certificate;
        // runs take turns on that port because tests run one after another.
        server = new StandIn("--https-port", published.HttpsPort.ToString(), "--certificate", Path.Combine(published.Certificate, "server.pfx"), "--releases", Releases);
    }

    public string Releases => Path.Combine(root, "releases");
    public string Data(string name) => Path.Combine(root, "data", name);
    /// <summary>
    /// Where a downloaded version is installed, inside the run's data folder.
    /// </summary>
    public string Installed(string version) => Path.Combine(root, "data", "versions", version, "Evvilio.Client.exe");
    /// <summary>
    /// Reads data/current.json; throws if the file is missing and returns null for JSON null.
    /// </summary>
    public ReleasePointer? Pointer() => JsonSerializer.Deserialize<ReleasePointer>(File.ReadAllText(Data("current.json")));

    /// <summary>The minimum version file the server stand-in reads, as the publisher's --minimum writes it.</summary>
    public void Require(string version) => File.WriteAllText(Path.Combine(Releases, "minimum-version.txt"), version);

    /// <summary>
    /// The launcher and its children get the run's display, its data folder, the server URLs, and
    /// SSL_CERT_FILE, so HTTPS to the made certificate verifies.
    /// </summary>
    Dictionary<string, string> Environment() => new()
    {
        ["DISPLAY"] = display.Name,
        ["EVVILIO_DATA_DIR"] = Path.Combine(root, "data"),
        ["EVVILIO_BASE_URL"] = server.Url,
        ["EVVILIO_WEBSITE_URL"] = server.Url,
        ["SSL_CERT_FILE"] = Path.Combine(published.Certificate, "ca.pem"),
    };

    /// <summary>Runs the installed launcher, which exits once the client it started reports healthy.</summary>
    public async Task<int> Launch()
    {
        // The installed launcher has no file extension.
        var start = new ProcessStartInfo(Path.Combine(published.Install, "Evvilio"));
        foreach (var (name, value) in Environment()) start.Environment[name] = value;
        using var launcher = Process.Start(start)!;
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // At the three-minute deadline WaitForExitAsync throws OperationCanceledException, and the
        // launcher keeps running until Dispose stops it.
        await launcher.WaitForExitAsync(deadline.Token);
        return launcher.ExitCode;
    }

    /// <summary>The executables of the client processes (or of the named program) of this run's data folder.</summary>
    public string[] Clients(string name = "Evvilio.Client.exe") => Processes().Select(process => process.Exe).Where(exe => Path.GetFileName(exe) == name).ToArray();

    IEnumerable<(int Id, string Exe)> Processes()
    {
        // The trailing NUL, the separator in /proc/<id>/environ, stops this path from matching a
        // longer one, e.g. ".../data" inside ".../data2".
        var marker = $"EVVILIO_DATA_DIR={Path.Combine(root, "data")}\0";
        foreach (var directory in Directory.GetDirectories("/proc"))
        {
            // Only the numeric entries in /proc are processes.
            if (!int.TryParse(Path.GetFileName(directory), out var id)) continue;
            string? exe = null;
            try
            {
                // Processes that exit during the scan or belong to other users throw IOException
                // or UnauthorizedAccessException and are skipped.
                if (Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(directory, "environ"))).Contains(marker))
                    exe = new FileInfo(Path.Combine(directory, "exe")).LinkTarget;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            if (exe is not null) yield return (id, exe);
        }
    }

    public void StopClients()
    {
        // Kills every process that carries the run's data folder, the launcher and clients alike;
        // one that is already gone throws an exception that is ignored.
        foreach (var (id, _) in Processes())
            try { using var process = Process.GetProcessById(id); process.Kill(); process.WaitForExit(); }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException) { }
    }

    /// <summary>The centre of the update link (the lobby header's only button in its colour) on the display, or null.</summary>
    public (int X, int Y)? UpdateLink()
    {
        // ImageMagick's import writes the whole root window to standard output as an 8-bit binary
        // PPM.
        var start = new ProcessStartInfo("import", "-window root -depth 8 ppm:-") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["DISPLAY"] = display.Name;
        using var process = Process.Start(start)!;
        using var shot = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(shot);
        process.WaitForExit();
        var bytes = shot.ToArray();
        // P6 header: magic, width, height, maximum, each followed by one whitespace byte.
        var fields = new List<string>();
        var offset = 0;
        while (fields.Count < 4)
        {
            // Each header field ends at the next space or newline, e.g. "P6\n1280 900\n255\n"
            // gives P6, 1280, 900 and 255, leaving offset at the first pixel byte.
            var end = Array.FindIndex(bytes, offset, b => b is (byte)' ' or (byte)'\n');
            fields.Add(Encoding.ASCII.GetString(bytes, offset, end - offset));
            offset = end + 1;
        }
        var width = int.Parse(fields[1]);
        var height = int.Parse(fields[2]);
        var found = new List<(int X, int Y)>();
        // Only rows 0 to 159 are scanned.
        for (var y = 0; y < Math.Min(height, 160); y++)
            for (var x = 0; x < width; x++)
            {
                // Three bytes per pixel, row by row: at width 1280, pixel (10, 2) starts at offset
                // + (2 × 1280 + 10) × 3 = offset + 7710.
                var at = offset + (y * width + x) * 3;
                if (bytes[at] == 0x34 && bytes[at + 1] == 0x5B && bytes[at + 2] == 0x8C) found.Add((x, y));
            }
        // Fewer than 200 matching pixels gives null, so the caller keeps polling; otherwise the
        // centre of their bounding box is returned, e.g. x 600 to 700 and y 40 to 60 give (650,
        // 50).
        return found.Count < 200 ? null : ((found.Min(p => p.X) + found.Max(p => p.X)) / 2, (found.Min(p => p.Y) + found.Max(p => p.Y)) / 2);
    }

    public void Xdotool(params string[] args)
    {
        var start = new ProcessStartInfo("xdotool");
        foreach (var argument in args) start.ArgumentList.Add(argument);
        start.Environment["DISPLAY"] = display.Name;
        using var process = Process.Start(start)!;
        process.WaitForExit();
        // A nonzero exit from xdotool fails the test.
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// The boolean form maps true to the point (0, 0), which its callers ignore, so both forms
    /// share one polling loop.
    /// </summary>
    public async Task Until(Func<bool> condition, string what, double seconds = 60) =>
        await Until(() => condition() ? (0, 0) : ((int, int)?)null, what, seconds);

    public async Task<(int X, int Y)> Until(Func<(int X, int Y)?> found, string what, double seconds = 60)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            // The check comes before the deadline, with polls every 250 ms and a default of 60
            // seconds.
            if (found() is { } value) return value;
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(250);
        }
    }

    public void Dispose()
    {
        // Processes stop first, so none of the run writes into the folder while it is being
        // deleted; the server and the display follow.
        StopClients();
        server.Dispose();
        display.Dispose();
        Directory.Delete(root, true);
    }
}
