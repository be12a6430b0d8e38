/*
 * Provides the wording of the report-layout dialog, covering font choices, the date preview,
 * page-start and seal-box limits, and the status line after saving. Each variant is picked by
 * UiI18n.Pick, as in the other text class. The date previews join a date string with an optional
 * note. RocPrintedNote produces such a note, and it begins with its own semicolon so it can follow
 * the date directly.
 */
namespace HydroStudio
{
    /// <summary>
    /// 計算書排版設定（字體、日期、頁碼起點、簽章框）之對話框字樣與訊息文字，
    /// 隨系統語言（正體中文 ／ English ／ 日本語）切換。
    /// </summary>
    internal static class ReportLayoutText
    {
        /// <summary>
        /// This is a private copy of the same three-language selector, so this class relies only on
        /// UiI18n.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        /// <summary>日期輸入框的預覽提示—「（未填：列印時印當日 2025/12/31）」。</summary>
        public static string DatePreviewToday(string date)
            => P(
                "（未填：列印時印當日 " + date + "）",
                "(Not set: the date of printing is used — " + date + ")",
                "（未入力：印刷日を使用します — " + date + "）");

        /// <summary>計算書依臺灣送審慣例印民國年之註記。</summary>
        public static string RocPrintedNote(int rocYear)
            => P($"；計算書依臺灣送審慣例印民國 {rocYear} 年",
                 $"; the Taiwan report prints it in the Republic of China calendar (ROC year {rocYear})",
                 $"；計算書は台湾の審査慣例により民国 {rocYear} 年で印刷します");

        /// <summary>日期輸入框的預覽提示（附註記）。</summary>
        public static string DatePreviewTodayGregorian(string date, string note)
            => P(
                "（未填：列印時印當日 " + date + note + "）",
                "(Not set: the date of printing is used — " + date + note + ")",
                "（未入力：印刷日を使用します — " + date + note + "）");

        /// <summary>日期輸入框的預覽提示（已輸入）。</summary>
        public static string DatePreviewSetGregorian(string date, string note)
            => P("→ " + date + note, "→ " + date + note, "→ " + date + note);

        /// <summary>「自訂日期文字（見計算書）」字樣。</summary>
        public static string CustomDateText
            => P("自訂日期文字（見計算書）", "custom date text (see the report)", "任意の日付テキスト（計算書を参照）");

        /// <summary>
        /// The limits of 1–99999 pages here and 3–12 cm below exist only as message text, and no
        /// check against them is made in this class.
        /// </summary>
        public static string PageStartInvalid
            => P("起始頁碼須為 1～99999 之整數（留空為自第 1 頁起並印總頁數）",
                 "The starting page number must be an integer from 1 to 99999 (leave it blank to start at page 1 and print the total page count).",
                 "開始ページ番号は 1～99999 の整数で入力してください（空欄にすると 1 ページから始まり、総ページ数も印刷します）。");

        public static string SealSizeInvalid
            => P("簽章留白框之淨寬、淨高須為 3～12 公分",
                 "The seal box width and height must each be 3–12 cm.",
                 "署名・押印欄の幅と高さはそれぞれ 3～12 cm にしてください。");

        public static string WriteFailed(string error)
            => P("寫入計算書排版設定失敗：" + error,
                 "Could not write the report layout settings: " + error,
                 "計算書レイアウト設定を書き込めませんでした：" + error);

        /// <summary>字體下拉項目。</summary>
        public static string FontOfficial => P("標楷體公文版", "government document style (DFKai-SB)", "官公庁文書体（DFKai-SB）");

        /// <summary>
        /// English and Japanese share the font's English name, and only the Chinese variant
        /// differs.
        /// </summary>
        public static string FontJhengHei => P("微軟正黑體", "Microsoft JhengHei", "Microsoft JhengHei");

        /// <summary>日期為列印當日之字樣。</summary>
        public static string DateOfPrinting => P("（列印當日）", "(date of printing)", "（印刷日）");

        /// <summary>儲存後之狀態列訊息。</summary>
        public static string Updated(string font, string date, string? firstPage, double sealW, double sealH)
        {
            // A null firstPage drops the page clause entirely. Any other value, even an empty
            // string, gives a quoted clause: for example, "5" yields ", page numbers from “5”" in
            // English. Each variant carries its own leading separator.
            var pageStart = firstPage == null
                ? ""
                : P($"、頁碼「{firstPage}」起", $", page numbers from “{firstPage}”", $"、ページ番号「{firstPage}」から");
            // pageStart follows the date with no separator added here. The 0.## format prints at
            // most two decimals and drops trailing zeros, so 4.5 shows as 4.5, 4.0 as 4 and 3.456
            // as 3.46.
            return P(
                $"計算書排版已更新：{font}、日期 {date}{pageStart}、簽章框 {sealW:0.##} × {sealH:0.##} cm（預覽、列印與 PDF 立即套用；Word 於 F5 重算輸出後套用）",
                $"Report layout updated: {font}, date {date}{pageStart}, seal box {sealW:0.##} × {sealH:0.##} cm (applies to the preview, printing and PDF now, and to Word after the next F5 run and export).",
                $"計算書レイアウトを更新しました：{font}、日付 {date}{pageStart}、押印欄 {sealW:0.##} × {sealH:0.##} cm（プレビュー・印刷・PDF には即時反映、Word は F5 で再計算・出力後に反映）。");
        }
    }
}
