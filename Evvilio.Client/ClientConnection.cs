namespace Evvilio.Client;

/// <summary>Resolves the client endpoint, which the environment may override.</summary>
internal static class ClientConnection
{
    public static Uri BaseAddress
    {
        get
        {
            // EVVILIO_BASE_URL wins over ELVONEX_BASE_URL whenever it is set, even if the value is
            // blank.
            string? configured = Environment.GetEnvironmentVariable("EVVILIO_BASE_URL")
                ?? Environment.GetEnvironmentVariable("ELVONEX_BASE_URL");
            // A missing or whitespace-only value falls back to the default server.
            return string.IsNullOrWhiteSpace(configured) ? new("https://game-server.example") : new(configured);
        }
    }
}
