// Stand-in for CefGlue Common's browser events and their arguments.
using Xilium.CefGlue;

namespace Xilium.CefGlue.Common.Events;

public delegate void LoadStartEventHandler(object sender, LoadStartEventArgs e);
public delegate void LoadEndEventHandler(object sender, LoadEndEventArgs e);
public delegate void LoadErrorEventHandler(object sender, LoadErrorEventArgs e);
public delegate void TitleChangedEventHandler(object sender, string title);

public class LoadStartEventArgs(CefFrame frame) : EventArgs
{
    public CefFrame Frame { get; } = frame;
}

public class LoadEndEventArgs(CefFrame frame) : EventArgs
{
    public CefFrame Frame { get; } = frame;
}

/// <summary>
/// Unlike CefGlue Common's LoadErrorEventArgs, this stub carries no error text.
/// </summary>
public class LoadErrorEventArgs(CefFrame frame, CefErrorCode errorCode, string failedUrl) : EventArgs
{
    public CefFrame Frame { get; } = frame;
    public CefErrorCode ErrorCode { get; } = errorCode;
    public string FailedUrl { get; } = failedUrl;
}
