/*
 * Tallies, per sender name, the video and audio frames handed to its senders without transmitting
 * anything. Every sender writes into its owner's shared dictionary, so the tallies outlive the
 * sender, whose Dispose does nothing.
 */
using System.Collections.Concurrent;

namespace Xilium.CefGlue.Common.Shared.Helpers;

public sealed class NdiCountingBackend : INdiBackend {
  /// <summary>Frames received, per sender name: (video, audio).</summary>
  public ConcurrentDictionary<string, (int Video, int Audio)> Counts { get; } = new();

  public INdiSender CreateSender(string name, string? groups) {
    // A repeated name keeps its existing tally rather than resetting it to zero.
    Counts.TryAdd(name, (0, 0));
    return new Sender(this, name);
  }

  private sealed class Sender : INdiSender {
    private readonly NdiCountingBackend owner;
    private readonly string name;

    public Sender(NdiCountingBackend owner, string name) {
      this.owner = owner;
      this.name = name;
    }

    public void SendVideo(nint pixels, NdiVideoFormat format, long timecode) =>
        owner.Counts.AddOrUpdate(name, (1, 0), (_, c) => (c.Video + 1, c.Audio));

    public void SendAudio(nint samples, NdiAudioFormat format, long timecode) =>
        owner.Counts.AddOrUpdate(name, (0, 1), (_, c) => (c.Video, c.Audio + 1));

    public void Dispose() { }
  }
}
