using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// One slow, uncancellable search shared by every caller: a call while a search runs waits for
/// that same search instead of starting another. A caller that times out gets its fallback at
/// once; the search runs on and the next caller joins it until it ends.
/// </summary>
public sealed class SingleFlightSearch<T>
{
    /// <summary>The code handed to the timeout fallback.</summary>
    public const string TimeoutCode = "timeout";

    private readonly Action<string>? onStatus;
    private readonly object gate = new();
    private Task<T>? inFlight;

    public SingleFlightSearch(Action<string>? onStatus = null)
    {
        this.onStatus = onStatus;
    }

    public async Task<T?> Run(Func<T> search, TimeSpan timeout, Func<string, T?> onTimeout, Func<Exception, T?> onError)
    {
        Task<T> task;
        lock (gate)
        {
            if (inFlight is { } running)
            {
                onStatus?.Invoke("joining the search in progress");
                task = running;
            }
            else
            {
                onStatus?.Invoke("search started");
                task = inFlight = Task.Factory.StartNew(search, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                task.ContinueWith(Ended, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }

        using (var delay = new CancellationTokenSource())
        {
            if (await Task.WhenAny(task, Task.Delay(timeout, delay.Token)).ConfigureAwait(false) != task)
            {
                onStatus?.Invoke($"no result after {timeout}; the search goes on");
                return onTimeout(TimeoutCode);
            }
            delay.Cancel();
        }

        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return onError(ex);
        }
    }

    private void Ended(Task<T> task)
    {
        lock (gate)
        {
            if (inFlight == task)
                inFlight = null;
        }
        onStatus?.Invoke(task.IsFaulted ? "search failed: " + task.Exception!.GetBaseException().Message : "search finished");
    }
}
