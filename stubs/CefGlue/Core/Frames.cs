/*
 * Stand-in for CEF's browser, frame and process-message types (CefBrowser, CefFrame,
 * CefProcessMessage, CefListValue, CefValue, CefDictionaryValue). A frame sends its messages and
 * navigations through delegates that the side owning it (renderer or browser end) sets.
 */
using System.Collections.Concurrent;

namespace Xilium.CefGlue;

public enum CefProcessId
{
    Browser = 0,
    Renderer = 1,
}

public sealed partial class CefBrowser
{
    internal readonly ConcurrentDictionary<string, CefFrame> Frames = new();
    internal Action<CefFrame, Exception>? OnUncaught;

    /// <summary>
    /// This stub has a public constructor with a chosen identifier, whereas in CefGlue a CefBrowser
    /// comes only from CEF itself.
    /// </summary>
    public CefBrowser(int identifier = 1) => Identifier = identifier;

    public int Identifier { get; }

    public CefFrame? GetMainFrame() => Frames.Values.FirstOrDefault(f => f.IsMain && f.IsValid);

    public string[] GetFrameIdentifiers() => Frames.Keys.ToArray();

    public CefFrame? GetFrameByIdentifier(string identifier)
        => identifier != null && Frames.TryGetValue(identifier, out var frame) ? frame : null;

    internal void AddFrame(CefFrame frame) => Frames[frame.Identifier] = frame;

    internal void RemoveFrame(CefFrame frame)
    {
        frame.IsValid = false;
        Frames.TryRemove(new KeyValuePair<string, CefFrame>(frame.Identifier, frame));
    }

    internal void ReportUncaught(CefFrame frame, Exception ex) => OnUncaught?.Invoke(frame, ex);
}

public sealed partial class CefFrame
{
    /// <summary>Where SendProcessMessage goes: set by the side that owns the frame.</summary>
    internal Action<CefFrame, CefProcessId, CefProcessMessage>? Sender;
    /// <summary>Where LoadUrl goes: set by the side that owns the frame.</summary>
    internal Action<CefFrame, string>? Navigator;

    public CefFrame(CefBrowser browser, string identifier, string name, CefFrame? parent, string url)
    {
        Browser = browser;
        Identifier = identifier;
        Name = name ?? "";
        Parent = parent;
        Url = url ?? "";
    }

    public CefBrowser Browser { get; }
    public string Identifier { get; }
    public string Name { get; internal set; }
    public CefFrame? Parent { get; }
    public string Url { get; internal set; }
    public bool IsMain => Parent is null;
    public bool IsValid { get; internal set; } = true;
    public CefV8Context? V8Context { get; internal set; }

    /// <summary>
    /// Without a Sender the message is silently dropped, whereas CEF delivers it to the target
    /// process.
    /// </summary>
    public void SendProcessMessage(CefProcessId target, CefProcessMessage message)
        => Sender?.Invoke(this, target, message);

    /// <summary>
    /// Without a Navigator nothing happens, whereas in CEF LoadUrl starts a navigation of this
    /// frame.
    /// </summary>
    public void LoadUrl(string url) => Navigator?.Invoke(this, url);
}

public sealed partial class CefProcessMessage : IDisposable
{
    private CefProcessMessage(string name, CefListValue arguments)
    {
        Name = name;
        Arguments = arguments;
    }

    public static CefProcessMessage Create(string name) => new(name, CefListValue.Create());

    public string Name { get; }
    public CefListValue Arguments { get; }

    /// <summary>
    /// This releases nothing in the stub, whereas in CefGlue disposing frees the native message
    /// object.
    /// </summary>
    public void Dispose() { }
}

/// <summary>A list of strings, ints, bools, doubles (and nested values); unset slots are null.</summary>
public sealed partial class CefListValue
{
    internal readonly List<object?> Items = new();

    public static CefListValue Create() => new();

    public int Count => Items.Count;

    private bool Set(int index, object? value)
    {
        if (index < 0) return false;
        while (Items.Count <= index) Items.Add(null);
        Items[index] = value;
        return true;
    }

    private object? At(int index) => index >= 0 && index < Items.Count ? Items[index] : null;

    public bool SetString(int index, string? value) => Set(index, value);
    public bool SetInt(int index, int value) => Set(index, value);
    public bool SetBool(int index, bool value) => Set(index, value);
    public bool SetDouble(int index, double value) => Set(index, value);

    public string? GetString(int index) => At(index) as string;
    public int GetInt(int index) => At(index) switch { int i => i, double d => (int)d, _ => 0 };
    public bool GetBool(int index) => At(index) is true;
    public double GetDouble(int index) => At(index) switch { double d => d, int i => i, _ => 0 };
    public CefValue GetValue(int index) => new() { Data = At(index) };
}

public sealed partial class CefValue
{
    internal object? Data;

    public static CefValue Create() => new();

    public bool SetString(string? value) { Data = value; return true; }
    public bool SetBool(bool value) { Data = value; return true; }
    public bool SetList(CefListValue value) { Data = value; return true; }
    public bool SetDictionary(CefDictionaryValue value) { Data = value; return true; }

    public string? GetString() => Data as string;
}

public sealed partial class CefDictionaryValue
{
    internal readonly Dictionary<string, object?> Items = new();

    public static CefDictionaryValue Create() => new();

    public bool SetBool(string key, bool value) { Items[key] = value; return true; }
    public bool SetDouble(string key, double value) { Items[key] = value; return true; }
}
