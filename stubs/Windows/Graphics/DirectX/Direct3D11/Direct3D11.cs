/*
 * Stand-in for Windows.Graphics.DirectX.Direct3D11 (the WinRT face of a Direct3D 11 device and of
 * its surfaces) and for the device that d3d11.dll creates and CreateDirect3D11DeviceFromDXGIDevice
 * hands to WinRT (Direct3D11Interop.CreateDevice). There is no GPU here: a surface keeps its
 * pixels in memory, 32-bit B, G, R, A, rows top to bottom.
 */
namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice
    {
    }

    public interface IDirect3DSurface : IDisposable
    {
    }

    public static class Direct3D11Interop
    {
        /// <summary>A new device, as D3D11CreateDevice with BGRA support, wrapped for WinRT.</summary>
        public static IDirect3DDevice CreateDevice() => new Direct3DDevice();
    }

    internal sealed class Direct3DDevice : IDirect3DDevice
    {
    }

    internal sealed class Direct3DSurface(byte[] pixels) : IDirect3DSurface
    {
        public byte[] Pixels { get; } = pixels;

        public void Dispose() { }
    }
}
