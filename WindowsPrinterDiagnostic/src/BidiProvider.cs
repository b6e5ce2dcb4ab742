/*
 * Reads bidirectional and driver-reported data for each print queue into one flat dictionary keyed
 * by backslash paths. It first calls GetPrinterDataEx for a fixed grid of driver-data keys and
 * value names, then adds the queue's registry subtree. That dictionary is stored on the printer as
 * raw evidence and then mined. Identity fields are filled only when still null. Counter and
 * consumable entries are added from known value names first, then from any key whose text looks
 * like a counter or supply. Per-value failures are stored as Status/Message dictionaries, which
 * the lookup helpers skip.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;

namespace WindowsPrinterDiagnostic;

internal static class BidiProvider
{
    /// <summary>
    /// Subkeys probed with every value name below; a value found under several of them is stored
    /// once per path, e.g. PrinterDriverData\Bidi\SerialNumber.
    /// </summary>
    private static readonly string[] DriverDataKeys =
    {
        "PrinterDriverData",
        @"PrinterDriverData\Bidi",
        @"PrinterDriverData\Status",
        @"PrinterDriverData\Consumables",
        @"PrinterDriverData\Supplies",
        @"PrinterDriverData\Counters",
        @"PrinterDriverData\Configuration",
    };

    /// <summary>
    /// ApplyIdentityFields reads only the serial, manufacturer and model names here; the firmware,
    /// code and version names end up only in the raw dictionary.
    /// </summary>
    private static readonly string[] IdentityValues =
    {
        "PrinterModel",
        "Model",
        "DeviceModel",
        "Manufacturer",
        "Mfg",
        "Vendor",
        "SerialNumber",
        "DeviceSerialNumber",
        "EngineSerialNumber",
        "FirmwareVersion",
        "Firmware",
        "FirmwareFull",
        "EngineFirmware",
        "BaseCode",
        "SoftwareVersion",
        "ProductCode",
    };

    /// <summary>
    /// Names tried first, in this order, when building counters; a numeric value found for one is
    /// added under this exact name, so the later key-pattern pass skips it.
    /// </summary>
    private static readonly string[] CounterValues =
    {
        "PageCount",
        "TotalPageCount",
        "TotalPages",
        "LifeCount",
        "LifePageCount",
        "PrinterLifeCount",
        "MarkerLifeCount",
        "MonoPageCount",
        "BlackPageCount",
        "ColorPageCount",
        "DuplexPageCount",
        "CopyCount",
        "ScanCount",
    };

    /// <summary>
    /// Same role for consumables; values are kept as the driver reports them, with no scaling.
    /// </summary>
    private static readonly string[] ConsumableValues =
    {
        "TonerLevel",
        "BlackTonerLevel",
        "TonerBlackLevel",
        "BlackCartridgeLevel",
        "CartridgeBlackLevel",
        "CyanTonerLevel",
        "MagentaTonerLevel",
        "YellowTonerLevel",
        "PhotoconductorLevel",
        "ImagingUnitLevel",
        "ImageUnitLevel",
        "MaintenanceKitLevel",
        "FuserLevel",
        "TransferKitLevel",
        "WasteTonerLevel",
        "SuppliesLevel",
        "SupplyLevel",
    };

    /// <summary>
    /// Status names are only collected into the raw dictionary; no method here interprets them.
    /// </summary>
    private static readonly string[] StatusValues =
    {
        "DeviceStatus",
        "PrinterStatus",
        "DetectedErrorState",
        "SuppliesStatus",
        "TonerStatus",
        "CoverStatus",
        "PaperStatus",
    };

    public static void Enrich(IEnumerable<PrinterDiagnostic> printers)
    {
        foreach (var printer in printers)
        {
            // Unnamed queues are skipped because both the native handle and the registry path are
            // built from the name.
            if (string.IsNullOrWhiteSpace(printer.Name))
                continue;
            try
            {
                // Opened once per printer and disposed when the try block ends, after every probe
                // below has used it.
                using var handle = NativePrinterHandle.Open(printer.Name);
                var raw = new Dictionary<string, object?>();
                // 7 keys times 56 value names (3 Bidi settings, 16 identity, 13 counter, 17
                // consumable, 7 status) gives 392 GetPrinterDataEx calls per printer, each leaving
                // a raw entry whether it succeeds or fails.
                foreach (var key in DriverDataKeys)
                {
                    TryGetPrinterDataEx(handle, key, "BidiQueryFile", raw);
                    TryGetPrinterDataEx(handle, key, "BidiResponseFile", raw);
                    TryGetPrinterDataEx(handle, key, "EnableBIDI", raw);
                    foreach (var valueName in IdentityValues)
                    {
                        TryGetPrinterDataEx(handle, key, valueName, raw);
                    }
                    foreach (var valueName in CounterValues)
                    {
                        TryGetPrinterDataEx(handle, key, valueName, raw);
                    }
                    foreach (var valueName in ConsumableValues)
                    {
                        TryGetPrinterDataEx(handle, key, valueName, raw);
                    }
                    foreach (var valueName in StatusValues)
                    {
                        TryGetPrinterDataEx(handle, key, valueName, raw);
                    }
                }

                // Registry values land in the same dictionary under Registry\ prefixes, so the
                // lookups below see native and registry data together.
                ReadRegistryDriverData(printer.Name, raw);
                // Stored before the helpers below run, so if one of them throws, the raw data
                // stays on the printer next to the recorded error.
                printer.RawProviders["Bidirectional driver data"] = raw;
                // These run only after all collection because each one searches the whole
                // dictionary.
                ApplyIdentityFields(printer, raw);
                AddCounterValues(printer, raw);
                AddConsumableValues(printer, raw);
            }
            catch (Exception ex)
            {
                // Any exception, including failure to open the queue, marks only this printer; the
                // loop goes on with the next.
                printer.ProviderErrors["Bidirectional driver data"] = ExceptionInfo.From(ex);
            }
        }
    }

    /// <summary>
    /// Two-call size query: the first call passes no buffer to learn the size, the second reads the
    /// data. Each outcome writes a raw entry under key\valueName: an error dictionary, null for
    /// empty data, or the decoded value.
    /// </summary>
    private static void TryGetPrinterDataEx(
        SafeHandle handle,
        string key,
        string valueName,
        Dictionary<string, object?> raw
    )
    {
        uint type;
        int needed;
        var status = NativeMethods.GetPrinterDataEx(
            handle,
            key,
            valueName,
            out type,
            null,
            0,
            out needed
        );
        // ERROR_MORE_DATA is the expected reply to a zero-length buffer when data exists; any
        // other failure, such as a missing value, becomes a Status/Message entry that
        // IsUsableDriverValue later rejects.
        if (status != NativeMethods.ERROR_MORE_DATA && status != NativeMethods.ERROR_SUCCESS)
        {
            raw[key + "\\" + valueName] = new Dictionary<string, object?>
            {
                ["Status"] = status,
                ["Message"] = new Win32Exception((int)status).Message,
            };
            return;
        }
        // A value that exists but holds no bytes is stored as null and not read again.
        if (needed == 0)
        {
            raw[key + "\\" + valueName] = null;
            return;
        }
        var buffer = new byte[needed];
        // Second call with a buffer of exactly the reported size; a non-success result is recorded
        // the same way as the first.
        status = NativeMethods.GetPrinterDataEx(
            handle,
            key,
            valueName,
            out type,
            buffer,
            buffer.Length,
            out needed
        );
        if (status != NativeMethods.ERROR_SUCCESS)
        {
            raw[key + "\\" + valueName] = new Dictionary<string, object?>
            {
                ["Status"] = status,
                ["Message"] = new Win32Exception((int)status).Message,
            };
            return;
        }
        var decoded = DecodePrinterData(type, buffer);
        raw[key + "\\" + valueName] = decoded;
        // The bare name keeps only the first decoded copy; e.g. SerialNumber found both directly
        // under PrinterDriverData and under its Bidi subkey keeps the PrinterDriverData one, since
        // that key is probed first.
        raw.TryAdd(valueName, decoded);
    }

    private static void ReadRegistryDriverData(string printerName, Dictionary<string, object?> raw)
    {
        // If the queue has no key under this path, a not-found entry is recorded instead of
        // throwing.
        var queuePath = @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printerName;
        using var queueKey = Registry.LocalMachine.OpenSubKey(queuePath);
        if (queueKey is null)
        {
            raw[@"Registry\PrinterQueue"] = new Dictionary<string, object?>
            {
                ["Status"] = "not-found",
                ["Message"] = queuePath,
            };
            return;
        }
        // Top-level queue values are copied flat; only the two named subkeys below are walked
        // recursively.
        foreach (var name in queueKey.GetValueNames())
        {
            raw[@"Registry\PrinterQueue\" + name] = NormalizeRegistryValue(queueKey.GetValue(name));
        }
        ReadRegistrySubKey(
            queueKey,
            "PrinterDriverData",
            raw,
            @"Registry\PrinterDriverData",
            0
        );
        ReadRegistrySubKey(queueKey, "DsSpooler", raw, @"Registry\DsSpooler", 0);
    }

    private static void ReadRegistrySubKey(
        RegistryKey root,
        string subKeyName,
        Dictionary<string, object?> raw,
        string rawPrefix,
        int depth
    )
    {
        // The first call uses depth 0, so depths 0 to 6 are read, seven nested levels in all;
        // deeper subkeys are ignored.
        if (depth > 6)
            return;
        using var key = root.OpenSubKey(subKeyName);
        if (key is null)
            return;
        foreach (var name in key.GetValueNames())
        {
            raw[rawPrefix + "\\" + name] = NormalizeRegistryValue(key.GetValue(name));
        }
        foreach (var child in key.GetSubKeyNames())
        {
            // Each level extends the prefix, so a value in a child key appears as
            // Registry\PrinterDriverData\Child\Name.
            ReadRegistrySubKey(key, child, raw, rawPrefix + "\\" + child, depth + 1);
        }
    }

    /// <summary>
    /// Multi-string values stay arrays, binary values become hex text and all other types pass
    /// through unchanged.
    /// </summary>
    private static object? NormalizeRegistryValue(object? value) =>
        value switch
        {
            string[] values => values,
            byte[] bytes => Convert.ToHexString(bytes),
            _ => value,
        };

    private static void ApplyIdentityFields(
        PrinterDiagnostic printer,
        Dictionary<string, object?> raw
    )
    {
        // ??= keeps values set earlier; names are tried in the listed order and the first
        // non-blank trimmed string wins.
        printer.SerialNumber ??= FindStringValue(
            raw,
            "SerialNumber",
            "DeviceSerialNumber",
            "EngineSerialNumber"
        );
        printer.Manufacturer ??= FindStringValue(
            raw,
            "Manufacturer",
            "Mfg",
            "Vendor"
        );
        printer.Model ??= FindStringValue(
            raw,
            "PrinterModel",
            "DeviceModel",
            "Model"
        );
    }

    private static void AddCounterValues(PrinterDiagnostic printer, Dictionary<string, object?> raw)
    {
        // A known name is added only if its value is usable, looks numeric and no counter already
        // has that name, compared case-insensitively.
        foreach (var valueName in CounterValues)
        {
            var value = FindUsableValue(raw, valueName);
            if (
                value is not null
                && IsNumericLike(value)
                && !printer.Counters.Any(item =>
                    string.Equals(item.Name, valueName, StringComparison.OrdinalIgnoreCase)
                )
            )
            {
                printer.Counters.Add(
                    new CounterValue
                    {
                        Name = valueName,
                        Value = value,
                        Source = "Bidirectional driver data",
                    }
                );
            }
        }

        // Second pass over every raw key, e.g. Registry\PrinterDriverData\Counters\TotalPageCount,
        // added as TotalPageCount unless the first pass already did.
        foreach (var (key, value) in raw)
        {
            if (!IsLikelyCounterKey(key) || !IsUsableDriverValue(value) || !IsNumericLike(value))
                continue;
            // Splitting keeps empty parts and LastOrDefault picks the last non-blank one; the
            // whole key is used only when every segment is blank.
            var name = key.Split('\\', StringSplitOptions.None).LastOrDefault(part => !string.IsNullOrWhiteSpace(part)) ?? key;
            if (!printer.Counters.Any(counter =>
                    string.Equals(counter.Name, name, StringComparison.OrdinalIgnoreCase)
                ))
            {
                printer.Counters.Add(
                    new CounterValue
                    {
                        Name = name,
                        Value = value,
                        Source = "Bidirectional driver data",
                    }
                );
            }
        }
    }

    private static void AddConsumableValues(
        PrinterDiagnostic printer,
        Dictionary<string, object?> raw
    )
    {
        foreach (var valueName in ConsumableValues)
        {
            var value = FindUsableValue(raw, valueName);
            if (
                value is not null
                && IsNumericLike(value)
                && !printer.Consumables.Any(item =>
                    string.Equals(item.Name, valueName, StringComparison.OrdinalIgnoreCase)
                )
            )
            {
                printer.Consumables.Add(
                    new ConsumableValue
                    {
                        Name = valueName,
                        Value = value,
                        Unit = "percent-or-driver-specific",
                        Source = "Bidirectional driver data",
                    }
                );
            }
        }

        foreach (var (key, value) in raw)
        {
            // The test runs on the whole path, so a value under a subkey with a matching word
            // counts too; Supplies does not contain supply, so such keys rely on the named first
            // pass.
            if (!IsLikelyConsumableKey(key) || !IsUsableDriverValue(value) || !IsNumericLike(value))
                continue;
            var name = key.Split('\\', StringSplitOptions.None).LastOrDefault(part => !string.IsNullOrWhiteSpace(part)) ?? key;
            if (!printer.Consumables.Any(consumable =>
                    string.Equals(consumable.Name, name, StringComparison.OrdinalIgnoreCase)
                ))
            {
                printer.Consumables.Add(
                    new ConsumableValue
                    {
                        Name = name,
                        Value = value,
                        Unit = "percent-or-driver-specific",
                        Source = "Bidirectional driver data",
                    }
                );
            }
        }
    }

    private static string? FindStringValue(Dictionary<string, object?> raw, params string[] names)
    {
        foreach (var name in names)
        {
            // Convert.ToString turns numeric values into text; a value blank after trimming moves
            // on to the next name.
            var value = Convert.ToString(FindUsableValue(raw, name))?.Trim();
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }
        return null;
    }

    private static object? FindUsableValue(Dictionary<string, object?> raw, string valueName)
    {
        foreach (var item in raw)
        {
            // The backslash keeps Model from matching ...\PrinterModel; the first usable match in
            // enumeration order is returned, and error or blank entries are passed over.
            if (
                item.Key.EndsWith(@"\" + valueName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.Key, valueName, StringComparison.OrdinalIgnoreCase)
            )
            {
                if (IsUsableDriverValue(item.Value))
                    return item.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// A key must contain a subject word (page, life, marker or contador) and also a count word.
    /// "jobcount" and per-minute speeds are excluded explicitly. A key with "life" in it satisfies
    /// both tests at once.
    /// </summary>
    private static bool IsLikelyCounterKey(string key)
    {
        // Tests run on the whole path, e.g. PrinterDriverData\Counters\TotalPageCount passes,
        // while PrinterDriverData\Counters\CopyCount fails for lack of a subject word and is found
        // only through CounterValues.
        var lower = key.ToLowerInvariant();
        if (lower.Contains("jobcount") || lower.Contains("perminute"))
            return false;
        return (
                lower.Contains("page")
                || lower.Contains("life")
                || lower.Contains("marker")
                || lower.Contains("contador")
            )
            && (
                lower.Contains("count")
                || lower.Contains("total")
                || lower.Contains("pages")
                || lower.Contains("life")
            );
    }

    private static bool IsLikelyConsumableKey(string key)
    {
        var lower = key.ToLowerInvariant();
        return lower.Contains("toner")
            || lower.Contains("cartridge")
            || lower.Contains("photoconductor")
            || lower.Contains("imaging")
            || lower.Contains("fuser")
            || lower.Contains("maintenance")
            || lower.Contains("supply");
    }

    private static bool IsNumericLike(object? value)
    {
        // Boxed numbers from registry reads or decoding count directly; anything else is judged by
        // its string form.
        if (value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal)
        {
            return true;
        }

        // Commas become dots before an invariant-culture parse, so "45,5" parses as 45.5; a string
        // array's text form does not parse and is rejected.
        return double.TryParse(
            Convert.ToString(value)?.Replace(",", "."),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out _
        );
    }

    /// <summary>
    /// REG_SZ and REG_EXPAND_SZ are UTF-16 strings, trimmed of trailing nulls. REG_DWORD is a
    /// 32-bit unsigned integer when at least 4 bytes are present, and REG_QWORD a 64-bit one when
    /// at least 8 are. REG_MULTI_SZ is split into strings at null characters. Any other type
    /// becomes hex text.
    /// </summary>
    private static object DecodePrinterData(uint type, byte[] buffer) =>
        type switch
        {
            NativeMethods.REG_SZ or NativeMethods.REG_EXPAND_SZ => System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0'),
            NativeMethods.REG_DWORD when buffer.Length >= 4 => BitConverter.ToUInt32(buffer, 0),
            NativeMethods.REG_QWORD when buffer.Length >= 8 => BitConverter.ToUInt64(buffer, 0),
            NativeMethods.REG_MULTI_SZ => System.Text.Encoding.Unicode.GetString(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries),
            _ => Convert.ToHexString(buffer),
        };

    private static bool IsUsableDriverValue(object? value)
    {
        if (value is null)
            return false;
        // Error entries from TryGetPrinterDataEx and ReadRegistryDriverData carry a Status key and
        // never count as data.
        if (value is Dictionary<string, object?> dict && dict.ContainsKey("Status"))
            return false;
        if (value is string text)
            return !string.IsNullOrWhiteSpace(text);
        // Everything else, including numeric zero and arrays, is usable.
        return true;
    }
}
