/*
 * Runs the full diagnostic on the test machine and checks the returned report, the JSON it saved
 * and its log. It then checks how provider data is merged: each provider's fields land on a single
 * entry per printer. A provider failure is recorded for the provider, or for the printer it hit,
 * and the providers that follow still run.
 */
using System.Text.Json;
using WindowsPrinterDiagnostic;

namespace ObrelinPrinterCollector.Tests;

public sealed class DiagnosticRunTests
{
    [Fact]
    public void RunDiagnosticWritesJsonAndLogAndGoesOnAfterAFailedProvider()
    {
        var directory = TestPaths.NewDirectory();

        // RunDiagnostic writes into the given directory and returns the report with JsonPath and
        // LogPath pointing at the files it wrote.
        var report = Program.RunDiagnostic(directory);

        Assert.Null(report.FatalError);
        // Twelve is the expected number of provider results. This check and the saved-JSON check
        // below both change if a provider is added or removed.
        Assert.Equal(12, report.ProviderResults.Count);
        // UI Automation does not load under Mono, so Status Center fails and the firmware
        // provider after it still runs.
        var statusCenter = report.ProviderResults.Single(provider => provider.Name == "Lexmark Status Center");
        Assert.False(statusCenter.Success);
        Assert.NotNull(statusCenter.Error);
        Assert.True(report.ProviderResults.Last().Success);
        // The summary's failure count must equal the number of providers marked unsuccessful.
        Assert.Equal(report.ProviderResults.Count(provider => !provider.Success), report.Summary.FailedProviders);

        // A leading byte order mark is trimmed before parsing, and property names are matched
        // ignoring case, so the file's casing need not match the class.
        var saved = JsonSerializer.Deserialize<DiagnosticReport>(File.ReadAllText(report.JsonPath!).TrimStart('\uFEFF'),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        Assert.Equal(report.Printers.Count, saved.Printers.Count);
        Assert.Equal(12, saved.ProviderResults.Count);

        var log = File.ReadAllLines(report.LogPath!);
        // Each provider needs a log line with its name between a closing bracket and an opening
        // parenthesis. For the failed provider, the bracket also holds the exception type.
        Assert.All(report.ProviderResults, provider => Assert.Contains(log, line => line.Contains("] " + provider.Name + " (")));
        Assert.Contains(log, line => line.Contains("[FALHA System.IO.FileNotFoundException] Lexmark Status Center"));
    }

    [Fact]
    public void StandInMachineGivesOneMergedEntryPerPrinterWithEveryProvidersFields()
    {
        var report = Program.RunDiagnostic(TestPaths.NewDirectory());

        // Names are sorted before comparing, so the order in which printers are enumerated does
        // not matter.
        Assert.Equal(["HP LaserJet Pro M404dn", "Lexmark MS610de"], report.Printers.Select(printer => printer.Name).OrderBy(name => name));
        var lexmark = report.Printers.Single(printer => printer.Name == "Lexmark MS610de");
        Assert.Equal("Lexmark Universal v2 XL", lexmark.DriverName);
        Assert.Equal("USB001", lexmark.PortName);
        Assert.Equal("3", lexmark.Status);
        Assert.True(lexmark.Default);
        Assert.True(lexmark.IsUsbPrinter);
        Assert.Equal(("043D", "0229"), (lexmark.UsbVid, lexmark.UsbPid));
        Assert.Equal("45146461BK7X2", lexmark.SerialNumber);
        Assert.Contains(@"USB\VID_043D&PID_0229", lexmark.HardwareIds);
        Assert.Equal("Lexmark MS610de", lexmark.Model);
        // RawProviders maps each provider name to its raw key-value pairs, kept next to the merged
        // fields.
        Assert.Equal("4514-646", lexmark.RawProviders["Lexmark local status metadata"]["LexmarkModelCode"]);
        // Values are converted before comparing because each source may box a different numeric
        // type. The bidirectional values below are compared as double.
        Assert.Contains(lexmark.Counters, counter => counter is { Name: "PageCount", Source: "Bidirectional driver data" } && Convert.ToInt32(counter.Value) == 48213);
        Assert.Contains(lexmark.Consumables, item => item is { Name: "TonerLevel", Source: "Bidirectional driver data" } && Convert.ToInt32(item.Value) == 62);
        // The bidi stand-in binds only with the bidi access flags, answers only the bidi namespace and
        // holds each value in an element named after its type, as the spooler does.
        Assert.Equal("0x00000002", lexmark.RawProviders["Windows bidirectional XML"]["BindDeviceSelectedAccess"]);
        Assert.Equal("Lexmark MS610de", lexmark.RawProviders["Windows bidirectional XML"][@"\Printer.DeviceInfo:Model:BIDI_STRING"]);
        Assert.Contains(lexmark.Counters, counter => counter is { Name: "LifeCount", Source: "Windows bidirectional XML" } && Convert.ToDouble(counter.Value) == 48213);
        Assert.Contains(lexmark.Consumables, item => item is { Name: "MaintenanceKitLevel", Source: "Windows bidirectional XML" } && Convert.ToDouble(item.Value) == 41);
        // For the full string LW80.PRL.P232, the expected short form is P232, the part after the
        // last dot, and the source names the provider that supplied it.
        Assert.Equal(("LW80.PRL.P232", "LW80.PRL.P232", "P232"), (lexmark.Firmware, lexmark.FirmwareFull, lexmark.FirmwareShort));
        Assert.Equal("Lexmark official firmware utility", lexmark.FirmwareSource);

        var hp = report.Printers.Single(printer => printer.Name == "HP LaserJet Pro M404dn");
        Assert.False(hp.IsUsbPrinter);
        Assert.True(hp.Shared);
        // The network printer must get no firmware data at all: the first non-null of the four
        // fields must itself be null.
        Assert.Null(hp.Firmware ?? hp.FirmwareFull ?? hp.FirmwareShort ?? hp.FirmwareSource);
        Assert.Contains(hp.Counters, counter => counter.Name == "TotalPageCount" && Convert.ToInt32(counter.Value) == 12877);
        Assert.Contains(hp.Consumables, item => item.Name == "BlackCartridgeLevel" && Convert.ToInt32(item.Value) == 35);
        // The bidi stand-in holds no data for the network printer, so its bind fails for that printer alone.
        Assert.Contains("Windows bidirectional XML", hp.ProviderErrors.Keys);
        // Errors are kept per printer, so a bind that failed for one printer leaves the other
        // printer's error map free of that provider.
        Assert.DoesNotContain("Windows bidirectional XML", lexmark.ProviderErrors.Keys);
    }

    [Fact]
    public void LexmarkInstallProfileGoesOnlyToThePrinterItDescribes()
    {
        // Both printers share a driver, so only the name or the port can tell them apart when
        // Enrich applies the install profile.
        var described = new PrinterDiagnostic { Name = "Lexmark MS610de", PortName = "USB001", DriverName = "Lexmark Universal v2 XL" };
        var other = new PrinterDiagnostic { Name = "Lexmark MX310dn", PortName = "USB002", DriverName = "Lexmark Universal v2 XL" };

        LexmarkLocalStatusProvider.Enrich([described, other]);

        Assert.Equal("45146461BK7X2", described.SerialNumber);
        Assert.Null(other.SerialNumber);
        // Distinct physical device keys show that the two queues are not merged into one device.
        Assert.NotEqual(described.LocalPhysicalDeviceKey, other.LocalPhysicalDeviceKey);
    }
}
