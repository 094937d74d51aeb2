/*
 * Runs program instances on one shared simulated radio state folder and checks Bluetooth from the
 * page's side. In the first test, instance A advertises pairing data and polls its own logs.
 * Instance B starts only after A has put a file under le; it opens the service, has its write
 * refused and reads the data. That read lets A stop advertising and exit. The second test places a
 * peripheral description in le and checks that a page's write lands in the file and comes back as
 * a notification.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace BraroNo.Tests.Host;

/// <summary>
/// braroNoNative.bluetoothDiscovery and braroNoNative.bluetooth meeting on the simulated radio:
/// program instances started as the README starts them, sharing one radio state folder.
/// </summary>
[Collection("braroNo program")]
public class BluetoothJobTests
{
	private const string Service = "50e2c170-ca3d-48d5-bfe3-c93a3e571110";
	/// <summary>
	/// The pairing-code characteristic, one digit off the service UUID.
	/// </summary>
	private const string Code = "50e2c170-ca3d-48d5-bfe3-c93a3e571111";
	/// <summary>
	/// text turns an ArrayBuffer into a string, one char code per byte. fill makes a bufferCallback
	/// that copies the given bytes into the buffer the bridge supplies.
	/// </summary>
	private const string Helpers = "const b = braroNoNative.bluetooth; const text = buf => String.fromCharCode(...new Uint8Array(buf));" +
		"const fill = bytes => a => new Uint8Array(a).set(bytes);";

	private static string Page(string script) => $"<html><head><title>BT</title></head><body><script>{script}</script></body></html>";

	/// <summary>
	/// The page's console lines without the 11-character [renderer] prefix.
	/// </summary>
	private static string[] Console(HostRun run) => run.Output.Split('\n').Where(l => l.StartsWith("[renderer] ")).Select(l => l[11..]).ToArray();

	[Fact]
	public void WhatOneInstanceAdvertisesASecondFindsReadsAndCannotWrite()
	{
		using var a = new HostRun();
		var radio = Path.Combine(a.Root, "bt");
		a.Env["BRARONO_BT_STATE"] = radio;
		File.WriteAllText(Path.Combine(a.AppData, "log"), "");
		// SetLastData is called once with no argument and once with the pairing JSON. The page
		// then polls its logs every 200 ms until lastReadRequest has a value.
		var advertiser = a.Start("--skip-healthcheck", "--starturl=file://" + a.WritePage("a.html", Page("""
			const d = braroNoNative.bluetoothDiscovery;
			d.SetLastData();
			d.SetLastData(JSON.stringify({code: "AB12", name: "Kiosk A", color: "#0A0B0C"}));
			d.StartAdvertising();
			console.log("advertising " + d.isAdvertising);
			(function wait() {
			  if (!/lastReadRequest: \S/.test(d.GetLogs())) return setTimeout(wait, 200);
			  d.StopAdvertising();
			  console.log(d.isAdvertising + " " + JSON.stringify(d.GetLogs()));
			  braroNoNative.host.Exit("done");
			})();
			""")));
		Assert.True(a.WaitFor(() => Directory.Exists(Path.Combine(radio, "le")) && Directory.GetFiles(Path.Combine(radio, "le")).Length > 0, 60), a.Output);

		using var b = new HostRun();
		b.Env["BRARONO_BT_STATE"] = radio;
		// --force lets B start while A is still running.
		var reader = b.Start("--force", "--skip-healthcheck", "--starturl=file://" + b.WritePage("b.html", Page(Helpers + $$"""
			try { b.OpenBTService({serviceId: "abc"}, () => {}); } catch (e) { console.log(e.message); }
			b.OpenBTService({serviceId: "{{Service}}"}, (err, s) => {
			  console.log(JSON.stringify(s.characteristics));
			  const at = {requestId: s.requestId, uuid: "{{Code}}"};
			  // The read comes last: on it the advertiser stops.
			  b.WriteToCharacteristic({...at, bufferLength: 1, bufferCallback: fill([1])}, (e, r) => {
			    console.log("write " + (e || "").split("\n")[0] + " " + JSON.stringify(r));
			    b.ReadFromCharacteristic(at, (e, buf) => {
			      console.log("read " + text(buf));
			      b.CloseBTService(s.requestId);
			      braroNoNative.host.Exit("done");
			    });
			  });
			});
			""")));
		Assert.True(reader.WaitForExit(60_000), b.Output);
		Assert.True(advertiser.WaitForExit(30_000), a.Output);

		// A serviceId that isn't a UUID throws synchronously, and the service offers only the
		// read/notify pairing code.
		Assert.Equal([
			"serviceId must be an UUID",
			$$"""[{"properties":"Read, Notify","uuid":"{{Code}}","description":"braroNo - Pairing Code"}]""",
			// The pairing code is read-only: the page learns that its write was refused.
			"write System.Exception: Bluetooth communication failed: ProtocolError null",
			"""read {"code":"AB12","name":"Kiosk A","color":"#0A0B0C"}"""], Console(b));
		var logs = Console(a);
		Assert.Equal("advertising true", logs[0]);
		Assert.Matches(@"^false ""serviceExists: True\\npublisherExists: True\\npublisherStatus: Stopped\\nadvertisingEnabled: False\\nlastCode: AB12\\nlastName: Kiosk A\\nlastReadRequest: .+ BluetoothLE#BluetoothLE\w+-\w+""$", logs[1]);
		// The call without data only logs itself.
		var log = File.ReadAllText(Path.Combine(a.AppData, "bluetooth_discovery.log"));
		// The log shows two SetLastData calls, with 0 and 1 arguments; 50 is the character length
		// of the pairing JSON string.
		Assert.Matches(@"Arguments count: 0\r?\n.*Arguments count: 1\r?\n.*data length=50", log);
		Assert.Contains("RefreshManufacturerAdvertisement: start requested, payload=16B", log);
		// Stopping removed the advertisement file from le.
		Assert.Empty(Directory.GetFiles(Path.Combine(radio, "le")));
	}

	[Fact]
	public void APeripheralTakesTheBytesThePageWroteAndNotifiesThem()
	{
		using var run = new HostRun();
		var radio = Path.Combine(run.Root, "bt");
		run.Env["BRARONO_BT_STATE"] = radio;
		Directory.CreateDirectory(Path.Combine(radio, "le"));
		var peripheral = Path.Combine(radio, "le", "00a0c0ffee01.json");
		File.WriteAllText(peripheral, """
			{"Advertisements": [{"ServiceUuids": ["0000181a-0000-1000-8000-00805f9b34fb"]}],
			 "Services": [{"Uuid": "0000181a-0000-1000-8000-00805f9b34fb", "Characteristics": [
			   {"Uuid": "00002a6e-0000-1000-8000-00805f9b34fb", "Properties": "Read, Write, Notify", "Value": "aGk="},
			   {"Uuid": "00002a6f-0000-1000-8000-00805f9b34fb", "Properties": "Write"}]}]}
			""");
		// The handler first stops with requestId as its handlerId, which throws, and then with the
		// id that StartReadEventsFromCharacteristic returned. The read targets the write-only
		// characteristic, and the write of O and K comes a second later.
		run.Start("--skip-healthcheck", "--starturl=file://" + run.WritePage("c.html", Page(Helpers + """
			const uuid = "00002a6e-0000-1000-8000-00805f9b34fb";
			b.OpenBTService({serviceId: "0000181a-0000-1000-8000-00805f9b34fb"}, (err, s) => {
			  const requestId = s.requestId;
			  const sub = b.StartReadEventsFromCharacteristic({requestId, uuid, callback: buf => {
			    console.log("event " + text(buf));
			    try { b.StopReadEventsFromCharacteristic({requestId, handlerId: requestId}); } catch (e) { console.log(e.message); }
			    b.StopReadEventsFromCharacteristic({requestId, handlerId: sub.handlerId});
			    b.CloseBTService(requestId);
			  }});
			  console.log("handler " + typeof sub.handlerId);
			  b.ReadFromCharacteristic({requestId, uuid: "00002a6f-0000-1000-8000-00805f9b34fb"}, e => console.log("read " + e.split("\n")[0]));
			  setTimeout(() => b.WriteToCharacteristic({requestId, uuid, bufferLength: 2, bufferCallback: fill([79, 75])},
			    (e, r) => console.log("write " + JSON.stringify(r))), 1000);
			});
			""")));
		// Five console lines: the event, the handler type, the thrown message, the failed read and
		// the write's answer.
		Assert.True(run.WaitFor(() => Console(run).Length == 5, 60), run.Output);

		// The write's answer and the notification of the value it set may come in either order.
		Assert.Equal(["event OK", "handler string", "No event handler found with this handlerId",
			"read System.Exception: Bluetooth communication failed: ProtocolError", "write {\"isSuccess\":true}"], Console(run).Order());
		var value = JsonNode.Parse(File.ReadAllText(peripheral))!["Services"]![0]!["Characteristics"]![0]!["Value"]!.GetValue<string>();
		// The peripheral file now holds the written bytes, base64-encoded.
		Assert.Equal("OK", Encoding.ASCII.GetString(Convert.FromBase64String(value)));
	}
}
