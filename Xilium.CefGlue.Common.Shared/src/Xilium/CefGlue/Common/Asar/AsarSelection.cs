/*
 * One archive chosen to serve: the parsed archive, its file list, where it came from and the
 * verdict it was served under.
 */
using System;
using System.Collections.Generic;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace Xilium.CefGlue.Common.Asar;

/// <param name="Source">One of the AsarSelector.Source* labels.</param>
/// <param name="ExpectsBootSignal">The archive holds AsarSelector.BootSignalMarker.</param>
public sealed record AsarSelection(
    AsarArchive Archive,
    List<AsarFileEntry> Files,
    string Path,
    DateTime LastWriteTimeUtc,
    string Source,
    AsarVerdict? Verdict,
    bool ExpectsBootSignal)
{
    /// Path and write time: an unchanged file keeps its identity across selections.
    public string Identity => Path + "|" + LastWriteTimeUtc.Ticks;
}
