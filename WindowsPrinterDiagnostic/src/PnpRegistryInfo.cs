/*
 * Mutable holder whose collections start empty and cannot be replaced, while the USB VID, PID and
 * serial stay null until set.
 */
using System.Collections.Generic;

namespace WindowsPrinterDiagnostic;

internal sealed class PnpRegistryInfo
{
    public Dictionary<string, object?> Raw { get; } = new();
    public List<string> HardwareIds { get; } = new();
    public string? UsbVid { get; set; }
    public string? UsbPid { get; set; }
    public string? SerialNumber { get; set; }
}
