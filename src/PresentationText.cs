/*
 * Provides the three-language text for presentation mode: the token shown in place of commercial
 * amounts, the "More ▾" menu items, status-bar messages when the mode is switched, and the labels
 * for pages floated onto a second monitor. Every member goes through P, which hands the Chinese,
 * English and Japanese variants to UiI18n.Pick, so the result follows the language active at the
 * moment of the call.
 */
namespace HydroStudio;

// 簡報投影模式：遮罩星號與選單之三語字串（toolbar 導向）
internal static class PresentationText
{
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// The same wording is used in all contexts where an amount is hidden, with full-width brackets
    /// in Chinese and Japanese and square brackets in English.
    /// </summary>
    public static string MaskToken => P("【簡報模式已隱藏商務金額】", "[Amount hidden in presentation mode]", "【プレゼンモードにより金額非表示】");

    // ---- toolbar「更多 ▾」內的簡報選單項目 ----
    public static string MenuExit => P("✕ 退出簡報／答辯投影模式 (Ctrl+Shift+P)", "✕ Exit presentation / review projection mode (Ctrl+Shift+P)", "✕ プレゼン・審査説明投影モードを終了 (Ctrl+Shift+P)");
    public static string MenuEnter => P("📽 啟動簡報／答辯投影防洩密模式 (Ctrl+Shift+P)", "📽 Start presentation / review masking mode (Ctrl+Shift+P)", "📽 プレゼン・審査説明用マスクモードを開始 (Ctrl+Shift+P)");
    /// <summary>
    /// percent is printed as given; the recommended variant differs only by its suffix.
    /// </summary>
    public static string MenuScale(int percent) => P($"投影圖面字級與線寬放大：{percent}%", $"Projection text & line scale: {percent}%", $"投影時の文字・線幅の拡大：{percent}%");
    public static string MenuScaleRecommended(int percent) => P($"投影圖面字級與線寬放大：{percent}%（建議預設）", $"Projection text & line scale: {percent}% (recommended)", $"投影時の文字・線幅の拡大：{percent}%（推奨）");
    public static string MenuFloatReport => P("📄 拆出「計算書即時預覽」至副螢幕常駐", "📄 Float \"Live report preview\" on a second monitor", "📄 「計算書プレビュー」をサブモニターに常駐表示");
    public static string MenuFloatSection => P("📐 拆出「工程剖面／配筋詳圖」至副螢幕常駐", "📐 Float \"Sections / reinforcement details\" on a second monitor", "📐 「断面・配筋詳細図」をサブモニターに常駐表示");
    public static string MenuFloatScene => P("🌐 拆出「三維動態場景」至副螢幕常駐", "🌐 Float \"3D animated scene\" on a second monitor", "🌐 「3D 動的シーン」をサブモニターに常駐表示");
    public static string MenuDockAll => P("📌 將所有副螢幕浮動視窗一鍵歸位主視窗", "📌 Dock all floating windows back to the main window", "📌 すべてのフローティングウィンドウをメインウィンドウに戻す");

    /// <summary>
    /// title is wrapped with an "open, click to dock" note, so the same item both shows the
    /// floating state and offers to dock it.
    /// </summary>
    public static string MenuOpened(string title) => P($"{title}（已開啟 · 點選歸位）", $"{title} (open · click to dock)", $"{title}（表示中 · クリックで戻す）");

    // ---- 切換與編輯器遮罩狀態列 ----
    public static string Enabled => P(
        "📽 已啟用「審查答辯／業主簡報投影防洩密模式」：商務金額與內部批註已全數遮罩，圖面高對比與字級已連動放大。",
        "📽 Review / client presentation masking mode is on: commercial amounts and internal notes are masked, and drawings use high contrast with enlarged text.",
        "📽 「審査説明・発注者プレゼン用マスクモード」を有効にしました。金額と社内メモをすべてマスクし、図面を高コントラスト・拡大文字に切り替えました。");
    public static string Disabled => P("已退出簡報投影模式，商務欄位與原介面佈局已無損還原。", "Exited presentation mode; commercial fields and the original layout have been restored.", "プレゼン投影モードを終了し、金額欄と元の画面レイアウトを復元しました。");
    /// <summary>
    /// token goes on its own first line, followed by a newline and the explanation.
    /// </summary>
    public static string EditorMaskNotice(string token) => P(
        $"{token}\n簡報與審查答辯期間已自動保護隱藏專案原始碼，防止單價、費率與內部品管批註外洩。",
        $"{token}\nThe project source is hidden during presentations and reviews to protect unit prices, rates and internal quality control notes.",
        $"{token}\nプレゼン・審査説明中は、単価・料率・社内品質管理メモの漏えいを防ぐため、プロジェクトのソースを非表示にしています。");

    // ---- 雙螢幕常駐視窗 ----
    public static string PageReport => P("計算書即時預覽", "Live report preview", "計算書プレビュー");
    public static string PageSection => P("工程剖面／配筋詳圖", "Sections / reinforcement details", "断面・配筋詳細図");
    public static string PageScene => P("三維動態場景", "3D animated scene", "3D 動的シーン");
    /// <summary>
    /// This is the numbered label for a page with no fixed name; pageIdx is printed as given.
    /// </summary>
    public static string PageGeneric(int pageIdx) => P($"視圖 {pageIdx}", $"View {pageIdx}", $"ビュー {pageIdx}");
    public static string FloatingBarTitle(string page) => P($"🖥 雙螢幕常駐 — {page}", $"🖥 Second monitor — {page}", $"🖥 デュアルモニター常駐 — {page}");
    public static string FloatingRun => P("▶ 同步重算 (F5)", "▶ Recalculate (F5)", "▶ 同期再計算 (F5)");
    public static string DockToMain => P("📌 歸位主視窗", "📌 Dock to main window", "📌 メインウィンドウに戻す");
    /// <summary>
    /// The product name at the front is not translated; only the rest of the title changes with the
    /// language.
    /// </summary>
    public static string FloatingWindowTitle(string page) => P($"HyGeoWorks 副螢幕常駐 — {page}", $"HyGeoWorks second monitor — {page}", $"HyGeoWorks サブモニター — {page}");
    public static string FloatingOpened(string page) => P(
        $"已將「{page}」拆出至雙螢幕常駐視窗（自動記憶座標並支援跨螢幕清晰縮放）",
        $"Moved \"{page}\" to a second-monitor window (position is remembered; crisp scaling across monitors)",
        $"「{page}」をデュアルモニター用ウィンドウに分離しました（位置を記憶し、モニター間で鮮明に拡大縮小します）");
}
