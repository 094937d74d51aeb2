using System.Runtime.InteropServices;

namespace BraroNo.Avalonia;

/// <summary>
/// The user agent of a plain desktop Chrome of the same major version, sent for app frames that
/// embed third-party sites so those sites serve their ordinary pages.
/// </summary>
public static class EmbeddedSiteUserAgent
{
	/// <summary>The part of a version such as "120.0.6099.109" before the first dot.</summary>
	public static string MajorOf(string? chromeVersion)
	{
		var major = (chromeVersion ?? "").Split('.')[0].Trim();
		return int.TryParse(major, out var value) && value > 0 ? value.ToString() : "0";
	}

	public static string CurrentPlatform()
	{
		if (OperatingSystem.IsWindows())
			return "Windows NT 10.0; Win64; x64";
		if (OperatingSystem.IsMacOS())
			return "Macintosh; Intel Mac OS X 10_15_7";
		return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "X11; Linux aarch64" : "X11; Linux x86_64";
	}

	public static string Build(string major, string platform) =>
		$"Mozilla/5.0 ({platform}) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/{major}.0.0.0 Safari/537.36";
}
