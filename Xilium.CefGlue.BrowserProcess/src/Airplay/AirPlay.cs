/*
 * Interop with the native AirPlay receiver library: the server options with the callbacks it calls
 * back, and the calls that start and stop the server and close one sender's session. The callbacks
 * are cdecl function pointers in the order the library's callback table has them; only the
 * mirroring callbacks and InitDone are set, the playback and audio entries stay null.
 */
using System;
using System.Runtime.InteropServices;

namespace Xilium.CefGlue.BrowserProcess.Airplay;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void AirPlayMirroringPlay(IntPtr cls, int width, int height, IntPtr buffer, int buflen, int payloadtype, double timestamp, string remote);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void AirPlayMirroringProcess(IntPtr cls, IntPtr buffer, int buflen, int payloadtype, int orientation, double timestamp, string remote);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void AirPlayMirroringStop(IntPtr cls, string remote);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void AirPlayMirroringSetSessionInfo(IntPtr cls, string sessionId, string deviceId, string model, string deviceName, string remote);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void AirPlayInitDone(IntPtr cls, string pk);

/// <summary>
/// A callback entry the program leaves empty (playback and audio).
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void AirPlayUnusedCallback(IntPtr cls);

[StructLayout(LayoutKind.Sequential)]
public struct airplay_callbacks_s
{
    public IntPtr cls;

    public AirPlayUnusedCallback AirPlayPlayback_Open;
    public AirPlayUnusedCallback AirPlayPlayback_Play;
    public AirPlayUnusedCallback AirPlayPlayback_Pause;
    public AirPlayUnusedCallback AirPlayPlayback_Stop;
    public AirPlayUnusedCallback AirPlayPlayback_Seek;
    public AirPlayUnusedCallback AirPlayPlayback_SetVolume;
    public AirPlayUnusedCallback AirPlayPlayback_ShowPhoto;
    public AirPlayUnusedCallback AirPlayPlayback_GetDuration;
    public AirPlayUnusedCallback AirPlayPlayback_GetPostion;
    public AirPlayUnusedCallback AirPlayPlayback_IsPlaying;
    public AirPlayUnusedCallback AirPlayPlayback_IsPaused;

    public AirPlayUnusedCallback AirPlayAudio_Init;
    public AirPlayUnusedCallback AirPlayAudio_Process;
    public AirPlayUnusedCallback AirPlayAudio_destroy;
    public AirPlayUnusedCallback AirPlayAudio_SetVolume;
    public AirPlayUnusedCallback AirPlayAudio_SetMetadata;
    public AirPlayUnusedCallback AirPlayAudio_SetCoverart;
    public AirPlayUnusedCallback AirPlayAudio_Flush;

    public AirPlayMirroringPlay AirPlayMirroring_Play;
    public AirPlayMirroringProcess AirPlayMirroring_Process;
    public AirPlayMirroringStop AirPlayMirroring_Stop;

    public AirPlayMirroringSetSessionInfo AirPlayMirroring_SetSessionInfo;
    public AirPlayInitDone AirPlay_InitDone;
}

[StructLayout(LayoutKind.Sequential)]
public struct options_t
{
    public uint width;
    public uint height;
    public string hwaddr;
    public string password;
    public int port_airplay;
    public int port_raop;
    public airplay_callbacks_s cb;
}

public static class AirPlay
{
    private const string Library = "airplay";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int APStartMediaServer(options_t options);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int APStopMediaServer();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int APCloseRemote(string remote);
}
