using System.Diagnostics;
using System.IO.Ports;
using System.Text.Json;

namespace BraroNo.Tests.Host;

/// <summary>
/// Serial ports and NFC tags in one program run: the shell page talks through one end of a
/// pseudo-terminal pair (socat) while the test holds the other; an app frame granted "nfc" and
/// "webSerial" reads the tags the test lays on the simulated reader.
/// </summary>
[Collection("braroNo program")]
public class SerialNfcTests
{
	private const string Ndef = "D101055402656E6869"; // NDEF text record "hi"

	private static string Ntag() => $"ntag 04A23B11223344 000000000000000000000000 E1101200 0309{Ndef} FE";

	/// <summary>A MIFARE Classic 1K: the MAD (key A A0..A5) names sector 1 for NDEF (key A D3F7..).</summary>
	private static string Classic()
	{
		var memory = new byte[1024];
		memory[18] = 0x03;
		memory[19] = 0xE1;
		for (var sector = 0; sector < 16; sector++)
			Convert.FromHexString((sector == 0 ? "A0A1A2A3A4A5" : sector == 1 ? "D3F7D3F7D3F7" : "FFFFFFFFFFFF") + "7F078840FFFFFFFFFFFF")
				.CopyTo(memory, sector * 64 + 48);
		Convert.FromHexString($"0309{Ndef}FE").CopyTo(memory, 64);
		return "classic 11223344 " + Convert.ToHexString(memory);
	}

	private static void LayTag(HostRun run, string? tag)
	{
		if (tag == null)
		{
			File.Delete(run.NfcTag);
			return;
		}
		// Whole, at once, as a tag comes into the field.
		File.WriteAllText(run.NfcTag + ".new", tag);
		File.Move(run.NfcTag + ".new", run.NfcTag, true);
	}

	[Fact]
	public void ShellPageTalksThroughASerialPortAndAnAppFrameReadsTags()
	{
		using var run = new HostRun();
		string ours = Path.Combine(run.Root, "ttyA"), theirs = Path.Combine(run.Root, "ttyB");
		using var socat = Process.Start("socat", $"pty,raw,echo=0,link={ours} pty,raw,echo=0,link={theirs}");
		try
		{
			Assert.True(run.WaitFor(() => File.Exists(ours) && File.Exists(theirs), 20));
			using var device = new SerialPort(theirs) { ReadTimeout = 60_000 };
			device.Open();

			run.WritePage("app.html", "<html><body><script>var n = 0; (function wait() { var nfc = braroNoNative.nfc;" +
				"if (!nfc) { if (++n < 600) setTimeout(wait, 50); return; }" +
				"try { nfc.AddTagHandler(5); } catch (e) { console.log('nfc mistake: ' + e.message); }" +
				"nfc.AddTagHandler(function (e) { console.log('nfc ' + e.type + ' ' + (e.uid || '') + ' ' + (e.ndef || '')" +
				"+ (e.type == 'tagPresent' ? ' listed ' + nfc.GetReaders()[0].tag.uid : '')); });" +
				"nfc.RemoveTagHandler(nfc.AddTagHandler(function () { console.log('nfc removed handler called'); }));" +
				"var sp = braroNoNative.serialport; console.log('nfc ready, serial ' + typeof sp.OpenSerialPort + ' ' + typeof sp.SerialChooserRespond); })();</script></body></html>");
			var page = run.WritePage("page.html", "<html><head><title>Shell</title></head><body><script>" +
				"var sp = braroNoNative.serialport, got = ''; braroNoNative.host.RegisterAppAuthorizations('kiosk', ['nfc', 'webSerial']);" +
				"try { sp.Write({}); } catch (e) { console.log('serial mistake: ' + e.message); }" +
				"console.log('ports ' + JSON.stringify(sp.GetSerialPorts()));" +
				$"var port = sp.OpenSerialPort({{ portName: {JsonSerializer.Serialize(ours)}, baudRate: 57600, parity: 2, dataBits: 7, stopBits: 2," +
				"dataCallback: function (buf) { got += String.fromCharCode.apply(null, new Uint8Array(buf)); if (got != 'pong') return;" +
				"console.log('received ' + got); sp.CloseSerialPort(port.portInstanceId);" +
				"try { sp.Write({ portInstanceId: port.portInstanceId, bufferLength: 1, bufferCallback: function () {} }); } catch (e) { console.log('after close: ' + e.message); } } });" +
				"sp.Write({ portInstanceId: port.portInstanceId, bufferLength: 4, bufferCallback: function (buf) {" +
				"var a = new Uint8Array(buf); for (var i = 0; i < 4; i++) a[i] = 'ping'.charCodeAt(i); } });" +
				"console.log('opened ' + port.portName);" +
				"</script><iframe name='kiosk|v1' src='app.html'></iframe></body></html>");
			run.Start("--skip-healthcheck", "--force", "--starturl=file://" + page);

			// Serial: what the page writes comes out at the other end, with the options it opened the port with.
			Assert.True(run.WaitForOutput("opened " + ours, 90), run.Output);
			var ping = new byte[4];
			for (var read = 0; read < 4;)
				read += device.Read(ping, read, 4 - read);
			Assert.Equal("ping", System.Text.Encoding.ASCII.GetString(ping));
			var stty = Process.Start(new ProcessStartInfo("stty", $"-F {ours} -a") { RedirectStandardOutput = true })!;
			var settings = stty.StandardOutput.ReadToEnd().Split(' ', ';', '\n');
			// A pseudo-terminal keeps its speed and stop bits; Linux holds it at 8 bits without parity.
			Assert.Subset(settings.ToHashSet(), new HashSet<string> { "57600", "cstopb" });
			device.Write("pong");
			Assert.True(run.WaitForOutput("after close", 30), run.Output);
			Assert.Contains("[renderer] serial mistake: portInstanceId is missing", run.Output);
			Assert.Contains($"[renderer] ports {JsonSerializer.Serialize(SerialPort.GetPortNames())}", run.Output);
			Assert.Contains("[renderer] received pong", run.Output);
			Assert.Contains("[renderer] after close: No opened port with this portInstanceId", run.Output);

			// NFC: an NTAG laid on the reader, swapped for a MIFARE Classic, taken off.
			Assert.True(run.WaitForOutput("nfc ready", 60), run.Output);
			LayTag(run, Ntag());
			Assert.True(run.WaitForOutput("nfc tagPresent 04A23B11223344", 30), run.Output);
			LayTag(run, Classic());
			Assert.True(run.WaitForOutput("nfc tagPresent 11223344", 30), run.Output);
			LayTag(run, null);
			Assert.True(run.WaitFor(() => run.Output.Split('\n').Count(l => l.Contains("nfc tagRemoved")) == 2, 30), run.Output);
			string[] nfc = [.. run.Output.Split('\n').Where(l => l.StartsWith("[renderer] nfc")).Select(l => l["[renderer] ".Length..].Trim())];
			Assert.Equal([
				"nfc mistake: addTagHandler expects a function", "nfc ready, serial function undefined", "nfc readerAdded",
				$"nfc tagPresent 04A23B11223344 {Ndef} listed 04A23B11223344", "nfc tagRemoved",
				$"nfc tagPresent 11223344 {Ndef} listed 11223344", "nfc tagRemoved"], nfc);
		}
		finally
		{
			socat.Kill();
		}
	}
}
