/*
 * Adds Lexmark-specific metadata to printers whose manufacturer, model, driver or name mentions
 * Lexmark. Each Enrich call reads the install profiles under both HKLM CustomInstall roots once
 * and pulls a ####-### model code from each profile's getPrtrData text. For each printer it then
 * picks the highest-scoring profile by port and name. A matched profile can set the serial number
 * and, for three listed codes, a friendly model. The printer then gets a mono override, a hashed
 * physical key and a Status Center command line. Results go into RawProviders under one key, while
 * an exception for one printer lands in ProviderErrors and the loop continues.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WindowsPrinterDiagnostic;

internal static class LexmarkLocalStatusProvider
{
    private static readonly string[] LexmarkCustomInstallRoots =
    [
        @"SOFTWARE\WOW6432Node\LEXMARK\CustomInstall",
        @"SOFTWARE\LEXMARK\CustomInstall"
    ];

    public static void Enrich(IEnumerable<PrinterDiagnostic> printers)
    {
        // ToList runs the lazy registry enumeration once, so the same list is scored for every
        // printer and stored as DetectedProfiles.
        var profiles = LoadLexmarkProfiles().ToList();

        foreach (var printer in printers)
        {
            if (!IsLexmarkPrinter(printer))
            {
                continue;
            }

            try
            {
                // Every Lexmark printer's metadata carries all detected profiles, even when none
                // of them matches.
                var metadata = new Dictionary<string, object?>
                {
                    ["DetectedProfiles"] = profiles
                };

                var profile = FindBestProfile(printer, profiles);
                if (profile is not null)
                {
                    metadata["MatchedProfile"] = profile;
                    // Convert.ToString turns a missing value into an empty string, and CleanText
                    // strips NUL characters and trims.
                    var serial = CleanText(Convert.ToString(profile.GetValueOrDefault("DeviceSerialNumber")));
                    var modelCode = CleanText(Convert.ToString(profile.GetValueOrDefault("ModelCode")));
                    var friendlyModel = ModelNameFromCode(modelCode);

                    if (!string.IsNullOrWhiteSpace(serial))
                    {
                        printer.SerialNumber = serial;
                    }

                    // The manufacturer is filled only when it is null, so an existing value is
                    // kept.
                    printer.Manufacturer ??= "Lexmark";
                    if (!string.IsNullOrWhiteSpace(friendlyModel))
                    {
                        printer.Model = friendlyModel;
                    }

                    if (!string.IsNullOrWhiteSpace(modelCode))
                    {
                        metadata["LexmarkModelCode"] = modelCode;
                    }
                }

                // This repeat covers printers for which no profile matched.
                printer.Manufacturer ??= "Lexmark";
                // This can only switch color support off; for any other printer the current value
                // is kept.
                printer.SupportsColor = IsKnownMonoLexmark(printer) ? false : printer.SupportsColor;
                // This must run after the serial and model updates above, because BuildPhysicalKey
                // reads both.
                printer.LocalPhysicalDeviceKey = BuildPhysicalKey(printer);
                metadata["LocalPhysicalDeviceKey"] = printer.LocalPhysicalDeviceKey;
                metadata["StatusCenterCommand"] = BuildStatusCenterCommand(printer);
                metadata["LiveSupplyNote"] = "O painel oficial Lexmark exibe suprimentos via Status Center, mas o driver nao publicou estes valores em API Windows/BiDi nesta coleta. Nenhum valor foi inventado.";

                printer.RawProviders["Lexmark local status metadata"] = metadata;
            }
            catch (Exception exception)
            {
                printer.ProviderErrors["Lexmark local status metadata"] = ExceptionInfo.From(exception);
            }
        }
    }

    private static IEnumerable<Dictionary<string, object?>> LoadLexmarkProfiles()
    {
        foreach (var rootPath in LexmarkCustomInstallRoots)
        {
            // A missing root makes OpenSubKey return null and is skipped; a profile present under
            // both roots is yielded twice.
            using var root = Registry.LocalMachine.OpenSubKey(rootPath);
            if (root is null)
            {
                continue;
            }

            foreach (var profileName in root.GetSubKeyNames())
            {
                using var profile = root.OpenSubKey(profileName);
                if (profile is null)
                {
                    continue;
                }

                // RegistryPath and ProfileName are written first, so a registry value with either
                // name overwrites them.
                var values = new Dictionary<string, object?>
                {
                    ["RegistryPath"] = $"HKLM\\{rootPath}\\{profileName}",
                    ["ProfileName"] = profileName
                };

                foreach (var valueName in profile.GetValueNames())
                {
                    values[valueName] = NormalizeRegistryValue(profile.GetValue(valueName));
                }

                // For example, getPrtrData text containing "4514-646" gives ModelCode "4514-646";
                // text without such a code adds no ModelCode.
                var printDataText = CleanText(Convert.ToString(values.GetValueOrDefault("getPrtrData")));
                var modelCode = ExtractLexmarkModelCode(printDataText);
                if (!string.IsNullOrWhiteSpace(modelCode))
                {
                    values["ModelCode"] = modelCode;
                }

                yield return values;
            }
        }
    }

    private static Dictionary<string, object?>? FindBestProfile(PrinterDiagnostic printer, List<Dictionary<string, object?>> profiles)
    {
        var port = string.IsNullOrWhiteSpace(printer.PortName) ? "" : printer.PortName.Replace("\0", "").Trim();
        var name = CleanText(printer.Name);
        // OrderByDescending is stable, so on a tie the earlier profile in registry order wins.
        // When every score is 0, FirstOrDefault returns null.
        return profiles
            .OrderByDescending(profile => ScoreProfile(profile, port, name))
            .FirstOrDefault(profile => ScoreProfile(profile, port, name) > 0);
    }

    /// <summary>
    /// Points: port match 50, printer name in LatestPrinterObject 30, any serial 20 once the port or
    /// name matched. A profile matching neither scores 0 and is never chosen.
    /// </summary>
    private static int ScoreProfile(Dictionary<string, object?> profile, string port, string name)
    {
        var score = 0;
        var lastPort = CleanText(Convert.ToString(profile.GetValueOrDefault("lastPort")));
        var latestObject = CleanText(Convert.ToString(profile.GetValueOrDefault("LatestPrinterObject")));

        if (!string.IsNullOrWhiteSpace(port) && string.Equals(port, lastPort, StringComparison.OrdinalIgnoreCase))
        {
            score += 50;
        }

        // This is a substring test, so a short printer name can match a longer LatestPrinterObject
        // text.
        if (!string.IsNullOrWhiteSpace(name) && latestObject.Contains(name, StringComparison.OrdinalIgnoreCase))
        {
            score += 30;
        }

        // The serial bonus only ranks profiles that already matched; a port, name and serial match
        // scores 100.
        if (score > 0 && !string.IsNullOrWhiteSpace(Convert.ToString(profile.GetValueOrDefault("DeviceSerialNumber"))))
        {
            score += 20;
        }

        return score;
    }

    private static string BuildPhysicalKey(PrinterDiagnostic printer)
    {
        // When a serial is known, the key depends only on the uppercased serial, so one device
        // reached through several queues or ports gets the same key.
        var serial = CleanText(printer.SerialNumber);
        if (!string.IsNullOrWhiteSpace(serial))
        {
            return "local-printer-" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes($"lexmark-local|serial:{serial.ToUpperInvariant()}"))).ToLowerInvariant();
        }

        // Blank identifiers are dropped before joining, so the material holds only the values that
        // exist.
        var material = string.Join("|", new[]
        {
            "lexmark-local",
            CleanText(printer.DeviceInstanceId),
            CleanText(printer.PnpDeviceId),
            CleanText(printer.UsbVid),
            CleanText(printer.UsbPid),
            CleanText(printer.Model),
            CleanText(printer.PortName)
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

        // Only "lexmark-local" remains when every id is blank, and then name and driver tell the
        // printers apart.
        if (material == "lexmark-local")
        {
            material = $"{printer.Name}|{printer.DriverName}|{printer.PortName}";
        }

        // The result is "local-printer-" followed by 40 lowercase hex characters from SHA-1.
        return "local-printer-" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    private static string BuildStatusCenterCommand(PrinterDiagnostic printer)
    {
        var installDir = "";
        // Only the WOW6432Node path is read; a missing key or InstallDir value leaves installDir
        // empty and selects the fixed default path.
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\LEXMARK\Apps\StatusCenter"))
        {
            installDir = CleanText(Convert.ToString(key?.GetValue("InstallDir")));
        }

        var executable = string.IsNullOrWhiteSpace(installDir)
            ? @"C:\Program Files\Lexmark\Status Center\lmsmc.exe"
            : Path.Combine(installDir, "lmsmc.exe");

        // Both the executable path and the name;port argument are quoted, so spaces in either
        // survive parsing as a command line.
        return $"\"{executable}\" \"{printer.Name};{printer.PortName}\"";
    }

    /// <summary>
    /// An unlisted code returns null, and Enrich then leaves Model unchanged.
    /// </summary>
    private static string? ModelNameFromCode(string modelCode)
    {
        return modelCode switch
        {
            "4514-646" => "Lexmark MS610de",
            "4514-630" => "Lexmark MS610dn",
            "4514-635" => "Lexmark MS610dtn",
            _ => null
        };
    }

    private static string ExtractLexmarkModelCode(string text)
    {
        // The word boundaries reject longer digit runs such as "14514-6460", and only the first
        // match is returned.
        var match = Regex.Match(text, @"\b\d{4}-\d{3}\b");
        return match.Success ? match.Value : "";
    }

    private static bool IsKnownMonoLexmark(PrinterDiagnostic printer)
    {
        // Uppercasing the combined name, driver and model text makes the substring tests
        // case-insensitive.
        var text = $"{printer.Name} {printer.DriverName} {printer.Model}".ToUpperInvariant();
        return text.Contains("MS610") || text.Contains("MS510") || text.Contains("MS610DE") || text.Contains("MONOCROM");
    }

    private static bool IsLexmarkPrinter(PrinterDiagnostic printer)
    {
        // Null properties interpolate as empty text, so any one field containing Lexmark is
        // enough.
        return $"{printer.Manufacturer} {printer.Model} {printer.DriverName} {printer.Name}".Contains("Lexmark", StringComparison.OrdinalIgnoreCase);
    }

    private static object? NormalizeRegistryValue(object? value)
    {
        if (value is null)
        {
            return null;
        }

        // Strings and string arrays are cleaned, binary data becomes both hex and text decoded
        // with Encoding.Default, and other types such as DWORDs pass through unchanged.
        return value switch
        {
            string text => CleanText(text),
            string[] strings => strings.Select(CleanText).ToArray(),
            byte[] bytes => new Dictionary<string, object?>
            {
                ["hex"] = Convert.ToHexString(bytes),
                ["text"] = CleanText(Encoding.Default.GetString(bytes))
            },
            _ => value
        };
    }

    private static string CleanText(string? value)
    {
        // Null and whitespace-only input both become ""; embedded NUL characters are removed
        // before trimming.
        return string.IsNullOrWhiteSpace(value) ? "" : value.Replace("\0", "").Trim();
    }
}
