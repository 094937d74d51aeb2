/*
 * Stand-in for Microsoft.CognitiveServices.Speech.Audio.AudioConfig: where a recognizer's audio
 * comes from. The default microphone is the simulated default capture device, taken when
 * recognition starts (Windows.Simulation.SimulatedMicrophone).
 */
using Windows.Simulation;

namespace Microsoft.CognitiveServices.Speech.Audio;

public sealed class AudioConfig
{
    private AudioConfig()
    {
    }

    public static AudioConfig FromDefaultMicrophoneInput() => new();

    /// <summary>The transcript of what the microphone hears; null when it hears silence.</summary>
    internal string? Transcript() => SimulatedMicrophone.DefaultTranscript();
}
