namespace BraroNo.Avalonia;

/// <summary>
/// The "~/" notation of the page's paths for a given app data folder, as the renderer's path
/// formatter reads and writes it.
/// </summary>
public static class AppPath
{
	public static string FormatPath(string appData, string path)
		=> new Xilium.CefGlue.BrowserProcess.Bridges.PathFormatter(appData).FormatPath(path);

	public static string ToRelativePath(string appData, string absolutePath)
		=> new Xilium.CefGlue.BrowserProcess.Bridges.PathFormatter(appData).ToRelativePath(absolutePath);
}
