/*
 * Attaches a bearer session token to each outgoing request, trying sources in a fixed order: a
 * development override, two environment variables, the device sign-in, a cached token file, a
 * local bootstrap file for loopback servers, and finally a token fetched from the server. The
 * transport check runs before any token lookup, so plain HTTP is allowed only to loopback hosts.
 * Fetching a token from the server goes through a process-wide gate, and the result is cached on
 * disk so later requests reuse it.
 */
namespace Evvilio.Client;

internal sealed class SessionIdentityHandler : DelegatingHandler
{
    /// <summary>
    /// Static, so only one bootstrap runs at a time across every handler instance; the initial
    /// count of 1 makes it a mutex.
    /// </summary>
    private static readonly SemaphoreSlim BootstrapGate = new(1, 1);
    /// <summary>
    /// Major.minor.build of the client assembly, such as 2.4.1, computed once and sent with every
    /// request.
    /// </summary>
    private static readonly string ClientVersion = typeof(SessionIdentityHandler).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// With redirects off, 3xx responses reach the caller as they are and are not followed with the
    /// Authorization header attached.
    /// </summary>
    public SessionIdentityHandler() : base(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                 System.Net.DecompressionMethods.Brotli
    })
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var destination = request.RequestUri ?? throw new HttpRequestException("The request has no destination.");
        // Runs before any token lookup, so a disallowed scheme or host fails even when the request
        // would carry no token.
        EnsureCredentialTransport(destination);
        request.Headers.TryAddWithoutValidation("X-Evvilio-Client-Version", ClientVersion);

        // The first non-null source wins, so a whitespace value stops this chain; the checks below
        // then treat that value as missing.
        var token = DevelopmentWindow.Token ??
                            Environment.GetEnvironmentVariable("EVVILIO_SESSION_TOKEN") ??
                            Environment.GetEnvironmentVariable("NINO65_SESSION_TOKEN");
        if (string.IsNullOrWhiteSpace(token) && destination.Scheme == Uri.UriSchemeHttps)
        {
            token = DeviceSignIn.Token;
            // When the device needs an account but has none, only a request to /api/players is
            // sent, with no token; every other path gets a local 401 without a network call.
            if (token is null && DeviceSignIn.RequiresAccount)
            {
                return destination.AbsolutePath == "/api/players"
                    ? await base.SendAsync(request, cancellationToken)
                    : new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized);
            }
            var tokenPath = Path.Combine(ClientPaths.DataDirectory, "remote-session-token.txt");
            // This is the file that Bootstrap writes, so a remote server is asked for a token only
            // once per data directory.
            if (token is null && File.Exists(tokenPath)) token = File.ReadAllText(tokenPath).Trim();
        }

        // Property names in local-bootstrap.json match case-insensitively, and if several match,
        // the last one wins.
        if (string.IsNullOrWhiteSpace(token) && destination.IsLoopback)
        {
            var generatedBootstrap = Path.Combine(ClientPaths.DataDirectory, "auth", "local-bootstrap.json");
            if (File.Exists(generatedBootstrap))
            {
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(generatedBootstrap));
                foreach (var property in document.RootElement.EnumerateObject()
                    .Where(property => property.Name.Equals("Token", StringComparison.OrdinalIgnoreCase)))
                    token = property.Value.GetString();
            }
        }

        // Reached only when every earlier source came up empty; an exception from Bootstrap
        // propagates and this request is not sent.
        if (string.IsNullOrWhiteSpace(token) && destination.Scheme == Uri.UriSchemeHttps)
            token = await Bootstrap(destination, cancellationToken);

        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        // Each POST gets a fresh 32-hex-digit id unless the caller already set one, so a caller
        // that sets it itself can reuse one id across resends.
        if (request.Method == HttpMethod.Post && !request.Headers.Contains("X-Nino65-Request-Id"))
            request.Headers.TryAddWithoutValidation("X-Nino65-Request-Id", Guid.NewGuid().ToString("N"));

        return await base.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Exchanges a persistent installation id for a session token and caches the token in
    /// remote-session-token.txt.
    /// </summary>
    private static async Task<string> Bootstrap(Uri destination, CancellationToken cancellationToken)
    {
        await BootstrapGate.WaitAsync(cancellationToken);
        try
        {
            var tokenPath = Path.Combine(ClientPaths.DataDirectory, "remote-session-token.txt");
            // Re-checked inside the gate: callers that waited behind the first bootstrap find its
            // cached token here and return without another POST.
            if (File.Exists(tokenPath) && File.ReadAllText(tokenPath).Trim() is { Length: > 0 } cachedToken) return cachedToken;

            Directory.CreateDirectory(ClientPaths.DataDirectory);
            var installPath = Path.Combine(ClientPaths.DataDirectory, "installation-id.txt");
            // Created once and then reread, so every bootstrap from this data directory sends the
            // same id.
            var installationId = File.Exists(installPath) ? File.ReadAllText(installPath).Trim() : Guid.NewGuid().ToString("N");
            if (!File.Exists(installPath)) File.WriteAllText(installPath, installationId);

            // A separate client with a plain handler, so this POST does not pass back through
            // SendAsync; it gives up after 10 seconds.
            using var bootstrap = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
            using var content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(
                    new { installationId, platform = CrashQueue.OsFamily }),
                System.Text.Encoding.UTF8,
                "application/json");
            using var response = await bootstrap.PostAsync(new Uri(destination, "/api/session/bootstrap"), content, cancellationToken);
            // A non-success status throws here, and a body without "token" makes GetProperty
            // throw, so nothing is cached on failure.
            response.EnsureSuccessStatusCode();
            using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var token = document.RootElement.GetProperty("token").GetString() ??
                        throw new HttpRequestException("The server returned no session token.");
            File.WriteAllText(tokenPath, token);
            return token;
        }
        finally
        {
            // Released in finally so that a failed bootstrap does not block later requests.
            BootstrapGate.Release();
        }
    }

    private static void EnsureCredentialTransport(Uri destination)
    {
        // HTTPS passes for any host, HTTP passes only for a loopback host, and every other scheme
        // is rejected.
        if (destination.Scheme != Uri.UriSchemeHttps &&
            (!destination.IsLoopback || destination.Scheme != Uri.UriSchemeHttp))
        {
            throw new HttpRequestException("Account credentials require HTTPS.");
        }
    }

    /// <summary>
    /// Throws if HTTPS or loopback HTTP is refused, or if remote HTTP, a host name that only begins
    /// with "localhost", or a non-HTTP loopback scheme is accepted.
    /// </summary>
    internal static void SelfTest()
    {
        foreach (var safe in new[] { "https://evvilio.example/", "http://127.0.0.1:4765/", "http://[::1]:4765/" })
            EnsureCredentialTransport(new Uri(safe));
        foreach (var unsafeUri in new[] { "http://remote.example/", "http://localhost.attacker.example/", "ftp://127.0.0.1/" })
        {
            var rejected = false;
            try { EnsureCredentialTransport(new Uri(unsafeUri)); }
            catch (HttpRequestException) { rejected = true; }
            if (!rejected) throw new InvalidOperationException("Unsafe credential transport was accepted.");
        }
    }
}
