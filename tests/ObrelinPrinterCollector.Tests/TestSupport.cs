/*
 * Gives the tests unique temp directories, the repository root and a way to save settings. It also
 * starts the server from stubs on a free loopback port for the tests that use HTTP. TestPaths
 * walks up from the output directory to the first folder holding stubs. ServerStandIn polls the
 * server until a GET succeeds and kills it on Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WindowsPrinterDiagnostic;

namespace ObrelinPrinterCollector.Tests;

internal static class TestPaths
{
    public const string SettingsFileName = "printer-collector-settings.json";

    public static string RepositoryRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // If no stubs folder lies on the way up, Parent becomes null at the root and the loop
            // throws.
            while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
                directory = directory.Parent!;
            return directory.FullName;
        }
    }

    public static string NewDirectory()
    {
        // A GUID in N format, 32 hex digits, makes each directory name unique.
        var path = Path.Combine(Path.GetTempPath(), "obrelin-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static void SaveSettings(string dataDirectory, AppSettings settings) =>
        settings.Save(Path.Combine(dataDirectory, SettingsFileName));
}

/// <summary>
/// Runs the server stand-in from stubs/ on a free loopback port.
/// </summary>
public sealed class ServerStandIn : IDisposable
{
    public const string User = "admin";
    public const string Password = "segredo";
    private readonly Process _process;

    public ServerStandIn() : this("")
    {
    }

    internal ServerStandIn(string extraArguments)
    {
        // Port 0 makes the OS pick a free port. The listener is stopped so the server can bind
        // that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        // First takes whichever build of the server assembly is found first under bin.
        var server = Directory.GetFiles(Path.Combine(TestPaths.RepositoryRoot, "stubs", "CollectorServer", "bin"), "CollectorServer.dll", SearchOption.AllDirectories).First();
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{server}\" --port {port} --user {User} --password {Password} --reports \"{ReportsDirectory}\" {extraArguments}")
        { UseShellExecute = false })!;
        using var client = new HttpClient();
        // Up to 150 tries 200 ms apart, about 30 seconds. A successful GET on the base address
        // ends the wait, and failures surface as AggregateException because of Wait.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            try
            {
                client.GetStringAsync(BaseUrl).Wait();
                return;
            }
            catch (AggregateException)
            {
                Thread.Sleep(200);
            }
        }
        // The process is killed before throwing, so a server that never answered does not outlive
        // the fixture.
        Dispose();
        throw new InvalidOperationException("The server stand-in did not start.");
    }

    public string BaseUrl { get; }
    /// <summary>
    /// The initializer runs before the constructor body, so the start arguments can already use
    /// this directory.
    /// </summary>
    public string ReportsDirectory { get; } = TestPaths.NewDirectory();

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited, and that case
        // is ignored.
        try { _process.Kill(); }
        catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
