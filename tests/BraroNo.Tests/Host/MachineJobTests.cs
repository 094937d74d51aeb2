/*
 * Launches the program through HostRun on a page that reads braroNoNative.machine and logs each
 * answer with console.log as "machine <kind> ...". The test waits for those lines, which reach the
 * collected output with a "[renderer]" prefix, and parses them. Device ids come from the
 * --lv-deviceid arguments. Registry, COM and update calls fail in the ways asserted here, and
 * hardware data is checked against this machine's /sys, /proc and NetworkInterface values.
 * Rewriting the simulated media-device file makes the page's change counter move. The second test
 * drops the device ids, so the registry is read instead and the bridge setup breaks part way.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using Windows.Simulation;

namespace BraroNo.Tests.Host;

/// <summary>braroNoNative.machine from a page of the program started as the README starts it.</summary>
[Collection("braroNo program")]
public class MachineJobTests
{
	/// <summary>
	/// GetRebootPending may throw, so the page logs the exception message. The hw loop starts from
	/// an empty object and calls GetHardwareInfo again every 200 ms until MemoryAvailable is
	/// present and non-zero; only then does it log.
	/// </summary>
	private const string Page = "<html><head><title>Machine</title></head><body><script>" + """
		const m = braroNoNative.machine, log = s => console.log('machine ' + s);
		log(`ids ${m.id1} ${m.id2} macs ${m.macs.join()} mode ${m.userMode} ${m.GetUserMode()} counter ${m.mediaDevicesChangedCounter}`);
		try { m.GetRebootPending(); } catch (e) { log('reboot ' + e.message); }
		m.GetPendingSecurityUpdates().then(r => log('updates ' + JSON.stringify(r)));
		m.GetSecurityPosture().then(r => log('posture ' + JSON.stringify(r)));
		m.onMediaDevicesChanged = () => log('changed ' + m.mediaDevicesChangedCounter);
		(function hw(h) { h.MemoryAvailable ? log('hw ' + JSON.stringify(h)) : setTimeout(() => hw(m.GetHardwareInfo()), 200); })({});
		""" + "</script></body></html>";

	/// <summary>
	/// Waits up to 60 s for a line with the prefix and parses the rest of the first such line as
	/// JSON; later lines with the same prefix are ignored.
	/// </summary>
	private static JsonElement Json(HostRun run, string name)
	{
		var prefix = "[renderer] machine " + name + " ";
		Assert.True(run.WaitForOutput(prefix, 60), run.Output);
		return JsonDocument.Parse(run.Output.Split('\n').First(l => l.StartsWith(prefix))[prefix.Length..]).RootElement;
	}

	/// <summary>
	/// Joins the outcome and errorCode of five posture sections into one string, for example
	/// "os:failed:...", so a single assert covers them all.
	/// </summary>
	private static string Sections(JsonElement posture)
		=> string.Join(" ", new[] { "os", "defender", "antivirusProducts", "firewall", "bitLocker" }
			.Select(s => $"{s}:{posture.GetProperty(s).GetProperty("outcome")}:{posture.GetProperty(s).GetProperty("errorCode")}"));

	[Fact]
	public void MachineReportsThisMachineAndCountsMediaDeviceChanges()
	{
		using var run = new HostRun();
		run.Start("--skip-healthcheck", "--starturl=file://" + run.WritePage("machine.html", Page));

		// The ids come from --lv-deviceid(2); the program's folder, in the checkout, is neither ProgramData nor Program Files.
		var macs = Directory.GetDirectories("/sys/class/net").Where(n => Path.GetFileName(n) != "lo").OrderBy(n => int.Parse(File.ReadAllText(n + "/ifindex")))
			.Select(n => File.ReadAllText(n + "/address").Trim().Replace(":", "").ToUpperInvariant()).Where(m => m != "");
		// The expected MACs come from /sys/class/net without loopback, ordered by ifindex, with
		// colons removed and in upper case, and empty addresses skipped. The user mode appears
		// twice, once from the property and once from GetUserMode, and the counter is still 0
		// because no device has changed yet.
		Assert.True(run.WaitForOutput($"machine ids kiosk-1 kiosk-2 macs {string.Join(",", macs)} mode SingleUser SingleUser counter 0", 60), run.Output);

		// Registry, COM and the Windows Update Agent are not here: each fails the way the code handles it.
		Assert.True(run.WaitForOutput("machine reboot Object reference not set to an instance of an object.", 30), run.Output);
		// The expected line packs four fields: outcome, error code, the reboot flag and the number
		// of updates.
		var updates = Json(run, "updates");
		Assert.Equal("failed 0x80131539 False 0", $"{updates.GetProperty("outcome")} {updates.GetProperty("errorCode")} {updates.GetProperty("rebootRequired")} {updates.GetProperty("updates").GetArrayLength()}");
		// Defender and Security Center namespaces have no counterpart: WMI's "Invalid namespace".
		Assert.Equal("os:failed:0x80004003 defender:unsupported:0x8004100E antivirusProducts:unsupported:0x8004100E firewall:failed:0x80131539 bitLocker:failed:0x80131539",
			Sections(Json(run, "posture")));
		// Besides being returned to the page, the Defender failure is also written to the
		// program's own log.
		Assert.Contains("[SecurityPosture] DefenderPosture read failed: 0x8004100E Invalid namespace", run.Output);

		// Hardware from WMI: the network interfaces, /proc/meminfo and /proc/stat of this machine.
		var hw = Json(run, "hw");
		// Only interfaces with a non-zero MAC are kept. The MAC is written as colon-separated hex,
		// and any "%scope" suffix is cut from the addresses. Both lists are sorted before
		// comparing because their order may differ.
		var nics = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.GetPhysicalAddress().GetAddressBytes().Any(b => b != 0))
			.Select(n => $"{string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")))} {n.Name} "
				+ string.Join(",", n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString().Split('%')[0])));
		Assert.Equal(nics.Order(), hw.GetProperty("NetworkInterfaces").EnumerateArray()
			.Select(n => $"{n.GetProperty("MacAddress")} {n.GetProperty("NetConnectionId")} {string.Join(",", n.GetProperty("IPAddresses").EnumerateArray())}").Order());
		// MemAvailable in /proc/meminfo is given in kB, so /1024 gives MB, and a window of ±2048
		// MB allows for memory that changes between the two reads.
		var available = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemAvailable:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
		Assert.InRange(hw.GetProperty("MemoryAvailable").GetDouble(), double.Parse(available) / 1024 - 2048, double.Parse(available) / 1024 + 2048);
		Assert.InRange(hw.GetProperty("CPUUsage").GetDouble(), 0, 100);

		// A headset plugged in, then unplugged.
		var headset = new SimulatedMediaDevice { EndpointId = "{0.0.1.00000000}.{5a1c0009-0000-4000-8000-000000000009}", Name = "USB Headset", Kind = MediaDeviceKind.AudioCapture };
		// One write that adds a device raises the counter to 1, and the write that removes it
		// raises the counter to 2.
		File.WriteAllText(run.MediaDevices, JsonSerializer.Serialize(SimulatedMediaDevices.Defaults.Append(headset)));
		Assert.True(run.WaitForOutput("machine changed 1", 30), run.Output);
		File.WriteAllText(run.MediaDevices, JsonSerializer.Serialize(SimulatedMediaDevices.Defaults));
		Assert.True(run.WaitForOutput("machine changed 2", 30), run.Output);
	}

	[Fact]
	public void WithoutDeviceIdsTheRegistryReadFailsAndTheMainFrameKeepsOnlyTheHostBridges()
	{
		// With no --lv-deviceid arguments, the ids have to come from the registry, which this
		// platform does not support.
		using var run = new HostRun { DeviceIds = [] };
		run.Start("--skip-healthcheck", "--starturl=file://" + run.WritePage("ids.html", "<html><head><title>Ids</title></head><body><script>" +
			"console.log('bridges ' + Object.keys(braroNoNative).join() + ' machine ' + Object.keys(braroNoNative.machine).join() + '.');</script></body></html>"));
		// The machine object is made before the constructor fails; the bridges WinHostBridge builds after it never are.
		Assert.True(run.WaitForOutput("[renderer] bridges host,io,logs,webRTC,display,window,machine machine .", 60), run.Output);
		// The registry exception surfaces through OnContextCreated, as logged by the program.
		Assert.Contains("OnContextCreated failed: System.PlatformNotSupportedException: Registry is not supported on this platform.", run.Output);
	}
}
