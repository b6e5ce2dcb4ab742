// Stand-in for the collector's server: it answers the sign-in, report ingest, reachability and
// update-manifest requests the collector sends, on 127.0.0.1 only.
// Arguments: --port N --user NAME --password SECRET [--token T] [--reports DIR] [--manifest FILE] [--request-update true]
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var port = config["port"] ?? "5080";
var user = config["user"] ?? "admin";
var password = config["password"] ?? "";
var token = config["token"] ?? "";
var reports = Path.GetFullPath(config["reports"] ?? "received-reports");
var manifest = config["manifest"];
var requestUpdate = string.Equals(config["request-update"], "true", StringComparison.OrdinalIgnoreCase);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapGet("/", () => "Obrelin collector server stand-in");

app.MapPost("/api/printer-collector/admin/login", async (HttpRequest request) =>
{
    var body = await ReadObjectAsync(request);
    if (body?["username"]?.ToString() == user && body?["password"]?.ToString() == password)
        return Results.Ok(new { success = true, message = "Acesso liberado.", admin = new { id = "1", name = "Administrador Obrelin", username = user, role = "admin" } });
    return Results.Json(new { success = false, message = "Usuario ou senha invalidos." }, statusCode: 401);
});

app.MapPost("/api/printer-diagnostics", async (HttpRequest request) =>
{
    if (token.Length > 0 && request.Headers.Authorization.ToString() != "Bearer " + token)
        return Results.Json(new { accepted = false, message = "Token invalido." }, statusCode: 401);
    var report = await ReadObjectAsync(request);
    if (report?["Printers"] is not JsonArray printers || report["MachineName"] is null)
        return Results.Json(new { accepted = false, message = "O corpo nao e um relatorio de impressoras." }, statusCode: 400);
    Directory.CreateDirectory(reports);
    var file = Path.Combine(reports, $"report-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json");
    await File.WriteAllTextAsync(file, report.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    return Results.Ok(new
    {
        accepted = true,
        machine = report["MachineName"]!.ToString(),
        agent = request.Headers["X-Obrelin-Agent"].ToString(),
        printers = printers.Select(printer => printer?["Name"]?.ToString()).ToArray(),
        savedAs = Path.GetFileName(file),
        updateRequested = requestUpdate
    });
});

app.MapGet("/downloads/printer-collector/update-manifest.json", () =>
    manifest is not null && File.Exists(manifest) ? Results.File(Path.GetFullPath(manifest), "application/json") : Results.NotFound());

app.Run();

static async Task<JsonObject?> ReadObjectAsync(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
    catch (JsonException) { return null; }
}
