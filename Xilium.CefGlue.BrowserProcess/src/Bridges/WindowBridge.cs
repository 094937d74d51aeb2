/*
 * Exposes window-management functions to page JavaScript as members of a "window" object on the
 * parent bridge, and turns each JS call into Win32 calls on a target window. The target is the
 * main window handle given to the constructor, unless the options object passes a numeric "handle"
 * property. The constructor registers every callback with a V8Handler and caches that handle. Most
 * setters end by returning the result of CreateMainScreenInfo, which holds the DPI and bounds of
 * the monitor nearest the main window. Most calls that read or set positions run inside
 * User32.WithDpiUnawareness.
 */
using Xilium.CefGlue.BrowserProcess.DisplaySettings;
using Xilium.CefGlue.BrowserProcess.Interop;
using System;
using System.Diagnostics;
using System.Linq;
using Xilium.CefGlue;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    public class WindowBridge : BaseBridge
    {
        /// <summary>
        /// Builds the "window" child object under parentBridge and routes JS calls, by the names
        /// registered in the constructor, to the callbacks here.
        /// </summary>
        private readonly V8Handler handler;
        private readonly CefV8Value bridge;
        private readonly CefBrowser browser;

        /// <summary>
        /// Default target for every method that accepts a "handle" override, and the window whose
        /// monitor CreateMainScreenInfo always reports.
        /// </summary>
        private readonly nint browserHwnd;
        private readonly int dpi;

        public WindowBridge(CefFrame frame, nint mainWindowHandle, CefBrowser browser, CefV8Value parentBridge) : base(frame)
        {
            // The handler must exist before registration, and the strings passed to
            // RegisterJsFunction are the member names page scripts call.
            this.handler = new V8Handler(parentBridge, "window");
            this.bridge = handler.Bridge;
            this.browser = browser;
            handler.RegisterJsFunction(this.SetFullscreen, "SetFullscreen");
            handler.RegisterJsFunction(this.SetWindowed, "SetWindowed");
            handler.RegisterJsFunction(this.SetResizable, "SetResizable");
            handler.RegisterJsFunction(this.GetBounds, "GetBounds");
            handler.RegisterJsFunction(this.SetBounds, "SetBounds");
            handler.RegisterJsFunction(this.SetAlwaysOnTop, "SetAlwaysOnTop");
            handler.RegisterJsFunction(this.GetWindowHandle, "GetWindowHandle");
            handler.RegisterJsFunction(this.Minimize, "Minimize");
            handler.RegisterJsFunction(this.Restore, "Restore");

            this.browserHwnd = mainWindowHandle;
            // Read once at construction; CreateMainScreenInfo queries the DPI again on each call
            // instead of using this value.
            this.dpi = User32.GetDpiForWindow(this.browserHwnd);
        }

        /// <summary>
        /// Win32 ShowWindow returns whether the window was visible before the call, so the returned
        /// bool is that earlier state rather than a success flag.
        /// </summary>
        private CefV8Value Minimize(CefV8Value obj, CefV8Value[] arguments)
        {
            var hwnd = this.browserHwnd;
            if (arguments.Length >= 1 && arguments[0].IsObject)
            {
                // A missing or non-integer "handle" yields null, so the main window stays the
                // target.
                hwnd = arguments[0].GetIntProperty("handle") ?? hwnd;
            }
            return CefV8Value.CreateBool(User32.ShowWindow(hwnd, SW.MINIMIZE) == BOOL.TRUE);
        }

        private static readonly int SC_RESTORE = 0xF120;

        /// <summary>
        /// Runs four steps in order: a restore show, a synchronous SC_RESTORE system command, a
        /// foreground request, then a topmost z-order change with SWP.NOSIZE | SWP.NOMOVE so
        /// position and size are untouched.
        /// </summary>
        private CefV8Value Restore(CefV8Value obj, CefV8Value[] arguments)
        {
            var hwnd = this.browserHwnd;
            if (arguments.Length >= 1 && arguments[0].IsObject)
            {
                hwnd = arguments[0].GetIntProperty("handle") ?? hwnd;
            }

            User32.ShowWindow(hwnd, SW.Restore);
            User32.SendMessageW(hwnd, WM.SYSCOMMAND, SC_RESTORE, nint.Zero);

            User32.SetForegroundWindow(hwnd);

            // Assigned inside the lambda, so it has to be declared outside it; the JS result
            // reflects only the SetWindowPos outcome.
            BOOL res = BOOL.FALSE;

            User32.WithDpiUnawareness(() =>
            {
                res = User32.SetWindowPos(hwnd, User32.HWND_TOPMOST, 0, 0, 0, 0, SWP.NOSIZE | SWP.NOMOVE | SWP.SHOWWINDOW);
            });

            return CefV8Value.CreateBool(res == BOOL.TRUE);
        }

        /// <summary>
        /// Looks up a window by the first criterion that is present, in this priority: processName,
        /// windowClassName, title, processId. For example, {title: "X", processId: 5} searches by
        /// title only. Returns null when no object is passed or nothing is found.
        /// </summary>
        private CefV8Value GetWindowHandle(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 1 && arguments[0].IsObject)
            {
                var windowClassName = arguments[0].GetStringProperty("windowClassName");
                var processName = arguments[0].GetStringProperty("processName");
                var title = arguments[0].GetStringProperty("title");
                var processId = arguments[0].GetIntProperty("processId");

                nint targetWindowHandle = nint.Zero;

                if (!String.IsNullOrEmpty(processName))
                {
                    // Takes the first process with that name; a process with no main window has
                    // handle zero and falls through to the null return below.
                    var process = Process.GetProcessesByName(processName).FirstOrDefault();
                    if (process == null) return null;
                    targetWindowHandle = process.MainWindowHandle;
                }
                else if (!String.IsNullOrEmpty(windowClassName))
                {
                    // With a zero parent and zero child-after, FindWindowEx searches top-level
                    // windows and returns the first match.
                    targetWindowHandle = User32.FindWindowEx(IntPtr.Zero, IntPtr.Zero, windowClassName, null);
                }
                else if (!string.IsNullOrEmpty(title))
                {
                    targetWindowHandle = User32.FindWindowEx(IntPtr.Zero, IntPtr.Zero, null, title);
                }
                else if (processId != null)
                {
                    // Enumerates every process and compares Ids, returning null when none matches.
                    var process = Process.GetProcesses().FirstOrDefault(p => p.Id == processId.Value);
                    if (process == null) return null;
                    targetWindowHandle = process.MainWindowHandle;
                }

                if (targetWindowHandle == nint.Zero) return null;

                // The handle is passed to JS as an int, the same form the other methods read back
                // through GetIntProperty("handle").
                return CefV8Value.CreateInt((int)targetWindowHandle);
            }
            return null;
        }

        /// <summary>
        /// Options: "start" is the monitor number to begin on (default 1), "span" is how many
        /// monitors to cover, "monitors" is an explicit list, and "handle" is the target. The
        /// fullscreen app message is sent synchronously before any repositioning.
        /// </summary>
        private CefV8Value SetFullscreen(CefV8Value obj, CefV8Value[] arguments)
        {
            var screenStart = 1;
            var screenSpan = 1;
            int[]? monitorNumbers = null;
            var handle = this.browserHwnd;

            if (arguments.Length >= 1)
            {
                var screenInfoObj = arguments[0];
                if (screenInfoObj?.IsObject == true)
                {
                    screenStart = screenInfoObj.GetIntProperty("start") ?? screenStart;
                    screenSpan = screenInfoObj.GetIntProperty("span") ?? screenSpan;
                    monitorNumbers = screenInfoObj.GetIntArrayProperty("monitors");
                    handle = screenInfoObj.GetIntProperty("handle") ?? handle;
                }
            }

            User32.SendMessageW(handle, WM.APP_MAINWIN_SETFULLSCREEN, nint.Zero, nint.Zero);

            User32.ShowWindow(handle, SW.Restore);
            User32.SetForegroundWindow(handle);

            User32.WithDpiUnawareness(() =>
            {
                var allMonitors = Display.LoadMonitorsInfo();
                // Matches on the monitor Number. If no monitor has that number, the monitor with
                // the largest X is used instead; for example, start=3 with only two monitors picks
                // the rightmost one.
                var mainScreenInfo = allMonitors.FirstOrDefault(m => m.Item1.Number == screenStart);
                if (mainScreenInfo == null && allMonitors.Count > 0)
                {
                    mainScreenInfo = allMonitors.OrderByDescending(m => m.Item1.X).First();
                }

                if (mainScreenInfo != null && allMonitors.Count > 0)
                {
                    var left = mainScreenInfo.Item1.UnawareBounds.Left;
                    var top = mainScreenInfo.Item1.UnawareBounds.Top;
                    var right = mainScreenInfo.Item1.UnawareBounds.Right;
                    var bottom = mainScreenInfo.Item1.UnawareBounds.Bottom;

                    // An explicit list with two or more entries takes precedence over span, and a
                    // one-entry list is ignored. The bounds become the box around the start
                    // monitor and every listed monitor. Example: start monitor 0..1920 plus a
                    // listed monitor at 1920..3840 gives left 0 and right 3840.
                    if (monitorNumbers != null && monitorNumbers.Length > 1)
                    {
                        foreach (var monInfo in allMonitors.Where(m => monitorNumbers.Contains(m.Item1.Number) && m.Item1.Number != screenStart).ToList())
                        {
                            var l = monInfo.Item1.UnawareBounds.Left;
                            var t = monInfo.Item1.UnawareBounds.Top;
                            var r = monInfo.Item1.UnawareBounds.Right;
                            var b = monInfo.Item1.UnawareBounds.Bottom;

                            left = Math.Min(left, l);
                            right = Math.Max(right, r);
                            top = Math.Min(top, t);
                            bottom = Math.Max(bottom, b);
                        }
                    }
                    else if (screenSpan > 1)
                    {
                        // ToList runs the filter before the loop widens right, so candidates are
                        // compared against the start monitor's right edge. The nearest span-1
                        // monitors starting at or beyond that edge are added. Example: start
                        // monitor 0..1920 with span 3 and monitors at X 1920 and 3840 gives right
                        // 5760. Top and bottom take the min and max, so monitors of different
                        // heights produce their bounding box.
                        foreach (var monInfo in allMonitors
                            .Where(m => m.Item1.X >= right)
                            .OrderBy(m => m.Item1.X)
                            .Take(screenSpan - 1)
                            .ToList())
                        {
                            var l = monInfo.Item1.UnawareBounds.Left;
                            var t = monInfo.Item1.UnawareBounds.Top;
                            var r = monInfo.Item1.UnawareBounds.Right;
                            var b = monInfo.Item1.UnawareBounds.Bottom;

                            left = Math.Min(left, l);
                            right = Math.Max(right, r);
                            top = Math.Min(top, t);
                            bottom = Math.Max(bottom, b);
                        }
                    }

                    // Width and height come from the combined edges, and the window is made
                    // topmost and shown with its frame recalculated.
                    User32.SetWindowPos(handle, User32.HWND_TOPMOST, left, top, right - left, bottom - top,
                        SWP.FRAMECHANGED | SWP.SHOWWINDOW);
                }
            });

            // Returns the screen info object, not a success flag.
            return CreateMainScreenInfo();
        }

        /// <summary>
        /// The origin comes from the primary monitor's top-left corner. The window is then placed
        /// 100 pixels right and down with a fixed 640 by 1138 size, not topmost, and without DPI
        /// unawareness or SWP.SHOWWINDOW. The windowed app message is posted asynchronously only
        /// after the move.
        /// </summary>
        private CefV8Value SetWindowed(CefV8Value obj, CefV8Value[] arguments)
        {
            var monitors = Display.LoadMonitorsInfo();

            RECT rect = default;
            nint targetWindowHandle = this.browserHwnd;

            if (arguments.Length >= 1)
            {
                var screenInfoObj = arguments[0];
                if (screenInfoObj?.IsObject == true)
                {
                    targetWindowHandle = screenInfoObj.GetIntProperty("handle") ?? targetWindowHandle;
                }
            }

            var mainScreenInfo = monitors.FirstOrDefault(m => m.Item1.IsPrimary);
            if (mainScreenInfo != null)
            {
                rect.left = mainScreenInfo.Item1.X;
                rect.top = mainScreenInfo.Item1.Y;
                rect.right = mainScreenInfo.Item1.X + mainScreenInfo.Item1.Width;
                rect.bottom = mainScreenInfo.Item1.Y + mainScreenInfo.Item1.Height;
            }
            else
            {
                // Used only when no monitor is flagged primary; it reads the main window's rect
                // even when "handle" points elsewhere.
                User32.GetWindowRect(this.browserHwnd, ref rect);
            }

            User32.SetWindowPos(targetWindowHandle, User32.HWND_NOTOPMOST, rect.left + 100, rect.top + 100, 640, 1138, SWP.FRAMECHANGED);
            User32.PostMessageW(targetWindowHandle, WM.APP_MAINWIN_SETWINDOWED, nint.Zero, nint.Zero);

            return CreateMainScreenInfo();
        }

        /// <summary>
        /// Accepts either a bool or an object {handle, resizable}; an object without "resizable"
        /// counts as true. With no arguments or any other argument type, it returns null and
        /// changes nothing. Only the WS.SIZEFRAME style bit is changed.
        /// </summary>
        private CefV8Value SetResizable(CefV8Value obj, CefV8Value[] arguments)
        {
            var hwnd = this.browserHwnd;
            if (arguments.Length == 0) return null;
            bool resizable = true;

            if (arguments.Length >= 1)
            {
                var optionsObj = arguments[0];
                if (optionsObj?.IsObject == true)
                {
                    hwnd = optionsObj.GetIntProperty("handle") ?? hwnd;
                    resizable = optionsObj.GetBoolProperty("resizable") ?? resizable;
                }
                else if (optionsObj?.IsBool == true)
                {
                    resizable = arguments[0].GetBoolValue();
                }
                else return null;
            }

            // Read-modify-write of the current style, so every other style bit is kept.
            var style = (WS)User32.GetWindowLong(hwnd, GWL.STYLE);

            if (!resizable)
            {
                style &= ~WS.SIZEFRAME;
                style &= ~WS.SIZEFRAME;
            }
            else {
                style |= WS.SIZEFRAME;
                style |= WS.SIZEFRAME;
            }

            // The style is widened through long before the cast to nint expected by SetWindowLong.
            User32.SetWindowLong(hwnd, GWL.STYLE, (nint)(long)style);

            return CreateMainScreenInfo();
        }

        /// <summary>
        /// MONITOR.DEFAULTTONEAREST makes a window outside all monitors still resolve to one.
        /// rcMonitor gives the full monitor rectangle, read under DPI unawareness. The result has
        /// the shape {dpi, mainScreen: {x, y, width, height}}.
        /// </summary>
        private CefV8Value CreateMainScreenInfo()
        {
            MONITORINFOEXW monInfo = new MONITORINFOEXW(null);

            User32.WithDpiUnawareness(() =>
            {
                User32.GetMonitorInfoW(
                    User32.MonitorFromWindow(browserHwnd, MONITOR.DEFAULTTONEAREST),
                    ref monInfo);
            });


            var info = CefV8Value.CreateObject(null);
            info.SetValue("dpi", CefV8Value.CreateInt(User32.GetDpiForWindow(this.browserHwnd)));
            var bounds = CefV8Value.CreateObject(null);
            bounds.SetValue("x", CefV8Value.CreateInt(monInfo.rcMonitor.X));
            bounds.SetValue("y", CefV8Value.CreateInt(monInfo.rcMonitor.Y));
            bounds.SetValue("width", CefV8Value.CreateInt(monInfo.rcMonitor.Width));
            bounds.SetValue("height", CefV8Value.CreateInt(monInfo.rcMonitor.Height));

            info.SetValue("mainScreen", bounds);
            return info;
        }

        /// <summary>
        /// Converts the target window's edge rectangle into size. For example, a rect of (100, 50,
        /// 740, 530) gives width 640 and height 480.
        /// </summary>
        public CefV8Value GetBounds(CefV8Value obj, CefV8Value[] arguments)
        {
            RECT rect = default;
            nint targetWindowHandle = this.browserHwnd;
            if (arguments.Length >= 1)
            {
                var arg = arguments[0];
                if (arg?.IsObject == true)
                {
                    targetWindowHandle = arg.GetIntProperty("handle") ?? targetWindowHandle;
                }
            }

            User32.WithDpiUnawareness(() =>
            {
                User32.GetWindowRect(targetWindowHandle, ref rect);
            });

            var retVal = CefV8Value.CreateObject(null);
            retVal.SetValue("x", CefV8Value.CreateInt(rect.left));
            retVal.SetValue("y", CefV8Value.CreateInt(rect.top));
            retVal.SetValue("width", CefV8Value.CreateInt(rect.right - rect.left));
            retVal.SetValue("height", CefV8Value.CreateInt(rect.bottom - rect.top));
            // Nests the whole screen info object, so the monitor rectangle is found at
            // mainScreen.mainScreen and the DPI at mainScreen.dpi.
            retVal.SetValue("mainScreen", CreateMainScreenInfo());
            return retVal;
        }

        /// <summary>
        /// The window moves only when x, y, width and height are all present; otherwise nothing
        /// moves, but screen info is still returned. "topMost" selects HWND_TOPMOST, and anything
        /// else selects HWND_TOP.
        /// </summary>
        public CefV8Value SetBounds(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length == 0) return null;
            var targetWindowHandle = this.browserHwnd;
            int? left = arguments[0].GetIntProperty("x");
            int? top = arguments[0].GetIntProperty("y");
            int? width = arguments[0].GetIntProperty("width");
            int? height = arguments[0].GetIntProperty("height");
            bool topMost = arguments[0].GetBoolProperty("topMost") ?? false;
            targetWindowHandle = arguments[0].GetIntProperty("handle") ?? targetWindowHandle;

            if (left.HasValue && top.HasValue && width.HasValue && height.HasValue)
            {
                User32.WithDpiUnawareness(() =>
                {
                    User32.SetWindowPos(targetWindowHandle, topMost ? User32.HWND_TOPMOST : User32.HWND_TOP,
                        left.Value,
                        top.Value,
                        width.Value,
                        height.Value,
                        SWP.FRAMECHANGED);
                });
            }
            return CreateMainScreenInfo();
        }

        public CefV8Value SetAlwaysOnTop(CefV8Value obj, CefV8Value[] arguments)
        {
            return null;
        }
    }
}
