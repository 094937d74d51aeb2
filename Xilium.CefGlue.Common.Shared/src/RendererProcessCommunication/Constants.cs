/*
 * Key under which the crash pipe name is passed in process communication.
 */
namespace Xilium.CefGlue.Common.Shared.RendererProcessCommunication;

internal static class Constants
{
    public const string CrashPipeNameKey = "CrashPipeName";
}
