/*
 * Lets the client run as a development test window, alone or as one side of a pair. TryParsePair
 * reads the optional pairing flag, and TryConnect posts to the development session endpoint. On
 * success, TryConnect stores the token, player number, profile key and game id in static
 * properties for the rest of the client, and IsActive turns true once a token is stored.
 * LaunchPair starts two copies of the executable, sides 1 and 2, under one new id.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;

namespace Evvilio.Client;

internal static class DevelopmentWindow
{
    internal const string Argument = "--development-window";
    internal const int Limit = 12;
    internal const string Capability = "canAutoPlayDevelopment";
    internal const string AutomatedPlayHeader = "X-Evvilio-Development-Autoplay";
    internal static string? ProfileKey { get; private set; }
    internal static int PlayerNumber { get; private set; }
    internal static string? Token { get; private set; }
    internal static string? PairGameId { get; private set; }

    internal static bool IsActive => Token is not null;

    /// <summary>
    /// Returns true with a null pair when the flag is absent, so only a malformed flag fails. The
    /// flag needs a non-empty 32-hex-digit id and a side of "1" or "2", so "--development-pair
    /// &lt;id&gt; 2" yields Pair(id, 2).
    /// </summary>
    internal static bool TryParsePair(string[] args, out Pair? pair)
    {
        pair = null;
        int flagIndex = Array.IndexOf(args, "--development-pair");
        if (flagIndex < 0)
        {
            return true;
        }

        // Checking flagIndex + 2 against the length first ensures both following arguments exist
        // before they are read.
        if (flagIndex + 2 >= args.Length ||
            !Guid.TryParseExact(args[flagIndex + 1], "N", out Guid id) ||
            id == Guid.Empty ||
            args[flagIndex + 2] is not ("1" or "2"))
        {
            return false;
        }

        pair = new Pair(id, args[flagIndex + 2] == "1" ? 1 : 2);
        return true;
    }

    internal static async Task<bool> TryConnect(int slot, Pair? pair)
    {
        using HttpClient http = new(new SessionIdentityHandler())
        {
            BaseAddress = ClientConnection.BaseAddress,
            Timeout = TimeSpan.FromSeconds(5)
        };
        try
        {
            // With a pair, its side replaces the slot in the path, and the pair id and side go in
            // the query string.
            string path = pair is null
                ? FormattableString.Invariant($"api/session/development-window/{slot}")
                : FormattableString.Invariant($"api/session/development-window/{pair.Side}?pair={pair.Id:N}&side={pair.Side}");
            using var response = await http.PostAsync(
                path,
                null);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var identity = await response.Content.ReadFromJsonAsync<Session>();
            // Rejects a token without the "g65." prefix, and for a pair also a reply without a
            // game id. The static properties are assigned only after these checks.
            if (identity?.Token?.StartsWith("g65.", StringComparison.Ordinal) != true ||
                (pair is not null && identity.GameId is null))
            {
                return false;
            }

            PlayerNumber = pair?.Side ?? slot;
            // A pair gives a key like "<id>-2"; otherwise the key is the slot number as text.
            ProfileKey = pair?.ProfileKey ?? FormattableString.Invariant($"{slot}");
            Token = identity.Token;
            PairGameId = identity.GameId;
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or
                                              OperationCanceledException or
                                              JsonException)
        {
            // Connection errors, the five-second timeout and malformed JSON report failure instead
            // of throwing.
            return false;
        }
    }

    /// <summary>Hides the test-pair button; a later profile with development access shows it again.</summary>
    internal static void Hide(Button button) => button.IsVisible = false;

    internal static void LaunchPair()
    {
        // Both launches share this id so the two processes carry the same pair.
        string id = Guid.NewGuid().ToString("N");
        Launch(id, "1");
        Launch(id, "2");
    }

    private static void Launch(string pairId, string side)
    {
        string executable = Environment.ProcessPath ??
            throw new InvalidOperationException("The game executable is unavailable.");
        ProcessStartInfo start = new(executable)
        {
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = false
        };
        start.ArgumentList.Add(Argument);
        start.ArgumentList.Add("--development-pair");
        start.ArgumentList.Add(pairId);
        start.ArgumentList.Add(side);
        // ProcessStartInfo.Environment starts as a copy of this process's variables, so these
        // three are removed for the child.
        start.Environment.Remove("EVVILIO_LAUNCH_HEALTH_FILE");
        start.Environment.Remove("EVVILIO_LAUNCH_HEALTH_NONCE");
        start.Environment.Remove("NINO65_RESUME_GAME_ID");
        // A null result throws. Otherwise the handle is disposed at once while the child keeps
        // running.
        using (Process.Start(start) ??
            throw new InvalidOperationException("The test window did not start."))
        {
        }
    }

    internal sealed record Pair(Guid Id, int Side)
    {
        internal string ProfileKey => FormattableString.Invariant($"{Id:N}-{Side}");
    }

    private sealed record Session(string? Token, string? GameId = null);
}
