/*
 * What the app's archive handler last served, for the boot beacon, and the moment it served the
 * start URL, for the boot-signal watchdog.
 */
using System;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace Xilium.CefGlue.Common.Asar;

public static class AsarStatus
{
    /// Raised with the selection that served the start URL and the moment it was served.
    public static event Action<AsarSelection, long> StartUrlServed;

    public static string Source { get; private set; }

    /// The verdict's wire form; null when the archive was served without one.
    public static string Verdict { get; private set; }

    public static string Version { get; private set; }

    /// Records a served selection; with <paramref name="startUrlServedAt"/> it served the start
    /// URL, and StartUrlServed is raised.
    public static void Served(AsarSelection selection, long? startUrlServedAt = null)
    {
        Source  = selection.Source;
        Verdict = selection.Verdict?.Wire;
        Version = selection.Verdict?.Version;
        if (startUrlServedAt is { } servedAt)
            StartUrlServed?.Invoke(selection, servedAt);
    }
}
