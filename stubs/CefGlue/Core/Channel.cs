/*
 * Stand-in for CEF's browser <-> renderer IPC: a loopback TCP socket (127.0.0.1, port given to
 * the helper as --cef-channel=<port>). Each frame on the wire is a 4-byte big-endian length, then
 * a UTF-8 JSON object with a "kind":
 *   browser -> renderer
 *     load        {frame?, url, html}          document for a frame (no frame: the main frame)
 *     msg         {frame?, name, args}         process message (no frame: the main frame)
 *     eval        {id, frame?, script}         evaluate script; answered by evalResult
 *     fetchResult {id, text?}                  answer to fetch (text null: not available)
 *     mediaResult {id, granted}                answer to media
 *     close       {}                           the renderer ends
 *   renderer -> browser
 *     msg          {frame, name, args}         process message sent from a frame
 *     evalResult   {id, ok, result?, error?}   result as JSON text
 *     console      {frame, text}               console.log and uncaught errors
 *     fetch        {id, url}                   a script src or iframe document is needed
 *     media        {id, frame, kinds}          getUserMedia asks for kinds ["audio", "video"]
 *     navigate     {frame, url}                frame.LoadUrl
 *     popup        {frame, url, name}          window.open
 *     frameCreated {frame, name, parent?, url} / frameReleased {frame}
 * Message args are [type, value] pairs: ["s", text], ["i", int], ["b", bool], ["d", double], ["n", null].
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

namespace Xilium.CefGlue;

internal static class CefChannel
{
    public const string Switch = "--cef-channel";

    public static void Write(Stream stream, JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        var frame = new byte[4 + bytes.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, bytes.Length);
        bytes.CopyTo(frame, 4);
        lock (stream) { stream.Write(frame); stream.Flush(); }
    }

    public static JsonObject? Read(Stream stream)
    {
        var head = new byte[4];
        try
        {
            stream.ReadExactly(head);
            var body = new byte[BinaryPrimitives.ReadInt32BigEndian(head)];
            stream.ReadExactly(body);
            return JsonNode.Parse(body) as JsonObject;
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
        {
            return null;
        }
    }

    public static JsonArray Encode(CefListValue list) => new(list.Items.Select(item => (JsonNode)(item switch
    {
        string s => new JsonArray("s", s),
        int i => new JsonArray("i", i),
        bool b => new JsonArray("b", b),
        double d => new JsonArray("d", d),
        _ => new JsonArray("n", null),
    })).ToArray());

    public static CefProcessMessage Decode(string name, JsonArray? args)
    {
        var message = CefProcessMessage.Create(name);
        foreach (var arg in args ?? [])
        {
            var v = arg![1];
            message.Arguments.Items.Add((string)arg[0]! switch
            {
                "s" => (string?)v,
                "i" => (int)v!,
                "b" => (bool)v!,
                "d" => (double)v!,
                _ => null,
            });
        }
        return message;
    }
}

/// <summary>The renderer end: CefRuntime.ExecuteProcess runs it in the helper process.</summary>
internal static class CefRendererClient
{
    public static int Run(int port, CefRenderProcessHandler? handler)
    {
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var stream = client.GetStream();
        var fetches = new ConcurrentDictionary<int, TaskCompletionSource<string?>>();
        var lastFetch = 0;
        var mediaRequests = new ConcurrentDictionary<int, Action<bool>>();
        var lastMedia = 0;
        void Send(JsonObject o) => CefChannel.Write(stream, o);

        using var renderer = new CefRenderer(handler);
        renderer.ProcessMessageSent += (f, m) => Send(new() { ["kind"] = "msg", ["frame"] = f.Identifier, ["name"] = m.Name, ["args"] = CefChannel.Encode(m.Arguments) });
        renderer.ConsoleMessage += (f, text) => Send(new() { ["kind"] = "console", ["frame"] = f.Identifier, ["text"] = text });
        renderer.NavigationRequested += (f, url) => Send(new() { ["kind"] = "navigate", ["frame"] = f.Identifier, ["url"] = url });
        renderer.PopupRequested += (f, url, name) => Send(new() { ["kind"] = "popup", ["frame"] = f.Identifier, ["url"] = url, ["name"] = name });
        renderer.FrameCreated += f => Send(new() { ["kind"] = "frameCreated", ["frame"] = f.Identifier, ["name"] = f.Name, ["parent"] = f.Parent?.Identifier, ["url"] = f.Url });
        renderer.FrameReleased += f => Send(new() { ["kind"] = "frameReleased", ["frame"] = f.Identifier });
        renderer.MediaAccessRequested += (f, kinds, answer) =>
        {
            var id = Interlocked.Increment(ref lastMedia);
            mediaRequests[id] = answer;
            Send(new() { ["kind"] = "media", ["id"] = id, ["frame"] = f.Identifier, ["kinds"] = new JsonArray(kinds.Select(k => (JsonNode)k).ToArray()) });
        };
        renderer.Fetch = url =>
        {
            var id = Interlocked.Increment(ref lastFetch);
            var tcs = fetches[id] = new TaskCompletionSource<string?>();
            Send(new() { ["kind"] = "fetch", ["id"] = id, ["url"] = url });
            return tcs.Task.Wait(TimeSpan.FromSeconds(30)) ? tcs.Task.Result : null;
        };

        while (CefChannel.Read(stream) is { } m)
        {
            var frame = (string?)m["frame"];
            switch ((string?)m["kind"])
            {
                case "load":
                    renderer.LoadDocument((string)m["url"]!, (string?)m["html"] ?? "", frame);
                    break;
                case "msg":
                    renderer.DeliverProcessMessage(CefChannel.Decode((string)m["name"]!, m["args"] as JsonArray), frame);
                    break;
                case "eval":
                    var id = (int)m["id"]!;
                    renderer.Evaluate((string)m["script"]!, frame).ContinueWith(t => Send(t.IsCompletedSuccessfully
                        ? new() { ["kind"] = "evalResult", ["id"] = id, ["ok"] = true, ["result"] = t.Result }
                        : new() { ["kind"] = "evalResult", ["id"] = id, ["ok"] = false, ["error"] = t.Exception!.InnerException!.Message }));
                    break;
                case "fetchResult":
                    if (fetches.TryRemove((int)m["id"]!, out var pending)) pending.SetResult((string?)m["text"]);
                    break;
                case "mediaResult":
                    if (mediaRequests.TryRemove((int)m["id"]!, out var answer)) answer((bool)m["granted"]!);
                    break;
                case "close":
                    return 0;
            }
        }
        return 0;
    }
}

/// <summary>What the browser end knows of a renderer frame.</summary>
public sealed record CefRenderFrameInfo(string Identifier, string Name, string? ParentIdentifier, string Url);

/// <summary>
/// The browser end: starts the helper process (this program, --type=renderer), accepts its
/// connection, and sends it documents, messages and scripts to evaluate. Events are raised on
/// the channel's reader thread.
/// </summary>
public sealed partial class CefRenderHost : IDisposable
{
    internal static readonly List<CefRenderHost> Started = new();

    private readonly TcpListener _listener;
    private readonly BlockingCollection<JsonObject> _outbound = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<string?>> _evals = new();
    private readonly TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Process? _process;
    private TcpClient? _client;
    private int _lastEval;

    public event Action<string, CefProcessMessage>? ProcessMessageReceived;
    public event Action<string, string>? NavigationRequested;
    /// <summary>window.open in a frame: frame, URL, target name.</summary>
    public event Action<string, string, string>? PopupRequested;
    public event Action<CefRenderFrameInfo>? FrameCreated;
    public event Action<string>? FrameReleased;
    /// <summary>getUserMedia in a frame: frame, kinds asked for, and the answer to send (true: granted).</summary>
    public event Action<string, string[], Action<bool>>? MediaAccessRequested;
    /// <summary>The helper ended; its exit code.</summary>
    public event Action<int>? Terminated;

    /// <summary>Loads what the renderer fetches (script src, iframe documents): text or null (no loader: null).</summary>
    public Func<string, Task<string?>>? Loader { get; set; }

    public Task Connected => _connected.Task;

    private CefRenderHost()
    {
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
    }

    /// <summary>
    /// Starts the helper with --type=renderer, the given switches and --cef-channel. The helper is
    /// this program unless fileName (and its leading arguments) name another.
    /// </summary>
    public static CefRenderHost Start(IEnumerable<string> switches, string? fileName = null, IEnumerable<string>? leadingArgs = null)
    {
        var host = new CefRenderHost();
        var psi = new ProcessStartInfo(fileName ?? Environment.ProcessPath!) { UseShellExecute = false };
        if (fileName is null && Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
            psi.ArgumentList.Add(Assembly.GetEntryAssembly()!.Location);
        foreach (var a in leadingArgs ?? []) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("--type=renderer");
        foreach (var a in switches) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add($"{CefChannel.Switch}={((IPEndPoint)host._listener.LocalEndpoint).Port}");

        var process = host._process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        process.Exited += (_, _) => host.Terminated?.Invoke(process.ExitCode);
        process.Start();
        lock (Started) Started.Add(host);
        new Thread(host.Serve) { IsBackground = true, Name = "CefRenderHost" }.Start();
        return host;
    }

    private void Serve()
    {
        try
        {
            _client = _listener.AcceptTcpClient();
        }
        catch (SocketException)
        {
            return;
        }
        finally
        {
            _listener.Stop();
        }
        var stream = _client.GetStream();
        new Thread(() =>
        {
            try
            {
                foreach (var o in _outbound.GetConsumingEnumerable()) CefChannel.Write(stream, o);
            }
            // A stream that Dispose closes during a write says so in any of these three ways.
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
        }) { IsBackground = true, Name = "CefRenderHost writer" }.Start();
        _connected.TrySetResult();

        while (CefChannel.Read(stream) is { } m)
        {
            var frame = (string?)m["frame"] ?? "";
            switch ((string?)m["kind"])
            {
                case "msg":
                    ProcessMessageReceived?.Invoke(frame, CefChannel.Decode((string)m["name"]!, m["args"] as JsonArray));
                    break;
                case "console":
                    Console.WriteLine($"[renderer] {(string?)m["text"]}");
                    break;
                case "navigate":
                    NavigationRequested?.Invoke(frame, (string?)m["url"] ?? "");
                    break;
                case "popup":
                    PopupRequested?.Invoke(frame, (string?)m["url"] ?? "", (string?)m["name"] ?? "");
                    break;
                case "frameCreated":
                    FrameCreated?.Invoke(new CefRenderFrameInfo(frame, (string?)m["name"] ?? "", (string?)m["parent"], (string?)m["url"] ?? ""));
                    break;
                case "frameReleased":
                    FrameReleased?.Invoke(frame);
                    break;
                case "fetch":
                    var id = (int)m["id"]!;
                    var url = (string)m["url"]!;
                    _ = Task.Run(async () =>
                    {
                        string? text = null;
                        try { if (Loader is { } load) text = await load(url); } catch { }
                        Send(new() { ["kind"] = "fetchResult", ["id"] = id, ["text"] = text });
                    });
                    break;
                case "media":
                    var mediaId = (int)m["id"]!;
                    MediaAccessRequested?.Invoke(frame, m["kinds"]!.AsArray().Select(k => (string)k!).ToArray(),
                        granted => Send(new() { ["kind"] = "mediaResult", ["id"] = mediaId, ["granted"] = granted }));
                    break;
                case "evalResult":
                    if (_evals.TryRemove((int)m["id"]!, out var pending))
                    {
                        if ((bool?)m["ok"] == true) pending.SetResult((string?)m["result"]);
                        else pending.SetException(new InvalidOperationException((string?)m["error"]));
                    }
                    break;
            }
        }
        foreach (var pending in _evals.Values) pending.TrySetException(new IOException("renderer gone"));
    }

    private void Send(JsonObject message)
    {
        if (!_outbound.IsAddingCompleted) _outbound.Add(message);
    }

    /// <summary>Sends a document to the main frame (frameId null) or to a frame to replace.</summary>
    public void LoadDocument(string url, string html, string? frameId = null)
        => Send(new() { ["kind"] = "load", ["frame"] = frameId, ["url"] = url, ["html"] = html });

    /// <summary>Sends a process message to the frame (null: the main frame).</summary>
    public void SendProcessMessage(string? frameId, CefProcessMessage message)
        => Send(new() { ["kind"] = "msg", ["frame"] = frameId, ["name"] = message.Name, ["args"] = CefChannel.Encode(message.Arguments) });

    /// <summary>Evaluates script in the frame (null: the main frame): the result as JSON text.</summary>
    public Task<string?> EvaluateJavaScript(string script, string? frameId = null)
    {
        var id = Interlocked.Increment(ref _lastEval);
        var tcs = _evals[id] = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Send(new() { ["kind"] = "eval", ["id"] = id, ["frame"] = frameId, ["script"] = script });
        return tcs.Task;
    }

    /// <summary>Asks the helper to end, then kills it if it has not after 2 s.</summary>
    public void Dispose()
    {
        lock (Started) Started.Remove(this);
        Send(new() { ["kind"] = "close" });
        _outbound.CompleteAdding();
        try { _listener.Stop(); } catch { }
        if (_process is { } p && !p.WaitForExit(2000))
            try { p.Kill(); } catch { }
        _client?.Dispose();
    }
}
