/*
 * Forwards a page's request for a WebRTC UDP port range to the browser process as a
 * "SetWebRTCUDPPortRange" message, sent through the main frame.
 */
namespace Xilium.CefGlue.BrowserProcess.Bridges;

public class WebRTCBridge : BaseBridge
{
    private readonly V8Handler handler;
    private readonly CefV8Value bridge;

    public WebRTCBridge(CefFrame frame, CefV8Value parentBridge) : base(frame)
    {
        handler = new V8Handler(parentBridge, "webRTC");
        bridge = handler.Bridge;

        handler.RegisterJsFunction(SetUDPPortRange, "SetUDPPortRange");
    }

    public CefV8Value SetUDPPortRange(CefV8Value obj, CefV8Value[] arguments)
    {
        CefProcessMessage message = CefProcessMessage.Create("SetWebRTCUDPPortRange");
        // Only a string first argument is copied; otherwise the message goes out with no
        // arguments.
        if (arguments != null && arguments.Length > 0 && arguments[0].IsString)
        {
            message.Arguments.SetString(0, arguments[0].GetStringValue() ?? string.Empty);
        }

        // Nothing is sent if the browser has no main frame.
        Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, message);

        return null;
    }
}
