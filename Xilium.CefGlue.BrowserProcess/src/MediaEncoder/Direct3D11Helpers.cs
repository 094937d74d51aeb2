using Windows.Graphics.DirectX.Direct3D11;

namespace Xilium.CefGlue.BrowserProcess.MediaEncoder;

/// <summary>
/// Creates the Direct3D 11 device the capture frame pool renders into.
/// </summary>
public static class Direct3D11Helpers
{
    public static IDirect3DDevice CreateDevice()
    {
        return Direct3D11Interop.CreateDevice();
    }
}
