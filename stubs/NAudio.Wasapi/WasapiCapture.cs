/*
 * Stand-in for NAudio.CoreAudioApi's WASAPI capture (WasapiCapture, WasapiLoopbackCapture): a
 * capture device of the simulated media devices records the WAV file its Sound names, played once,
 * then silence; a loopback capture records what the render device plays (its Sound, else silence).
 * Data comes in the device's mix format (48 kHz, 2 channels, 32-bit float), in real time, a period
 * of 10 ms at a time, scaled by the device's volume and silent while it is muted. As with WASAPI,
 * an exception from a DataAvailable handler stops recording and is given to RecordingStopped.
 */
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Windows.Simulation;

namespace NAudio.CoreAudioApi;

public class WasapiCapture : IWaveIn
{
    private const int PeriodMs = 10;
    private readonly MMDevice device;
    private readonly bool loopback;
    private Thread? thread;
    private volatile bool stopping;

    public WasapiCapture(MMDevice captureDevice) : this(captureDevice, false) { }

    private protected WasapiCapture(MMDevice device, bool loopback)
    {
        this.device = device;
        this.loopback = loopback;
    }

    public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (thread != null)
            throw new InvalidOperationException("Previous recording still in progress");
        if (loopback != (device.DataFlow == DataFlow.Render))
            throw new ArgumentException(loopback ? "Loopback capture needs a render device" : "Capture needs a capture device");
        stopping = false;
        thread = new Thread(Record) { IsBackground = true, Name = "WASAPI capture" };
        thread.Start();
    }

    public void StopRecording() => stopping = true;

    private void Record()
    {
        Exception? failure = null;
        try
        {
            var source = Source();
            var channels = WaveFormat.Channels;
            var periodSamples = WaveFormat.SampleRate * PeriodMs / 1000 * channels;
            var samples = new float[periodSamples];
            var bytes = new byte[periodSamples * 4];
            var clock = Stopwatch.StartNew();
            long sent = 0;
            while (!stopping)
            {
                var due = clock.ElapsedMilliseconds * WaveFormat.SampleRate / 1000 * channels;
                if (due - sent < periodSamples)
                {
                    Thread.Sleep(PeriodMs / 2);
                    continue;
                }
                // The file's last read may end inside a sample frame; what it holds is passed on.
                var read = source?.Read(samples, 0, periodSamples) ?? 0;
                if (read == 0)
                {
                    source = null;
                    Array.Clear(samples);
                    read = periodSamples;
                }
                var state = Device();
                var gain = state is null || state.Muted ? 0f : (float)state.Volume;
                for (var i = 0; i < read; i++)
                    BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), samples[i] * gain);
                DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, read * 4));
                sent += periodSamples;
            }
        }
        catch (Exception e)
        {
            failure = e;
        }
        thread = null;
        RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
    }

    private SimulatedMediaDevice? Device() => SimulatedMediaDevices.Load().FirstOrDefault(d => d.EndpointId == device.ID);

    /// <summary>The device's sound in the mix format, or null when it plays none.</summary>
    private ISampleProvider? Source()
    {
        if (Device()?.Sound is not { Length: > 0 } path)
            return null;
        ISampleProvider source = new WaveFileReader(path).ToSampleProvider();
        if (source.WaveFormat.Channels == 1)
            source = new MonoToStereoSampleProvider(source);
        if (source.WaveFormat.SampleRate != WaveFormat.SampleRate)
            source = new WdlResamplingSampleProvider(source, WaveFormat.SampleRate);
        return source;
    }

    public void Dispose()
    {
        StopRecording();
        if (thread is { } running && running != Thread.CurrentThread)
            running.Join();
    }
}

public class WasapiLoopbackCapture : WasapiCapture
{
    public WasapiLoopbackCapture(MMDevice captureDevice) : base(captureDevice, true) { }
}
