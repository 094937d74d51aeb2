/*
 * Checks which native bridge objects the page script sees in each frame. The main frame gets the
 * full set. An app frame announced by AppFrameReady starts with a small set. Granting permissions
 * then adds bridges without replacing objects already handed out, even when the same grant arrives
 * twice.
 */
namespace BraroNo.Tests.Renderer;

/// <summary>The Windows host bridges give each frame its bridges as the program builds them.</summary>
[Collection("Renderer")]
public class WinBridgeTests
{
    [Fact]
    public void MainFrameAndAppFramesGetTheirBridges()
    {
        using var page = new Page();
        page.Documents["https://start.test/app.html"] = "";
        var main = page.Load("", """<iframe name="shop|v1" src="app.html"></iframe>""");
        var app = page.Sent("AppFrameReady").Frame;
        const string keys = "Object.keys(braroNoNative).sort().join()";

        Assert.Equal("\"airplay,audio,bluetooth,bluetoothDiscovery,capture,display,host,io,logs,machine,mic,ndi,process,serialport,speech,speechToText,textToSpeech,webRTC,window\"", AppFrameTests.Eval(page, main, keys));
        Assert.Equal("\"bluetooth,capture,process,window\"", AppFrameTests.Eval(page, app, keys));

        AppFrameTests.Grant(page, app, "webSerial,nfc");
        AppFrameTests.Eval(page, app, "window.first = [braroNoNative.serialport, braroNoNative.nfc]");
        // The second, identical grant must leave the objects stored in window.first in place, and
        // the identity check below confirms this.
        AppFrameTests.Grant(page, app, "webSerial,nfc");
        Assert.Equal("\"bluetooth,capture,nfc,process,serialport,window\"", AppFrameTests.Eval(page, app, keys));
        Assert.Equal("true", AppFrameTests.Eval(page, app, "first[0] === braroNoNative.serialport && first[1] === braroNoNative.nfc"));
    }
}
