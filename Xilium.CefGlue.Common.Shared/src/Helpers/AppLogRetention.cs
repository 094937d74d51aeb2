using System;
using System.IO;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// Age-based retention of the page's daily log files (logs/app_yyyy-MM-dd.log).
/// </summary>
public static class AppLogRetention
{
    /// <summary>How long a daily log is kept after its last write.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    /// <summary>
    /// Deletes the files matching <paramref name="searchPattern"/> last written more than
    /// <paramref name="maxAge"/> before <paramref name="nowUtc"/>; a file in use or a listing
    /// failure is skipped. Returns the number deleted.
    /// </summary>
    public static int PruneOlderThan(string directory, string searchPattern, TimeSpan maxAge, DateTime nowUtc)
    {
        FileInfo[] files;
        try
        {
            var dir = new DirectoryInfo(directory);
            if (!dir.Exists)
                return 0;
            files = dir.GetFiles(searchPattern);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return 0;
        }

        var deleted = 0;
        foreach (var file in files)
        {
            if (nowUtc - file.LastWriteTimeUtc <= maxAge)
                continue;
            try
            {
                file.Delete();
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return deleted;
    }
}
