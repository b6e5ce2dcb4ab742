// Stand-in for the Windows Task Scheduler's tool (schtasks.exe) on machines without Windows. Only
// "/End /TN NAME" and "/Delete /TN NAME /F", on the tasks where Windows indexes them,
// HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\NAME (Mono's registry
// at MONO_REGISTRY_PATH). Nothing runs a task here, so /End only finds it; /Delete deletes its key.
// A task that does not exist, and anything else, exits non-zero with a message.
using System;
using Microsoft.Win32;

internal static class Program
{
    private const string TreeKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree";

    private static int Main(string[] args)
    {
        var end = args.Length == 3 && args[0].Equals("/End", StringComparison.OrdinalIgnoreCase);
        var delete = args.Length == 4 && args[0].Equals("/Delete", StringComparison.OrdinalIgnoreCase)
            && args[3].Equals("/F", StringComparison.OrdinalIgnoreCase);
        if (!(end || delete) || !args[1].Equals("/TN", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("ERROR: This stand-in only does: /End /TN NAME and /Delete /TN NAME /F");
            return 1;
        }

        var taskName = args[2];
        using var tree = Registry.LocalMachine.OpenSubKey(TreeKeyPath, writable: true);
        using (var task = tree?.OpenSubKey(taskName))
        {
            if (task is null)
            {
                Console.Error.WriteLine("ERROR: The system cannot find the file specified.");
                return 1;
            }
        }
        if (delete)
        {
            tree!.DeleteSubKeyTree(taskName);
            Console.WriteLine($"SUCCESS: The scheduled task \"{taskName}\" was successfully deleted.");
        }
        else
            Console.WriteLine($"SUCCESS: The scheduled task \"{taskName}\" is not running; there is nothing to end.");
        return 0;
    }
}
