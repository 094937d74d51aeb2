// Stand-in for CEF's CefBrowser (browser side): the host object of a browser.
namespace Xilium.CefGlue;

public sealed partial class CefBrowser
{
    private CefBrowserHost? _host;

    public CefBrowserHost GetHost() => _host ??= new CefBrowserHost();
}
