/*
 * Bit flags with the values of the Win32 SWP_ constants, meant to be combined with bitwise OR.
 */
namespace Xilium.CefGlue.BrowserProcess.Interop;

/// <summary>
/// Window positioning flags.
/// </summary>
[Flags]
public enum SWP : uint
{
    NOSIZE = 0x0001,
    NOMOVE = 0x0002,
    NOZORDER = 0x0004,
    NOREDRAW = 0x0008,
    NOACTIVATE = 0x0010,
    FRAMECHANGED = 0x0020,
    SHOWWINDOW = 0x0040,
    HIDEWINDOW = 0x0080,
    NOCOPYBITS = 0x0100,
    NOOWNERZORDER = 0x0200,
    NOSENDCHANGING = 0x0400,
    DEFERERASE = 0x2000,
    ASYNCWINDOWPOS = 0x4000,
    /// <summary>
    /// DRAWFRAME and NOREPOSITION are aliases, so they have the same bits as FRAMECHANGED and
    /// NOOWNERZORDER.
    /// </summary>
    DRAWFRAME = FRAMECHANGED,
    NOREPOSITION = NOOWNERZORDER,
}
