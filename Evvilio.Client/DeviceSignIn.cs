using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;

namespace Evvilio.Client;

/// <summary>
/// The account token of this device, issued by the website when the device is paired in the
/// browser or enrolled by the installer, and kept in the data folder.
/// </summary>
internal static class DeviceSignIn
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    private static string TokenPath => Path.Combine(ClientPaths.DataDirectory, "device-token.txt");

    private static string AccountRequiredPath => Path.Combine(ClientPaths.DataDirectory, "account-required");

    /// <summary>Read from the file on every use, so every window of this data folder sees one sign-in.</summary>
    public static string? Token =>
        File.Exists(TokenPath) && File.ReadAllText(TokenPath).Trim() is { Length: > 0 } token ? token : null;

    public static bool RequiresAccount => File.Exists(AccountRequiredPath);

    /// <summary>Marks this installation, for good, as one that works only with a signed-in account.</summary>
    public static void RequireAccount()
    {
        Directory.CreateDirectory(ClientPaths.DataDirectory);
        File.WriteAllText(AccountRequiredPath, "");
    }

    /// <summary>Forgets the stored token only if it is the one the server rejected.</summary>
    public static void ClearRejected(string rejectedToken)
    {
        if (Token == rejectedToken) File.Delete(TokenPath);
    }

    /// <summary>
    /// Exchanges the installer's enrollment file (JSON, sent as it is) for a device token. Without
    /// a website the configured one is used; a device that already has a token keeps it.
    /// </summary>
    public static async Task Enroll(string enrollmentFile, Uri? website, CancellationToken cancellation)
    {
        if (Token is not null) return;
        using var content = new StringContent(
            await File.ReadAllTextAsync(enrollmentFile, cancellation), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(
            new Uri(website ?? new Uri(MainWindow.WebBase), "/api/device/enrollments"), content, cancellation);
        response.EnsureSuccessStatusCode();
        Store(await IssuedToken(response, cancellation));
    }

    /// <summary>
    /// Starts a pairing, opens its page in the browser and polls it every second until the website
    /// completes or refuses it. Returns null once the token is stored, otherwise the website's
    /// error code; a cancelled attempt returns "cancelled".
    /// </summary>
    public static async Task<string?> PairInBrowser(Uri website, string languageCode, CancellationToken cancellation)
    {
        try
        {
            using var start = await Http.PostAsJsonAsync(
                new Uri(website, "/api/device/pairings"), new { language = languageCode }, cancellation);
            start.EnsureSuccessStatusCode();
            var pairing = await start.Content.ReadFromJsonAsync<Pairing>(cancellation) ??
                          throw new HttpRequestException("The website started no pairing.");
            // The page can also be opened by hand, so a browser that does not start is no failure.
            try
            {
                Process.Start(new ProcessStartInfo(pairing.BrowserUrl) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception)
            {
            }

            var status = new Uri(website, "/api/device/pairings/" + Uri.EscapeDataString(pairing.PairingId));
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellation);
                using var response = await Http.GetAsync(status, cancellation);
                if (response.StatusCode == HttpStatusCode.Accepted) continue;
                if ((int)response.StatusCode is >= 400 and < 500)
                {
                    var failure = response.Content.Headers.ContentType?.MediaType == "application/json"
                        ? await response.Content.ReadFromJsonAsync<Failure>(cancellation)
                        : null;
                    return failure?.ErrorCode ?? "pairing_failed";
                }

                response.EnsureSuccessStatusCode();
                Store(await IssuedToken(response, cancellation));
                return null;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return "cancelled";
        }
    }

    public static async Task<string> AccountEmail(Uri website, string token, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(website, "/api/device/account"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request, cancellation);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<Account>(cancellation))?.Email ??
               throw new HttpRequestException("The website returned no email.");
    }

    /// <summary>Revokes the token at the website, then forgets it; a failure keeps it stored.</summary>
    public static async Task SignOut(string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(MainWindow.WebBase), "/api/device/sign-out"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request);
        // 401: the website no longer knows the token, so it is signed out already.
        if (response.StatusCode != HttpStatusCode.Unauthorized) response.EnsureSuccessStatusCode();
        if (Token == token) File.Delete(TokenPath);
    }

    private static async Task<string> IssuedToken(HttpResponseMessage response, CancellationToken cancellation) =>
        (await response.Content.ReadFromJsonAsync<Issued>(cancellation))?.Token is { Length: > 0 } token
            ? token
            : throw new HttpRequestException("The website issued no token.");

    private static void Store(string token)
    {
        Directory.CreateDirectory(ClientPaths.DataDirectory);
        File.WriteAllText(TokenPath, token);
    }

    private sealed record Pairing(string PairingId, string BrowserUrl);

    private sealed record Issued(string? Token);

    private sealed record Failure(string? ErrorCode);

    private sealed record Account(string? Email);
}
