using System.IO;
using System.Linq;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// Redaction marker + newest-first pruning. Retention: the newest five files
/// per search pattern plus a per-file size ceiling.
/// </summary>
public static class ProxyLogRetention
{
    public const long MaxFileBytes = 2L * 1024 * 1024;
    public const int MaxFiles = 5;
    public const string RedactedMarker = "# brarono-proxy-trace redacted=1";

    /// <summary>
    /// A file counts as redacted only when its first line starts with the marker, compared
    /// ordinally; an empty file does not count.
    /// </summary>
    public static bool IsRedacted(string path)
    {
        try
        {
            using (var reader = new StreamReader(path))
            {
                var first = reader.ReadLine();
                return first is not null && first.StartsWith(RedactedMarker, System.StringComparison.Ordinal);
            }
        }
        catch
        {
            // An unreadable or missing file is treated as not redacted rather than failing the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// Deletes all but the newest <paramref name="keep"/> files matching
    /// <paramref name="searchPattern"/>, newest-first; fileName breaks the
    /// LastWriteTimeUtc tie deterministically. Returns the number deleted.
    /// </summary>
    public static int Prune(string directory, string searchPattern, int keep = MaxFiles)
    {
        // A negative keep would make Skip delete nothing anyway; returning early also skips the
        // directory scan.
        if (string.IsNullOrEmpty(directory) || keep < 0)
        {
            return 0;
        }

        FileInfo[] files;
        try
        {
            var dir = new DirectoryInfo(directory);
            if (!dir.Exists)
            {
                return 0;
            }
            files = dir.GetFiles(searchPattern);
        }
        catch
        {
            // Listing failures, such as an invalid pattern or denied access, mean nothing is
            // pruned.
            return 0;
        }

        if (files.Length <= keep)
        {
            return 0;
        }

        // Newest first, so Skip(keep) leaves the kept files out and yields only older ones; with
        // equal times the ordinally greater name survives.
        var victims = files
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ThenByDescending(f => f.Name, System.StringComparer.Ordinal)
            .Skip(keep);

        var deleted = 0;
        foreach (var victim in victims)
        {
            try
            {
                // A file that cannot be deleted is skipped and not counted, so the result can be
                // below files.Length minus keep.
                victim.Delete();
                deleted++;
            }
            catch
            {
            }
        }

        return deleted;
    }
}
