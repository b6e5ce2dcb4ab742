/*
 * Writes a fixed status record for each Lexmark USB printer without contacting the device. The
 * record states that NPA/PJL queries are disabled and lists the read-only sources that remain
 * allowed.
 */
namespace WindowsPrinterDiagnostic;

internal static class LexmarkUsbNpaPjlProvider
{
    private const string ProviderName = "Lexmark USB NPA/PJL";

    public static void Enrich(IEnumerable<PrinterDiagnostic> printers)
    {
        foreach (var printer in printers)
        {
            var text = $"{printer.Manufacturer} {printer.Model} {printer.DriverName} {printer.Name}";
            var port = printer.PortName ?? "";
            var isLexmark = text.Contains("Lexmark", StringComparison.OrdinalIgnoreCase);
            // A printer counts as USB either from its flag or from a port name starting with USB,
            // such as "USB001".
            var isUsb = printer.IsUsbPrinter || port.StartsWith("USB", StringComparison.OrdinalIgnoreCase);
            if (!isLexmark || !isUsb)
            {
                continue;
            }

            // Assigning by key replaces any earlier entry stored under this provider name for the
            // same printer.
            printer.RawProviders[ProviderName] = new Dictionary<string, object>
            {
                ["Status"] = "disabled-production-safety",
                ["SafetyPolicy"] = "read-only-no-usb-writes",
                ["Reason"] = "Consultas NPA/PJL que escrevem em USBPRINT foram desativadas porque podem ser interpretadas como trabalho de impressao quando a resposta bidirecional falha.",
                ["AllowedProviders"] = new[]
                {
                    "WMI",
                    "Windows Print Spooler read-only",
                    "PnP/USB read-only",
                    "Registry/GetPrinterDataEx read-only",
                    "Windows bidirectional XML"
                }
            };
        }
    }
}
