using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Avalonia;

/// <summary>
/// Boot-aware diagnosis of Chromium cache corruption, split into two halves:
///  - RunAtBoot (once, before CEF initialises): reads the verdict the previous run
///    persisted, decides a CachePurgeLevel and purges the profile and cache
///    directories, but only those that sit under the app data directory.
///  - At runtime: counts cache errors after boot and persists suspect/ready so the
///    next start can decide.
/// </summary>
public static class CacheHealth
{
	public const string StateFileName = "cache_health.json";
	public const string LogFileName = "cache_health.log";

	/// <summary>Size past which the cache health log is rotated to a single backup.</summary>
	private const long MaxLogBytes = 64 * 1024;

	/// <summary>Serialises appends and rotation of the cache health log.</summary>
	private static readonly object _logLock = new();

	/// <summary>Delay after the Web page loads before the boot is marked ready.</summary>
	public static readonly TimeSpan ReadyDwell = TimeSpan.FromSeconds(30);

	private static readonly object _lock = new();
	private static string? _logPath;
	private static string? _path;
	private static CacheHealthState? _state;
	private static IReadOnlyList<CachePurgeEntry> _purged = Array.Empty<CachePurgeEntry>();
	private static readonly List<int> _cacheErrorSamples = new();
	private static int _cacheErrors;
	private static System.Threading.Timer? _readyTimer;
	private static CachePurgeDecision? _decision;

	/// <summary>
	/// Runs before CEF initialises, so nothing holds the cache files open. Reads only
	/// the persisted verdicts (no network), so it keeps working offline.
	/// </summary>
	public static void RunAtBoot(
		string appDataPath, string cachePath,
		string? previousRunVerdict, string bootId)
	{
		try
		{
			_path = Path.Combine(appDataPath, StateFileName);
			_logPath = Path.Combine(appDataPath, LogFileName);

			CacheHealthState prior;
			try
			{
				// A missing file passes null to Parse; an unreadable one falls back to a fresh
				// state instead of aborting boot.
				prior = CacheHealthState.Parse(File.Exists(_path) ? File.ReadAllText(_path) : null);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				prior = new CacheHealthState();
			}

			// The policy returns both the purge level and the state to persist for this boot; the
			// persisted state is taken from it, not from prior.
			var decision = CacheRecoveryPolicy.Decide(previousRunVerdict, prior, bootId);
			var next = decision.NextState;

			if (decision.Level != CachePurgeLevel.None)
			{
				var profilePath = Path.Combine(appDataPath, "Default");
				// Trailing separator makes the prefix test match whole directory names only: with
				// root "C:\App\", "C:\AppOld\cache" is rejected, while "C:\App\cache" passes.
				var root = Path.GetFullPath(appDataPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				// Paths outside the app data directory are dropped, so a cachePath pointing
				// elsewhere is never deleted.
				var purgeRoots = new[] { profilePath, cachePath }
					.Where(p => Path.GetFullPath(p).StartsWith(root, StringComparison.OrdinalIgnoreCase));
				_purged = CachePurger.Purge(decision, appDataPath, purgeRoots);

				var reasons = string.Join(",", decision.Reasons);
				foreach (var entry in _purged)
				{
					Log(entry.Deleted
						? $"purged {entry.Path} (level={decision.Level}, reason={reasons})"
						: $"could not purge {entry.Path} (level={decision.Level}, reason={reasons}): {entry.Error}");
				}

				// An empty result still logs, so a purge decision always leaves a trace in the
				// health log.
				if (_purged.Count == 0)
				{
					Log($"nothing to purge (level={decision.Level}, reason={reasons})");
				}

				// A purge that left a directory behind is not healed: re-arm as suspect so
				// the next boot retries instead of going silent on undeleted corrupt cache.
				if (_purged.Any(e => !e.Deleted))
				{
					next.SuspectReason = "retry:" + reasons;
				}
			}

			// State is published and saved under the lock because runtime callbacks may already
			// read _state.
			lock (_lock)
			{
				_decision = decision;
				_state = next;
				SaveLocked();
			}
		}
		catch (Exception ex)
		{
			// Any failure leaves _state null, which turns every runtime method into a no-op for
			// this boot.
			Log($"boot check failed: {ex.GetType().Name}: {ex.Message}");
		}
	}

	/// <summary>
	/// Sends the result of the boot purge to telemetry once the reporter is up.
	/// Purged and failed paths are reported relative to the app data directory.
	/// </summary>
	public static void EmitBootTelemetry()
	{
		// Read once into a local so the checks and the report see the same decision.
		var decision = _decision;
		if (decision is null || decision.Level == CachePurgeLevel.None)
		{
			return;
		}

		try
		{
			var reasons = string.Join(",", decision.Reasons);
			Telemetry.TrackEvent("CachePurged", new Dictionary<string, string>
			{
				["level"] = decision.Level.ToString(),
				["reasons"] = reasons,
				["purged"] = string.Join(";", _purged.Where(e => e.Deleted).Select(e => PathFormatter.Instance.ToRelativePath(e.Path))),
				["failed"] = string.Join(";", _purged.Where(e => !e.Deleted).Select(e => PathFormatter.Instance.ToRelativePath(e.Path) + "=" + e.Error)),
			});

			// Counts only, no paths, go to the CEF log; paths are reported relative to app data in
			// telemetry.
			Proxy.Log($"[CacheHealth] purge level={decision.Level} reasons={reasons} deleted={_purged.Count(e => e.Deleted)} failed={_purged.Count(e => !e.Deleted)}");
		}
		catch
		{
		}
	}

	/// <summary>
	/// Called for every app request result. Only cache corruption errors are counted
	/// (atomic add); the verdict file is rewritten only when the policy says this
	/// boot's cache is suspect, never per error.
	/// </summary>
	public static void ReportResourceLoadError(int netErrorCode, string url)
	{
		if (!CacheRecoveryPolicy.IsCacheCorruptionError(netErrorCode))
		{
			return;
		}

		// Counted outside the lock so the tally stays exact even when the policy call returns
		// early.
		var total = Interlocked.Increment(ref _cacheErrors);
		string? armedBy;
		int threshold;
		string codes;
		lock (_lock)
		{
			// Keeps only the first four error codes as samples, so the telemetry "codes" field
			// stays short.
			if (_cacheErrorSamples.Count < 4)
			{
				_cacheErrorSamples.Add(netErrorCode);
			}

			// Save happens only when RecordCacheErrors reports a change, which keeps the file from
			// being rewritten on every error.
			if (_state is null || !CacheRecoveryPolicy.RecordCacheErrors(_state, total, _cacheErrorSamples))
			{
				return;
			}
			SaveLocked();
		}

		// Re-read under the lock so the log reports the state the verdict file holds.
		lock (_lock)
		{
			armedBy = _state?.ArmedBy;
			// With no state, 2 is the threshold shown in the log.
			threshold = _state is null ? CacheRecoveryPolicy.CacheErrorThreshold : CacheRecoveryPolicy.CacheErrorThresholdFor(_state);
			codes = string.Join("/", _cacheErrorSamples);
		}

		Log($"cache marked suspect: {total} cache error(s), threshold {threshold}" +
			$"{(string.IsNullOrEmpty(armedBy) ? "" : " (armed by " + armedBy + ")")}; last {netErrorCode} on {Redact(url)}; purge at next start");

		try
		{
			Telemetry.TrackEvent("CacheSuspect", new Dictionary<string, string>
			{
				["reason"] = "cache-errors",
				["armedBy"] = _state?.ArmedBy ?? "",
				["codes"] = codes,
			});
		}
		catch
		{
		}
	}

	/// <summary>
	/// Records whether this boot is expected to produce a ready signal. Called once
	/// the initial URL is known.
	/// </summary>
	public static void NoteStartUrlServed(bool expectsBootSignal)
	{
		lock (_lock)
		{
			if (_state is null)
			{
				return;
			}

			// Already recorded with the same value: touch nothing, so the file is not
			// rewritten needlessly.
			if (_state.ExpectReady == expectsBootSignal
				&& _state.Boot?.ExpectReady == expectsBootSignal)
			{
				return;
			}

			_state.ExpectReady = expectsBootSignal;
			if (_state.Boot is not null)
			{
				_state.Boot.ExpectReady = expectsBootSignal;
			}
			SaveLocked();
		}
	}

	/// <summary>
	/// The Web page finished loading. Starts the dwell timer; the boot is marked
	/// ready only once the dwell has elapsed.
	/// </summary>
	public static void NoteWebBooted()
	{
		lock (_lock)
		{
			// Already proven healthy this boot, or already waiting: re-arming the dwell
			// timer would be a pointless state save on every hard reload.
			if (_state is null || _state.Boot?.Ready == true || _readyTimer is not null)
			{
				return;
			}
			// One-shot timer: fires once after ReadyDwell and never repeats.
			_readyTimer = new System.Threading.Timer(_ => MarkReady(), null, ReadyDwell, System.Threading.Timeout.InfiniteTimeSpan);
		}
	}

	private static void MarkReady()
	{
		lock (_lock)
		{
			// Clearing the timer field lets a later NoteWebBooted arm again if this boot was not
			// marked ready.
			_readyTimer?.Dispose();
			_readyTimer = null;

			if (_state?.Boot is null || _state.Boot.Ready)
			{
				return;
			}

			_state.Boot.Ready = true;
			_state.ReadySeen = true;
			// A proven-ready boot resets the consecutive boots-without-ready count to zero.
			_state.BootsWithoutReady = 0;
			SaveLocked();
		}
	}

	private static void SaveLocked()
	{
		// Before RunAtBoot succeeds there is no path or state, so nothing is written.
		if (_path is null || _state is null)
		{
			return;
		}

		try
		{
			DurableFile.WriteAllText(_path, _state.Serialize());
		}
		catch
		{
			// The verdict file is advisory; losing one write only re-runs the heuristic.
		}
	}

	/// <summary>Origin plus path: the query string can carry bearer tokens.</summary>
	internal static string Redact(string? url)
	{
		if (string.IsNullOrEmpty(url))
		{
			return "";
		}

		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
		{
			return "(unparsable url)";
		}

		// Query and fragment are dropped; port and user info are also left out.
		return uri.Scheme + "://" + uri.Host + uri.AbsolutePath;
	}

	private static void Log(string message)
	{
		Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [CacheHealth] {message}");
		try
		{
			Proxy.Log("[CacheHealth] " + message);
		}
		catch
		{
			// During boot the CEF proxy is not up yet.
		}

		// Before RunAtBoot sets the path, messages go to the console and proxy only.
		var logPath = _logPath;
		if (logPath is null)
		{
			return;
		}
		lock (_logLock)
		{
			try
			{
				// Cap the log: past the limit it is moved to a single ".1" backup.
				var info = new FileInfo(logPath);
				if (info.Exists && info.Length > MaxLogBytes)
				{
					// Rotation is checked before appending, so the file can exceed MaxLogBytes by
					// one line.
					File.Move(logPath, logPath + ".1", overwrite: true);
				}

				File.AppendAllText(logPath, $"{DateTimeOffset.Now:O} boot={BootInfo.BootId} {message}{Environment.NewLine}");
			}
			catch
			{
				// Best effort: losing a log line must never take the app down.
			}
		}
	}
}
