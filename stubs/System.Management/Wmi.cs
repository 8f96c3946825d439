// Stand-in for Windows' WMI, built only off Windows (a host these machines lack), with only the members
// Hardware.cs calls. A query "SELECT a, b FROM Class" is answered from the JSON file named by the
// environment variable WMI_REPOSITORY, which maps each class to its rows; a class it lacks is invalid.
using System.Collections;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException(string message) : Exception(message);
public class ManagementScope { public ManagementScope(string path) { } }
public class ObjectQuery(string query) { public string QueryString { get; } = query; }
public class EnumerationOptions { public TimeSpan Timeout { get; set; } public bool ReturnImmediately { get; set; } }
public class PropertyData(string name, object? value) { public string Name { get; } = name; public object? Value { get; } = value; }
public class ManagementObject(PropertyData[] properties) : IDisposable { public PropertyData[] Properties { get; } = properties; public void Dispose() { } }
public class ManagementObjectCollection(List<ManagementObject> objects) : IEnumerable, IDisposable { public IEnumerator GetEnumerator() => objects.GetEnumerator(); public void Dispose() { } }

public class ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) : IDisposable
{
    public ManagementObjectCollection Get()
    {
        Match select = Regex.Match(query.QueryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
        using JsonDocument repository = JsonDocument.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("WMI_REPOSITORY") ?? throw new ManagementException("WMI_REPOSITORY lipseste.")));
        if (!select.Success || !repository.RootElement.TryGetProperty(select.Groups[2].Value, out JsonElement rows)) throw new ManagementException("Invalid class");
        string[] names = select.Groups[1].Value.Split(',').Select(name => name.Trim()).ToArray();
        return new(rows.EnumerateArray().Select(row => new ManagementObject(names.Select(name => new PropertyData(name, row.TryGetProperty(name, out JsonElement value) ? Convert(value) : null)).ToArray())).ToList());
    }

    static object? Convert(JsonElement value) => value.ValueKind switch { JsonValueKind.Array => value.EnumerateArray().Select(id => id.GetString()!).ToArray(), JsonValueKind.Number => value.GetInt32(), JsonValueKind.String => value.GetString(), _ => null };
    public void Dispose() { }
}
