// Stand-in for CefGlue Common's handler base classes: the browser control calls them where CEF would.
using Xilium.CefGlue;

namespace Xilium.CefGlue.Common.Handlers;

public abstract class RequestHandler
{
    protected virtual CefResourceRequestHandler GetResourceRequestHandler(CefBrowser browser, CefFrame frame,
        CefRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        => null;

    protected virtual bool GetAuthCredentials(CefBrowser browser, string originUrl, bool isProxy, string host, int port,
        string realm, string scheme, CefAuthCallback callback)
        => false;

    // Asked when a sub-frame's response forbids being framed (X-Frame-Options, CSP frame-ancestors);
    // true lets the frame load anyway.
    protected virtual bool OnBypassFrameAncestorsCheck(CefBrowser browser, CefFrame frame, string url) => false;

    protected virtual void OnRenderProcessTerminated(CefBrowser browser, CefTerminationStatus status, int errorCode,
        string errorString)
    {
    }

    internal CefResourceRequestHandler CallGetResourceRequestHandler(CefBrowser b, CefFrame f, CefRequest r,
        bool isNavigation, string initiator, ref bool disableDefault)
        => GetResourceRequestHandler(b, f, r, isNavigation, false, initiator, ref disableDefault);

    internal bool CallGetAuthCredentials(CefBrowser b, string origin, bool isProxy, string host, int port, string realm,
        string scheme, CefAuthCallback c)
        => GetAuthCredentials(b, origin, isProxy, host, port, realm, scheme, c);

    internal bool CallOnBypassFrameAncestorsCheck(CefBrowser b, CefFrame f, string url)
        => OnBypassFrameAncestorsCheck(b, f, url);

    internal void CallOnRenderProcessTerminated(CefBrowser b, CefTerminationStatus s, int code, string text)
        => OnRenderProcessTerminated(b, s, code, text);
}

public abstract class LifeSpanHandler
{
    // True cancels the popup.
    protected virtual bool OnBeforePopup(CefBrowser browser, CefFrame frame, int popupId, string targetUrl,
        string targetFrameName, CefWindowOpenDisposition targetDisposition, bool userGesture,
        CefPopupFeatures popupFeatures, CefWindowInfo windowInfo, ref CefClient client, CefBrowserSettings settings,
        ref CefDictionaryValue extraInfo, ref bool noJavascriptAccess)
        => false;

    protected virtual void OnBeforeDevToolsPopup(CefBrowser browser, CefWindowInfo windowInfo, ref CefClient client,
        CefBrowserSettings settings, ref CefDictionaryValue extraInfo, ref bool useDefaultWindow)
    {
    }

    internal bool CallOnBeforePopup(CefBrowser b, CefFrame f, int popupId, string url, string name,
        CefWindowOpenDisposition disposition, bool userGesture, CefPopupFeatures features, CefWindowInfo windowInfo,
        CefBrowserSettings settings)
    {
        CefClient client = null;
        CefDictionaryValue extraInfo = null;
        var noJavascriptAccess = false;
        // Whatever the override assigns to client, extraInfo or noJavascriptAccess is dropped
        // here, whereas CEF uses those values for the new popup browser.
        return OnBeforePopup(b, f, popupId, url, name, disposition, userGesture, features, windowInfo, ref client,
            settings, ref extraInfo, ref noJavascriptAccess);
    }

    internal bool CallOnBeforeDevToolsPopup(CefBrowser b, CefWindowInfo windowInfo, CefBrowserSettings settings)
    {
        CefClient client = null;
        CefDictionaryValue extraInfo = null;
        var useDefaultWindow = false;
        // Only useDefaultWindow is returned, and a client or extraInfo set by the override is
        // dropped, unlike CEF, which applies them to the DevTools browser.
        OnBeforeDevToolsPopup(b, windowInfo, ref client, settings, ref extraInfo, ref useDefaultWindow);
        return useDefaultWindow;
    }
}

public abstract class ContextMenuHandler
{
    protected virtual void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state,
        CefMenuModel model)
    {
    }

    internal void CallOnBeforeContextMenu(CefBrowser b, CefFrame f, CefContextMenuParams p, CefMenuModel m)
        => OnBeforeContextMenu(b, f, p, m);
}

public abstract class KeyboardHandler
{
    // True consumes the key before the page sees it.
    protected virtual bool OnPreKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, IntPtr os_event,
        out bool isKeyboardShortcut)
    {
        isKeyboardShortcut = false;
        return false;
    }

    /// <summary>
    /// No native OS event is passed (always IntPtr.Zero) and the isKeyboardShortcut answer is
    /// discarded, unlike CEF, which supplies the event and uses that answer.
    /// </summary>
    internal bool CallOnPreKeyEvent(CefBrowser b, CefKeyEvent e) => OnPreKeyEvent(b, e, IntPtr.Zero, out _);
}

public abstract class PermissionHandler
{
    protected virtual bool OnRequestMediaAccessPermission(CefBrowser browser, CefFrame frame, string requestingOrigin,
        CefMediaAccessPermissionTypes requestedPermissions, CefMediaAccessCallback callback)
        => false;

    protected virtual bool OnShowPermissionPrompt(CefBrowser browser, ulong promptId, string requestingOrigin,
        CefPermissionRequestTypes requestedPermissions, CefPermissionPromptCallback callback)
        => false;

    internal bool CallOnRequestMediaAccessPermission(CefBrowser b, CefFrame f, string origin,
        CefMediaAccessPermissionTypes kinds, CefMediaAccessCallback c)
        => OnRequestMediaAccessPermission(b, f, origin, kinds, c);
}
