using System;
using System.Collections.Generic;

namespace HydroStudio;

/// <summary>
/// Outcome of the update gate for one verified manifest: what may be applied, which buttons show,
/// and the texts the update center displays.
/// </summary>
public sealed record UpdateEntitlementDecision
{
    public UpdateGateStatus Status { get; init; }
    public bool AllowDirectAppUpgrade { get; init; }
    public bool HideDirectOverwriteUpgradeButton { get; init; }
    public bool HidePersonalUpdateButton { get; init; }
    public bool AllowSameGenSecurityPatch { get; init; }
    public bool AllowVaultHotUpdate { get; init; }
    public bool ShowKeepPerpetualOption { get; init; }
    public bool ShowPurchaseMaintenanceOption { get; init; }
    public SameGenSecurityPatchInfo? AvailableSameGenPatch { get; init; }
    public IReadOnlyList<string> CrossGenNewRegulations { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CrossGenNewModules { get; init; } = Array.Empty<string>();
    public string PrimaryUpgradeButtonText { get; init; } = "";
    public string Headline { get; init; } = "";
    public string DetailMessage { get; init; } = "";
}
