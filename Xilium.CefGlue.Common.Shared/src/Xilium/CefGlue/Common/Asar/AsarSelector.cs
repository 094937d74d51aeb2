/*
 * Picks the archive to serve on each Select call: the data-folder app.asar when it reads, verifies
 * and indexes, otherwise the installer's archive. The installer's archive is judged once per
 * archive and manifest state. A refused data archive is logged, gets a JSON rejection record
 * beside it and is renamed aside, so the next call falls through to the installer's copy; if the
 * rename fails, its path-and-write-time identity is remembered instead. The installer's judgement
 * caches both its verified selection and a one-page refusal archive, and SelectBundled chooses
 * between them by the verdict and the allow-unsigned flag. Callers pass the previous selection
 * back so an unchanged file keeps its existing index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace Xilium.CefGlue.Common.Asar;

/// <summary>
/// Decides which app.asar archive is served: the data-store copy when it
/// verifies, otherwise the installer's copy.
/// </summary>
public sealed class AsarSelector
{
    /// <summary>
    /// Source labels stamped on each returned selection so callers can tell which path chose the
    /// archive.
    /// </summary>
    public const string SourceNone             = "none";
    public const string SourceData             = "data";
    public const string SourceBundled          = "bundled";
    /// <summary>
    /// Served from the installer while a rejection record for the data-store archive exists.
    /// </summary>
    public const string SourceRejected         = "rejected";
    /// The installer's archive, served while the allow-unsigned switch is set,
    /// whether or not it verified.
    public const string SourceBundledAllowUnsigned = "bundled-allow-unsigned";
    /// The installer's archive failed verification; the refusal page is served
    /// in its place.
    public const string SourceBundledRefused   = "bundled-refused";

    /// Manifest written beside the installer's archive; its write time is part
    /// of the bundled archive's identity.
    public const string BundledManifestName = "app.asar.yml";

    /// Switch that lets the installer's archive serve even when it fails
    /// verification.
    public const string AllowUnsignedAsarSwitch = "--allow-unsigned-asar";

    /// Entry name whose presence in an archive is recorded on its selection.
    public const string BootSignalMarker = "lv-boot-signal.txt";

    /// <summary>
    /// Appended to the full data-store path: the renamed archive and its JSON rejection record.
    /// </summary>
    const string RejectedSuffix     = ".rejected";
    const string RejectedInfoSuffix = ".rejected.json";

    readonly string _dataFolder;
    readonly string _bundledPath;
    /// <summary>
    /// Receives the archive bytes, the manifest texts and the never-booted marker text, and returns
    /// the verdict that decides acceptance.
    /// </summary>
    readonly System.Func<byte[], IReadOnlyList<string>, string, AsarVerdict> _verify;
    readonly bool _allowUnsignedBundled;

    /// Identity (path|write-time) of the most recently refused data-store
    /// archive that could not be moved aside; lets later calls return null
    /// without re-logging and re-judging the same file. A rewritten app.asar
    /// has a new identity and is judged again.
    string _refusedIdentity;

    /// The judgement on the installer's archive, cached by identity so the
    /// hash runs once per file change rather than per request.
    BundledJudgement? _bundled;

    /// <summary>
    /// Uses AsarTrust.VerifyBytes as the verifier.
    /// </summary>
    public AsarSelector(string dataFolder, string bundledPath, bool allowUnsignedBundled = false)
        : this(dataFolder, bundledPath, AsarTrust.VerifyBytes, allowUnsignedBundled) { }

    /// The verifier takes the archive bytes, the manifest texts, and the
    /// never-booted marker's content (`null` when absent).
    public AsarSelector(string dataFolder, string bundledPath,
        System.Func<byte[], IReadOnlyList<string>, string, AsarVerdict> verify,
        bool allowUnsignedBundled = false)
    {
        _dataFolder              = dataFolder;
        _bundledPath             = bundledPath;
        _verify                  = verify;
        _allowUnsignedBundled    = allowUnsignedBundled;
    }

    /// <summary>
    /// A full path, so it compares equal to the Path stored in selections built from it.
    /// </summary>
    string DataAsar => Path.GetFullPath(Path.Combine(_dataFolder, "app.asar"));

    /// The archive to serve next, or `null` when there is none to serve.
    /// `current` is the selection already in effect; passing it back avoids
    /// rebuilding the index when the file has not changed.
    public AsarSelection Select(AsarSelection current)
    {
        var dataAsar = DataAsar;
        if (File.Exists(dataAsar))
        {
            // A data-store archive that cannot be served yields null here and control falls
            // through to the installer's archive.
            var picked = TrySelectData(dataAsar, current);
            if (picked != null)
                return picked;
        }

        return SelectBundled(current);
    }

    /// The data-store archive, verified; null when it cannot be served and
    /// the installer's archive should be looked at.
    AsarSelection TrySelectData(string path, AsarSelection current)
    {
        DateTime lastWrite;
        try
        {
            // A failing timestamp read skips the data archive for this call without rejecting it,
            // so the file is not moved aside.
            lastWrite = File.GetLastWriteTimeUtc(path);
        }
        catch (Exception)
        {
            return null;
        }

        // Same path and write time as the active selection: reuse it without reading or verifying
        // again.
        if (current != null && current.Path == path && current.LastWriteTimeUtc == lastWrite)
            return current;

        // Joins the path and the tick count, so a rewrite with a new write time yields a new
        // identity and is judged afresh.
        var identity = path + "|" + lastWrite.Ticks;
        if (identity == _refusedIdentity)
            return null;

        AsarVerdict verdict;
        byte[] bytes = null;
        try
        {
            // One read: the index and the digest look at the same bytes.
            bytes   = File.ReadAllBytes(path);
            // Each manifest and the marker is null when missing or unreadable.
            verdict = _verify(bytes, [ReadText("app.yml"), ReadText("app.yml.next")], ReadText("app.asar.never-booted"));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Read and verifier failures become Invalid verdicts instead of propagating, so the
            // file goes down the rejection path below.
            verdict = new AsarVerdict(AsarVerdictKind.Invalid, "unreadable", null);
        }
        catch (Exception)
        {
            verdict = new AsarVerdict(AsarVerdictKind.Invalid, "error", null);
        }

        // bytes is null only when the read itself threw.
        if (verdict.Accepted && bytes != null)
        {
            try
            {
                var archive = new AsarArchive(path, bytes);
                var files   = archive.Header.ListAllFiles();
                // Verification passed, so any earlier rejection record for
                // this path is stale.
                TryDelete(path + RejectedInfoSuffix);
                // The boot-signal flag is true when any indexed entry's Filename equals the marker
                // name.
                return new AsarSelection(archive, files, path, lastWrite, SourceData, verdict,
                    files.Exists(f => f.Filename == BootSignalMarker));
            }
            catch (Exception)
            {
                // An archive that verifies but fails to parse is refused as "archive", keeping the
                // version the verifier reported.
                verdict = new AsarVerdict(AsarVerdictKind.Invalid, "archive", verdict.Version);
            }
        }

        System.Console.Error.WriteLine(
            $"[asar] refused {path}: version={verdict.Version ?? "?"} reason={verdict.Reason}; serving the installer's asar");

        // Record the refusal and move the archive aside; when that fails,
        // remember this identity so the same file is not judged again.
        var movedAside = Reject(path, verdict);
        // After a successful move File.Exists is false on the next call, so no identity needs
        // remembering.
        if (!movedAside)
            _refusedIdentity = identity;

        // The installer's archive is served instead.
        return null;
    }

    /// <summary>
    /// Looked up beside the installer's archive, not in the data folder.
    /// </summary>
    string BundledManifest =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_bundledPath)) ?? "", BundledManifestName);

    /// The installer's archive, judged once per (file state, manifest state).
    /// A refused archive serves the refusal page rather than returning null.
    AsarSelection SelectBundled(AsarSelection current)
    {
        // With no installer archive either, Select returns null.
        if (!File.Exists(_bundledPath))
            return null;

        var lastWrite = File.GetLastWriteTimeUtc(_bundledPath);
        // Includes the manifest's write ticks, 0 when it is missing, so changing or removing the
        // manifest forces a fresh judgement even when the archive is untouched.
        var identity  = _bundledPath + "|" + lastWrite.Ticks + "|" + LastWriteTicksOrZero(BundledManifest);

        // Reused only on an exact identity match; otherwise the new judgement replaces the cache.
        BundledJudgement judgement = _bundled?.Identity == identity
            ? _bundled
            : _bundled = JudgeBundled(identity, lastWrite);

        // Read on every call, so a rejection recorded or cleared by the data-store path shows at
        // once in the source and verdict.
        var rejection = ReadRejection(DataAsar);

        string source;
        AsarVerdict verdict;
        // Order matters: with the switch set, even a failed verdict serves the archive labelled
        // allow-unsigned; without it, a failed verdict serves the refusal page. A data-store
        // rejection is only reported when the installer's archive verified and the switch is off.
        if (!judgement.Verdict.Accepted && !_allowUnsignedBundled)
        {
            source  = SourceBundledRefused;
            verdict = judgement.Verdict;
        }
        else if (_allowUnsignedBundled)
        {
            source  = SourceBundledAllowUnsigned;
            verdict = judgement.Verdict;
        }
        else
        {
            source  = rejection != null ? SourceRejected : SourceBundled;
            // The data-store rejection, null when none, rather than the installer's own verdict.
            verdict = rejection;
        }

        var picked = source == SourceBundledRefused ? judgement.RefusalPage : judgement.Served;
        // Served is null when the archive bytes could not be read or parsed, even with the switch
        // set, and then Select returns null.
        if (picked == null)
            return null;

        // Keep the caller's selection when it already serves this archive.
        if (current != null && ReferenceEquals(current.Archive, picked.Archive))
            return current with { Source = source, Verdict = verdict };

        // The with copy leaves the cached judgement's selection untouched, so later calls relabel
        // it freshly.
        return picked with { Source = source, Verdict = verdict };
    }

    /// Reads, verifies and indexes the installer's archive, and builds the
    /// refusal page beside it.
    BundledJudgement JudgeBundled(string identity, DateTime lastWrite)
    {
        byte[] bytes = null;
        AsarVerdict verdict;
        try
        {
            // Read once: the digest covers exactly the bytes the index points
            // into.
            bytes   = File.ReadAllBytes(_bundledPath);
            // Only the manifest beside the installer's archive is passed, and no never-booted
            // marker.
            verdict = _verify(bytes, [ReadText(BundledManifest)], null);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            verdict = new AsarVerdict(AsarVerdictKind.Invalid, "unreadable", null);
        }
        catch (Exception)
        {
            verdict = new AsarVerdict(AsarVerdictKind.Invalid, "error", null);
        }

        // Logged once per judgement, since judgements are cached by identity.
        if (!verdict.Accepted)
        {
            System.Console.Error.WriteLine(_allowUnsignedBundled
                ? $"[asar] {_bundledPath} NOT verified (version={verdict.Version ?? "?"} reason={verdict.Reason}); served anyway: {AllowUnsignedAsarSwitch}"
                : $"[asar] refused the installer's {_bundledPath}: version={verdict.Version ?? "?"} reason={verdict.Reason}; serving the refusal page");
        }
        else if (_allowUnsignedBundled)
        {
            System.Console.Error.WriteLine($"[asar] {AllowUnsignedAsarSwitch} is set; the installer's asar verified anyway ({verdict.Wire})");
        }

        AsarSelection served = null;
        // The index is built only when the archive may be served; a refused archive is never
        // parsed.
        if (bytes != null && (verdict.Accepted || _allowUnsignedBundled))
        {
            try
            {
                var archive = new AsarArchive(_bundledPath, bytes);
                var files   = archive.Header.ListAllFiles();
                served = new AsarSelection(archive, files, _bundledPath, lastWrite, SourceBundled, verdict,
                    files.Exists(f => f.Filename == BootSignalMarker));
            }
            catch (Exception)
            {
                // An archive that fails to parse is refused as "archive", as the data-store
                // archive is, keeping the version the verifier reported.
                verdict = new AsarVerdict(AsarVerdictKind.Invalid, "archive", verdict.Version);
            }
        }

        // Built on every judgement and stamped with the installer's path and write time; its
        // boot-signal flag is always false.
        var refusal  = RefusalPageArchive();
        var refusalPage = new AsarSelection(refusal, refusal.Header.ListAllFiles(), _bundledPath, lastWrite, SourceBundledRefused, verdict, false);
        return new BundledJudgement(identity, verdict, served, refusalPage);
    }

    /// <summary>
    /// Zero stands for a missing or unreadable manifest and still gives a stable identity.
    /// </summary>
    static long LastWriteTicksOrZero(string path)
    {
        try
        {
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// A one-page archive served in place of a refused installer archive, so
    /// the window is not left blank. Static content on purpose.
    static AsarArchive RefusalPageArchive() =>
        new AsarArchive("", PackAsar(
        [
            ("index.html", Encoding.UTF8.GetBytes(
                """
                <!doctype html>
                <html><head><meta charset="utf-8"><title>braroNo</title>
                <style>body{margin:0;height:100vh;display:flex;align-items:center;justify-content:center;background:#111;color:#eee;font:20px/1.5 system-ui,sans-serif;text-align:center}p{max-width:40em;margin:.6em auto}</style>
                </head><body><div>
                <p>braroNo cannot start: its application files failed the integrity check. Please reinstall braroNo.</p>
                <p lang="fr">braroNo ne peut pas démarrer : ses fichiers d'application n'ont pas passé le contrôle d'intégrité. Veuillez réinstaller braroNo.</p>
                <p lang="it">braroNo non può avviarsi: i suoi file applicativi non hanno superato il controllo di integrità. Reinstallare braroNo.</p>
                </div></body></html>
                """)),
        ]));

    /// Packs files into the in-memory asar layout AsarArchive parses.
    static byte[] PackAsar(params (string Name, byte[] Bytes)[] files)
    {
        var body = new System.IO.MemoryStream();
        var entries = new Dictionary<string, object>();
        foreach (var (name, b) in files)
        {
            // Each offset is the body length before that file's bytes, written as an
            // invariant-culture string.
            entries[name] = new
            {
                size   = b.Length,
                offset = body.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            body.Write(b);
        }
        var headerJson = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new { files = entries });
        // Rounds the header length up to a multiple of four, e.g. 30 becomes 32 and 32 stays 32.
        var padded = (headerJson.Length + 3) / 4 * 4;

        var outS = new System.IO.MemoryStream();
        var bw = new System.IO.BinaryWriter(outS);
        // For a 30-byte header padded to 32 the four 32-bit fields are 4, 40, 36 and 30, followed
        // by the header, two zero bytes, then the file bodies.
        bw.Write(4);                       // pickle payload size
        bw.Write(8 + padded);              // length field
        bw.Write(4 + padded);              // header length field
        bw.Write(headerJson.Length);
        bw.Write(headerJson);
        bw.Write(new byte[padded - headerJson.Length]);
        bw.Write(body.ToArray());
        bw.Flush();
        return outS.ToArray();
    }

    /// Moves the data-store archive aside and records why, so the installer's
    /// archive serves instead.
    public static void RejectDataAsar(string dataFolder, string reason, string version)
    {
        // Same full path that DataAsar builds, but from the given folder.
        var path = Path.GetFullPath(Path.Combine(dataFolder, "app.asar"));
        if (!File.Exists(path))
            return;

        // The never-booted marker holds the archive's hash; best effort.
        try
        {
            // Written before the move, while the archive is still at its original path.
            DurableFile.WriteAllText(Path.Combine(dataFolder, "app.asar.never-booted"),
                                     AsarTrust.Sha512Base64(path));
        }
        catch (Exception)
        {
        }

        // Goes through the same Reject as a failed verification, so SelectBundled can then report
        // SourceRejected.
        Reject(path, new AsarVerdict(AsarVerdictKind.Invalid, reason, version));
    }

    /// Records the refusal and moves the offending archive aside. `true` only
    /// when the move itself succeeded.
    static bool Reject(string path, AsarVerdict verdict)
    {
        try
        {
            var info = new RejectionInfo(verdict.Reason, verdict.Version, DateTimeOffset.UtcNow);
            // Written first and separately, so the reason persists even when the move below fails.
            DurableFile.WriteAllText(path + RejectedInfoSuffix, JsonSerializer.Serialize(info));
        }
        catch (Exception)
        {
        }

        try
        {
            // Moving the archive to the .rejected name is what keeps the next Select from seeing
            // it.
            DurableFile.Replace(path, path + RejectedSuffix);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// The installer's archive verdict and both servable forms of it, cached
    /// together because they derive from the same bytes: the verified
    /// archive and the refusal page.
    sealed record BundledJudgement(
        string Identity,
        AsarVerdict Verdict,
        AsarSelection Served,
        AsarSelection RefusalPage);

    static AsarVerdict ReadRejection(string dataAsar)
    {
        try
        {
            var infoPath = dataAsar + RejectedInfoSuffix;
            if (!File.Exists(infoPath))
                return null;

            // A JSON null or any failure counts as no rejection.
            var info = JsonSerializer.Deserialize<RejectionInfo>(File.ReadAllText(infoPath));
            return info == null
                ? null
                : new AsarVerdict(AsarVerdictKind.Invalid, info.Reason, info.Version);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads manifests and the marker from the data folder.
    /// </summary>
    string ReadText(string name) => ReadText(_dataFolder, name);

    static string ReadText(string folder, string name)
    {
        try
        {
            var path = Path.Combine(folder, name);
            // null for a missing file as well as for a read error.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    static void TryDelete(string path)
    {
        // Failures are ignored; a stale record only affects the source and verdict labels.
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Serialized as the rejection record; ReadRejection uses Reason and Version from it.
    /// </summary>
    sealed record RejectionInfo(string Reason, string Version, DateTimeOffset At);
}
