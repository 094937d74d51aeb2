/*
 * Wraps calls to the Windows display-config API. Each device-info helper fills a header with the
 * structure size, adapter id, id and request type, then calls DisplayConfigGetDeviceInfo.
 * GetAllMonitorsPathInfo sizes buffers, queries the active paths and pairs each with its source's
 * GDI device name, which Display uses to match paths to screens.
 */
using SharpDX;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;


namespace Xilium.CefGlue.BrowserProcess.DisplaySettings
{
    public static class DisplayConfigInterop
    {
        public const int ERROR_SUCCESS = 0;
        /// <summary>
        /// Request types that Display puts in the header of its DPI get and set calls.
        /// </summary>
        public static int DISPLAYCONFIG_DEVICE_INFO_GET_DPI_SCALE = -3;
        public static int DISPLAYCONFIG_DEVICE_INFO_SET_DPI_SCALE = -4;


        /// <summary>
        /// Returns the target's friendly name, or an empty string when the call fails or throws.
        /// </summary>
        public static string MonitorFriendlyName(LUID adapterId, uint targetId)
        {
            try
            {
                var deviceName = new DISPLAYCONFIG_TARGET_DEVICE_NAME();
                deviceName.header.size = Marshal.SizeOf(typeof(DISPLAYCONFIG_TARGET_DEVICE_NAME));
                deviceName.header.adapterId = adapterId;
                deviceName.header.id = targetId;
                deviceName.header.type = (int)DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
                var error = NativeMethods.DisplayConfigGetDeviceInfo(ref deviceName);
                if (error != ERROR_SUCCESS)
                {
                    throw new Win32Exception(error);
                }
                return deviceName.monitorFriendlyDeviceName;
            }
            catch (Exception)
            {
            }
            return "";
        }


        // helper method to retrieve the information about display source (GDI device name) 
        // by adapter ID and target ID of display
        public static DISPLAYCONFIG_SOURCE_DEVICE_NAME DeviceSourceNameInfoFromLuid(LUID adapterId, uint targetId)
        {
            DISPLAYCONFIG_SOURCE_DEVICE_NAME deviceName = new DISPLAYCONFIG_SOURCE_DEVICE_NAME();
            deviceName.header.size = Marshal.SizeOf(typeof(DISPLAYCONFIG_SOURCE_DEVICE_NAME));
            deviceName.header.adapterId = adapterId;
            deviceName.header.id = targetId;
            deviceName.header.type = (int)DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;

            var error = NativeMethods.DisplayConfigGetDeviceInfo(ref deviceName);
            if (error != ERROR_SUCCESS)
            {
                throw new Win32Exception(error);
            }

            return deviceName;
        }


        // helper method to retrieve the information about target device object
        // by adapter ID and target ID of display
        public static DISPLAYCONFIG_TARGET_DEVICE_NAME DeviceTargetNameInfoFromLuid(LUID adapterId, uint targetId)
        {
            DISPLAYCONFIG_TARGET_DEVICE_NAME deviceName = new DISPLAYCONFIG_TARGET_DEVICE_NAME();
            deviceName.header.size = Marshal.SizeOf(typeof(DISPLAYCONFIG_TARGET_DEVICE_NAME));
            deviceName.header.adapterId = adapterId;
            deviceName.header.id = targetId;
            deviceName.header.type = (int)DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;

            var error = NativeMethods.DisplayConfigGetDeviceInfo(ref deviceName);
            if (error != ERROR_SUCCESS)
            {
                throw new Win32Exception(error);
            }

            return deviceName;
        }


        /// <summary>
        /// Lazy iterator: nothing is queried until enumeration starts, so Win32Exceptions surface
        /// there, in Display at ToArray. Each yielded path also costs a source-name lookup, which
        /// can throw part way through.
        /// </summary>
        public static IEnumerable<Tuple<DISPLAYCONFIG_PATH_INFO, string>> GetAllMonitorsPathInfo()
        {
            // Get the size of buffers for QueryDisplayConfig call
            uint pathCount, modeCount;
            var error = NativeMethods.GetDisplayConfigBufferSizes(QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, out pathCount, out modeCount);
            if (error != ERROR_SUCCESS)
            {
                throw new Win32Exception(error);
            }
            DISPLAYCONFIG_PATH_INFO[] displayPaths = new DISPLAYCONFIG_PATH_INFO[pathCount];
            DISPLAYCONFIG_MODE_INFO[] displayModes = new DISPLAYCONFIG_MODE_INFO[modeCount];

            // Make a call to QueryDisplayConfig
            error = NativeMethods.QueryDisplayConfig(QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS,
                                           ref pathCount, displayPaths,
                                           ref modeCount, displayModes, System.IntPtr.Zero);
            if (error != ERROR_SUCCESS)
            {
                throw new Win32Exception(error);
            }

            for (int i = 0; i < pathCount; i++)
            {
                var pathInfo = displayPaths[i];
                yield return Tuple.Create(pathInfo, DisplayConfigInterop.DeviceSourceNameInfoFromLuid(displayPaths[i].sourceInfo.adapterId, displayPaths[i].sourceInfo.id).viewGdiDeviceName);
            }
        }
    }
}
