using Xilium.CefGlue.BrowserProcess.Interop;

namespace Xilium.CefGlue.BrowserProcess.DisplaySettings
{
    /// <summary>
    /// One monitor as the display bridge reports it: its names, number, current mode, place,
    /// scaling and its rectangle as a DPI-unaware program sees it.
    /// </summary>
    public class MonitorInfo
    {
        public string Id { get; set; } = "";
        public string DevicePath { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Name2 { get; set; }
        public int Number { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
        public int ScreenRefreshRate { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public bool IsPrimary { get; set; }
        public DpiValue Dpis { get; set; } = new DpiValue();
        public RECT UnawareBounds { get; set; }
    }

    /// <summary>
    /// A monitor's source: its adapter LUID and source id.
    /// </summary>
    public struct MonitorId
    {
        public uint LowPart;
        public int HighPart;
        public uint Source;
    }

    /// <summary>
    /// A monitor's scaling range and current scaling, in percent.
    /// </summary>
    public struct DPIScalingInfo
    {
        public MonitorId id;
        public int minimum;
        public int maximum;
        public int current;
        public int recommended;
    }
}
