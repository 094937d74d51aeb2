/*
 * Win32 window style bits as a flags enum. Composite members are ORs of single bits:
 * OVERLAPPEDWINDOW is CAPTION, SYSMENU, THICKFRAME, MINIMIZEBOX and MAXIMIZEBOX, and POPUPWINDOW
 * is POPUP, BORDER and SYSMENU.
 */
namespace Xilium.CefGlue.BrowserProcess.Interop;

/// <summary>
/// Window styles.
/// </summary>
[Flags]
public enum WS : ulong
{
    BORDER = 0x00800000,
    /// <summary>
    /// CAPTION is BORDER plus DLGFRAME, so it has two bits set.
    /// </summary>
    CAPTION = 0x00C00000,
    CHILD = 0x40000000,
    CLIPCHILDREN = 0x02000000,
    CLIPSIBLINGS = 0x04000000,
    DISABLED = 0x08000000,
    DLGFRAME = 0x00400000,
    /// <summary>
    /// GROUP has the same value as MINIMIZEBOX, and TABSTOP the same as MAXIMIZEBOX, so a flag test
    /// can't tell each pair apart.
    /// </summary>
    GROUP = 0x00020000,
    HSCROLL = 0x00100000,
    MAXIMIZE = 0x01000000,
    MAXIMIZEBOX = 0x00010000,
    MINIMIZE = 0x20000000,
    MINIMIZEBOX = 0x00020000,
    /// <summary>
    /// OVERLAPPED is zero, so HasFlag(OVERLAPPED) is true for every value.
    /// </summary>
    OVERLAPPED = 0x00000000,
    OVERLAPPEDWINDOW = 0x00CF0000,
    POPUP = 0x80000000,
    POPUPWINDOW = 0x80880000,
    SIZEFRAME = 0x00040000,
    SYSMENU = 0x00080000,
    TABSTOP = 0x00010000,
    VISIBLE = 0x10000000,
    VSCROLL = 0x00200000,
    THICKFRAME = 0x00040000,
    SIZEBOX = 0x00040000,
}
