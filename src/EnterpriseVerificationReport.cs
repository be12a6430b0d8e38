/*
 * Immutable snapshot of the client's license details, sealed-mode flags, and the version, path,
 * size and SHA-256 fields for the executable, core DLL and vault bundle, together with the
 * rendered Markdown text and its save path. Every string property defaults to empty and every
 * number to zero, so unset fields never read as null.
 */
using System.Security.Cryptography;

namespace HydroStudio;

/// <summary>
/// v1.0.1：**验证报告** —— 客户端当前授权态、版本与文件哈希的快照，连同生成的 Markdown 文本。
///
/// 设计边界：
/// - 本类是纯数据，不含文件 IO / 网络副作用。
/// </summary>
public sealed record EnterpriseVerificationReport
{
    public string ReportId { get; init; } = "";
    public string GeneratedAt { get; init; } = "";

    public string OrganizationName { get; init; } = "";
    public string EngineerName { get; init; } = "";
    public string LicenseNo { get; init; } = "";
    public string TierDisplayName { get; init; } = "";
    public string MachineCode { get; init; } = "";

    // —— 密封态 ——
    public bool SealedModeActive { get; init; }
    public bool EnterprisePolicyLocked { get; init; }

    // —— 版本字段哈希链 ——
    public string AppVersion { get; init; } = "";
    public string AppBuildDate { get; init; } = "";
    public string AppExecutablePath { get; init; } = "";
    /// <summary>
    /// Each SHA-256 value sits beside a path or size in its group; the record only stores them and
    /// never checks that they match.
    /// </summary>
    public string AppExecutableSha256 { get; init; } = "";
    public long AppExecutableSizeBytes { get; init; }

    public string CoreVersion { get; init; } = "";
    public string CoreDllPath { get; init; } = "";
    public string CoreDllSha256 { get; init; } = "";
    public long CoreDllSizeBytes { get; init; }

    public string VaultVersion { get; init; } = "";
    public string VaultDate { get; init; } = "";
    public string VaultBundleSha256 { get; init; } = "";

    public int AvailableRollbackSlots { get; init; }      // 可用回退槽位数

    public string ReportSelfSha256 { get; init; } = "";
    public string MarkdownContent { get; init; } = "";
    /// <summary>
    /// SavedFilePath stays empty unless its creator sets it; being init-only, a later value needs a
    /// new copy made with a with-expression.
    /// </summary>
    public string SavedFilePath { get; init; } = "";
}
