/*
 * Pairs a Direct3D surface with a time stamp. Disposing releases the surface and clears it, so a
 * second Dispose does nothing.
 */
using System;
using Windows.Graphics.DirectX.Direct3D11;

namespace Xilium.CefGlue.BrowserProcess.MediaEncoder;

public sealed class SurfaceWithInfo : IDisposable
{
    public IDirect3DSurface? Surface { get; internal set; }

    public TimeSpan SystemRelativeTime { get; internal set; }

    public void Dispose()
    {
        Surface?.Dispose();
        Surface = null;
    }
}
