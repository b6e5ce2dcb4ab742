using System.Runtime.InteropServices;

namespace WindowsPrinterDiagnostic;

/// <summary>
/// The bidi spooler COM interface (bidispl.h) up to the last method BidiXmlProvider calls; the
/// slot order must match the native vtable.
/// </summary>
[ComImport]
[Guid("0E8F51B8-8273-4906-8E7B-BE453FFD2E2B")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IBidiSpl2
{
    [PreserveSig]
    int BindDevice([MarshalAs(UnmanagedType.LPWStr)] string deviceName, uint access);

    [PreserveSig]
    int UnbindDevice();

    [PreserveSig]
    int SendRecvXMLString([MarshalAs(UnmanagedType.BStr)] string request, [MarshalAs(UnmanagedType.BStr)] out string? response);
}
