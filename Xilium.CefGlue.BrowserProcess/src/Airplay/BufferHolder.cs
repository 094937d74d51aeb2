/*
 * Counts users of a native pointer: each GetPointer returns a lock whose Dispose lowers the count,
 * and Dispose here blocks until the count reaches zero before clearing the pointer.
 */
using System;
using System.Threading;
namespace Xilium.CefGlue.BrowserProcess.Airplay;

public class BufferHolder : IDisposable
{
    public bool IsDisposed { get; set; }

    private IntPtr pointer;
    private int useCounter;
    private ManualResetEventSlim disposeWaitEvent = new ManualResetEventSlim(true);

    public BufferHolder(IntPtr pointer)
    {
        this.pointer = pointer;
    }

    public PointerLock GetPointer()
    {
        // The event is reset after the increment and is set again only by the release that brings
        // the count back to zero; the lock keeps a release's Set from landing after a new Reset.
        lock(disposeWaitEvent)
        {
            Interlocked.Increment(ref useCounter);
            disposeWaitEvent.Reset();
        }
        return new PointerLock(pointer, () => {
            lock(disposeWaitEvent)
            {
                if(Interlocked.Decrement(ref useCounter) == 0)
                {
                    disposeWaitEvent.Set();
                }
            }
        });
    }

    public void Dispose()
    {
        disposeWaitEvent.Wait();

        if(IsDisposed) return;

        IsDisposed = true;
        pointer = IntPtr.Zero;
    }
}
