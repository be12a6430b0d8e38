namespace HydroStudio;

/// <summary>計算核心（hy_ffi）包裝層的顯示用語：啟動完整性檢查與授權相關訊息。</summary>
internal static class NativeText
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string DeactivateUnsupported => P("此版計算核心不支援離線停用授權", "This calculation core does not support offline deactivation", "この計算コアはオフラインでのライセンス無効化に対応していません");
    public static string CoreDllMissingCheckInstall => P("找不到計算核心 hy_ffi.dll，請檢查安裝", "Calculation core hy_ffi.dll not found; check the installation", "計算コア hy_ffi.dll が見つかりません。インストールを確認してください");
    public static string IntegrityHostFailed(string code, string? file) => file is null
        ? P("主程式完整性檢查失敗（" + code + "）", "Host integrity check failed (" + code + ")", "ホスト整合性チェックに失敗しました（" + code + "）")
        : P("主程式完整性檢查失敗（" + code + "）：" + file, "Host integrity check failed (" + code + "): " + file, "ホスト整合性チェックに失敗しました（" + code + "）：" + file);
    public static string UiSessionRefused => P("計算核心拒絕了介面工作階段", "The calculation core refused the UI session", "計算コアが UI セッションを拒否しました");
    public static string StartupBlocked(string reason) => P("無法啟動：" + reason, "Cannot start: " + reason, "起動できません：" + reason);
    public static string StartupBlockedTitle => P("啟動受阻", "Startup blocked", "起動がブロックされました");
    public static string IntegrityDllMissing => P("找不到計算核心 hy_ffi.dll", "Calculation core hy_ffi.dll is missing", "計算コア hy_ffi.dll がありません");
    public static string IntegrityDllTooSmall(long bytes) => P($"計算核心檔案過小（{bytes} 位元組），可能已損毀", $"Calculation core file is too small ({bytes} bytes); it may be truncated", $"計算コアのファイルが小さすぎます（{bytes} バイト）。破損している可能性があります");
    public static string IntegrityVersionInvalid => P("計算核心版本字串無效", "Calculation core version string is invalid", "計算コアのバージョン文字列が無効です");
    public static string IntegrityNoStatus => P("計算核心未回傳授權狀態", "Calculation core returned no license status", "計算コアがライセンス状態を返しませんでした");
    public static string IntegrityStatusInvalid => P("授權狀態無效或未授權", "License status is invalid or unlicensed", "ライセンス状態が無効、または未ライセンスです");
    public static string IntegrityLoadFailed(string message) => P("載入計算核心失敗：" + message, "Failed to load the calculation core: " + message, "計算コアの読み込みに失敗しました：" + message);
}
