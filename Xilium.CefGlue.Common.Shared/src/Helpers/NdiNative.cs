using System.Reflection;
using System.Runtime.InteropServices;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
///     The NDI runtime bound at run time: nothing is linked at build time, so a machine without
///     the runtime still starts and reports it missing. Structs follow the NDI SDK's C layouts.
/// </summary>
public static unsafe class NdiNative {
  /// <summary>NDIlib_send_create_t.</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct SendCreate {
    public nint NdiName;
    public nint Groups;
    public byte ClockVideo;
    public byte ClockAudio;
  }

  /// <summary>NDIlib_video_frame_v2_t.</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct VideoFrameV2 {
    public int XRes;
    public int YRes;
    public uint FourCC;
    public int FrameRateN;
    public int FrameRateD;
    public float PictureAspectRatio;
    public int FrameFormatType;
    public long Timecode;
    public nint Data;
    public int LineStrideInBytes;
    public nint Metadata;
    public long Timestamp;
  }

  /// <summary>NDIlib_audio_frame_v3_t.</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct AudioFrameV3 {
    public int SampleRate;
    public int NoChannels;
    public int NoSamples;
    public long Timecode;
    public uint FourCC;
    public nint Data;
    public int ChannelStrideInBytes;
    public nint Metadata;
    public long Timestamp;
  }

  /// <summary>The runtime's entry points, resolved from one loaded library.</summary>
  public sealed class Api {
    private readonly delegate* unmanaged[Cdecl]<byte> initialize;
    private readonly delegate* unmanaged[Cdecl]<NdiNative.SendCreate*, nint> sendCreate;
    private readonly delegate* unmanaged[Cdecl]<nint, VideoFrameV2*, void> sendVideo;
    private readonly delegate* unmanaged[Cdecl]<nint, AudioFrameV3*, void> sendAudio;
    private readonly delegate* unmanaged[Cdecl]<nint, void> sendDestroy;

    internal Api(nint[] exports) {
      initialize = (delegate* unmanaged[Cdecl]<byte>)exports[0];
      sendCreate = (delegate* unmanaged[Cdecl]<NdiNative.SendCreate*, nint>)exports[1];
      sendVideo = (delegate* unmanaged[Cdecl]<nint, VideoFrameV2*, void>)exports[2];
      sendAudio = (delegate* unmanaged[Cdecl]<nint, AudioFrameV3*, void>)exports[3];
      sendDestroy = (delegate* unmanaged[Cdecl]<nint, void>)exports[4];
    }

    public bool Initialize() => initialize() != 0;

    public nint SendCreate(ref NdiNative.SendCreate create) {
      fixed (NdiNative.SendCreate* p = &create)
        return sendCreate(p);
    }

    public void SendVideo(nint instance, ref VideoFrameV2 frame) {
      fixed (VideoFrameV2* p = &frame)
        sendVideo(instance, p);
    }

    public void SendAudio(nint instance, ref AudioFrameV3 frame) {
      fixed (AudioFrameV3* p = &frame)
        sendAudio(instance, p);
    }

    public void SendDestroy(nint instance) => sendDestroy(instance);
  }

  private static readonly string[] Exports = [
      "NDIlib_initialize", "NDIlib_send_create", "NDIlib_send_send_video_v2", "NDIlib_send_send_audio_v3",
      "NDIlib_send_destroy"
  ];

  /// <summary>
  ///     The installed runtime's folder (named by the NDI installers' environment variables) first,
  ///     then the library names the loader probes beside the program and on the system path.
  /// </summary>
  private static IEnumerable<string> Candidates() {
    foreach (var variable in new[] { "NDI_RUNTIME_DIR_V6", "NDI_RUNTIME_DIR_V5" }) {
      var dir = Environment.GetEnvironmentVariable(variable);
      if (!string.IsNullOrEmpty(dir))
        yield return Path.Combine(dir, "Processing.NDI.Lib.x64.dll");
    }
    yield return "Processing.NDI.Lib.x64";
    yield return "libndi.so.6";
    yield return "libndi.so.5";
    yield return "ndi";
  }

  /// <summary>The first library that loads and exports every entry point, or null with no runtime here.</summary>
  public static Api? TryBind(out string? where) {
    foreach (var name in Candidates()) {
      if (!NativeLibrary.TryLoad(name, typeof(NdiNative).Assembly, null, out var handle))
        continue;
      var exports = new nint[Exports.Length];
      var complete = true;
      for (var i = 0; i < Exports.Length && complete; i++)
        complete = NativeLibrary.TryGetExport(handle, Exports[i], out exports[i]);
      if (complete) {
        where = name;
        return new Api(exports);
      }
      NativeLibrary.Free(handle);
    }
    where = null;
    return null;
  }
}
