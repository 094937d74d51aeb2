/*
 * Runtime status values and interfaces for creating named senders that push raw video and audio
 * buffers with timecodes; senders are disposable.
 */
using System;

namespace Xilium.CefGlue.Common.Shared.Helpers;

public enum NdiStatus
{
    Ready,
    RuntimeMissing,
    InitFailed,

    // The names the NDI bridge uses for the same states.
    Ok = Ready,
    RuntimeNotFound = RuntimeMissing,
}

public interface INdiBackend
{
    INdiSender CreateSender(string name, string groups);
}

public interface INdiSender : IDisposable
{
    void SendVideo(nint pixels, NdiVideoFormat format, long timecode);
    void SendAudio(nint samples, NdiAudioFormat format, long timecode);
}
