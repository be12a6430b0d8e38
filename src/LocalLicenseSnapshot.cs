namespace HydroStudio;

/// <summary>
/// The local licence and installation state that the update gate is evaluated against: licence
/// fields from the core's status, and the app, core and vault versions on this machine.
/// </summary>
public sealed record LocalLicenseSnapshot
{
    public bool IsLicensed { get; init; }
    public string Tier { get; init; } = "";
    public bool Perpetual { get; init; }
    public string MaintenanceUntil { get; init; } = "";
    public string Issued { get; init; } = "";
    public string Expires { get; init; } = "";
    public string Today { get; init; } = "";
    public string Licensee { get; init; } = "";
    public string Engineer { get; init; } = "";
    public string LicenseNo { get; init; } = "";
    public string MachineCode { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string AppBuildDate { get; init; } = "";
    public string CoreVersion { get; init; } = "";
    public string VaultVersion { get; init; } = "";
    public string VaultDate { get; init; } = "";
    public bool EnterpriseQualityReportAllowed { get; init; }
}
