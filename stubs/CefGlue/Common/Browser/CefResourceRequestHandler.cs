// Stand-in for CefGlue's CefResourceRequestHandler, CefResourceHandler and the filters a handler may
// return: the stand-in's loader calls them in CEF's order (see ResourceLoader).
namespace Xilium.CefGlue;

public abstract class CefResourceRequestHandler
{
    protected virtual CefCookieAccessFilter GetCookieAccessFilter(CefBrowser browser, CefFrame frame, CefRequest request)
        => null;

    protected virtual CefReturnValue OnBeforeResourceLoad(
        CefBrowser browser, CefFrame frame, CefRequest request, CefCallback callback)
        => CefReturnValue.Continue;

    protected virtual CefResourceHandler GetResourceHandler(CefBrowser browser, CefFrame frame, CefRequest request)
        => null;

    protected virtual bool OnResourceResponse(CefBrowser browser, CefFrame frame, CefRequest request, CefResponse response)
        => false;

    protected virtual CefResponseFilter GetResourceResponseFilter(
        CefBrowser browser, CefFrame frame, CefRequest request, CefResponse response)
        => null;

    protected virtual void OnResourceLoadComplete(CefBrowser browser, CefFrame frame, CefRequest request,
        CefResponse response, CefUrlRequestStatus status, long receivedContentLength)
    {
    }

    internal CefReturnValue CallOnBeforeResourceLoad(CefBrowser b, CefFrame f, CefRequest r, CefCallback c)
        => OnBeforeResourceLoad(b, f, r, c);

    internal CefResourceHandler CallGetResourceHandler(CefBrowser b, CefFrame f, CefRequest r)
        => GetResourceHandler(b, f, r);

    internal bool CallOnResourceResponse(CefBrowser b, CefFrame f, CefRequest r, CefResponse resp)
        => OnResourceResponse(b, f, r, resp);

    internal CefResponseFilter CallGetResourceResponseFilter(CefBrowser b, CefFrame f, CefRequest r, CefResponse resp)
        => GetResourceResponseFilter(b, f, r, resp);

    internal void CallOnResourceLoadComplete(CefBrowser b, CefFrame f, CefRequest r, CefResponse resp,
        CefUrlRequestStatus s, long length)
        => OnResourceLoadComplete(b, f, r, resp, s, length);
}

public abstract class CefCookieAccessFilter { }

// Kept for the handlers that return one; the stand-in's loader passes bodies through unfiltered.
public abstract class CefResponseFilter { }

/// <summary>
/// Serves one request: Open, then GetResponseHeaders, then Read until it gives no more data.
/// </summary>
public abstract class CefResourceHandler
{
    // Return true with handleRequest set to handle the request; anything else cancels it.
    protected virtual bool Open(CefRequest request, out bool handleRequest, CefCallback callback)
    {
        handleRequest = false;
        return false;
    }

    protected abstract void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl);

    protected virtual bool Skip(long bytesToSkip, out long bytesSkipped, CefResourceSkipCallback callback)
    {
        bytesSkipped = -2;
        return false;
    }

    // Return true with bytesRead > 0 for data; false with bytesRead 0 ends the response (< 0 fails it).
    protected virtual bool Read(IntPtr dataOut, int bytesToRead, out int bytesRead, CefResourceReadCallback callback)
    {
        bytesRead = 0;
        return false;
    }

    protected abstract void Cancel();

    internal bool CallOpen(CefRequest r, out bool handle, CefCallback c) => Open(r, out handle, c);

    internal void CallGetResponseHeaders(CefResponse r, out long length, out string redirect)
        => GetResponseHeaders(r, out length, out redirect);

    internal bool CallRead(IntPtr data, int n, out int read, CefResourceReadCallback c) => Read(data, n, out read, c);

    internal void CallCancel() => Cancel();
}
