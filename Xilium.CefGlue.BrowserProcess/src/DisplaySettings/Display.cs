/*
 * Gathers Windows monitor information and reads and sets DPI scaling and refresh rate.
 * LoadMonitorsInfo joins three sources for each screen: GDI monitor enumeration from
 * GetAllScreens, active display-config paths matched by GDI device name, and current mode settings
 * from DisplayLogic. DPI scaling is read and written as steps relative to the recommended value,
 * mapped onto the DpiVals percentage table. A stable monitor id comes from the EDID stored in the
 * registry for the monitor's device path.
 */
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Xilium.CefGlue.BrowserProcess.Interop;

namespace Xilium.CefGlue.BrowserProcess.DisplaySettings
{
    // This class represents a single display attached to the system
    public class ScreenInfo
    {
        public bool Primary { get; set; }
        public string DeviceName { get; set; } = "";
        public RECT Bounds { get; set; }
        public RECT WorkingArea { get; set; }
    }

    public class Display
    {
        /// <summary>
        /// Scaling percentages in order; a relative scale step is an offset into this table from
        /// the recommended entry.
        /// </summary>
        public static int[] DpiVals = { 100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500 };

        // Helper: Change monitor refresh rate

        public static int ChangeRefreshRate(string id, int frequency)
        {
            // Reading the current mode first means only the refresh rate differs in the settings
            // applied.
            var settings = DisplayLogic.QueryCurrentDisplaySettings(id);
            settings.ScreenRefreshRate = frequency;
            return DisplayLogic.ChangeSettings(settings, out _, id);
        }

        // https://stackoverflow.com/a/36704622

        public static DPIScalingInfo? GetDPIScalingInfo(LUID adapterLUID, uint sourceID)
        {
            // Asks the display-config API for the source's scale as relative steps: current, min
            // and max, counted from the recommended value.
            var dpiGet = new DISPLAYCONFIG_SOURCE_DPI_SCALE_GET
            {
                header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
                {
                    type = DisplayConfigInterop.DISPLAYCONFIG_DEVICE_INFO_GET_DPI_SCALE,
                    size = Marshal.SizeOf(typeof(DISPLAYCONFIG_SOURCE_DPI_SCALE_GET)),
                    adapterId = adapterLUID,
                    id = sourceID,
                },
            };
            var res = NativeMethods.DisplayConfigGetDeviceInfo(ref dpiGet);
            if (res == DisplayConfigInterop.ERROR_SUCCESS)
            {
                // The current step is clamped into [min, max] so it indexes inside the range
                // checked below.
                if (dpiGet.curScaleRel < dpiGet.minScaleRel)
                    dpiGet.curScaleRel = dpiGet.minScaleRel;
                else if (dpiGet.curScaleRel > dpiGet.maxScaleRel)
                    dpiGet.curScaleRel = dpiGet.maxScaleRel;

                // Math.Abs treats the min step as a count of steps below recommended, so
                // recommended sits at index min. Example: min -2, max 3, cur 1 needs at least 6
                // entries, giving recommended DpiVals[2]=150, current DpiVals[3]=175 and maximum
                // DpiVals[5]=225.
                var min = Math.Abs(dpiGet.minScaleRel);
                // If the table is too short for the reported range, null is returned.
                if (DpiVals.Length >= min + dpiGet.maxScaleRel + 1)
                {
                    var dpi = new DPIScalingInfo
                    {
                        id = new MonitorId()
                        {
                            LowPart = adapterLUID.LowPart,
                            HighPart = adapterLUID.HighPart,
                            Source = sourceID,
                        },
                        minimum = 100,
                        maximum = 100,
                        current = 100,
                        recommended = 100,
                    };
                    dpi.current = DpiVals[min + dpiGet.curScaleRel];
                    dpi.recommended = DpiVals[min];
                    dpi.maximum = DpiVals[min + dpiGet.maxScaleRel];
                    return dpi;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets a source's scaling to a percentage and returns whether the API call succeeded. The
        /// request is clamped into the current minimum and maximum, then both it and the
        /// recommended value are looked up in DpiVals. A percentage not in the table, such as 110,
        /// returns false. Example: 175 with recommended 150 gives indexes 3 and 2, so a relative
        /// step of 1 is sent.
        /// </summary>
        public static bool SetDPIScaling(DISPLAYCONFIG_PATH_INFO pathInfo, int dpiPercentToSet)
        {
            var dpi = Display.GetDPIScalingInfo(pathInfo.targetInfo.adapterId, pathInfo.sourceInfo.id);
            if (!dpi.HasValue) return false;
            var dpiInfo = dpi.Value;

            if (dpiPercentToSet < dpiInfo.minimum) dpiPercentToSet = dpiInfo.minimum;
            else if (dpiPercentToSet > dpiInfo.maximum) dpiPercentToSet = dpiInfo.maximum;

            int idx = -1, cidx = -1;
            for (int i = 0; i < DpiVals.Length; ++i)
            {
                if (DpiVals[i] == dpiPercentToSet) idx = i;
                if (DpiVals[i] == dpiInfo.recommended) cidx = i;
            }
            if (idx == -1 || cidx == -1) return false;

            var delta = idx - cidx;

            var setDpi = new DISPLAYCONFIG_SOURCE_DPI_SCALE_SET
            {
                header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
                {
                    type = DisplayConfigInterop.DISPLAYCONFIG_DEVICE_INFO_SET_DPI_SCALE,
                    size = Marshal.SizeOf(typeof(DISPLAYCONFIG_SOURCE_DPI_SCALE_SET)),
                    adapterId = pathInfo.targetInfo.adapterId,
                    id = pathInfo.sourceInfo.id,
                },
                scaleRel = delta,
            };

            return NativeMethods.DisplayConfigSetDeviceInfo(ref setDpi) == DisplayConfigInterop.ERROR_SUCCESS;
        }

        /// <summary>
        /// Lists every monitor GDI enumerates; a monitor whose GetMonitorInfo call fails is left
        /// out.
        /// </summary>
        public static List<ScreenInfo> GetAllScreens()
        {
            var screens = new List<ScreenInfo>();
            NativeMethods.MonitorEnumDelegate del = delegate (IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData)
            {
                MONITORINFOEX mi = new MONITORINFOEX();
                // cbSize must be set before the call so the extended structure with szDevice is
                // filled.
                mi.cbSize = Marshal.SizeOf(typeof(MONITORINFOEX));
                if (NativeMethods.GetMonitorInfo(hMonitor, ref mi))
                {
                    screens.Add(new ScreenInfo
                    {
                        DeviceName = mi.szDevice,
                        Primary = (mi.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0,
                        Bounds = mi.rcMonitor,
                        WorkingArea = mi.rcWork
                    });
                }
                // Returning true continues the enumeration to the next monitor.
                return true;
            };
            NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, del, IntPtr.Zero);
            return screens;
        }
        // return list of decoded monitors

        public static List<Tuple<MonitorInfo, DISPLAYCONFIG_PATH_INFO>> LoadMonitorsInfo()
        {
            try
            {

                var screens = GetAllScreens();
                var paths = DisplayConfigInterop.GetAllMonitorsPathInfo().ToArray();


                // List of screens
                var monitors = new List<Tuple<MonitorInfo, DISPLAYCONFIG_PATH_INFO>>();


                // One-based screen counter used in fallback names and numbers; it also counts
                // screens left out later.
                int i = 0;

                foreach (var s in screens)
                {
                    // Get CONFIG RELATED OBJECTS =================================================
                    i += 1;
                    // The first path whose source GDI name equals the screen's device name; null
                    // when none matches.
                    var cur = paths.FirstOrDefault(p => p.Item2 == s.DeviceName);


                    // Get MONITOR NAME ============================================================
                    // get monitor name, i really don't know if or why
                    // there can be more than one path for a screen, but we just
                    // found the first one in here anyway for now
                    var monitorName = "Display " + i.ToString();
                    DPIScalingInfo? curDpis = null;

                    // get the dpis associated with this display / path
                    string devicePath = "";

                    if (cur != null)
                    {
                        try
                        {
                            // DPI is read with the source's adapter id here, while SetDPIScaling
                            // passes the target's adapter id.
                            curDpis = Display.GetDPIScalingInfo(cur.Item1.sourceInfo.adapterId, cur.Item1.sourceInfo.id);

                            var targetName = DisplayConfigInterop.DeviceTargetNameInfoFromLuid(cur.Item1.targetInfo.adapterId, cur.Item1.targetInfo.id);
                            monitorName = targetName.monitorFriendlyDeviceName;

                            devicePath = targetName.monitorDevicePath;
                        }
                        catch (Exception e)
                        {
                            monitorName = "Display " + i.ToString();
                        }
                    }


                    // GET SCREEN SETTINGS AND COMBINE EVERYTHING
                    try
                    {
                        var settings = DisplayLogic.QueryCurrentDisplaySettings(s.DeviceName);

                        var monitorInfo = new MonitorInfo()
                        {
                            Dpis = new DpiValue()
                            {
                                Current = curDpis is null ? 100 : curDpis.Value.current,
                                Maximum = curDpis is null ? 100 : curDpis.Value.maximum,
                                Minimum = curDpis is null ? 100 :curDpis.Value.minimum,
                                Recommended = curDpis is null ? 100 : curDpis.Value.recommended
                            },

                            Name = string.IsNullOrWhiteSpace(monitorName) ? $"Monitor {i}" : monitorName,

                            Id = s.DeviceName,
                            DevicePath = Display.GetStableMonitorId(devicePath) ?? "",

                            Number = int.TryParse(s.DeviceName.Split("DISPLAY").Last(), out int number) ? number : i,

                            IsPrimary = s.Primary,

                            // current settings
                            ScreenRefreshRate = settings.ScreenRefreshRate,
                            X = settings.Data.UnionA.dmPositionX,
                            Y = settings.Data.UnionA.dmPositionY,

                            Height = settings.Height,
                            Width = settings.Width,

                            UnawareBounds = s.Bounds,
                        };


                        monitors.Add(Tuple.Create(monitorInfo, cur == null ? new DISPLAYCONFIG_PATH_INFO() : cur.Item1));
                    }
                    catch (Exception ex)
                    {
                    }
                }


                return monitors;
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                return new List<Tuple<MonitorInfo, DISPLAYCONFIG_PATH_INFO>>();
            }
        }
        /// <summary>
        /// Turns a monitor device path into an id built from EDID fields. Parts 1 and 2 of the
        /// '#'-separated path name the registry key under Enum\DISPLAY. Null or empty input gives
        /// an empty string. Fewer than three parts, a missing key, an EDID value shorter than 128
        /// bytes or not a byte array, or any exception returns the path unchanged.
        /// </summary>
        public static string GetStableMonitorId(string devicePath)
        {
            if (string.IsNullOrEmpty(devicePath)) return "";
            try
            {
                string[] parts = devicePath.Split('#');
                if (parts.Length < 3) return devicePath;

                string vendorProduct = parts[1];
                string serial = parts[2];
                string regPath = $@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{vendorProduct}\{serial}\Device Parameters";

                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath))
                {
                    if (key == null) return devicePath;
                    object rawEdid = key.GetValue("EDID");
                    if (rawEdid is byte[] bytes && bytes.Length >= 128)
                    {
                        return ParseEdidStableId(bytes);
                    }
                }
            }
            catch { }
            return devicePath;
        }

        private static string ParseEdidStableId(byte[] edid)
        {
            // A stable ID should be based on Vendor + Product Code + Serial Number
            // EDID Header (bytes 0-7) is the same for all monitors

            // 1. Manufacturer ID (Bytes 8-9)
            int mfgCode = (edid[8] << 8) | edid[9];
            // Each letter takes 5 bits, and adding 64 maps 1 to 'A', 2 to 'B' and so on.
            char c1 = (char)(((mfgCode >> 10) & 0x1F) + 64);
            char c2 = (char)(((mfgCode >> 5) & 0x1F) + 64);
            char c3 = (char)((mfgCode & 0x1F) + 64);
            string mfg = $"{c1}{c2}{c3}";

            // 2. Product Code (Bytes 10-11)
            ushort product = (ushort)(edid[10] | (edid[11] << 8));

            // 3. Serial Number (Bytes 12-15) - Fallback if string isn't found
            uint serial = (uint)(edid[12] | (edid[13] << 8) | (edid[14] << 16) | (edid[15] << 24));

            // 4. Search for Display Serial Number in Descriptor blocks (Bytes 54 to 108)
            string descriptorSerial = null;
            // Checks the 18-byte descriptors at offsets 54, 72, 90 and 108.
            for (int i = 54; i <= 108; i += 18)
            {
                if (i + 17 < edid.Length)
                {
                    // Tag for Display Serial Number is 0xFF
                    if (edid[i] == 0 && edid[i + 1] == 0 && edid[i + 3] == 0xFF)
                    {
                        byte[] s = new byte[13];
                        Array.Copy(edid, i + 5, s, 0, 13);
                        // Descriptor text is padded, so newline, carriage return, space and NUL
                        // are trimmed; an empty result falls back to the numeric serial.
                        descriptorSerial = System.Text.Encoding.ASCII.GetString(s).Trim('\n', '\r', ' ', '\0');
                        if (!string.IsNullOrEmpty(descriptorSerial)) break;
                        descriptorSerial = null;
                    }
                }
            }

            string finalSerial = descriptorSerial ?? serial.ToString();
            // The product code is written as four hex digits, giving ids of the form
            // manufacturer-product-serial.
            return $"{mfg}-{product:X4}-{finalSerial}";
        }
    }
}
