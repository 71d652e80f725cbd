/*
 * Runs LauncherSelfUpdater.CheckAndStartAsync against a local HTTPS update server started from the
 * stubs/update-server.sh script. The constructor writes a release file, hashes it, publishes it as
 * version 0.7.0, starts serving on a free port and waits until that port accepts connections. Each
 * test then alters the served manifest, signature or file under the server folder and checks the
 * result: staging and starting the helper, false for a missing manifest, or a specific exception
 * for a bad signature, value, hash, size or base URI. Dispose kills the server before the base
 * class deletes the folder it serves from.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using QuaneTia.Patching;
using Xunit;

namespace QuaneTia.Tests;

/// <summary>
/// Runs the update checks against the update server stand-in in stubs/, serving on a free localhost port.
/// The test command sets SSL_CERT_FILE to the stand-in's certificate; the stand-in and the release need Linux.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class CheckAndStartAsyncTests : TemporaryWorkingDirectory
{
    // A release the helper can start here: a script that writes its arguments beside itself, padded to 1 MiB.
    private const string Launcher = "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\nexit 0\n#";

    private readonly string server;
    private readonly string release;
    private readonly string sha256;
    private readonly Process serving;
    private readonly Uri patchBase;

    public CheckAndStartAsyncTests()
    {
        server = Directory.CreateDirectory(Path.Combine(Folder, "server")).FullName;
        release = Path.Combine(server, "launcher");
        // The trailing '#' in Launcher puts the 1 MiB padding on a shell comment line after exit
        // 0, so the padding is never run.
        File.WriteAllText(release, Launcher + new string('x', 1_048_576) + "\n");
        // This lowercase hex hash is the served file name, part of the staged name and the third
        // argument passed to the helper.
        sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(release)));
        // Publishing must finish before serving starts, so the manifest, files and public-key.pem
        // exist.
        RunStandIn("publish", release, "0.7.0").WaitForExit();

        // Port 0 asks the OS for a free port; the listener is stopped so the server can bind that
        // port.
        TcpListener free = new(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        serving = RunStandIn("serve", port.ToString());
        patchBase = new Uri($"https://localhost:{port}/stable/v2/qa-selfupdate/");
        WaitFor(() => Listening(port), "El servidor de actualizaciones no arrancó.");
    }

    /// <summary>
    /// These paths mirror patchBase under the server's www folder, so tests can edit what the
    /// server returns.
    /// </summary>
    private string Channel => Path.Combine(server, "www", "stable", "v2", "qa-selfupdate");
    private string Manifest => Path.Combine(Channel, "launcher-manifest.json");
    private string Served => Path.Combine(Channel, "files", sha256 + ".bin");

    [Fact]
    public async Task SignedReleaseIsStagedThenStartedAsTheHelper()
    {
        // The staged name uses the version and the first 12 hex characters of the hash.
        string staged = Path.Combine(UpdateDirectory, "QuaneTia-0.7.0-" + sha256[..12] + ".exe");

        // A download has no execute bit here, so the first start fails after staging the verified file.
        await Assert.ThrowsAsync<Win32Exception>(() => Check(patchBase));
        Assert.Equal(File.ReadAllBytes(release), File.ReadAllBytes(staged));

        // With the execute bit set and the served copy deleted, the second check passes only by
        // starting the already staged file without downloading again.
        File.SetUnixFileMode(staged, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        File.Delete(Served);
        Assert.True(await Check(patchBase));

        // The script writes one argument per line, so four lines mean all helper arguments have
        // arrived.
        WaitFor(() => File.Exists(staged + ".args") && File.ReadAllLines(staged + ".args").Length >= 4,
            "El ayudante no recibió sus argumentos.");
        Assert.Equal(["--pk-apply-self-update", Environment.ProcessId.ToString(), sha256, "0.7.0"],
            File.ReadAllLines(staged + ".args"));
    }

    [Fact]
    public async Task MissingManifestMeansNoUpdate()
    {
        // Resolving "../missing/" against patchBase gives /stable/v2/missing/, where no manifest
        // exists.
        Assert.False(await Check(new Uri(patchBase, "../missing/")));
    }

    [Fact]
    public async Task ManifestMustCarryTheTrustedSignature()
    {
        // Editing the manifest without re-signing leaves the old signature mismatched.
        File.WriteAllText(Manifest, File.ReadAllText(Manifest).Replace("0.7.0", "0.8.0"));
        await Assert.ThrowsAsync<CryptographicException>(() => Check(patchBase));

        // A signature that is not base64 is refused with the same exception.
        File.WriteAllText(Path.Combine(Channel, "launcher-manifest.sig"), "no es base64!");
        await Assert.ThrowsAsync<CryptographicException>(() => Check(patchBase));
    }

    [Fact]
    public async Task SignedManifestWithValuesNotAllowedIsRefused()
    {
        string signed = File.ReadAllText(Manifest);
        string size = "\"size\":" + new FileInfo(release).Length;
        (string, string)[] changes =
        [
            ("\"channel\":\"stable\"", "\"channel\":\"beta\""),
            ("\"url\":\"files/", "\"url\":\"../files/"),
            ("\"version\":\"0.7.0\"", "\"version\":\"1.0.0\""),
            ("\"version\":\"0.7.0\"", "\"version\":\"0.5.0\""),
            (size, "\"size\":1000"),
        ];
        foreach ((string from, string to) in changes)
        {
            // Each change starts from the originally signed text, so changes do not accumulate.
            File.WriteAllText(Manifest, signed.Replace(from, to));
            // Re-signing makes the signature valid, so only the value checks can refuse the
            // manifest.
            RunStandIn("sign").WaitForExit();
            await Assert.ThrowsAsync<InvalidDataException>(() => Check(patchBase));
        }
    }

    [Fact]
    public async Task DownloadMustMatchTheSignedHashAndSize()
    {
        byte[] bytes = File.ReadAllBytes(Served);
        // Flipping the low bit of the last byte keeps the size, so only the hash differs, and
        // nothing may be staged.
        bytes[^1] ^= 1;
        File.WriteAllBytes(Served, bytes);
        await Assert.ThrowsAsync<CryptographicException>(() => Check(patchBase));
        Assert.Empty(Directory.GetFiles(UpdateDirectory));

        // One extra byte makes the size differ from the signed size.
        File.WriteAllBytes(Served, [.. File.ReadAllBytes(release), 0]);
        await Assert.ThrowsAsync<InvalidDataException>(() => Check(patchBase));
    }

    [Fact]
    public async Task BaseMustBeHttpsAndEndInASlash()
    {
        // The first base is http and the second lacks the trailing slash.
        await Assert.ThrowsAsync<ArgumentException>(() => Check(new Uri("http://localhost/stable/v2/qa-selfupdate/")));
        await Assert.ThrowsAsync<ArgumentException>(() => Check(new Uri("https://localhost/stable/v2/qa-selfupdate")));
    }

    public override void Dispose()
    {
        // The server runs in the temp folder, so it is stopped before base.Dispose deletes that
        // folder.
        serving.Kill();
        serving.WaitForExit();
        base.Dispose();
    }

    /// <summary>
    /// The public key is the one the script wrote into the server folder when publishing.
    /// </summary>
    private Task<bool> Check(Uri patchBase) =>
        LauncherSelfUpdater.CheckAndStartAsync(patchBase, File.ReadAllText(Path.Combine(server, "public-key.pem")));

    private Process RunStandIn(params string[] args)
    {
        // Walks up parent directories from the test output folder until stubs/update-server.sh is
        // found.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "update-server.sh"))) root = Path.GetDirectoryName(root)!;
        return Process.Start(new ProcessStartInfo("bash", [Path.Combine(root, "stubs", "update-server.sh"), .. args])
        {
            WorkingDirectory = server
        })!;
    }

    private static void WaitFor(Func<bool> condition, string failure)
    {
        // Fails the test after 100 attempts of 100 ms, about 10 seconds.
        for (int attempt = 0; !condition(); attempt++)
        {
            Assert.True(attempt < 100, failure);
            Thread.Sleep(100);
        }
    }

    private static bool Listening(int port)
    {
        // A connection succeeding means the server is listening; a refused one throws
        // SocketException.
        try
        {
            using TcpClient client = new("127.0.0.1", port);
            return true;
        }
        catch (SocketException) { return false; }
    }
}
