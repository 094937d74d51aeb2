/*
 * Stand-in for Windows.Media.SpeechRecognition: a recognizer over the simulated default microphone,
 * which hears text (Windows.Simulation.SimulatedMicrophone): RecognizeAsync gives the next utterance
 * of its transcript. With list constraints, an utterance that is one of a list's phrases (case
 * aside) matches that list and any other is rejected; with none, every utterance is taken as
 * dictation. With nothing heard in the initial silence timeout (5 s) the result is
 * TimeoutExceeded. The languages are those of this machine's speech engine, espeak-ng
 * (Windows.Media.SpeechSynthesis).
 */
using Windows.Foundation;
using Windows.Globalization;
using Windows.Media.SpeechSynthesis;
using Windows.Simulation;

namespace Windows.Media.SpeechRecognition;

public enum SpeechRecognitionConfidence
{
    High,
    Rejected,
}

public enum SpeechRecognitionResultStatus
{
    Success,
    UserCanceled,
    TimeoutExceeded,
}

public interface ISpeechRecognitionConstraint
{
    string Tag { get; }
}

public sealed class SpeechRecognitionListConstraint : ISpeechRecognitionConstraint
{
    public SpeechRecognitionListConstraint(IEnumerable<string> commands, string tag)
    {
        Commands = commands.ToList();
        Tag = tag;
    }

    public IList<string> Commands { get; }
    public string Tag { get; }
}

public sealed class SpeechRecognitionCompilationResult
{
    internal SpeechRecognitionCompilationResult() { }
}

public sealed class SpeechRecognitionResult
{
    internal SpeechRecognitionResult(SpeechRecognitionResultStatus status, SpeechRecognitionConfidence confidence, string text, ISpeechRecognitionConstraint? constraint)
    {
        Status = status;
        Confidence = confidence;
        Text = text;
        Constraint = constraint;
    }

    public SpeechRecognitionResultStatus Status { get; }
    public SpeechRecognitionConfidence Confidence { get; }
    public string Text { get; }
    public ISpeechRecognitionConstraint? Constraint { get; }
}

public sealed class SpeechRecognizer : IDisposable
{
    /// <summary>
    /// This timeout is fixed; Windows lets the initial silence timeout be set through the
    /// recognizer's Timeouts.
    /// </summary>
    private static readonly TimeSpan InitialSilenceTimeout = TimeSpan.FromSeconds(5);
    private CancellationTokenSource listening = new();

    public SpeechRecognizer(Language language)
    {
        if (!SupportedGrammarLanguages.Any(l => l.LanguageTag.Equals(language.LanguageTag, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"The language {language.LanguageTag} is not supported.", nameof(language));
    }

    public static IReadOnlyList<Language> SupportedGrammarLanguages
        => SpeechSynthesizer.AllVoices.Select(v => v.Language).Distinct().Select(tag => new Language(tag)).ToList();

    public IList<ISpeechRecognitionConstraint> Constraints { get; } = new List<ISpeechRecognitionConstraint>();

    /// <summary>
    /// Compiling checks nothing here, and the result has no Status; Windows reports through the
    /// result whether compilation succeeded.
    /// </summary>
    public IAsyncOperation<SpeechRecognitionCompilationResult> CompileConstraintsAsync()
        => AsyncInfo.FromResult(new SpeechRecognitionCompilationResult());

    public IAsyncOperation<SpeechRecognitionResult> RecognizeAsync()
    {
        var token = listening.Token;
        return AsyncInfo.Run(() => RecognizeAsync(token));
    }

    private async Task<SpeechRecognitionResult> RecognizeAsync(CancellationToken token)
    {
        using var silence = CancellationTokenSource.CreateLinkedTokenSource(token);
        silence.CancelAfter(InitialSilenceTimeout);
        Utterance utterance;
        try
        {
            utterance = await SimulatedMicrophone.HearAsync(SimulatedMicrophone.DefaultTranscript(), silence.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new SpeechRecognitionResult(SpeechRecognitionResultStatus.TimeoutExceeded, SpeechRecognitionConfidence.Rejected, "", null);
        }
        var lists = Constraints.OfType<SpeechRecognitionListConstraint>().ToList();
        if (lists.Count == 0)
            return new SpeechRecognitionResult(SpeechRecognitionResultStatus.Success, SpeechRecognitionConfidence.High, utterance.Text, null);
        var matched = lists.FirstOrDefault(l => l.Commands.Any(c => c.Equals(utterance.Text, StringComparison.OrdinalIgnoreCase)));
        return matched != null
            ? new SpeechRecognitionResult(SpeechRecognitionResultStatus.Success, SpeechRecognitionConfidence.High, utterance.Text, matched)
            : new SpeechRecognitionResult(SpeechRecognitionResultStatus.Success, SpeechRecognitionConfidence.Rejected, "", null);
    }

    /// <summary>Ends the recognition under way: its RecognizeAsync fails as cancelled.</summary>
    public IAsyncAction StopRecognitionAsync()
    {
        var stopped = Interlocked.Exchange(ref listening, new CancellationTokenSource());
        stopped.Cancel();
        return new AsyncAction(Task.CompletedTask);
    }

    public void Dispose() => listening.Cancel();
}
