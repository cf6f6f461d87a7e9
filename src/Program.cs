/*
 * Implements an inventory client whose entry point picks a mode from exact argument sets: serial
 * diagnosis, hardware collection, self-tests or a server replay test. With no arguments it opens
 * one window per user session. Protocol builds request JSON from a ClientState. The first request
 * of an installation, before DeviceId is set, also carries the secret, person and device.
 * SecureStore keeps that state encrypted with DPAPI for the current user, in a folder whose
 * Windows ACL admits only the user, SYSTEM and Administrators, and writes the last report as JSON
 * and HTML.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AlnoRio.Inventario;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Each mode matches only when its flag is the sole argument, so "--collect extra" falls
        // through to the argument-count check and returns 2.
        if (args.SequenceEqual(["--diagnose-serial"]))
        {
            Console.OutputEncoding = Encoding.UTF8;
            // Passed to CollectSerial so its attempts can be printed next to the result; nothing
            // is printed on failure, only exit code 2.
            JsonArray attempts = [];
            try
            {
                JsonObject serial = HardwareCollector.CollectSerial(attempts);
                Console.Write(new JsonObject
                {
                    ["client_version"] = Protocol.Version,
                    ["serial_number"] = serial,
                    ["attempts"] = attempts
                }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            catch
            {
                return 2;
            }
        }
        if (args.SequenceEqual(["--collect"]))
        {
            Console.OutputEncoding = Encoding.UTF8;
            try
            {
                Console.Write(HardwareCollector.Collect().ToJsonString());
                return 0;
            }
            catch { return 2; }
        }
        if (args.SequenceEqual(["--self-test"]))
        {
            try
            {
                ApplicationConfiguration.Initialize();
                SelfTests.Run();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                return 1;
            }
        }

        if (args.SequenceEqual(["--test-server"]))
        {
            try
            {
                ServerReplayTest.Run().GetAwaiter().GetResult();
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        // Unknown or extra arguments end with code 2 without showing any window.
        if (args.Length != 0)
        {
            return 2;
        }

        // The first 24 hex characters of a SHA-256 over user name plus local app-data path give
        // each profile its own mutex name without putting the user name in it; "Local\" limits the
        // mutex to the current session.
        string userKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Environment.UserName + Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))).Substring(0, 24);
        using Mutex mutex = new(true, "Local\\AlnoRioInventario-" + userKey, out bool firstInstance);
        if (!firstInstance)
        {
            MessageBox.Show("El inventario ya está abierto. Vuelve a esa ventana.", "AlnoRio");
            return 0;
        }
        ApplicationConfiguration.Initialize();
        try
        {
            // The SecureStore constructor runs inside the try, so an ACL or folder failure also
            // reaches the storage-error message.
            Application.Run(new MainForm(new SecureStore(), null, null));
            return 0;
        }
        catch
        {
            MessageBox.Show("No se pudo abrir el almacenamiento de inventario. Contacta con informática. No se ha creado otra instalación.", "AlnoRio");
            return 1;
        }
    }
}

static class Protocol
{
    internal const string Version = "1.1.0";
    /// <summary>
    /// Read once when Protocol is first used; the environment variable overrides the default
    /// server.
    /// </summary>
    internal static readonly string Server = Environment.GetEnvironmentVariable("ALNORIO_SERVIDOR") ?? "https://dp.colegio.example";

    /// <summary>
    /// UTC to whole seconds with a literal Z suffix, matching the format used for sent_at and the
    /// report timestamp.
    /// </summary>
    internal static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    internal static JsonObject Build(ClientState state, JsonObject person, JsonObject device, JsonObject inventory)
    {
        // Sequence is 1 while unregistered, otherwise LastSequence + 1 (for example 4 becomes 5);
        // Build does not store the new value, so the caller must update LastSequence.
        JsonObject payload = new()
        {
            ["schema_version"] = 1,
            ["installation_id"] = state.InstallationId,
            ["sequence"] = state.DeviceId is null ? 1L : state.LastSequence + 1L,
            ["client_version"] = Version,
            ["sent_at"] = Now(),
            ["weekly_tracking_enabled"] = false,
            ["inventory"] = inventory.DeepClone()
        };
        if (state.DeviceId is null)
        {
            payload["installation_secret"] = state.Secret;
            payload["person"] = person.DeepClone();
            payload["device"] = device.DeepClone();
        }
        return payload;
    }

    internal static JsonObject Report(string body)
    {
        // The body must parse to a JSON object; any other JSON makes AsObject throw, and the
        // secret is removed before anything is shown or saved.
        JsonObject payload = JsonNode.Parse(body)!.AsObject();
        payload.Remove("installation_secret");
        return payload;
    }
}

sealed class ClientState
{
    /// <summary>
    /// A new ClientState gets a random id and a 64-character lowercase hex secret from 32 random
    /// bytes; Load deserializes stored values over these defaults.
    /// </summary>
    public string InstallationId { get; set; } = Guid.NewGuid().ToString();
    public string Secret { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public string? DeviceId { get; set; }
    public long LastSequence { get; set; }
    public PendingOperation? Pending { get; set; }
    public string? AcademicYear { get; set; }
    public string? PersonJson { get; set; }
    public string? DeviceJson { get; set; }
    public string? LastReceiptJson { get; set; }
    public bool Blocked { get; set; }
}

sealed record PendingOperation(string Key, string Body, string Path, bool Registration);

sealed class SecureStore
{
    internal string DirectoryPath { get; }
    internal string ReportPath => Path.Combine(DirectoryPath, "ultimo-informe.html");
    string StatePath => Path.Combine(DirectoryPath, "estado.dpapi");

    internal SecureStore(string? directory = null)
    {
        DirectoryPath = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoRio", "Inventario");
        Directory.CreateDirectory(DirectoryPath);
        // Where there are no Windows ACLs (Mono on Linux), the folder keeps the system's own
        // permissions; the state is still DPAPI-encrypted.
        if (!OperatingSystem.IsWindows()) return;
        DirectorySecurity security = new();
        SecurityIdentifier current = WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("No hay usuario Windows.");
        // Turning off inheritance and dropping inherited rules leaves only the three rules added
        // below, each of which passes full control to subfolders and files.
        security.SetAccessRuleProtection(true, false);
        foreach (SecurityIdentifier allowed in new[] { current,
            new(WellKnownSidType.LocalSystemSid, null), new(WellKnownSidType.BuiltinAdministratorsSid, null) })
        {
            security.AddAccessRule(new FileSystemAccessRule(allowed, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }
        new DirectoryInfo(DirectoryPath).SetAccessControl(security);
    }

    internal ClientState Load()
    {
        // State is saved on first creation, so the installation id and secret stay the same on
        // every later load.
        if (!File.Exists(StatePath))
        {
            ClientState created = new();
            Save(created);
            return created;
        }
        byte[] protectedBytes = File.ReadAllBytes(StatePath);
        // CurrentUser scope means only the same Windows user can decrypt; for anyone else
        // Unprotect throws.
        byte[] plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        try
        {
            return JsonSerializer.Deserialize<ClientState>(plain) ?? throw new InvalidDataException("Estado vacío.");
        }
        finally
        {
            // The plaintext is wiped in finally, so it is cleared even when deserialization throws
            // or yields null.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    internal void Save(ClientState state)
    {
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(state);
        try
        {
            byte[] encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            // Writing to a .tmp file and then moving it over the target with overwrite leaves the
            // previous state file whole if the write stops partway.
            File.WriteAllBytes(StatePath + ".tmp", encrypted);
            File.Move(StatePath + ".tmp", StatePath, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    internal void WriteReport(string pendingBody, string preview)
    {
        string sanitized = Protocol.Report(pendingBody).ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(DirectoryPath, "ultimo-informe.json"), sanitized, Encoding.UTF8);
        // HTML-encoding the preview makes any markup in it show as text inside the pre block.
        string preserved = System.Net.WebUtility.HtmlEncode(preview);
        File.WriteAllText(ReportPath, "<!doctype html><html lang=\"es\"><meta charset=\"utf-8\">" +
            "<title>Inventario AlnoRio</title><style>body{font:16px Segoe UI,sans-serif;margin:40px;max-width:960px;color:#173452}" +
            "pre{white-space:pre-wrap;line-height:1.6}</style>" +
            "<h1>Inventario de dispositivos · AlnoRio</h1>" +
            "<p>Identidad declarada, sin verificar. Recogida: " + Protocol.Now() + "</p><pre>" + preserved + "</pre>" +
            "<p>Destino: https://dp.colegio.example. Este informe no confirma por sí solo que el servidor haya recibido los datos.</p></html>", Encoding.UTF8);
    }
}
