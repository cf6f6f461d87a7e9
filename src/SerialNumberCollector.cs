/*
 * Gathers a hardware serial number from three WMI class and field pairs, then retries any source
 * still lacking a collected value through WMIC, one PowerShell CIM script and the raw SMBIOS
 * firmware table, in that order. Every attempt passes through the local Record step, which filters
 * candidates with Usable, logs to the optional diagnostics array and keeps the best reading per
 * source. The first collected source in Sources order becomes the returned object, with all
 * per-source readings attached. RunCommand and ReadFirmware have the signatures of Collect's
 * command and firmware parameters. A separate replay routine decrypts three stored registrations,
 * checks they are pilot data, posts them and saves the receipts.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlnoRio.Inventario;

internal static class SerialNumberCollector
{
    /// <summary>
    /// The order sets the priority used to pick the primary reading and the order of
    /// source_readings; each tuple supplies the WMI query, the WMIC arguments and the PowerShell
    /// result key.
    /// </summary>
    internal static readonly (string Source, string Class, string Field)[] Sources =
    [
        ("bios", "Win32_BIOS", "SerialNumber"),
        ("computer_system_product", "Win32_ComputerSystemProduct", "IdentifyingNumber"),
        ("system_enclosure", "Win32_SystemEnclosure", "SerialNumber")
    ];

    /// <summary>
    /// When Error holds a reason code such as "unsupported" or "query_failed", Output is empty and
    /// Collect ignores it.
    /// </summary>
    internal sealed record CommandResult(string Output, string? Error = null);

    /// <summary>
    /// Decides whether a raw value looks like a real serial rather than an empty, garbled or
    /// placeholder value.
    /// </summary>
    internal static bool Usable(string? text)
    {
        if (text is null)
            return false;
        var candidate = text.Trim();
        if (candidate.Length > 128 || candidate.Length == 0 || candidate.Any(char.IsControl))
            return false;
        // Only letters and digits survive, so "To Be Filled By O.E.M." becomes TOBEFILLEDBYOEM and
        // hits a sentinel, and "0000-0000" becomes 00000000 and hits the all-zero pattern.
        var normalized = Regex.Replace(candidate.ToUpperInvariant(), "[^A-Z0-9]", "");
        if (normalized.Length == 0 || Regex.IsMatch(normalized, "^(0+|F+)$"))
            return false;
        string[] sentinels = ["DEFAULTSTRING", "TOBEFILLEDBYOEM", "SYSTEMSERIALNUMBER", "SERIALNUMBER", "UNKNOWN", "NONE", "NA", "NOTAPPLICABLE", "NOTSPECIFIED", "INVALID", "OEM", "NOTAVAILABLE", "UNDEFINED"];
        return !sentinels.Contains(normalized, StringComparer.Ordinal);
    }

    /// <summary>
    /// wmi gets a class and a property name and returns raw values; without command and firmware
    /// only WMI is tried, and diagnostics gains one entry per attempt.
    /// </summary>
    internal static JsonObject Collect(
        Func<string, string, IEnumerable<string>> wmi,
        Func<string, string[], int, CommandResult>? command = null,
        Func<byte[]>? firmware = null,
        JsonArray? diagnostics = null)
    {
        // A single timestamp is shared by every reading from this run.
        var stamp = Protocol.Now();
        var readings = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        JsonObject Unavailable(string source, string reason) => new()
        {
            ["status"] = "unavailable", ["source"] = source, ["collected_at"] = stamp, ["reason_code"] = reason
        };
        // An "unavailable" reading still counts as missing, so each later method retries that
        // source.
        bool Missing(string source) => !(readings.TryGetValue(source, out var stored) && stored["status"]?.ToString() == "collected");
        void Record(string source, string method, IEnumerable<string> values, string? error = null)
        {
            // Blank values are dropped and at most 32 are considered; the first usable one wins.
            var inputs = values.Select(v => v.Trim()).Where(v => v.Length > 0).Take(32).ToArray();
            var accepted = inputs.FirstOrDefault(Usable);
            // An explicit error wins; otherwise "empty_value" means nothing non-blank came back
            // and "generic_value" means values came back but all failed Usable.
            var reason = error ?? (inputs.Length == 0 ? "empty_value" : "generic_value");
            var result = accepted is null ? Unavailable(source, reason) : new JsonObject
            {
                ["status"] = "collected",
                ["source"] = source,
                ["collected_at"] = stamp,
                ["value"] = accepted.ToUpperInvariant(),
                ["raw_value"] = accepted
            };
            if (accepted is null)
            {
                // A failed reading still keeps the first printable candidate as raw_value, so the
                // output shows what the hardware reported.
                var raw = inputs.FirstOrDefault(v => v.Length <= 128 && !v.Any(char.IsControl));
                if (raw is not null) result["raw_value"] = raw;
            }
            diagnostics?.Add(new JsonObject { ["source"] = source, ["method"] = method, ["status"] = result["status"]!.ToString(), ["reason"] = accepted is null ? reason : null, ["value"] = accepted });
            // A collected result always replaces; an unavailable one only fills an empty slot or
            // replaces an earlier one without raw_value. For example, WMI returning "Default
            // string" keeps its raw value when a later WMIC call fails with query_failed.
            if (Missing(source) && (accepted is not null || !readings.ContainsKey(source) || readings[source]["raw_value"] is null))
                readings[source] = result;
        }

        foreach (var (source, cls, field) in Sources)
        {
            // Record runs inside the try, so an exception thrown while a lazy wmi sequence is
            // enumerated is also caught; access denial gets its own reason code.
            try { Record(source, "WMI", wmi(cls, field)); }
            catch (UnauthorizedAccessException) { Record(source, "WMI", [], "access_denied"); }
            catch { Record(source, "WMI", [], "query_failed"); }
        }

        if (command is not null)
        {
            // Where the System folder is unknown (Mono on Linux), the paths stay absolute and the
            // programs are absent, so those readings are "unsupported".
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System) is { Length: > 0 } folder ? folder : Path.GetFullPath("/Windows/System32");
            // Only sources still missing after WMI are retried here.
            foreach (var (source, cls, field) in Sources.Where(s => Missing(s.Source)))
            {
                // The BIOS uses the WMIC alias form, the others the class path form, e.g. "path
                // Win32_SystemEnclosure get SerialNumber /value".
                var args = source == "bios" ? new[] { "bios", "get", field, "/value" } : new[] { "path", cls, "get", field, "/value" };
                try
                {
                    var result = command(Path.Combine(system, "wbem", "WMIC.exe"), args, 3_500);
                    Record(source, "WMIC", result.Error is null ? ParseWmic(result.Output, field) : [], result.Error);
                }
                catch { Record(source, "WMIC", [], "query_failed"); }
            }

            // One PowerShell run covers all three classes, under a longer 9-second limit.
            if (Sources.Any(s => Missing(s.Source)))
            {
                try
                {
                    // The script prints one compressed JSON object keyed by class name, each
                    // holding an array of values; a class that fails yields an empty array.
                    var script = "[Console]::OutputEncoding=[System.Text.Encoding]::UTF8; $r=@{}; foreach($c in @('Win32_BIOS','Win32_ComputerSystemProduct','Win32_SystemEnclosure')) { try { $p=if($c -eq 'Win32_ComputerSystemProduct'){'IdentifyingNumber'}else{'SerialNumber'}; $r[$c]=@(Get-CimInstance -ClassName $c -Property $p -OperationTimeoutSec 2 -ErrorAction Stop | ForEach-Object { $_.$p }) } catch { $r[$c]=@() } }; ConvertTo-Json -InputObject $r -Compress";
                    var result = command(Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe"), ["-NoLogo", "-NoProfile", "-NonInteractive", "-Command", script], 9_000);
                    // A leading byte-order mark would break JSON parsing; a parse failure falls
                    // through to the catch, marking every remaining source query_failed.
                    var json = result.Error is null ? JsonNode.Parse(result.Output.Trim().TrimStart('\uFEFF'))?.AsObject() : null;
                    foreach (var (source, cls, _) in Sources.Where(s => Missing(s.Source)))
                    {
                        // A missing key or non-array entry yields no values, recorded as
                        // empty_value.
                        IEnumerable<string> values = (json?[cls] as JsonArray)?.OfType<JsonValue>().Select(v => v.ToString()) ?? [];
                        Record(source, "PowerShell CIM", values, result.Error);
                    }
                }
                catch { foreach (var (source, _, _) in Sources.Where(s => Missing(s.Source))) Record(source, "PowerShell CIM", [], "query_failed"); }
            }
        }

        // The BIOS source is not offered from the firmware table, since ParseSmbios only returns
        // the product and enclosure keys.
        if (firmware is not null && Sources.Any(s => Missing(s.Source)))
        {
            Dictionary<string, string[]> smbios;
            try
            {
                smbios = ParseSmbios(firmware());
                foreach (var source in new[] { "computer_system_product", "system_enclosure" }.Where(Missing))
                    Record(source, "SMBIOS / GetSystemFirmwareTable", smbios.GetValueOrDefault(source) ?? [], null);
            }
            catch { foreach (var source in new[] { "computer_system_product", "system_enclosure" }.Where(Missing)) Record(source, "SMBIOS / GetSystemFirmwareTable", [], "query_failed"); }
        }

        // Every source has a reading by now because the WMI loop records each one. DeepClone is
        // needed because a JsonNode can have only one parent and the same reading also goes into
        // source_readings.
        var primary = Sources.Select(s => readings[s.Source]).FirstOrDefault(r => r["status"]?.ToString() == "collected")?.DeepClone().AsObject() ?? Unavailable("unknown", "not_detected");
        primary["source_readings"] = new JsonArray(Sources.Select(s => (JsonNode)readings[s.Source].DeepClone()).ToArray());
        return primary;
    }

    /// <summary>
    /// For output "\r\r\nSerialNumber=ABC123\r\r\n" and field SerialNumber the result is
    /// ["ABC123"]; the prefix match ignores case and NUL characters are removed first.
    /// </summary>
    internal static string[] ParseWmic(string output, string field)
    {
        var prefix = field + "=";
        return output.Replace("\0", "").TrimStart('\uFEFF').Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim()).Where(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Select(line => line[(field.Length + 1)..].Trim()).ToArray();
    }

    /// <summary>
    /// Byte-order marks are checked first; otherwise UTF-8 is assumed.
    /// </summary>
    internal static string DecodeOutput(byte[] bytes)
    {
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE) return System.Text.Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF) return System.Text.Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        // Without a BOM, zero bytes at positions 1 and 3 are taken as UTF-16LE ASCII text, e.g.
        // "AB" encoded as 41 00 42 00.
        if (bytes.Length >= 4 && bytes[1] == 0 && bytes[3] == 0) return System.Text.Encoding.Unicode.GetString(bytes);
        return System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
    }

    /// <summary>
    /// Keeps draining the stream after the 64 KiB cap so the child never blocks on a full pipe, but
    /// throws once the stream ends if anything was dropped.
    /// </summary>
    private static async Task<byte[]> ReadLimited(Stream stream)
    {
        using var saved = new MemoryStream();
        var buffer = new byte[4096];
        bool oversized = false;
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
            if (saved.Length + read <= 64 * 1024) saved.Write(buffer, 0, read); else oversized = true;
        return oversized ? throw new InvalidDataException("Command output limit") : saved.ToArray();
    }

    /// <summary>
    /// Both streams are read concurrently before waiting, so a child filling stderr cannot stall;
    /// stderr content is read and discarded.
    /// </summary>
    internal static CommandResult RunCommand(string path, string[] arguments, int timeoutMs)
    {
        // A missing program maps to "unsupported", distinct from a run that failed.
        if (!File.Exists(path)) return new CommandResult("", "unsupported");
        using var process = new Process { StartInfo = new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8 } };
        foreach (var argument in arguments) process.StartInfo.ArgumentList.Add(argument);
        try
        {
            if (!process.Start()) return new CommandResult("", "query_failed");
            var stdout = ReadLimited(process.StandardOutput.BaseStream);
            var stderr = ReadLimited(process.StandardError.BaseStream);
            // On timeout the whole process tree is killed.
            if (!process.WaitForExit(timeoutMs)) { process.Kill(true); return new CommandResult("", "query_failed"); }
            // If the readers do not finish within a second, the wait throws and the catch returns
            // query_failed; ReadLimited's size exception ends the same way.
            var output = DecodeOutput(stdout.WaitAsync(TimeSpan.FromSeconds(1)).GetAwaiter().GetResult());
            stderr.WaitAsync(TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
            return process.ExitCode == 0 && output.Length <= 64 * 1024 ? new CommandResult(output) : new CommandResult("", "query_failed");
        }
        catch { return new CommandResult("", "query_failed"); }
        finally { try { if (!process.HasExited) process.Kill(true); } catch { } }
    }

    /// <summary>
    /// Uses the usual two-call pattern: a call with no buffer and size 0 returns the required size,
    /// then a second call fills the buffer.
    /// </summary>
    internal static byte[] ReadFirmware()
    {
        const uint RsmbFourCharacterCode = 0x52534D42; // RSMB
        const uint ProviderTableIdentifier = 0;
        const int MinimumFirmwareTableLength = 8;
        const int MaximumFirmwareTableLength = 4 * 1024 * 1024;

        var length = GetSystemFirmwareTable(RsmbFourCharacterCode, ProviderTableIdentifier, null!, 0);
        // Sizes below the 8-byte header or above 4 MiB are rejected before allocating.
        if (length < MinimumFirmwareTableLength || length > MaximumFirmwareTableLength) throw new InvalidDataException("SMBIOS unavailable");
        var buffer = new byte[(int)length];
        var read = GetSystemFirmwareTable(RsmbFourCharacterCode, ProviderTableIdentifier, buffer, length);
        // The second call may report fewer bytes than first announced, so only that prefix is
        // returned.
        if (read < MinimumFirmwareTableLength || read > length) throw new InvalidDataException("SMBIOS incomplete");
        return buffer.AsSpan(0, (int)read).ToArray();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint id, [Out] byte[] buffer, uint size);

    /// <summary>
    /// Expects an 8-byte header whose bytes 4 to 7 hold the little-endian table length, followed by
    /// structures of a type byte, a length byte, a formatted area and a string set ended by two NUL
    /// bytes.
    /// </summary>
    internal static Dictionary<string, string[]> ParseSmbios(byte[] buffer)
    {
        const int MinimumFirmwareTableLength = 8;
        const int SystemInformationType = 1;
        const int EnclosureInformationType = 3;
        const int EndOfTableType = 127;
        const int HeaderLength = 4;
        const int SystemSerialNumberOffset = 7;

        var found = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (buffer.Length < MinimumFirmwareTableLength) throw new InvalidDataException("SMBIOS header");
        var tableLength = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(4, 4));
        // The declared table length must fit inside the buffer after the header.
        if (tableLength > (uint)(buffer.Length - MinimumFirmwareTableLength)) throw new InvalidDataException("SMBIOS length");
        var end = MinimumFirmwareTableLength + (int)tableLength;
        var offset = MinimumFirmwareTableLength;
        while (offset < end)
        {
            if (offset + HeaderLength > end) throw new InvalidDataException("SMBIOS structure");
            var type = buffer[offset]; var length = buffer[offset + 1];
            if (length < HeaderLength || offset + length > end) throw new InvalidDataException("SMBIOS structure length");
            var terminator = offset + length;
            while (terminator + 1 < end && (buffer[terminator] != 0 || buffer[terminator + 1] != 0)) terminator++;
            if (terminator + 1 >= end) throw new InvalidDataException("SMBIOS strings");
            if ((type == SystemInformationType || type == EnclosureInformationType) &&
                length >= SystemSerialNumberOffset + 1)
            {
                var index = buffer[offset + SystemSerialNumberOffset];
                // String indexes are 1-based and 0 means no string; for the area "A\0B" with index
                // 2 the value is "B".
                var strings = System.Text.Encoding.UTF8.GetString(buffer, offset + length, terminator - offset - length).Split('\0');
                if (index > 0 && index <= strings.Length)
                {
                    var source = type == SystemInformationType ? "computer_system_product" : "system_enclosure";
                    if (!found.ContainsKey(source)) found[source] = [];
                    found[source].Add(strings[index - 1]);
                }
            }
            // Skips the double NUL to reach the next structure.
            offset = terminator + 2;
            // Parsing stops at the end-of-table structure even if bytes remain.
            if (type == EndOfTableType) break;
        }
        return found.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
    }
}

internal static class ServerReplayTest
{
    /// <summary>
    /// Decrypts the stored items with the current user's DPAPI key, posts each one and writes the
    /// server's receipts under the working directory; any check failure throws
    /// InvalidDataException.
    /// </summary>
    internal static async Task Run()
    {
        var root = Environment.CurrentDirectory;
        var encrypted = Path.Combine(root, "servidor", "var", "tres-dispositivos-piloto.dpapi");
        var clear = ProtectedData.Unprotect(File.ReadAllBytes(encrypted), null, DataProtectionScope.CurrentUser);
        try
        {
            var items = JsonNode.Parse(clear)!.AsArray();
            // Exactly three items are required.
            if (items.Count != 3) throw new InvalidDataException();
            using var api = new ApiClient(null);
            var receipts = new JsonArray();
            foreach (var item in items)
            {
                var payload = item!["payload"]!.AsObject();
                var email = payload["person"]!["email"]!.GetValue<string>();
                var serial = payload["inventory"]!["serial_number"]!["value"]!.GetValue<string>();
                // Each item must carry the pilot email and serial prefixes and suffixes before
                // anything is sent.
                if (!email.StartsWith("piloto.inventario", StringComparison.Ordinal) || !email.EndsWith("@school.example", StringComparison.Ordinal) || !serial.StartsWith("PILOTO-SERVIDOR-", StringComparison.Ordinal) || !serial.EndsWith(".INVALID", StringComparison.Ordinal)) throw new InvalidDataException();
                var op = new PendingOperation(item["key"]!.GetValue<string>(), payload.ToJsonString(), "/api/v1/registrations", true);
                var result = await api.Send(op, payload["installation_secret"]!.GetValue<string>(), CancellationToken.None);
                // The server must answer 202 and echo the same installation_id.
                if (result.Status != 202 || result.Body["installation_id"]?.ToString() != payload["installation_id"]!.ToString()) throw new InvalidDataException();
                receipts.Add(result.Body.DeepClone());
            }
            var receiptFile = Path.Combine(
                root,
                "entregas",
                "cliente-1.0.0",
                "qa",
                "recibos-exe-servidor.json");
            Directory.CreateDirectory(Path.GetDirectoryName(receiptFile)!);
            File.WriteAllText(receiptFile, receipts.ToJsonString());
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }
}
