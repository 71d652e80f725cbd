/*
 * Updates the running launcher in two processes. CheckAndStartAsync runs in the current launcher.
 * It fetches a manifest and its ECDSA signature, verifies and validates them, and downloads the
 * new executable into the update directory when the version is higher. It then checks the file's
 * size and SHA-256 and starts it with the helper argument, this process Id, the hash and the
 * version. The started copy reaches ApplyFromVerifiedExecutable through Program.Main. That method
 * rechecks its own hash and version, waits for the old process to exit, swaps the installed
 * executable and relaunches it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaneTia.Patching;

/// <summary>
/// Deserialized case-insensitively from launcher-manifest.json only after the signature check
/// passes; ValidateRelease then limits every field before any is used.
/// </summary>
internal sealed record LauncherRelease(
    int Schema,
    string Channel,
    string Version,
    long Size,
    string Sha256,
    string Url);

internal static class LauncherSelfUpdater
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private const string ExeName = "QuaneTia.exe";
    private const string HelperArgument = "--pk-apply-self-update";
    /// <summary>
    /// 350 MiB (350 × 1024 × 1024); ValidateRelease and the helper's self-check both use it as the
    /// upper size bound, with 1 MiB as the lower one.
    /// </summary>
    private const long MaximumExeSize = 367_001_600;
    /// <summary>
    /// 16 KiB cap on the manifest body, enforced by FetchSmallAsync both from Content-Length and
    /// while reading.
    /// </summary>
    private const long MaximumManifestSize = 16 * 1024;
    private static string UpdateDirectory => @"G:\RO3LauncherRepair\QA-SelfUpdate-0614\Updates";

    /// <summary>
    /// Only the first argument is compared, and it must match exactly; Program.Main checks this
    /// before anything else.
    /// </summary>
    internal static bool IsApplyHelper(string[] args) => args.Length > 0 && args[0] == HelperArgument;

    internal static async Task<bool> CheckAndStartAsync(
        Uri patchBase,
        string trustedPublicKey,
        IProgress<string>? status = null,
        CancellationToken cancel = default)
    {
        // The trailing slash matters because relative URIs replace the last segment: with a base
        // of /stable/qa, launcher-manifest.json would resolve to /stable/launcher-manifest.json
        // instead of /stable/qa/launcher-manifest.json.
        if (patchBase.Scheme != Uri.UriSchemeHttps || !patchBase.AbsoluteUri.EndsWith("/", StringComparison.Ordinal))
        {
            throw new ArgumentException("El servidor de actualizaciones debe utilizar HTTPS.");
        }

        // With redirects off, a 3xx counts as a non-success status in FetchSmallAsync, and the
        // executable download accepts only 200; the 20-minute timeout is sized for the large
        // download.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromMinutes(20);

        byte[] manifestData;
        byte[] signature;
        // Any HTTP error, or a timeout the caller did not request, yields false. An oversized
        // response throws InvalidDataException, and caller cancellation propagates.
        try
        {
            manifestData = await FetchSmallAsync(http, new Uri(patchBase, "launcher-manifest.json"), MaximumManifestSize, cancel);
            signature = await FetchSmallAsync(http, new Uri(patchBase, "launcher-manifest.sig"), 2048, cancel);
        }
        catch (HttpRequestException ex) when
            (ex.StatusCode == HttpStatusCode.NotFound || ex.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            return false;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return false;
        }

        byte[] sigBytes;
        // The signature file is Base64 text; whitespace such as a trailing newline is trimmed
        // first, and malformed Base64 becomes a CryptographicException.
        try { sigBytes = Convert.FromBase64String(Encoding.ASCII.GetString(signature).Trim()); }
        catch (FormatException ex) { throw new CryptographicException("Firma de actualización inválida.", ex); }

        using ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(trustedPublicKey.AsSpan());
        // Verification runs over the raw manifest bytes before any JSON parsing; the signature
        // must be DER-encoded ECDSA over SHA-256, checked against the PEM public key.
        if (!ecdsa.VerifyData(manifestData, sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
        {
            throw new CryptographicException("La actualización del launcher no está firmada por LorvaRex.");
        }

        LauncherRelease release = JsonSerializer.Deserialize<LauncherRelease>(manifestData, Json)
            ?? throw new InvalidDataException("Manifiesto de launcher vacío.");
        ValidateRelease(release);

        string? currentExe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
            throw new IOException("No se puede detectar el ejecutable actual.");

        // An unreadable ProductVersion counts as 0.0, so any release passing ValidateRelease (at
        // least 0.6) is newer. Example: installed 0.7.2 and release 0.7.10 compare per component,
        // 2 < 10, so the update proceeds; an equal or lower release returns false.
        Version currentVersion = Version.TryParse(FileVersionInfo.GetVersionInfo(currentExe).ProductVersion, out Version? parsed)
            ? parsed
            : new Version(0, 0);
        if (Version.Parse(release.Version) <= currentVersion) return false;

        status?.Report("Nueva versión del launcher " + release.Version + ". Descargando...");

        string root = UpdateDirectory;
        Directory.CreateDirectory(root);
        // The name carries the version and the first 12 hash characters, e.g.
        // QuaneTia-0.8.1-0123456789ab.exe. The helper later requires this directory and the
        // QuaneTia- prefix. A staged file that still matches size and hash is reused without
        // downloading.
        string stagedExe = Path.Combine(root, "QuaneTia-" + release.Version + "-" + release.Sha256[..12] + ".exe");
        if (!await FileMatchesAsync(stagedExe, release.Size, release.Sha256, cancel))
        {
            // A unique .part name opened with CreateNew keeps leftover or concurrent downloads
            // from colliding; the finally block deletes it whenever it was not moved into place.
            string temp = stagedExe + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                // The URL is relative to patchBase and, by ValidateRelease, always
                // files/<hash>.bin. Errors in this block are not caught here and reach the caller,
                // unlike manifest fetch errors.
                Uri executableUri = new(patchBase, release.Url);
                using HttpRequestMessage request = new(HttpMethod.Get, executableUri);
                using HttpResponseMessage response = await http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancel);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException("Descarga del launcher: HTTP " + ((int)response.StatusCode).ToString(),
                        null, response.StatusCode);
                // A declared length that differs from the signed size is rejected before reading;
                // without a header, the byte count in the loop enforces the same limit.
                if (response.Content.Headers.ContentLength is long httpLength && httpLength != release.Size)
                    throw new InvalidDataException("El tamaño ofrecido no coincide con el manifiesto.");

                await using (Stream source = await response.Content.ReadAsStreamAsync(cancel))
                await using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 65536, useAsync: true))
                {
                    byte[] buffer = new byte[64 * 1024];
                    long received = 0;
                    int chunk;
                    while ((chunk = await source.ReadAsync(buffer, cancel)) > 0)
                    {
                        received += chunk;
                        // Aborts as soon as the body exceeds the signed size instead of writing
                        // all of it first.
                        if (received > release.Size)
                            throw new InvalidDataException("El archivo supera el tamaño firmado.");
                        await output.WriteAsync(buffer.AsMemory(0, chunk), cancel);
                    }
                    await output.FlushAsync(cancel);
                }
                // Reading the finished file back means the hash covers exactly what will be
                // executed; a short body fails here on size.
                if (!await FileMatchesAsync(temp, release.Size, release.Sha256, cancel))
                    throw new CryptographicException("SHA-256 del launcher no coincide con el manifiesto.");
                // overwrite replaces a stale staged file that failed the FileMatchesAsync check
                // above.
                File.Move(temp, stagedExe, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        status?.Report("Descarga verificada. Reiniciando el launcher...");
        using Process current = Process.GetCurrentProcess();
        // The four arguments match what ApplyFromVerifiedExecutable parses: helper flag, this
        // process Id in invariant digits, expected hash and version. The helper waits up to 45
        // seconds for this process to exit.
        ProcessStartInfo helper = new(stagedExe)
        {
            UseShellExecute = false,
            WorkingDirectory = root,
            ArgumentList = { HelperArgument, current.Id.ToString(CultureInfo.InvariantCulture), release.Sha256, release.Version }
        };
        return Process.Start(helper) is not null
            ? true
            : throw new IOException("No fue posible iniciar el instalador de actualización.");
    }

    /// <summary>
    /// Runs inside the downloaded executable. Returns 0 once the installed launcher is replaced and
    /// relaunched, and 1 on any failure, after appending it to last-update-error.log.
    /// </summary>
    internal static int ApplyFromVerifiedExecutable(string[] args)
    {
        try
        {
            // Accepts only the exact shape CheckAndStartAsync produces: four arguments, a positive
            // pid, 64 lowercase hex characters and a parseable version.
            if (args.Length != 4 || !int.TryParse(args[1], out int oldPid) || oldPid <= 0
                || !Regex.IsMatch(args[2], "^[a-f0-9]{64}$", RegexOptions.CultureInvariant)
                || !Version.TryParse(args[3], out Version? newVersion))
            {
                throw new InvalidDataException("Argumentos de actualización inválidos.");
            }

            string currentExe = Path.GetFullPath(Environment.ProcessPath
                ?? throw new IOException("No se localiza el ejecutable de actualización."));
            string updateDirectory = Path.GetFullPath(UpdateDirectory);
            // The running file must sit directly in the update directory and be named
            // QuaneTia-*.exe, which matches the staged download; full paths are compared
            // case-insensitively.
            if (!string.Equals(Path.GetDirectoryName(currentExe), updateDirectory, StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(currentExe).StartsWith("QuaneTia-", StringComparison.OrdinalIgnoreCase) ||
                !currentExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Se rechazó una ubicación de actualización insegura.");
            }

            using (FileStream source = File.OpenRead(currentExe))
            {
                // Re-hashing its own file detects changes made after the download check; the size
                // bounds repeat those in ValidateRelease.
                if (source.Length > MaximumExeSize || source.Length < 1_048_576 ||
                    !CryptographicOperations.FixedTimeEquals(SHA256.HashData(source), Convert.FromHexString(args[2])))
                {
                    throw new CryptographicException("El ejecutable firmado cambió de contenido.");
                }
            }
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(currentExe).ProductVersion, out Version? productVersion)
                || productVersion != newVersion)
            {
                throw new InvalidDataException("La versión descargada es incorrecta.");
            }

            try
            {
                using Process old = Process.GetProcessById(oldPid);
                // GetProcessById throws ArgumentException when no process has that Id. If the
                // process is still running after 45 seconds, the update is aborted.
                if (!old.WaitForExit(45000)) throw new IOException("El launcher anterior sigue en ejecución.");
            }
            catch (ArgumentException) { /* Ya cerrado. */ }

            string exe = DesktopShortcutInstaller.InstalledExe;
            string directory = Path.GetDirectoryName(exe)!;
            Directory.CreateDirectory(directory);
            // The copy is placed beside the installed executable so File.Replace and File.Move
            // stay on one volume; the random suffix keeps it apart from earlier leftovers.
            string staged = exe + ".pknew-" + Guid.NewGuid().ToString("N");
            string backup = Path.Combine(updateDirectory, "launcher-before-update.bak");

            try
            {
                // The copy is hashed again so a damaged copy never replaces the installed file.
                File.Copy(currentExe, staged);
                using (FileStream stagedStream = File.OpenRead(staged))
                {
                    if (!CryptographicOperations.FixedTimeEquals(
                        SHA256.HashData(stagedStream), Convert.FromHexString(args[2])))
                        throw new IOException("La copia para instalación está dañada.");
                }

                bool installed = false;
                Exception? lastIo = null;
                // The old executable can stay locked briefly after exit, so IOExceptions are
                // retried 25 times, 400 ms apart, about 10 seconds at most. Other exception types
                // escape at once. File.Replace keeps the previous executable as the backup; on a
                // first install the copy is simply moved.
                for (int attempt = 0; attempt < 25 && !installed; attempt++)
                {
                    try
                    {
                        if (File.Exists(exe)) File.Replace(staged, exe, backup, ignoreMetadataErrors: true);
                        else File.Move(staged, exe);
                        installed = true;
                    }
                    catch (IOException ex)
                    {
                        lastIo = ex;
                        Thread.Sleep(400);
                    }
                }
                if (!installed) throw new IOException("No se pudo reemplazar el launcher.", lastIo);

                try
                {
                    if (Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = directory })
                        is null)
                        throw new IOException("No se pudo reiniciar el launcher.");
                }
                catch
                {
                    // If relaunching fails, the backup is copied back over the new executable
                    // before rethrowing.
                    if (File.Exists(backup)) File.Copy(backup, exe, overwrite: true);
                    throw;
                }
                return 0;
            }
            finally
            {
                // After a successful Replace or Move the staged file no longer exists, so this
                // only removes it when installation stopped early.
                if (File.Exists(staged)) File.Delete(staged);
            }
        }
        catch (Exception ex)
        {
            // Errors while writing the log are swallowed so exit code 1 is still returned; each
            // entry starts with a round-trip ISO 8601 timestamp.
            try
            {
                Directory.CreateDirectory(UpdateDirectory);
                File.AppendAllText(Path.Combine(UpdateDirectory, "last-update-error.log"),
                    DateTimeOffset.Now.ToString("O") + " " + ex + Environment.NewLine);
            }
            catch { }
            return 1;
        }
    }

    private static void ValidateRelease(LauncherRelease r)
    {
        // Example: version 0.6.0 passes, while 0.5.9 and 1.0 fail. The URL must be exactly files/
        // + hash + .bin, so the download location follows from the signed hash.
        if (r.Schema != 1 || r.Channel != "stable" || !Version.TryParse(r.Version, out Version? v) ||
            v.Major != 0 || v.Minor < 6 || r.Size < 1_048_576 || r.Size > MaximumExeSize ||
            !Regex.IsMatch(r.Sha256 ?? "", "^[a-f0-9]{64}$", RegexOptions.CultureInvariant) ||
            r.Url != "files/" + r.Sha256 + ".bin")
        {
            throw new InvalidDataException("El manifiesto del launcher tiene valores no permitidos.");
        }
    }

    /// <summary>
    /// Reads a small body into memory under a 12-second limit linked to the caller's token. When
    /// only that limit fires, CheckAndStartAsync sees an OperationCanceledException with its own
    /// token not cancelled and returns false.
    /// </summary>
    private static async Task<byte[]> FetchSmallAsync(HttpClient http, Uri uri, long maxBytes, CancellationToken cancel)
    {
        using CancellationTokenSource metadataTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        metadataTimeout.CancelAfter(TimeSpan.FromSeconds(12));
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        using HttpResponseMessage response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, metadataTimeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("Actualizaciones: HTTP " + ((int)response.StatusCode).ToString(),
                null, response.StatusCode);
        if (response.Content.Headers.ContentLength is long n && n > maxBytes)
            throw new InvalidDataException("Manifiesto demasiado grande.");

        await using Stream input = await response.Content.ReadAsStreamAsync(metadataTimeout.Token);
        using MemoryStream result = new();
        byte[] buffer = new byte[4096];
        int read;
        while ((read = await input.ReadAsync(buffer, metadataTimeout.Token)) > 0)
        {
            // Content-Length may be missing or understated, so the running total is also checked
            // before each write.
            if (result.Length + read > maxBytes)
                throw new InvalidDataException("Respuesta de actualización demasiado grande.");
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }

    private static async Task<bool> FileMatchesAsync(string path, long size, string expectedHex, CancellationToken cancel)
    {
        // A missing file, a wrong length or a reparse point such as a symbolic link returns false
        // without hashing.
        if (!File.Exists(path) || new FileInfo(path).Length != size ||
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            return false;
        }
        await using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(input, cancel);
        // expectedHex is already validated as 64 hex characters, giving 32 bytes; FixedTimeEquals
        // is false on any difference.
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(expectedHex));
    }
}
