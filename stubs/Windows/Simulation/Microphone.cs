/*
 * What the simulated default microphone hears (stand-in state, not a Windows API), for the speech
 * recognizers: the lines of the Transcript file that the default capture device's entry names
 * (Simulation/MediaDevices.cs), one utterance a line, heard once its newline is written. Each
 * utterance is heard once, in order, by whichever recognizer listens; lines added to the file later
 * are heard when they come. A line may begin with "[<seconds>]", the time into the recording at
 * which it is spoken; otherwise it follows the utterance before it. An utterance lasts 0.4 s a word.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Windows.Simulation;

/// <summary>One utterance: its words and where it sits in the recording.</summary>
public sealed record Utterance(string Text, TimeSpan Offset, TimeSpan Duration)
{
    public static readonly TimeSpan WordTime = TimeSpan.FromSeconds(0.4);

    public string[] Words => Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
}

public static class SimulatedMicrophone
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, (string Text, TimeSpan End)> Heard = new();

    /// <summary>The transcript of the default capture device now; null when it hears silence.</summary>
    public static string? DefaultTranscript()
        => SimulatedMediaDevices.Load().FirstOrDefault(d => d.Kind == MediaDeviceKind.AudioCapture && d.IsDefault)?.Transcript;

    /// <summary>The next utterance of the transcript, waiting until one comes.</summary>
    public static async Task<Utterance> HearAsync(string? transcript, CancellationToken token)
    {
        while (true)
        {
            if (transcript != null && TryHear(transcript) is { } utterance)
                return utterance;
            await Task.Delay(200, token);
        }
    }

    private static Utterance? TryHear(string transcript)
    {
        string text;
        try
        {
            using var reader = new StreamReader(new FileStream(transcript, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            text = reader.ReadToEnd();
        }
        catch (IOException)
        {
            return null;
        }
        lock (Gate)
        {
            var (heard, end) = Heard.GetValueOrDefault(transcript, ("", TimeSpan.Zero));
            // A transcript written anew is heard from its start.
            if (!text.StartsWith(heard, StringComparison.Ordinal))
                (heard, end) = ("", TimeSpan.Zero);
            Utterance? utterance = null;
            for (int newline; utterance == null && (newline = text.IndexOf('\n', heard.Length)) >= 0; heard = text[..(newline + 1)])
            {
                var match = Regex.Match(text[heard.Length..newline].Trim(), @"^(?:\[(\d+(?:\.\d+)?)\])?\s*(.*)$");
                var words = match.Groups[2].Value;
                if (words.Length == 0)
                    continue;
                var offset = match.Groups[1].Success ? TimeSpan.FromSeconds(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)) : end;
                utterance = new Utterance(words, offset, Utterance.WordTime * words.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
                end = offset + utterance.Duration;
            }
            Heard[transcript] = (heard, end);
            return utterance;
        }
    }
}
