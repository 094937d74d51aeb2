using System.Globalization;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// How the previous run ended, judged from its recorded start time and the machine's
/// uptime. Nothing here touches a reader.
/// </summary>
public static class OrphanedBootVerdict
{
    /// <summary>
    /// The machine has been up since before the previous run started, or that start is
    /// unknown: the process itself went away.
    /// </summary>
    public const string ProcessKilled = nameof(ProcessKilled);

    /// <summary>
    /// The machine came back up after the previous run started, or the clock is behind it.
    /// </summary>
    public const string HostRestarted = nameof(HostRestarted);

    /// <param name="previousRunStart">The previous run's recorded start time</param>
    /// <param name="now">The current time</param>
    /// <param name="uptime">How long the machine has been up</param>
    public static string Classify(string previousRunStart, DateTimeOffset now, TimeSpan uptime)
    {
        // A missing or unreadable start time counts as the process having been killed.
        if (!DateTimeOffset.TryParse(previousRunStart, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var previousStart))
        {
            return ProcessKilled;
        }
        if (now < previousStart)
        {
            return HostRestarted;
        }
        // For example, at 12:00 with 2 h of uptime the machine started at 10:00. A previous start
        // at 09:00 means the machine restarted since then.
        return now - uptime > previousStart ? HostRestarted : ProcessKilled;
    }
}
