/*
 * Exposes a "speech" object to page JavaScript with functions that start, stop and query one
 * continuous microphone translation session, using the Microsoft Cognitive Services Speech SDK.
 * StartTranslateFromMic reads options from a JS object and builds a SpeechTranslationConfig from
 * either an endpoint or a key and region. It applies a proxy from the app's fixed proxy settings
 * or from the system proxy, wires SDK events to JS callbacks through PostCallback, and starts
 * recognition inside ExecuteTask. The live session is held in currentStreamData under _lock, and
 * starting a new session stops the previous one first. Session-stopped and canceled events stop
 * their own session only while it is still the current one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.CognitiveServices.Speech.Translation;
using Xilium.CefGlue.Common.Shared;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

/// <summary>
/// Holds at most one running recognizer at a time, and all JS-visible entry points go through the
/// V8Handler created in the constructor.
/// </summary>
public class SpeechBridge : BaseBridge
{
    /// <summary>
    /// Owns the "speech" object attached to the parent bridge; the JS functions are registered on
    /// it.
    /// </summary>
    private readonly V8Handler handler;
    private readonly CefV8Value bridge;
    /// <summary>
    /// Guards currentStreamData, which is read and written from JS calls, from the ExecuteTask work
    /// and from SDK event threads.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Null means no session is active; a non-null value's Id tells event handlers whether their
    /// session is still the current one.
    /// </summary>
    private StreamData? currentStreamData;

    /// <summary>
    /// Registers the three functions under their C# method names, so JS calls them as
    /// speech.StopRecognizer, speech.StartTranslateFromMic and speech.CheckRecognizerActive.
    /// </summary>
    public SpeechBridge(CefFrame frame, CefV8Value parentBridge) : base(frame)
    {
        handler = new V8Handler(parentBridge, "speech");
        bridge = handler.Bridge;

        handler.RegisterJsFunction(StopRecognizer, nameof(StopRecognizer));
        handler.RegisterJsFunction(StartTranslateFromMic, nameof(StartTranslateFromMic));
        handler.RegisterJsFunction(CheckRecognizerActive, nameof(CheckRecognizerActive));
    }

    /// <summary>
    /// Returns null to JS right away. The setup runs asynchronously in ExecuteTask together with
    /// the optional callback in arguments[1], and it finishes by handing back a factory for the new
    /// session's Id string.
    /// </summary>
    public CefV8Value StartTranslateFromMic(CefV8Value obj, CefV8Value[] arguments)
    {
        // Without an options object nothing starts and JS gets null.
        if (arguments.Length == 0 || !arguments[0].IsObject)
        {
            return null;
        }

        var ctx = CefV8Context.GetCurrentContext();
        var input = arguments[0];

        var key = input.GetStringProperty("key");
        var region = input.GetStringProperty("region");
        // The caller's streamId, or a fresh GUID, is only stored; the value handed back to JS is
        // the separate StreamData.Id created later.
        var streamId = input.GetStringProperty("streamId") ?? Guid.NewGuid().ToString();
        var sourceLanguage = input.GetStringProperty("sourceLanguage");

        var targetLanguages = input.GetArrayProperty("targetLanguages", item => item.GetStringValue()) ?? new List<string>();
        var targetSpokenLanguages = input.GetArrayProperty("targetSpokenLanguages", item => item.GetStringValue()) ?? new List<string>();

        var endpoint = input.GetStringProperty("endpoint");
        var endpointId = input.GetStringProperty("endpointId");
        // The option is given in seconds and converted to milliseconds, with a default of 8 giving
        // 8000. It takes effect only when language detection stays enabled.
        int endSilenceTimeout = (input.GetIntProperty("endSilenceTimeout") ?? 8) * 1000;
        bool enableLanguageDetection = input.GetBoolProperty("enableLanguageDetection") ?? false;

        if (input.IsObject)
        {
            // Any second argument that is not a function is ignored, and the task runs with a null
            // callback.
            var callback = arguments.Length > 1 && arguments[1].IsFunction ? arguments[1] : null;

            ExecuteTask(callback, async () =>
            {
                // Stops and clears any previous session before building a new one, so two
                // recognizers never both hold the microphone through this bridge.
                this.StopRecognizer();

                // A custom model endpoint id turns off automatic language detection, so the
                // detection endpoint and settings below are skipped.
                if (endpointId != null)
                {
                    enableLanguageDetection = false;
                }

                if (string.IsNullOrWhiteSpace(endpoint) & enableLanguageDetection)
                {
                    endpoint = $"wss://{region}.stt.speech.microsoft.com/speech/universal/v2";
                }

                SpeechTranslationConfig config;

                // An absolute endpoint URI wins, paired with the key. A missing or relative
                // endpoint falls back to key plus region.
                if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
                {
                    config = SpeechTranslationConfig.FromEndpoint(uri, key);
                }
                else
                {
                    config = SpeechTranslationConfig.FromSubscription(key, region);
                }

                if (endpointId != null)
                {
                    config.EndpointId = endpointId;
                }

                // The app's own proxy is used only in FixedServer mode; in every other mode the
                // system proxy is consulted instead.
                var fixedProxy = Proxy.CurrentMode == ProxyMode.FixedServer ? Proxy.BuildFixedProxyUri(Proxy.CurrentServer) : null;

                if (fixedProxy is not null)
                {
                    var host = fixedProxy.Host;
                    // A fixed proxy URI without an explicit port gets port 80.
                    var port = fixedProxy.Port > 0 ? fixedProxy.Port : 80;
                    // Credentials are passed only when a login is stored; otherwise the proxy is
                    // set without authentication.
                    if (!string.IsNullOrEmpty(Proxy.CurrentLogin))
                    {
                        config.SetProxy(host, port, Proxy.CurrentLogin, Proxy.CurrentPassword);
                    }
                    else
                    {
                        config.SetProxy(host, port);
                    }
                }
                else
                {
                    var sysProxy = WebRequest.GetSystemWebProxy();
                    if (sysProxy != null)
                    {
                        try
                        {
                            Uri targetUri;

                            // The system proxy is asked about the real endpoint when one is
                            // configured. Otherwise it is asked about the region's token-issuing
                            // URL, so the lookup has a concrete target.
                            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out targetUri))
                            {
                                var fallback = $"https://{region}.api.cognitive.microsoft.com/sts/v1.0/issuetoken";
                                targetUri = new Uri(fallback, UriKind.Absolute);
                            }

                            // Any failure in the system proxy lookup is swallowed by the outer
                            // catch, and the config is then left without a proxy.
                            var proxyUri = sysProxy.GetProxy(targetUri);
                            bool configured = false;
                            // GetProxy returns the target itself when the target bypasses the
                            // proxy, so a matching host means no proxy is set.
                            if (proxyUri != null && proxyUri.Host != targetUri.Host)
                            {
                                try
                                {
                                    // Credential order: the app's stored login and password first,
                                    // then the system proxy's credentials for the target, and
                                    // finally the bare host and port. The configured flag ensures
                                    // only the first one that succeeds is applied.
                                    if (!string.IsNullOrEmpty(Proxy.CurrentPassword))
                                    {
                                        config.SetProxy(proxyUri.Host, proxyUri.Port, Proxy.CurrentLogin, Proxy.CurrentPassword);
                                        configured = true;
                                    }
                                }
                                catch
                                {
                                    // ignore and try other credentials source
                                }

                                try
                                {
                                    var creds = sysProxy.Credentials;
                                    if (creds != null)
                                    {
                                        var netCred = creds.GetCredential(targetUri, "");
                                        if (netCred != null && !configured)
                                        {
                                            config.SetProxy(proxyUri.Host, proxyUri.Port, netCred.UserName, netCred.Password);
                                            configured = true;
                                        }
                                    }
                                }
                                catch
                                {
                                    // ignore and fallback to host:port
                                }

                                if (!configured)
                                {
                                    config.SetProxy(proxyUri.Host, proxyUri.Port);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Maps each primary language subtag to the first full tag seen. "en-US" and
                // "en-GB" both yield "en", so only "en-US" is kept, and at most 10 languages are
                // passed to auto-detection.
                Dictionary<string, string> dicSpokenLangs = new Dictionary<string, string>();

                // A missing sourceLanguage leaves this null, which is normal when detection picks
                // the language.
                config.SpeechRecognitionLanguage = sourceLanguage;

                foreach (var targetLanguage in targetLanguages)
                {
                    config.AddTargetLanguage(targetLanguage);
                }

                foreach (var lang in targetSpokenLanguages)
                {
                    // A tag without a hyphen is used whole as its own key; "fr" maps to "fr".
                    var ln = lang.Split("-").First();
                    if (!dicSpokenLangs.ContainsKey(ln) && dicSpokenLangs.Count < 10)
                    {
                        dicSpokenLangs.Add(ln, lang);
                    }
                }

                // This is built, and passed to the recognizer, only when detection is enabled: the
                // SDK refuses an empty language list.
                var autoDetectSourceLanguageConfig = enableLanguageDetection ? AutoDetectSourceLanguageConfig.FromLanguages(dicSpokenLangs.Values.ToArray()) : null;

                TranslationRecognizer recognizer;

                // The end-silence timeout is applied only on the detection path; the plain path
                // uses the SDK default.
                if (enableLanguageDetection)
                {
                    config.SetProperty(PropertyId.SpeechServiceConnection_EndSilenceTimeoutMs, endSilenceTimeout.ToString());
                    recognizer = new TranslationRecognizer(config, autoDetectSourceLanguageConfig, AudioConfig.FromDefaultMicrophoneInput());
                }
                else
                {
                    recognizer = new TranslationRecognizer(config, AudioConfig.FromDefaultMicrophoneInput());
                }

                // The callbacks are read from the options object now, and the event handlers below
                // capture them. A null result causes the matching event to be skipped.
                var onRecognizing = input.GetFunctionProperty("onRecognizing").Untrack();
                var onRecognized = input.GetFunctionProperty("onRecognized").Untrack();
                var onCanceled = input.GetFunctionProperty("onCanceled").Untrack();
                var onSpeechStartDetected = input.GetFunctionProperty("onSpeechStartDetected").Untrack();
                var onSpeechEndDetected = input.GetFunctionProperty("onSpeechEndDetected").Untrack();
                var onSessionStarted = input.GetFunctionProperty("onSessionStarted").Untrack();
                var onSessionStopped = input.GetFunctionProperty("onSessionStopped").Untrack();
                input.GetFunctionProperty("onRecognitionErrorRaised").Untrack();

                // A new Guid per session distinguishes this session from any later one, even when
                // the same streamId is reused.
                var streamData = new StreamData
                {
                    Id = Guid.NewGuid(),
                    StreamId = streamId,
                    Recognizer = recognizer
                };

                // Published before any handler is attached or recognition starts, so the stop and
                // cancel handlers always find their session registered while it is current.
                lock (_lock)
                {
                    currentStreamData = streamData;
                }

                // Attached only when a JS callback exists, whereas SessionStopped and Canceled are
                // always attached because they also end the session.
                if (onSessionStarted != null)
                {
                    recognizer.SessionStarted += (o, e) =>
                    {
                        PostCallback(() =>
                        {
                            var value = CefV8Value.CreateObject(null);
                            value.SetValue("eventType", CefV8Value.CreateString("SessionStarted"), CefV8PropertyAttribute.None);
                            value.SetValue("sessionId", CefV8Value.CreateString(e.SessionId), CefV8PropertyAttribute.None);
                            return value;
                        }, onSessionStarted);
                    };
                }

                // Reports the stop to JS first, then tears the session down.
                recognizer.SessionStopped += (o, e) =>
                {
                    if (onSessionStopped != null)
                    {
                        PostCallback(() =>
                        {
                            var value = CefV8Value.CreateObject(null);
                            value.SetValue("eventType", CefV8Value.CreateString("SessionStopped"), CefV8PropertyAttribute.None);
                            value.SetValue("sessionId", CefV8Value.CreateString(e.SessionId), CefV8PropertyAttribute.None);
                            return value;
                        }, onSessionStopped);
                    }

                    // The Id comparison keeps a late stop event from an old recognizer from
                    // stopping a newer session started after it.
                    bool isCurrent;
                    lock (_lock)
                    {
                        isCurrent = currentStreamData?.Id == streamData.Id;
                    }
                    if (isCurrent)
                    {
                        this.StopRecognizer();
                    }
                };

                // Cancellation, for example from an error, reports the code, details and reason,
                // and then ends the session if it is still current.
                recognizer.Canceled += (o, e) =>
                {
                    if (onCanceled != null)
                    {
                        PostCallback(() =>
                        {
                            // The translations object, or JS null, is built inside the posted
                            // delegate, which PostCallback invokes to produce the callback's
                            // argument.
                            var translations = TranslationsToCef(e.Result.Translations);

                            var value = CefV8Value.CreateObject(null);

                            value.SetValue("errorCode", CefV8Value.CreateString(e.ErrorCode.ToString()), CefV8PropertyAttribute.None);
                            value.SetValue("errorDetails", CefV8Value.CreateString(e.ErrorDetails), CefV8PropertyAttribute.None);
                            value.SetValue("offset", CefV8Value.CreateDouble(e.Offset), CefV8PropertyAttribute.None);
                            value.SetValue("reason", CefV8Value.CreateString(e.Reason.ToString()), CefV8PropertyAttribute.None);
                            value.SetValue("sessionId", CefV8Value.CreateString(e.SessionId), CefV8PropertyAttribute.None);
                            // A result without text yields JS null rather than an empty string.
                            value.SetValue("text", e.Result?.Text != null ? CefV8Value.CreateString(e.Result.Text) : CefV8Value.CreateNull(), CefV8PropertyAttribute.None);
                            value.SetValue("translations", translations, CefV8PropertyAttribute.None);
                            return value;
                        }, onCanceled);
                    }

                    bool isCurrent;
                    lock (_lock)
                    {
                        isCurrent = currentStreamData?.Id == streamData.Id;
                    }
                    if (isCurrent)
                    {
                        this.StopRecognizer();
                    }
                };

                // Always attached, but it posts only when onRecognizing exists. The
                // detected-language property is read on the SDK event thread before posting.
                recognizer.Recognizing += (o, e) =>
                {
                    if (onRecognizing != null)
                    {
                        string lidResult = e.Result.Properties.GetProperty(PropertyId.SpeechServiceConnection_AutoDetectSourceLanguageResult);

                        PostCallback(() =>
                        {
                            var translations = TranslationsToCef(e.Result.Translations);

                            var value = CefV8Value.CreateObject(null);

                            value.SetValue("detectedLanguageId", CefV8Value.CreateString(lidResult), CefV8PropertyAttribute.None);
                            // The offset is reported in SDK ticks, while duration is converted to
                            // seconds, so the two fields use different units.
                            value.SetValue("offsetInTicks", CefV8Value.CreateDouble(e.Result.OffsetInTicks), CefV8PropertyAttribute.None);
                            value.SetValue("duration", CefV8Value.CreateDouble(e.Result.Duration.TotalSeconds), CefV8PropertyAttribute.None);
                            value.SetValue("sessionId", CefV8Value.CreateString(e.SessionId), CefV8PropertyAttribute.None);
                            value.SetValue("resultId", CefV8Value.CreateString(e.Result.ResultId), CefV8PropertyAttribute.None);
                            value.SetValue("text", e.Result?.Text != null ? CefV8Value.CreateString(e.Result.Text) : CefV8Value.CreateNull(), CefV8PropertyAttribute.None);
                            value.SetValue("translations", translations, CefV8PropertyAttribute.None);
                            return value;
                        }, onRecognizing);
                    }
                };

                if (onRecognized != null)
                    recognizer.Recognized += (o, e) =>
                    {
                        // Only results with reason TranslatedSpeech reach JS; other final results,
                        // such as no-match, are dropped.
                        if (e.Result.Reason == ResultReason.TranslatedSpeech)
                        {
                            string lidResult = e.Result.Properties.GetProperty(PropertyId.SpeechServiceConnection_AutoDetectSourceLanguageResult);

                            PostCallback(() =>
                            {
                                var translations = TranslationsToCef(e.Result.Translations);

                                var value = CefV8Value.CreateObject(null);

                                value.SetValue("detectedLanguageId", CefV8Value.CreateString(lidResult), CefV8PropertyAttribute.None);
                                value.SetValue("offsetInTicks", CefV8Value.CreateDouble(e.Result.OffsetInTicks), CefV8PropertyAttribute.None);
                                value.SetValue("duration", CefV8Value.CreateDouble(e.Result.Duration.TotalSeconds), CefV8PropertyAttribute.None);
                                value.SetValue("sessionId", CefV8Value.CreateString(e.SessionId), CefV8PropertyAttribute.None);
                                value.SetValue("resultId", CefV8Value.CreateString(e.Result.ResultId), CefV8PropertyAttribute.None);
                                value.SetValue("text", e.Result?.Text != null ? CefV8Value.CreateString(e.Result.Text) : CefV8Value.CreateNull(), CefV8PropertyAttribute.None);
                                value.SetValue("translations", translations, CefV8PropertyAttribute.None);
                                return value;
                            }, onRecognized);
                        }
                    };

                if (onSpeechStartDetected != null)
                    recognizer.SpeechStartDetected += (o, e) =>
                    {
                        PostCallback(() =>
                        {
                            var value = CefV8Value.CreateObject(null);
                            value.SetValue("eventType", CefV8Value.CreateString("SpeechStartDetected"), CefV8PropertyAttribute.None);
                            value.SetValue("sessionId", CefV8Value.CreateString(e.SessionId), CefV8PropertyAttribute.None);
                            // The JS field name says ticks, and the value is the event's Offset as
                            // given by the SDK.
                            value.SetValue("offsetInTicks", CefV8Value.CreateDouble(e.Offset), CefV8PropertyAttribute.None);
                            return value;
                        }, onSpeechStartDetected);
                    };

                if (onSpeechEndDetected != null)
                    recognizer.SpeechEndDetected += (o, e) =>
                    {
                        PostCallback(() =>
                        {
                            var value = CefV8Value.CreateObject(null);
                            value.SetValue("eventType", CefV8Value.CreateString("SpeechEndDetected"), CefV8PropertyAttribute.None);
                            value.SetValue("sessionId", CefV8Value.CreateString(e.SessionId), CefV8PropertyAttribute.None);
                            value.SetValue("offsetInTicks", CefV8Value.CreateDouble(e.Offset), CefV8PropertyAttribute.None);
                            return value;
                        }, onSpeechEndDetected);
                    };

                // Recognition runs until it is stopped through StopRecognizer, which is reached
                // from JS, from a new start, or from a stop or cancel event.
                await recognizer.StartContinuousRecognitionAsync();

                // The factory is evaluated later to turn the session Id into a JS string for the
                // callback.
                return () =>
                {
                    return CefV8Value.CreateString(streamData.Id.ToString());
                };
            });
        }

        return null;
    }

    /// <summary>
    /// Turns a language-to-text dictionary into a JS object; {"de":"Hallo","fr":"Bonjour"} becomes
    /// {de:"Hallo", fr:"Bonjour"}. A null dictionary gives JS null instead of an empty object.
    /// </summary>
    private static CefV8Value TranslationsToCef(IReadOnlyDictionary<string, string> dic)
    {
        CefV8Value translations = CefV8Value.CreateNull();

        if (dic != null)
        {
            translations = CefV8Value.CreateObject(null);

            foreach (var item in dic)
            {
                translations.SetValue(item.Key, CefV8Value.CreateString(item.Value), CefV8PropertyAttribute.None);
            }
        }

        return translations;
    }

    /// <summary>
    /// A value type stored as a nullable field, so reads under the lock take a copy and handlers
    /// compare Ids rather than references.
    /// </summary>
    private struct StreamData
    {
        public Guid Id { get; set; }
        public string StreamId { get; set; }
        /// <summary>
        /// Typed as the SDK base class, so StopRecognizer checks the concrete type to find a stop
        /// method.
        /// </summary>
        public Recognizer Recognizer { get; set; }
    }

    /// <summary>
    /// Takes and clears the current session in one locked step, so concurrent callers stop a given
    /// recognizer at most once, and a call with nothing active does nothing. Stop is started here,
    /// and disposal waits for it on the thread pool.
    /// </summary>
    private void StopRecognizer()
    {
        StreamData? data;
        lock (_lock)
        {
            data = currentStreamData;
            currentStreamData = null;
        }
        if (data != null)
        {
            try
            {
                var d = data.Value;
                Task stopTask = null;

                // Only these two recognizer types get a stop call; any other type is disposed
                // without one.
                if (d.Recognizer is SpeechRecognizer sr)
                {
                    stopTask = sr.StopContinuousRecognitionAsync();
                }
                else if (d.Recognizer is TranslationRecognizer tr)
                {
                    stopTask = tr.StopContinuousRecognitionAsync();
                }

                // Not awaited, so callers, including SDK event handlers running on the
                // recognizer's own threads, return without waiting for the stop to finish.
                Task.Run(async () =>
                {
                    if (stopTask != null)
                    {
                        await stopTask;
                    }

                    d.Recognizer?.Dispose();
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// JS entry point; it ignores its arguments and returns null.
    /// </summary>
    public CefV8Value StopRecognizer(CefV8Value obj, CefV8Value[] arguments)
    {
        StopRecognizer();
        return null;
    }

    /// <summary>
    /// Reports true from the moment a session is published until it is stopped or disposed.
    /// </summary>
    public CefV8Value CheckRecognizerActive(CefV8Value obj, CefV8Value[] arguments)
    {
        lock (_lock)
        {
            return CefV8Value.CreateBool(currentStreamData != null);
        }
    }

    /// <summary>
    /// On dispose the current recognizer is detached under the lock and disposed directly, without
    /// first stopping continuous recognition.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            StreamData? data;
            lock (_lock)
            {
                data = currentStreamData;
                currentStreamData = null;
            }
            data?.Recognizer?.Dispose();
        }
    }
}
