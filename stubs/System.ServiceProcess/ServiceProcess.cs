// Stand-in for the Windows Service Control Manager behind System.ServiceProcess on machines without
// Windows. The service database is where Windows keeps it, the registry:
// HKLM\SYSTEM\CurrentControlSet\Services\<name> with ImagePath, DisplayName and Start (written by the
// sc.exe stand-in; Mono keeps the registry under MONO_REGISTRY_PATH). A service is installed while
// its key holds an ImagePath. ServiceBase.Run hosts the service in the calling process and records
// that process there as ProcessId; the service is Running while that process is alive, until
// "sc.exe stop" records a StopRequested value there, on which Run calls OnStop and returns.
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        public ServiceController(string name) => ServiceName = name;

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                using var key = OpenInstalledKey();
                return IsAlive(key.GetValue("ProcessId")) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public bool CanStop => Status == ServiceControllerStatus.Running;

        /// <summary>
        /// Starts the registered ImagePath (a quoted program, then its arguments) with the caller's
        /// environment; Mono runs a .exe program.
        /// </summary>
        public void Start()
        {
            string imagePath;
            using (var key = OpenInstalledKey())
                imagePath = Convert.ToString(key.GetValue("ImagePath"))!.Trim();
            var quoted = imagePath.StartsWith("\"", StringComparison.Ordinal);
            var end = imagePath.IndexOf(quoted ? '"' : ' ', quoted ? 1 : 0);
            if (end < 0) end = imagePath.Length;
            var program = quoted ? imagePath.Substring(1, end - 1) : imagePath.Substring(0, end);
            var arguments = end < imagePath.Length ? imagePath.Substring(end + 1).Trim() : "";
            try
            {
                Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false })!.Dispose();
            }
            catch (Exception exception) when (exception is ComponentModel.Win32Exception or InvalidOperationException)
            {
                throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.': {exception.Message}", exception);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public static ServiceController[] GetServices()
        {
            using var services = Registry.LocalMachine.OpenSubKey(ServicesKey);
            if (services is null) return new ServiceController[0];
            return services.GetSubKeyNames()
                .Where(name =>
                {
                    using var key = services.OpenSubKey(name);
                    return key?.GetValue("ImagePath") is not null;
                })
                .Select(name => new ServiceController(name))
                .ToArray();
        }

        public void Dispose()
        {
        }

        private RegistryKey OpenInstalledKey()
        {
            var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName);
            if (key?.GetValue("ImagePath") is not null) return key;
            key?.Dispose();
            throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
        }

        private static bool IsAlive(object? processId)
        {
            if (processId is not int id) return false;
            try
            {
                using var process = Process.GetProcessById(id);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    public class ServiceBase
    {
        public string ServiceName { get; set; } = "";
        public bool CanStop { get; set; }
        public bool CanShutdown { get; set; }
        public bool CanHandleSessionChangeEvent { get; set; }
        public bool AutoLog { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnShutdown()
        {
        }

        protected virtual void OnSessionChange(SessionChangeDescription changeDescription)
        {
        }

        /// <summary>
        /// Records this process as the running service, starts it with the process's arguments and
        /// polls the service's key until sc.exe records a stop request; then clears the request and
        /// the process, stops the service and returns.
        /// </summary>
        public static void Run(ServiceBase service)
        {
            var keyPath = ServiceController.ServicesKey + "\\" + service.ServiceName;
            using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
                key.SetValue("ProcessId", Process.GetCurrentProcess().Id, RegistryValueKind.DWord);
            service.OnStart(Environment.GetCommandLineArgs().Skip(1).ToArray());
            while (true)
            {
                using (var key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                {
                    if (key?.GetValue("StopRequested") is not null)
                    {
                        key.DeleteValue("StopRequested");
                        break;
                    }
                }
                Thread.Sleep(250);
            }
            service.OnStop();
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                key?.DeleteValue("ProcessId", false);
        }
    }

    public enum SessionChangeReason
    {
        SessionLogon = 5,
        SessionUnlock = 8
    }

    public struct SessionChangeDescription
    {
        public SessionChangeReason Reason { get; }
        public int SessionId { get; }
    }
}
