using System.Runtime.InteropServices;

namespace Xilium.CefGlue.BrowserProcess.MediaEncoder;

/// <summary>
/// Provides access to the DXGI interface behind a WinRT Direct3D object.
/// </summary>
[ComImport]
[Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
internal interface IDirect3DDxgiInterfaceAccess
{
    /// <summary>
    /// Gets the underlying interface for the given interface id.
    /// </summary>
    /// <param name="iid">The interface id.</param>
    /// <returns>A pointer to the interface.</returns>
    nint GetInterface([In] ref Guid iid);
}
