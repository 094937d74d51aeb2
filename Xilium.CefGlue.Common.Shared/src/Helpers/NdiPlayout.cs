namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
///     The release schedule an NDI source plays out on: each frame carries the wall-clock moment
///     it should reach the wire, so a burst of ready frames still leaves at the interval it was
///     rendered for. Video and audio share one floor, so the sync between tiles does not depend
///     on its value.
///
///     Each timeline measures its offset as the minimum lag (Arrival − Media) over recent history,
///     kept in two buckets of <see cref="OffsetBucket"/> seconds; late arrivals only raise the lag,
///     so the minimum is the steady offset. A frame whose lag exceeds that offset by more than the
///     floor minus <see cref="Margin"/> raises the floor (up to <see cref="MaxDelay"/>); it is never
///     lowered. An arrival gap longer than <see cref="GapReset"/> restarts the timeline's offset.
/// </summary>
public sealed class NdiPlayout {
  public const double DefaultDelay = 0.15;

  /// <summary>The lowest floor a receiver may pin.</summary>
  public const double MinDelay = 0.05;

  /// <summary>Where adaptation stops; a pin at the top means the path's jitter exceeds this.</summary>
  public const double MaxDelay = 0.6;

  /// <summary>Margin over the path's measured jitter: covers queueing variance inside a smooth stretch.</summary>
  public const double Margin = 0.015;

  /// <summary>An arrival gap this long means the peer had stopped watching: the timeline restarts rather than carry the stale schedule into playback.</summary>
  public const double GapReset = 1d;

  /// <summary>Bucket length of the offset minima; two buckets (between 5 s and 10 s of memory) back each timeline's offset.</summary>
  private const double OffsetBucket = 5d;

  /// <summary>
  ///     The floor starts at <paramref name="floor"/> (clamped to the bounds) when the receiver knows
  ///     its own delay, otherwise at <see cref="NdiPlayout.DefaultDelay"/>. Unless
  ///     <paramref name="fixedDelay"/> is set, it is raised to the link's measured jitter when
  ///     playback needs more, never lowered.
  /// </summary>
  public NdiPlayout(double? floor = null, bool fixedDelay = false) {
    // A non-finite pin such as NaN or infinity falls back to the default, and a finite one is
    // clamped: 0.01 becomes 0.05 and 2 becomes 0.6.
    Floor = floor is { } f && double.IsFinite(f) ? Math.Clamp(f, MinDelay, MaxDelay) : DefaultDelay;
    Delay = Floor;
    Fixed = fixedDelay;
  }

  /// <summary>True when the floor is never adapted.</summary>
  public bool Fixed { get; }

  /// <summary>The floor the source started at; adaptation never relaxes below it.</summary>
  public double Floor { get; }

  /// <summary>The floor currently in use (≥ <see cref="Floor"/>).</summary>
  public double Delay { get; private set; }

  private readonly Timeline audio = new();
  private readonly Timeline video = new();

  /// <summary>
  ///     One offset measurement with its own clock baselines, so that audio and video restart
  ///     independently of each other.
  /// </summary>
  private sealed class Timeline {
    public bool Started;
    public int SampleRate;
    public long Samples;
    public double LastArrival;
    public double LastMedia;
    public double Offset;
    private double currentMin;
    private double previousMin;
    private double bucketStart;

    public void Reset() {
      Started = false;
      Samples = 0;
    }

    public void Observe(double lag, double now) {
      if (!Started) {
        Started = true;
        currentMin = previousMin = Offset = lag;
        bucketStart = now;
        return;
      }

      // Rolling the bucket keeps the previous minimum, so the offset remembers between 5 s and 10
      // s of history and a single early frame cannot hold it down for longer.
      if (now - bucketStart >= OffsetBucket) {
        previousMin = currentMin;
        currentMin = lag;
        bucketStart = now;
      }
      else if (lag < currentMin) {
        currentMin = lag;
      }

      Offset = Math.Min(previousMin, currentMin);
    }
  }

  /// <summary>
  ///     The release moment of an audio frame, whose media time is its own sample counter: Media is
  ///     how far through the stream the frame starts. A new sample rate or an idle gap restarts the
  ///     timeline and the counter.
  /// </summary>
  public double AudioDue(double arrival, int samples, int sampleRate) {
    var t = audio;
    // A changed sample rate would make the sample counter mean a different time, so the timeline
    // restarts instead.
    if (t.Started && (t.SampleRate != sampleRate || arrival - t.LastArrival > GapReset))
      t.Reset();
    t.SampleRate = sampleRate;
    // Media time is derived from samples already queued: after 96,000 samples at 48 kHz the next
    // frame starts at 2 s.
    var media = (double)t.Samples / sampleRate;
    t.Samples += samples;
    return Schedule(t, arrival, media);
  }

  /// <summary>
  ///     The release moment of a video frame whose media time is its scene time (the arrival time
  ///     when none is given). A backwards step, a media jump or an idle gap restarts the timeline.
  /// </summary>
  public double VideoDue(double arrival, double? media) {
    var t = video;
    var sceneTime = media ?? arrival;
    // A scene-time jump of more than a second either way is treated like an idle gap and restarts
    // the offset.
    if (t.Started && (sceneTime < t.LastMedia || sceneTime - t.LastMedia > GapReset || arrival - t.LastArrival > GapReset)) t.Reset();
    return Schedule(t, arrival, sceneTime);
  }

  /// <summary>
  ///     One frame's release moment on its timeline: media time plus the timeline's offset plus the
  ///     floor. The frame's lag above the offset is its jitter, from which the floor adapts.
  /// </summary>
  private double Schedule(Timeline t, double arrival, double media) {
    var lag = arrival - media;
    t.Observe(lag, arrival);
    var jitter = lag - t.Offset;
    t.LastArrival = arrival;
    t.LastMedia = media;
    // Lag below the offset is clamped to zero jitter; with a 0.2 s lag over a 0.1 s offset the
    // floor needs 0.1 + 0.015 = 0.115.
    Adapt(Math.Max(0, jitter));
    // Due is media plus offset plus floor, so frames that arrive in a burst still leave spaced by
    // their media times.
    return media + t.Offset + Delay;
  }

  private void Adapt(double jitter) {
    if (Fixed)
      return;
    var needed = jitter + Margin;
    // The floor only ever rises, so one late frame keeps a source at a higher latency for the rest
    // of its life.
    if (needed > Delay)
      Delay = Math.Min(MaxDelay, needed);
  }
}
