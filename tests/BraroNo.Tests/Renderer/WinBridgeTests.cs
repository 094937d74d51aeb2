using Xilium.CefGlue;

namespace BraroNo.Tests.Renderer;

/// <summary>The Windows host bridges give each frame its bridges as the program builds them.</summary>
[Collection("Renderer")]
public class WinBridgeTests
{
    private static string Eval(Page page, CefFrame frame, string script) => page.Renderer.Evaluate(script, frame.Identifier).Result!;

    private static void Grant(Page page, CefFrame frame, string csv)
    {
        var message = CefProcessMessage.Create("AppFrameAuthorizations");
        message.Arguments.SetString(0, csv);
        Assert.True(page.Renderer.DeliverProcessMessage(message, frame.Identifier).Result);
    }

    [Fact]
    public void MainFrameAndAppFramesGetTheirBridges()
    {
        using var page = new Page();
        page.Documents["https://start.test/app.html"] = "";
        var main = page.Load("", """<iframe name="shop|v1" src="app.html"></iframe>""");
        var app = page.Sent("AppFrameReady").Frame;
        const string keys = "Object.keys(braroNoNative).sort().join()";

        Assert.Equal("\"airplay,audio,bluetooth,bluetoothDiscovery,capture,display,host,io,logs,machine,mic,ndi,process,serialport,speech,speechToText,textToSpeech,webRTC,window\"", Eval(page, main, keys));
        Assert.Equal("\"bluetooth,capture,process,window\"", Eval(page, app, keys));

        Grant(page, app, "webSerial,nfc");
        Eval(page, app, "window.first = [braroNoNative.serialport, braroNoNative.nfc]");
        Grant(page, app, "webSerial,nfc");
        Assert.Equal("\"bluetooth,capture,nfc,process,serialport,window\"", Eval(page, app, keys));
        Assert.Equal("true", Eval(page, app, "first[0] === braroNoNative.serialport && first[1] === braroNoNative.nfc"));
    }
}
