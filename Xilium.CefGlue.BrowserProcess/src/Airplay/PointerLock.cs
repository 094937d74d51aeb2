/*
 * Holds a pointer and runs the release callback exactly once, on the first Dispose; later Dispose
 * calls do nothing.
 */
using System;
namespace Xilium.CefGlue.BrowserProcess.Airplay;

public class PointerLock : IDisposable
{
    public IntPtr Pointer { get; }
    private Action onRelease;
    private bool isDisposed;

    public PointerLock(IntPtr pointer, Action onRelease)
    {
        Pointer = pointer;
        this.onRelease = onRelease;
    }

    public void Dispose()
    {
        if(!isDisposed)
        {
            isDisposed = true;
            onRelease();
        }
    }
}
