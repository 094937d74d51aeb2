/*
 * Installs one native callback in libcef through P/Invoke and converts CEF's UTF-16 string structs
 * to and from managed strings. Register must run before any request can reach the page, and a
 * request that arrives with no browser set is cancelled at once. The request id travels to the
 * page inside a process message. The page's answer must bring that id back to Complete, which
 * frees its own native buffer after the call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Xilium.CefGlue;
using Xilium.CefGlue.Avalonia;

namespace BraroNo.Avalonia;

// Bridges CEF's serial port chooser to the page: a chooser request is forwarded to the
// active browser's main frame, and the page's choice is passed back to CEF via Complete.
public static class BraroNoSerialChooserIpc
{
    [StructLayout(LayoutKind.Sequential)]
    private struct CefStringT
    {
        public IntPtr Str;
        public UIntPtr Length;
        public IntPtr Dtor;
    }

    // Calling convention is Cdecl: the CEF C API is cdecl.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RequestHandlerDelegate(ulong requestId, IntPtr appIdCef, IntPtr filtersJsonCef);

    [SuppressUnmanagedCodeSecurity]
    private static class Interop
    {
        // libcef DllImports must be Cdecl, like every function in the CEF C API.
        [DllImport("libcef", CallingConvention = CallingConvention.Cdecl)]
        public static extern void cef_serial_chooser_set_request_handler(IntPtr handler);

        [DllImport("libcef", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cef_serial_chooser_complete")]
        public static extern void cef_serial_chooser_complete(
            ulong requestId, ref CefStringT portName);

        /// <summary>
        /// The same native entry point is declared here with a plain pointer, so a cancel can pass
        /// a null string.
        /// </summary>
        [DllImport("libcef", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cef_serial_chooser_complete")]
        public static extern void cef_serial_chooser_complete_null(
            ulong requestId, IntPtr portName);
    }

    /// <summary>
    /// Held statically, together with the GCHandle, so the delegate behind the native function
    /// pointer is not collected. Neither is ever released.
    /// </summary>
    private static RequestHandlerDelegate _handlerDelegate;
    private static GCHandle _handlerGcHandle;
    private static AvaloniaCefBrowser _activeBrowser;

    // The last registered browser receives the chooser requests; the native handler is
    // installed only once.
    public static void Register(AvaloniaCefBrowser browser)
    {
        // This field is written without locking; OnSerialChooserRequest reads it once into a local
        // before use.
        _activeBrowser = browser;
        if (_handlerDelegate != null)
        {
            return;
        }
        _handlerDelegate = OnSerialChooserRequest;
        _handlerGcHandle = GCHandle.Alloc(_handlerDelegate);
        Interop.cef_serial_chooser_set_request_handler(
            Marshal.GetFunctionPointerForDelegate(_handlerDelegate));
    }

    private static void OnSerialChooserRequest(
        ulong requestId, IntPtr appIdCef, IntPtr filtersJsonCef)
    {
        // Exceptions are caught so none escape into native code. A failure cancels the request,
        // and a failure while cancelling is swallowed.
        try
        {
            var appId = ReadCefString(appIdCef);
            var filtersJson = ReadCefString(filtersJsonCef);
            var browser = _activeBrowser;
            if (browser is null)
            {
                Complete(requestId, null);
                return;
            }
            var message = CefProcessMessage.Create("SerialChooserRequest");
            // The id travels as a decimal string; the page's answer has to be turned back into the
            // same ulong for Complete.
            message.Arguments.SetString(0, requestId.ToString("D"));
            message.Arguments.SetString(1, appId);
            message.Arguments.SetString(2, filtersJson);
            browser.SendProcessMessageToMainFrame(message);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("[serial-chooser] request handler failed: " + e.Message);
            try { Complete(requestId, null); } catch { }
        }
    }

    // An empty port name cancels the chooser.
    public static void Complete(ulong requestId, string portName)
    {
        if (string.IsNullOrEmpty(portName))
        {
            Interop.cef_serial_chooser_complete_null(requestId, IntPtr.Zero);
            return;
        }

        var portNamePtr = IntPtr.Zero;
        try
        {
            portNamePtr = Marshal.StringToHGlobalUni(portName);
            // Length counts UTF-16 code units, matching the buffer from StringToHGlobalUni; for
            // "COM3" it is 4. A zero Dtor leaves the freeing to the finally block, so native code
            // has to copy the string before the call returns.
            var cefString = new CefStringT
            {
                Str = portNamePtr,
                Length = (UIntPtr)portName.Length,
                Dtor = IntPtr.Zero
            };
            Interop.cef_serial_chooser_complete(requestId, ref cefString);
        }
        finally
        {
            if (portNamePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(portNamePtr);
            }
        }
    }

    private static string ReadCefString(IntPtr cefStringPtr)
    {
        if (cefStringPtr == IntPtr.Zero)
        {
            return string.Empty;
        }
        var cefString = Marshal.PtrToStructure<CefStringT>(cefStringPtr);
        // A null pointer, a null character pointer or a zero length all read as empty, so message
        // arguments never receive null.
        if (cefString.Str == IntPtr.Zero || cefString.Length == UIntPtr.Zero)
        {
            return string.Empty;
        }
        return Marshal.PtrToStringUni(cefString.Str, (int)cefString.Length);
    }
}
