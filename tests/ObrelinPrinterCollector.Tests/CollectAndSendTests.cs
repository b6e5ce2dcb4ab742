using WindowsPrinterDiagnostic;

namespace ObrelinPrinterCollector.Tests;

public sealed class CollectAndSendTests
{
    [Fact]
    public async Task MissingOrInvalidServerAddressReturnsTwo()
    {
        var directory = TestPaths.NewDirectory();
        Assert.Equal(2, await Program.CollectAndSendAsync(directory));

        TestPaths.SaveSettings(directory, new AppSettings { ServerBaseUrl = "coletor.example" });
        Assert.Equal(2, await Program.CollectAndSendAsync(directory));
        Assert.Contains("Configuracao do servidor invalida", File.ReadAllText(Path.Combine(directory, "printer-collector-automation.log")));
    }

    [Fact]
    public async Task SelectedPrinterMissingFromTheDiagnosticReturnsFour()
    {
        var directory = TestPaths.NewDirectory();
        TestPaths.SaveSettings(directory, new AppSettings
        {
            ServerBaseUrl = "http://127.0.0.1:1",
            SelectedPrinterKeys = ["queue:Impressora removida"]
        });

        Assert.Equal(4, await Program.CollectAndSendAsync(directory));
        Assert.True(File.Exists(Path.Combine(directory, "printer-diagnostic.json")));
    }
}
