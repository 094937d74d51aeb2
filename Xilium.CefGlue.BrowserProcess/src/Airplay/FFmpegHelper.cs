/*
 * Turns FFmpeg error codes into messages: a negative result throws an ApplicationException
 * carrying FFmpeg's text from a 1024-byte stack buffer, while zero or positive values pass through
 * unchanged.
 */
using System;
using System.Runtime.InteropServices;

using FFmpeg.AutoGen;
namespace Xilium.CefGlue.BrowserProcess.Airplay;

internal static class FFmpegHelper
{
    public static unsafe string av_strerror(int error)
    {
        var bufferSize = 1024;
        var buffer = stackalloc byte[bufferSize];
        ffmpeg.av_strerror(error, buffer, (ulong)bufferSize);
        return Marshal.PtrToStringAnsi((IntPtr)buffer);
    }

    public static int ThrowExceptionIfError(this int error)
    {
        if (error < 0) throw new ApplicationException(av_strerror(error));
        return error;
    }
}
