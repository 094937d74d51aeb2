/*
 * Three CEF handler subclasses restrict the embedded browser's UI. Every page popup is cancelled,
 * while DevTools still opens in CEF's own window. Context menus are emptied except on DevTools
 * pages. The keyboard handler sends F12 and F5 to caller-supplied actions and swallows Ctrl-based
 * zoom keys. Only the keyboard handler holds state, and that state is the two callbacks given to
 * its constructor.
 */
using System;

namespace BraroNo.Avalonia;

public class NoPopupLifeSpanHandler : Xilium.CefGlue.Common.Handlers.LifeSpanHandler
{
    protected override bool OnBeforePopup(
        Xilium.CefGlue.CefBrowser browser,
        Xilium.CefGlue.CefFrame frame,
        int popupId,
        string targetUrl,
        string targetFrameName,
        Xilium.CefGlue.CefWindowOpenDisposition targetDisposition,
        bool userGesture,
        Xilium.CefGlue.CefPopupFeatures popupFeatures,
        Xilium.CefGlue.CefWindowInfo windowInfo,
        ref Xilium.CefGlue.CefClient client,
        Xilium.CefGlue.CefBrowserSettings settings,
        ref Xilium.CefGlue.CefDictionaryValue extraInfo,
        ref bool noJavascriptAccess)
    {
        // Returning true cancels the popup, so a link or window.open call that targets a new
        // window opens nothing.
        return true;
    }

    protected override void OnBeforeDevToolsPopup(
        Xilium.CefGlue.CefBrowser browser,
        Xilium.CefGlue.CefWindowInfo windowInfo,
        ref Xilium.CefGlue.CefClient client,
        Xilium.CefGlue.CefBrowserSettings settings,
        ref Xilium.CefGlue.CefDictionaryValue extraInfo,
        ref bool useDefaultWindow)
    {
        // DevTools gets CEF's default window, so it can still open even though page popups are
        // refused.
        useDefaultWindow = true;
    }
}

public class NoContextMenuHandler : Xilium.CefGlue.Common.Handlers.ContextMenuHandler
{
    protected override void OnBeforeContextMenu(
        Xilium.CefGlue.CefBrowser browser,
        Xilium.CefGlue.CefFrame frame,
        Xilium.CefGlue.CefContextMenuParams state,
        Xilium.CefGlue.CefMenuModel model)
    {
        var frameUrl = frame.Url;
        // DevTools pages keep their default menu. The null check covers frames that report no URL.
        if (frameUrl is not null
            && frameUrl.StartsWith("devtools://", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // An empty model means no menu is shown for ordinary pages.
        model.Clear();
    }
}

public class DevToolsKeyboardHandler : Xilium.CefGlue.Common.Handlers.KeyboardHandler
{
    /// <summary>
    /// These are Windows virtual-key codes, compared against the event's WindowsKeyCode rather than
    /// a character.
    /// </summary>
    private const int VK_F5 = 0x74;
    private const int VK_F12 = 0x7B;
    private const int VK_ADD = 0x6B;
    private const int VK_SUBTRACT = 0x6D;
    private const int VK_OEM_PLUS = 0xBB;
    private const int VK_OEM_MINUS = 0xBD;

    private readonly Action _onF12Pressed;
    private readonly Action _onF5Pressed;

    public DevToolsKeyboardHandler(Action onF12Pressed, Action onF5Pressed = null)
    {
        _onF12Pressed = onF12Pressed;
        _onF5Pressed = onF5Pressed;
    }

    protected override bool OnPreKeyEvent(
        Xilium.CefGlue.CefBrowser browser,
        Xilium.CefGlue.CefKeyEvent keyEvent,
        IntPtr os_event,
        out bool isKeyboardShortcut)
    {
        isKeyboardShortcut = false;

        // Only raw key-down events trigger the F12 and F5 actions; other event types fall through
        // to the zoom check.
        if (keyEvent.EventType == Xilium.CefGlue.CefKeyEventType.RawKeyDown)
        {
            if (keyEvent.WindowsKeyCode == VK_F12)
            {
                _onF12Pressed?.Invoke();
                return true;
            }
            if (keyEvent.WindowsKeyCode == VK_F5)
            {
                _onF5Pressed?.Invoke();
                // F5 is consumed even when no action was given, so the browser does not get it for
                // its own reload.
                return true;
            }
        }

        if (IsZoomShortcut(keyEvent))
        {
            // Page zoom shortcuts are swallowed.
            return true;
        }

        return false;
    }

    internal static bool IsZoomShortcut(Xilium.CefGlue.CefKeyEvent keyEvent)
    {
        // Example: Ctrl with numpad + (0x6B) on a KeyDown yields true. The same key with Ctrl+Alt,
        // or without Ctrl, yields false.
        var isZoomKey = (keyEvent.EventType == Xilium.CefGlue.CefKeyEventType.RawKeyDown
                         || keyEvent.EventType == Xilium.CefGlue.CefKeyEventType.KeyDown)
                        && (keyEvent.Modifiers & Xilium.CefGlue.CefEventFlags.ControlDown) != 0
                        && (keyEvent.Modifiers & Xilium.CefGlue.CefEventFlags.AltDown) == 0;
        if (isZoomKey)
        {
            var keyCode = keyEvent.WindowsKeyCode;
            isZoomKey = keyCode == VK_ADD
                        || keyCode == VK_SUBTRACT
                        || keyCode == VK_OEM_PLUS
                        || keyCode == VK_OEM_MINUS;
        }
        return isZoomKey;
    }
}
