/*
 * Tests the text-to-speech, speech-to-text and speech translation bridges with a simulated default
 * microphone that hears the lines of a transcript file. Each test gets its own Page and points the
 * default capture device's simulated entry at the transcript. Dispose restores the device list
 * read at construction and deletes the file. The last test points the proxy file at a local
 * TcpListener to inspect the CONNECT request the speech client sends.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Windows.Simulation;
using Xilium.CefGlue.BrowserProcess;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Renderer;

[Collection("Renderer")]
public class SpeechTests(AppData appData) : IDisposable
{
    private readonly Page page = new();
    /// <summary>
    /// The device list is read when the test instance is created and put back in Dispose, so a
    /// transcript set by one test does not carry over.
    /// </summary>
    private readonly List<SimulatedMediaDevice> before = SimulatedMediaDevices.Load();
    private readonly string transcript = Path.GetTempFileName();

    /// <summary>Loads the script while the default microphone hears these lines.</summary>
    private void Load(string script, params string[] heard)
    {
        File.WriteAllLines(transcript, heard);
        // Only the default AudioCapture entry gets the transcript; `with` copies that record and
        // every other device stays as it was.
        SimulatedMediaDevices.Update(list => list.Select(d => d.Kind == MediaDeviceKind.AudioCapture && d.IsDefault ? d with { Transcript = transcript } : d).ToList());
        // The transcript and device are set before the script loads because the script starts
        // listening as soon as it runs.
        page.Load(script);
    }

    public void Dispose()
    {
        page.Dispose();
        SimulatedMediaDevices.Update(_ => before);
        File.Delete(transcript);
    }

    [Fact]
    public void SayGivesTheWavOfEachText()
    {
        Load("""
            const tts = braroNoNative.textToSpeech;
            tts.Say({ language: "en-us" }, () => console.log("called without text"));
            const say = (text, next) => tts.Say({ text, language: "EN-US" }, (e, wav) => {
                console.log(e, String.fromCharCode(...new Uint8Array(wav, 0, 4)), wav.byteLength);
                next();
            });
            say("hi", () => say("hello there, my good friend", () => console.log("done")));
            """);

        // The tuple is evaluated left to right, so short_ holds the "hi" line. The Say call
        // without text produces no line ahead of it.
        var (short_, long_) = (page.Line().Split(' '), page.Line().Split(' '));
        Assert.Equal(["null", "RIFF"], short_[..2]);
        Assert.Equal(["null", "RIFF"], long_[..2]);
        // The longer text yields a WAV more than 20,000 bytes larger. Both start with the RIFF
        // header and report a null error.
        Assert.True(int.Parse(long_[2]) > int.Parse(short_[2]) + 20_000);
        Assert.Equal("done", page.Line());
    }

    [Fact]
    public void SpeechToTextHearsTheMicrophoneLineByLine()
    {
        Load("""
            const stt = braroNoNative.speechToText;
            console.log(stt.StartListening({ language: "en-us" }), stt.GetSupportedLanguages().includes("en-us"));
            const show = (e, r) => console.log(e, r.tag, r.confidence, r.status, r.text);
            stt.StartListening({ language: "en-GB", tags: { lights: ["Lights on", "lights off"], bad: 5 } }, (e, r) => {
                show(e, r);
                stt.StartListening({ language: "en-us", tags: { lights: ["lights off"] } }, (e, r) => {
                    show(e, r);
                    stt.StartListening({}, show);
                    stt.StopListening();
                });
            });
            """, "lights on", "what time is it");

        // StartListening without a callback returns undefined, and "en-us" is among the supported
        // languages.
        Assert.Equal("undefined true", page.Line());
        // "lights on" matches the tag entry "Lights on" despite the case difference, and the
        // non-list entry bad: 5 does not stop the session.
        Assert.Equal("null lights High Success lights on", page.Line());
        // "what time is it" matches no tag, so the tag is null, the result Rejected and the text
        // empty.
        Assert.Equal("null null Rejected Success ", page.Line());
        // StopListening right after a start ends that session with UserCanceled, and the result
        // carries no text.
        Assert.Equal("null null Rejected UserCanceled ", page.Line());
    }

    [Fact]
    public void SpeechTranslatesWhatTheMicrophoneHears()
    {
        // The second line is spoken 430.5 s into the recording: past what 32 bits of ticks hold.
        Load("""
            const sp = braroNoNative.speech;
            console.log(sp.StartTranslateFromMic("x"), sp.CheckRecognizerActive());
            sp.StartTranslateFromMic({ key: "k", region: "westeurope", targetLanguages: ["de", "fr"],
                onSessionStarted: e => console.log(e.eventType),
                onSpeechStartDetected: e => console.log("start", e.offsetInTicks),
                onRecognizing: r => console.log("partial", r.text),
                onRecognized: r => {
                    console.log(r.text, r.offsetInTicks, r.duration, JSON.stringify(r.translations));
                    if (r.offsetInTicks > 0) {
                        sp.StopRecognizer();
                        console.log(sp.CheckRecognizerActive());
                    }
                },
                onSessionStopped: e => console.log(e.eventType) }, (e, id) => console.log("started", e, id.length));
            """, "good morning", "[430.5] hello again");

        var lines = page.Lines(13).ToList();
        // The start call's answer and the first events come from two threads.
        Assert.True(lines.Remove("started null 36"));
        // The first call with a string returns undefined and no recognizer is active. At
        // 10,000,000 ticks per second, 430.5 s is 4,305,000,000 ticks, which comes through intact.
        // After StopRecognizer the check reports false and SessionStopped follows.
        Assert.Equal([
            "undefined false", "SessionStarted",
            "start 0", "partial good", "partial good morning", """good morning 0 0.8 {"de":"good morning","fr":"good morning"}""",
            "start 4305000000", "partial hello", "partial hello again", """hello again 4305000000 0.8 {"de":"hello again","fr":"hello again"}""",
            "false", "SessionStopped"], lines);
    }

    [Fact]
    public async Task SpeechGoesThroughTheFixedProxyOfTheProxyFile()
    {
        // Port 0 lets the system pick a free port, which is then written into the proxy file.
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var file = Path.Combine(appData.Path, "proxy");
        ProxyFile.Write(file, "FixedServer", "127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port, "alice", "s3cret", LocalSecretStore.Default);
        // The reload makes the process read the new proxy file before the page starts recognition.
        Proxy.Reload();
        try
        {
            Load("""
                braroNoNative.speech.StartTranslateFromMic({ key: "k", region: "westeurope",
                    onCanceled: e => console.log(e.reason, e.errorCode, e.offset, e.errorDetails.includes("407")),
                    onSessionStopped: e => console.log(e.eventType) });
                """);

            using var client = await proxy.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30));
            var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
            var request = new List<string>();
            // Reads the request head line by line up to the blank line that ends it.
            for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                request.Add(line);
            // Answering 407 makes the tunnel fail, which the script sees through onCanceled.
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\n\r\n"));

            Assert.Equal("CONNECT westeurope.stt.speech.microsoft.com:443 HTTP/1.1", request[0]);
            // The Basic credentials are the Base64 of user:password taken from the proxy file, so
            // the secret store's password reached the speech client.
            Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:s3cret")), request);
            // The canceled event reports Error, ConnectionFailure, offset 0 and details mentioning
            // the 407.
            Assert.Equal("Error ConnectionFailure 0 true", page.Line());
            Assert.Equal("SessionStopped", page.Line());
        }
        finally
        {
            // Stopping the listener, deleting the file and reloading restore the plain proxy state
            // for the other tests.
            proxy.Stop();
            File.Delete(file);
            Proxy.Reload();
        }
    }
}
