/*
 * Stand-in for CEF's renderer: one renderer thread per process (CefThreadId.Renderer), a Jint
 * engine per frame. A document makes a frame: the render process handler's OnContextCreated runs
 * first, then the page's <script> blocks (inline, or src through Fetch), then each
 * <iframe name src> becomes a child frame the same way. Replacing or closing a frame releases it
 * (and its children) through OnContextReleased. Pages get console, setTimeout and
 * navigator.mediaDevices.getUserMedia (asked of the browser, no media flows). The channel's
 * renderer end drives this class over a socket; tests may drive it in-process.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace Xilium.CefGlue;

public sealed partial class CefRenderer : IDisposable
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static readonly List<CefRenderer> Live = new();
    private static Thread? _thread;
    private static int _lastBrowserId;

    private readonly CefRenderProcessHandler? _handler;
    private int _lastFrame;

    /// <summary>Script src and iframe documents, by absolute URL: the text, or null when unavailable.</summary>
    public Func<string, string?>? Fetch { get; set; }

    public event Action<CefFrame, CefProcessMessage>? ProcessMessageSent;
    public event Action<CefFrame, string>? ConsoleMessage;
    public event Action<CefFrame, string>? NavigationRequested;
    /// <summary>window.open(url, name) in a frame: the URL resolved against the frame's.</summary>
    public event Action<CefFrame, string, string>? PopupRequested;
    public event Action<CefFrame>? FrameCreated;
    /// <summary>getUserMedia in a frame: the kinds asked for ("audio", "video") and the answer (true: granted).</summary>
    public event Action<CefFrame, string[], Action<bool>>? MediaAccessRequested;
    public event Action<CefFrame>? FrameReleased;

    public CefBrowser Browser { get; }

    public CefRenderer(CefRenderProcessHandler? handler)
    {
        _handler = handler;
        Browser = new CefBrowser(Interlocked.Increment(ref _lastBrowserId));
        Browser.OnUncaught = (frame, ex) => ConsoleMessage?.Invoke(frame, "Uncaught " + ex.Message);
        lock (Live)
        {
            Live.Add(this);
            if (_thread is null)
            {
                CefRuntime.Runners[CefThreadId.Renderer] = Post;
                _thread = new Thread(Loop) { IsBackground = true, Name = "CefRenderer" };
                _thread.Start();
            }
        }
    }

    private static void Post(Action action, long delay)
    {
        if (delay <= 0) Queue.Add(action);
        else _ = Task.Delay(TimeSpan.FromMilliseconds(delay)).ContinueWith(_ => Queue.Add(action));
    }

    private static void Loop()
    {
        foreach (var action in Queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine("renderer task failed: " + ex); }
            CefRenderer[] live;
            lock (Live) live = Live.ToArray();
            foreach (var frame in live.SelectMany(r => r.Browser.Frames.Values))
            {
                if (frame.V8Context is not { } ctx || !ctx.Enter()) continue;
                try { ctx.Engine.Advanced.ProcessTasks(); }
                catch (Exception ex) { frame.Browser.ReportUncaught(frame, ex); }
                finally { ctx.Exit(); }
            }
        }
    }

    /// <summary>Runs work on the renderer thread.</summary>
    public Task<T> Run<T>(Func<T> work)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        }, 0);
        return tcs.Task;
    }

    /// <summary>Loads a document into the main frame (frameId null) or replaces the given frame.</summary>
    public Task<CefFrame> LoadDocument(string url, string html, string? frameId = null) => Run(() =>
    {
        var old = frameId is null ? Browser.GetMainFrame() : Browser.GetFrameByIdentifier(frameId)
            ?? throw new ArgumentException("No frame " + frameId);
        if (old is not null) Release(old);
        return CreateFrame(old?.Name ?? "", old?.Parent, url, html);
    });

    /// <summary>Hands a browser message to the render process handler for the frame (null: main).</summary>
    public Task<bool> DeliverProcessMessage(CefProcessMessage message, string? frameId = null) => Run(() =>
    {
        var frame = frameId is null ? Browser.GetMainFrame() : Browser.GetFrameByIdentifier(frameId);
        return frame is not null && _handler is not null
            && _handler.ProcessMessageReceived(Browser, frame, CefProcessId.Browser, message);
    });

    /// <summary>Evaluates script in the frame (null: main); the result as JSON text.</summary>
    public Task<string?> Evaluate(string script, string? frameId = null) => Run(() =>
    {
        var frame = (frameId is null ? Browser.GetMainFrame() : Browser.GetFrameByIdentifier(frameId))
            ?? throw new InvalidOperationException("No frame " + frameId);
        var ctx = frame.V8Context!;
        ctx.Enter();
        try
        {
            var result = ctx.Engine.Evaluate(script);
            var json = new JsonSerializer(ctx.Engine).Serialize(result);
            return json.IsString() ? json.AsString() : null;
        }
        catch (JavaScriptException ex)
        {
            throw new InvalidOperationException(ex.Message);
        }
        finally
        {
            ctx.Exit();
        }
    });

    private CefFrame CreateFrame(string name, CefFrame? parent, string url, string html)
    {
        var frame = new CefFrame(Browser, $"{Browser.Identifier}-{++_lastFrame}", name, parent, url)
        {
            Sender = (f, target, message) =>
            {
                if (target == CefProcessId.Browser) ProcessMessageSent?.Invoke(f, message);
            },
            Navigator = (f, target) => NavigationRequested?.Invoke(f, target),
        };
        var engine = new Engine();
        var ctx = new CefV8Context(engine, frame);
        frame.V8Context = ctx;
        Browser.AddFrame(frame);
        FrameCreated?.Invoke(frame);

        ctx.Enter();
        try
        {
            InstallConsole(frame, engine);
            try { _handler?.ContextCreated(Browser, frame, ctx); }
            catch (Exception ex) { Console.Error.WriteLine("OnContextCreated failed: " + ex); }

            foreach (Match script in ScriptTag().Matches(html))
            {
                var src = Attribute(script.Groups[1].Value, "src");
                var code = src is null ? script.Groups[2].Value : Fetch?.Invoke(Resolve(url, src));
                if (code is null)
                {
                    ConsoleMessage?.Invoke(frame, "Failed to load script " + src);
                    continue;
                }
                try { engine.Execute(code); }
                catch (Exception ex) { ConsoleMessage?.Invoke(frame, "Uncaught " + ex.Message); }
            }
        }
        finally
        {
            ctx.Exit();
        }

        foreach (Match iframe in IframeTag().Matches(html))
        {
            var src = Attribute(iframe.Groups[1].Value, "src");
            var childUrl = src is null ? "about:blank" : Resolve(url, src);
            var childHtml = src is null ? "" : Fetch?.Invoke(childUrl) ?? "";
            CreateFrame(Attribute(iframe.Groups[1].Value, "name") ?? "", frame, childUrl, childHtml);
        }
        return frame;
    }

    private void Release(CefFrame frame)
    {
        foreach (var child in Browser.Frames.Values.Where(f => f.Parent == frame).ToArray())
            Release(child);
        var ctx = frame.V8Context!;
        ctx.Enter();
        try { _handler?.ContextReleased(Browser, frame, ctx); }
        catch (Exception ex) { Console.Error.WriteLine("OnContextReleased failed: " + ex); }
        finally { ctx.Exit(); }
        ctx.IsValid = false;
        Browser.RemoveFrame(frame);
        FrameReleased?.Invoke(frame);
    }

    private void InstallConsole(CefFrame frame, Engine engine)
    {
        var console = new JsObject(engine);
        foreach (var level in new[] { "log", "info", "warn", "error", "debug" })
        {
            console.Set(level, new ClrFunction(engine, level, (_, args) =>
            {
                ConsoleMessage?.Invoke(frame, string.Join(" ", args.Select(a => a.IsString() || !a.IsObject()
                    ? TypeConverter.ToString(a)
                    : TypeConverter.ToString(new JsonSerializer(engine).Serialize(a)))));
                return JsValue.Undefined;
            }));
        }
        engine.SetValue("console", console);

        // setTimeout(callback, ms): the callback runs later on the renderer thread, unless the
        // frame is gone by then.
        engine.SetValue("setTimeout", new ClrFunction(engine, "setTimeout", (_, args) =>
        {
            var callback = args.Length > 0 ? args[0] : JsValue.Undefined;
            Post(() =>
            {
                if (frame.V8Context is not { } ctx || !ctx.Enter()) return;
                try { engine.Invoke(callback); }
                catch (Exception ex) { ConsoleMessage?.Invoke(frame, "Uncaught " + ex.Message); }
                finally { ctx.Exit(); }
            }, args.Length > 1 ? (long)TypeConverter.ToNumber(args[1]) : 0);
            return JsValue.Undefined;
        }));
        // window.open asks the browser for a popup; no window is opened here, so it returns null.
        engine.SetValue("window", engine.Global);
        engine.SetValue("open", new ClrFunction(engine, "open", (_, args) =>
        {
            string Arg(int i) => args.Length > i && !args[i].IsUndefined() ? TypeConverter.ToString(args[i]) : "";
            PopupRequested?.Invoke(frame, Resolve(frame.Url, Arg(0)), Arg(1));
            return JsValue.Null;
        }));
        // getUserMedia asks the browser for the kinds its constraints name: granted, it resolves with a
        // stream of one track per kind (no media flows); else it rejects with NotAllowedError.
        var mediaDevices = new JsObject(engine);
        mediaDevices.Set("getUserMedia", new ClrFunction(engine, "getUserMedia", (_, args) =>
        {
            var constraints = args.Length > 0 && args[0].IsObject() ? args[0].AsObject() : null;
            var kinds = new[] { "audio", "video" }.Where(k => constraints is not null && TypeConverter.ToBoolean(constraints.Get(k))).ToArray();
            var promise = engine.Advanced.RegisterPromise();
            MediaAccessRequested?.Invoke(frame, kinds, granted => Post(() =>
            {
                if (frame.V8Context is not { } ctx || !ctx.Enter()) return;
                try
                {
                    if (granted)
                    {
                        var stream = new JsObject(engine);
                        stream.Set("getTracks", new ClrFunction(engine, "getTracks", (_, _) => new JsArray(engine,
                            kinds.Select(k => { var track = new JsObject(engine); track.Set("kind", k); return (JsValue)track; }).ToArray())));
                        promise.Resolve(stream);
                        return;
                    }
                    var error = engine.Construct("Error", new JsString("Permission denied"));
                    error.Set("name", "NotAllowedError");
                    promise.Reject(error);
                }
                finally { ctx.Exit(); }
            }, 0));
            return promise.Promise;
        }));
        var navigator = new JsObject(engine);
        navigator.Set("mediaDevices", mediaDevices);
        engine.SetValue("navigator", navigator);
    }

    private static string Resolve(string baseUrl, string src)
        => Uri.TryCreate(baseUrl, UriKind.Absolute, out var b) && Uri.TryCreate(b, src, out var u) ? u.ToString() : src;

    private static string? Attribute(string attributes, string name)
    {
        var m = Regex.Match(attributes, $@"\b{name}\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
    }

    [GeneratedRegex(@"<script\b([^>]*)>(.*?)</script\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ScriptTag();

    [GeneratedRegex(@"<iframe\b([^>]*)>", RegexOptions.IgnoreCase)]
    private static partial Regex IframeTag();

    /// <summary>Releases every frame; the renderer thread stays for other renderers.</summary>
    public void Dispose()
    {
        try
        {
            Run(() =>
            {
                foreach (var frame in Browser.Frames.Values.Where(f => f.IsMain).ToArray()) Release(frame);
                return true;
            }).Wait(TimeSpan.FromSeconds(5));
        }
        finally
        {
            lock (Live) Live.Remove(this);
        }
    }
}
