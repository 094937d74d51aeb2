/*
 * String outcomes of a transport-security posture check, kept as constants.
 */
namespace Xilium.CefGlue.Common.Shared.Helpers;

public static class PostureOutcome
{
    public const string Ok          = "ok";
    public const string Failed      = "failed";
    public const string Unsupported = "unsupported";
}
