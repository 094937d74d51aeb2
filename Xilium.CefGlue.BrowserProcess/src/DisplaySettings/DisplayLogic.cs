using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Xilium.CefGlue.BrowserProcess.DisplaySettings
{
    /// <summary>
    /// A display's current mode: the fields the settings change, over the DEVMODE they came from.
    /// </summary>
    public class DisplayModeSettings
    {
        public int ScreenRefreshRate { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public DEVMODE Data;
    }

    /// <summary>
    /// Reads and changes a display's mode through EnumDisplaySettings / ChangeDisplaySettingsEx.
    /// </summary>
    public static class DisplayLogic
    {
        private const int ENUM_CURRENT_SETTINGS = -1;
        private const uint DM_PELSWIDTH = 0x00080000;
        private const uint DM_PELSHEIGHT = 0x00100000;
        private const uint DM_DISPLAYFREQUENCY = 0x00400000;
        private const uint CDS_UPDATEREGISTRY = 0x00000001;
        private const int DISP_CHANGE_RESTART = 1;

        /// <summary>
        /// The current mode of the display with this GDI name (e.g. \\.\DISPLAY1); throws when the
        /// display is unknown.
        /// </summary>
        public static DisplayModeSettings QueryCurrentDisplaySettings(string gdiDeviceName)
        {
            var mode = new DEVMODE { dmSize = (ushort)Marshal.SizeOf(typeof(DEVMODE)) };
            if (!NativeMethods.EnumDisplaySettingsW(gdiDeviceName, ENUM_CURRENT_SETTINGS, ref mode))
            {
                throw new Win32Exception($"EnumDisplaySettings failed for {gdiDeviceName}");
            }
            return new DisplayModeSettings
            {
                ScreenRefreshRate = (int)mode.dmDisplayFrequency,
                Width = (int)mode.dmPelsWidth,
                Height = (int)mode.dmPelsHeight,
                Data = mode,
            };
        }

        /// <summary>
        /// Applies the size and refresh rate and stores them; returns the DISP_CHANGE result.
        /// </summary>
        public static int ChangeSettings(DisplayModeSettings settings, out bool restartRequired, string gdiDeviceName)
        {
            var mode = settings.Data;
            mode.dmSize = (ushort)Marshal.SizeOf(typeof(DEVMODE));
            mode.dmPelsWidth = (uint)settings.Width;
            mode.dmPelsHeight = (uint)settings.Height;
            mode.dmDisplayFrequency = (uint)settings.ScreenRefreshRate;
            mode.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
            var result = NativeMethods.ChangeDisplaySettingsExW(gdiDeviceName, ref mode, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
            restartRequired = result == DISP_CHANGE_RESTART;
            return result;
        }
    }
}
