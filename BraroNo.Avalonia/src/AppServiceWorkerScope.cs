namespace BraroNo.Avalonia;

/// <summary>
/// Whether a Service Worker belongs to an app: its scope and script lie on the origin of the app's
/// connector URL, under the connector's folder.
/// </summary>
public static class AppServiceWorkerScope
{
	public static bool BelongsToApp(string? connectorUrl, string? scope, string? scriptUrl)
	{
		if (!Uri.TryCreate(connectorUrl, UriKind.Absolute, out var connector)
			|| !Uri.TryCreate(scope, UriKind.Absolute, out var scopeUri)
			|| !Uri.TryCreate(scriptUrl, UriKind.Absolute, out var script))
			return false;
		var origin = connector.GetLeftPart(UriPartial.Authority);
		if (!string.Equals(scopeUri.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase)
			|| !string.Equals(script.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase))
			return false;
		var path = connector.AbsolutePath;
		var folder = path.Substring(0, path.LastIndexOf('/') + 1);
		return scopeUri.AbsolutePath.StartsWith(folder, StringComparison.Ordinal)
			&& script.AbsolutePath.StartsWith(folder, StringComparison.Ordinal);
	}
}
