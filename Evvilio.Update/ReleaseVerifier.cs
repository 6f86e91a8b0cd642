/*
 * Builds, signs and checks release manifests for the Evvilio client, and records which installed
 * version is current. CanonicalPayload turns a manifest into fixed bytes, Sign and Verify use
 * those bytes with an RSA-PSS SHA-256 signature, and VerifyPackage, VerifyFile and VerifyDirectory
 * compare downloaded or installed content against the signed SHA-256 hashes. A manifest should
 * pass Verify before its hashes are trusted by the other checks. WritePointer stores the current
 * and previous version in current.json under an install root whose versions live in
 * versions/<version>.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvilio.Update;

/// <summary>
/// Files maps forward-slash relative paths to hex SHA-256 hashes, and Signature is Base64 text that
/// the signed payload leaves out.
/// </summary>
public sealed record ReleaseManifest(string Version, string WindowsUrl, string Sha256, int ProtocolVersion, Dictionary<string, string> Files, string Signature);
/// <summary>
/// Both versions must be in canonical Version form, because WritePointer checks them through
/// VersionDirectory.
/// </summary>
public sealed record ReleasePointer(string Version, string? PreviousVersion = null);

public static class SignedRelease
{
    public const int SupportedProtocol = 1;
    /// <summary>
    /// Writes fixed key order, Files sorted by ordinal key, and lowercased hashes, so dictionary
    /// order or hex case cannot change the signed bytes. The constant "application" field ties a
    /// signature to this product, and Signature is left out so a manifest can carry its own
    /// signature.
    /// </summary>
    public static byte[] CanonicalPayload(ReleaseManifest value)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("application", "Evvilio");
            writer.WriteString("version", value.Version);
            writer.WriteString("windowsUrl", value.WindowsUrl);
            writer.WriteString("sha256", value.Sha256.ToLowerInvariant());
            writer.WriteNumber("protocolVersion", value.ProtocolVersion);
            writer.WriteStartObject("files");
            foreach (var (path, hash) in value.Files.OrderBy(pair => pair.Key, StringComparer.Ordinal)) writer.WriteString(path, hash.ToLowerInvariant());
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    public static void Verify(ReleaseManifest manifest, string publicKey)
    {
        // Structural checks run before any key work, so a malformed manifest fails with
        // InvalidDataException before signature checking. For example, "0.1.0" parses as a
        // Version, and a manifest with an empty Files map is rejected.
        if (!Version.TryParse(manifest.Version, out _) || manifest.ProtocolVersion != SupportedProtocol || manifest.Files == null || manifest.Files.Count == 0)
            throw new InvalidDataException("Unsupported release manifest.");
        RequireHttps(new Uri(manifest.WindowsUrl, UriKind.Absolute));
        RequireHash(manifest.Sha256);
        foreach (var file in manifest.Files)
        {
            ValidateRelativePath(file.Key);
            RequireHash(file.Value);
        }
        // The client executable must be a top-level entry in the manifest.
        if (!manifest.Files.ContainsKey("Evvilio.Client.exe")) throw new InvalidDataException("Release has no client entry point.");
        if (string.IsNullOrWhiteSpace(publicKey)) throw new CryptographicException("No release trust key has been provisioned.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        // Keys below 3072 bits are refused even when the signature matches, which is the same
        // floor Sign applies.
        if (rsa.KeySize < 3072 || !rsa.VerifyData(CanonicalPayload(manifest), Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Invalid release signature.");
    }

    public static ReleaseManifest Sign(ReleaseManifest manifest, string privateKey)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKey);
        if (rsa.KeySize < 3072) throw new CryptographicException("Release signing requires a key of at least 3072 bits.");
        // Returns a copy with only Signature replaced, computed over the same canonical bytes that
        // Verify rebuilds.
        return manifest with { Signature = Convert.ToBase64String(rsa.SignData(CanonicalPayload(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) };
    }
    public static void VerifyPackage(ReleaseManifest manifest, byte[] payload)
    {
        // Convert.ToHexString gives uppercase hex, so the comparison ignores case against the
        // manifest hash.
        if (!Convert.ToHexString(SHA256.HashData(payload)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Release package checksum mismatch.");
    }
    public static void VerifyFile(ReleaseManifest manifest, string entry, string path)
    {
        // Rejects a path that is itself a reparse point, so a link cannot stand in for a listed
        // file.
        if (!manifest.Files.TryGetValue(entry, out var expected) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Release file is missing or linked.");
        using var stream = File.OpenRead(path);
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("An installed release file failed verification.");
    }

    public static void VerifyDirectory(ReleaseManifest manifest, string directory)
    {
        // Adding a trailing separator makes the prefix check match whole directory names: for
        // "C:\app", a path under "C:\app2" does not start with "C:\app\".
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
        foreach (var relative in manifest.Files.Keys)
        {
            ValidateRelativePath(relative);
            var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Release path escapes its directory.");
            // Walks up from the file's folder to the root folder itself. For the root "C:\app\" (7
            // characters), the loop continues while a parent is at least 6 characters long, so
            // "C:\app" is still checked.
            for (var parent = Path.GetDirectoryName(path); parent != null && parent.Length >= root.Length - 1; parent = Path.GetDirectoryName(parent))
                if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Release directory links are forbidden.");
            VerifyFile(manifest, relative, path);
        }
        // Compares the sorted relative paths on disk with the sorted manifest keys, so an extra or
        // missing file fails. Only a top-level release.json is exempt.
        var actual = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(root, path).Replace('\\', '/'))
            .Where(path => path != "release.json")
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();
        if (!actual.SequenceEqual(manifest.Files.Keys.OrderBy(path => path, StringComparer.Ordinal)))
            throw new InvalidDataException("The release directory contains unexpected files.");
    }

    public static string VersionDirectory(string root, string version)
    {
        // The round-trip check rejects non-canonical forms: "1.02" parses, but it prints as "1.2",
        // so it is refused.
        if (!Version.TryParse(version, out var parsed) || parsed.ToString() != version) throw new InvalidDataException("Invalid installed version.");
        return Path.Combine(root, "versions", version);
    }

    public static void WritePointer(string root, ReleasePointer pointer)
    {
        // Calls VersionDirectory only to validate the versions; the paths it returns are
        // discarded.
        VersionDirectory(root, pointer.Version);
        if (pointer.PreviousVersion != null) VersionDirectory(root, pointer.PreviousVersion);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "current.json");
        // A unique temp name together with CreateNew means two writers never share a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, pointer);
            // Flushes to disk before the move, so current.json is replaced only by a fully written
            // file and is never edited in place.
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }
    public static void RequireHttps(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Release transport requires HTTPS.");
    }
    public static void RequireHash(string? hash)
    {
        // Requires exactly 64 hex digits in either case, which is the length of a SHA-256 hash in
        // hex.
        if (hash == null || hash.Length != 64 || hash.Any(value => !Uri.IsHexDigit(value))) throw new InvalidDataException("A SHA-256 checksum is required.");
    }

    private static void ValidateRelativePath(string path)
    {
        // Rejects backslashes, rooted paths, and empty, "." or ".." segments, so "a//b", "/a" and
        // "../x" all fail.
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || Path.IsPathRooted(path) || path.Split('/').Any(part => part is "." or ".." or ""))
            throw new InvalidDataException("Invalid release relative path.");
    }

    public static void SelfTest()
    {
        // The second key pair exists only to show that a foreign key fails verification.
        using var key = RSA.Create(3072);
        using var wrong = RSA.Create(3072);
        var manifest = new ReleaseManifest("0.1.0", "https://example.invalid/client.zip", new string('a', 64), SupportedProtocol,
            new Dictionary<string, string> { ["Evvilio.Client.exe"] = new string('b', 64) }, "");
        var signed = Sign(manifest, key.ExportPkcs8PrivateKeyPem());
        Verify(signed, key.ExportSubjectPublicKeyInfoPem());
        // Changing the version after signing changes the canonical bytes, so the signature no
        // longer matches.
        Reject(() => Verify(signed with { Version = "0.2.0" }, key.ExportSubjectPublicKeyInfoPem()));
        Reject(() => Verify(signed, wrong.ExportSubjectPublicKeyInfoPem()));
        Reject(() => Verify(signed with { ProtocolVersion = 2 }, key.ExportSubjectPublicKeyInfoPem()));
        Reject(() => Verify(signed with { WindowsUrl = "http://example.invalid/client.zip" }, key.ExportSubjectPublicKeyInfoPem()));
        Reject(() => Verify(signed with { Files = new Dictionary<string, string> { ["../Evvilio.Client.exe"] = new string('b', 64) } }, key.ExportSubjectPublicKeyInfoPem()));
        // The package hash is 64 'a' characters, which the three bytes cannot match.
        Reject(() => VerifyPackage(signed, new byte[] { 1, 2, 3 }));
    }
    private static void Reject(Action action)
    {
        // Only the two rejection exception types count. Any other exception propagates, and an
        // action that does not throw causes InvalidOperationException.
        var rejected = false; try { action(); } catch (Exception ex) when (ex is InvalidDataException or CryptographicException) { rejected = true; }
        if (!rejected) throw new InvalidOperationException("Invalid release was accepted.");
    }
}
