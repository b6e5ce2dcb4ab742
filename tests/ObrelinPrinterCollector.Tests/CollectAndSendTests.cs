/*
 * Runs the collect-and-send entry point end to end against one ServerStandIn, which the xUnit
 * class fixture shares across the tests. It checks the exit codes: 2 for absent or invalid server
 * settings, 4 when a saved selection matches no printer, and 0 after a send the server accepts.
 */
using System.Text.Json;
using WindowsPrinterDiagnostic;

namespace ObrelinPrinterCollector.Tests;

public sealed class CollectAndSendTests : IClassFixture<ServerStandIn>
{
    private readonly ServerStandIn _server;

    public CollectAndSendTests(ServerStandIn server) => _server = server;

    [Fact]
    public async Task MissingOrInvalidServerAddressReturnsTwo()
    {
        var directory = TestPaths.NewDirectory();
        // No settings file is written here, so the run stops on configuration before it collects
        // anything.
        Assert.Equal(2, await Program.CollectAndSendAsync(directory));

        TestPaths.SaveSettings(directory, new AppSettings { ServerBaseUrl = "coletor.example" });
        Assert.Equal(2, await Program.CollectAndSendAsync(directory));
        Assert.Contains("Configuracao do servidor invalida", File.ReadAllText(Path.Combine(directory, "printer-collector-automation.log")));
    }

    [Fact]
    public async Task SelectedPrinterMissingFromTheDiagnosticReturnsFour()
    {
        var directory = TestPaths.NewDirectory();
        // The saved key names a queue absent from the diagnostic. The test expects code 4, yet it
        // still expects the diagnostic JSON to be written to the directory.
        TestPaths.SaveSettings(directory, new AppSettings
        {
            ServerBaseUrl = "http://127.0.0.1:1",
            SelectedPrinterKeys = ["queue:Impressora removida"]
        });

        Assert.Equal(4, await Program.CollectAndSendAsync(directory));
        Assert.True(File.Exists(Path.Combine(directory, "printer-diagnostic.json")));
    }

    [Fact]
    public async Task SendsOnlyTheUsbPrinterByDefaultAndKeepsItSelectedInTheNextRun()
    {
        var directory = TestPaths.NewDirectory();
        TestPaths.SaveSettings(directory, new AppSettings { ServerBaseUrl = _server.BaseUrl });

        // With no saved selection, the first run picks the USB printer and writes its key into the
        // settings file.
        Assert.Equal(0, await Program.CollectAndSendAsync(directory));
        var saved = AppSettings.Load(Path.Combine(directory, TestPaths.SettingsFileName));
        Assert.Equal(["queue:Lexmark MS610de"], saved.SelectedPrinterKeys);

        // The second run resolves the saved key against a fresh diagnostic.
        Assert.Equal(0, await Program.CollectAndSendAsync(directory));
        // The server fixture is shared, so other tests' reports sit in the same folder. Filtering
        // by this run's installation id leaves exactly the two reports sent here, and each must
        // hold only the one printer.
        var received = Directory.GetFiles(_server.ReportsDirectory)
            .Select(file => JsonSerializer.Deserialize<DiagnosticReport>(File.ReadAllText(file))!)
            .Where(report => report.CollectorInstallationId == saved.CollectorInstallationId)
            .ToList();
        Assert.Equal(2, received.Count);
        Assert.All(received, report => Assert.Equal(["Lexmark MS610de"], report.Printers.Select(printer => printer.Name)));
        Assert.Contains("Remessa aceita: HTTP 200", File.ReadAllText(Path.Combine(directory, "printer-collector-automation.log")));
    }
}
