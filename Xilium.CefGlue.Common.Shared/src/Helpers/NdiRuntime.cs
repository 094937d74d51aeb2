/*
 * Binds the NDI native library on demand and exposes it through INdiBackend. Initialize binds and
 * initializes under one lock and caches the API only on success, so a failed attempt leaves
 * nothing cached and the next call tries again. Backend throws unless an earlier Initialize
 * returned Ready. Each sender converts a format record into the native frame struct and passes the
 * caller's timecode through.
 */
using System.Runtime.InteropServices;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
///     Starts NDI on first want: binds the NDI runtime and calls NDIlib_initialize once. A machine
///     without the runtime reports <see cref="NdiStatus.RuntimeMissing" /> rather than a broken output.
/// </summary>
public static class NdiRuntime {
  private static readonly object Gate = new();
  private static NdiNative.Api? api;

  private sealed class Real : INdiBackend {
    private readonly NdiNative.Api api;

    public Real(NdiNative.Api api) {
      this.api = api;
    }

    public INdiSender CreateSender(string name, string? groups) => new Sender(api, name, groups);
  }

  private sealed class Sender : INdiSender {
    private readonly NdiNative.Api api;
    private nint instance;

    public Sender(NdiNative.Api api, string name, string? groups) {
      this.api = api;
      // The finally frees both UTF-8 copies even when SendCreate throws; groups stays a zero
      // pointer when absent.
      var namePtr = Marshal.StringToCoTaskMemUTF8(name);
      var groupsPtr = groups == null ? nint.Zero : Marshal.StringToCoTaskMemUTF8(groups);
      try {
        var create = new NdiNative.SendCreate {
            NdiName = namePtr, Groups = groupsPtr, ClockVideo = 0, ClockAudio = 0
        };
        instance = api.SendCreate(ref create);
      }
      finally {
        Marshal.FreeCoTaskMem(namePtr);
        if (groupsPtr != nint.Zero)
          Marshal.FreeCoTaskMem(groupsPtr);
      }

      // A zero handle is logged rather than thrown, so the sender still exists but its sends and
      // Dispose do nothing.
      if (instance == nint.Zero)
        Console.WriteLine("[NDI] NDIlib_send_create failed for " + name);
    }

    public void SendVideo(nint pixels, NdiVideoFormat f, long timecode) {
      if (instance == nint.Zero)
        return;
      // Size, frame rate and stride come straight from the format record.
      var frame = new NdiNative.VideoFrameV2 {
          XRes = f.Width, YRes = f.Height, FourCC = f.FourCC, FrameRateN = f.FrameRateN,
          FrameRateD = f.FrameRateD, PictureAspectRatio = 0, FrameFormatType = 1 /* progressive */,
          Timecode = timecode, Data = pixels, LineStrideInBytes = f.Stride
      };
      api.SendVideo(instance, ref frame);
    }

    public void SendAudio(nint samples, NdiAudioFormat f, long timecode) {
      if (instance == nint.Zero)
        return;
      // Each channel's samples lie back to back as floats, so the channel stride is Samples times
      // four bytes: 480 samples give 1920.
      var frame = new NdiNative.AudioFrameV3 {
          SampleRate = f.SampleRate, NoChannels = f.Channels, NoSamples = f.Samples, Timecode = timecode,
          FourCC = NdiFrames.FourCC("FLTp"), Data = samples, ChannelStrideInBytes = f.Samples * sizeof(float)
      };
      api.SendAudio(instance, ref frame);
    }

    public void Dispose() {
      if (instance != nint.Zero)
        api.SendDestroy(instance);
      // Clearing the handle turns a second Dispose, or a later send, into a no-op.
      instance = nint.Zero;
    }
  }

  /// <summary>Binds and initializes NDI once; everything downstream is a no-op until it succeeds.</summary>
  public static NdiStatus Initialize() {
    lock (Gate) {
      if (api != null)
        return NdiStatus.Ready;
      var bound = NdiNative.TryBind(out var where);
      if (bound == null) {
        Console.WriteLine("[NDI] no NDI runtime (install NDI Tools or the NDI Runtime, https://ndi.video)");
        return NdiStatus.RuntimeMissing;
      }

      bool ok;
      try {
        ok = bound.Initialize();
      }
      catch (Exception ex) {
        Console.WriteLine("[NDI] NDI runtime " + where + " unusable: " + ex.Message);
        return NdiStatus.RuntimeMissing;
      }

      Console.WriteLine(ok ? "[NDI] NDI runtime " + where : "[NDI] NDIlib_initialize failed (unsupported CPU?)");
      if (!ok)
        return NdiStatus.InitFailed;
      api = bound;
      return NdiStatus.Ready;
    }
  }

  /// <summary>
  /// Each call wraps the cached API in a new backend object.
  /// </summary>
  public static INdiBackend Backend() => new Real(api ?? throw new InvalidOperationException("NDI runtime not initialized"));
}
