using System.Runtime.InteropServices;

namespace Xilium.CefGlue.BrowserProcess.Interop;

/// <summary>
/// ShowWindow commands.
/// </summary>
public enum SW : int
{
    MINIMIZE = 6,
    Restore = 9,
}

/// <summary>
/// Window messages, including the main window's own fullscreen and windowed messages.
/// </summary>
public enum WM : uint
{
    SYSCOMMAND = 0x0112,
    APP_MAINWIN_SETFULLSCREEN = 0x899A,
    APP_MAINWIN_SETWINDOWED = 0x899B,
}

/// <summary>
/// GetWindowLong / SetWindowLong indexes.
/// </summary>
public enum GWL : int
{
    STYLE = -16,
}

/// <summary>
/// MonitorFromWindow fallbacks.
/// </summary>
public enum MONITOR : uint
{
    DEFAULTTONEAREST = 2,
}

/// <summary>
/// Win32 BOOL; any nonzero value the system returns is true, but the calls here return 1.
/// </summary>
public enum BOOL : int
{
    FALSE = 0,
    TRUE = 1,
}

/// <summary>
/// A rectangle by its edges, readable through the lower-case fields or the properties.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int left;
    public int top;
    public int right;
    public int bottom;

    public int Left { get => left; set => left = value; }
    public int Top { get => top; set => top = value; }
    public int Right { get => right; set => right = value; }
    public int Bottom { get => bottom; set => bottom = value; }
    public int X => left;
    public int Y => top;
    public int Width => right - left;
    public int Height => bottom - top;
}

/// <summary>
/// Monitor rectangle, work area, flags and device name of one monitor.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct MONITORINFOEXW
{
    public int cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public uint dwFlags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string szDevice;

    /// <summary>
    /// Sets cbSize, which GetMonitorInfoW checks before it fills the rest.
    /// </summary>
    public MONITORINFOEXW(string? device)
    {
        cbSize = Marshal.SizeOf<MONITORINFOEXW>();
        rcMonitor = default;
        rcWork = default;
        dwFlags = 0;
        szDevice = device ?? "";
    }
}

/// <summary>
/// The user32 window calls of the bridges.
/// </summary>
public static class User32
{
    public static readonly nint HWND_TOP = 0;
    public static readonly nint HWND_TOPMOST = -1;
    public static readonly nint HWND_NOTOPMOST = -2;

    private static readonly nint DPI_AWARENESS_CONTEXT_UNAWARE = -1;

    [DllImport("user32.dll")]
    public static extern int GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern BOOL ShowWindow(nint hwnd, SW cmdShow);

    [DllImport("user32.dll")]
    public static extern nint SendMessageW(nint hwnd, WM msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern BOOL PostMessageW(nint hwnd, WM msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern BOOL SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern BOOL SetWindowPos(nint hwnd, nint hwndInsertAfter, int x, int y, int cx, int cy, SWP flags);

    [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode)]
    public static extern nint FindWindowEx(nint hwndParent, nint hwndChildAfter, string? className, string? windowName);

    [DllImport("user32.dll")]
    public static extern BOOL GetWindowRect(nint hwnd, ref RECT rect);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLong(nint hwnd, GWL index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static extern nint SetWindowLong(nint hwnd, GWL index, nint newLong);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint hwnd, MONITOR flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern BOOL GetMonitorInfoW(nint monitor, ref MONITORINFOEXW info);

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint dpiContext);

    /// <summary>
    /// Runs the action with this thread DPI-unaware, so that coordinates are those of a 96 DPI
    /// window, then restores the thread's previous awareness.
    /// </summary>
    public static void WithDpiUnawareness(Action action)
    {
        var previous = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_UNAWARE);
        try
        {
            action();
        }
        finally
        {
            SetThreadDpiAwarenessContext(previous);
        }
    }
}
