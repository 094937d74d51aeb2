/*
 * Tests the proxy settings file and LocalSecretStore, which protects the secret files in a data
 * folder. A store built with a protector encrypts on write and can still read files in the older
 * plaintext format and migrate them. A store built with null writes plaintext. XorProtector gives
 * the tests a reversible protector. DurableFile writes, copies and moves are checked to leave only
 * whole target files.
 */
using System.Security.Cryptography;
using System.Text;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Shared;

public class ProxyFileTests : IDisposable
{
    /// <summary>Stands in for DPAPI: reversible, and never leaves the plaintext readable.</summary>
    sealed class XorProtector : ISecretProtector
    {
        /// <summary>
        /// XOR with one constant byte undoes itself, so Unprotect simply applies Protect again.
        /// </summary>
        public byte[] Protect(byte[] plain) => plain.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] blob) => Protect(blob);
    }

    readonly TempDir _dir = new();
    /// <summary>
    /// Both stores work on the same temporary folder: _protecting encrypts on write, and _plain has
    /// no protector.
    /// </summary>
    readonly LocalSecretStore _protecting = new(new XorProtector());
    readonly LocalSecretStore _plain = new(null);

    public void Dispose() => _dir.Dispose();

    string ProxyPath => _dir.File(ProxyFile.FileName);

    [Fact]
    public void ProtectedStoreWritesAndReadsTheCurrentFormat()
    {
        ProxyFile.Write(ProxyPath, "FixedServer", "http://proxy.local:3128", "alice", "s3cret!", _protecting);

        // The written bytes must not contain the password in readable form.
        Assert.DoesNotContain("s3cret!", Encoding.UTF8.GetString(File.ReadAllBytes(ProxyPath)));
        var read = ProxyFile.Read(ProxyPath, _protecting)!;
        Assert.Equal(("FixedServer", "http://proxy.local:3128", "alice", "s3cret!"), (read.Mode, read.Server, read.Login, read.Password));
        Assert.False(read.NeedsMigration);
        // A missing file reads as null rather than throwing.
        Assert.Null(ProxyFile.Read(_dir.File("absent"), _protecting));
    }

    [Fact]
    public void PlaintextFileFromAnOlderWriterIsMigratedAtStartup()
    {
        ProxyFile.Write(ProxyPath, "FixedServer", "proxy.local:8080", "bob", "pw", _plain);
        // auth holds plaintext JSON, so the migration below has a second legacy file to rewrite.
        File.WriteAllText(_dir.File("auth"), "{\"tokens\":{}}");

        // Without protection the credentials only live in the legacy "auth" blob.
        var text = File.ReadAllText(ProxyPath);
        Assert.Contains("\"auth\"", text);
        Assert.DoesNotContain("bob", text);
        Assert.False(_plain.ProtectsOnWrite);
        // A store without protection migrates nothing and reports zero.
        Assert.Equal(0, _plain.MigrateLegacyFiles(_dir.Path));

        // The protecting store still reads the plaintext proxy file and flags it for migration.
        var beforeMigration = ProxyFile.Read(ProxyPath, _protecting)!;
        Assert.Equal(("bob", "pw"), (beforeMigration.Login, beforeMigration.Password));
        Assert.True(beforeMigration.NeedsMigration);

        // Migration rewrites both proxy and auth, and a second run finds nothing left to migrate.
        Assert.Equal(2, _protecting.MigrateLegacyFiles(_dir.Path));
        // wasLegacy reports whether the bytes were still in the old format. False here shows auth
        // was rewritten protected, and the next line shows its content is unchanged.
        _protecting.ReadAllBytes(_dir.File("auth"), false, out var wasLegacy);
        Assert.False(wasLegacy);
        Assert.Equal("{\"tokens\":{}}", _protecting.ReadAllText(_dir.File("auth")));
        Assert.Equal(0, _protecting.MigrateLegacyFiles(_dir.Path));
    }

    [Fact]
    public void UnreadableProtectedFileIsMovedAsideAndListed()
    {
        _protecting.WriteAllText(_dir.File("auth"), "token");
        var logged = new List<string>();
        _plain.Log = logged.Add;

        // The plain store cannot read the encrypted file. It throws, moves the file aside under a
        // name starting with auth.moved-aside-, and logs that name.
        Assert.Throws<CryptographicException>(() => _plain.ReadAllText(_dir.File("auth")));

        Assert.False(File.Exists(_dir.File("auth")));
        var moved = Assert.Single(LocalSecretStore.ListMovedAside(_dir.Path));
        Assert.StartsWith("auth.moved-aside-", moved);
        Assert.Contains(logged, l => l.Contains(moved));
    }

    [Fact]
    public void OnlyTheDataFoldersSecretFilesAreProtected()
    {
        // Only the named secret files directly in the data folder count, whether or not the folder
        // path ends with a separator; settings and an auth file in a subfolder do not.
        Assert.True(LocalSecretStore.IsProtectedPath(_dir.File("auth"), _dir.Path + Path.DirectorySeparatorChar));
        Assert.True(LocalSecretStore.IsProtectedPath(_dir.File("proxy"), _dir.Path));
        Assert.False(LocalSecretStore.IsProtectedPath(_dir.File("settings"), _dir.Path));
        Assert.False(LocalSecretStore.IsProtectedPath(Path.Combine(_dir.Path, "apps", "auth"), _dir.Path));
    }

    [Fact]
    public void HandlerWithoutAProxyGoesDirect() =>
        Assert.False(Xilium.CefGlue.BrowserProcess.Proxy.CreateHttpClientHandler(new Uri("http://127.0.0.1/")).UseProxy);

    [Fact]
    public void ByteOrderMarkBeforeSpacedJsonIsRead()
    {
        var bytes = Encoding.UTF8.GetBytes("\uFEFF  {\"mode\":\"Default\"}\r\n");

        // A byte order mark and leading spaces before the JSON still parse, and with
        // legacyEnvelope and protectsOnWrite both true the result is flagged for migration.
        var read = ProxyFile.Parse(bytes, legacyEnvelope: true, protectsOnWrite: true)!;

        Assert.Equal("Default", read.Mode);
        Assert.True(read.NeedsMigration);
    }

    [Fact]
    public void DurableWritesReplaceWholeFilesAndLeaveNoTemporaries()
    {
        var target = _dir.File("state.json");
        DurableFile.WriteAllText(target, "first");
        DurableFile.WriteAllText(target, "second");
        DurableFile.Copy(target, _dir.File("copy.json"));
        DurableFile.Move(_dir.File("copy.json"), target);

        Assert.Equal("second", File.ReadAllText(target));
        Assert.Equal(["state.json"], Directory.GetFiles(_dir.Path).Select(Path.GetFileName));
        // A missing parent folder is not created, so the write throws.
        Assert.Throws<DirectoryNotFoundException>(() => DurableFile.WriteAllText(_dir.File("no/such.json"), "x"));
    }
}
