/*
 * Starts the program with proxy settings and checks the dialogs it raises by reading window titles
 * off the X display. One test has a page call ShowProxy and right-clicks inside the dialog. The
 * other runs a small HTTP proxy on a free loopback port and writes the proxy file twice. With a
 * login stored, the program answers the 407 itself, so the served page logs and exits. Without
 * one, a Proxy Authentication window naming the server and the realm "corp" must appear.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Host;

/// <summary>The proxy jobs of the program started as the README says; its dialogs are seen on the X display.</summary>
[Collection("braroNo program")]
public class ProxyJobTests
{
	/// <summary>Names of the windows on the display (xwininfo).</summary>
	private static string Windows()
	{
		// With -tree, xwininfo lists every window with its title in double quotes, which is why
		// callers search for the quoted title.
		var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { RedirectStandardOutput = true })!;
		var text = xwininfo.StandardOutput.ReadToEnd();
		xwininfo.WaitForExit();
		return text;
	}

	[Fact]
	public void ShowProxyOpensTheProxyDialog()
	{
		using var run = new HostRun();
		var page = run.WritePage("page.html", "<html><head><title>Proxy</title></head><body><script>braroNoNative.io.ShowProxy();</script></body></html>");
		run.Start("--skip-healthcheck", "--force", "--proxy-retry-interval=8", "--starturl=file://" + page);
		Assert.True(run.WaitFor(() => Windows().Contains("\"Proxy Settings\""), 60), run.Output);
		// A mouse press in the dialog (centred on the screen) stops its OK after the retry interval.
		Thread.Sleep(2000);
		XInput.RightClick(640, 512);
		// The two sleeps plus XInput's 300 ms pause come to about 9.3 s, past the 8 s passed with
		// --proxy-retry-interval=8.
		Thread.Sleep(7000);
		Assert.Contains("\"Proxy Settings\"", Windows());
	}

	[Fact]
	public void ProxyChallengeIsAnsweredWithTheStoredLoginElseOpensTheDialog()
	{
		// Port 0 lets the system pick a free port, which LocalEndpoint then reports.
		using var proxy = new TcpListener(IPAddress.Loopback, 0);
		proxy.Start();
		var server = "127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port;
		// The expected header is Basic with base64 of "login:password", the same pair that goes
		// into the proxy file below; the accept loop runs for the rest of the process.
		_ = Task.Run(() => ServeProxy(proxy, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:s3cret"))));
		using var run = new HostRun();
		var file = Path.Combine(run.AppData, "proxy");

		ProxyFile.Write(file, "FixedServer", server, "alice", "s3cret", LocalSecretStore.Default);
		var program = run.Start("--skip-healthcheck", "--force", "--starturl=http://site.test/");
		Assert.True(program.WaitForExit(60_000), run.Output);
		Assert.Contains("through the proxy", run.Output);

		// With the login and password left null, the program cannot answer the challenge itself
		// and has to ask in a dialog.
		ProxyFile.Write(file, "FixedServer", server, null, null, LocalSecretStore.Default);
		run.Start("--skip-healthcheck", "--force", "--starturl=http://site.test/");
		Assert.True(run.WaitFor(() => Windows().Contains($"\"Proxy Authentication {server} corp\""), 60), run.Output);
	}

	/// <summary>A small HTTP proxy: 407 (realm "corp") without the expected Proxy-Authorization, else a page that exits.</summary>
	private static void ServeProxy(TcpListener listener, string authorization)
	{
		var page = Encoding.UTF8.GetBytes("<html><head><title>Proxied</title></head><body><script>" +
			"console.log('through the proxy'); braroNoNative.host.Exit('done');</script></body></html>");
		while (true)
		{
			// Each connection gets its own task, so a held keep-alive connection does not stop
			// further accepts.
			var client = listener.AcceptTcpClient();
			_ = Task.Run(() =>
			{
				using var stream = client.GetStream();
				var reader = new StreamReader(stream, Encoding.ASCII);
				// One pass per request on the same connection: the request line, then headers up
				// to the blank line. The loop ends when the client closes or sends an empty line;
				// request bodies are never read.
				while (reader.ReadLine() is { Length: > 0 })
				{
					var authorized = false;
					// The whole header line is compared ignoring case, so the single space after
					// the colon and the exact value must match.
					for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
						authorized |= line.Equals("Proxy-Authorization: " + authorization, StringComparison.OrdinalIgnoreCase);
					var head = authorized
						? $"HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: {page.Length}\r\n\r\n"
						: "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"corp\"\r\nContent-Length: 0\r\n\r\n";
					// The 407 carries Content-Length 0, so the client can retry on the same
					// connection with credentials.
					stream.Write(Encoding.ASCII.GetBytes(head));
					if (authorized)
						stream.Write(page);
				}
			});
		}
	}
}
