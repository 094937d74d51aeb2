// Stand-in for CEF's network stack (browser side): runs one request through the program's request
// handlers in CEF's order, with a plain loader (HttpClient, file:) where they leave it the default.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xilium.CefGlue.Common;
using Xilium.CefGlue.Common.Handlers;

namespace Xilium.CefGlue;

internal sealed class LoadResult
{
    public CefRequest Request;
    public CefResponse Response = CefResponse.Create();
    public byte[] Body = [];
    public CefErrorCode Error;

    public bool Failed => Error != CefErrorCode.None;

    public string Text() => System.Text.Encoding.UTF8.GetString(Body);
}

internal static class ResourceLoader
{
    private static readonly TimeSpan CallbackTimeout = TimeSpan.FromMinutes(10);
    private static NetworkCredential _proxyCredentials;
    private static readonly Dictionary<string, HttpClient> Clients = new();

    // Runs on a worker thread: the handlers' callbacks may come from any thread, later.
    public static LoadResult Load(RequestHandler handler, CefBrowser browser, CefFrame frame, string url,
        bool isNavigation, string initiator)
    {
        for (var redirects = 0; ; redirects++)
        {
            var result = LoadOnce(handler, browser, frame, url, isNavigation, initiator, out var redirectUrl);
            if (redirectUrl is null || redirects == 20) return result;
            url = new Uri(new Uri(url), redirectUrl).ToString();
        }
    }

    private static LoadResult LoadOnce(RequestHandler handler, CefBrowser browser, CefFrame frame, string url,
        bool isNavigation, string initiator, out string redirectUrl)
    {
        redirectUrl = null;
        var result = new LoadResult { Request = CefRequest.Create() };
        var request = result.Request;
        request.Url = url;

        var disableDefault = false;
        var resourceHandler = handler?.CallGetResourceRequestHandler(browser, frame, request, isNavigation, initiator,
            ref disableDefault);
        // The value OnBeforeResourceLoad returns is dropped here and the request always goes on.
        // In CEF, a cancel result stops the request and a continue-async result waits for the
        // callback.
        resourceHandler?.CallOnBeforeResourceLoad(browser, frame, request, new CefCallback());
        request.IsReadOnly = true;

        var resource = resourceHandler?.CallGetResourceHandler(browser, frame, request);
        if (resource != null) RunResourceHandler(resource, result, out redirectUrl);
        else if (disableDefault) result.Error = CefErrorCode.UnknownUrlScheme;
        else LoadDefault(handler, browser, result);

        if (result.Failed)
        {
            return Fail(result, resourceHandler, browser, frame);
        }
        if (redirectUrl is null)
        {
            resourceHandler?.CallOnResourceResponse(browser, frame, request, result.Response);
            resourceHandler?.CallGetResourceResponseFilter(browser, frame, request, result.Response);
        }
        resourceHandler?.CallOnResourceLoadComplete(browser, frame, request, result.Response, CefUrlRequestStatus.Success, result.Body.Length);
        return result;
    }

    private static LoadResult Fail(LoadResult result, CefResourceRequestHandler resourceHandler, CefBrowser browser,
        CefFrame frame)
    {
        result.Response.Error = result.Error;
        result.Body = [];
        resourceHandler?.CallOnResourceLoadComplete(browser, frame, result.Request, result.Response,
            CefUrlRequestStatus.Failed, 0);
        return result;
    }

    // A task that the given action completes (a callback's answer).
    private static Task<T> Pending<T>(out Action<T> complete)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        complete = v => tcs.TrySetResult(v);
        return tcs.Task;
    }

    private static unsafe void RunResourceHandler(CefResourceHandler resource, LoadResult result, out string redirectUrl)
    {
        redirectUrl = null;
        if (!resource.CallOpen(result.Request, out var handleNow, new CefCallback()) || !handleNow)
        {
            result.Error = CefErrorCode.Aborted;
            return;
        }
        resource.CallGetResponseHeaders(result.Response, out var length, out var redirect);
        if (!String.IsNullOrEmpty(redirect))
        {
            redirectUrl = redirect;
            return;
        }
        if (result.Response.Error != CefErrorCode.None)
        {
            result.Error = result.Response.Error;
            return;
        }
        if (result.Response.Status == 0) result.Response.Status = 200;

        const int chunk = 65536;
        var buffer = (byte*)NativeMemory.Alloc(chunk);
        try
        {
            var body = new MemoryStream();
            while (length < 0 || body.Length < length)
            {
                var more = resource.CallRead((IntPtr)buffer, chunk, out var read, new CefResourceReadCallback());
                if (read < 0)
                {
                    resource.CallCancel();
                    result.Error = CefErrorCode.Failed;
                    return;
                }
                if (read == 0) break;
                body.Write(new ReadOnlySpan<byte>(buffer, read));
                if (!more) break;
            }
            result.Body = body.ToArray();
        }
        finally
        {
            NativeMemory.Free(buffer);
        }
    }

    private static void LoadDefault(RequestHandler handler, CefBrowser browser, LoadResult result)
    {
        var uri = new Uri(result.Request.Url);
        try
        {
            switch (uri.Scheme)
            {
                case "http":
                case "https":
                    LoadHttp(handler, browser, result, uri);
                    break;
                case "file":
                    result.Body = File.ReadAllBytes(uri.LocalPath);
                    result.Response.Status = 200;
                    break;
                case "about":
                    result.Response.Status = 200;
                    break;
                default:
                    result.Error = CefErrorCode.UnknownUrlScheme;
                    break;
            }
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            result.Error = CefErrorCode.FileNotFound;
        }
        catch (UnauthorizedAccessException)
        {
            result.Error = CefErrorCode.AccessDenied;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            result.Error = ErrorOf(e);
        }
    }

    private static void LoadHttp(RequestHandler handler, CefBrowser browser, LoadResult result, Uri uri)
    {
        var proxy = ProxyUri();
        NetworkCredential serverCredentials = null;
        for (var attempt = 0; ; attempt++)
        {
            HttpResponseMessage response;
            try
            {
                response = Send(result.Request, proxy, serverCredentials);
            }
            catch (HttpRequestException e) when (proxy != null && e.Message.Contains("407") && attempt < 3)
            {
                // A proxy tunnel (https) refused without credentials: ask for them, as CEF does.
                _proxyCredentials = AskCredentials(handler, browser, uri, true, proxy, "");
                if (_proxyCredentials is null)
                {
                    result.Error = CefErrorCode.ProxyAuthRequested;
                    return;
                }
                continue;
            }
            using (response)
            {
                var code = (int)response.StatusCode;
                if ((code == 407 && proxy != null || code == 401) && attempt < 3)
                {
                    var challenge = code == 407 ? response.Headers.ProxyAuthenticate : response.Headers.WwwAuthenticate;
                    var credentials = AskCredentials(handler, browser, uri, code == 407, code == 407 ? proxy : uri,
                        RealmOf(challenge));
                    if (credentials != null)
                    {
                        if (code == 407) _proxyCredentials = credentials;
                        else serverCredentials = credentials;
                        continue;
                    }
                }
                Fill(result, response);
                return;
            }
        }
    }

    private static NetworkCredential AskCredentials(RequestHandler handler, CefBrowser browser, Uri origin, bool isProxy,
        Uri challenger, string realm)
    {
        if (handler is null) return null;
        var answer = Pending<(string, string)>(out var done);
        if (!handler.CallGetAuthCredentials(browser, origin.GetLeftPart(UriPartial.Authority), isProxy, challenger.Host,
                challenger.Port, realm, "basic", new CefAuthCallback((u, p) => done((u, p))))
            || !answer.Wait(CallbackTimeout) || answer.Result.Item1 is null)
        {
            return null;
        }
        return new NetworkCredential(answer.Result.Item1, answer.Result.Item2);
    }

    private static HttpResponseMessage Send(CefRequest request, Uri proxy, NetworkCredential serverCredentials)
    {
        var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url);
        var headers = request.GetHeaderMap();
        foreach (string name in headers)
        {
            message.Headers.TryAddWithoutValidation(name, headers[name]);
        }
        if (serverCredentials != null)
        {
            var pair = Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(serverCredentials.UserName + ":" + serverCredentials.Password));
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic", pair);
        }
        return ClientFor(proxy).Send(message, HttpCompletionOption.ResponseContentRead);
    }

    // One client per proxy and credentials, kept like Chromium keeps its connections and proxy auth.
    private static HttpClient ClientFor(Uri proxy)
    {
        var credentials = _proxyCredentials;
        var key = proxy + "|" + credentials?.UserName + "|" + credentials?.Password;
        lock (Clients)
        {
            if (!Clients.TryGetValue(key, out var client))
            {
                // HttpClient follows HTTP redirects itself here, so the request handlers see only
                // the first URL of such a chain. CEF reports each redirect to the resource request
                // handler and runs the new request through it.
                var handler = new HttpClientHandler { UseCookies = true, AllowAutoRedirect = true };
                if (proxy != null) handler.Proxy = new WebProxy(proxy) { Credentials = credentials };
                Clients[key] = client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
            }
            return client;
        }
    }

    private static Uri ProxyUri()
    {
        var value = CefRuntimeLoader.GetFlag("proxy-server");
        if (String.IsNullOrEmpty(value)) return null;
        return Uri.TryCreate(value.Contains("://") ? value : "http://" + value, UriKind.Absolute, out var uri) ? uri : null;
    }

    private static void Fill(LoadResult result, HttpResponseMessage response)
    {
        var r = result.Response;
        r.Status = (int)response.StatusCode;
        r.StatusText = response.ReasonPhrase ?? "";
        foreach (var header in response.Headers.Concat(response.Content.Headers))
        {
            r.SetHeaderByName(header.Key, String.Join(", ", header.Value), true);
        }
        result.Body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
    }

    private static string RealmOf(HttpHeaderValueCollection<AuthenticationHeaderValue> challenge)
    {
        var parameter = challenge.FirstOrDefault()?.Parameter ?? "";
        var start = parameter.IndexOf("realm=\"", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return "";
        start += 7;
        var end = parameter.IndexOf('"', start);
        return end < 0 ? parameter[start..] : parameter[start..end];
    }

    private static CefErrorCode ErrorOf(Exception e)
    {
        if (e is TaskCanceledException) return CefErrorCode.TimedOut;
        var proxied = ProxyUri() != null;
        for (var inner = e; inner != null; inner = inner.InnerException)
        {
            if (inner is SocketException s)
            {
                if (proxied) return CefErrorCode.ProxyConnectionFailed;
                return s.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused => CefErrorCode.ConnectionRefused,
                    SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => CefErrorCode.NameNotResolved,
                    SocketError.TimedOut => CefErrorCode.ConnectionTimedOut,
                    SocketError.ConnectionReset => CefErrorCode.ConnectionReset,
                    SocketError.NetworkUnreachable or SocketError.HostUnreachable => CefErrorCode.AddressUnreachable,
                    _ => CefErrorCode.ConnectionFailed,
                };
            }
            if (inner is System.Security.Authentication.AuthenticationException) return CefErrorCode.InvalidResponse;
        }
        return e is HttpRequestException { HttpRequestError: HttpRequestError.ProxyTunnelError }
            ? CefErrorCode.TunnelConnectionFailed
            : CefErrorCode.ConnectionFailed;
    }
}
