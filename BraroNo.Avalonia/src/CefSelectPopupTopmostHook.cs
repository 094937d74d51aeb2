/*
 * Installs an out-of-context WinEvent hook for this process's show events and sets every newly
 * shown window of class Chrome_WidgetWin_1, other than the recorded main window, to topmost
 * without moving, resizing or activating it. Enable records the main window and installs the hook
 * once, Disable removes it, and a shared lock keeps the two consistent.
 */
using System.Runtime.InteropServices;

namespace BraroNo.Avalonia;

/// <summary>
/// While the main window is fullscreen and topmost, the browser's own popups (a &lt;select&gt;'s
/// list) would open behind it: a WinEvent hook raises each browser window shown by this process to
/// topmost.
/// </summary>
public static class CefSelectPopupTopmostHook
{
	private const uint EVENT_OBJECT_SHOW = 0x8002;
	private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
	private const int OBJID_WINDOW = 0;
	private static readonly nint HWND_TOPMOST = -1;
	private const uint SWP_NOSIZE = 0x0001;
	private const uint SWP_NOMOVE = 0x0002;
	private const uint SWP_NOACTIVATE = 0x0010;

	private delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time);

	[DllImport("user32.dll")]
	private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc proc, uint processId, uint threadId, uint flags);

	[DllImport("user32.dll")]
	private static extern bool UnhookWinEvent(nint hook);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetClassNameW(nint hwnd, char[] className, int maxCount);

	[DllImport("user32.dll")]
	private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

	private static readonly object _lock = new();
	// Kept referenced while native code holds its pointer.
	private static WinEventProc? _proc;
	private static nint _hook;
	private static nint _mainWindow;

	public static void Enable(nint mainWindow)
	{
		lock (_lock)
		{
			_mainWindow = mainWindow;
			// Calling Enable again only updates the main window handle to skip; the hook is not
			// installed twice.
			if (_hook != 0)
				return;
			_proc = OnWinEvent;
			_hook = SetWinEventHook(EVENT_OBJECT_SHOW, EVENT_OBJECT_SHOW, 0, _proc, (uint)Environment.ProcessId, 0, WINEVENT_OUTOFCONTEXT);
		}
	}

	public static void Disable()
	{
		lock (_lock)
		{
			if (_hook == 0)
				return;
			UnhookWinEvent(_hook);
			_hook = 0;
			_proc = null;
		}
	}

	private static void OnWinEvent(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
	{
		// Only window-level show events count, and the main window itself is left alone.
		if (idObject != OBJID_WINDOW || hwnd == 0 || hwnd == _mainWindow)
			return;
		// Class names longer than the buffer are truncated, and a failed call returning zero
		// yields an empty name that never matches.
		var name = new char[64];
		var length = GetClassNameW(hwnd, name, name.Length);
		if (new string(name, 0, Math.Max(0, length)) == "Chrome_WidgetWin_1")
			SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
	}
}
