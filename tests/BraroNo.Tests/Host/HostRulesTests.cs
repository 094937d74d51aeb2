/*
 * Checks pieces of the program's start directly in the test process, without launching it:
 * argument parsing in BraroNoCefConfig, BootInfo's verdict on the previous run,
 * CacheRecoveryPolicy's purge decisions and cache-error counting, and the path, frame and
 * service-worker helpers. BraroNoCefConfig and BootInfo keep static state, so each Initialize call
 * replaces what the previous one set, and BootInfo only reports a recorded shutdown after
 * Initialize reads the folder again. The xUnit collection keeps these tests from running in
 * parallel with the other program tests, which share that static state.
 */
using BraroNo.Avalonia;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Host;

/// <summary>Rules the program's start rests on; Initialize sets the program's static configuration.</summary>
[Collection("braroNo program")]
public class HostRulesTests
{
	[Fact]
	public void ConfigSplitsValuesAtTheFirstEqualsAndTellsTheHelperApart()
	{
		// The start URL itself contains '=', so only the first '=' may split name from value.
		// "--type=renderer" marks a helper process, which leaves IsMainProcess false and
		// AppShutdown null.
		BraroNoCefConfig.Initialize(new[] { "--starturl=http://127.0.0.1/a?b=c", "--force", "--type=renderer" }, _ => new List<System.Diagnostics.Process>());
		Assert.Equal("http://127.0.0.1/a?b=c", BraroNoCefConfig.StartUrl);
		// Only the argument without a value lands in ArgsFlags; neither --starturl nor --type
		// does.
		Assert.Equal(new[] { "--force" }, BraroNoCefConfig.ArgsFlags);
		Assert.False(BraroNoCefConfig.IsMainProcess);
		Assert.Null(BraroNoCefConfig.AppShutdown);

		// A value that is only a space counts as empty and falls back to DefaultStartUrl.
		BraroNoCefConfig.Initialize(new[] { "--starturl= " }, _ => new List<System.Diagnostics.Process>());
		Assert.Equal(BraroNoCefConfig.DefaultStartUrl, BraroNoCefConfig.StartUrl);
		// An upper-case host and a query string still match over https, while the lower-case http
		// form does not, so the scheme decides here and not the host's case.
		Assert.True(BraroNoCefConfig.IsHealthcheckUrl("https://SVC.vendor.example/healthcheck/?x=1"));
		Assert.False(BraroNoCefConfig.IsHealthcheckUrl("http://svc.vendor.example/healthcheck"));
	}

	[Fact]
	public void BootInfoTellsHowThePreviousRunEnded()
	{
		var dir = Directory.CreateTempSubdirectory().FullName;
		try
		{
			// StartedAt is a minute ago and no ShutdownReason is written, so the previous run left
			// no reason.
			File.WriteAllText(Path.Combine(dir, BootInfo.FileName), $"{{\"StartedAt\":\"{DateTimeOffset.Now.AddMinutes(-1):O}\"}}");
			BootInfo.Initialize(dir);
			// No reason recorded, machine up for longer than a minute: the process was killed.
			Assert.Null(BootInfo.PreviousShutdownReason);
			// Environment.TickCount64 is milliseconds since the system started, so the expected
			// verdict switches at 120 000 ms of uptime.
			Assert.Equal(Environment.TickCount64 > 120_000 ? "ProcessKilled" : "HostRestarted", BootInfo.PreviousRunVerdict);

			// Two reasons are recorded in a row; the asserts below show that the first one is
			// kept.
			BootInfo.RecordShutdown("JsRequestedHardReload", "update");
			BootInfo.RecordShutdown("JsRequestedRestart");
			// Initialize is called again so that BootInfo rereads the file that RecordShutdown
			// wrote.
			BootInfo.Initialize(dir);
			Assert.Equal("JsRequestedHardReload", BootInfo.PreviousShutdownReason);
			Assert.Equal("JsRequestedHardReload", BootInfo.PreviousRunVerdict);
		}
		finally { Directory.Delete(dir, true); }
	}

	[Fact]
	public void CachePolicyPurgesSuspectButNotANeverReadyCache()
	{
		// A stored SuspectReason leads to a Suspect purge, and the returned NextState no longer
		// carries that reason.
		var suspect = CacheRecoveryPolicy.Decide(null, new CacheHealthState { SuspectReason = "cache-errors:-401" }, "b1");
		Assert.Equal(CachePurgeLevel.Suspect, suspect.Level);
		Assert.Null(suspect.NextState.SuspectReason);

		// Never ready on this cache: not its fault.
		Assert.Equal(CachePurgeLevel.None, CacheRecoveryPolicy.Decide(null, new CacheHealthState { BootsWithoutReady = 5, Boot = new() { ExpectReady = true } }, "b3").Level);
		// Text that is not JSON still parses to a state, and a "UserQuit" end on that state purges
		// nothing.
		Assert.Equal(CachePurgeLevel.None, CacheRecoveryPolicy.Decide("UserQuit", CacheHealthState.Parse("{not json"), "b4").Level);
	}

	[Fact]
	public void CacheErrorsMarkSuspectSoonerAfterAnAbruptEnd()
	{
		// -400 does not count as a corruption error, while -401 and -408 are what the calls below
		// record.
		Assert.False(CacheRecoveryPolicy.IsCacheCorruptionError(-400));
		var calm = CacheRecoveryPolicy.Decide("UserQuit", new CacheHealthState(), "b").NextState;
		// After a calm "UserQuit" end, the call with one code answers false and the call with two
		// answers true. The third call, with the same two codes, answers false again.
		Assert.False(CacheRecoveryPolicy.RecordCacheErrors(calm, 1, new[] { -401 }));
		Assert.True(CacheRecoveryPolicy.RecordCacheErrors(calm, 2, new[] { -401, -408 }));
		Assert.False(CacheRecoveryPolicy.RecordCacheErrors(calm, 3, new[] { -401, -408 }));

		// A "ProcessKilled" end arms the state, ArmedBy survives a Serialize and Parse round trip,
		// and then a single error is enough.
		var armed = CacheRecoveryPolicy.Decide("ProcessKilled", new CacheHealthState(), "b").NextState;
		Assert.Equal("ProcessKilled", CacheHealthState.Parse(armed.Serialize()).ArmedBy);
		Assert.True(CacheRecoveryPolicy.RecordCacheErrors(armed, 1, new[] { -401 }));
	}

	[Fact]
	public void AppPathsAndFrameOwnership()
	{
		// "~/" stands for the data root; ToRelativePath only rewrites paths inside that root and
		// returns others unchanged.
		Assert.Equal(Path.Combine("/data", "x/y"), AppPath.FormatPath("/data", "~/x/y"));
		Assert.Equal("~/x/y", AppPath.ToRelativePath("/data", "/data/x/y"));
		Assert.Equal("/elsewhere/y", AppPath.ToRelativePath("/data", "/elsewhere/y"));
		// The app id is the text before '|', and null gives an empty string.
		Assert.Equal("app1", AppFrameOwnership.ExtractAppId("app1|main"));
		Assert.Equal("", AppFrameOwnership.ExtractAppId(null));
		// main <- app <- nested: the app frame is the main frame's child.
		var parents = new Dictionary<string, string?> { ["main"] = null, ["app"] = "main", ["nested"] = "app" };
		// The walk climbs parents from "nested" and returns the frame whose parent is the main
		// frame. The main frame itself has no app frame, so the next call returns null.
		Assert.Equal("app", AppFrameOwnership.FindAppFrame("nested", f => f == "main", f => parents[f]));
		Assert.Null(AppFrameOwnership.FindAppFrame("main", f => f == "main", f => parents[f]));
		// A worker scoped to the app's folder belongs to the app; one scoped to the site root does
		// not, although its scope also covers the page.
		Assert.True(AppServiceWorkerScope.BelongsToApp("https://a.example/app/index.html", "https://a.example/app/", "https://a.example/app/sw.js"));
		Assert.False(AppServiceWorkerScope.BelongsToApp("https://a.example/app/index.html", "https://a.example/", "https://a.example/sw.js"));
	}
}
