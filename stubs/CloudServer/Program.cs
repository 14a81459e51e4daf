// Stand-in, for local runs and tests only (bound to 127.0.0.1), for two outside services of Rocks:
// - the Rocks cloud functions (HTTP + JSON): Register stores the registration in a JSON file, CheckRegistration answers
//   from what was stored (an unknown access code is not registered), BroadcastMessages returns the messages of
//   messages.json, Ping answers;
// - the Entra ID sign-in: the client-credentials token endpoint ({tenant}/oauth2/v2.0/token) that Azure.Identity calls
//   through its authority host; it accepts only the client of appsettings.json and issues a token that Azurite
//   (--oauth basic) accepts for Table Storage.
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var config = app.Configuration;

var registrationsFile = Path.GetFullPath(config["RegistrationsFile"]!, app.Environment.ContentRootPath);
var messagesFile = Path.GetFullPath(config["MessagesFile"]!, app.Environment.ContentRootPath);
var fileLock = new object();

Dictionary<string, RegisterRequest> ReadRegistrations() => File.Exists(registrationsFile)
    ? JsonSerializer.Deserialize<Dictionary<string, RegisterRequest>>(File.ReadAllText(registrationsFile))!
    : new Dictionary<string, RegisterRequest>();

app.MapPost("/api/Register", (RegisterRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.AccessCode) || string.IsNullOrWhiteSpace(request.Email))
        return new RegisterResponse(false, "Dati di registrazione incompleti.");

    lock (fileLock)
    {
        var registrations = ReadRegistrations();
        registrations[request.AccessCode] = request;
        Directory.CreateDirectory(Path.GetDirectoryName(registrationsFile)!);
        File.WriteAllText(registrationsFile, JsonSerializer.Serialize(registrations));
    }
    return new RegisterResponse(true, null);
});

app.MapPost("/api/CheckRegistration", (CheckRegistrationRequest request) =>
{
    lock (fileLock)
    {
        var registered = request.AccessCode != null && ReadRegistrations().ContainsKey(request.AccessCode);
        return new CheckRegistrationResponse(registered, false);
    }
});

app.MapPost("/api/BroadcastMessages", (BroadcastMessagesRequest request) =>
    JsonSerializer.Deserialize<BroadcastMessagesResponse>(File.ReadAllText(messagesFile))!);

app.MapGet("/api/Ping", () => "pong");

app.MapPost("/{tenant}/oauth2/v2.0/token", (string tenant, HttpRequest http) =>
{
    var form = http.Form;
    if (tenant != config["TenantId"] || form["grant_type"] != "client_credentials" ||
        form["client_id"] != config["ClientId"] || form["client_secret"] != config["ClientSecret"])
    {
        return Results.Json(new { error = "invalid_client", error_description = "Client o secret non validi." }, statusCode: 401);
    }

    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var audience = form["scope"].ToString().Split(' ')[0].Replace("/.default", "");
    string Part(object o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    var token = Part(new { alg = "none", typ = "JWT" }) + "." +
        Part(new { aud = audience, iss = $"https://sts.windows.net/{tenant}/", appid = config["ClientId"], tid = tenant, nbf = now - 60, iat = now, exp = now + 3600 }) + ".";

    return Results.Json(new { token_type = "Bearer", expires_in = 3600, ext_expires_in = 3600, access_token = token });
});

app.Run();

record RegisterRequest(string? Nome, string? Cognome, string? Professione, string? Societa, string? CategoriaAttivita, string? Email, string? AccessCode);
record RegisterResponse(bool Result, string? Message);
record CheckRegistrationRequest(string? AccessCode);
record CheckRegistrationResponse(bool IsUserRegistered, bool isEmailWaitingToBeConfirmed);
record BroadcastMessagesRequest(string? Version);
record BroadcastMessagesResponse(List<string> Messages);
