/*
 * Holds the keyword list used for summary detection, an accessor for the copy-blocked message, and
 * the cell factory for the print sign-off table.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace HydroStudio
{
    internal static partial class MarkdownView
    {
        /// <summary>判斷摘要章節用之標題關鍵字。</summary>
        private static readonly string[] SummaryKeywords = ["摘要", "檢核", "結論", "總表", "總覽", "安全係數", "符合", "勾稽", "對照", "彙整", "統計", "Summary", "Check", "Verification", "Conclusion", "Overview", "照査", "概要", "まとめ"];

        /// <summary>複製被封鎖時之提示訊息。</summary>
        internal static string BlockedCopyMessage() => ReportViewText.CopyBlocked;

        /// <summary>簽證欄之標籤／內容儲存格。</summary>
        internal static TableCell BuildLabelCell(string text, bool isLabel, int colSpan = 1, double minPadBottom = 4, bool keepNext = true)
        {
            // The text goes into a single plain Run, so Markdown markers are not interpreted.
            // keepNext defaults to true, which chains the data rows to the signature row below
            // them.
            var p = new Paragraph(new Run(text))
            {
                Margin = new Thickness(0),
                FontSize = 10.5,
                FontWeight = isLabel ? FontWeights.SemiBold : FontWeights.Normal,
                KeepTogether = true,
                KeepWithNext = keepNext
            };
            // Labels get a light fill and values a white one.
            var cell = new TableCell(p) { ColumnSpan = colSpan };
            cell.Background = isLabel ? new SolidColorBrush(Color.FromRgb(236, 242, 248)) : Brushes.White;
            cell.BorderBrush = new SolidColorBrush(Color.FromRgb(138, 155, 173));
            cell.BorderThickness = new Thickness(0.5);
            cell.Padding = new Thickness(7, 5, 7, minPadBottom);
            return cell;
        }
    }
}
