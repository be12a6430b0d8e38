/*
 * Provides trilingual text for the 3D clipping and selection status, the split-view tabs and
 * empty-state hints, the detached floating window and interface zoom. Each member hands Chinese,
 * English and Japanese variants to UiI18n.Pick through P and is evaluated again on every read.
 * Parameterised members only format caller-supplied values. SplitPageLabels builds a new
 * eleven-item array in a fixed order on each access.
 */
using System.Linq;

namespace HydroStudio;

/// <summary>
/// 小型視窗與 3D 場景的 UI 文字：3D 剖切與選取狀態、分割檢視的頁籤名與空狀態提示、
/// 獨立浮動視窗的版頭與狀態列、介面縮放對話。
/// </summary>
internal static class ViewExtrasText
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // ---------------------------------------------------------------- 剖視／場景
    public static string StrataCapped(int strata) => P(
        $"地形與 {strata} 層地下地層切口封至基準高程",
        $"terrain and {strata} subsurface strata capped at the base elevation",
        $"地形と地下 {strata} 層の切断面を基準標高まで閉合");

    public static string TerrainCapped => P(
        "地形切口封至模型台基準高程",
        "terrain section capped at the model base elevation",
        "地形の切断面をモデル台の基準標高まで閉合");

    /// <summary>
    /// P0 turns the fraction into a whole percentage in the current culture, so 0.42 gives 42%
    /// under en-US; quads is printed as a plain integer.
    /// </summary>
    public static string ClipDesc(string axis, double fraction, string capDesc, int quads) => P(
        $"剖切：{axis} ≤ 平面（範圍之 {fraction:P0}）；{capDesc}（{quads} 面）",
        $"Clip: {axis} ≤ plane ({fraction:P0} of extent); {capDesc} ({quads} faces)",
        $"切断：{axis} ≤ 平面（範囲の {fraction:P0}）；{capDesc}（{quads} 面）");

    /// <summary>
    /// This has the same layout as ClipDesc, plus a reversed marker inside the parentheses; the
    /// caller decides which of the two applies.
    /// </summary>
    public static string ClipDescReversed(string axis, double fraction, string capDesc, int quads) => P(
        $"剖切：{axis} ≤ 平面（範圍之 {fraction:P0}，反向）；{capDesc}（{quads} 面）",
        $"Clip: {axis} ≤ plane ({fraction:P0} of extent, reversed); {capDesc} ({quads} faces)",
        $"切断：{axis} ≤ 平面（範囲の {fraction:P0}、反転）；{capDesc}（{quads} 面）");

    public static string SceneSelectSource => P("3D 選取", "3D selection", "3D で選択");

    /// <summary>
    /// The node and prefix are inserted verbatim; Chinese and Japanese wrap the node in corner
    /// brackets, English in ASCII quotes.
    /// </summary>
    public static string ScenePicked(string node, string prefix) => P(
        $"已選取 3D 物件「{node}」：參數面板只列 {prefix}（按「顯示全部」恢復）",
        $"Selected 3D object \"{node}\": the parameter panel lists only {prefix} (click \"Show All\" to restore)",
        $"3D オブジェクト「{node}」を選択しました。パラメータパネルには {prefix} のみ表示しています（「すべて表示」で元に戻ります）");

    /// <summary>
    /// This is the counterpart of ScenePicked for a node with no parameter element, so there is no
    /// prefix to report.
    /// </summary>
    public static string ScenePickedNoElement(string node) => P(
        $"已選取 3D 物件「{node}」（無對應之參數元件）",
        $"Selected 3D object \"{node}\" (no matching parameter element)",
        $"3D オブジェクト「{node}」を選択しました（対応するパラメータ要素はありません）");

    // ---------------------------------------------------------------- 分割檢視頁籤
    public static string[] SplitPageLabels => new[]
    {
        P("總覽", "Overview", "概要"),
        P("流量歷線", "Hydrographs", "ハイドログラフ"),
        P("GIS／淹水地圖", "GIS / flood map", "GIS・浸水マップ"),
        P("邊坡剖面", "Slope sections", "斜面断面"),
        P("3D 動畫", "3D animation", "3D アニメーション"),
        P("法規檢核", "Code checks", "基準照査"),
        P("方案比較", "Scenarios", "ケース比較"),
        P("計算書", "Report", "計算書"),
        P("專案檔 (TOML)", "Project file (TOML)", "プロジェクトファイル (TOML)"),
        P("輸出檔", "Output files", "出力ファイル"),
        P("工程工具箱", "Toolbox", "ツール箱"),
    };

    /// <summary>左欄沒有另一個目標欄可切換時的回饋（獨立浮動視窗已存在、或在另一個浮動視窗內）。</summary>
    public static string AlreadyFloating(string page) => P(
        "「" + page + "」目前已在獨立浮動視窗開啟",
        "\"" + page + "\" is already open in a floating window",
        "「" + page + "」は既にフローティングウィンドウで開いています");

    public static string HintRunning => P("計算完成後會在這裡並排顯示結果。", "Results will appear here side by side when the calculation finishes.", "計算が完了すると、ここに結果が並べて表示されます。");

    /// <summary>
    /// The page names are inserted as given, so they appear in whatever language the caller built
    /// them in; items read from SplitPageLabels come out in the current language.
    /// </summary>
    public static string HintNoResults(string tomlPage, string toolsPage) => P(
        $"按 F5 執行計算後即可在此並排對照結果，或於上方「副視圖」選單改選「{tomlPage}」或「{toolsPage}」。",
        $"Press F5 to run the calculation and compare results here, or choose \"{tomlPage}\" or \"{toolsPage}\" from the Secondary View menu above.",
        $"F5 で計算を実行すると、ここで結果を並べて比較できます。上の「サブ画面」メニューで「{tomlPage}」または「{toolsPage}」を選ぶこともできます。");

    public static string HintNoSlopes => P("目前專案沒有邊坡剖面資料。", "This project has no slope section data.", "このプロジェクトには斜面断面データがありません。");

    /// <summary>
    /// This is one of two no-scenario hints; it names fast preview as the reason and tells the user
    /// to turn it off.
    /// </summary>
    public static string HintFastNoScenarios => P(
        "快速預覽略過方案比較與敏感度掃描。關閉快速預覽後按 F5 計算。",
        "Fast preview skips scenario comparison and sensitivity scans. Turn off fast preview and press F5.",
        "高速プレビューではケース比較と感度スキャンを省略します。高速プレビューをオフにして F5 で計算してください。");

    public static string HintNoScenarios => P(
        "目前專案未設定方案比較或敏感度掃描。",
        "This project has no scenario comparison or sensitivity scan.",
        "このプロジェクトにはケース比較・感度スキャンが設定されていません。");

    // ---------------------------------------------------------------- 獨立浮動視窗
    public static string DetachedLabel => P("獨立雙螢幕視窗：", "Floating window:", "独立ウィンドウ：");

    public static string DetachedRun => P("▶ 重算 (F5)", "▶ Recalculate (F5)", "▶ 再計算 (F5)");

    public static string DetachedRunTip => P(
        "直接觸發主視窗執行計算並即時更新此視窗",
        "Runs the calculation in the main window and updates this window",
        "メインウィンドウで計算を実行し、このウィンドウを更新します");

    public static string DetachedDockTip => P(
        "關閉此獨立視窗並將視圖無損放回主視窗",
        "Closes this window and returns the view to the main window",
        "このウィンドウを閉じ、ビューをメインウィンドウに戻します");

    /// <summary>
    /// This is the title without a project; DetachedTitleWithProject adds the project name,
    /// inserted as given, inside brackets.
    /// </summary>
    public static string DetachedTitle(string page) => P(
        "HyGeoWorks 副螢幕視窗 — " + page,
        "HyGeoWorks floating window — " + page,
        "HyGeoWorks サブウィンドウ — " + page);

    public static string DetachedTitleWithProject(string page, string project) => P(
        $"HyGeoWorks 副螢幕視窗 — {page}（{project}）",
        $"HyGeoWorks floating window — {page} ({project})",
        $"HyGeoWorks サブウィンドウ — {page}（{project}）");

    /// <summary>
    /// The page is concatenated inside quotes or corner brackets exactly as passed.
    /// </summary>
    public static string Detached(string page) => P(
        "已將「" + page + "」拆出至獨立視窗（可拖曳至第二螢幕對照，改參數與 F5 計算皆即時同步）",
        "Moved \"" + page + "\" to a floating window (drag it to a second monitor; parameter edits and F5 runs stay in sync)",
        "「" + page + "」を独立ウィンドウに分離しました（2 台目のモニターへドラッグできます。パラメータ変更と F5 計算は同期されます）");

    public static string Docked => P(
        "獨立浮動視窗已歸位回主視窗",
        "The floating window has been docked back to the main window",
        "フローティングウィンドウをメインウィンドウに戻しました");

    // ---------------------------------------------------------------- 介面縮放
    public static string ZoomDefault => P("100%（標準預設 · Ctrl+0）", "100% (default · Ctrl+0)", "100%（標準 · Ctrl+0）");

    /// <summary>
    /// This describes the same Ctrl+0 reset that ZoomDefault labels as 100%.
    /// </summary>
    public static string ZoomShortcutHint => P(
        "快捷鍵：Ctrl + 加號 放大 ／ Ctrl + 減號 縮小 ／ Ctrl + 0 重設",
        "Shortcuts: Ctrl + Plus zoom in / Ctrl + Minus zoom out / Ctrl + 0 reset",
        "ショートカット：Ctrl + プラス 拡大 ／ Ctrl + マイナス 縮小 ／ Ctrl + 0 リセット");

    /// <summary>
    /// The minWidth value uses the 0 format, so it prints rounded to a whole pixel count, and
    /// 1279.6 shows as 1280 px; both percentages are integers printed as is.
    /// </summary>
    public static string ZoomLimited(int requestedPct, double minWidth, int appliedPct) => P(
        $"視窗寬度不足以使用 {requestedPct}%（縮放後版面寬度需至少 {minWidth:0} px）；已套用 {appliedPct}%。請放大視窗或改用較高解析度之螢幕",
        $"The window is too narrow for {requestedPct}% (the zoomed layout needs at least {minWidth:0} px); {appliedPct}% was applied. Enlarge the window or use a higher-resolution display.",
        $"ウィンドウ幅が不足しているため {requestedPct}% は使用できません（拡大後のレイアウトには {minWidth:0} px 以上が必要です）。{appliedPct}% を適用しました。ウィンドウを広げるか、高解像度のディスプレイを使用してください。");
}
