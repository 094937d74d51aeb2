/*
 * Stand-in for Windows.System.Launcher: LaunchUriAsync hands the URI to this machine's opener
 * (xdg-open, found on PATH) and reports whether it launched, that is whether the opener exited
 * with 0. Without an opener nothing launches.
 */
using System.Diagnostics;
using Windows.Foundation;

namespace Windows.System;

public static class Launcher
{
    public static IAsyncOperation<bool> LaunchUriAsync(Uri uri) => AsyncInfo.Run(async () =>
    {
        var opener = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, "xdg-open"))
            .FirstOrDefault(File.Exists);
        if (opener == null)
            return false;
        var start = new ProcessStartInfo(opener) { UseShellExecute = false };
        start.ArgumentList.Add(uri.AbsoluteUri);
        using var process = Process.Start(start);
        if (process == null)
            return false;
        await process.WaitForExitAsync();
        return process.ExitCode == 0;
    });
}
