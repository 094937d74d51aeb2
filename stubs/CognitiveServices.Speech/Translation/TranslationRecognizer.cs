/*
 * Stand-in for Microsoft.CognitiveServices.Speech.Translation: the translation recognizer over the
 * simulated default microphone (see Speech.cs). It cannot translate: under each target language a
 * result holds the recognised text itself. For each utterance it raises Recognizing with the words
 * heard so far, one more word at a time, then Recognized with the whole line. With source
 * language detection on, an utterance is taken to be in the first candidate language.
 */
using Microsoft.CognitiveServices.Speech.Audio;
using Windows.Simulation;

namespace Microsoft.CognitiveServices.Speech.Translation;

public sealed class TranslationRecognitionResult : RecognitionResult
{
    internal TranslationRecognitionResult(ResultReason reason, string text, long offsetInTicks, TimeSpan duration, PropertyCollection properties, IReadOnlyDictionary<string, string> translations)
        : base(reason, text, offsetInTicks, duration, properties) => Translations = translations;

    /// <summary>The translation under each target language.</summary>
    public IReadOnlyDictionary<string, string> Translations { get; }
}

public class TranslationRecognitionEventArgs : RecognitionEventArgs
{
    internal TranslationRecognitionEventArgs(string sessionId, ulong offset, TranslationRecognitionResult result) : base(sessionId, offset) => Result = result;

    public TranslationRecognitionResult Result { get; }
}

public sealed class TranslationRecognitionCanceledEventArgs : TranslationRecognitionEventArgs
{
    internal TranslationRecognitionCanceledEventArgs(string sessionId, TranslationRecognitionResult result, CancellationReason reason, CancellationErrorCode errorCode, string errorDetails)
        : base(sessionId, 0, result)
    {
        Reason = reason;
        ErrorCode = errorCode;
        ErrorDetails = errorDetails;
    }

    public CancellationReason Reason { get; }
    public CancellationErrorCode ErrorCode { get; }
    public string ErrorDetails { get; }
}

/// <summary>
/// Unlike the Speech SDK's TranslationRecognizer, this one has no RecognizeOnceAsync and no
/// Synthesizing event, so only continuous recognition with text results is available.
/// </summary>
public sealed class TranslationRecognizer : Recognizer
{
    private readonly AutoDetectSourceLanguageConfig? autoDetect;

    public TranslationRecognizer(SpeechTranslationConfig config, AudioConfig audioConfig) : base(config, audioConfig)
    {
    }

    public TranslationRecognizer(SpeechTranslationConfig config, AutoDetectSourceLanguageConfig autoDetectSourceLanguageConfig, AudioConfig audioConfig)
        : base(config, audioConfig) => autoDetect = autoDetectSourceLanguageConfig;

    public event EventHandler<TranslationRecognitionEventArgs>? Recognizing;
    public event EventHandler<TranslationRecognitionEventArgs>? Recognized;
    public event EventHandler<TranslationRecognitionCanceledEventArgs>? Canceled;

    public Task StartContinuousRecognitionAsync() => StartAsync();

    public Task StopContinuousRecognitionAsync() => StopAsync();

    private protected override void Heard(string sessionId, Utterance utterance)
    {
        var words = utterance.Words;
        for (var count = 1; count <= words.Length; count++)
        {
            var partial = Result(ResultReason.TranslatingSpeech, string.Join(' ', words.Take(count)), utterance.Offset, Utterance.WordTime * count);
            Recognizing?.Invoke(this, new TranslationRecognitionEventArgs(sessionId, (ulong)utterance.Offset.Ticks, partial));
        }
        var result = Result(ResultReason.TranslatedSpeech, utterance.Text, utterance.Offset, utterance.Duration);
        Recognized?.Invoke(this, new TranslationRecognitionEventArgs(sessionId, (ulong)utterance.Offset.Ticks, result));
    }

    private protected override void Failed(string sessionId, CancellationErrorCode code, string details)
    {
        var result = Result(ResultReason.Canceled, "", TimeSpan.Zero, TimeSpan.Zero);
        Canceled?.Invoke(this, new TranslationRecognitionCanceledEventArgs(sessionId, result, CancellationReason.Error, code, details));
    }

    private TranslationRecognitionResult Result(ResultReason reason, string text, TimeSpan offset, TimeSpan duration)
    {
        var properties = new PropertyCollection();
        if (autoDetect?.Languages.FirstOrDefault() is { } language)
            properties.SetProperty(PropertyId.SpeechServiceConnection_AutoDetectSourceLanguageResult, language);
        var translations = reason == ResultReason.Canceled ? new Dictionary<string, string>() : Config.TargetLanguages.Distinct().ToDictionary(l => l, _ => text);
        return new TranslationRecognitionResult(reason, text, offset.Ticks, duration, properties, translations);
    }
}
