using System.Text.Json;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Avalonia;

/// <summary>
/// The boot trace: each run writes its id and start time to boot_info.json in the app data folder,
/// and the reason it shut down once known. The next run reads that record to tell how the previous
/// one ended; a run that recorded no reason is judged from its start time and the machine's uptime.
/// </summary>
public static class BootInfo
{
	public const string FileName = "boot_info.json";

	private static readonly object _lock = new();
	private static string? _path;
	private static Record _current = new();

	public static string BootId { get; private set; } = Guid.NewGuid().ToString("N");
	public static DateTimeOffset BootTime { get; private set; } = DateTimeOffset.Now;

	/// <summary>The reason the previous run recorded, else the verdict from its start time; null on a first run.</summary>
	public static string? PreviousRunVerdict { get; private set; }

	/// <summary>The reason the previous run recorded; null when it recorded none.</summary>
	public static string? PreviousShutdownReason { get; private set; }

	public sealed class Record
	{
		public string? BootId { get; set; }
		public string? StartedAt { get; set; }
		public int RestartCount { get; set; }
		public string? ShutdownReason { get; set; }
		public string? ShutdownDetail { get; set; }
		public string? ShutdownAt { get; set; }
	}

	public static void Initialize(string appDataPath)
	{
		lock (_lock)
		{
			_path = Path.Combine(appDataPath, FileName);
			Record? previous = null;
			try
			{
				if (File.Exists(_path))
					previous = JsonSerializer.Deserialize<Record>(File.ReadAllText(_path));
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
			{
				// An unreadable record counts as a run that recorded nothing.
				previous = new Record();
			}

			PreviousShutdownReason = previous?.ShutdownReason;
			PreviousRunVerdict = previous == null
				? null
				: previous.ShutdownReason
				  ?? OrphanedBootVerdict.Classify(previous.StartedAt ?? "", DateTimeOffset.Now, TimeSpan.FromMilliseconds(Environment.TickCount64));

			_current = new Record { BootId = BootId, StartedAt = BootTime.ToString("O") };
			SaveLocked();
		}
	}

	public static void EmitProcessStarted(int restartCount)
	{
		lock (_lock)
		{
			_current.RestartCount = restartCount;
			SaveLocked();
		}
		Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [BootInfo] boot={BootId} restart={restartCount} previous={PreviousRunVerdict ?? "none"}");
		Telemetry.TrackEvent("ProcessStarted", new Dictionary<string, string>
		{
			["bootId"] = BootId,
			["restartCount"] = restartCount.ToString(),
			["previousRunVerdict"] = PreviousRunVerdict ?? "",
		});
	}

	/// <summary>
	/// The first reason recorded in a run stands: a shutdown announced by the page is the one that
	/// then happens.
	/// </summary>
	public static void RecordShutdown(string reason, string? detail = null)
	{
		lock (_lock)
		{
			if (_current.ShutdownReason != null)
				return;
			_current.ShutdownReason = reason;
			_current.ShutdownDetail = detail;
			_current.ShutdownAt = DateTimeOffset.Now.ToString("O");
			SaveLocked();
		}
		Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [BootInfo] shutdown reason={reason}{(detail == null ? "" : " detail=" + detail)}");
	}

	private static void SaveLocked()
	{
		if (_path == null)
			return;
		try
		{
			DurableFile.WriteAllText(_path, JsonSerializer.Serialize(_current));
		}
		catch
		{
			// The trace is advisory: a lost write only weakens the next run's verdict.
		}
	}
}
