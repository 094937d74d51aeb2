/*
 * Runs the program on a page that makes several recordings, including one across a page reload,
 * and waits for the program to exit. It then checks the page's console lines in the run output and
 * probes three of the recorded files with ffprobe for their stream kinds, frame size and length.
 * The page writes ~/reloaded on its first load, so the reloaded page takes the other branch and
 * exits once c.mp4 exists.
 */
using System.Diagnostics;
using BraroNo.Tests.Host;

namespace BraroNo.Tests.Capture;

/// <summary>
/// braroNoNative.capture in the program as the README starts it: a page records the program's
/// window and the simulated microphone into video files that ffprobe reads.
/// </summary>
[Collection("braroNo program")]
public class CaptureJobTests
{
	// First load: the rules, a recording that the next start ends at once (isCapturing stays true), a 3 s recording with the microphone, a zero-time recording, then a
	// recording left running while the page reloads. After the reload: its file gets finished.
	private const string Page = "<html><head><title>Capture</title></head><body><script>" +
		"var c = braroNoNative.capture, io = braroNoNative.io;" +
		"function log(s) { console.log('capture: ' + s); }" +
		"if (!io.FileExists('~/reloaded')) {" +
		"  io.WriteFile('~/reloaded', 'x');" +
		"  c.StartCapture({}).catch(function (e) { log('empty ' + String(e).split('\\n')[0]); });" +
		"  log('size ' + JSON.stringify(c.GetWindowSize()));" +
		"  var last = '';" +
		"  c.StartCapture({ outputFile: '~/rec/a0.mp4', width: 160, height: 120 });" +
		"  c.StartCapture({ outputFile: '~/rec/a.mp4', width: 320, height: 240, frameRate: 10, audioInput: 'Simulated Microphone'," +
		"    onProgress: function (p) { last = p.phase + ' ' + p.percent; } }).then(function () {" +
		"    log('a done, progress ' + last);" +
		"    return c.StartCapture({ outputFile: '~/rec/b.mp4', width: 160, height: 120, time: 0 });" +
		"  }).then(function () {" +
		"    log('b done');" +
		"    c.StartCapture({ outputFile: '~/rec/c.mp4', width: 160, height: 120, frameRate: 5 });" +
		"    setTimeout(function () { braroNoNative.host.Reload(); }, 1500);" +
		"  }, function (e) { log('failed ' + e); });" +
		"  setTimeout(function () { log('restarted, capturing ' + c.isCapturing); c.StopCurrentCapture(); }, 3000);" +
		"} else {" +
		"  log('reloaded, capturing ' + c.isCapturing);" +
		"  (function wait() { if (io.FileExists('~/rec/c.mp4')) braroNoNative.host.Exit('done'); else setTimeout(wait, 200); })();" +
		"}</script></body></html>";

	[Fact]
	public void PageRecordsTheWindowAndMicrophoneIntoPlayableFiles()
	{
		using var run = new HostRun();
		var page = run.WritePage("capture.html", Page);
		var program = run.Start("--skip-healthcheck", "--starturl=file://" + page);
		// The program exits only when the reloaded page sees c.mp4, so a hang fails after 180 s
		// and shows the output collected so far.
		Assert.True(program.WaitForExit(180_000), run.Output);
		var output = run.Output;
		Assert.Contains("capture: empty Error: System.ArgumentException: outputFile property is required", output);
		Assert.Matches("capture: size \\{\"width\":[1-9][0-9]*,\"height\":[1-9][0-9]*\\}", output);
		Assert.Contains("capture: restarted, capturing true", output);
		Assert.Contains("capture: a done, progress encoding 100", output);
		Assert.Contains("capture: b done", output);
		// Recording c was still running when the page reloaded, yet the new page starts with no
		// capture running.
		Assert.Contains("capture: reloaded, capturing false", output);

		// The page's ~ paths are read back under run.AppData.
		var a = Probe(Path.Combine(run.AppData, "rec/a.mp4"));
		Assert.Contains("codec_type=video|width=320|height=240", a);
		Assert.Contains("codec_type=audio", a);
		// The range allows some slack around the 3 s recording.
		Assert.InRange(Duration(a), 2.5, 4.5);
		// a0 is ended at once by the next start, so its file is close to empty.
		Assert.InRange(Duration(Probe(Path.Combine(run.AppData, "rec/a0.mp4"))), 0, 1.5);
		var c = Probe(Path.Combine(run.AppData, "rec/c.mp4"));
		Assert.Contains("codec_type=video|width=160|height=120", c);
		// c was started without audioInput, so it has only a video stream.
		Assert.DoesNotContain("codec_type=audio", c);
		// c ran for about 1.5 s before the reload, plus whatever time it took to finish after it.
		Assert.InRange(Duration(c), 1.0, 10);
	}

	private static string Probe(string file)
	{
		// The compact format prints one line per section, such as
		// "stream|codec_type=video|width=320|height=240" and "format|duration=3.012000". That is
		// why the checks above look for pipe-joined fields.
		var psi = new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "stream=codec_type,width,height:format=duration", "-of", "compact", file])
		{ RedirectStandardOutput = true };
		using var ffprobe = Process.Start(psi)!;
		var text = ffprobe.StandardOutput.ReadToEnd();
		ffprobe.WaitForExit();
		return text;
	}

	private static double Duration(string probe)
		=> double.Parse(probe.Split("duration=")[1].Split('\n')[0], System.Globalization.CultureInfo.InvariantCulture);
}
