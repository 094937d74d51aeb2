namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>One video frame's layout as NDI takes it: size, pixel format, row stride and frame rate N/D.</summary>
public readonly record struct NdiVideoFormat(int Width, int Height, uint FourCC, int Stride, int FrameRateN, int FrameRateD);

/// <summary>One audio frame's layout: planar 32-bit float, <see cref="Samples"/> per channel.</summary>
public readonly record struct NdiAudioFormat(int SampleRate, int Channels, int Samples);

/// <summary>
///     The frame rules an output checks before it copies anything: a frame whose buffer is shorter
///     than its format says would make the native send read past the end.
/// </summary>
public static class NdiFrames {
  /// <summary>NDI's FourCC: the four characters little-endian, "UYVY" gives 0x59565955.</summary>
  public static uint FourCC(string code) {
    if (code == null || code.Length != 4)
      throw new ArgumentException("a FourCC has four characters", nameof(code));
    return (uint)(byte)code[0] | (uint)(byte)code[1] << 8 | (uint)(byte)code[2] << 16 | (uint)(byte)code[3] << 24;
  }

  /// <summary>Bytes per pixel of the packed formats; 0 for the 4:2:0 planar ones (one byte of luma per pixel plus half as much chroma).</summary>
  private static readonly Dictionary<uint, int> VideoFormats = new() {
      [FourCC("UYVY")] = 2, [FourCC("BGRA")] = 4, [FourCC("BGRX")] = 4, [FourCC("RGBA")] = 4,
      [FourCC("RGBX")] = 4, [FourCC("NV12")] = 0, [FourCC("I420")] = 0, [FourCC("YV12")] = 0,
  };

  /// <summary>Why a video frame is refused, or null when its buffer holds what the format describes.</summary>
  public static string? CheckVideo(NdiVideoFormat f, int length) {
    if (f.Width <= 0 || f.Height <= 0)
      return $"size {f.Width}x{f.Height}";
    if (f.FrameRateN <= 0 || f.FrameRateD <= 0)
      return $"frame rate {f.FrameRateN}/{f.FrameRateD}";
    if (!VideoFormats.TryGetValue(f.FourCC, out var bytesPerPixel))
      return $"unsupported FourCC 0x{f.FourCC:X8}";
    var minStride = (long)f.Width * Math.Max(1, bytesPerPixel);
    if (f.Stride < minStride)
      return $"stride {f.Stride} below {minStride}";
    var needed = (long)f.Stride * f.Height;
    if (bytesPerPixel == 0)
      needed += needed / 2;
    return length < needed ? $"{length} bytes for a {needed}-byte frame" : null;
  }

  /// <summary>Why an audio frame is refused, or null when its buffer holds every channel's samples.</summary>
  public static string? CheckAudio(NdiAudioFormat f, int length) {
    if (f.SampleRate <= 0 || f.Channels <= 0 || f.Samples <= 0)
      return $"audio {f.SampleRate} Hz, {f.Channels} channels, {f.Samples} samples";
    var needed = (long)f.Channels * f.Samples * sizeof(float);
    return length < needed ? $"{length} bytes for a {needed}-byte audio frame" : null;
  }
}
