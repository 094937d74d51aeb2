/*
 * Exposes speech synthesis to page script under a "textToSpeech" object: Say synthesizes text in a
 * requested voice and passes the audio bytes to a script callback as an ArrayBuffer. Each call
 * creates and disposes its own synthesizer, so calls share no state.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

public class TextToSpeechBridge : BaseBridge
{
    private readonly V8Handler handler;
    private readonly CefV8Value bridge;

    public TextToSpeechBridge(CefFrame frame, CefV8Value parentBridge) : base(frame)
    {
        handler = new V8Handler(parentBridge, "textToSpeech");
        bridge = handler.Bridge;

        handler.RegisterJsFunction(Say, "Say");
    }

    public CefV8Value Say(CefV8Value obj, CefV8Value[] arguments)
    {
        // Expects an options object with text and an optional language, plus a callback; other
        // shapes do nothing.
        if (arguments.Length > 1 && arguments[0].IsObject && arguments[1].IsFunction)
        {
            try
            {
                string text = arguments[0].GetStringProperty("text");
                string language = arguments[0].GetStringProperty("language") ?? "fr-fr";
                // A voice's language must match the tag exactly, ignoring case; otherwise the
                // system default voice is used.
                VoiceInformation voice = SpeechSynthesizer.AllVoices.FirstOrDefault(x => x.Language.Equals(language, StringComparison.OrdinalIgnoreCase)) ?? SpeechSynthesizer.DefaultVoice;

                // When the text is empty or missing, synthesis is skipped and the callback is not
                // invoked.
                if (!string.IsNullOrEmpty(text))
                {
                    ExecuteTask(arguments[1], async (token) =>
                    {
                        using SpeechSynthesizer speechSynthesizer = new SpeechSynthesizer();
                        speechSynthesizer.Voice = voice;
                        try
                        {
                            // Setting the appended silence is attempted, and a failure is ignored
                            // so that synthesis still proceeds.
                            speechSynthesizer.Options.AppendedSilence = SpeechAppendedSilence.Min;
                        }
                        catch
                        {
                        }

                        using SpeechSynthesisStream audio = await speechSynthesizer.SynthesizeTextToStreamAsync(text);

                        byte[] bytes = new byte[audio.Size];
                        await audio.ReadAsync(bytes.AsBuffer(), (uint)audio.Size, InputStreamOptions.None);
                        // The buffer is pinned so its address stays valid until the Func copies it
                        // into a V8 ArrayBuffer; the pin is released after that copy.
                        GCHandle pinnedArray = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                        nint pointer = pinnedArray.AddrOfPinnedObject();
                        return new Func<CefV8Value>(() =>
                        {
                            CefV8Value res = CefV8Value.CreateArrayBufferWithCopy(pointer, (ulong)bytes.Length);
                            pinnedArray.Free();
                            return res;
                        });
                    });
                }
            }
            catch (Exception e)
            {
                // An exception from reading options or choosing a voice is rethrown inside the
                // delegate given to ExecuteTask with the same callback.
                ExecuteTask(arguments[1], () => throw e);
            }
        }
        return null;
    }
}
