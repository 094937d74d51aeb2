/*
 * Seeds a simulated device file with two speakers and two microphones, and a paired-device list
 * for the simulated radio. It then runs a page that chains the volume, default-device and
 * capture-level calls before firing the pairing, mute and filter calls. The test checks the page's
 * console lines, the device file the program rewrote, the order of volume-change events, the
 * paired list, and the preferences the browser logged.
 */
using System.Text.Json.Nodes;

namespace BraroNo.Tests.Host;

/// <summary>braroNoNative.audio in the program, on simulated audio endpoints and a simulated Bluetooth radio.</summary>
[Collection("braroNo program")]
public class AudioTests
{
	private const string Speakers = "{0.0.0.00000000}.{aaaa0001-0000-4000-8000-000000000001}";
	private const string Headset = "{0.0.0.00000000}.{aaaa0002-0000-4000-8000-000000000002}";

	/// <summary>
	/// Every endpoint starts unmuted; Kind chooses between render and capture.
	/// </summary>
	private static JsonObject Device(string id, string name, string kind, bool isDefault, double volume)
		=> new() { ["EndpointId"] = id, ["Name"] = name, ["Kind"] = kind, ["IsDefault"] = isDefault, ["Volume"] = volume, ["Muted"] = false };

	/// <summary>Replaces the device file whole, as the stand-in does, so that no reader sees half of it.</summary>
	private static void Write(string path, JsonArray devices)
	{
		File.WriteAllText(path + ".new", devices.ToJsonString());
		File.Move(path + ".new", path, true);
	}

	[Fact]
	public void PageSetsVolumeDefaultAndMicLevelsFollowsChangesPairsAndSendsAudioPreferences()
	{
		using var run = new HostRun { InProgramFolder = true };
		var devices = run.MediaDevices;
		Write(devices, [
			Device(Speakers, "Speakers", "AudioRender", true, 0.5),
			Device(Headset, "Headset", "AudioRender", false, 0.75),
			Device("{0.0.1.00000000}.{aaaa0003-0000-4000-8000-000000000003}", "Room Mic", "AudioCapture", true, 0.25),
			Device("{0.0.1.00000000}.{aaaa0004-0000-4000-8000-000000000004}", "Headset Mic", "AudioCapture", false, 0.5)]);
		var radio = Directory.CreateDirectory(Path.Combine(run.Root, "bt")).FullName;
		// Each line holds an address, a connection flag and a name; My Headset starts at 0 and is
		// expected to turn 1.
		File.WriteAllText(Path.Combine(radio, "paired"), "a1b2c3d4e5f6 0 My Headset\n0102030405ff 1 Watch\n");
		run.Env["BRARONO_BT_STATE"] = radio;
		var page = run.WritePage("audio.html", "<html><head><title>Audio</title></head><body><script>" + """
			var a = braroNoNative.audio, headset;
			function log(s) { console.log('audio ' + s); }
			function names(ds) { return ds.map(function (d) { return d.name + (d.isDefault ? '*' : ''); }).join(','); }
			a.onVolumeChanged = function () { log('changed ' + a.volumeChangedCounter + ' ' + a.volumeLevel + ' ' + a.volumeMuted + ' ' + a.defaultDeviceId); };
			a.GetAudioDevices().then(function (ds) {
				log('devices ' + names(ds));
				headset = ds[1];
				return a.GetVolume();
			}).then(function (v) {
				log('volume ' + JSON.stringify(v));
				return a.SetVolume({ level: 0.25, muted: true });
			}).then(function (v) {
				log('set ' + JSON.stringify(v));
				return a.SetDefaultAudio({ id: headset.id });
			}).then(function () { return a.GetAudioDevices(); }).then(function (ds) {
				log('devices ' + names(ds));
				return a.SetAudioCaptureLevelToMax();
			}).then(function () {
				a.StartPairBTDevices();
				a.SetSpeakersMuted(true);
				a.SetRoomMicrophoneZeroed(true);
				a.SetGlobalAudioFilter({ enabled: true, attenLimDb: 12.5, postFilterBeta: 0.25 });
				log('done');
			}, function (e) { log('failed ' + e); });
			""" + "</script></body></html>");
		run.Start("--skip-healthcheck", "--force", "--starturl=file://" + page);

		Assert.True(run.WaitForOutput("audio done", 60), run.Output);
		Assert.Contains("audio devices Speakers*,Headset", run.Output);
		Assert.Contains($"audio volume {{\"level\":0.5,\"isMuted\":false,\"defaultDeviceId\":\"{Speakers}\"}}", run.Output);
		// The default is still Speakers here because SetDefaultAudio runs only after SetVolume
		// resolves.
		Assert.Contains($"audio set {{\"level\":0.25,\"isMuted\":true,\"defaultDeviceId\":\"{Speakers}\"}}", run.Output);
		Assert.Contains("audio devices Speakers,Headset*", run.Output);
		var state = JsonNode.Parse(File.ReadAllText(devices))!.AsArray();
		// In file order, Speakers took 0.25 and the mute from SetVolume, Headset kept 0.75, and
		// both microphones went to 1. Headset became the default render device, while Room Mic
		// stays the default capture device.
		Assert.Equal([0.25, 0.75, 1, 1], state.Select(d => (double)d!["Volume"]!));
		Assert.Equal([true, false, false, false], state.Select(d => (bool)d!["Muted"]!));
		Assert.Equal([false, true, true, false], state.Select(d => (bool)d!["IsDefault"]!));

		// The page follows the new default speakers, and a change another program makes to them.
		Assert.True(run.WaitForOutput($"0.75 false {Headset}", 30), run.Output);
		state[1]!["Volume"] = 0.5;
		// A change made outside the program, which the page must report as a volume event for
		// Headset.
		Write(devices, state);
		Assert.True(run.WaitForOutput($"0.5 false {Headset}", 30), run.Output);
		// A line reads audio changed <counter> <level> <muted> <id>, so [^4] is the counter. The
		// counters must run 1, 2, 3 and so on with no gap or repeat.
		var counters = run.Output.Split('\n').Where(l => l.Contains("audio changed ")).Select(l => int.Parse(l.Split(' ')[^4])).ToList();
		Assert.Equal(Enumerable.Range(1, counters.Count), counters);

		// The disconnected paired device was handed to ToothTray.exe beside the program.
		Assert.True(run.WaitFor(() => File.ReadAllText(Path.Combine(radio, "paired")).Contains("a1b2c3d4e5f6 1 My Headset"), 30));
		// The filter object's three values come through unchanged as a browser preference.
		Assert.True(run.WaitForOutput("[cef] preference brarono.audio_filter = {enabled: true, attenLimDb: 12.5, postFilterBeta: 0.25}", 30), run.Output);
		Assert.Contains("[cef] audio muted", run.Output);
		Assert.Contains("[cef] preference brarono.audio_companion.room_microphone_zeroed = true", run.Output);
	}
}
