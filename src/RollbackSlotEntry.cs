namespace HydroStudio;

/// <summary>
/// One local rollback slot: a backup of the installed program files and the metadata that
/// slot_meta.json records for it.
/// </summary>
public sealed record RollbackSlotEntry
{
    public string SlotId { get; init; } = "";
    public string Version { get; init; } = "";
    public string BuildDate { get; init; } = "";
    public string BackedUpAt { get; init; } = "";
    public string ExeFileName { get; init; } = "";
    public string ExeSha256 { get; init; } = "";
    public string CoreDllSha256 { get; init; } = "";
    public NumericImpactLevel TriggerImpact { get; init; }
    public string SlotDirectory { get; init; } = "";
}
