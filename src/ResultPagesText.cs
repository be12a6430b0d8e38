/*
 * Provides the result-area texts: the exported-file list and how to open those files, hints for
 * the map, section and chart rulers, feedback for edits and located items, and the pinned-scenario
 * comparison. Each member gives P its three language variants, and P defers to UiI18n.Pick.
 * Numbers are formatted by the interpolations here.
 */
namespace HydroStudio;

/// <summary>
/// 結果區的 UI 文字（tooltip、狀態列、方案比較），依目前語系以 UiI18n.Pick
/// 選取中文、英文或日文。
/// </summary>
internal static class ResultPagesText
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// shown is the number of listed items, rows the total item count, and files the file count.
    /// Japanese puts rows before shown, so the placeholders are used by name, not by position. For
    /// example, 5, 12, 30 gives "Showing 5 of 12 items · 30 files in total".
    /// </summary>
    public static string FilesInfo(int shown, int rows, int files) => P(
        $"顯示 {shown} / {rows} 項 · 共 {files} 個檔案",
        $"Showing {shown} of {rows} items · {files} files in total",
        $"{rows} 項目中 {shown} 項目を表示 · 全 {files} ファイル");

    public static string FilesInfoTip => P(
        "Shapefile 的 .shx、.dbf、.prj、.cpg 合併顯示，輸出時會一併包含。",
        "A Shapefile's .shx, .dbf, .prj and .cpg files are shown as one item and are always exported together.",
        "Shapefile の .shx・.dbf・.prj・.cpg はまとめて表示され、出力時にも一緒に含まれます。");

    public static string OpenFileTipReady => P(
        "以預設程式開啟；也可雙擊檔案列",
        "Open with the default program; you can also double-click a row",
        "既定のプログラムで開きます。行をダブルクリックしても開けます");

    public static string OpenFileTipNotReady => P(
        "先輸出目前完整結果，再選擇要開啟的檔案",
        "Export the current full results first, then choose a file to open",
        "先に現在の完全な結果を出力してから、開くファイルを選んでください");

    public static string ExportedFileMissing => P(
        "找不到輸出檔案，請重新輸出後再開啟。",
        "The exported file was not found. Export again, then open it.",
        "出力ファイルが見つかりません。再出力してから開いてください。");

    public static string OpenFileFailed(string error) =>
        P($"開啟檔案失敗：{error}", "Could not open the file: " + error, "ファイルを開けませんでした：" + error);

    public static string MapRulerHint => P(
        "量測兩點水平距、真北方位角、折線總長、多邊形面積與沿線地形高程剖面快覽小圖",
        "Measure the horizontal distance and true-north bearing between two points, polyline length, polygon area, and a quick terrain profile along the line",
        "2 点間の水平距離と真北方位角、折れ線の総延長、多角形の面積、線に沿った地形断面の簡易図を計測します");

    public static string SectionRulerHint => P(
        "量測任意兩點水平距 ΔX、垂直高程差 ΔZ、斜距 L 與坡度（% 及 1:N 坡比）",
        "Measure the horizontal distance ΔX, elevation difference ΔZ, slope distance L and grade (% and 1:N) between any two points",
        "任意の 2 点間の水平距離 ΔX、高低差 ΔZ、斜距離 L、勾配（% および 1:N）を計測します");

    public static string ChartRulerHint => P(
        "量測縱斷面兩點水平距、高程差、斜距與 % / 1:N 坡比；解鎖編修可直接上下拖拉人孔管底或道路變坡點",
        "Measure the horizontal distance, elevation difference, slope distance and % / 1:N grade between two points on the longitudinal profile; unlock editing to drag manhole inverts or road grade-change points up and down",
        "縦断上の 2 点間の水平距離・高低差・斜距離・% / 1:N 勾配を計測します。編集ロックを解除すると、マンホール管底や道路の勾配変化点を上下にドラッグできます");

    /// <summary>
    /// The 0.### format prints at most three decimals and drops trailing zeros, so 1.23456 shows as
    /// 1.235 and 2.0 as 2. The unit follows after a space.
    /// </summary>
    public static string SectionDimEdited(string input, double value, string unit) => P(
        $"✏\uFE0F 斷面原地算式改值完成：「{input}」= {value:0.###} {unit}（已寫入參數與復原堆疊）",
        $"✏\uFE0F Section dimension updated in place: “{input}” = {value:0.###} {unit} (written to the parameters and the undo history)",
        $"✏\uFE0F 断面寸法を直接編集しました：「{input}」= {value:0.###} {unit}（パラメータと元に戻す履歴に記録済み）");

    /// <summary>
    /// fields fills in the parameter-field count, and the location name is quoted in every variant.
    /// </summary>
    public static string LocatedBothWays(string location, int fields) => P(
        $"🎯 已雙向定位「{location}」：右側參數紅框閃爍（{fields} 欄）＋左側圖面紅色脈衝閃爍三次",
        $"🎯 Located “{location}” in both views: {fields} parameter field(s) flash red on the right, and the drawing pulses red three times on the left",
        $"🎯「{location}」を双方向で特定しました：右側のパラメータ欄（{fields} 件）が赤枠で点滅し、左側の図面が赤く 3 回点滅します");

    // ---- 方案並排比較 ----
    public static string PinButton => P("📌 釘選當前成果為比較基準", "📌 Pin current results as a baseline", "📌 現在の結果を比較基準として固定");

    /// <summary>
    /// The three-scenario limit is written into this text and into PinBadge, so a different limit
    /// needs both changed.
    /// </summary>
    public static string PinBadgeEmpty => P(
        "尚未釘選方案（最多並排比較甲／乙／丙三案：安全係數、工料、TWD/USD/JPY 造價與減碳率）",
        "No scenarios pinned yet (compare up to three side by side: factor of safety, quantities, TWD/USD/JPY cost and carbon reduction)",
        "固定したケースはありません（最大 3 案を並べて比較：安全率、数量、TWD/USD/JPY 工事費、CO₂ 削減率）");

    public static string OpenCompareButton => P(
        "開啟三方案決策台 ＆ 龍捲風敏感度圖 →",
        "Open the three-scenario decision board & tornado chart →",
        "3 ケース比較台とトルネード感度図を開く →");

    /// <summary>
    /// cost uses N0 (grouped, no decimals) and carbon uses N2 (grouped, two decimals), both in the
    /// current culture's format. Under an English culture, 1234567.8 shows as 1,234,568 and 3.14159
    /// as 3.14. The /3 after count is fixed text, not a parameter.
    /// </summary>
    public static string PinBadge(int count, string slot, string name, double cost, double carbon) => P(
        $"✅ 已釘選 {count}/3 組（最新：{slot}「{name}」，總造價 NT$ {cost:N0}，總碳排 {carbon:N2} tCO₂e）",
        $"✅ Pinned {count}/3 (latest: {slot} “{name}”, total cost NT$ {cost:N0}, total carbon {carbon:N2} tCO₂e)",
        $"✅ {count}/3 件を固定済み（最新：{slot}「{name}」、総工事費 NT$ {cost:N0}、総 CO₂ 排出量 {carbon:N2} tCO₂e）");

    public static string Pinned(string slot, string name) => P(
        $"📌 已釘選「{slot}：{name}」至並排比較台！",
        $"📌 Pinned “{slot}: {name}” to the side-by-side comparison board.",
        $"📌「{slot}：{name}」を並列比較台に固定しました。");

    public static string ScenarioTableInserted => P(
        "📄 已將《多方案工程經濟與減碳綜合比選表》插入正式計算書章節（已同步更新章節核取樹與預覽）",
        "📄 Inserted the multi-scenario cost and carbon comparison table into the calculation report (the chapter tree and preview are updated).",
        "📄「複数ケースの工事費・CO₂ 削減比較表」を計算書に挿入しました（章ツリーとプレビューも更新済み）。");
}
