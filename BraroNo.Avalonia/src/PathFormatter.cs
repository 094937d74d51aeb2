/*
 * Resolves paths against the app data directory; AppPathFormatter scopes paths under
 * "~/apps/<appId>" and hands every result to a wrapped formatter.
 */
namespace BraroNo.Avalonia;

public class PathFormatter: IPathFormatter
{
	private static PathFormatter _instance;
	/// <summary>
	/// Created on first access from the configured app data path.
	/// </summary>
	public static PathFormatter Instance => _instance ?? (_instance = new PathFormatter(BraroNoCefConfig.AppDataPath));

	private readonly string _appDataPath;
	public PathFormatter(string appDataPath)
	{
		_appDataPath = appDataPath;
	}

	public string BasePath => _appDataPath;

	public string FormatPath(string filepath)
	{
		return AppPath.FormatPath(_appDataPath, filepath);
	}

	public string ToRelativePath(string absolutePath)
	{
		return AppPath.ToRelativePath(_appDataPath, absolutePath);
	}
}

public class AppPathFormatter: IPathFormatter
{
	private readonly string appId;
	private readonly IPathFormatter mainAppFormatter;

	public AppPathFormatter(string appId, IPathFormatter mainAppFormatter)
	{
		this.mainAppFormatter = mainAppFormatter;
		this.appId = appId;
	}

	public string BasePath => mainAppFormatter.FormatPath("~/apps/" + appId);

	public string FormatPath(string filepath)
	{
		// Rooted paths skip the app folder and go to the main formatter unchanged.
		if (Path.IsPathRooted(filepath))
		{
			return mainAppFormatter.FormatPath(filepath);
		}

		// "~~/" escapes the app folder: dropping one "~" turns "~~/logs/a.txt" into
		// "~/logs/a.txt".
		if (filepath.StartsWith("~~/"))
		{
			return mainAppFormatter.FormatPath(filepath.Substring(1));
		}

		// "~/x", "./x" and "x" all become "~/apps/<appId>/x".
		if (filepath.StartsWith("~/") || filepath.StartsWith("./")) 
		{
			filepath = filepath.Substring(2);
		}

		return mainAppFormatter.FormatPath("~/apps/" + appId + "/" + filepath);
	}

	public string ToRelativePath(string absolutePath)
	{
		return mainAppFormatter.ToRelativePath(absolutePath);
	}
}
