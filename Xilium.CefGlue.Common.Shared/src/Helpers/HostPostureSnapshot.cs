/*
 * Immutable records that hold host posture readings for the OS, Defender, installed antivirus
 * products and the firewall; each pairs an Outcome string and optional ErrorCode with nullable
 * readings, so a reading that was not obtained can stay null rather than a default.
 */
using System.Collections.Generic;

namespace Xilium.CefGlue.Common.Shared.Helpers;

public sealed record OsPosture(
    string Outcome,
    string? ErrorCode,
    int? Build,
    int? Ubr,
    string? DisplayVersion,
    string? EditionId,
    string? CompositionEditionId,
    string? InstallationType);

public sealed record DefenderPosture(
    string Outcome,
    string? ErrorCode,
    bool? ServiceEnabled,
    bool? AntivirusEnabled,
    bool? RealTimeProtectionEnabled,
    string? RunningMode,
    string? SignaturesUpdatedAt,
    string? ProductVersion);

/// <summary>
/// ProductState is kept as the raw integer, with no decoding into flags.
/// </summary>
public sealed record AntivirusProduct(string Name, int ProductState);

public sealed record AntivirusProductsPosture(
    string Outcome,
    string? ErrorCode,
    IReadOnlyList<AntivirusProduct> Products);

public sealed record FirewallPosture(
    string Outcome,
    string? ErrorCode,
    int? CurrentProfiles,
    bool? DomainEnabled,
    bool? PrivateEnabled,
    bool? PublicEnabled);
