namespace BraroNo.Avalonia;

/// <summary>
/// Which app a frame belongs to: an app frame is a direct child of the main frame, named
/// "appId|..."; its descendants belong to the same app.
/// </summary>
public static class AppFrameOwnership
{
	/// <summary>The name up to the first '|'; "" for no name.</summary>
	public static string ExtractAppId(string? frameName)
	{
		if (string.IsNullOrEmpty(frameName))
			return "";
		var bar = frameName.IndexOf('|');
		return bar < 0 ? frameName : frameName.Substring(0, bar);
	}

	/// <summary>The frame itself or its ancestor whose parent is the main frame; null for the main frame or a detached one.</summary>
	public static T? FindAppFrame<T>(T? frame, Func<T, bool> isMain, Func<T, T?> parent) where T : class
	{
		for (var current = frame; current != null; current = parent(current))
		{
			if (isMain(current))
				return null;
			var up = parent(current);
			if (up != null && isMain(up))
				return current;
		}
		return null;
	}
}
