// Stand-in for the Windows service control tool (sc.exe) on machines without Windows. Only
// "create NAME binPath= COMMAND [start= TYPE] [DisplayName= TEXT]", which writes the service's key
// where Windows keeps it, HKLM\SYSTEM\CurrentControlSet\Services\NAME (Mono's registry at
// MONO_REGISTRY_PATH), and "stop NAME", which records a stop request (StopRequested) in that key
// for the running service's process (ProcessId) without waiting for it; the System.ServiceProcess
// stand-in reads both. Anything else exits non-zero with a message.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

internal static class Program
{
    private static readonly string[] StartTypes = ["boot", "system", "auto", "demand", "disabled"];

    private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0].Equals("stop", StringComparison.OrdinalIgnoreCase))
            return Stop(args[1]);
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 2; index + 1 < args.Length && args[index].EndsWith("=", StringComparison.Ordinal); index += 2)
            options[args[index].TrimEnd('=')] = args[index + 1];
        var start = Array.IndexOf(StartTypes, options.TryGetValue("start", out var startType) ? startType.ToLowerInvariant() : "demand");
        if (args.Length < 2 || !args[0].Equals("create", StringComparison.OrdinalIgnoreCase)
            || !options.TryGetValue("binPath", out var binPath) || start < 0)
        {
            Console.WriteLine("[SC] This stand-in only does: create NAME binPath= COMMAND [start= boot|system|auto|demand|disabled] [DisplayName= TEXT] | stop NAME");
            return 87;
        }

        var keyPath = @"SYSTEM\CurrentControlSet\Services\" + args[1];
        using (var existing = Registry.LocalMachine.OpenSubKey(keyPath))
        {
            if (existing?.GetValue("ImagePath") is not null)
            {
                Console.WriteLine("[SC] CreateService FAILED 1073: The specified service already exists.");
                return 1073;
            }
        }
        using var key = Registry.LocalMachine.CreateSubKey(keyPath);
        key.SetValue("ImagePath", binPath, RegistryValueKind.ExpandString);
        key.SetValue("DisplayName", options.TryGetValue("DisplayName", out var displayName) ? displayName : args[1]);
        key.SetValue("Start", start, RegistryValueKind.DWord);
        Console.WriteLine("[SC] CreateService SUCCESS");
        return 0;
    }

    private static int Stop(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, true);
        if (key?.GetValue("ImagePath") is null)
        {
            Console.WriteLine("[SC] OpenService FAILED 1060:");
            Console.WriteLine();
            Console.WriteLine("The specified service does not exist as an installed service.");
            return 1060;
        }
        if (key.GetValue("ProcessId") is not int processId || !Process.GetProcesses().Any(process => process.Id == processId))
        {
            Console.WriteLine("[SC] ControlService FAILED 1062:");
            Console.WriteLine();
            Console.WriteLine("The service has not been started.");
            return 1062;
        }
        key.SetValue("StopRequested", 1, RegistryValueKind.DWord);
        Console.WriteLine();
        Console.WriteLine("SERVICE_NAME: " + name);
        Console.WriteLine("        STATE              : 3  STOP_PENDING");
        return 0;
    }
}
