namespace BraroNo.Tests.Renderer;

/// <summary>
/// The test assembly's entry point, so that it can be the program whose renderer helper the
/// browser end starts (`dotnet BraroNo.Tests.dll --type=renderer ...`), as the main program is.
/// </summary>
public static class HelperProgram
{
    public static int Main(string[] args)
        => args.Any(a => a.StartsWith("--type=")) ? Xilium.CefGlue.BrowserProcess.SubprocessEntry.Run(args) : 0;
}
