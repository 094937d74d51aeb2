/*
 * Reserved JSON property names for object references, ids and array values.
 */
namespace Xilium.CefGlue.Common.Shared.Serialization;

public static class JsonAttributes
{
    public const string Ref    = "$ref";
    public const string Id     = "$id";
    public const string Values = "$values";
}
