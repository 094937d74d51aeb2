/*
 * Gives page JavaScript a "process" object whose functions start and query operating-system
 * processes, format paths, open URIs, bring windows to the front and trigger debugging aids. The
 * constructor must run first: it copies the startup arguments onto the object and registers each
 * callable method. Most functions work synchronously and hand back a V8 value. LaunchUri passes
 * its asynchronous work to ExecuteTask, and a StartProcess onExit callback is run later through
 * PostRenderTask. Exit-watch registrations are not tracked here; they are forwarded to the browser
 * process as process messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using Xilium.CefGlue.BrowserProcess.Interop;

namespace Xilium.CefGlue.BrowserProcess.Bridges;
#pragma warning disable CA1822

public class ProcessBridge : BaseBridge
{
    /// <summary>
    /// WM_SYSCOMMAND command value that BringProcessToFront sends to ask the target window to
    /// restore itself.
    /// </summary>
    private static readonly int SC_RESTORE = 0xF120;

    private readonly V8Handler handler;
    private readonly CefBrowser browser;
    private readonly IPathFormatter pathFormatter;

    public ProcessBridge(CefFrame frame, IPathFormatter pathFormatter, Dictionary<string, string> args, CefV8Value parentBridge, CefBrowser browser)
        : base(frame)
    {
        this.browser = browser;
        this.pathFormatter = pathFormatter;

        // handler.Bridge is the V8 object that the rest of the constructor fills with the
        // arguments and the functions.
        handler = new V8Handler(parentBridge, "process");

        var argumentsObj = CefV8Value.CreateObject();
        foreach (var kvp in args)
        {
            // Null dictionary values become JavaScript null and all others become strings, so
            // {"a":"1","b":null} yields {a:"1", b:null}.
            argumentsObj.SetValue(kvp.Key, kvp.Value != null ? CefV8Value.CreateString(kvp.Value) : CefV8Value.CreateNull());
        }
        handler.Bridge.SetValue("arguments", argumentsObj, CefV8PropertyAttribute.None);

        // Each function is exposed under its C# method name, so page code calls StartProcess,
        // Crash and so on.
        handler.RegisterJsFunction(StartProcess, nameof(StartProcess));
        handler.RegisterJsFunction(RegisterProcessOnExit, nameof(RegisterProcessOnExit));
        handler.RegisterJsFunction(UnregisterProcessOnExit, nameof(UnregisterProcessOnExit));
        handler.RegisterJsFunction(FormatPath, nameof(FormatPath));
        handler.RegisterJsFunction(LaunchUri, nameof(LaunchUri));
        handler.RegisterJsFunction(BringProcessToFront, nameof(BringProcessToFront));
        handler.RegisterJsFunction(Crash, nameof(Crash));
        handler.RegisterJsFunction(IsProcessRunning, nameof(IsProcessRunning));
        handler.RegisterJsFunction(Attach, nameof(Attach));
        handler.RegisterJsFunction(GCCollect, nameof(GCCollect));
    }

    public CefV8Value Crash(CefV8Value obj, CefV8Value[] arguments)
    {
        // FailFast ends the process at once, so the return below is never reached.
        Environment.FailFast("Intentional crash for testing app restart system");
        return null;
    }

    public CefV8Value Attach(CefV8Value obj, CefV8Value[] arguments)
    {
        Debugger.Launch();
        return null;
    }

    public CefV8Value GCCollect(CefV8Value obj, CefV8Value[] arguments)
    {
        // The work runs on the thread pool so the JavaScript call returns immediately. The second
        // Collect reclaims objects whose finalizers ran during the wait.
        Task.Run(() =>
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        });
        return null;
    }

    public CefV8Value LaunchUri(CefV8Value obj, CefV8Value[] arguments)
    {
        // Without an object argument nothing is launched and null is returned.
        if (arguments.Length >= 1 && arguments[0].IsObject)
        {
            var url = arguments[0].GetStringProperty("url") ?? throw new Exception("missing url property");
            // The optional second argument is a callback; ExecuteTask receives null when it is
            // absent or is not a function.
            var handleResult = arguments.Length > 1 && arguments[1].IsFunction ? arguments[1] : null;

            ExecuteTask(handleResult, async () =>
            {
                var result = await Launcher.LaunchUriAsync(new Uri(url)).AsTask();
                // A factory is returned instead of a value, so the V8 boolean is created only when
                // ExecuteTask invokes it.
                return () => CefV8Value.CreateBool(result);
            });
        }
        return null;
    }

    public CefV8Value FormatPath(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1 && arguments[0].IsString)
        {
            return CefV8Value.CreateString(pathFormatter.FormatPath(arguments[0].GetStringValue()));
        }
        return null;
    }

    public CefV8Value RegisterProcessOnExit(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1 && arguments[0].IsObject)
        {
            var arg = arguments[0];
            var key = arg.GetStringProperty("key") ?? throw new Exception("key property is missing");
            var ignoreFormatPath = arg.GetBoolProperty("ignoreFormatPath") ?? false;
            var path = arg.GetStringProperty("path") ?? throw new Exception("path property is missing");
            // Setting ignoreFormatPath uses the path verbatim instead of passing it through the
            // formatter.
            var formattedPath = ignoreFormatPath ? path : pathFormatter.FormatPath(path);
            var args = arg.GetArrayProperty("args", value => value.GetStringValue());

            var message = CefProcessMessage.Create("RegisterProcessOnExit");
            if (message.Arguments != null)
            {
                message.Arguments.SetString(0, key);
                message.Arguments.SetString(1, formattedPath);
                // Argument layout is 0 key, 1 path, 2 args joined by single spaces. For example,
                // ["-a","x"] becomes "-a x", and missing args become "".
                message.Arguments.SetString(2, args != null ? string.Join(' ', args) : "");
                // If there is no main frame, the message is not sent and nothing reports it.
                browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, message);
            }
        }
        return null;
    }

    public CefV8Value UnregisterProcessOnExit(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1 && arguments[0].IsObject)
        {
            // The key identifies which registration the browser side should drop.
            var key = arguments[0].GetStringProperty("key") ?? throw new Exception("key property is missing");

            var message = CefProcessMessage.Create("UnregisterProcessOnExit");
            if (message.Arguments != null)
            {
                message.Arguments.SetString(0, key);
                browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, message);
            }
        }
        return null;
    }

    public CefV8Value StartProcess(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1)
        {
            if (arguments[0].IsString)
            {
                // The string form always formats the path and passes no arguments. The Process
                // object is disposed right away, and only its id is returned, or null if Start
                // returned null.
                using var p = Process.Start(pathFormatter.FormatPath(arguments[0].GetStringValue()));
                if (p != null)
                {
                    return CefV8Value.CreateInt(p.Id);
                }
                return CefV8Value.CreateNull();
            }
            else if (arguments[0].IsObject)
            {
                var arg = arguments[0];
                var ignoreFormatPath = arg.GetBoolProperty("ignoreFormatPath") ?? false;
                var path = arg.GetStringProperty("path") ?? throw new Exception("path property is missing");
                var formattedPath = ignoreFormatPath ? path : pathFormatter.FormatPath(path);
                // A missing args array becomes an empty sequence, so the loop below adds nothing.
                var args = arg.GetArrayProperty("args", value => value.GetStringValue()) ?? Enumerable.Empty<string>();
                var hidden = arg.GetBoolProperty("hidden");
                var workingDirectory = arg.GetStringProperty("wd");
                var onExit = arg.GetFunctionProperty("onExit");

                var startInfo = new ProcessStartInfo(formattedPath);
                foreach (var a in args)
                {
                    // ArgumentList keeps each entry as a separate argument, unlike a single joined
                    // string.
                    startInfo.ArgumentList.Add(a);
                }

                // The window is hidden only when hidden is explicitly true; null or false leave
                // the default.
                if (hidden == true)
                {
                    startInfo.CreateNoWindow = true;
                }

                if (workingDirectory != null)
                {
                    // The working directory is always formatted, even when ignoreFormatPath is
                    // set.
                    startInfo.WorkingDirectory = pathFormatter.FormatPath(workingDirectory);
                }

                var process = Process.Start(startInfo);
                if (process != null && onExit != null)
                {
                    // Exited fires off the render thread, so the JavaScript callback is queued
                    // through PostRenderTask and runs with the context that task supplies.
                    Action onExitCallback = () => PostRenderTask(context =>
                    {
                        onExit.ExecuteFunctionWithContext(context, null, new[] { CefV8Value.CreateInt(process.ExitCode) });
                    });

                    process.Exited += (_, _) => onExitCallback();
                    // Exited is raised only once EnableRaisingEvents is true. The process object
                    // stays alive, undisposed, for the handler's sake.
                    process.EnableRaisingEvents = true;
                }

                if (process != null)
                {
                    return CefV8Value.CreateInt(process.Id);
                }
                return CefV8Value.CreateNull();
            }
        }
        return null;
    }

    public CefV8Value IsProcessRunning(CefV8Value obj, CefV8Value[] arguments)
    {
        // A non-integer argument returns null, which the caller can tell apart from false.
        if (arguments.Length >= 1 && arguments[0].IsInt)
        {
            try
            {
                // GetProcessById throws for an unknown id; the catch turns that into false.
                using var p = Process.GetProcessById(arguments[0].GetIntValue());
                if (p == null)
                {
                    return CefV8Value.CreateBool(false);
                }
                return CefV8Value.CreateBool(!p.HasExited);
            }
            catch
            {
                return CefV8Value.CreateBool(false);
            }
        }
        return CefV8Value.CreateNull();
    }

    public CefV8Value BringProcessToFront(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1 && arguments[0].IsObject)
        {
            var windowClassName = arguments[0].GetStringProperty("windowClassName");
            var processName = arguments[0].GetStringProperty("processName");
            var processId = arguments[0].GetIntProperty("processId");

            // Only the first given key is used, in this order: processName, then windowClassName,
            // then processId. If both a name and an id are passed, the id is ignored.
            nint windowHandle = nint.Zero;
            if (!string.IsNullOrEmpty(processName))
            {
                // Of several same-named processes, the first one returned is used. A zero
                // MainWindowHandle leads to the early return below.
                var process = Process.GetProcessesByName(processName).FirstOrDefault();
                if (process == null)
                {
                    return null;
                }
                windowHandle = process.MainWindowHandle;
            }
            else if (!string.IsNullOrEmpty(windowClassName))
            {
                // A zero parent makes FindWindowEx search top-level windows by class name.
                windowHandle = User32.FindWindowEx(nint.Zero, nint.Zero, windowClassName, null);
            }
            else if (processId.HasValue)
            {
                var process = Process.GetProcesses().FirstOrDefault(p => p.Id == processId.Value);
                if (process == null)
                {
                    return null;
                }
                windowHandle = process.MainWindowHandle;
            }

            if (windowHandle == nint.Zero)
            {
                return null;
            }

            try
            {
                // The window is restored twice and then sent SC_RESTORE before it is made
                // foreground, so a minimized window is back at normal size when it is focused.
                User32.ShowWindow(windowHandle, SW.Restore);
                User32.ShowWindow(windowHandle, SW.Restore);
                User32.SendMessageW(windowHandle, WM.SYSCOMMAND, SC_RESTORE, nint.Zero);
                User32.SetForegroundWindow(windowHandle);
                // HWND_TOPMOST keeps the window above non-topmost windows. NOSIZE and NOMOVE make
                // the zero coordinates ignored.
                User32.SetWindowPos(windowHandle, User32.HWND_TOPMOST, 0, 0, 0, 0, SWP.NOSIZE | SWP.NOMOVE | SWP.SHOWWINDOW);
            }
            catch
            {
            }
        }
        // Any failure in the window calls is swallowed, and every path returns null.
        return null;
    }

}
