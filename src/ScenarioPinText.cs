/*
 * Supplies the trilingual text of the scenario pin-and-compare board and its report table. Every
 * member hands Chinese, English and Japanese variants to UiI18n.Pick through P. Being
 * expression-bodied, each member is evaluated again on every read, so nothing is cached across a
 * language change. Slot and Name translate fixed Chinese identifiers through two dictionaries via
 * Lookup and leave unlisted or custom text untouched.
 */
using System.Collections.Generic;

namespace HydroStudio;

/// <summary>
/// 多方案釘選並排比較視窗的 UI 文字與 Markdown 報告表格文字，依執行語系輸出。
///
/// 核心計算層回傳的方案名稱、比較基準顯示與工況註記仍是中文識別字串（它們同時作為比對
/// 金鑰，不能在核心翻譯）；本類把已知的方案插槽（方案甲／方案乙／方案丙）、預設方案說明
/// 名稱（基準設計案／優化替代案一／減碳替代案二）對應為顯示文字。
/// </summary>
internal static class ScenarioPinText
{
    /// <summary>
    /// The argument order is zh, en, ja, so each entry below reads as one row per language.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string BoardTitle => P(
        "📌 三方案釘選並排決策台（甲／乙／丙）",
        "📌 Three-scenario pin & compare board (A / B / C)",
        "📌 3 ケース固定・並列比較ボード（A／B／C）");

    public static string NameInputTip => P(
        "選填方案說明名稱（如：原設計懸臂牆、加勁格網減碳案）",
        "Optional scenario name (e.g., original cantilever wall, geogrid low-carbon option)",
        "ケース名（任意。例：当初設計の片持ち擁壁、補強土低炭素案）");

    public static string PinButton => P(
        "📌 釘選當前成果為比較基準",
        "📌 Pin current results for comparison",
        "📌 現在の結果を比較用に固定");

    public static string InsertReportButton => P(
        "📄 一鍵插入《多方案工程經濟與減碳綜合比選表》至計算書",
        "📄 Insert the multi-scenario cost & carbon comparison table into the calculation report",
        "📄 複数ケースの経済性・低炭素比較表を計算書に挿入");

    public static string ClearButton => P("清空釘選", "Clear pins", "固定を解除");

    public static string InitialHint => P(
        "尚未釘選方案 — 調整設計前後點擊「📌 釘選當前成果為比較基準」，最多並排比較方案甲、方案乙、方案丙（含安全係數、工料、TWD/USD/JPY 三幣造價與減碳率）。",
        "No scenarios pinned yet — click \"📌 Pin current results for comparison\" before and after design changes to compare up to three scenarios (A, B, C) side by side: factor of safety, quantities, cost in TWD/USD/JPY and carbon reduction.",
        "固定されたケースはありません — 設計変更の前後に「📌 現在の結果を比較用に固定」をクリックすると、ケースA・B・C の最大 3 ケースを並べて比較できます（安全率、数量、TWD/USD/JPY の工事費、CO₂ 削減率）。");

    public static string EmptyHint => P(
        "尚未釘選方案 — 點擊上方「📌 釘選當前成果為比較基準」開始並排比選。",
        "No scenarios pinned yet — click \"📌 Pin current results for comparison\" above to start comparing.",
        "固定されたケースはありません — 上の「📌 現在の結果を比較用に固定」をクリックして比較を開始してください。");

    /// <summary>
    /// The slot and name are inserted as given and are not translated here; for non-Chinese output
    /// they need to pass through Slot and Name first to avoid mixed languages.
    /// </summary>
    public static string PinnedStatus(int count, string slot, string name) => P(
        $"目前已釘選 {count} / 3 組方案（基準：{slot}「{name}」）。減碳優於基準者自動以綠字標示：",
        $"{count} of 3 scenarios pinned (baseline: {slot} \"{name}\"). Scenarios with lower carbon than the baseline are shown in green:",
        $"{count} / 3 ケースを固定中（基準：{slot}「{name}」）。基準より CO₂ が少ないケースは緑色で表示します：");

    public static string BarFs => P("安全係數 FS", "Factor of safety FS", "安全率 FS");
    public static string BarConcrete => P("混凝土 (m³)", "Concrete (m³)", "コンクリート (m³)");
    public static string BarCost => P("總造價 (萬 TWD)", "Total cost (10k TWD)", "総工事費 (万 TWD)");
    public static string BarCarbon => P("總碳排 (tCO₂e)", "Total carbon (tCO₂e)", "総排出量 (tCO₂e)");

    /// <summary>
    /// English joins with an ASCII colon and a space, while Chinese and Japanese use a full-width
    /// colon with no space; SlotHeader and SlotHeaderBaseline follow the same rule.
    /// </summary>
    public static string LegendEntry(string slot, string name) => P(slot + "：" + name, slot + ": " + name, slot + "：" + name);

    public static string RowHeader => P("並排評估項目", "Comparison item", "比較項目");
    public static string SlotHeader(string slot, string name) => P(slot + "：" + name, slot + ": " + name, slot + "：" + name);
    public static string SlotHeaderBaseline(string slot, string name) => P(slot + "：" + name + "［基準］", slot + ": " + name + " [baseline]", slot + "：" + name + "［基準］");

    public static string RowMetric => P("核心安全係數／指標", "Governing FS / metric", "主要安全率・指標");
    public static string RowUtilization => P("控制利用率與檢核", "Governing utilization & checks", "支配的利用率・照査");
    /// <summary>
    /// The percent is printed with one decimal, so 87.26 gives 87.3%; ok and ng are the counts
    /// shown as OK and NG.
    /// </summary>
    public static string Utilization(double percent, int ok, int ng) =>
        P($"利用率 {percent:0.0}%（{ok} OK / {ng} NG）", $"Utilization {percent:0.0}% ({ok} OK / {ng} NG)", $"利用率 {percent:0.0}%（{ok} OK / {ng} NG）");
    public static string RowConcrete => P("混凝土方數（m³）", "Concrete volume (m³)", "コンクリート量（m³）");
    public static string RowRebar => P("鋼筋噸數（t）", "Rebar (t)", "鉄筋量（t）");
    public static string RowEarthwork => P("挖填土方量（m³）", "Cut & fill (m³)", "切土・盛土量（m³）");
    public static string RowCost => P("工程總造價（TWD／USD／JPY）", "Total construction cost (TWD / USD / JPY)", "総工事費（TWD／USD／JPY）");
    public static string RowCarbon => P("全生命週期總碳排（tCO₂e）", "Life-cycle total carbon (tCO₂e)", "ライフサイクル総排出量（tCO₂e）");
    /// <summary>
    /// N2 prints two decimals with the current culture's group separator, so 1234.5 gives 1,234.50
    /// under en-US.
    /// </summary>
    public static string CarbonBaseline(double ton) =>
        P($"{ton:N2} tCO₂e（基準 0.0%）", $"{ton:N2} tCO₂e (baseline 0.0%)", $"{ton:N2} tCO₂e（基準 0.0%）");
    /// <summary>
    /// The pct value is printed as passed, so the arrow and wording carry the direction: pass the
    /// magnitude, and 12.34 shows as ▼ 12.3%.
    /// </summary>
    public static string CarbonReduced(double ton, double pct) =>
        P($"{ton:N2} tCO₂e（▼ 減碳 {pct:0.0}%）", $"{ton:N2} tCO₂e (▼ {pct:0.0}% less carbon)", $"{ton:N2} tCO₂e（▼ 削減 {pct:0.0}%）");
    public static string CarbonIncreased(double ton, double pct) =>
        P($"{ton:N2} tCO₂e（▲ 增碳 {pct:0.0}%）", $"{ton:N2} tCO₂e (▲ {pct:0.0}% more carbon)", $"{ton:N2} tCO₂e（▲ 増加 {pct:0.0}%）");
    public static string CarbonFlat(double ton) =>
        P($"{ton:N2} tCO₂e（持平 0.0%）", $"{ton:N2} tCO₂e (no change 0.0%)", $"{ton:N2} tCO₂e（横ばい 0.0%）");

    /// <summary>
    /// Only these three slot identifiers are translated; any other slot text is displayed exactly
    /// as passed.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ja)> SlotMap = new()
    {
        ["方案甲"] = ("Scenario A", "ケースA"),
        ["方案乙"] = ("Scenario B", "ケースB"),
        ["方案丙"] = ("Scenario C", "ケースC"),
    };

    /// <summary>
    /// The Japanese value for 基準設計案 is the same characters, so that name looks unchanged in
    /// Japanese mode.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ja)> DefaultNameMap = new()
    {
        ["基準設計案"] = ("Baseline design", "基準設計案"),
        ["優化替代案一"] = ("Optimized alternative 1", "最適化代替案1"),
        ["減碳替代案二"] = ("Low-carbon alternative 2", "低炭素代替案2"),
    };

    /// <summary>方案插槽中文識別字串（方案甲／方案乙／方案丙）→ 顯示語系；未知文字原樣回傳。</summary>
    public static string Slot(string slotZh) => Lookup(SlotMap, slotZh);

    /// <summary>預設方案說明名稱（基準設計案／優化替代案一／減碳替代案二）→ 顯示語系；自訂名稱原樣回傳。</summary>
    public static string Name(string nameZh) => Lookup(DefaultNameMap, nameZh);

    /// <summary>
    /// The null-or-empty guard runs before TryGetValue, which throws on a null key. A miss returns
    /// zh, and a hit returns En if IsEn is set and Ja otherwise; for example, 方案乙 in Japanese mode
    /// gives ケースB.
    /// </summary>
    private static string Lookup(Dictionary<string, (string En, string Ja)> map, string zh)
    {
        if (UiI18n.IsZh || string.IsNullOrEmpty(zh)) return zh;
        return map.TryGetValue(zh, out var p) ? (UiI18n.IsEn ? p.En : p.Ja) : zh;
    }
}
