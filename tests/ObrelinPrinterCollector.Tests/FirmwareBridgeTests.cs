/*
 * Starts the bridge executable as a child process and checks its exit code and standard output.
 * The codes are 2 for a single argument, 3 when the runtime folder lacks the library, and 11 for
 * an unknown printer, with no firmware line. A known printer gives 0 and its firmware as a Base64
 * line.
 */
using System.Diagnostics;
using System.Text;

namespace ObrelinPrinterCollector.Tests;

public sealed class FirmwareBridgeTests
{
    private static readonly string Runtime = Path.Combine(AppContext.BaseDirectory, "LexmarkOfficialRuntime");

    [Fact]
    public void UsageMissingLibraryAndOfflinePrinterHaveTheirExitCodes()
    {
        Assert.Equal(2, RunBridge(Runtime, "Lexmark MS610de").ExitCode);
        // An empty new directory is passed as the runtime folder, so the library load fails with
        // code 3.
        Assert.Equal(3, RunBridge(TestPaths.NewDirectory(), "Lexmark MS610de", "Lexmark Universal v2", "USB001", "LM").ExitCode);

        var offline = RunBridge(Runtime, "Impressora desconhecida", "Lexmark Universal v2", "USB009", "LM");
        Assert.Equal(11, offline.ExitCode);
        Assert.Contains("ONLINE_RESULT=0", offline.Output);
        Assert.DoesNotContain("FIRMWARE_BASE64=", offline.Output);
    }

    [Fact]
    public void KnownPrinterPrintsItsFirmwareAsBase64()
    {
        var (exitCode, output) = RunBridge(Runtime, "Lexmark MS610de on USB001", "Lexmark Universal v2", "USB001", "LM");

        Assert.Equal(0, exitCode);
        // Lines are trimmed so a trailing carriage return cannot break the exact RESULT=0 match. A
        // substring check would also be satisfied by ONLINE_RESULT=0.
        Assert.Contains("RESULT=0", output.Split('\n').Select(line => line.Trim()));
        Assert.Contains("PREFIX=LM", output);
        Assert.Contains("FIRMWARE_BASE64=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("LW80.PRL.P232")), output);
    }

    private static (int ExitCode, string Output) RunBridge(params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(
            Path.Combine(AppContext.BaseDirectory, "LexmarkFirmwareBridge.exe"),
            string.Join(" ", arguments.Select(argument => "\"" + argument + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // Standard output is read to the end before waiting, so a full pipe cannot block the child
        // before it exits.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
