/*
 * ClientStateCursor drops asynchronous replies that belong to an older view. Begin bumps the
 * session number and resets the version watermark. TryAccept admits a reply only if it carries the
 * current session and the bound game, and does not move backward in (version, server time) order.
 * Close makes the cursor reject all replies for good. BoundedMutationTransport sends one request
 * under a timeout linked to the caller's lifetime token and does not resend it. CrashQueue writes
 * hashed failure fingerprints as JSON files and later uploads them, deleting each file only after
 * a 204 reply.
 */
using System.Net;
using System.Net.Http.Json;

namespace Evvilio.Client;

/// <summary>Identifies one continuous view state so delayed asynchronous completions cannot outlive it.</summary>
internal sealed class ClientStateCursor
{
    public long Session { get; private set; }

    public string? GameId { get; private set; }

    /// <summary>
    /// Starting at -1 lets the first reply pass the version check at any version of 0 or more.
    /// </summary>
    public long Version { get; private set; } = -1;

    /// <summary>
    /// A default serverTime argument equals DateTimeOffset.MinValue, so a reply with no timestamp
    /// can still refresh an unchanged version until a real timestamp has been accepted.
    /// </summary>
    public DateTimeOffset ServerTime { get; private set; } = DateTimeOffset.MinValue;

    public bool Closed { get; private set; }

    /// <summary>Starts a new round or detached/reconnect session.</summary>
    /// <param name="gameId">Known game, or null when the configured lobby will receive the reply.</param>
    public long Begin(string? gameId = null)
    {
        if (Closed)
        {
            throw new ObjectDisposedException(nameof(ClientStateCursor));
        }
        // Every reply tagged with an earlier session number now fails the session check in
        // TryAccept.
        Session++;
        GameId = gameId;
        Version = -1;
        ServerTime = DateTimeOffset.MinValue;
        return Session;
    }

    /// <summary>
    /// Only later rulebook versions advance the view; stale replies are rejected.
    /// The server timestamp, whose resolution is coarser than an event version, may
    /// refresh its relative clock once its shared version is fully reconciled.
    /// </summary>
    public bool TryAccept(long session, string gameId, long version, DateTimeOffset serverTime = default)
    {
        // Example: with Version 8 and ServerTime T, version 7 is rejected, version 8 at T minus 2
        // s is rejected, version 8 at T is accepted, and version 9 is accepted even with an
        // earlier time, which then replaces T.
        if (Closed || session != Session || string.IsNullOrWhiteSpace(gameId)
            || (GameId is not null && !string.Equals(GameId, gameId, StringComparison.Ordinal))
            || version < Version || (version == Version && serverTime < ServerTime))
        {
            return false;
        }
        GameId = gameId;
        Version = version;
        ServerTime = serverTime;
        return true;
    }

    /// <summary>Makes late replies from the previous view carry a different session.</summary>
    public void Close()
    {
        Closed = true;
        // The Session bump also invalidates session numbers already handed out, and Closed makes a
        // later Begin throw.
        Session++;
    }

    /// <summary>Runs the gate without a UI or network peer.</summary>
    public static void SelfTest()
    {
        ClientStateCursor cursor = new();
        long first = cursor.Begin("game-a");
        Require(cursor.TryAccept(first, "game-a", 8), "initial snapshot");
        Require(!cursor.TryAccept(first, "game-a", 7), "delayed poll rolled state back");
        // The omitted serverTime equals the stored MinValue, so this same-version reply passes as
        // a refresh.
        Require(cursor.TryAccept(first, "game-a", 8), "same-version clock refresh");
        DateTimeOffset anchor = DateTimeOffset.UtcNow;
        Require(cursor.TryAccept(first, "game-a", 8, anchor), "clock anchor advanced");
        Require(!cursor.TryAccept(first, "game-a", 8, anchor.AddSeconds(-2)),
            "older same-version poll reset clock anchor");
        // This reply is rejected because the cursor is bound to game-a, even though version 9 is
        // higher.
        Require(!cursor.TryAccept(first, "game-b", 9), "cross-game reply");

        long second = cursor.Begin();
        Require(!cursor.TryAccept(first, "game-a", 99), "old session reply");
        // Begin reset Version to -1, so version 1 is accepted here although the last round reached
        // 8.
        Require(cursor.TryAccept(second, "game-b", 1), "new round lower version");
        cursor.Close();
        Require(!cursor.TryAccept(second, "game-b", 2), "detached view accepted a reply");
        BoundedMutationTransport.SelfTest().GetAwaiter().GetResult();
        UiText.RuntimeSelfTest();
    }

    private static void Require(bool success, string message)
    {
        if (!success)
        {
            throw new InvalidOperationException($"Client state regression: {message}");
        }
    }
}

/// <summary>A single non-idempotent HTTP call whose response may be lost on an unreliable server.</summary>
internal static class BoundedMutationTransport
{
    /// <summary>Bounds one attempt; callers retry only through their original request ID.</summary>
    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, CancellationToken lifetime,
        TimeSpan? timeout = null)
    {
        using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        // When either the caller's lifetime or the timeout (10 s by default) cancels,
        // client.SendAsync throws OperationCanceledException. The request is not resent here.
        wait.CancelAfter(timeout ?? TimeSpan.FromSeconds(10));
        // ResponseContentRead keeps the timeout running until the whole body has been read.
        return await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, wait.Token);
    }

    /// <summary>Simulates a committed response disappearing and proves it is never replayed.</summary>
    public static async Task SelfTest()
    {
        SimulatedHandler lost = new(loseResponse: true);
        using HttpClient client = new(lost);
        using HttpRequestMessage command = new(HttpMethod.Post, "https://example.invalid/game/move");
        command.Headers.Add("X-Elvonex-Request-Id", "audit-original-command");
        bool timedOut = false;
        // A 25 ms bound against a handler that never answers must end in cancellation.
        try { using HttpResponseMessage unexpected = await SendAsync(client, command, CancellationToken.None, TimeSpan.FromMilliseconds(25)); }
        catch (OperationCanceledException) { timedOut = true; }
        // The test requires exactly one handler call, a cancellation seen inside the handler, and
        // the request-id header passed through unchanged.
        if (!timedOut || lost.Calls != 1 || !lost.Cancelled
            || lost.RequestId != "audit-original-command")
        {
            throw new InvalidOperationException(
                "Lost mutation response did not preserve identity and cancel exactly one request without resubmission.");
        }
        SimulatedHandler success = new(loseResponse: false);
        using HttpClient fastClient = new(success);
        using HttpRequestMessage fastCommand = new(HttpMethod.Post, "https://example.invalid/game/move");
        using HttpResponseMessage response = await SendAsync(
            fastClient, fastCommand, CancellationToken.None, TimeSpan.FromSeconds(1));
        if (response.StatusCode != HttpStatusCode.OK || success.Calls != 1)
        {
            throw new InvalidOperationException("Successful bounded mutation failed.");
        }
    }

    private sealed class SimulatedHandler(bool loseResponse) : HttpMessageHandler
    {
        public int Calls;

        public bool Cancelled;

        public string? RequestId;

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            RequestId = request.Headers.TryGetValues("X-Elvonex-Request-Id", out IEnumerable<string>? ids)
                ? string.Join(",", ids) : null;
            if (loseResponse)
            {
                // The handler waits until the linked token fires, records the cancellation, then
                // rethrows so the caller sees it.
                try { await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken); }
                catch (OperationCanceledException) { Cancelled = true; throw; }
            }
            return new(HttpStatusCode.OK);
        }
    }
}

/// <summary>Stores sanitized known-failure reports until the server acknowledges durable receipt.</summary>
internal static class CrashQueue
{
    private static string Folder => Path.Combine(ClientPaths.DataDirectory, "crash-queue");

    internal static string OsFamily => OperatingSystem.IsWindows() ? "Windows"
        : OperatingSystem.IsLinux() ? "Linux" : OperatingSystem.IsMacOS() ? "macOS" : "Other";

    private sealed record Report(Guid Id, string Version, string OperatingSystem, string Fingerprint);

    /// <summary>Never throws into the failing path.</summary>
    public static void Record(object failure)
    {
        // Every exception is swallowed, so a failure while recording never adds a second failure.
        try
        {
            // Only the declaring type and method name of up to 24 frames are kept, with no message
            // text. Any failure that is not an exception gets an empty stack.
            string stack = failure is Exception exception
                ? string.Join("\n", new System.Diagnostics.StackTrace(exception)
                    .GetFrames()?.Take(24).Select(frame => frame.GetMethod())
                    .Select(method => $"{method?.DeclaringType?.FullName}.{method?.Name}") ?? [])
                : "";
            // The type name plus the stack is hashed with SHA-256 into hex. Only this fingerprint,
            // a three-part version and the OS family go into the report.
            string identity = failure.GetType().FullName + "\n" + stack;
            Report report = new(Guid.NewGuid(), typeof(Program).Assembly.GetName().Version!.ToString(3), OsFamily,
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity))));
            Directory.CreateDirectory(Folder);
            // Pending lists files newest first, so skipping 15 deletes every older one. The queue
            // then holds at most 16 reports once this one is written.
            foreach (FileInfo surplus in Pending().Skip(15)) surplus.Delete();
            string target = Path.Combine(Folder, report.Id.ToString("N") + ".json");
            // CreateNew fails if a .tmp file with this name already exists. Write-through plus
            // Flush(true) put the bytes on disk before the rename.
            using (FileStream stream = new(target + ".tmp", FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                System.Text.Json.JsonSerializer.Serialize(stream, report);
                stream.Flush(true);
            }
            // The rename makes the report visible to the "*.json" scan only once it is complete.
            // An interrupted write leaves just an unmatched .tmp file.
            File.Move(target + ".tmp", target);
        }
        catch (Exception)
        {
        }
    }

    private static FileInfo[] Pending()
        => new DirectoryInfo(Folder).EnumerateFiles("*.json").OrderByDescending(file => file.LastWriteTimeUtc).ToArray();

    /// <summary>Attempts a bounded upload; failures leave reports queued for the next launch.</summary>
    public static async Task<bool> UploadAsync()
    {
        // No folder means nothing is queued, which counts as a finished upload.
        if (!Directory.Exists(Folder))
        {
            return true;
        }
        try
        {
            using HttpClient http = new(new SessionIdentityHandler()) { BaseAddress = ClientConnection.BaseAddress };
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
            // The flag turns false if any file is kept, so the result is true only when the whole
            // queue was handled.
            bool complete = true;
            foreach (FileInfo file in Pending())
            {
                // Reports older than 30 days are deleted without being uploaded.
                if (file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30))
                {
                    file.Delete();
                    continue;
                }
                Report? report;
                await using (FileStream stream = file.OpenRead())
                {
                    report = await System.Text.Json.JsonSerializer.DeserializeAsync<Report>(
                        stream, cancellationToken: timeout.Token);
                }
                // A file whose JSON is the literal null deserializes to null. It is left in place
                // and the run counts as incomplete.
                if (report is null)
                {
                    complete = false;
                    continue;
                }
                // One 15 s token covers the whole loop, not each upload.
                using var response = await http.PostAsJsonAsync("api/session/crash-reports", report, timeout.Token);
                // Only 204 deletes the file. Every other status, including 200, keeps it queued.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    file.Delete();
                }
                else
                {
                    complete = false;
                }
            }
            return complete;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or
            HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // An exception stops the loop, and files not yet processed stay queued for the next
            // attempt.
            return false;
        }
    }
}
