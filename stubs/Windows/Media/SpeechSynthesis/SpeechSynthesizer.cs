/*
 * Stand-in for Windows.Media.SpeechSynthesis: the synthesizer hands the text to Debian's espeak-ng
 * and gives back the WAV it writes. The voices are espeak-ng's (`espeak-ng --voices`); the default
 * voice is the one for this machine's language, else for English, espeak-ng's own default.
 */
using System.Diagnostics;
using System.Globalization;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.SpeechSynthesis;

public enum SpeechAppendedSilence
{
    Min,
}

public sealed class VoiceInformation
{
    internal VoiceInformation(string id, string language, int priority)
    {
        Id = id;
        Language = language;
        Priority = priority;
    }

    /// <summary>espeak-ng's voice file, e.g. "gmw/en-US".</summary>
    public string Id { get; }
    public string Language { get; }
    internal int Priority { get; }
}

public sealed class SpeechSynthesizerOptions
{
    /// <summary>Kept as set; espeak-ng ends its speech with its own short silence.</summary>
    public SpeechAppendedSilence AppendedSilence { get; set; }
}

public sealed class SpeechSynthesizer : IDisposable
{
    private static readonly Lazy<IReadOnlyList<VoiceInformation>> voices = new(ListVoices);

    public static IReadOnlyList<VoiceInformation> AllVoices => voices.Value;

    public static VoiceInformation? DefaultVoice
    {
        get
        {
            var language = CultureInfo.CurrentUICulture.Name is { Length: > 0 } name ? name : "en";
            return AllVoices.FirstOrDefault(v => v.Language.Equals(language, StringComparison.OrdinalIgnoreCase))
                ?? AllVoices.Where(v => v.Language.Split('-')[0].Equals(language.Split('-')[0], StringComparison.OrdinalIgnoreCase)).MinBy(v => v.Priority)
                ?? AllVoices.FirstOrDefault();
        }
    }

    public VoiceInformation? Voice { get; set; } = DefaultVoice;

    public SpeechSynthesizerOptions Options { get; } = new();

    public IAsyncOperation<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text) => AsyncInfo.Run(async () =>
    {
        var wav = Path.Combine(Path.GetTempPath(), $"brarono-tts-{Guid.NewGuid():N}.wav");
        var start = new ProcessStartInfo("espeak-ng") { RedirectStandardInput = true, RedirectStandardError = true };
        if (Voice != null)
        {
            start.ArgumentList.Add("-v");
            start.ArgumentList.Add(Voice.Id);
        }
        start.ArgumentList.Add("-w");
        start.ArgumentList.Add(wav);
        try
        {
            using var process = Process.Start(start)!;
            // The text goes on standard input, so no text is taken for a switch.
            await process.StandardInput.WriteAsync(text);
            process.StandardInput.Close();
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"espeak-ng failed ({process.ExitCode}): {error.Trim()}");
            return new SpeechSynthesisStream(await File.ReadAllBytesAsync(wav));
        }
        finally
        {
            File.Delete(wav);
        }
    });

    public void Dispose()
    {
    }

    private static IReadOnlyList<VoiceInformation> ListVoices()
    {
        var list = new List<VoiceInformation>();
        try
        {
            using var process = Process.Start(new ProcessStartInfo("espeak-ng", "--voices") { RedirectStandardOutput = true })!;
            var lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            process.WaitForExit();
            // Pty Language Age/Gender VoiceName File Other-Languages; mbrola voices (mb/) need
            // voices of their own and are left out.
            foreach (var line in lines.Skip(1))
            {
                var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 5 || f[4].StartsWith("mb/", StringComparison.Ordinal))
                    continue;
                list.Add(new VoiceInformation(f[4], f[1], int.Parse(f[0])));
            }
        }
        catch (global::System.ComponentModel.Win32Exception)
        {
            // espeak-ng is not installed: no voices
        }
        return list;
    }
}

/// <summary>The synthesized audio, a WAV held in memory, read from its start.</summary>
public sealed class SpeechSynthesisStream : IDisposable
{
    private readonly byte[] data;
    private ulong position;

    internal SpeechSynthesisStream(byte[] data) => this.data = data;

    public ulong Size => (ulong)data.Length;

    /// <summary>Reads up to count bytes into buffer; the buffer's Length is set to the bytes read.</summary>
    public IAsyncOperation<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
    {
        var target = (Storage.Streams.Buffer)buffer;
        var read = (int)Math.Min(Math.Min(count, target.Capacity), Size - position);
        data.AsSpan((int)position, read).CopyTo(target.Bytes);
        position += (ulong)read;
        target.Length = (uint)read;
        return AsyncInfo.FromResult(buffer);
    }

    /// <summary>Nothing to release: the WAV is managed memory.</summary>
    public void Dispose()
    {
    }
}
