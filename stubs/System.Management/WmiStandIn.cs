// Stand-in for Windows' WMI, which is not on this machine: an unsigned assembly named System.Management
// with only the members that the client calls. It answers WQL queries from a JSON file that describes
// one machine, named by the environment variable WMI_STANDIN: {"ClassName": [{"Property": value, ...}]}.
// Without the variable, or for a class that the file lacks, the query throws, as WMI does when it
// can't answer.
using System.Collections;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementScope
{
    public ManagementScope(string path) { }
}

public class ObjectQuery
{
    public ObjectQuery(string queryString) => QueryString = queryString;

    internal string QueryString { get; }
}

public class EnumerationOptions
{
    public bool ReturnImmediately { get; set; }
    public bool Rewindable { get; set; }
    public TimeSpan Timeout { get; set; }
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly ObjectQuery query;

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) => this.query = query;

    /// <summary>
    /// Runs "SELECT a,b FROM Class [WHERE A = value AND B = value]" against the machine file: the rows of
    /// the class that satisfy every comparison, each with only the selected properties.
    /// </summary>
    public ManagementObjectCollection Get()
    {
        var match = Regex.Match(query.QueryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
        if (!match.Success) throw new InvalidOperationException("Consulta WQL no válida: " + query.QueryString);
        var file = Environment.GetEnvironmentVariable("WMI_STANDIN");
        if (string.IsNullOrEmpty(file)) throw new InvalidOperationException("WMI no disponible: WMI_STANDIN no está definida.");
        var machine = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        var rows = machine[match.Groups[2].Value] as JsonArray ?? throw new InvalidOperationException("Clase WMI no disponible: " + match.Groups[2].Value);
        var fields = match.Groups[1].Value.Split(',').Select(x => x.Trim()).ToArray();
        var conditions = match.Groups[3].Success
            ? Regex.Split(match.Groups[3].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(Condition).ToArray()
            : [];
        return new ManagementObjectCollection(rows.OfType<JsonObject>()
            .Where(row => conditions.All(c => Equals(Value(row[c.Property]), c.Value)))
            .Select(row => new ManagementObject(fields.ToDictionary(f => f, f => Value(row[f]))))
            .ToList());
    }

    private static (string Property, object? Value) Condition(string text)
    {
        var match = Regex.Match(text.Trim(), @"^(\w+)\s*=\s*(.+)$");
        if (!match.Success) throw new InvalidOperationException("Condición WQL no admitida: " + text);
        var literal = match.Groups[2].Value.Trim();
        object? value = literal.ToUpperInvariant() switch
        {
            "TRUE" => true,
            "FALSE" => false,
            "NULL" => null,
            _ when literal.Length >= 2 && literal[0] == '\'' && literal[literal.Length - 1] == '\'' => literal.Substring(1, literal.Length - 2),
            _ => Number(literal) ?? throw new InvalidOperationException("Valor WQL no admitido: " + literal)
        };
        return (match.Groups[1].Value, value);
    }

    /// <summary>
    /// JSON values as WMI hands them over: strings, whole numbers, booleans, null and string arrays.
    /// </summary>
    private static object? Value(JsonNode? node) => node switch
    {
        null => null,
        JsonArray array => array.Select(x => x?.ToString()).ToArray(),
        JsonValue value when value.TryGetValue(out bool flag) => flag,
        JsonValue value when value.TryGetValue(out string? text) => text,
        _ => Number(node.ToJsonString()) ?? (object)node.ToJsonString()
    };

    private static object? Number(string text) =>
        ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var whole) ? whole
        : long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var signed) ? signed
        : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) ? real
        : null;

    public void Dispose() { }
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementObject> items;

    internal ManagementObjectCollection(List<ManagementObject> items) => this.items = items;

    public IEnumerator GetEnumerator() => items.GetEnumerator();

    public void Dispose() { }
}

public class ManagementObject : IDisposable
{
    private readonly Dictionary<string, object?> properties;

    internal ManagementObject(Dictionary<string, object?> properties) => this.properties = properties;

    public object? this[string propertyName] => properties.TryGetValue(propertyName, out var value) ? value : null;

    public void Dispose() { }
}
