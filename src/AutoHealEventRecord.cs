namespace HydroStudio;

/// <summary>
/// v1.0.1：**自愈重试事件记录** —— 每次自愈重试完成后记录一条。
///
/// 字段说明：
/// - `OccurredAt`：事件发生时间。
/// - `FailedTargetVersion`：本次原本想升级到的版本。
/// - `RestoredVersion`：本次回退到的版本。
/// - `FailureReason`：下载失败摘要。
/// - `ElapsedSeconds`：本次自愈重试的耗时（秒）。
///
/// 设计边界：
/// - 该类是**纯数据**，不含文件 IO / 网络副作用。
/// </summary>
public sealed record AutoHealEventRecord
{
    /// <summary>
    /// Timestamp is kept as a string, so ordering or parsing depends on whoever writes it; an unset
    /// record holds an empty string, never null.
    /// </summary>
    public string OccurredAt { get; init; } = "";
    public string FailedTargetVersion { get; init; } = "";
    public string RestoredVersion { get; init; } = "";
    public string FailureReason { get; init; } = "";
    public double ElapsedSeconds { get; init; }
}
