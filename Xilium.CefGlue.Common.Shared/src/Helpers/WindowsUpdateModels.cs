/*
 * Immutable records that hold Windows update data in a raw form with a nullable deployment time,
 * and in a form that keeps its release time as a string and is grouped into a report.
 */
using System;
using System.Collections.Generic;

namespace Xilium.CefGlue.Common.Shared.Helpers;

public sealed record RawWindowsUpdate(string UpdateId, string Title, IReadOnlyList<string> KbArticleIds, IReadOnlyList<RawWindowsUpdateCategory> Categories, string MsrcSeverity, IReadOnlyList<string> CveIds, DateTime? LastDeploymentChangeTime, bool IsDownloaded);

public sealed record WindowsUpdateCategory(string Id, string Name, string Type);

public sealed record WindowsUpdate(string UpdateId, string Title, IReadOnlyList<string> KbIds, IReadOnlyList<WindowsUpdateCategory> Categories, string MsrcSeverity, IReadOnlyList<string> CveIds, string ReleasedAt, bool IsDownloaded);

/// <summary>
/// Updates holds the WindowsUpdate entries of one check. CheckedAt is a string.
/// </summary>
public sealed record WindowsUpdatesReport(string Outcome, string ErrorCode, string CheckedAt, long DurationMs, bool RebootRequired, IReadOnlyList<WindowsUpdate> Updates);
