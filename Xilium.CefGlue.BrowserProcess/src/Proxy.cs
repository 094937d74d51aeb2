/*
 * Decides for each outgoing request whether it goes through a proxy and with which credentials. It
 * also keeps a trace of those decisions that a marker file switches on. Initialize records the app
 * data folder and loads the saved settings into the static Current properties, Reload refreshes
 * them, and CreateHttpClientHandler reads them each time it builds a handler. A fixed server is
 * normalized and validated; otherwise the system proxy for the URL is asked. Either result then
 * passes the same repair and usability checks before it is attached.
 */
using Makaretu.Dns;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Xilium.CefGlue;
using System.IO;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace Xilium.CefGlue.BrowserProcess
{
    public static class Proxy
    {
        /// <summary>
        /// Null until Initialize runs. While it is null, the settings are never read and Log and
        /// IsLogEnabled do nothing.
        /// </summary>
        static string _appDataPath;

        public static void Initialize(string appDataPath)
        {
            _appDataPath = appDataPath;

            ReadProxyFile();
        }

        public static void Reload()
        {
            ReadProxyFile();
        }

        private static void ReadProxyFile()
        {
            if (string.IsNullOrEmpty(_appDataPath))
                return;

            string path = Path.Combine(_appDataPath, ProxyFile.FileName);

            // Resetting before the read means a missing, unreadable or partial file leaves the
            // defaults. It also means a Reload never carries over values from an earlier read.
            CurrentServer = null;
            CurrentLogin = null;
            CurrentPassword = null;
            CurrentMode = ProxyMode.Default;

            try
            {
                ProxyFileContent content = ProxyFile.Read(path, LocalSecretStore.Default);
                if (content == null)
                {
                    // nothing saved yet: keep the defaults set above
                    return;
                }

                if (content.Mode != null)
                {
                    ProxyMode mode;
                    // The mode name is parsed case-insensitively. A name matching no ProxyMode
                    // leaves the Default set above.
                    if (Enum.TryParse(content.Mode, true, out mode))
                        CurrentMode = mode;
                }

                CurrentServer = content.Server;
                // The password is taken only together with a non-empty login, so a password stored
                // without a login is ignored.
                if (!string.IsNullOrEmpty(content.Login))
                {
                    CurrentLogin = content.Login;
                    CurrentPassword = content.Password;

                    // keep the login out of the trace
                    ProxyLogRedaction.SetLiteralSecret(CurrentLogin);
                }
            }
            catch
            {
                // the proxy file is optional: any failure keeps the defaults above
            }
        }

        /// <summary>
        /// The name is built from the current year, month and day without zero padding, so it
        /// changes daily. A marker created through IsLogEnabled therefore enables tracing only on
        /// the day it was made, while the undated marker works on any day.
        /// </summary>
        static string DatedTraceFileName
        {
            get { return $"trace_{DateTime.Today.Year}_{DateTime.Today.Month}_{DateTime.Today.Day}"; }
        }

        const string UndatedTraceFileName = "trace";

        const string LogFileSearchPattern = "proxy_*_cef_*.log";

        public static bool IsLogEnabled
        {
            get
            {
                if (_appDataPath == null)
                    return false;

                var dailyfile = System.IO.Path.Combine(_appDataPath, DatedTraceFileName);
                var generalfile = System.IO.Path.Combine(_appDataPath, UndatedTraceFileName);

                return System.IO.File.Exists(dailyfile) || System.IO.File.Exists(generalfile);
            }
            set
            {
                if (_appDataPath == null)
                    return;

                try
                {
                    var dailyfile = Path.Combine(_appDataPath, DatedTraceFileName);

                    // Turning tracing on creates only the dated marker. Turning it off removes
                    // both markers, so an existing undated marker is cleared as well.
                    if (value == true)
                    {
                        if (!System.IO.File.Exists(dailyfile))
                            System.IO.File.Create(dailyfile).Dispose();
                    }
                    else
                    {
                        if (System.IO.File.Exists(dailyfile))
                            System.IO.File.Delete(dailyfile);

                        var generalfile = System.IO.Path.Combine(_appDataPath, UndatedTraceFileName);

                        if (System.IO.File.Exists(generalfile))
                            System.IO.File.Delete(generalfile);
                    }
                }
                catch
                {
                }
            }
        }

        static Stream _logStream = null;
        static StreamWriter _logStreamWriter = null;
        static readonly object _logLock = new object();

        public static void Log(string log)
        {
            if (_appDataPath == null)
                return;

            // This check runs before the lock: with no file open and no marker present, the call
            // returns without locking. Once a file is open, lines keep being written even if the
            // markers disappear, until the next rotation checks them again.
            if (_logStream == null && !IsLogEnabled)
                return;

            // serialize multi-threaded access
            lock (_logLock)
            {
                try
                {
                    // rotate once a file grows past 2 MB
                    if (_logStream != null && _logStream.Position > ProxyLogRetention.MaxFileBytes)
                    {
                        // Both objects are closed and nulled so the block below opens a new
                        // timestamped file, but only if a marker still exists.
                        _logStreamWriter?.Dispose();
                        _logStream.Dispose();
                        _logStreamWriter = null;
                        _logStream = null;
                    }

                    if (_logStream == null)
                    {
                        if (!IsLogEnabled)
                            return;

                        string logDirectory = _appDataPath;
                        ProxyLogRetention.Prune(logDirectory, LogFileSearchPattern, ProxyLogRetention.MaxFiles);

                        // The name combines a sortable local timestamp, with colons swapped for
                        // dashes because Windows file names forbid them, and the process id. This
                        // matches LogFileSearchPattern and keeps separate processes in separate
                        // files.
                        _logStream = new FileStream(
                            Path.Combine(logDirectory, $"proxy_{DateTime.Now.ToString("s").Replace(':', '-')}_cef_{Environment.ProcessId}.log"),
                            FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                        _logStreamWriter = new StreamWriter(_logStream, Encoding.UTF8) { AutoFlush = true };
                        _logStreamWriter.WriteLine(ProxyLogRetention.RedactedMarker);
                    }

                    // Each line gets a sortable local-time prefix, and its text goes through
                    // ProxyLogRedaction.Redact before it is written.
                    _logStreamWriter?.WriteLine($"{DateTime.Now:s}| {ProxyLogRedaction.Redact(log)}");
                    _logStream?.Flush();
                }
                catch
                {
                    // don't break the proxy over a logging failure
                }
            }
        }

        // Schemes that may prefix a proxy server value as "scheme://host".
        static readonly string[] KnownProxySchemes = new[] { "http", "https", "socks4", "socks4a", "socks5" };

        static (string Scheme, string Host) SplitServer(string server)
        {
            if (string.IsNullOrWhiteSpace(server))
                return ("http", null);

            string scheme = "http";
            string s = server.Trim();
            while (true)
            {
                int index = s.IndexOf("://", StringComparison.Ordinal);
                if (index <= 0)
                    break;

                string candidateScheme = s.Substring(0, index).ToLowerInvariant();
                if (Array.IndexOf(KnownProxySchemes, candidateScheme) < 0)
                    break;

                scheme = candidateScheme;
                s = s.Substring(index + 3);
            }

            s = s.TrimEnd('/');
            return (scheme, s.Length == 0 ? null : s);
        }

        // Strips any repeated known "scheme://" prefixes and trailing slashes,
        // so "http://http://host:port/" becomes "host:port".
        public static string NormalizeServer(string server)
        {
            return SplitServer(server).Host;
        }

        public static Uri BuildFixedProxyUri(string server)
        {
            var (scheme, host) = SplitServer(server);
            if (host == null)
                return null;

            // A value that still holds "://" or does not parse into a usable
            // proxy URI switches the proxy off.
            if (host.Contains("://", StringComparison.Ordinal)
                || !Uri.TryCreate(scheme + "://" + host, UriKind.Absolute, out var uri)
                || !IsUsableProxyUri(uri))
            {
                Log($"BuildFixedProxyUri - invalid proxy server '{server}', ignoring it");
                return null;
            }

            return uri;
        }

        // A proxy whose host is a known proxy scheme, or which has no host at all,
        // is treated as no proxy.
        public static bool IsUsableProxyUri(Uri proxyUri)
        {
            return proxyUri != null
                && proxyUri.IsAbsoluteUri
                && !string.IsNullOrEmpty(proxyUri.Host)
                && Array.IndexOf(KnownProxySchemes, proxyUri.Scheme) >= 0
                && Array.IndexOf(KnownProxySchemes, proxyUri.Host.ToLowerInvariant()) < 0;
        }

        public static Uri RecoverMalformedProxyUri(Uri proxyUri)
        {
            if (proxyUri == null
                || (proxyUri.Host != "http" && proxyUri.Host != "https"))
            {
                return proxyUri;
            }

            string path = Uri.UnescapeDataString(proxyUri.AbsolutePath).Trim('/');
            if (Uri.TryCreate("http://" + path, UriKind.Absolute, out var recoveredUri)
                && !string.IsNullOrEmpty(recoveredUri.Host)
                && recoveredUri.Host != "http"
                && recoveredUri.Host != "https")
            {
                return recoveredUri;
            }

            return proxyUri;
        }

        public static string CurrentLogin { get; private set; } = null;

        public static string CurrentPassword{ get; private set; } = null;

        public static string CurrentServer { get; private set; } = null;

        public static ProxyMode CurrentMode { get; private set; } = ProxyMode.Default;


        static int _createHandlerCounter = 0;
        public static HttpClientHandler CreateHttpClientHandler(Uri url)
        {
            var handler = new HttpClientHandler();

            // The counter only tags log lines, so the steps for one handler can be told apart when
            // several are built at once.
            var createHandlerCounter = Interlocked.Increment(ref _createHandlerCounter);

            Uri proxyUri = null;

            // The fixed server is used only in FixedServer mode and only if it builds into a
            // usable URI. An empty or invalid server falls back to the system proxy rather than
            // going direct.
            var fixedProxyUri = (CurrentMode == ProxyMode.FixedServer) ? BuildFixedProxyUri(CurrentServer) : null;
            if (fixedProxyUri != null)
            {
                proxyUri = fixedProxyUri;
                Log($"ApplyProxy {createHandlerCounter} - {url}  FixedServer {proxyUri}");
            }
            else
            {
                try
                {
                    // When the system settings bypass this URL, GetProxy returns the URL itself.
                    // The host comparison below then turns that into a direct connection.
                    proxyUri = WebRequest.GetSystemWebProxy().GetProxy(url);
                    Log($"ApplyProxy {createHandlerCounter} - {url}  SystemProxy {proxyUri}");
                }
                catch (Exception ex)
                {
                    Log($"ApplyProxy {createHandlerCounter} - {url}  proxy resolution failed, going direct: {ex.Message}");
                    proxyUri = null;
                }
            }

            var recoveredProxyUri = RecoverMalformedProxyUri(proxyUri);
            // Comparing references works because RecoverMalformedProxyUri returns the very same
            // instance when it changes nothing.
            if (!ReferenceEquals(recoveredProxyUri, proxyUri))
            {
                Log($"ApplyProxy {createHandlerCounter} - {url}  recovered malformed proxy {proxyUri} -> {recoveredProxyUri}");
                proxyUri = recoveredProxyUri;
            }

            if (proxyUri != null && !IsUsableProxyUri(proxyUri))
            {
                Log($"ApplyProxy {createHandlerCounter} - {url}  unusable proxy {proxyUri}, going direct");
                proxyUri = null;
            }

            // The host comparison is case-insensitive, so a request aimed at the proxy host itself
            // is sent direct.
            if (proxyUri != null && !proxyUri.Host.Equals(url.Host, StringComparison.OrdinalIgnoreCase))
            {
                var proxy = new WebProxy(proxyUri);

                // Explicit credentials need both a login and a password that are not blank.
                // Otherwise the default credentials of the current security context are offered to
                // the proxy.
                if (!string.IsNullOrWhiteSpace(CurrentLogin) && !string.IsNullOrWhiteSpace(CurrentPassword))
                {
                    proxy.Credentials = new NetworkCredential(CurrentLogin, CurrentPassword);
                    Log($"ApplyProxy {createHandlerCounter} - {url}  use NetworkCredential {CurrentLogin}");
                }
                else
                {
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                    Log($"ApplyProxy {createHandlerCounter} - {url}  use DefaultCredentials");
                }

                handler.Proxy = proxy;
                handler.UseProxy = true;
            }
            else
            {
                handler.UseProxy = false;
                Log($"ApplyProxy {createHandlerCounter} - {url} NoProxy {proxyUri}");
            }

            return handler;
        }


    }
}
