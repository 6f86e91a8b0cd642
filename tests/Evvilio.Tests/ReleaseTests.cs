/*
 * Tests the release signing helpers through their public calls. A manifest is signed with a key
 * generated for the run and verified against that key's public PEM. Each single change to a signed
 * field, a different key, or an unacceptable file list is expected to be refused. The directory
 * check is tested against real file hashes, and the pointer writer is expected to reject a
 * malformed version before it writes current.json.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evvilio.Update;

namespace Evvilio.Tests;

public class ReleaseTests
{
    /// <summary>
    /// One 3072-bit key is shared by every test in the class, and the public PEM is derived from
    /// it, so signing and verifying always use a matching pair.
    /// </summary>
    private static readonly RSA Key = RSA.Create(3072);
    private static readonly string PublicKey = Key.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 hex digest, so the hash fields are well
    /// formed without hashing anything.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    private static ReleaseManifest Signed(Dictionary<string, string>? files = null) => SignedRelease.Sign(
        new ReleaseManifest("1.2.0", "https://127.0.0.1/client.zip", Hash, SignedRelease.SupportedProtocol,
            files ?? new Dictionary<string, string> { ["Evvilio.Client.exe"] = Hash }, ""), Key.ExportPkcs8PrivateKeyPem());

    /// <summary>
    /// Either exception type counts as a refusal; a call that throws nothing records null, which
    /// matches neither type, so the assertion fails.
    /// </summary>
    private static void Refused(Action action) =>
        Assert.True(Record.Exception(action) is InvalidDataException or CryptographicException);

    [Fact]
    public void A_signed_manifest_verifies_and_each_change_is_refused()
    {
        var signed = Signed();
        SignedRelease.Verify(signed, PublicKey);

        using var other = RSA.Create(3072);
        Refused(() => SignedRelease.Verify(signed with { Version = "1.3.0" }, PublicKey));
        Refused(() => SignedRelease.Verify(signed, other.ExportSubjectPublicKeyInfoPem()));
        Refused(() => SignedRelease.Verify(signed with { ProtocolVersion = 2 }, PublicKey));
        Refused(() => SignedRelease.Verify(signed with { WindowsUrl = "http://127.0.0.1/client.zip" }, PublicKey));
        // The signature is valid here, so the refusal must come from the entry whose path climbs
        // out of the release folder.
        Refused(() => SignedRelease.Verify(Signed(new() { ["Evvilio.Client.exe"] = Hash, ["../evil.dll"] = Hash }), PublicKey));
        Refused(() => SignedRelease.Verify(Signed(new() { ["Evvilio.Client.dll"] = Hash }), PublicKey));
    }

    [Fact]
    public void VerifyDirectory_accepts_the_listed_files_and_refuses_an_extra_one()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(directory, "Evvilio.Client.exe"), "client");
        // Hex digest of exactly the bytes written above, so the listed hash matches the file on
        // disk.
        var hash = Convert.ToHexString(SHA256.HashData("client"u8.ToArray()));
        var manifest = Signed(new() { ["Evvilio.Client.exe"] = hash });
        // release.json is not in the file list, yet the first check is expected to pass, so that
        // name is tolerated where extra.dll is not.
        File.WriteAllText(Path.Combine(directory, "release.json"), "{}");

        SignedRelease.VerifyDirectory(manifest, directory);

        File.WriteAllText(Path.Combine(directory, "extra.dll"), "x");
        Refused(() => SignedRelease.VerifyDirectory(manifest, directory));
    }

    [Fact]
    public void WritePointer_refuses_an_invalid_version_and_writes_one_that_reads_back()
    {
        var root = Directory.CreateTempSubdirectory().FullName;

        Refused(() => SignedRelease.WritePointer(root, new ReleasePointer("01.2")));
        Assert.False(File.Exists(Path.Combine(root, "current.json")));

        SignedRelease.WritePointer(root, new ReleasePointer("1.3.0", "1.2.0"));
        var read = JsonSerializer.Deserialize<ReleasePointer>(File.ReadAllText(Path.Combine(root, "current.json")));
        Assert.Equal(new ReleasePointer("1.3.0", "1.2.0"), read);
    }
}
