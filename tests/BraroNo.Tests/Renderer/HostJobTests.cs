/*
 * Exercises the host and webRTC bridges from page script. The tests cover what the host reports
 * about itself, the fields each host message carries to the browser, how an ExecuteInFrame reply
 * settles the page's promise, and which port-range argument is passed on. Each test uses a fresh
 * Page and reads console lines and sent messages in the order the script produces them.
 */
using Xilium.CefGlue;
using Xilium.CefGlue.BrowserProcess.Bridges;

namespace BraroNo.Tests.Renderer;

[Collection("Renderer")]
public class HostJobTests
{
    [Fact]
    public void HostReportsItselfAndReloadsTheStartUrl()
    {
        using var page = new Page();
        page.Load("""
            const h = braroNoNative.host;
            console.log(h.hostname, h.platform, h.instanceId, h.hostVersion.length > 0);
            console.log(h.GetStartUrl());
            braroNoNative = null;
            console.log(typeof braroNoNative.host.Reload(), typeof braroNoNative.io, typeof braroNoNative.logs, typeof braroNoNative.webRTC);
            """);

        Assert.Equal($"{Environment.MachineName} linux {HostBridge.InstanceId} true", page.Line());
        Assert.Equal(AppData.StartUrl, page.Line());
        // Assigning null to braroNoNative has no effect: the next script line still reaches it,
        // Reload returns undefined and the io, logs and webRTC members are objects.
        Assert.Equal("undefined object object object", page.Line());
        // Reload asks the renderer to navigate, and the only navigation recorded is to the start
        // URL.
        Assert.Equal([AppData.StartUrl], page.Navigations);
    }

    [Fact]
    public void HostMessagesCarryTheirFields()
    {
        using var page = new Page();
        var main = page.Load("""
            const h = braroNoNative.host;
            h.HardReload("stale");
            h.Exit("bye");
            h.NotifyShutdown("update", "v2");
            h.WebBooted();
            h.RegisterAppAuthorizations("app1");
            h.RegisterAppAuthorizations("app1", ["fullStorage", 5, "", "nfc"], "owner.json");
            """);

        // HardReload reaches the browser under the message name ReStart.
        Assert.Equal(["stale"], Page.Args(page.Sent("ReStart").Message));
        Assert.Equal(["bye"], Page.Args(page.Sent("Exit").Message));
        Assert.Equal(["update", "v2"], Page.Args(page.Sent("NotifyShutdown").Message));
        var booted = page.Sent("WebBooted");
        // The message is tagged with the main frame that Load returned.
        Assert.Same(main, booted.Frame);
        Assert.Empty(Page.Args(booted.Message));
        // The one-argument call sends nothing: the next message is the full one.
        Assert.Equal(["app1", "fullStorage,nfc", "owner.json"], Page.Args(page.Sent("RegisterAppAuthorizations").Message));
    }

    [Fact]
    public void ExecuteInFrameResultSettlesThePromiseOfTheCurrentPage()
    {
        using var page = new Page();
        page.Load("""
            braroNoNative.host.ExecuteInFrame("browser", "", "title")
                .then(r => console.log("ok " + r), e => console.log("err " + e.message));
            """);
        var request = page.Sent("ExecuteInFrameRequest").Message;
        // The first argument is the request id, skipped here and copied into the result message so
        // the bridge can match the reply to its promise.
        Assert.Equal(["browser", "", "title"], Page.Args(request)[1..]);

        var result = CefProcessMessage.Create("ExecuteInFrameResult");
        result.Arguments.SetInt(0, request.Arguments.GetInt(0));
        result.Arguments.SetBool(1, true);
        // With true in slot 1 the promise resolves, and the result text reaches it exactly as
        // given, quotes included, as the "ok" line shows.
        result.Arguments.SetString(2, "\"Home\"");
        result.Arguments.SetString(3, "");
        Assert.True(page.Renderer.DeliverProcessMessage(result).Result);
        Assert.Equal("ok \"Home\"", page.Line());

        // After a reload the new page has its own bridge; the old call is gone with the old one.
        page.Load("console.log('reloaded')");
        Assert.Equal("reloaded", page.Line());
        // The reloaded page still reports the stale result as handled, even though the old page's
        // promise no longer exists.
        Assert.True(page.Renderer.DeliverProcessMessage(result).Result);
    }

    [Fact]
    public void WebRtcPortRangeIsSentAsText()
    {
        using var page = new Page();
        page.Load("""
            braroNoNative.webRTC.SetUDPPortRange("10000-10100");
            braroNoNative.webRTC.SetUDPPortRange(42);
            """);

        Assert.Equal(["10000-10100"], Page.Args(page.Sent("SetWebRTCUDPPortRange").Message));
        // The call with the number 42 sends a message with no arguments, so only a string range is
        // passed on.
        Assert.Empty(Page.Args(page.Sent("SetWebRTCUDPPortRange").Message));
    }
}
