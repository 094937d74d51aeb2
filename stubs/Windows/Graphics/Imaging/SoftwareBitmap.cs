/*
 * Stand-in for Windows.Graphics.Imaging.SoftwareBitmap: a bitmap in memory, copied from a
 * Direct3D surface (CreateCopyFromSurfaceAsync) and copied out into a buffer (CopyToBuffer).
 */
using Windows.Foundation;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat
    {
        Unknown = 0,
        Bgra8 = 87,
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        private byte[] pixels;

        private SoftwareBitmap(int width, int height, byte[] pixels)
        {
            PixelWidth = width;
            PixelHeight = height;
            this.pixels = pixels;
        }

        public int PixelWidth { get; }
        public int PixelHeight { get; }
        public BitmapPixelFormat BitmapPixelFormat => BitmapPixelFormat.Bgra8;

        public static IAsyncOperation<SoftwareBitmap> CreateCopyFromSurfaceAsync(IDirect3DSurface surface)
        {
            var source = (Direct3DSurface)surface;
            var description = surface.Description;
            var copy = (source.Pixels ?? throw new ObjectDisposedException(nameof(surface))).ToArray();
            return AsyncInfo.FromResult(new SoftwareBitmap(description.Width, description.Height, copy));
        }

        /// <summary>Copies the pixels into the buffer, which must hold 4 bytes a pixel.</summary>
        public void CopyToBuffer(IBuffer buffer)
        {
            var target = (Storage.Streams.Buffer)buffer;
            if (target.Capacity < pixels.Length)
                throw new ArgumentException("The buffer is too small.", nameof(buffer));
            pixels.CopyTo(target.Bytes, 0);
            target.Length = (uint)pixels.Length;
        }

        public void Dispose() => pixels = [];
    }
}
