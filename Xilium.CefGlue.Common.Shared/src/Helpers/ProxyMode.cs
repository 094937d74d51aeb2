namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// How requests reach the network. The values follow the order of the proxy prompt's mode list;
/// the proxy file stores the name.
/// </summary>
public enum ProxyMode
{
    /// <summary>The system's proxy settings.</summary>
    Default = 0,

    /// <summary>One proxy server, with optional credentials.</summary>
    FixedServer = 1,
}
