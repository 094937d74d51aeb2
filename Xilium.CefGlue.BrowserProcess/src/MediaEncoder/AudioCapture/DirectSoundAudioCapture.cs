/*
 * Records what the default playback device is playing through WASAPI loopback. Each buffer of
 * interleaved float samples is averaged to mono 16-bit and added to a pending list. The list is
 * cut into frames of the configured size, and each frame goes through the filters that match the
 * device rate before FrameAvailable is raised. Initialize must set the frame size before
 * StartCapture.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Serilog;
using Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioFilters;

namespace Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioCapture;

/// <summary>
/// Audio capture implementation that captures system audio using Windows Audio Session API (WASAPI) loopback.
/// </summary>
public class DirectSoundAudioCapture : IAudioCapture
{
    /// <summary>
    /// Null until StartCapture succeeds, and again after StopCapture.
    /// </summary>
    private IWaveIn? _capture;
    private readonly object _frameLock = new object();
    /// <summary>
    /// Mono samples not yet making up a full frame, carried from one callback to the next under
    /// _frameLock; StopCapture doesn't clear them.
    /// </summary>
    private List<short> _frame = new List<short>();
    private bool _isCapturing = false;
    private readonly ILogger? _logger;
    private readonly List<IAudioFilter> _filters = new List<IAudioFilter>();
    private int _configuredSampleRate;
    private int _configuredFrameSize;
    /// <summary>
    /// Taken from the device format, and the SampleRate property reports this value rather than the
    /// one given to Initialize.
    /// </summary>
    private int _captureSampleRate;
    private int _captureChannels;

    /// <summary>
    /// Event triggered when a complete audio frame is available.
    /// </summary>
    public event Action<short[]>? FrameAvailable;

    /// <inheritdoc />
    public bool IsCapturing => _isCapturing;

    /// <inheritdoc />
    public int SampleRate => _captureSampleRate;

    /// <inheritdoc />
    public int FrameSize => _configuredFrameSize;

    /// <summary>
    /// Initializes a new instance of the DirectSoundAudioCapture class.
    /// </summary>
    public DirectSoundAudioCapture(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public bool Initialize(int sampleRate, int frameSize)
    {
        _configuredSampleRate = sampleRate;
        // Nothing is validated; with a frame size of zero, OnDataAvailable never raises a frame.
        _configuredFrameSize = frameSize;
        return true;
    }

    /// <inheritdoc />
    public void SetFilters(IEnumerable<IAudioFilter> filters)
    {
        // Replaces the previous list; the removed filters are not disposed.
        _filters.Clear();
        _filters.AddRange(filters);
    }

    /// <inheritdoc />
    public bool StartCapture()
    {
        // A second call while running returns true without opening another device.
        if (_isCapturing)
            return true;

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);

            _capture = new WasapiLoopbackCapture(device);

            // The handler is attached before StartRecording so that no buffer is delivered without
            // it.
            _capture.DataAvailable += OnDataAvailable;

            _captureSampleRate = _capture.WaveFormat.SampleRate;
            // The downmix loop divides by this channel count.
            _captureChannels = _capture.WaveFormat.Channels;
            
            _logger?.Information("WasapiLoopbackCapture started with sample rate {SampleRate}, channels {Channels}, format {Format}", _captureSampleRate, _captureChannels, _capture.WaveFormat.BitsPerSample);

            _capture.StartRecording();

            _isCapturing = true;
            return true;
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Failed to start WasapiLoopbackCapture");
            // Drops a partly built capture so that a later call starts fresh.
            _capture?.Dispose();
            _capture = null;
            return false;
        }
    }

    /// <inheritdoc />
    public void StopCapture()
    {
        if (!_isCapturing)
            return;

        // Cleared first, so buffers that arrive while recording stops are discarded.
        _isCapturing = false;

        if (_capture != null)
        {
            _capture.StopRecording();
            _capture.Dispose();
            _capture = null;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        StopCapture();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (!_isCapturing)
            return;

        // WasapiLoopbackCapture delivers IEEE float interleaved samples.
        // Convert to PCM16 and mix to mono based on the actual device format.
        int floatSamples = e.BytesRecorded / 4;
        // Fewer than 4 bytes gives no float sample.
        if (floatSamples == 0)
            return;

        // Example: 4800 stereo bytes give 1200 floats and 600 mono samples; the loop condition
        // skips an incomplete trailing group.
        var monoShorts = new short[floatSamples / _captureChannels];
        int monoIdx = 0;
        for (int i = 0; i + _captureChannels <= floatSamples; i += _captureChannels)
        {
            float sum = 0f;
            for (int ch = 0; ch < _captureChannels; ch++)
            {
                sum += BitConverter.ToSingle(e.Buffer, (i + ch) * 4);
            }
            float avg = sum / _captureChannels;
            avg = Math.Clamp(avg, -1.0f, 1.0f);
            // Example: an average of 0.5 becomes 16383; -1 becomes -32767.
            monoShorts[monoIdx++] = (short)(avg * short.MaxValue);
        }

        lock (_frameLock)
        {
            int sourceIdx = 0;
            while (sourceIdx < monoShorts.Length)
            {
                int outputNeeded = _configuredFrameSize - _frame.Count;
                // Example: frame size 480 with 100 pending and 600 new samples: 380 complete a
                // frame, then the remaining 220 stay pending.
                int sourceConsumed = Math.Min(outputNeeded, monoShorts.Length - sourceIdx);
                if (sourceConsumed == 0)
                    break;
                for (int j = 0; j < sourceConsumed; j++)
                    _frame.Add(monoShorts[sourceIdx + j]);

                sourceIdx += sourceConsumed;

                // Process complete frames
                while (_frame.Count >= _configuredFrameSize)
                {
                    // Each frame is a new array, and filters change it in place before subscribers
                    // see it.
                    var frameArray = _frame.Take(_configuredFrameSize).ToArray();
                    _frame.RemoveRange(0, _configuredFrameSize);
                    foreach (var filter in _filters)
                    {
                        // Filters built for another rate are skipped, not resampled; the check
                        // uses the device rate the samples come at, not the configured rate.
                        if (filter.SampleRate == _captureSampleRate)
                            filter.ProcessFrame(frameArray);
                    }
                    // Handlers run while _frameLock is held, on the thread that raised
                    // DataAvailable.
                    FrameAvailable?.Invoke(frameArray);
                }
            }
        }
    }
}
