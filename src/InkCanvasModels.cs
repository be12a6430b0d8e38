/*
 * Declares public enums that name fixed sets of cases: model tree node kinds, update-gate
 * outcomes, outbound network channels, machine environment, graphics tiers, project perspectives,
 * sealed-mode sources, roles for dropped vector and tabular data, and scratchpad starter cards. No
 * enum assigns explicit values, so each member takes its declaration index from zero; inserting or
 * reordering a member shifts the number of every later one.
 */
using System.Windows;

namespace HydroStudio;

public enum ModelNodeKind
{
    Category,
    Section,
    Collection,
    Element,
    Root,
}

public enum UpdateGateStatus
{
    UpToDate,
    GreenFreeUpgrade,
    BlockedPerpetualMaintenanceExpired,
    BlockedReadOnlyInstallDirectory,
    RejectedInvalidSignatureOrHash,
    NoUpdateInventory,
}

public enum OutboundChannelKind
{
    CloudLeaseActivationAndRenewal,
    TimestampWitnessSignature,
    SoftwareUpdateCheck,
    PublicHydroGeoDataQuery,
    AnonymousDiagnosticTelemetry,
}

public enum VmEnvironmentKind
{
    PhysicalWorkstation,
    VirtualizedOrContainer,
}

public enum SandboxGraphicsTierKind
{
    UltraSandbox,
    StandardIntegrated,
    MobilePowerSave,
    NativeFallback,
}

public enum ProjectPerspectiveKind
{
    HillsideSwc,
    UrbanOutflowSewer,
    GeotechDeepExcavation,
    RiverBridgeSaboworks,
    MountainRoadCarbonCost,
    FullExpert,
    Custom,
}

/// <summary>
/// None is the zero value, so a default-initialized field of this type reads as an ordinary
/// project.
/// </summary>
public enum SealedModeSourceKind
{
    None,                        // ordinary material project
    MachinePolicyLocked,         // managed PC: admin policy forces it on
    InstallerSealedFlag,         // delivered as a sealed machine (admin-
                                 //   created flag hashed into the bundle)
    UserToggleOrEnvironment,     // per-user option / kiosk / VDI session
}

public enum VectorDropRole
{
    SiteBoundary,
    Buildings,
    SurfaceZone,
    PipeNetwork,
    TerrainPoints,
    Breakline,
    OverlayOnly,
}

public enum TabularDropKind
{
    TerrainPointsXyz,
    RainfallHyetograph,
    SeismicRecord,
}

public enum ScratchpadCardKind
{
    BlankTerrainFlood,           // 空白地形＋洪水演算
    SingleSlope,                 // 單一斜坡
    SingleRetainingWall,         // 單一擋土牆
    SingleCulvertPond,           // 單一涵管＋滯洪池
    DrainagePipeNetwork,         // 排水系統及涵管
}
