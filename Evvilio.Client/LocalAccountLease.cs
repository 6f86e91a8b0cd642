/*
 * Keeps a JSON file in the data directory that lists which running processes hold the client open
 * for which account. A second account is refused while any live process still holds the first.
 * TryAcquire and Dispose both lock a named mutex derived from the directory, drop owners whose
 * process has ended, and rewrite the file through Save. A lease keeps its mutex handle, but not
 * the lock, from acquire until Dispose removes its own entry. SelfTest exercises this with child
 * probe processes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evvilio.Client;

internal sealed class LocalAccountLease : IDisposable
{
    private readonly string root;
    /// <summary>
    /// Identifies this lease's own entry. A process that acquires twice gets two separate entries.
    /// </summary>
    private readonly string nonce;
    private readonly Mutex gate;
    /// <summary>
    /// Guards against a repeated Dispose, which would otherwise lock and dispose the handle a
    /// second time.
    /// </summary>
    private bool disposed;

    private LocalAccountLease(string root, string nonce, Mutex gate)
    {
        this.root = root;
        this.nonce = nonce;
        this.gate = gate;
    }

    /// <summary>
    /// Returns null when live owners belong to another actor, and throws on blank ids. The same
    /// actor with a different credential is accepted, and the file then stores the newest
    /// credential.
    /// </summary>
    public static LocalAccountLease? TryAcquire(string actorId, string credentialId, string? directory = null)
    {
        if (string.IsNullOrWhiteSpace(actorId) || string.IsNullOrWhiteSpace(credentialId))
            throw new InvalidOperationException("A trusted account identity is required.");
        string root = Path.GetFullPath(directory ?? ClientPaths.DataDirectory);
        Directory.CreateDirectory(root);
        // The mutex name is a hash of the upper-cased full path, so differently cased spellings of
        // one directory share a lock. The 64-character hex name is free of path separators, and
        // "Local\" scopes it to the session.
        string name = "Local\\Get65Account-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
        Mutex gate = new(false, name);
        // If Lock times out it throws before the try block, after disposing the handle itself.
        Lock(gate);
        bool transferred = false;
        try
        {
            string path = Path.Combine(root, "local-account-leases.json");
            LeaseFile? existing = File.Exists(path)
                ? JsonSerializer.Deserialize<LeaseFile>(File.ReadAllText(path))
                : null;
            // Treats a missing file as having no owners. Only live owners count toward the actor
            // check.
            List<Owner> owners = existing?.Owners.Where(Alive).ToList() ?? [];
            // existing cannot be null here, because owners is non-empty only when the file was
            // read.
            if (owners.Count > 0 && existing!.ActorId != actorId) return null;
            using Process current = Process.GetCurrentProcess();
            string nonce = Guid.NewGuid().ToString("N");
            owners.Add(new(current.Id, current.StartTime.ToUniversalTime().Ticks, nonce));
            Save(root, new(actorId, credentialId, owners));
            // This marks the handle as handed to the new lease. On a null return or an exception,
            // the finally block disposes it.
            transferred = true;
            return new(root, nonce, gate);
        }
        finally
        {
            // The lock is released in every case, so other processes can acquire or release while
            // this lease stays open.
            gate.ReleaseMutex();
            if (!transferred) gate.Dispose();
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Lock(gate);
        try
        {
            string path = Path.Combine(root, "local-account-leases.json");
            if (File.Exists(path)
                && JsonSerializer.Deserialize<LeaseFile>(File.ReadAllText(path)) is { } file)
            {
                // Removes this lease's entry and prunes dead owners but keeps ActorId. With an
                // empty list, TryAcquire ignores the stale actor and lets any account in.
                Save(root, file with { Owners = file.Owners.Where(owner => owner.Nonce != nonce && Alive(owner)).ToList() });
            }
        }
        finally
        {
            gate.ReleaseMutex();
            gate.Dispose();
        }
    }

    private static bool Alive(Owner owner)
    {
        try
        {
            using Process process = Process.GetProcessById(owner.ProcessId);
            // A process that has exited or started at another time than recorded counts as dead; a
            // missing id throws and also counts as dead. Another process may read the start time a
            // few milliseconds apart (Linux derives it from the boot time), so a second of slack is
            // allowed.
            return !process.HasExited && Math.Abs(process.StartTime.ToUniversalTime().Ticks - owner.StartTime) < TimeSpan.TicksPerSecond;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        // A reused id held by another user's or a protected process refuses its start time; it is
        // not this client either.
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    private static void Lock(Mutex gate)
    {
        try
        {
            // An abandoned mutex still passes ownership to this thread, so the catch lets the
            // caller continue holding the lock.
            if (gate.WaitOne(TimeSpan.FromSeconds(5))) return;
            // The handle is disposed here, since the timeout leaves the callers before their try.
            gate.Dispose();
            throw new TimeoutException("The local account lease is busy.");
        }
        catch (AbandonedMutexException) { }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file with write-through and a disk flush, then moves it
    /// over the lease file, so the file is replaced whole rather than rewritten in place.
    /// </summary>
    private static void Save(string root, LeaseFile value)
    {
        string path = Path.Combine(root, "local-account-leases.json");
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, value);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Checks four things: the same actor is admitted alongside the holder, another actor is
    /// refused with exit code 13, a switch succeeds once all leases close, and a dead entry does
    /// not block recovery.
    /// </summary>
    public static async Task SelfTest()
    {
        string root = Path.Combine(Path.GetTempPath(), "evvilio-lease-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            using (TryAcquire("actor-a", "credential-a", root) ?? throw new InvalidOperationException("Initial lease rejected."))
            {
                using (Process same = await Probe(root, "actor-a"))
                    if (same.ExitCode != 0) throw new InvalidOperationException("Same-account process was rejected.");
                using Process other = await Probe(root, "actor-b");
                if (other.ExitCode != 13) throw new InvalidOperationException("Different-account process was accepted.");
            }
            using (TryAcquire("actor-b", "credential-b", root) ?? throw new InvalidOperationException("Account switch after closing all leases was rejected."))
            {
            }
            // The entry uses process id int.MaxValue and start time 1, which Alive is expected to
            // treat as dead, letting actor-c in.
            Save(root, new("stale", "stale", [new(int.MaxValue, 1, "stale")]));
            using var recovered = TryAcquire("actor-c", "credential-c", root) ?? throw new InvalidOperationException("A stale process lease prevented recovery.");
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Reruns the current executable in probe mode. Under the dotnet host, the assembly path must
    /// come first. The caller owns and disposes the exited process it returns.
    /// </summary>
    private static async Task<Process> Probe(string directory, string actor)
    {
        string? host = Environment.ProcessPath ?? throw new InvalidOperationException("No process host.");
        ProcessStartInfo start = new(host) { UseShellExecute = false, CreateNoWindow = true };
        if (Path.GetFileNameWithoutExtension(host).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(typeof(LocalAccountLease).Assembly.Location);
        start.ArgumentList.Add("--account-lease-probe");
        start.ArgumentList.Add(directory);
        start.ArgumentList.Add(actor);
        Process process = Process.Start(start) ?? throw new InvalidOperationException("Lease probe did not start.");
        using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(10));
        try { await process.WaitForExitAsync(deadline.Token); }
        catch (OperationCanceledException)
        {
            // A hung probe is ended and released before the timeout propagates.
            process.Kill();
            process.Dispose();
            throw;
        }
        return process;
    }

    /// <summary>
    /// StartTime holds UTC ticks, which Alive compares with the live process.
    /// </summary>
    private sealed record Owner(int ProcessId, long StartTime, string Nonce);
    private sealed record LeaseFile(string ActorId, string CredentialId, List<Owner> Owners);
}
