/*
 * Starts the renderer helper as a real child process under dotnet and checks it end to end. The
 * first test loads a page whose script writes a file through the native bridge and then signals
 * boot, which shows that the start URL and the app-data path given on the command line reach the
 * page. The second test hands the helper the id of a short-lived parent process and checks that
 * the helper terminates once that parent exits.
 */
using System.Collections.Concurrent;
using Xilium.CefGlue;

namespace BraroNo.Tests.Renderer;

public class SubprocessTests
{
    [Fact]
    public void HelperProcessRunsThePageThroughTheRealStart()
    {
        var appData = Directory.CreateTempSubdirectory("renderer-helper").FullName;
        var messages = new BlockingCollection<CefProcessMessage>();
        using var host = CefRenderHost.Start(
            ["--appdata-path=" + appData, "--starturl=https://start.test/", "--mpid=" + Environment.ProcessId],
            "dotnet", [typeof(HelperProgram).Assembly.Location]);
        // The handler is attached before LoadDocument, which is the call that makes the page send
        // its messages.
        host.ProcessMessageReceived += (_, message) => messages.Add(message);

        host.LoadDocument("https://start.test/", """
            <script>
              braroNoNative.io.WriteFile("~/seen.txt", braroNoNative.host.GetStartUrl());
              braroNoNative.host.WebBooted();
            </script>
            """);

        Assert.True(messages.TryTake(out var booted, 30000));
        Assert.Equal("WebBooted", booted.Name);
        Assert.Equal("https://start.test/", File.ReadAllText(Path.Combine(appData, "seen.txt")));
    }

    [Fact]
    public async Task HelperEndsWithItsParent()
    {
        using var parent = System.Diagnostics.Process.Start("sleep", "5");
        var exited = new TaskCompletionSource<int>();
        using var host = CefRenderHost.Start(["--mpid=" + parent.Id], "dotnet", [typeof(HelperProgram).Assembly.Location]);
        host.Terminated += code => exited.TrySetResult(code);

        await host.Connected.WaitAsync(TimeSpan.FromSeconds(30));
        // Connected has finished while Terminated has not yet fired, so the helper is still up
        // while its parent, a five-second sleep, is running.
        Assert.False(exited.Task.IsCompleted);
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }
}
