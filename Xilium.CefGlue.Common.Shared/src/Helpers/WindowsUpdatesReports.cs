using System;
using System.Collections.Generic;
using System.Linq;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// A Windows Update search that ended with a result code other than success (or success with
/// errors and nothing found).
/// </summary>
public sealed class WindowsUpdateSearchResultException(int resultCode, int updateCount)
    : Exception($"Windows Update search ended with result code {resultCode} ({updateCount} updates)")
{
    public int ResultCode { get; } = resultCode;
}

/// <summary>
/// Builds the pending-updates report from what the Windows Update Agent returned, or from the
/// way the search failed: the page always gets a report, never an exception.
/// </summary>
public static class WindowsUpdatesReports
{
    public static WindowsUpdatesReport FromSearch(IReadOnlyList<RawWindowsUpdate> updates, DateTime checkedAt, TimeSpan duration, bool rebootRequired) =>
        new(PostureOutcome.Ok, null, SecurityPostures.FormatUtc(checkedAt), SecurityPostures.DurationMs(duration), rebootRequired,
            updates.Select(Clean).ToList());

    /// <param name="errorCode">A formatted HRESULT, <c>wua-result-N</c>, or "timeout".</param>
    public static WindowsUpdatesReport FromFailure(string errorCode, DateTime checkedAt, TimeSpan duration, bool rebootRequired) =>
        new(PostureOutcome.Failed, errorCode, SecurityPostures.FormatUtc(checkedAt), SecurityPostures.DurationMs(duration), rebootRequired,
            Array.Empty<WindowsUpdate>());

    /// <summary>
    /// The stable code of a failed search: the agent's result code for a finished search that
    /// failed, else the HRESULT of the (unwrapped) exception.
    /// </summary>
    public static string ErrorCodeOf(Exception exception)
    {
        while (exception is System.Reflection.TargetInvocationException or AggregateException && exception.InnerException is not null)
            exception = exception.InnerException;
        return exception is WindowsUpdateSearchResultException search
            ? "wua-result-" + search.ResultCode
            : FormatHResult(exception.HResult);
    }

    /// <summary>An HRESULT as 0x and eight upper-case hex digits, e.g. 0x80240024.</summary>
    public static string FormatHResult(int code) => "0x" + ((uint)code).ToString("X8");

    /// <summary>Trims every text, drops empty list items and categories without an id; blank
    /// optional texts become null.</summary>
    private static WindowsUpdate Clean(RawWindowsUpdate raw) =>
        new(raw.UpdateId?.Trim() ?? "",
            raw.Title?.Trim() ?? "",
            Strings(raw.KbArticleIds),
            (raw.Categories ?? [])
                .Where(c => !string.IsNullOrWhiteSpace(c?.Id))
                .Select(c => new WindowsUpdateCategory(c.Id!.Trim(), Blank(c.Name), c.Type?.Trim() ?? ""))
                .ToList(),
            Blank(raw.MsrcSeverity),
            Strings(raw.CveIds),
            raw.LastDeploymentChangeTime is { } at ? SecurityPostures.FormatUtc(at) : null,
            raw.IsDownloaded);

    private static IReadOnlyList<string> Strings(IReadOnlyList<string>? values) =>
        (values ?? []).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToList();

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
