using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Xilium.CefGlue;
using Xilium.CefGlue.BrowserProcess;
using Xilium.CefGlue.BrowserProcess.Handlers;

namespace BraroNo.Tests.Renderer;

/// <summary>The renderer's start code, run once for every renderer test: a data folder and a start URL.</summary>
public sealed class AppData
{
    public const string StartUrl = "https://start.test/";
    public string Path { get; } = Directory.CreateTempSubdirectory("renderer-appdata").FullName;

    public AppData()
    {
        // This process is the renderer helper here, whose command line carries the device ids the
        // README's start passes on (MachineBridge reads them from the command line).
        typeof(Environment).GetField("s_commandLineArgs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .SetValue(null, (string[])[.. Environment.GetCommandLineArgs(), "--lv-deviceid=kiosk-1", "--lv-deviceid2=kiosk-2"]);
        // Without --type this is the browser process: the start code runs and returns -1.
        Assert.Equal(-1, SubprocessEntry.Run(["--appdata-path=" + Path, "--starturl=" + StartUrl]));
    }
}

[CollectionDefinition("Renderer")]
public class RendererCollection : ICollectionFixture<AppData> { }

/// <summary>A page in the in-process renderer with the real render process handler.</summary>
public sealed class Page : IDisposable
{
    private readonly BlockingCollection<string> lines = new();
    private readonly BlockingCollection<(CefFrame Frame, CefProcessMessage Message)> sent = new();

    public CefRenderer Renderer { get; } = new(new RenderProcessHandler());
    public Dictionary<string, string> Documents { get; } = new();
    public List<string> Navigations { get; } = new();

    public Page()
    {
        Renderer.ConsoleMessage += (_, text) => lines.Add(text);
        Renderer.ProcessMessageSent += (frame, message) => sent.Add((frame, message));
        Renderer.NavigationRequested += (_, url) => Navigations.Add(url);
        Renderer.Fetch = url => Documents.GetValueOrDefault(url);
    }

    public CefFrame Load(string script, string body = "")
        => Renderer.LoadDocument(AppData.StartUrl, $"<script>{script}</script>{body}").Result;

    public string Line() => lines.TryTake(out var line, 15000) ? line : throw new TimeoutException("no console line");

    public string[] Lines(int count) => Enumerable.Range(0, count).Select(_ => Line()).ToArray();

    /// <summary>The next message sent to the browser with this name, with its frame.</summary>
    public (CefFrame Frame, CefProcessMessage Message) Sent(string name)
    {
        while (sent.TryTake(out var item, 15000))
            if (item.Message.Name == name) return item;
        throw new TimeoutException("no message " + name);
    }

    public static object?[] Args(CefProcessMessage message)
        => Enumerable.Range(0, message.Arguments.Count).Select(i => message.Arguments.GetValue(i) is var v && v.GetString() is { } s ? s : (object?)message.Arguments.GetInt(i)).ToArray();

    public void Dispose() => Renderer.Dispose();
}

/// <summary>A small HTTP server on 127.0.0.1 answering each path with the given handler.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener listener = new();

    public string Url { get; }

    public LocalServer(Func<HttpListenerRequest, (int Status, string Type, byte[] Body, string? Location)> handle)
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var (status, type, body, location) = handle(context.Request);
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                if (location != null) context.Response.Headers["Location"] = location;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

    public void Dispose() => listener.Close();
}
