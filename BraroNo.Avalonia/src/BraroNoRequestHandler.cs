/*
 * Picks a resource handler for each browser request by host. The app host goes to the asar
 * handler, hosts under the local suffix go to the local resource handler, and everything else goes
 * to a default handler that can override the user agent and watches load results. The class also
 * keeps per-app authorizations registered by RegisterAppAuthorizations and binds frames to app ids
 * when OnAppFrameReady reports them. It then resolves a frame to its app to answer frame-ancestor,
 * CORS, user-agent and nesting checks. An app gains nothing until it is registered, since every
 * check looks up its id in the authorization map. Proxy authentication and renderer crashes are
 * handed to callbacks supplied at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Asar;
using Xilium.CefGlue.Common.Browser;
using Xilium.CefGlue.Common.Handlers;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Avalonia;

public class BraroNoRequestHandler : RequestHandler
{
    private readonly AsarResourceRequestHandler _asarResourceHandler;
    private readonly LocalResourceRequestHandler _localResourceHandler;
    private readonly DefaultResourceRequestHandler _defaultResourceRequestHandler;

    // Authorizations an app may declare.
    private const string EmbedThirdPartySitesAuthorization = "stripHeaderFrameAncestors";
    private const string CrossOriginRequestsAuthorization = "crossOriginRequests";
    private readonly string _startUrl;
    private readonly Action _onRenderProcessCrashed;
    private readonly Action<CefAuthCallback, string, int, string> _showProxyPrompt;
    private readonly Func<string> _getProxyLogin;
    private readonly Func<string> _getProxyPassword;
    private readonly Func<string, bool> _detectProxyFail;

    public AsarResourceRequestHandler AsarResourceHandler => _asarResourceHandler;

    /// <summary>
    /// Maps an app id to its declared authorization names, matched case-insensitively. A
    /// re-registration replaces the whole set.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<string>> _appAuthorizations = new();
    // App id per frame identifier, for frames that reported which app they belong to.
    private readonly ConcurrentDictionary<string, string> _frameAppBindings = new();
    // Connector URL per app id, used to tell which app a Service Worker belongs to.
    private readonly ConcurrentDictionary<string, string> _appConnectorUrls = new();
    // User agent sent for frames of apps that may embed third-party sites.
    private readonly Lazy<string> _embeddedSiteUserAgent = new(() =>
        EmbeddedSiteUserAgent.Build(
            EmbeddedSiteUserAgent.MajorOf(CefRuntime.ChromeVersion),
            EmbeddedSiteUserAgent.CurrentPlatform()));

    public BraroNoRequestHandler(
        string asarUpdateFolderPath,
        string startUrl,
        IPathFormatter pathFormatter,
        Action onRenderProcessCrashed = null,
        Action<CefAuthCallback, string, int, string> showProxyPrompt = null,
        Func<string> getProxyLogin = null,
        Func<string> getProxyPassword = null,
        Func<string, bool> detectProxyFail = null,
        bool allowUnsignedBundledAsar = false)
    {
        _startUrl = startUrl;
        _onRenderProcessCrashed = onRenderProcessCrashed;
        _showProxyPrompt = showProxyPrompt;
        _getProxyLogin = getProxyLogin;
        _getProxyPassword = getProxyPassword;
        _detectProxyFail = detectProxyFail;

        // PathFormatterAdapter bridges the given path formatter to the one the local
        // resource handler expects.
        var pathFormatterAdapter = new PathFormatterAdapter(pathFormatter);
        // The default handler gets EmbeddedSiteUserAgentFor as a callback, so the user-agent
        // choice is made per request against whatever registrations exist at that moment.
        _asarResourceHandler = new AsarResourceRequestHandler(asarUpdateFolderPath, startUrl, allowUnsignedBundledAsar);
        _localResourceHandler = new LocalResourceRequestHandler(pathFormatterAdapter);
        _defaultResourceRequestHandler = new DefaultResourceRequestHandler(
            startUrl,
            EmbeddedSiteUserAgentFor);

        // With an empty target domain and subdomains allowed, each entry lets pages of the source
        // origin make cross-origin requests to any host over the given scheme. The second entry
        // covers the plain-http form of the app host.
        CefRuntime.AddCrossOriginWhitelistEntry(
            "https://app.appshell.example", "https", String.Empty, allowTargetSubdomains: true);
        CefRuntime.AddCrossOriginWhitelistEntry(
            "http://app.appshell.example", "http", String.Empty, allowTargetSubdomains: true);
        CefRuntime.AddCrossOriginWhitelistEntry(
            "https://appshell.example", "https", String.Empty, allowTargetSubdomains: true);
        CefRuntime.AddCrossOriginWhitelistEntry(
            "https://appshell-me.example", "https", String.Empty, allowTargetSubdomains: true);
    }

    public void RegisterAppAuthorizations(
        string appId, string[] authorizations, string connectorUrl = null)
    {
        // A null authorizations array makes the HashSet constructor throw, while an empty array
        // registers the app with no rights.
        _appAuthorizations[appId] = new(authorizations, StringComparer.OrdinalIgnoreCase);
        // A missing connector URL leaves any previously stored one in place rather than removing
        // it.
        if (!String.IsNullOrEmpty(connectorUrl))
        {
            _appConnectorUrls[appId] = connectorUrl;
        }
    }

    // A Service Worker may bypass CORS only when it belongs to an app that declared
    // cross-origin requests.
    public bool AllowsServiceWorkerCorsBypass(string scope, string scriptUrl)
    {
        // Only apps that supplied a connector URL are checked, so an app declaring
        // crossOriginRequests without one never passes. The first matching app ends the search.
        foreach (var (appId, connectorUrl) in _appConnectorUrls)
        {
            if (_appAuthorizations.TryGetValue(appId, out var authorizations)
                && authorizations.Contains(CrossOriginRequestsAuthorization)
                && AppServiceWorkerScope.BelongsToApp(connectorUrl, scope, scriptUrl))
            {
                return true;
            }
        }
        return false;
    }

    // Called when an app's page reports that it has finished running: from then on a request
    // from one of its frames identifies the app.
    public void OnAppFrameReady(CefFrame frame, string reportedName)
    {
        if (frame is null)
        {
            return;
        }
        // Only a child of the main frame is an app frame.
        var parent = frame.Parent;
        if (parent is null || !parent.IsMain)
        {
            return;
        }
        // GetOrAdd keeps the first value stored for a frame identifier, even an empty one, so
        // later reports for the same frame do not rebind it. OwningAppId and AllowsFrameCorsBypass
        // then fall back to the frame name.
        var appId = _frameAppBindings.GetOrAdd(
            frame.Identifier, _ => AppFrameOwnership.ExtractAppId(reportedName));
        if (String.IsNullOrEmpty(appId))
        {
            return;
        }
        // An app that was never registered still gets a message, carrying an empty string.
        var authorizations = _appAuthorizations.TryGetValue(appId, out var declared)
            ? declared.ToArray()
            : Array.Empty<string>();
        using var message = CefProcessMessage.Create("AppFrameAuthorizations");
        // Example: an app declaring crossOriginRequests and stripHeaderFrameAncestors sends both
        // names joined by a comma, in the set's enumeration order. The using statement disposes
        // the message once it has been sent.
        message.Arguments.SetString(0, String.Join(",", authorizations));
        frame.SendProcessMessage(CefProcessId.Renderer, message);
    }

    /// <summary>
    /// AppFrameOwnership is given a main-frame test and a parent step, and returns the app frame
    /// for the given frame. An id bound at ready time is preferred over one parsed from that
    /// frame's name. No app frame yields an empty string rather than null.
    /// </summary>
    private string OwningAppId(CefFrame frame)
    {
        var appFrame = AppFrameOwnership.FindAppFrame(
            frame, candidate => candidate.IsMain, candidate => candidate.Parent);
        if (appFrame is null)
        {
            return "";
        }
        return _frameAppBindings.TryGetValue(appFrame.Identifier, out var appId)
               && !String.IsNullOrEmpty(appId)
            ? appId
            : AppFrameOwnership.ExtractAppId(appFrame.Name);
    }

    private bool FrameHasAuthorization(CefFrame frame, string authorization)
    {
        var appId = OwningAppId(frame);
        // An empty id stops the check before the dictionary lookup, so frames outside any app are
        // never authorized.
        return appId.Length > 0
            && _appAuthorizations.TryGetValue(appId, out var authorizations)
            && authorizations.Contains(authorization);
    }

    private string EmbeddedSiteUserAgentFor(CefFrame frame)
    {
        // Null makes the default handler leave the User-Agent header untouched.
        return FrameHasAuthorization(frame, EmbedThirdPartySitesAuthorization)
            ? _embeddedSiteUserAgent.Value
            : null;
    }

    public bool IsAuthorized(CefFrame frame, string authorization)
    {
        return FrameHasAuthorization(frame, authorization);
    }

    public bool IsNestedInSameApp(CefFrame frame, CefFrame appFrame)
    {
        // Only a frame whose parent is not the main frame counts, meaning one nested inside an app
        // frame rather than the app frame itself. Both frames must then resolve to the same
        // non-empty app id.
        var parent = frame?.Parent;
        if (parent is null || parent.IsMain)
        {
            return false;
        }
        var appId = OwningAppId(appFrame);
        return appId.Length > 0 && appId == OwningAppId(frame);
    }

    protected override CefResourceRequestHandler GetResourceRequestHandler(
        CefBrowser browser,
        CefFrame frame,
        CefRequest request,
        bool isNavigation,
        bool isDownload,
        string requestInitiator,
        ref bool disableDefaultHandling)
    {
        // The Uri constructor throws for a URL that is not absolute.
        var uri = new Uri(request.Url);

        // The apex maps to the asar handler, the wildcard maps to the local-storage
        // handler, everything else uses the default handling.
        if (String.Equals(uri.Host, "app.appshell.example", StringComparison.OrdinalIgnoreCase))
        {
            disableDefaultHandling = true;
            return _asarResourceHandler;
        }
        if (uri.Host.EndsWith(".local.app.appshell.example", StringComparison.OrdinalIgnoreCase))
        {
            disableDefaultHandling = true;
            return _localResourceHandler;
        }

        return _defaultResourceRequestHandler;
    }

    protected override bool OnBypassFrameAncestorsCheck(
        CefBrowser browser, CefFrame frame, string url)
    {
        // This is the same authorization that selects the embedded-site user agent, so an app
        // allowed past this check also sends that user agent.
        return FrameHasAuthorization(frame, EmbedThirdPartySitesAuthorization);
    }

    /// <summary>
    /// Works from a frame's identifier, name and parent flag instead of a CefFrame. It resolves the
    /// app id with the same precedence as OwningAppId: the ready-time binding first, then the name.
    /// </summary>
    public bool AllowsFrameCorsBypass(string frameIdentifier, string frameName, bool parentIsMainFrame)
    {
        if (!parentIsMainFrame)
        {
            return false;
        }
        var appId = _frameAppBindings.TryGetValue(frameIdentifier, out var bound)
                    && !String.IsNullOrEmpty(bound)
            ? bound
            : AppFrameOwnership.ExtractAppId(frameName);
        return appId.Length > 0
            && _appAuthorizations.TryGetValue(appId, out var authorizations)
            && authorizations.Contains(CrossOriginRequestsAuthorization);
    }

    protected override bool GetAuthCredentials(
        CefBrowser browser,
        string originUrl,
        bool isProxy,
        string host,
        int port,
        string realm,
        string scheme,
        CefAuthCallback callback)
    {
        // Only proxy challenges are answered; returning false for server challenges lets CEF
        // cancel them.
        if (isProxy)
        {
            Proxy.Log($"Proxy GetAuthCredentials {originUrl} {host} {port} {realm} {scheme}");
            var detectProxyFail = _detectProxyFail?.Invoke(originUrl) ?? false;
            var proxyPassword = _getProxyPassword?.Invoke();
            // The prompt is shown when the caller reports a failed proxy attempt for this URL or
            // no password is stored. Otherwise the stored login and password are sent straight
            // away.
            if (detectProxyFail || proxyPassword == null)
            {
                Proxy.Log($"showProxyPrompt DetectProxyFail: {detectProxyFail} Password NotNull: {proxyPassword != null}");
                _showProxyPrompt?.Invoke(callback, host, port, realm);
            }
            else
            {
                var proxyLogin = _getProxyLogin?.Invoke();
                callback.Continue(proxyLogin, proxyPassword);
            }
            // Returning true tells CEF that the callback will be completed, either here or by the
            // prompt.
            return true;
        }
        return false;
    }

    protected override void OnRenderProcessTerminated(
        CefBrowser browser,
        CefTerminationStatus status,
        int errorCode,
        string errorString)
    {
        // Only these three statuses count as a crash; other termination statuses are ignored.
        if (status == CefTerminationStatus.OutOfMemory || status == CefTerminationStatus.ProcessCrashed
            || status == CefTerminationStatus.AbnormalTermination)
        {
            // When RecordRendererCrash returns true, a console note is written. The crash callback
            // runs for every counted crash either way.
            if (NdiCrashGuard.Shared.RecordRendererCrash())
            {
                Console.WriteLine($"[NDI] renderer terminated ({status}) during an NDI session: NDI output disabled until turned off and on again");
            }
            _onRenderProcessCrashed?.Invoke();
        }
    }

    internal class DefaultResourceRequestHandler : CefResourceRequestHandler
    {
        private readonly string _startUrl;
        private readonly Func<CefFrame, string> _userAgentFor;
        /// <summary>
        /// A one-shot flag on this instance, which the request handler reuses for every request, so
        /// the health-check redirect happens at most once per request handler.
        /// </summary>
        private bool _redirectedFromHealthcheck;

        public DefaultResourceRequestHandler(string startUrl, Func<CefFrame, string> userAgentFor)
        {
            _startUrl = startUrl;
            _userAgentFor = userAgentFor;
        }

        /// <summary>
        /// Null filters and handlers leave cookies, resource loading and response bodies to CEF's
        /// defaults.
        /// </summary>
        protected override CefCookieAccessFilter GetCookieAccessFilter(
            CefBrowser browser,
            CefFrame frame,
            CefRequest request)
        {
            return null;
        }

        protected override CefResourceHandler GetResourceHandler(
            CefBrowser browser,
            CefFrame frame,
            CefRequest request)
        {
            return null;
        }

        protected override CefReturnValue OnBeforeResourceLoad(
            CefBrowser browser,
            CefFrame frame,
            CefRequest request,
            CefCallback callback)
        {
            try
            {
                var userAgent = _userAgentFor(frame);
                // Read-only requests cannot take header changes. The true flag overwrites any
                // existing User-Agent.
                if (userAgent != null && !request.IsReadOnly)
                {
                    request.SetHeaderByName("User-Agent", userAgent, true);
                }
            }
            catch (Exception)
            {
                // Resource loading is more important than the user agent header.
            }

            return base.OnBeforeResourceLoad(browser, frame, request, callback);
        }

        protected override CefResponseFilter GetResourceResponseFilter(
            CefBrowser browser,
            CefFrame frame,
            CefRequest request,
            CefResponse response)
        {
            return null;
        }

        protected override void OnResourceLoadComplete(
            CefBrowser browser,
            CefFrame frame,
            CefRequest request,
            CefResponse response,
            CefUrlRequestStatus status,
            long receivedContentLength)
        {
            // The first time the main frame finishes loading the health-check URL, it is sent to
            // the start URL. Later health-check loads stay where they are.
            if (!_redirectedFromHealthcheck
                && frame.IsMain
                && BraroNoCefConfig.IsHealthcheckUrl(request.Url))
            {
                _redirectedFromHealthcheck = true;
                frame.LoadUrl(_startUrl);
            }

            try
            {
                // Records only the first successful load that the verdict accepts as proof of
                // reaching the server. The null check keeps later loads from marking it again.
                if (status == CefUrlRequestStatus.Success
                    && BootState.ServerReachedAt == null
                    && NetworkRecoveryVerdict.ProvesServerReach(request.Url, response.Status))
                {
                    BootState.MarkServerReached();
                    Proxy.Log($"Chromium reached the server: {response.Status} {request.Method} {request.Url}");
                }
            }
            catch
            {
                // Diagnostic bookkeeping must never break loading.
            }

            // Cache-health telemetry: a load that died at the network layer.
            if (status == CefUrlRequestStatus.Failed)
            {
                try
                {
                    // The network error code is passed as an int together with the failed URL.
                    CacheHealth.ReportResourceLoadError((int)response.Error, request.Url);
                }
                catch
                {
                    // Diagnostics must never break loading.
                }
            }

            base.OnResourceLoadComplete(
                browser, frame, request, response, status, receivedContentLength);
        }

        protected override bool OnResourceResponse(
            CefBrowser browser,
            CefFrame frame,
            CefRequest request,
            CefResponse response)
        {
            return base.OnResourceResponse(browser, frame, request, response);
        }
    }
}
