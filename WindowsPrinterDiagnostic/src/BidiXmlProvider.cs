/*
 * Reads printer identity, page counters and supply levels over the Windows bidirectional printing
 * COM interface and adds them to each PrinterDiagnostic. For each named printer, Enrich creates a
 * COM object from BidiSplClsid and binds it to the first device name and access mode that
 * BindDevice accepts. It then sends EnumSchema requests to collect schema paths, merges them with
 * a built-in list, and sends a Get request for each path that looks operational. Every request,
 * response, error and parsed value goes into one raw dictionary per printer. That dictionary is
 * stored in RawProviders and then scanned by key text to fill missing identity fields, counters
 * and consumable percentages. A failed request is recorded and skipped, while a failed activation
 * or bind ends that printer's attempt and lands in ProviderErrors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WindowsPrinterDiagnostic;

internal static class BidiXmlProvider
{
    private static readonly Guid BidiSplClsid = new("2A614240-A4C5-4c33-BD87-1BC709331639");
    /// <summary>
    /// Used as the xmlns of every Get request and of two of the three EnumSchema requests.
    /// </summary>
    private const string BidiNamespace = "http://schemas.microsoft.com/windows/2005/03/printing/bidi";

    /// <summary>
    /// Access modes are tried in this order for each device name: BIDI_ACCESS_USER, then
    /// BIDI_ACCESS_ADMINISTRATOR.
    /// </summary>
    private static readonly uint[] BidiAccessAttempts =
    [
        2u,
        1u,
    ];

    /// <summary>
    /// Added to the discovered set so these paths are still queried when enumeration returns
    /// nothing. They are also filtered by IsOperationalSchema like any discovered path.
    /// </summary>
    private static readonly string[] KnownReadOnlySchemas =
    [
        @"\Printer.DeviceInfo:Manufacturer",
        @"\Printer.DeviceInfo:Model",
        @"\Printer.DeviceInfo:ModelName",
        @"\Printer.DeviceInfo:SerialNumber",
        @"\Printer.DeviceInfo:FirmwareVersion",
        @"\Printer.DeviceInfo:Firmware",
        @"\Printer.Status:Status",
        @"\Printer.Status:PrinterStatus",
        @"\Printer.Marker:LifeCount",
        @"\Printer.Marker:PageCount",
        @"\Printer.Marker:MarkerLifeCount",
        @"\Printer.Counter:PageCount",
        @"\Printer.Counter:TotalPageCount",
        @"\Printer.Counter:LifeCount",
        @"\Printer.Supply:TonerLevel",
        @"\Printer.Supply:BlackTonerLevel",
        @"\Printer.Supplies:TonerLevel",
        @"\Printer.Supplies:BlackTonerLevel",
        @"\Printer.Consumables:TonerLevel",
        @"\Printer.Consumables:BlackTonerLevel",
        @"\Printer.Consumables:PhotoconductorLevel",
        @"\Printer.Consumables:ImagingUnitLevel",
        @"\Printer.Consumables:MaintenanceKitLevel",
        @"\Printer.Maintenance:MaintenanceKitLevel",
        @"\Printer.Maintenance:FuserLevel",
    ];

    /// <summary>
    /// Each printer gets its own COM object, bind, raw dictionary and error handling, so one
    /// printer's failure does not stop the rest. Printers with blank names are skipped and get no
    /// RawProviders entry.
    /// </summary>
    public static void Enrich(IEnumerable<PrinterDiagnostic> printers)
    {
        foreach (PrinterDiagnostic printer in printers)
        {
            if (string.IsNullOrWhiteSpace(printer.Name))
            {
                continue;
            }

            Dictionary<string, object?> raw = [];
            object? spl = null;
            try
            {
                // With throwOnError true, a missing class registration throws here and goes to the
                // catch below instead of passing a null type on.
                Type? type = Type.GetTypeFromCLSID(BidiSplClsid, throwOnError: true);
                spl = Activator.CreateInstance(type!);
                IBidiSpl2 bidi = (IBidiSpl2)spl!;
                BindDeviceWithFallback(bidi, printer, raw);

                try
                {
                    // The case-insensitive set folds together duplicate paths from the three
                    // enumeration replies and the built-in list.
                    HashSet<string> discovered = new(StringComparer.OrdinalIgnoreCase);
                    foreach (string request in EnumRequests())
                    {
                        // A failed request is logged by TrySendRecv and returns an empty string,
                        // which ExtractSchemas turns into no schemas, so the loop continues.
                        string response = TrySendRecv(bidi, request, raw, "EnumSchema");
                        foreach (string schema in ExtractSchemas(response))
                        {
                            discovered.Add(schema);
                        }
                    }

                    foreach (string schema in KnownReadOnlySchemas)
                    {
                        discovered.Add(schema);
                    }

                    // The cap allows at most 120 Get calls. Which paths survive the cap depends on
                    // the set's enumeration order.
                    List<string> queries = discovered
                        .Where(IsOperationalSchema)
                        .Take(120)
                        .ToList();
                    // This count is taken before the IsOperationalSchema filter and the cap, so it
                    // can exceed the number of queries.
                    raw["DiscoveredSchemaCount"] = discovered.Count;
                    raw["QueriedSchemas"] = queries;

                    foreach (string schema in queries)
                    {
                        string response = TrySendRecv(bidi, BuildGetRequest(schema), raw, "Get " + schema);
                        foreach (KeyValuePair<string, object?> kv in ExtractValues(response, schema))
                        {
                            // Keys from different responses can coincide, and a later value
                            // overwrites an earlier one.
                            raw[kv.Key] = kv.Value;
                        }
                    }
                }
                finally
                {
                    // Unbinding runs even if a query loop throws, and before the outer finally
                    // releases the COM object.
                    TryUnbind(bidi);
                }

                // The raw dictionary is stored before the derived fields are filled, because those
                // three steps only read from it.
                printer.RawProviders["Windows bidirectional XML"] = raw;
                ApplyIdentityFields(printer, raw);
                AddCounterValues(printer, raw);
                AddConsumableValues(printer, raw);
            }
            catch (Exception ex)
            {
                // Any exception that reaches here, including a bind failure, still leaves raw
                // stored with whatever bind attempts and exchanges were recorded before it.
                printer.ProviderErrors["Windows bidirectional XML"] = ExceptionInfo.From(ex);
                raw["Error"] = new Dictionary<string, object?>
                {
                    ["type"] = ex.GetType().FullName!,
                    ["message"] = ex.Message,
                    ["hresult"] = ex.HResult.ToString("X"),
                };
                printer.RawProviders["Windows bidirectional XML"] = raw;
            }
            finally
            {
                // spl stays null when activation throws, so release is attempted only for an
                // object that was actually created.
                if (spl is not null && Marshal.IsComObject(spl))
                {
                    Marshal.FinalReleaseComObject(spl);
                }
            }
        }
    }

    private static IEnumerable<string> EnumRequests()
    {
        // Three request shapes are tried: namespaced with a \Printer root, the same without a
        // namespace, and namespaced with no schema. Their replies are unioned, whichever ones
        // succeed.
        yield return $"<bidi:EnumSchema xmlns:bidi=\"{BidiNamespace}\"><Schema schema=\"\\Printer\"/></bidi:EnumSchema>";
        yield return $"<EnumSchema><Schema schema=\"\\Printer\"/></EnumSchema>";
        yield return $"<bidi:EnumSchema xmlns:bidi=\"{BidiNamespace}\"/>";
    }

    private static string BuildGetRequest(string schema)
    {
        // The schema is placed inside a double-quoted attribute, so quotes, angle brackets and
        // ampersands must be escaped to keep the request well-formed.
        string escaped = EscapeXml(schema);
        return $"<bidi:Get xmlns:bidi=\"{BidiNamespace}\"><Query schema=\"{escaped}\"/></bidi:Get>";
    }

    /// <summary>
    /// Never throws. On success the request and response are logged under the label. On failure
    /// only an error entry is logged and an empty string is returned. The suffixes " request", "
    /// response" and " error" are exactly what IsExchangeKey filters out later.
    /// </summary>
    private static string TrySendRecv(IBidiSpl2 spl, string request, Dictionary<string, object?> raw, string label)
    {
        try
        {
            ThrowIfFailed(spl.SendRecvXMLString(request, out string? result), "SendRecvXMLString");
            raw[label + " request"] = request;
            raw[label + " response"] = result;
            // A null result becomes an empty string so callers can pass it straight to the
            // parsers.
            return result ?? "";
        }
        catch (Exception ex)
        {
            raw[label + " error"] = new Dictionary<string, object?>
            {
                ["type"] = ex.GetType().FullName!,
                ["message"] = ex.Message,
                ["hresult"] = ex.HResult.ToString("X"),
            };
            return "";
        }
    }

    /// <summary>
    /// Failures are swallowed so that cleanup in Enrich's finally never masks the original
    /// exception.
    /// </summary>
    private static void TryUnbind(IBidiSpl2 spl)
    {
        try { spl.UnbindDevice(); } catch { /* best effort */ }
    }

    private static void BindDeviceWithFallback(IBidiSpl2 spl, PrinterDiagnostic printer, Dictionary<string, object?> raw)
    {
        List<string> errors = [];

        // Every device name is tried with every access mode in order, and the first non-negative
        // HRESULT wins. With three names, a port and two modes, that is up to 8 BindDevice
        // calls.
        foreach (string deviceName in BidiDeviceNameAttempts(printer))
        {
            foreach (uint access in BidiAccessAttempts)
            {
                int hr = spl.BindDevice(deviceName, access);
                raw[$"BindDevice {deviceName} access 0x{access:X8}"] = $"HRESULT 0x{hr:X8}";
                if (hr >= 0)
                {
                    raw["BindDeviceSelectedName"] = deviceName;
                    raw["BindDeviceSelectedAccess"] = $"0x{access:X8}";
                    return;
                }

                errors.Add($"{deviceName} access 0x{access:X8}: HRESULT 0x{hr:X8}");
            }
        }

        // Throwing here sends Enrich to its catch, so the printer gets a ProviderErrors entry
        // while raw keeps every attempted HRESULT.
        throw new COMException($"BindDevice falhou para todos os modos de acesso: {string.Join("; ", errors)}.", unchecked((int)0x80070057));
    }

    /// <summary>
    /// Order matters because binding stops at the first success: bare name, then \\machine\name,
    /// then \\localhost\name, then the port. Distinct keeps the first occurrence, so a port equal
    /// to the printer name is not tried twice.
    /// </summary>
    private static IEnumerable<string> BidiDeviceNameAttempts(PrinterDiagnostic printer)
    {
        List<string> attempts = [];
        if (!string.IsNullOrWhiteSpace(printer.Name))
        {
            attempts.Add(printer.Name);
            attempts.Add(@"\\" + Environment.MachineName + @"\" + printer.Name);
            attempts.Add(@"\\localhost\" + printer.Name);
        }

        if (!string.IsNullOrWhiteSpace(printer.PortName))
        {
            attempts.Add(printer.PortName);
        }

        return attempts.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A negative HRESULT means failure. Success codes, including positive ones, pass through.
    /// </summary>
    private static void ThrowIfFailed(int hr, string action)
    {
        if (hr < 0)
        {
            throw new COMException($"{action} retornou HRESULT 0x{hr:X8}.", hr);
        }
    }

    /// <summary>
    /// Lazy and tolerant: empty or unparseable XML yields nothing. Otherwise it yields every
    /// element, at any depth, that carries a non-blank attribute named schema.
    /// </summary>
    private static IEnumerable<string> ExtractSchemas(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            yield break;
        }

        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch { yield break; }

        foreach (XElement element in doc.Descendants())
        {
            string? schema = AttributeValue(element, "schema");
            if (!string.IsNullOrWhiteSpace(schema))
            {
                yield return schema.Trim();
            }
        }
    }

    /// <summary>
    /// Each element can yield two pairs under the same key, one from a value or data attribute and
    /// one from its own text if it has no child elements. For a reply like &lt;Schema
    /// schema="\Printer.Supply:TonerLevel"&gt;&lt;Value
    /// type="BIDI_INT"&gt;42&lt;/Value&gt;&lt;/Schema&gt;, the Value element gives the key
    /// "\Printer.Supply:TonerLevel:Value" with "42".
    /// </summary>
    private static IEnumerable<KeyValuePair<string, object?>> ExtractValues(string xml, string fallbackSchema)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            yield break;
        }

        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch { yield break; }

        foreach (XElement element in doc.Descendants())
        {
            // The schema comes from the element itself or its nearest ancestor. If there is none,
            // the path that was queried is used.
            string schema = NearestSchema(element) ?? fallbackSchema;

            string? value = AttributeValue(element, "value") ?? AttributeValue(element, "data");
            if (!string.IsNullOrWhiteSpace(value))
            {
                yield return new(schema + ":" + element.Name.LocalName, value.Trim());
            }

            if (!element.HasElements)
            {
                string? text = element.Value?.Trim();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    yield return new(schema + ":" + element.Name.LocalName, text);
                }
            }
        }
    }

    /// <summary>
    /// Matches on local name only, ignoring namespace and case, and returns the first matching
    /// attribute.
    /// </summary>
    private static string? AttributeValue(XElement element, string localName)
        => element.Attributes()
            .FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))
            ?.Value;

    private static string? NearestSchema(XElement element)
    {
        for (XElement? current = element; current is not null; current = current.Parent)
        {
            string? schema = AttributeValue(current, "schema");
            if (!string.IsNullOrWhiteSpace(schema))
            {
                return schema.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Plain substring test on the lowercased path, so any path containing one of these words at
    /// any position qualifies.
    /// </summary>
    private static bool IsOperationalSchema(string schema)
    {
        string s = schema.ToLowerInvariant();
        return s.Contains("page") || s.Contains("count") || s.Contains("counter") || s.Contains("life")
            || s.Contains("marker") || s.Contains("toner") || s.Contains("supply") || s.Contains("supplies")
            || s.Contains("consumable") || s.Contains("cartridge") || s.Contains("photoconductor")
            || s.Contains("imaging") || s.Contains("maintenance") || s.Contains("fuser")
            || s.Contains("serial") || s.Contains("firmware") || s.Contains("model") || s.Contains("manufacturer");
    }

    /// <summary>
    /// ??= fills only fields no earlier provider set. The "model" token also matches keys such as
    /// ModelName, and whichever matching entry the dictionary enumerates first wins.
    /// </summary>
    private static void ApplyIdentityFields(PrinterDiagnostic printer, Dictionary<string, object?> raw)
    {
        printer.SerialNumber ??= FindText(raw, "serial");
        printer.Manufacturer ??= FindText(raw, "manufacturer");
        printer.Model ??= FindText(raw, "model");
    }

    /// <summary>
    /// Example: the key "\Printer.Counter:PageCount:Value" with "12345" passes IsCounterKey through
    /// "page" and "count", parses to 12345 and is named "PageCount". A name already present in
    /// Counters, from another provider or earlier in this loop, is not added again.
    /// </summary>
    private static void AddCounterValues(PrinterDiagnostic printer, Dictionary<string, object?> raw)
    {
        foreach (KeyValuePair<string, object?> kv in raw)
        {
            if (IsExchangeKey(kv.Key) || !IsCounterKey(kv.Key) || !TryNormalizeNumber(kv.Value, out double number))
            {
                continue;
            }

            string metricName = CleanMetricName(kv.Key, "PageCount");
            if (printer.Counters.Any(c => string.Equals(c.Name, metricName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            printer.Counters.Add(new CounterValue
            {
                Name = metricName,
                Value = number,
                Source = "Windows bidirectional XML",
            });
        }
    }


    /// <summary>
    /// Only numbers from 0 to 100 are kept and are labelled as percent. For example "37%" under
    /// "\Printer.Supply:TonerLevel:Value" becomes TonerLevel = 37, while -1 or 250 is skipped.
    /// </summary>
    private static void AddConsumableValues(PrinterDiagnostic printer, Dictionary<string, object?> raw)
    {
        foreach (KeyValuePair<string, object?> kv in raw)
        {
            if (IsExchangeKey(kv.Key) || !IsConsumableKey(kv.Key) || !TryNormalizeNumber(kv.Value, out double number))
            {
                continue;
            }

            if (number < 0 || number > 100)
            {
                continue;
            }

            string metricName = CleanMetricName(kv.Key, "SupplyLevel");
            if (printer.Consumables.Any(c => string.Equals(c.Name, metricName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            printer.Consumables.Add(new ConsumableValue
            {
                Name = metricName,
                Value = number,
                Unit = "percent",
                Source = "Windows bidirectional XML",
            });
        }
    }

    /// <summary>
    /// Returns the first non-blank text whose key contains the token, skipping logged request,
    /// response and error entries, whose XML would otherwise match.
    /// </summary>
    private static string? FindText(Dictionary<string, object?> raw, string token)
    {
        foreach (KeyValuePair<string, object?> kv in raw)
        {
            if (!IsExchangeKey(kv.Key) && kv.Key.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                string? text = Convert.ToString(kv.Value)?.Trim();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Ordinal and case-sensitive, matching the exact suffixes that TrySendRecv writes.
    /// </summary>
    private static bool IsExchangeKey(string key)
        => key.EndsWith(" request", StringComparison.Ordinal)
            || key.EndsWith(" response", StringComparison.Ordinal)
            || key.EndsWith(" error", StringComparison.Ordinal);

    /// <summary>
    /// Job and copy keys are rejected first. Otherwise a key needs one word from each group.
    /// Because "life" is in both groups, a key such as "\Printer.Marker:LifeCount" qualifies
    /// through either.
    /// </summary>
    private static bool IsCounterKey(string key)
    {
        string s = key.ToLowerInvariant();
        if (s.Contains("job") || s.Contains("copy"))
        {
            return false;
        }

        return (s.Contains("page") || s.Contains("life") || s.Contains("marker") || s.Contains("impression"))
            && (s.Contains("count") || s.Contains("total") || s.Contains("life"));
    }


    private static bool IsConsumableKey(string key)
    {
        string s = key.ToLowerInvariant();
        return s.Contains("toner") || s.Contains("supply") || s.Contains("supplies") || s.Contains("consumable")
            || s.Contains("cartridge") || s.Contains("photoconductor") || s.Contains("imaging")
            || s.Contains("maintenance") || s.Contains("fuser");
    }

    private static string CleanMetricName(string key, string fallback)
    {
        // The name is the schema's last segment, before the element that holds the value, with
        // "Value" removed. For example, "\Printer.Supply:TonerLevel:BIDI_INT" gives "TonerLevel".
        string[] parts = key.Split(['\\', ':']).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        // With one part that part is used, and a key that splits into nothing falls back to the
        // given name.
        string? part = parts.Length > 1 ? parts[parts.Length - 2] : parts.LastOrDefault();
        return (part ?? fallback).Replace("Value", "", StringComparison.OrdinalIgnoreCase).Trim();
    }

    /// <summary>
    /// Boxed int, long, finite double and decimal values are taken directly. Anything else is
    /// turned into text, commas become dots, and the first signed number is parsed, so "12,5" gives
    /// 12.5 and "45 %" gives 45.
    /// </summary>
    private static bool TryNormalizeNumber(object? value, out double number)
    {
        number = 0;
        if (value is null)
        {
            return false;
        }

        if (value is int i) { number = i; return true; }
        if (value is long l) { number = l; return true; }
        if (value is double d && double.IsFinite(d)) { number = d; return true; }
        if (value is decimal dec) { number = (double)dec; return true; }

        string? text = Convert.ToString(value)?.Replace(",", ".").Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Only the first match is used, so in "Level: -1 of 100" the result is -1.
        Match match = Regex.Match(text, @"-?\d+(?:\.\d+)?");
        return match.Success && double.TryParse(match.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// &amp; is replaced first so that the ampersands of the entities added afterwards are not
    /// escaped a second time.
    /// </summary>
    private static string EscapeXml(string value)
        => value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
}
