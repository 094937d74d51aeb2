// Stand-in for CefGlue Common's CefRuntimeLoader: records the flags and arguments the browser hands to
// its renderer helper (no setting is read here).
using Xilium.CefGlue.Common.Shared;

namespace Xilium.CefGlue.Common;

public static class CefRuntimeLoader
{
    public static string AppDataPath { get; set; }
    public static string StartUrl { get; set; }
    public static IntPtr MainWindowHandle { get; set; }
    // Passed to the renderer helper as --key=value (a bare --key when the value is empty).
    public static Dictionary<string, string> CustomArgs { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static KeyValuePair<string, string>[] Flags { get; private set; } = [];

    // The settings and custom schemes are taken, not kept: no setting is read here and the program
    // registers no scheme.
    public static void Initialize(CefSettings settings = null, KeyValuePair<string, string>[] flags = null,
        CustomScheme[] customSchemes = null)
    {
        Flags = flags ?? [];
    }

    // The value of a Chromium switch given in the flags, with or without its leading dashes.
    internal static string GetFlag(string name)
    {
        foreach (var (key, value) in Flags)
        {
            if (key.TrimStart('-').Equals(name, StringComparison.OrdinalIgnoreCase)) return value ?? "";
        }
        return null;
    }

    // The switches SubprocessConfig reads in the renderer helper.
    internal static List<string> RendererSwitches()
    {
        var switches = new List<string> { "--type=renderer" };
        if (!String.IsNullOrEmpty(AppDataPath)) switches.Add("--appdata-path=" + AppDataPath);
        if (!String.IsNullOrEmpty(StartUrl)) switches.Add("--starturl=" + StartUrl);
        switches.Add("--mpid=" + Environment.ProcessId);
        switches.Add("--parent-hwnd=" + MainWindowHandle.ToInt64());
        foreach (var (key, value) in CustomArgs)
        {
            switches.Add(String.IsNullOrEmpty(value) ? key : key + "=" + value);
        }
        return switches;
    }
}
