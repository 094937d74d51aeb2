using System.Diagnostics;

namespace BraroNo.Avalonia;

/// <summary>
/// What this run's web layer has done so far: loaded, failed, booted, reached the server. Read by
/// the boot beacon; every change raises Changed.
/// </summary>
public static class BootState
{
	public enum WebLayer
	{
		Booting,
		Loaded,
		Failed,
	}

	private static readonly object _lock = new();
	private static WebLayer _web = WebLayer.Booting;
	private static string? _webUrl;
	private static int _healthcheckRedirectAttempts;
	private static long _webBootedTimestamp;
	private static DateTimeOffset? _webBootedAt;
	private static DateTimeOffset? _serverReachedAt;

	public static event Action? Changed;

	public static WebLayer Web { get { lock (_lock) return _web; } }
	public static string? WebUrl { get { lock (_lock) return _webUrl; } }
	public static int HealthcheckRedirectAttempts { get { lock (_lock) return _healthcheckRedirectAttempts; } }

	/// <summary>Stopwatch timestamp of the last WebBooted, 0 before any; compares with the time an asar was served.</summary>
	public static long WebBootedTimestamp { get { lock (_lock) return _webBootedTimestamp; } }
	public static DateTimeOffset? WebBootedAt { get { lock (_lock) return _webBootedAt; } }
	public static DateTimeOffset? ServerReachedAt { get { lock (_lock) return _serverReachedAt; } }

	public static void MarkWebBooted()
	{
		lock (_lock)
		{
			_webBootedTimestamp = Stopwatch.GetTimestamp();
			_webBootedAt = DateTimeOffset.UtcNow;
		}
		Changed?.Invoke();
	}

	public static void SetWebUrl(string? url)
	{
		lock (_lock)
		{
			if (_webUrl == url)
				return;
			_webUrl = url;
		}
		Changed?.Invoke();
	}

	public static void RecordHealthcheckRedirectAttempt()
	{
		lock (_lock) _healthcheckRedirectAttempts++;
		Changed?.Invoke();
	}

	public static void MarkLoaded() => SetWeb(WebLayer.Loaded);

	public static void MarkFailed() => SetWeb(WebLayer.Failed);

	public static void MarkServerReached()
	{
		lock (_lock)
		{
			if (_serverReachedAt != null)
				return;
			_serverReachedAt = DateTimeOffset.UtcNow;
		}
		Changed?.Invoke();
	}

	private static void SetWeb(WebLayer web)
	{
		lock (_lock)
		{
			if (_web == web)
				return;
			_web = web;
		}
		Changed?.Invoke();
	}
}
