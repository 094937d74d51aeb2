using BraroNo.Tests.MicCli;

namespace BraroNo.Tests.Host;

/// <summary>
/// braroNoNative.mic from a page of the program, on the USB-mic stand-in that MicCli reads: over
/// WinUSB while the mic's firmware is bound to it (26.5.3 and newer), else through the vendor tools
/// beside the program.
/// </summary>
[Collection("braroNo program")]
public class MicJobTests : IClassFixture<MicCliFixture>
{
	private readonly MicCliFixture cli;

	/// <summary>
	/// xUnit supplies the fixture instance through this constructor.
	/// </summary>
	public MicJobTests(MicCliFixture cli) => this.cli = cli;

	/// <summary>
	/// flash starts an update, polls GetMicFlashProgress every 100 ms, records each new percentage,
	/// and logs the result, the percentages and the log text once it is done. after checks ~/step
	/// every 200 ms. Stage 3 polls info until it reports 26.4.0, because the test edits the state
	/// file.
	/// </summary>
	const string Script = """
		var mic = braroNoNative.mic, io = braroNoNative.io;
		function log(s) { console.log('mic ' + s); }
		function info() { var i = mic.GetBraroNoMicFirmwareInfo(); return [i.currentVersion, i.bundledVersion, i.canUpdate, i.rawOutput].join(' '); }
		function after(step, then) { io.FileExists('~/' + step) ? then() : setTimeout(function () { after(step, then); }, 200); }
		function flash(then) {
		  var p = mic.UpdateBraroNoMicFirmware(), seen = [p.percent];
		  (function poll() {
		    p = mic.GetMicFlashProgress();
		    if (seen[seen.length - 1] !== p.percent) seen.push(p.percent);
		    if (!p.done) return setTimeout(poll, 100);
		    log('flash ' + p.ok + ' ' + seen.join(',') + ' ' + JSON.stringify(p.log));
		    then();
		  })();
		}
		log(mic.SetBraroNoGain({agc: true, agcValue: 9}) + ' / ' + mic.SetBraroNoGain({agcValue: 6}) + ' / ' + mic.SetAcusisGain({agc: false, agcValue: 4}));
		log('info ' + info());
		after(1, function () { flash(function () {
		  log('info ' + info());
		  after(2, function () { flash(function () {
		    after(3, function () {
		      log(mic.SetBraroNoGain({agc: false, agcValue: 3}));
		      (function version() {
		        var v = info();
		        if (v.indexOf('26.4.0') < 0) return setTimeout(version, 300);
		        log('info ' + v);
		        after(4, function () { flash(function () {}); });
		      })();
		    });
		  }); });
		}); });
		""";

	[Fact]
	public void PageSetsGainsAndFlashesTheMicOverWinUsbAndThroughTheVendorTools()
	{
		using var run = new HostRun();
		var acusis = Path.Combine(run.Root, "acusis.state");
		run.Env["BRARONO_MIC_STUB_STATE"] = cli.StatePath;
		run.Env["BRARONO_ACUSIS_STATE"] = acusis;
		var micDir = Path.Combine(Path.GetDirectoryName(HostRun.ProgramDll)!, "brarono-mic");
		var dfu = Path.Combine(micDir, "dfu_usb.exe");
		var image = File.ReadAllBytes(Path.Combine(micDir, "brarono_v26.6.0.bin"));
		// Writes an empty file named after the stage into AppData; the page sees it as ~/n.
		void Step(int n) => File.WriteAllText(Path.Combine(run.AppData, n.ToString()), "");
		string Cli(params string[] args) => cli.Run(args).Out.Trim();

		run.Start("--skip-healthcheck", "--force", "--starturl=file://" + run.WritePage("mic.html", $"<html><head><title>Mic</title></head><body><script>{Script}</script></body></html>"));
		Assert.True(run.WaitForOutput("mic info ", 60), run.Output);
		// The second SetBraroNoGain call, which has no agc field, returns undefined; the other two
		// report what was queued.
		Assert.Contains("mic Queued: braroNo mic AGC on, gain 9 / undefined / Queued: Acusis AGC off, gain 4", run.Output);
		Assert.Contains("mic info 26.5.3 26.6.0 true WinUSB Version: 26.5.3", run.Output);
		// The gains were only queued, so the test polls the CLI and the Acusis file instead of
		// reading them once.
		Assert.True(run.WaitFor(() => Cli("AGCGAIN") == "9" && File.Exists(acusis), 30), run.Output);
		Assert.Equal("1", Cli("AGCONOFF"));
		// The Acusis state must hold exactly these two lines, with AGCONOFF before AGCGAIN.
		Assert.True(run.WaitFor(() => File.ReadAllText(acusis) == "AGCONOFF 0\nAGCGAIN 4\n", 30));

		// Over WinUSB: 30 s for the mic to get ready, then the padded image; the mic boots it.
		Step(1);
		// The wait is 120 s because of the mic's 30 s readiness wait; canUpdate becomes false once
		// the current version equals the bundled one.
		Assert.True(run.WaitForOutput("mic info 26.6.0 26.6.0 false ", 120), run.Output);
		// The percentages the page saw go from 0 to 100.
		Assert.Matches(@"mic flash true 0(,\d+)*,100 ""Flashing brarono_v26.6.0.bin\\nUsing in-process WinUSB path\\nRebooting mic \(WinUSB\)\\n""", run.Output);
		Assert.Equal("Version: 26.6.0", Cli("read_version"));
		// Over WinUSB, the stored image is the bundled file padded with zero bytes to 256 bytes.
		Assert.Equal(image.Concat(new byte[256 - image.Length]), File.ReadAllBytes(cli.StatePath + ".img"));

		// Older firmware is not bound to WinUSB: the vendor tools do the work, if they are there.
		File.WriteAllText(cli.StatePath, File.ReadAllText(cli.StatePath).Replace("version 26.6.0", "version 26.4.0"));
		// With dfu_usb.exe moved away, the vendor path reports it missing; the finally block puts
		// it back for the later stages.
		File.Move(dfu, dfu + ".away");
		try
		{
			Step(2);
			Assert.True(run.WaitForOutput("mic flash false", 30), run.Output);
		}
		finally
		{
			File.Move(dfu + ".away", dfu);
		}
		// With no "done" marker, the reboot is skipped and the page saw only 0%.
		Assert.Contains($@"mic flash false 0 ""Flashing brarono_v26.6.0.bin\nExecutable not found: {dfu}\nFlash did not complete (no 'done' marker), skipping reboot\n""", run.Output);

		Step(3);
		// After the downgrade the page reports 26.4.0 with 26.6.0 bundled, and canUpdate is true
		// again.
		Assert.True(run.WaitForOutput("mic info 26.4.0 26.6.0 true ", 60), run.Output);
		Assert.True(run.WaitFor(() => File.ReadAllText(cli.StatePath).Contains("param 13 03 f 40400000"), 30));
		Assert.Contains("param 13 00 i 00000000", File.ReadAllText(cli.StatePath));
		Step(4);
		// Two "mic flash true" lines are expected: the WinUSB flash and this flash through the
		// vendor tools.
		Assert.True(run.WaitFor(() => run.Output.Split('\n').Count(l => l.Contains("mic flash true")) == 2, 60), run.Output);
		// The tool's "done" marker, then the reboot through the vendor tools.
		Assert.Matches(@"mic flash true 0(,\d+)*,100 "".*\\ndone\\nRebooting mic\\ndone\\n\\n""$", run.Output.Split('\n').Last(l => l.Contains("mic flash true")));
		Assert.Equal("Version: 26.6.0", Cli("read_version"));
		Assert.Equal("3", Cli("AGCGAIN"));
		// Through the vendor tools the stored image is the bundled file as it is, without padding.
		Assert.Equal(image, File.ReadAllBytes(cli.StatePath + ".img"));
	}
}
