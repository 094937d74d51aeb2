/*
 * Stand-in for Windows.Graphics.Imaging.SoftwareBitmap: a bitmap in memory, copied from a
 * Direct3D surface (CreateCopyFromSurfaceAsync) and copied out into a buffer (CopyToBuffer).
 */
using Windows.Foundation;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public sealed class SoftwareBitmap : IDisposable
    {
        private readonly byte[] pixels;

        private SoftwareBitmap(byte[] pixels) => this.pixels = pixels;

        public static IAsyncOperation<SoftwareBitmap> CreateCopyFromSurfaceAsync(IDirect3DSurface surface)
            => AsyncInfo.FromResult(new SoftwareBitmap(((Direct3DSurface)surface).Pixels.ToArray()));

        /// <summary>Copies the pixels into the buffer, which holds 4 bytes a pixel of the same size.</summary>
        public void CopyToBuffer(IBuffer buffer)
        {
            var target = (Storage.Streams.Buffer)buffer;
            pixels.CopyTo(target.Bytes, 0);
            target.Length = (uint)pixels.Length;
        }

        public void Dispose() { }
    }
}
