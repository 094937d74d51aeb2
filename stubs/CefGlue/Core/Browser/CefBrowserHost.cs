// Stand-in for CEF's CefBrowserHost and CefRequestContext (browser side): audio mute, zoom and
// preferences kept in memory; a change of mute or of a preference is printed.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace Xilium.CefGlue;

public enum CefContentSettingType { MediaStreamMic = 14, MediaStreamCamera = 15 }

public enum CefContentSettingValue { Allow = 1 }

public sealed class CefBrowserHost
{
    private double _zoomLevel;
    private bool _audioMuted;

    public CefRequestContext GetRequestContext() => CefRequestContext.GetGlobalContext();

    public void SetAudioMuted(bool mute)
    {
        if (mute != _audioMuted) Console.WriteLine("[cef] audio " + (mute ? "muted" : "unmuted"));
        _audioMuted = mute;
    }

    public double GetZoomLevel() => Volatile.Read(ref _zoomLevel);

    public void SetZoomLevel(double level) => Volatile.Write(ref _zoomLevel, level);
}

public sealed class CefRequestContext
{
    private static readonly CefRequestContext Global = new();
    private readonly ConcurrentDictionary<string, CefValue> _preferences = new();

    public static CefRequestContext GetGlobalContext() => Global;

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

    // The stand-in's browser grants media through the permission handlers only; no content setting is read.
    public void SetContentSetting(string requestingUrl, string topLevelUrl, CefContentSettingType contentType,
        CefContentSettingValue value)
    {
    }
}
