/*
 * Runs work on a single-threaded-apartment thread (COM and WMI callers need one) and waits for
 * it: the result comes back, an exception is thrown again on the caller's thread. The shared
 * thread serves callers one at a time; a dedicated one serves a single call.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

public static class StaThreadHelper
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static readonly Lazy<Thread> Shared = new(() => Start(() =>
    {
        foreach (var work in Queue.GetConsumingEnumerable()) work();
    }));

    private static Thread Start(Action body)
    {
        var thread = new Thread(() => body()) { IsBackground = true, Name = "STA" };
        if (OperatingSystem.IsWindows())
            thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    public static void RunOnStaThread(Action action) => RunOnStaThread<object?>(() => { action(); return null; });

    public static T RunOnStaThread<T>(Func<T> func) => RunOnStaThread(func, false);

    public static T RunOnStaThread<T>(Func<T> func, bool dedicated)
    {
        T result = default!;
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        void Work()
        {
            try { result = func(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        }

        if (dedicated)
            Start(Work);
        else
        {
            _ = Shared.Value;
            Queue.Add(Work);
        }
        done.Wait();
        error?.Throw();
        return result;
    }
}
