/*
 * Fills in firmware for USB printers whose name, driver, model or manufacturer mentions the vendor
 * and that have no full firmware yet, by running an external helper executable against the
 * vendor's installed firmware library. For each printer it locates the library folder, picks a
 * helper matching the library's PE architecture, builds up to six name/driver/prefix combinations
 * and runs them in order until one prints a base64 firmware line that decodes to a plausible
 * version. Every outcome, including missing components and each attempt's result, is stored under
 * one provider key in the printer's RawProviders, and the loop checks that key afterwards to tell
 * success from falling through.
 */
using System.Collections;
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WindowsPrinterDiagnostic;

internal static class LexmarkFirmwareProvider
{
    private const string ProviderName = "Lexmark official firmware utility";
    /// <summary>
    /// The budget is checked only before an attempt starts, so an attempt begun at 24 s can still
    /// run up to its own 8 s limit plus the 2 s stream wait in RunBridge.
    /// </summary>
    private static readonly TimeSpan TotalQueryBudget = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(8);

    private sealed record FirmwareAttempt(string FriendlyName, string DriverName, string VendorPrefix);

    public static void Enrich(IEnumerable<PrinterDiagnostic> printers)
    {
        foreach (var printer in printers.Where(IsSupportedPrinter))
        {
            // Printers that already have a full firmware value are left alone, so a value set
            // earlier is never overwritten.
            if (!string.IsNullOrWhiteSpace(printer.FirmwareFull)) continue;
            // This one dictionary collects the details for every outcome and is stored under
            // ProviderName on each exit path.
            var raw = new Dictionary<string, object?> { ["Transport"] = "Lexmark Dashboard fwutil.dll/GetFWLevel", ["SafetyPolicy"] = "OEM read-only firmware API; no print job, PJL or direct USBPRINT access", ["CollectedAt"] = DateTimeOffset.Now };
            try
            {
                var runtime = ResolveDashboardDirectory();
                if (runtime is null) { raw["Status"] = "lexmark-firmware-library-not-installed"; printer.RawProviders[ProviderName] = raw; continue; }
                var bridge = ResolveBridge(runtime);
                if (bridge is null) { raw["Status"] = "firmware-helper-not-installed"; printer.RawProviders[ProviderName] = raw; continue; }
                raw["RuntimeDirectory"] = runtime;
                var localName = Clean(printer.Name);
                var driverName = Clean(printer.DriverName);
                var portName = Clean(printer.PortName);
                // All three are required because the port is passed to the helper and also used to
                // build the qualified printer name.
                if (string.IsNullOrWhiteSpace(localName) || string.IsNullOrWhiteSpace(driverName) || string.IsNullOrWhiteSpace(portName))
                { raw["Status"] = "printer-identification-incomplete"; printer.RawProviders[ProviderName] = raw; continue; }
                var attempts = new List<Dictionary<string, object?>>();
                var candidates = BuildAttempts(localName, driverName, portName, ResolveVendorPrefixes());
                var clock = Stopwatch.StartNew();
                foreach (var candidate in candidates)
                {
                    // Remaining candidates are skipped once the budget is used up, and the run
                    // then falls through to the not-returned status.
                    if (clock.Elapsed >= TotalQueryBudget) break;
                    var result = RunBridge(bridge, AttemptTimeout, runtime, candidate.FriendlyName, candidate.DriverName, portName, candidate.VendorPrefix);
                    result["friendlyName"] = candidate.FriendlyName;
                    result["driverName"] = candidate.DriverName;
                    result["vendorPrefix"] = candidate.VendorPrefix;
                    attempts.Add(result);
                    // A timed-out run has no exitCode, so the -1 default on the next check also
                    // rejects it.
                    if (!string.Equals(Convert.ToString(result.GetValueOrDefault("status")), "completed", StringComparison.OrdinalIgnoreCase)) continue;
                    if (Convert.ToInt32(result.GetValueOrDefault("exitCode") ?? -1) != 0) continue;
                    // With multiline mode, only a line holding nothing but FIRMWARE_BASE64= and
                    // base64 characters counts; other helper output is ignored.
                    var match = Regex.Match(Convert.ToString(result.GetValueOrDefault("stdout")) ?? "", @"(?m)^FIRMWARE_BASE64=(?<value>[A-Za-z0-9+/=]+)\s*$");
                    if (!match.Success) continue;
                    string decoded;
                    try { decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups["value"].Value)); }
                    catch (FormatException) { continue; }
                    var value = ExtractFirmware(decoded); if (string.IsNullOrWhiteSpace(value)) continue;
                    printer.Firmware = value;
                    printer.FirmwareFull = value;
                    // The short form is the last dot-separated segment, e.g. "AB12.CD3.E45" gives
                    // "E45"; a value without dots is kept whole.
                    printer.FirmwareShort = value.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? value;
                    printer.FirmwareSource = ProviderName;
                    raw["Status"] = "collected"; raw["Value"] = value; raw["Attempts"] = attempts;
                    // Storing raw here is what the ContainsKey check after the loop treats as
                    // success.
                    printer.RawProviders[ProviderName] = raw; break;
                }
                if (!printer.RawProviders.ContainsKey(ProviderName)) { raw["Status"] = "not-returned-by-driver"; raw["Attempts"] = attempts; raw["DurationMs"] = clock.ElapsedMilliseconds; printer.RawProviders[ProviderName] = raw; }
            }
            catch (Exception ex)
            {
                // Failures such as an unreadable library header or a helper that cannot start end
                // up here, and the error is recorded in both RawProviders and ProviderErrors.
                raw["Status"] = "error"; raw["Error"] = ExceptionInfo.From(ex); printer.RawProviders[ProviderName] = raw;
                printer.ProviderErrors[ProviderName] = ExceptionInfo.From(ex);
            }
        }
    }

    private static IReadOnlyList<FirmwareAttempt> BuildAttempts(string printerName, string driverName, string portName, IReadOnlyList<string> vendorPrefixes)
    {
        // Removes one trailing XL, PS3 or XPS word, e.g. "Model X XL" becomes "Model X"; other
        // driver names are unchanged.
        var driverGeneration = Regex.Replace(driverName, @"\s+(?:XL|PS3|XPS)$", "", RegexOptions.IgnoreCase).Trim();
        // "Office" on port "USB001" becomes "Office on USB001", while a name already ending in "
        // on USB001" is kept as it is.
        var qualifiedLocalName = printerName.EndsWith(" on " + portName, StringComparison.OrdinalIgnoreCase)
            ? printerName
            : printerName + " on " + portName;

        var attempts = new List<FirmwareAttempt>();
        foreach (var prefix in vendorPrefixes)
        {
            // With one prefix and driver "Model X XL" this yields three candidates: qualified name
            // with "Model X", plain name with "Model X", then qualified name with the full driver
            // name.
            attempts.Add(new(qualifiedLocalName, driverGeneration, prefix));
            attempts.Add(new(printerName, driverGeneration, prefix));
            if (!driverName.Equals(driverGeneration, StringComparison.OrdinalIgnoreCase))
                attempts.Add(new(qualifiedLocalName, driverName, prefix));
        }
        // Distinct relies on record value equality, and Take(6) means that with two prefixes
        // giving three candidates each, any third prefix is never tried.
        return attempts.Distinct().Take(6).ToList();
    }

    private static IReadOnlyList<string> ResolveVendorPrefixes()
    {
        var result = new List<string>();
        // Both the native and the 32-bit registry views are searched, and prefixes are collected
        // in discovery order.
        foreach (var root in new[] { @"SOFTWARE\Lexmark\CustomInstall", @"SOFTWARE\WOW6432Node\Lexmark\CustomInstall" })
        {
            try
            {
                using var custom = Registry.LocalMachine.OpenSubKey(root);
                if (custom is null) continue;
                foreach (var productGeneration in custom.GetSubKeyNames())
                {
                    using var products = custom.OpenSubKey($@"{productGeneration}\OEMProduct");
                    if (products is null) continue;
                    foreach (var productKeyName in products.GetSubKeyNames())
                    {
                        using var product = products.OpenSubKey(productKeyName);
                        var prefix = Clean(Convert.ToString(product?.GetValue("OEMPrefix")));
                        if (!string.IsNullOrWhiteSpace(prefix) && !result.Contains(prefix, StringComparer.OrdinalIgnoreCase))
                            result.Add(prefix);
                    }
                }
            }
            catch
            {
            }
        }
        // "LM" is appended last unless already present, so prefixes from the registry are tried
        // first and the list is never empty.
        if (!result.Contains("LM", StringComparer.OrdinalIgnoreCase)) result.Add("LM");
        return result;
    }

    private static Dictionary<string, object?> RunBridge(string executable, TimeSpan timeout, params string[] arguments)
    {
        var result = new Dictionary<string, object?>
        {
            ["executable"] = executable,
            ["argumentsCount"] = arguments.Length
        };
        using var process = new Process { StartInfo = new ProcessStartInfo
        {
            FileName = executable,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        }};
        // ArgumentList passes each value as a separate argument, so spaces in printer or driver
        // names need no manual quoting.
        foreach (var argument in arguments) process.StartInfo.ArgumentList.Add(argument);
        process.Start();
        // Both streams are read before waiting so that the helper cannot stall on a full output
        // pipe while this method waits for it to exit.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            // A failed kill is ignored, and a timed-out result has no exitCode or stdout.
            try { process.Kill(entireProcessTree: true); } catch { }
            result["status"] = "timeout";
            return result;
        }
        // Reads that do not finish within 2 s after exit, or that fault, are reported as empty
        // strings.
        Task.WaitAll([stdoutTask, stderrTask], TimeSpan.FromSeconds(2));
        result["status"] = "completed";
        result["exitCode"] = process.ExitCode;
        result["stdout"] = stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result.Trim() : "";
        result["stderr"] = stderrTask.IsCompletedSuccessfully ? stderrTask.Result.Trim() : "";
        return result;
    }

    private static string? ResolveBridge(string dashboardDirectory)
    {
        var machine = ReadPeMachine(Path.Combine(dashboardDirectory, "fwutil.dll"));
        // Any machine value other than the two listed falls back to the x86 helper.
        var bridgeName = machine switch { 0x014c => "LexmarkFirmwareBridge-x86.exe", 0x8664 => "LexmarkFirmwareBridge-x64.exe", _ => "LexmarkFirmwareBridge-x86.exe" };
        var preferred = Path.Combine(AppContext.BaseDirectory, bridgeName);
        if (File.Exists(preferred)) return preferred;
        var fallback = Path.Combine(AppContext.BaseDirectory, "LexmarkFirmwareBridge.exe");
        // A generic helper name is used when the architecture-specific one is absent, and null
        // means no helper is installed.
        return File.Exists(fallback) ? fallback : null;
    }

    private static ushort ReadPeMachine(string fileName)
    {
        using var stream = File.OpenRead(fileName);
        using var reader = new BinaryReader(stream);
        // The 32-bit value at 0x3C gives the offset of the PE signature, and adding 4 skips that
        // signature to reach the machine field.
        stream.Position = 0x3C;
        var offset = reader.ReadInt32();
        stream.Position = offset + 4;
        return reader.ReadUInt16();
    }

    private static string? ResolveDashboardDirectory()
    {
        var x64 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Lexmark", "Dashboard");
        var x86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Lexmark", "Dashboard");
        var status = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Lexmark", "Status Center");
        var status86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Lexmark", "Status Center");
        var portable = Path.Combine(AppContext.BaseDirectory, "LexmarkOfficialRuntime");
        // The first folder containing fwutil.dll wins, checked in the order listed, with the
        // bundled folder next to the application tried last.
        return new[] { x64, x86, status, status86, portable }.FirstOrDefault(path => File.Exists(Path.Combine(path, "fwutil.dll")));
    }

    private static string? ExtractFirmware(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Prefers a dotted version pattern anywhere in the text, e.g. "ab12.cd3.e45-6" is returned
        // as "AB12.CD3.E45-6".
        var direct = Regex.Match(text, @"\b[A-Z]{2,4}\d{1,3}\.[A-Z0-9]{2,}\.[A-Z]\d+(?:-\d+)?\b", RegexOptions.IgnoreCase);
        if (direct.Success) return direct.Value.ToUpperInvariant();
        var cleaned = Clean(text);
        var upper = cleaned.ToUpperInvariant();
        // Otherwise the whole cleaned text is accepted only if it is 3 to 64 characters long and
        // contains a digit.
        if (upper.Length < 3 || upper.Length > 64 || !upper.Any(char.IsDigit)) return null;
        return upper;
    }
    /// <summary>
    /// Only USB printers qualify, matched by a case-insensitive search for the vendor name across
    /// the four joined fields.
    /// </summary>
    private static bool IsSupportedPrinter(PrinterDiagnostic printer) => printer.IsUsbPrinter && $"{printer.Name} {printer.DriverName} {printer.Model} {printer.Manufacturer}".Contains("Lexmark", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Null or whitespace-only input becomes an empty string, and embedded NUL characters are
    /// removed before trimming.
    /// </summary>
    private static string Clean(string? value) => string.IsNullOrWhiteSpace(value) ? "" : value.Replace("\0", "").Trim();
}
