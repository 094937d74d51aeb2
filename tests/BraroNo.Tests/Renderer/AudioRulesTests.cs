/*
 * Drives the audio bridge from page script and checks what reaches the browser and what the bridge
 * stores. Calls with arguments of the wrong type send nothing, and of two capture-mic choices made
 * at once the later call decides the stored label and id.
 */
using Windows.Devices.Enumeration;
using Windows.Media.Devices;
using Xilium.CefGlue.BrowserProcess.Bridges;

namespace BraroNo.Tests.Renderer;

[Collection("Renderer")]
public class AudioRulesTests
{
    [Fact]
    public async Task OnlyBooleansAndOptionObjectsReachTheBrowserAndTheNewestMicChoiceWins()
    {
        // Takes the first capture device the system lists, so the test needs at least one; First
        // throws on an empty list.
        var mic = (await DeviceInformation.FindAllAsync(MediaDevice.GetAudioCaptureSelector())).First();
        using var page = new Page();
        page.Load($$"""
            const a = braroNoNative.audio;
            a.SetSpeakersMuted(1); a.SetSpeakersMuted("true"); a.SetSpeakersMuted(false);
            a.SetGlobalAudioFilter(); a.SetGlobalAudioFilter({ enabled: 1, attenLimDb: "6" });
            a.SetActiveAudioFilter("  "); a.SetActiveAudioFilter("biquad"); a.SetActiveAudioFilter();
            Promise.all([a.SetActiveCaptureMic(" {{mic.Name.ToUpperInvariant()}}  "), a.SetActiveCaptureMic("nobody")])
                .then(() => console.log("chosen"));
            """);

        // SetSpeakersMuted(1) and ("true") send nothing: the first message is the one of false.
        Assert.False(page.Sent("SetSpeakersMuted").Message.Arguments.GetBool(0));
        var filter = page.Sent("SetGlobalAudioFilter").Message.Arguments;
        // Neither the number 1 nor the string "6" is taken as true or 6: the values come out as
        // false, 100 and 0.
        Assert.Equal((false, 100.0, 0.0), (filter.GetBool(0), filter.GetDouble(1), filter.GetDouble(2)));
        // After "  ", "biquad" and a call with no argument, the stored filter is still "biquad",
        // so a blank or missing name leaves it unchanged.
        Assert.Equal("biquad", AudioBridge.ActiveAudioFilter);

        // The later call wins even if its lookup ends first; an unknown name keeps no device id.
        Assert.Equal("chosen", page.Line());
        Assert.Equal(("nobody", null), (AudioBridge.ActiveCaptureMicLabel, AudioBridge.ActiveCaptureMicId));
        // The const `a` from the loaded script is still in the page's global scope, so this
        // evaluated snippet can use it.
        await page.Renderer.Evaluate($$"""a.SetActiveCaptureMic(" {{mic.Name.ToLowerInvariant()}}").then(() => console.log("found"))""");
        Assert.Equal("found", page.Line());
        // The stored label keeps the leading space and lower case exactly as passed, while the id
        // lookup still finds the device, so the match ignores case and surrounding spaces.
        Assert.Equal((" " + mic.Name.ToLowerInvariant(), mic.Id), (AudioBridge.ActiveCaptureMicLabel, AudioBridge.ActiveCaptureMicId));
    }
}
