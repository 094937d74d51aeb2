using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BraroNo.Tests.Host;

/// <summary>
/// braroNoNative.ndi from a page of the program, with the NDI runtime stand-in beside it recording
/// what it is sent; the program's temp folder (crash guard, the stand-in's record) is its own.
/// </summary>
[Collection("braroNo program")]
public class NdiJobTests
{
	const string Script = """
		var ndi = braroNoNative.ndi, crashed = false, video = new Uint8Array(32), audio = new Float32Array(960);
		function log(s) { console.log('ndi ' + s); }
		for (var i = 0; i < 32; i++) video[i] = i;
		audio.fill(0.5);
		(function start() {
		  ndi.Start().then(function (status) {
		    log('start ' + status + ' running ' + ndi.IsRunning());
		    if (status === 'crashed') { crashed = true; ndi.Rearm(); return setTimeout(start, 500); }
		    if (!crashed) {
		      log('open ' + ndi.Open(1, 'tile-1', 'kiosk', 500, true) + ' ' + ndi.Open(2, 'tile-2'));
		      log('sent at ' + Date.now() + ' ' + ndi.SendVideo(1, video.buffer, 4, 2, 'BGRA', 16) + ' ' + ndi.SendVideo(1, video.buffer, 4, 2, 'BGR', 16) + ' ' + ndi.SendAudio(2, audio.buffer, 48000, 2, 480));
		    } else {
		      log('again ' + ndi.Open(1, 'tile-1') + ' ' + ndi.Close(1) + ' ' + ndi.Close(1));
		      ndi.Stop();
		      log('stopped running ' + ndi.IsRunning());
		    }
		  });
		})();
		""";

	[DllImport("libc", SetLastError = true)] private static extern int kill(int pid, int signal);

	[Fact]
	public void PageSendsFramesToTheRuntimeAndARendererCrashKeepsItOffUntilRearmed()
	{
		using var run = new HostRun();
		run.Env["TMPDIR"] = run.Root;
		var record = Path.Combine(run.Root, "brarono-ndi-stub.log");
		string Record() => File.Exists(record) ? File.ReadAllText(record) : "";
		run.Start("--skip-healthcheck", "--force", "--starturl=file://" + run.WritePage("ndi.html", $"<html><head><title>NDI</title></head><body><script>{Script}</script></body></html>"));

		Assert.True(run.WaitForOutput("ndi sent at", 60), run.Output);
		Assert.Contains("ndi start ready running true", run.Output);
		Assert.Contains("ndi open true true", run.Output);
		var sent = Regex.Match(run.Output, @"ndi sent at (\d+) true false true");
		Assert.True(sent.Success, run.Output);
		Assert.True(run.WaitFor(() => Record().Contains("video "), 30), Record());
		// Open's 4th argument is the playout delay in ms: the frame leaves with a timecode 500 ms on.
		var video = Regex.Match(Record(), @"\nvideo tile-1 4x2 BGRA stride=16 rate=30000/1000 timecode=(\d+) sum=496\n");
		Assert.True(video.Success, Record());
		Assert.InRange(long.Parse(video.Groups[1].Value) / 10_000 - long.Parse(sent.Groups[1].Value), 480, 650);
		Assert.StartsWith("initialize\ncreate tile-1 groups=kiosk\ncreate tile-2 groups=-\n", Record());
		Assert.Matches(@"\naudio tile-2 rate=48000 channels=2 samples=480 FLTp timecode=\d+ sum=60480\n", Record());

		// A renderer that dies during the session keeps NDI off in the next run until the page re-arms it.
		var renderer = run.Alive().Single(pid => File.ReadAllText($"/proc/{pid}/cmdline").Contains("--type=renderer"));
		Assert.Equal(0, kill(renderer, 31));
		Assert.True(run.WaitForOutput("ndi stopped running false", 90), run.Output);
		Assert.Contains("[NDI] renderer terminated (ProcessCrashed) during an NDI session", run.Output);
		var second = run.Output[run.Output.IndexOf("restart=1 previous=RenderProcessCrashed")..];
		Assert.Matches(@"ndi start crashed running false\n(.*\n)*.*ndi start ready running true\n(.*\n)*.*ndi again true true false", second);
		// Close and Stop let go of the sender and the session in the background.
		Assert.True(run.WaitFor(() => Record().EndsWith("initialize\ncreate tile-1 groups=-\ndestroy tile-1\n")
			&& Directory.GetFiles(Path.Combine(run.Root, "brarono-ndi-guard")).Length == 0, 30), Record());
	}
}
