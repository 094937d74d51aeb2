/*
 * Levels of a cache purge, from none through suspect to escalated.
 */
namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// How far a cache purge goes.
/// </summary>
public enum CachePurgeLevel
{
    None,

    Suspect,

    Escalated,
}
