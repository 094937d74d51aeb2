/*
 * Builds the Windows set of native bridges for one frame and routes browser-process messages to
 * them. InitializeBridges runs the base setup first, then reads the page's braroNoNative global
 * from the frame's V8 context and hands it to every bridge. Each bridge is registered as
 * disposable, so its lifetime follows this host. The display bridge is also kept in a property,
 * because OnProcessMessageReceived needs it later to forward DPI changes.
 */
using System;

using Xilium.CefGlue.BrowserProcess.Bridges.Nfc;
using Xilium.CefGlue.Common.Shared.Helpers;
namespace Xilium.CefGlue.BrowserProcess.Bridges;

public class WinHostBridge : HostBridge
{
    /// <summary>
    /// Null until InitializeBridges runs, so a dpichanged message that arrives earlier is still
    /// reported as handled but raises nothing.
    /// </summary>
    public DisplayBridge? DisplayBridge { get; private set; }
    public WinHostBridge(CefFrame frame, CefBrowser browser, IPathFormatter pathFormatter) : base(frame, browser, pathFormatter) { }

    protected override void InitializeBridges(CefFrame frame) {
        base.InitializeBridges(frame);

        var global = Frame.V8Context.GetGlobal().GetValue("braroNoNative");
        var mainWindowHandle = SubprocessConfig.MainWindowHandle;

        DisplayBridge = RegisterDisposable(new DisplayBridge(frame, global));
        RegisterDisposable(new WindowBridge(frame, mainWindowHandle, Browser, global));
        RegisterDisposable(new MachineBridge(frame, global, PathFormatter));
        RegisterDisposable(new ProcessBridge(frame, PathFormatter, SubprocessConfig.CustomArgs, global, Browser));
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
        if(frame.IsMain) {
            RegisterDisposable(new NdiBridge(frame, global));
        }
    }

    public override bool OnProcessMessageReceived(
        CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage? message) {

        try {
            // A null message has a null name, so it skips this branch and goes to the base
            // handler.
            if(message?.Name == "dpichanged") {
                DisplayBridge?.RaiseDisplayChanged();
                return true;
            }
        }
        catch(NullReferenceException) {
            // OnProcessMessageReceived can be invoked during shutdown with a destroyed process message handle.
            return false;
        }

        return base.OnProcessMessageReceived(browser, frame, sourceProcess, message);
    }
}
