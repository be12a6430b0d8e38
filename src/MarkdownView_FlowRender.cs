/*
 * Converts a small Markdown subset into a WPF FlowDocument in two modes built by the same pass.
 * Preview binds colours to resource keys; print uses fixed brushes, a white page, an explicit page
 * height and an optional sign-off table. BuildCore walks the lines once. It turns rules, ATX
 * headings, pipe tables and "- " lists into blocks, and gathers other lines into paragraphs
 * through the local Flush closure. Inline handles bold and Runs handles overline marks; BuildTable
 * and BuildSignatureSection size their columns against the content width computed in BuildCore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace HydroStudio
{
    /// <summary>
    /// Markdown 片段 → WPF FlowDocument 轉換。線上預覽與列印輸出採用不同配色與版面。
    /// </summary>
    internal static partial class MarkdownView
    {
        /// <summary>
        /// 將 Markdown 片段轉換為線上預覽用之 FlowDocument（使用預設版面設定）。
        /// </summary>
        public static FlowDocument Build(string md)
        {
            // No print options are passed, so the layout falls back to ReportLayout.Default inside
            // BuildCore.
            return BuildCore(md, false, null);
        }

        /// <summary>
        /// 將 Markdown 片段轉換為線上預覽用之 FlowDocument，並套用指定版面（字型等）。
        /// </summary>
        public static FlowDocument Build(string md, ReportLayout? layout)
        {
            // A null layout behaves like the one-argument overload.
            return BuildCore(md, false, null, layout);
        }

        /// <summary>
        /// 列印用進入點：依列印選項之紙張尺寸與版面產生 FlowDocument，並可附加簽證欄。
        /// </summary>
        public static FlowDocument BuildForPrint(string md, ReportPrintOptions options)
        {
            // The page size, layout and signature flag all come from options. Without options,
            // print would get the 794 width, no page height and no signature.
            return BuildCore(md, true, options);
        }

        /// <summary>
        /// FlowDocument 的實作核心。`forPrint` 為 true 時使用固定色彩，否則使用主題資源參照。
        /// </summary>
        private static FlowDocument BuildCore(
            string md,
            bool forPrint,
            ReportPrintOptions? printOptions,
            ReportLayout? layout = null)
        {
            // 頁寬：列印時取紙張寬度，預覽時固定 794。
            double effW = forPrint && printOptions != null ? printOptions.PageSize.Width : 794d;

            // 未指定版面時，取列印選項之版面或預設版面
            if (layout == null)
            {
                // An explicitly passed layout always takes priority over printOptions.Layout.
                layout = printOptions?.Layout ?? ReportLayout.Default;
            }

            // ColumnWidth set to infinity keeps the document in one column. Content width example:
            // preview gives 794 − 76 − 76 = 642; a print page 794 wide gives 794 − 62 − 62 = 670.
            var doc = new FlowDocument
            {
                FontFamily = layout.FontFamily,
                FontSize = forPrint ? 11.5 : 13,
                PageWidth = effW,
                PagePadding = forPrint ? new Thickness(62, 68, 62, 68) : new Thickness(76, 64, 76, 64),
                ColumnWidth = double.PositiveInfinity
            };
            // Print pins a white background and black text so the output ignores the theme.
            // Preview binds to keys, so ApplyPaperLightOverride or the theme decides the colours.
            if (forPrint)
            {
                doc.Background = Brushes.White;
                doc.Foreground = Brushes.Black;
                if (printOptions != null)
                {
                    doc.PageHeight = printOptions.PageSize.Height; // 列印時明確指定頁高
                }
            }
            else
            {
                doc.SetResourceReference(FlowDocument.BackgroundProperty, "ReportPaperBg");
                doc.SetResourceReference(FlowDocument.ForegroundProperty, "ReportPaperInk");
            }

            // 扣除左右留白後之有效內容寬度，至少 360
            double contentWidth = Math.Max(360, effW - doc.PagePadding.Left - doc.PagePadding.Right);

            // 診斷用：移除指定字串
            var finalMd = StripForDiagnostics;
            // The diagnostic removal runs only when StripForDiagnostics is non-empty. It removes
            // every ordinal match before the text is split, so the string may span line breaks.
            if (!string.IsNullOrEmpty(finalMd))
            {
                md = (md ?? "").Replace(finalMd, "", StringComparison.Ordinal);
            }

            // Null md becomes an empty string, which yields a single empty line and an empty
            // document (print may still add the signature table).
            var lines = (md ?? "").Replace("\r\n", "\n").Split('\n');
            // para collects consecutive plain lines. Flush joins them with single spaces, so
            // soft-wrapped source lines become one Paragraph.
            var para = new List<string>();

            void Flush()
            {
                if (para.Count == 0)
                {
                    return;
                }

                var text = string.Join(" ", para);
                var p = Inline(text);
                // A paragraph is a quote when its joined text starts with "> ". Only that first
                // marker is removed, so later joined lines keep their own "> ".
                if (text.StartsWith("> "))
                {
                    p = Inline(text[2..]);
                    if (forPrint)
                    {
                        p.Background = new SolidColorBrush(Color.FromRgb(243, 247, 251));
                        p.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 134, 193));
                    }
                    else
                    {
                        p.SetResourceReference(TextElement.BackgroundProperty, "ReportQuoteBg");
                        p.SetResourceReference(Block.BorderBrushProperty, "Accent");
                    }
                    // The 3-unit left bar and the inner padding apply in both modes.
                    p.BorderThickness = new Thickness(3, 0, 0, 0);
                    p.Padding = new Thickness(10, 6, 10, 6);
                }
                doc.Blocks.Add(p);
                para.Clear();
            }

            for (int i = 0; i < lines.Length; i++)
            {
                // Lines are trimmed first, so indentation never affects which construct is
                // recognized.
                var t = lines[i].Trim();
                // A blank line ends the pending paragraph.
                if (t.Length == 0)
                {
                    Flush();
                    continue;
                }

                // 分隔線
                if (t == "---" || t == "***")
                {
                    // Flush runs first so the pending paragraph stays above the rule. The 1-unit
                    // Border is wrapped in BlockUIContainer so a UI element can sit among the
                    // blocks.
                    Flush();
                    var rule = new Border { Height = 1, Margin = new Thickness(0, 8, 0, 8) };
                    if (forPrint)
                    {
                        rule.Background = new SolidColorBrush(Color.FromRgb(213, 220, 228));
                    }
                    else
                    {
                        rule.SetResourceReference(Border.BackgroundProperty, "ReportRule");
                    }
                    doc.Blocks.Add(new BlockUIContainer(rule));
                    continue;
                }

                // 標題
                int level = HeadingLevel(t);
                // HeadingLevel guarantees a space after the marks, so t[(level + 1)..] starts
                // right after it, e.g. "## Title" gives "Title".
                if (level > 0)
                {
                    Flush();
                    var h = Inline(t[(level + 1)..]);
                    double titleFs;
                    if (forPrint)
                    {
                        // Print sizes are 19, 15 and 13, then 12 for levels 4–6. Preview sizes are
                        // 22 and 18, then 15 for level 3 and deeper.
                        titleFs = level switch { 1 => 19, 2 => 15, 3 => 13, _ => 12 };
                    }
                    else
                    {
                        titleFs = level switch { 1 => 22, 2 => 18, _ => 15 };
                    }
                    h.FontSize = titleFs;
                    h.FontWeight = FontWeights.Bold;
                    if (forPrint)
                    {
                        // Only level 2 gets the heading accent colour; all other levels use plain
                        // ink.
                        h.Foreground = level == 2
                            ? new SolidColorBrush(Color.FromRgb(31, 56, 100))
                            : Brushes.Black;
                    }
                    else
                    {
                        h.SetResourceReference(TextElement.ForegroundProperty, level == 2 ? "ReportHeading2" : "ReportPaperInk");
                    }
                    // Level 1 gets a top margin of 4 and the other levels 14. KeepWithNext holds a
                    // heading on the same page as the block after it, and KeepTogether stops the
                    // heading itself from splitting.
                    h.Margin = new Thickness(0, level == 1 ? 4 : 14, 0, 6);
                    h.KeepWithNext = true;
                    h.KeepTogether = true;
                    // Level-2 headings in print get a thin bottom rule, which sets off each
                    // chapter as ParseStructure defines it.
                    if (level == 2 && forPrint)
                    {
                        h.BorderBrush = new SolidColorBrush(Color.FromRgb(197, 211, 230));
                        h.BorderThickness = new Thickness(0, 0, 0, 1);
                        h.Padding = new Thickness(0, 0, 0, 3);
                    }
                    // 標題等級存於 Tag
                    h.Tag = level;
                    doc.Blocks.Add(h);
                    continue;
                }

                // 表格：連續以 | 開頭之行，略過對齊分隔列
                if (t.StartsWith('|'))
                {
                    Flush();
                    var rowsBatch = new List<string[]>();
                    // The loop consumes every consecutive line whose trimmed form starts with '|',
                    // so a single table ends at the first other line, including a blank one.
                    for (; i < lines.Length && lines[i].Trim().StartsWith('|'); i++)
                    {
                        var cells = Split(lines[i]);
                        // A row is dropped as the alignment separator when every cell is non-empty
                        // and consists only of '-' and ':'. Alignment itself is not applied.
                        // Example: "|---|:--:|" splits to ["---", ":--:"] and is skipped, while "|
                        // - | x |" is kept.
                        if (cells.All(c => c.Length > 0 && c.All(ch => ch == '-' || ch == ':')))
                        {
                            continue;
                        }
                        rowsBatch.Add(cells);
                    }
                    // The loop leaves i on the first non-table line; stepping back lets the outer
                    // loop's increment land on that line, so it is not skipped.
                    i--;
                    doc.Blocks.Add(BuildTable(rowsBatch, forPrint, contentWidth));
                    continue;
                }

                // 項目符號
                if (t.StartsWith("- "))
                {
                    // Items are consecutive lines starting with "- " after trimming. Indentation
                    // is lost, so nested items become flat, and the list ends at the first other
                    // line, including a blank one. The i-- below works as it does for tables.
                    Flush();
                    var list = new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness(18, 2, 0, 8) };
                    for (; i < lines.Length && lines[i].Trim().StartsWith("- "); i++)
                    {
                        var item = lines[i].Trim();
                        var liPara = Inline(item[2..]);
                        // KeepTogether stops a single item from breaking across pages.
                        liPara.KeepTogether = true;
                        list.ListItems.Add(new ListItem(liPara));
                    }
                    i--;
                    doc.Blocks.Add(list);
                    continue;
                }

                // Any other line joins the pending paragraph, including "> " quote lines and lines
                // like "####### x" that are not valid headings.
                para.Add(t);
            }
            // This final Flush emits a paragraph still pending at the end of the input.
            Flush();

            // The sign-off table is added only in print mode, and only when options ask for it.
            if (forPrint && printOptions != null && printOptions.IncludeSignatureBlock)
            {
                doc.Blocks.Add(BuildSignatureSection(printOptions, contentWidth));
            }

            return doc;
        }

        /// <summary>拆解表格列為儲存格；`\|` 視為儲存格內之字面直線符號。</summary>
        private static string[] Split(string line)
        {
            // The row is trimmed, then one leading pipe and one trailing pipe are removed. A
            // trailing escaped pipe is kept so it becomes a literal pipe in the last cell.
            var t = line.Trim();
            if (t.StartsWith('|'))
            {
                t = t[1..];
            }

            // 結尾若為跳脫之 `\|` 則保留，不視為列尾分隔
            if (t.EndsWith('|') && !t.EndsWith(@"\|", StringComparison.Ordinal))
            {
                t = t[..^1];
            }

            var cells = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                // A backslash directly before '|' yields a literal pipe; any other backslash is
                // kept. Each unescaped '|' ends a cell, and cells are trimmed. Example: "| a \| b
                // | c |" gives ["a | b", "c"].
                if (t[i] == '\\' && i + 1 < t.Length && t[i + 1] == '|')
                {
                    sb.Append('|'); i++; continue;
                }
                if (t[i] == '|') { cells.Add(sb.ToString().Trim()); sb.Clear(); continue; }
                sb.Append(t[i]);
            }
            // The text after the last separator is always added, so a row without a trailing pipe
            // still keeps its last cell, and "|" alone yields one empty cell.
            cells.Add(sb.ToString().Trim());
            return cells.ToArray();
        }

        /// <summary>將一行文字解析成段落，支援 `**粗體**`。</summary>
        private static Paragraph Inline(string text)
        {
            // The default margin is 2 above and 6 below; table cells replace it with zero.
            var p = new Paragraph { Margin = new Thickness(0, 2, 0, 6) };
            // 反引號直接移除，不另行排版。
            var cleaned = text.Replace("`", "");
            // Splitting on "**" puts the bold pieces at odd indexes: "a **b** c" gives ["a ", "b",
            // " c"]. An unpaired marker makes the rest bold, e.g. "a **b" gives ["a ", "b"].
            var parts = cleaned.Split("**");
            for (int idx = 0; idx < parts.Length; idx++)
            {
                var part = parts[idx];
                // Empty pieces from adjacent or edge markers are skipped, but idx still advances,
                // so the bold parity is preserved.
                if (part.Length == 0)
                {
                    continue;
                }

                // 以 ** 切開後，奇數位置之片段為粗體。
                if (idx % 2 == 1)
                {
                    var bold = new Bold();
                    foreach (var r in Runs(part))
                    {
                        bold.Inlines.Add(r);
                    }
                    p.Inlines.Add(bold);
                }
                else
                {
                    foreach (var r in Runs(part))
                    {
                        p.Inlines.Add(r);
                    }
                }
            }
            return p;
        }

        /// <summary>
        /// 將文字拆成 Run；緊跟 U+0304 組合上橫線之字元改以 TextDecorations.OverLine 單獨呈現。
        /// </summary>
        private static IEnumerable<Run> Runs(string s)
        {
            // Whole-string path: taken when overlines are off, or when U+0304 is absent or first
            // appears at index 0 with no base before it. In that last case, later marks in the
            // string also stay raw.
            if (CombiningMarksAsIs || s.IndexOf('\u0304') < 1)
            {
                yield return new Run(s);
                yield break;
            }

            int start = 0;
            for (int i = 1; i < s.Length; i++)
            {
                // A mark overlines the single UTF-16 unit before it, unless that unit is a
                // surrogate or another U+0304; those marks stay in the text as they are. When
                // applied, the combining character itself is dropped, because start skips past it.
                if (s[i] == '\u0304' && !char.IsSurrogate(s[i - 1]) && s[i - 1] != '\u0304')
                {
                    int baseIndex = i - 1;
                    // Example: "Tx" followed by U+0304 and " = 1" yields the Runs "T", an
                    // overlined "x", and " = 1".
                    if (baseIndex > start) { yield return new Run(s.Substring(start, baseIndex - start)); }
                    var run = new Run(s[baseIndex].ToString())
                    {
                        TextDecorations = TextDecorations.OverLine
                    };
                    yield return run;
                    start = i + 1;
                }
            }
            if (start < s.Length) { yield return new Run(s.Substring(start)); }
        }

        /// <summary>將表格列資料轉為 FlowDocument 表格。</summary>
        private static Block BuildTable(List<string[]> rows, bool forPrint, double contentWidth)
        {
            // Print tables get a heavier outer border (0.8) than preview tables (0.5).
            var table = new Table { CellSpacing = 0, BorderThickness = new Thickness(forPrint ? 0.8 : 0.5), Margin = new Thickness(0, 4, 0, 10) };
            if (forPrint)
            {
                table.BorderBrush = new SolidColorBrush(Color.FromRgb(74, 90, 106));
            }
            else
            {
                table.SetResourceReference(Block.BorderBrushProperty, "ReportTableBorder");
            }
            // The column count is the widest row's cell count; shorter rows are padded with empty
            // cells below.
            int cols = rows.Count == 0 ? 0 : rows.Max(r => r.Length);

            // 列印時依各欄最長內容（全形字計 2）估算比例欄寬，限制於 4–38
            if (cols > 0 && forPrint)
            {
                // In print, each column's star weight is its longest cell counted in chars, where
                // chars above 127 count 2, clamped to 4–38. A column holding "ID" and "流量" gets 4;
                // a 60-character note gets 38. The widest column therefore gets at most 9.5 times
                // the share of the narrowest.
                var costs = new double[cols];
                for (int c = 0; c < cols; c++)
                {
                    int width = 4;
                    foreach (var r in rows)
                    {
                        if (c < r.Length)
                        {
                            int rowWidth = r[c].Sum(channel => channel > 127 ? 2 : 1);
                            if (rowWidth > width)
                            {
                                width = rowWidth;
                            }
                        }
                    }
                    costs[c] = Math.Clamp(width, 4, 38);
                }
                for (int c = 0; c < cols; c++)
                {
                    table.Columns.Add(new TableColumn { Width = new GridLength(costs[c], GridUnitType.Star) });
                }
            }
            else
            {
                // Preview uses Auto columns, so the content decides the widths.
                for (int c = 0; c < cols; c++)
                {
                    table.Columns.Add(new TableColumn { Width = GridLength.Auto });
                }
            }

            // 列印時小表格（12 列以內）各列與下一列相連，避免跨頁拆開
            bool addKeepWithNext = forPrint
                                   && rows.Count <= 12;

            var group = new TableRowGroup();
            for (int r = 0; r < rows.Count; r++)
            {
                var row = new TableRow();
                // Row 0 is always treated as the header: shaded and bold. In print, odd body rows
                // also get a light stripe.
                if (r == 0)
                {
                    if (forPrint) { row.Background = new SolidColorBrush(Color.FromRgb(217, 226, 243)); }
                    else { row.SetResourceReference(TextElement.BackgroundProperty, "ReportTableHeadBg"); }
                }
                else if (forPrint && r % 2 == 1) { row.Background = new SolidColorBrush(Color.FromRgb(250, 252, 254)); }
                for (int c = 0; c < cols; c++)
                {
                    var raw = c < rows[r].Length ? rows[r][c] : "";
                    var p = Inline(raw);
                    p.Margin = new Thickness(0);
                    p.FontSize = forPrint ? 10.5 : 12;
                    p.KeepTogether = true;
                    // Tables of up to 12 rows chain every row except the last to the next one,
                    // which keeps a table that fits on one page together. Longer tables only tie
                    // the header to the first body row.
                    if (addKeepWithNext && r < rows.Count - 1)
                    {
                        p.KeepWithNext = true;
                    }
                    else if (forPrint && r == 0 && rows.Count > 1)
                     {
                        p.KeepWithNext = true;
                    }
                    if (r == 0)
                    {
                        p.FontWeight = FontWeights.Bold;
                    }
                    // Body cells are coloured by verdict text: red when the cell ends in " NG",
                    // starts with "NG" or equals 不符合. The OK test runs afterwards, so a cell
                    // matching both, such as "NG OK", ends up green. The header row is never
                    // coloured.
                    if (r > 0)
                    {
                        // 判定欄：NG／不符合以紅色標示
                        if (raw.EndsWith(" NG", StringComparison.Ordinal) || raw == "NG" || raw.StartsWith("NG",
                                StringComparison.Ordinal) || raw == "不符合")
                        {
                            if (forPrint) { p.Foreground = new SolidColorBrush(Color.FromRgb(192, 32, 32)); }
                            else { p.SetResourceReference(TextElement.ForegroundProperty, "ReportVerdictNg"); }
                        }
                    }
                    if (r > 0)
                    {
                        if (raw.EndsWith(" OK", StringComparison.Ordinal) || raw == "OK" || raw == "符合")
                        {
                            if (forPrint) { p.Foreground = new SolidColorBrush(Color.FromRgb(26, 127, 55)); }
                            else { p.SetResourceReference(TextElement.ForegroundProperty, "ReportVerdictOk"); }
                        }
                    }
                    var cell = new TableCell(p) { BorderThickness = new Thickness(0.5), Padding = forPrint ? new Thickness(5, 3, 5, 3) : new Thickness(5, 2, 5, 2) };
                    if (forPrint)
                    {
                        cell.BorderBrush = new SolidColorBrush(Color.FromRgb(184, 196, 208));
                    }
                    else
                    {
                        cell.SetResourceReference(Block.BorderBrushProperty, "ReportTableBorder");
                    }
                    row.Cells.Add(cell);
                }
                group.Rows.Add(row);
            }
            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>
        /// 列印用之專業技師簽證欄：計畫基本資料三列與簽章列；簽章框尺寸依版面設定（公分）換算。
        /// </summary>
        private static Block BuildSignatureSection(ReportPrintOptions opts, double contentWidth)
        {
            // Builds a titled four-column table: three rows of project data as label/value pairs,
            // then a signature row with a dashed seal box and an empty second sign-off cell.
            // Colours are fixed because the table only appears in print.
            var section = new Section { Margin = new Thickness(0, 22, 0, 0) };
            var title = new Paragraph(new Bold(new Run(UiI18n.Pick("專業技師簽證與設計簽認欄", "Professional Engineer Certification & Sign-off", "担当技術者署名・照査確認欄")))) { FontSize = 13.5, Foreground = new SolidColorBrush(Color.FromRgb(31, 56, 100)), Margin = new Thickness(0, 6, 0, 6) };
            title.KeepWithNext = true;
            title.KeepTogether = true;
            section.Blocks.Add(title);

            var table = new Table { CellSpacing = 0, BorderBrush = new SolidColorBrush(Color.FromRgb(44, 62, 80)), BorderThickness = new Thickness(1), Margin = new Thickness(0, 2, 0, 8) };
            // Centimetres are converted to device-independent units at 96 per inch: 96 / 2.54 ≈
            // 37.8 per cm, so a 3 cm box is about 113.4 units.
            double sealWidth = opts.Layout.SealWidthCm * 37.79527559055118;
            double sealHeight = opts.Layout.SealHeightCm * 37.79527559055118;
            // 依 contentWidth 分配四欄：標籤欄／值欄（至少容納簽章框）／標籤欄／值欄
            double width0 = Math.Min(102, contentWidth * 0.16);
            // Column 1 must fit the seal plus 18; otherwise it takes half of what the labels
            // leave, but no more than that remainder minus 70. With width 670 and a 3 cm seal
            // (113.4), the remainder is 466: min(max(131.4, 233), max(131.4, 396)) = 233.
            double width1 = Math.Min(Math.Max(sealWidth + 18, (contentWidth - 2 * width0) / 2), Math.Max(sealWidth + 18, contentWidth - 2 * width0 - 70));
            // Column 3 takes what is left, with a floor of 60 (233 in the example). With a large
            // seal the four columns can therefore add up to more than the content width.
            double width2 = Math.Max(60, contentWidth - 2 * width0 - width1);
            table.Columns.Add(new TableColumn { Width = new GridLength(width0) });
            table.Columns.Add(new TableColumn { Width = new GridLength(width1) });
            table.Columns.Add(new TableColumn { Width = new GridLength(width0) });
            table.Columns.Add(new TableColumn { Width = new GridLength(width2) });

            var group = new TableRowGroup();
            // A blank report date falls back to today's date, formatted by the layout.
            var date = string.IsNullOrWhiteSpace(opts.ReportDate) ? opts.Layout.FormatDate(DateTime.Today) : opts.ReportDate;

            // ── 基本資料列 ──
            var r1 = new TableRow();
            // Each data row alternates label and value cells. Blank values show a dash, and a
            // blank engineer shows the placeholder text instead.
            r1.Cells.Add(BuildLabelCell(UiI18n.Pick("計畫／案件名稱", "Project Name", "業務・計画名称"), true, 1));
            r1.Cells.Add(BuildLabelCell(string.IsNullOrWhiteSpace(opts.ProjectName) ? "—" : opts.ProjectName, false, 1));
            r1.Cells.Add(BuildLabelCell(UiI18n.Pick("基地／工程位置", "Location", "箇所・所在地"), true, 1));
            r1.Cells.Add(BuildLabelCell(string.IsNullOrWhiteSpace(opts.Location) ? "—" : opts.Location, false, 1));
            group.Rows.Add(r1);

            var r2 = new TableRow();
            r2.Cells.Add(BuildLabelCell(UiI18n.Pick("開發義務人／業主", "Applicant / Client", "事業者・発注者"), true, 1));
            r2.Cells.Add(BuildLabelCell(string.IsNullOrWhiteSpace(opts.Applicant) ? "—" : opts.Applicant, false, 1));
            r2.Cells.Add(BuildLabelCell(UiI18n.Pick("規劃設計單位", "Design Firm", "設計機関"), true, 1));
            r2.Cells.Add(BuildLabelCell(string.IsNullOrWhiteSpace(opts.Designer) ? "—" : opts.Designer, false, 1));
            group.Rows.Add(r2);

            var r3 = new TableRow();
            r3.Cells.Add(BuildLabelCell(UiI18n.Pick("承辦專業技師", "Engineer of Record", "管理・担当技術者"), true, 1));
            r3.Cells.Add(BuildLabelCell(string.IsNullOrWhiteSpace(opts.Engineer) ? ReportViewText.EngineerPlaceholder : opts.Engineer, false, 1));
            r3.Cells.Add(BuildLabelCell(UiI18n.Pick("計算書日期", "Date", "作成年月日"), true, 1));
            r3.Cells.Add(BuildLabelCell(date, false, 1));
            group.Rows.Add(r3);

            // ── 簽章列：技師簽章框與校核簽認 ──
            var r4 = new TableRow();
            // The signature row passes 52 as bottom padding and keepNext false. This gives tall
            // writing space and does not chain the row to anything after it.
            r4.Cells.Add(BuildLabelCell(UiI18n.Pick("技師簽章與執業圖記", "PE Seal & Signature", "技術士職印・署名"), true, 1, 52, false));

            // The guide text is painted as the rectangle's fill through a VisualBrush, unstretched
            // and anchored at the bottom, so it sits inside the dashed box. The first of the three
            // texts comes from the layout's SealGuide.
            var guideElement = new TextBlock { Text = UiI18n.Pick(opts.Layout.SealGuide, "Sign and affix Professional Engineer seal here", "ここに署名し、職印を押印してください"), FontSize = 8.5, Foreground = new SolidColorBrush(Color.FromRgb(166, 166, 166)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 3), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            var marker = new Border { Width = sealWidth, Height = sealHeight, Background = Brushes.White };
            marker.Child = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(184, 194, 204)),
                StrokeThickness = 0.8,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new VisualBrush(guideElement) { Stretch = Stretch.None, AlignmentY = AlignmentY.Bottom }
            };
            marker.Tag = "seal-box";

            // The seal cell is built here rather than with BuildLabelCell because its content is a
            // UI element. Its border colour and thickness match the label cells.
            var sealCell = new TableCell(new BlockUIContainer(marker) { Margin = new Thickness(0) })
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(138, 155, 173)),
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(7, 6, 7, 6),
            };
            r4.Cells.Add(sealCell);
            r4.Cells.Add(BuildLabelCell(UiI18n.Pick("校核／審查簽認", "Checked / Reviewed By", "照査・承認印"), true, 1, 52, false));
            // This cell is left empty to give space for the second sign-off.
            r4.Cells.Add(BuildLabelCell("", false, 1, 52, false));
            group.Rows.Add(r4);

            table.RowGroups.Add(group);
            section.Blocks.Add(table);
            return section;
        }
    }
}
