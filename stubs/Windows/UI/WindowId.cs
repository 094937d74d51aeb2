/*
 * Stand-in for Windows.UI.WindowId: names a top-level window; its value is the window's handle
 * (here the X11 window id the program's window has).
 */
namespace Windows.UI;

public struct WindowId
{
    public ulong Value;

    public WindowId(ulong value) => Value = value;
}
