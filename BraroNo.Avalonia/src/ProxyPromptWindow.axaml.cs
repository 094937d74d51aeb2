/*
 * Shows a proxy settings and credential dialog and answers pending CEF proxy authentication
 * callbacks from it. The static Show method keeps one shared window on the UI thread, and each
 * callback it receives is added to that window's bag. OK saves the mode, server and credentials
 * through Proxy and continues every queued callback with the typed login. It also requests a
 * restart when the mode or server changed. Cancel or closing cancels them instead, and an idle
 * timer submits the form unattended.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using Xilium.CefGlue;

namespace BraroNo.Avalonia;

public partial class ProxyPromptWindow : Window
{
    /// <summary>
    /// Guards creation and clearing of _instance, so concurrent Show calls and the close paths
    /// agree on a single window.
    /// </summary>
    private static readonly object InstanceLock = new object();
    private readonly AppShutdown _appShutdown;
    private readonly ConcurrentBag<CefAuthCallback> _callbacks;
    private readonly DispatcherTimer _retryTimer;
    /// <summary>
    /// Volatile so IsShowing, which reads without the lock, sees the latest value from any thread.
    /// </summary>
    private static volatile ProxyPromptWindow _instance;

    public static bool IsShowing
    {
        get { return _instance != null; }
    }

    public ProxyPromptWindow() : this(null, null)
    {
    }

    public ProxyPromptWindow(AppShutdown appShutdown, string title = null)
    {
        InitializeComponent();
        _appShutdown = appShutdown;
        _callbacks = new ConcurrentBag<CefAuthCallback>();

        // Pre-fill with saved credentials if present
        if (Proxy.CurrentLogin != null)
        {
            TextBoxLogin.Text = Proxy.CurrentLogin;
        }

        if (Proxy.CurrentPassword != null)
        {
            TextBoxPassword.Text = Proxy.CurrentPassword;
        }

        CheckBoxLogs.IsChecked = Proxy.IsLogEnabled;

        if (Proxy.CurrentMode == ProxyMode.Default)
        {
            ComboBoxModes.SelectedIndex = 0;
        }
        else if (Proxy.CurrentMode == ProxyMode.FixedServer)
        {
            ComboBoxModes.SelectedIndex = 1;
        }

        // The server box is editable only in Fixed Server mode, which is index 1 in the mapping
        // above.
        TextBoxServer.IsEnabled = ComboBoxModes.SelectedIndex == 1;

        if (Proxy.CurrentServer != null)
        {
            TextBoxServer.Text = Proxy.CurrentServer;
        }

        if (title != null)
        {
            Title = title;
        }

        ComboBoxModes.SelectionChanged += delegate
        {
            TextBoxServer.IsEnabled = ComboBoxModes.SelectedIndex == 1;
            HideServerError();
        };

        TextBoxServer.TextChanged += delegate
        {
            HideServerError();
        };

        int retryIntervalSeconds = 60;
        string configRetryInterval;
        int parsedInterval;

        // The argument must parse as a positive integer: "30" gives 30 seconds, while "0" or "abc"
        // keep the 60-second default.
        if (BraroNoCefConfig.ArgsDictionary.TryGetValue("--proxy-retry-interval", out configRetryInterval))
        {
            if (int.TryParse(configRetryInterval, out parsedInterval) && parsedInterval > 0)
            {
                retryIntervalSeconds = parsedInterval;
            }
        }

        _retryTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(retryIntervalSeconds)
        };
        // One-shot: stops itself, then submits non-interactively, so a failed server check does
        // not keep the dialog open.
        _retryTimer.Tick += delegate
        {
            _retryTimer.Stop();
            OkResult(false);
        };
        _retryTimer.Start();

        // Any key press in a text field, or a mouse press anywhere in the dialog, stops the
        // automatic retry for good; the timer is never restarted.
        TextBoxServer.KeyDown += delegate { _retryTimer.Stop(); };
        TextBoxLogin.KeyDown += delegate { _retryTimer.Stop(); };
        TextBoxPassword.KeyDown += delegate { _retryTimer.Stop(); };
        AddHandler(PointerPressedEvent, delegate { _retryTimer.Stop(); }, RoutingStrategies.Tunnel);

        CheckBoxLogs.IsCheckedChanged += (s, e) =>
        {
            Proxy.IsLogEnabled = CheckBoxLogs.IsChecked ?? false;
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        _retryTimer.Stop();
        CancelResult();
        base.OnClosed(e);
    }

    private void ButtonOk_Click(object sender, RoutedEventArgs e)
    {
        OkResult(true);
    }

    private void ButtonCancel_Click(object sender, RoutedEventArgs e)
    {
        CancelResult();
    }

    private void HideServerError()
    {
        TextBlockServerError.IsVisible = false;
    }

    private bool ValidateServer(string server)
    {
        if (string.IsNullOrWhiteSpace(server))
        {
            TextBlockServerError.Text = "Fixed Server mode needs a proxy address, e.g. proxy.example.com:8080.";
            TextBlockServerError.IsVisible = true;
            return false;
        }

        if (Proxy.BuildFixedProxyUri(server) == null)
        {
            TextBlockServerError.Text = "Invalid proxy address. Expected host:port, e.g. proxy.example.com:8080.";
            TextBlockServerError.IsVisible = true;
            return false;
        }

        HideServerError();
        return true;
    }

    private void OkResult(bool interactive = true)
    {
        string login = TextBoxLogin.Text ?? "";
        string password = TextBoxPassword.Text ?? "";
        // The cast treats the combo index as the enum value, so the item order must match
        // ProxyMode numbering, as the constructor assumes.
        ProxyMode mode = (ProxyMode) ComboBoxModes.SelectedIndex;
        string server = TextBoxServer.Text ?? "";

        // On the unattended path (interactive false), a failed check still shows the error but the
        // save goes ahead.
        if (mode == ProxyMode.FixedServer && !ValidateServer(server) && interactive)
        {
            TextBoxServer.Focus();
            return;
        }

        // A null saved server counts as empty, so an empty box with the same mode is no change and
        // needs no restart.
        bool configChanged = server != (Proxy.CurrentServer ?? "") || !(Proxy.CurrentMode == mode);
        Proxy.SaveProxy(mode, server, login, password);

        // Continue callbacks with credentials
        while (_callbacks.TryTake(out CefAuthCallback callback))
        {
            callback.Continue(login, password);
        }

        // Switching mode/address needs a restart; same-config retry only re-authenticates
        if (configChanged)
        {
            // Null for the settings dialog opened by ShowSettingsAsync, so no restart is requested
            // there.
            _appShutdown?.Restart("ProxyChanged", "mode=" + mode);
        }

        lock (InstanceLock)
        {
            // Clears the slot only if this window owns it, so a settings window cannot clear the
            // shared prompt.
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }

        Close();
    }

    private void CancelResult()
    {
        // Cancel callbacks
        while (_callbacks.TryTake(out CefAuthCallback callback))
        {
            callback.Cancel();
        }

        lock (InstanceLock)
        {
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }

        Close();
    }

    /// <summary>
    /// Show proxy prompt with callback
    /// </summary>
    public static void Show(
        Window owner,
        AppShutdown appShutdown,
        CefAuthCallback callback,
        string title)
    {
        // Posted to the UI thread because CEF may raise authentication requests from other
        // threads.
        Dispatcher.UIThread.Post(() =>
        {
            ProxyPromptWindow window;
            lock (InstanceLock)
            {
                if (_instance == null)
                {
                    window = new ProxyPromptWindow(appShutdown, title);
                    _instance = window;
                    window.Topmost = true;
                    window.Show();
                    window.Activate();
                }
                else
                {
                    // A later request while the prompt is open joins the existing window, and all
                    // queued callbacks get the same answer.
                    window = _instance;
                }
            }

            if (callback != null)
            {
                window._callbacks.Add(callback);
            }
        });
    }

    /// <summary>
    /// Show settings dialog
    /// </summary>
    public static async Task ShowSettingsAsync(Window owner)
    {
        // This window is never stored in _instance, so IsShowing stays false and Show still opens
        // a separate prompt.
        var window = new ProxyPromptWindow(null, "Proxy Settings");
        window.Topmost = true;
        if (owner != null)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }
}
