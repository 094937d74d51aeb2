using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xilium.CefGlue.Avalonia;
using Xilium.CefGlue.Common.Shared;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Avalonia
{
    public static class Proxy
    {
        /// <summary>
        /// Chemin d'un fichier de trace non daté, reconnu en plus de la trace du jour.
        /// </summary>
        private const string UndatedTraceFileName = "~/trace";

        private const string LogFileSearchPattern = "proxy_*_host_*.log";

        public static string CurrentLogin { get; set; } = null;
        public static string CurrentPassword { get; set; } = null;
        public static string CurrentServer { get; set; } = null;
        public static IWebProxy DefaultProxy { get; set; } = WebRequest.DefaultWebProxy;
        public static ProxyMode CurrentMode { get; set; } = ProxyMode.Default;

        /// <summary>
        /// Résultat de la lecture du fichier proxy au démarrage, et mode obtenu.
        /// </summary>
        public static string StartupProxyFile { get; private set; } = "absent";
        public static ProxyMode StartupMode { get; private set; } = ProxyMode.Default;

        private static Stream logStream = null;
        private static StreamWriter logStreamWriter = null;
        private static IPathFormatter pathFormatter = null;
        private static readonly object logLock = new object();

        public static void InitializeLog (IPathFormatter pFormatter)
        {
            pathFormatter = pFormatter;
        }

        public static bool UseProxy
        {
            get
            {
                // The proxy counts as authenticated only when a password is set; a login without a
                // password gives false.
                return CurrentPassword != null;
            }
        }

        public static event Action OnProxyChanged;
        public static bool IsInitialized { get; set; } = false;

        public static void InitializeProxy(IPathFormatter pathFormatter, AppShutdown appShutdown)
        {
            // Only the first call sets up the log and records the startup state; later calls do
            // nothing, even with another formatter.
            if (IsInitialized) return;
            IsInitialized = true;

            InitializeLog(pathFormatter);
            ApplyProxy(pathFormatter);
            // This is captured right after the first read, so it reflects the file state at
            // startup, before any later reread changes it.
            StartupProxyFile = _lastProxyFileRead;
            StartupMode = CurrentMode;
        }


        private static string DatedTraceFileName
        {
            get
            {
                // The date parts are not zero-padded: for example, 5 March gives trace_2024_3_5.
                return $"~/trace_{DateTime.Today.Year}_{DateTime.Today.Month}_{DateTime.Today.Day}";
            }
        }

        public static bool IsLogEnabled
        {
            get
            {
                if (pathFormatter == null)
                    return false;

                return File.Exists(pathFormatter.FormatPath(DatedTraceFileName))
                    || File.Exists(pathFormatter.FormatPath(UndatedTraceFileName));
            }
            set
            {
                if (pathFormatter == null)
                    return;

                try
                {
                    // On ne crée le fichier que s'il n'existe pas, pour ne pas
                    // écraser une trace en cours.
                    string datedTrace = pathFormatter.FormatPath(DatedTraceFileName);
                    if (value && !File.Exists(datedTrace))
                    {
                        // The file is created empty; only its existence turns tracing on.
                        File.Create(datedTrace).Dispose();
                    }
                    else if (!value)
                    {
                        if (File.Exists(datedTrace))
                            File.Delete(datedTrace);

                        string undatedTrace = pathFormatter.FormatPath(UndatedTraceFileName);
                        if (File.Exists(undatedTrace))
                            File.Delete(undatedTrace);
                    }
                }
                catch
                {
                    // Le drapeau de trace est du diagnostic, pas une raison de planter.
                }
            }
        }

        public static void Log(string log)
        {
            if (pathFormatter == null) return;

            // This check outside the lock avoids taking the lock when tracing is off. While a file
            // is open, writing continues even if the flag file has been deleted.
            if (logStream == null && !IsLogEnabled) return;

            // Le verrou évite d'entrelacer les lignes écrites par plusieurs threads ;
            // au-delà de 2 Mo, la trace est refermée et un nouveau fichier est ouvert.
            lock (logLock)
            {
                try
                {
                    // Position counts the bytes written since the file was opened. After 2 MiB the
                    // writer is closed, and the block below opens a new file with a new timestamp.
                    if (logStream != null && logStream.Position > ProxyLogRetention.MaxFileBytes)
                    {
                        logStreamWriter?.Dispose();
                        logStream.Dispose();
                        logStreamWriter = null;
                        logStream = null;
                    }

                    if (logStream == null)
                    {
                        if (!IsLogEnabled)
                            return;

                        var proxyDir = pathFormatter.FormatPath("~/");
                        // The old logs are pruned before the new file is created, so the new file
                        // is not among those counted for retention.
                        ProxyLogRetention.Prune(proxyDir, LogFileSearchPattern, ProxyLogRetention.MaxFiles);

                        string proxyFilename = Path.Join(proxyDir,
                            $"proxy_{DateTime.Now:s}_host_{Environment.ProcessId}.log".Replace(':', '-'));

                        logStream = new FileStream(proxyFilename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                        logStreamWriter = new StreamWriter(logStream, Encoding.UTF8) { AutoFlush = true };
                        logStreamWriter.WriteLine(ProxyLogRetention.RedactedMarker);
                    }

                    // Every line passes through the redaction, which is why the file header
                    // declares redacted=1.
                    logStreamWriter?.WriteLine($"{DateTime.Now:s}| {ProxyLogRedaction.Redact(log)}");
                    logStream?.Flush();
                }
                // Une erreur de trace ne doit pas planter l'application.
                catch { }
            }
        }

        public static bool ChromiumProxyServerFlag{ get; set; } = false;

        private static void ReadProxyFile(IPathFormatter pathFormatter)
        {
            proxyPath = Path.Combine(pathFormatter.FormatPath("~/"), "proxy");
            CurrentServer = null;
            CurrentLogin = null;
            CurrentPassword = null;
            CurrentMode = ProxyMode.Default;

            _lastProxyFileRead = "absent";
            ProxyFileContent content;
            try
            {
                content = ProxyFile.Read(proxyPath, LocalSecretStore.Default);
            }
            catch (Exception ex)
            {
                _lastProxyFileRead = "unreadable";
                Log($"ReadProxyFile - unreadable proxy file, keeping defaults: {ex.Message}");
                return;
            }

            // A null content keeps the defaults, and _lastProxyFileRead stays "absent".
            if (content == null)
            {
                return;
            }

            // A mode that is missing or unknown keeps Default; the case of the text is ignored.
            if (content.Mode != null
                && Enum.TryParse<ProxyMode>(content.Mode, ignoreCase: true, out ProxyMode parsedMode))
            {
                CurrentMode = parsedMode;
            }

            CurrentServer = content.Server;
            if (!string.IsNullOrEmpty(content.Login))
            {
                CurrentLogin = content.Login;
                CurrentPassword = content.Password;

                // The login is registered as a literal secret so that the traces that print it,
                // such as ApplyProxy, have it redacted.
                ProxyLogRedaction.SetLiteralSecret(CurrentLogin);
            }
            _lastProxyFileRead = "ok";

            // A file flagged for migration is rewritten in the current format. If the rewrite
            // fails, the values already read stay in effect.
            if (content.NeedsMigration)
            {
                try
                {
                    SaveProxyFile();
                    Log("ReadProxyFile - proxy file migrated to DPAPI");
                }
                catch (Exception ex)
                {
                    Log($"ReadProxyFile - proxy file migration failed, kept as is: {ex.Message}");
                }
            }
        }

        private static readonly string[] KnownProxySchemes =
            { "http", "https", "socks4", "socks4a", "socks5" };

        /// <summary>
        /// Extrait le schéma de transport et l'authority d'un serveur proxy configuré,
        /// en retirant les schémas répétés en tête. Seuls les schémas de transport
        /// proxy sont reconnus : toute autre valeur reste de l'authority.
        /// </summary>
        private static (string Scheme, string Authority) SplitServer(string server)
        {
            if (string.IsNullOrWhiteSpace(server))
                return ("http", null);

            string scheme = "http";
            string rest = server.Trim();
            while (true)
            {
                // Only a separator after at least one character counts; "://x" or a string with no
                // separator ends the loop with the scheme seen so far.
                int sep = rest.IndexOf("://", StringComparison.Ordinal);
                if (sep <= 0)
                    break;
                string candidate = rest.Substring(0, sep).ToLowerInvariant();
                if (Array.IndexOf(KnownProxySchemes, candidate) < 0)
                    break;
                scheme = candidate;
                rest = rest.Substring(sep + 3);
            }
            rest = rest.TrimEnd('/');
            return (scheme, rest.Length == 0 ? null : rest);
        }

        /// <summary>
        /// Authority seule du serveur configuré, sans schéma ni slash de fin ;
        /// null si la valeur est vide.
        /// </summary>
        public static string NormalizeServer(string server)
        {
            return SplitServer(server).Authority;
        }

        /// <summary>
        /// Valeur --proxy-server pour Chromium : schéma et authority du proxy fixe,
        /// ou null si le serveur est absent ou invalide.
        /// </summary>
        public static string BuildChromiumProxyServerValue(string server)
        {
            var proxyUri = BuildFixedProxyUri(server);
            if (proxyUri is not null)
                return proxyUri.Scheme + "://" + proxyUri.Authority;

            return null;
        }

        /// <summary>
        /// Répare une Uri de proxy dont l'hôte est un nom de schéma (http ou https),
        /// la vraie cible se trouvant alors dans le chemin. Rend l'Uri inchangée
        /// si rien ne peut être récupéré.
        /// </summary>
        public static Uri RecoverMalformedProxyUri(Uri proxyUri)
        {
            if (proxyUri is null || (proxyUri.Host != "http" && proxyUri.Host != "https"))
                return proxyUri;

            string target = Uri.UnescapeDataString(proxyUri.AbsolutePath).Trim('/');
            if (Uri.TryCreate("http://" + target, UriKind.Absolute, out var recovered)
                && !string.IsNullOrEmpty(recovered.Host)
                && recovered.Host != "http"
                && recovered.Host != "https")
            {
                return recovered;
            }

            return proxyUri;
        }

        /// <summary>
        /// Vrai si l'Uri désigne un proxy absolu dont le schéma est un schéma de
        /// transport proxy et dont l'hôte n'est pas lui-même un nom de schéma.
        /// </summary>
        public static bool IsUsableProxyUri(Uri proxyUri)
        {
            return proxyUri is not null
                && proxyUri.IsAbsoluteUri
                && !string.IsNullOrEmpty(proxyUri.Host)
                && Array.IndexOf(KnownProxySchemes, proxyUri.Scheme) >= 0
                && Array.IndexOf(KnownProxySchemes, proxyUri.Host.ToLowerInvariant()) < 0;
        }

        /// <summary>
        /// Construit l'Uri du proxy depuis le serveur configuré ; null si le serveur
        /// est absent ou invalide.
        /// </summary>
        public static Uri BuildFixedProxyUri(string server)
        {
            var (scheme, authority) = SplitServer(server);
            if (authority is null)
                return null;

            // An authority still holding "://" means an unknown scheme stayed in front, so the
            // server is refused rather than built into an Uri with the wrong host.
            if (authority.Contains("://", StringComparison.Ordinal)
                || !Uri.TryCreate(scheme + "://" + authority, UriKind.Absolute, out var constructed)
                || !IsUsableProxyUri(constructed))
            {
                Log($"BuildFixedProxyUri - invalid proxy server '{server}', ignoring it");
                return null;
            }

            return constructed;
        }

        /// <summary>
        /// Configure le proxy du handler pour l'URL demandée. Une erreur de résolution
        /// du proxy ne fait pas échouer la requête : on continue sans proxy.
        /// </summary>
        public static StringBuilder ApplyProxy(IPathFormatter pathFormatter, Uri url, HttpClientHandler handler)
        {
            StringBuilder sb = new StringBuilder();
            int id = Interlocked.Increment(ref counter);
            // The proxy file is read again on every request, so changes saved by another instance
            // or on disk apply without a restart. This also resets CurrentServer, CurrentLogin,
            // CurrentPassword and CurrentMode, so the credentials are taken under the same lock as the
            // reread: another request's reread cannot hand this one the reset values.
            string login, password;
            lock (proxyFileLock)
            {
                ApplyProxy(pathFormatter);
                login = CurrentLogin;
                password = CurrentPassword;
            }

            Uri resolvedProxy = null;
            try
            {
                // DefaultProxy can return null; the system proxy is then asked for the URL as a
                // fallback.
                resolvedProxy = DefaultProxy?.GetProxy(url);
                if (resolvedProxy == null)
                {
                    resolvedProxy = WebRequest.GetSystemWebProxy().GetProxy(url);
                    Log($"ApplyProxy {id} - {url}  SystemProxy {resolvedProxy}");
                    sb.AppendLine($"ApplyProxy {id} - {url}  SystemProxy {resolvedProxy}");
                }
                else
                {
                    Log($"ApplyProxy {id} - {url}  DefaultProxy {resolvedProxy}");
                    sb.AppendLine($"ApplyProxy {id} - {url}  DefaultProxy {resolvedProxy}");
                }
            }
            catch (Exception ex)
            {
                Log($"ApplyProxy {id} - {url}  proxy resolution failed, going direct: {ex.Message}");
                sb.AppendLine($"ApplyProxy {id} - {url}  proxy resolution failed, going direct: {ex.Message}");
                resolvedProxy = null;
            }

            // The malformed Uri is fixed before the usability check; done in the other order, a
            // recoverable Uri would be dropped and the request would go direct.
            var recoveredProxyUri = RecoverMalformedProxyUri(resolvedProxy);
            // RecoverMalformedProxyUri returns the same instance when nothing changed, so a
            // reference check is enough to know whether a repair took place.
            if (!ReferenceEquals(recoveredProxyUri, resolvedProxy))
            {
                Log($"ApplyProxy {id} - {url}  recovered malformed proxy {resolvedProxy} -> {recoveredProxyUri}");
                sb.AppendLine($"ApplyProxy {id} - {url}  recovered malformed proxy {resolvedProxy} -> {recoveredProxyUri}");
                resolvedProxy = recoveredProxyUri;
            }

            if (resolvedProxy != null && !IsUsableProxyUri(resolvedProxy))
            {
                Log($"ApplyProxy {id} - {url}  unusable proxy {resolvedProxy}, going direct");
                sb.AppendLine($"ApplyProxy {id} - {url}  unusable proxy {resolvedProxy}, going direct");
                resolvedProxy = null;
            }

            // When the resolved proxy has the same host as the requested URL, no proxy is set,
            // because the request is aimed at the proxy itself.
            if (resolvedProxy != null && !resolvedProxy.Host.Equals(url.Host, StringComparison.OrdinalIgnoreCase))
            {
                var proxy = new WebProxy(resolvedProxy);

                // Both the login and the password must be non-blank; otherwise the credentials of
                // the current Windows session are sent to the proxy.
                if (!string.IsNullOrWhiteSpace(login) && !string.IsNullOrWhiteSpace(password))
                {
                    proxy.Credentials = new NetworkCredential(login, password);
                    Log($"ApplyProxy {id} - {url}  use NetworkCredential {login}");
                    sb.AppendLine($"ApplyProxy {id} - {url}  use NetworkCredential {login}");
                }
                else
                {
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                    sb.AppendLine($"ApplyProxy {id} - {url}  use DefaultCredentials ");
                }

                handler.Proxy = proxy;
                handler.UseProxy = true;
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                {
                    Log($"ServerCertificateCustomValidationCallback {message} "
                        + $"{cert} {cert?.Issuer} {cert?.SubjectName} {cert?.Subject} {errors}");
                    // Only certificates with no policy error are accepted. The callback is set
                    // only on the proxied path, and the direct path keeps the handler's own
                    // validation.
                    return errors == SslPolicyErrors.None;
                };
            }
            else
            {
                handler.UseProxy = false;
                Log($"ApplyProxy {id} - {url} NoProxy {resolvedProxy} ");
                sb.AppendLine($"ApplyProxy {id} - {url} NoProxy {resolvedProxy} ");
            }
            return sb;
        }

        private static void ApplyProxy(IPathFormatter pathFormatter)
        {
            // Une erreur ici ne doit pas bloquer le démarrage : on trace et on
            // continue sans proxy.
            try
            {
                ReadProxyFile(pathFormatter);

                var webProxy = new WebProxy();
                // A fixed server is used only in FixedServer mode. Otherwise the WebProxy has no
                // address, and the credentials below are still attached.
                var fixedProxyUri = CurrentMode == ProxyMode.FixedServer
                    ? BuildFixedProxyUri(CurrentServer)
                    : null;
                if (fixedProxyUri is not null)
                    webProxy.Address = fixedProxyUri;

                if (!String.IsNullOrWhiteSpace(CurrentLogin) && !String.IsNullOrWhiteSpace(CurrentPassword))
                {
                    webProxy.Credentials = new NetworkCredential(CurrentLogin, CurrentPassword);
                }
                else
                {
                    webProxy.Credentials = CredentialCache.DefaultCredentials;
                }

                // This replaces the process-wide default used by HttpClient instances that do not
                // set their own proxy.
                HttpClient.DefaultProxy = webProxy;
            }
            catch (Exception ex)
            {
                Log($"ApplyProxy - failed to apply proxy configuration, continuing without it: {ex}");
            }
        }

        public static void SaveProxy(ProxyMode mode, string serverUrl, string login, string pwd)
        {
            CurrentMode = mode;
            // Blank input is stored as null, which is what UseProxy and the credential checks test
            // for.
            CurrentServer = string.IsNullOrWhiteSpace(serverUrl) ? null : serverUrl;
            CurrentLogin = string.IsNullOrWhiteSpace(login) ? null : login;
            CurrentPassword = string.IsNullOrWhiteSpace(pwd) ? null : pwd;
            ProxyLogRedaction.SetLiteralSecret(CurrentLogin);

            SaveProxyFile();
            OnProxyChanged?.Invoke();
        }

        private static void SaveProxyFile()
        {
            // proxyPath is set only by ReadProxyFile, so saving before the first read writes
            // nothing.
            if (proxyPath == null) return;

            ProxyFile.Write(proxyPath, CurrentMode.ToString(),
                CurrentServer, CurrentLogin, CurrentPassword, LocalSecretStore.Default);
        }


        private struct RequestEntry
        {
            public string Url;
            public int Count;
            public DateTimeOffset LastCall;
        }

        private static string proxyPath = null;
        private static int counter = 0;
        private static readonly object proxyFileLock = new object();

        /// <summary>
        /// Compte les appels répétés à une même URL à moins d'une seconde d'intervalle ;
        /// au-delà de 10, le proxy est considéré en échec. Le résultat est tracé.
        /// </summary>
        public static bool DetectProxyFail(string originUrl)
        {
            StringBuilder logBuilder = new StringBuilder();
            logBuilder.Append($"DetectProxyFail {originUrl} ");
            RequestEntry? requestEntry = null;
            lock (calledRequestCache)
            {
                if (calledRequestCache.TryGetValue(originUrl, out RequestEntry entry))
                {
                    // A call more than one second after the last one resets the count to 1. Only an
                    // unbroken run of calls, each within a second of the previous one, counts up.
                    if (DateTimeOffset.Now - entry.LastCall < TimeSpan.FromSeconds(1))
                    {
                        logBuilder.Append($"- Already called in the last second, {entry.Count + 1} ");
                        requestEntry = new RequestEntry() { Url = originUrl, Count = entry.Count + 1, LastCall = DateTimeOffset.Now };
                    }
                }

                if (requestEntry is null)
                {
                    // On a new or expired entry, this logs the old count plus one (or 1 when the URL
                    // is new), even though the stored count restarts at 1.
                    logBuilder.Append($"- new Url, {entry.Count + 1} ");
                    requestEntry = new RequestEntry() { Url = originUrl, Count = 1, LastCall = DateTimeOffset.Now };
                }


                calledRequestCache[originUrl] = requestEntry.Value;
            }
            // The eleventh rapid call is the first to report failure, and every later call in the
            // same run reports it too.
            bool hasFailed = requestEntry.Value.Count > 10;

            logBuilder.Append($"- hasFailed, {hasFailed} ");
            Log(logBuilder.ToString());
            return hasFailed;
        }


        /// <summary>
        /// Entries are never removed; concurrent calls to DetectProxyFail read and write it under
        /// a lock on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, RequestEntry> calledRequestCache = new Dictionary<string, RequestEntry> ();
        private static string _lastProxyFileRead = "absent";

    }
}
