/*
 * Exposes monitor information and display controls to page JavaScript as a "display" object
 * attached to the parent bridge. LoadMonitorsCefV8Value converts the list from
 * Display.LoadMonitorsInfo into a V8 array, both for the initial "screens" property and for every
 * later refresh. A static SystemEvents.DisplaySettingsChanged subscription drives
 * RaiseDisplayChanged, which posts a render task that replaces "screens" and calls the page's
 * optional "ondisplaychanged" callback. The three registered JS functions return promises through
 * ExecutePromise. The two setters read their arguments at call time, then look up the target
 * screen by its number inside the promise work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xilium.CefGlue.BrowserProcess.DisplaySettings;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    public class DisplayBridge : BaseBridge
    {
        private readonly V8Handler handler;
        /// <summary>
        /// The JS object that holds "screens" and the registered functions. It is kept in a field
        /// so RaiseDisplayChanged can rewrite "screens" after construction.
        /// </summary>
        private readonly CefV8Value bridge;

        public DisplayBridge(CefFrame frame, CefV8Value parentBridge)
            : base(frame)
        {
            handler = new V8Handler(parentBridge, "display");
            bridge = handler.Bridge;
            // "screens" is filled at construction, so the page can read it without calling
            // GetAllScreens first.
            bridge.SetValue("screens", LoadMonitorsCefV8Value(Display.LoadMonitorsInfo()),
                CefV8PropertyAttribute.None);
            handler.RegisterJsFunction(GetAllScreens, nameof(GetAllScreens));
            handler.RegisterJsFunction(SetDPIScaling, nameof(SetDPIScaling));
            handler.RegisterJsFunction(SetRefreshRate, nameof(SetRefreshRate));
            // The event is static, so it keeps a reference to this bridge until Dispose removes
            // the handler.
            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            RaiseDisplayChanged();
        }

        public void RaiseDisplayChanged()
        {
            // A disposed bridge posts nothing, so the event is ignored after Dispose.
            if (IsDisposed)
            {
                return;
            }
            
            // Monitor information is read before the task is posted. Only the V8 conversion and
            // the property updates run inside the render task.
            var screens = Display.LoadMonitorsInfo();
            PostRenderTask(context =>
            {
                try
                {
                    // The callback is looked up on every change, so the page may assign or replace
                    // "ondisplaychanged" at any time. When it is absent, "screens" is still
                    // updated.
                    var onChanged = bridge.GetFunctionProperty("ondisplaychanged");
                    var screensValue = LoadMonitorsCefV8Value(screens);
                    bridge.SetValue("screens", screensValue, CefV8PropertyAttribute.None);
                
                    // The callback gets a null receiver and a single argument: the same array just
                    // stored on "screens". Any exception in this block is dropped by the empty
                    // catch, so it does not leave the posted task.
                    onChanged?.ExecuteFunctionWithContext(context, null, new []{screensValue});
                }
                catch (Exception)
                {

                }
            });
        }

        protected override void Dispose(bool disposing)
        {
            // Removes the static subscription before the base disposal runs, so the system event
            // no longer references this bridge.
            SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Get all screens, via a Promise.
        /// </summary>
        public CefV8Value GetAllScreens(CefV8Value obj, CefV8Value[] arguments)
        {
            // The outer lambda reads the monitor list. The function it returns builds the V8 array
            // only when ExecutePromise calls it.
            return ExecutePromise((ct) => // Synchrone
            {
                var screens = Display.LoadMonitorsInfo();
                return () => // Asynchrone
                    LoadMonitorsCefV8Value(screens);
            });
        }

        /// <summary>
        /// Builds one plain object per monitor, in list order, reading only Item1 of each tuple. A
        /// null DevicePath or Name2 becomes an empty string.
        /// </summary>
        private static CefV8Value LoadMonitorsCefV8Value(List<Tuple<MonitorInfo, DISPLAYCONFIG_PATH_INFO>>  monitorsInfo)
        {
            var result = CefV8Value.CreateArray(monitorsInfo.Count);
            for (var i = 0; i < monitorsInfo.Count; i++)
            {
                var mi = monitorsInfo[i].Item1;
                var item = CefV8Value.CreateObject(null, null);
                item.SetValue("id", CefV8Value.CreateString(mi.Id), CefV8PropertyAttribute.None);
                item.SetValue("devicePath", CefV8Value.CreateString(mi.DevicePath ?? ""), CefV8PropertyAttribute.None);
                item.SetValue("number", CefV8Value.CreateInt(mi.Number), CefV8PropertyAttribute.None);
                item.SetValue("isPrimary", CefV8Value.CreateBool(mi.IsPrimary), CefV8PropertyAttribute.None);
                item.SetValue("name", CefV8Value.CreateString(mi.Name), CefV8PropertyAttribute.None);
                item.SetValue("name2", CefV8Value.CreateString(mi.Name2 ?? ""), CefV8PropertyAttribute.None);
                item.SetValue("height", CefV8Value.CreateInt(mi.Height), CefV8PropertyAttribute.None);
                item.SetValue("width", CefV8Value.CreateInt(mi.Width), CefV8PropertyAttribute.None);
                item.SetValue("screenRefreshRate", CefV8Value.CreateInt(mi.ScreenRefreshRate), CefV8PropertyAttribute.None);
                item.SetValue("x", CefV8Value.CreateInt(mi.X), CefV8PropertyAttribute.None);
                item.SetValue("y", CefV8Value.CreateInt(mi.Y), CefV8PropertyAttribute.None);
                // The double cast keeps the fraction. A current DPI value of 150 gives a scale
                // factor of 1.5, whereas integer division would give 1.
                item.SetValue("scaleFactor",
                    CefV8Value.CreateDouble((double)mi.Dpis.Current / 100), 
                    CefV8PropertyAttribute.None);

                // The raw DPI values are also exposed as integers, next to the derived
                // scaleFactor.
                var jsDpis = CefV8Value.CreateObject(null, null);
                jsDpis.SetValue("current", CefV8Value.CreateInt(mi.Dpis.Current), CefV8PropertyAttribute.None);
                jsDpis.SetValue("minimum", CefV8Value.CreateInt(mi.Dpis.Minimum), CefV8PropertyAttribute.None);
                jsDpis.SetValue("maximum", CefV8Value.CreateInt(mi.Dpis.Maximum), CefV8PropertyAttribute.None);
                jsDpis.SetValue("recommended", CefV8Value.CreateInt(mi.Dpis.Recommended), CefV8PropertyAttribute.None);
                item.SetValue("dpis", jsDpis, CefV8PropertyAttribute.None);

                var jsUnawareBounds = CefV8Value.CreateObject(null, null);
                item.SetValue("unawareBounds", jsUnawareBounds, CefV8PropertyAttribute.None);
                // Position and size come from the unaware rectangle, for example a rectangle of
                // 0,0 to 1920,1080 gives x 0, y 0, a width of 1920 and a height of 1080.
                jsUnawareBounds.SetValue("height", CefV8Value.CreateInt(mi.UnawareBounds.Bottom - mi.UnawareBounds.Top), CefV8PropertyAttribute.None);
                jsUnawareBounds.SetValue("width", CefV8Value.CreateInt(mi.UnawareBounds.Right - mi.UnawareBounds.Left), CefV8PropertyAttribute.None);
                jsUnawareBounds.SetValue("x", CefV8Value.CreateInt(mi.UnawareBounds.Left), CefV8PropertyAttribute.None);
                jsUnawareBounds.SetValue("y", CefV8Value.CreateInt(mi.UnawareBounds.Top), CefV8PropertyAttribute.None);

                result.SetValue(i, item);
            }
            return result;
        }

        /// <summary>
        /// Set the new DPI Scaling for a given screen, via a Promise.
        /// </summary>
        public CefV8Value SetDPIScaling(CefV8Value obj, CefV8Value[] arguments)
        {
            // Arguments are parsed on the calling thread, before the promise work starts. If the
            // first argument is missing or is not an object, both values stay null and the promise
            // work does nothing.
            int? number = null, dpi = null;
            if (arguments.Length > 0 && arguments[0].IsObject)
            {
                number = arguments[0].GetIntProperty("number");
                if (number != null)
                {
                    // "dpi" is only read once "number" was found, so an object without "number"
                    // leaves both values null.
                    dpi = arguments[0].GetIntProperty("dpi");
                }
            }
            
            return ExecutePromise(ct => // Synchrone
            {
                if (dpi != null && number != null)
                {
                    // The monitor list is reloaded at apply time, and the first monitor whose
                    // Number matches is used. Its Item2 path info, not its id, is what
                    // Display.SetDPIScaling receives.
                    var match = Display.LoadMonitorsInfo().FirstOrDefault(m => m.Item1.Number == number);
                    // if no screen is found, do nothing.
                    if (match != null && dpi != null)
                    {
                        Display.SetDPIScaling(match.Item2, dpi.Value);
                    }
                }
            });
        }

        /// <summary>
        /// Set the new refresh Rate for a given screen, via a Promise.
        /// </summary>
        public CefV8Value SetRefreshRate(CefV8Value obj, CefV8Value[] arguments)
        {
            int? number = null, frequency = null;
            if (arguments.Length > 0 && arguments[0].IsObject)
            {
                // Same parsing as SetDPIScaling, with "frequency" read only when "number" is
                // present.
                number = arguments[0].GetIntProperty("number");
                if (number != null)
                {
                    frequency = arguments[0].GetIntProperty("frequency");
                }
            }
            
            return ExecutePromise(ct => // Synchrone
            {
                if (frequency != null && number != null)
                {
                    // Matching is again by Number, on a fresh monitor list. Here the monitor's Id
                    // from Item1 is passed to Display.ChangeRefreshRate.
                    var match = Display.LoadMonitorsInfo().FirstOrDefault(m => m.Item1.Number == number);
                    // if no screen is found, do nothing.
                    if (match != null && frequency != null)
                    {
                        Display.ChangeRefreshRate(match.Item1.Id, frequency.Value);
                    }
                }
            });
        }
    }
}
