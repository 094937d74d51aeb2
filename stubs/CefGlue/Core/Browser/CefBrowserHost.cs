// Stand-in for CEF's CefBrowserHost and CefRequestContext (browser side): audio mute, zoom,
// preferences and content settings kept in memory; a change of mute or of a preference is printed.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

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

    public void SetAudioMuted(bool mute)
    {
        if (mute != IsAudioMuted) Console.WriteLine("[cef] audio " + (mute ? "muted" : "unmuted"));
        IsAudioMuted = mute;
    }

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
        var text = value is null ? "default" : Describe(value.Data);
        if (!_preferences.TryGetValue(name, out var old) ? value is not null : Describe(old.Data) != text)
            Console.WriteLine($"[cef] preference {name} = {text}");
        if (value is null) _preferences.TryRemove(name, out _);
        else _preferences[name] = value;
        return true;
    }

    private static string Describe(object? data) => data switch
    {
        null => "null",
        string s => JsonSerializer.Serialize(s),
        bool b => b ? "true" : "false",
        double d => d.ToString(CultureInfo.InvariantCulture),
        CefListValue l => "[" + String.Join(", ", l.Items.Select(Describe)) + "]",
        CefDictionaryValue d => "{" + String.Join(", ", d.Items.Select(kv => kv.Key + ": " + Describe(kv.Value))) + "}",
        _ => Convert.ToString(data, CultureInfo.InvariantCulture),
    };

    public CefContentSettingValue GetContentSetting(string requestingUrl, string topLevelUrl,
        CefContentSettingType contentType)
        => _content.TryGetValue((requestingUrl ?? "", topLevelUrl ?? "", contentType), out var v)
            ? v : CefContentSettingValue.Default;

    public void SetContentSetting(string requestingUrl, string topLevelUrl, CefContentSettingType contentType,
        CefContentSettingValue value)
        => _content[(requestingUrl ?? "", topLevelUrl ?? "", contentType)] = value;
}
