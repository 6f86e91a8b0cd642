/*
 * Diagnostic lines reach client.log under the data directory by one of two routes. Non-routine
 * lines are appended at once on the caller's thread. Routine lines go into a bounded queue of 1024
 * entries that a single background task drains in batches. Both routes end in Append, whose lock
 * keeps writes from interleaving. On process exit the queue is completed and the drainer gets up
 * to 500 ms to flush what is left.
 */
using System.Text;
using System.Threading.Channels;

namespace Evvilio.Client;

/// <summary>Writes hot client diagnostics through one bounded background queue.</summary>
internal static partial class ClientGameLog
{
    private static readonly object Gate = new();

    private static readonly Channel<string> Routine = Channel.CreateBounded<string>(
        new BoundedChannelOptions(1024) { SingleReader = true });

    private static readonly Task Writer = Task.Run(DrainAsync);

    static ClientGameLog()
        => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            Routine.Writer.TryComplete();
            try { Writer.Wait(TimeSpan.FromMilliseconds(500)); } catch (AggregateException) { }
        };

    public static void Write(string line, bool routine)
    {
        if (routine)
        {
            // When 1024 lines are already waiting, TryWrite returns false and the line is dropped,
            // so the caller never blocks.
            Routine.Writer.TryWrite(line);
        }
        else
        {
            Append(line + Environment.NewLine);
        }
    }

    private static void Append(string text)
    {
        lock (Gate)
        {
            // A log that cannot be written is skipped, so diagnostics never break the game.
            try
            {
                Directory.CreateDirectory(ClientPaths.DataDirectory);
                File.AppendAllText(Path.Combine(ClientPaths.DataDirectory, "client.log"), text);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static async Task DrainAsync()
    {
        StringBuilder batch = new();
        while (await Routine.Reader.WaitToReadAsync())
        {
            // Batch queued lines at the actual I/O boundary, not in UI callers.
            await Task.Delay(75);
            batch.Clear();
            // The cap stops at about 128K characters. Lines still queued keep WaitToReadAsync
            // true, so they go out on the next pass.
            while (batch.Length < 128 * 1024 && Routine.Reader.TryRead(out string? queued))
            {
                batch.AppendLine(queued);
            }
            if (batch.Length > 0)
            {
                Append(batch.ToString());
            }
        }
    }
}
