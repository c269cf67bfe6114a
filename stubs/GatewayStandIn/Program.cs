// Stand-in for the cloud gateway API (the service behind CloudGatewayManager.BaseUrl), for runs and
// tests on this machine. Its settings come from the command line (--apiKey, --consultantNumber, ...,
// see README); POST /standin/settings?key=value changes one while it runs. Every answer is computed
// from what it receives and holds.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var overrides = new ConcurrentDictionary<string, string>();
string? Setting(string key) => overrides.TryGetValue(key, out var value) ? value : app.Configuration[key];

using var privateKey = RSA.Create();
privateKey.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "gateway-private-key.pem")));

string? credentialsUser = null;
bool maintenanceMode = false;
bool restartRequested = false;
int logUploads = 0;
var startTime = DateTime.Now;
var echoClient = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
{
    Timeout = TimeSpan.FromSeconds(5)
};

void Report(string text) => Console.WriteLine($"[Gateway] {text}");

// Echo of DATEVconnect through the tunnel's remote port on this server.
async Task<int> TunnelEchoStatusAsync()
{
    try
    {
        using var response = await echoClient.GetAsync($"https://127.0.0.1:{Setting("tunnelRemotePort")}/datev/api/diagnostics/v1/echo");
        return (int)response.StatusCode;
    }
    catch (Exception)
    {
        return 503;
    }
}

// Every /v3/setup call needs the right Bearer key.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/v3/setup")
        && context.Request.Headers.Authorization.ToString() != $"Bearer {Setting("apiKey")}")
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

var setup = app.MapGroup("/v3/setup");

setup.MapGet("/registrationInfo", () => Results.Json(new
{
    CustomerName = Setting("customerName"),
    CustomerSigningAuthorities = Setting("customerSigningAuthorities"),
    CustomerContactMail = Setting("customerContactMail")
}));

setup.MapGet("/connectedSoftwarepartners", () => Results.Json(
    (Setting("softwarePartners") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select((name, index) => new
        {
            ClientName = name,
            LogoUrl = "",
            InfoGraphicsUrl = "",
            PhoneSupport = false,
            PublicCustomerSupportEmail = "",
            PublicCustomerSupportPhone = "",
            PublicCustomerSupportLink = "",
            Id = index + 1,
            EntryCreated = startTime,
            EntryUpdated = startTime
        })));

setup.MapGet("/connectionTest", async (HttpRequest request) =>
{
    if (request.Headers["X-PELVELIO-ConsultantNumber"].ToString() != Setting("consultantNumber"))
        return Results.Json(new { http_code = 404 });
    return Results.Json(new { http_code = await TunnelEchoStatusAsync() });
});

setup.MapPost("/submitCredentials", (JsonObject body) =>
{
    try
    {
        byte[] password = privateKey.Decrypt(Convert.FromBase64String((string)body["uPw"]!), RSAEncryptionPadding.OaepSHA256);
        credentialsUser = (string?)body["userName"];
        Report($"Zugangsdaten für {credentialsUser} erhalten ({password.Length} Byte Passwort)");
        return Results.Ok();
    }
    catch (Exception ex) when (ex is CryptographicException or FormatException or InvalidCastException or NullReferenceException)
    {
        Report("Zugangsdaten abgelehnt: uPw lässt sich nicht entschlüsseln");
        return Results.BadRequest();
    }
});

setup.MapGet("/functionalityTest", async () =>
{
    if (credentialsUser == null)
        return Results.StatusCode(412);

    bool tunnelAnswers = await TunnelEchoStatusAsync() == 200;
    return Results.Json(new[]
    {
        new
        {
            Title = "Zugangsdaten",
            Description = $"Die Zugangsdaten des Dienstkontos {credentialsUser} liegen dem Cloud Gateway vor.",
            KnowledgeBaseLinks = new List<string>()
        },
        new
        {
            Title = "DATEVconnect-Verbindung",
            Description = tunnelAnswers
                ? "DATEVconnect antwortet über den Tunnel."
                : "DATEVconnect antwortet nicht über den Tunnel. Bitte prüfe den Cloud Gateway Tunneling Service.",
            KnowledgeBaseLinks = tunnelAnswers ? new List<string>() : new List<string> { "https://help.example/tunneling-service" }
        },
        new
        {
            Title = "Wartungsmodus",
            Description = maintenanceMode ? "Der Wartungsmodus ist aktiv." : "Der Wartungsmodus ist nicht aktiv.",
            KnowledgeBaseLinks = new List<string>()
        }
    });
});

setup.MapPost("/logs", async (HttpRequest request) =>
{
    var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
    if (file == null)
        return Results.BadRequest();

    string folder = Setting("logsFolder") ?? "received-logs";
    Directory.CreateDirectory(folder);
    string path = Path.Combine(folder, $"logs-{Interlocked.Increment(ref logUploads)}.zip");
    await using (var stream = File.Create(path))
        await file.CopyToAsync(stream);
    Report($"Logs erhalten: {path} ({file.Length} Byte)");
    return Results.Ok();
});

setup.MapPost("/activateMaintenanceMode", () => { maintenanceMode = true; Report("Wartungsmodus aktiviert"); return Results.Ok(); });
setup.MapPost("/deactivateMaintenanceMode", () => { maintenanceMode = false; Report("Wartungsmodus deaktiviert"); return Results.Ok(); });

setup.MapPost("/clientLogEntry", (JsonObject body) =>
{
    Report($"clientLogEntry von {body["source"]}: {body["message"]}");
    return Results.Ok();
});

setup.MapGet("/restartDATEVconnect", () =>
{
    bool restart = restartRequested;
    restartRequested = false;
    return Results.Json(new { restart });
});

setup.MapPost("/checkForUpdates", (JsonObject body, HttpRequest request) =>
{
    var version = Version.Parse((string)body["version"]!);
    if (version >= Version.Parse(Setting("newestVersion") ?? "0.0"))
        return Results.NoContent();
    return Results.Json(new { downloadLink = $"{request.Scheme}://{request.Host}/updates/update.zip" });
});

setup.MapPost("/status", (JsonObject body) =>
{
    Report($"Version gemeldet: {body["version"]}");
    return Results.Ok();
});

IResult TunnelInfo()
{
    if (string.IsNullOrEmpty(Setting("tunnelUser")))
        return Results.NotFound();
    return Results.Json(new
    {
        VpnProfileName = Setting("vpnProfileName") ?? "",
        PublicIp = Setting("tunnelHost"),
        ConnectionPort = int.Parse(Setting("tunnelSshPort") ?? "22"),
        Username = Setting("tunnelUser"),
        Password = Setting("tunnelPassword"),
        Port = int.Parse(Setting("tunnelRemotePort") ?? "0")
    });
}
setup.MapGet("/tunnelInfoHttp", TunnelInfo);
setup.MapGet("/tunnelInfoSql", TunnelInfo);

app.MapGet("/updates/update.zip", () =>
{
    string? file = Setting("updateFile");
    return file != null && File.Exists(file) ? Results.File(Path.GetFullPath(file), "application/zip") : Results.NotFound();
});

// The stand-in's own ways in: what in the real gateway comes from its operators.
app.MapPost("/standin/requestDATEVconnectRestart", () => { restartRequested = true; Report("DATEVconnect-Neustart angefordert"); return Results.Ok(); });
app.MapPost("/standin/settings", (HttpRequest request) =>
{
    foreach (var (key, value) in request.Query)
        overrides[key] = value.ToString();
    return Results.Ok();
});

app.Run();
