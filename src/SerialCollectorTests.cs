/*
 * Runs scripted scenarios against SerialNumberCollector and reports each outcome through the
 * caller's check callback as a pass flag and a Spanish description. Fake query delegates, command
 * runners and SMBIOS byte providers drive the collector down each fallback path: direct queries
 * first, then WMIC, then CIM through PowerShell, then raw SMBIOS tables. Raw builds those tables
 * and CorruptLength damages them. Clones of the key results are gathered and returned as a
 * JsonArray.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace AlnoRio.Inventario;

internal static class SerialCollectorTests
{
    internal static JsonArray Run(Action<bool, string> check)
    {
        // Matches the signature of the direct query delegate but always throws, so each scenario
        // using it has to get past a failed direct query.
        IEnumerable<string> Denied(string cls, string field) => throw new UnauthorizedAccessException();
        var methods = new JsonArray();

        // The BIOS reading is padded with narrow no-break spaces and partly lowercase, so it
        // passes only if the collector trims and uppercases it to ACER-000123. The product and
        // chassis readings disagree with it on purpose.
        var fallback = SerialNumberCollector.Collect((cls, _) =>
            cls == "Win32_BIOS" ? ["\u202f Acer-000123 \u202f"] : cls == "Win32_ComputerSystemProduct" ? ["SYSTEM-00456"] : ["CHASSIS-00987"]);
        check(fallback["value"]?.ToString() == "ACER-000123" && fallback["source"]?.ToString() == "bios",
            "BIOS usable no se descarta si sistema/chasis discrepan (regresión)");
        check(fallback["source_readings"].AsArray().Count == 3 && fallback["source_readings"].ToJsonString().Contains("CHASSIS-00987"),
            "Conserva las lecturas distintas para revisión");
        // A JsonNode can belong to only one parent, so a clone goes into the array and the checked
        // result stays detached.
        methods.Add(fallback.DeepClone());

        // The BIOS reading is a generic placeholder, so the choice falls to the next source, which
        // must rank above the chassis.
        var product = SerialNumberCollector.Collect((cls, _) => cls == "Win32_BIOS" ? ["To be filled by O.E.M."]
            : cls == "Win32_ComputerSystemProduct" ? ["LEN-000987"] : ["CASE-444"]);
        check(product["value"]?.ToString() == "LEN-000987" && product["source"]?.ToString() == "computer_system_product",
            "Prioriza serie de sistema frente al chasis si BIOS es genérica");
        methods.Add(product.DeepClone());

        // Only the enclosure class returns rows, and the valid one comes after an empty row and a
        // placeholder.
        var chassisRows = SerialNumberCollector.Collect((cls, _) => cls == "Win32_SystemEnclosure" ? ["", "Default String", "000CASE123"] : []);
        check(chassisRows["value"]?.ToString() == "000CASE123", "Busca una lectura válida entre filas vacías o genéricas");
        methods.Add(chassisRows.DeepClone());

        foreach (var invalid in new[] { "", "---", "0000000", "FFFFFFFF", "\u00a0Serial Number\u00a0",
                                        "To be filled by O.E.M", "Not Available", "N/A", "Invalid", "ABC\n123", new string('A', 129) })
            check(!SerialNumberCollector.Usable(invalid), "No acepta valor genérico/malformado: " + invalid[..Math.Min(24, invalid.Length)]);
        check(SerialNumberCollector.Usable("000123ABC") && SerialNumberCollector.Usable("PF-012345"), "Mantiene ceros iniciales y guiones de series reales");

        var wmicArray = new JsonArray();
        var wmic = SerialNumberCollector.Collect(Denied, (path, args, timeout) =>
        {
            // Every external command must be called by an absolute path with a timeout of at most
            // 9000.
            check(Path.IsPathRooted(path) && timeout <= 9000, "Consulta alternativa absoluta y acotada");
            // Only the WMIC bios query yields output, padded with stray CR characters. All other
            // commands report unsupported, and the raw provider throws.
            return path.EndsWith("WMIC.exe", StringComparison.OrdinalIgnoreCase) && args[0] == "bios"
                ? new SerialNumberCollector.CommandResult("\r\nSerialNumber= WMIC-001 \r\r\n")
                : new SerialNumberCollector.CommandResult("", "unsupported");
        }, () => throw new InvalidDataException(), wmicArray);
        check(wmic["value"]?.ToString() == "WMIC-001" && wmic["source"]?.ToString() == "bios", "WMIC rescata la serie cuando la consulta directa falla");
        check(wmicArray.Any(a => a?["method"]?.ToString() == "WMIC" && a?["status"]?.ToString() == "collected"), "Diagnóstico conserva el método que resolvió la serie");
        methods.Add(wmic.DeepClone());

        // The JSON payload starts with a byte-order mark that the collector has to tolerate.
        var cim = SerialNumberCollector.Collect(Denied, (path, _, _) => path.EndsWith("powershell.exe", StringComparison.OrdinalIgnoreCase)
            ? new SerialNumberCollector.CommandResult("\ufeff{\"Win32_BIOS\":[\"CIM-007\"],\"Win32_ComputerSystemProduct\":[],\"Win32_SystemEnclosure\":[]}")
            : new SerialNumberCollector.CommandResult("", "unsupported"));
        check(cim["value"]?.ToString() == "CIM-007", "CIM funciona si WMIC no está instalado");
        methods.Add(cim.DeepClone());

        // The records are written in the order type 1, type 3, type 2. The type 1 value must win,
        // and the type 2 baseboard value must not appear anywhere in the result.
        var rawData = Raw((1, "FIRMWARE-001"), (3, "CASE-002"), (2, "MOTHERBOARD-DO-NOT-USE"));
        var smbios = SerialNumberCollector.Collect(Denied, (_, _, _) => new SerialNumberCollector.CommandResult("", "query_failed"), () => rawData);
        check(smbios["value"]?.ToString() == "FIRMWARE-001" && smbios["source"]?.ToString() == "computer_system_product",
            "SMBIOS tipo 1 funciona sin WMI, WMIC ni CIM");
        check(!smbios.ToJsonString().Contains("MOTHERBOARD"), "No sustituye serie de equipo por placa base");
        methods.Add(smbios.DeepClone());

        // With no command runner and no diagnostics array, the only path left is the raw table,
        // which holds just a type 3 record.
        var chassis = SerialNumberCollector.Collect(Denied, null, () => Raw((3, "CASE-ONLY-123")), null);
        check(chassis["value"]?.ToString() == "CASE-ONLY-123" && chassis["source"]?.ToString() == "system_enclosure",
            "SMBIOS tipo 3 como última alternativa");
        methods.Add(chassis.DeepClone());

        // Every path fails, and the command output holds error text, which must not be taken as a
        // serial.
        var unavailable = SerialNumberCollector.Collect(Denied, (_, _, _) => new SerialNumberCollector.CommandResult("Access denied, error 42", "query_failed"),
            () => throw new InvalidDataException());
        check(unavailable["status"]?.ToString() == "unavailable" && unavailable["value"] is null,
            "Nunca convierte un mensaje de error en número de serie");
        methods.Add(unavailable.DeepClone());

        check(SerialNumberCollector.ParseWmic("SerialNumber\r\nNo Instance(s) Available.\r\n", "SerialNumber").Length == 0,
            "Ignora cabeceras y errores de WMIC");
        var utf16 = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("\r\nSerialNumber=000UTF16\r\n")).ToArray();
        check(SerialNumberCollector.ParseWmic(SerialNumberCollector.DecodeOutput(utf16), "SerialNumber").Single() == "000UTF16",
            "Lee WMIC en UTF-16 sin introducir caracteres nulos");
        check(SerialNumberCollector.ParseWmic(SerialNumberCollector.DecodeOutput(Encoding.UTF8.GetBytes("SerialNumber=000UTF8")), "SerialNumber").Single() == "000UTF8",
            "Lee WMIC en UTF-8");

        // The damaged inputs are an empty table, a table missing its last terminator byte, twelve
        // zero bytes, and a table with a shrunken record length.
        foreach (var damaged in new[] { [], rawData.AsSpan()[..^1].ToArray(), new byte[12], CorruptLength(rawData) })
        {
            var result = SerialNumberCollector.Collect(Denied, null, () => damaged, null);
            check(result["value"] is null, "Firmware dañado no produce un identificador inventado");
        }
        var invalidIndex = Raw((1, "DONT-READ"));
        // Offset 15 is the header's 8 bytes plus 7, the string-index byte Raw sets to 1. The value
        // 9 points past the record's only string.
        invalidIndex[15] = 9;
        check(SerialNumberCollector.Collect(Denied, null, () => invalidIndex, null)["value"] is null, "Índice SMBIOS fuera de rango se ignora");

        return methods;
    }

    private static byte[] CorruptLength(byte[] input)
    {
        // Offset 9 is the first record's length byte; it drops from 8 to 3, smaller than a
        // structure header.
        var raw = (byte[])input.Clone(); raw[9] = 3; return raw;
    }

    private static byte[] Raw(params (byte type, string value)[] records)
    {
        // The first 8 bytes are a header whose offset 4 gets the table length at the end.
        var bytes = new List<byte>(new byte[8]);
        foreach (var (type, value) in records)
        {
            // Each record is type, length 8, a zero handle, then three zero bytes and string index
            // 1, followed by its string and a double-null terminator.
            bytes.AddRange([type, 8, 0, 0, 0, 0, 0, 1]);
            bytes.AddRange(Encoding.UTF8.GetBytes(value));
            bytes.AddRange([0, 0]);
        }
        // A type 127 end-of-table record closes the table.
        bytes.AddRange([127, 4, 0, 0, 0, 0]);
        // The length excludes the header. For Raw((3, "CASE-ONLY-123")), the total is 8 + 23 + 6 =
        // 37 bytes, so 29 is written.
        var raw = bytes.ToArray(); BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(4), (uint)(raw.Length - 8)); return raw;
    }
}
