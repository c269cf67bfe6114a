// Stand-in for the DATEVconnect server that DATEVconnectService calls at
// localForwardAddress:localForwardPort. HTTPS with the self-signed certificate beside it (for localhost
// and 127.0.0.1; stubs/trust-datevconnect.sh makes this machine trust it), no NTLM.
// It holds the IAM groups and users; --currentUserIsAdmin (also POST /standin/settings?key=value)
// decides whether users/me carries an administrator entitlement.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(options => options.ConfigureHttpsDefaults(https => https.ServerCertificate = X509Certificate2.CreateFromPemFile(
    Path.Combine(AppContext.BaseDirectory, "datevconnect-certificate.pem"), Path.Combine(AppContext.BaseDirectory, "datevconnect-private-key.pem"))));
var app = builder.Build();

var overrides = new ConcurrentDictionary<string, string>();
string? Setting(string key) => overrides.TryGetValue(key, out var value) ? value : app.Configuration[key];

XNamespace contracts = "http://schemas.datacontract.org/2004/07/Datev.Security.Scim.Connect.Contracts";
XNamespace arrays = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";

var groups = new List<(string Id, string Name)> { (Guid.NewGuid().ToString(), "Administratoren"), (Guid.NewGuid().ToString(), "Alle Freigaben") };
var users = new List<(string Id, string Name, string Sid)> { (Guid.NewGuid().ToString(), "Administrator", "S-1-5-21-1000-500") };

IResult Xml(XElement element) => Results.Content(element.ToString(), "application/xml");

XElement ListResponse(IEnumerable<(string Id, string Name)> resources, string elementName) =>
    new(contracts + "ScimListResponse",
        new XElement(contracts + "resources",
            resources.Select(r => new XElement(contracts + elementName,
                new XElement(contracts + "Id", r.Id),
                new XElement(contracts + "display_name", r.Name)))));

app.MapGet("/datev/api/diagnostics/v1/echo", () => Results.Ok("echo"));

app.MapGet("/datev/api/iam/v1/users/me", () =>
{
    var entitlements = new List<string> { "IamUser" };
    if (Setting("currentUserIsAdmin") == "true")
        entitlements.Add("IamAdministrator");
    return Xml(new XElement(contracts + "User",
        new XAttribute(XNamespace.Xmlns + "d2p1", arrays),
        new XElement(contracts + "display_name", Environment.UserName),
        new XElement(contracts + "entitlements", entitlements.Select(e => new XElement(arrays + "string", e)))));
});

app.MapGet("/datev/api/iam/v1/Groups", () => Xml(ListResponse(groups, "Group")));

app.MapGet("/datev/api/iam/v1/Users", () =>
{
    lock (users)
        return Xml(ListResponse(users.Select(u => (u.Id, u.Name)).ToList(), "User"));
});

app.MapPost("/datev/api/iam/v1/Users", (JsonObject body) =>
{
    string? name = (string?)body["display_name"];
    string? sid = (string?)body["urn:ietf:params:scim:schemas:extension:datev:2.0:user"]?["linked_windows_identity"]?["value"];
    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(sid))
        return Results.BadRequest(new { error = "IDM00001" });
    lock (users)
    {
        // A Windows identity may be linked to one DATEV user only.
        if (users.Any(u => u.Sid == sid))
            return Results.BadRequest(new { error = "IDM02019" });
        users.Add((Guid.NewGuid().ToString(), name, sid));
    }
    Console.WriteLine($"[DATEVconnect] Benutzer {name} angelegt");
    return Results.NoContent();
});

app.MapPost("/standin/settings", (HttpRequest request) =>
{
    foreach (var (key, value) in request.Query)
        overrides[key] = value.ToString();
    return Results.Ok();
});

app.Run();
