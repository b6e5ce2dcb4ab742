/*
 * Starts in one of three modes chosen by the arguments: --service hands the process to the service
 * host, --resident shows a tray icon whose timer and menu start collections, and no argument shows
 * an admin sign-in that gates the console. All modes share RunDiagnostic, which runs the providers
 * in a fixed order into one report and writes its JSON and log files. They also share
 * CollectAndSendAsync, which validates settings, runs the diagnostic, resolves the selected
 * printers, posts them and maps each outcome to an exit code. The static resident fields are
 * shared by the tray's timer and menu handlers, and _residentCollecting keeps a second pass from
 * starting while one runs.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;

namespace WindowsPrinterDiagnostic;

/// <summary>
/// Starts the collector as the administrative console (no argument), the tray resident
/// (--resident) or the supervisor service (--service), and holds the collection run the three
/// share.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Joined both with GetDataDirectory (GetSettingsPath) and with a caller's dataDirectory, so
    /// these name the same file whenever the caller passes GetDataDirectory().
    /// </summary>
    private const string SettingsFileName = "printer-collector-settings.json";
    /// <summary>
    /// Outcome of the last resident pass, kept only in memory and copied into the state file by
    /// WriteResidentState; it stays null until a pass finishes.
    /// </summary>
    private static int? _residentLastExitCode;
    /// <summary>
    /// Set only when a pass returns exit code 0, so failed passes leave the previous success time
    /// in place.
    /// </summary>
    private static DateTimeOffset? _residentLastSuccessAt;
    /// <summary>
    /// True only while RunResidentCollectionAsync is running; a pass started meanwhile returns -1
    /// at once.
    /// </summary>
    private static bool _residentCollecting;

    [STAThread]
    private static void Main(string[] args)
    {
        // Checked before the data directory is created and before WinForms is initialized, so
        // service mode skips all UI setup.
        if (args.Contains("--service", StringComparer.OrdinalIgnoreCase))
        {
            ServiceBase.Run(new CollectorWindowsService());
            return;
        }

        // Created before the resident or the console reads settings or writes its state and log
        // files there.
        Directory.CreateDirectory(GetDataDirectory());
        ApplicationConfiguration.Initialize();
        if (args.Contains("--resident", StringComparer.OrdinalIgnoreCase))
        {
            RunResident();
            return;
        }

        // The form is disposed when Main returns, after the console's message loop has ended.
        using var login = new AdminLoginForm(AppSettings.Load(GetSettingsPath()));
        // A cancelled or closed sign-in ends the process without opening the console.
        if (login.ShowDialog() != DialogResult.OK || login.Identity is null)
            return;
        Application.Run(new MainForm(login.Identity));
    }

    /// <summary>
    /// The folder holding the application's assembly; the tray uses it as the working directory of
    /// the console it launches.
    /// </summary>
    public static string GetExecutableDirectory() => AppContext.BaseDirectory;

    /// <summary>
    /// CommonApplicationData is machine-wide, so the service, the tray resident and the console all
    /// compute the same folder.
    /// </summary>
    public static string GetDataDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Obrelin",
        "PrinterCollector");

    public static string GetSettingsPath() => Path.Combine(GetDataDirectory(), SettingsFileName);

    /// <summary>
    /// Runs every provider in its own ProviderResult, so a failing provider is recorded and the
    /// others still run, then writes printer-diagnostic.json and printer-diagnostic.log.
    /// </summary>
    public static DiagnosticReport RunDiagnostic(string dataDirectory)
    {
        // Created here as well, because callers may pass any folder.
        Directory.CreateDirectory(dataDirectory);
        var settings = AppSettings.Load(Path.Combine(dataDirectory, SettingsFileName));
        var report = new DiagnosticReport
        {
            CollectorVersion = typeof(Program).Assembly.GetName().Version?.ToString(),
            MachineName = Environment.MachineName,
            UserName = $"{Environment.UserDomainName}\\{Environment.UserName}",
            CollectorInstallationId = settings.CollectorInstallationId,
            CollectionIntervalMinutes = settings.CollectionIntervalMinutes,
            StartedAt = DateTimeOffset.Now,
            JsonPath = Path.Combine(dataDirectory, "printer-diagnostic.json"),
            LogPath = Path.Combine(dataDirectory, "printer-diagnostic.log")
        };

        // RunProvider catches each provider's own exceptions, so this catch only gets what escapes
        // it, such as a failure in IsAdministrator; the providers not yet run are then skipped.
        try
        {
            report.IsAdministrator = MainForm.IsAdministrator();
            // The report's own list: every provider below fills or changes it in place, which is
            // why the call order matters.
            var printers = report.Printers;
            // The spooler's queues come first; WMI entries for the same queue name are merged into
            // them, so each printer appears once and the spooler's values win.
            RunProvider(report, "Windows Print Spooler", () => printers.AddRange(SpoolerProvider.Collect()));
            RunProvider(report, "WMI Win32_Printer", () => MergeByName(printers, WmiPrinterProvider.Collect()));
            RunProvider(report, "WMI Win32_PrinterConfiguration", () => WmiPrinterConfigurationProvider.Enrich(printers));
            RunProvider(report, "PnP and USB", () => PnpUsbProvider.Enrich(printers));
            RunProvider(report, "Bidirectional driver data", () => BidiProvider.Enrich(printers));
            RunProvider(report, "Windows bidirectional XML", () => BidiXmlProvider.Enrich(printers));
            RunProvider(report, "PrinterSettings capabilities", () => PrinterSettingsProvider.Enrich(printers));
            // The Lexmark providers need the manufacturer, model and port found above; the USB
            // NPA/PJL marker must exist before Status Center decides whether to open its window,
            // and the firmware query needs the identity the profile fills in.
            RunProvider(report, "Lexmark local status metadata", () => LexmarkLocalStatusProvider.Enrich(printers));
            RunProvider(report, "Lexmark driver package analysis", () => LexmarkDriverPackageProvider.Enrich(printers));
            RunProvider(report, "Lexmark USB NPA/PJL", () => LexmarkUsbNpaPjlProvider.Enrich(printers));
            RunProvider(report, "Lexmark Status Center", () => LexmarkStatusCenterUiProvider.Enrich(printers));
            RunProvider(report, "Lexmark official firmware utility", () => LexmarkFirmwareProvider.Enrich(printers));
        }
        catch (Exception exception)
        {
            report.FatalError = ExceptionInfo.From(exception);
        }

        // Reached after a fatal error too, so both files are still written; an exception while
        // writing them is not caught here and reaches the caller.
        report.FinishedAt = DateTimeOffset.Now;
        report.Summary = Summary.From(report.Printers, report.ProviderResults);
        File.WriteAllText(report.JsonPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        // BuildDiagnosticLog reads Summary, so Summary has to be set before this line.
        File.WriteAllLines(report.LogPath, BuildDiagnosticLog(report), Encoding.UTF8);
        return report;
    }

    /// <summary>
    /// The queue name is the one identifier every provider agrees on and that survives driver,
    /// port and provider changes between runs.
    /// </summary>
    public static string GetPrinterSelectionKey(PrinterDiagnostic printer) =>
        "queue:" + (printer.Name ?? "").Trim();

    /// <summary>
    /// The saved keys decide (ignoring case); while nothing is saved the USB printers are the
    /// selection, and saveDefaultSelection stores that default in the settings file so later runs
    /// keep the same printers.
    /// </summary>
    public static List<PrinterDiagnostic> ResolveSelectedPrinters(
        DiagnosticReport report,
        AppSettings settings,
        string settingsPath,
        bool saveDefaultSelection)
    {
        // Duplicate keys that differ only in case collapse into one entry.
        var savedKeys = new HashSet<string>(settings.SelectedPrinterKeys, StringComparer.OrdinalIgnoreCase);
        // Once PrinterSelectionSaved is true, an empty saved list selects no printer instead of
        // falling back to the USB default; CollectAndSendAsync then returns 4.
        if (savedKeys.Count > 0 || settings.PrinterSelectionSaved)
            return report.Printers.Where(printer => savedKeys.Contains(GetPrinterSelectionKey(printer))).ToList();

        // IsUsbPrinter decides the default selection.
        var usbPrinters = report.Printers.Where(printer => printer.IsUsbPrinter).ToList();
        // With no USB printer nothing is stored, so the next run tries the USB default again.
        if (saveDefaultSelection && usbPrinters.Count > 0)
        {
            settings.SelectedPrinterKeys = usbPrinters.Select(GetPrinterSelectionKey).ToList();
            // Only the selection is written: the file is reloaded, so unsaved form values held in
            // the caller's settings never reach the disk from here.
            var stored = AppSettings.Load(settingsPath);
            stored.SelectedPrinterKeys = settings.SelectedPrinterKeys;
            stored.Save(settingsPath);
            // Copied back so that the caller's settings carry the same installation id as the file
            // just saved.
            settings.CollectorInstallationId = stored.CollectorInstallationId;
        }

        return usbPrinters;
    }

    /// <summary>
    /// Returns 0 sent and accepted, 1 any other failure, 2 server settings invalid, 3 fatal
    /// diagnostic error, 4 no selected printer found, 5 refused by the server.
    /// </summary>
    public static async Task<int> CollectAndSendAsync(string dataDirectory)
    {
        // Created first because the automation log lives in this folder and is written before
        // anything else.
        Directory.CreateDirectory(dataDirectory);
        var logPath = Path.Combine(dataDirectory, "printer-collector-automation.log");
        try
        {
            var settingsPath = Path.Combine(dataDirectory, SettingsFileName);
            var settings = AppSettings.Load(settingsPath);
            AutomationLog(logPath, "Coleta e envio iniciados.");
            // Validate returns null when the server settings are usable, otherwise the message
            // logged below.
            var settingsError = settings.Validate();
            if (settingsError is not null)
            {
                AutomationLog(logPath, "Configuracao do servidor invalida: " + settingsError);
                return 2;
            }

            // RunDiagnostic writes its own JSON and log files; an exception here falls through to
            // the catch and gives 1.
            var report = RunDiagnostic(dataDirectory);
            AutomationLog(logPath, $"Diagnostico concluido: {report.Printers.Count} impressora(s), {report.Summary.FailedProviders} provedor(es) com erro.");
            if (report.FatalError is not null)
            {
                AutomationLog(logPath, "Erro fatal no diagnostico: " + report.FatalError.Message);
                return 3;
            }

            // Passing true stores the USB default selection the first time nothing is saved.
            var selected = ResolveSelectedPrinters(report, settings, settingsPath, true);
            if (selected.Count == 0)
            {
                AutomationLog(logPath, "Nenhuma impressora selecionada foi encontrada no diagnostico.");
                return 4;
            }

            // Saving creates the installation id on first use, as the console does before it sends.
            if (string.IsNullOrWhiteSpace(settings.CollectorInstallationId))
                settings.Save(settingsPath);
            var outgoing = MainForm.BuildSelectedReport(report, selected, settings);

            var ingestUri = settings.BuildIngestUri();
            AutomationLog(logPath, $"Enviando {selected.Count} impressora(s) para {ingestUri}.");
            // A new client is created and disposed on each call.
            using var client = MainForm.CreateHttpClient(settings);
            using var content = new StringContent(JsonSerializer.Serialize(outgoing, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, "application/json");
            // A network failure throws instead of returning a response and ends in the catch with
            // code 1.
            using var response = await client.PostAsync(ingestUri, content);
            // The body is read before the status check, so a refusal is logged together with the
            // server's own message.
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                AutomationLog(logPath, $"Servidor recusou a remessa: HTTP {(int)response.StatusCode} {response.ReasonPhrase}. Resposta: {body}");
                return 5;
            }

            AutomationLog(logPath, $"Remessa aceita: HTTP {(int)response.StatusCode}. Resposta: {body}");
            // Checked only for accepted posts; a refused post returns 5 before reaching this.
            if (ServerRequestsUpdate(body))
            {
                CollectorWindowsService.RequestImmediateUpdate(dataDirectory, body);
                AutomationLog(logPath, "O servidor pediu uma atualizacao; pedido entregue ao servico supervisor.");
            }
            return 0;
        }
        catch (Exception exception)
        {
            // Exception.ToString puts the type, message and stack trace in the log.
            AutomationLog(logPath, "Falha na coleta e envio: " + exception);
            return 1;
        }
    }

    /// <summary>
    /// Installs the ObrelinPrinterCollector service (this executable with --service) when it is
    /// missing and starts it; without the Windows service manager it reports why.
    /// </summary>
    public static (bool Success, string Message) EnsureSupervisorServiceAvailable()
    {
        const string serviceName = CollectorWindowsService.WindowsServiceName;
        try
        {
            // Names are compared ignoring case, and an existing service is started as it stands,
            // never reconfigured. sc.exe needs a space after each "name=", and the escaped quotes
            // keep a path with spaces as one part: C:\Program Files\X\c.exe becomes binPath=
            // "\"C:\Program Files\X\c.exe\" --service".
            if (!ServiceController.GetServices().Any(service => service.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase)))
                RunServiceControl($"create {serviceName} binPath= \"\\\"{Environment.ProcessPath}\\\" --service\" start= auto DisplayName= \"Obrelin Printer Collector\"");

            using var controller = new ServiceController(serviceName);
            // WaitForStatus throws a timeout exception after 30 seconds, which the catch below
            // turns into a false result with its message.
            if (controller.Status != ServiceControllerStatus.Running)
            {
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            return (true, "Servico supervisor ObrelinPrinterCollector instalado e em execucao.");
        }
        catch (Exception exception)
        {
            return (false, "O servico supervisor do Windows nao esta disponivel neste computador: " + exception.Message);
        }
    }

    /// <summary>
    /// One resident pass: the state file says "collecting" while it runs, then keeps the exit code
    /// and the time of the last accepted collection for the console.
    /// </summary>
    internal static async Task<int> RunResidentCollectionAsync(string dataDirectory)
    {
        // -1 lies outside the 0 to 5 codes of CollectAndSendAsync, so a skipped pass can be told
        // apart from a real outcome.
        if (_residentCollecting) return -1;
        _residentCollecting = true;
        try
        {
            WriteResidentState(dataDirectory, "collecting");
            // Task.Run moves the diagnostic and the HTTP post off the tray's UI thread;
            // CollectAndSendAsync catches its own failures, so this returns a code instead of
            // throwing.
            var exitCode = await Task.Run(() => CollectAndSendAsync(dataDirectory));
            _residentLastExitCode = exitCode;
            if (exitCode == 0) _residentLastSuccessAt = DateTimeOffset.Now;
            WriteResidentState(dataDirectory, "idle");
            return exitCode;
        }
        finally
        {
            // Cleared even when writing the state file throws, so one failed write does not block
            // every later pass.
            _residentCollecting = false;
        }
    }

    private static void RunResident()
    {
        var dataDirectory = GetDataDirectory();
        using var menu = new ContextMenuStrip();
        // Starts this executable again with no argument, which opens the sign-in and console in a
        // separate process.
        menu.Items.Add("Abrir coletor", null, (_, _) => Process.Start(new ProcessStartInfo
        {
            FileName = Environment.ProcessPath!,
            UseShellExecute = true,
            WorkingDirectory = GetExecutableDirectory()
        }));
        // The exit code is discarded; the state file written by RunResidentCollectionAsync records
        // it.
        menu.Items.Add("Coletar e enviar agora", null, async (_, _) => await RunResidentCollectionAsync(dataDirectory));
        using var tray = new NotifyIcon
        {
            Icon = CollectorTheme.CreateApplicationIcon(),
            Text = "Obrelin - Coletor residente",
            ContextMenuStrip = menu,
            Visible = true
        };

        // The settings are read again on every tick, so a schedule changed in the console applies
        // from the next interval on.
        using var timer = new System.Windows.Forms.Timer();
        // At least one minute: 0 or a negative value gives 60,000 ms, and 15 gives 900,000 ms.
        void Schedule(AppSettings settings) => timer.Interval = Math.Max(1, settings.CollectionIntervalMinutes) * 60_000;
        // The first scheduled pass runs one full interval after startup, not at startup.
        timer.Tick += async (_, _) =>
        {
            var settings = AppSettings.Load(GetSettingsPath());
            Schedule(settings);
            // With the schedule disabled the timer keeps ticking, so enabling it in the settings
            // takes effect on the next tick.
            if (settings.ScheduledCollectionEnabled)
                await RunResidentCollectionAsync(dataDirectory);
        };
        Schedule(AppSettings.Load(GetSettingsPath()));
        // Written at startup so the state file shows this process as idle, with no exit code yet,
        // before any pass.
        WriteResidentState(dataDirectory, "idle");
        timer.Start();
        // A message loop with no form keeps the tray icon, its menu and the timer working.
        Application.Run();
    }

    private static void WriteResidentState(string dataDirectory, string status)
    {
        // System.Text.Json uses these property names as written, so the file's keys are status,
        // lastExitCode, lastSuccessAt, processId and updatedAt.
        var state = new
        {
            status,
            lastExitCode = _residentLastExitCode,
            lastSuccessAt = _residentLastSuccessAt,
            processId = Environment.ProcessId,
            updatedAt = DateTimeOffset.Now
        };
        // The file is overwritten on every change, so it holds only the latest state.
        File.WriteAllText(Path.Combine(dataDirectory, "printer-collector-resident-state.json"),
            JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    private static void RunProvider(DiagnosticReport report, string name, Action provider)
    {
        var result = ProviderResult.Start(name);
        try
        {
            provider();
            // Success means only that the provider did not throw; per-printer errors recorded
            // under this provider's name in ProviderErrors are counted, not treated as a failure.
            // With 3 printers and 1 such error the message reads "3 impressora(s) no inventario; 1
            // com erro registrado."
            result.Success = true;
            var printerErrors = report.Printers.Count(printer => printer.ProviderErrors.ContainsKey(name));
            result.Message = $"{report.Printers.Count} impressora(s) no inventario; {printerErrors} com erro registrado.";
        }
        catch (Exception exception)
        {
            result.Message = exception.Message;
            result.Error = ExceptionInfo.From(exception);
        }
        // Set on both outcomes, and results are added in call order, so the log lists providers in
        // the order they ran.
        result.FinishedAt = DateTimeOffset.Now;
        report.ProviderResults.Add(result);
    }

    private static void MergeByName(List<PrinterDiagnostic> printers, IEnumerable<PrinterDiagnostic> found)
    {
        foreach (var printer in found)
        {
            // Matching ignores case and searches the list once per found printer. Two printers
            // without a name match each other, and a repeated name within found is merged into the
            // first one added.
            var existing = printers.FirstOrDefault(item => string.Equals(item.Name, printer.Name, StringComparison.OrdinalIgnoreCase));
            if (existing is null) printers.Add(printer);
            else existing.MergeFrom(printer);
        }
    }

    private static IEnumerable<string> BuildDiagnosticLog(DiagnosticReport report)
    {
        yield return $"{report.StartedAt:O} Diagnostico {report.CollectorVersion} iniciado em {report.MachineName} por {report.UserName}.";
        foreach (var provider in report.ProviderResults)
        {
            // A result with no FinishedAt gets a duration of 0 ms.
            var duration = ((provider.FinishedAt ?? provider.StartedAt) - provider.StartedAt).TotalMilliseconds;
            // A failure with no recorded error gives just "FALHA ".
            var outcome = provider.Success ? "OK" : "FALHA " + provider.Error?.Type;
            yield return $"{provider.StartedAt:O} [{outcome}] {provider.Name} ({duration:0} ms): {provider.Message}";
        }
        if (report.FatalError is not null)
            yield return $"{report.FinishedAt:O} Erro fatal: {report.FatalError.Type}: {report.FatalError.Message}";
        yield return $"{report.FinishedAt:O} Diagnostico concluido: {report.Summary.TotalPrinters} impressora(s), {report.Summary.SuccessfulProviders} provedor(es) OK, {report.Summary.FailedProviders} com erro.";
    }

    private static bool ServerRequestsUpdate(string body)
    {
        try
        {
            // An empty or non-JSON body throws JsonException and counts as no request; only a JSON
            // true value counts, so a string "true" does not.
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("updateRequested", out var value)
                && value.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void RunServiceControl(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        })!;
        // Standard output is read to the end before WaitForExit, so a full output pipe cannot
        // leave sc.exe waiting forever.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The exception carries sc.exe's output and is caught by EnsureSupervisorServiceAvailable.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"sc.exe {arguments} terminou com {process.ExitCode}: {output.Trim()}");
    }

    private static void AutomationLog(string path, string message)
    {
        // Write errors are swallowed, so a log that cannot be written never changes the exit code
        // of a collection.
        try { File.AppendAllText(path, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}", Encoding.UTF8); }
        catch { }
    }
}
