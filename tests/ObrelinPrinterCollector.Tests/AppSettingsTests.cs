/*
 * Checks how the settings are saved, checked and turned into an address, using only public
 * members. Load must tolerate a missing or malformed file. A Save followed by a Load must keep one
 * installation id. Validate returns a user message or null, and BuildIngestUri joins the base
 * address and the endpoint.
 */
using WindowsPrinterDiagnostic;

namespace ObrelinPrinterCollector.Tests;

public sealed class AppSettingsTests
{
    [Fact]
    public void LoadFallsBackToDefaultsAndKeepsAStoredAddressConfigured()
    {
        // Each test gets a fresh temp directory, so the settings file starts out absent and Load
        // must fall back to defaults.
        var directory = TestPaths.NewDirectory();
        var path = Path.Combine(directory, TestPaths.SettingsFileName);

        var missing = AppSettings.Load(path);
        Assert.False(missing.ServerConfigured);
        Assert.Equal("/api/printer-diagnostics", missing.EndpointPath);

        // Malformed JSON is expected to give defaults rather than throw, so the endpoint still
        // reads its default path.
        File.WriteAllText(path, "{ not json");
        Assert.Equal("/api/printer-diagnostics", AppSettings.Load(path).EndpointPath);

        File.WriteAllText(path, "{\"ServerBaseUrl\":\"http://coletor.example\"}");
        Assert.True(AppSettings.Load(path).ServerConfigured);

        // A default instance is saved first. The id read back must carry the prefix, and a later
        // Load-then-Save round trip must keep that same id rather than mint a new one.
        var settings = new AppSettings();
        settings.Save(path);
        var installationId = AppSettings.Load(path).CollectorInstallationId;
        Assert.StartsWith("local-collector-", installationId);
        AppSettings.Load(path).Save(path);
        Assert.Equal(installationId, AppSettings.Load(path).CollectorInstallationId);
    }

    [Fact]
    public void ValidateRefusesMissingOrNonHttpAddressesAndAnEmptyEndpoint()
    {
        // Validate reports the first rule that fails, in this order: empty address, then a scheme
        // other than http or https, then a blank endpoint. Null means every rule passed.
        Assert.Equal("Informe o endereco base do servidor.", new AppSettings().Validate());
        Assert.Equal("O endereco do servidor precisa comecar com http:// ou https://.", new AppSettings { ServerBaseUrl = "coletor.example" }.Validate());
        Assert.Equal("O endereco do servidor precisa comecar com http:// ou https://.", new AppSettings { ServerBaseUrl = "ftp://coletor.example" }.Validate());
        Assert.Equal("Informe o endpoint de recebimento.", new AppSettings { ServerBaseUrl = "https://coletor.example", EndpointPath = " " }.Validate());
        Assert.Null(new AppSettings { ServerBaseUrl = "https://coletor.example" }.Validate());
    }

    [Fact]
    public void IngestAddressJoinsBaseAndEndpointWithOneSlash()
    {
        // The base ends with a slash and the endpoint starts with one. The expected result has
        // exactly one slash between them and keeps the base's own path segment.
        var settings = new AppSettings { ServerBaseUrl = "http://127.0.0.1:5080/coletor/", EndpointPath = "/api/printer-diagnostics" };

        Assert.Equal("http://127.0.0.1:5080/coletor/api/printer-diagnostics", settings.BuildIngestUri().ToString());
    }
}
