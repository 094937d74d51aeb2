using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace BraroNo.Tests.Host;

/// <summary>
/// The reboot poll service against a local server, and the cache health check at boot. The poll
/// runs every 30 s, so one run of each kind is watched for two minutes, side by side.
/// </summary>
[Collection("braroNo program")]
public class HostPollTests
{
	private const string TraceName = "proxy_2026-01-01T00-00-00_host_42.log";

	/// <summary>Answers ping with no reboot, beacons and traces 404 for token "old", else 200; /hold waits for the first ping of token "now".</summary>
	private sealed class PollServer : IDisposable
	{
		private readonly HttpListener _listener = new();
		private readonly ManualResetEventSlim _pinged = new();
		public readonly ConcurrentQueue<(string Auth, string Path, string Body)> Requests = new();
		public readonly string Url;

		public PollServer()
		{
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
			probe.Stop();
			_listener.Prefixes.Add(Url);
			_listener.Start();
			_ = Task.Run(async () =>
			{
				while (_listener.IsListening)
				{
					var context = await _listener.GetContextAsync();
					_ = Task.Run(() => Answer(context));
				}
			});
		}

		private void Answer(HttpListenerContext context)
		{
			var auth = context.Request.Headers["Authorization"] ?? "";
			var path = context.Request.Url!.AbsolutePath;
			Requests.Enqueue((auth, path, new StreamReader(context.Request.InputStream).ReadToEnd()));
			if (path.EndsWith("/ping") && auth == "Bearer now")
				_pinged.Set();
			if (path == "/hold")
				_pinged.Wait(TimeSpan.FromSeconds(90));
			context.Response.StatusCode = auth == "Bearer old" && !path.EndsWith("/ping") ? 404 : 200;
			context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(path.EndsWith("/ping") ? "{\"rebootTriggered\":false}" : "{}"));
			context.Response.Close();
		}

		public List<JsonElement> Posts(string token, string path) => Requests
			.Where(r => r.Auth == "Bearer " + token && r.Path == path)
			.Select(r => JsonDocument.Parse(r.Body).RootElement).ToList();

		public void Dispose() => _listener.Close();
	}

	/// <summary>A previous run that crashed, left a redacted proxy trace and media errors in the CEF log.</summary>
	private static void PreviousCrashedRun(HostRun run, string? token)
	{
		if (token != null)
			File.WriteAllText(Path.Combine(run.AppData, "auth"), $"{{\"tokens\":{{\"accessToken\":{{\"accessToken\":\"{token}\"}}}}}}");
		File.WriteAllText(Path.Combine(run.AppData, "boot_info.json"), "{\"ShutdownReason\":\"RenderProcessCrashed\"}");
		var trace = Path.Combine(run.AppData, TraceName);
		File.WriteAllText(trace, "# brarono-proxy-trace redacted=1\n2026-01-01T00:00:00| ApplyProxy 1 - direct\n");
		File.SetLastWriteTimeUtc(trace, DateTime.UtcNow.AddHours(-1));
		File.WriteAllText(Path.Combine(run.AppData, "brarono.log"),
			"[0101/000000.000:ERROR:video_decoder.cc(1)] [LV_MEDIA] decoder error 0x8004 on frame 12\n" +
			"[0101/000001.000:ERROR:video_decoder.cc(1)] [LV_MEDIA] decoder error 0x8004 on frame 13\n");
	}

	[Fact]
	public void PollServicePingsSendsBeaconsAndTraceAndPausesOnUnsupported()
	{
		using var server = new PollServer();
		using var current = new HostRun();
		using var old = new HostRun();
		using var noAuth = new HostRun();
		// The page boots after the first poll cycle (boot beacon, then ping): the next beacon tells of the change.
		var page = "<html><head><title>Poll</title></head><body><script>braroNoNative.io.Fetch({ url: '" + server.Url +
			"hold' }, function () { braroNoNative.host.WebBooted(); });</script></body></html>";
		foreach (var (run, token) in new[] { (current, "now"), (old, "old"), (noAuth, null) })
		{
			PreviousCrashedRun(run, token);
			run.Start("--skip-healthcheck", "--force", "--starturl=file://" + run.WritePage("page.html", page),
				"--lv-server-func=" + server.Url + "ignored/path");
		}

		Assert.True(current.WaitFor(() => server.Posts("now", "/vitres/me/boot-beacon").Count >= 3, 180), string.Join("\n", server.Requests) + current.Output);
		var beacons = server.Posts("now", "/vitres/me/boot-beacon");
		Assert.Equal(new[] { "boot", "webStateChanged", "mediaCodecError" }, beacons.Select(b => b.GetProperty("reason").GetString()));
		Assert.Equal(current.BootRecord().GetProperty("BootId").GetString(), beacons[0].GetProperty("bootId").GetString());
		Assert.Equal("RenderProcessCrashed", beacons[0].GetProperty("previousShutdownReason").GetString());
		Assert.True(beacons[1].TryGetProperty("webBootedAt", out _));
		var media = Assert.Single(beacons[2].GetProperty("media").EnumerateArray());
		Assert.StartsWith("[LV_MEDIA] decoder error", media.GetProperty("message").GetString());
		Assert.Equal(2, media.GetProperty("count").GetInt32());
		Assert.Contains(server.Requests, r => r.Auth == "Bearer now" && r.Path == "/vitres/me/ping");
		var trace = Assert.Single(server.Posts("now", "/vitres/me/proxy-trace"));
		Assert.Equal(TraceName, trace.GetProperty("fileName").GetString());
		Assert.Contains("ApplyProxy 1 - direct", trace.GetProperty("content").GetString());
		Assert.False(File.Exists(Path.Combine(current.AppData, TraceName)));

		// An old server (404): one beacon, then none for an hour though the page booted and media errors wait; pings go on.
		Assert.Single(server.Posts("old", "/vitres/me/boot-beacon"));
		Assert.Single(server.Posts("old", "/vitres/me/proxy-trace"));
		Assert.True(server.Requests.Count(r => r.Auth == "Bearer old" && r.Path == "/vitres/me/ping") >= 3);
		// No auth file: no server call at all.
		Assert.DoesNotContain(server.Requests, r => r.Auth == "" && r.Path.StartsWith("/vitres/"));
	}

	[Fact]
	public void CacheHealthPurgesAtBootAndTheLargeLogIsArchived()
	{
		using var run = new HostRun();
		// Ready seen before, then two boots that expected the ready signal and missed it: this is the third.
		File.WriteAllText(Path.Combine(run.AppData, "cache_health.json"),
			"{\"readySeen\":true,\"bootsWithoutReady\":2,\"boot\":{\"expectReady\":true,\"ready\":false}}");
		Directory.CreateDirectory(Path.Combine(run.AppData, "Default", "Local Storage"));
		Directory.CreateDirectory(Path.Combine(run.AppData, "cache", "Cache"));
		File.WriteAllText(Path.Combine(run.AppData, "brarono.log"), new string('x', 9 * 1024 * 1024));
		var page = run.WritePage("page.html", "<html><head><title>Exit</title></head><body><script>braroNoNative.host.Exit('done');</script></body></html>");
		var program = run.Start("--skip-healthcheck", "--force", "--starturl=file://" + page);
		Assert.True(program.WaitForExit(60_000), run.Output);

		Assert.Contains("level=Escalated, reason=boots-without-ready:3", run.Output);
		Assert.False(Directory.Exists(Path.Combine(run.AppData, "Default")));
		Assert.False(Directory.Exists(Path.Combine(run.AppData, "cache")));
		var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.AppData, "cache_health.json"))).RootElement;
		Assert.Equal(0, state.GetProperty("bootsWithoutReady").GetInt32());
		Assert.True(new FileInfo(Assert.Single(Directory.GetFiles(run.AppData, "brarono.log.2*"))).Length > 8 << 20);
	}
}
