/*
 * Checks a signed update manifest on the configured server and, when it names a newer version,
 * downloads, verifies and launches the update package. CheckAndInstallAsync runs the whole path
 * under a machine-wide named semaphore. It fetches the envelope, verifies an RSA signature over
 * the raw payload bytes, deserializes the payload and compares normalized versions. It then
 * streams the package to a temporary file while counting and hashing bytes, moves it into place
 * and starts it as a separate process. Failures are caught, logged and written to a JSON state
 * file, and the integer return code reports the outcome.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WindowsPrinterDiagnostic;

internal static class CollectorAutoUpdater
{
    /// <summary>
    /// The Global prefix puts the semaphore in the machine-wide kernel namespace, so updater runs
    /// in different sessions exclude each other, not only runs within one session.
    /// </summary>
    private const string UpdateSemaphoreName = @"Global\ObrelinPrinterCollectorUpdateV1";
    /// <summary>
    /// Upper bound of 300 × 1024 × 1024 = 314,572,800 bytes, checked against the manifest's
    /// declared size, the Content-Length header and the running byte count.
    /// </summary>
    private const long MaximumPackageBytes = 300L * 1024 * 1024;
    /// <summary>
    /// Base64 of a PKCS#1 RSAPublicKey, imported by VerifyManifestSignature; only manifests signed
    /// with the matching private key pass.
    /// </summary>
    private const string ManifestPublicKey = "MIIBigKCAYEAm85vOiI8TJLqNX6PConOhZS5HecbFp1tdMkJ63c63ESNVkl9Maqrl0gSFG4wYg/aSBNw+OGBvg2ibIJdE9HNTaghNt5kc2f5DXSLp26aCgWv6Fisj37Wdx0j8prYhCiMPozhDz44gbdvhMgKM+tow1WapNWFxJB2lbND9o3m0Q4wgXdGeG/NeoYzMXS34Z5vFuyAw7XXMEY7Agc1fuqJDhGXH7W4PsrFNuXlor6xScmFpbIQcF8Bh3JQ/vw8qUnRUip6LOF41tJrMWMxVRov3ndbnXd562JibMSM+1XyzG57pkx7uYUmfYhBjhHOFJ/ckPbihPOTTOqPfyxmRe+AelE/JCdUGgXOWbbjdKjDjke7zj77RKGpSZAHzAa4mkXHUcTg9QrVaIyLSakn6rt8a7NF9OZ5OONIA7+UomMTQgT7KtQn0J1fViY6kqf5gVLGWyiUY4L1Hr+TRyOtaixeHLGD8JAPaONtZXXXi/PV3TGrWTzIaaCnsiGR9/qrePuVAgMBAAE=";

    /// <summary>
    /// Return codes: 0 when another run holds the semaphore, updates are disabled or the installed
    /// version is current; 2 when no server is configured; 1 on any exception; 10 once the verified
    /// package has been started. With waitForCurrentProcess false the child receives parent-pid 0
    /// instead of this process's id.
    /// </summary>
    public static async Task<int> CheckAndInstallAsync(AppSettings settings, string dataDirectory, bool waitForCurrentProcess = true)
    {
        Directory.CreateDirectory(dataDirectory);
        var logPath = Path.Combine(dataDirectory, "printer-collector-update.log");
        using var semaphore = new Semaphore(1, 1, UpdateSemaphoreName);
        var ownsSemaphore = false;
        try
        {
            // Waits at most five seconds; a run that cannot get the semaphore returns 0 without
            // logging or touching the state file.
            ownsSemaphore = semaphore.WaitOne(TimeSpan.FromSeconds(5));
            if (!ownsSemaphore) return 0;
            if (!settings.AutomaticUpdatesEnabled)
            {
                Log(logPath, "Automatic updates disabled.");
                return 0;
            }

            if (string.IsNullOrWhiteSpace(settings.ServerBaseUrl))
            {
                Log(logPath, "Update skipped: server is not configured.");
                return 2;
            }

            var manifestUri = BuildUri(settings.ServerBaseUrl, settings.UpdateManifestPath);
            Log(logPath, $"Checking channel {settings.UpdateChannel} at {manifestUri}.");
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            if (!string.IsNullOrWhiteSpace(settings.ApiToken))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiToken);
            client.DefaultRequestHeaders.Add("X-Obrelin-Agent", "PrinterCollectorUpdater/1.0");

            var manifestJson = await client.GetStringAsync(manifestUri);
            // Deserialize returns null for a JSON literal null, which is turned into an exception
            // here instead of a null dereference below.
            var envelope = JsonSerializer.Deserialize<UpdateManifestEnvelope>(manifestJson, JsonOptions())
                ?? throw new InvalidDataException("Manifesto de atualizacao vazio.");
            // Both fields are Base64; malformed text throws FormatException, which lands in the
            // catch and returns 1.
            var payloadBytes = Convert.FromBase64String(envelope.Payload);
            var signatureBytes = Convert.FromBase64String(envelope.Signature);
            // The signature is checked over the exact payload bytes before they are parsed, so
            // every field used afterwards comes from signed content.
            VerifyManifestSignature(payloadBytes, signatureBytes);
            var payload = JsonSerializer.Deserialize<UpdateManifestPayload>(payloadBytes, JsonOptions())
                ?? throw new InvalidDataException("Conteudo do manifesto invalido.");

            // A signed manifest for another channel is rejected; the comparison ignores case, and
            // a payload without Channel defaults to stable.
            if (!string.Equals(payload.Channel, settings.UpdateChannel, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Canal inesperado no manifesto: {payload.Channel}.");

            var currentVersion = NormalizeVersion(Assembly.GetExecutingAssembly().GetName().Version?.ToString());
            var targetVersion = NormalizeVersion(payload.Version);
            if (targetVersion <= currentVersion)
            {
                Log(logPath, $"Collector is current ({currentVersion}).");
                WriteState(dataDirectory, currentVersion, targetVersion, "current");
                return 0;
            }

            // Zero, negative and oversized declared sizes are refused before any download; the
            // declared size must later equal the bytes received exactly.
            if (payload.SizeBytes <= 0 || payload.SizeBytes > MaximumPackageBytes)
                throw new InvalidDataException($"Tamanho de pacote recusado: {payload.SizeBytes} bytes.");
            // 64 characters is the hex length of a 32-byte SHA-256 digest; the digits themselves
            // are only checked by the comparison after download.
            if (string.IsNullOrWhiteSpace(payload.Sha256) || payload.Sha256.Length != 64)
                throw new InvalidDataException("SHA-256 ausente ou invalido no manifesto.");

            var packageUri = BuildUri(settings.ServerBaseUrl, payload.PackageUrl);
            var updateDirectory = Path.Combine(dataDirectory, "updates", payload.Version);
            Directory.CreateDirectory(updateDirectory);
            var temporaryPath = Path.Combine(updateDirectory, "package.download");
            var packagePath = Path.Combine(updateDirectory, "ObrelinPrinterCollectorUpdate.exe");
            // FileMode.CreateNew below throws if the file exists, so a leftover from an earlier
            // interrupted attempt is removed first.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);

            // ResponseHeadersRead lets the body stream to disk without being buffered in memory
            // first.
            using (var response = await client.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // A missing Content-Length is null and the comparison is false, so in that case
                // only the running total below enforces the limit.
                if (response.Content.Headers.ContentLength > MaximumPackageBytes)
                    throw new InvalidDataException("Pacote excede o limite permitido.");
                using var input = await response.Content.ReadAsStreamAsync();
                using var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[128 * 1024];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    total += read;
                    // Stops as soon as the stream passes the limit, even when the server sent no
                    // length or a wrong one.
                    if (total > MaximumPackageBytes) throw new InvalidDataException("Pacote excede o limite permitido.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read));
                }
                await output.FlushAsync();
                // Convert.ToHexString yields uppercase hex, hence the case-insensitive comparison
                // with the manifest value.
                var actualHash = Convert.ToHexString(hash.GetHashAndReset());
                if (total != payload.SizeBytes)
                    throw new InvalidDataException($"Tamanho divergente: esperado {payload.SizeBytes}, recebido {total}.");
                if (!actualHash.Equals(payload.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("SHA-256 do pacote nao confere com o manifesto assinado.");
            }

            // The package gets its final name only after size and hash both match; overwrite
            // replaces a package left by an earlier run of the same version.
            File.Move(temporaryPath, packagePath, true);
            WriteState(dataDirectory, currentVersion, targetVersion, "installing");
            Log(logPath, $"Validated update {currentVersion} -> {targetVersion}; launching isolated updater.");
            // The child gets the parent process id (or 0) and both versions, and runs without the
            // shell and without a console window.
            var startInfo = new ProcessStartInfo
            {
                FileName = packagePath,
                Arguments = $"--automatic --parent-pid={(waitForCurrentProcess ? Environment.ProcessId : 0)} --from-version={currentVersion} --to-version={targetVersion}",
                WorkingDirectory = updateDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Process.Start returns null when no new process was started; that is treated as a
            // failure and returns 1.
            if (Process.Start(startInfo) is null)
                throw new InvalidOperationException("Nao foi possivel iniciar o atualizador isolado.");
            return 10;
        }
        catch (Exception ex)
        {
            // The state file gets null versions plus the exception message, replacing whatever
            // status was written before.
            Log(logPath, $"Update failed safely: {ex}");
            WriteState(dataDirectory, null, null, "failed", ex.Message);
            return 1;
        }
        finally
        {
            // Releases only after a successful WaitOne; releasing a count that was never taken
            // throws SemaphoreFullException.
            if (ownsSemaphore) semaphore.Release();
        }
    }

    /// <summary>
    /// PKCS#1 v1.5 RSA signature with SHA-256 over the raw payload; a mismatch throws
    /// CryptographicException, which the caller logs and turns into return code 1.
    /// </summary>
    private static void VerifyManifestSignature(byte[] payload, byte[] signature)
    {
        using var rsa = RSA.Create();
        rsa.ImportRSAPublicKey(Convert.FromBase64String(ManifestPublicKey), out _);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Assinatura do manifesto de atualizacao invalida.");
    }

    private static Uri BuildUri(string serverBaseUrl, string pathOrUrl)
    {
        // An absolute URL in the manifest is used as given and does not have to be on the
        // configured server. A rooted path stays on the server even where it parses as a file URI.
        if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var absolute) && !absolute.IsFile) return absolute;
        // The added trailing slash keeps the base's last segment: a base of server/api and a path
        // of /updates/m.json resolve to server/api/updates/m.json instead of
        // server/updates/m.json.
        return new Uri(new Uri(serverBaseUrl.TrimEnd('/') + "/"), pathOrUrl.TrimStart('/'));
    }

    private static Version NormalizeVersion(string? value)
    {
        if (!Version.TryParse(value, out var parsed)) return new Version(0, 0, 0, 0);
        return new Version(parsed.Major, Math.Max(0, parsed.Minor), Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
    }

    /// <summary>
    /// Case-insensitive names let camelCase JSON properties bind to the PascalCase classes below.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new() { PropertyNameCaseInsensitive = true };

    private static void Log(string path, string message)
    {
        try { File.AppendAllText(path, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}", Encoding.UTF8); }
        catch { /* logging nao deve mascarar erro primario */ }
    }

    /// <summary>
    /// Overwrites one state file with the latest status; write failures are swallowed so they
    /// cannot replace the exception being handled.
    /// </summary>
    private static void WriteState(string dataDirectory, Version? current, Version? target, string status, string? error = null)
    {
        try
        {
            var state = new
            {
                UpdatedAt = DateTimeOffset.Now,
                FromVersion = current?.ToString(),
                ToVersion = target?.ToString(),
                Status = status,
                Error = error
            };
            File.WriteAllText(Path.Combine(dataDirectory, "printer-collector-update-state.json"),
                JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Outer manifest: a Base64 payload and a Base64 signature computed over the decoded payload
    /// bytes.
    /// </summary>
    private sealed class UpdateManifestEnvelope
    {
        public int SchemaVersion { get; set; }
        public string Payload { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    /// <summary>
    /// Fields read only after the signature check; Channel defaults to stable when the payload
    /// omits it.
    /// </summary>
    private sealed class UpdateManifestPayload
    {
        public string Channel { get; set; } = "stable";
        public string Version { get; set; } = "";
        public string PackageUrl { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public DateTimeOffset PublishedAt { get; set; }
        public long SizeBytes { get; set; }
        public bool Mandatory { get; set; }
    }
}
