/*
 * Provides the visible text for a chart view: context-menu entries, empty-data and zoom hints, a
 * peak-reduction caption, a bar-band annotation, the CSV export license prompt and a trial
 * watermark. Each member passes Chinese, English and Japanese variants to P, which defers to
 * UiI18n.Pick to return one.
 */
namespace HydroStudio;

/// <summary>
/// Localized copy for the chart host's context menu, status hints and license gating.
/// </summary>
internal static class ChartViewText
{
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string MenuExportPng =>
        P("匯出圖片（PNG）…",
          "Export image (PNG)…",
          "画像を出力（PNG）…");

    public static string MenuExportCsv =>
        P("匯出資料（CSV）…",
          "Export data (CSV)…",
          "データを出力（CSV）…");

    public static string MenuResetView =>
        P("復原縮放與顯示全部系列",
          "Reset zoom and show all series",
          "ズームを戻して全系列を表示");

    public static string NoData =>
        P("（尚無資料：請先執行含出流管制之專案）",
          "(No data yet: run a project that includes runoff control first)",
          "（データがありません：流出抑制を含むプロジェクトを先に実行してください）");

    /// <summary>
    /// pct uses one decimal, while the peaks use 0.####, which keeps up to four decimals and drops
    /// trailing zeros. For example, 12.34567 becomes 12.3457 and 0.25 stays 0.25. unit goes in
    /// verbatim after the outflow peak.
    /// </summary>
    public static string PeakShaving(double pct, double peakIn, double peakOut, string unit)
        => P(
            $"削峰 {pct:0.0}%（{peakIn:0.####} → {peakOut:0.####} {unit}）",
            $"Peak reduction {pct:0.0}% ({peakIn:0.####} → {peakOut:0.####} {unit})",
            $"ピーク低減 {pct:0.0}%（{peakIn:0.####} → {peakOut:0.####} {unit}）");

    public static string Zoomed =>
        P("（已縮放：雙擊復原）",
          "(zoomed: double-click to reset)",
          "（拡大中：ダブルクリックで復元）");

    /// <summary>
    /// bars and darkCount are independent inputs; nothing here checks that darkCount does not
    /// exceed bars.
    /// </summary>
    public static string BarsAnnotation(string title, int bars, string darkLabel, int darkCount)
        => P(
            $"柱狀圖帶：{title}，{bars} 柱（{darkLabel} {darkCount} 柱）",
            $"Bar band: {title}, {bars} bars ({darkLabel} {darkCount} bars)",
            $"棒グラフ帯：{title}、{bars} 本（{darkLabel} {darkCount} 本）");

    /// <summary>
    /// The \n\n separates the license requirement from the paragraph about free features. The text
    /// ends as a yes-or-no question, so it suits a dialog that offers a choice rather than a plain
    /// notice.
    /// </summary>
    public static string CsvLicenseMessage =>
        P(
            "圖表數值明細（CSV）匯出需具備涵蓋本項目之正式授權。\n\n視窗內歷線圖縮放、十字線逐點查詢與洪峰標註維持免費開放；\n是否立即開啟「關於與授權管理」以啟用或升級正式授權？",
            "Exporting chart data (CSV) requires a full license that covers this item.\n\nZooming, crosshair readouts and peak labels in the hydrograph stay free;\nopen \"About & License\" now to activate or upgrade your license?",
            "グラフ数値明細（CSV）の出力には、この項目を含む正式ライセンスが必要です。\n\n画面内のハイドログラフの拡大縮小、十字線による読み取り、ピーク表示は引き続き無料です。\n今すぐ「バージョン情報とライセンス管理」を開いてライセンスを有効化またはアップグレードしますか？");

    public static string CsvLicenseTitle =>
        P("匯出資料需正式授權",
          "License required to export data",
          "データ出力には正式ライセンスが必要です");

    /// <summary>Trial-edition watermark text for chart images.</summary>
    public static string TrialWatermark =>
        P("試用評估版 ‧ 非供簽證送審",
          "Trial edition ‧ Not for certification or submission",
          "評価版 ‧ 技師認証・審査提出には使用できません");
}
