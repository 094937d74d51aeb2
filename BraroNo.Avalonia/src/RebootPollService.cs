/*
 * A background thread wakes every 30 seconds, reads the bearer token from the app-data auth file
 * and, when one is present, posts a boot beacon, a media-error beacon and a proxy trace, then
 * pings the server for a reboot flag. Static fields shared by these steps carry the throttling
 * state: the last successful beacon time and web state, an hour-long backoff once the server
 * rejects the beacon endpoint, per-process trace flags, and the moment since which pings have
 * proved the host reaches the server. After each round, CheckNetworkRecovery compares that host
 * reachability with Chromium's own and may post an app restart to the UI thread. Stop only sets a
 * flag, so the loop notices it after its current sleep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Avalonia.Threading;
using BraroNo.Avalonia;
using Xilium.CefGlue.Common.Asar;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Avalonia
{
    /// <summary>
    /// Polls /vitres/me/ping every 30 s and sends a BootBeacon to /vitres/me/boot-beacon
    /// at boot and whenever the web layer state changes (plus a low-frequency heartbeat).
    /// Also reports the media codec errors collected from brarono.log in a separate beacon.
    /// </summary>
    public static class RebootPollService
    {
        /// <summary>
        /// Marked as a background thread in Start, so it does not keep the process alive at exit.
        /// </summary>
        private static Thread? _pollThread;
        /// <summary>
        /// Volatile because Stop writes it from another thread while PollLoop reads it at the top
        /// of each iteration.
        /// </summary>
        private static volatile bool _stopped;

        /// <summary>
        /// Null properties are left out of the JSON, so a boot beacon carries no media keys and a
        /// media report carries none of the boot-only fields that it leaves unset.
        /// </summary>
        private static readonly JsonSerializerOptions BeaconJsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// A beacon with reason "heartbeat" goes out once this much time has passed since the last
        /// successful beacon, even if nothing changed.
        /// </summary>
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// After an Unsupported answer, both boot beacons and media reports pause for this long,
        /// because they share _beaconUnsupportedUntil.
        /// </summary>
        private static readonly TimeSpan UnsupportedBackoff = TimeSpan.FromHours(1);
        /// <summary>
        /// A media report waits until at least this long after the last successful boot beacon.
        /// </summary>
        private static readonly TimeSpan ServerFloorInterval = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Enforced through the write time of a stamp file on disk, so the limit holds across app
        /// restarts and not only within one process.
        /// </summary>
        private static readonly TimeSpan MinUploadInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// Only the write time of this file is read; its content is written empty.
        /// </summary>
        private const string LastUploadFileName = "proxy-trace-last-upload";
        /// <summary>
        /// Counts posts actually made. After three posts that return Failed or throw, no further
        /// trace upload is tried in this process.
        /// </summary>
        private const int MaxProxyTraceAttempts = 3;
        private static bool _proxyTraceDone;
        private static int _proxyTraceAttempts;
        /// <summary>
        /// MinValue makes the first heartbeat comparison pass at once. This is updated only after a
        /// beacon is Sent.
        /// </summary>
        private static DateTimeOffset _lastBeaconAt = DateTimeOffset.MinValue;
        /// <summary>
        /// MinValue means no backoff is active.
        /// </summary>
        private static DateTimeOffset _beaconUnsupportedUntil = DateTimeOffset.MinValue;
        /// <summary>
        /// Null until the first beacon is sent, which is what gives the first beacon the reason
        /// "boot".
        /// </summary>
        private static BootState.WebLayer? _lastBeaconWebState;
        /// <summary>
        /// Set by PollPing to the first time a ping proved reach, and cleared when a ping fails or
        /// does not prove reach. CheckNetworkRecovery reads it.
        /// </summary>
        private static DateTimeOffset? _hostReachingSince;
        /// <summary>
        /// Keeps a second restart from being queued while one is pending on the UI thread. It is
        /// cleared again only when the proxy prompt blocks the restart.
        /// </summary>
        private static volatile bool _networkRecoveryRequested;

        /// <summary>
        /// Catches changes that revert before the next poll. For example, Loaded→Failed→Loaded
        /// between two polls still yields a "webStateChanged" beacon, even though the current state
        /// equals the last one sent.
        /// </summary>
        private static volatile bool _webStateChanged;

        /// <summary>appDataPath: the app-data directory; serverBaseUrl: e.g. "https://server.example".</summary>
        public static void Start(string appDataPath, string serverBaseUrl)
        {
            // Resetting the flag lets a Start after Stop run the loop again.
            _stopped = false;
            // The handler is subscribed before the thread starts, so a state change during the
            // first 30-second wait is not missed.
            BootState.Changed += OnBootStateChanged;
            _pollThread = new Thread(() => PollLoop(appDataPath, serverBaseUrl))
            {
                Name = "RebootPollService",
                IsBackground = true
            };
            _pollThread.Start();
        }

        public static void Stop()
        {
            // The loop may still finish its current round and its 30-second sleep before it exits.
            _stopped = true;
            BootState.Changed -= OnBootStateChanged;
        }

        /// <summary>
        /// Only raises the flag; the beacon itself goes out on the next poll on the loop thread.
        /// </summary>
        private static void OnBootStateChanged() => _webStateChanged = true;

        private static void PollLoop(string appDataPath, string serverBaseUrl)
        {
            // Wait a bit for the user to log in before first ping.
            Thread.Sleep(TimeSpan.FromSeconds(30));

            // Each round runs beacon, media report, trace upload, then ping, in that order.
            while (!_stopped)
            {
                // Any exception, such as a network failure in PollPing, is swallowed so the loop
                // keeps polling.
                try
                {
                    // The token is re-read every round, so a login or logout after start takes
                    // effect within one poll.
                    string? accessToken = ReadAccessToken(appDataPath);
                    // Without a token all server calls are skipped, but the recovery check below
                    // still runs.
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        // Sending the beacon first matters. If it succeeds, _lastBeaconAt becomes
                        // now, so TrySendMediaReport in the same round sees less than 60 s elapsed
                        // and returns without posting.
                        TrySendBeacon(appDataPath, serverBaseUrl, accessToken);
                        TrySendMediaReport(appDataPath, serverBaseUrl, accessToken);
                        TryUploadProxyTrace(appDataPath, serverBaseUrl, accessToken);

                        // Called last in the round; it also updates _hostReachingSince, which
                        // CheckNetworkRecovery uses just after.
                        bool reboot = PollPing(serverBaseUrl, accessToken);
                        if (reboot)
                        {
                            // The shutdown reason is recorded before the restart command so the
                            // next boot can report it.
                            BootInfo.RecordShutdown("ServerRebootCommand");
                            // Asks the OS shutdown command for an immediate restart; the break
                            // stops further polling in the meantime.
                            Process.Start("Shutdown", "-r -t 0");
                            break;
                        }
                    }
                }
                catch { }

                // Sits outside the try so it runs even after an exception or when there is no
                // token; it has its own try.
                CheckNetworkRecovery();
                Thread.Sleep(TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Returns null when the file is missing, is blank, is not JSON, or lacks the nested path,
        /// or when any read or parse step throws.
        /// </summary>
        private static string? ReadAccessToken(string appDataPath)
        {
            try
            {
                string authFilePath = Path.Combine(appDataPath, "auth");
                if (!File.Exists(authFilePath))
                    return null;

                string json = LocalSecretStore.Default.ReadAllText(authFilePath);
                if (string.IsNullOrWhiteSpace(json))
                    return null;

                using var doc = JsonDocument.Parse(json);
                // The token is expected at tokens.accessToken.accessToken in the JSON. If any of
                // the three levels is missing, the method returns null.
                if (doc.RootElement.TryGetProperty("tokens", out var tokens) &&
                    tokens.TryGetProperty("accessToken", out var at) &&
                    at.TryGetProperty("accessToken", out var token))
                {
                    // A JSON null yields null here. A non-string value throws, and the catch below
                    // turns that into null.
                    return token.GetString();
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Builds and posts a boot beacon when something the server should see has changed,
        /// or as a periodic heartbeat. Never throws.
        /// </summary>
        private static void TrySendBeacon(string appDataPath, string serverBaseUrl, string accessToken)
        {
            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // While the endpoint is in backoff, no beacon is built at all.
                if (now < _beaconUnsupportedUntil)
                    return;

                // The state is read once, so the value sent and the value stored in
                // _lastBeaconWebState are the same.
                BootState.WebLayer web = BootState.Web;
                string? reason = null;
                // Reasons are chosen in priority order: boot, then webStateChanged, then
                // heartbeat. For example, if Loaded was sent at 10:00 and the state is still
                // Loaded at 10:04, nothing is sent; at 10:05 or later the heartbeat goes out.
                if (_lastBeaconWebState == null)
                    reason = "boot";
                else if (_webStateChanged || web != _lastBeaconWebState)
                    reason = "webStateChanged";
                else if (now - _lastBeaconAt >= HeartbeatInterval)
                    reason = "heartbeat";
                if (reason == null)
                    return;

                // UptimeSeconds is clamped to zero in case the clock reads earlier than the
                // recorded boot time.
                var beacon = new BootBeacon
                {
                    BootId = BootInfo.BootId,
                    Reason = reason,
                    UptimeSeconds = (int)Math.Max(0, (now - BootInfo.BootTime.ToUniversalTime()).TotalSeconds),
                    WebState = WebStateName(web),
                    WebUrl = BootState.WebUrl,
                    NativeVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
                    PreviousShutdownReason = BootInfo.PreviousRunVerdict,
                    HealthcheckRedirectAttempts = BootState.HealthcheckRedirectAttempts,
                    AppAsarWrittenAt = LastWriteTimeOrNull(Path.Combine(appDataPath, "app.asar")),
                    LastCrashAt = LastWriteTimeOrNull(Path.Combine(appDataPath, "crash.txt")),
                    WebBootedAt = BootState.WebBootedAt,
                    AsarSource = AsarStatus.Source,
                    AsarVerdict = AsarStatus.Verdict,
                    AsarVersion = AsarStatus.Version,
                    ServerReachedAt = BootState.ServerReachedAt,
                    ProxyMode = Proxy.StartupMode.ToString(),
                    ProxyFile = Proxy.StartupProxyFile,
                    ProxyServerFlag = Proxy.ChromiumProxyServerFlag,
                    SecretFilesMovedAside = MovedAsideOrNull(appDataPath)
                };

                BeaconResult result = PostBeacon(serverBaseUrl, accessToken, beacon);
                // Only a Sent result advances the state. On Failed, nothing is recorded, so the
                // next poll retries with the same reason.
                if (result == BeaconResult.Sent)
                {
                    _lastBeaconAt = now;
                    _lastBeaconWebState = web;
                    _webStateChanged = false;
                }
                else if (result == BeaconResult.Unsupported)
                {
                    // _webStateChanged and _lastBeaconWebState stay untouched, so the pending boot
                    // or change reason is still sent once the backoff ends.
                    _beaconUnsupportedUntil = now + UnsupportedBackoff;
                }
            }
            catch { }
        }

        /// <summary>
        /// One shape serves both the boot beacon and the media report; each caller fills only its
        /// own fields.
        /// </summary>
        private sealed class BootBeacon
        {
            [JsonPropertyName("bootId")] public string BootId { get; set; } = "";
            [JsonPropertyName("reason")] public string Reason { get; set; } = "";
            [JsonPropertyName("uptimeSeconds")] public int UptimeSeconds { get; set; }
            [JsonPropertyName("webState")] public string WebState { get; set; } = "";
            [JsonPropertyName("webUrl")] public string? WebUrl { get; set; }
            [JsonPropertyName("nativeVersion")] public string? NativeVersion { get; set; }
            [JsonPropertyName("previousShutdownReason")] public string? PreviousShutdownReason { get; set; }
            [JsonPropertyName("healthcheckRedirectAttempts")] public int? HealthcheckRedirectAttempts { get; set; }
            [JsonPropertyName("appAsarWrittenAt")] public DateTimeOffset? AppAsarWrittenAt { get; set; }
            [JsonPropertyName("lastCrashAt")] public DateTimeOffset? LastCrashAt { get; set; }
            [JsonPropertyName("webBootedAt")] public DateTimeOffset? WebBootedAt { get; set; }
            [JsonPropertyName("asarSource")] public string? AsarSource { get; set; }
            [JsonPropertyName("asarVerdict")] public string? AsarVerdict { get; set; }
            [JsonPropertyName("asarVersion")] public string? AsarVersion { get; set; }
            [JsonPropertyName("serverReachedAt")] public DateTimeOffset? ServerReachedAt { get; set; }
            [JsonPropertyName("proxyMode")] public string? ProxyMode { get; set; }
            [JsonPropertyName("proxyFile")] public string? ProxyFile { get; set; }
            [JsonPropertyName("proxyServerFlag")] public bool? ProxyServerFlag { get; set; }
            [JsonPropertyName("secretFilesMovedAside")] public string[]? SecretFilesMovedAside { get; set; }
            /// <summary>
            /// Only TrySendMediaReport sets these three media fields.
            /// </summary>
            [JsonPropertyName("media")] public MediaEntry[]? Media { get; set; }
            [JsonPropertyName("mediaSuppressed")] public long? MediaSuppressed { get; set; }
            [JsonPropertyName("mediaLogOversize")] public bool? MediaLogOversize { get; set; }
        }

        /// <summary>One media error signature from brarono.log since the previous report.</summary>
        private sealed class MediaEntry
        {
            [JsonPropertyName("signature")] public string Signature { get; set; } = "";
            [JsonPropertyName("message")] public string Message { get; set; } = "";
            [JsonPropertyName("count")] public long Count { get; set; }
            /// <summary>
            /// Filled from the entry's NewSinceLastReport count.
            /// </summary>
            [JsonPropertyName("new")] public long New { get; set; }
        }

        /// <summary>
        /// Posts the media errors collected from brarono.log. Any post that does not succeed hands
        /// the entries back through Rollback, so they are offered again in a later report.
        /// </summary>
        private static void TrySendMediaReport(string appDataPath, string serverBaseUrl, string accessToken)
        {
            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Shares the boot beacon's backoff, since both post to the same endpoint.
                if (now < _beaconUnsupportedUntil)
                    return;
                // The server stores at most one beacon per minute — posting more only burns the rate limit.
                if (now - _lastBeaconAt < ServerFloorInterval)
                    return;

                string logPath = Path.Combine(appDataPath, "brarono.log");
                // Saved before Collect so a failed post can pass it back to Rollback.
                DateTimeOffset previousReportAt = MediaErrorUplink.LastReportAt;
                IReadOnlyList<MediaErrorUplink.Entry> entries =
                    MediaErrorUplink.Collect(logPath, now, out long suppressed);
                // No new entries means no post, and nothing needs rolling back.
                if (entries.Count == 0)
                    return;

                var beacon = new BootBeacon
                {
                    BootId = BootInfo.BootId,
                    Reason = "mediaCodecError",
                    UptimeSeconds = (int)Math.Max(0, (now - BootInfo.BootTime.ToUniversalTime()).TotalSeconds),
                    WebState = WebStateName(BootState.Web),
                    NativeVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
                    Media = entries.Select(e => new MediaEntry
                    {
                        Signature = e.Signature, Message = e.Message, Count = e.Count, New = e.NewSinceLastReport
                    }).ToArray(),
                    MediaSuppressed = suppressed > 0 ? suppressed : null,
                    MediaLogOversize = MediaErrorUplink.LogOversize ? true : null
                };
                // A successful media report does not update _lastBeaconAt, so it does not delay
                // the next boot beacon or heartbeat.
                switch (PostBeacon(serverBaseUrl, accessToken, beacon))
                {
                    case BeaconResult.Sent:
                        break;
                    case BeaconResult.Unsupported:
                        _beaconUnsupportedUntil = now + UnsupportedBackoff;
                        MediaErrorUplink.Rollback(entries, suppressed, previousReportAt);
                        break;
                    default:
                        // Failed and any other result roll back without starting a backoff, so the
                        // next eligible poll tries again.
                        MediaErrorUplink.Rollback(entries, suppressed, previousReportAt);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Restart recovery: when the host reaches the server while Chromium never did, the app is
        /// restarted so the network stack is initialized afresh. Skipped while the proxy prompt shows.
        /// </summary>
        private static void CheckNetworkRecovery()
        {
            try
            {
                // A restart is already pending; do not queue another.
                if (_networkRecoveryRequested)
                    return;
                // Copied once so the verdict, the log detail and the telemetry all use the same
                // value.
                DateTimeOffset? since = _hostReachingSince;
                // NetworkRecoveryVerdict decides from Chromium's server-reach time, the host-reach
                // start time, the current time and the previous shutdown reason.
                if (!NetworkRecoveryVerdict.ShouldRestart(BootState.ServerReachedAt, since,
                        DateTimeOffset.UtcNow, BootInfo.PreviousShutdownReason))
                    return;
                // Set before posting, so the next poll cannot queue a second restart while this
                // one waits on the UI thread.
                _networkRecoveryRequested = true;
                string detail = $"hostReachingSince={since?.ToString("O")}";
                // The prompt check and the restart run on the UI thread.
                Dispatcher.UIThread.Post(() =>
                {
                    if (ProxyPromptWindow.IsShowing)
                    {
                        // Clearing the flag lets the next poll evaluate recovery again once the
                        // prompt is gone.
                        _networkRecoveryRequested = false;
                        return;
                    }
                    Proxy.Log("Network recovery: the host reaches the server, Chromium never did — restarting (" +
                              detail + ")");
                    Telemetry.TrackEvent("NetworkRecoveredRestart", new Dictionary<string, string>
                    {
                        ["hostReachingSince"] = since?.ToString("O") ?? "",
                        ["currentUrl"] = BootState.WebUrl ?? ""
                    });
                    // Flushed before Restart is called, so the event is not held back by the
                    // restart.
                    Telemetry.Flush();
                    // If AppShutdown is null, nothing restarts and the flag stays set, so no
                    // further recovery is attempted in this process.
                    BraroNoCefConfig.AppShutdown?.Restart("NetworkRecovered", detail);
                });
            }
            catch { }
        }

        /// <summary>
        /// Any state other than Loaded or Failed is reported as "booting".
        /// </summary>
        private static string WebStateName(BootState.WebLayer state) => state switch
        {
            BootState.WebLayer.Loaded => "loaded",
            BootState.WebLayer.Failed => "failed",
            _ => "booting"
        };

        /// <summary>
        /// Returns the file's UTC write time with a zero offset, or null when the file is missing
        /// or cannot be read, so the beacon field is left out.
        /// </summary>
        private static DateTimeOffset? LastWriteTimeOrNull(string path)
        {
            try
            {
                return !File.Exists(path) ? null : new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
            }
            catch
            {
                return null;
            }
        }

        private sealed class ProxyTracePayload
        {
            [JsonPropertyName("writtenAt")] public DateTimeOffset WrittenAt { get; set; }
            [JsonPropertyName("fileName")] public string FileName { get; set; } = "";
            [JsonPropertyName("reason")] public string Reason { get; set; } = "";
            [JsonPropertyName("content")] public string Content { get; set; } = "";
        }

        /// <summary>
        /// Uploads at most one proxy trace per process, and only when the previous run ended in a
        /// way listed by IsWorthExplaining. Every early exit marks the work done, except posts that
        /// return Failed or throw, which are retried on later polls up to MaxProxyTraceAttempts.
        /// </summary>
        private static void TryUploadProxyTrace(string appDataPath, string serverBaseUrl, string accessToken)
        {
            // Checked outside the try, so a done or exhausted state costs nothing per poll.
            if (_proxyTraceDone || _proxyTraceAttempts >= MaxProxyTraceAttempts)
                return;
            try
            {
                string? reason = BootInfo.PreviousRunVerdict;
                if (!IsWorthExplaining(reason))
                {
                    // Nothing about how the previous run ended needs explaining.
                    _proxyTraceDone = true;
                    return;
                }
                // The rate limit is shared across processes through the stamp file, so a restart
                // loop still sends at most one trace per hour.
                if (UploadedRecently(appDataPath))
                {
                    _proxyTraceDone = true;
                    return;
                }

                FileInfo? trace = ShippableProxyTrace(appDataPath);
                if (trace == null)
                {
                    // Nothing to send.
                    _proxyTraceDone = true;
                    return;
                }
                string content;
                // An unreadable file marks the work done rather than being retried.
                try
                {
                    content = File.ReadAllText(trace.FullName);
                }
                catch
                {
                    _proxyTraceDone = true;
                    return;
                }
                if (string.IsNullOrWhiteSpace(content))
                {
                    _proxyTraceDone = true;
                    return;
                }

                // Counted before posting, so a post that throws still uses up one of the three
                // attempts.
                _proxyTraceAttempts++;
                var payload = new ProxyTracePayload
                {
                    FileName = trace.Name,
                    WrittenAt = new DateTimeOffset(trace.LastWriteTimeUtc, TimeSpan.Zero),
                    Reason = reason ?? "abnormalShutdown",
                    Content = content
                };
                BeaconResult result = PostProxyTrace(serverBaseUrl, accessToken, payload);
                if (result == BeaconResult.Sent)
                {
                    _proxyTraceDone = true;
                    // The stamp is written before the trace is deleted. If deletion fails, the
                    // stamp still stops the same file being resent within the hour.
                    RecordUpload(appDataPath);
                    try
                    {
                        trace.Delete();
                    }
                    catch { }
                }
                else if (result == BeaconResult.Unsupported)
                {
                    // The server lacks the endpoint, so no more attempts are made in this process.
                    _proxyTraceDone = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// The ungraceful shutdown reasons worth explaining with a proxy trace.
        /// </summary>
        private static bool IsWorthExplaining(string? reason) => reason is
            "RenderProcessCrashed" or "WatchdogTimeout" or "BootHealthcheckTimeout" or
            "UnhandledException" or "ProcessKilled";

        /// <summary>True when a trace was shipped less than an hour ago — restart loops must not hammer the server.</summary>
        private static bool UploadedRecently(string appDataPath)
        {
            try
            {
                string stamp = Path.Combine(appDataPath, LastUploadFileName);
                // For example, with a stamp written at 10:00, a check at 10:40 returns true and
                // one at 11:05 returns false.
                return File.Exists(stamp) && DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp) < MinUploadInterval;
            }
            catch
            {
                return true; // fail closed: an unreadable stamp must not un-limit the uploads
            }
        }

        private static void RecordUpload(string appDataPath)
        {
            try
            {
                string stamp = Path.Combine(appDataPath, LastUploadFileName);
                // The file is written empty and its time is then set explicitly, so the stamp
                // reflects this moment even if the file already existed.
                File.WriteAllText(stamp, "");
                File.SetLastWriteTimeUtc(stamp, DateTime.UtcNow);
            }
            catch { }
        }

        /// <summary>
        /// Returns the newest log matching proxy_*_host_*.log that was written before this boot and
        /// that ProxyLogRetention reports as redacted. A newer unredacted file is skipped in favour
        /// of an older redacted one; null is returned when none qualifies or on any error.
        /// </summary>
        private static FileInfo? ShippableProxyTrace(string appDataPath)
        {
            try
            {
                var dir = new DirectoryInfo(appDataPath);
                if (!dir.Exists)
                    return null;
                // Only a file whose last write predates this boot is about the previous run.
                DateTime processStart = BootInfo.BootTime.UtcDateTime;
                // Files written after boot time belong to the current run and are excluded.
                return dir.GetFiles("proxy_*_host_*.log")
                    .Where(f => f.LastWriteTimeUtc < processStart)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault(f => ProxyLogRetention.IsRedacted(f.FullName));
            }
            catch
            {
                return null;
            }
        }

        private static BeaconResult PostProxyTrace(string serverBaseUrl, string accessToken, ProxyTracePayload payload)
        {
            var traceUri = new Uri(new Uri(serverBaseUrl), "/vitres/me/proxy-trace");

            var handler = new HttpClientHandler();
            // The proxy is chosen for this specific target URI before the client is built on the
            // handler.
            Proxy.ApplyProxy(PathFormatter.Instance, traceUri, handler);

            using var httpClient = new HttpClient(handler);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Two minutes, compared with 30 s for the beacon and ping, because the body carries a
            // whole log file.
            httpClient.Timeout = TimeSpan.FromMinutes(2);

            string json = JsonSerializer.Serialize(payload, BeaconJsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Blocks the poll thread. Network exceptions propagate to TryUploadProxyTrace's catch.
            HttpResponseMessage response = httpClient.PostAsync(traceUri, content).GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
                return BeaconResult.Sent;
            // Uses the same mapping as PostBeacon: these four statuses mean the endpoint is
            // treated as unsupported, and any other failure status may be retried.
            return response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound
                or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
                ? BeaconResult.Unsupported
                : BeaconResult.Failed;
        }

        /// <summary>
        /// The secret files that were moved aside, or null when there are none.
        /// </summary>
        private static string[]? MovedAsideOrNull(string appDataPath)
        {
            string[] moved = LocalSecretStore.ListMovedAside(appDataPath);
            // An empty list becomes null, so the key is left out of the beacon.
            return moved.Length == 0 ? null : moved;
        }

        /// <summary>
        /// Serializes the beacon without nulls and posts it with the bearer token through the
        /// configured proxy. A 2xx status gives Sent, the four listed statuses give Unsupported,
        /// and others give Failed; network exceptions propagate to the caller.
        /// </summary>
        private static BeaconResult PostBeacon(string serverBaseUrl, string accessToken, BootBeacon beacon)
        {
            var beaconUri = new Uri(new Uri(serverBaseUrl), "/vitres/me/boot-beacon");

            var handler = new HttpClientHandler();
            Proxy.ApplyProxy(PathFormatter.Instance, beaconUri, handler);

            using var httpClient = new HttpClient(handler);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            string json = JsonSerializer.Serialize(beacon, BeaconJsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            HttpResponseMessage response = httpClient.PostAsync(beaconUri, content).GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
                return BeaconResult.Sent;
            // Old server builds: no such endpoint, or they reject the unknown fields — retry later.
            return response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound
                or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
                ? BeaconResult.Unsupported
                : BeaconResult.Failed;
        }

        /// <summary>
        /// Sent updates caller state, Unsupported starts or ends retries, and Failed leaves state
        /// so the caller retries.
        /// </summary>
        private enum BeaconResult { Sent, Failed, Unsupported }

        /// <summary>
        /// Returns true only when a 2xx response body holds rebootTriggered set to true. Along the
        /// way, it updates _hostReachingSince for the recovery check.
        /// </summary>
        private static bool PollPing(string serverBaseUrl, string accessToken)
        {
            var pingUri = new Uri(new Uri(serverBaseUrl), "/vitres/me/ping");

            var handler = new HttpClientHandler();
            Proxy.ApplyProxy(PathFormatter.Instance, pingUri, handler);

            using var httpClient = new HttpClient(handler);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            HttpResponseMessage response;
            try
            {
                response = httpClient.GetAsync(pingUri).GetAwaiter().GetResult();
            }
            catch
            {
                // Nothing answered: there is no reachability to be recorded.
                _hostReachingSince = null;
                // Rethrown so PollLoop's catch ends the round quietly.
                throw;
            }
            // ??= keeps the earliest time in a run of reaching pings, so the run's length can be
            // measured. Any ping that does not prove reach restarts the run from null.
            if (NetworkRecoveryVerdict.ProvesServerReach(pingUri.ToString(), (int)response.StatusCode))
                _hostReachingSince ??= DateTimeOffset.UtcNow;
            else
                _hostReachingSince = null;
            // A non-2xx status never triggers a reboot, even though it may still have counted as
            // reaching the server above.
            if (!response.IsSuccessStatusCode)
                return false;

            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A body that is not JSON throws here, and PollLoop catches it.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("rebootTriggered", out var val))
                return val.GetBoolean();

            return false;
        }
    }
}
