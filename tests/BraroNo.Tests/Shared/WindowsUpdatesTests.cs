/*
 * Tests the Windows Update reporting helpers. FromSearch cleans raw search hits into a report, and
 * FromFailure and ErrorCodeOf build failure reports with stable codes. SingleFlightSearch lets
 * concurrent callers share one running search. A caller whose timeout elapses gets its fallback
 * while the search keeps running for later callers, and a failed search is not reused.
 */
using System.Reflection;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Shared;

public class WindowsUpdatesTests
{
    static readonly DateTime CheckedAt = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void SearchResultIsCleanedIntoTheReport()
    {
        // The report must clean up each of these inputs: the padded id, the null title, the blank
        // severity, the blank and null KB ids, and the category without an id.
        var raw = new RawWindowsUpdate(" id-1 ", null, ["5034441", " ", null!],
            [new("0fa1201d-4330-4fa8-8ae9-b877473b6441", "Security Updates", "UpdateClassification"), new(null, "No id", "Product")],
            " ", ["CVE-2026-0001"], new DateTime(2026, 4, 9, 17, 0, 0, DateTimeKind.Utc), true);

        var report = WindowsUpdatesReports.FromSearch([raw], CheckedAt, TimeSpan.FromMilliseconds(1234.9), rebootRequired: true);

        // Times become UTC ISO strings with milliseconds, and the 1234.9 ms duration is truncated
        // to 1234.
        Assert.Equal(("ok", null, "2026-05-01T12:00:00.000Z", 1234L, true), (report.Outcome, report.ErrorCode, report.CheckedAt, report.DurationMs, report.RebootRequired));
        var update = Assert.Single(report.Updates);
        Assert.Equal(("id-1", "", null, "2026-04-09T17:00:00.000Z", true), (update.UpdateId, update.Title, update.MsrcSeverity, update.ReleasedAt, update.IsDownloaded));
        Assert.Equal(["5034441"], update.KbIds);
        Assert.Equal(new WindowsUpdateCategory("0fa1201d-4330-4fa8-8ae9-b877473b6441", "Security Updates", "UpdateClassification"), Assert.Single(update.Categories));
    }

    [Fact]
    public void FailuresCarryAStableCode()
    {
        var wrapped = new TargetInvocationException(new UnauthorizedAccessException());

        // The TargetInvocationException wrapper is stripped, and the inner exception's HRESULT is
        // written as a hex code.
        Assert.Equal("0x80070005", WindowsUpdatesReports.ErrorCodeOf(wrapped));
        Assert.Equal("wua-result-4", WindowsUpdatesReports.ErrorCodeOf(new WindowsUpdateSearchResultException(4, 0)));
        // The negative elapsed time is clamped to 0 ms.
        var report = WindowsUpdatesReports.FromFailure("timeout", CheckedAt, TimeSpan.FromSeconds(-1), false);
        Assert.Equal(("failed", "timeout", 0L), (report.Outcome, report.ErrorCode, report.DurationMs));
        Assert.Empty(report.Updates);
    }

    [Fact]
    public async Task ConcurrentCallersShareOneSearchThatOutlivesATimeout()
    {
        var search = new SingleFlightSearch<string>();
        var release = new ManualResetEventSlim();
        var runs = 0;
        // Slow counts its runs and blocks until release is set, so the search is still running
        // after the 50 ms timeout.
        string Slow() { Interlocked.Increment(ref runs); release.Wait(); return "found"; }

        var timedOut = await search.Run(Slow, TimeSpan.FromMilliseconds(50), code => "fallback:" + code, ex => "error");
        var joined = search.Run(Slow, TimeSpan.FromSeconds(10), code => "fallback:" + code, ex => "error");
        // Released only after the second caller has joined, so both callers wait on the same
        // in-flight search.
        release.Set();

        Assert.Equal("fallback:timeout", timedOut);
        Assert.Equal("found", await joined);
        Assert.Equal(1, runs);
    }

    [Fact]
    public async Task AFailedSearchGoesToTheErrorFallbackAndTheNextCallSearchesAgain()
    {
        var search = new SingleFlightSearch<string>();
        var attempt = 0;

        var first = await search.Run(() => ++attempt == 1 ? throw new WindowsUpdateSearchResultException(4, 0) : "second",
            TimeSpan.FromSeconds(10), _ => null, WindowsUpdatesReports.ErrorCodeOf);
        // attempt is already 1 here, so this delegate returns second only if a fresh search runs
        // it instead of reusing the failure.
        var second = await search.Run(() => ++attempt == 1 ? "unexpected" : "second", TimeSpan.FromSeconds(10), _ => null, _ => null);

        Assert.Equal("wua-result-4", first);
        Assert.Equal("second", second);
    }
}
