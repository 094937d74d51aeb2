/*
 * Stand-in for the Speech SDK (Microsoft.CognitiveServices.Speech): the configuration, the
 * recognizer base with its session and speech events, results and their properties. There is no
 * speech service here: a recognizer hears the lines of the simulated default microphone's
 * transcript (Windows.Simulation.SimulatedMicrophone) and raises its events from them. A proxy
 * set on the configuration is used as the SDK uses it, to reach the service's host: the
 * recognizer opens a tunnel (HTTP CONNECT) to that host through the proxy, with the proxy login if
 * one is set, and a tunnel refused cancels the session with a connection failure.
 */
using System.Net.Sockets;
using System.Text;
using Microsoft.CognitiveServices.Speech.Audio;
using Windows.Simulation;

namespace Microsoft.CognitiveServices.Speech;

public enum PropertyId
{
    SpeechServiceConnection_EndSilenceTimeoutMs,
    SpeechServiceConnection_AutoDetectSourceLanguageResult,
}

public enum ResultReason
{
    Canceled,
    TranslatingSpeech,
    TranslatedSpeech,
}

public enum CancellationReason
{
    Error,
}

public enum CancellationErrorCode
{
    ConnectionFailure,
}

/// <summary>Named string properties; a property never set reads as empty.</summary>
public sealed class PropertyCollection
{
    private readonly Dictionary<PropertyId, string> values = new();

    public string GetProperty(PropertyId id) => values.GetValueOrDefault(id, "");

    public void SetProperty(PropertyId id, string value) => values[id] = value;
}

public class SpeechTranslationConfig
{
    private readonly List<string> targetLanguages = new();

    private SpeechTranslationConfig(string serviceHost, int servicePort)
    {
        ServiceHost = serviceHost;
        ServicePort = servicePort;
    }

    /// <summary>The service's endpoint, e.g. wss://westeurope.stt.speech.microsoft.com/speech/universal/v2; no key is checked here.</summary>
    public static SpeechTranslationConfig FromEndpoint(Uri endpoint, string? subscriptionKey)
        => new(endpoint.Host, endpoint.Port > 0 ? endpoint.Port : 443);

    /// <summary>The service of the region, at {region}.stt.speech.microsoft.com; no key is checked here.</summary>
    public static SpeechTranslationConfig FromSubscription(string? subscriptionKey, string? region)
        => new($"{region}.stt.speech.microsoft.com", 443);

    internal string ServiceHost { get; }
    internal int ServicePort { get; }
    internal (string Host, int Port, string? User, string? Password)? Proxy { get; private set; }
    internal IReadOnlyList<string> TargetLanguages => targetLanguages;

    /// <summary>Taken and not kept: there is no service here to run a custom model.</summary>
    public string? EndpointId { set { } }

    /// <summary>Taken and not kept: the transcript's lines are heard whatever the language.</summary>
    public string? SpeechRecognitionLanguage { set { } }

    public void AddTargetLanguage(string language) => targetLanguages.Add(language);

    public void SetProxy(string proxyHostName, int proxyPort) => Proxy = (proxyHostName, proxyPort, null, null);

    public void SetProxy(string proxyHostName, int proxyPort, string proxyUserName, string proxyPassword)
        => Proxy = (proxyHostName, proxyPort, proxyUserName, proxyPassword);

    /// <summary>Taken and not kept: an utterance here ends with its transcript line, not after a silence.</summary>
    public void SetProperty(PropertyId id, string value)
    {
    }
}

public sealed class AutoDetectSourceLanguageConfig
{
    private AutoDetectSourceLanguageConfig(string[] languages) => Languages = languages;

    internal string[] Languages { get; }

    /// <summary>As in the SDK, an empty or missing list is refused.</summary>
    public static AutoDetectSourceLanguageConfig FromLanguages(string[] languages)
        => languages is { Length: > 0 } ? new(languages) : throw new ArgumentNullException(nameof(languages));
}

public class SessionEventArgs : EventArgs
{
    internal SessionEventArgs(string sessionId) => SessionId = sessionId;

    public string SessionId { get; }
}

public class RecognitionEventArgs : SessionEventArgs
{
    internal RecognitionEventArgs(string sessionId, ulong offset) : base(sessionId) => Offset = offset;

    /// <summary>Where in the audio the event is, in ticks (100 ns).</summary>
    public ulong Offset { get; }
}

public class RecognitionResult
{
    internal RecognitionResult(ResultReason reason, string text, long offsetInTicks, TimeSpan duration, PropertyCollection properties)
    {
        Reason = reason;
        Text = text;
        OffsetInTicks = offsetInTicks;
        Duration = duration;
        Properties = properties;
    }

    public string ResultId { get; } = Guid.NewGuid().ToString("N");
    public ResultReason Reason { get; }
    public string Text { get; }
    public long OffsetInTicks { get; }
    public TimeSpan Duration { get; }
    public PropertyCollection Properties { get; }
}

/// <summary>
/// The recognizer's session: started, it hears the microphone's utterances one by one until it is
/// stopped; the results of an utterance are the recognizer kind's own (Heard).
/// </summary>
public abstract class Recognizer : IDisposable
{
    private readonly object gate = new();
    private Session? session;

    private protected Recognizer(SpeechTranslationConfig config, AudioConfig audio)
    {
        Config = config;
        Audio = audio;
    }

    private protected SpeechTranslationConfig Config { get; }
    private protected AudioConfig Audio { get; }

    public event EventHandler<SessionEventArgs>? SessionStarted;
    public event EventHandler<SessionEventArgs>? SessionStopped;
    public event EventHandler<RecognitionEventArgs>? SpeechStartDetected;
    public event EventHandler<RecognitionEventArgs>? SpeechEndDetected;

    private protected abstract void Heard(string sessionId, Utterance utterance);

    private protected abstract void Failed(string sessionId, CancellationErrorCode code, string details);

    private protected Task StartAsync()
    {
        var current = new Session(Guid.NewGuid().ToString("N"));
        lock (gate)
        {
            if (session != null)
                return Task.CompletedTask;
            session = current;
        }
        SessionStarted?.Invoke(this, new SessionEventArgs(current.Id));
        var transcript = Audio.Transcript();
        current.Loop = Task.Run(() => RunAsync(current, transcript));
        return Task.CompletedTask;
    }

    private protected async Task StopAsync()
    {
        Session? current;
        lock (gate)
            current = session;
        if (current == null || !End(current))
            return;
        try
        {
            await current.Loop;
        }
        catch (Exception)
        {
            // the session is over either way
        }
        SessionStopped?.Invoke(this, new SessionEventArgs(current.Id));
    }

    private async Task RunAsync(Session current, string? transcript)
    {
        try
        {
            if (Config.Proxy is { } proxy && await TunnelAsync(current, proxy) is { } failure)
            {
                if (End(current))
                {
                    Failed(current.Id, CancellationErrorCode.ConnectionFailure, failure);
                    SessionStopped?.Invoke(this, new SessionEventArgs(current.Id));
                }
                return;
            }
            while (true)
            {
                var utterance = await SimulatedMicrophone.HearAsync(transcript, current.Stop.Token);
                SpeechStartDetected?.Invoke(this, new RecognitionEventArgs(current.Id, (ulong)utterance.Offset.Ticks));
                Heard(current.Id, utterance);
                SpeechEndDetected?.Invoke(this, new RecognitionEventArgs(current.Id, (ulong)(utterance.Offset + utterance.Duration).Ticks));
            }
        }
        catch (Exception) when (current.Stop.IsCancellationRequested)
        {
            // stopped
        }
    }

    /// <summary>Opens the tunnel to the service through the proxy; the failure's text, or null.</summary>
    private async Task<string?> TunnelAsync(Session current, (string Host, int Port, string? User, string? Password) proxy)
    {
        var target = $"{Config.ServiceHost}:{Config.ServicePort}";
        try
        {
            current.Tunnel = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(current.Stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await current.Tunnel.ConnectAsync(proxy.Host, proxy.Port, timeout.Token);
            var request = new StringBuilder($"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n");
            if (proxy.User != null)
                request.Append($"Proxy-Authorization: Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes(proxy.User + ":" + proxy.Password))}\r\n");
            var stream = current.Tunnel.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request.Append("\r\n").ToString()), timeout.Token);
            var answer = new StringBuilder();
            var buffer = new byte[1];
            while (!answer.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer, timeout.Token) == 1)
                answer.Append((char)buffer[0]);
            var status = answer.ToString().Split("\r\n")[0];
            return status.Split(' ') is [_, "200", ..] ? null : $"Connection to {target} through the proxy {proxy.Host}:{proxy.Port} failed: {(status.Length > 0 ? status : "no answer")}";
        }
        catch (Exception ex) when (ex is SocketException or IOException || ex is OperationCanceledException && !current.Stop.IsCancellationRequested)
        {
            return $"Connection to {target} through the proxy {proxy.Host}:{proxy.Port} failed: {ex.Message}";
        }
    }

    /// <summary>Ends the session if it is still the current one.</summary>
    private bool End(Session current)
    {
        lock (gate)
        {
            if (session != current)
                return false;
            session = null;
        }
        current.Stop.Cancel();
        current.Tunnel?.Dispose();
        return true;
    }

    public void Dispose()
    {
        Session? current;
        lock (gate)
            current = session;
        if (current != null)
            End(current);
    }

    private sealed class Session(string id)
    {
        public string Id { get; } = id;
        public CancellationTokenSource Stop { get; } = new();
        public Task Loop { get; set; } = Task.CompletedTask;
        public TcpClient? Tunnel { get; set; }
    }
}

/// <summary>Named by the project beside TranslationRecognizer; it never builds one.</summary>
public sealed class SpeechRecognizer : Recognizer
{
    private SpeechRecognizer(SpeechTranslationConfig config, AudioConfig audio) : base(config, audio)
    {
    }

    public Task StopContinuousRecognitionAsync() => StopAsync();

    private protected override void Heard(string sessionId, Utterance utterance)
    {
    }

    private protected override void Failed(string sessionId, CancellationErrorCode code, string details)
    {
    }
}
