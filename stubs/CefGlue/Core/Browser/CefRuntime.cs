// Stand-in for CEF's CefRuntime members used by the browser side only.
namespace Xilium.CefGlue;

public static partial class CefRuntime
{
    // The Chromium version this stand-in answers as (CEF's own is compiled in).
    public static string ChromeVersion => "126.0.6478.183";

    public static bool AddCrossOriginWhitelistEntry(string sourceOrigin, string targetProtocol, string targetDomain,
        bool allowTargetSubdomains)
        // The stand-in's loader applies no cross-origin rules, so an entry is only checked.
        => !String.IsNullOrEmpty(sourceOrigin) && Uri.TryCreate(sourceOrigin, UriKind.Absolute, out _);
}
