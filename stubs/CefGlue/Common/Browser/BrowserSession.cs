// Stand-in for CefGlue Common's browser adapter and CEF's browser process: one browser, its frames,
// navigation through the request handlers, and the renderer helper that runs the pages' scripts.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xilium.CefGlue.Common;
using Xilium.CefGlue.Common.Events;
using Xilium.CefGlue.Common.Handlers;

namespace Xilium.CefGlue;

internal sealed class BrowserSession : IDisposable
{
    private const string MainSlot = "main";
    private static int _nextBrowserId;
    private readonly IBrowserOwner _owner;
    // Navigation serial per frame slot: a newer navigation makes an older one's result stale.
    private readonly ConcurrentDictionary<string, int> _navigations = new();
    // Documents sent to the renderer, in order, until it makes their frame; then by frame.
    private readonly ConcurrentQueue<Document> _documents = new();
    private readonly ConcurrentDictionary<string, Document> _documentOf = new();
    private readonly object _sendLock = new();
    private CefRenderHost? _renderer;
    private CefFrame? _loadingFrame;
    private bool _disposed;

    public BrowserSession(IBrowserOwner owner)
    {
        _owner = owner;
        Browser = new CefBrowser(Interlocked.Increment(ref _nextBrowserId));
    }

    public CefBrowser Browser { get; }
    public bool IsStarted { get; private set; }
    public string Address { get; private set; } = "";

    // Starts the renderer helper and the main frame, then loads the given address, if any.
    public void Start(string address)
    {
        if (IsStarted || _disposed) return;
        IsStarted = true;
        EnsureRenderer();
        CefUiThread.Post(_owner.OnBrowserInitialized);
        if (!String.IsNullOrEmpty(address)) Navigate(Browser.GetMainFrame()!, address);
    }

    public void Navigate(CefFrame frame, string url)
    {
        if (_disposed) return;
        var slot = frame.IsMain ? MainSlot : frame.Identifier;
        var serial = _navigations.AddOrUpdate(slot, 1, (_, n) => n + 1);
        if (frame.IsMain) Address = url;
        Task.Run(() => Load(frame, url, slot, serial));
    }

    // The browser's copy of a renderer frame; before the first document, a main frame of its own.
    private CefFrame AddFrame(string identifier, string name, CefFrame? parent, string url)
    {
        var frame = new CefFrame(Browser, identifier, name, parent, url)
        {
            Sender = (f, _, message) => _renderer?.SendProcessMessage(f.Identifier, message),
            Navigator = (f, target) => Navigate(f, target),
        };
        Browser.AddFrame(frame);
        return frame;
    }

    private async Task Load(CefFrame frame, string url, string slot, int serial)
    {
        bool Current() => !_disposed && _navigations.TryGetValue(slot, out var n) && n == serial;

        CefUiThread.Post(() => _owner.OnLoadStart(new LoadStartEventArgs(frame)));
        LoadResult result;
        try
        {
            result = ResourceLoader.Load(_owner.RequestHandler, Browser, frame, url, true, frame.Parent?.Url);
        }
        catch (Exception e) when (e is UriFormatException or ArgumentException)
        {
            result = new LoadResult { Error = CefErrorCode.InvalidUrl };
        }
        if (!Current()) return;
        if (!result.Failed && !frame.IsMain && ForbidsFraming(result.Response, url, frame.Parent!.Url)
            && _owner.RequestHandler?.CallOnBypassFrameAncestorsCheck(Browser, frame, url) != true)
        {
            result.Error = CefErrorCode.BlockedByResponse;
        }
        if (result.Failed)
        {
            CefUiThread.Post(() => _owner.OnLoadError(new LoadErrorEventArgs(frame, result.Error, url)));
            return;
        }

        // The renderer makes the document's iframes empty; each is then navigated here, through the
        // handlers, as CEF navigates sub-frames.
        var document = new Document();
        var html = IframeTag.Replace(result.Text(), tag =>
        {
            var src = Attribute(tag.Value, "src");
            document.Children.Enqueue(String.IsNullOrEmpty(src) ? "" : new Uri(new Uri(url), src).ToString());
            return SrcAttribute.Replace(tag.Value, "");
        });
        var renderer = EnsureRenderer();
        lock (_sendLock)
        {
            _documents.Enqueue(document);
            renderer.LoadDocument(url, html, frame.IsMain ? null : frame.Identifier);
        }
        // The renderer works in order: once this answers, the document and its scripts have run.
        try { await renderer.EvaluateJavaScript("0"); } catch (Exception) { }
        var loaded = document.Frame.Task.IsCompletedSuccessfully ? document.Frame.Task.Result : frame;
        if (frame.IsMain) CefUiThread.Post(() => _owner.OnTitleChanged(TitleOf(html, url)));
        CefUiThread.Post(() => _owner.OnLoadEnd(new LoadEndEventArgs(loaded)));
    }

    private sealed class Document
    {
        public readonly ConcurrentQueue<string> Children = new();
        public readonly TaskCompletionSource<CefFrame> Frame = new();
    }

    // Runs on the channel's thread, in the renderer's order: a document's frame, then its iframes.
    private void OnFrameCreated(CefRenderFrameInfo info)
    {
        var parent = info.ParentIdentifier is null ? null : Browser.GetFrameByIdentifier(info.ParentIdentifier);
        if (parent is null)
        {
            foreach (var old in Browser.GetFrameIdentifiers().Select(Browser.GetFrameByIdentifier))
            {
                if (old is { IsMain: true }) Browser.RemoveFrame(old);
            }
        }
        var frame = AddFrame(info.Identifier, info.Name, parent, info.Url);
        if (parent != null && _documentOf.TryGetValue(parent.Identifier, out var parentDocument)
            && parentDocument.Children.TryDequeue(out var src))
        {
            if (src.Length > 0) Navigate(frame, src);
        }
        else if (_documents.TryDequeue(out var document))
        {
            _documentOf[frame.Identifier] = document;
            _loadingFrame = frame;
            document.Frame.TrySetResult(frame);
        }
    }

    private void OnFrameReleased(string identifier)
    {
        _documentOf.TryRemove(identifier, out _);
        if (Browser.GetFrameByIdentifier(identifier) is { } frame) Browser.RemoveFrame(frame);
    }

    // Scripts a document loads (src) come through the same handlers, for the frame being made.
    private Task<string?> LoadScript(string url) => Task.Run(() =>
    {
        var result = ResourceLoader.Load(_owner.RequestHandler, Browser, _loadingFrame ?? Browser.GetMainFrame()!, url,
            false, _loadingFrame?.Url);
        return result.Failed || result.Response.Status >= 400 ? null : result.Text();
    });

    private static readonly Regex IframeTag = new(@"<iframe\b[^>]*>", RegexOptions.IgnoreCase);
    private static readonly Regex SrcAttribute = new(@"\s+src\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase);

    private static string? Attribute(string tag, string name)
    {
        var match = Regex.Match(tag, @"\s" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Success ? match.Groups[1].Value
            : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value) : null;
    }

    // A page without <title> is titled with its URL, as Chromium does.
    private static string TitleOf(string html, string url)
    {
        var match = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var title = match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : "";
        return title.Length > 0 ? title : url;
    }

    // X-Frame-Options and CSP frame-ancestors, checked against the embedding frame's origin.
    private static bool ForbidsFraming(CefResponse response, string url, string parentUrl)
    {
        var parentOrigin = OriginOf(parentUrl);
        var csp = response.GetHeaderByName("Content-Security-Policy") ?? "";
        var directive = csp.Split(';').Select(d => d.Trim())
            .FirstOrDefault(d => d.StartsWith("frame-ancestors", StringComparison.OrdinalIgnoreCase));
        if (directive != null)
        {
            var sources = directive.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToList();
            return !sources.Any(s => s == "*" || s == "'self'" && OriginOf(url) == parentOrigin
                || s.TrimEnd('/').Equals(parentOrigin, StringComparison.OrdinalIgnoreCase)
                || s.EndsWith(':') && parentUrl.StartsWith(s, StringComparison.OrdinalIgnoreCase));
        }
        var options = response.GetHeaderByName("X-Frame-Options")?.Trim().ToUpperInvariant();
        return options == "DENY" || options == "SAMEORIGIN" && OriginOf(url) != parentOrigin;
    }

    private static string OriginOf(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant() : "";

    public void SendProcessMessage(CefFrame? frame, CefProcessMessage message)
        => frame?.SendProcessMessage(CefProcessId.Renderer, message);

    // Evaluates a function body in the frame; the task ends with its return value.
    public async Task<T> EvaluateJavaScript<T>(string code, CefFrame frame, TimeSpan? timeout)
    {
        var evaluation = EnsureRenderer().EvaluateJavaScript("(function(){\n" + code + "\n})()", frame.Identifier);
        if (timeout is { } limit && await Task.WhenAny(evaluation, Task.Delay(limit)) != evaluation)
        {
            throw new TaskCanceledException("JavaScript evaluation timed out");
        }
        var json = await evaluation;
        return json is null ? default! : JsonSerializer.Deserialize<T>(json)!;
    }

    private CefRenderHost EnsureRenderer()
    {
        lock (_sendLock)
        {
            if (_renderer != null) return _renderer;
            foreach (var frame in Browser.GetFrameIdentifiers().Select(Browser.GetFrameByIdentifier))
            {
                if (frame != null) Browser.RemoveFrame(frame);
            }
            _documents.Clear();
            _documentOf.Clear();
            AddFrame("0", "", null, "");

            // The helper is this program.
            var renderer = CefRenderHost.Start(CefRuntimeLoader.RendererSwitches());
            renderer.Loader = LoadScript;
            renderer.FrameCreated += OnFrameCreated;
            renderer.FrameReleased += OnFrameReleased;
            renderer.ProcessMessageReceived += (id, message) =>
            {
                if (Browser.GetFrameByIdentifier(id) is { } frame) CefUiThread.Post(() => _owner.OnProcessMessage(frame, message));
            };
            renderer.NavigationRequested += (id, url) =>
            {
                if (Browser.GetFrameByIdentifier(id) is { } frame
                    && Uri.TryCreate(Uri.TryCreate(frame.Url, UriKind.Absolute, out var b) ? b : null, url, out var target))
                {
                    Navigate(frame, target.ToString());
                }
            };
            // The LifeSpanHandler may refuse a popup; one it lets through has no window to open here.
            renderer.PopupRequested += (id, url, name) =>
            {
                if (Browser.GetFrameByIdentifier(id) is { } frame)
                    CefUiThread.Post(() => Console.WriteLine("[cef] popup " + url
                        + (_owner.OnBeforePopup(frame, url, name) ? " refused" : " allowed (no window opens in this stand-in)")));
            };
            // getUserMedia goes to the PermissionHandler; without one, or when it declines, CEF's default denies.
            renderer.MediaAccessRequested += (id, kinds, answer) => CefUiThread.Post(() =>
            {
                var asked = kinds.Aggregate(default(CefMediaAccessPermissionTypes), (all, kind) => all | (kind == "audio"
                    ? CefMediaAccessPermissionTypes.DeviceAudioCapture : CefMediaAccessPermissionTypes.DeviceVideoCapture));
                var callback = new CefMediaAccessCallback(allowed => answer(asked != default && allowed == asked));
                if (Browser.GetFrameByIdentifier(id) is not { } frame
                    || _owner.PermissionHandler?.CallOnRequestMediaAccessPermission(Browser, frame, OriginOf(frame.Url), asked, callback) != true)
                    callback.Continue(default);
            });
            renderer.Terminated += code => OnTerminated(renderer, code);
            return _renderer = renderer;
        }
    }

    // A helper that ends while its browser lives is reported as CEF does (a normal exit is not);
    // the next navigation starts a new one.
    private void OnTerminated(CefRenderHost renderer, int exitCode)
    {
        lock (_sendLock)
        {
            if (_renderer != renderer) return;
            _renderer = null;
        }
        if (_disposed || exitCode == 0) return;
        // As Chromium maps an end by signal (exit code 128 + signal): ABRT, BUS, FPE, ILL, SEGV, TRAP
        // and SYS (a sandboxed renderer's bad system call) are crashes; INT, KILL and TERM kills.
        var status = exitCode switch
        {
            134 or 135 or 136 or 132 or 139 or 133 or 159 => CefTerminationStatus.ProcessCrashed,
            130 or 137 or 143 => CefTerminationStatus.ProcessWasKilled,
            _ => CefTerminationStatus.AbnormalTermination,
        };
        CefUiThread.Post(() => _owner.RequestHandler?.CallOnRenderProcessTerminated(Browser, status, exitCode,
            "renderer exited with code " + exitCode));
    }

    public void Dispose()
    {
        _disposed = true;
        _renderer?.Dispose();
    }
}

// What the browser side asks of its control (events run on the CEF UI thread).
internal interface IBrowserOwner
{
    RequestHandler RequestHandler { get; }
    PermissionHandler PermissionHandler { get; }
    void OnBrowserInitialized();
    void OnLoadStart(LoadStartEventArgs e);
    void OnLoadEnd(LoadEndEventArgs e);
    void OnLoadError(LoadErrorEventArgs e);
    void OnTitleChanged(string title);
    void OnProcessMessage(CefFrame frame, CefProcessMessage message);
    // True refuses the popup.
    bool OnBeforePopup(CefFrame frame, string url, string name);
}
