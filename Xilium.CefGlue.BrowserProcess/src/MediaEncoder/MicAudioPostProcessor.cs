using Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioFilters;

namespace Xilium.CefGlue.BrowserProcess.MediaEncoder;

/// <summary>
/// The filtering a recording's microphone audio goes through.
/// </summary>
public enum MicAudioFilterKind
{
    /// <summary>The microphone as it is.</summary>
    None,
    /// <summary>The high-pass, then the steady background noise taken out by the encoder's denoiser.</summary>
    NoiseSuppression,
}

/// <summary>
/// Applies the chosen filter to the microphone's mono samples as they are recorded. The filters
/// keep their state between frames, so one processor serves one recording.
/// </summary>
public sealed class MicAudioPostProcessor : IDisposable
{
    /// <summary>The high-pass cutoff: below the lowest voices.</summary>
    public const float HighPassCutoffHz = 80f;

    readonly List<IAudioFilter> filters = [];

    public MicAudioPostProcessor(MicAudioFilterKind kind, int sampleRate)
    {
        if (kind != MicAudioFilterKind.None)
            filters.Add(AudioFilterFactory.CreateHighPassFilter(sampleRate, HighPassCutoffHz));
    }

    /// <summary>
    /// The filter name the pages use ("rnnoise", "none"), in any case; an unknown or
    /// missing name records the microphone unfiltered.
    /// </summary>
    public static MicAudioFilterKind ParseFilterKind(string? name)
    {
        return name?.Trim().ToLowerInvariant() switch
        {
            "rnnoise" => MicAudioFilterKind.NoiseSuppression,
            _ => MicAudioFilterKind.None,
        };
    }

    /// <summary>
    /// Filters one frame of samples in place.
    /// </summary>
    public void Process(short[] samples)
    {
        foreach (var filter in filters)
            filter.ProcessFrame(samples);
    }

    public void Dispose()
    {
        foreach (var filter in filters)
            filter.Dispose();
        filters.Clear();
    }
}
