/*
 * Records what the .NET PrinterSettings class reports for each named queue, including duplex,
 * color and copy limits and the driver's paper sources. Results go only into the printer's raw
 * provider data. A failure is recorded per printer and the loop continues.
 */
using System.Drawing.Printing;

namespace WindowsPrinterDiagnostic;

internal static class PrinterSettingsProvider
{
    public static void Enrich(IEnumerable<PrinterDiagnostic> printers)
    {
        foreach (var printer in printers)
        {
            if (string.IsNullOrWhiteSpace(printer.Name))
                continue;
            try
            {
                var settings = new PrinterSettings { PrinterName = printer.Name };
                var raw = new Dictionary<string, object?>
                {
                    ["IsValid"] = settings.IsValid,
                    ["CanDuplex"] = settings.CanDuplex,
                    ["IsDefaultPrinter"] = settings.IsDefaultPrinter,
                    ["MaximumCopies"] = settings.MaximumCopies,
                    ["SupportsColor"] = settings.SupportsColor,
                };
                var sources = new List<Dictionary<string, object?>>();
                foreach (PaperSource source in settings.PaperSources)
                {
                    sources.Add(
                        new Dictionary<string, object?>
                        {
                            ["Name"] = source.SourceName,
                            ["Kind"] = source.Kind.ToString(),
                        }
                    );
                }
                raw["PaperSources"] = sources;
                // Marks PaperSources as what the driver offers, not trays found to be installed.
                raw["Classification"] = "driver-capabilities-only-not-installed-trays";
                printer.RawProviders["PrinterSettings capabilities"] = raw;
            }
            catch (Exception ex)
            {
                printer.ProviderErrors["PrinterSettings capabilities"] = ExceptionInfo.From(ex);
            }
        }
    }
}
