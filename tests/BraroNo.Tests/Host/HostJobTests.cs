/*
 * Starts the program through HostRun with a data archive or a written page, and follows it through
 * its console output and boot record. Pages drive each run through braroNoNative.host by calling
 * WebBooted, Exit, NotifyShutdown or HardReload. Each test then reads the shutdown reason, the
 * restart count or files in the app data folder. Some tests reuse one HostRun in sequence, and
 * others run two at once with --force, because without it a second start exits.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace BraroNo.Tests.Host;

/// <summary>
/// The main program's jobs, each run as the README starts it. One collection: the program's
/// single-instance mutex is machine-wide.
/// </summary>
[Collection("braroNo program")]
public class HostJobTests
{
	/// <summary>
	/// Logs the start URL, signals boot and exits with detail done, which the boot record shows as
	/// JsRequestedExit.
	/// </summary>
	private const string BootedPage =
		"<html><head><title>Booted app</title></head><body><script>" +
		"console.log('start ' + braroNoNative.host.GetStartUrl()); braroNoNative.host.WebBooted(); braroNoNative.host.Exit('done');" +
		"</script></body></html>";

	/// <summary>
	/// Reads ShutdownReason from the run's boot record.
	/// </summary>
	private static string Reason(HostRun run) => run.BootRecord().GetProperty("ShutdownReason").GetString()!;

	[Fact]
	public void DefaultStartUrlIsServedFromTheDataAsarAndExitEndsTheProgram()
	{
		using var run = new HostRun();
		run.WriteDataAsar(("index.html", BootedPage));
		// With no --starturl, the default URL is used and served from the archive's index.html.
		var program = run.Start("--skip-healthcheck");
		Assert.True(program.WaitForExit(60_000), run.Output);
		Assert.Equal(0, program.ExitCode);
		Assert.Contains("start https://app.appshell.example/", run.Output);
		Assert.Contains("First title change, expanding browser", run.Output);
		Assert.Equal("JsRequestedExit", Reason(run));
	}

	[Fact]
	public void UnreachableHealthcheckRedirectsToTheStartUrl()
	{
		using var run = new HostRun();
		run.WriteDataAsar(("index.html", BootedPage));
		// Without --skip-healthcheck the boot watchdog runs, and the page still ends up at the
		// start URL.
		var program = run.Start();
		Assert.True(program.WaitForExit(60_000), run.Output);
		Assert.Contains("Boot watchdog started", run.Output);
		Assert.Contains("start https://app.appshell.example/", run.Output);
	}

	[Fact]
	public void StartUrlFileAndHttpPagesRunWithTheHostBridge()
	{
		using var run = new HostRun();
		var file = run.WritePage("page.html", "<html><head><title>File page</title></head><body><script>" +
			"braroNoNative.host.NotifyShutdown('KioskUpdate', 'v2'); braroNoNative.host.Exit('bye');</script></body></html>");
		var program = run.Start("--skip-healthcheck", "--starturl=file://" + file);
		Assert.True(program.WaitForExit(60_000), run.Output);
		// The reason the page announced stands over the exit that followed it.
		Assert.Equal("KioskUpdate", Reason(run));
		Assert.Equal("v2", run.BootRecord().GetProperty("ShutdownDetail").GetString());

		// The same HostRun is started again, now against a local HTTP page that exits without
		// announcing a reason, so the record's reason returns to JsRequestedExit.
		using var server = new Renderer.LocalServer(_ => (200, "text/html", System.Text.Encoding.UTF8.GetBytes("<html><head><title>Http page</title></head><body><script>" +
			"console.log('over http ' + braroNoNative.host.GetStartUrl()); braroNoNative.host.Exit('http');</script></body></html>"), null));
		program = run.Start("--skip-healthcheck", "--starturl=" + server.Url);
		Assert.True(program.WaitForExit(60_000), run.Output);
		Assert.Contains("over http " + server.Url, run.Output);
		Assert.Equal("JsRequestedExit", Reason(run));
	}

	[Fact]
	public void SecondStartExitsUnlessForced()
	{
		using var run = new HostRun();
		run.WriteDataAsar(("index.html", "<html><head><title>Stays</title></head><body></body></html>"));
		run.Start("--skip-healthcheck");
		Assert.True(run.WaitForOutput("First title change", 60), run.Output);
		// Without --force the second start exits with code 0 before logging ProcessStarted, so
		// only one such line exists.
		var second = run.Start("--skip-healthcheck");
		Assert.True(second.WaitForExit(30_000));
		Assert.Equal(0, second.ExitCode);
		Assert.Single(run.Output.Split('\n'), l => l.Contains("event ProcessStarted"));

		var forced = run.Start("--skip-healthcheck", "--force");
		Assert.True(run.WaitFor(() => run.Output.Split('\n').Count(l => l.Contains("event ProcessStarted")) == 2, 30), run.Output);
		// The forced start logs a second ProcessStarted and keeps running beside the first.
		Assert.False(forced.HasExited);
	}

	[Fact]
	public void HardReloadRestartsWithTheNextRestartCount()
	{
		using var run = new HostRun();
		// The first load writes ~/reloaded and hard-reloads; the restarted program finds the file
		// and exits.
		var page = run.WritePage("page.html", "<html><head><title>Reload</title></head><body><script>" +
			"var io = braroNoNative.io, host = braroNoNative.host;" +
			"if (!io.FileExists('~/reloaded')) { io.WriteFile('~/reloaded', '1'); host.HardReload('again'); } else { host.Exit('after'); }" +
			"</script></body></html>");
		run.Start("--skip-healthcheck", "--starturl=file://" + page);
		// Waits for the final exit and for no program process to remain, so the boot record read
		// next belongs to the restarted run.
		Assert.True(run.WaitFor(() => run.Output.Contains("shutdown reason=JsRequestedExit") && run.Alive().Count == 0, 90), run.Output);
		// The restarted process receives --restart=1, which matches RestartCount in the boot
		// record.
		Assert.Contains("--restart=1", run.Output);
		Assert.Equal(1, run.BootRecord().GetProperty("RestartCount").GetInt32());
		Assert.Equal("JsRequestedExit", Reason(run));
	}

	[Fact]
	public void CrashWritesCrashFileAndRestarts()
	{
		// No display to open: the desktop lifetime throws inside the app's run.
		using var run = new HostRun { NoDisplay = true };
		run.Start("--skip-healthcheck");
		Assert.True(run.WaitForOutput("restart=1 previous=UnhandledException", 60), run.Output);
		// The crash file holds text naming the failed XOpenDisplay call.
		Assert.Contains("XOpenDisplay", File.ReadAllText(Path.Combine(run.AppData, "crash.txt")));
	}

	[Fact]
	public void DataAsarThatNeverBootsIsRejectedAfterItsDeadline()
	{
		// Both archives ask for the boot signal; only the second page gives it.
		using var silent = new HostRun();
		// Both archives carry lv-boot-signal.txt, and both run at once under --force.
		silent.WriteDataAsar(("index.html", "<html><head><title>Silent</title></head><body></body></html>"), ("lv-boot-signal.txt", "1"));
		using var booting = new HostRun();
		booting.WriteDataAsar(("index.html", "<html><head><title>Booting</title></head><body><script>braroNoNative.host.WebBooted();</script></body></html>"),
			("lv-boot-signal.txt", "1"));
		silent.Start("--skip-healthcheck", "--force");
		booting.Start("--skip-healthcheck", "--force");

		Assert.True(silent.WaitForOutput("restart=1 previous=WebNeverBooted", 180), silent.Output);
		// The silent archive is renamed to app.asar.rejected, with a record naming never-booted
		// and a never-booted marker beside it, while the booting archive keeps app.asar.
		Assert.True(File.Exists(Path.Combine(silent.AppData, "app.asar.rejected")));
		Assert.Contains("never-booted", File.ReadAllText(Path.Combine(silent.AppData, "app.asar.rejected.json")));
		Assert.True(File.Exists(Path.Combine(silent.AppData, "app.asar.never-booted")));

		Assert.True(File.Exists(Path.Combine(booting.AppData, "app.asar")));
		// The boot signal also proves the cache ready once its dwell has passed.
		var cacheHealth = JsonDocument.Parse(File.ReadAllText(Path.Combine(booting.AppData, "cache_health.json"))).RootElement;
		Assert.True(cacheHealth.GetProperty("boot").GetProperty("ready").GetBoolean());
	}

	/// <summary>
	/// The shell page retries ExecuteInFrame on shop's frame every 50 ms, up to 300 tries, until
	/// its site frame answers. It then asks the same of other's frame, which lacks
	/// injectScriptIntoFrame, and exits on the refusal.
	/// </summary>
	[Fact]
	public void AppFramesGetTheirGrantsAndTheShellRunsScriptsInThem()
	{
		// The shell grants two apps; each app page waits for its io, and embeds a site that refuses framing.
		var pages = new Dictionary<string, string>
		{
			["/"] = "<html><head><title>Shell</title></head><body><script>var host = braroNoNative.host, tries = 0;" +
				"host.RegisterAppAuthorizations('shop', ['appsStorage', 'injectScriptIntoFrame', 'stripHeaderFrameAncestors']);" +
				"host.RegisterAppAuthorizations('other', ['crossOriginRequests']);" +
				"(function run() { host.ExecuteInFrame('shop|v1', 'site', 'return ua').then(function (r) { console.log('shop site ' + r);" +
				"host.ExecuteInFrame('other|v1', 'site', 'return ua').catch(function (e) { console.log('other ' + e); host.Exit('done'); }); }," +
				"function (e) { if (++tries < 300) setTimeout(run, 50); else host.Exit('gave up: ' + e); }); })();" +
				"</script><iframe name='shop|v1' src='/app'></iframe><iframe name='other|v1' src='/app'></iframe></body></html>",
			["/app"] = "<html><body><script>var n = 0; (function wait() { var io = braroNoNative.io;" +
				"if (io) { io.WriteFile('~/a.txt', 'x'); console.log('app io ' + io.FormatPath('~/a.txt')); } else if (++n < 300) setTimeout(wait, 50); })();" +
				"</script><iframe name='site' src='/site'></iframe></body></html>",
		};
		// Takes a free port by binding port 0 and releasing it, because HttpListener prefixes need
		// an explicit port.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		using var listener = new HttpListener();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Start();
		_ = Task.Run(() =>
		{
			while (listener.IsListening)
			{
				var context = listener.GetContext();
				var path = context.Request.Url!.AbsolutePath;
				// /site returns the request's User-Agent as a JSON-quoted script literal and
				// forbids all framing through CSP. Other paths come from pages, or get a 404 with
				// an empty body.
				var body = path == "/site" ? $"<script>var ua = {JsonSerializer.Serialize(context.Request.UserAgent ?? "")}; console.log('site ran');</script>"
					: pages.GetValueOrDefault(path);
				if (path == "/site")
					context.Response.Headers["Content-Security-Policy"] = "frame-ancestors 'none'";
				context.Response.StatusCode = body == null ? 404 : 200;
				context.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(body ?? ""));
				context.Response.Close();
			}
		});

		using var run = new HostRun();
		// The shell itself is the start URL, so its host bridge can register the grants for the
		// frames named after those apps.
		var program = run.Start("--skip-healthcheck", "--force", $"--starturl=http://127.0.0.1:{port}/");
		Assert.True(program.WaitForExit(60_000), run.Output);
		var lines = run.Output.Split('\n');
		// Only the app that may embed third-party sites shows the site, and asks for it as a desktop Chrome.
		Assert.Matches(@"shop site ""Mozilla/5\.0 \(X11; Linux (x86_64|aarch64)\) AppleWebKit/537\.36 \(KHTML, like Gecko\) Chrome/126\.0\.0\.0 Safari/537\.36""", run.Output);
		// There is one site ran line, although two app frames embed the site.
		Assert.Single(lines, l => l.Contains("site ran"));
		Assert.Contains("other Error: not authorized: injectScriptIntoFrame", run.Output);
		// Only the app with a storage grant gets io, kept in its own folder.
		var file = Path.Combine(run.AppData, "apps", "shop", "a.txt");
		// The single app io line must end with the path under apps/shop.
		Assert.EndsWith("app io " + file, Assert.Single(lines, l => l.Contains("app io")));
		Assert.True(File.Exists(file));
	}
}
