/*
 * Loads a native firmware-utility DLL from a given directory, calls its exports by name to ask one
 * printer for its firmware level, and prints the outcome to standard output as KEY=value lines.
 * Main checks the five arguments, points the current and DLL search directories at the given
 * directory, and loads the library. It then calls the optional initialize export, the optional
 * online check and the required firmware query, in that order. The finally block releases the
 * utility, frees the output buffer and unloads the library on every exit after a successful load.
 * Each failure point has its own exit code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static class Program
{
    /// <summary>
    /// Size in bytes of the unmanaged buffer that the firmware query writes its text into.
    /// </summary>
    private const int OutputCapacity = 4096;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string lpPathName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string lpFileName);

    /// <summary>
    /// Export names are byte strings, so the name is marshaled as ANSI.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(IntPtr hModule);

    /// <summary>
    /// All delegates use Cdecl, and their strings are marshaled as null-terminated ANSI char
    /// pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private delegate int InitializeFirmwareUtilityDelegate(
        [MarshalAs(UnmanagedType.LPStr)] string applicationName);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ReleaseFirmwareUtilityDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private delegate int CheckPrinterOnlineDelegate(
        [MarshalAs(UnmanagedType.LPStr)] string printerFriendlyName,
        [MarshalAs(UnmanagedType.LPStr)] string printerDriverName,
        [MarshalAs(UnmanagedType.LPStr)] string portName,
        [MarshalAs(UnmanagedType.LPStr)] string vendorPrefix);

    /// <summary>
    /// The last parameter is a raw pointer to the zeroed buffer that this program allocates and
    /// frees itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private delegate int GetFirmwareLevelDelegate(
        [MarshalAs(UnmanagedType.LPStr)] string printerFriendlyName,
        [MarshalAs(UnmanagedType.LPStr)] string printerDriverName,
        [MarshalAs(UnmanagedType.LPStr)] string portName,
        [MarshalAs(UnmanagedType.LPStr)] string vendorPrefix,
        IntPtr firmwareOutput);

    [STAThread]
    private static int Main(string[] args)
    {
        // Argument order is directory, then printer name, driver name, port name and vendor
        // prefix; indexes 1 to 4 are passed to the native calls unchanged.
        if (args.Length != 5)
        {
            Console.Error.WriteLine(
                "Usage: LexmarkFirmwareBridge " +
                "<dashboard-directory> <printer-name> <driver-name> <port-name> <vendor-prefix>");
            return 2;
        }

        string dashboardDirectory = args[0];
        string firmwareUtilityPath = Path.Combine(dashboardDirectory, "fwutil.dll");

        if (!File.Exists(firmwareUtilityPath))
        {
            Console.Error.WriteLine("FWUTIL_NOT_FOUND=" + firmwareUtilityPath);
            return 3;
        }

        // Both the working directory and the DLL search directory point at the given directory, so
        // libraries that the DLL depends on can be found there when it loads.
        Directory.SetCurrentDirectory(dashboardDirectory);

        if (!SetDllDirectory(dashboardDirectory))
        {
            Console.Error.WriteLine(
                "SET_DLL_DIRECTORY_ERROR=" +
                Marshal.GetLastWin32Error());
            return 4;
        }

        IntPtr firmwareLibrary = LoadLibrary(firmwareUtilityPath);

        if (firmwareLibrary == IntPtr.Zero)
        {
            Console.Error.WriteLine(
                "LOAD_LIBRARY_ERROR=" +
                Marshal.GetLastWin32Error());
            return 5;
        }

        IntPtr firmwareOutput = IntPtr.Zero;
        ReleaseFirmwareUtilityDelegate release = null;
        bool firmwareUtilityInitialized = false;

        try
        {
            // Only this export is required; a missing initialize, release or online-check export
            // just skips that step.
            IntPtr getFirmwareLevelProcedure = GetProcAddress(
                firmwareLibrary,
                "GetFWLevel");

            if (getFirmwareLevelProcedure == IntPtr.Zero)
            {
                Console.Error.WriteLine(
                    "GET_PROC_ADDRESS_ERROR=" +
                    Marshal.GetLastWin32Error());
                return 6;
            }

            IntPtr initializeProcedure = GetProcAddress(
                firmwareLibrary,
                "InitializeFWUtil");

            IntPtr releaseProcedure = GetProcAddress(
                firmwareLibrary,
                "ReleaseFWUtil");

            if (initializeProcedure != IntPtr.Zero)
            {
                var initializeFirmwareUtility =
                    (InitializeFirmwareUtilityDelegate)
                    Marshal.GetDelegateForFunctionPointer(
                        initializeProcedure,
                        typeof(InitializeFirmwareUtilityDelegate));

                // The application name passed here is a fixed string, not one of the arguments.
                int initializeResult = initializeFirmwareUtility(
                    "ObrelinPrinterCollector");

                // A nonzero return counts as initialized, and only then does the finally block
                // call release.
                firmwareUtilityInitialized = initializeResult != 0;

                Console.WriteLine(
                    "INIT_RESULT=" +
                    initializeResult);
            }

            if (releaseProcedure != IntPtr.Zero)
            {
                release = (ReleaseFirmwareUtilityDelegate)
                    Marshal.GetDelegateForFunctionPointer(
                        releaseProcedure,
                        typeof(ReleaseFirmwareUtilityDelegate));
            }

            IntPtr checkProcedure = GetProcAddress(
                firmwareLibrary,
                "CheckPrinterOnline");

            // When this export exists and returns 0, the program exits with 11 before any firmware
            // query is made.
            if (checkProcedure != IntPtr.Zero)
            {
                var checkPrinterOnline = (CheckPrinterOnlineDelegate)
                    Marshal.GetDelegateForFunctionPointer(
                        checkProcedure,
                        typeof(CheckPrinterOnlineDelegate));

                int onlineResult = checkPrinterOnline(
                    args[1],
                    args[2],
                    args[3],
                    args[4]);

                Console.WriteLine("ONLINE_RESULT=" + onlineResult);

                if (onlineResult == 0)
                {
                    return 11;
                }
            }

            firmwareOutput = Marshal.AllocHGlobal(OutputCapacity);

            // Zero-filling all 4096 bytes ensures the buffer holds a terminator, so it reads as an
            // empty string if the query writes nothing.
            for (int offset = 0; offset < OutputCapacity; offset++)
            {
                Marshal.WriteByte(firmwareOutput, offset, 0);
            }

            var getFirmwareLevel = (GetFirmwareLevelDelegate)
                Marshal.GetDelegateForFunctionPointer(
                    getFirmwareLevelProcedure,
                    typeof(GetFirmwareLevelDelegate));

            int result = getFirmwareLevel(
                args[1],
                args[2],
                args[3],
                args[4],
                firmwareOutput);

            // Reads bytes up to the first zero byte as ANSI text.
            string firmware =
                Marshal.PtrToStringAnsi(firmwareOutput) ?? "";

            Console.WriteLine("RESULT=" + result);
            Console.WriteLine("PREFIX=" + args[4]);
            // Base64 of the UTF-8 bytes keeps the value on one line even if the firmware text
            // holds newlines or equals signs.
            Console.WriteLine(
                "FIRMWARE_BASE64=" +
                Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(firmware)));

            // Success needs both a zero return and visible text; for example, result 0 with
            // firmware "   " still exits with 10.
            return result == 0 && !string.IsNullOrWhiteSpace(firmware)
                ? 0
                : 10;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("FWUTIL_EXCEPTION=" + exception);
            return 1;
        }
        finally
        {
            // Release runs before FreeLibrary because the delegate points into the loaded module.
            if (firmwareUtilityInitialized && release != null)
            {
                // Catching here keeps a failing release from replacing the exit code already
                // chosen by the try or catch block.
                try
                {
                    Console.WriteLine(
                        "RELEASE_RESULT=" +
                        release());
                }
                catch
                {
                }
            }

            // The buffer is still zero if an earlier step returned before allocating it.
            if (firmwareOutput != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(firmwareOutput);
            }

            FreeLibrary(firmwareLibrary);
            SetDllDirectory("");
        }
    }
}
