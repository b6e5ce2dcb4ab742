/*
 * Reads printer data from the Windows print spooler. It first lists the names of local and
 * connected printers, then opens each printer and reads its level-2 information into a
 * PrinterDiagnostic. A failure on one printer is stored in that printer's ProviderErrors and
 * RawProviders, and the printer is still returned with only its name. A failure while listing the
 * printers is not caught here.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Linq;

namespace WindowsPrinterDiagnostic;

internal static class SpoolerProvider
{
    public static List<PrinterDiagnostic> Collect()
    {
        var printers = new List<PrinterDiagnostic>();
        foreach (var name in EnumLocalPrinterNames())
        {
            var diag = new PrinterDiagnostic { Name = name };
            try
            {
                // The handle is disposed at the end of each iteration, including when
                // GetPrinterInfo2 throws.
                using var handle = NativePrinterHandle.Open(name);
                var info = NativeMethods.GetPrinterInfo2(handle);
                // Replaces the enumerated name with the name the spooler reports for the opened
                // printer.
                diag.Name = info.pPrinterName;
                diag.PortName = info.pPortName;
                diag.DriverName = info.pDriverName;
                diag.Location = info.pLocation;
                diag.Comment = info.pComment;
                diag.SpoolerAttributes.Add("Attributes", info.Attributes);
                diag.SpoolerAttributes.Add("Status", info.Status);
                diag.SpoolerAttributes.Add("Priority", info.Priority);
                diag.SpoolerAttributes.Add("DefaultPriority", info.DefaultPriority);
                diag.SpoolerAttributes.Add("StartTime", info.StartTime);
                diag.SpoolerAttributes.Add("UntilTime", info.UntilTime);
                diag.SpoolerAttributes.Add("Jobs", info.cJobs);
                diag.SpoolerAttributes.Add("AveragePpm", info.AveragePPM);
                // Both fields are still null on this fresh object, so they are always set here
                // from the status and attribute bit flags.
                diag.Offline ??= (info.Status & PrinterStatus.PRINTER_STATUS_OFFLINE) != 0;
                diag.Shared ??= (info.Attributes & PrinterAttributes.PRINTER_ATTRIBUTE_SHARED) != 0;
                diag.RawProviders["Windows Print Spooler GetPrinter Level 2"] = new Dictionary<string, object?>
                {
                    ["ServerName"] = info.pServerName,
                    ["PrinterName"] = info.pPrinterName,
                    ["ShareName"] = info.pShareName,
                    ["PortName"] = info.pPortName,
                    ["DriverName"] = info.pDriverName,
                    ["Comment"] = info.pComment,
                    ["Location"] = info.pLocation,
                    ["SepFile"] = info.pSepFile,
                    ["PrintProcessor"] = info.pPrintProcessor,
                    ["Datatype"] = info.pDatatype,
                    ["Parameters"] = info.pParameters,
                    ["Attributes"] = info.Attributes,
                    ["Status"] = info.Status,
                    ["Jobs"] = info.cJobs,
                    ["AveragePpm"] = info.AveragePPM
                };
            }
            catch (Exception ex)
            {
                diag.ProviderErrors["Windows Print Spooler"] = ExceptionInfo.From(ex);
                LogProviderError(diag, "Windows Print Spooler", ex);
            }

            printers.Add(diag);
        }

        return printers;
    }

    private static List<string> EnumLocalPrinterNames()
    {
        const uint flags = NativeMethods.PRINTER_ENUM_LOCAL | NativeMethods.PRINTER_ENUM_CONNECTIONS;
        // The first call passes no buffer only to learn the required byte count in needed. The
        // return value is ignored because this call is expected to report an insufficient buffer.
        // A count of zero means there are no printers.
        NativeMethods.EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0)
            return new List<string>();

        // The checked cast throws OverflowException instead of allocating a wrapped-around size
        // when needed exceeds int.MaxValue.
        var buffer = Marshal.AllocHGlobal(checked((int)needed));
        try
        {
            // The same flags and level are passed again so the layout matches the size measured
            // above.
            if (!NativeMethods.EnumPrinters(flags, null, 2, buffer, needed, out _, out var returned))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            var names = new List<string>();
            var current = buffer;
            // The buffer begins with returned PRINTER_INFO_2 structs laid out back to back, so the
            // pointer moves forward by the struct size on each pass.
            var size = Marshal.SizeOf<NativeMethods.PRINTER_INFO_2>();
            for (var i = 0; i < returned; i++)
            {
                // PtrToStructure copies the string fields into managed strings, so the names stay
                // valid after the buffer is freed.
                var info = Marshal.PtrToStructure<NativeMethods.PRINTER_INFO_2>(current);
                if (!string.IsNullOrWhiteSpace(info.pPrinterName))
                    names.Add(info.pPrinterName!);
                current += size;
            }

            // Names that differ only in letter case are reduced to the first one seen.
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Adds a short "&lt;provider&gt; Error" entry to RawProviders next to the full ExceptionInfo
    /// kept in ProviderErrors.
    /// </summary>
    private static void LogProviderError(PrinterDiagnostic printer, string provider, Exception ex)
    {
        printer.RawProviders[$"{provider} Error"] = new Dictionary<string, object?>
        {
            ["message"] = ex.Message,
            ["type"] = ex.GetType().FullName
        };
    }
}
