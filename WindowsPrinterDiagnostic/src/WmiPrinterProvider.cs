/*
 * Reads printers through WMI. Collect builds one PrinterDiagnostic per Win32_Printer row and keeps
 * the whole row under RawProviders. Enrich then matches Win32_PrinterConfiguration rows to those
 * printers by name, without regard to case, and attaches the row. It fills SupportsColor only for
 * printers that do not already have a value.
 */
using System.Management;

namespace WindowsPrinterDiagnostic;

internal static class WmiPrinterProvider
{
    public static List<PrinterDiagnostic> Collect()
    {
        var printers = new List<PrinterDiagnostic>();
        using var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_Printer");
        foreach (ManagementObject item in searcher.Get())
        {
            var raw = WmiHelpers.ToDictionary(item);
            var printer = new PrinterDiagnostic
            {
                Name = raw.GetString("Name"),
                DriverName = raw.GetString("DriverName"),
                PortName = raw.GetString("PortName"),
                Status = raw.GetString("PrinterStatus") ?? raw.GetString("Status"),
                Offline = raw.GetBool("WorkOffline"),
                Shared = raw.GetBool("Shared"),
                Default = raw.GetBool("Default"),
                SupportsColor = raw.GetBool("CapabilityDescriptions", value => value.Contains("Color", StringComparison.OrdinalIgnoreCase)),
                Location = raw.GetString("Location"),
                Comment = raw.GetString("Comment"),
                PnpDeviceId = raw.GetString("PNPDeviceID"),
                Manufacturer = raw.GetString("Manufacturer"),
                Model = ModelFromDriverOrName(raw.GetString("Name"), raw.GetString("DriverName")),
                RawProviders = { ["WMI Win32_Printer"] = raw }
            };
            printers.Add(printer);
        }

        return printers;
    }

    /// <summary>
    /// The driver name is used as the model when it is not blank, and otherwise the printer name is
    /// used.
    /// </summary>
    private static string? ModelFromDriverOrName(string? name, string? driver)
    {
        if (!string.IsNullOrWhiteSpace(driver))
            return driver;
        return name;
    }

}

internal static class WmiPrinterConfigurationProvider
{
    public static void Enrich(IEnumerable<PrinterDiagnostic> printers)
    {
        // ToDictionary throws ArgumentException if two printers have names that differ only in
        // letter case. Printers with blank names cannot be matched and are left out.
        var byName = printers
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .ToDictionary(p => p.Name!, StringComparer.OrdinalIgnoreCase);

        using var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PrinterConfiguration");
        foreach (ManagementObject item in searcher.Get())
        {
            var raw = WmiHelpers.ToDictionary(item);
            var name = raw.GetString("Name");
            // Configuration rows with no name, or with a name that matches no printer, are
            // skipped.
            if (name is null || !byName.TryGetValue(name, out var printer))
                continue;

            printer.RawProviders["WMI Win32_PrinterConfiguration"] = raw;
            // A color value already set, for example from Win32_Printer in Collect, is kept.
            printer.SupportsColor ??= raw.GetBool("Color");
        }
    }
}
