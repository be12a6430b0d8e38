/*
 * Holds the metadata of one available update as an immutable object. It carries a package with its
 * hash, URL and size, plus a vault with its own version, date, hash and URL, and lists of affected
 * modules, clauses and additions. Strings default to empty and lists to empty arrays, so of the
 * reference-typed members only CompanionSameGenPatch can be null. Three computed properties turn
 * ImpactLevel into display text from UpdateCenterText.
 */
using System;
using System.Collections.Generic;

namespace HydroStudio;

public sealed class UpdateManifest
{
    public string Product { get; init; } = "HyGeoWorks";
    public string Version { get; init; } = string.Empty;
    public string BuildDate { get; init; } = string.Empty;
    public IReadOnlyList<string> AffectedModules { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AffectedClauses { get; init; } = Array.Empty<string>();
    public string MinMaintenanceUntil { get; init; } = string.Empty;
    public string GenerationBaselineDate { get; init; } = string.Empty;
    public string PackageSha256 { get; init; } = string.Empty;
    public string PackageUrl { get; init; } = string.Empty;
    public string VaultVersion { get; init; } = string.Empty;
    public string VaultDate { get; init; } = string.Empty;
    public string VaultSha256 { get; init; } = string.Empty;
    public string VaultUrl { get; init; } = string.Empty;
    public IReadOnlyList<string> NewRegulations { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> NewModules { get; init; } = Array.Empty<string>();
    public string Changelog { get; init; } = string.Empty;
    /// <summary>
    /// Raw JSON text of the signed envelope; empty unless the creator sets it.
    /// </summary>
    public string RawSignedEnvelopeJson { get; init; } = string.Empty;

    public SameGenSecurityPatchInfo? CompanionSameGenPatch { get; init; }

    public NumericImpactLevel ImpactLevel { get; init; }
    public bool IsSameGenSecurityPatch { get; init; }
    public long PackageSize { get; init; }

    /// <summary>
    /// An unrecognised ImpactLevel falls back to the green badge.
    /// </summary>
    public string ImpactBadgeTitle => ImpactLevel switch
    {
        NumericImpactLevel.Green => UpdateCenterText.ImpactBadgeGreen,
        NumericImpactLevel.Blue => UpdateCenterText.ImpactBadgeBlue,
        NumericImpactLevel.Orange => UpdateCenterText.ImpactBadgeOrange,
        _ => UpdateCenterText.ImpactBadgeGreen
    };

    /// <summary>
    /// Green maps to the security-update label; unknown levels fall back to it too.
    /// </summary>
    public string CapsuleLabelText => ImpactLevel switch
    {
        NumericImpactLevel.Green => UpdateCenterText.CapsuleSecurityUpdate,
        NumericImpactLevel.Blue => UpdateCenterText.CapsuleNewModules,
        NumericImpactLevel.Orange => UpdateCenterText.CapsuleNewRegulations,
        _ => UpdateCenterText.CapsuleSecurityUpdate
    };

    /// <summary>
    /// Unlike the two properties above, an unrecognised level yields an empty description rather
    /// than the green text.
    /// </summary>
    public string ImpactDescription => ImpactLevel switch
    {
        NumericImpactLevel.Green => UpdateCenterText.ImpactDescGreen,
        NumericImpactLevel.Blue => UpdateCenterText.ImpactDescBlue,
        NumericImpactLevel.Orange => UpdateCenterText.ImpactDescOrange,
        _ => string.Empty
    };
}
