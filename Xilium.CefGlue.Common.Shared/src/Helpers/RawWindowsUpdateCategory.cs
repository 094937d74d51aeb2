namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// One raw Windows Update category as read: the stable GUID, its label, and the
/// SDK's own <c>CategoryType</c> discriminator (<c>"Product"</c>,
/// <c>"UpdateClassification"</c>).
/// </summary>
public sealed record RawWindowsUpdateCategory(
    string? Id,
    string? Name,
    string? Type) { }
