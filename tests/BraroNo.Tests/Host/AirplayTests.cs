/*
 * Runs the program inside a network namespace of its own, joined by a veth pair to a peer
 * namespace, with a page that starts the AirPlay receiver and reports its messages on the console.
 * The peer's PID file must exist before the Python listener is started in that namespace. The
 * listener must see the mDNS query and the answer before any sender is triggered. Writing the
 * sender file then starts each simulated session, and the page's console lines show the frames,
 * the session info, the remote closes and the receiver's stop.
 */
using System.Diagnostics;

namespace BraroNo.Tests.Host;

/// <summary>
/// braroNoNative.airplay in the running program, in a network namespace of its own joined by a
/// veth pair to a peer namespace: the receiver stand-in plays a simulated sender's H.264 stream
/// (made by ffmpeg), and the peer hears the program's mDNS traffic.
/// </summary>
[Collection("braroNo program")]
public class AirplayTests
{
	/// <summary>
	/// The first Start has no callback, and its result is logged as ignored. On the first
	/// serverStart the page writes ~/r and reloads, so only the reloaded page broadcasts mDNS and
	/// logs started. For the first frame the page logs the buffer's byte length before and after
	/// NeuterArrayBuffer.
	/// </summary>
	private const string Page = """
		<html><head><title>AirPlay</title></head><body><script>
		const a = braroNoNative.airplay, io = braroNoNative.io;
		console.log("ignored " + a.Start("tv", 640, 480, "aa:bb:cc:dd:ee:ff"));
		let frames = 0;
		a.Start("Kiosk", 640, 480, "aa:bb:cc:dd:ee:ff", m => {
			if (m.type == "frame" && frames++ == 0) {
				const size = m.buffer.byteLength;
				a.NeuterArrayBuffer(m.buffer);
				console.log(`frame ${m.width}x${m.height} ${size} ${m.buffer.byteLength}`);
			}
			if (m.type == "sessionInfo") console.log(`session ${m.session.name} ${m.session.remote}`);
			if (m.type == "framePlay" && m.remote.endsWith("-2")) a.CloseRemote(m.remote);
			if (m.type == "mirrorStop") {
				console.log(`stop ${m.remote} after ${frames} frames`); frames = 0;
				if (m.remote.endsWith("-2")) { a.Stop(); console.log("stopped"); }
			}
			// A reload while the receiver runs: the reloaded page's own start must be answered.
			if (m.type == "serverStart" && !io.FileExists("~/r")) { io.WriteFile("~/r", "1"); return braroNoNative.host.Reload(); }
			if (m.type == "serverStart") { a.BroadcastMdns({hostname: "kiosk", mac: "aa:bb:cc:dd:ee:ff", name: "Kiosk", pk: m.pk}); console.log("started"); }
		});
		</script></body></html>
		""";

	private const string Namespaces = """
		set -e
		ip link set lo up
		ip link add v0 type veth peer name v1
		ip addr add 10.77.0.1/24 dev v0
		ip link set v0 up
		unshare -n sleep 120 & peer=$!
		until [ "$(readlink /proc/$peer/ns/net)" != "$(readlink /proc/$$/ns/net)" ]; do sleep 0.1; done
		ip link set v1 netns $peer
		nsenter -t $peer -n sh -c 'ip link set lo up; ip addr add 10.77.0.2/24 dev v1; ip link set v1 up'
		echo $peer > "$PEER_PID"
		exec "$@"
		""";

	/// <summary>Listens on the peer for the program's mDNS query naming both AirPlay service types, then asks for the receiver.</summary>
	private const string Listener = """
		import socket
		s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
		s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
		s.bind(("", 5353))
		s.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton("224.0.0.251") + socket.inet_aton("10.77.0.2"))
		s.settimeout(30)
		while True:
			data = s.recv(9000)
			if not data[2] & 0x80 and b"\x08_airplay" in data and b"\x05_raop" in data:
				print("query for _airplay._tcp.local and _raop._tcp.local"); break
		s.setsockopt(socket.IPPROTO_IP, socket.IP_MULTICAST_IF, socket.inet_aton("10.77.0.2"))
		s.sendto(bytes(5) + b"\x01" + bytes(6) + b"\x08_airplay\x04_tcp\x05local\x00\x00\x0c\x00\x01", ("224.0.0.251", 5353))
		while True:
			data = s.recv(9000)
			if data[2] & 0x80 and b"\x05Kiosk" in data:
				print("answer naming Kiosk"); break
		""";

	[Fact]
	public async Task ReceiverMirrorsASendersStreamAndAnnouncesItself()
	{
		using var run = new HostRun();
		var stream = Path.Combine(run.Root, "sender.h264");
		// Twenty frames of a 344x136 test pattern, written as a raw H.264 stream for the simulated
		// sender.
		Exec("ffmpeg", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=344x136:rate=30", "-frames:v", "20",
			"-c:v", "libx264", "-pix_fmt", "yuv420p", "-f", "h264", stream);
		var peer = Path.Combine(run.Root, "peer.pid");
		var sender = Path.Combine(run.Root, "airplay-sender");
		run.Prefix = ["env", "PEER_PID=" + peer, "BRARONO_AIRPLAY_SENDER=" + sender, "unshare", "-n", "bash", "-c", Namespaces, "bash"];
		run.Start("--skip-healthcheck", "--force", "--starturl=file://" + run.WritePage("airplay.html", Page));
		// The script writes the PID just before exec, so a non-empty file means the peer namespace
		// is ready.
		Assert.True(run.WaitFor(() => File.Exists(peer) && File.ReadAllText(peer).Trim().Length > 0, 30), run.Output);
		// Runs in the peer namespace in the background. Exec fails the test on a nonzero exit,
		// which the script's 30 s socket timeout produces if no matching packet comes.
		var listener = Task.Run(() => Exec("nsenter", "-t", File.ReadAllText(peer).Trim(), "-n", "python3", "-c", Listener));

		Assert.True(run.WaitForOutput("[renderer] started", 90), run.Output);
		Assert.Contains("[renderer] ignored undefined", run.Output);
		Assert.Contains("query for _airplay._tcp.local and _raop._tcp.local\nanswer naming Kiosk", await listener);

		File.WriteAllText(sender, stream + " Phone\n");
		Assert.True(run.WaitForOutput("stop simulated-sender-1", 60), run.Output);
		Assert.Contains("[renderer] session Phone simulated-sender-1", run.Output);
		// 187136 is 344 × 136 × 4 bytes, and 0 is the same buffer's length once it has been
		// neutered.
		Assert.Contains("[renderer] frame 344x136 187136 0", run.Output);

		// The second sender's session is closed by the page as soon as it plays; its end stops the receiver.
		File.WriteAllText(sender, stream + "\n");
		Assert.True(run.WaitForOutput("stop simulated-sender-2", 60), run.Output);
		var second = run.Output.Split('\n').Single(l => l.Contains("stop simulated-sender-2"));
		// The stop line reads stop <remote> after <n> frames, so [^2] is the frame count. Fewer
		// than 15 of the 20 frames shows that CloseRemote cut the session short.
		Assert.True(int.Parse(second.Split(' ')[^2]) < 15, second);

		// Once stopped, no receiver takes a sender's request any more.
		Assert.True(run.WaitForOutput("[renderer] stopped", 60), run.Output);
		File.WriteAllText(sender, stream + "\n");
		// The sender file still existing after 2 s shows that nothing took the request.
		Assert.False(run.WaitFor(() => !File.Exists(sender), 2));
	}

	private static string Exec(string file, params string[] args)
	{
		var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
		foreach (var arg in args)
			psi.ArgumentList.Add(arg);
		using var process = Process.Start(psi)!;
		// Stderr is drained asynchronously while stdout is read, so a child filling either pipe
		// cannot block both sides.
		var error = process.StandardError.ReadToEndAsync();
		var output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		Assert.True(process.ExitCode == 0, $"{file} failed: {output}{error.Result}");
		return output;
	}
}
