/*
 * Gives each frame its native bridges and routes browser messages to them. The main frame gets
 * the host bridge (with the Windows bridges that are in the build). A direct child of the main frame named
 * "appId|..." is an app frame: it gets the apps host bridge and reports itself with
 * "AppFrameReady", and the browser answers with the app's authorizations (which add the serial
 * port bridge on "webSerial" and the NFC bridge on "nfc"). Other frames get no
 * bridge. A frame's bridge is disposed with its context.
 */
using System.Collections.Concurrent;
using Xilium.CefGlue.BrowserProcess.Bridges;

namespace Xilium.CefGlue.BrowserProcess.Handlers;

public class RenderProcessHandler : CefRenderProcessHandler
{
    /// <summary>
    /// The root bridge of each frame that has one, by frame identifier.
    /// </summary>
    private readonly ConcurrentDictionary<string, IDisposable> bridges = new();

    protected override void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
    {
        // The bridges create script values, which needs this frame's context entered.
        context.Enter();
        try
        {
            // HostBridge and AppsHostBridge stand in for WinHostBridge and WinAppsHostBridge until
            // every bridge those create is in the build.
            if (frame.IsMain)
            {
                bridges[frame.Identifier] = new InterimHostBridge(frame, browser, Bridges.PathFormatter.Instance);
            }
            else if (frame.Parent is { IsMain: true } && (frame.Name ?? "").Contains('|'))
            {
                bridges[frame.Identifier] = new InterimAppsHostBridge(frame, context, Bridges.PathFormatter.Instance);

                var ready = CefProcessMessage.Create("AppFrameReady");
                ready.Arguments.SetString(0, frame.Name);
                frame.SendProcessMessage(CefProcessId.Browser, ready);
            }
        }
        finally
        {
            context.Exit();
        }
    }

    protected override void OnContextReleased(CefBrowser browser, CefFrame frame, CefV8Context context)
    {
        if (bridges.TryRemove(frame.Identifier, out var bridge))
            bridge.Dispose();
    }

    protected override bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
    {
        if (frame is null || !bridges.TryGetValue(frame.Identifier, out var bridge))
            return false;

        if (message.Name == "AppFrameAuthorizations" && bridge is AppsHostBridge apps)
        {
            var csv = message.Arguments.GetString(0) ?? "";
            apps.ApplyAuthorizations(csv.Split(',', StringSplitOptions.RemoveEmptyEntries));
            return true;
        }

        // Host messages come to the main frame, whose bridge also holds the pending
        // ExecuteInFrame calls their results answer.
        return bridge is HostBridge host && host.OnProcessMessageReceived(browser, frame, sourceProcess, message);
    }

    /// <summary>
    /// The host bridge plus those bridges of WinHostBridge that are in the build, built as
    /// WinHostBridge builds them; it goes when WinHostBridge comes in.
    /// </summary>
    private sealed class InterimHostBridge(CefFrame frame, CefBrowser browser, IPathFormatter pathFormatter)
        : HostBridge(frame, browser, pathFormatter)
    {
        protected override void InitializeBridges(CefFrame frame)
        {
            base.InitializeBridges(frame);

            var global = Frame.V8Context.GetGlobal().GetValue("braroNoNative");
            var mainWindowHandle = SubprocessConfig.MainWindowHandle;
            RegisterDisposable(new DisplayBridge(frame, global));
            RegisterDisposable(new WindowBridge(frame, mainWindowHandle, Browser, global));
            RegisterDisposable(new ProcessBridge(frame, PathFormatter, SubprocessConfig.CustomArgs, global, Browser));
            RegisterDisposable(new MachineBridge(frame, global, PathFormatter));
            RegisterDisposable(new AudioBridge(frame, PathFormatter, global));
            RegisterDisposable(new MicBridge(frame, global));
            RegisterDisposable(new BluetoothBridge(frame, global));
            RegisterDisposable(new BluetoothDiscoveryBridge(frame, global));
            RegisterDisposable(new SerialPortBridge(frame, global, frame.IsMain, false));
            RegisterDisposable(new CaptureBridge(frame, PathFormatter, mainWindowHandle, global));
            RegisterDisposable(new SpeechBridge(frame, global));
            RegisterDisposable(new SpeechToTextBridge(frame, global));
            RegisterDisposable(new TextToSpeechBridge(frame, global));
            RegisterDisposable(new AirplayBridge(frame, global));

            // Only the main frame gets an NdiBridge, so subframes never expose it.
            if (frame.IsMain)
                RegisterDisposable(new NdiBridge(frame, global));
        }
    }

    /// <summary>
    /// The apps host bridge plus those bridges of WinAppsHostBridge that are in the build, built as
    /// WinAppsHostBridge builds them; it goes when WinAppsHostBridge comes in.
    /// </summary>
    private sealed class InterimAppsHostBridge(CefFrame frame, CefV8Context context, IPathFormatter parentPathFormatter)
        : AppsHostBridge(frame, context, parentPathFormatter)
    {
        private SerialPortBridge? _serialBridge;
        private NfcBridge? _nfcBridge;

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

        /// <summary>
        /// The serial and NFC bridges on their grants, each created once.
        /// </summary>
        public override void ApplyAuthorizations(string[] authorizations)
        {
            base.ApplyAuthorizations(authorizations);

            bool Has(string name) => Array.Exists(authorizations, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            bool wantSerial = _serialBridge == null && Has("webSerial");
            bool wantNfc = _nfcBridge == null && Has("nfc");
            CefV8Context context = Frame.V8Context;
            if ((!wantSerial && !wantNfc) || context == null)
                return;

            context.Enter();
            try
            {
                CefV8Value v8Bridge = V8Handler.Bridge;
                if (wantSerial)
                    _serialBridge = RegisterDisposable(new SerialPortBridge(Frame, v8Bridge, false, false));
                if (wantNfc)
                    _nfcBridge = RegisterDisposable(new NfcBridge(Frame, v8Bridge));
            }
            finally
            {
                context.Exit();
            }
        }
    }
}
