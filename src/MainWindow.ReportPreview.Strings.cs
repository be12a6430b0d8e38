/*
 * Supplies the localized messages for the report preview's chapter selection, for writing the
 * chosen chapters back to the [report] settings, and for printing and PDF export. Every member
 * passes three fixed translations to UiI18n.Pick through the private helper P, always in the order
 * Chinese, English, Japanese. Counts, page totals and error texts are spliced into all three
 * variants before the choice is made, so every call builds all three strings.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Microsoft.Win32;

namespace HydroStudio;

/// <summary>
/// Static class with no fields; each member is expression-bodied, so every read calls UiI18n.Pick
/// again rather than returning text cached from an earlier call.
/// </summary>
internal static class ReportPreviewText
{
    // 章節核取面板的狀態列與確認訊息。
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// Example: ChaptersSelected(3, 10) gives "3 of 10 chapters selected" in English. The Japanese
    /// wording names the total before the selected count, but the parameter order is still
    /// selected, then total.
    /// </summary>
    public static string ChaptersSelected(int selected, int total)
        => P($"已選 {selected} / {total} 章", $"{selected} of {total} chapters selected", $"{total} 章中 {selected} 章を選択");

    public static string SelectedAll(int count)
        => P($"已全選全部 {count} 個計算書章節。", $"Selected all {count} report chapters.", $"計算書の全 {count} 章を選択しました。");

    public static string SummaryOnly
        => P("已篩選為「檢核摘要與結論」相關章節，可直接預覽、列印或匯出精簡送審摘錄 PDF。",
             "Filtered to the check summary and conclusion chapters; you can preview, print or export a concise submission excerpt as PDF.",
             "「照査要約・結論」に関連する章に絞り込みました。そのままプレビュー・印刷するか、審査提出用の抜粋 PDF を出力できます。");

    public static string SyncNoProject => P("尚未開啟專案，無法寫回 [report] 設定。", "No project is open, so the [report] settings cannot be written back.", "プロジェクトが開かれていないため、[report] 設定に書き戻せません。");
    public static string SyncNoChapters => P("請先執行計算產生計算書章節後，再同步寫回 [report]。", "Run a calculation to generate the report chapters first, then sync them to [report].", "先に計算を実行して計算書の章を生成してから、[report] に反映してください。");
    public static string SyncNeedOne => P("請至少勾選一個章節後再寫回 [report].chapters。", "Select at least one chapter before writing to [report].chapters.", "[report].chapters に書き戻す前に、少なくとも 1 つの章を選択してください。");
    /// <summary>
    /// The error text is appended verbatim after the prefix, with no trimming or quoting. Under C#
    /// string concatenation a null error adds nothing, which leaves just the prefix.
    /// </summary>
    public static string SyncFailed(string error) => P("寫回 [report].chapters 失敗：" + error, "Could not write [report].chapters: " + error, "[report].chapters への書き戻しに失敗しました：" + error);
    public static string SyncedAll
        => P("已同步寫回 [report]：輸出全部章節（已清除 chapters 篩選；可按 Ctrl+S 儲存）。",
             "Synced to [report]: all chapters are exported (the chapters filter was cleared; press Ctrl+S to save).",
             "[report] に反映しました：全章を出力します（chapters の絞り込みを解除しました。Ctrl+S で保存できます）。");
    public static string SyncedSome(int count)
        => P($"已將 {count} 個勾選章節關鍵字寫回 [report].chapters（下次按 F5 輸出 DOCX／HTML 亦同步套用）。",
             $"Wrote {count} selected chapter keywords to [report].chapters (they also apply to the DOCX/HTML export after the next F5).",
             $"選択した {count} 章のキーワードを [report].chapters に書き戻しました（次回 F5 で出力する DOCX／HTML にも適用されます）。");

    public static string NothingToPrint => P("尚無計算書內容可列印，請先開啟專案並按 F5 執行計算。", "There is no report content to print yet. Open a project and press F5 to calculate first.", "印刷する計算書がまだありません。先にプロジェクトを開き、F5 で計算を実行してください。");
    /// <summary>
    /// PrintSent and PrintSentTrial take the same page count, and the caller picks between them.
    /// Only the trial wording mentions the watermark and the removed certification block.
    /// </summary>
    public static string PrintSent(int pages) => P($"已送出計算書列印工作（共 {pages} 頁）。", $"Sent the calculation report to the printer ({pages} pages).", $"計算書の印刷ジョブを送信しました（全 {pages} ページ）。");
    public static string PrintSentTrial(int pages)
        => P($"已送出內建示範專案試用評估樣張列印（共 {pages} 頁，附試用浮水印並已移除技師簽證欄）。",
             $"Sent the trial evaluation sample of the built-in demo project to the printer ({pages} pages, with the trial watermark and without the PE certification block).",
             $"内蔵デモプロジェクトの評価版見本の印刷ジョブを送信しました（全 {pages} ページ、評価版の透かし付き・技師認証欄は削除済み）。");
    public static string PrintIncomplete(string error) => P("列印未完成：" + error, "Printing did not finish: " + error, "印刷が完了しませんでした：" + error);

    public static string NothingForPdf => P("尚無計算書內容可匯出 PDF，請先開啟專案並按 F5 執行計算。", "There is no report content to export as PDF yet. Open a project and press F5 to calculate first.", "PDF 出力する計算書がまだありません。先にプロジェクトを開き、F5 で計算を実行してください。");
    /// <summary>
    /// withSignature changes only the wording: true adds the PE certification block to the list of
    /// included parts. Example: PdfExported(12, false) in English ends with "(12 pages, with header
    /// and footer)."
    /// </summary>
    public static string PdfExported(int pages, bool withSignature)
        => withSignature
            ? P($"已完成計算書 PDF 分頁排版匯出（共 {pages} 頁，含頁首頁尾與技師簽證欄）。",
                $"Exported the paginated calculation report PDF ({pages} pages, with header, footer and PE certification block).",
                $"計算書 PDF をページ組みして出力しました（全 {pages} ページ、ヘッダー・フッター・技師認証欄付き）。")
            : P($"已完成計算書 PDF 分頁排版匯出（共 {pages} 頁，含頁首頁尾）。",
                $"Exported the paginated calculation report PDF ({pages} pages, with header and footer).",
                $"計算書 PDF をページ組みして出力しました（全 {pages} ページ、ヘッダー・フッター付き）。");
    public static string PdfCancelled(string error) => P("已取消或未完成 PDF 匯出：" + error, "PDF export was cancelled or did not finish: " + error, "PDF 出力がキャンセルされたか、完了しませんでした：" + error);
}
