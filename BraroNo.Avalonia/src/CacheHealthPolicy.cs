using System.Text.Json;
using System.Text.Json.Serialization;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Avalonia;

/// <summary>
/// The persisted cache verdict (cache_health.json): what the last boots saw, and whether the cache
/// is suspect and must be purged at the next start.
/// </summary>
public sealed class CacheHealthState
{
	/// <summary>Why the cache is suspect; null when it is not.</summary>
	public string? SuspectReason { get; set; }

	/// <summary>The web app of this install sends a ready signal (its asar carries the boot-signal marker).</summary>
	public bool ExpectReady { get; set; }

	/// <summary>The abnormal end of the previous run that lowered this boot's cache-error threshold.</summary>
	public string? ArmedBy { get; set; }

	/// <summary>Some boot of this cache has been proven ready.</summary>
	public bool ReadySeen { get; set; }

	/// <summary>Consecutive boots that expected a ready signal and never got one.</summary>
	public int BootsWithoutReady { get; set; }

	/// <summary>The current boot.</summary>
	public BootRecord? Boot { get; set; }

	public sealed class BootRecord
	{
		public string? Id { get; set; }
		public bool ExpectReady { get; set; }
		public bool Ready { get; set; }
	}

	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	/// <summary>Null, empty or unreadable text gives a fresh state; never throws.</summary>
	public static CacheHealthState Parse(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return new CacheHealthState();
		try
		{
			return JsonSerializer.Deserialize<CacheHealthState>(json, Options) ?? new CacheHealthState();
		}
		catch (Exception)
		{
			return new CacheHealthState();
		}
	}

	public string Serialize() => JsonSerializer.Serialize(this, Options);
}

/// <summary>The purge to run at this boot and the state to persist for it.</summary>
public sealed record CachePurgeDecision(CachePurgeLevel Level, CacheHealthState NextState, IReadOnlyList<string> Reasons);

/// <summary>One folder the purge tried to delete.</summary>
public sealed record CachePurgeEntry(string Path, bool Deleted, string? Error);

/// <summary>
/// Decides from the previous run's end and the persisted state whether the cache is purged:
/// a cache marked suspect (cache errors past the threshold) is purged at the next boot; a cache
/// that has booted ready before but then misses the ready signal for several boots in a row gets
/// the escalated purge, profile included.
/// </summary>
public static class CacheRecoveryPolicy
{
	/// <summary>Boots in a row without the ready signal before the escalated purge.</summary>
	public const int EscalateAfterBootsWithoutReady = 3;
	public const int CacheErrorThreshold = 2;
	public const int ArmedCacheErrorThreshold = 1;

	/// <summary>Ends of a run that can leave cache files half written.</summary>
	private static readonly string[] AbruptEnds =
	{
		OrphanedBootVerdict.ProcessKilled, OrphanedBootVerdict.HostRestarted, "UnhandledException", "RenderProcessCrashed",
	};

	// Chromium's net errors of a broken disk cache (read, write, open, create, checksum, doom).
	private static readonly int[] CacheCorruptionErrors = { -401, -402, -404, -405, -407, -408, -412, -413 };

	public static CachePurgeDecision Decide(string? previousRunVerdict, CacheHealthState prior, string bootId)
	{
		var reasons = new List<string>();
		var level = CachePurgeLevel.None;

		var missedReady = prior.Boot is { ExpectReady: true, Ready: false };
		var bootsWithoutReady = missedReady ? prior.BootsWithoutReady + 1 : prior.BootsWithoutReady;

		if (!string.IsNullOrEmpty(prior.SuspectReason))
		{
			level = CachePurgeLevel.Suspect;
			reasons.Add(prior.SuspectReason!);
		}
		// Only a cache that has been ready before is blamed for a web app that no longer gets ready.
		if (missedReady && prior.ReadySeen && bootsWithoutReady >= EscalateAfterBootsWithoutReady)
		{
			level = CachePurgeLevel.Escalated;
			reasons.Add("boots-without-ready:" + bootsWithoutReady);
		}

		var next = new CacheHealthState
		{
			ExpectReady = prior.ExpectReady,
			ReadySeen = level == CachePurgeLevel.Escalated ? false : prior.ReadySeen,
			BootsWithoutReady = level == CachePurgeLevel.Escalated ? 0 : bootsWithoutReady,
			ArmedBy = previousRunVerdict != null && AbruptEnds.Contains(previousRunVerdict) ? previousRunVerdict : null,
			Boot = new CacheHealthState.BootRecord { Id = bootId, ExpectReady = prior.ExpectReady },
		};
		return new CachePurgeDecision(level, next, reasons);
	}

	public static bool IsCacheCorruptionError(int netErrorCode) => CacheCorruptionErrors.Contains(netErrorCode);

	/// <summary>After an abrupt end one cache error makes the cache suspect; otherwise two.</summary>
	public static int CacheErrorThresholdFor(CacheHealthState state) =>
		string.IsNullOrEmpty(state.ArmedBy) ? CacheErrorThreshold : ArmedCacheErrorThreshold;

	/// <summary>Marks the state suspect once the count reaches the threshold; true when the state changed.</summary>
	public static bool RecordCacheErrors(CacheHealthState state, int total, IReadOnlyList<int> samples)
	{
		if (!string.IsNullOrEmpty(state.SuspectReason) || total < CacheErrorThresholdFor(state))
			return false;
		state.SuspectReason = "cache-errors:" + string.Join("/", samples);
		return true;
	}
}

/// <summary>
/// Deletes the cache folders a decision asks for: the suspect level the HTTP and code caches
/// inside each root, the escalated level each root whole.
/// </summary>
public static class CachePurger
{
	private static readonly string[] CacheFolders = { "Cache", "Code Cache", "GPUCache", "Service Worker" + System.IO.Path.DirectorySeparatorChar + "CacheStorage" };

	public static IReadOnlyList<CachePurgeEntry> Purge(CachePurgeDecision decision, string appData, IEnumerable<string> roots)
	{
		var entries = new List<CachePurgeEntry>();
		if (decision.Level == CachePurgeLevel.None)
			return entries;
		foreach (var root in roots)
		{
			var targets = decision.Level == CachePurgeLevel.Escalated
				? new[] { root }
				: CacheFolders.Select(f => Path.Combine(root, f)).ToArray();
			foreach (var target in targets)
			{
				if (!Directory.Exists(target))
					continue;
				try
				{
					Directory.Delete(target, recursive: true);
					entries.Add(new CachePurgeEntry(target, true, null));
				}
				catch (Exception ex)
				{
					entries.Add(new CachePurgeEntry(target, false, ex.GetType().Name + ": " + ex.Message));
				}
			}
		}
		return entries;
	}
}
