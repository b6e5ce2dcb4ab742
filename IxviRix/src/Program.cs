/*
 * Unpacks a zip embedded in the executable into a fresh temporary folder, runs the installer
 * script from it with an elevation request, and returns the script's exit code as the process exit
 * code. Main creates the folder, has ExtractPayload write the zip there, extracts it in place,
 * then starts the script and waits for it. Any exception shows an error box and returns 1, and the
 * folder is deleted afterwards in every case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace IxviRix;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        // A new GUID per run gives each run its own folder, so leftovers from earlier or parallel
        // runs cannot collide.
        var workspace = Path.Combine(Path.GetTempPath(), "ObrelinPrinterCollector-" + Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(workspace);
            var payloadPath = Path.Combine(workspace, "payload.zip");
            ExtractPayload(payloadPath);
            // The archive is extracted into the folder it sits in; overwriteFiles lets an entry
            // replace an existing file, including the zip itself.
            ZipFile.ExtractToDirectory(payloadPath, workspace, overwriteFiles: true);

            var installScript = Path.Combine(workspace, "Instalar-Obrelin-Coletor.cmd");
            if (!File.Exists(installScript))
            {
                throw new FileNotFoundException("Instalador interno nao encontrado.", installScript);
            }

            // UseShellExecute must be true for the runas verb to ask for elevation; if the user
            // declines the prompt, Process.Start throws, the catch runs and 1 is returned.
            var startInfo = new ProcessStartInfo
            {
                FileName = installScript,
                WorkingDirectory = workspace,
                UseShellExecute = true,
                Verb = "runas"
            };

            using var process = Process.Start(startInfo);
            process?.WaitForExit();
            // When Process.Start returns null, no exit code exists, so 1 is reported as a failure.
            var exitCode = process?.ExitCode ?? 1;

            if (exitCode != 0)
            {
                // This only shows where the log is expected; nothing here reads or creates it.
                var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrelin", "PrinterCollector", "printer-collector-installation.log");
                MessageBox.Show(
                    "A instalacao nao foi concluida. Nenhuma etapa incompleta sera tratada como sucesso.\r\n\r\n" +
                    $"Codigo: {exitCode}\r\n" +
                    $"Log: {log}",
                    "Obrelin Printer Collector",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            return exitCode;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "Nao foi possivel iniciar o instalador do Obrelin Printer Collector.\r\n\r\n" + exception.Message,
                "Obrelin Printer Collector",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            // Whether or not the script ran, it is not running now, so the payload can go.
            try { Directory.Delete(workspace, recursive: true); } catch { /* best effort */ }
        }
    }

    internal static void ExtractPayload(string destinationPath)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Resource names carry a namespace prefix, so matching is by case-insensitive suffix; if
        // several match, the first one is used.
        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name =>
            name.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase));

        if (resourceName is null)
        {
            throw new InvalidOperationException("Payload embutido nao encontrado.");
        }

        using var resourceStream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Nao foi possivel abrir o payload embutido.");
        using var output = File.Create(destinationPath);
        resourceStream.CopyTo(output);
    }
}
