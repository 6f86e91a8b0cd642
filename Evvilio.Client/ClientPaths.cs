namespace Evvilio.Client;

/// <summary>Owns the client's filesystem locations without depending on the executable's working directory.</summary>
internal static class ClientPaths
{
    /// <summary>The installed data tree, or an automatically created namespace for this exact worktree.</summary>
    public static string DataDirectory =>
        DevelopmentWindow.ProfileKey is { } profileKey
            ? Path.Combine(InstalledDataDirectory, "development-windows", profileKey)
            : InstalledDataDirectory;

    /// <summary>
    /// EVVILIO_DATA_DIR is checked before NINO65_DATA_DIR, with LocalApplicationData/Evvilio as the
    /// fallback. The path is made absolute once at type initialization, so later working-directory
    /// changes do not move it.
    /// </summary>
    internal static readonly string InstalledDataDirectory = Path.GetFullPath(
        Environment.GetEnvironmentVariable("EVVILIO_DATA_DIR") ?? Environment.GetEnvironmentVariable("NINO65_DATA_DIR")
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvilio"));
}
