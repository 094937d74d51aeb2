/*
 * Tests the io bridge's network calls against a LocalServer on loopback: Fetch, DownloadFile with
 * progress, HttpRequest under its WHIP rules, VerifyAsar against a manifest, the proxy log and
 * dialog, and ReloadProxy. The server handler maps each path to a status, content type, body and
 * optional Location header. Tests that write the proxy file delete it and call Proxy.Reload in
 * finally, so the other tests start from the plain proxy state.
 */
using System.Security.Cryptography;
using Xilium.CefGlue;
using Xilium.CefGlue.BrowserProcess;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Renderer;

[Collection("Renderer")]
public class IoNetworkTests(AppData appData)
{
    /// <summary>
    /// The byte cast wraps, so the 250,000 values repeat 0 to 255.
    /// </summary>
    private static readonly byte[] Payload = Enumerable.Range(0, 250_000).Select(i => (byte)i).ToArray();

    /// <summary>
    /// Only a POST to /whip gets 201 with Location /whip/s1; any other method there falls through
    /// to 404.
    /// </summary>
    private static LocalServer Server() => new(request => request.Url!.AbsolutePath switch
    {
        "/hello" => (200, "text/plain", LocalServer.Text("hi " + request.Headers["X-Test"]), null),
        "/payload" => (200, "application/octet-stream", Payload, null),
        "/whip" when request.HttpMethod == "POST" => (201, "application/sdp", LocalServer.Text("v=0 answer"), "/whip/s1"),
        "/whip/s1" => (204, "text/plain", [], null),
        _ => (404, "text/plain", LocalServer.Text("none"), null),
    });

    [Fact]
    public void FetchAndDownload()
    {
        using var server = Server();
        using var page = new Page();
        page.Load($$"""
            const io = braroNoNative.io, base = "{{server.Url}}";
            io.Fetch({ url: base + "hello", headers: { "X-Test": "there" } }, (err, r) =>
                console.log(r.ok, r.statusCode, r.content, r.error));
            const seen = [];
            io.DownloadFile({ url: base + "payload", path: "~/dl/payload.bin", progress: s => seen.push(s) }, (err, n) => {
                console.log("downloaded", n, seen[0].received, seen[0].total, seen[seen.length - 1].received);
                io.DownloadFile({ url: base + "missing", path: "~/dl/missing.bin" }, (err2, m) => console.log(err2.includes("NotFound"), m));
            });
            """);

        var lines = page.Lines(3);
        // Contains is used instead of an order check because Fetch and the downloads finish
        // independently. The trailing space shows r.error prints as nothing on success.
        Assert.Contains("true 200 hi there ", lines);
        // The first progress report is 0 of 250000 and the last one has the whole payload.
        Assert.Contains("downloaded 250000 0 250000 250000", lines);
        Assert.Contains("true null", lines);
        Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(appData.Path, "dl", "payload.bin")));
        Assert.False(File.Exists(Path.Combine(appData.Path, "dl", "missing.bin")));
    }

    [Fact]
    public void HttpRequestFollowsTheWhipPolicy()
    {
        using var server = Server();
        using var page = new Page();
        page.Load($$"""
            const io = braroNoNative.io, base = "{{server.Url}}";
            const show = p => p.then(r => console.log(r.status, r.headers["location"] ?? "", r.body.byteLength, r.truncated),
                                     e => console.log(e.message.split("\n")[0]));
            (async () => {
                await show(io.HttpRequest({ url: "/whip" }));
                await show(io.HttpRequest({ url: base + "hello", maxBytes: 2 }));
                await show(io.HttpRequest({ url: base + "whip", method: "POST", contentType: "text/plain", body: "v=0" }));
                await show(io.HttpRequest({ url: base + "whip/s1", method: "DELETE" }));
                await show(io.HttpRequest({ url: base + "whip", method: "POST", contentType: "application/sdp", body: "v=0 offer" }));
                await show(io.HttpRequest({ url: base + "whip/s1", method: "DELETE" }));
            })();
            """);

        // A relative url is refused first. For /hello without X-Test the body is "hi " (3 bytes),
        // so maxBytes 2 gives 2 bytes with truncated true. A POST with text/plain is refused. A
        // DELETE before any session is refused. The sdp POST gets 201 with its Location and the
        // 10-byte "v=0 answer". Only after that is the DELETE of /whip/s1 let through, returning
        // 204 and no body.
        Assert.Equal([
            "System.Exception: httpRequest: an absolute http(s) url is required",
            "200  2 true",
            "System.Exception: httpRequest: POST only carries a body of type application/sdp",
            "System.Exception: httpRequest: DELETE only targets a WHIP session created by this galtaro",
            "201 /whip/s1 10 false",
            "204  0 false",
        ], page.Lines(6));
    }

    [Fact]
    public void VerifyAsarChecksTheManifest()
    {
        // 64 random bytes stand in as the archive; only their SHA-512 matters.
        var asar = RandomNumberGenerator.GetBytes(64);
        File.WriteAllBytes(Path.Combine(appData.Path, "app.asar"), asar);
        // The escaped \\n becomes a \n escape inside the JavaScript string literal, so the
        // manifest reaches VerifyAsar with real line breaks.
        var manifest = $"version: 1.2.3\\nsha512: {Convert.ToBase64String(SHA512.HashData(asar))}\\n";
        using var page = new Page();
        page.Load($$"""
            const io = braroNoNative.io, show = r => console.log(r.accepted, r.verdict, r.version);
            (async () => {
                show(await io.VerifyAsar("~/app.asar", "{{manifest}}"));
                show(await io.VerifyAsar("~/app.asar", "version: 9\nsha512: other"));
                await io.VerifyAsar("~/app.asar").catch(e => console.log(e.message.split("\n")[0]));
            })();
            """);

        // A wrong hash gives accepted false with a verdict naming the mismatch, yet the manifest's
        // version is still reported. A missing manifest rejects with the usage text.
        Assert.Equal(["true valid 1.2.3", "false invalid:sha512-mismatch 9", "System.Exception: verifyAsar(path: string, manifestYml: string)"], page.Lines(3));
    }

    [Fact]
    public void ProxyDialogAndTrace()
    {
        using var page = new Page();
        page.Load("""
            const io = braroNoNative.io;
            io.ProxyLog("before enabling");
            io.EnableProxyLog(true);
            io.ProxyLog("traced line");
            io.ShowProxy();
            io.EnableProxyLog(false);
            """);

        Assert.Empty(Page.Args(page.Sent("ShowProxy").Message));
        // Single requires exactly one proxy trace file holding the traced line. That file lacks
        // the line logged before EnableProxyLog(true).
        var trace = Directory.GetFiles(appData.Path, "proxy_*_cef_*.log").Select(File.ReadAllText).Single(t => t.Contains("traced line"));
        Assert.DoesNotContain("before enabling", trace);
        // Proxy logging writes no trace* files into the data folder.
        Assert.Empty(Directory.GetFiles(appData.Path, "trace*"));
    }

    [Fact]
    public async Task ReloadProxyRereadsTheSavedProxy()
    {
        using var page = new Page();
        page.Load("");
        var file = Path.Combine(appData.Path, "proxy");
        // Writes mode, server, user and password through the secret store, the same way the
        // browser side would save them.
        ProxyFile.Write(file, "FixedServer", "127.0.0.1:3128", "alice", "s3cret", LocalSecretStore.Default);
        try
        {
            // ReloadProxy from the browser makes the renderer reread the file, and the password
            // comes back readable.
            Assert.True(await page.Renderer.DeliverProcessMessage(CefProcessMessage.Create("ReloadProxy")));
            Assert.Equal((ProxyMode.FixedServer, "127.0.0.1:3128", "s3cret"), (Proxy.CurrentMode, Proxy.CurrentServer, Proxy.CurrentPassword));
        }
        finally
        {
            File.Delete(file);
            // Reloading after the delete restores the proxy state the other tests expect.
            Proxy.Reload();
        }
    }
}
