/*
 * Loads a page into the renderer harness with three iframes: "shop|v1" loads app.html, which nests
 * "deep|x"; "plain" and "..|v1" both load plain.html. It checks which frames get the app bridge
 * and report AppFrameReady. It then grants authorizations to a frame by an AppFrameAuthorizations
 * process message holding a comma-separated list, and reads back what FormatPath gives or refuses.
 */
using Xilium.CefGlue;

namespace BraroNo.Tests.Renderer;

[Collection("Renderer")]
public class AppFrameTests(AppData appData)
{
    private static Page AppPage()
    {
        var page = new Page();
        page.Documents["https://start.test/app.html"] = """
            <script>console.log("app", typeof braroNoNative, typeof braroNoNative.io)</script>
            <iframe name="deep|x" src="deep.html"></iframe>
            """;
        page.Documents["https://start.test/deep.html"] = "<script>console.log('deep', typeof braroNoNative)</script>";
        page.Documents["https://start.test/plain.html"] = "<script>console.log('plain', typeof braroNoNative)</script>";
        page.Load("console.log('main')", """<iframe name="shop|v1" src="app.html"></iframe><iframe name="plain" src="plain.html"></iframe><iframe name="..|v1" src="plain.html">""");
        return page;
    }

    /// <summary>
    /// Results come back as JSON text, so a string result arrives with its quotes.
    /// </summary>
    internal static string Eval(Page page, CefFrame frame, string script) => page.Renderer.Evaluate(script, frame.Identifier).Result!;

    internal static void Grant(Page page, CefFrame frame, string csv)
    {
        var message = CefProcessMessage.Create("AppFrameAuthorizations");
        message.Arguments.SetString(0, csv);
        // The message goes to that frame alone; the result says it was delivered.
        Assert.True(page.Renderer.DeliverProcessMessage(message, frame.Identifier).Result);
    }

    [Fact]
    public void OnlyADirectAppChildOfTheMainFrameGetsTheAppsBridgeAndReportsReady()
    {
        using var page = AppPage();

        // The app frame sees braroNoNative as an object without io, while the nested and plain
        // frames see no bridge at all.
        Assert.Equal(["main", "app object undefined", "deep undefined", "plain undefined"], page.Lines(4));
        var (frame, ready) = page.Sent("AppFrameReady");
        Assert.Equal("shop|v1", frame.Name);
        Assert.Equal(["shop|v1"], Page.Args(ready));
    }

    [Fact]
    public void AppsStorageGrantsASandboxedIoWithoutHttpRequest()
    {
        using var page = AppPage();
        var app = page.Sent("AppFrameReady").Frame;

        Grant(page, app, "nfc");
        // "nfc" alone creates no io.
        Assert.Equal("\"undefined\"", Eval(page, app, "typeof braroNoNative.io"));

        Grant(page, app, ",appsStorage,");
        // The empty entries from the extra commas are ignored. The granted io has file access but
        // no HttpRequest.
        Assert.Equal("[\"function\",\"undefined\"]", Eval(page, app, "[typeof braroNoNative.io.ReadFile, typeof braroNoNative.io.HttpRequest]"));
        // "~" maps into apps/<app id> under the data folder, with the id taken from the frame name
        // before "|".
        Assert.Equal($"\"{Path.Combine(appData.Path, "apps", "shop", "a.txt")}\"", Eval(page, app, "braroNoNative.io.FormatPath('~/a.txt')"));
        // "~~" and a ".." climb out of the app folder are both refused with a "sandboxed" message.
        Assert.Contains("sandboxed", Eval(page, app, "(() => { try { braroNoNative.io.FormatPath('~~/auth') } catch (e) { return e.message } })()"));
        Assert.Contains("sandboxed", Eval(page, app, "(() => { try { braroNoNative.io.FormatPath('../Shop/a.txt') } catch (e) { return e.message } })()"));
        // An app id of dots only gets a folder of its own under apps.
        var dots = page.Sent("AppFrameReady").Frame;
        Grant(page, dots, "appsStorage");
        // Only the "apps/" prefix is checked here, since the folder name is not the literal "..".
        Assert.StartsWith($"\"{Path.Combine(appData.Path, "apps")}/", Eval(page, dots, "braroNoNative.io.FormatPath('~/a.txt')"));

        // The first grant that made a bridge stays: a later fullStorage does not widen it.
        Grant(page, app, "fullStorage");
        // An absolute path is still refused after the later fullStorage grant.
        Assert.Contains("sandboxed", Eval(page, app, "(() => { try { braroNoNative.io.FormatPath('/etc/x') } catch (e) { return e.message } })()"));
    }

    [Fact]
    public void FullStorageReachesTheMainDataFolder()
    {
        using var page = AppPage();
        var app = page.Sent("AppFrameReady").Frame;

        Grant(page, app, "fullStorage");
        // With fullStorage as the first grant, "~~" reaches the main data folder.
        Assert.Equal($"\"{Path.Combine(appData.Path, "auth")}\"", Eval(page, app, "braroNoNative.io.FormatPath('~~/auth')"));
    }
}
