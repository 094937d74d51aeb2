/*
 * Switch names passed on the command line for the parent process id and custom scheme.
 */
namespace Xilium.CefGlue.Common.Shared;

internal static class CommandLineArgs
{
    public const string ParentProcessId = "--mpid";
    public const string CustomScheme    = "--custom-scheme";
}
