using System.Diagnostics;
using Xilium.CefGlue;

namespace BraroNo.Avalonia;

/// <summary>
/// The launch configuration: the command line split into flags (--x) and values (--x=v), the app
/// data and cache folders, the start URL, and the settings CEF starts with.
/// </summary>
public static class BraroNoCefConfig
{
	/// <summary>The shell's own app, served from app.asar by AsarResourceRequestHandler.</summary>
	public const string DefaultStartUrl = "https://app.appshell.example/";

	public static bool IsMainProcess { get; private set; } = true;
	public static List<string> ArgsFlags { get; } = new();
	public static Dictionary<string, string> ArgsDictionary { get; } = new();

	/// <summary>The per-user data folder of the program (on Linux under $XDG_DATA_HOME or ~/.local/share).</summary>
	public static string AppDataPath { get; private set; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "braroNo");

	public static string CachePath => Path.Combine(AppDataPath, "cache");

	public static string StartUrl { get; private set; } = DefaultStartUrl;

	/// <summary>Set for the main process only.</summary>
	public static AppShutdown? AppShutdown { get; private set; }

	public static void Initialize(string[] args, Func<Process, IList<Process>> getChildren)
	{
		ArgsFlags.Clear();
		ArgsDictionary.Clear();
		foreach (var arg in args)
		{
			// Split at the first '=': later ones stay in the value.
			var parts = arg.Split('=', 2);
			if (parts.Length == 2)
				ArgsDictionary[parts[0]] = parts[1];
			else
				ArgsFlags.Add(arg);
		}

		IsMainProcess = !args.Any(a => a.StartsWith("--type="));
		StartUrl = ArgsDictionary.TryGetValue("--starturl", out var url) && !string.IsNullOrWhiteSpace(url)
			? url
			: DefaultStartUrl;

		try
		{
			Directory.CreateDirectory(AppDataPath);
		}
		catch
		{
			// A folder that cannot be made shows up later as failed reads and writes.
		}

		AppShutdown = IsMainProcess ? new AppShutdown(args, getChildren) : null;
	}

	public static CefSettings CreateSettings()
	{
		return new CefSettings
		{
			RootCachePath = AppDataPath,
			CachePath = CachePath,
			PersistSessionCookies = true,
			LogFile = Path.Combine(AppDataPath, "brarono.log"),
			LogSeverity = ArgsFlags.Contains("--cef-logs") ? CefLogSeverity.Info : CefLogSeverity.Warning,
		};
	}

	/// <summary>
	/// The start URL's origin may reach its own scheme on any host, subdomains included, as the
	/// shell's fixed origins may (BraroNoRequestHandler).
	/// </summary>
	public static void ConfigureCrossOriginWhitelist()
	{
		if (!Uri.TryCreate(StartUrl, UriKind.Absolute, out var uri)
			|| (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			return;
		CefRuntime.AddCrossOriginWhitelistEntry(
			uri.GetLeftPart(UriPartial.Authority), uri.Scheme, string.Empty, allowTargetSubdomains: true);
	}

	/// <summary>The vendor's health-check page, whatever its query or trailing slash.</summary>
	public static bool IsHealthcheckUrl(string? url)
	{
		return Uri.TryCreate(url, UriKind.Absolute, out var uri)
			&& uri.Scheme == Uri.UriSchemeHttps
			&& uri.Host.Equals("svc.vendor.example", StringComparison.OrdinalIgnoreCase)
			&& uri.AbsolutePath.TrimEnd('/').Equals("/healthcheck", StringComparison.OrdinalIgnoreCase);
	}
}
