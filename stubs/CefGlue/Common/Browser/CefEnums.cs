// Stand-in for CefGlue's browser-side enums and small value types (the members the program uses).
namespace Xilium.CefGlue;

public enum CefRuntimeStyle { Alloy }

public enum CefReturnValue { Continue = 1 }

public enum CefUrlRequestStatus { Success, Failed }

public enum CefTerminationStatus { AbnormalTermination, ProcessWasKilled, ProcessCrashed, OutOfMemory }

public enum CefKeyEventType { RawKeyDown = 0, KeyDown, KeyUp }

[Flags]
public enum CefEventFlags
{
    ShiftDown = 1 << 1, ControlDown = 1 << 2, AltDown = 1 << 3, CommandDown = 1 << 7,
}

public enum CefWindowOpenDisposition
{
    NewPopup,
}

public enum CefLogSeverity { Info, Warning }

// Chromium's net error codes, those the stand-in's loader gives.
public enum CefErrorCode
{
    None = 0, Failed = -2, Aborted = -3, FileNotFound = -6, TimedOut = -7, AccessDenied = -10,
    BlockedByResponse = -27, ConnectionReset = -101, ConnectionRefused = -102, ConnectionFailed = -104,
    NameNotResolved = -105, AddressUnreachable = -109, TunnelConnectionFailed = -111, ConnectionTimedOut = -118,
    ProxyAuthRequested = -127, ProxyConnectionFailed = -130, InvalidUrl = -300, UnknownUrlScheme = -302,
    InvalidResponse = -320,
}

// Nothing of the page is drawn here, so no colour is read back.
public readonly struct CefColor
{
    public CefColor(byte alpha, byte red, byte green, byte blue) { }
}

public sealed class CefBrowserSettings
{
    public CefColor BackgroundColor { get; set; }
}

public sealed class CefWindowInfo { }

public sealed class CefPopupFeatures { }

// What CEF asks a client for; the stand-in's browser serves every callback from its own handlers.
public abstract class CefClient { }

// Process-wide settings given to CefRuntimeLoader.Initialize (the stand-in has no cache or log of its own).
public sealed class CefSettings
{
    public string RootCachePath { get; set; }
    public string CachePath { get; set; }
    public string LogFile { get; set; }
    public CefLogSeverity LogSeverity { get; set; }
    public bool PersistSessionCookies { get; set; }
}
