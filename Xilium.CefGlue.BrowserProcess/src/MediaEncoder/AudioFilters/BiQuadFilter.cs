using NAudio.Dsp;

namespace Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioFilters;

/// <summary>
/// Biquadratic filter implementation for audio processing.
/// </summary>
public class BiQuadFilter : IAudioFilter
{
    private NAudio.Dsp.BiQuadFilter filter;
    
    /// <inheritdoc />
    public int SampleRate { get; }
    
    /// <inheritdoc />
    public int FrameSize => 0; // Not applicable for this filter
    
    /// <summary>
    /// Initializes a new instance of the BiQuadFilter class.
    /// </summary>
    /// <param name="sampleRate">The sample rate of the audio.</param>
    /// <param name="biQuad">The BiQuad filter to use.</param>
    public BiQuadFilter(int sampleRate, Func<NAudio.Dsp.BiQuadFilter> biQuad)
    {
        // The filter keeps its state between frames, so one instance must serve only one
        // continuous stream.
        filter = biQuad();

        this.SampleRate = sampleRate;
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }

    /// <inheritdoc />
    public void ProcessFrame(short[] samples)
    {
        for (int i = 0; i < samples.Length; i++)
        {
            // Samples are scaled to roughly -1..1 for the filter and back; output that overshoots
            // is clamped to the short range, since the cast alone would wrap it around.
            samples[i] = (short)Math.Clamp(filter.Transform(samples[i] / (float)short.MaxValue) * short.MaxValue, short.MinValue, short.MaxValue);
        }
    }
    
    /// <summary>
    /// Creates a high-pass BiQuad filter.
    /// </summary>
    /// <param name="sampleRate">The sample rate of the audio.</param>
    /// <param name="cutoffFrequency">The cutoff frequency in Hz.</param>
    /// <param name="qFactor">The Q-factor for the filter.</param>
    /// <returns>A BiQuad filter configured as a high-pass filter.</returns>
    public static NAudio.Dsp.BiQuadFilter HighPassFilter(int sampleRate, float cutoffFrequency, float qFactor)
    {
        return NAudio.Dsp.BiQuadFilter.HighPassFilter(sampleRate, cutoffFrequency, qFactor);
    }
}
