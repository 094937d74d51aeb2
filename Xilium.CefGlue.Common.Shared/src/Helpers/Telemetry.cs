using System;
using System.Collections.Generic;
using System.Linq;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// Events and exceptions the app reports about itself. No remote sink is configured, so each one
/// is written as a line to the console, where the app's other diagnostics go.
/// </summary>
public static class Telemetry
{
    private static readonly object Gate = new();
    private static IPathFormatter? pathFormatter;

    /// <summary>The data folder the app runs on.</summary>
    public static void SetPathFormatter(IPathFormatter? formatter) => pathFormatter = formatter;

    public static void TrackException(Exception? exception)
    {
        if (exception != null)
            Write("exception " + exception);
    }

    public static void TrackEvent(string name, Dictionary<string, string>? properties = null) =>
        Write(properties == null || properties.Count == 0
            ? "event " + name
            : "event " + name + " " + string.Join(" ", properties.Select(p => p.Key + "=" + p.Value)));

    public static void Flush()
    {
        lock (Gate)
            Console.Out.Flush();
    }

    private static void Write(string line)
    {
        lock (Gate)
            Console.WriteLine("[Telemetry] " + line);
    }
}
