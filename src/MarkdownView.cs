/*
 * Provides report-preview helpers: a copy guard that blocks copy, cut, select-all and the context
 * menu on a viewer unless AllowCopy is set, a tiled diagonal watermark painter, and a Markdown
 * outline parser. ParseStructure splits the source once into preamble, chapters and subsections
 * with generated IDs. FilterMarkdown then rebuilds Markdown text by comparing a checked-ID set
 * against those IDs, so both must come from the same parse. HeadingLevel and StripChapterPrefix
 * are shared with the FlowDocument renderer. ApplyPaperLightOverride supplies brushes under the
 * resource keys that the preview document binds to.
 */
namespace HydroStudio
{
    /// <summary>預覽複製封鎖與 Markdown → FlowDocument 列印轉換（版面常數／工廠解析函式靜態化後為 internal 純工具）。</summary>
    internal static partial class MarkdownView
    {
        /// <summary>是否允許文字選取與複製功能。</summary>
        public static bool AllowCopy { get; set; } = false;

        /// <summary>攔截 FlowDocumentScrollViewer 的複製指令（Ctrl+C、Ctrl+X、Ctrl+A）與右鍵選單。</summary>
        public static void AttachCopyGuard(System.Windows.Controls.FlowDocumentScrollViewer viewer, System.Action<string>? onBlockedStatus = null)
        {
            // 預覽內容雖以 IsReadOnly 鎖定（禁輸入、禁編輯），但文字仍可選取與複製。
            // 此處透過 CommandManager 攔截複製相關指令，避免報表內容被複製。
            System.Windows.Input.CommandManager.AddPreviewExecutedHandler(viewer, (_, e) =>
            {
                // AllowCopy is read on each event, not when the handlers are attached, so changing
                // it later takes effect without attaching again.
                if (AllowCopy)
                {
                    return;
                }

                // Only these three commands are stopped; every other command reaching the viewer
                // runs normally. Setting Handled prevents execution, and the optional callback
                // receives the blocked-copy status text.
                if (e.Command == System.Windows.Input.ApplicationCommands.Copy ||
                    e.Command == System.Windows.Input.ApplicationCommands.Cut ||
                    e.Command == System.Windows.Input.ApplicationCommands.SelectAll)
                {
                    e.Handled = true;
                    onBlockedStatus?.Invoke(ReportViewText.CopyBlocked);
                }
            });

            // The context menu needs its own handler because opening it is an event, not a routed
            // command. Each blocked attempt also reports the status.
            viewer.ContextMenuOpening += (_, e) =>
            {
                if (AllowCopy)
                {
                    return;
                }

                // 直接吃掉右鍵事件，避免系統層級選單呈現「複製」等動作。
                e.Handled = true;
                onBlockedStatus?.Invoke(ReportViewText.CopyBlocked);
            };
        }

        /// <summary>預覽、PDF 匯出與列印共用之「草稿」斜向浮水印。</summary>
        public static void DrawDiagonalWatermarkOverlay(
            System.Windows.Media.DrawingContext dc,
            double width,
            double height,
            string text,
            bool isPrintPage = false)
        {
            // Surfaces of 10 units or less on either side, or blank text, return before anything
            // is pushed, so no Pop is owed.
            if (width <= 10 || height <= 10 || string.IsNullOrWhiteSpace(text)) return;

            // Font size is fixed at 22 for print. In preview it is 4.8% of the shorter side,
            // clamped to 12.5–20: a 300-unit side gives 14.4, and any side from about 417 up gives
            // 20.
            var typeface = new System.Windows.Media.Typeface(
                new System.Windows.Media.FontFamily("Microsoft JhengHei UI, Segoe UI"),
                System.Windows.FontStyles.Normal,
                System.Windows.FontWeights.Bold,
                System.Windows.FontStretches.Normal);

            // 線上預覽：淡紅浮水印加白色陰影；列印：略淡之實色，確保印出後仍清晰可辨又不遮字
            double fontSize = isPrintPage
                ? 22.0
                : System.Math.Clamp(System.Math.Min(width, height) * 0.048, 12.5, 20.0);

            // Both modes use the same red hue; print uses a lower alpha (46 against 64 of 255).
            // Freezing makes the brushes read-only so the many DrawText calls can share them.
            var fillBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(isPrintPage ? (byte)46 : (byte)64, 185, 28, 28));
            fillBrush.Freeze();

            // In print mode the shadow alpha is zero, and no shadow text is built either.
            var shadowBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(isPrintPage ? (byte)0 : (byte)95, 255, 255, 255));
            shadowBrush.Freeze();

            var ftFill = new System.Windows.Media.FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                typeface,
                fontSize,
                fillBrush,
                1.0);

            var ftShadow = isPrintPage
                ? null
                : new System.Windows.Media.FormattedText(
                    text,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    System.Windows.FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    shadowBrush,
                    1.0);

            // The horizontal step is the text width plus a gap, but never under 220. A 150-wide
            // preview text gives max(214, 220) = 220; a 200-wide one gives 264. The vertical step
            // is 156 for print; in preview it is 4.8 × font size with a floor of 86, so font 20
            // gives 96.
            double horizontalStep = System.Math.Max(ftFill.Width + (isPrintPage ? 90.0 : 64.0), 220.0);
            double verticalStep = isPrintPage ? 156.0 : System.Math.Max(fontSize * 4.8, 86.0);

            // 旋轉後對角線方向跨域，須擴大繪線範圍避免右上／左下空白
            double diag = System.Math.Sqrt(width * width + height * height);

            // The clip is pushed before the rotation so it stays aligned to the page edges. The
            // two Pops in finally undo both pushes in reverse order, even if drawing throws.
            dc.PushClip(new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, width, height)));
            // The rotation is −30° about the centre. The loops sweep 0.65 of the diagonal on each
            // side of the centre, more than the half-diagonal needed to reach every corner once
            // the grid is rotated.
            dc.PushTransform(new System.Windows.Media.RotateTransform(
                angle: -30.0,
                centerX: width * 0.5,
                centerY: height * 0.5));

            try
            {
                int row = 0;

                for (
                    double y = height * 0.5 - diag * 0.65;
                    y <= height * 0.5 + diag * 0.65;
                    y += verticalStep)
                {
                    // Odd rows shift right by half a step, so the tiles stagger like brickwork.
                    double rowOffset = (row % 2 == 1) ? (horizontalStep * 0.5) : 0.0;

                    for (
                        double x = width * 0.5 - diag * 0.65 + rowOffset;
                        x <= width * 0.5 + diag * 0.65;
                        x += horizontalStep)
                    {
                        // The shadow is drawn first, one unit down and right, so the fill text
                        // lands on top of it.
                        if (ftShadow != null)
                        {
                            dc.DrawText(ftShadow, new System.Windows.Point(x + 1.0, y + 1.0));
                        }

                        dc.DrawText(ftFill, new System.Windows.Point(x, y));
                    }

                    row++;
                }
            }
            finally
            {
                // 還原轉換與裁切狀態
                dc.Pop();
                dc.Pop();
            }
        }

        /// <summary>Markdown 原始檔 → 章節結構。啟動預覽時解析一次，之後勾選章節可純記憶體過濾。</summary>
        public static ReportDocumentStructure ParseStructure(string md)
        {
            // Null or empty input returns a structure with no chapters and no preamble lines.
            var result = new ReportDocumentStructure();
            if (string.IsNullOrEmpty(md)) return result;

            // CRLF is normalized to LF before splitting, so the lines contain no trailing carriage
            // returns from Windows files.
            var allLines = md.Replace("\r\n", "\n").Split('\n');
            ReportChapterSection? currentChapter = null;
            ReportSubSection? currentSub = null;
            // seqId counts level-2 headings in document order, giving chapter IDs h2:0, h2:1, and
            // so on. Subsection IDs append /h3:n, where n is the position within the chapter, e.g.
            // h2:1/h3:0.
            int seqId = 0;

            foreach (var line in allLines)
            {
                var trimmed     = line.Trim();
                var headingLevel = HeadingLevel(trimmed);

                // HeadingLevel guarantees "## " at the start, so slicing from index 3 drops
                // exactly the marker. The untrimmed line is kept as HeadingLine so FilterMarkdown
                // can emit it verbatim. A new chapter ends any open subsection.
                if (headingLevel == 2)
                {
                    var title = trimmed[3..].Trim();
                    currentChapter = new ReportChapterSection
                    {
                        Id           = $"h2:{seqId++}",
                        Title        = title,
                        CleanKeyword = StripChapterPrefix(title),
                        HeadingLine  = line
                    };
                    result.Chapters.Add(currentChapter);
                    currentSub = null;
                }
                else if (headingLevel == 3 && currentChapter != null)
                {
                    // A level-3 heading opens a subsection only inside a chapter; before the first
                    // chapter it falls through to the preamble. The heading line is stored as the
                    // first entry of Lines, so joining Lines reproduces the subsection.
                    var subTitle = trimmed[4..].Trim();
                    currentSub   = new ReportSubSection
                    {
                        Id    = $"{currentChapter.Id}/h3:{currentChapter.Subsections.Count}",
                        Title = subTitle
                    };
                    currentSub.Lines.Add(line);
                    currentChapter.Subsections.Add(currentSub);
                }
                else if (currentChapter == null)
                {
                    // Every line before the first level-2 heading goes here, including level-1 and
                    // level-3 headings.
                    result.PreambleLines.Add(line);
                }
                else if (currentSub != null)
                {
                    // Lines after a chapter heading but before its first subsection form the
                    // chapter intro. Everything after that, including level-4 to level-6 headings,
                    // stays with the current subsection until the next level-2 or level-3 heading.
                    currentSub.Lines.Add(line);
                }
                else
                {
                    currentChapter.IntroLines.Add(line);
                }
            }

            return result;
        }

        /// <summary>依勾選 ID 集合重組 Markdown。全勾時依原順序接回全部行；部分勾選只接回勾選之章節與小節（直接 join）。</summary>
        public static string FilterMarkdown(ReportDocumentStructure structure, System.Collections.Generic.IReadOnlySet<string> checkedIds)
        {
            // With no chapters, only the preamble is returned and checkedIds is ignored.
            if (structure.Chapters.Count == 0)
            {
                return string.Join("\n", structure.PreambleLines);
            }

            // "All checked" means every chapter ID and every subsection ID is in the set; extra
            // IDs in the set do not matter.
            bool allChecked = System.Linq.Enumerable.All(structure.Chapters,
                                   ch => checkedIds.Contains(ch.Id) &&
                                         System.Linq.Enumerable.All(ch.Subsections, sub => checkedIds.Contains(sub.Id)));
            if (allChecked)
            {
                // In that case the lines are rejoined in parse order. This reproduces the source
                // apart from CRLF becoming LF.
                var orig = new System.Collections.Generic.List<string>(structure.PreambleLines);
                foreach (var ch in structure.Chapters)
                {
                    orig.Add(ch.HeadingLine);
                    orig.AddRange(ch.IntroLines);
                    foreach (var sub in ch.Subsections)
                        orig.AddRange(sub.Lines);
                }
                return string.Join("\n", orig);
            }

            // For a partial selection the preamble is always kept, and then each chapter is
            // decided on its own.
            var result   = new System.Collections.Generic.List<string>(structure.PreambleLines);
            int chOutput = 0;

            foreach (var ch in structure.Chapters)
            {
                bool   chChecked = checkedIds.Contains(ch.Id);
                var checkedSubs    = System.Linq.Enumerable.ToList(
                                         System.Linq.Enumerable.Where(ch.Subsections, s => checkedIds.Contains(s.Id)));

                // A chapter is skipped only if neither it nor any of its subsections is checked. A
                // checked subsection therefore pulls in its chapter heading even when the chapter
                // itself is unchecked.
                if (!chChecked && checkedSubs.Count == 0) continue;

                chOutput++;
                result.Add(ch.HeadingLine);

                // The intro is emitted when the chapter is checked, or when the chapter has no
                // subsections. Example: if chapter h2:0 is unchecked and only h2:0/h3:1 is
                // checked, the output is the heading plus that subsection, without the intro.
                // Unchecked subsections are dropped even under a checked chapter.
                if (chChecked || ch.Subsections.Count == 0)
                    result.AddRange(ch.IntroLines);

                foreach (var sub in checkedSubs)
                    result.AddRange(sub.Lines);
            }

            // If no chapter was emitted, a blank line and a localized hint are appended. The hint
            // begins with "> ", so the renderer shows it as a quote block.
            if (chOutput == 0)
            {
                result.Add("");
                result.Add(UiI18n.Pick(
                    "> 提示：目前未勾選任何章節。請於左側「章節核取樹」勾選欲預覽或列印匯出之章節。",
                    "> Note: No chapters are currently checked. Check chapters in the left tree to preview or print.",
                    "> ヒント：現在選択されている章がありません。左側のツリーから表示・印刷する章を選択してください。"));
            }

            return string.Join("\n", result);
        }

        /// <summary>依章節標題關鍵字判斷是否為摘要章節。</summary>
        public static bool IsSummaryHeading(string title)
        {
            // A blank title is never a summary. Otherwise the title matches if it contains any
            // entry of SummaryKeywords anywhere, ignoring case.
            if (string.IsNullOrWhiteSpace(title)) return false;
            foreach (var kw in SummaryKeywords)
            {
                if (title.Contains(kw, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>去掉常見章節編號前綴，供「依關鍵字只顯示摘要」之比對用。</summary>
        public static string StripChapterPrefix(string title)
        {
            // Blank input returns an empty string rather than null.
            if (string.IsNullOrWhiteSpace(title))
            {
                return "";
            }

            string t = title.Trim();
            // Removes one leading prefix of three kinds: a 第…章/節/點/條 ordinal using Chinese or
            // Arabic numerals; an Arabic number such as 3.2.1 followed by dots, 、 or spaces; or
            // Chinese numerals followed by 、, a dot or spaces.
            string stripped = System.Text.RegularExpressions.Regex.Replace(
                t,
                @"^(第\s*[0-9一二三四五六七八九十百]+\s*[章節點條]\s*|[0-9]+(\.[0-9]+)*[\.\、\s]+|[一二三四五六七八九十]+[\、\.\s]+)",
                "").Trim();
            // If fewer than two characters remain, the trimmed original is returned. For example,
            // "3. A" would strip to "A", so "3. A" is kept.
            return stripped.Length >= 2 ? stripped : t;
        }

        /// <summary>ATX 標題等級。`#x` / `##x` / `###x` 中的『#』連在一起不算。合法 1–6。</summary>
        private static int HeadingLevel(string trimmedLine)
        {
            // The leading '#' characters are counted. The level is valid only for 1 to 6 marks
            // followed by a space. Because callers pass trimmed lines, that space always has text
            // after it. Examples: "### Title" gives 3, "###Title" gives 0, "####### x" gives 0.
            int n = 0;
            while (n < trimmedLine.Length && trimmedLine[n] == '#') n++;
            if (n <= 0 || n > 6 || trimmedLine.Length <= n || trimmedLine[n] != ' ') return 0;
            return n;
        }

        /// <summary>
        /// 線上預覽紙張是否強制以淺色（白底黑字）顯示，**不影響**列印與 PDF 匯出。
        /// 實作：在紙張外框 FrameworkElement 上掛 Resources 覆寫主題樣式。
        /// </summary>
        public static void ApplyPaperLightOverride(System.Windows.FrameworkElement? paperContainer, bool forceLightPaper)
        {
            // A null container is ignored.
            if (paperContainer == null) { return; }

            // Freeze 過的畫刷可安全掛在任意 DependencyProperty 上
            static System.Windows.Media.SolidColorBrush Frozen(byte r, byte g, byte b)
            {
                var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
                brush.Freeze();
                return brush;
            }

            // Clearing first removes brushes from an earlier call, so switching the override off
            // lets the keys resolve from the theme again. Clear also removes any other resources
            // stored on this container.
            paperContainer.Resources.Clear();

            if (!forceLightPaper) { return; } // 跟隨系統主題

            // These keys are the ones the preview renderer binds through SetResourceReference. The
            // Accent key used for quote borders is not set here, so it still comes from the theme.
            paperContainer.Resources["ReportPaperBg"] = Frozen(255, 255, 255);
            paperContainer.Resources["ReportPaperInk"] = Frozen(17, 24, 39);
            paperContainer.Resources["ReportHeading2"] = Frozen(31, 56, 100);
            paperContainer.Resources["ReportQuoteBg"] = Frozen(243, 247, 251);
            paperContainer.Resources["ReportRule"] = Frozen(213, 220, 228);
            paperContainer.Resources["ReportTableHeadBg"] = Frozen(217, 226, 243);
            paperContainer.Resources["ReportTableBorder"] = Frozen(191, 202, 214);
            paperContainer.Resources["ReportVerdictOk"] = Frozen(26, 127, 55);
            paperContainer.Resources["ReportVerdictNg"] = Frozen(192, 32, 32);
        }

        /// <summary>
        /// true 時 Runs 不處理 U+0304 組合上橫線，整段原樣輸出。
        /// </summary>
        internal static bool CombiningMarksAsIs { get; set; }

        /// <summary>
        /// 診斷用：非空時，轉換前自 Markdown 移除此字串；空字串時不作用。
        /// </summary>
        internal static string StripForDiagnostics { get; set; }
    }
}
