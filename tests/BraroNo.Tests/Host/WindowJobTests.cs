/*
 * Runs the program on the second screen of a fresh two-screen Xvfb, beside an xev window titled
 * "Target". The page drives the window, display and process bridges and logs each result with a
 * "win: " prefix, which the test then matches. A shell script named xdg-open, put first on PATH,
 * writes the URI that LaunchUri hands it to a file. The page exits the program once a display
 * change reports 75 Hz, and the exit also runs the still-registered exit process.
 */
using System.Diagnostics;

namespace BraroNo.Tests.Host;

/// <summary>braroNoNative.window, display and process in the program as the README starts it.</summary>
[Collection("braroNo program")]
public class WindowJobTests
{
	/// <summary>
	/// ROOT is replaced with the run's folder. ondisplaychanged first sees the 125 DPI step at 60
	/// Hz and asks for 75 Hz on screen 2. The next event has the first screen at 75, so the page
	/// exits.
	/// </summary>
	private const string Page = """
		<html><head><title>Window</title></head><body><script>
		const w = braroNoNative.window, d = braroNoNative.display, p = braroNoNative.process;
		function log(s) { console.log("win: " + s); }
		function attempt(f) { try { return String(f()); } catch (e) { return "error " + e.message; } }
		log("resizable " + w.SetResizable("yes"));
		w.SetBounds({x: 50, y: 60, width: 400, height: 300});
		const b = w.GetBounds();
		log(`bounds ${b.x} ${b.y} ${b.width} ${b.height}`);
		w.SetWindowed();
		const m = w.GetBounds();
		log(`windowed ${m.x} ${m.y} ${m.width} ${m.height}`);
		const h = w.GetWindowHandle({title: "Target"});
		w.SetFullscreen({handle: h, start: 2});
		const t = w.GetBounds({handle: h});
		log(`target ${t.x} ${t.y} ${t.width} ${t.height} ${w.Minimize({handle: h})} ${w.Restore({handle: h})}`);
		log(attempt(() => p.StartProcess({})));
		const pid = p.StartProcess({path: "/bin/sleep", args: ["0.2"], ignoreFormatPath: true, onExit: c => log("exit " + c)});
		log(`running ${p.IsProcessRunning(pid)} ${p.IsProcessRunning(999999)}`);
		p.StartProcess({path: "/bin/true", ignoreFormatPath: true, onExit: () => log("true exited")});
		log("front " + attempt(() => p.BringProcessToFront({processId: 999999})));
		p.LaunchUri({url: "https://example.invalid/kiosk"}, (e, r) => log("launched " + r));
		log("path " + p.FormatPath("~/x"));
		p.RegisterProcessOnExit({key: "a", path: "/bin/touch", args: ["ROOT/exited"], ignoreFormatPath: true});
		p.RegisterProcessOnExit({key: "b", path: "/bin/false", ignoreFormatPath: true});
		p.UnregisterProcessOnExit({key: "b"});
		d.GetAllScreens().then(all => log("screens " + all.map(s => `${s.id}=${s.number} ${s.isPrimary}`).join(" ")));
		d.ondisplaychanged = s => {
			log("display changed " + s.map(m => `${m.number}:${m.dpis.current}@${m.screenRefreshRate}`).join(" "));
			if (s[0].screenRefreshRate == 75) braroNoNative.host.Exit();
			d.SetRefreshRate({number: 2, frequency: 75});
		};
		d.SetDPIScaling({number: 2, dpi: 130});
		setTimeout(() => { log("dpi 130 done"); d.SetDPIScaling({number: 2, dpi: 125}); }, 1500);
		</script></body></html>
		""";

	[Fact]
	public void PageMovesWindowsStartsProcessesAndChangesTheDisplay()
	{
		using var run = new HostRun();
		// Two screens: the default one (screen 1, \\.\DISPLAY2) is the primary, listed first.
		using var xvfb = Start("Xvfb", "-displayfd 1 -nolisten tcp -screen 0 800x600x24 -screen 1 1920x1080x24");
		// -displayfd 1 makes Xvfb print its display number on stdout once it is ready; ".1"
		// selects the 1920x1080 screen.
		var display = ":" + xvfb.StandardOutput.ReadLine() + ".1";
		// -name gives the xev window the title that GetWindowHandle searches for, and its event
		// log comes out on the redirected stdout.
		using var target = Start("xev", $"-display {display} -name Target");
		try
		{
			Run(run, display, target);
		}
		finally
		{
			// Killed in finally so that a failed assertion does not leave Xvfb or xev running.
			target.Kill();
			xvfb.Kill();
		}
	}

	private static void Run(HostRun run, string display, Process target)
	{
		var opener = Path.Combine(run.Root, "xdg-open");
		File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" > {run.Root}/opened\n");
		// The script must be executable to be found through PATH.
		File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		run.Env["DISPLAY"] = display;
		run.Env["PATH"] = run.Root + ":" + Environment.GetEnvironmentVariable("PATH");
		var program = run.Start("--skip-healthcheck", "--starturl=file://" + run.WritePage("window.html", Page.Replace("ROOT", run.Root)));
		Assert.True(run.WaitForOutput("win: display changed 2:125@75 1:100@60", 90), run.Output);
		// "exit 0" comes from the sleep process's onExit callback; the program then has to exit by
		// itself within 30 s.
		Assert.True(run.WaitForOutput("win: exit 0", 30) && program.WaitForExit(30000), run.Output);
		var output = run.Output;
		Assert.Contains("win: resizable undefined", output);
		Assert.Contains("win: bounds 50 60 400 300", output);
		Assert.Contains("win: windowed 100 100 640 1138", output);
		// The window found by title covers the monitor numbered 2 and gets the fullscreen message.
		Assert.Contains("win: target 0 0 1920 1080 true true", output);
		target.Kill();
		// Once xev is killed, ReadToEnd returns everything it printed, including the message sent
		// with the fullscreen request.
		Assert.Contains("USER32_MESSAGE", target.StandardOutput.ReadToEnd());
		Assert.Contains("win: error path property is missing", output);
		Assert.Contains("win: running true false", output);
		// Split then Skip(1) keeps one piece per occurrence, so Single means "true exited" was
		// logged exactly once.
		Assert.Single(output.Split("win: true exited").Skip(1));
		Assert.Contains("win: front undefined", output);
		Assert.Contains("win: launched true", output);
		Assert.Contains($"win: path {run.AppData}/x", output);
		// Only the program still registered starts when the page ends the program.
		Assert.True(run.WaitFor(() => File.Exists(Path.Combine(run.Root, "exited")), 10), output);
		Assert.DoesNotContain("exit process b", output);
		Assert.Equal("https://example.invalid/kiosk\n", File.ReadAllText(Path.Combine(run.Root, "opened")));
		// A verbatim string, so the backslashes of the screen ids are matched literally.
		Assert.Contains(@"win: screens \\.\DISPLAY2=2 true \\.\DISPLAY1=1 false", output);
		// A DPI that is not a scale step changes nothing: the first change is the step to 125.
		Assert.True(output.IndexOf("win: dpi 130 done") < output.IndexOf("win: display changed 2:125@60 1:100@60"), output);
	}

	/// <summary>
	/// stdout is redirected so that Xvfb's display number and xev's events can be read.
	/// </summary>
	private static Process Start(string program, string arguments)
		=> Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true })!;
}
