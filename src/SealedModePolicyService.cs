using System.IO;
using System.Text.Json;

namespace HydroStudio;

/// <summary>
/// Where sealed (zero-egress) mode comes from, read-only and without any network access:
///   1. a machine policy file (IT office: %ProgramData%\HydroStudio\enterprise_policy.json or
///      security_policy.json, or machine_security_policy.json next to the program, e.g. written by
///      the installer option) with "sealed_locked" or "sealed_mode_locked" true, which standard
///      users cannot turn off;
///   2. the user's own switch in the licence dialog (sealed_mode.json in the user data folder).
/// The environment variables and --sealed are read by <see cref="NetGuard.Sealed"/> itself.
/// </summary>
public static class SealedModePolicyService
{
    public const string UserPreferenceFileName = "sealed_mode.json";
    private static readonly string[] PolicyFileNames = { NetGuard.EnterprisePolicyFileName, "security_policy.json" };
    private const string InstallerPolicyFileName = "machine_security_policy.json";

    private static string? _policyDirOverride;
    private static string? _installerDirOverride;
    private static string? _userDirOverride;

    /// <summary>Raised after any change of the sealed state; may fire off the UI thread.</summary>
    public static event Action? StateChanged;

    public static void NotifyStateChanged() => StateChanged?.Invoke();

    public static string TitleShieldText => UiI18n.Pick("〔資安零外連封閉模式〕", "[Zero-egress sealed mode]", "〔外部通信ゼロの閉域モード〕");

    public static string MachinePolicyLockedNote => UiI18n.Pick(
        "已由機關資安政策全機鎖定封閉模式（標準使用者無法關閉）",
        "Sealed mode is locked machine-wide by the organisation's security policy (standard users cannot turn it off)",
        "組織のセキュリティポリシーにより閉域モードがマシン全体でロックされています（標準ユーザーは解除できません）");

    public sealed record Evaluation(bool IsSealedActive, bool IsMachinePolicyLocked, bool IsUserPreferenceOn, string MatchedPolicyPath, string Organization)
    {
        public bool CanStandardUserDisable => !IsMachinePolicyLocked;

        public string StatusSummaryText =>
            IsMachinePolicyLocked
                ? MachinePolicyLockedNote + (Organization.Length > 0 ? UiI18n.Pick("：", ": ", "：") + Organization : "") + " — " + MatchedPolicyPath
                : IsUserPreferenceOn
                    ? UiI18n.Pick("已由使用者於本機開啟封閉模式，可隨時於此關閉。", "Sealed mode was turned on by the user on this computer and can be turned off here at any time.", "ユーザーがこの PC で閉域モードを有効にしました。ここでいつでも解除できます。")
                    : NetGuard.Sealed
                        ? UiI18n.Pick("已由環境變數或啟動參數 --sealed 開啟封閉模式。", "Sealed mode was turned on by an environment variable or the --sealed startup argument.", "環境変数または起動引数 --sealed により閉域モードが有効です。")
                        : UiI18n.Pick("未啟用封閉模式：僅於使用者明確操作時對外連線。", "Sealed mode is off: outbound connections happen only on explicit user actions.", "閉域モードは無効です：外部接続はユーザーが明示的に操作したときのみ行います。");
    }

    /// <summary>"1", "true", "yes" or "on" (any case) count as set.</summary>
    public static bool IsSealedEnvSet(string envName)
    {
        var v = Environment.GetEnvironmentVariable(envName)?.Trim();
        return v is not null && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
            || v.Equals("yes", StringComparison.OrdinalIgnoreCase) || v.Equals("on", StringComparison.OrdinalIgnoreCase));
    }

    public static Evaluation Evaluate()
    {
        var locked = DetectMachineSecurityPolicy(out var path, out var org);
        var user = ReadFlag(Path.Combine(UserDir, UserPreferenceFileName), "sealed_mode");
        return new Evaluation(locked || user, locked, user, path, org);
    }

    /// <summary>Finds the first machine policy file that locks sealed mode on.</summary>
    public static bool DetectMachineSecurityPolicy(out string matchedPolicyPath, out string organization)
    {
        var candidates = PolicyFileNames.Select(n => Path.Combine(PolicyDir, n))
            .Append(Path.Combine(InstallerDir, InstallerPolicyFileName));
        foreach (var file in candidates)
        {
            if (ReadFlag(file, "sealed_locked", out organization) || ReadFlag(file, "sealed_mode_locked", out organization))
            {
                matchedPolicyPath = file;
                return true;
            }
        }
        matchedPolicyPath = "";
        organization = "";
        return false;
    }

    /// <summary>The user's own switch. Turning it off is refused while a machine policy locks sealed mode.</summary>
    public static bool TrySetUserSealedMode(bool enable, out string message)
    {
        if (!enable && DetectMachineSecurityPolicy(out _, out _))
        {
            message = MachinePolicyLockedNote;
            return false;
        }
        try
        {
            Directory.CreateDirectory(UserDir);
            File.WriteAllText(Path.Combine(UserDir, UserPreferenceFileName), JsonSerializer.Serialize(new Dictionary<string, bool> { ["sealed_mode"] = enable }));
        }
        catch (Exception ex)
        {
            message = OsErrorText.Describe(ex);
            return false;
        }
        // NetGuard keeps sealed mode in the process environment, so turning it off clears it there too.
        Environment.SetEnvironmentVariable(NetGuard.EnvName, enable ? "1" : null);
        Environment.SetEnvironmentVariable(NetGuard.CompatEnvName, enable ? "1" : null);
        NotifyStateChanged();
        message = enable
            ? UiI18n.Pick("已開啟資安零外連封閉模式。", "Zero-egress sealed mode is on.", "外部通信ゼロの閉域モードを有効にしました。")
            : UiI18n.Pick("已關閉封閉模式。", "Sealed mode is off.", "閉域モードを解除しました。");
        return true;
    }

    /// <summary>
    /// Called first at start-up: a sealed policy is copied into the process environment, where the
    /// calculation core reads it before it would contact any server.
    /// </summary>
    public static void SyncNativeEnvironmentVariables()
    {
        if (!Evaluate().IsSealedActive) return;
        Environment.SetEnvironmentVariable(NetGuard.EnvName, "1");
        Environment.SetEnvironmentVariable(NetGuard.CompatEnvName, "1");
    }

    internal static (string Policy, string Installer, string User) GetTestDirectoryOverrides()
        => (_policyDirOverride ?? "", _installerDirOverride ?? "", _userDirOverride ?? "");

    /// <summary>Test scopes only; an empty string restores the real location.</summary>
    internal static void SetTestDirectoryOverrides(string policyDir, string installerDir, string userDir)
    {
        _policyDirOverride = string.IsNullOrEmpty(policyDir) ? null : policyDir;
        _installerDirOverride = string.IsNullOrEmpty(installerDir) ? null : installerDir;
        _userDirOverride = string.IsNullOrEmpty(userDir) ? null : userDir;
    }

    private static string PolicyDir => _policyDirOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HydroStudio");

    private static string InstallerDir => _installerDirOverride ?? AppContext.BaseDirectory;

    private static string UserDir => _userDirOverride ?? UserDataPaths.RoamingRoot;

    private static bool ReadFlag(string file, string key) => ReadFlag(file, key, out _);

    /// <summary>True when the file is a JSON object whose key is JSON true; unreadable files count as absent.</summary>
    private static bool ReadFlag(string file, string key, out string organization)
    {
        organization = "";
        try
        {
            if (!File.Exists(file)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.True) return false;
            if (r.TryGetProperty("organization", out var o) && o.ValueKind == JsonValueKind.String) organization = o.GetString() ?? "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }
}
