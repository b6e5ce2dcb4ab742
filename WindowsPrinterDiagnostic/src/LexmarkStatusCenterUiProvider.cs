/*
 * Enriches each printer diagnostic whose manufacturer, model, driver or name mentions the vendor,
 * by reading the vendor's printer status window through UI Automation. Enrich skips printers
 * already covered by the USB provider or already holding a black toner reading. Otherwise it finds
 * the status window, or launches it directly and then through the dashboard, and polls its
 * automation tree until data appears. ApplyStatusWindowData turns the flattened nodes into model,
 * status, consumable and tray values, and falls back to measuring a dark bar in a screen capture
 * for black toner. Each outcome is logged in a per-printer raw dictionary, and after every printer
 * all vendor windows are closed and vendor processes killed.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using Rect = System.Windows.Rect;

namespace WindowsPrinterDiagnostic;

internal static class LexmarkStatusCenterUiProvider
{
    /// <summary>
    /// Key under which the raw log and errors are stored on the printer, and the Source written on
    /// every consumable and tray this class adds or updates.
    /// </summary>
    private const string ProviderName = "Lexmark Status Center";
    /// <summary>
    /// Used for each of the two window waits in Enrich, so a window that never appears costs about
    /// 20 seconds per printer, plus up to 6 more for the dashboard wait.
    /// </summary>
    private static readonly TimeSpan WindowTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Mutates each matching printer in place. Exceptions are caught per printer, so one failing
    /// printer does not stop the loop for the rest.
    /// </summary>
    public static void Enrich(IEnumerable<PrinterDiagnostic> printers)
    {
        foreach (PrinterDiagnostic printer in printers)
        {
            if (!IsLexmarkPrinter(printer))
            {
                continue;
            }

            // One log per printer. Every exit path of the try below stores it in RawProviders, so
            // the outcome is always visible, even when the window step was skipped.
            Dictionary<string, object?> raw = new();
            try
            {
                // A USB printer that already has an entry from the USB provider is left to that
                // provider, and the window is never opened for it.
                if (printer.IsUsbPrinter && printer.RawProviders.ContainsKey("Lexmark USB NPA/PJL"))
                {
                    raw["StatusWindowInitial"] = "skipped";
                    raw["Reason"] = "Coleta USB local tratada pelo provider Lexmark USB NPA/PJL. A janela do Status Center e owner-draw e nao publica os campos por UI Automation de forma confiavel.";
                    printer.RawProviders[ProviderName] = raw;
                    continue;
                }

                // Any toner or cartridge consumable whose name mentions no colour counts as black
                // toner. A reading from an earlier provider therefore skips the window.
                if (printer.Consumables.Any(item => ContainsAny(item.Name, "toner", "cartucho", "cartridge") &&
                    !ContainsAny(item.Name, "ciano", "cyan", "magenta", "amarelo", "yellow")))
                {
                    raw["StatusWindowInitial"] = "skipped";
                    raw["Reason"] = "Toner preto ja obtido pelo canal Lexmark USB NPA/PJL. O Status Center desenha a tela via componente proprietario e pode bloquear a comunicacao USB.";
                    printer.RawProviders[ProviderName] = raw;
                    continue;
                }

                // Reuses a window that is already open. FindStatusWindow takes the first top-level
                // window with a matching title.
                AutomationElement? statusWindow = FindStatusWindow(printer);
                if (statusWindow is null)
                {
                    raw["StatusWindowInitial"] = "not-open";
                    // The launch result is not checked, so the 10-second wait below runs even when
                    // the executable is missing.
                    TryOpenStatusCenterDirect(printer, raw);
                    statusWindow = WaitForStatusWindow(printer, WindowTimeout);

                    if (statusWindow is null)
                    {
                        // Second attempt: the dashboard's supplies link, followed by another full
                        // wait.
                        TryOpenStatusFromDashboard(raw);
                        statusWindow = WaitForStatusWindow(printer, WindowTimeout);
                    }
                }
                else
                {
                    raw["StatusWindowInitial"] = "already-open";
                }

                if (statusWindow is null)
                {
                    raw["StatusWindowFinal"] = "not-found";
                    raw["Message"] = "Nao foi possivel abrir ou localizar a janela oficial de Status de suprimentos da Lexmark nesta coleta.";
                    printer.RawProviders[ProviderName] = raw;
                    continue;
                }

                raw["StatusWindowTitle"] = SafeCurrentName(statusWindow);
                // Allows up to 60 seconds for the window to finish querying. On timeout the last
                // snapshot is still returned and parsed, so values may be partial.
                List<UiNode> nodes = WaitForStatusData(statusWindow, TimeSpan.FromSeconds(60), raw);
                // Only nodes with a name go into the log. ApplyStatusWindowData still receives
                // every node, including unnamed ones whose value or range text holds data.
                raw["AccessibleText"] = nodes
                    .Where(node => !string.IsNullOrWhiteSpace(node.Name))
                    .Select(node => new Dictionary<string, object?>
                    {
                        ["name"] = node.Name,
                        ["value"] = node.Value,
                        ["legacyValue"] = node.LegacyValue,
                        ["rangeValue"] = node.RangeValue,
                        ["automationId"] = node.AutomationId,
                        ["controlType"] = node.ControlType,
                        ["bounds"] = node.Bounds
                    })
                    .ToList();

                ApplyStatusWindowData(printer, raw, statusWindow, nodes);
                printer.RawProviders[ProviderName] = raw;
            }
            catch (Exception exception)
            {
                // Same error shape (type, message, hex HResult) as the other catch blocks in this
                // class.
                raw["Error"] = new Dictionary<string, object?>
                {
                    ["type"] = exception.GetType().FullName,
                    ["message"] = exception.Message,
                    ["hresult"] = exception.HResult.ToString("X")
                };
                printer.ProviderErrors[ProviderName] = ExceptionInfo.From(exception);
                printer.RawProviders[ProviderName] = raw;
            }
            finally
            {
                // A finally block also runs after each continue inside the try. So after every
                // vendor printer, even a skipped one, all vendor windows are closed and processes
                // killed, and the next printer has to launch them again.
                CloseAllLexmarkUi(raw);
            }
        }
    }

    /// <summary>
    /// Order matters: text fields first, then consumables from text, then the visual gauge only if
    /// no black toner resulted, then trays from the node tree.
    /// </summary>
    private static void ApplyStatusWindowData(PrinterDiagnostic printer, Dictionary<string, object?> raw, AutomationElement statusWindow, List<UiNode> nodes)
    {
        // Builds one list from every node's name, value, legacy value and range text, in pre-order
        // tree order, trimmed and de-duplicated case-insensitively with the first position kept.
        // ValueAfter and FindNextPercent rely on that order to pair a label with the entries after
        // it.
        List<string> names = nodes
            .SelectMany(node => new[] { node.Name, node.Value, node.LegacyValue, node.RangeValue })
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The first entry naming the vendor is taken as the model. Excluding "Status" skips the
        // window title.
        string? model = names.FirstOrDefault(name => name.Contains("Lexmark", StringComparison.OrdinalIgnoreCase) &&
            !name.Contains("Status", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(model))
        {
            printer.Model = model;
        }

        // ValueAfter returns an empty string when the label is absent, so each field is only
        // written when found.
        string connectedPort = ValueAfter(names, "Conectado a:");
        if (!string.IsNullOrWhiteSpace(connectedPort))
        {
            raw["ConnectedPort"] = connectedPort;
        }

        string deviceType = ValueAfter(names, "Tipo de dispositivo:");
        if (!string.IsNullOrWhiteSpace(deviceType))
        {
            raw["DeviceType"] = deviceType;
        }

        string status = ValueAfter(names, "Status da impressora:");
        if (!string.IsNullOrWhiteSpace(status))
        {
            printer.Status = status;
        }

        // ContainsAny is false on an empty string. Color support is only ever cleared here, never
        // set to true.
        if (ContainsAny(deviceType, "Monocrom", "Monochrome"))
        {
            printer.SupportsColor = false;
        }

        // Readings overwrite existing consumables with the same normalized name, so text from this
        // window replaces values from earlier providers.
        List<ConsumableReading> consumablesParsed = ExtractConsumables(names);
        raw["ConsumablesParsed"] = consumablesParsed;
        foreach (ConsumableReading item in consumablesParsed)
        {
            AddOrReplaceConsumable(printer, item.Name, item.Value, item.SourceName);
        }

        // The visual gauge is only a fallback, used when no black toner percentage came from text.
        // The check uses the same name filter as the black toner check in Enrich.
        if (!printer.Consumables.Any(item => ContainsAny(item.Name, "toner", "cartucho", "cartridge") &&
            !ContainsAny(item.Name, "ciano", "cyan", "magenta", "amarelo", "yellow")))
        {
            int? visualTonerPercent = TryReadTonerVisualGauge(statusWindow, nodes, raw);
            if (visualTonerPercent is int tonerPercent)
            {
                raw["TonerVisualGaugePercent"] = tonerPercent;
                AddOrReplaceConsumable(printer, "Toner preto", tonerPercent, "Status do cartucho visual");
            }
        }

        // Trays are read from the node tree, not from the flat text list, because each tray row's
        // cells are children of one list item.
        List<TrayValue> trays = ExtractTrays(nodes);
        if (trays.Count > 0)
        {
            raw["TraysParsed"] = trays.Select(tray => new Dictionary<string, object?>
            {
                ["name"] = tray.Name,
                ["capacity"] = tray.Capacity,
                ["size"] = tray.Size,
                ["media"] = tray.Media,
                ["source"] = tray.Source
            }).ToList();

            // Trays from printer settings are dropped first. Trays from other sources are merged
            // by case-insensitive name, keeping their original Name but taking every other field
            // from this window.
            printer.Trays.RemoveAll(tray => string.Equals(tray.Source, "PrinterSettings", StringComparison.OrdinalIgnoreCase));
            foreach (TrayValue tray in trays)
            {
                TrayValue? existing = printer.Trays.FirstOrDefault(item => string.Equals(item.Name, tray.Name, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    printer.Trays.Add(tray);
                }
                else
                {
                    existing.Kind = tray.Kind;
                    existing.Capacity = tray.Capacity;
                    existing.Size = tray.Size;
                    existing.Media = tray.Media;
                    existing.StatusLabel = tray.StatusLabel;
                    existing.Source = tray.Source;
                }
            }
        }

        // Unlike the earlier black toner checks, this one also counts coloured toner.
        raw["TonerObservation"] = printer.Consumables.Any(item => ContainsAny(item.Name, "toner", "cartucho", "cartridge"))
            ? "Toner obtido pelo Status Center da Lexmark. Quando o driver nao fornece percentual textual, o coletor mede a barra visual do cartucho e registra a origem como gauge visual."
            : "A janela oficial nao publicou percentual textual nem barra visual confiavel para o cartucho nesta coleta.";
        raw["CounterObservation"] = "A janela oficial de suprimentos nao exibiu contador total de paginas.";
    }

    /// <summary>
    /// Scans for labels ending in ':' that name a consumable, and pairs each with the first valid
    /// percentage among the next 12 entries. Example: ["Cartucho de toner:", "Preto", "57%"] gives
    /// Name "Toner preto", SourceName "Cartucho de toner", Value 57. Two labels close together can
    /// both pick up the same percentage, and a label with no percentage in range adds nothing.
    /// </summary>
    private static List<ConsumableReading> ExtractConsumables(List<string> names)
    {
        List<ConsumableReading> consumables = new();
        for (int index = 0; index < names.Count; index++)
        {
            string label = names[index].Trim();
            if (!IsConsumableLabel(label))
            {
                continue;
            }

            // Searches entries index+1 through index+12.
            int? value = FindNextPercent(names, index + 1, 12);
            if (value is not null)
            {
                consumables.Add(new ConsumableReading
                {
                    Name = NormalizeConsumableName(label),
                    SourceName = label.TrimEnd(':'),
                    Value = value.Value
                });
            }
        }

        return consumables;
    }

    /// <summary>
    /// A tray row is a list or data item with at least four distinct non-blank direct-child texts,
    /// the first naming a tray or feeder. Columns are read by position: name, capacity, size,
    /// media. Repeated cell texts are removed before positions are taken.
    /// </summary>
    private static List<TrayValue> ExtractTrays(List<UiNode> nodes)
    {
        List<TrayValue> trays = new();
        // UiNode keeps the control type as its programmatic-name string, so the comparison uses
        // the same strings.
        string listItemProgName = ControlType.ListItem.ProgrammaticName;
        string dataItemProgName = ControlType.DataItem.ProgrammaticName;
        foreach (UiNode node in nodes)
        {
            bool isListItem = string.Equals(node.ControlType, listItemProgName, StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(node.ControlType, dataItemProgName, StringComparison.OrdinalIgnoreCase);
            if (!isListItem)
            {
                continue;
            }

            List<string> children = node.Children
                .Select(child => child.Name)
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .Select(text => text.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (children.Count < 4)
            {
                continue;
            }

            string trayName = children[0];
            if (!ContainsAny(trayName, "Bandeja", "Alimentador", "Manual", "Tray", "Feeder"))
            {
                continue;
            }

            // Capacity is the first run of digits, e.g. "250 folhas" gives 250. A cell without
            // digits gives null.
            int? capacity = TryParseInt(children[1], out int? parsedCapacity) ? parsedCapacity : null;
            string size = children[2];
            string media = children[3];
            trays.Add(new TrayValue
            {
                Name = trayName,
                Kind = media,
                Capacity = capacity,
                Size = size,
                Media = media,
                StatusLabel = "Instalada",
                Source = ProviderName
            });
        }

        return trays;
    }

    /// <summary>
    /// Finds the topmost cartridge label and captures a screen region just below it. Each captured
    /// row is scanned for its longest run of dark pixels, and adjacent rows with long runs are
    /// grouped. The widest group's typical run length is converted to a percentage of a fixed full
    /// width. Every failure returns null with a reason in the log.
    /// </summary>
    private static int? TryReadTonerVisualGauge(AutomationElement statusWindow, List<UiNode> nodes, Dictionary<string, object?> raw)
    {
        try
        {
            // When several nodes match, the one nearest the top of the screen is used.
            UiNode? tonerLabel = nodes
                .Where(node => ContainsAny(node.Name, "Status do cartucho", "Cartucho", "Cartridge") && node.Bounds is not null)
                .OrderBy(node => Bound(node, "top"))
                .FirstOrDefault();
            if (tonerLabel?.Bounds is null)
            {
                raw["TonerVisualGauge"] = "label-not-found";
                return null;
            }

            Rect windowRect = statusWindow.Current.BoundingRectangle;

            if (windowRect.IsEmpty || windowRect.Width <= 0 || windowRect.Height <= 0)
            {
                raw["TonerVisualGauge"] = "window-bounds-not-available";
                return null;
            }

            // Starts 10 px left of the label and 4 px below it, but never within 10 px of the
            // window's left or top edge.
            int left = (int)Math.Max(windowRect.Left + 10, Bound(tonerLabel, "left") - 10);
            int top = (int)Math.Max(windowRect.Top + 10, Bound(tonerLabel, "bottom") + 4);
            // Width is kept between 80 and 320 px and height between 45 and 95 px. Example: window
            // right 600, left 140 gives 600-140-20=440, so width is 320. Window bottom 500, top
            // 304 gives 176, so height is 95.
            int width = (int)Math.Min(320, Math.Max(80, windowRect.Right - left - 20));
            int height = (int)Math.Min(95, Math.Max(45, windowRect.Bottom - top - 20));
            if (width <= 0 || height <= 0)
            {
                raw["TonerVisualGauge"] = "invalid-capture-region";
                return null;
            }

            using Bitmap bitmap = new(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // Copies real screen pixels, so whatever is drawn on top of the window at that
                // spot is what gets measured.
                graphics.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(width, height));
            }

            // One entry per captured row: the row index, plus the start and length of that row's
            // longest dark run.
            List<(int Row, int StartX, int Length)> darkRows = new();
            for (int y = 0; y < bitmap.Height; y++)
            {
                int start = 0;
                int max = 0;
                int current = 0;
                int currentStart = 0;

                for (int x = 0; x < bitmap.Width; x++)
                {
                    System.Drawing.Color pixel = bitmap.GetPixel(x, y);
                    // A pixel counts as dark only when all three channels are 45 or less.
                    if (pixel.R <= 45 && pixel.G <= 45 && pixel.B <= 45)
                    {
                        if (current == 0)
                        {
                            currentStart = x;
                        }
                        current++;
                    }
                    else
                    {
                        // A light pixel ends the current run. The strict comparison keeps the
                        // leftmost of equally long runs.
                        if (current > max)
                        {
                            start = currentStart;
                            max = current;
                        }
                        current = 0;
                    }
                }

                // Handles a run that reaches the right edge of the capture, where no light pixel
                // closes it.
                if (current > max)
                {
                    start = currentStart;
                    max = current;
                }

                // Rows whose longest dark run is under 24 px are treated as text or noise and
                // ignored.
                if (max >= 24)
                {
                    darkRows.Add((y, start, max));
                }
            }

            // Rows arrive in increasing order, so only the last group needs checking. A row joins
            // it when it directly follows that group's last row.
            List<List<(int Row, int StartX, int Length)>> groups = new();
            foreach ((int Row, int StartX, int Length) row in darkRows)
            {
                List<(int Row, int StartX, int Length)>? current = groups.LastOrDefault();
                if (current is not null && row.Row <= current[^1].Row + 1)
                {
                    current.Add(row);
                }
                else
                {
                    groups.Add(new List<(int Row, int StartX, int Length)> { row });
                }
            }

            // A bar needs at least 6 adjacent rows. Among qualifying groups, the one with the
            // largest total run length wins.
            List<(int Row, int StartX, int Length)>? bar = groups
                .Where(item => item.Count >= 6)
                .OrderByDescending(item => item.Sum(run => run.Length))
                .FirstOrDefault();
            if (bar is null)
            {
                raw["TonerVisualGauge"] = new Dictionary<string, object?>
                {
                    ["status"] = "no-solid-dark-bar-found",
                    ["capture"] = new Dictionary<string, object?> { ["left"] = left, ["top"] = top, ["width"] = width, ["height"] = height },
                    ["darkRows"] = darkRows.Count
                };
                return null;
            }

            // Averages the up to 5 longest runs in the bar to ignore ragged edges. Example: runs
            // 48,48,47,47,46,30 average 47.2, and 47.2/96*100 = 49.17, which rounds to 49. A run
            // wider than 96 is clamped to 100.
            double measuredWidth = bar.OrderByDescending(run => run.Length).Take(Math.Min(5, bar.Count)).Average(run => run.Length);
            const double calibrationFullWidth = 96.0;
            int percent = (int)Math.Round(Math.Clamp(measuredWidth / calibrationFullWidth * 100.0, 0, 100));
            raw["TonerVisualGauge"] = new Dictionary<string, object?>
            {
                ["status"] = "measured",
                ["percent"] = percent,
                ["measuredWidth"] = Math.Round(measuredWidth, 2),
                ["calibrationFullWidth"] = calibrationFullWidth,
                ["capture"] = new Dictionary<string, object?> { ["left"] = left, ["top"] = top, ["width"] = width, ["height"] = height },
                ["barRows"] = bar.Count,
                ["source"] = "Lexmark Status Center cartridge visual gauge"
            };
            return percent;
        }
        catch (Exception exception)
        {
            // Capture or pixel access failures are logged and yield null, so Enrich continues
            // without a visual reading.
            raw["TonerVisualGaugeError"] = new Dictionary<string, object?>
            {
                ["type"] = exception.GetType().FullName,
                ["message"] = exception.Message,
                ["hresult"] = exception.HResult.ToString("X")
            };
            return null;
        }
    }

    /// <summary>
    /// A node without bounds, or without the key, yields 0.
    /// </summary>
    private static double Bound(UiNode node, string key)
    {
        return node.Bounds is not null && node.Bounds.TryGetValue(key, out double value) ? value : 0;
    }

    /// <summary>
    /// Starts the status executable from a fixed install path, passing the printer name and port as
    /// "name;port", e.g. "Lab;USB001". It does not wait for the window; the caller polls for it.
    /// Returns true once the process has started.
    /// </summary>
    private static bool TryOpenStatusCenterDirect(PrinterDiagnostic printer, Dictionary<string, object?> raw)
    {
        try
        {
            const string executable = @"C:\Program Files\Lexmark\Status Center\lmsmc.exe";
            if (!File.Exists(executable))
            {
                raw["StatusCenterDirectLaunch"] = "lmsmc.exe not found";
                return false;
            }

            // Blank name or port become empty strings. With only a port, the argument becomes
            // ";USB001". It is empty only when both are blank.
            string printerName = string.IsNullOrWhiteSpace(printer.Name) ? "" : printer.Name.Trim();
            string portName = string.IsNullOrWhiteSpace(printer.PortName) ? "" : printer.PortName.Trim();
            string argument = string.IsNullOrWhiteSpace(portName) ? printerName : printerName + ";" + portName;

            if (string.IsNullOrWhiteSpace(argument))
            {
                raw["StatusCenterDirectLaunch"] = "skipped-no-printer-or-port";
                return false;
            }

            ProcessStartInfo startInfo = new()
            {
                FileName = executable,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? "",
                UseShellExecute = false
            };
            // ArgumentList passes the whole string as one argument, quoted when it contains
            // spaces.
            startInfo.ArgumentList.Add(argument);

            Process.Start(startInfo);
            raw["StatusCenterDirectLaunch"] = "ok";
            raw["StatusCenterDirectArgument"] = argument;
            return true;
        }
        catch (Exception exception)
        {
            raw["StatusCenterDirectLaunchError"] = new Dictionary<string, object?>
            {
                ["type"] = exception.GetType().FullName,
                ["message"] = exception.Message,
                ["hresult"] = exception.HResult.ToString("X")
            };
            return false;
        }
    }

    /// <summary>
    /// Reuses an open dashboard or launches one, then invokes its supplies status link. The return
    /// value says only whether the dashboard was launched, not whether the link was invoked.
    /// </summary>
    private static bool TryOpenStatusFromDashboard(Dictionary<string, object?> raw)
    {
        bool launched = false;
        try
        {
            AutomationElement? dashboard = FindDashboardWindow();
            if (dashboard is null)
            {
                const string executable = @"C:\Program Files\Lexmark\Dashboard\lx__Dashboard.exe";
                if (!File.Exists(executable))
                {
                    raw["DashboardLaunch"] = "lx__Dashboard.exe not found";
                    return false;
                }

                ProcessStartInfo startInfo = new()
                {
                    FileName = executable,
                    WorkingDirectory = Path.GetDirectoryName(executable) ?? "",
                    UseShellExecute = true
                };
                Process.Start(startInfo);
                launched = true;
                // Waits up to 6 seconds for the launched dashboard's window.
                dashboard = WaitForDashboardWindow(TimeSpan.FromSeconds(6));
            }

            if (dashboard is null)
            {
                raw["DashboardWindow"] = "not-found";
                return launched;
            }

            // Depth-first search from the dashboard window itself, matching any element whose name
            // contains the link text, case-insensitive.
            AutomationElement? statusLink = FindFirstDescendant(dashboard, element =>
                string.Equals(SafeCurrentName(element), "Status de suprimentos", StringComparison.OrdinalIgnoreCase) ||
                SafeCurrentName(element).Contains("Status de suprimentos", StringComparison.OrdinalIgnoreCase));

            if (statusLink is null)
            {
                raw["DashboardStatusLink"] = "not-found";
                return launched;
            }

            raw["DashboardStatusLink"] = "found";
            // Only elements exposing the Invoke pattern can be clicked this way. Anything else is
            // logged and left alone.
            if (statusLink.TryGetCurrentPattern(InvokePattern.Pattern, out object? pattern) && pattern is InvokePattern invoke)
            {
                invoke.Invoke();
                raw["DashboardStatusLinkInvoke"] = "ok";
            }
            else
            {
                raw["DashboardStatusLinkInvoke"] = "invoke-pattern-not-available";
            }
        }
        catch (Exception exception)
        {
            raw["DashboardOpenError"] = new Dictionary<string, object?>
            {
                ["type"] = exception.GetType().FullName,
                ["message"] = exception.Message,
                ["hresult"] = exception.HResult.ToString("X")
            };
        }

        return launched;
    }

    /// <summary>
    /// A null window is a no-op. Results are logged under the given label plus "Close" or
    /// "CloseError".
    /// </summary>
    private static void CloseWindow(AutomationElement? window, Dictionary<string, object?> raw, string label)
    {
        if (window is null)
        {
            return;
        }

        try
        {
            if (window.TryGetCurrentPattern(WindowPattern.Pattern, out object? pattern) && pattern is WindowPattern wp)
            {
                wp.Close();
                raw[label + "Close"] = "ok";
            }
            else
            {
                raw[label + "Close"] = "window-pattern-not-available";
            }
        }
        catch (Exception closeException)
        {
            raw[label + "CloseError"] = new Dictionary<string, object?>
            {
                ["type"] = closeException.GetType().FullName,
                ["message"] = closeException.Message,
                ["hresult"] = closeException.HResult.ToString("X")
            };
        }
    }

    /// <summary>
    /// Closes the first matching status window and dashboard, then kills every process with either
    /// name. That includes processes started before this run.
    /// </summary>
    private static void CloseAllLexmarkUi(Dictionary<string, object?> raw)
    {
        CloseWindow(FindStatusWindowForAnyLexmark(), raw, "StatusCenterFinal");
        CloseWindow(FindDashboardWindow(), raw, "DashboardFinal");

        foreach (string processName in new[] { "lmsmc", "lx__Dashboard" })
        {
            try
            {
                int killed = 0;
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            // Kills child processes too, so anything the vendor apps spawned goes
                            // with them.
                            process.Kill(entireProcessTree: true);
                            killed++;
                        }
                    }
                    finally
                    {
                        // Disposes each process handle even when Kill throws. The exception then
                        // leaves the loop for that name and is logged by the catch below instead
                        // of a count.
                        process.Dispose();
                    }
                }

                raw[processName + "ProcessCleanup"] = killed;
            }
            catch (Exception processException)
            {
                raw[processName + "ProcessCleanupError"] = new Dictionary<string, object?>
                {
                    ["type"] = processException.GetType().FullName,
                    ["message"] = processException.Message,
                    ["hresult"] = processException.HResult.ToString("X")
                };
            }
        }
    }

    /// <summary>
    /// Polls every 300 ms until the deadline, so a late window is still found within about 300 ms
    /// of appearing.
    /// </summary>
    private static AutomationElement? WaitForStatusWindow(PrinterDiagnostic printer, TimeSpan timeout)
    {
        DateTimeOffset deadline = DateTimeOffset.Now.Add(timeout);
        while (DateTimeOffset.Now < deadline)
        {
            AutomationElement? window = FindStatusWindow(printer);
            if (window is not null)
            {
                return window;
            }
            Thread.Sleep(300);
        }
        return null;
    }

    /// <summary>
    /// Re-reads the whole automation tree every 700 ms. Data counts as ready once no loading text
    /// is shown and at least one name carries a percentage, the exact text "Pronta", or a tray
    /// name. Only element names are checked here, not values. Readiness and the attempt count are
    /// logged either way.
    /// </summary>
    private static List<UiNode> WaitForStatusData(AutomationElement statusWindow, TimeSpan timeout, Dictionary<string, object?> raw)
    {
        DateTimeOffset deadline = DateTimeOffset.Now.Add(timeout);
        int attempts = 0;
        List<UiNode> lastNodes = new();
        while (DateTimeOffset.Now < deadline)
        {
            attempts++;

            lastNodes = Flatten(statusWindow).ToList();
            List<string> names = lastNodes
                .Select(node => node.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();

            bool loading = names.Any(name =>
                name.Contains("Aguarde", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("consultas", StringComparison.OrdinalIgnoreCase));
            // Matches one to three digits followed by optional spaces and a percent sign, e.g. "57
            // %".
            bool hasSupplyPercent = names.Any(name => Regex.IsMatch(name, @"\b\d{1,3}\s*%"));
            bool hasReadyStatus = names.Any(name => string.Equals(name.Trim(), "Pronta", StringComparison.OrdinalIgnoreCase));
            bool hasRealTray = names.Any(name => name.Contains("Bandeja", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Alimentador Multiuso", StringComparison.OrdinalIgnoreCase));

            if (!loading && (hasSupplyPercent || hasReadyStatus || hasRealTray))
            {
                raw["StatusReadiness"] = new Dictionary<string, object?>
                {
                    ["attempts"] = attempts,
                    ["ready"] = true,
                    ["hasSupplyPercent"] = hasSupplyPercent,
                    ["hasReadyStatus"] = hasReadyStatus,
                    ["hasRealTray"] = hasRealTray
                };
                return lastNodes;
            }

            Thread.Sleep(700);
        }

        raw["StatusReadiness"] = new Dictionary<string, object?>
        {
            ["attempts"] = attempts,
            ["ready"] = false,
            ["message"] = "Tempo limite aguardando a janela Lexmark concluir a consulta."
        };
        return lastNodes;
    }

    /// <summary>
    /// Same 300 ms polling as WaitForStatusWindow, but for the dashboard.
    /// </summary>
    private static AutomationElement? WaitForDashboardWindow(TimeSpan timeout)
    {
        DateTimeOffset deadline = DateTimeOffset.Now.Add(timeout);
        while (DateTimeOffset.Now < deadline)
        {
            AutomationElement? window = FindDashboardWindow();
            if (window is not null)
            {
                return window;
            }
            Thread.Sleep(300);
        }
        return null;
    }

    /// <summary>
    /// Searches only top-level windows. A status title that also names the vendor matches any
    /// printer, so the first vendor status window wins. Otherwise the title must contain the
    /// printer name, unless that name is blank.
    /// </summary>
    private static AutomationElement? FindStatusWindow(PrinterDiagnostic printer)
    {
        foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
        {
            string name = SafeCurrentName(window);
            if (!name.Contains("Status da impressora", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (name.Contains("Lexmark", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(printer.Name) ||
                name.Contains(printer.Name, StringComparison.OrdinalIgnoreCase))
            {
                return window;
            }
        }

        return null;
    }

    /// <summary>
    /// Printer-independent lookup, used only for cleanup.
    /// </summary>
    private static AutomationElement? FindStatusWindowForAnyLexmark()
    {
        foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
        {
            string name = SafeCurrentName(window);
            if (name.Contains("Status da impressora", StringComparison.OrdinalIgnoreCase) &&
                name.Contains("Lexmark", StringComparison.OrdinalIgnoreCase))
            {
                return window;
            }
        }
        return null;
    }

    /// <summary>
    /// The dashboard is recognised by a title containing both the vendor name and "Página inicial".
    /// </summary>
    private static AutomationElement? FindDashboardWindow()
    {
        foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
        {
            string name = SafeCurrentName(window);
            if (name.Contains("Lexmark", StringComparison.OrdinalIgnoreCase) &&
                name.Contains("Página inicial", StringComparison.OrdinalIgnoreCase))
            {
                return window;
            }
        }

        return null;
    }

    /// <summary>
    /// Pre-order depth-first search. An exception inside one subtree returns null for that subtree
    /// only, and the parent moves on to its next child.
    /// </summary>
    private static AutomationElement? FindFirstDescendant(AutomationElement root, Func<AutomationElement, bool> predicate)
    {
        try
        {
            if (predicate(root))
            {
                return root;
            }

            foreach (AutomationElement child in root.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                AutomationElement? found = FindFirstDescendant(child, predicate);
                if (found is not null)
                {
                    return found;
                }
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// BuildNode snapshots the entire tree when enumeration starts. The nodes are then yielded in
    /// pre-order.
    /// </summary>
    private static IEnumerable<UiNode> Flatten(AutomationElement root)
    {
        UiNode rootNode = BuildNode(root);
        yield return rootNode;
        // Children are UiNode, so this calls the UiNode overload and does not query the live tree
        // again.
        foreach (UiNode node in rootNode.Children.SelectMany(Flatten))
        {
            yield return node;
        }
    }

    private static IEnumerable<UiNode> Flatten(UiNode root)
    {
        yield return root;
        foreach (UiNode node in root.Children.SelectMany(Flatten))
        {
            yield return node;
        }
    }

    /// <summary>
    /// Recursively snapshots an element and all its descendants. Each property read falls back to
    /// an empty value on failure. If listing children fails partway, the children added so far are
    /// kept.
    /// </summary>
    private static UiNode BuildNode(AutomationElement element)
    {
        UiNode node = new()
        {
            Name = SafeCurrentName(element),
            Value = SafeValue(element),
            LegacyValue = SafeLegacyValue(element),
            RangeValue = SafeRangeValue(element),
            AutomationId = SafeAutomationId(element),
            ControlType = SafeControlType(element),
            Bounds = SafeBounds(element)
        };

        try
        {
            foreach (AutomationElement child in element.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                node.Children.Add(BuildNode(child));
            }
        }
        catch
        {
        }

        return node;
    }

    /// <summary>
    /// Returns the first non-blank entry among the four after an entry containing the label,
    /// skipping entries that repeat the label. If one occurrence has no candidate, later
    /// occurrences are tried. Example: ["Status da impressora:", "Pronta"] gives "Pronta".
    /// </summary>
    private static string ValueAfter(List<string> names, string label)
    {
        for (int index = 0; index < names.Count; index++)
        {
            if (names[index].Contains(label, StringComparison.OrdinalIgnoreCase))
            {
                // Checks positions index+1 through index+4, cut off at the end of the list.
                for (int next = index + 1; next < Math.Min(names.Count, index + 5); next++)
                {
                    string candidate = names[next].Trim();
                    if (!string.IsNullOrWhiteSpace(candidate) && !candidate.Contains(label, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }
        }

        return "";
    }

    /// <summary>
    /// Checks positions start through start+distance-1 for the first 0 to 100 percentage. Example:
    /// "150%" is rejected and the search continues, while "Aprox. 80%" gives 80.
    /// </summary>
    private static int? FindNextPercent(List<string> names, int start, int distance)
    {
        for (int index = start; index < Math.Min(names.Count, start + distance); index++)
        {
            Match match = Regex.Match(names[index], @"\b(\d{1,3})\s*%");
            if (match.Success && int.TryParse(match.Groups[1].Value, out int value) && value >= 0 && value <= 100)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// The trailing colon is required, which separates labels from value text that may contain the
    /// same words.
    /// </summary>
    private static bool IsConsumableLabel(string label)
    {
        if (!label.EndsWith(":", StringComparison.Ordinal))
        {
            return false;
        }

        return ContainsAny(label, "Imagem", "Image", "manuten", "maintenance", "fotocondutor", "photoconductor", "fusor", "fuser", "toner", "cartucho", "cartridge");
    }

    /// <summary>
    /// Checks run in order, so the imaging and maintenance checks win over toner. Accepted labels
    /// matching none of these, e.g. "Fusor:", keep their own text without the colon.
    /// </summary>
    private static string NormalizeConsumableName(string label)
    {
        string cleaned = label.Trim().TrimEnd(':');
        if (ContainsAny(cleaned, "Kit de Imagem", "Unidade de Imagem", "Imaging"))
        {
            return "Unidade de imagem";
        }
        if (ContainsAny(cleaned, "manuten", "maintenance"))
        {
            return "Kit de manutenção";
        }
        if (ContainsAny(cleaned, "toner", "cartucho", "cartridge"))
        {
            return "Toner preto";
        }
        return cleaned;
    }

    /// <summary>
    /// Matches by case-insensitive name. An existing entry keeps its name but takes the new value,
    /// the percent unit and this provider as source.
    /// </summary>
    private static void AddOrReplaceConsumable(PrinterDiagnostic printer, string name, int value, string rawName)
    {
        ConsumableValue? existing = printer.Consumables.FirstOrDefault(item =>
            string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            printer.Consumables.Add(new ConsumableValue
            {
                Name = name,
                Value = value,
                Unit = "percent",
                Source = ProviderName
            });
            return;
        }

        existing.Value = value;
        existing.Unit = "percent";
        existing.Source = ProviderName;
    }

    /// <summary>
    /// Null fields interpolate as empty text, so any one field naming the vendor is enough.
    /// </summary>
    private static bool IsLexmarkPrinter(PrinterDiagnostic printer)
    {
        string haystack = $"{printer.Manufacturer} {printer.Model} {printer.DriverName} {printer.Name}";
        return haystack.Contains("Lexmark", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or blank text is false for every token, which the field and deviceType checks rely on.
    /// </summary>
    private static bool ContainsAny(string? text, params string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return tokens.Any(token => text.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reading a property of an element that has since disappeared throws, so every Safe helper
    /// returns an empty value instead.
    /// </summary>
    private static string SafeCurrentName(AutomationElement element)
    {
        try
        {
            return element.Current.Name ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Only elements with the Value pattern yield text. Others give an empty string.
    /// </summary>
    private static string SafeValue(AutomationElement element)
    {
        try
        {
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out object? pattern) && pattern is ValuePattern value)
            {
                return value.Current.Value ?? "";
            }
        }
        catch
        {
        }

        return "";
    }

    private static string SafeLegacyValue(AutomationElement element)
    {
        return "";
    }

    /// <summary>
    /// Rounds and appends "%", so range controls feed the percentage search. Example: 56.6 becomes
    /// "57%". Math.Round rounds halves to even, so 56.5 becomes "56%". NaN and infinity give an
    /// empty string.
    /// </summary>
    private static string SafeRangeValue(AutomationElement element)
    {
        try
        {
            if (element.TryGetCurrentPattern(RangeValuePattern.Pattern, out object? pattern) && pattern is RangeValuePattern range)
            {
                double value = range.Current.Value;
                if (double.IsFinite(value))
                {
                    double rounded = Math.Round(value);
                    return rounded.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
                }
            }
        }
        catch
        {
        }

        return "";
    }

    private static string SafeAutomationId(AutomationElement element)
    {
        try
        {
            return element.Current.AutomationId ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static string SafeControlType(AutomationElement element)
    {
        try
        {
            return element.Current.ControlType.ProgrammaticName ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Empty or zero-size rectangles give null, which excludes the node from the label search in
    /// the visual gauge.
    /// </summary>
    private static Dictionary<string, double>? SafeBounds(AutomationElement element)
    {
        try
        {
            Rect rect = element.Current.BoundingRectangle;
            if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
            {
                return null;
            }

            return new Dictionary<string, double>
            {
                ["left"] = rect.Left,
                ["top"] = rect.Top,
                ["right"] = rect.Right,
                ["bottom"] = rect.Bottom,
                ["width"] = rect.Width,
                ["height"] = rect.Height
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses the first run of digits anywhere in the text, e.g. "Capacidade 250" gives 250. No
    /// digits, or a number too large for int, returns false with null.
    /// </summary>
    private static bool TryParseInt(string value, out int? number)
    {
        number = null;
        Match match = Regex.Match(value, @"\d+");
        if (!match.Success || !int.TryParse(match.Value, out int parsed))
        {
            return false;
        }

        number = parsed;
        return true;
    }

    /// <summary>
    /// Detached snapshot of one automation element, so parsing does not touch the live window
    /// again. The string fields are never null.
    /// </summary>
    private sealed class UiNode
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
        public string LegacyValue { get; set; } = "";
        public string RangeValue { get; set; } = "";
        public string AutomationId { get; set; } = "";
        public string ControlType { get; set; } = "";
        public Dictionary<string, double>? Bounds { get; set; }
        public List<UiNode> Children { get; set; } = new();
    }

    /// <summary>
    /// ParsedName is the normalized name used to match consumables, SourceName is the label as
    /// shown, and Value is 0 to 100.
    /// </summary>
    private sealed class ConsumableReading
    {
        public string Name { get; set; } = "";
        public string SourceName { get; set; } = "";
        public int Value { get; set; }
    }
}
