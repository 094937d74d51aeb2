/*
 * Runs the io and logs bridges against the shared temporary data folder. The tests cover text and
 * binary file calls, folder listing, errors for missing files, SHA-512 hashing, secret files and
 * the daily log. Paths starting with ~/ resolve under AppData.Path, as FormatPath shows. The
 * folder comes from the collection fixture and is shared with the other Renderer tests.
 */
using System.Security.Cryptography;
using Xilium.CefGlue.BrowserProcess.Bridges;

namespace BraroNo.Tests.Renderer;

[Collection("Renderer")]
public class IoFileTests(AppData appData)
{
    [Fact]
    public void FilesAndFoldersUnderTheDataFolder()
    {
        using var page = new Page();
        page.Load("""
            const io = braroNoNative.io;
            io.WriteFile("~/files/a.txt", "alpha");
            console.log(io.ReadFile("~/files/a.txt"), io.FileExists("~/files/a.txt"), io.FormatPath("~/files/a.txt"));
            io.CopyFile("~/files/a.txt", "~/files/sub/b.txt");
            io.MoveFile("~/files/a.txt", "~/files/c.txt");
            io.CreateFolder("~/files/empty");
            console.log(JSON.stringify(io.List("~/files").map(e => e.name + ":" + e.type + ":" + e.path).sort()));
            io.DeleteFile("~/files/c.txt");
            io.DeleteFolder("~/files/sub");
            console.log(io.FileExists("~/files/c.txt"), io.FileExists("~/files/sub/b.txt"));
            """);

        // FormatPath turns ~/files/a.txt into the data folder path joined with the platform's
        // separators.
        Assert.Equal($"alpha true {Path.Combine(appData.Path, "files", "a.txt")}", page.Line());
        // The sort in the script fixes the order. c.txt is there because of the move, sub because
        // the copy created it along with b.txt, and empty because of CreateFolder.
        Assert.Equal("""["c.txt:file:~/files/c.txt","empty:directory:~/files/empty","sub:directory:~/files/sub"]""", page.Line());
        // DeleteFolder removed sub even though b.txt was inside it.
        Assert.Equal("false false", page.Line());
    }

    [Fact]
    public void MissingFilesAreReportedToTheScript()
    {
        using var page = new Page();
        page.Load("""
            const io = braroNoNative.io;
            for (const f of [() => io.ReadFile("~/nope"), () => io.MoveFile("~/nope", "~/x"), () => io.CopyFile("~/nope", "~/x")])
                try { f(); console.log("no error"); } catch (e) { console.log(e.message); }
            io.HashFile("~/nope", (err, v) => console.log(err ? "hash error" : v));
            io.ReadBinaryFileBuffer(5).catch(e => console.log(e.message));
            """);

        // The three synchronous calls throw "File not found" into script, while HashFile hands its
        // error to the callback instead.
        Assert.Equal(["File not found", "File not found", "File not found", "hash error"], page.Lines(4));
        // A number in place of the options object rejects the promise, and the message starts with
        // the exception's type name.
        Assert.StartsWith("System.Exception: option parameter is missing", page.Line());
    }

    [Fact]
    public void BinaryReadsAndHashes()
    {
        // The file holds 100 bytes valued 0 to 99.
        var bytes = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(appData.Path, "blob.bin"), bytes);
        using var page = new Page();
        page.Load("""
            const io = braroNoNative.io;
            io.ReadBinaryFileBuffer({ path: "~/blob.bin", bufferSize: 10, position: 95 }).then(r =>
                console.log(Array.from(new Uint8Array(r.buffer)).join(","), r.read, r.fileSize, r.position));
            io.HashFile("~/blob.bin", (err, v) => console.log(v));
            const data = new Uint8Array([1, 2, 3]).buffer;
            io.WriteFile("~/written.bin", data);
            """);

        // The read and the hash finish in either order, so the two lines are sorted before they
        // are compared.
        var lines = page.Lines(2).Order().ToArray();
        Assert.Equal(Convert.ToBase64String(SHA512.HashData(bytes)), lines[1]);
        // Asking for 10 bytes at position 95 of the 100-byte file returns the last 5 (95 to 99).
        // It reports read 5, fileSize 100 and position 100, which is 95 advanced by the bytes
        // read.
        Assert.Equal("95,96,97,98,99 5 100 100", lines[0]);
        // An ArrayBuffer passed to WriteFile is written as raw bytes.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(appData.Path, "written.bin")));
    }

    [Fact]
    public void SecretFilesGoThroughTheSecretStore()
    {
        using var page = new Page();
        page.Load("""
            braroNoNative.io.WriteFile("~/auth", "token-1");
            console.log(braroNoNative.io.ReadFile("~/auth"));
            """);

        Assert.Equal("token-1", page.Line());
        var stored = File.ReadAllBytes(Path.Combine(appData.Path, "auth"));
        // Reading through LocalSecretStore gives back the text, so the write to ~/auth went
        // through the store.
        Assert.Equal("token-1", Xilium.CefGlue.Common.Shared.Helpers.LocalSecretStore.Default.ReadAllText(Path.Combine(appData.Path, "auth")));
        // When the store protects on write, the stored file starts with a zero byte. Otherwise it
        // starts with the plain text.
        Assert.Equal(Xilium.CefGlue.Common.Shared.Helpers.LocalSecretStore.Default.ProtectsOnWrite, stored[0] == 0);
    }

    [Fact]
    public void LogsGoToTheDailyFileUntilClosed()
    {
        using var page = new Page();
        page.Load("""
            braroNoNative.logs.Log("first line");
            braroNoNative.logs.Log(42);
            braroNoNative.logs.Close();
            braroNoNative.logs.Log("after close");
            braroNoNative.logs.Close();
            console.log("done");
            """);

        Assert.Equal("done", page.Line());
        var text = File.ReadAllText(Path.Combine(appData.Path, "logs", $"app_{DateTime.UtcNow:yyyy-MM-dd}.log"));
        // The number 42 is not logged. The Log after Close still writes. Each line is a non-space
        // prefix followed by "| " and the text.
        Assert.Matches(@"^\S+\| first line\n\S+\| after close\n$", text.Replace("\r", ""));
    }
}
