using System.Text.Json;
using WindowsPrinterDiagnostic;

namespace ObrelinPrinterCollector.Tests;

public sealed class DiagnosticRunTests
{
    [Fact]
    public void RunDiagnosticWritesJsonAndLogAndGoesOnAfterAFailedProvider()
    {
        var directory = TestPaths.NewDirectory();

        var report = Program.RunDiagnostic(directory);

        Assert.Null(report.FatalError);
        Assert.Equal(12, report.ProviderResults.Count);
        // UI Automation does not load under Mono, so Status Center fails and the firmware
        // provider after it still runs.
        var statusCenter = report.ProviderResults.Single(provider => provider.Name == "Lexmark Status Center");
        Assert.False(statusCenter.Success);
        Assert.NotNull(statusCenter.Error);
        Assert.True(report.ProviderResults.Last().Success);
        Assert.Equal(report.ProviderResults.Count(provider => !provider.Success), report.Summary.FailedProviders);

        var saved = JsonSerializer.Deserialize<DiagnosticReport>(File.ReadAllText(report.JsonPath!).TrimStart('\uFEFF'),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        Assert.Equal(report.Printers.Count, saved.Printers.Count);
        Assert.Equal(12, saved.ProviderResults.Count);

        var log = File.ReadAllLines(report.LogPath!);
        Assert.All(report.ProviderResults, provider => Assert.Contains(log, line => line.Contains("] " + provider.Name + " (")));
        Assert.Contains(log, line => line.Contains("[FALHA System.IO.FileNotFoundException] Lexmark Status Center"));
    }
}
