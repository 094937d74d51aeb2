using Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioFilters;

namespace Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioCapture;

/// <summary>
/// Interface for audio capture functionality.
/// </summary>
public interface IAudioCapture : IDisposable
{
    /// <summary>
    /// Initializes the audio capture.
    /// </summary>
    /// <param name="sampleRate">The sample rate for audio capture.</param>
    /// <param name="frameSize">The frame size for audio capture.</param>
    /// <returns>True if initialization is successful.</returns>
    bool Initialize(int sampleRate, int frameSize);

    /// <summary>
    /// Starts audio capture.
    /// </summary>
    /// <returns>True if capture starts successfully.</returns>
    bool StartCapture();

    /// <summary>
    /// Stops audio capture.
    /// </summary>
    void StopCapture();

    /// <summary>
    /// Sets the audio filters to be applied.
    /// </summary>
    /// <param name="filters">The audio filters to apply.</param>
    void SetFilters(IEnumerable<IAudioFilter> filters);

    /// <summary>
    /// Event triggered when a complete audio frame is available.
    /// </summary>
    event Action<short[]>? FrameAvailable;

    /// <summary>
    /// Gets a value indicating whether audio capture is currently active.
    /// </summary>
    bool IsCapturing { get; }

    /// <summary>
    /// Gets the sample rate of the audio capture.
    /// </summary>
    int SampleRate { get; }

    /// <summary>
    /// Gets the frame size of the audio capture.
    /// </summary>
    int FrameSize { get; }
}
