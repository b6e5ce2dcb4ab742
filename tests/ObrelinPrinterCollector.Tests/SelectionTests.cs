/*
 * Checks how ResolveSelectedPrinters turns saved keys into printers. Keys match ignoring case, and
 * a selection saved as empty stays empty. Only a selection never saved falls back to the USB
 * printer and writes that choice to the settings file.
 */
using WindowsPrinterDiagnostic;

namespace ObrelinPrinterCollector.Tests;

public sealed class SelectionTests
{
    [Fact]
    public void SavedKeysDecideIgnoringCaseAndTheUsbDefaultIsStored()
    {
        var usb = new PrinterDiagnostic { Name = "Lexmark MS610de", PortName = "USB001" };
        var network = new PrinterDiagnostic { Name = "HP LaserJet Pro M404dn", PortName = "HP_M404_Financeiro" };
        var report = new DiagnosticReport { Printers = [usb, network] };
        var settingsPath = Path.Combine(TestPaths.NewDirectory(), TestPaths.SettingsFileName);

        var saved = new AppSettings { SelectedPrinterKeys = ["QUEUE:hp laserjet pro m404dn"] };
        // The upper-case key still selects the network queue, and an explicit selection is not
        // written back to disk.
        Assert.Equal([network], Program.ResolveSelectedPrinters(report, saved, settingsPath, true));
        Assert.False(File.Exists(settingsPath));

        // A selection cleared on purpose stays empty: the USB default is neither sent nor stored.
        Assert.Empty(Program.ResolveSelectedPrinters(report, new AppSettings { PrinterSelectionSaved = true }, settingsPath, true));
        Assert.False(File.Exists(settingsPath));

        var empty = new AppSettings();
        // The settings have never been saved, so the USB printer is picked and its key is stored
        // at the given path.
        Assert.Equal([usb], Program.ResolveSelectedPrinters(report, empty, settingsPath, true));
        Assert.Equal([Program.GetPrinterSelectionKey(usb)], AppSettings.Load(settingsPath).SelectedPrinterKeys);
        // A printer with no port gets the same key, so the key depends on the name here.
        Assert.Equal(Program.GetPrinterSelectionKey(usb), Program.GetPrinterSelectionKey(new PrinterDiagnostic { Name = "Lexmark MS610de" }));
    }
}
