namespace Xilium.CefGlue.BrowserProcess.Interop;

/// <summary>
/// Window procedure callback.
/// </summary>
public delegate nint WNDPROC(nint hWnd, uint msg, nint wParam, nint lParam);

/// <summary>
/// Window procedure callback taking the message as a signed integer.
/// </summary>
public delegate nint WNDPROCINT(nint hWnd, int msg, nint wParam, nint lParam);
