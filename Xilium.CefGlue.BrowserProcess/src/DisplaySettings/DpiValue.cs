/*
 * Per-monitor scaling percentages; LoadMonitorsInfo fills them, defaulting to 100.
 */
namespace Xilium.CefGlue.BrowserProcess.DisplaySettings
{
    public class DpiValue
    {
        public int Current;
        public int Minimum;
        public int Maximum;
        public int Recommended;
    }
}
