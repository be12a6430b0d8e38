/*
 * Holds short status lines, reason phrases, language names and menu captions for the help page and
 * the main window, each chosen from Chinese, English and Japanese text through UiI18n at the
 * moment it is read. Properties are recomputed on every access. The reason phrases are plain
 * strings that StatusNeedsAction can place after its localised prefix.
 */
using System;

namespace HydroStudio;

/// <summary>
/// 「使用說明」分頁與主視窗共用、綁定譯文字典的簡短句；
/// 由 UiI18n 統一切換。
/// </summary>
internal static class HelpUiText
{
    /// <summary>
    /// Uses the same Chinese, English, Japanese order as the other text class, and all three
    /// strings are built before one is picked.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string NoProjectOpen => P("尚未開啟專案", "No project open", "プロジェクト未選択");

    public static string ReasonInputErrors(int count) =>
        P($"有 {count} 項必填缺漏或輸入格式待修正",
          $"{count} required field(s) missing or input format error(s) to fix",
          $"必須項目の未入力または入力形式の誤りが {count} 件あります");

    public static string ReasonFailingChecks(int count) =>
        P($"有 {count} 項法規或設計檢核不符合（請點選查看）",
          $"{count} regulatory or design check(s) failing (click to view)",
          $"法令・設計照査の不適合が {count} 件あります（クリックして確認）");

    public static string ReasonSchemaError =>
        P("專案檔解析有誤，請先修正語法",
          "The project file could not be parsed; fix the syntax first",
          "プロジェクトファイルの解析に失敗しました。先に構文を修正してください");

    /// <summary>
    /// The reason is concatenated unchanged; in English, passing ReasonInputErrors(3) gives
    /// "Status: action required — 3 required field(s) missing or input format error(s) to fix".
    /// </summary>
    public static string StatusNeedsAction(string reason) =>
        P("狀態：需處理 — " + reason, "Status: action required — " + reason, "状態：要対応 — " + reason);

    public static string StatusNotUsed =>
        P("狀態：本案目前未啟用此階段模組",
          "Status: this step's modules are not used in this project",
          "状態：このプロジェクトではこの段階のモジュールを使用していません");

    public static string StatusAwaitRun =>
        P("狀態：已設定參數，待按 F5 執行計算檢核",
          "Status: parameters set; press F5 to run the calculation and checks",
          "状態：パラメータ設定済み。F5 で計算・照査を実行してください");

    public static string StatusStale =>
        P("狀態：參數已變更尚未重算，請按 F5 更新結果",
          "Status: parameters changed since the last run; press F5 to update the results",
          "状態：パラメータが変更され、まだ再計算していません。F5 で結果を更新してください");

    /// <summary>
    /// The count is inserted as given, so zero produces "Status: calculated, 0 check(s) passed".
    /// </summary>
    public static string StatusPassed(int count) =>
        P($"狀態：已完成計算且通過 {count} 項檢核",
          $"Status: calculated, {count} check(s) passed",
          $"状態：計算済み、{count} 件の照査に合格");

    public static string StatusReady =>
        P("狀態：已完成設定並計算就緒", "Status: set up and calculated", "状態：設定済み・計算済み");

    /// <summary>說明分頁語言下拉清單的選項名稱。</summary>
    public static string LanguageZh => P("繁體中文", "Traditional Chinese (繁體中文)", "中国語（繁体字）");

    /// <summary>
    /// The Chinese and Japanese branches both show the native name "日本語", and English adds it in
    /// parentheses, so the option reads the same native name in every language.
    /// </summary>
    public static string LanguageJa => P("日本語", "Japanese (日本語)", "日本語");

    // ===== 選單項目 =====
    public static string MenuChangeCompare =>
        P("⚖\uFE0F 變更設計專案檔比對工具（第 19 條）…", "⚖\uFE0F Design Change Comparison (Article 19)…", "⚖\uFE0F 設計変更プロジェクト比較ツール（第 19 条）…");

    public static string MenuRaftPump =>
        P("🏢 都會筏基分倉滯洪與抽排配算精靈…", "🏢 Urban Raft-Foundation Detention & Pumping Wizard…", "🏢 都市型べた基礎の分室貯留・排水ポンプ配分ウィザード…");
}
