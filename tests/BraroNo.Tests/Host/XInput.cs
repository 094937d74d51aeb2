/*
 * Sends fake mouse and keyboard input through the XTest extension to the display named by DISPLAY.
 * Each action opens its own connection, sends its events, flushes them with XSync, closes the
 * connection, and then waits 300 ms so the receiving program can handle them before the test goes
 * on.
 */
using System.Runtime.InteropServices;

namespace BraroNo.Tests.Host;

/// <summary>A user's mouse and keyboard on the tests' X display (the XTest extension of Xvfb).</summary>
static class XInput
{
	[DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? name);
	[DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint display);
	[DllImport("libX11.so.6")] private static extern int XSync(nint display, int discard);
	[DllImport("libX11.so.6")] private static extern nuint XStringToKeysym(string name);
	[DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(nint display, nuint keysym);
	[DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(nint display, uint keycode, int down, nuint delay);
	[DllImport("libXtst.so.6")] private static extern int XTestFakeButtonEvent(nint display, uint button, int down, nuint delay);
	[DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(nint display, int screen, int x, int y, nuint delay);

	private static void With(Action<nint> use)
	{
		var display = XOpenDisplay(null);
		Assert.NotEqual(0, display);
		try { use(display); XSync(display, 0); }
		finally { XCloseDisplay(display); }
		Thread.Sleep(300);
	}

	public static void RightClick(int x, int y) => With(d =>
	{
		// Screen -1 means the current screen; X button 3 is the right button.
		XTestFakeMotionEvent(d, -1, x, y, 0);
		XTestFakeButtonEvent(d, 3, 1, 0);
		XTestFakeButtonEvent(d, 3, 0, 0);
	});

	/// <summary>Presses a chord of keysyms, e.g. "F5" or "Control_L+equal".</summary>
	public static void Press(string chord) => With(d =>
	{
		// Each keysym name becomes a keycode on this display. Keys go down in chord order and come
		// up in reverse, so a modifier is held around the key.
		var codes = chord.Split('+').Select(k => (uint)XKeysymToKeycode(d, XStringToKeysym(k))).ToArray();
		foreach (var code in codes) XTestFakeKeyEvent(d, code, 1, 0);
		foreach (var code in codes.Reverse()) XTestFakeKeyEvent(d, code, 0, 0);
	});
}
