// Stand-in for CefGlue Avalonia's key translation: Avalonia keys as Windows virtual-key codes, the
// codes CEF key events carry.
using Avalonia.Input;

namespace Xilium.CefGlue.Avalonia;

internal static class KeyCodes
{
    public static int WindowsKeyCodeOf(Key key) => key switch
    {
        >= Key.A and <= Key.Z => 0x41 + (key - Key.A),
        >= Key.D0 and <= Key.D9 => 0x30 + (key - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => 0x60 + (key - Key.NumPad0),
        >= Key.F1 and <= Key.F24 => 0x70 + (key - Key.F1),
        Key.Back => 0x08, Key.Tab => 0x09, Key.Enter => 0x0D, Key.Escape => 0x1B, Key.Space => 0x20,
        Key.PageUp => 0x21, Key.PageDown => 0x22, Key.End => 0x23, Key.Home => 0x24,
        Key.Left => 0x25, Key.Up => 0x26, Key.Right => 0x27, Key.Down => 0x28, Key.Insert => 0x2D, Key.Delete => 0x2E,
        Key.Multiply => 0x6A, Key.Add => 0x6B, Key.Subtract => 0x6D, Key.Decimal => 0x6E, Key.Divide => 0x6F,
        Key.OemPlus => 0xBB, Key.OemComma => 0xBC, Key.OemMinus => 0xBD, Key.OemPeriod => 0xBE,
        Key.LeftShift or Key.RightShift => 0x10, Key.LeftCtrl or Key.RightCtrl => 0x11, Key.LeftAlt or Key.RightAlt => 0x12,
        _ => 0,
    };

    public static CefEventFlags FlagsOf(KeyModifiers modifiers)
        => (modifiers.HasFlag(KeyModifiers.Shift) ? CefEventFlags.ShiftDown : 0)
           | (modifiers.HasFlag(KeyModifiers.Control) ? CefEventFlags.ControlDown : 0)
           | (modifiers.HasFlag(KeyModifiers.Alt) ? CefEventFlags.AltDown : 0)
           | (modifiers.HasFlag(KeyModifiers.Meta) ? CefEventFlags.CommandDown : 0);
}
