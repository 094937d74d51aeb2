using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Xilium.CefGlue.Common.Shared.Helpers
{
    /// <summary>
    /// Credential redaction for galtaro's own diagnostic sinks.
    ///
    /// Layered on purpose, because each layer has a blind spot:
    /// <list type="bullet">
    ///   <item>The entered login is scrubbed by its literal value - the one credential that is
    ///   secret without describing itself.</item>
    ///   <item>URI userinfo, bearer/basic values, JWTs and lvk_* keys are shape-matched.</item>
    ///   <item>key=value is matched by key name, so credential fields from other producers are
    ///   caught as well.</item>
    /// </list>
    /// </summary>
    public static class ProxyLogRedaction
    {
        public const string RedactedMarker = "[redacted]";

        private static volatile Regex? _loginPattern;

        private static string NormalizeKey(string key) =>
            key.ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(".", "");

        /// <summary>The login currently supplied to the proxy client, or null/empty to clear.</summary>
        public static void SetLiteralSecret(string? login)
        {
            if (string.IsNullOrWhiteSpace(login) || login!.Length < 3)
            {
                // Too short to match literally without hitting ordinary words and debug output.
                _loginPattern = null;
                return;
            }
            _loginPattern = new Regex(
                "(?<=^|[\\s\"'=])" + Regex.Escape(login) + "(?=$|[\\s\"',;)])",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        /// <summary>Field names whose value is credential material by their own naming
        /// convention. Deliberately broad: the cost of one over-redaction is a blank field,
        /// the benefit is not mirroring a credential into a transcript. Compared with
        /// NormalizeKey, so case, underscores, hyphens and dots never separate a field from
        /// its name.</summary>
        private static readonly HashSet<string> SensitiveKeys = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "accesskey", "accesskeyid", "accesstoken", "activationcode", "activationkey",
            "apikey", "apikeysecret", "assertion", "auth", "authorization", "bearertoken",
            "clientsecret", "code", "codeverifier", "connectioncode", "credential",
            "credentials", "currentpassword", "guesttoken", "hmac", "hmackey", "idtoken",
            "licensekey", "newpassword", "oldpassword", "otp", "passwd", "password", "pin",
            "privatekey", "refreshtoken", "salt", "samlresponse", "secret", "secretaccesskey",
            "secrethash", "secretkey", "sessionkey", "signature", "signingkey", "ticket",
            "token", "turnpassword", "vitretoken"
        };

        // JWTs, lvk_* keys, and bearer/basic authorization values.
        private static readonly Regex[] CredentialPatterns =
        {
            new Regex(@"eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]*",
                RegexOptions.Compiled),
            new Regex(@"lvk_[A-Za-z0-9_\-]{8,}", RegexOptions.Compiled),
            new Regex(@"(?i)\b(bearer|basic)\s+[A-Za-z0-9._~+/=\-]{10,}", RegexOptions.Compiled),
        };
        private static readonly Regex UriUserInfoPattern = new Regex(
            @"(?<scheme>[A-Za-z][A-Za-z0-9+.\-]*://)(?<userinfo>[^/\s@]+)@",
            RegexOptions.Compiled);

        private static readonly Regex KeyValuePattern = new Regex(
            @"(?<key>[A-Za-z0-9_.\-\[\]]+)=(?<value>""[^""]*""|'[^']*'|[^&\s""']*)", RegexOptions.Compiled);

        /// <summary>Redact a single log line. Idempotent and cheap enough to run once per line at
        /// the forwarding boundary, before a line reaches UI history or an export buffer.</summary>
        public static string Redact(string line)
        {
            if (string.IsNullOrEmpty(line))
                return line ?? "";

            var result = line;

            // Literal secret first, in case a shape-match would otherwise half-match it.
            var loginPattern = _loginPattern;
            if (loginPattern != null)
                result = loginPattern.Replace(result, RedactedMarker);

            result = UriUserInfoPattern.Replace(result,
                m => m.Groups["scheme"].Value + RedactedMarker + "@");

            foreach (var pattern in CredentialPatterns)
                result = pattern.Replace(result, RedactedMarker);

            result = KeyValuePattern.Replace(result, m =>
            {
                var key = m.Groups["key"].Value;
                return SensitiveKeys.Contains(NormalizeKey(key)) ? key + "=" + RedactedMarker : m.Value;
            });

            return result;
        }
    }
}
