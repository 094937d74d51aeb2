using System.Text;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Avalonia;

/// <summary>
/// Picks diagnostic error lines out of the app log and hands them to the reporter.
///
/// Each report holds at most one entry per distinct signature, capped in total, at
/// most once per MinReportInterval, and only signatures that grew since their last
/// report. Every pass resumes at the last read offset.
///
/// Line filter and signatures live in MediaDiagnosticFilter.
/// </summary>
public static class MediaErrorUplink
{
	private const string Tag = "[LV_";

	public static readonly TimeSpan MinReportInterval = TimeSpan.FromMinutes(5);
	public static readonly TimeSpan SignatureCooldown = TimeSpan.FromHours(1);
	public const int MaxSignaturesPerReport = 3;
	public const int MaxSignaturesPerBoot = 20;
	public const int MaxScanBytes = 256 * 1024;
	public const int MaxMessageChars = 300;
	/// <summary>Multiplier over a signature's last reported count that bypasses its cooldown.</summary>
	public const int EscalationFactor = 10;

	private static readonly object Gate = new();
	private static readonly Dictionary<string, Tracked> Signatures = new(StringComparer.Ordinal);
	private static long _offset;
	private static long _suppressed;
	private static DateTimeOffset _lastReportAt = DateTimeOffset.MinValue;

	/// <summary>Size past which the app log is archived at startup.</summary>
	public const long RotateAtStartupBytes = 8L * 1024 * 1024;
	/// <summary>Live-log ceiling; crossing it rotates the log.</summary>
	public const long LiveCapBytes = 64L * 1024 * 1024;
	/// <summary>Rotated archives kept per log.</summary>
	public const int KeepRotated = 2;

	private static bool _oversize;

	public sealed record Entry(string Signature, string Message, long Count, long NewSinceLastReport);

	private sealed class Tracked
	{
		public string Message = "";
		public long Count;
		public long CountAtLastReport;
		public DateTimeOffset? LastReportedAt;
		public DateTimeOffset? PreviousReportedAt;
		public DateTimeOffset LastSeenAt;
	}

	/// <summary>
	/// Ingests new log lines, then returns up to MaxSignaturesPerReport signatures that
	/// grew since their last report and honor the cooldown/escalation rule, ranked by
	/// growth since last report. Empty when it is too soon to report. The returned
	/// signatures are marked as reported; use Rollback if the report is not sent.
	/// </summary>
	public static IReadOnlyList<Entry> Collect(
		string logPath,
		DateTimeOffset now,
		out long suppressed)
	{
		lock (Gate)
		{
			IngestNewLines(logPath, now);
			suppressed = _suppressed;

			// Lines are still ingested when it is too soon, so counts keep growing between
			// reports.
			if (now - _lastReportAt < MinReportInterval)
			{
				return Array.Empty<Entry>();
			}

			var reportable = Signatures
				.Where(kv => IsReportable(kv.Value, now))
				.OrderByDescending(kv => kv.Value.Count - kv.Value.CountAtLastReport)
				.Take(MaxSignaturesPerReport)
				.ToList();
			if (reportable.Count == 0)
			{
				return Array.Empty<Entry>();
			}

			var entries = new List<Entry>(reportable.Count);
			foreach (var (signature, tracked) in reportable)
			{
				entries.Add(new Entry(signature, tracked.Message, tracked.Count,
					tracked.Count - tracked.CountAtLastReport));
				tracked.PreviousReportedAt = tracked.LastReportedAt;
				tracked.LastReportedAt = now;
				// Marking as reported here means an unsent report must be undone with Rollback.
				tracked.CountAtLastReport = tracked.Count;
			}

			_lastReportAt = now;
			// Collect's out value hands the suppressed count to the caller and clears it; Rollback
			// adds it back.
			_suppressed = 0;
			return entries;
		}
	}

	/// <summary>
	/// Returns a collected report to its pre-Collect state when it was never sent:
	/// the signatures become reportable again and the suppressed count is restored.
	/// </summary>
	public static void Rollback(IReadOnlyList<Entry> entries, long suppressed, DateTimeOffset previousReportAt)
	{
		lock (Gate)
		{
			foreach (var entry in entries)
			{
				if (Signatures.TryGetValue(entry.Signature, out var tracked))
				{
					// Restores the pre-Collect baseline: Count minus the reported growth, e.g. 12
					// - 5 = 7.
					tracked.CountAtLastReport = entry.Count - entry.NewSinceLastReport;
					// Restores the pre-Collect report time, so the signature keeps its cooldown.
					tracked.LastReportedAt = tracked.PreviousReportedAt;
				}
			}

			_suppressed += suppressed;
			_lastReportAt = previousReportAt;
		}
	}

	public static DateTimeOffset LastReportAt { get { lock (Gate) return _lastReportAt; } }

	/// <summary>
	/// A signature qualifies while it grows and its cooldown has elapsed, or while it
	/// has grown an order of magnitude past its last reported count.
	/// </summary>
	private static bool IsReportable(Tracked tracked, DateTimeOffset now)
	{
		if (tracked.Count <= tracked.CountAtLastReport)
		{
			return false;
		}

		if (tracked.LastReportedAt is not { } lastReported)
		{
			return true;
		}

		if (now - lastReported >= SignatureCooldown)
		{
			return true;
		}

		// Max(1, …) keeps a zero baseline from making every count escalate; baseline 4 needs a
		// count of 40.
		return tracked.Count >= Math.Max(1, tracked.CountAtLastReport) * EscalationFactor;
	}

	private static void IngestNewLines(string logPath, DateTimeOffset now)
	{
		try
		{
			// Latched once rotation fails; only ResetForTests clears it.
			if (_oversize)
			{
				return;
			}

			var info = new FileInfo(logPath);
			if (!info.Exists)
			{
				// Reset so the file's next incarnation reads from the start.
				_offset = 0;
				return;
			}

			if (!EnforceLiveCap(info))
			{
				// Rotation failed: the file is past the cap. Stop ingesting it.
				return;
			}

			// EnforceLiveCap may have moved the file, so the length is re-read.
			info.Refresh();

			if (info.Length < _offset)
			{
				// The file shrank (rotated or truncated): restart at 0.
				_offset = 0;
			}

			// Scan at most the tail window, never the whole backlog.
			var windowStart = Math.Max(_offset, info.Length - MaxScanBytes);
			if (windowStart >= info.Length)
			{
				_offset = info.Length;
				return;
			}

			using var stream = new FileStream(
				logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			stream.Seek(windowStart, SeekOrigin.Begin);
			using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false);
			string? line;
			while ((line = reader.ReadLine()) is not null)
			{
				if (MediaDiagnosticFilter.ShouldReport(line))
				{
					Record(line, now);
				}
			}

			// Offset is set to where the reader stopped, so bytes appended during the scan and
			// read in this pass are not read again next pass.
			_offset = stream.Position;
		}
		catch
		{
			// The uplink is advisory; a half-read or mid-rotation file must not throw
			// into the caller.
		}
	}

	private static void Record(string line, DateTimeOffset now)
	{
		var message = Extract(line);
		if (message.Length == 0)
		{
			return;
		}

		var signature = Signature(message);
		if (Signatures.TryGetValue(signature, out var tracked))
		{
			tracked.Count++;
			tracked.LastSeenAt = now;
			tracked.Message = message;
			return;
		}

		// New signatures past the per-boot cap are only counted as suppressed; known ones keep
		// counting.
		if (Signatures.Count >= MaxSignaturesPerBoot)
		{
			_suppressed++;
			return;
		}

		Signatures[signature] = new Tracked { Message = message, Count = 1, LastSeenAt = now };
	}

	private static string Extract(string line)
	{
		var index = line.IndexOf(Tag, StringComparison.Ordinal);
		if (index < 0)
		{
			return "";
		}

		var message = line[index..].Trim();
		// Messages are cut to MaxMessageChars before signing, so messages that differ only past
		// the cut share a signature.
		return message.Length <= MaxMessageChars ? message : message[..MaxMessageChars];
	}

	private static string Signature(string message) => MediaDiagnosticFilter.Signature(message);

	/// <summary>Test hook only.</summary>
	public static void ResetForTests()
	{
		lock (Gate)
		{
			Signatures.Clear();
			_offset = 0;
			_suppressed = 0;
			_lastReportAt = DateTimeOffset.MinValue;
			_oversize = false;
		}
	}

	/// <summary>Test observability for the cap-failure latch.</summary>
	public static bool LogOversize { get { lock (Gate) return _oversize; } }

	/// <summary>
	/// Startup pass over the app log: archive it once past the threshold so a boot
	/// does not start from a large file, then prune old archives.
	/// </summary>
	public static void RotateAtStartup(string appDataPath)
	{
		try
		{
			var path = Path.Combine(appDataPath, "brarono.log");
			var info = new FileInfo(path);
			if (!info.Exists || info.Length < RotateAtStartupBytes)
			{
				return;
			}

			Rotate(path);
			PruneRotated(appDataPath);
		}
		catch
		{
			// Advisory hygiene: a failed startup rotation must not abort boot.
		}
	}

	/// <summary>
	/// Mid-session ceiling for the live log. Returns false only when the file is over
	/// the cap and could not be rotated away; ingestion then stops for good.
	/// </summary>
	private static bool EnforceLiveCap(FileInfo info)
	{
		if (info.Length < LiveCapBytes)
		{
			return true;
		}

		try
		{
			Rotate(info.FullName);
			PruneRotated(info.DirectoryName ?? "");
			// The renamed file is gone, so reading restarts at the start of the new live log.
			_offset = 0;
			return true;
		}
		catch
		{
			_oversize = true;
			return false;
		}
	}

	/// <summary>
	/// Archive the log under a <c>.&lt;timestamp&gt;</c>-suffixed sibling. An existing
	/// archive is never overwritten.
	/// </summary>
	private static void Rotate(string path)
	{
		var destination = $"{path}.{DateTime.UtcNow:yyyyMMddHHmmss}";
		// Throws if an archive with the same second-resolution name exists; callers catch it.
		File.Move(path, destination);
	}

	/// <summary>Keeps the newest <see cref="KeepRotated" /> archives and deletes the rest.</summary>
	private static void PruneRotated(string directory)
	{
		if (string.IsNullOrEmpty(directory))
		{
			return;
		}

		try
		{
			var dir = new DirectoryInfo(directory);
			if (!dir.Exists)
			{
				return;
			}

			// Ordered by last write time, not by the timestamp in the name.
			foreach (var archive in dir.GetFiles("brarono.log.*")
				.OrderByDescending(f => f.LastWriteTimeUtc)
				.Skip(KeepRotated))
			{
				try
				{
					archive.Delete();
				}
				catch
				{
				}
			}
		}
		catch
		{
		}
	}
}
