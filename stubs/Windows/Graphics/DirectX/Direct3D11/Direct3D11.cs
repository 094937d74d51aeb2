/*
 * Stand-in for Windows.Graphics.DirectX.Direct3D11 (the WinRT face of a Direct3D 11 device and of
 * its surfaces) and for the device that d3d11.dll creates and CreateDirect3D11DeviceFromDXGIDevice
 * hands to WinRT (Direct3D11Interop.CreateDevice). There is no GPU here: a surface keeps its
 * pixels in memory, 32-bit B, G, R, A, rows top to bottom.
 */
namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable
    {
    }

    public interface IDirect3DSurface : IDisposable
    {
        Direct3DSurfaceDescription Description { get; }
    }

    public struct Direct3DSurfaceDescription
    {
        public int Width;
        public int Height;
        public DirectXPixelFormat Format;
    }

    public static class Direct3D11Interop
    {
        /// <summary>A new device, as D3D11CreateDevice with BGRA support, wrapped for WinRT.</summary>
        public static IDirect3DDevice CreateDevice() => new Direct3DDevice();
    }

    internal sealed class Direct3DDevice : IDirect3DDevice
    {
        public void Dispose() { }
    }

    internal sealed class Direct3DSurface(int width, int height, byte[] pixels) : IDirect3DSurface
    {
        public byte[]? Pixels { get; private set; } = pixels;

        public Direct3DSurfaceDescription Description => new() { Width = width, Height = height, Format = DirectXPixelFormat.B8G8R8A8UIntNormalized };

        public void Dispose() => Pixels = null;
    }
}
