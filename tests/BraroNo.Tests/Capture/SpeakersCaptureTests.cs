using System.Collections.Concurrent;
using NAudio.Wave;
using Windows.Simulation;
using Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioCapture;
using Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioFilters;

namespace BraroNo.Tests.Capture;

/// <summary>
/// The speakers' sound that echo cancellation takes out of the microphone's, as the loopback
/// capture hands it on: mono frames of the asked size.
/// </summary>
[Collection("Renderer")]
public class SpeakersCaptureTests
{
	[Fact]
	public void TrailingPartialSampleFrameIsDroppedAndCaptureGoesOn()
	{
		using var dir = new Shared.TempDir();
		// The speakers play a cut-off stereo float file: a loud square edge, 240 whole frames and a half.
		var sound = dir.File("cut.wav");
		using (var writer = new WaveFileWriter(sound, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)))
			writer.WriteSamples([.. Enumerable.Range(0, 481).Select(i => i < 240 ? 0.9f : -0.9f)], 0, 481);
		var devices = dir.File("devices.json");
		var old = Environment.GetEnvironmentVariable("BRARONO_MEDIA_DEVICES");
		Environment.SetEnvironmentVariable("BRARONO_MEDIA_DEVICES", devices);
		try
		{
			SimulatedMediaDevices.Update(_ => [.. SimulatedMediaDevices.Defaults.Select(d => d.Kind == MediaDeviceKind.AudioRender ? d with { Sound = sound } : d)]);
			var frames = new BlockingCollection<short[]>();
			using var capture = new DirectSoundAudioCapture();
			capture.Initialize(16000, 480);
			// A high-pass for the device's rate runs; its overshoot at the edge clips, not wraps.
			capture.SetFilters([AudioFilterFactory.CreateHighPassFilter(48000, 80)]);
			capture.FrameAvailable += frames.Add;
			Assert.True(capture.StartCapture());
			// The whole frames and then the silence that follows come through.
			Assert.True(frames.TryTake(out var frame, 10_000), "no frame after the cut-off file");
			Assert.Equal(480, frame!.Length);
			Assert.Contains(short.MinValue, frame);
			Assert.True(frames.TryTake(out _, 10_000));
		}
		finally
		{
			Environment.SetEnvironmentVariable("BRARONO_MEDIA_DEVICES", old);
		}
	}
}
