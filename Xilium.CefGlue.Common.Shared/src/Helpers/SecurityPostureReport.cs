using System;
using System.Collections.Generic;
using System.Linq;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// The security posture report: the machine's posture, read once and reported.
///
/// <para>Each section can succeed, report "unsupported", or report "failed" with a
/// stable <c>ErrorCode</c>; the pure transforms live in
/// <see cref="SecurityPostures"/>. Nothing here is a verdict — detecting that
/// hardening is off is the point (no AV product, Defender stale or off).</para>
///
/// <para>A changed <c>CheckedAt</c> is the freshness signal.</para>
/// </summary>
public sealed record SecurityPostureReport(
    string CheckedAt,
    long DurationMs,
    OsPosture Os,
    DefenderPosture Defender,
    AntivirusProductsPosture AntivirusProducts,
    FirewallPosture Firewall,
    BitLockerPosture BitLocker) { }

/// <summary>
/// BitLocker posture of the system drive: the raw protection status, or
/// <c>null</c> when it could not be read.
/// </summary>
public sealed record BitLockerPosture(
    string Outcome,
    string? ErrorCode,
    string? SystemDrive,
    int? Protection) { }

/// <summary>
/// The pure transforms behind the security posture: the WMI/registry readers
/// adapt their shaped rows through these (they never execute a query, so they
/// run on any host).
///
/// <para>The outcome discipline is unsupported vs failed vs unreadable — never
/// silence; strings are bounded and trimmed, and HRESULTs go through
/// <see cref="WindowsUpdatesReports.FormatHResult"/>.</para>
/// </summary>
public static class SecurityPostures
{
    public const int MaxErrorCodeLength = 64;
    public const int MaxShortStringLength = 64;
    public const int MaxProducts = 10;
    public const int MaxProductNameLength = 128;

    private const uint WbemInvalidNamespace = 0x8004100E;
    private const uint WbemInvalidClass     = 0x80041010;
    private const uint WbemNotFound         = 0x80041002;
    private const uint ClassNotRegistered   = 0x80040154;

    /// <summary>
    /// Whether a failure is "the feature isn't here at all": the query's namespace
    /// doesn't exist, its class is unknown there, the class isn't registered, or
    /// the WMI repository reports nothing found. All of those are a normal host
    /// state to report as "unsupported", not a fault.
    /// </summary>
    public static bool IsUnsupported(int code)
    {
        // HRESULTs arrive as signed ints with the high bit set. Casting to uint lets them equal
        // the hex constants, which are above int.MaxValue.
        uint c = (uint)code;
        return c == WbemInvalidNamespace ||
               c == WbemInvalidClass ||
               c == ClassNotRegistered ||
               c == WbemNotFound;
    }

    /// <summary>
    /// The outcome and formatted error code for a failed read.
    /// </summary>
    public static (string Outcome, string ErrorCode) Failure(int code)
    {
        // The HRESULT is always formatted, so even an "unsupported" outcome carries an error code.
        string outcome = IsUnsupported(code) ? "unsupported" : "failed";
        return (outcome, WindowsUpdatesReports.FormatHResult(code));
    }

    /// <summary>
    /// Operating-system posture from <c>CurrentBuild</c> (a string) and <c>UBR</c>
    /// (a DWORD). A missing or non-numeric build or revision, a build that isn't
    /// positive or a negative revision fails the section. The remaining values
    /// are sanitised labels.
    /// </summary>
    public static OsPosture Os(string? currentBuild, object? ubr, string? displayVersion, string? editionId, string? compositionEditionId, string? installationType)
    {
        // NumberStyles.None admits digits only, after the trim: " 19045 " parses to 19045, while
        // "-1", "+5" and "19,045" give null and fail the section.
        int? build = ParseInt(currentBuild);
        // UBR can arrive as int, long or string. A long outside 0..int.MaxValue, or any other
        // type, gives null, which fails the section.
        int? revision = ubr switch
        {
            int i => i,
            long l and >= 0 and <= int.MaxValue => (int)l,
            string s => ParseInt(s),
            _ => null,
        };
        // The failed result still carries whatever build and revision were parsed and the
        // sanitised labels.
        if (build is null || revision is null || build <= 0 || revision < 0)
        {
            return new OsPosture("failed", "os-build-unreadable",
                build, revision, Short(displayVersion), Short(editionId), Short(compositionEditionId), Short(installationType));
        }
        return new OsPosture("ok", null,
            build, revision, Short(displayVersion), Short(editionId), Short(compositionEditionId), Short(installationType));
    }

    /// <summary>
    /// Read failure for the OS section. The outcome comes from Failure, and no values are kept.
    /// </summary>
    public static OsPosture OsFailure(int code)
    {
        var (outcome, reason) = Failure(code);
        return new OsPosture(outcome, reason, null, null, null, null, null, null);
    }

    /// <summary>
    /// Defender posture from <c>MSFT_MpComputerStatus</c> (Windows Defender only —
    /// a third-party product is measured by
    /// <see cref="AntivirusProducts(IEnumerable{ValueTuple{string, int?}})"/>).
    /// A signature timestamp at or before the year 1601 is treated as unset.
    /// </summary>
    public static DefenderPosture Defender(bool? serviceEnabled, bool? antivirusEnabled, bool? realTimeProtectionEnabled, string? runningMode, DateTime? signaturesUpdatedAt, string? productVersion)
    {
        // Always "ok": each null flag passes through as unknown. A zero FILETIME converts to
        // 1601-01-01, so that year and earlier become null, not a timestamp.
        return new DefenderPosture("ok", null,
            serviceEnabled, antivirusEnabled, realTimeProtectionEnabled,
            Short(runningMode),
            signaturesUpdatedAt is { Year: > 1601 } ts ? FormatUtc(ts) : null,
            Short(productVersion));
    }

    /// <summary>
    /// Defender absent — no <c>MSFT_MpComputerStatus</c> at all. An explicit
    /// verdict: the query answered, the provider is simply not registered.
    /// </summary>
    public static DefenderPosture DefenderAbsent() =>
        new("unsupported", null,
            null, null, null, null, null, null);

    /// <summary>
    /// Read failure for the Defender section; every value is null.
    /// </summary>
    public static DefenderPosture DefenderFailure(int code)
    {
        var (outcome, reason) = Failure(code);
        return new DefenderPosture(outcome, reason, null, null, null, null, null, null);
    }

    /// <summary>
    /// Antivirus products, each already shaped into a display name and the raw
    /// <c>productState</c> DWORD; the cleaning and the 10-product cap are here.
    ///
    /// <para>Rows are filtered before the cap, so garbage rows can't displace
    /// real ones.</para>
    /// </summary>
    public static AntivirusProductsPosture AntivirusProducts(IEnumerable<(string? Name, int? State)> products) =>
        new("ok", null,
            products.Where(p => p.State is not null)
                .Select(p => new AntivirusProduct((p.Name ?? "").Trim() is var n && n.Length > MaxProductNameLength
                                                   ? n[..MaxProductNameLength] : (p.Name ?? "").Trim(),
                                                   p.State!.Value))
                .Take(MaxProducts)
                .ToList());

    /// <summary>
    /// On failure the product list is empty rather than null.
    /// </summary>
    public static AntivirusProductsPosture AntivirusProductsFailure(int code)
    {
        var (outcome, reason) = Failure(code);
        return new AntivirusProductsPosture(outcome, reason, Array.Empty<AntivirusProduct>());
    }

    /// <summary>
    /// Firewall posture: the current profiles bitmask and the per-profile
    /// enabled flags, each left <c>null</c> when it could not be read.
    /// </summary>
    public static FirewallPosture Firewall(int? currentProfiles, bool? domainEnabled, bool? privateEnabled, bool? publicEnabled) =>
        new("ok", null, currentProfiles, domainEnabled, privateEnabled, publicEnabled);

    public static FirewallPosture FirewallFailure(int code)
    {
        var (outcome, reason) = Failure(code);
        return new FirewallPosture(outcome, reason, null, null, null, null);
    }

    /// <summary>
    /// BitLocker posture from the system drive's protection status (0 Off,
    /// 1 On, 2 Unknown). A value that isn't a non-negative integer reports the
    /// section as "unsupported".
    /// </summary>
    public static BitLockerPosture BitLocker(string? systemDrive, object? protection)
    {
        // Only int, a uint up to int.MaxValue, or a long in 0..int.MaxValue count. A string, a
        // larger uint, a negative long or null gives null, and the section reports "unsupported"
        // with no error code.
        int? value = protection switch
        {
            int i => i,
            uint u when u <= int.MaxValue => (int)u,
            long l when l >= 0 && l <= int.MaxValue => (int)l,
            _ => null,
        };
        // The system drive label is kept in both branches, so an unsupported report still names
        // the drive.
        return value is { } p
            ? new BitLockerPosture("ok", null, Short(systemDrive), p)
            : new BitLockerPosture("unsupported", null, Short(systemDrive), null);
    }

    /// <summary>
    /// Read failure for the BitLocker section; the drive is dropped along with the status.
    /// </summary>
    public static BitLockerPosture BitLockerFailure(int code)
    {
        var (outcome, reason) = Failure(code);
        return new BitLockerPosture(outcome, reason, null, null);
    }

    /// <summary>
    /// The invariant, round-trippable UTC rendering of a timestamp.
    /// </summary>
    public static string FormatUtc(DateTime value) =>
        DateTime.SpecifyKind(value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value,
                             DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                             System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Negative spans clamp to 0, and the cast truncates: 12.9 ms becomes 12.
    /// </summary>
    public static long DurationMs(TimeSpan duration) =>
        Math.Max(0L, (long)duration.TotalMilliseconds);

    private static int? ParseInt(string? value) =>
        int.TryParse(value?.Trim(), System.Globalization.NumberStyles.None,
                     System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : null;

    /// <summary>
    /// Whitespace-only or empty input becomes null, never "". Longer input is cut to 64 characters
    /// after the trim.
    /// </summary>
    private static string? Short(string? value)
    {
        var s = value?.Trim();
        return string.IsNullOrEmpty(s) ? null : Clamp(s, MaxShortStringLength);
    }

    private static string Clamp(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];
}
