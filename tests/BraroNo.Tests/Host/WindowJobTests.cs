namespace BraroNo.Tests.Host;

/// <summary>braroNoNative.window, display and process in the program as the README starts it.</summary>
[Collection("braroNo program")]
public class WindowJobTests
{
	private const string Page = """
		<html><head><title>Window</title></head><body><script>
		const w = braroNoNative.window, d = braroNoNative.display, p = braroNoNative.process;
		function log(s) { console.log("win: " + s); }
		function attempt(f) { try { return String(f()); } catch (e) { return "error " + e.message; } }
		log("resizable " + w.SetResizable("yes"));
		w.SetBounds({x: 50, y: 60, width: 400, height: 300});
		const b = w.GetBounds();
		log(`bounds ${b.x} ${b.y} ${b.width} ${b.height}`);
		log(attempt(() => p.StartProcess({})));
		const pid = p.StartProcess({path: "/bin/sleep", args: ["1"], ignoreFormatPath: true, onExit: c => log("exit " + c)});
		log(`running ${p.IsProcessRunning(pid)} ${p.IsProcessRunning(999999)}`);
		log("front " + attempt(() => p.BringProcessToFront({processId: 999999})));
		d.ondisplaychanged = () => log("display changed");
		log("screen " + d.screens[0].number + " " + d.screens[0].isPrimary);
		d.SetDPIScaling({number: 1, dpi: 130});
		setTimeout(() => { log("dpi 130 done"); d.SetRefreshRate({number: 1, frequency: 75}); }, 1500);
		</script></body></html>
		""";

	[Fact]
	public void PageMovesTheWindowStartsProcessesAndChangesTheDisplay()
	{
		using var run = new HostRun();
		run.Start("--skip-healthcheck", "--starturl=file://" + run.WritePage("window.html", Page));
		Assert.True(run.WaitForOutput("win: display changed", 90), run.Output);
		var output = run.Output;
		Assert.Contains("win: resizable undefined", output);
		Assert.Contains("win: bounds 50 60 400 300", output);
		Assert.Contains("win: error path property is missing", output);
		Assert.Contains("win: running true false", output);
		Assert.Contains("win: front undefined", output);
		Assert.Contains("win: screen 1 true", output);
		// A DPI that is not a scale step changes nothing: the change comes with the refresh rate.
		Assert.True(output.IndexOf("win: dpi 130 done") < output.IndexOf("win: display changed"), output);
		Assert.True(run.WaitForOutput("win: exit 0", 30), run.Output);
	}
}
