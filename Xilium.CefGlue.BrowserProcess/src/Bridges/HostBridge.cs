/*
 * Builds the per-frame root JavaScript object "braroNoNative" on the frame's global and fills its
 * "host" section with machine and process information. It also registers host functions, most of
 * which forward requests as CEF process messages to the browser process. InitializeBridges then
 * creates the child bridges, which are kept in a list and disposed with this object.
 * ExecuteInFrame returns a promise and parks it, with its V8 context, in a table keyed by a
 * process-wide call id. OnProcessMessageReceived settles that promise when the matching
 * "ExecuteInFrameResult" arrives, and it also handles proxy reloads and serial chooser requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
using Xilium.CefGlue.BrowserProcess.Bridges;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    /// <summary>
    /// Root bridge for one frame. It creates the global "braroNoNative" object, hosts the "host"
    /// functions, owns the child bridges and tracks pending ExecuteInFrame promises.
    /// </summary>
    public class HostBridge : IDisposable
    {
        private static readonly string HostVersion;
        public static readonly Guid InstanceId;

        static HostBridge()
        {
            // The version comes from the entry assembly. When there is no entry assembly or it has
            // no version, "0.0.0" is used.
            HostVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
            // Created once when the type is first used, so every HostBridge in this process
            // reports the same instanceId.
            InstanceId = Guid.NewGuid();
        }

        public V8Handler V8Handler { get; }
        public CefFrame Frame { get; }
        public CefBrowser Browser { get; }
        public IPathFormatter PathFormatter { get; }

        /// <summary>
        /// Child bridges added through RegisterDisposable. Dispose disposes each of them once.
        /// </summary>
        private readonly List<IDisposable> disposables;
        private bool isDisposed;

        public HostBridge(CefFrame frame, CefBrowser browser, IPathFormatter pathFormatter)
        {
            Frame = frame;
            Browser = browser;
            PathFormatter = pathFormatter;
            
            disposables = new List<IDisposable>();

            var globalV8 = frame.V8Context.GetGlobal();
            CefV8Value bridge = CefV8Value.CreateObject(null, null);
            // The root object is read-only on the global, so page script cannot replace
            // "braroNoNative". Its members can still be added by the bridges.
            globalV8.SetValue("braroNoNative", bridge, CefV8PropertyAttribute.ReadOnly);
            V8Handler = new V8Handler(bridge, "host");

            var jsB = V8Handler.Bridge;
            // All four host properties are read-only values fixed at construction.
            jsB.SetValue("hostname", CefV8Value.CreateString(Environment.MachineName), CefV8PropertyAttribute.ReadOnly);
            jsB.SetValue("hostVersion", CefV8Value.CreateString(HostVersion), CefV8PropertyAttribute.ReadOnly);
            jsB.SetValue("instanceId", CefV8Value.CreateString(InstanceId.ToString()), CefV8PropertyAttribute.ReadOnly);
            jsB.SetValue("platform", CefV8Value.CreateString(GetPlatformName()), CefV8PropertyAttribute.ReadOnly);

            V8Handler.RegisterJsFunction(Reload, nameof(Reload));
            V8Handler.RegisterJsFunction(HardReload, "HardReload");
            V8Handler.RegisterJsFunction(Exit, nameof(Exit));
            V8Handler.RegisterJsFunction(NotifyShutdown, nameof(NotifyShutdown));
            V8Handler.RegisterJsFunction(GetStartUrl, "GetStartUrl");
            V8Handler.RegisterJsFunction(RegisterAppAuthorizations, "RegisterAppAuthorizations");
            V8Handler.RegisterJsFunction(ExecuteInFrame, "ExecuteInFrame");
            V8Handler.RegisterJsFunction(WebBooted, "WebBooted");

            // Must run after the global object is set, because InitializeBridges reads
            // "braroNoNative" back from the global.
            InitializeBridges(frame);
        }
        
        /// <summary>
        /// Adds the bridge to the disposal list and returns the same instance, so it can be created
        /// and registered in one expression.
        /// </summary>
        protected T RegisterDisposable<T>(T bridge) where T : IDisposable
        {
            disposables.Add(bridge);
            return bridge;
        }

        /// <summary>
        /// Virtual so a derived host can add or change child bridges. Every bridge created here
        /// should go through RegisterDisposable to be disposed with this object.
        /// </summary>
        protected virtual void InitializeBridges(CefFrame frame)
        {
            // The root object is read back from the global, where the constructor stored it just
            // before calling this method.
            var braroNoNative = Frame.V8Context.GetGlobal().GetValue("braroNoNative");

            RegisterDisposable(new IOBridge(frame, PathFormatter, braroNoNative, true));

            RegisterDisposable(new LogsBridge(frame, braroNoNative, PathFormatter));

            RegisterDisposable(new WebRTCBridge(frame, braroNoNative));
        }

        private string GetPlatformName()
        {
            // The first matching platform check wins. Any other platform reports "unknown".
            if (OperatingSystem.IsWindows()) return "windows";
            else if (OperatingSystem.IsMacOS()) return "mac";
            else if (OperatingSystem.IsLinux()) return "linux";
            return "unknown";
        }

        #region JS Functions
        
        public CefV8Value Reload(CefV8Value obj, CefV8Value[] arguments)
        {

            // A soft reload: the main frame navigates to the configured start URL, with no message
            // to the browser process. Like the other host functions, it returns null, so JS
            // receives no value.
            Browser.GetMainFrame()?.LoadUrl(SubprocessConfig.StartUrl);
            return null;
        }

        public CefV8Value HardReload(CefV8Value obj, CefV8Value[] arguments)
        {
            // Argument slot 0 is set only when the first JS argument is a string. Otherwise the
            // "ReStart" message goes out with no arguments.
            var msg = CefProcessMessage.Create("ReStart");
            if (arguments.Length >= 1 && arguments[0].IsString)
                msg.Arguments.SetString(0, arguments[0].GetStringValue());

            // Nothing is sent when the browser has no main frame.
            Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, msg);
            return null;
        }
        public CefV8Value WebBooted(CefV8Value obj, CefV8Value[] arguments)
        {
            // "WebBooted" carries no arguments.
            var msg = CefProcessMessage.Create("WebBooted");
            Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, msg);
            return null;
        }

        public CefV8Value Exit(CefV8Value obj, CefV8Value[] arguments)
        {
            // Same optional string argument as HardReload, in slot 0 of the "Exit" message.
            var msg = CefProcessMessage.Create("Exit");
            if (arguments.Length >= 1 && arguments[0].IsString)
                msg.Arguments.SetString(0, arguments[0].GetStringValue());

            Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, msg);
            return null;
        }

        public CefV8Value NotifyShutdown(CefV8Value obj, CefV8Value[] arguments)
        {
            var msg = CefProcessMessage.Create("NotifyShutdown");
            if (arguments.Length >= 1 && arguments[0].IsString)
                msg.Arguments.SetString(0, arguments[0].GetStringValue());
            // Each slot is filled independently. If only the second argument is a string, slot 1
            // is set and slot 0 is left unset.
            if (arguments.Length >= 2 && arguments[1].IsString)
                msg.Arguments.SetString(1, arguments[1].GetStringValue());

            Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, msg);
            return null;
        }

        public CefV8Value GetStartUrl(CefV8Value obj, CefV8Value[] arguments)
        {
            return CefV8Value.CreateString(SubprocessConfig.StartUrl);
        }

        /// <summary>
        /// JS -&gt; host: persist additional authorizations for this app.
        /// args: (appId: string, authorizations: string[], ownerFileName?: string)
        /// </summary>
        public CefV8Value RegisterAppAuthorizations(CefV8Value obj, CefV8Value[] arguments)
        {
            // Any validation failure returns null without sending a message.
            if (arguments.Length < 2) return null;
            if (!arguments[0].IsString) return null;
            if (!arguments[1].IsArray) return null;

            var appId = arguments[0].GetStringValue();
            if (string.IsNullOrEmpty(appId)) return null;

            var arr = arguments[1];
            var auths = new List<string>();
            // Non-string and empty entries are dropped. For example, ["camera", 5, "", "mic"]
            // produces "camera,mic".
            for (int i = 0; i < arr.GetArrayLength(); i++)
            {
                var item = arr.GetValue(i);
                if (item.IsString)
                {
                    var s = item.GetStringValue();
                    if (!string.IsNullOrEmpty(s)) auths.Add(s);
                }
            }

            var msg = CefProcessMessage.Create("RegisterAppAuthorizations");
            msg.Arguments.SetString(0, appId);
            // An array with no usable entries still sends the message, with an empty string in
            // slot 1.
            msg.Arguments.SetString(1, string.Join(",", auths));
            if (arguments.Length >= 3 && arguments[2].IsString)
                msg.Arguments.SetString(2, arguments[2].GetStringValue());

            Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, msg);
            return null;
        }

        /// <summary>
        /// Static, so call ids are unique across every HostBridge in the process.
        /// Interlocked.Increment keeps concurrent increments from colliding.
        /// </summary>
        private static int _lastFrameCallId;

        /// <summary>
        /// Per instance: only the HostBridge that created a promise can settle it. Each entry owns
        /// its promise and context handles until the reply arrives or Dispose runs.
        /// </summary>
        private readonly ConcurrentDictionary<int, (CefV8Value Resolver, CefV8Context Context)>
            _pendingFrameCalls = new();

        /// <summary>
        /// JS -> Host: execute a script inside a frame of an app frame.
        /// Returns a Promise that resolves with the script's return value as JSON text.
        /// Arguments: (appFrameName: string, targetFrameName: string, script: string)
        ///   appFrameName     name of the app frame that calls (it needs injectScriptIntoFrame)
        ///   targetFrameName  name of the frame the script runs in
        ///   script           the script's body
        /// </summary>
        public CefV8Value ExecuteInFrame(CefV8Value obj, CefV8Value[] arguments)
        {
            // Invalid arguments return JS null rather than a promise, so the caller must handle
            // both.
            if (arguments.Length < 3
                || !arguments[0].IsString
                || !arguments[1].IsString
                || !arguments[2].IsString)
            {
                return CefV8Value.CreateNull();
            }

            var appFrameName = arguments[0].GetStringValue();
            var targetFrameName = arguments[1].GetStringValue();
            var script = arguments[2].GetStringValue();

            var callId = Interlocked.Increment(ref _lastFrameCallId);
            // The current context is stored with the promise. The reply handler has to re-enter it
            // before it can resolve or reject.
            var context = CefV8Context.GetCurrentContext();

            // Create the promise on the calling (CEF V8) thread and keep it
            // alive in this table until the host replies.
            var promise = CefV8Value.CreatePromise();

            // Attach a no-op .catch handler so a rejected promise (e.g. when the
            // target frame is navigating away and the message send fails) does not
            // surface as an "Uncaught (in promise)" rejection in V8 and abort the
            // calling JS task. The user-side .then() still receives the rejection
            // when it attaches one.
            var catchFn = promise.GetValue("catch");
            if (catchFn != null && catchFn.IsFunction)
            {
                using var noop = CefV8Value.CreateFunction("noop", NoopV8Handler.Instance);
                catchFn.ExecuteFunctionWithContext(context, promise, new[] { noop });
            }

            var browserFrame = Frame.Browser.GetMainFrame();
            if (browserFrame == null)
            {
                // The rejection happens immediately, and the promise is never added to the pending
                // table.
                promise.RejectPromise("executeInFrame failed: no main frame");
                return promise;
            }

            // The entry is stored before the message is sent. The reply finds it by the call id in
            // slot 0.
            _pendingFrameCalls[callId] = (promise, context);

            var msg = CefProcessMessage.Create("ExecuteInFrameRequest");
            // Message layout: slot 0 call id, 1 calling app frame name, 2 target frame name, 3
            // script body.
            msg.Arguments.SetInt(0, callId);
            msg.Arguments.SetString(1, appFrameName);
            msg.Arguments.SetString(2, targetFrameName);
            msg.Arguments.SetString(3, script);
            browserFrame.SendProcessMessage(CefProcessId.Browser, msg);

            return promise;
        }

        #endregion

        /// <summary>
        /// Returns true for the message names it consumes, even when the content is ignored.
        /// Returns false for every other message, so the caller can route it elsewhere.
        /// </summary>
        public virtual bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
        {
            if (message?.Name == "ReloadProxy")
            {
                Proxy.Reload();
                return true;
            }
            // Reply layout: slot 0 call id, 1 success flag, 2 result text, 3 error text. Replies
            // with fewer than four arguments fall through and end with false.
            if (message?.Name == "ExecuteInFrameResult"
                && message.Arguments != null
                && message.Arguments.Count >= 4)
            {
                var callId = message.Arguments.GetInt(0);
                // TryRemove makes each promise settle at most once. A reply with an unknown or
                // already-used id is ignored but still counted as handled.
                if (_pendingFrameCalls.TryRemove(callId, out var pending))
                {
                    var ok = message.Arguments.GetBool(1);
                    var result = message.Arguments.GetString(2);
                    var error = message.Arguments.GetString(3);
                    // CEF V8Value mutations must run on the renderer main thread,
                    // which is where OnProcessMessageReceived is invoked.
                    using (pending.Resolver)
                    using (pending.Context)
                    {
                        // If the context cannot be entered, the promise is left unsettled. The
                        // using blocks still release both handles.
                        if (!pending.Context.Enter())
                        {
                            return true;
                        }
                        try
                        {
                            if (ok)
                            {
                                // A null result resolves to an empty string. For example, a script
                                // that returns nothing resolves to "".
                                pending.Resolver.ResolvePromise(CefV8Value.CreateString(result ?? ""));
                            }
                            else
                            {
                                // An empty or missing error text is replaced with a generic
                                // message.
                                pending.Resolver.RejectPromise(
                                    string.IsNullOrEmpty(error) ? "executeInFrame failed" : error);
                            }
                        }
                        finally
                        {
                            pending.Context.Exit();
                        }
                    }
                }
                return true;
            }
            if (message?.Name == "SerialChooserRequest"
                && message.Arguments != null
                && message.Arguments.Count >= 3)
            {
                var requestId = message.Arguments.GetString(0) ?? string.Empty;
                var origin = message.Arguments.GetString(1) ?? string.Empty;
                var portsJson = message.Arguments.GetString(2) ?? "[]";
                // The serial chooser request is forwarded with defaults for missing strings, and
                // the port list defaults to an empty JSON array.
                // With no page handler to answer it, the chooser is cancelled rather than left open.
                if (!SerialPortBridge.DispatchChooserRequest(requestId, origin, portsJson))
                {
                    // The cancel reply echoes the request id and sends an empty string in slot 1.
                    var cancel = CefProcessMessage.Create("SerialChooserResponse");
                    cancel.Arguments.SetString(0, requestId);
                    cancel.Arguments.SetString(1, string.Empty);
                    Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, cancel);
                }
                return true;
            }
            return false;
        }

        public void Dispose()
        {
            // The flag makes repeated calls do nothing.
            if (!isDisposed)
            {
                foreach (var disposable in disposables)
                {
                    // Each child is disposed in its own try, so one failure does not stop the
                    // rest.
                    try { disposable.Dispose(); } catch { }
                }
                disposables.Clear();
                // Pending promises are only released here, not resolved or rejected, so calls
                // still waiting never settle.
                foreach (var pending in _pendingFrameCalls)
                {
                    try
                    {
                        pending.Value.Resolver.Dispose();
                        pending.Value.Context.Dispose();
                    }
                    catch { }
                }
                _pendingFrameCalls.Clear();
                isDisposed = true;
            }
        }

        /// <summary>
        /// A single shared handler used as the promise's catch callback. It reports success and
        /// returns undefined, so the rejection counts as handled.
        /// </summary>
        private sealed class NoopV8Handler : CefV8Handler
        {
            public static readonly NoopV8Handler Instance = new NoopV8Handler();
            protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            {
                returnValue = CefV8Value.CreateUndefined();
                exception = null;
                return true;
            }
        }
    }
}
