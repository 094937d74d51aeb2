/*
 * Reads a window's pixels from the X display through libX11 (XGetImage), for the Windows Graphics
 * Capture stand-in: the window handle is the X11 window id. One display connection, used by one
 * caller at a time; X errors (e.g. a window that is gone) are answered as "no image" instead of
 * ending the process.
 */
using System.Runtime.InteropServices;

namespace Windows.Graphics.Capture;

internal static partial class XWindowPixels
{
    private const string LibX11 = "libX11.so.6";
    private const int ZPixmap = 2;
    private static readonly object Gate = new();
    private static nint display;
    private static int errors;

    [StructLayout(LayoutKind.Sequential)]
    private struct XWindowAttributes
    {
        public int x, y, width, height, border_width, depth;
        public nint visual, root;
        public int c_class, bit_gravity, win_gravity, backing_store;
        public nuint backing_planes, backing_pixel;
        public int save_under;
        public nint colormap;
        public int map_installed, map_state;
        public nint all_event_masks, your_event_mask, do_not_propagate_mask;
        public int override_redirect;
        public nint screen;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XImage
    {
        public int width, height, xoffset, format;
        public nint data;
        public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ErrorHandler(nint display, nint errorEvent);
    private static readonly ErrorHandler OnError = (_, _) => { errors++; return 0; };

    [LibraryImport(LibX11)] private static partial nint XOpenDisplay(nint name);
    [LibraryImport(LibX11)] private static partial int XGetWindowAttributes(nint display, nint window, out XWindowAttributes attributes);
    [LibraryImport(LibX11)] private static partial nint XGetImage(nint display, nint window, int x, int y, uint width, uint height, nuint planes, int format);
    [LibraryImport(LibX11)] private static partial int XDestroyImage(nint image);
    [LibraryImport(LibX11)] private static partial int XSync(nint display, int discard);
    [LibraryImport(LibX11)] private static partial nint XSetErrorHandler(nint handler);

    private static bool Open()
    {
        if (display != 0)
            return true;
        XSetErrorHandler(Marshal.GetFunctionPointerForDelegate(OnError));
        display = XOpenDisplay(0);
        return display != 0;
    }

    /// <summary>The window's size, or null when there is no display or no such window.</summary>
    public static SizeInt32? Size(nint window)
    {
        lock (Gate)
        {
            if (!Open())
                return null;
            errors = 0;
            var ok = XGetWindowAttributes(display, window, out var attributes) != 0;
            XSync(display, 0);
            return ok && errors == 0 ? new SizeInt32 { Width = attributes.width, Height = attributes.height } : null;
        }
    }

    /// <summary>
    /// The window's pixels at this size (B, G, R, A a pixel, rows top to bottom): the part of the
    /// window that fits, the rest black; null when the window can't be read (gone or unmapped).
    /// </summary>
    public static byte[]? Read(nint window, int width, int height)
    {
        lock (Gate)
        {
            if (!Open() || Size(window) is not { } size)
                return null;
            int w = Math.Min(width, size.Width), h = Math.Min(height, size.Height);
            if (w <= 0 || h <= 0)
                return null;
            errors = 0;
            var image = XGetImage(display, window, 0, 0, (uint)w, (uint)h, nuint.MaxValue, ZPixmap);
            XSync(display, 0);
            if (image == 0)
                return null;
            try
            {
                var info = Marshal.PtrToStructure<XImage>(image);
                if (errors != 0 || info.bits_per_pixel != 32)
                    return null;
                var pixels = new byte[width * height * 4];
                for (var row = 0; row < h; row++)
                {
                    Marshal.Copy(info.data + row * info.bytes_per_line, pixels, row * width * 4, w * 4);
                    for (var i = row * width * 4 + 3; i < (row * width + w) * 4; i += 4)
                        pixels[i] = 0xFF;
                }
                return pixels;
            }
            finally
            {
                XDestroyImage(image);
            }
        }
    }
}
