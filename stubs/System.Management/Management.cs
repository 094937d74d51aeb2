/*
 * Stand-in for System.Management's query side (WMI): ManagementObjectSearcher and ManagementClass
 * run a WQL query ("SELECT a, b | * FROM Class [WHERE x = 'v' AND y IS [NOT] NULL ...]") against
 * the classes of the root\cimv2 namespace that WmiClasses answers from this machine. A namespace
 * this machine has no counterpart for fails as WMI fails for a missing one (ManagementException,
 * ManagementStatus.InvalidNamespace), an unknown class with InvalidClass, a query it cannot read
 * with InvalidQuery; a property the query did not select is NotFound.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management;

public enum ManagementStatus
{
    NotFound = unchecked((int)0x80041002),
    InvalidNamespace = unchecked((int)0x8004100E),
    InvalidClass = unchecked((int)0x80041010),
    InvalidQuery = unchecked((int)0x80041017),
}

public class ManagementException : SystemException
{
    internal ManagementException(ManagementStatus errorCode, string message) : base(message) => ErrorCode = errorCode;

    public ManagementStatus ErrorCode { get; }
}

public class PropertyData
{
    internal PropertyData(string name, object? value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }
    public object? Value { get; }
}

public class PropertyDataCollection : IEnumerable<PropertyData>
{
    private readonly IReadOnlyDictionary<string, object?> values;

    internal PropertyDataCollection(IReadOnlyDictionary<string, object?> values) => this.values = values;

    public IEnumerator<PropertyData> GetEnumerator() => values.Select(p => new PropertyData(p.Key, p.Value)).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ManagementBaseObject : IDisposable
{
    private readonly Dictionary<string, object?> values;

    internal ManagementBaseObject(Dictionary<string, object?> values) => this.values = values;

    public object? this[string propertyName] => GetPropertyValue(propertyName);

    public PropertyDataCollection Properties => new(values);

    public object? GetPropertyValue(string propertyName)
        => values.TryGetValue(propertyName, out var value) ? value : throw new ManagementException(ManagementStatus.NotFound, "Not found");

    public void Dispose() { }
}

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(Dictionary<string, object?> values) : base(values) { }
}

/// <summary>
/// System.Management's collection is non-generic (ICollection, with Count and Dispose). This one is
/// IEnumerable&lt;ManagementBaseObject&gt; with neither, so LINQ works on it without Cast.
/// </summary>
public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
{
    private readonly List<ManagementObject> objects;

    internal ManagementObjectCollection(List<ManagementObject> objects) => this.objects = objects;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex Select = new(@"^\s*select\s+(?<props>.+?)\s+from\s+(?<class>\w+)(\s+where\s+(?<where>.+?))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Term = new(@"^\s*(?<prop>\w+)\s*(((?<op>=)\s*(?<value>'[^']*'|""[^""]*""))|(\s+is\s+(?<not>not\s+)?null))\s*$",
        RegexOptions.IgnoreCase);

    private readonly string scope;
    private readonly string query;

    public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }

    public ManagementObjectSearcher(string scope, string queryString)
    {
        this.scope = scope;
        query = queryString;
    }

    /// <summary>
    /// Errors are thrown here in Get. System.Management's Get returns immediately by default and
    /// raises them only once the collection is enumerated.
    /// </summary>
    public ManagementObjectCollection Get()
    {
        WmiClasses.CheckNamespace(scope);
        var select = Select.Match(query);
        if (!select.Success)
            throw InvalidQuery();
        var wmiClass = WmiClasses.Find(select.Groups["class"].Value);
        var props = select.Groups["props"].Value.Trim() == "*"
            ? wmiClass.Properties
            : select.Groups["props"].Value.Split(',').Select(p => Known(wmiClass, p.Trim())).ToArray();
        var terms = select.Groups["where"].Success
            ? Regex.Split(select.Groups["where"].Value, @"\s+and\s+", RegexOptions.IgnoreCase).Select(t => Term.Match(t) is { Success: true } term ? term : throw InvalidQuery()).ToList()
            : [];
        foreach (var term in terms)
            Known(wmiClass, term.Groups["prop"].Value);

        return new(wmiClass.Instances()
            .Where(instance => terms.All(term => Matches(instance, term)))
            .Select(instance => new ManagementObject(props.ToDictionary(p => p, p => instance.GetValueOrDefault(p), StringComparer.OrdinalIgnoreCase)))
            .ToList());
    }

    public void Dispose() { }

    private static string Known(WmiClass wmiClass, string property)
        => wmiClass.Properties.FirstOrDefault(p => p.Equals(property, StringComparison.OrdinalIgnoreCase)) ?? throw InvalidQuery();

    private static ManagementException InvalidQuery() => new(ManagementStatus.InvalidQuery, "Invalid query");

    private static bool Matches(Dictionary<string, object?> instance, Match term)
    {
        var value = instance.GetValueOrDefault(term.Groups["prop"].Value);
        if (!term.Groups["op"].Success)
            return (value is null) != term.Groups["not"].Success;
        var wanted = term.Groups["value"].Value.Trim('\'', '"');
        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        // Values compare as text ignoring case (PNPClass = 'ports').
        return value is not null && string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase);
    }
}

public class ManagementClass : IDisposable
{
    private readonly string path;

    public ManagementClass(string path) => this.path = path;

    /// <summary>
    /// The path is used as a bare class name. A namespace-qualified path, which System.Management
    /// accepts, fails the query pattern and gives InvalidQuery.
    /// </summary>
    public ManagementObjectCollection GetInstances() => new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM " + path).Get();

    public void Dispose() { }
}

public static class ManagementDateTimeConverter
{
    /// <summary>A CIM datetime, yyyymmddHHMMSS.mmmmmm followed by the UTC offset in minutes (+060), as local time.</summary>
    public static DateTime ToDateTime(string dmtfDate)
    {
        var local = DateTime.ParseExact(dmtfDate[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        var offset = TimeSpan.FromMinutes(int.Parse(dmtfDate[21..], CultureInfo.InvariantCulture));
        return new DateTimeOffset(local, offset).LocalDateTime;
    }
}
