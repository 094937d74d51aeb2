using System.Text.RegularExpressions;

namespace BraroNo.Tests.Renderer;

/// <summary>
/// braroNoNative.ndi in the renderer where no NDI runtime lies beside the program (this test
/// program's folder): Start reports it missing, and the dry run counts what the page sends.
/// </summary>
[Collection("Renderer")]
public class NdiStartTests
{
    const string Script = """
        var ndi = braroNoNative.ndi, video = new Uint8Array(32), audio = new Float32Array(960);
        ndi.Start().then(function (status) {
          console.log(status, ndi.IsRunning(), ndi.Open(3, 'tile-3'));
          console.log(ndi.SendVideo(3, video.buffer, 4, 2, 'BGRA', 16), ndi.SendVideo(3, video.buffer, 4, 2, 'UYVY', 8), ndi.SendAudio(3, audio.buffer, 48000, 2, 480));
        });
        """;

    [Fact]
    public void StartFindsNoRuntimeAndTheDryRunCountsFrames()
    {
        using (var page = new Page())
        {
            page.Load(Script);
            Assert.Equal("runtimeMissing false false", page.Line());
            Assert.Equal("false false false", page.Line());
        }

        var counts = Path.Combine(Path.GetTempPath(), "brarono-ndi-dryrun.txt");
        File.Delete(counts);
        // The marker beside the program turns the dry run on; the environment switch would also
        // reach the programs that host tests start meanwhile.
        var marker = Path.Combine(AppContext.BaseDirectory, "ndi-dryrun");
        File.WriteAllText(marker, "");
        try
        {
            using var page = new Page();
            page.Load(Script);
            Assert.Equal(["dryRun true true", "true true true"], page.Lines(2));
            // Each video frame is sent or, when the sender wakes after both are due, the stale one is dropped.
            var text = "";
            Assert.True(SpinWait.SpinUntil(() => File.Exists(counts) && Regex.Match(text = File.ReadAllText(counts),
                @"^\S+ dropped=(0\ntile-3 video=2|1\ntile-3 video=1) audio=1\n$").Success, 30000), text);
        }
        finally
        {
            File.Delete(marker);
        }
    }
}
