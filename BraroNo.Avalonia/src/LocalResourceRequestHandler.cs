using Xilium.CefGlue;

namespace Xilium.CefGlue.Common.Browser;

/// <summary>The path formatter the local resource handler resolves "~/" paths with.</summary>
public interface ILocalPathFormatter
{
	string FormatPath(string path);
}

/// <summary>
/// Serves https://*.local.app.appshell.example/ from disk: the URL's path is taken under the app
/// data folder ("~/path").
/// </summary>
public class LocalResourceRequestHandler : CefResourceRequestHandler
{
	private readonly ILocalPathFormatter _pathFormatter;

	public LocalResourceRequestHandler(ILocalPathFormatter pathFormatter)
	{
		_pathFormatter = pathFormatter;
	}

	protected override CefCookieAccessFilter GetCookieAccessFilter(CefBrowser browser, CefFrame frame, CefRequest request) => null;

	protected override CefResourceHandler GetResourceHandler(CefBrowser browser, CefFrame frame, CefRequest request)
	{
		var file = FilePath(new Uri(request.Url));
		if (file == null || !File.Exists(file))
			return new BytesResourceHandler(404, "Not Found", null, "text/plain");
		try
		{
			return new BytesResourceHandler(200, "OK", File.ReadAllBytes(file), BytesResourceHandler.MimeTypeOf(file));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return new BytesResourceHandler(403, "Forbidden", null, "text/plain");
		}
	}

	/// <summary>The file a URL names; null for a path that climbs out of the folder.</summary>
	public string? FilePath(Uri uri)
	{
		var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
		if (path.Split('/', '\\').Contains(".."))
			return null;
		return _pathFormatter.FormatPath("~/" + path);
	}
}

/// <summary>Hands the program's path formatter to the local resource handler.</summary>
public class PathFormatterAdapter : ILocalPathFormatter
{
	private readonly IPathFormatter _pathFormatter;

	public PathFormatterAdapter(IPathFormatter pathFormatter)
	{
		_pathFormatter = pathFormatter;
	}

	public string FormatPath(string path) => _pathFormatter.FormatPath(path);
}
