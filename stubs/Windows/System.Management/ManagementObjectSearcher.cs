// Stand-in for System.Management's WMI query classes: a WQL "SELECT ... FROM class [WHERE p = v
// [AND ...]]" over the classes this machine can answer, read from /proc (Win32_Process).
using System.Collections;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementBaseObject
{
	private readonly Dictionary<string, object?> _properties;

	internal ManagementBaseObject(Dictionary<string, object?> properties) => _properties = properties;

	public object? this[string propertyName] =>
		_properties.TryGetValue(propertyName, out var value)
			? value
			: throw new ManagementException("Not found");
}

public class ManagementObject : ManagementBaseObject
{
	internal ManagementObject(Dictionary<string, object?> properties) : base(properties) { }
}

public class ManagementException : SystemException
{
	public ManagementException(string message) : base(message) { }
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
	private readonly List<ManagementBaseObject> _items;

	internal ManagementObjectCollection(List<ManagementBaseObject> items) => _items = items;

	public int Count => _items.Count;

	public IEnumerator GetEnumerator() => _items.GetEnumerator();

	public void Dispose() { }
}

public class ManagementObjectSearcher : IDisposable
{
	private static readonly Regex Wql = new(
		@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+))?\s*$",
		RegexOptions.IgnoreCase | RegexOptions.Singleline);

	private readonly string _query;

	public ManagementObjectSearcher(string queryString) => _query = queryString;

	public ManagementObjectCollection Get()
	{
		var match = Wql.Match(_query);
		if (!match.Success)
			throw new ManagementException("Invalid query");
		var rows = match.Groups["class"].Value.ToLowerInvariant() switch
		{
			"win32_process" => Processes(),
			_ => throw new ManagementException("Invalid class"),
		};
		var conditions = match.Groups["where"].Success
			? Regex.Split(match.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase)
				.Select(c => c.Split('=', 2))
				.Select(p => (Name: p[0].Trim(), Value: p.Length > 1 ? p[1].Trim().Trim('\'', '"') : ""))
				.ToList()
			: new();
		var props = match.Groups["props"].Value.Trim();
		var result = new List<ManagementBaseObject>();
		foreach (var row in rows)
		{
			if (!conditions.All(c => row.TryGetValue(c.Name, out var v) && string.Equals(Convert.ToString(v), c.Value, StringComparison.OrdinalIgnoreCase)))
				continue;
			var selected = props == "*"
				? row
				: props.Split(',').Select(p => p.Trim()).ToDictionary(p => p, p => row.TryGetValue(p, out var v) ? v : null, StringComparer.OrdinalIgnoreCase);
			result.Add(new ManagementObject(selected));
		}
		return new ManagementObjectCollection(result);
	}

	// One row per /proc/<pid>/stat: "pid (comm) state ppid ...".
	private static IEnumerable<Dictionary<string, object?>> Processes()
	{
		foreach (var dir in Directory.EnumerateDirectories("/proc"))
		{
			if (!uint.TryParse(Path.GetFileName(dir), out var pid))
				continue;
			string stat;
			try { stat = File.ReadAllText(Path.Combine(dir, "stat")); }
			catch (IOException) { continue; }
			catch (UnauthorizedAccessException) { continue; }
			var close = stat.LastIndexOf(')');
			var open = stat.IndexOf('(');
			if (open < 0 || close < open)
				continue;
			var fields = stat.Substring(close + 2).Split(' ');
			yield return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
			{
				["ProcessId"] = pid,
				["ParentProcessId"] = uint.TryParse(fields[1], out var ppid) ? ppid : 0u,
				["Name"] = stat.Substring(open + 1, close - open - 1),
			};
		}
	}

	public void Dispose() { }
}
