using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Xilium.CefGlue.Common.Shared.Helpers
{
    /// <summary>What one ~/.galtaro/proxy file yields. The login and password are the reconstructed
    /// pair whether they come from the v1 split fields or the v0 "auth" blob.</summary>
    public sealed record ProxyFileContent(string Mode, string Server, string Login, string Password)
    {
        /// <summary>True when the file came from an older writer and should be rewritten in the
        /// current format.</summary>
        public bool NeedsMigration { get; init; }
    }

    /// <summary>Codec for the ~/.galtaro/proxy persistence file. The proxy password is a reusable
    /// credential, so it goes through the secret store instead of being written as plaintext.</summary>
    public static class ProxyFile
    {
        public const string FileName = "proxy";

        public static ProxyFileContent? Read(string path, LocalSecretStore store)
        {
            if (!File.Exists(path))
                return null;

            var plain = store.ReadAllBytes(path, false, out var wasLegacy);
            return Parse(plain, wasLegacy, store.ProtectsOnWrite);
        }

        /// <summary>Decode plaintext proxy content (either format). Split out of Read so the
        /// format rules are testable without a store or a file.</summary>
        public static ProxyFileContent? Parse(byte[] plain, bool legacyEnvelope, bool protectsOnWrite)
        {
            var text = Encoding.UTF8.GetString(plain).TrimStart('\uFEFF').Trim();
            // v1 files are plain JSON; v0 files held one base64 string with the whole JSON inside.
            using var doc = JsonDocument.Parse(text.StartsWith("{", StringComparison.Ordinal)
                ? Encoding.UTF8.GetBytes(text)
                : Convert.FromBase64String(text));

            var root = doc.RootElement;
            var mode = StringProperty(root, "mode");
            var server = StringProperty(root, "server");
            var login = StringProperty(root, "login");
            var password = StringProperty(root, "password");

            // "auth" is the older writers' encrypted credential pair.
            var legacyEncryptedEnvelope = false;
            var auth = StringProperty(root, "auth");
            if (login is null && !string.IsNullOrEmpty(auth))
            {
                var parts = LegacyAuth.Decrypt(auth).Split('\0', 2);
                login = parts[0];
                password = parts.Length > 1 ? parts[1] : null;
                legacyEncryptedEnvelope = true;
            }

            // Only a store that protects on write rewrites an older file.
            return new ProxyFileContent(mode, server, login, password)
            {
                NeedsMigration = protectsOnWrite && (legacyEnvelope || legacyEncryptedEnvelope)
            };
        }

        public static void Write(string path, string mode, string server, string? login, string? password,
            LocalSecretStore store)
        {
            var payload = store.ProtectsOnWrite
                ? Serialize(mode, server, login, password)
                : SerializeLegacy(mode, server, login, password);
            store.WriteAllText(path, payload);
        }

        /// <summary>v1 content, with split "login" and "password" fields and no "auth" field.</summary>
        public static string Serialize(string mode, string server, string? login, string? password)
        {
            var node = new JsonObject { ["mode"] = mode };
            if (!string.IsNullOrEmpty(server))
                node["server"] = server;
            if (!string.IsNullOrWhiteSpace(login))
            {
                node["login"] = login;
                node["password"] = password;
            }
            return node.ToJsonString();
        }

        /// <summary>v0 content, written when the store does not protect on write. The credential
        /// pair goes only into the encrypted "auth" blob, with no "login"/"password" siblings.</summary>
        public static string SerializeLegacy(string mode, string server, string? login, string? password)
        {
            var node = new JsonObject { ["mode"] = mode };
            if (!string.IsNullOrEmpty(server))
                node["server"] = server;
            if (!string.IsNullOrWhiteSpace(login))
                node["auth"] = LegacyAuth.Encrypt(login + "\0" + password);
            return node.ToJsonString();
        }

        private static string? StringProperty(JsonElement root, string name) =>
            root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>The older writers' auth-blob cipher: AES-256-CBC with an all-zero IV and a
        /// fixed 32-byte key. Obfuscation of the local login, not protection.</summary>
        private static class LegacyAuth
        {
            private const string Key = "REPLACE_WITH_32_CHAR_LEGACY_KEY_";

            public static string Encrypt(string plainText)
            {
                using var aes = Aes.Create();
                aes.Key = Encoding.UTF8.GetBytes(Key);
                aes.IV = new byte[16];
                using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using var buffer = new MemoryStream();
                using (var stream = new CryptoStream(buffer, encryptor, CryptoStreamMode.Write))
                using (var writer = new StreamWriter(stream))
                    writer.Write(plainText);

                return Convert.ToBase64String(buffer.ToArray());
            }

            public static string Decrypt(string cipherText)
            {
                using var aes = Aes.Create();
                aes.Key = Encoding.UTF8.GetBytes(Key);
                aes.IV = new byte[16];
                using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using var buffer = new MemoryStream(Convert.FromBase64String(cipherText));
                using var stream = new CryptoStream(buffer, decryptor, CryptoStreamMode.Read);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
        }
    }
}
