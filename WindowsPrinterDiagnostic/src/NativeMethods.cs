/*
 * Declares the winspool.drv entry points and constants used to enumerate and open printers, read
 * their configuration and read their driver data. GetPrinterInfo2 follows the two-call GetPrinter
 * pattern: ask for the byte size, allocate that much unmanaged memory, fill it, then marshal it
 * into PRINTER_INFO_2 before freeing it. GetPrinterDataEx returns its status code directly, to be
 * compared with ERROR_SUCCESS or ERROR_MORE_DATA, and reports the value's type as one of the REG_
 * codes.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WindowsPrinterDiagnostic;

internal static class NativeMethods
{
    public const uint PRINTER_ENUM_LOCAL = 0x00000002;
    public const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;

    public const uint ERROR_SUCCESS = 0;
    public const uint ERROR_MORE_DATA = 234;

    public const uint REG_SZ = 1;
    public const uint REG_EXPAND_SZ = 2;
    public const uint REG_DWORD = 4;
    public const uint REG_MULTI_SZ = 7;
    public const uint REG_QWORD = 11;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool OpenPrinter(string pPrinterName, out NativePrinterHandle phPrinter, nint pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool EnumPrinters(uint flags, string? name, uint level, nint printerEnum, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(SafeHandle hPrinter, uint dwLevel, nint pPrinter, uint cbBuf, out uint pcbNeeded);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetPrinterDataEx(SafeHandle hPrinter, string? pKeyName, string pValueName, out uint pType, byte[]? pData, int nSize, out int pcbNeeded);

    public static PRINTER_INFO_2 GetPrinterInfo2(SafeHandle handle)
    {
        // The first call passes no buffer, so it fails and only reports the size needed. Its
        // return value is ignored, and a zero size is treated as the real failure.
        GetPrinter(handle, 2, IntPtr.Zero, 0, out var needed);
        if (needed == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());

        // checked throws OverflowException rather than wrapping if the size exceeds the int range.
        var buffer = Marshal.AllocHGlobal(checked((int)needed));
        try
        {
            if (!GetPrinter(handle, 2, buffer, needed, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // The string fields are copied into managed strings here, so they survive the free in
            // finally. pDevMode and pSecurityDescriptor still point into the freed buffer.
            return Marshal.PtrToStructure<PRINTER_INFO_2>(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Field order and types mirror the native structure. Reordering or retyping any field would
    /// shift every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PRINTER_INFO_2
    {
        public string? pServerName;
        public string? pPrinterName;
        public string? pShareName;
        public string? pPortName;
        public string? pDriverName;
        public string? pComment;
        public string? pLocation;
        public nint pDevMode;
        public string? pSepFile;
        public string? pPrintProcessor;
        public string? pDatatype;
        public string? pParameters;
        public nint pSecurityDescriptor;
        public PrinterAttributes Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public PrinterStatus Status;
        public uint cJobs;
        public uint AveragePPM;
    }
}

/// <summary>
/// PRINTER_INFO_2.Status bits (winspool.h) that the providers test.
/// </summary>
[Flags]
internal enum PrinterStatus : uint
{
    PRINTER_STATUS_OFFLINE = 0x00000080
}

/// <summary>
/// PRINTER_INFO_2.Attributes bits (winspool.h) that the providers test.
/// </summary>
[Flags]
internal enum PrinterAttributes : uint
{
    PRINTER_ATTRIBUTE_SHARED = 0x00000008
}
