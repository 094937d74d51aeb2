using Windows.Graphics.Capture;
using Windows.UI;

namespace Xilium.CefGlue.BrowserProcess.MediaEncoder;

/// <summary>
/// Makes the capture item for a top-level window.
/// </summary>
public static class CaptureHelper
{
    /// <summary>
    /// The item that captures the window with this handle. A handle that names no window throws.
    /// </summary>
    public static GraphicsCaptureItem CreateItemForWindow(IntPtr hwnd)
    {
        return GraphicsCaptureItem.TryCreateFromWindowId(new WindowId((ulong)hwnd))
            ?? throw new ArgumentException($"No window 0x{hwnd:x} to capture", nameof(hwnd));
    }
}
