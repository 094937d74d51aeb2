// Stand-in for CEF's browser UI thread: one thread running the browser side's callbacks and the
// tasks posted with CefRuntime.PostTask(CefThreadId.UI, ...).
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Xilium.CefGlue.Common")]

namespace Xilium.CefGlue;

internal static class CefUiThread
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static readonly Thread UiThread = StartThread();

    public static bool IsCurrent => Thread.CurrentThread == UiThread;

    public static void Post(Action action, long delayMs = 0)
    {
        if (delayMs > 0)
        {
            _ = Task.Delay(TimeSpan.FromMilliseconds(delayMs)).ContinueWith(_ => Queue.Add(action));
            return;
        }
        Queue.Add(action);
    }

    // Runs the action on the UI thread and waits for it (at once when already there).
    public static T Invoke<T>(Func<T> func)
    {
        if (IsCurrent) return func();
        var tcs = new TaskCompletionSource<T>();
        Post(() =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        return tcs.Task.GetAwaiter().GetResult();
    }

    // CefRuntime.PostTask(CefThreadId.UI, ...) runs here; the thread starts at its first task.
    [ModuleInitializer]
    internal static void Register() => CefRuntime.Runners[CefThreadId.UI] = (action, delay) => Post(action, delay);

    private static Thread StartThread()
    {
        var thread = new Thread(() =>
        {
            foreach (var action in Queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { Console.Error.WriteLine("[cef] UI task failed: " + e); }
            }
        }) { IsBackground = true, Name = "CEF UI" };
        thread.Start();
        return thread;
    }
}
