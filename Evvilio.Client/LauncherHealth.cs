/*
 * Writes the nonce from the environment into a new file when the launcher supplies both variables,
 * so the launcher can confirm the client started. The file must lie under the data directory, its
 * name must begin with "launch-health-", and the nonce must be 64 characters long.
 */
namespace Evvilio.Client;

internal static class LauncherHealth
{
    public static void Ready()
    {
        string? path = Environment.GetEnvironmentVariable("EVVILIO_LAUNCH_HEALTH_FILE")
                       ?? Environment.GetEnvironmentVariable("NINO65_LAUNCH_HEALTH_FILE");
        string? nonce = Environment.GetEnvironmentVariable("EVVILIO_LAUNCH_HEALTH_NONCE")
                        ?? Environment.GetEnvironmentVariable("NINO65_LAUNCH_HEALTH_NONCE");
        if (path is null || nonce is null) return;
        string full = Path.GetFullPath(path);
        // The trailing separator stops a sibling folder that shares the same prefix from passing
        // the check.
        string root = Path.GetFullPath(ClientPaths.DataDirectory) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(full).StartsWith("launch-health-", StringComparison.Ordinal)
            || nonce.Length != 64) return;
        using FileStream stream = new(full, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        using StreamWriter writer = new(stream);
        writer.Write(nonce);
    }
}
