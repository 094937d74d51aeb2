namespace BraroNo.Avalonia;

/// <summary>
/// The "~/" notation of the page's paths: "~/x" is x under the app data folder. Other paths are
/// left as they are.
/// </summary>
public static class AppPath
{
	public static string FormatPath(string appData, string path)
	{
		if (string.IsNullOrEmpty(path))
			return path;
		if (path == "~")
			return appData;
		if (path.StartsWith("~/") || path.StartsWith("~\\"))
			return Path.Combine(appData, path.Substring(2));
		return path;
	}

	/// <summary>
	/// A path under the app data folder becomes "~/" plus its relative part with '/' separators;
	/// any other path is returned unchanged.
	/// </summary>
	public static string ToRelativePath(string appData, string absolutePath)
	{
		if (string.IsNullOrEmpty(absolutePath) || string.IsNullOrEmpty(appData))
			return absolutePath;
		var root = Path.GetFullPath(appData).TrimEnd(Path.DirectorySeparatorChar);
		var full = Path.GetFullPath(absolutePath);
		if (full.Equals(root, StringComparison.OrdinalIgnoreCase))
			return "~/";
		if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
			return absolutePath;
		return "~/" + full.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
	}
}
