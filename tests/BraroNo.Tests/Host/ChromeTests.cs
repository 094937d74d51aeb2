using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace BraroNo.Tests.Host;

/// <summary>The browser chrome around the page: the serial port chooser, keys, menus, popups, prefs, crashes.</summary>
[Collection("braroNo program")]
public class ChromeTests
{
	[Fact]
	public void SerialChooserRequestReachesThePageHandlerAndItsAnswerCompletesItAlsoAfterReload()
	{
		using var run = new HostRun();
		var page = run.WritePage("serial.html", "<html><head><title>Serial</title></head><body><script>" +
			"var sp = braroNoNative.serialport, io = braroNoNative.io, n = io.FileExists('~/reloaded') ? Number(io.ReadFile('~/reloaded')) + 1 : 1;" +
			"if (n < 3) sp.SetChooserRequestHandler(function (r) {" +
			"  console.log('chooser ' + r.requestId + ' ' + r.appId + ' ' + r.filtersJson);" +
			"  sp.SerialChooserRespond(r.requestId, '/dev/ttyS' + n);" +
			"  io.WriteFile('~/reloaded', String(n)); braroNoNative.host.Reload();" +
			"});" +
			"console.log('chooser ready ' + n);</script></body></html>");
		run.Start("--skip-healthcheck", "--force", "--starturl=file://" + page);
		for (var n = 1; n <= 2; n++)
		{
			Assert.True(run.WaitForOutput("chooser ready " + n, 60), run.Output);
			File.WriteAllText(run.SerialChooserRequest, "kiosk-app [{\"usbVendorId\":1027}]\n");
			Assert.True(run.WaitForOutput($"serial chooser {n} chose port /dev/ttyS{n}", 30), run.Output);
			Assert.Contains($"chooser {n} kiosk-app [{{\"usbVendorId\":1027}}]", run.Output);
		}
		// A page with no chooser handler: the request is cancelled, not left open.
		Assert.True(run.WaitForOutput("chooser ready 3", 60), run.Output);
		File.WriteAllText(run.SerialChooserRequest, "kiosk-app []\n");
		Assert.True(run.WaitForOutput("serial chooser 3 cancelled", 30), run.Output);
	}

	[DllImport("libc", SetLastError = true)] private static extern int kill(int pid, int signal);

	[Fact]
	public void ChromePolicyAndARendererCrashRestartingTheProgram()
	{
		// The page (the start URL's origin) and a frame of another origin ask for media.
		using var server = new TcpListener(IPAddress.Loopback, 0);
		server.Start();
		_ = Task.Run(async () =>
		{
			while (true)
			{
				using var client = await server.AcceptTcpClientAsync();
				await client.GetStream().ReadAsync(new byte[4096]);
				await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n<script>" +
					"navigator.mediaDevices.getUserMedia({ video: true }).catch(function (e) { console.log('frame media ' + e.name); });</script>"));
			}
		});
		const string media = "navigator.mediaDevices.getUserMedia({ audio: true, video: true }).then(function (s) {" +
			"console.log('media ' + s.getTracks().map(function (t) { return t.kind; }).join(' ')); });";
		using var run = new HostRun();
		var page = run.WritePage("chrome.html", "<html><head><title>Chrome</title></head><body><script>" +
			"console.log('popup gave ' + window.open('popup.html', 'side'));" +
			"braroNoNative.webRTC.SetUDPPortRange('10000-10100'); for (var t = Date.now(); Date.now() - t < 1000;); console.log('chrome loaded');" + media + "</script>" +
			$"<iframe src='http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/'></iframe></body></html>");
		run.Start("--skip-healthcheck", "--force", "--starturl=file://" + page);
		Assert.True(run.WaitForOutput("Expanding browser to 100%", 60), run.Output);
		Assert.Contains($"[cef] popup file://{run.Root}/popup.html refused", run.Output);
		Assert.Contains("popup gave null", run.Output);
		Assert.Contains("[cef] preference webrtc.udp_port_range = \"10000-10100\"", run.Output);
		Assert.True(run.WaitForOutput("frame media NotAllowedError", 30), run.Output);
		Assert.Contains("media audio video", run.Output);

		// The window lies at 100,100: a right click on the page focuses it and asks for its menu.
		Assert.True(run.WaitFor(() => { XInput.RightClick(400, 400); return run.Output.Contains("[cef] context menu"); }, 30), run.Output);
		Assert.Contains("[cef] context menu: empty, none shown", run.Output);
		// F5 twice while the page loads (it takes a second): the reload watchdog, 30 s, sees the load.
		foreach (var chord in new[] { "F12", "F5", "F5" })
			XInput.Press(chord);
		Assert.True(run.WaitFor(() => run.Output.Split('\n').Count(l => l.Contains("chrome loaded")) == 3, 30), run.Output);
		Assert.Contains("[cef] DevTools requested", run.Output);
		Assert.Contains("Navigating to file://" + page, run.Output);
		Assert.False(run.WaitForOutput("WatchdogTimeout", 33), run.Output);

		// A renderer that crashes (a bad system call, as a sandboxed one gets) restarts the program,
		// and so does one that ends otherwise abnormally (a hang-up).
		int Renderer() => run.Alive().SingleOrDefault(pid => File.ReadAllText($"/proc/{pid}/cmdline").Contains("--type=renderer"));
		var renderer = Renderer();
		Assert.Equal(0, kill(renderer, 31));
		Assert.True(run.WaitForOutput("restart=1 previous=RenderProcessCrashed", 60), run.Output);
		Assert.Contains("shutdown reason=RenderProcessCrashed", run.Output);
		Assert.True(run.WaitFor(() => Renderer() is var next && next != 0 && next != renderer && kill(next, 1) == 0, 60), run.Output);
		Assert.True(run.WaitForOutput("restart=2 previous=RenderProcessCrashed", 60), run.Output);
	}
}
