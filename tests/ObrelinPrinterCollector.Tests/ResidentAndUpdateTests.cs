/*
 * Runs one resident collection pass and the update check against a ServerStandIn that serves a
 * signed manifest and asks for an update. The resident pass leaves a state file and an
 * update-request file in the data directory. The update check records its outcome in an
 * update-state file and returns 1 on a bad signature, 2 without a server, and 0 when updates are
 * turned off.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WindowsPrinterDiagnostic;

namespace ObrelinPrinterCollector.Tests;

/// <summary>
/// The server stand-in serving a manifest signed by a key that is not the maker's, and asking for
/// an update in its answer to each report.
/// </summary>
public sealed class UpdatingServer : IDisposable
{
    public UpdatingServer()
    {
        // The payload is signed below with a freshly made key, so its signature is valid only
        // under that key and must fail the collector's check.
        var payload = Encoding.UTF8.GetBytes("{\"Channel\":\"stable\",\"Version\":\"9.0.0.0\",\"PackageUrl\":\"/downloads/update.exe\",\"Sha256\":\"" + new string('0', 64) + "\",\"SizeBytes\":1024}");
        using var otherKey = RSA.Create();
        var manifest = Path.Combine(TestPaths.NewDirectory(), "update-manifest.json");
        // The manifest carries the payload as Base64 next to a PKCS#1 SHA-256 signature over the
        // same bytes.
        File.WriteAllText(manifest, JsonSerializer.Serialize(new
        {
            SchemaVersion = 1,
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(otherKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        }));
        // The manifest path is quoted so that a temp path with spaces stays one argument.
        Server = new ServerStandIn($"--manifest \"{manifest}\" --request-update true");
    }

    public ServerStandIn Server { get; }

    public void Dispose() => Server.Dispose();
}

public sealed class ResidentAndUpdateTests : IClassFixture<UpdatingServer>
{
    private readonly ServerStandIn _server;

    public ResidentAndUpdateTests(UpdatingServer fixture) => _server = fixture.Server;

    [Fact]
    public async Task ResidentPassWritesTheStateTheConsoleReadsAndHandsOnTheUpdateRequest()
    {
        var sent = TestPaths.NewDirectory();
        TestPaths.SaveSettings(sent, new AppSettings { ServerBaseUrl = _server.BaseUrl });
        // The pass must end idle with exit code 0 and a success time written as a JSON string.
        Assert.Equal(0, await Program.RunResidentCollectionAsync(sent));
        var state = ReadJson(sent, "printer-collector-resident-state.json");
        Assert.Equal("idle", state.GetProperty("status").GetString());
        Assert.Equal(0, state.GetProperty("lastExitCode").GetInt32());
        Assert.Equal(JsonValueKind.String, state.GetProperty("lastSuccessAt").ValueKind);
        // The server's reply asked for an update, so the pass writes a request file that names the
        // server response as its reason.
        Assert.Equal("server-collection-response", ReadJson(sent, "printer-collector-update-request.json").GetProperty("reason").GetString());

        var failed = TestPaths.NewDirectory();
        // A directory with no settings gives code 2, and the state file still records that code.
        Assert.Equal(2, await Program.RunResidentCollectionAsync(failed));
        Assert.Equal(2, ReadJson(failed, "printer-collector-resident-state.json").GetProperty("lastExitCode").GetInt32());
    }

    [Fact]
    public async Task UpdateCheckRefusesAManifestTheMakerDidNotSign()
    {
        var directory = TestPaths.NewDirectory();

        // The served manifest was signed with another key, so the check returns 1 and writes the
        // failure reason into the state file.
        Assert.Equal(1, await CollectorAutoUpdater.CheckAndInstallAsync(new AppSettings { ServerBaseUrl = _server.BaseUrl }, directory));
        var state = ReadJson(directory, "printer-collector-update-state.json");
        Assert.Equal("failed", state.GetProperty("Status").GetString());
        Assert.Equal("Assinatura do manifesto de atualizacao invalida.", state.GetProperty("Error").GetString());
    }

    [Fact]
    public async Task UpdateCheckNeedsAServerAndCanBeTurnedOff()
    {
        var directory = TestPaths.NewDirectory();

        Assert.Equal(2, await CollectorAutoUpdater.CheckAndInstallAsync(new AppSettings(), directory));
        Assert.Equal(0, await CollectorAutoUpdater.CheckAndInstallAsync(new AppSettings { ServerBaseUrl = _server.BaseUrl, AutomaticUpdatesEnabled = false }, directory));
        // Neither early exit, no server or updates off, writes an update-state file.
        Assert.False(File.Exists(Path.Combine(directory, "printer-collector-update-state.json")));
    }

    private static JsonElement ReadJson(string directory, string fileName) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, fileName)).TrimStart('\uFEFF')).RootElement;
}
