/*
 * Tests the network-recovery and orphaned-boot decisions. These decide which responses prove the
 * server can be reached, when a restart is due, and whether an unfinished earlier run is blamed on
 * a host restart or on a killed process.
 */
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Shared;

public class VerdictTests
{
    /// <summary>
    /// Only an HTTPS response from the platform host itself counts, and only when it is not a 407;
    /// a lookalike host, a subdomain or a wss URL does not.
    /// </summary>
    [Theory]
    [InlineData("https://platform.example/vitres/me/ping", 200, true)]
    [InlineData("https://platform.example/", 407, false)]
    [InlineData("https://evilplatform.example/", 200, false)]
    [InlineData("https://app.platform.example/", 200, false)]
    [InlineData("wss://platform.example/", 200, false)]
    public void OnlyAPlatformResponseProvesServerReach(string url, int status, bool proves) =>
        Assert.Equal(proves, NetworkRecoveryVerdict.ProvesServerReach(url, status));

    [Fact]
    public void RestartOnlyAfterAWholeGraceOutOfReachAndOncePerCause()
    {
        var now = new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);
        // since lies exactly Grace before now and qualifies. One second later is too short, a
        // value in the first argument blocks the restart, and so does a missing since. A cause
        // equal to Reason is refused, so the restart happens only once per cause.
        var since = now - NetworkRecoveryVerdict.Grace;

        Assert.True(NetworkRecoveryVerdict.ShouldRestart(null, since, now, "UserQuit"));
        Assert.False(NetworkRecoveryVerdict.ShouldRestart(null, since.AddSeconds(1), now, "UserQuit"));
        Assert.False(NetworkRecoveryVerdict.ShouldRestart(now, since, now, "UserQuit"));
        Assert.False(NetworkRecoveryVerdict.ShouldRestart(null, null, now, "UserQuit"));
        Assert.False(NetworkRecoveryVerdict.ShouldRestart(null, since, now, NetworkRecoveryVerdict.Reason));
    }

    /// <summary>
    /// The host booted uptime before the check. A start three hours before the check with two hours
    /// of uptime predates that boot and is blamed on the host; one an hour before is ProcessKilled,
    /// and so is an unparseable start.
    /// </summary>
    [Theory]
    [InlineData("2026-05-01T09:00:00Z", 2, "HostRestarted")]
    [InlineData("2026-05-01T11:00:00Z", 2, "ProcessKilled")]
    [InlineData("2026-05-01T13:00:00Z", 48, "HostRestarted")]
    [InlineData("garbage", 2, "ProcessKilled")]
    public void OrphanedBootIsBlamedOnTheHostOnlyWhenItRestartedSince(string previousStart, int uptimeHours, string verdict) =>
        Assert.Equal(verdict, OrphanedBootVerdict.Classify(previousStart,
            new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero), TimeSpan.FromHours(uptimeHours)));
}
