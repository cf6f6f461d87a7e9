// Working replacement of the school's server, which can't be had on this machine. It serves the three
// calls that the client makes, on 127.0.0.1 only, keeps its data in memory and prints one line per
// request. Every answer is a JSON object.
//   dotnet stubs/Servidor/bin/Release/net10.0/Servidor.dll PORT ACADEMIC_YEAR [--cerradas]
// --cerradas starts it with registrations closed.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

if (args.Length is < 2 or > 3 || !int.TryParse(args[0], out int port) || (args.Length == 3 && args[2] != "--cerradas"))
{
    Console.Error.WriteLine("Uso: Servidor PUERTO CURSO [--cerradas]");
    return 2;
}
string year = args[1];
bool open = args.Length == 2;

// Idempotency key -> (hash of the body, stored receipt); installation id -> device id;
// device id -> (installation id, hash of the secret, last sequence).
Dictionary<string, (string Body, JsonObject Receipt)> operations = [];
Dictionary<string, string> installations = [];
Dictionary<string, (string Installation, string SecretHash, long Sequence)> devices = [];

using HttpListener listener = new();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Servidor de pruebas en http://127.0.0.1:{port}/ (curso {year}, altas {(open ? "abiertas" : "cerradas")})");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerRequest request = context.Request;
    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
    (int status, JsonObject answer) = Handle(request.HttpMethod, request.Url!.AbsolutePath, request.Headers["Idempotency-Key"], request.Headers["Authorization"], body);
    Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} -> {status}");
    byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

(int, JsonObject) Handle(string method, string path, string? key, string? authorization, string text)
{
    if (method == "GET" && path == "/api/v1/configuration")
    {
        return (200, new JsonObject { ["schema_version"] = 1, ["registrations_open"] = open, ["academic_year"] = year });
    }
    Match update = Regex.Match(path, "^/api/v1/devices/([^/]+)/inventory$");
    if (method != "POST" || (path != "/api/v1/registrations" && !update.Success))
    {
        return Error(404, "not_found");
    }
    if (string.IsNullOrEmpty(key)) return Error(400, "idempotency_key_required");
    JsonObject payload;
    try
    {
        payload = JsonNode.Parse(text)!.AsObject();
    }
    catch (Exception)
    {
        return Error(400, "malformed_body");
    }
    string bodyHash = Hash(text);

    if (!update.Success)
    {
        if (authorization is not null) return Error(400, "authorization_not_allowed");
        if (operations.TryGetValue(key, out var done)) return done.Body == bodyHash ? (202, done.Receipt) : Error(409, "idempotency_key_reused");
        if (Number(payload["schema_version"]) != 1 || Number(payload["sequence"]) != 1 ||
            Text(payload["installation_id"]) is not string installation || Text(payload["installation_secret"]) is not string secret ||
            payload["person"] is not JsonObject || payload["device"] is not JsonObject || payload["inventory"] is not JsonObject)
        {
            return Error(400, "malformed_body");
        }
        if (!open) return Error(403, "registrations_closed");
        if (installations.ContainsKey(installation)) return Error(409, "installation_already_registered");
        string deviceId = Guid.NewGuid().ToString();
        installations[installation] = deviceId;
        devices[deviceId] = (installation, Hash(secret), 1);
        JsonObject receipt = new() { ["status"] = "received", ["installation_id"] = installation, ["device_id"] = deviceId, ["received_at"] = Now() };
        operations[key] = (bodyHash, receipt);
        return (202, receipt);
    }

    string device = update.Groups[1].Value;
    if (!devices.TryGetValue(device, out var known)) return Error(404, "unknown_device");
    if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal) || Hash(authorization["Bearer ".Length..]) != known.SecretHash)
    {
        return Error(401, "invalid_credentials");
    }
    if (operations.TryGetValue(key, out var previous)) return previous.Body == bodyHash ? (202, previous.Receipt) : Error(409, "idempotency_key_reused");
    if (Number(payload["schema_version"]) != 1 || Text(payload["installation_id"]) != known.Installation || payload["inventory"] is not JsonObject ||
        Number(payload["sequence"]) is not long sequence)
    {
        return Error(400, "malformed_body");
    }
    if (sequence <= known.Sequence) return Error(409, "sequence_not_increasing");
    devices[device] = known with { Sequence = sequence };
    JsonObject accepted = new() { ["status"] = "received", ["installation_id"] = known.Installation, ["device_id"] = device, ["sequence"] = sequence, ["received_at"] = Now() };
    operations[key] = (bodyHash, accepted);
    return (202, accepted);
}

static (int, JsonObject) Error(int status, string code) => (status, new JsonObject { ["error_code"] = code });

static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

static long? Number(JsonNode? node) => node is JsonValue value && value.TryGetValue(out long number) ? number : null;

static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) && text.Length > 0 ? text : null;
