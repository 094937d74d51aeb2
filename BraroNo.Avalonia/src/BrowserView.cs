/*
 * Hosts a CEF browser inside an Avalonia control, connects its handlers and renderer process
 * messages to host services, and supervises startup with several timers. Startup normally loads a
 * healthcheck page first. A redirect poll and the load-end handler then push the browser on to the
 * start URL, and a boot watchdog restarts the app if the browser stays on the healthcheck. Once a
 * title arrives the view counts as loaded, and every later start-URL navigation arms a reload
 * watchdog that restarts the app on timeout. A separate boot-signal watchdog is armed when the
 * start URL is served from an asar that expects a boot signal; it waits for the web app's
 * WebBooted message and may reject a cached data asar. Every timer is created inside a
 * Dispatcher.UIThread post, so timer fields are handled on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Xilium.CefGlue;
using Xilium.CefGlue.Avalonia;
using Xilium.CefGlue.BrowserProcess.Bridges;
using Xilium.CefGlue.Common.Events;
using Xilium.CefGlue.Common.Handlers;
using Xilium.CefGlue.Common.Asar;

namespace BraroNo.Avalonia;

public partial class BrowserView : UserControl
{
    private AvaloniaCefBrowser? _browser;
    /// <summary>
    /// Besides handling requests, this object holds per-app authorizations that the
    /// RegisterAppAuthorizations, AppFrameReady and ExecuteInFrameRequest messages feed and
    /// consult.
    /// </summary>
    private BraroNoRequestHandler? _requestHandler;
    /// <summary>
    /// Set on the first title change. Until then StartReloadWatchdog does nothing, so navigations
    /// during boot are covered only by the boot watchdog.
    /// </summary>
    private bool _hasLoadedOnce;
    /// <summary>
    /// Becomes true when a title arrives, when the main frame finishes a non-healthcheck load, or
    /// when the poll sees another address. Nothing resets it, and it stands down both the redirect
    /// poll and the boot watchdog.
    /// </summary>
    private bool _leftHealthcheck;
    private DispatcherTimer? _reloadWatchdog;
    private const int ReloadWatchdogSeconds = 30;
    private DispatcherTimer? _bootWatchdog;
    private const int BootWatchdogSeconds = 120;
    private DispatcherTimer? _healthcheckRedirectPoll;
    private const int HealthcheckRedirectPollSeconds = 3;
    private int _healthcheckRedirectAttempts;
    /// <summary>
    /// With the defaults, the poll fires every 3 s for at most 40 attempts, which is 120 s, the
    /// same span as the 120 s boot watchdog.
    /// </summary>
    private const int MaxHealthcheckRedirectAttempts = 40;

    private DispatcherTimer? _bootSignalWatchdog;
    /// <summary>
    /// Identity of the asar the boot-signal watchdog is watching. It is null when the last served
    /// asar did not expect a signal.
    /// </summary>
    private string? _bootSignalIdentity;
    private string _bootSignalSource = "none";
    private string? _bootSignalVersion;
    /// <summary>
    /// Serve time of the watched asar. A WebBooted timestamp at or after this value counts as a
    /// boot on that asar.
    /// </summary>
    private long _bootSignalSince;
    private const int BootSignalWatchdogSeconds = 120;
    // Last reported source and identity of an unverified installer's asar,
    // so each is reported once.
    private string? _reportedBundledIdentity;
    /// <summary>
    /// Pending reload after a proxy connection error. A new error replaces it.
    /// </summary>
    private DispatcherTimer? _loadRetryTimer;

    public BrowserView()
    {
        // Creates browserPanel from the markup, which the constructor fills at its end.
        InitializeComponent();

        _browser = new AvaloniaCefBrowser() { RuntimeStyle = CefRuntimeStyle.Alloy };
        // All four components are zero, so the browser background is fully transparent.
        _browser.Settings.BackgroundColor = new CefColor(0, 0, 0, 0);

        // With --dbg, DevTools open one second after the browser initializes. The delay runs on a
        // thread-pool task, and the call is posted back to the UI thread.
        if (BraroNoCefConfig.ArgsFlags.Contains("--dbg"))
        {
            _browser.BrowserInitialized += () =>
            {
                Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    Dispatcher.UIThread.Post(() => _browser?.ShowDeveloperTools());
                });
            };
        }

        _browser.TitleChanged += OnBrowserTitleChanged;
        _browser.LoadError += OnBrowserLoadError;
        _browser.LoadEnd += OnBrowserLoadEnd;
        _browser.LoadStart += OnBrowserLoadStart;
        _browser.LifeSpanHandler = new NoPopupLifeSpanHandler();
        _browser.PermissionHandler = new BraroNoPermissionHandler();
        _browser.ContextMenuHandler = new NoContextMenuHandler();
        // The second callback navigates to the start URL, which also arms the reload watchdog once
        // a page has loaded.
        _browser.KeyboardHandler = new DevToolsKeyboardHandler(() => _browser?.ShowDeveloperTools(), () => NavigateToStartUrl());

        // This flag is matched ignoring case, unlike the plain Contains checks used for --dbg and
        // --skip-healthcheck.
        var allowUnsignedBundledAsar = BraroNoCefConfig.ArgsFlags.Exists(f => f.Equals("--allow-unsigned-asar", StringComparison.OrdinalIgnoreCase));
        if (allowUnsignedBundledAsar)
        {
            var msg = $"WARNING --allow-unsigned-asar: the installer's app.asar is served even when its signature does not verify";
            Log(msg);
            Proxy.Log(msg);
            Telemetry.TrackEvent("AllowUnsignedAsarSwitch");
        }

        // The restart callback carries the reason RenderProcessCrashed. The credential getters
        // read Proxy on each call, so later proxy changes are seen.
        _requestHandler = new BraroNoRequestHandler(
            BraroNoCefConfig.AppDataPath,
            BraroNoCefConfig.StartUrl,
            PathFormatter.Instance,
            () => BraroNoCefConfig.AppShutdown?.Restart("RenderProcessCrashed"),
            (callback, host, port, realm) =>
            {
                // The prompt is owned by the main window under a classic desktop lifetime;
                // otherwise the owner passed is null.
                var lifetime = global::Avalonia.Application.Current?.ApplicationLifetime
                    as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
                ProxyPromptWindow.Show(lifetime?.MainWindow, BraroNoCefConfig.AppShutdown, callback, $"Proxy Authentication {host}:{port} {realm}");
            },
            () => Proxy.CurrentLogin,
            () => Proxy.CurrentPassword,
            Proxy.DetectProxyFail,
            allowUnsignedBundledAsar);
        _browser.RequestHandler = _requestHandler;

        // Answers from the renderer come back through the SerialChooserResponse message registered
        // below.
        BraroNoSerialChooserIpc.Register(_browser);

        _browser.RegisterProcessMessageHandler("RegisterAppAuthorizations", (browser, frame, sourceProcess, message) =>
        {
            // Argument 1 is comma-separated and empty entries are dropped, so "a,,b" gives two
            // authorizations. If argument 1 is null, the list is empty. The connector URL at
            // argument 2 is optional.
            var appId = message.Arguments.GetString(0)!;
            var authorizations = message.Arguments.GetString(1)?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
            var connectorUrl = message.Arguments.Count > 2 ? message.Arguments.GetString(2) : null;
            _requestHandler.RegisterAppAuthorizations(appId, authorizations, connectorUrl);
        });

        BraroNoCorsBypassIpc.Register(_requestHandler);

        _browser.RegisterProcessMessageHandler("AppFrameReady", (browser, frame, sourceProcess, message) =>
        {
            // If no argument is sent, the handler receives an empty string.
            var args = message.Arguments.Count > 0 ? message.Arguments.GetString(0) : "";
            _requestHandler.OnAppFrameReady(frame, args);
        });

        // Renderer → host bridge that runs a JSON-returning script inside a
        // same-app frame by name. Same-app + registered command gated.
        _browser.RegisterProcessMessageHandler("ExecuteInFrameRequest", (browser, frame, sourceProcess, message) =>
        {
            // The call id is echoed unchanged in the ExecuteInFrameResult reply, next to the
            // success flag, the result JSON and the error text.
            int callId = message.Arguments.GetInt(0);
            var frameName = message.Arguments.GetString(1) ?? "";
            var targetFrameName = message.Arguments.GetString(2) ?? "";
            var script = message.Arguments.GetString(3) ?? "";

            // Each path through this handler calls Finish exactly once. The reply is built on the
            // CEF UI thread and sent through the main frame; if there is no main frame, it is
            // silently dropped.
            void Finish(bool success, string? resultJson, string? error)
            {
                ActionTask.PostTask(CefThreadId.UI, () =>
                {
                    using var res = CefProcessMessage.Create("ExecuteInFrameResult");
                    res.Arguments.SetInt(0, callId);
                    res.Arguments.SetBool(1, success);
                    res.Arguments.SetString(2, resultJson ?? "");
                    res.Arguments.SetString(3, error ?? "");
                    var main = browser.GetMainFrame();
                    if (main == null) return;
                    main.SendProcessMessage(CefProcessId.Renderer, res);
                }, 0);
            }

            // The host bridge sends from the main frame and names the app
            // frame it calls for.
            var callerFrame = frame is { IsMain: true }
                ? browser.GetFrameIdentifiers().Select(browser.GetFrameByIdentifier).FirstOrDefault(f => f?.Name == frameName)
                : null;
            // A request not sent from the main frame also ends here, because callerFrame is then
            // null.
            if (callerFrame == null) { Finish(false, null, "app frame not found"); return; }

            // The caller must be a direct child of the main frame, so a frame nested deeper inside
            // an app cannot act as the caller.
            var callerParent = callerFrame.Parent;
            if (callerParent == null || !callerParent.IsMain)
            {
                Finish(false, null, "invalid app frame");
                return;
            }
            // The authorization is looked up against the caller frame, not against the target.
            if (_requestHandler == null || !_requestHandler.IsAuthorized(callerFrame, "injectScriptIntoFrame"))
            {
                Finish(false, null, "not authorized: injectScriptIntoFrame");
                return;
            }
            // An empty target name fails before any frame is scanned.
            if (string.IsNullOrEmpty(targetFrameName)) { Finish(false, null, "target frame not found"); return; }

            // Scope the target to the calling app's own subtree: the app's
            // root and its descendant frames, never another app or the shell.
            CefFrame? target = null;
            // matches counts same-app candidates, and foundAnyWithName separates "no such name"
            // from "exists only outside the app". For example, two same-app frames named x outside
            // the caller's subtree give matches 2 and the ambiguous error, while one x under the
            // caller wins at once.
            int matches = 0;
            bool foundAnyWithName = false;
            foreach (var id in browser.GetFrameIdentifiers())
            {
                var candidate = browser.GetFrameByIdentifier(id);
                if (candidate == null || candidate.Name != targetFrameName) continue;
                foundAnyWithName = true;
                if (!_requestHandler.IsNestedInSameApp(candidate, callerFrame)) continue;
                // A match below the calling frame settles it outright;
                // otherwise several matches in the app are ambiguous.
                if (IsDescendantOf(candidate, callerFrame))
                {
                    target = candidate;
                    matches = 1;
                    break;
                }
                target = candidate;
                matches++;
            }
            // If the loop found no target, matches is zero and the error depends on whether the
            // name existed anywhere in the browser.
            if (target == null)
            {
                Finish(false, null, foundAnyWithName ? "target frame not in app subtree" : "target frame not found");
                return;
            }
            if (matches > 1) { Finish(false, null, "ambiguous target frame name"); return; }

            // The script body becomes a function whose return value is JSON-stringified. A script
            // returning nothing makes JSON.stringify yield undefined, which ?? turns into the
            // string "null"; "return 1+1" yields "2".
            var wrapped = $"return JSON.stringify((function(){{\n{script}\n}})()) ?? \"null\";";
            try
            {
                // Runs in the target frame. The try/catch guards against
                // browser teardown, and the continuation posts the result
                // back on the CEF UI thread via ActionTask.
                _browser!.EvaluateJavaScript<string>(wrapped, target, target.Url, 1, TimeSpan.FromSeconds(30))
                    .ContinueWith(t =>
                    {
                        // A null result is also reported as cancelled, so a success reply always
                        // carries a non-null string.
                        if (t.IsFaulted) Finish(false, null, t.Exception?.GetBaseException().Message ?? "evaluation failed");
                        else if (t.IsCanceled || t.Result == null) Finish(false, null, "evaluation cancelled");
                        else Finish(true, t.Result, null);
                    });
            }
            catch (Exception ex)
            {
                Finish(false, null, ex.Message);
            }
        });

        _browser.RegisterProcessMessageHandler("SerialChooserResponse", (browser, frame, sourceProcess, message) =>
        {
            // Messages with fewer than two arguments are ignored without a reply.
            if (message.Arguments.Count < 2)
                return;

            var id = message.Arguments.GetString(0);
            var selectedPath = message.Arguments.GetString(1);
            // The callback id travels as a string. Ids that do not parse as ulong are dropped, and
            // BraroNoSerialChooserIpc.Complete is not called.
            if (ulong.TryParse(id, out var callbackId))
                BraroNoSerialChooserIpc.Complete(callbackId, selectedPath);
        });

        _browser.RegisterProcessMessageHandler("ShowProxy", (browser, frame, sourceProcess, message) =>
        {
            var lifetime = global::Avalonia.Application.Current?.ApplicationLifetime
                as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
            ProxyPromptWindow.Show(lifetime?.MainWindow, BraroNoCefConfig.AppShutdown, null, "Proxy Settings");
        });

        // Unsubscribed in Dispose.
        AsarStatus.StartUrlServed += OnStartUrlServed;

        // The web app signalled that it booted: a pending boot-signal
        // watchdog stands down on the UI thread.
        _browser.RegisterProcessMessageHandler("WebBooted", (browser, frame, sourceProcess, message) =>
        {
            // The boot is recorded before the check is posted, so CheckBootSignal sees the new
            // WebBooted timestamp.
            BootState.MarkWebBooted();
            CacheHealth.NoteWebBooted();
            Dispatcher.UIThread.Post(CheckBootSignal);
        });

        _browser.RegisterProcessMessageHandler("Exit", (browser, frame, sourceProcess, message) =>
        {
            // Argument 0 is an optional free-text reason.
            var reason = message.Arguments.Count > 0 ? message.Arguments.GetString(0) : null;
            BraroNoCefConfig.AppShutdown?.Shutdown("JsRequestedExit", reason);
        });

        _browser.RegisterProcessMessageHandler("ReStart", (browser, frame, sourceProcess, message) =>
        {
            var reason = message.Arguments.Count > 0 ? message.Arguments.GetString(0) : null;
            BraroNoCefConfig.AppShutdown?.Restart("JsRequestedRestart", reason);
        });

        _browser.RegisterProcessMessageHandler("NotifyShutdown", (browser, frame, sourceProcess, message) =>
        {
            // Argument 1 carries an optional detail.
            var reason = message.Arguments.Count > 0 ? message.Arguments.GetString(0) : "JsRequestedHardReload";
            var detail = message.Arguments.Count > 1 ? message.Arguments.GetString(1) : null;
            // This also covers an argument 0 that is present but null.
            reason ??= "JsRequestedHardReload";
            BootInfo.RecordShutdown(reason, detail);
        });

        _browser.RegisterProcessMessageHandler("RegisterProcessOnExit", (browser, frame, sourceProcess, message) =>
        {
            // Arguments are read by position: process id, title, action.
            var pid = message.Arguments.GetValue(0).GetString();
            var title = message.Arguments.GetValue(1).GetString();
            var action = message.Arguments.GetValue(2).GetString();
            BraroNoCefConfig.AppShutdown?.RegisterExitProcess(pid, title, action);
        });

        _browser.RegisterProcessMessageHandler("UnregisterProcessOnExit", (browser, frame, sourceProcess, message) =>
        {
            var pid = message.Arguments.GetValue(0).GetString();
            BraroNoCefConfig.AppShutdown?.UnregisterExitProcess(pid);
        });

        _browser.RegisterProcessMessageHandler("SetWebRTCUDPPortRange", (browser, frame, sourceProcess, message) =>
        {
            try
            {
                var context = browser.GetHost().GetRequestContext();
                if (context != null)
                {
                    // A missing range is stored as an empty string. If the preference is refused,
                    // the error is logged and nothing else changes.
                    var range = message.Arguments.GetValue(0)?.GetString();
                    var pref = CefValue.Create();
                    pref.SetString(range ?? "");
                    if (!context.SetPreference("webrtc.udp_port_range", pref, out var error))
                        Log($"SetWebRTCUDPPortRange: {error}");
                }
            }
            catch (Exception ex)
            {
                Log($"SetWebRTCUDPPortRange failed: {ex.Message}");
            }
        });

        // Mutes or unmutes the browser's audio output.
        _browser.RegisterProcessMessageHandler("SetSpeakersMuted", (browser, frame, sourceProcess, message) =>
        {
            try
            {
                // Argument 0 is true to mute and false to unmute. A later main-frame load start
                // unmutes again.
                browser.GetHost().SetAudioMuted(message.Arguments.GetBool(0));
            }
            catch (Exception ex)
            {
                Log($"SetSpeakersMuted failed: {ex.Message}");
            }
        });

        // Sets the room-microphone zeroed preference on the request context.
        _browser.RegisterProcessMessageHandler("SetRoomMicrophoneZeroed", (browser, frame, sourceProcess, message) =>
        {
            try
            {
                var context = browser.GetHost().GetRequestContext();
                if (context != null)
                {
                    var value = CefValue.Create();
                    value.SetBool(message.Arguments.GetBool(0));
                    if (!context.SetPreference("brarono.audio_companion.room_microphone_zeroed", value, out var error))
                        Log($"SetRoomMicrophoneZeroed: {error}");
                }
            }
            catch (Exception ex)
            {
                Log($"SetRoomMicrophoneZeroed failed: {ex.Message}");
            }
        });

        // Pushes the global audio filter preference. Args: enabled (bool),
        // attenLimDb (double), postFilterBeta (double).
        _browser.RegisterProcessMessageHandler("SetGlobalAudioFilter", (browser, frame, sourceProcess, message) =>
        {
            try
            {
                var context = browser.GetHost().GetRequestContext();
                if (context != null)
                {
                    // The three arguments are packed into one dictionary preference, so all three
                    // fields are replaced together.
                    var value = CefDictionaryValue.Create();
                    value.SetBool("enabled", message.Arguments.GetBool(0));
                    value.SetDouble("attenLimDb", message.Arguments.GetDouble(1));
                    value.SetDouble("postFilterBeta", message.Arguments.GetDouble(2));
                    var pref = CefValue.Create();
                    pref.SetDictionary(value);
                    if (!context.SetPreference("brarono.audio_filter", pref, out var error))
                        Log($"SetGlobalAudioFilter: {error}");
                }
            }
            catch (Exception ex)
            {
                Log($"SetGlobalAudioFilter failed: {ex.Message}");
            }
        });

        // Proxy changes are forwarded to the renderer as ReloadProxy. Unsubscribed in Dispose.
        Proxy.OnProxyChanged += OnProxyChanged;

        // The healthcheck is also skipped when the previous shutdown was a BootHealthcheckTimeout,
        // which is the reason the boot watchdog restarts with. A launch after that restart
        // therefore goes straight to the start URL.
        var skipHealthcheck = BraroNoCefConfig.ArgsFlags.Contains("--skip-healthcheck")
            || BootInfo.PreviousShutdownReason == "BootHealthcheckTimeout";
        _browser.Address = skipHealthcheck ? BraroNoCefConfig.StartUrl : "https://svc.vendor.example/healthcheck";

        // Both healthcheck timers are armed only when the healthcheck page is the first address.
        if (!skipHealthcheck)
        {
            StartHealthcheckRedirectPoll();
            StartBootWatchdog();
        }

        // The browser becomes visible only once it is added to the panel from the markup.
        browserPanel!.Children.Add(_browser);
    }

    private void OnProxyChanged() => _browser?.SendProcessMessage("ReloadProxy");

    public event Action<string>? TitleChanged;
    public event Action? LoadFailed;

    /// <summary>
    /// A title change counts as a successful load. Apart from Dispose, this is the only place the
    /// reload watchdog is cancelled, so a navigation that never produces a title ends in a restart
    /// after 30 s.
    /// </summary>
    private void OnBrowserTitleChanged(object? sender, string title)
    {
        _hasLoadedOnce = true;
        _leftHealthcheck = true;
        BootState.MarkLoaded();
        CancelHealthcheckRedirectPoll();
        CancelBootWatchdog();
        CancelReloadWatchdog();
        TitleChanged?.Invoke(title);
    }

    private void OnBrowserLoadStart(object? sender, LoadStartEventArgs e)
    {
        // Subframe loads leave zoom, audio and permissions untouched.
        if (e.Frame is not { IsMain: true })
            return;

        // Zoom is reset in its own try block, so a zoom failure does not skip the audio reset
        // below.
        ResetPageZoom(e.Frame.Browser);

        // New navigation: audio starts unmuted and the companion audio
        // state is reset.
        try
        {
            var host = e.Frame.Browser.GetHost();
            host.SetAudioMuted(false);
            var context = host.GetRequestContext();
            // Without a request context, the permissions and companion preferences are skipped,
            // but the unmute above has already been applied.
            if (context == null)
                return;
            AllowMediaPermissionQueries(context);

            var zeroed = CefValue.Create();
            zeroed.SetBool(false);
            // Errors from SetPreference are discarded here, unlike in the message handlers.
            context.SetPreference("brarono.audio_companion.room_microphone_zeroed", zeroed, out var _);

            var origins = CefListValue.Create();
            // GetLeftPart(Authority) keeps the scheme, host and any non-default port, with no path
            // or query.
            origins.SetString(0, new Uri(BraroNoCefConfig.StartUrl).GetLeftPart(UriPartial.Authority));
            var value = CefValue.Create();
            value.SetList(origins);
            context.SetPreference("brarono.audio_companion.trusted_origins", value, out var _);
        }
        catch (Exception ex)
        {
            Log($"Resetting the companion audio state failed: {ex.Message}");
        }
    }

    // A zoom level left over from earlier browsing is reset: new loads
    // always start at 100 %.
    private void ResetPageZoom(CefBrowser browser)
    {
        try
        {
            var host = browser.GetHost();
            var level = host.GetZoomLevel();
            // Level 0 is 100 %, and each level step scales by 1.2. Level 1 logs factor 1.2, and
            // level -1 logs 0.83.
            if (level != 0)
            {
                Log($"Page zoom level {level} (factor {Math.Pow(1.2, level):0.##}) reset to 100 %");
                host.SetZoomLevel(0);
            }
        }
        catch (Exception ex)
        {
            Log($"Resetting the page zoom failed: {ex.Message}");
        }
    }

    // Camera and microphone permission queries for the start-URL origin are
    // answered "allow".
    private void AllowMediaPermissionQueries(CefRequestContext context)
    {
        try
        {
            var origin = new Uri(BraroNoCefConfig.StartUrl).GetLeftPart(UriPartial.Authority);
            // The start-URL origin is passed as both the requesting and the top-level origin.
            context.SetContentSetting(origin, origin, CefContentSettingType.MediaStreamMic, CefContentSettingValue.Allow);
            context.SetContentSetting(origin, origin, CefContentSettingType.MediaStreamCamera, CefContentSettingValue.Allow);
        }
        catch (Exception ex)
        {
            Log($"Allowing camera and microphone permission queries failed: {ex.Message}");
        }
    }

    private void OnBrowserLoadEnd(object? sender, LoadEndEventArgs e)
    {
        if (e.Frame is not { IsMain: true })
            return;

        // A finished healthcheck load triggers an immediate redirect rather than waiting for the
        // poll. The navigation is posted, so it runs after this callback returns.
        if (BraroNoCefConfig.IsHealthcheckUrl(e.Frame.Url))
        {
            if (!_leftHealthcheck)
            {
                Log("Healthcheck load completed — redirecting to start URL");
                Dispatcher.UIThread.Post(NavigateToStartUrl);
            }
            return;
        }

        // Any other main-frame load that completes counts as having left the healthcheck.
        _leftHealthcheck = true;
        CancelHealthcheckRedirectPoll();
        CancelBootWatchdog();
    }

    private void StartReloadWatchdog()
    {
        // Before the first title, navigations arm no reload watchdog.
        if (!_hasLoadedOnce)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            // Each navigation replaces a pending watchdog, so the 30 s count always starts from
            // the latest navigation.
            _reloadWatchdog?.Stop();
            Log($"Reload watchdog started ({ReloadWatchdogSeconds}s)");
            _reloadWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ReloadWatchdogSeconds) };
            _reloadWatchdog.Tick += (s, ev) =>
            {
                _reloadWatchdog?.Stop();
                _reloadWatchdog = null;
                Log("Reload watchdog triggered — page did not load after reload, restarting app");
                // Telemetry is flushed before the restart so the event is sent before the app goes
                // down.
                Telemetry.TrackEvent("ReloadWatchdogRestart", new Dictionary<string, string>
                {
                    ["currentUrl"] = _browser?.Address ?? "unknown",
                    ["startUrl"] = BraroNoCefConfig.StartUrl
                });
                Telemetry.Flush();
                BraroNoCefConfig.AppShutdown?.Restart("WatchdogTimeout",
                    "currentUrl=" + (_browser?.Address ?? "unknown"));
            };
            _reloadWatchdog.Start();
        });
    }

    private void CancelReloadWatchdog()
    {
        if (_reloadWatchdog != null)
            Dispatcher.UIThread.Post(() =>
            {
                _reloadWatchdog?.Stop();
                _reloadWatchdog = null;
            });
    }

    private void StartHealthcheckRedirectPoll()
    {
        int intervalSeconds = HealthcheckRedirectPollSeconds;
        // The override must parse as a positive integer: "5" gives 5 s, while "0" or "abc" keeps
        // the 3 s default.
        if (BraroNoCefConfig.ArgsDictionary.TryGetValue("--healthcheck-redirect-interval", out var argInterval)
            && int.TryParse(argInterval, out var parsedInterval) && parsedInterval > 0)
            intervalSeconds = parsedInterval;

        Dispatcher.UIThread.Post(() =>
        {
            CancelHealthcheckRedirectPoll();
            Log($"Healthcheck redirect poll started ({intervalSeconds}s)");
            _healthcheckRedirectPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(intervalSeconds) };
            _healthcheckRedirectPoll.Tick += (s, ev) =>
            {
                if (_leftHealthcheck)
                {
                    CancelHealthcheckRedirectPoll();
                    return;
                }

                // Ticks before the browser initializes are skipped and do not count as attempts.
                if (_browser == null || !_browser.IsBrowserInitialized)
                    return;

                // While the proxy prompt is open, the tick neither navigates nor counts an
                // attempt.
                if (ProxyPromptWindow.IsShowing)
                {
                    Log("Healthcheck redirect poll: proxy prompt open — deferring redirect");
                    return;
                }

                var address = _browser.Address;
                BootState.SetWebUrl(address);

                // An empty address is treated as still being on the healthcheck.
                if (!string.IsNullOrEmpty(address) && !BraroNoCefConfig.IsHealthcheckUrl(address))
                {
                    // Already off the healthcheck page.
                    _leftHealthcheck = true;
                    CancelHealthcheckRedirectPoll();
                    return;
                }

                // The attempt counter is never reset, so across the whole run the poll makes at
                // most 40 redirects.
                _healthcheckRedirectAttempts++;
                BootState.RecordHealthcheckRedirectAttempt();
                Log($"Healthcheck redirect poll: still on healthcheck (attempt {_healthcheckRedirectAttempts}) — navigating to start URL");
                NavigateToStartUrl();

                if (_healthcheckRedirectAttempts >= MaxHealthcheckRedirectAttempts)
                {
                    Log("Healthcheck redirect poll: max attempts reached — leaving recovery to the boot watchdog");
                    CancelHealthcheckRedirectPoll();
                }
            };
            _healthcheckRedirectPoll.Start();
        });
    }

    private void CancelHealthcheckRedirectPoll()
    {
        if (_healthcheckRedirectPoll != null)
            Dispatcher.UIThread.Post(() =>
            {
                _healthcheckRedirectPoll?.Stop();
                _healthcheckRedirectPoll = null;
            });
    }

    private void StartBootWatchdog()
    {
        int timeoutSeconds = BootWatchdogSeconds;
        // Same override rules as the poll interval: only a positive integer replaces the 120 s
        // default.
        if (BraroNoCefConfig.ArgsDictionary.TryGetValue("--boot-timeout", out var argTimeout)
            && int.TryParse(argTimeout, out var parsedTimeout) && parsedTimeout > 0)
            timeoutSeconds = parsedTimeout;

        Dispatcher.UIThread.Post(() =>
        {
            CancelBootWatchdog();
            Log($"Boot watchdog started ({timeoutSeconds}s)");
            _bootWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(timeoutSeconds) };
            _bootWatchdog.Tick += (s, ev) =>
            {
                // A tick after the healthcheck was left only cancels the watchdog.
                if (_leftHealthcheck)
                {
                    CancelBootWatchdog();
                    return;
                }
                // The timer keeps running, so the check repeats every interval until the prompt
                // closes.
                if (ProxyPromptWindow.IsShowing)
                {
                    Log("Boot watchdog: proxy prompt open — deferring restart");
                    return;
                }

                // The timer is stopped before restarting so the restart path runs only once.
                _bootWatchdog?.Stop();
                _bootWatchdog = null;
                Log("Boot watchdog triggered — stuck on healthcheck, restarting app");
                BootState.SetWebUrl(_browser?.Address);
                BootState.MarkFailed();
                Telemetry.TrackEvent("BootHealthcheckTimeout", new Dictionary<string, string>
                {
                    ["currentUrl"] = _browser?.Address ?? "unknown"
                });
                Telemetry.Flush();
                BraroNoCefConfig.AppShutdown?.Restart("BootHealthcheckTimeout",
                    "currentUrl=" + (_browser?.Address ?? "unknown"));
            };
            _bootWatchdog.Start();
        });
    }

    private void OnStartUrlServed(AsarSelection selection, long servedAt)
    {
        // Cache bookkeeping and reporting run straight away on the calling thread; only the
        // watchdog state changes are posted to the UI thread.
        CacheHealth.NoteStartUrlServed(selection.ExpectsBootSignal);
        ReportUnverifiedBundledAsar(selection);

        Dispatcher.UIThread.Post(() =>
        {
            // An asar that does not expect a boot signal clears any watch in progress.
            if (!selection.ExpectsBootSignal)
            {
                CancelBootSignalWatchdog();
                _bootSignalIdentity = null;
                return;
            }

            // A re-serve of the same asar must not restart a watchdog
            // already counting down.
            if (_bootSignalWatchdog != null && selection.Identity == _bootSignalIdentity)
                return;

            // The web app already booted on this asar: nothing to watch for.
            if (selection.Identity == _bootSignalIdentity
                && BootState.WebBootedTimestamp >= _bootSignalSince)
                return;

            CancelBootSignalWatchdog();
            _bootSignalIdentity = selection.Identity;
            _bootSignalSource = selection.Source;
            _bootSignalVersion = selection.Verdict?.Version;
            // servedAt becomes the baseline for every later boot comparison on this asar.
            _bootSignalSince = servedAt;
            _bootSignalWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(BootSignalWatchdogSeconds) };
            _bootSignalWatchdog.Tick += (s, ev) => OnBootSignalDeadline();
            _bootSignalWatchdog.Start();
        });
    }

    private void ReportUnverifiedBundledAsar(AsarSelection selection)
    {
        // Only the two unverified-installer sources are reported.
        if (selection.Source != "bundled-refused" && selection.Source != "bundled-allow-unsigned")
            return;

        var key = selection.Source + "|" + selection.Identity;
        // Exchange stores the new key and returns the previous one. A repeat of the same source
        // and identity is silent, while switching between two keys reports again on each switch.
        if (Interlocked.Exchange(ref _reportedBundledIdentity, key) == key)
            return;

        Log($"Installer's asar: source={selection.Source} verdict={selection.Verdict?.Wire} version={selection.Verdict?.Version}");
        Telemetry.TrackEvent("BundledAsarNotVerified", new Dictionary<string, string>
        {
            ["asarSource"] = selection.Source,
            ["asarVerdict"] = selection.Verdict?.Wire ?? "",
            ["asarVersion"] = selection.Verdict?.Version ?? ""
        });
    }

    private void CheckBootSignal()
    {
        // Runs after each WebBooted message. It cancels only if the boot happened at or after the
        // watched asar was served.
        if (_bootSignalWatchdog != null && BootState.WebBootedTimestamp >= _bootSignalSince)
            CancelBootSignalWatchdog();
    }

    private void OnBootSignalDeadline()
    {
        // The deadline re-checks the boot timestamp, so a boot recorded before the tick cancels
        // the watch instead of reporting.
        if (BootState.WebBootedTimestamp >= _bootSignalSince)
        {
            CancelBootSignalWatchdog();
            return;
        }
        // With the prompt open, the timer keeps running, so the deadline is retried every 120 s.
        if (ProxyPromptWindow.IsShowing)
            return;

        CancelBootSignalWatchdog();
        Log($"Boot signal watchdog: web app never booted (asar source={_bootSignalSource}, version={_bootSignalVersion})");
        Telemetry.TrackEvent("WebNeverBooted", new Dictionary<string, string>
        {
            ["asarSource"] = _bootSignalSource,
            ["asarVersion"] = _bootSignalVersion ?? "",
            ["currentUrl"] = _browser?.Address ?? "unknown"
        });
        Telemetry.Flush();

        // Only an asar from the data source is rejected and followed by a restart; other sources
        // are only reported.
        if (_bootSignalSource != "data")
            return;

        // A cached build that never booted: stop serving it, so next launch
        // goes back to the installed asar.
        AsarSelector.RejectDataAsar(BraroNoCefConfig.AppDataPath, "never-booted", _bootSignalVersion);
        BraroNoCefConfig.AppShutdown?.Restart("WebNeverBooted", "asarVersion=" + _bootSignalVersion);
    }

    /// <summary>
    /// Not posted, unlike the other cancel methods; each caller already runs on the UI thread,
    /// inside a post or a timer tick.
    /// </summary>
    private void CancelBootSignalWatchdog()
    {
        _bootSignalWatchdog?.Stop();
        _bootSignalWatchdog = null;
    }

    private void CancelBootWatchdog()
    {
        // The stop is posted, so it takes effect on a later dispatcher pass.
        if (_bootWatchdog != null)
        Dispatcher.UIThread.Post(() =>
        {
            _bootWatchdog?.Stop();
            _bootWatchdog = null;
        });
    }

    private static void Log(string message)
    {
        // Local time with millisecond precision, tagged with this class name.
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [BrowserView] {message}");
    }

    private void OnBrowserLoadError(object? sender, LoadErrorEventArgs e)
    {
        // LoadFailed fires for any main-frame error, in any proxy mode.
        if (e.Frame.IsMain)
        {
            LoadFailed?.Invoke();
        }

        // In fixed-server mode, connection-class errors from any frame, not only the main frame,
        // schedule a start-URL retry.
        if (Proxy.CurrentMode == ProxyMode.FixedServer)
        {
            var errorCode = e.ErrorCode;
            if (errorCode == CefErrorCode.ProxyConnectionFailed || errorCode == CefErrorCode.ConnectionFailed || errorCode == CefErrorCode.ConnectionRefused
                || errorCode == CefErrorCode.ConnectionTimedOut || errorCode == CefErrorCode.ProxyAuthRequested)
            {
                Proxy.Log($"Load error with proxy: {e.ErrorCode} on {e.FailedUrl}, scheduling reload");
                ScheduleReload();
            }
        }
    }

    private void ScheduleReload()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A burst of errors keeps replacing the timer, so it ends in one reload, 10 s after
            // the last error by default.
            _loadRetryTimer?.Stop();
            int interval = 10;
            if (BraroNoCefConfig.ArgsDictionary.TryGetValue("--proxy-retry-interval", out var arg)
                && int.TryParse(arg, out var parsed) && parsed > 0)
                interval = parsed;

            _loadRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(interval) };
            _loadRetryTimer.Tick += (s, ev) =>
            {
                _loadRetryTimer?.Stop();
                _loadRetryTimer = null;
                Proxy.Log("Reloading page after proxy error");
                // Navigating this way also arms the reload watchdog once a page has loaded.
                NavigateToStartUrl();
            };
            _loadRetryTimer.Start();
        });
    }

    public void ShowDevTools()
    {
        _browser?.ShowDeveloperTools();
    }

    /// <summary>
    /// Reload always goes to the start URL, not to the current page.
    /// </summary>
    public void Reload()
    {
        NavigateToStartUrl();
    }

    private void NavigateToStartUrl()
    {
        if (_browser != null)
        {
            Log("Navigating to " + BraroNoCefConfig.StartUrl);
            // Setting Address starts the navigation.
            _browser.Address = BraroNoCefConfig.StartUrl;
            StartReloadWatchdog();
        }
    }

    /// <summary>
    /// Unsubscribes from the AsarStatus and Proxy events, stops the timers and disposes the
    /// browser.
    /// </summary>
    public void Dispose()
    {
        AsarStatus.StartUrlServed -= OnStartUrlServed;
        Proxy.OnProxyChanged -= OnProxyChanged;
        CancelReloadWatchdog();
        CancelBootWatchdog();
        CancelHealthcheckRedirectPoll();
        _loadRetryTimer?.Stop();
        _browser?.Dispose();
    }

    /// <summary>
    /// Sends the dpichanged process message to the web app.
    /// </summary>
    public void NotifyDpiChanged()
    {
        // Sent to the renderer with no arguments.
        _browser?.SendProcessMessage("dpichanged");
    }

    // True when an ancestor of the target, below the main frame, is the
    // given frame.
    internal static bool IsDescendantOf(CefFrame target, CefFrame ancestor)
    {
        // The walk ends at the main frame. For example, a frame in one app tested against the root
        // frame of a sibling app reaches the main frame and returns false.
        for (var parent = target.Parent; parent != null; parent = parent.Parent)
        {
            if (parent.Identifier == ancestor.Identifier)
                return true;
            if (parent.IsMain)
                return false;
        }
        return false;
    }
}
