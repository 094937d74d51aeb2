// Stand-in for CEF's CefBrowserHost and CefRequestContext (browser side): audio mute, zoom,
// preferences and content settings kept in memory.
using System.Collections.Concurrent;

namespace Xilium.CefGlue;

public enum CefContentSettingType { Cookies = 0, MediaStreamMic = 14, MediaStreamCamera = 15 }

public enum CefContentSettingValue { Default = 0, Allow, Block, Ask }

public sealed class CefBrowserHost
{
    private readonly CefBrowser _browser;
    private double _zoomLevel;

    internal CefBrowserHost(CefBrowser browser) { _browser = browser; }

    public bool IsAudioMuted { get; private set; }

    public CefBrowser GetBrowser() => _browser;

    public CefRequestContext GetRequestContext() => CefRequestContext.GetGlobalContext();

    public void SetAudioMuted(bool mute) => IsAudioMuted = mute;

    public double GetZoomLevel() => Volatile.Read(ref _zoomLevel);

    public void SetZoomLevel(double level) => Volatile.Write(ref _zoomLevel, level);
}

public sealed class CefRequestContext
{
    private static readonly CefRequestContext Global = new();
    private readonly ConcurrentDictionary<string, CefValue> _preferences = new();
    private readonly ConcurrentDictionary<(string, string, CefContentSettingType), CefContentSettingValue> _content = new();

    public static CefRequestContext GetGlobalContext() => Global;

    public bool HasPreference(string name) => _preferences.ContainsKey(name);

    public CefValue GetPreference(string name) => _preferences.TryGetValue(name, out var v) ? v : null;

    // A null value resets the preference to its default (absent here).
    public bool SetPreference(string name, CefValue value, out string error)
    {
        error = null;
        if (String.IsNullOrEmpty(name))
        {
            error = "Trying to modify an unregistered preference";
            return false;
        }
        if (value is null) _preferences.TryRemove(name, out _);
        else _preferences[name] = value;
        return true;
    }

    public CefContentSettingValue GetContentSetting(string requestingUrl, string topLevelUrl,
        CefContentSettingType contentType)
        => _content.TryGetValue((requestingUrl ?? "", topLevelUrl ?? "", contentType), out var v)
            ? v : CefContentSettingValue.Default;

    public void SetContentSetting(string requestingUrl, string topLevelUrl, CefContentSettingType contentType,
        CefContentSettingValue value)
        => _content[(requestingUrl ?? "", topLevelUrl ?? "", contentType)] = value;
}
