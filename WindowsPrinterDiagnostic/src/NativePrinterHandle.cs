/*
 * Wraps an OpenPrinter handle in a SafeHandle so ClosePrinter runs once, on dispose or
 * finalization. Open throws Win32Exception on failure, and both zero and -1 count as invalid
 * handles.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WindowsPrinterDiagnostic;

internal sealed class NativePrinterHandle : SafeHandle
{
    private NativePrinterHandle()
        : base(IntPtr.Zero, ownsHandle: true)
    {
    }

    public override bool IsInvalid => handle == IntPtr.Zero || handle == new IntPtr(-1);

    public static NativePrinterHandle Open(string printerName)
    {
        if (!NativeMethods.OpenPrinter(printerName, out var handle, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        return handle;
    }

    protected override bool ReleaseHandle()
        => NativeMethods.ClosePrinter(handle);
}
