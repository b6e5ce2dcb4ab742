/*
 * Defines the data model for one diagnostic run: a report with its printers and per-provider
 * outcomes, plus summary counts, counter, consumable and tray values, and serializable exception
 * details. Printer data from several providers is combined with PrinterDiagnostic.MergeFrom, where
 * values already present on the target win for single fields and incoming values overwrite keyed
 * entries. Summary.From derives its counts from the finished printer and provider lists, and
 * ExceptionInfo.From turns exceptions into plain data for the report and for per-printer provider
 * errors.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.ServiceProcess;
using Microsoft.Win32;
using WF = System.Windows.Forms;

namespace WindowsPrinterDiagnostic;

internal sealed record PrinterGridEntry(string Key, PrinterDiagnostic Printer);

internal sealed class DiagnosticReport
{
    public string? CollectorVersion { get; set; }
    public string? MachineName { get; set; }
    public string? UserName { get; set; }
    public string? CollectorInstallationId { get; set; }
    public bool IsAdministrator { get; set; }
    public int CollectionIntervalMinutes { get; set; }
    public bool RealtimeEnabled { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public ExceptionInfo? FatalError { get; set; }
    public List<PrinterDiagnostic> Printers { get; set; } = new();
    public List<ProviderResult> ProviderResults { get; set; } = new();
    public Summary Summary { get; set; } = new();
    public string? JsonPath { get; set; }
    public string? LogPath { get; set; }
}

internal sealed class Summary
{
    public int TotalPrinters { get; set; }
    public int TotalUsb { get; set; }
    public int PrintersWithSerial { get; set; }
    public int PrintersWithCounter { get; set; }
    public int PrintersWithConsumables { get; set; }
    public int SuccessfulProviders { get; set; }
    public int FailedProviders { get; set; }

    /// <summary>
    /// Each input is enumerated exactly once through ToList, so the counts below do not re-run a
    /// lazy query. SuccessfulProviders plus FailedProviders always equals the number of providers.
    /// </summary>
    public static Summary From(IEnumerable<PrinterDiagnostic> printers, IEnumerable<ProviderResult> providers)
    {
        var printerList = printers.ToList();
        var providerList = providers.ToList();
        return new Summary
        {
            TotalPrinters = printerList.Count,
            TotalUsb = printerList.Count(p => p.IsUsbPrinter),
            PrintersWithSerial = printerList.Count(p => !string.IsNullOrWhiteSpace(p.SerialNumber)),
            PrintersWithCounter = printerList.Count(p => p.Counters.Count > 0),
            PrintersWithConsumables = printerList.Count(p => p.Consumables.Count > 0),
            SuccessfulProviders = providerList.Count(p => p.Success),
            FailedProviders = providerList.Count(p => !p.Success)
        };
    }
}

internal sealed class PrinterDiagnostic
{
    public string? Name { get; set; }
    public string? DriverName { get; set; }
    public string? PortName { get; set; }
    public string? Status { get; set; }
    public bool? Offline { get; set; }
    public bool? Shared { get; set; }
    public bool? Default { get; set; }
    public bool? SupportsColor { get; set; }
    public string? Location { get; set; }
    public string? Comment { get; set; }
    public string? PnpDeviceId { get; set; }
    public string? DeviceInstanceId { get; set; }
    public string? UsbVid { get; set; }
    public string? UsbPid { get; set; }
    public string? SerialNumber { get; set; }
    public string? LocalPhysicalDeviceKey { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? Firmware { get; set; }
    public string? FirmwareFull { get; set; }
    public string? FirmwareShort { get; set; }
    public string? FirmwareSource { get; set; }
    public List<string> HardwareIds { get; set; } = new();
    public Dictionary<string, object?> SpoolerAttributes { get; set; } = new();
    public List<CounterValue> Counters { get; set; } = new();
    public List<ConsumableValue> Consumables { get; set; } = new();
    public List<TrayValue> Trays { get; set; } = new();
    public Dictionary<string, Dictionary<string, object?>> RawProviders { get; set; } = new();
    public Dictionary<string, ExceptionInfo> ProviderErrors { get; set; } = new();

    /// <summary>
    /// A printer counts as USB when the port, the PnP id or the instance id contains "USB" in any
    /// letter case (for example port "USB001"), or when any non-blank USB vendor id is present.
    /// </summary>
    public bool IsUsbPrinter =>
        ContainsUsb(PortName) ||
        ContainsUsb(PnpDeviceId) ||
        ContainsUsb(DeviceInstanceId) ||
        !string.IsNullOrWhiteSpace(UsbVid);

    /// <summary>
    /// Single fields are filled only where this instance still has null, so the first source merged
    /// in keeps its values. Keyed collections take the incoming value on a key clash. The lists are
    /// appended without removing duplicates.
    /// </summary>
    public void MergeFrom(PrinterDiagnostic other)
    {
        Name ??= other.Name;
        DriverName ??= other.DriverName;
        PortName ??= other.PortName;
        Status ??= other.Status;
        Offline ??= other.Offline;
        Shared ??= other.Shared;
        Default ??= other.Default;
        SupportsColor ??= other.SupportsColor;
        Location ??= other.Location;
        Comment ??= other.Comment;
        PnpDeviceId ??= other.PnpDeviceId;
        DeviceInstanceId ??= other.DeviceInstanceId;
        UsbVid ??= other.UsbVid;
        UsbPid ??= other.UsbPid;
        SerialNumber ??= other.SerialNumber;
        LocalPhysicalDeviceKey ??= other.LocalPhysicalDeviceKey;
        Manufacturer ??= other.Manufacturer;
        Model ??= other.Model;
        Firmware ??= other.Firmware;
        FirmwareFull ??= other.FirmwareFull;
        FirmwareShort ??= other.FirmwareShort;
        FirmwareSource ??= other.FirmwareSource;

        // The Where filter is evaluated lazily against the growing list, so repeated ids are
        // skipped even when they appear inside other.HardwareIds, compared without regard to case.
        foreach (var id in other.HardwareIds.Where(id => !HardwareIds.Contains(id, StringComparer.OrdinalIgnoreCase)))
            HardwareIds.Add(id);
        foreach (var item in other.SpoolerAttributes)
            SpoolerAttributes[item.Key] = item.Value;
        foreach (var item in other.RawProviders)
            RawProviders[item.Key] = item.Value;
        foreach (var item in other.ProviderErrors)
            ProviderErrors[item.Key] = item.Value;
        Counters.AddRange(other.Counters);
        Consumables.AddRange(other.Consumables);
        Trays.AddRange(other.Trays);
    }

    private static bool ContainsUsb(string? value) =>
        (value ?? "").Contains("USB", StringComparison.OrdinalIgnoreCase);
}

internal sealed class ProviderResult
{
    public string Name { get; set; } = "";
    public bool Success { get; set; }
    public string? Message { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public ExceptionInfo? Error { get; set; }

    /// <summary>
    /// StartedAt is stamped with local time and its offset. FinishedAt and Success are left for the
    /// caller to set.
    /// </summary>
    public static ProviderResult Start(string name) => new() { Name = name, StartedAt = DateTimeOffset.Now };
}

internal sealed class CounterValue
{
    public string Name { get; set; } = "";
    public object? Value { get; set; }
    public string Source { get; set; } = "";
}

internal sealed class ConsumableValue
{
    public string Name { get; set; } = "";
    public object? Value { get; set; }
    public string? Unit { get; set; }
    public string Source { get; set; } = "";
}

internal sealed class TrayValue
{
    public string Name { get; set; } = "";
    public string? Kind { get; set; }
    public int? Capacity { get; set; }
    public string? Size { get; set; }
    public string? Media { get; set; }
    public string? StatusLabel { get; set; }
    public string Source { get; set; } = "";
}

internal sealed class ExceptionInfo
{
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    public string? HResult { get; set; }
    public string? StackTrace { get; set; }

    /// <summary>
    /// HResult is written as eight uppercase hex digits in two's complement. For example, 5 gives
    /// "0x00000005" and -1 gives "0xFFFFFFFF".
    /// </summary>
    public static ExceptionInfo From(Exception ex) => new()
    {
        Type = ex.GetType().FullName ?? ex.GetType().Name,
        Message = ex.Message,
        HResult = $"0x{ex.HResult:X8}",
        StackTrace = ex.StackTrace
    };
}
