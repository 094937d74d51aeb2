/*
 * Resources the bridges of a renderer process share. The audio thread: Core Audio is made and
 * called on one single-threaded-apartment thread (StaThreadHelper's), where the audio endpoint
 * manager lives; bridges hand their work to it and await the result.
 */
using System.Runtime.InteropServices;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

public static class SharedResources
{
    private static readonly object Gate = new();
    private static StaAudioThread? audioThread;

    /// <summary>
    /// The audio thread with its manager, made on first use; null while Core Audio cannot be had
    /// (a later call tries again).
    /// </summary>
    public static StaAudioThread? GetAudioThread()
    {
        lock (Gate)
        {
            if (audioThread == null)
            {
                try
                {
                    audioThread = new StaAudioThread(StaThreadHelper.RunOnStaThread(() => new AudioEndpointManager()));
                }
                catch (COMException)
                {
                }
            }
            return audioThread;
        }
    }
}

public sealed class StaAudioThread
{
    internal StaAudioThread(AudioEndpointManager manager) => Manager = manager;

    public AudioEndpointManager Manager { get; }

    public Task<T> RunAsync<T>(Func<AudioEndpointManager, T> work)
        => Task.Run(() => StaThreadHelper.RunOnStaThread(() => work(Manager)));

    public Task RunAsync(Action<AudioEndpointManager> work)
        => Task.Run(() => StaThreadHelper.RunOnStaThread(() => work(Manager)));
}
