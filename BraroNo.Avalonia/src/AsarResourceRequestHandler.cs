using System.Diagnostics;
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Asar;

namespace Xilium.CefGlue.Common.Browser;

/// <summary>
/// Serves https://app.appshell.example/ from the app archive AsarSelector picks: the data folder's
/// app.asar when it verifies, else the installer's app.asar beside the program. Each answer is
/// recorded in AsarStatus; serving the start URL raises StartUrlServed.
/// </summary>
public class AsarResourceRequestHandler : CefResourceRequestHandler
{
	private readonly AsarSelector _selector;
	private readonly string _startUrl;
	private readonly object _lock = new();
	private AsarSelection? _current;

	public AsarResourceRequestHandler(string dataFolder, string startUrl, bool allowUnsignedBundledAsar)
	{
		_selector = new AsarSelector(dataFolder, BundledAsarPath, allowUnsignedBundledAsar);
		_startUrl = startUrl;
	}

	/// <summary>The installer's archive, beside the program.</summary>
	public static string BundledAsarPath => Path.Combine(AppContext.BaseDirectory, "app.asar");

	protected override CefCookieAccessFilter GetCookieAccessFilter(CefBrowser browser, CefFrame frame, CefRequest request) => null;

	protected override CefResourceHandler GetResourceHandler(CefBrowser browser, CefFrame frame, CefRequest request)
	{
		AsarSelection? selection;
		lock (_lock)
		{
			selection = _current = _selector.Select(_current);
		}
		if (selection == null)
			return new BytesResourceHandler(404, "Not Found", null, "text/plain");

		var uri = new Uri(request.Url);
		var bytes = selection.Archive.ReadFile(ArchivePath(uri));
		AsarStatus.Served(selection, IsStartUrl(uri) ? Stopwatch.GetTimestamp() : null);
		return bytes == null
			? new BytesResourceHandler(404, "Not Found", null, "text/plain")
			: new BytesResourceHandler(200, "OK", bytes, BytesResourceHandler.MimeTypeOf(ArchivePath(uri)));
	}

	/// <summary>The path inside the archive; a folder means its index.html.</summary>
	public static string ArchivePath(Uri uri)
	{
		var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
		return path.Length == 0 || path.EndsWith('/') ? path + "index.html" : path;
	}

	private bool IsStartUrl(Uri uri) =>
		Uri.TryCreate(_startUrl, UriKind.Absolute, out var start)
		&& string.Equals(start.GetLeftPart(UriPartial.Authority), uri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
		&& ArchivePath(start) == ArchivePath(uri);
}
