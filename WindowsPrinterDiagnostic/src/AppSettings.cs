/*
 * Holds the collector's persisted configuration and reads and writes it as a JSON file in UTF-8.
 * Load never throws: a missing file, a null result or any read or parse error gives a default
 * instance. Save fills in an installation id before writing. Validate checks the server address
 * and endpoint, and BuildIngestUri joins them into the upload address, so Validate should pass
 * before BuildIngestUri is called.
 */
using System.Text;
using System.Text.Json;

namespace WindowsPrinterDiagnostic;

internal sealed class AppSettings
{
    public string ServerBaseUrl { get; set; } = "";
    public string EndpointPath { get; set; } = "/api/printer-diagnostics";
    public string ApiToken { get; set; } = "";
    public string CollectorInstallationId { get; set; } = "";
    public bool ServerConfigured { get; set; }
    public int CollectionIntervalMinutes { get; set; } = 5;
    public bool AutoSendAfterCollection { get; set; }
    public bool ScheduledCollectionEnabled { get; set; }
    public List<string> SelectedPrinterKeys { get; set; } = new();
    public bool PrinterSelectionSaved { get; set; }
    public bool AutomaticUpdatesEnabled { get; set; } = true;
    public string UpdateChannel { get; set; } = "stable";
    public string UpdateManifestPath { get; set; } = "/downloads/printer-collector/update-manifest.json";

    public static AppSettings Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new AppSettings();

            // A JSON literal of null deserializes to null, so the ?? fallback keeps the result
            // non-null.
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path, Encoding.UTF8)) ?? new AppSettings();
            // A saved non-blank base URL counts as configured even when the flag was stored false
            // or left out.
            if (!settings.ServerConfigured && !string.IsNullOrWhiteSpace(settings.ServerBaseUrl))
                settings.ServerConfigured = true;
            return settings;
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(string path)
    {
        // The id is created on the first save and then persisted, so later loads keep the same
        // value. The "N" format gives 32 hex digits with no hyphens.
        if (string.IsNullOrWhiteSpace(CollectorInstallationId))
            CollectorInstallationId = $"local-collector-{Guid.NewGuid():N}";

        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json, Encoding.UTF8);
    }

    /// <summary>
    /// Returns a user-facing message for the first failed check, or null when all checks pass.
    /// </summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(ServerBaseUrl))
            return "Informe o endereco base do servidor.";
        // Schemes such as ftp or file are rejected, as are relative addresses.
        if (!Uri.TryCreate(ServerBaseUrl, UriKind.Absolute, out var url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            return "O endereco do servidor precisa comecar com http:// ou https://.";
        if (string.IsNullOrWhiteSpace(EndpointPath))
            return "Informe o endpoint de recebimento.";
        return null;
    }

    /// <summary>
    /// Throws UriFormatException if ServerBaseUrl is not a valid absolute URI, so callers should
    /// run Validate first.
    /// </summary>
    public Uri BuildIngestUri()
    {
        var baseUrl = ServerBaseUrl.TrimEnd('/') + "/";
        // Without this trim, a leading slash would resolve from the host root and drop the base
        // path.
        var endpoint = EndpointPath.TrimStart('/');
        return new Uri(new Uri(baseUrl), endpoint);
    }
}
