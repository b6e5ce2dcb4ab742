/*
 * Extracts the installer's embedded archive to a temp file and checks its entries. The install
 * script and both executables must be present, and none of the listed files may be. It then loads
 * the packed collector for reflection to see which System.Management it references.
 */
using System.IO.Compression;
using System.Reflection;

namespace ObrelinPrinterCollector.Tests;

public sealed class InstallerPayloadTests
{
    [Fact]
    public void EmbeddedPayloadHoldsTheScriptAndTheWindowsBuildOfTheCollector()
    {
        var directory = TestPaths.NewDirectory();
        var payloadPath = Path.Combine(directory, "payload.zip");

        IxviRix.Program.ExtractPayload(payloadPath);

        using var archive = ZipFile.OpenRead(payloadPath);
        var names = archive.Entries.Select(entry => entry.FullName).ToList();
        Assert.Contains("Instalar-Obrelin-Coletor.cmd", names);
        Assert.Contains("ObrelinPrinterCollector.exe", names);
        Assert.Contains("LexmarkFirmwareBridge.exe", names);
        Assert.DoesNotContain(names, name => name.EndsWith(".so") || name.EndsWith("-data.txt") || name == "System.Management.dll"
            || name == "System.ServiceProcess.dll" || name == "sc.exe" || name == "schtasks.exe");

        // The collector in the payload binds to the framework's System.Management, not the WMI stand-in.
        var collector = Path.Combine(directory, "ObrelinPrinterCollector.exe");
        archive.GetEntry("ObrelinPrinterCollector.exe")!.ExtractToFile(collector);
        // ReflectionOnlyLoadFrom reads the references without running the assembly. The
        // reference's public key token is compared as lowercase hex, two digits per byte.
        var management = Assembly.ReflectionOnlyLoadFrom(collector).GetReferencedAssemblies().Single(reference => reference.Name == "System.Management");
        Assert.Equal("b03f5f7f11d50a3a", string.Concat(management.GetPublicKeyToken().Select(value => value.ToString("x2"))));
    }
}
