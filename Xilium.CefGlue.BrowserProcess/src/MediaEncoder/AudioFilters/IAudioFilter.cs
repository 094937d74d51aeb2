namespace Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioFilters;

/// <summary>
/// Interface for audio filters that process audio data.
/// </summary>
public interface IAudioFilter : IDisposable
{
    /// <summary>
    /// Gets the sample rate that this filter expects the frame to be in.
    /// </summary>
    int SampleRate { get; }

    /// <summary>
    /// Gets the frame size that this filter expects the frame to be in.
    /// </summary>
    int FrameSize { get; }

    /// <summary>
    /// Processes an audio frame.
    /// </summary>
    /// <param name="samples">The audio frame to process (mutable).</param>
    void ProcessFrame(short[] samples);
}
