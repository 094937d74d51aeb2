using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using BraroNo.Avalonia;
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Host;

/// <summary>
/// The proxy dialog as the program opens it (ProxyPromptWindow.Show, from ShowProxy and from a proxy
/// challenge), in a headless Avalonia session of the program's App, pressed with the mouse.
/// </summary>
[Collection("Proxy dialog")]
public class ProxyPromptTests
{
	// Its own class: the session thread calls BuildAvaloniaApp while this class is still being set up.
	public static class HeadlessApp
	{
		public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
	}

	private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
	private static readonly string AppData = Directory.CreateTempSubdirectory("brarono-proxy-").FullName;

	static ProxyPromptTests() => Proxy.InitializeProxy(new PathFormatter(AppData), null);

	/// <summary>Opens the dialog with a sign-in request waiting; the answer is (login, password), nulls for a cancel.</summary>
	private static ProxyPromptWindow Open(TaskCompletionSource<(string?, string?)> answer)
	{
		ProxyPromptWindow? opened = null;
		using var _ = Window.WindowOpenedEvent.AddClassHandler(typeof(ProxyPromptWindow), (s, e) => opened = (ProxyPromptWindow)s!);
		ProxyPromptWindow.Show(null, null, new CefAuthCallback((u, p) => answer.TrySetResult((u, p))), "Proxy Authentication");
		Dispatcher.UIThread.RunJobs();
		Assert.True(ProxyPromptWindow.IsShowing);
		return opened!;
	}

	private static void Click(Window window, Control control)
	{
		// Pointer hits are tested on the last drawn frame.
		Dispatcher.UIThread.RunJobs();
		window.UpdateLayout();
		AvaloniaHeadlessPlatform.ForceRenderTimerTick();
		var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
		window.MouseDown(at, MouseButton.Left);
		window.MouseUp(at, MouseButton.Left);
	}

	[Fact]
	public Task OkSavesTheProxyFileAfterTheBlankFixedServerError() => Session.Dispatch(() =>
	{
		var answer = new TaskCompletionSource<(string?, string?)>();
		var window = Open(answer);
		var changed = 0;
		Proxy.OnProxyChanged += () => changed++;
		window.FindControl<ComboBox>("ComboBoxModes")!.SelectedIndex = 1;
		window.FindControl<TextBox>("TextBoxLogin")!.Text = "alice";
		window.FindControl<TextBox>("TextBoxPassword")!.Text = "s3cret";

		Click(window, window.FindControl<Button>("ButtonOk")!);
		var error = window.FindControl<TextBlock>("TextBlockServerError")!;
		Assert.True(error.IsVisible);
		Assert.Equal("Fixed Server mode needs a proxy address, e.g. proxy.example.com:8080.", error.Text);
		Assert.True(ProxyPromptWindow.IsShowing);
		Assert.False(File.Exists(Path.Combine(AppData, "proxy")));

		window.FindControl<TextBox>("TextBoxServer")!.Text = "127.0.0.1:3128";
		Click(window, window.FindControl<Button>("ButtonOk")!);
		Assert.False(ProxyPromptWindow.IsShowing);
		Assert.Equal(("alice", "s3cret"), answer.Task.Result);
		Assert.Equal(1, changed);
		var saved = ProxyFile.Read(Path.Combine(AppData, "proxy"), LocalSecretStore.Default)!;
		Assert.Equal(("FixedServer", "127.0.0.1:3128", "alice", "s3cret"), (saved.Mode, saved.Server, saved.Login, saved.Password));
	}, CancellationToken.None);

	[Fact]
	public Task ClosingByTheTitleBarCancelsTheSignInAndFreesTheDialog() => Session.Dispatch(() =>
	{
		var answer = new TaskCompletionSource<(string?, string?)>();
		var window = Open(answer);
		// The title-bar X closes the window the same way, past OK and Cancel.
		window.Close();
		Assert.False(ProxyPromptWindow.IsShowing);
		Assert.Equal((null, null), answer.Task.Result);
	}, CancellationToken.None);
}
