/*
 * Matches each printer to a Plug and Play device found through WMI and fills missing identity
 * fields from it and from that device's registry key under the Enum tree. The WMI query runs once,
 * before any printer, and its filtered rows are shared by all printers; it sits outside the
 * per-printer try, so a WMI failure ends Enrich with an exception. Matching tries an exact
 * PNPDeviceID first, then a text score. Fields are filled only where still null, and USB vendor,
 * product and serial come from the instance ID text.
 */
using System.Management;

namespace WindowsPrinterDiagnostic;

internal static class PnpUsbProvider
{
    public static void Enrich(IEnumerable<PrinterDiagnostic> printers)
    {
        var printerList = printers.ToList();
        var entities = QueryPnpEntities();
        foreach (var printer in printerList)
        {
            try
            {
                var entity = FindBestMatch(printer, entities);
                if (entity is null)
                    continue;
                printer.PnpDeviceId ??= entity.GetString("PNPDeviceID");
                // DeviceID is preferred as instance ID, with PNPDeviceID as fallback; the result
                // drives the registry lookup below.
                printer.DeviceInstanceId ??= entity.GetString("DeviceID") ?? entity.GetString("PNPDeviceID");
                printer.Manufacturer ??= entity.GetString("Manufacturer");
                printer.Model ??= entity.GetString("Name") ?? entity.GetString("Caption");
                printer.RawProviders["PnP Win32_PnPEntity"] = entity;

                // A DeviceInstanceId the printer already had wins over the matched entity's, so
                // the registry read may describe that device.
                var instanceId = printer.DeviceInstanceId ?? printer.PnpDeviceId;
                if (!string.IsNullOrWhiteSpace(instanceId))
                {
                    var registry = ReadPnpRegistry(instanceId);
                    printer.RawProviders["PnP Registry"] = registry.Raw;
                    foreach (var hardwareId in registry.HardwareIds)
                    {
                        // Hardware IDs are merged, skipping ones already present in any letter
                        // case.
                        if (!printer.HardwareIds.Contains(hardwareId, StringComparer.OrdinalIgnoreCase))
                            printer.HardwareIds.Add(hardwareId);
                    }
                    printer.UsbVid ??= registry.UsbVid;
                    printer.UsbPid ??= registry.UsbPid;
                    printer.SerialNumber ??= registry.SerialNumber;
                }
            }
            catch (Exception ex)
            {
                printer.ProviderErrors["PnP and USB"] = ExceptionInfo.From(ex);
            }
        }
    }

    private static List<Dictionary<string, object?>> QueryPnpEntities()
    {
        var result = new List<Dictionary<string, object?>>();
        using var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity");
        using var collection = searcher.Get();
        foreach (ManagementObject obj in collection)
        {
            // Each ManagementObject is disposed after its properties are copied into a plain
            // dictionary.
            using var entity = obj;
            var item = obj.ToDictionary();
            var guid = item.GetString("ClassGuid") ?? "";
            var pnp = item.GetString("PNPDeviceID") ?? "";
            var name = item.GetString("Name") ?? "";
            // A row is kept if its class GUID equals this fixed value, its PNPDeviceID contains
            // USBPRINT or its name contains printer or impress; all other PnP devices are dropped.
            if (
                guid.Equals("{4d36e979-e325-11ce-bfc1-08002be10318}", StringComparison.OrdinalIgnoreCase)
                || pnp.Contains("USBPRINT", StringComparison.OrdinalIgnoreCase)
                || name.Contains("printer", StringComparison.OrdinalIgnoreCase)
                || name.Contains("impress", StringComparison.OrdinalIgnoreCase)
            )
            {
                result.Add(item);
            }
        }
        return result;
    }

    private static Dictionary<string, object?>? FindBestMatch(
        PrinterDiagnostic printer,
        List<Dictionary<string, object?>> entities
    )
    {
        // An exact, case-insensitive PNPDeviceID match wins over any score.
        if (!string.IsNullOrWhiteSpace(printer.PnpDeviceId))
        {
            var direct = entities.FirstOrDefault(e =>
                string.Equals(
                    e.GetString("PNPDeviceID"),
                    printer.PnpDeviceId,
                    StringComparison.OrdinalIgnoreCase
                )
            );
            if (direct is not null)
                return direct;
        }
        // OrderByDescending is stable, so equal scores resolve to the earliest entity in WMI
        // order; entities scoring 0 are never chosen, and the printer is then left unchanged.
        var candidates = entities
            .Select(e => new { Entity = e, Score = Score(printer, e) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ToList();
        return candidates.FirstOrDefault()?.Entity;
    }

    private static int Score(PrinterDiagnostic printer, Dictionary<string, object?> entity)
    {
        var score = 0;
        // Name gives 5, driver name 4, a USB port with USB in the entity text 2; e.g. queue
        // "Office Laser" on port USB001 against an entity named "Office Laser" with a USBPRINT ID
        // scores 7.
        var haystack =
            $"{entity.GetString("Name")} {entity.GetString("Caption")} {entity.GetString("Description")} {entity.GetString("PNPDeviceID")}";
        if (
            !string.IsNullOrWhiteSpace(printer.Name)
            && haystack.Contains(printer.Name, StringComparison.OrdinalIgnoreCase)
        )
            score += 5;
        if (
            !string.IsNullOrWhiteSpace(printer.DriverName)
            && haystack.Contains(printer.DriverName, StringComparison.OrdinalIgnoreCase)
        )
            score += 4;
        if (
            !string.IsNullOrWhiteSpace(printer.PortName)
            && printer.PortName.Contains("USB", StringComparison.OrdinalIgnoreCase)
            && haystack.Contains("USB", StringComparison.OrdinalIgnoreCase)
        )
            score += 2;
        return score;
    }

    private static PnpRegistryInfo ReadPnpRegistry(string instanceId)
    {
        var info = new PnpRegistryInfo();
        // Any forward slashes in the instance ID are turned into backslashes to form the Enum
        // subkey path.
        var path = @"SYSTEM\CurrentControlSet\Enum\" + instanceId.Replace("/", "\\");
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
        if (key is null)
        {
            info.Raw["RegistryPath"] = path;
            info.Raw["Found"] = false;
            // USB parts are still parsed from the ID text when the key is missing.
            ExtractUsbParts(instanceId, info);
            return info;
        }
        info.Raw["RegistryPath"] = path;
        info.Raw["Found"] = true;
        foreach (var name in key.GetValueNames())
        {
            var value = key.GetValue(name);
            info.Raw[name] = NormalizeRegistryValue(value);
            // Only a HardwareID read as a string array contributes hardware IDs.
            if (name.Equals("HardwareID", StringComparison.OrdinalIgnoreCase)) { if (value is string[] hw) info.HardwareIds.AddRange(hw); }
        }
        ExtractUsbParts(instanceId, info);
        return info;
    }

    private static object? NormalizeRegistryValue(object? value) => value switch
    {
        string[] arr => arr,
        byte[] bytes => Convert.ToHexString(bytes),
        _ => value,
    };

    private static void ExtractUsbParts(string value, PnpRegistryInfo info)
    {
        // E.g. USB\VID_1234&PID_5678\ABC123 gives VID 1234, PID 5678 and, from three segments with
        // USB present, serial ABC123 in its original case; USBPRINT IDs also pass the USB test.
        var upper = value.ToUpperInvariant();
        info.UsbVid = ExtractToken(upper, "VID_");
        info.UsbPid = ExtractToken(upper, "PID_");
        var parts = value.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3 && upper.Contains("USB"))
            info.SerialNumber = parts[^1];
    }

    private static string? ExtractToken(string text, string prefix)
    {
        var index = text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        // Returns exactly four characters after the prefix, uppercase because the caller passes
        // uppercased text, or null when fewer follow.
        if (index < 0 || index + prefix.Length + 4 > text.Length)
            return null;
        return text.Substring(index + prefix.Length, 4);
    }
}
