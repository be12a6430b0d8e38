/*
 * Immutable record for a same-generation security patch: version, baseline date, package URL,
 * SHA-256 and summary, all defaulting to empty.
 */
namespace HydroStudio;

public sealed record SameGenSecurityPatchInfo
{
    public string PatchVersion { get; init; } = string.Empty;
    public string GenerationBaselineDate { get; init; } = string.Empty;
    public string PackageUrl { get; init; } = string.Empty;
    public string PackageSha256 { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
}
