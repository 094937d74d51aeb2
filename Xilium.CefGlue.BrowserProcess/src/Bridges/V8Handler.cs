/*
 * One script object of native functions. The constructor hangs a new object under its parent;
 * each registered function is a property of it that calls back into .NET. A null result reaches
 * the script as undefined, and a .NET exception as a script exception with its message.
 */
namespace Xilium.CefGlue.BrowserProcess.Bridges;

public class V8Handler : CefV8Handler
{
    private readonly Dictionary<string, Func<CefV8Value, CefV8Value[], CefV8Value?>> functions = new();

    /// <summary>
    /// The object the functions hang on. Bridges keep it (and the values they keep from calls)
    /// for as long as they live; nothing here releases them.
    /// </summary>
    public CefV8Value Bridge { get; }

    public V8Handler(CefV8Value parent, string name)
    {
        Bridge = CefV8Value.CreateObject(null, null);
        parent.SetValue(name, Bridge, CefV8PropertyAttribute.ReadOnly);
    }

    public void RegisterJsFunction(Func<CefV8Value, CefV8Value[], CefV8Value?> function, string name)
    {
        functions[name] = function;
        Bridge.SetValue(name, CefV8Value.CreateFunction(name, this), CefV8PropertyAttribute.ReadOnly);
    }

    protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
    {
        returnValue = CefV8Value.CreateUndefined();
        exception = null;
        if (!functions.TryGetValue(name, out var function))
            return false;

        try
        {
            returnValue = function(obj, arguments) ?? CefV8Value.CreateUndefined();
        }
        catch (Exception ex)
        {
            exception = ex.Message;
        }
        return true;
    }
}
