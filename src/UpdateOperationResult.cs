namespace HydroStudio;

/// <summary>
/// v1.0.1 Tier-D：**强制运维更新** 操作的结果包。
///
/// 字段说明：
/// - `ShortCircuitedBySealed = true` 表示被密封态拒绝。
/// - `VaultHotApplied` 表示保险箱已热替换。
/// - `AppPackageStaged` / `StagedDirectory` 表示完整 App 包已暂存及其目录。
/// - `Ok = false` 时 `Message` 给出错误摘要；`Manifest` / `Decision` 仍可返回。
/// </summary>
public sealed record UpdateOperationResult
{
    /// <summary>
    /// When false, Manifest and Decision may still be filled in, so callers should not treat them
    /// as proof of success.
    /// </summary>
    public bool Ok { get; init; }
    public bool ShortCircuitedBySealed { get; init; }
    public string Message { get; init; } = "";
    public UpdateManifest? Manifest { get; init; }
    public UpdateEntitlementDecision? Decision { get; init; }
    public bool VaultHotApplied { get; init; }
    public bool AppPackageStaged { get; init; }
    /// <summary>
    /// Null unless a package was staged.
    /// </summary>
    public string? StagedDirectory { get; init; }
}
