// Stands in for the maker's release publisher, which is outside this code. `publish` builds the
// client and the launcher of this repository for one version, signs the client files with the
// repository's local release key (SignedRelease.Sign), lays out an install folder the way the
// launcher expects (baseline.json) and hands release.json and package.zip to the server stand-in's
// releases folder. `certificate` makes the local CA and the 127.0.0.1 certificate that the server
// stand-in serves packages with over HTTPS.
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Evvilio.Update;

const string Usage = """
    usage: publish <version> --https-base <https://127.0.0.1:port> [--install <dir>] [--releases <dir>] [--minimum <version>]
           certificate <dir>
    """;

return args switch
{
    ["publish", var version, .. var rest] when rest.Length % 2 == 0 => Publish(version, rest.Chunk(2).ToDictionary(pair => pair[0], pair => pair[1])),
    ["certificate", var directory] => Certificate(directory),
    _ => Fail(Usage)
};

static int Publish(string version, Dictionary<string, string> options)
{
    // Three canonical parts, so the version folder, the pointer and the client's own
    // three-part version all name the release the same way.
    if (!Version.TryParse(version, out var parsed) || parsed.Build < 0 || parsed.Revision >= 0 || parsed.ToString() != version) return Fail("The version must look like 1.2.0.");
    if (!options.TryGetValue("--https-base", out var httpsBase) || options.Keys.Except(["--https-base", "--install", "--releases", "--minimum"]).Any()) return Fail(Usage);
    var root = RepositoryRoot();
    var work = Directory.CreateTempSubdirectory("evvilio-publish-").FullName;
    try
    {
        var client = Path.Combine(work, "client");
        DotnetPublish(Path.Combine(root, "Evvilio.Client", "Evvilio.Client.csproj"), version, client);
        // The launcher and the release rule name the client Evvilio.Client.exe; the Linux apphost
        // has no extension and finds Evvilio.Client.dll by the name built into it.
        if (File.Exists(Path.Combine(client, "Evvilio.Client")) && !File.Exists(Path.Combine(client, "Evvilio.Client.exe")))
            File.Move(Path.Combine(client, "Evvilio.Client"), Path.Combine(client, "Evvilio.Client.exe"));

        // The package keeps Unix file modes, so the extracted apphost stays executable.
        var package = Path.Combine(work, "package.zip");
        ZipFile.CreateFromDirectory(client, package);
        var files = Directory.EnumerateFiles(client, "*", SearchOption.AllDirectories).ToDictionary(
            path => Path.GetRelativePath(client, path).Replace('\\', '/'),
            path => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant());
        var unsigned = new ReleaseManifest(version, $"{httpsBase.TrimEnd('/')}/releases/{version}/package.zip",
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))).ToLowerInvariant(), SignedRelease.SupportedProtocol, files, "");
        using var keyStream = typeof(Program).Assembly.GetManifestResourceStream("release-signing-key.pem") ?? throw new CryptographicException("The publisher has no release signing key.");
        using var keyReader = new StreamReader(keyStream);
        var manifest = SignedRelease.Sign(unsigned, keyReader.ReadToEnd());
        // What the launcher and the client would refuse (no Evvilio.Client.exe, a base that is not
        // HTTPS, a key that does not match theirs) is refused here before anything is written.
        SignedRelease.Verify(manifest, File.ReadAllText(Path.Combine(root, "Evvilio.Launcher", "update-release-public-key.pem")));
        // Default JsonSerializer naming, which is what the launcher's ReadManifest reads.
        var json = JsonSerializer.Serialize(manifest);

        if (options.TryGetValue("--releases", out var releases))
        {
            var release = Path.Combine(releases, version);
            Directory.CreateDirectory(release);
            File.Copy(package, Path.Combine(release, "package.zip"), true);
            File.WriteAllText(Path.Combine(release, "release.json"), json);
            if (options.TryGetValue("--minimum", out var minimum)) File.WriteAllText(Path.Combine(releases, "minimum-version.txt"), minimum);
            Console.WriteLine($"release {version}: {release}");
        }
        if (options.TryGetValue("--install", out var install))
        {
            // A launcher named Evvilio (not Evvilio.exe) runs the bundled build from its own
            // folder, so the client files and baseline.json sit beside it.
            var launcher = Path.Combine(work, "launcher");
            DotnetPublish(Path.Combine(root, "Evvilio.Launcher", "Evvilio.Launcher.csproj"), version, launcher);
            CopyTree(launcher, install);
            CopyTree(client, install);
            File.WriteAllText(Path.Combine(install, "baseline.json"), json);
            Console.WriteLine($"install {version}: {Path.GetFullPath(install)}");
        }
        return 0;
    }
    finally
    {
        Directory.Delete(work, true);
    }
}

static int Certificate(string directory)
{
    Directory.CreateDirectory(directory);
    var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
    var notAfter = DateTimeOffset.UtcNow.AddYears(1);
    using var caKey = RSA.Create(3072);
    var caRequest = new CertificateRequest("CN=Evvilio local test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
    using var ca = caRequest.CreateSelfSigned(notBefore, notAfter);

    using var serverKey = RSA.Create(3072);
    var serverRequest = new CertificateRequest("CN=127.0.0.1", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    serverRequest.CertificateExtensions.Add(names.Build());
    serverRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    serverRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
    serverRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    serverRequest.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    using var issued = serverRequest.Create(ca, notBefore, notAfter, RandomNumberGenerator.GetBytes(16));
    using var server = issued.CopyWithPrivateKey(serverKey);

    // ca.pem is what a client process trusts; server.pfx (no password) is what the server serves.
    File.WriteAllText(Path.Combine(directory, "ca.pem"), ca.ExportCertificatePem());
    File.WriteAllBytes(Path.Combine(directory, "server.pfx"), server.Export(X509ContentType.Pfx));
    Console.WriteLine($"certificate: {Path.GetFullPath(Path.Combine(directory, "server.pfx"))} trust: {Path.GetFullPath(Path.Combine(directory, "ca.pem"))}");
    return 0;
}

static void DotnetPublish(string project, string version, string output)
{
    var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
    // No build servers are left running after the publisher exits; the build goes to the work
    // folder beside the output, so the repository's own bin/ and obj/ stay as they were.
    foreach (var argument in new[] { "publish", project, "-c", "Release", $"-p:Version={version}", "-o", output, "--artifacts-path", output + ".build", "--disable-build-servers", "-v", "q", "-nologo" })
        start.ArgumentList.Add(argument);
    using var process = Process.Start(start) ?? throw new InvalidOperationException("dotnet did not start.");
    process.WaitForExit();
    if (process.ExitCode != 0) throw new InvalidOperationException($"dotnet publish {Path.GetFileName(project)} failed.");
}

static void CopyTree(string source, string target)
{
    foreach (var path in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
    {
        var destination = Path.Combine(target, Path.GetRelativePath(source, path));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(path, destination, true);
    }
}

static string RepositoryRoot()
{
    for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        if (File.Exists(Path.Combine(directory.FullName, "Evvilio.slnx"))) return directory.FullName;
    throw new DirectoryNotFoundException("Evvilio.slnx was not found above the publisher.");
}

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 2;
}
