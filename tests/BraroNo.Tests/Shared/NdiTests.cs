/*
 * Tests the NDI output path. NdiOutput opens named sources by id and checks each video or audio
 * frame against its format before handing it to a backend. It counts the frames it drops once a
 * stalled video lane falls too far behind. NdiPlayout works out when a frame is due from its
 * arrival and media times. NdiCrashGuard keeps a record in a folder of whether a renderer crash
 * happened during an active session. NdiFrames builds FourCC codes and checks buffer sizes.
 */
using System.Runtime.InteropServices;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Shared;

public class NdiTests
{
    /// <summary>
    /// Two by two pixels at four bytes each, with a stride of 8, need 16 bytes, which is the length
    /// the tests pass; the frame rate is 30000/1000.
    /// </summary>
    static readonly NdiVideoFormat Bgra2x2 = new(2, 2, NdiFrames.FourCC("BGRA"), 8, 30000, 1000);

    /// <summary>A sender whose video sends block until released, like a stalled network.</summary>
    sealed class StallingBackend : INdiBackend, INdiSender
    {
        /// <summary>
        /// Entered is set when a video send reaches the backend, and every send then blocks on
        /// Release, so the test can keep the lane stalled for as long as it needs.
        /// </summary>
        public readonly ManualResetEventSlim Entered = new();
        public readonly ManualResetEventSlim Release = new();
        public int Sent;
        public INdiSender CreateSender(string name, string groups) => this;
        public void SendVideo(nint pixels, NdiVideoFormat format, long timecode) { Entered.Set(); Release.Wait(); Interlocked.Increment(ref Sent); }
        public void SendAudio(nint samples, NdiAudioFormat format, long timecode) { }
        public void Dispose() { }
    }

    /// <summary>
    /// Pins a zeroed managed buffer so its address can be passed as native data, and frees the
    /// handle even if the callback throws.
    /// </summary>
    static void WithBuffer(int length, Action<nint> use)
    {
        var handle = GCHandle.Alloc(new byte[length], GCHandleType.Pinned);
        try { use(handle.AddrOfPinnedObject()); } finally { handle.Free(); }
    }

    /// <summary>
    /// Polls up to 500 times at 10 ms, about five seconds, and then asserts, so a timeout fails
    /// with the condition still false.
    /// </summary>
    static void WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++)
            Thread.Sleep(10);
        Assert.True(condition());
    }

    [Fact]
    public void OpenedSourcePlaysOutWellFormedFramesOnly()
    {
        var backend = new NdiCountingBackend();
        var output = new NdiOutput(backend);

        Assert.True(output.Open(7, "tile-7", " ", delay: 0.05, fixedDelay: true));
        // Opening fails when the name is only whitespace, while whitespace groups were accepted
        // just above.
        Assert.False(output.Open(8, " ", null));
        WithBuffer(64, data =>
        {
            // Sixteen bytes fit the 2x2 BGRA frame. The refusals below cover a buffer one byte
            // short, a stride of 7, a different FourCC, 31 audio bytes, and an id that was never
            // opened.
            Assert.True(output.SendVideo(7, data, 16, Bgra2x2, readAtMs: 40));
            Assert.True(output.SendAudio(7, data, 32, new NdiAudioFormat(48000, 2, 4)));
            Assert.False(output.SendVideo(7, data, 15, Bgra2x2));
            Assert.False(output.SendVideo(7, data, 64, Bgra2x2 with { Stride = 7 }));
            Assert.False(output.SendVideo(7, data, 64, Bgra2x2 with { FourCC = NdiFrames.FourCC("BGR ") }));
            Assert.False(output.SendAudio(7, data, 31, new NdiAudioFormat(48000, 2, 4)));
            Assert.False(output.SendVideo(9, data, 16, Bgra2x2));
        });

        // The backend's count for tile-7 reaches (1, 1) from the accepted video and audio frames
        // alone.
        WaitFor(() => backend.Counts.TryGetValue("tile-7", out var counts) && counts == (1, 1));
        Assert.Equal(0.05, output.DelayOf(7));
        Assert.True(output.Close(7));
        Assert.False(output.Close(7));
        // After Dispose the output reports that it is fully stopped and will not open again.
        output.Dispose();
        Assert.True(output.FullyStopped);
        Assert.False(output.Open(7, "tile-7", null));
    }

    [Fact]
    public void StalledVideoLaneRefusesFramesPastItsWindow()
    {
        var backend = new StallingBackend();
        var output = new NdiOutput(backend);
        output.Open(1, "tile", null, delay: 0.05, fixedDelay: true);

        WithBuffer(16, data =>
        {
            Assert.True(output.SendVideo(1, data, 16, Bgra2x2));
            Assert.True(backend.Entered.Wait(5000));
            // The first frame is blocked inside the backend. SendVideo still returns true for the
            // 45 frames that follow, and Dropped shows that five of them were discarded past the
            // window.
            for (var i = 0; i < 45; i++)
                Assert.True(output.SendVideo(1, data, 16, Bgra2x2));
        });

        Assert.Equal(5, output.Dropped);
        backend.Release.Set();
        output.Dispose();
        Assert.True(output.FullyStopped);
        // 1 + 45 frames minus 5 dropped leaves at most 41 that can reach the backend. At least two
        // arrive: the blocked one and one that was queued.
        Assert.InRange(backend.Sent, 2, 41);
    }

    [Fact]
    public void PlayoutFloorRisesWithJitterUnlessFixed()
    {
        var adaptive = new NdiPlayout();
        var pinned = new NdiPlayout(0.1, fixedDelay: true);
        foreach (var playout in new[] { adaptive, pinned })
        {
            // Both playouts see frames whose arrivals are 0.7 seconds apart for 0.5 seconds of
            // media time, a jitter of 0.2 seconds.
            playout.VideoDue(10.0, 0.0);
            playout.VideoDue(10.7, 0.5);
        }

        // The adaptive floor becomes that 0.2 plus Margin, while the pinned floor stays at its
        // fixed 0.1.
        Assert.Equal(0.2 + NdiPlayout.Margin, adaptive.Delay, 9);
        Assert.Equal(0.1, pinned.Delay);
        // A frame arriving in a burst still leaves at its media time plus offset and floor.
        Assert.Equal(0.6 + 10.0 + 0.1, pinned.VideoDue(10.8, 0.6), 9);
    }

    [Fact]
    public void AudioMediaTimeCountsSamplesAndRestartsAfterAGap()
    {
        var playout = new NdiPlayout(0.1, fixedDelay: true);

        // Media time counts the samples sent before each call. The first call starts at 0 and is
        // due at 5.0 + 0.1. The second starts at 48000 / 48000 = 1.0 and is due at 1.0 + 4.5 +
        // 0.1, where 4.5 is its arrival minus that media time. The third comes 3.5 seconds late,
        // restarts, and is due at its arrival plus 0.1.
        Assert.Equal(5.1, playout.AudioDue(5.0, 48000, 48000), 9);
        Assert.Equal(1.0 + 4.5 + 0.1, playout.AudioDue(5.5, 480, 48000), 9);
        Assert.Equal(9.1, playout.AudioDue(9.0, 480, 48000), 9);
    }

    [Fact]
    public void CrashDuringASessionTripsTheGuardUntilRearmed()
    {
        using var dir = new TempDir();
        var guard = new NdiCrashGuard(dir.Path);

        // MarkActive returns a value that MarkInactive takes; a crash recorded after that session
        // has ended does not trip the guard.
        var finished = guard.MarkActive();
        NdiCrashGuard.MarkInactive(finished);
        Assert.False(guard.RecordRendererCrash());

        guard.MarkActive();
        // A crash during an active session trips the guard. The state is kept in the folder, so a
        // new guard on the same path also reports it until Rearm.
        Assert.True(guard.RecordRendererCrash());
        Assert.True(guard.Tripped);
        Assert.True(new NdiCrashGuard(dir.Path).Tripped);
        guard.Rearm();
        Assert.False(guard.Tripped);

        guard.MarkActive();
        // ClearLeftovers drops the active mark, so the crash recorded next no longer counts.
        guard.ClearLeftovers();
        Assert.False(guard.RecordRendererCrash());
    }

    [Fact]
    public void FrameChecksFollowTheFormat()
    {
        Assert.Equal(0x59565955u, NdiFrames.FourCC("UYVY"));
        // For NV12, a 4x2 frame with stride 4 needs 4 * 2 luma bytes plus half as many chroma
        // bytes, 12 in all, so 11 is refused.
        Assert.Null(NdiFrames.CheckVideo(new NdiVideoFormat(4, 2, NdiFrames.FourCC("NV12"), 4, 30, 1), 12));
        Assert.NotNull(NdiFrames.CheckVideo(new NdiVideoFormat(4, 2, NdiFrames.FourCC("NV12"), 4, 30, 1), 11));
        Assert.NotNull(NdiFrames.CheckVideo(Bgra2x2 with { FrameRateD = 0 }, 16));
        Assert.NotNull(NdiFrames.CheckVideo(Bgra2x2 with { Height = 0 }, 16));
        Assert.NotNull(NdiFrames.CheckAudio(new NdiAudioFormat(0, 2, 4), 32));
        // A code shorter than four characters throws.
        Assert.Throws<ArgumentException>(() => NdiFrames.FourCC("BGR"));
    }
}
