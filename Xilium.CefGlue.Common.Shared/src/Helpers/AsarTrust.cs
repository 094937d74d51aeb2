using System.IO;
using System.Security.Cryptography;

namespace Xilium.CefGlue.Common.Shared.Helpers
{
    /// <summary>
    /// A judgement on one archive: its kind, why it was refused (or null), and the version its
    /// manifest names (or null).
    /// </summary>
    public sealed record AsarVerdict(AsarVerdictKind Kind, string? Reason, string? Version)
    {
        public bool Accepted => Kind != AsarVerdictKind.Invalid;

        /// <summary>The verdict as reported to the page and the server: "valid", "valid-unsigned" or "invalid:reason".</summary>
        public string Wire => Kind switch
        {
            AsarVerdictKind.Valid => "valid",
            AsarVerdictKind.ValidUnsigned => "valid-unsigned",
            _ => Reason == null ? "invalid" : "invalid:" + Reason,
        };
    }

    /// <summary>
    /// Checks an app.asar against the manifests (app.yml, app.yml.next, app.asar.yml) that
    /// name its SHA-512: an archive is accepted only when one of them lists its digest, and
    /// never when its digest is the one the never-booted marker holds (an archive that was
    /// served and never booted the web app).
    /// </summary>
    public static class AsarTrust
    {
        public static string Sha512Base64(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToBase64String(SHA512.HashData(stream));
        }

        /// <summary>The digest held by the never-booted marker, or null when there is none.</summary>
        public static string? ReadNeverBooted(string path)
        {
            try
            {
                var text = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
                return text.Length == 0 ? null : text;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static AsarVerdict Verify(string asarPath, string? manifestYml, string? neverBooted)
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(asarPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new AsarVerdict(AsarVerdictKind.Invalid, "unreadable", null);
            }
            return VerifyBytes(bytes, [manifestYml], neverBooted);
        }

        /// <param name="manifests">Manifest texts; a null entry is a missing manifest.</param>
        /// <param name="neverBooted">The never-booted marker's digest, or null.</param>
        public static AsarVerdict VerifyBytes(byte[] bytes, IReadOnlyList<string?> manifests, string? neverBooted)
        {
            var digest = Convert.ToBase64String(SHA512.HashData(bytes));
            string? version = null;
            var anyManifest = false;
            foreach (var text in manifests)
            {
                if (text == null)
                    continue;
                anyManifest = true;
                var (manifestVersion, digests) = ParseManifest(text);
                if (digests.Contains(digest))
                {
                    return neverBooted != null && neverBooted.Trim() == digest
                        ? new AsarVerdict(AsarVerdictKind.Invalid, "never-booted", manifestVersion)
                        : new AsarVerdict(AsarVerdictKind.Valid, null, manifestVersion);
                }
                version ??= manifestVersion;
            }
            return new AsarVerdict(AsarVerdictKind.Invalid, anyManifest ? "sha512-mismatch" : "no-manifest", version);
        }

        /// <summary>
        /// The top-level <c>version:</c> and every <c>sha512:</c> value of an update manifest
        /// (the file list's entries and the top-level digest alike).
        /// </summary>
        private static (string? Version, HashSet<string> Digests) ParseManifest(string yml)
        {
            string? version = null;
            var digests = new HashSet<string>(StringComparer.Ordinal);
            foreach (var line in yml.Split('\n'))
            {
                var item = line.TrimEnd('\r');
                if (item.StartsWith("version:", StringComparison.Ordinal))
                    version = Scalar(item);
                else if (item.TrimStart(' ', '-').StartsWith("sha512:", StringComparison.Ordinal))
                    digests.Add(Scalar(item));
            }
            return (version, digests);
        }

        private static string Scalar(string line)
        {
            var value = line[(line.IndexOf(':') + 1)..].Trim();
            return value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[^1] == value[0]
                ? value[1..^1]
                : value;
        }
    }
}
