/*
 * Drives the supervisor service through the console's configure method and through private methods
 * reached by reflection. Each test begins with the service key deleted. Log checks read only what
 * the shared service log gained after the test began. Waits poll until a condition holds, which is
 * needed because the service and the resident run as separate processes.
 */
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using WindowsPrinterDiagnostic;

namespace ObrelinPrinterCollector.Tests;

/// <summary>
/// The supervisor service as the console installs and starts it, on the test output's copy of the
/// sample registry (no service installed); each test removes the service and stops the processes
/// it started.
/// </summary>
public sealed class SupervisorServiceTests : IDisposable
{
    /// <summary>
    /// The service's registry key, holding the ImagePath and ProcessId values the tests read.
    /// </summary>
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\" + CollectorWindowsService.WindowsServiceName;
    private static readonly string ServiceLogPath = Path.Combine(Program.GetDataDirectory(), "printer-collector-service.log");
    /// <summary>
    /// DISPLAY as it was at construction. Some tests clear it to force the no-display path, and
    /// Dispose puts it back.
    /// </summary>
    private readonly string? _display = Environment.GetEnvironmentVariable("DISPLAY");
    /// <summary>
    /// The log's length at construction, so a wait cannot be satisfied by lines an earlier test
    /// wrote.
    /// </summary>
    private readonly long _serviceLogStart = File.Exists(ServiceLogPath) ? new FileInfo(ServiceLogPath).Length : 0;
    private int? _residentProcessId;

    /// <summary>
    /// Passing false makes the delete silent when no service key exists.
    /// </summary>
    public SupervisorServiceTests() => Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);

    [Fact]
    public void SavingPeriodicCollectionInstallsAndStartsTheServiceWhichWaitsWithoutADisplay()
    {
        // With DISPLAY cleared, the resident has no session to start in, so the service must log
        // that it is waiting.
        Environment.SetEnvironmentVariable("DISPLAY", null);

        var result = MainForm.ConfigureSupervisorService(true, 1);

        Assert.True(result.Success, result.Message);
        Assert.StartsWith("Servico supervisor ObrelinPrinterCollector instalado e em execucao.", result.Message);
        using (var controller = new ServiceController(CollectorWindowsService.WindowsServiceName))
            Assert.Equal(ServiceControllerStatus.Running, controller.Status);
        using (var key = Registry.LocalMachine.OpenSubKey(ServiceKey)!)
            Assert.Equal($"\"{Environment.ProcessPath}\" --service", key.GetValue("ImagePath"));
        Assert.True(WaitFor(() => ServiceLogSinceStart().Contains("Resident is waiting for an interactive Windows session.")));
    }

    [Fact]
    public void ServiceStartsTheResidentInTheDisplaySession()
    {
        // Without a display this test fails at once, instead of running out the wait.
        Assert.False(string.IsNullOrEmpty(_display), "The resident needs an X display (DISPLAY).");

        Assert.True(MainForm.ConfigureSupervisorService(true, 1).Success);

        Match started = Match.Empty;
        // The lambda stores the match in started, so its captured process id can be read after the
        // wait ends.
        Assert.True(WaitFor(() => (started = Regex.Match(ServiceLogSinceStart(), @"Resident started in session 1; processId=(\d+)\.")).Success));
        _residentProcessId = int.Parse(started.Groups[1].Value);
        // /proc cmdline separates arguments with NUL bytes, so the two switches must be adjacent
        // arguments in this order.
        Assert.Contains("--resident\0--service-supervised", File.ReadAllText($"/proc/{_residentProcessId}/cmdline"));
        var statePath = Path.Combine(Program.GetDataDirectory(), "printer-collector-resident-state.json");
        // ReadProcessId returns null while the file is half written or unreadable, so the wait
        // simply polls again.
        Assert.True(WaitFor(() => File.Exists(statePath) && ReadProcessId(statePath) == _residentProcessId));
    }

    [Fact]
    public void ServiceWhoseProgramCannotStartIsReportedWithTheReason()
    {
        // The key is created beforehand with an image path that does not exist, so the start
        // fails. The message must give the reason and that path.
        using (var key = Registry.LocalMachine.CreateSubKey(ServiceKey))
            key.SetValue("ImagePath", "\"/nao-existe/ObrelinPrinterCollector.exe\" --service");

        var (success, message) = MainForm.ConfigureSupervisorService(true, 1);

        Assert.False(success);
        Assert.StartsWith("O servico supervisor do Windows nao esta disponivel neste computador: Cannot start service ObrelinPrinterCollector", message);
        Assert.Contains("/nao-existe/ObrelinPrinterCollector.exe", message);
    }

    [Fact]
    public void ScStopReachesTheServicesOnStopSoItsProcessEndsByItself()
    {
        Environment.SetEnvironmentVariable("DISPLAY", null);
        Assert.True(MainForm.ConfigureSupervisorService(true, 1).Success);
        int processId;
        using (var key = Registry.LocalMachine.OpenSubKey(ServiceKey)!)
            processId = (int)key.GetValue("ProcessId")!;
        // RunServiceControl is private, so it is called through reflection with an sc-style
        // argument string.
        var serviceControl = typeof(Program).GetMethod("RunServiceControl", BindingFlags.NonPublic | BindingFlags.Static)!;

        serviceControl.Invoke(null, ["stop " + CollectorWindowsService.WindowsServiceName]);

        // The process must exit on its own after the stop control. Its id is checked through
        // /proc.
        Assert.True(WaitFor(() => !Directory.Exists($"/proc/{processId}")), "The service process did not end.");
        using (var controller = new ServiceController(CollectorWindowsService.WindowsServiceName))
            Assert.Equal(ServiceControllerStatus.Stopped, controller.Status);
        // A second stop on a stopped service must throw. Reflection wraps the exception in
        // TargetInvocationException, and the inner message carries the failure code.
        var again = Assert.Throws<TargetInvocationException>(() => serviceControl.Invoke(null, ["stop " + CollectorWindowsService.WindowsServiceName]));
        Assert.Contains("[SC] ControlService FAILED 1062", again.InnerException!.Message);
    }

    [Fact]
    public void LegacyTaskCleanupDeletesTheEarlierVersionsTasksAndRecordsTheTopology()
    {
        const string LegacyTaskKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\Obrelin Printer Collector Worker";
        // The sample machine ships this task; an earlier run of this test deleted it from the copy.
        Registry.LocalMachine.CreateSubKey(LegacyTaskKey)!.Dispose();
        // Deleting the topology file first ensures the file read below was written by this
        // cleanup.
        var topologyPath = Path.Combine(Directory.CreateDirectory(Program.GetDataDirectory()).FullName, "printer-collector-topology.json");
        File.Delete(topologyPath);
        var cleanup = typeof(CollectorWindowsService).GetMethod("CleanupLegacyScheduledTasks", BindingFlags.NonPublic | BindingFlags.Static)!;

        // The log since the test began is passed as the assertion message, to show what the
        // cleanup logged.
        Assert.True((bool)cleanup.Invoke(null, [Program.GetDataDirectory(), ServiceLogPath])!, ServiceLogSinceStart());

        using (var task = Registry.LocalMachine.OpenSubKey(LegacyTaskKey))
            Assert.Null(task);
        var removed = JsonDocument.Parse(File.ReadAllText(topologyPath).TrimStart('\uFEFF')).RootElement.GetProperty("legacyTasksRemoved");
        Assert.Contains("Obrelin Printer Collector Worker", removed.EnumerateArray().Select(name => name.GetString()));
        // No log line may mention schtasks, so the task key must have been removed another way.
        Assert.DoesNotContain("schtasks", ServiceLogSinceStart());
    }

    /// <summary>
    /// Reads the ProcessId before the key is deleted, since the key is where the service process id
    /// is recorded.
    /// </summary>
    public void Dispose()
    {
        using (var key = Registry.LocalMachine.OpenSubKey(ServiceKey))
            Stop(key?.GetValue("ProcessId") as int?);
        Stop(_residentProcessId);
        // The key is deleted only after the kills, with no error if a test never created it.
        Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
        Environment.SetEnvironmentVariable("DISPLAY", _display);
    }

    private string ServiceLogSinceStart()
    {
        // An empty string lets a wait keep polling until the service creates the log.
        if (!File.Exists(ServiceLogPath)) return "";
        // ReadWrite sharing lets this read proceed while the service still holds the log open for
        // writing.
        using var stream = new FileStream(ServiceLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Min keeps the position valid if the log has shrunk since the test began.
        stream.Position = Math.Min(_serviceLogStart, stream.Length);
        return new StreamReader(stream).ReadToEnd();
    }

    private static int? ReadProcessId(string path)
    {
        try { return JsonDocument.Parse(File.ReadAllText(path).TrimStart('\uFEFF')).RootElement.GetProperty("processId").GetInt32(); }
        catch (Exception exception) when (exception is IOException or JsonException) { return null; }
    }

    private static bool WaitFor(Func<bool> condition)
    {
        // 120 tries at 250 ms bound each wait near 30 seconds.
        for (var attempt = 0; attempt < 120; attempt++)
        {
            if (condition()) return true;
            Thread.Sleep(250);
        }
        return false;
    }

    private static void Stop(int? processId)
    {
        if (processId is null) return;
        try
        {
            // GetProcessById throws ArgumentException when the process is gone. The exception is
            // ignored so that cleanup carries on.
            using var process = Process.GetProcessById(processId.Value);
            process.Kill();
        }
        catch (ArgumentException)
        {
        }
    }
}
