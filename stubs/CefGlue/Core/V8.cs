/*
 * Stand-in for CEF's V8 binding (CefV8Value, CefV8Context, CefV8Handler, CefObjectTracker):
 * every value wraps a Jint value, and a context is one Jint engine (one per frame).
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Native.Promise;
using Jint.Runtime;
using Jint.Runtime.Descriptors;
using Jint.Runtime.Interop;

namespace Xilium.CefGlue;

/// <summary>
/// Values are built in the engine of the context last entered on the calling thread, so the Create
/// methods for objects, arrays, buffers, functions and promises throw unless some context is
/// entered, and only promises made by CreatePromise can later be settled through ResolvePromise or
/// RejectPromise.
/// </summary>
[Flags]
public enum CefV8PropertyAttribute
{
    None = 0,
    /// <summary>
    /// CEF also defines DontEnum and DontDelete; here only ReadOnly exists, and SetValue always
    /// makes the property enumerable and configurable.
    /// </summary>
    ReadOnly = 1,
}

/// <summary>A frame's script context: one Jint engine. Enter/Exit keep a per-thread stack.</summary>
public sealed partial class CefV8Context : IDisposable
{
    [ThreadStatic] private static List<CefV8Context>? _entered;

    internal Engine Engine { get; }
    public CefFrame? Frame { get; internal set; }
    public bool IsValid { get; internal set; } = true;

    internal CefV8Context(Engine engine, CefFrame? frame)
    {
        Engine = engine;
        Frame = frame;
    }

    public static CefV8Context? GetCurrentContext()
        => _entered is { Count: > 0 } list ? list[^1] : null;

    public bool Enter()
    {
        if (!IsValid) return false;
        (_entered ??= new()).Add(this);
        return true;
    }

    public bool Exit()
    {
        if (_entered is not { Count: > 0 } list) return false;
        var i = list.LastIndexOf(this);
        if (i < 0) return false;
        list.RemoveAt(i);
        return true;
    }

    public CefV8Value GetGlobal() => new(Engine.Global);

    public bool IsSame(CefV8Context? that) => that is not null && ReferenceEquals(that.Engine, Engine);

    /// <summary>
    /// Empty in this stub, whereas CefGlue's Dispose releases the native context reference.
    /// </summary>
    public void Dispose() { }

    /// <summary>Engine that new objects are made in: the entered context's.</summary>
    internal static Engine CurrentEngine
        => GetCurrentContext()?.Engine ?? throw new InvalidOperationException("No V8 context entered");
}

/// <summary>Native side of functions made with <see cref="CefV8Value.CreateFunction"/>.</summary>
public abstract partial class CefV8Handler
{
    protected abstract bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception);

    internal bool Invoke(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        => Execute(name, obj, arguments, out returnValue, out exception);
}

/// <summary>Values stay alive as long as something holds them: untracking changes nothing here.</summary>
public static partial class CefObjectTracker
{
    public static void Untrack(object obj) { }
}

public sealed partial class CefV8Value : IDisposable
{
    private static readonly ConditionalWeakTable<JsValue, ManualPromise> Promises = new();
    private static readonly ConditionalWeakTable<JsValue, PinnedBuffer> Pins = new();

    internal JsValue Value { get; }

    internal CefV8Value(JsValue value) => Value = value;

    public static CefV8Value CreateUndefined() => new(JsValue.Undefined);
    public static CefV8Value CreateNull() => new(JsValue.Null);
    public static CefV8Value CreateBool(bool value) => new(value ? JsBoolean.True : JsBoolean.False);
    public static CefV8Value CreateInt(int value) => new(new JsNumber(value));
    public static CefV8Value CreateUInt(uint value) => new(new JsNumber(value));
    public static CefV8Value CreateDouble(double value) => new(new JsNumber(value));
    public static CefV8Value CreateString(string? value) => new(new JsString(value ?? ""));
    /// <summary>
    /// The accessor and interceptor are ignored in this stub, so property reads and writes never
    /// reach them as they would in CEF.
    /// </summary>
    public static CefV8Value CreateObject(object? accessor = null, object? interceptor = null) => new(new JsObject(CefV8Context.CurrentEngine));

    public static CefV8Value CreateArray(int length)
    {
        var engine = CefV8Context.CurrentEngine;
        return new(new JsArray(engine, (uint)Math.Max(length, 0), (uint)Math.Max(length, 0)));
    }

    public static CefV8Value CreateArrayBufferWithCopy(IntPtr data, ulong length)
    {
        var bytes = new byte[length];
        if (length > 0) Marshal.Copy(data, bytes, 0, (int)length);
        return new(CefV8Context.CurrentEngine.Intrinsics.ArrayBuffer.Construct(bytes));
    }

    /// <summary>A JS function that calls handler.Execute; its exception string becomes a JS Error.</summary>
    public static CefV8Value CreateFunction(string name, CefV8Handler handler)
    {
        var engine = CefV8Context.CurrentEngine;
        return new(new ClrFunction(engine, name, (thisObj, args) =>
        {
            var wrapped = Array.ConvertAll(args, a => new CefV8Value(a));
            if (!handler.Invoke(name, new CefV8Value(thisObj), wrapped, out var ret, out var exception))
                return JsValue.Undefined;
            if (exception != null)
                throw new JavaScriptException(engine.Intrinsics.Error, exception);
            return ret?.Value ?? JsValue.Undefined;
        }));
    }

    public static CefV8Value CreatePromise()
    {
        var promise = CefV8Context.CurrentEngine.Advanced.RegisterPromise();
        Promises.AddOrUpdate(promise.Promise, promise);
        return new(promise.Promise);
    }

    public bool IsBool => Value.IsBoolean();
    public bool IsInt => Value.IsNumber() && IsIntegral(out var d) && d >= int.MinValue && d <= int.MaxValue;
    public bool IsUInt => Value.IsNumber() && IsIntegral(out var d) && d >= 0 && d <= uint.MaxValue;
    public bool IsDouble => Value.IsNumber();
    public bool IsString => Value.IsString();
    public bool IsObject => Value.IsObject();
    public bool IsArray => Value.IsArray();
    public bool IsArrayBuffer => Value.IsArrayBuffer();
    public bool IsFunction => Value.IsCallable();
    public bool IsPromise => Value.IsPromise();

    private bool IsIntegral(out double d)
    {
        d = Value.AsNumber();
        return !double.IsNaN(d) && Math.Floor(d) == d && !double.IsInfinity(d);
    }

    public bool GetBoolValue() => TypeConverter.ToBoolean(Value);
    public int GetIntValue() => TypeConverter.ToInt32(Value);
    public uint GetUIntValue() => TypeConverter.ToUint32(Value);
    public double GetDoubleValue() => TypeConverter.ToNumber(Value);
    public string? GetStringValue() => Value.IsString() ? Value.AsString() : null;

    public CefV8Value? GetValue(string key)
        => Value is ObjectInstance o ? new CefV8Value(o.Get(key)) : null;

    public CefV8Value? GetValue(int index)
        => Value is ObjectInstance o ? new CefV8Value(o.Get(index)) : null;

    public bool SetValue(string key, CefV8Value value, CefV8PropertyAttribute attribute = CefV8PropertyAttribute.None)
    {
        if (Value is not ObjectInstance o) return false;
        return o.DefineOwnProperty(key, new PropertyDescriptor(value.Value,
            writable: !attribute.HasFlag(CefV8PropertyAttribute.ReadOnly), enumerable: true, configurable: true));
    }

    public bool SetValue(int index, CefV8Value value)
        => Value is ObjectInstance o && o.Set(index, value.Value);

    public string[] GetKeys()
    {
        if (Value is not ObjectInstance o) return [];
        return o.GetOwnPropertyKeys(Types.String)
            .Where(k => o.GetOwnProperty(k).Enumerable)
            .Select(k => k.AsString()).ToArray();
    }

    public int GetArrayLength() => Value is JsArray a ? (int)a.Length : 0;

    public nuint GetArrayBufferByteLength() => (nuint)(Value.AsArrayBuffer()?.Length ?? 0);

    /// <summary>Address of the buffer's bytes, pinned while the buffer lives.</summary>
    public IntPtr GetArrayBufferData()
    {
        var bytes = Value.AsArrayBuffer();
        if (bytes is null) return IntPtr.Zero;
        var pin = Pins.GetValue(Value, _ => new PinnedBuffer(bytes));
        return pin.Address;
    }

    /// <summary>Detaches the buffer: script then sees it with byteLength 0.</summary>
    public bool NeuterArrayBuffer()
    {
        if (Value is not JsArrayBuffer buffer) return false;
        typeof(JsArrayBuffer).GetMethod("DetachArrayBuffer",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(buffer, [JsValue.Undefined]);
        return true;
    }

    public CefV8Value? ExecuteFunction(CefV8Value? obj, CefV8Value[] arguments)
        => ExecuteFunctionWithContext(CefV8Context.GetCurrentContext(), obj, arguments);

    /// <summary>Calls the function with the context entered; a JS exception gives null, as in CEF.</summary>
    public CefV8Value? ExecuteFunctionWithContext(CefV8Context? context, CefV8Value? obj, CefV8Value[] arguments)
    {
        if (!Value.IsCallable()) return null;
        var engine = context?.Engine ?? ((ObjectInstance)Value).Engine;
        var entered = context?.Enter() ?? false;
        try
        {
            return new CefV8Value(engine.Call(Value, obj?.Value ?? JsValue.Undefined,
                (arguments ?? []).Select(a => a?.Value ?? JsValue.Undefined).ToArray()));
        }
        catch (JavaScriptException ex)
        {
            context?.Frame?.Browser?.ReportUncaught(context.Frame, ex);
            return null;
        }
        finally
        {
            if (entered) context!.Exit();
        }
    }

    public bool ResolvePromise(CefV8Value value)
    {
        if (!Promises.TryGetValue(Value, out var promise)) return false;
        promise.Resolve(value?.Value ?? JsValue.Undefined);
        return true;
    }

    public bool RejectPromise(string errorMsg)
    {
        if (!Promises.TryGetValue(Value, out var promise)) return false;
        var engine = ((ObjectInstance)Value).Engine;
        promise.Reject(engine.Construct("Error", new JsString(errorMsg ?? "")));
        return true;
    }

    /// <summary>
    /// Empty in this stub, whereas CefGlue's Dispose releases the native value reference.
    /// </summary>
    public void Dispose() { }

    private sealed class PinnedBuffer(byte[] bytes)
    {
        private GCHandle _handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        public IntPtr Address => _handle.AddrOfPinnedObject();
        ~PinnedBuffer() => _handle.Free();
    }
}
