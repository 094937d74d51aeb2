using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Xilium.CefGlue.Common.Shared.Helpers
{
    /// <summary>
    /// Secret files of the data folder (the access token and the proxy credentials) at rest.
    /// Where the platform protects data for the current user (DPAPI), every write is protected and
    /// older plaintext files are migrated; elsewhere the files stay plaintext, as the older
    /// writers left them. A protected file that can no longer be unprotected (another user or
    /// machine) is moved aside, so the app can provision a fresh one, and reported.
    /// </summary>
    public sealed class LocalSecretStore
    {
        /// <summary>The data-folder files that hold secrets.</summary>
        private static readonly string[] ProtectedNames = ["auth", ProxyFile.FileName];

        /// <summary>Starts every protected file; no text or JSON file starts with a NUL.</summary>
        private static readonly byte[] Envelope = [0x00, (byte)'L', (byte)'S', (byte)'S', 0x01];

        private const string MovedAsideInfix = ".moved-aside-";

        public static LocalSecretStore Default { get; } = new LocalSecretStore(DpapiProtector.TryCreate());

        private readonly ISecretProtector? _protector;

        /// <param name="protector">Protects the written bytes; null writes plaintext.</param>
        public LocalSecretStore(ISecretProtector? protector)
        {
            _protector = protector;
        }

        /// <summary>Where migrations and moved-aside files are reported.</summary>
        public Action<string>? Log { get; set; }

        /// <summary>Whether writes are protected, so that older plaintext files are worth migrating.</summary>
        public bool ProtectsOnWrite => _protector != null;

        public static bool IsProtectedPath(string fullPath, string basePath)
        {
            if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(basePath))
                return false;
            var full = Path.GetFullPath(fullPath);
            var directory = Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(full) ?? "");
            return string.Equals(directory, Path.TrimEndingDirectorySeparator(Path.GetFullPath(basePath)), StringComparison.OrdinalIgnoreCase)
                && Array.Exists(ProtectedNames, n => string.Equals(n, Path.GetFileName(full), StringComparison.OrdinalIgnoreCase));
        }

        /// <param name="migrate">Rewrite a plaintext file protected, when this store protects.</param>
        /// <param name="wasLegacy">The file was plaintext, as older writers left it.</param>
        public byte[] ReadAllBytes(string path, bool migrate, out bool wasLegacy)
        {
            var raw = File.ReadAllBytes(path);
            wasLegacy = !raw.AsSpan().StartsWith(Envelope);
            if (wasLegacy)
            {
                if (migrate && ProtectsOnWrite)
                {
                    WriteAllBytes(path, raw);
                    Log?.Invoke($"LocalSecretStore - {Path.GetFileName(path)} migrated to protected storage");
                }
                return raw;
            }

            try
            {
                if (_protector == null)
                    throw new CryptographicException("no data protection on this platform");
                return _protector.Unprotect(raw[Envelope.Length..]);
            }
            catch (CryptographicException ex)
            {
                var aside = path + MovedAsideInfix + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                File.Move(path, aside, overwrite: true);
                Log?.Invoke($"LocalSecretStore - {Path.GetFileName(path)} unreadable ({ex.Message}), moved aside to {Path.GetFileName(aside)}");
                throw;
            }
        }

        public string ReadAllText(string path, bool migrate = false)
        {
            using var reader = new StreamReader(new MemoryStream(ReadAllBytes(path, migrate, out _)), Encoding.UTF8, true);
            return reader.ReadToEnd();
        }

        public void WriteAllText(string path, string contents) =>
            WriteAllBytes(path, new UTF8Encoding(false).GetBytes(contents));

        public void WriteAllBytes(string path, byte[] bytes) =>
            DurableFile.WriteAllBytes(path, _protector == null ? bytes : [.. Envelope, .. _protector.Protect(bytes)]);

        /// <summary>Protects the plaintext secret files left by older writers; the number migrated.</summary>
        public int MigrateLegacyFiles(string appData)
        {
            if (!ProtectsOnWrite)
                return 0;
            var migrated = 0;
            foreach (var name in ProtectedNames)
            {
                var path = Path.Combine(appData, name);
                if (!File.Exists(path))
                    continue;
                try
                {
                    ReadAllBytes(path, true, out var wasLegacy);
                    if (wasLegacy)
                        migrated++;
                }
                catch (CryptographicException)
                {
                    // Already moved aside and logged.
                }
            }
            return migrated;
        }

        /// <summary>Names of the secret files moved aside as unreadable.</summary>
        public static string[] ListMovedAside(string appData)
        {
            if (string.IsNullOrEmpty(appData) || !Directory.Exists(appData))
                return [];
            return ProtectedNames
                .SelectMany(n => Directory.GetFiles(appData, n + MovedAsideInfix + "*"))
                .Select(f => Path.GetFileName(f))
                .Order(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>DPAPI for the current user; null where the platform has none.</summary>
        private sealed class DpapiProtector : ISecretProtector
        {
            public static ISecretProtector? TryCreate()
            {
                try
                {
                    ProtectedData.Protect([0], null, DataProtectionScope.CurrentUser);
                    return new DpapiProtector();
                }
                catch (PlatformNotSupportedException)
                {
                    return null;
                }
            }

            public byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

            public byte[] Unprotect(byte[] blob) => ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
        }
    }
}
