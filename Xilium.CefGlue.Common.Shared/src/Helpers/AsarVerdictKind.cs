/*
 * Kinds of verdict an archive check yields; AsarSelector builds Invalid itself on failures.
 */
namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>The verdict arm a served archive came through.</summary>
public enum AsarVerdictKind
{
    Valid,
    ValidUnsigned,
    Invalid,
}
