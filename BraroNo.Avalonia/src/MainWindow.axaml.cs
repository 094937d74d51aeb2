/*
 * Hosts a CEF browser view in an Avalonia window that starts fully transparent. On Windows it also
 * gets a dark titlebar, square corners, a fixed native position and size, a message hook and, in
 * kiosk mode, no close command. When the window opens, the browser is placed into the
 * "browserContainer" border and the window is made visible. The container is stretched to fill the
 * window once, on the first title change, a load failure or a 10-second timeout, guarded by
 * _browserExpanded. Closing disposes the browser and starts app shutdown unless a restart is
 * pending.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using Xilium.CefGlue.BrowserProcess;
using Xilium.CefGlue.Common;
using Xilium.CefGlue.Common.Shared.Helpers;
using AvaloniaWindow = Avalonia.Controls.Window;

namespace BraroNo.Avalonia;

public partial class MainWindow : AvaloniaWindow
{
	/// <summary>
	/// Created by InitializeBrowser during OnWindowOpened and null before that.
	/// </summary>
	private BrowserView? _browserView;
	private Border? _browserContainer;
	/// <summary>
	/// Set only by ExpandBrowser on the UI thread; read by the timeout task and browser callbacks
	/// to skip further expansion requests.
	/// </summary>
	private bool _browserExpanded;
	/// <summary>
	/// Native handle captured in OnWindowOpened; when it is IntPtr.Zero, all native setup is
	/// skipped.
	/// </summary>
	private nint _windowHandle;
	/// <summary>
	/// Native pixel rectangle passed to SetWindowPos while the thread is DPI-unaware, so these
	/// values are not rescaled by the monitor DPI.
	/// </summary>
	private const int INITIAL_WIDTH = 640;
	private const int INITIAL_HEIGHT = 1138;
	private const int INITIAL_X = 100;
	private const int INITIAL_Y = 100;
	/// <summary>
	/// Windows pseudo-handle for the DPI-unaware context, used only around the SetWindowPos call.
	/// </summary>
	private static readonly nint DPI_AWARENESS_CONTEXT_UNAWARE = -1;

	// DWM constants
	private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
	private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
	private const int DWMWCP_DONOTROUND = 1;

	// Windows messages for fullscreen
	private const uint WM_APP_MAINWIN_SETFULLSCREEN = 0x899A;
	private const uint WM_APP_MAINWIN_SETWINDOWED = 0x899B;

	// WM_DPICHANGED message  
	private const uint WM_DPICHANGED = 0x02E0;

	/// <summary>
	/// PreserveSig = false turns a failing HRESULT into an exception, which is why OnWindowOpened
	/// wraps these calls in a catch.
	/// </summary>
	[DllImport("dwmapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
	private static extern void DwmSetWindowAttribute(nint hwnd, int attribute, ref int pvAttribute, int cbAttribute);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

	[DllImport("user32.dll")]
	private static extern nint SetThreadDpiAwarenessContext(nint dpiContext);

	// Constants for SetWindowPos
	private const uint SWP_NOZORDER = 0x0004;
	private const uint SWP_FRAMECHANGED = 0x0020;

	// For disabling close button
	private const uint SC_CLOSE = 0xF060;
	private const uint MF_BYCOMMAND = 0x0000;

	[DllImport("user32.dll")]
	private static extern nint GetSystemMenu(nint hWnd, bool bRevert);

	[DllImport("user32.dll")]
	private static extern bool DeleteMenu(nint hMenu, uint uPosition, uint uFlags);

	public MainWindow()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Opacity 0 hides the window until OnWindowOpened posts it back to 1; the icon is best-effort.
	/// </summary>
	private void InitializeComponent()
	{
		global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

		// Initialize invisible while loading
		this.Opacity = 0;

		// Set window icon
		try
		{
			using var iconStream = global::Avalonia.Platform.AssetLoader.Open(new Uri("avares://braroNo/brarono.ico"));
			this.Icon = new WindowIcon(iconStream);
		}
		catch
		{
			// If the icon fails to load, continue without an icon
		}

		Opened += OnWindowOpened;
		KeyDown += OnKeyDown;
		Closing += OnWindowClosing;
	}

	private void InitializeBrowser()
	{
		// The Border named browserContainer comes from the loaded XAML; its initial size sets the
		// browser's size until ExpandBrowser clears it.
		_browserContainer = this.FindControl<Border>("browserContainer");

		_browserView = new BrowserView();
		// Both events funnel into ExpandBrowser, so whichever fires first reveals the page.
		_browserView.TitleChanged += OnBrowserTitleChanged;
		_browserView.LoadFailed += OnBrowserLoadFailed;

		_browserContainer.Child = _browserView;

		Log("Browser added to visual tree (1x1)");
	}

	private void OnWindowOpened(object? sender, EventArgs e)
	{
		_windowHandle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;

		if (_windowHandle != IntPtr.Zero)
		{
			// Handed to the CEF loader before InitializeBrowser below creates the BrowserView.
			CefRuntimeLoader.MainWindowHandle = _windowHandle;

			if (OperatingSystem.IsWindows())
			{
				try
				{
					// Enable dark titlebar
					var darkMode = 1;
					// Attribute 20 with value 1 asks DWM for a dark titlebar; the size argument is
					// 4 bytes.
					DwmSetWindowAttribute(_windowHandle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkMode, sizeof(int));

					// Remove rounded corners on Windows 11+
					if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
					{
						// Build 22000 is the first Windows 11 build, where DWM rounds corners by
						// default.
						var cornerPreference = DWMWCP_DONOTROUND;
						DwmSetWindowAttribute(
							_windowHandle,
							DWMWA_WINDOW_CORNER_PREFERENCE,
							ref cornerPreference,
							sizeof(int)
						);
					}
				}
				catch
				{
				}

				// Disable DPI scaling before natively resizing (prevent WM_DPICHANGED on enlarge)
				nint prevDpiCtx = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_UNAWARE);
				// The finally restores the previous DPI context even if SetWindowPos throws, so
				// later UI-thread code keeps per-monitor awareness.
				try
				{
					SetWindowPos(
						_windowHandle,
						IntPtr.Zero,
						INITIAL_X,
						INITIAL_Y,
						INITIAL_WIDTH,
						INITIAL_HEIGHT,
						SWP_NOZORDER | SWP_FRAMECHANGED
					);
				}
				finally
				{
					SetThreadDpiAwarenessContext(prevDpiCtx);
				}

				// WndProc hook
				global::Avalonia.Controls.Win32Properties.AddWndProcHookCallback(this, WndProcHook);

				// Kiosk mode: disable close button
				if (IsKioskMode())
				{
					DisableCloseButton(_windowHandle);
					Log("Kiosk mode enabled - close button disabled");
				}
			}
		}

		// The browser is created after native sizing so it starts inside the final-size window.
		InitializeBrowser();

		// Fix logo width after window position set
		var logo = this.FindControl<Image>("logoImage");
		if (logo != null)
		{
			var scale = RenderScaling;
			// Dividing by RenderScaling keeps the logo 200 physical pixels wide: at 150% scaling,
			// 200 / 1.5 ≈ 133.3 units render as 200 pixels.
			logo.Width = 200 / scale;
		}

		// Transition from loader to browser
		Dispatcher.UIThread.Post(() =>
		{
			// Posted at Render priority so the window becomes visible after pending layout work is
			// queued.
			this.Opacity = 1;
		}, DispatcherPriority.Render);

		// Fallback: expand if TitleChanged hasn't fired after 10s
		_ = Task.Run(async () =>
		{
			// Runs on the thread pool; ExpandBrowser rechecks the flag on the UI thread before
			// acting.
			await Task.Delay(10000);
			if (!_browserExpanded)
			{
				Log("Timeout reached (10s), expanding browser");
				Dispatcher.UIThread.Post(ExpandBrowser);
			}
		});
	}

	private void OnBrowserTitleChanged(string title)
	{
		Log($"TitleChanged: \"{title}\"");

		// Only skips logging and posting; ExpandBrowser holds the real once-only check.
		if (_browserExpanded)
			return;

		Log("First title change, expanding browser");
		Dispatcher.UIThread.Post(ExpandBrowser);
	}

	private void OnBrowserLoadFailed()
	{
		Log("Load failed, expanding browser");

		if (_browserExpanded)
			return;

		Dispatcher.UIThread.Post(ExpandBrowser);
	}

	/// <summary>
	/// Idempotent: the first call clears the container's size and later calls return immediately.
	/// </summary>
	private void ExpandBrowser()
	{
		if (_browserExpanded)
			return;

		_browserExpanded = true;

		Log("Expanding browser to 100%");

		if (_browserContainer != null)
		{
			// Clear explicit size and anchor to fill the entire window
			_browserContainer.Width = double.NaN;
			_browserContainer.Height = double.NaN;
			_browserContainer.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
			_browserContainer.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch;
		}
	}

	private static void Log(string message)
	{
		Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [MainWindow] {message}");
	}

	/// <summary>
	/// Kiosk mode is on when a file named "kiosk" exists in the app data folder; any error counts
	/// as off.
	/// </summary>
	private static bool IsKioskMode()
	{
		try
		{
			var kioskFile = Path.Combine(BraroNoCefConfig.AppDataPath, "kiosk");
			return File.Exists(kioskFile);
		}
		catch { return false; }
	}

	private static void DisableCloseButton(nint hWnd)
	{
		try
		{
			// bRevert false returns the window's own copy of the system menu, which can be
			// modified.
			var hMenu = GetSystemMenu(hWnd, false);
			if (hMenu != IntPtr.Zero)
			{
				// Removing SC_CLOSE from the system menu also disables the titlebar close button.
				DeleteMenu(hMenu, SC_CLOSE, MF_BYCOMMAND);
			}
		}
		catch { }
	}

	/// <summary>
	/// Called by Avalonia for each Win32 message of this window; it returns 0 for every message.
	/// </summary>
	private nint WndProcHook(nint hwnd, uint msg, nint wParam, nint lParam, ref bool handled)
	{
		switch (msg)
		{
			case WM_DPICHANGED:
				// Notify the browser of the DPI change
				_browserView?.NotifyDpiChanged();
				// Marks the message handled so Avalonia does not also apply its own DPI resize.
				handled = true;
				break;
			case WM_APP_MAINWIN_SETFULLSCREEN:
				// Set window to full screen
				Dispatcher.UIThread.Post(() =>
				{
					// Decoration changes are posted to the UI thread, so they apply after the hook
					// returns.
					WindowDecorations = WindowDecorations.None;
				});
				// Enabled with this window's handle while in full screen; disabled again on the
				// windowed message and on close.
				CefSelectPopupTopmostHook.Enable(_windowHandle);
				handled = true;
				break;
			case WM_APP_MAINWIN_SETWINDOWED:
				// Revert window to windowed
				Dispatcher.UIThread.Post(() =>
				{
					WindowDecorations = WindowDecorations.Full;
				});
				CefSelectPopupTopmostHook.Disable();
				handled = true;
				break;
		}

		// Let CEF process messages
		return IntPtr.Zero;
	}

	private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
	{
		CefSelectPopupTopmostHook.Disable();
		_browserView?.Dispose();

		// Don't cleanup here if restarting - let the main() handle it after Start returns
		// For normal shutdown, do cleanup here
		if (BraroNoCefConfig.AppShutdown?.PendingRestart != true)
		{
			BraroNoCefConfig.AppShutdown?.Shutdown("UserQuit", null);
		}
	}

	private void OnKeyDown(object? sender, KeyEventArgs e)
	{
		// F12 opens dev tools and F5 reloads; both assume the browser exists, which holds after
		// OnWindowOpened.
		if (e.Key == Key.F12)
		{
			_browserView!.ShowDevTools();
		}
		else if (e.Key == Key.F5)
		{
			_browserView!.Reload();
		}
	}
}
