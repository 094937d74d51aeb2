/*
 * Tests how the app archive is chosen at startup. A data-folder archive whose manifest digest
 * matches is served. One that mismatches, fails to parse or was marked never-booted is moved
 * aside, and the installer's archive is served instead. An installer archive without a valid
 * manifest gets a refusal page unless it is explicitly allowed. Pack builds archives in the asar
 * layout, Manifest writes the YAML digest file, and PlaceData and PlaceBundled put them into the
 * two folders inside each test's own temporary directory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xilium.CefGlue.Common.Asar;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Shared;

public class AsarTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    readonly TempDir _dir = new();
    readonly string _data;
    readonly string _bundled;

    public AsarTests()
    {
        _data = Directory.CreateDirectory(_dir.File("data")).FullName;
        // This is only a path at this point; PlaceBundled writes the archive there and its
        // app.asar.yml beside it.
        _bundled = Path.Combine(Directory.CreateDirectory(_dir.File("install")).FullName, "app.asar");
    }

    public void Dispose() => _dir.Dispose();

    /// <summary>An archive in the layout electron's asar tool writes: nested folders, string offsets.</summary>
    internal static byte[] Pack(params (string Name, string Text)[] files)
    {
        // root collects the header's file tree while body holds the file contents back to back.
        // Each entry's offset is the body length before its bytes are written, stored as a string.
        // With PlaceData's files, index.html holds "<p>2.0.0</p>", 12 bytes at offset "0", and
        // js/app.js holds "boot()", 6 bytes at offset "12".
        var root = new JsonObject();
        var body = new MemoryStream();
        foreach (var (name, text) in files)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var parts = name.Split('/');
            var folder = root;
            foreach (var part in parts[..^1])
                folder = (JsonObject)(folder[part] ??= new JsonObject { ["files"] = new JsonObject() })["files"]!;
            folder[parts[^1]] = new JsonObject { ["size"] = bytes.Length, ["offset"] = body.Length.ToString() };
            body.Write(bytes);
        }
        var json = Encoding.UTF8.GetBytes(new JsonObject { ["files"] = root }.ToJsonString());
        // Rounds the JSON length up to a multiple of four: 30 becomes 32, and 32 stays 32.
        var padded = (json.Length + 3) / 4 * 4;
        var output = new MemoryStream();
        var writer = new BinaryWriter(output);
        // BinaryWriter writes four little-endian 32-bit integers: 4, then 8 + padded, then 4 +
        // padded, then the unpadded JSON length. After them come the JSON, zero bytes up to
        // padded, and the file body. With 30 JSON bytes the integers are 4, 40, 36 and 30, and the
        // body starts at byte 16 + 32 = 48.
        writer.Write(4);
        writer.Write(8 + padded);
        writer.Write(4 + padded);
        writer.Write(json.Length);
        writer.Write(json);
        writer.Write(new byte[padded - json.Length]);
        writer.Write(body.ToArray());
        return output.ToArray();
    }

    /// <summary>
    /// The manifest carries the base64 SHA-512 of the whole archive twice, once in the file entry
    /// and once at top level, along with its size and version. Tests can pass the digest of a
    /// different archive to get a mismatch.
    /// </summary>
    static string Manifest(byte[] archive, string version = "1.2.3")
    {
        var digest = Convert.ToBase64String(SHA512.HashData(archive));
        return $"version: {version}\nfiles:\n  - url: app-{version}.asar\n    sha512: {digest}\n    size: {archive.Length}\npath: app.asar\nsha512: '{digest}'\n";
    }

    byte[] PlaceData(string version, string? manifestFor = null, bool manifest = true)
    {
        // The data archive always includes the boot-signal marker file, which is what the
        // ExpectsBootSignal assertion relies on. manifestFor replaces the generated manifest, and
        // manifest: false leaves app.yml absent.
        var archive = Pack(("index.html", "<p>" + version + "</p>"), ("js/app.js", "boot()"), (AsarSelector.BootSignalMarker, "1"));
        File.WriteAllBytes(Path.Combine(_data, "app.asar"), archive);
        if (manifest)
            File.WriteAllText(Path.Combine(_data, "app.yml"), manifestFor ?? Manifest(archive, version));
        return archive;
    }

    void PlaceBundled(bool signed)
    {
        var archive = Pack(("index.html", "bundled"));
        File.WriteAllBytes(_bundled, archive);
        // An unsigned installer archive still gets an app.asar.yml, but it holds only a version
        // and no digest.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(_bundled)!, "app.asar.yml"), signed ? Manifest(archive, "1.0.0") : "version: 1.0.0\n");
    }

    /// <summary>
    /// ReadFile returns null for a missing entry, so the ! assumes the named file exists.
    /// </summary>
    static string Text(AsarSelection s, string name) => Encoding.UTF8.GetString(s.Archive.ReadFile(name)!);

    [Fact]
    public void VerifiedDataArchiveIsServedWithItsFilesAndBootSignal()
    {
        PlaceBundled(signed: true);
        PlaceData("2.0.0");
        var selector = new AsarSelector(_data, _bundled);

        // Select receives the previous selection; passing null means there is none yet.
        var selected = selector.Select(null!);

        Assert.Equal(AsarSelector.SourceData, selected.Source);
        Assert.Equal("valid", selected.Verdict!.Wire);
        Assert.Equal("2.0.0", selected.Verdict.Version);
        Assert.True(selected.ExpectsBootSignal);
        Assert.Equal("<p>2.0.0</p>", Text(selected, "index.html"));
        Assert.Equal("boot()", Text(selected, "/js/app.js"));
        Assert.Null(selected.Archive.ReadFile("missing.js"));
        // An unchanged file keeps its selection and index.
        Assert.Same(selected, selector.Select(selected));
    }

    [Fact]
    public void DataArchiveMatchingNoManifestIsMovedAsideForTheInstallersCopy()
    {
        PlaceBundled(signed: true);
        PlaceData("2.0.0", manifestFor: Manifest(Pack(("other", "x"))));

        // A rejected data archive is renamed to app.asar.rejected, not deleted, as the file checks
        // below show.
        var selected = new AsarSelector(_data, _bundled).Select(null!);

        Assert.Equal(AsarSelector.SourceRejected, selected.Source);
        Assert.Equal("invalid:sha512-mismatch", selected.Verdict!.Wire);
        Assert.Equal("bundled", Text(selected, "index.html"));
        Assert.False(File.Exists(Path.Combine(_data, "app.asar")));
        Assert.True(File.Exists(Path.Combine(_data, "app.asar.rejected")));
    }

    [Fact]
    public void NeverBootedDataArchiveIsRejectedAndRefusedWhenItReturns()
    {
        PlaceBundled(signed: true);
        var archive = PlaceData("2.0.0");

        // RejectDataAsar moves the archive away and leaves an app.asar.never-booted marker that
        // holds the archive's base64 SHA-512, so the same bytes can be recognised later.
        AsarSelector.RejectDataAsar(_data, "never-booted", "2.0.0");

        var marker = Path.Combine(_data, "app.asar.never-booted");
        Assert.Equal(Convert.ToBase64String(SHA512.HashData(archive)), AsarTrust.ReadNeverBooted(marker));
        Assert.False(File.Exists(Path.Combine(_data, "app.asar")));
        var selector = new AsarSelector(_data, _bundled);
        var fallback = selector.Select(null!);
        Assert.Equal(AsarSelector.SourceRejected, fallback.Source);
        Assert.Equal("invalid:never-booted", fallback.Verdict!.Wire);

        // The updater puts the same build back: the page's check and the selector both refuse it.
        File.WriteAllBytes(Path.Combine(_data, "app.asar"), archive);
        // The manifest is correct, yet the verdict is never-booted because the archive's digest
        // equals the one stored in the marker.
        var verdict = AsarTrust.Verify(Path.Combine(_data, "app.asar"), Manifest(archive, "2.0.0"), AsarTrust.ReadNeverBooted(marker));
        Assert.False(verdict.Accepted);
        Assert.Equal("invalid:never-booted", verdict.Wire);
        // Given the previous fallback selection, the selector sees the returned file, serves the
        // installer's archive again, and app.asar is gone afterwards.
        Assert.Equal("bundled", Text(selector.Select(fallback), "index.html"));
        Assert.False(File.Exists(Path.Combine(_data, "app.asar")));
    }

    [Fact]
    public void UnverifiedInstallerArchiveServesTheRefusalPageUnlessAllowed()
    {
        PlaceBundled(signed: false);

        var refused = new AsarSelector(_data, _bundled).Select(null!);
        // allowUnsignedBundled serves the installer archive even though its check fails, but the
        // verdict still reports the mismatch.
        var allowed = new AsarSelector(_data, _bundled, allowUnsignedBundled: true).Select(null!);

        Assert.Equal(AsarSelector.SourceBundledRefused, refused.Source);
        Assert.Contains("integrity check", Text(refused, "index.html"));
        Assert.Equal(AsarSelector.SourceBundledAllowUnsigned, allowed.Source);
        Assert.Equal("invalid:sha512-mismatch", allowed.Verdict!.Wire);
        Assert.Equal("bundled", Text(allowed, "index.html"));
    }

    [Fact]
    public void VerifiedButUnparseableDataArchiveIsRefusedAsArchive()
    {
        PlaceBundled(signed: true);
        // The first 20 bytes keep the 16-byte header but only 4 bytes of JSON, so parsing fails
        // while the manifest digest, computed over these same bytes, still matches.
        var broken = Pack(("index.html", "x"))[..20];
        File.WriteAllBytes(Path.Combine(_data, "app.asar"), broken);
        File.WriteAllText(Path.Combine(_data, "app.yml"), Manifest(broken));

        var selected = new AsarSelector(_data, _bundled).Select(null!);

        Assert.Equal("invalid:archive", selected.Verdict!.Wire);
        Assert.Throws<InvalidDataException>(() => new AsarArchive("x", broken));
        // The installer's archive in the same state serves the refusal page.
        File.WriteAllBytes(_bundled, broken);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(_bundled)!, "app.asar.yml"), Manifest(broken));
        Assert.Equal(AsarSelector.SourceBundledRefused, new AsarSelector(_data, _bundled).Select(null!).Source);
    }

    [Fact]
    public void VerificationNeedsAManifestAndAReadableFile()
    {
        var archive = Pack(("a", "b"));
        // Both manifest slots null gives no-manifest, and a valid manifest in the second slot
        // alone is enough for valid.
        Assert.Equal("invalid:no-manifest", AsarTrust.VerifyBytes(archive, [null!, null!], null!).Wire);
        Assert.Equal("valid", AsarTrust.VerifyBytes(archive, [null!, Manifest(archive)], null!).Wire);
        // A missing archive file gives unreadable even though a manifest is supplied.
        Assert.Equal("invalid:unreadable", AsarTrust.Verify(_dir.File("none.asar"), Manifest(archive), null).Wire);
    }
}
