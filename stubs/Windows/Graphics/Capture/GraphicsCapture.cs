/*
 * Stand-in for Windows.Graphics.Capture (Windows' window capture service): an item names a window,
 * a free-threaded frame pool of the item's size gives, while its session runs, frames holding the
 * window's pixels as they are now on the X display (XWindowPixels); content beyond the pool's size
 * is cut, as the real service does.
 */
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.UI;

namespace Windows.Graphics.Capture
{
    public sealed class GraphicsCaptureItem
    {
        private GraphicsCaptureItem(nint window, SizeInt32 size)
        {
            Window = window;
            Size = size;
        }

        internal nint Window { get; }

        public SizeInt32 Size { get; }

        /// <summary>An item for the window, or null when there is no such window.</summary>
        public static GraphicsCaptureItem? TryCreateFromWindowId(WindowId windowId)
        {
            var window = (nint)windowId.Value;
            return window != 0 && XWindowPixels.Size(window) is { } size ? new GraphicsCaptureItem(window, size) : null;
        }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        internal Direct3D11CaptureFrame(IDirect3DSurface surface, TimeSpan time)
        {
            Surface = surface;
            SystemRelativeTime = time;
        }

        public IDirect3DSurface Surface { get; }
        public TimeSpan SystemRelativeTime { get; }

        public void Dispose() => Surface.Dispose();
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        private GraphicsCaptureSession? session;

        private Direct3D11CaptureFramePool(SizeInt32 size) => Size = size;

        internal SizeInt32 Size { get; }

        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size)
            => new(size);

        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => session = new GraphicsCaptureSession(item);

        /// <summary>The window as it is now, or null before the session started or when the window can't be read.</summary>
        public Direct3D11CaptureFrame? TryGetNextFrame()
        {
            if (session is not { Started: true } running)
                return null;
            var pixels = XWindowPixels.Read(running.Item.Window, Size.Width, Size.Height);
            if (pixels is null)
                return null;
            var time = TimeSpan.FromTicks(Environment.TickCount64 * TimeSpan.TicksPerMillisecond);
            return new Direct3D11CaptureFrame(new Direct3DSurface(pixels), time);
        }

        public void Dispose() { }
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        internal GraphicsCaptureSession(GraphicsCaptureItem item) => Item = item;

        internal GraphicsCaptureItem Item { get; }
        internal bool Started { get; private set; }

        public void StartCapture() => Started = true;

        public void Dispose() { }
    }
}
