// Stand-in for CefGlue's CefRequest and CefResponse: a request as the browser's loader sends it and
// the response it gets back.
using System.Collections.Specialized;

namespace Xilium.CefGlue;

public sealed class CefRequest
{
    private readonly NameValueCollection _headers = new(StringComparer.OrdinalIgnoreCase);

    public static CefRequest Create() => new();

    public string Url { get; set; } = "";
    public string Method { get; set; } = "GET";
    // Set once the request has been sent, as CEF does after OnBeforeResourceLoad.
    public bool IsReadOnly { get; internal set; }

    public void SetHeaderByName(string name, string value, bool overwrite)
    {
        if (IsReadOnly) throw new InvalidOperationException("The request is read-only.");
        if (overwrite || _headers[name] is null) _headers[name] = value;
    }

    public NameValueCollection GetHeaderMap() => new(_headers);
}

public sealed class CefResponse
{
    private NameValueCollection _headers = new(StringComparer.OrdinalIgnoreCase);

    public static CefResponse Create() => new();

    public int Status { get; set; }
    public string StatusText { get; set; } = "";
    public string MimeType { get; set; } = "";
    public CefErrorCode Error { get; set; }

    public string GetHeaderByName(string name) => _headers[name];

    public void SetHeaderByName(string name, string value, bool overwrite)
    {
        if (overwrite || _headers[name] is null) _headers[name] = value;
    }
}
