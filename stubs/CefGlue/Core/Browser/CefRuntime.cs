// Stand-in for CEF's CefRuntime members used by the browser side only.
namespace Xilium.CefGlue;

public static partial class CefRuntime
{
    // The Chromium version this stand-in answers as (CEF's own is compiled in).
    public static string ChromeVersion => "126.0.6478.183";

    internal static readonly List<(string Source, string Protocol, string Domain, bool Subdomains)> CrossOriginWhitelist = new();

    public static bool AddCrossOriginWhitelistEntry(string sourceOrigin, string targetProtocol, string targetDomain,
        bool allowTargetSubdomains)
    {
        if (String.IsNullOrEmpty(sourceOrigin) || !Uri.TryCreate(sourceOrigin, UriKind.Absolute, out _)) return false;
        lock (CrossOriginWhitelist)
        {
            CrossOriginWhitelist.Add((sourceOrigin, targetProtocol, targetDomain ?? "", allowTargetSubdomains));
        }
        return true;
    }
}
