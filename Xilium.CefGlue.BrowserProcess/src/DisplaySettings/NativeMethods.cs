/*
 * P/Invoke declarations and struct layouts for two Windows display APIs: the classic monitor
 * enumeration and display-mode calls, and the DisplayConfig calls for paths, names and DPI
 * scaling. GetDisplayConfigBufferSizes sizes the arrays that QueryDisplayConfig then fills. Each
 * path's source or target adapterId and id go into a request header for DisplayConfigGetDeviceInfo
 * or DisplayConfigSetDeviceInfo. The structs are sequential so their fields line up with the
 * native ones.
 */
using System;
using System.Runtime.InteropServices;
using Xilium.CefGlue.BrowserProcess.Interop;

namespace Xilium.CefGlue.BrowserProcess.DisplaySettings
{
    /// <summary>
    /// The user32 monitor and DisplayConfig calls of the display settings.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Bit of MONITORINFOEX.dwFlags that marks the primary monitor; test it with a bitwise and.
        /// </summary>
        public const uint MONITORINFOF_PRIMARY = 1;

        /// <summary>
        /// EnumDisplayMonitors calls this once per monitor, passing its rectangle in virtual-screen
        /// coordinates; returning false stops the enumeration.
        /// </summary>
        public delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

        /// <summary>
        /// The callback runs during this call, so the delegate only has to stay alive until the
        /// call returns.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumDelegate lpfnEnum, IntPtr dwData);

        /// <summary>
        /// lpmi.cbSize must be set to the struct's marshalled size before the call.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        /// <summary>
        /// Returns 0 on success; the two counts size the arrays passed to QueryDisplayConfig.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetDisplayConfigBufferSizes(QUERY_DEVICE_CONFIG_FLAGS flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

        /// <summary>
        /// On input the counts are the array lengths; on output they are the number of elements
        /// filled. If the topology changes after the sizes were read, the call fails and the sizes
        /// must be read again.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int QueryDisplayConfig(QUERY_DEVICE_CONFIG_FLAGS flags,
            ref uint numPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] pathInfoArray,
            ref uint numModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray,
            IntPtr currentTopologyId);

        /// <summary>
        /// The overloads differ only in the packet; header.type selects the information and
        /// header.size must equal the packet's marshalled size.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DPI_SCALE_GET requestPacket);

        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket);

        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket);

        /// <summary>
        /// scaleRel is on the same relative scale as the minScaleRel, curScaleRel and maxScaleRel
        /// values that the get packet returns.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int DisplayConfigSetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DPI_SCALE_SET requestPacket);

        /// <summary>
        /// Passing -1 as modeNum reads the current mode; devMode.dmSize must be set first.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool EnumDisplaySettingsW(string? deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// Returns 0 on success; only the fields flagged in devMode.dmFields are applied.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int ChangeDisplaySettingsExW(string? deviceName, ref DEVMODE devMode, IntPtr hwnd, uint flags, IntPtr lParam);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    public enum QUERY_DEVICE_CONFIG_FLAGS : uint
    {
        /// <summary>
        /// Limits the query to paths that are currently in use.
        /// </summary>
        QDC_ONLY_ACTIVE_PATHS = 0x00000002,
    }

    public enum DISPLAYCONFIG_DEVICE_INFO_TYPE : int
    {
        DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1,
        DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public int type;
        public int size;
        public LUID adapterId;
        /// <summary>
        /// Source or target id taken from a path; together with adapterId it identifies the device
        /// being asked about.
        /// </summary>
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_SOURCE_DPI_SCALE_GET
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public int minScaleRel;
        public int curScaleRel;
        public int maxScaleRel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_SOURCE_DPI_SCALE_SET
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public int scaleRel;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidManufactureId;
        public ushort edidProductCodeId;
        public uint connectorInstance;
        /// <summary>
        /// The native field is a fixed inline UTF-16 array, so SizeConst keeps the struct's size
        /// and field offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string monitorDevicePath;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_RATIONAL
    {
        public uint Numerator;
        public uint Denominator;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID adapterId;
        public uint id;
        /// <summary>
        /// Index into the mode array returned by the same query.
        /// </summary>
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        /// <summary>
        /// Hertz as a fraction, for example 59940/1000 is 59.94 Hz.
        /// </summary>
        public DISPLAYCONFIG_RATIONAL refreshRate;
        public uint scanLineOrdering;
        public int targetAvailable;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        public uint flags;
    }

    /// <summary>
    /// A source or target mode; nothing here reads one, the query only needs room for each.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    public struct DISPLAYCONFIG_MODE_INFO
    {
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    /// <summary>
    /// The display fields of DEVMODEW; the printer fields keep their places.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DEVMODE_UNION_A
    {
        /// <summary>
        /// Takes the place of the printer fields in the native union, which span the same 16 bytes.
        /// </summary>
        public int dmPositionX;
        public int dmPositionY;
        public uint dmDisplayOrientation;
        public uint dmDisplayFixedOutput;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        /// <summary>
        /// Must be set to the marshalled size of DEVMODE before any call.
        /// </summary>
        public ushort dmSize;
        public ushort dmDriverExtra;
        /// <summary>
        /// Bit mask of the fields that are valid or should be applied.
        /// </summary>
        public uint dmFields;
        public DEVMODE_UNION_A UnionA;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        /// <summary>
        /// In hertz; 0 or 1 means the hardware default rate.
        /// </summary>
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }
}
