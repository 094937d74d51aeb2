/*
 * Builds the Windows set of script bridges on top of the shared host bridge. At initialization it
 * adds bridges that all receive the same V8 bridge object; the process and capture bridges also
 * receive the path formatter. Serial and NFC bridges are added later, and only when
 * ApplyAuthorizations receives the matching authorization. Every bridge is handed to
 * RegisterDisposable.
 */
using System;
using Windows.Storage;
using System.Collections.Generic;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

/// <summary>
/// Host apps: Windows bridge stack (base + bluetooth, process, window, capture).
/// </summary>
public class WinAppsHostBridge : AppsHostBridge
{
    /// <summary>
    /// Null until the matching authorization arrives; once set, later authorization calls do not
    /// create another bridge.
    /// </summary>
    private SerialPortBridge _serialBridge;
    private NfcBridge _nfcBridge;

    public WinAppsHostBridge(CefFrame frame, CefV8Context context, IPathFormatter parentPathFormatter)
        : base(frame, context, parentPathFormatter)
    {
    }

    protected override void InitializeBridges(CefFrame frame)
    {
        base.InitializeBridges(frame);

        CefV8Value v8Bridge = V8Handler.Bridge;
        nint windowHandle = SubprocessConfig.MainWindowHandle;

        RegisterDisposable(new BluetoothBridge(frame, v8Bridge));
        RegisterDisposable(new WindowBridge(frame, windowHandle, Browser, v8Bridge));
        RegisterDisposable(new ProcessBridge(
            frame,
            PathFormatter,
            new Dictionary<string, string>(),
            v8Bridge,
            Browser));
        RegisterDisposable(new CaptureBridge(frame, PathFormatter, windowHandle, v8Bridge));
    }

    public override void ApplyAuthorizations(string[] authorizations)
    {
        base.ApplyAuthorizations(authorizations);

        bool wantSerial = _serialBridge == null && HasAuthorization(authorizations, "webSerial");
        bool wantNfc = _nfcBridge == null && HasAuthorization(authorizations, "nfc");
        if (!wantSerial && !wantNfc)
        {
            return;
        }

        // Without a V8 context, no bridges are created and the fields stay null, so a later call
        // can retry.
        CefV8Context context = Frame.V8Context;
        if (context == null)
        {
            return;
        }

        // The context is entered so that the new bridges' V8 values are created in this frame's
        // context; it is exited in finally even if a constructor throws.
        context.Enter();
        try
        {
            CefV8Value v8Bridge = V8Handler.Bridge;
            if (wantSerial)
            {
                _serialBridge = RegisterDisposable(new SerialPortBridge(Frame, v8Bridge, false, false));
            }

            if (wantNfc)
            {
                _nfcBridge = RegisterDisposable(new NfcBridge(Frame, v8Bridge));
            }
        }
        finally
        {
            context.Exit();
        }
    }

    private static bool HasAuthorization(string[] authorizations, string name)
    {
        // The match ignores case, so "WebSerial" counts as "webSerial".
        return Array.Exists(authorizations, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
    }

}
