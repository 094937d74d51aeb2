/*
 * Exposes speech recognition to page script under a "speechToText" object: StartListening runs one
 * recognition pass and reports its outcome through a script callback, StopListening ends the
 * current pass, and GetSupportedLanguages lists the recognizer's grammar languages. Starts, stops
 * and disposal share the single recognizer field. Each swap of that field goes through
 * Interlocked.Exchange, so only one pass owns it, and a new start stops and disposes the pass it
 * replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

public class SpeechToTextBridge : BaseBridge
{
    private readonly V8Handler handler;
    private readonly CefV8Value bridge;

    /// <summary>
    /// Null until the first start, and null again after StopListening or disposal; otherwise it
    /// holds the recognizer of the most recent StartListening call.
    /// </summary>
    private SpeechRecognizer recognizer;

    public SpeechToTextBridge(CefFrame frame, CefV8Value parentBridge) : base(frame)
    {
        handler = new V8Handler(parentBridge, "speechToText");
        bridge = handler.Bridge;

        handler.RegisterJsFunction(StartListening, "StartListening");
        handler.RegisterJsFunction(StopListening, "StopListening");
        handler.RegisterJsFunction(GetSupportedLanguages, "GetSupportedLanguages");
    }

    public CefV8Value StartListening(CefV8Value obj, CefV8Value[] arguments)
    {
        // Expects an options object and a callback; any other argument shape does nothing, and the
        // callback is never called.
        if (arguments.Length > 1 && arguments[0].IsObject && arguments[1].IsFunction)
        {
            CefV8Value options = arguments[0];
            // The language is resolved from an exact tag match, ignoring case, or else from any
            // supported tag with the same primary language; for "en-gb" with no exact match,
            // culture becomes "en-" and the first tag starting with it is taken.
            string language = options.GetStringProperty("language") ?? "fr-fr";
            Language lang = SpeechRecognizer.SupportedGrammarLanguages.FirstOrDefault(x => x.LanguageTag.Equals(language, StringComparison.OrdinalIgnoreCase));
            if (lang is null)
            {
                string culture = language.Split('-').First() + "-";
                lang = SpeechRecognizer.SupportedGrammarLanguages.FirstOrDefault(x => x.LanguageTag.StartsWith(culture, StringComparison.OrdinalIgnoreCase));
            }

            // Each property of options.tags that reads as an array of strings becomes one list
            // constraint tagged with the property name, so the result's tag tells the caller which
            // list matched; properties that yield null are skipped.
            CefV8Value tagsObj = options.GetObjectProperty("tags");

            Dictionary<string, List<string>> allTags = new Dictionary<string, List<string>>();

            string[] keys = tagsObj?.GetKeys();
            if (keys is not null)
            {
                foreach (string key in keys)
                {
                    List<string> tag = tagsObj.GetArrayProperty(key, val => val.GetStringValue());

                    if (tag != null)
                    {
                        allTags[key] = tag;
                    }
                }
            }

            ExecuteTask(arguments[1], async () =>
            {
                // When no supported language matched, the requested tag itself is used to build a
                // Language.
                SpeechRecognizer curRecognizer = new SpeechRecognizer(lang ?? new Language(language));
                // The new recognizer is published before the old one is stopped, so a
                // StopListening that arrives meanwhile stops this pass; failures while stopping
                // the old pass are ignored.
                SpeechRecognizer oldRecognizer = Interlocked.Exchange(ref recognizer, curRecognizer);
                if (oldRecognizer != null)
                {
                    try
                    {
                        await oldRecognizer.StopRecognitionAsync();
                        oldRecognizer.Dispose();
                    }
                    catch
                    {
                    }
                }

                foreach (KeyValuePair<string, List<string>> kv in allTags)
                {
                    SpeechRecognitionListConstraint list = new(kv.Value, kv.Key);
                    curRecognizer.Constraints.Add(list);
                }

                try
                {
                    Windows.Media.SpeechRecognition.SpeechRecognitionCompilationResult compilationResult = await curRecognizer.CompileConstraintsAsync();
                    SpeechRecognitionResult result = await curRecognizer.RecognizeAsync();
                    // The result is returned as a Func, so the V8 object is built only when
                    // ExecuteTask invokes it; confidence and status are passed as their enum
                    // names.
                    return new Func<CefV8Value>(() =>
                    {
                        CefV8Value value = CefV8Value.CreateObject(null, null);
                        value.SetValue("tag", result.Constraint?.Tag != null ? CefV8Value.CreateString(result.Constraint.Tag) : CefV8Value.CreateNull(), CefV8PropertyAttribute.None);
                        value.SetValue("confidence", CefV8Value.CreateString(result.Confidence.ToString()), CefV8PropertyAttribute.None);
                        value.SetValue("status", CefV8Value.CreateString(result.Status.ToString()), CefV8PropertyAttribute.None);
                        value.SetValue("text", CefV8Value.CreateString(result.Text), CefV8PropertyAttribute.None);
                        return value;
                    });
                }
                catch
                {
                    // Any failure while compiling or recognizing is reported as an ordinary
                    // result, not an error: a null tag, Rejected confidence, UserCanceled status
                    // and empty text.
                    return new Func<CefV8Value>(() =>
                    {
                        CefV8Value value = CefV8Value.CreateObject(null, null);
                        value.SetValue("tag", CefV8Value.CreateNull(), CefV8PropertyAttribute.None);
                        value.SetValue("confidence", CefV8Value.CreateString(SpeechRecognitionConfidence.Rejected.ToString()), CefV8PropertyAttribute.None);
                        value.SetValue("status", CefV8Value.CreateString(SpeechRecognitionResultStatus.UserCanceled.ToString()), CefV8PropertyAttribute.None);
                        value.SetValue("text", CefV8Value.CreateString(string.Empty), CefV8PropertyAttribute.None);
                        return value;
                    });
                }

            });
        }
        // The script always receives null here; the outcome arrives only through the callback.
        return null;
    }

    public CefV8Value StopListening(CefV8Value obj, CefV8Value[] arguments)
    {
        SpeechRecognizer oldRecognizer = Interlocked.Exchange(ref recognizer, null);
        if (oldRecognizer != null)
        {
            try
            {
                // The stop is started without awaiting, so this returns before recognition ends;
                // the recognizer is disposed once it has stopped.
                oldRecognizer.StopRecognitionAsync().AsTask().ContinueWith(_ => oldRecognizer.Dispose());
            }
            catch
            {
            }
        }
        return null;
    }

    public CefV8Value GetSupportedLanguages(CefV8Value obj, CefV8Value[] arguments)
    {
        // Tags are lowercased, so "en-US" is listed as "en-us".
        string[] languages = SpeechRecognizer.SupportedGrammarLanguages.Select(x => x.LanguageTag.ToLower()).ToArray();
        CefV8Value array = CefV8Value.CreateArray(languages.Length);
        for (int i = 0; i < languages.Length; i++)
        {
            array.SetValue(i, CefV8Value.CreateString(languages[i]));
        }
        return array;
    }

    protected override void Dispose(bool disposing)
    {
        // Base disposal runs first; the recognizer is then disposed without being stopped.
        base.Dispose(disposing);

        if (disposing)
        {
            recognizer?.Dispose();
            recognizer = null;
        }
    }
}
