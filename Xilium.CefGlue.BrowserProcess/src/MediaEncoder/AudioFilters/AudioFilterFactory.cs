using NAudio.Wave;

namespace Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioFilters;

/// <summary>
/// Factory for creating audio filter instances.
/// </summary>
public static class AudioFilterFactory
{
    /// <summary>
    /// Creates a high-pass audio filter.
    /// </summary>
    /// <param name="sampleRate">The sample rate of the audio.</param>
    /// <param name="cutoffFrequency">The cutoff frequency in Hz.</param>
    /// <param name="qFactor">The Q-factor for the filter.</param>
    /// <returns>An instance of IAudioFilter configured as a high-pass filter.</returns>
    public static IAudioFilter CreateHighPassFilter(int sampleRate, float cutoffFrequency, float qFactor = 0.707f)
    {
        // The delegate defers building the NAudio filter until the wrapper's constructor runs,
        // which it does straight away.
        return new BiQuadFilter(sampleRate, () => BiQuadFilter.HighPassFilter(sampleRate, cutoffFrequency, qFactor));
    }
}
