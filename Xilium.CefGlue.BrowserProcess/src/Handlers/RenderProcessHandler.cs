/*
 * Gives each frame its native bridges and routes browser messages to them. The main frame gets
 * the Windows host bridge. A direct child of the main frame named "appId|..." is an app frame: it
 * gets the Windows apps host bridge and reports itself with "AppFrameReady", and the browser
 * answers with the app's authorizations (which add the serial port bridge on "webSerial" and the
 * NFC bridge on "nfc"). Other frames get no bridge. A frame's bridge is disposed with its context.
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
            if (frame.IsMain)
            {
                bridges[frame.Identifier] = new WinHostBridge(frame, browser, Bridges.PathFormatter.Instance);
            }
            else if (frame.Parent is { IsMain: true } && (frame.Name ?? "").Contains('|'))
            {
                bridges[frame.Identifier] = new WinAppsHostBridge(frame, context, Bridges.PathFormatter.Instance);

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
}
