/*
 * Keeps a newline-delimited JSON support log and runs the Windows service that supervises the
 * collector's interactive resident process. CollectorSupportLog serializes each record with
 * process, user and elevation context, rotates the file at 20 MiB under a lock, and can log an
 * operational snapshot of settings, data files, service status and running collector processes.
 * CollectorWindowsService starts a background loop when the service starts. Every 30 seconds the
 * loop writes a health file, removes legacy scheduled tasks until that succeeds, runs the updater
 * on request or on a four-hour schedule, and relaunches the resident in a user session through
 * Win32 token and process APIs when none is found. Session logon and unlock notifications use the
 * same launch path.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace WindowsPrinterDiagnostic;

/// <summary>
/// Static writer for the support log. Write swallows every failure, so callers can log from any
/// path without guarding it.
/// </summary>
internal static class CollectorSupportLog
{
    /// <summary>
    /// 20 MiB is 20,971,520 bytes. The size is checked before each append, so the file can pass
    /// this limit by one record until the next write rotates it.
    /// </summary>
    private const long MaximumLogBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Serializes rotation and append between threads of this process. Other processes appending to
    /// the same file are not covered by this lock.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Recomputed, and the folder re-created, on every access. It prefers a Logs folder next to the
    /// executable.
    /// </summary>
    public static string DirectoryPath
    {
        get
        {
            var preferred = Path.Combine(Program.GetExecutableDirectory(), "Logs");
            try
            {
                Directory.CreateDirectory(preferred);
                return preferred;
            }
            catch
            {
                // Used when creating the preferred folder throws, for example without write access
                // there. An exception from this second CreateDirectory propagates to the caller.
                var fallback = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Obrelin",
                    "PrinterCollector",
                    "SupportLogs");
                Directory.CreateDirectory(fallback);
                return fallback;
            }
        }
    }

    /// <summary>
    /// Resolves through DirectoryPath, so each read may create the directory.
    /// </summary>
    public static string FilePath => Path.Combine(DirectoryPath, "collector-support-diagnostic.log");

    /// <summary>
    /// Builds one JSON object per call and appends it as a single line. data goes into details
    /// unchanged, and the exception is split into type, message, HResult as eight hex digits, stack
    /// and full text. Any failure, including serializing data, ends in the empty catch.
    /// </summary>
    public static void Write(string action, string stage, string message, Exception? exception = null, object? data = null)
    {
        try
        {
            // Disposed as soon as SessionId is read. The session id separates records written by
            // processes in different Windows sessions.
            using var process = Process.GetCurrentProcess();
            var record = JsonSerializer.Serialize(new
            {
                timestamp = DateTimeOffset.Now, action, stage, message,
                processId = Environment.ProcessId, sessionId = process.SessionId,
                managedThreadId = Environment.CurrentManagedThreadId,
                version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "unknown",
                machine = Environment.MachineName,
                user = $"{Environment.UserDomainName}\\{Environment.UserName}",
                elevated = IsAdministrator(), executablePath = Environment.ProcessPath,
                details = data,
                exception = exception is null ? null : new
                {
                    type = exception.GetType().FullName, message = exception.Message,
                    hresult = $"0x{exception.HResult:X8}", stack = exception.StackTrace,
                    full = exception.ToString()
                }
            });

            lock (Sync)
            {
                // Rotation runs inside the lock so two threads cannot both move the file and send
                // an append into the renamed copy.
                RotateIfNecessary();
                // UTF8Encoding(false) writes no byte-order mark, so appends never insert a BOM in
                // the middle of the file.
                File.AppendAllText(FilePath, record + Environment.NewLine, new UTF8Encoding(false));
            }
        }
        catch
        {
            // O suporte jamais deve impedir coleta, atualização ou impressão.
        }
    }

    /// <summary>
    /// Gathers paths, settings, data-file metadata, and service and process state into one
    /// dictionary, then logs it through Write with reason as the stage. For the API token and
    /// installation id, only whether they are set is recorded, not their values. The two JSON state
    /// files are embedded as text, truncated by ReadTextFile.
    /// </summary>
    public static void WriteOperationalSnapshot(string reason, AppSettings settings)
    {
        var snapshot = new Dictionary<string, object?>
        {
            ["reason"] = reason,
            ["executableDirectory"] = Program.GetExecutableDirectory(),
            ["dataDirectory"] = Program.GetDataDirectory(),
            ["settingsPath"] = Program.GetSettingsPath(),
            ["settingsExists"] = File.Exists(Program.GetSettingsPath()),
            ["serverBaseUrl"] = settings.ServerBaseUrl,
            ["endpointPath"] = settings.EndpointPath,
            ["apiTokenConfigured"] = !string.IsNullOrWhiteSpace(settings.ApiToken),
            ["collectorInstallationIdConfigured"] = !string.IsNullOrWhiteSpace(settings.CollectorInstallationId),
            ["autoSendAfterCollection"] = settings.AutoSendAfterCollection,
            ["scheduledCollectionEnabled"] = settings.ScheduledCollectionEnabled,
            ["collectionIntervalMinutes"] = settings.CollectionIntervalMinutes,
            ["selectedPrinterCount"] = settings.SelectedPrinterKeys.Count,
            ["selectedPrinterKeys"] = settings.SelectedPrinterKeys.ToArray(),
            ["diagnosticJson"] = DescribeFile(Path.Combine(Program.GetDataDirectory(), "printer-diagnostic.json")),
            ["diagnosticLog"] = DescribeFile(Path.Combine(Program.GetDataDirectory(), "printer-diagnostic.log")),
            ["automationLog"] = DescribeFile(Path.Combine(Program.GetDataDirectory(), "printer-collector-automation.log")),
            ["residentState"] = ReadTextFile(Path.Combine(Program.GetDataDirectory(), "printer-collector-resident-state.json")),
            ["installValidation"] = ReadTextFile(Path.Combine(Program.GetDataDirectory(), "printer-collector-install-validation.json"))
        };

        // Reads the service status in its own try, so a missing service or an access error becomes
        // a serviceError entry instead of aborting the snapshot.
        try
        {
            using var service = new ServiceController(CollectorWindowsService.WindowsServiceName);
            snapshot["serviceStatus"] = service.Status.ToString();
            snapshot["serviceCanStop"] = service.CanStop;
        }
        catch (Exception exception) { snapshot["serviceError"] = exception.ToString(); }

        try
        {
            // Each Process is disposed inside the projection after its fields are read. ToArray
            // forces this to happen here, not later when Write serializes the snapshot.
            snapshot["collectorProcesses"] = Process.GetProcessesByName("ObrelinPrinterCollector")
                .Select(process =>
                {
                    using (process)
                    {
                        // SafeGet turns a property that throws into null, or into false for
                        // HasExited, so one unreadable process does not drop the whole list.
                        return new
                        {
                            processId = process.Id, sessionId = process.SessionId,
                            hasExited = SafeGet(() => process.HasExited),
                            startTime = SafeGet<DateTime?>(() => process.StartTime),
                            workingSetBytes = SafeGet<long?>(() => process.WorkingSet64)
                        };
                    }
                })
                .ToArray();
        }
        catch (Exception exception) { snapshot["processEnumerationError"] = exception.ToString(); }

        Write("operational-snapshot", reason, "Collector operational snapshot.", data: snapshot);
    }

    /// <summary>
    /// Creates the directory before handing it to the shell, which opens it in the default folder
    /// viewer. Exceptions here are not caught.
    /// </summary>
    public static void OpenDirectory()
    {
        Directory.CreateDirectory(DirectoryPath);
        Process.Start(new ProcessStartInfo(DirectoryPath) { UseShellExecute = true });
    }

    /// <summary>
    /// Returns exists=false for a missing file, or exists=false plus the message when reading
    /// metadata throws. Either way the result stays serializable for the snapshot.
    /// </summary>
    private static object DescribeFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return new { path, exists = false };
            var info = new FileInfo(path);
            return new { path, exists = true, bytes = info.Length, createdUtc = info.CreationTimeUtc, modifiedUtc = info.LastWriteTimeUtc };
        }
        catch (Exception exception) { return new { path, exists = false, error = exception.Message }; }
    }

    /// <summary>
    /// Returns placeholder text instead of throwing: a Portuguese marker for a missing file, or the
    /// failure text. Content longer than 32,000 characters is cut to its first 32,000 characters
    /// plus a truncation marker.
    /// </summary>
    private static string ReadTextFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return "(arquivo inexistente)";
            var text = File.ReadAllText(path, Encoding.UTF8);
            return text.Length <= 32_000 ? text : text[..32_000] + "...(truncado)";
        }
        catch (Exception exception) { return "Falha ao ler: " + exception; }
    }

    /// <summary>
    /// Keeps one older generation. A file at or above the limit replaces any existing .1 file, so
    /// the two files together stay near twice MaximumLogBytes.
    /// </summary>
    private static void RotateIfNecessary()
    {
        var path = FilePath;
        if (!File.Exists(path) || new FileInfo(path).Length < MaximumLogBytes) return;
        File.Move(path, path + ".1", true);
    }

    /// <summary>
    /// True only when the current token is in the Administrators role. Under UAC, an unelevated
    /// administrator reports false.
    /// </summary>
    private static bool IsAdministrator()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(identity)
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns default(T) on any exception, which is null for the nullable types the snapshot
    /// passes.
    /// </summary>
    private static T? SafeGet<T>(Func<T> callback)
    {
        try { return callback(); }
        catch { return default; }
    }
}

/// <summary>
/// Service host whose only long-running work is RunAsync on a thread-pool task. The static helpers
/// use no instance state, so both the loop and the session handler call them.
/// </summary>
internal sealed class CollectorWindowsService : ServiceBase
{
    /// <summary>
    /// The snapshot's ServiceController lookup uses this same constant.
    /// </summary>
    internal const string WindowsServiceName = "ObrelinPrinterCollector";
    internal const string ResidentTaskName = "Obrelin Printer Collector";
    /// <summary>
    /// Written by RequestImmediateUpdate and renamed away by ConsumeImmediateUpdateRequest. The
    /// file's presence alone forces an update check.
    /// </summary>
    private const string UpdateRequestFileName = "printer-collector-update-request.json";
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// Legacy task removal first runs this long after start. When a pass fails, it is retried one
    /// minute later.
    /// </summary>
    private static readonly TimeSpan LegacyCleanupDelay = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Each name is ended and then deleted. The full list is recorded in the topology file once
    /// every deletion succeeds.
    /// </summary>
    private static readonly string[] LegacyTaskNames =
    [
        "Obrelin Printer Collector",
        "Obrelin Printer Collector Worker",
        "Obrelin Printer Collector Update",
        "ObrelinPrinterCollector",
        "Windows Printer Diagnostic"
    ];

    /// <summary>
    /// Set by OnStart and cleared by StopWorker. Together with _worker, these are the only instance
    /// state.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private Task? _worker;

    /// <summary>
    /// CanHandleSessionChangeEvent must be set for OnSessionChange to be called. AutoLog makes
    /// ServiceBase write start and stop entries to the event log.
    /// </summary>
    public CollectorWindowsService()
    {
        ServiceName = WindowsServiceName;
        CanStop = true;
        CanShutdown = true;
        CanHandleSessionChangeEvent = true;
        AutoLog = true;
    }

    /// <summary>
    /// Returns at once so the service control manager sees the start complete. The loop runs on the
    /// thread pool with the token that StopWorker cancels.
    /// </summary>
    protected override void OnStart(string[] args)
    {
        _cancellation = new CancellationTokenSource();
        _worker = Task.Run(() => RunAsync(_cancellation.Token));
    }

    /// <summary>
    /// Stop and system shutdown both go through StopWorker.
    /// </summary>
    protected override void OnStop() => StopWorker();
    protected override void OnShutdown() => StopWorker();

    /// <summary>
    /// Only logon and unlock launch the resident. The launch runs on the thread pool so the
    /// notification callback returns quickly.
    /// </summary>
    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        base.OnSessionChange(changeDescription);
        if (changeDescription.Reason is
            SessionChangeReason.SessionLogon or SessionChangeReason.SessionUnlock)
        {
            // A negative id is treated as unknown, and the launch falls back to the console and
            // explorer sessions. For example, a logon in session 3 tries session 3 first.
            uint? sessionId = changeDescription.SessionId < 0
                ? null
                : (uint)changeDescription.SessionId;
            Task.Run(() => TryStartResidentProcess(GetServiceLogPath(), sessionId));
        }
    }

    /// <summary>
    /// Cancel wakes the 30-second delay so the loop exits at its next condition check. The wait is
    /// capped at 20 seconds and any wait exception is ignored before the source is disposed and
    /// both fields are cleared.
    /// </summary>
    private void StopWorker()
    {
        _cancellation?.Cancel();
        try { _worker?.Wait(TimeSpan.FromSeconds(20)); }
        catch { }
        _cancellation?.Dispose();
        _cancellation = null;
        _worker = null;
    }

    /// <summary>
    /// The first update check and legacy cleanup both fall two minutes after start. An exception in
    /// one pass is logged and the loop continues after the delay. When the updater returns 10, the
    /// loop ends without waiting for cancellation.
    /// </summary>
    private static async Task RunAsync(CancellationToken cancellationToken)
    {
        var dataDirectory = Program.GetDataDirectory();
        Directory.CreateDirectory(dataDirectory);
        var logPath = GetServiceLogPath();
        var nextUpdate = DateTimeOffset.UtcNow.AddMinutes(2);
        var legacyCleanupAfter = DateTimeOffset.UtcNow.Add(LegacyCleanupDelay);
        var legacyCleanupCompleted = false;
        ServiceLog(logPath, "Service 2.1 started; supervising the interactive USB collection resident directly.");
        // Tried once immediately, so a resident appears without waiting for the first loop pass.
        TryStartResidentProcess(logPath);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                WriteHealthState(dataDirectory);
                // Cleanup is deferred while an update bootstrapper process exists, and also when
                // that check itself fails.
                if (!legacyCleanupCompleted
                    && DateTimeOffset.UtcNow >= legacyCleanupAfter
                    && !IsUpdateBootstrapperRunning())
                {
                    // A failed pass reschedules one minute ahead. For example, a failure two
                    // minutes after start is retried at the first pass at least three minutes
                    // after start.
                    legacyCleanupCompleted = CleanupLegacyScheduledTasks(dataDirectory, logPath);
                    if (!legacyCleanupCompleted)
                        legacyCleanupAfter = DateTimeOffset.UtcNow.AddMinutes(1);
                }
                // The request file is removed before the schedule is tested, so a request forces
                // one check and is logged with forced=true.
                var updateRequested = ConsumeImmediateUpdateRequest(dataDirectory, logPath);
                if (updateRequested || DateTimeOffset.UtcNow >= nextUpdate)
                {
                    // Settings are reloaded from disk for each check, so edits take effect without
                    // restarting the service.
                    var code = await CollectorAutoUpdater.CheckAndInstallAsync(
                        AppSettings.Load(Program.GetSettingsPath()), dataDirectory, waitForCurrentProcess: false);
                    ServiceLog(logPath, $"Signed update check completed with code {code}; forced={updateRequested}.");
                    if (code == 10) break;
                    // The next scheduled check counts from this one, so a forced check also pushes
                    // the periodic check four hours out.
                    nextUpdate = DateTimeOffset.UtcNow.Add(UpdateInterval);
                }
                // Relaunches the resident whenever the WMI check finds none, at most once per
                // 30-second pass.
                if (!IsResidentRunning()) TryStartResidentProcess(logPath);
            }
            catch (Exception exception) { ServiceLog(logPath, "Service loop error: " + exception); }
            // Cancellation during the delay is caught, so the loop condition, not an exception,
            // ends RunAsync.
            try { await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken); }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Writes the request to a temporary file and renames it over the final name, so the service
    /// loop never reads a partly written file. Only a SHA-256 hex digest of the server response is
    /// stored, not the response itself.
    /// </summary>
    internal static void RequestImmediateUpdate(string dataDirectory, string serverResponse)
    {
        Directory.CreateDirectory(dataDirectory);
        var path = Path.Combine(dataDirectory, UpdateRequestFileName);
        var temporaryPath = path + ".tmp";
        var request = new
        {
            requestedAt = DateTimeOffset.Now,
            reason = "server-collection-response",
            responseHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serverResponse)))
        };
        File.WriteAllText(
            temporaryPath,
            JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        File.Move(temporaryPath, path, true);
    }

    /// <summary>
    /// Returns true once per request: renaming the file to a timestamped processed name means the
    /// next pass finds nothing. Two requests in the same second get the same name, and the later
    /// rename overwrites the earlier record. If the rename fails, the request stays in place and is
    /// retried next pass.
    /// </summary>
    private static bool ConsumeImmediateUpdateRequest(string dataDirectory, string logPath)
    {
        var requestPath = Path.Combine(dataDirectory, UpdateRequestFileName);
        if (!File.Exists(requestPath)) return false;
        try
        {
            var consumedPath = Path.Combine(
                dataDirectory,
                $"printer-collector-update-request-{DateTimeOffset.Now:yyyyMMddHHmmss}.processed.json");
            File.Move(requestPath, consumedPath, true);
            ServiceLog(logPath, "Immediate update request consumed: " + Path.GetFileName(consumedPath) + ".");
            return true;
        }
        catch (Exception exception)
        {
            ServiceLog(logPath, "Could not consume immediate update request: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Counts a process only if it has the collector's executable name, its command line contains
    /// --resident, and its full path matches this process's path, ignoring case. Any failure,
    /// including a WMI error, reports false, which leads callers to attempt a launch.
    /// </summary>
    private static bool IsResidentRunning()
    {
        try
        {
            var expectedPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(expectedPath)) return false;
            expectedPath = Path.GetFullPath(expectedPath);
            using var searcher = new ManagementObjectSearcher(
                "SELECT ExecutablePath, CommandLine FROM Win32_Process WHERE Name='ObrelinPrinterCollector.exe'");
            return searcher.Get().Cast<ManagementObject>().Any(item =>
            {
                var commandLine = Convert.ToString(item["CommandLine"]) ?? "";
                var actualPath = Convert.ToString(item["ExecutablePath"]) ?? "";
                return commandLine.Contains("--resident", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(actualPath)
                    && string.Equals(Path.GetFullPath(actualPath), expectedPath,
                        StringComparison.OrdinalIgnoreCase);
            });
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true when enumeration throws, so legacy cleanup waits rather than running during an
    /// update.
    /// </summary>
    private static bool IsUpdateBootstrapperRunning()
    {
        try
        {
            return Process.GetProcessesByName("ObrelinPrinterCollectorUpdate").Length > 0;
        }
        catch { return true; }
    }

    /// <summary>
    /// Succeeds only if every delete succeeded or the task was already missing; results of /End are
    /// ignored. A failure to write the topology record also returns false, so the whole cleanup
    /// repeats.
    /// </summary>
    private static bool CleanupLegacyScheduledTasks(string dataDirectory, string logPath)
    {
        var complete = true;
        foreach (var taskName in LegacyTaskNames)
        {
            RunTaskScheduler("/End /TN \"" + taskName + "\"", logPath, ignoreMissing: true);
            complete &= RunTaskScheduler("/Delete /TN \"" + taskName + "\" /F", logPath, ignoreMissing: true);
        }
        if (!complete)
        {
            ServiceLog(logPath, "Legacy task cleanup will be retried.");
            return false;
        }
        try
        {
            File.WriteAllText(Path.Combine(dataDirectory, "printer-collector-topology.json"),
                JsonSerializer.Serialize(new
                {
                    topologyVersion = 3, migratedAt = DateTimeOffset.Now,
                    model = "service-supervised-interactive-resident",
                    interactiveLaunch = "active-session-user-token",
                    serviceName = WindowsServiceName,
                    compatibilityTask = "manual-package",
                    legacyTasksRemoved = LegacyTaskNames,
                    activeTasksRemaining = Array.Empty<string>()
                }, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            ServiceLog(logPath, "Legacy scheduled tasks removed after the privileged migration completed.");
        }
        catch (Exception exception)
        {
            ServiceLog(logPath, "Could not persist the final collector topology: " + exception.Message);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns true for exit code 0, or, when ignoreMissing is set, for output saying the task
    /// cannot be found, in English or in Portuguese with or without accents. A process still
    /// running after the wait is killed with its process tree and counts as failure.
    /// </summary>
    private static bool RunTaskScheduler(string arguments, string logPath, bool ignoreMissing)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "schtasks.exe", Arguments = arguments,
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            });
            if (process is null) return false;
            // Both streams are read to their end before waiting, so the 10-second limit starts
            // only after schtasks closes its output.
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            if (!process.WaitForExit(10_000))
            {
                try { process.Kill(true); }
                catch { }
                return false;
            }
            if (process.ExitCode == 0) return true;
            var combined = output + " " + error;
            if (ignoreMissing && (combined.Contains("cannot find", StringComparison.OrdinalIgnoreCase)
                || combined.Contains("nao foi possivel localizar", StringComparison.OrdinalIgnoreCase)
                || combined.Contains("não foi possível localizar", StringComparison.OrdinalIgnoreCase)))
                return true;
            ServiceLog(logPath, $"schtasks {arguments} failed with {process.ExitCode}: {combined.Trim()}");
            return false;
        }
        catch (Exception exception)
        {
            ServiceLog(logPath, "schtasks " + arguments + " failed: " + exception.Message);
            return false;
        }
    }

    private static string GetServiceLogPath() =>
        Path.Combine(Program.GetDataDirectory(), "printer-collector-service.log");

    /// <summary>
    /// Matches the Win32 PROCESS_INFORMATION layout filled by CreateProcessAsUser. The caller must
    /// close both handles.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public uint dwProcessId, dwThreadId;
    }

    /// <summary>
    /// Matches the Win32 STARTUPINFOW layout. The Unicode charset marshals the string fields as
    /// wide strings for the W entry point.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public uint dwX, dwY, dwXSize, dwYSize;
        public uint dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public ushort wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// CREATE_UNICODE_ENVIRONMENT is needed because CreateEnvironmentBlock returns a Unicode block.
    /// CREATE_NO_WINDOW suppresses a console window.
    /// </summary>
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNoWindow = 0x08000000;

    /// <summary>
    /// Returns 0xFFFFFFFF when no session is attached to the physical console, and the launch code
    /// skips that value.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Succeeds only for a caller that holds the privilege this API requires, such as a service
    /// running as LocalSystem, and only for a session with a logged-on user.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        IntPtr token, string? applicationName, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles,
        uint creationFlags, IntPtr environment, string currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    // Synchronized: a session notification and the service loop never check and launch at once.
    [MethodImpl(MethodImplOptions.Synchronized)]
    private static bool TryStartResidentProcess(string logPath, uint? preferredSessionId = null)
    {
        // Builds an ordered list of sessions without duplicates: the notified session, then the
        // active console session, then every session running explorer. For example, preferred 2,
        // console 1 and explorer in sessions 1 and 3 give the order 2, 1, 3. It stops at the first
        // successful launch.
        if (IsResidentRunning()) return true;
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            ServiceLog(logPath, "Cannot start resident: installed executable path is unavailable.");
            return false;
        }

        var sessionIds = new List<uint>();
        if (preferredSessionId.HasValue) sessionIds.Add(preferredSessionId.Value);
        var consoleSession = WTSGetActiveConsoleSessionId();
        if (consoleSession != uint.MaxValue && !sessionIds.Contains(consoleSession))
            sessionIds.Add(consoleSession);

        try
        {
            // If enumeration fails, the error is logged and the launch continues with the sessions
            // already listed.
            foreach (var process in Process.GetProcessesByName("explorer"))
            {
                using (process)
                {
                    var sessionId = (uint)process.SessionId;
                    if (!sessionIds.Contains(sessionId)) sessionIds.Add(sessionId);
                }
            }
        }
        catch (Exception exception)
        {
            ServiceLog(logPath, "Could not enumerate interactive sessions: " + exception.Message);
        }

        // When the list is empty or every launch fails, false is returned and the service loop
        // tries again on its next pass.
        foreach (var sessionId in sessionIds)
        {
            if (TryCreateResidentProcess(executablePath, sessionId, out var processId, out var error))
            {
                ServiceLog(logPath, $"Resident started in session {sessionId}; processId={processId}.");
                return true;
            }
            ServiceLog(logPath, $"Resident launch failed in session {sessionId}: {error}");
        }
        ServiceLog(logPath, "Resident is waiting for an interactive Windows session.");
        return false;
    }

    /// <summary>
    /// Takes the session user's token, builds that user's environment, and starts the executable as
    /// that user with --resident --service-supervised. Error text comes from the Win32 last error.
    /// The finally block releases the token and environment on every path.
    /// </summary>
    private static bool TryCreateResidentProcess(
        string executablePath, uint sessionId, out uint processId, out string error)
    {
        processId = 0;
        error = "unknown error";
        var token = IntPtr.Zero;
        var environment = IntPtr.Zero;
        var environmentCreated = false;
        try
        {
            if (!WTSQueryUserToken(sessionId, out token))
            {
                error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }
            // If building the environment fails, IntPtr.Zero is passed below and the child
            // inherits the service's environment.
            environmentCreated = CreateEnvironmentBlock(out environment, token, false);
            // The desktop winsta0\default places the process on the interactive desktop rather
            // than the service's non-interactive one.
            var startupInfo = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                lpDesktop = @"winsta0\default"
            };
            // Passed as a StringBuilder because CreateProcessW may write into the command-line
            // buffer. The quoted path becomes the first argument, ahead of the two flags.
            var commandLine = new StringBuilder(
                "\"" + executablePath + "\" --resident --service-supervised");
            // Falls back to the application base directory when the path has no directory part.
            var workingDirectory = Path.GetDirectoryName(executablePath)
                ?? AppContext.BaseDirectory;
            var creationFlags = CreateUnicodeEnvironment | CreateNoWindow;
            if (!CreateProcessAsUser(token, executablePath, commandLine, IntPtr.Zero,
                    IntPtr.Zero, false, creationFlags,
                    environmentCreated ? environment : IntPtr.Zero,
                    workingDirectory, ref startupInfo, out var processInformation))
            {
                error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }
            processId = processInformation.dwProcessId;
            // Closing these handles does not stop the child. The service keeps only the process
            // id.
            CloseHandle(processInformation.hThread);
            CloseHandle(processInformation.hProcess);
            return true;
        }
        catch (Exception exception) { error = exception.Message; return false; }
        finally
        {
            if (environmentCreated && environment != IntPtr.Zero)
                DestroyEnvironmentBlock(environment);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }

    /// <summary>
    /// Overwrites the state file on every pass with the assembly version and whether the resident
    /// was found. A write failure propagates to the loop's catch.
    /// </summary>
    private static void WriteHealthState(string dataDirectory)
    {
        var state = new
        {
            version = typeof(CollectorWindowsService).Assembly.GetName().Version?.ToString(),
            state = "running",
            residentState = IsResidentRunning() ? "running" : "waiting-for-interactive-session",
            updatedAt = DateTimeOffset.Now
        };
        File.WriteAllText(Path.Combine(dataDirectory, "printer-collector-service-state.json"),
            JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Appends one line with an ISO 8601 round-trip timestamp and ignores any failure. This log is
    /// never rotated.
    /// </summary>
    private static void ServiceLog(string path, string message)
    {
        try
        { File.AppendAllText(path, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}", Encoding.UTF8); }
        catch { }
    }
}
