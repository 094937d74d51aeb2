/*
 * Runs the helper process. It loads native libraries, parses the command line into
 * SubprocessConfig, and watches the parent process when an id was given. When a data path was
 * given, it sets up path formatting and logging. It then loads CEF and hands control to
 * CefRuntime.ExecuteProcess, whose result becomes the exit code.
 */
using System.Linq;
using Xilium.CefGlue.BrowserProcess.Helpers;
using Xilium.CefGlue.Common.Shared;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace Xilium.CefGlue.BrowserProcess;

public static class SubprocessEntry
{
    /// <summary>
    /// Sub-process entry point
    /// </summary>
    public static int Run(string[] args)
    {
        NativeLibsLoader.Install();
        SubprocessConfig.Initialize(args);

        // Monitoring starts only for a positive id, so an absent or unparsable --mpid leaves the
        // process unwatched.
        if (SubprocessConfig.ParentProcessId > 0)
        {
            ParentProcessMonitor.StartMonitoring(SubprocessConfig.ParentProcessId);
        }

        if (!string.IsNullOrEmpty(SubprocessConfig.AppDataPath))
        {
            Bridges.PathFormatter.Initialize(SubprocessConfig.AppDataPath);
            Proxy.Initialize(SubprocessConfig.AppDataPath);
            
            // The store's Log is set only when a data path exists; otherwise it is left as it was.
            LocalSecretStore.Default.Log = Proxy.Log;
        }

        CefRuntime.Load();

        // Schemes come from the --custom-scheme argument. All original arguments then go to CEF
        // behind a leading BrowserProcess entry.
        var customSchemes = CustomScheme.FromCommandLineValue(GetArgumentValue(args, "--custom-scheme"));
        // Execute the secondary process.
        return CefRuntime.ExecuteProcess(
            new CefMainArgs(["BrowserProcess", ..args]), 
            new RendererCefApp(customSchemes), 
            nint.Zero);
    }

    private static string GetArgumentValue(string[] args, string argName)
    {
        // Matches the exact, case-sensitive prefix argName= and returns the rest, e.g.
        // --custom-scheme=abc gives abc. A missing argument gives an empty string, and null
        // elements are skipped.
        return args.FirstOrDefault(a => a?.StartsWith(argName + "=") ?? false)?[(argName.Length + 1)..] ??
               "";
    }
}
