using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
///     Publishes interval renders as NDI sources, one per tile, and plays them out against the wall
///     clock. Renders are queued with the wall time they are due, and each source's own thread
///     releases them through NDI at that time. The consumer therefore sees frames at the interval
///     rather than in bursts at render speed. Audio follows the same path. Every source is a separate
///     network identity, so the number of tiles is bounded by NDI groups and bandwidth.
///
///     Releasing at the wall clock costs a latency floor: every source runs at least
///     <see cref="NdiPlayout.DefaultDelay"/> behind the console (adaptive, up to
///     <see cref="NdiPlayout.MaxDelay"/>). Video and audio share that floor on one clock, so sync
///     between tiles is unaffected. <paramref name="delay"/> pins the floor outright when the
///     receiving side knows its own delay.
///
///     A source needs a non-empty name and is opened and closed explicitly by a caller id. Video
///     carries an absolute timecode so that audio and video cannot drift apart.
/// </summary>
public sealed class NdiOutput : IDisposable {
  /// <summary>Frames a video lane holds before it refuses more.</summary>
  private const int VideoDepth = 40;

  /// <summary>
  ///     The same window bounded in bytes (160 MiB per source). Frames refused there are counted by
  ///     <see cref="NdiOutput.Dropped" />.
  /// </summary>
  private const long VideoBytes = 167_772_160;

  /// <summary>~4 s of 48 kHz audio frames.</summary>
  private const int AudioDepth = 200;

  private readonly INdiBackend backend;
  private readonly Func<double> clock;
  private readonly long timecodeOrigin;
  private readonly ConcurrentDictionary<uint, Source> sources = new();

  /// <summary>
  ///     The retirements of closed sources that are still in progress. A name is an exclusive
  ///     resource, so a re-open waits for its predecessors before it creates its sender. Each
  ///     retirement waits only a bounded time for its pumps, so a send that never returns cannot
  ///     hold up a new source forever.
  /// </summary>
  private readonly List<Task> retiring = [];

  /// <summary>Fresh creations are serialized among themselves while past ones still drain.</summary>
  private Task creations = Task.CompletedTask;

  private readonly object opening = new();

  public NdiOutput(INdiBackend backend, Func<double>? clock = null) {
    this.backend = backend;
    // The default clock is Stopwatch time in seconds, so it is monotonic and every due time, wait
    // and timecode is in seconds on that scale.
    this.clock = clock ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
    // Anchor wall clock to the playout clock once: DateTime.UtcNow steps under NTP, Stopwatch
    // never does.
    timecodeOrigin = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks - (long)(this.clock() * 1e7);
  }

  /// <summary>
  ///     The floor a source is releasing at. Null for an unknown id.
  /// </summary>
  public double? DelayOf(uint id) => sources.TryGetValue(id, out var source) ? source.Delay : null;

  private int warnedMalformed;

  /// <summary>Frames discarded because a source could not keep up with real time.</summary>
  private long dropped;

  public long Dropped => Interlocked.Read(ref dropped);

  private volatile bool disposed;

  /// <summary>Sources whose pump did not come back from its send within the shutdown window.</summary>
  private int stuck;

  /// <summary>
  /// Re-opening an id replaces its source: the old one is retired, and the new sender is created
  /// only after every unfinished retirement and the previous creation have completed.
  /// </summary>
  public bool Open(uint id, string name, string? groups, double? delay = null, bool fixedDelay = false) {
    if (disposed || string.IsNullOrWhiteSpace(name))
      return false;
    // Opens are serialized, so two racing on different threads each chain on the one before and
    // a replaced source is always retired.
    lock (opening) {
      if (sources.TryRemove(id, out var previous))
        Retire(previous);
      Task[] wait;
      lock (retiring)
        wait = retiring.Where(task => !task.IsCompleted).Append(creations).ToArray();
      var source = new Source(backend, name, string.IsNullOrWhiteSpace(groups) ? null : groups,
                              this, Task.WhenAll(wait), delay, fixedDelay);
      creations = source.Created;
      sources[id] = source;
    }
    // Dispose could have walked the map already, so sweep again rather than race it.
    if (disposed && sources.TryRemove(id, out var orphan))
      Retire(orphan);
    return true;
  }

  public bool Close(uint id) {
    if (!sources.TryRemove(id, out var source))
      return false;
    Retire(source);
    return true;
  }

  public bool SendVideo(uint id, nint data, int length, NdiVideoFormat format,
                         double? readAtMs = null) {
    if (data == nint.Zero || !sources.TryGetValue(id, out var source))
      return false;
    var reason = NdiFrames.CheckVideo(format, length);
    if (reason != null)
      return Malformed(reason);
    // The read time arrives in milliseconds and the playout works in seconds, so 40 ms becomes
    // 0.04.
    return source.Enqueue(data, length, format, default, isVideo: true,
                          readAtMs == null ? null : readAtMs.Value / 1000);
  }

  public bool SendAudio(uint id, nint data, int length, NdiAudioFormat format) {
    if (data == nint.Zero || !sources.TryGetValue(id, out var source))
      return false;
    var reason = NdiFrames.CheckAudio(format, length);
    if (reason != null)
      return Malformed(reason);
    return source.Enqueue(data, length, default, format, isVideo: false, media: null);
  }

  private bool Malformed(string why) {
    // Only the first malformed frame is logged for the whole output, so a stream of bad frames
    // cannot flood the console.
    if (Interlocked.Exchange(ref warnedMalformed, 1) == 0)
      Console.WriteLine("[NDI] refused a malformed frame: " + why);
    return false;
  }

  /// <summary>
  ///     Ends a source whose pumps may still be inside a send: the sender they are using must
  ///     not be destroyed underneath them, and the send has to finish before the name is released.
  /// </summary>
  private void Retire(Source source) {
    // Stop can block for seconds on thread joins, so it runs off the caller's thread.
    var retirement = Task.Run(() => {
      if (!source.Stop())
        Interlocked.Increment(ref stuck);
    });
    lock (retiring) {
      // Completed retirements are pruned on each add, so the list holds only those still running
      // plus the newest.
      retiring.RemoveAll(task => task.IsCompleted);
      retiring.Add(retirement);
    }
  }

  /// <summary>Whether every pump confirmed no further send, so the app may exit normally.</summary>
  public bool FullyStopped => Volatile.Read(ref stuck) == 0;

  public void Dispose() {
    disposed = true;
    foreach (var id in sources.Keys)
      if (sources.TryRemove(id, out var source))
        Retire(source);
    Task[] outstanding;
    lock (retiring)
      outstanding = retiring.ToArray();
    // Snapshot: whatever lands in `retiring` after this read comes from an Open that saw
    // `disposed` and swept itself.
    if (!Task.WaitAll(outstanding, TimeSpan.FromSeconds(12)))
      Interlocked.Increment(ref stuck);
  }

  /// <summary>
  ///     One tile's NDI source: its own sender threads and its own real-time queues, so that a busy
  ///     producer thread never delays delivery.
  /// </summary>
  private sealed class Source {
    private readonly NdiOutput owner;
    private readonly Task<INdiSender?> sender;
    private readonly Lane video;
    private readonly Lane audio;
    private readonly NdiPlayout playout;
    private readonly Thread videoThread;
    private readonly Thread audioThread;
    private readonly string name;

    /// <summary>Set once <see cref="Stop"/> has begun.</summary>
    private int stopping;

    /// <summary>The creation of this source's sender, which the next incarnation of the name waits for.</summary>
    public Task Created => sender;

    private int destroyed;

    private int livePumps;

    public Source(INdiBackend backend, string name, string? groups, NdiOutput owner, Task previous,
                  double? delay, bool fixedDelay) {
      this.owner = owner;
      playout = new NdiPlayout(delay, fixedDelay);
      this.name = name;
      // One slot for each pump.
      livePumps = 2;
      // The name is an exclusive resource, so creation waits for the previous incarnation's sender.
      sender = previous.ContinueWith(_ => {
        try {
          return backend.CreateSender(name, groups);
        }
        catch (Exception ex) {
          Console.WriteLine("[NDI] could not create the sender " + name + ": " + ex.Message);
          return null;
        }
      }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
      video = new Lane(VideoDepth, VideoBytes);
      // Audio is bounded by count only, so its byte limit is effectively disabled.
      audio = new Lane(AudioDepth, long.MaxValue);
      videoThread = new Thread(() => Pump(video, isVideo: true)) { IsBackground = true, Name = "ndi-video" };
      audioThread = new Thread(() => Pump(audio, isVideo: false)) { IsBackground = true, Name = "ndi-audio" };
      videoThread.Start();
      audioThread.Start();
    }

    /// <summary>The floor the source is releasing at, for the player to mirror.</summary>
    public double Delay {
      get {
        lock (playout) return playout.Delay;
      }
    }

    /// <summary>
    ///     Copies one frame into a pooled buffer and queues it with its wall-clock due time. A frame
    ///     the full window refuses is counted as dropped; false once the lane is completed.
    /// </summary>
    public bool Enqueue(nint data, int length, NdiVideoFormat videoFormat, NdiAudioFormat audioFormat,
                        bool isVideo, double? media) {
      var lane = isVideo ? video : audio;
      if (lane.Completed)
        return false;
      // A rented array may be longer than requested, so Frame carries the real length alongside
      // it.
      var copy = ArrayPool<byte>.Shared.Rent(length);
      Marshal.Copy(data, copy, 0, length);
      var arrival = owner.clock();
      double due;
      lock (playout)
        due = isVideo ? playout.VideoDue(arrival, media) : playout.AudioDue(arrival, audioFormat.Samples, audioFormat.SampleRate);
      // A full lane still returns true with dropped set to 1, and has already returned the buffer,
      // so only a completed lane gives false and the buffer back here.
      var accepted = lane.Add(new Frame(copy, length, videoFormat, audioFormat, due), out var dropped);
      if (dropped > 0)
        Interlocked.Add(ref owner.dropped, dropped);
      if (!accepted)
        ArrayPool<byte>.Shared.Return(copy);
      return accepted;
    }

    private void Pump(Lane lane, bool isVideo) {
      try {
        while (lane.Next(owner.clock, isVideo, ref owner.dropped) is { } frame)
          Send(frame, isVideo);
      }
      finally {
        // The last pump to leave after Stop() has begun finishes the source.
        if (Interlocked.Decrement(ref livePumps) == 0 && Volatile.Read(ref stopping) == 1)
          Destroy();
      }
    }

    private void Send(Frame frame, bool isVideo) {
      // The array is pinned for the whole native send, so the GC cannot move it while the address
      // is in use.
      var pin = GCHandle.Alloc(frame.Data, GCHandleType.Pinned);
      try {
        // This blocks the pump until the sender exists; a failed creation yields null and the
        // frame is discarded without sending.
        if (sender.GetAwaiter().GetResult() is { } instance) {
          // Timecode is in 100 ns units on the UTC scale: due 12.5 s with origin T gives T +
          // 125,000,000.
          var timecode = owner.timecodeOrigin + (long)(frame.Due * 1e7);
          if (isVideo)
            instance.SendVideo(pin.AddrOfPinnedObject(), frame.Video, timecode);
          else
            instance.SendAudio(pin.AddrOfPinnedObject(), frame.Audio, timecode);
        }
      }
      catch (Exception ex) {
        Console.WriteLine("[NDI] " + name + ": send failed: " + ex.Message);
      }
      finally {
        pin.Free();
        ArrayPool<byte>.Shared.Return(frame.Data);
      }
    }

    /// <summary>
    ///     Completes both lanes and waits for the pumps; the report says whether the sender can be
    ///     destroyed — false means a pump is still inside a send and the sender goes when it returns.
    /// </summary>
    public bool Stop() {
      if (Interlocked.Exchange(ref stopping, 1) == 1)
        return true;
      video.Complete();
      audio.Complete();
      // A single & makes both joins run, so each thread gets its own 5 s rather than skipping the
      // second when the first fails.
      if ((videoThread.Join(TimeSpan.FromSeconds(5)) & audioThread.Join(TimeSpan.FromSeconds(5)))
          || Volatile.Read(ref livePumps) == 0) {
        Destroy();
        return true;
      }
      Console.WriteLine("[NDI] " + name + ": a send did not return in 5 s; the sender goes when it does");
      return false;
    }

    /// <summary>
    ///     Once only: both <see cref="Stop"/> and the last pump may reach here.
    /// </summary>
    private void Destroy() {
      if (Interlocked.Exchange(ref destroyed, 1) == 1)
        return;
      // If creation is still pending, the sender is destroyed when it finishes, so a slow creation
      // is never leaked.
      if (sender.IsCompleted)
        Dispose(sender);
      else
        sender.ContinueWith(Dispose, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    private void Dispose(Task<INdiSender?> created) {
      try {
        // A sender that never materialized (failed create) has nothing to destroy.
        if (created.IsCompletedSuccessfully)
          created.Result?.Dispose();
      }
      catch (Exception ex) {
        Console.WriteLine("[NDI] " + name + ": destroy failed: " + ex.Message);
      }
    }
  }

  private readonly record struct Frame(byte[] Data, int Length, NdiVideoFormat Video, NdiAudioFormat Audio, double Due);

  /// <summary>
  ///     A bounded real-time queue feeding one source's pump: Add() queues, refusing the new frame
  ///     when the window is full (depth or bytes; one frame is always admitted), so a stalled source
  ///     cannot grow memory without bound; Next() blocks until the head frame is due against the
  ///     wall clock, then a video pump skips anything overdue behind it.
  /// </summary>
  private sealed class Lane {
    private int depth;
    private long maxBytes;
    private readonly Queue<Frame> queue;
    private bool completed;
    private long bytes;

    public bool Completed {
      get {
        lock (queue) return completed;
      }
    }

    public Lane(int depth, long maxBytes) {
      this.depth = depth;
      this.maxBytes = maxBytes;
      queue = new Queue<Frame>();
    }

    public bool Add(Frame frame, out int dropped) {
      dropped = 0;
      lock (queue) {
        if (completed)
          return false;
        // An empty lane always admits, so a frame larger than the byte window is still sent rather
        // than refused forever.
        if (queue.Count == 0 || (queue.Count < depth && bytes + frame.Length <= maxBytes)) {
          queue.Enqueue(frame);
          bytes += frame.Length;
          Monitor.Pulse(queue);
          return true;
        }
      }
      ArrayPool<byte>.Shared.Return(frame.Data);
      dropped = 1;
      return true;
    }

    public void Complete() {
      lock (queue) {
        completed = true;
        Monitor.PulseAll(queue);
      }
    }

    /// <summary>Blocks until the head frame is due; null once completed and empty.</summary>
    public Frame? Next(Func<double> clock, bool isVideo, ref long dropped) {
        lock (queue) {
          double now;
          while (true) {
              if (queue.Count == 0) {
                  if (completed) return null;
                  Monitor.Wait(queue);
                  continue;
              }
              now = clock();
              var wait = queue.Peek().Due - now;
              // Once completed, frames leave without waiting for their due time so the pump can
              // drain and exit; within 0.5 ms counts as due.
              if (completed || wait <= 0.0005)
                  break;
              Monitor.Wait(queue, TimeSpan.FromSeconds(Math.Min(wait, 1d)));  
              // 1 s cap: a fixed-delay timeline can retarget the whole buffer, and a sleeping pump
              // would otherwise sit out the release of new frames for as long as the old deadline asked.
          }
          var frame = queue.Dequeue();
          bytes -= frame.Length;
          // Only video skips: dropping audio would leave gaps in the sound, whereas a stale
          // picture is replaced by the newer one.
          while (isVideo && completed == false && queue.Count > 0 && queue.Peek().Due <= now) {
              // Skip anything already overdue behind this one — sending it would only move time
              // backwards at the receiver.
              ArrayPool<byte>.Shared.Return(frame.Data);
              Interlocked.Increment(ref dropped);
              frame = queue.Dequeue();
              bytes -= frame.Length;
          }
          return frame;
        }
    }
  }
}
