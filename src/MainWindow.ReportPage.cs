/*
 * Drives the report page of the main window. Loaded Markdown is parsed into chapters and
 * subsections, every section starts checked, and a checkbox tree mirrors that structure. Checkbox
 * changes update one shared set of checked section ids. That set filters the preview, the
 * selected-chapter count, the chapter list synced into the project as an edit operation, and the
 * text sent to the printer. Print options come from the solved results and the working project
 * JSON. When the app is not both licensed and exportable, signature sections are stripped and a
 * trial watermark is added. LoadReportMarkdown fills this state and ClearReportState empties it.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// Unfiltered Markdown as last loaded. Filtering works from the structure parsed from it, not
    /// from the current preview, so rechecking a section restores its content; the market-note scan
    /// also reads this text.
    /// </summary>
    private string _rawReportMarkdown = "";
    /// <summary>
    /// When Chapters is empty, the tree falls back to scanning rendered headings and printing uses
    /// the raw Markdown.
    /// </summary>
    private ReportDocumentStructure _reportStructure = new();
    /// <summary>
    /// Holds both chapter and subsection ids in one set. A chapter counts as selected when its own
    /// id or any of its subsection ids is present, so summary-only selection can list subsections
    /// without their chapter.
    /// </summary>
    private readonly HashSet<string> _checkedChapterIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Runs only when an earlier run left a retry directory, and only after placeholder
    /// confirmation succeeds.
    /// </summary>
    private void OnRetryExport(object sender, RoutedEventArgs e)
    {
        if (_retryWriteDir != null)
        {
            if (!EnsurePlaceholdersConfirmedBeforeExport(ExportText.ActionRetryExport)) return;
            RunAsync(_retryWriteDir);
        }
    }

    // ---------------- 說明書 ----------------

    internal void LoadReportMarkdown(string md)
    {
        // Null becomes empty so the character scan and length checks later need no null handling.
        _rawReportMarkdown = md ?? "";
        _reportStructure = MarkdownView.ParseStructure(_rawReportMarkdown);
        // Stale ids from the previous report are dropped, then every section is checked, so a
        // fresh load previews in full.
        _checkedChapterIds.Clear();
        foreach (var ch in _reportStructure.Chapters)
        {
            _checkedChapterIds.Add(ch.Id);
            foreach (var sub in ch.Subsections) _checkedChapterIds.Add(sub.Id);
        }
        // Building from the raw text matches the filtered result here because every section is
        // checked.
        SetReportDocument(MarkdownView.Build(_rawReportMarkdown, CurrentReportLayout()));
        // The tree is built after the document is set because linking looks up heading paragraphs
        // in the new document.
        BuildReportNav();
        UpdateReportMarketNote();
    }
    internal void ClearReportState()
    {
        _rawReportMarkdown = "";
        _reportStructure = new ReportDocumentStructure();
        _checkedChapterIds.Clear();
        ReportNav?.Items.Clear();
        // 同時清掉可能還停在 Step 6 的暫存報告，避免另一個子專案的內容殘留
        _parkedReportDoc = null;
        // An empty document replaces the old one instead of leaving the view null.
        if (ReportView != null) ReportView.Document = new FlowDocument();
        // With empty Markdown and no chapters, this hides the market note and blanks the count.
        UpdateReportChapterCountLabel();
    }

    /// <summary>從報告文件建立章節樹：H2 為章、H3 子節掛在底下。</summary>
    private void BuildReportNav()
    {
        if (ReportNav == null) return;
        ReportNav.Items.Clear();

        // Structured path: items carry parsed section ids and checkbox handlers, and their scroll
        // targets are linked afterwards.
        if (_reportStructure.Chapters.Count > 0)
        {
            foreach (var ch in _reportStructure.Chapters)
            {
                var node = new ReportChapterTreeItem
                {
                    Header = ch.Title,
                    ToolTip = ch.Title,
                    SectionId = ch.Id,
                    HeadingLevel = 2,
                    CleanKeyword = ch.CleanKeyword,
                    IsExpanded = true,
                    IsChapterChecked = _checkedChapterIds.Contains(ch.Id),
                    CheckedChanged = OnChapterCheckChanged
                };
                foreach (var sub in ch.Subsections)
                {
                    var child = new ReportChapterTreeItem
                    {
                        Header = sub.Title,
                        ToolTip = sub.Title,
                        SectionId = sub.Id,
                        HeadingLevel = 3,
                        CleanKeyword = MarkdownView.StripChapterPrefix(sub.Title),
                        IsChapterChecked = _checkedChapterIds.Contains(sub.Id),
                        CheckedChanged = OnChapterCheckChanged
                    };
                    node.Items.Add(child);
                }
                ReportNav.Items.Add(node);
            }
            // Targets are linked by title in a separate step so the same linking can be repeated
            // after each filtered rebuild.
            LinkReportNavTargets();
            UpdateReportChapterCountLabel();
            return;
        }

        // Fallback for documents without parsed chapters. It walks rendered paragraphs tagged as
        // level 2 or 3 and stores the paragraph directly in Tag. These items get ids "auto:0",
        // "auto:1", … that never enter the checked set, and they have no checkbox handler.
        TreeViewItem? current = null;
        int n = 0;
        foreach (var block in ReportDocument?.Blocks.ToList() ?? new List<Block>())
        {
            if (block is not Paragraph p || p.Tag is not int level || level is < 2 or > 3) continue;
            var title = new TextRange(p.ContentStart, p.ContentEnd).Text.Trim();
            var item = new ReportChapterTreeItem
            {
                Header = title,
                Tag = p,
                SectionId = "auto:" + (n++),
                HeadingLevel = level,
                CleanKeyword = MarkdownView.StripChapterPrefix(title),
                IsExpanded = level == 2,
                ToolTip = title
            };
            // A level-3 heading before any level-2 heading has no parent and goes to the top. For
            // example, H3, H2, H3 yields two top items, with the second H3 under the H2.
            if (level == 2 || current == null)
            {
                ReportNav.Items.Add(item);
                if (level == 2) current = item;
            }
            else current.Items.Add(item);
        }
        // Chapters is empty on this path, so the count label is cleared.
        UpdateReportChapterCountLabel();
    }

    /// <summary>
    /// Binds each tree item to its heading paragraph by exact trimmed title, with level 2 and level
    /// 3 kept apart. Duplicate titles queue in document order and are dequeued in tree order, so
    /// two chapters with the same title bind to the first and second occurrence. An item whose
    /// heading was filtered out gets a null Tag.
    /// </summary>
    private void LinkReportNavTargets()
    {
        if (ReportNav == null) return;
        var headingQueues = new Dictionary<string, Queue<Paragraph>>(StringComparer.Ordinal);
        var subQueues = new Dictionary<string, Queue<Paragraph>>(StringComparer.Ordinal);
        if (ReportDocument != null)
            foreach (var block in ReportDocument.Blocks)
            {
                if (block is not Paragraph p || p.Tag is not int level || level is < 2 or > 3) continue;
                var title = new TextRange(p.ContentStart, p.ContentEnd).Text.Trim();
                var queues = level == 2 ? headingQueues : subQueues;
                if (!queues.TryGetValue(title, out var queue))
                {
                    queue = new Queue<Paragraph>();
                    queues[title] = queue;
                }
                queue.Enqueue(p);
            }

        foreach (var chapterItem in ReportNav.Items.OfType<ReportChapterTreeItem>())
        {
            var chapterTitle = chapterItem.Header as string ?? "";
            // The subsection queues are shared across all chapters, so identical subsection titles
            // under different chapters are matched purely by overall order.
            chapterItem.Tag = headingQueues.TryGetValue(chapterTitle, out var chapterQueue) && chapterQueue.Count > 0
                ? chapterQueue.Dequeue() : null;
            foreach (var subItem in chapterItem.Items.OfType<ReportChapterTreeItem>())
            {
                var subTitle = subItem.Header as string ?? "";
                subItem.Tag = subQueues.TryGetValue(subTitle, out var subQueue) && subQueue.Count > 0
                    ? subQueue.Dequeue() : null;
            }
        }
    }
    private void OnReportNav(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Items with no linked paragraph, such as sections that are unchecked, do nothing when
        // selected.
        if (e.NewValue is TreeViewItem tvi && tvi.Tag is Paragraph p) p.BringIntoView();
    }

    /// <summary>章節核取方塊切換後同步狀態並刷新預覽。
    /// 規則：勾父層（章）會一併勾子節，勾子節若同章其他子節也勾則父層一併勾。</summary>
    private void OnChapterCheckChanged(ReportChapterTreeItem item, bool isChecked)
    {
        // Any call arriving while the flag is set returns at once. Setting child or parent
        // checkboxes below therefore cannot re-enter this logic or rebuild the preview more than
        // once.
        if (_updatingChapterChecks) return;
        _updatingChapterChecks = true;
        try
        {
            if (item.HeadingLevel == 2)
            {
                if (isChecked) _checkedChapterIds.Add(item.SectionId);
                else _checkedChapterIds.Remove(item.SectionId);
                // Children follow the chapter both in the tree and in the set.
                foreach (var child in item.Items.OfType<ReportChapterTreeItem>())
                {
                    child.IsChapterChecked = isChecked;
                    if (isChecked) _checkedChapterIds.Add(child.SectionId);
                    else _checkedChapterIds.Remove(child.SectionId);
                }
            }
            else if (item.HeadingLevel == 3)
            {
                if (isChecked) _checkedChapterIds.Add(item.SectionId);
                else _checkedChapterIds.Remove(item.SectionId);

                // ItemsControlFromItemContainer returns the item that owns this container, here
                // the chapter node.
                if (ItemsControl.ItemsControlFromItemContainer(item) is ReportChapterTreeItem parent)
                {
                    var subs = parent.Items.OfType<ReportChapterTreeItem>().ToList();
                    // For example, with subsections A and B both checked, unchecking A keeps the
                    // chapter checked; unchecking B as well unchecks the chapter and removes its
                    // id.
                    var anyChecked = subs.Any(s => s.IsChapterChecked);
                    if (anyChecked && !parent.IsChapterChecked)
                    {
                        parent.IsChapterChecked = true;
                        _checkedChapterIds.Add(parent.SectionId);
                    }
                    else if (!anyChecked && parent.IsChapterChecked)
                    {
                        parent.IsChapterChecked = false;
                        _checkedChapterIds.Remove(parent.SectionId);
                    }
                }
            }
        }
        finally { _updatingChapterChecks = false; }
        // Runs after the flag is cleared, once per user change, because nested calls return before
        // reaching it.
        RefreshFilteredReportPreview();
    }

    /// <summary>
    /// New paragraphs replace the old ones, so targets are relinked after every rebuild.
    /// </summary>
    private void RefreshFilteredReportPreview()
    {
        if (ReportView == null) return;
        var filtered = MarkdownView.FilterMarkdown(_reportStructure, _checkedChapterIds);
        SetReportDocument(MarkdownView.Build(filtered, CurrentReportLayout()));
        LinkReportNavTargets();
        UpdateReportChapterCountLabel();
    }

    internal void UpdateReportMarketNote()
    {
        if (ReportMarketNoteBar == null) return;
        var md = _rawReportMarkdown;
        bool hasKana = false;
        bool hasHan = false;
        foreach (char ch in md)
        {
            // Hiragana and Katakana count as kana; the CJK Unified Ideographs block counts as Han.
            // Kana is tested first for each character.
            if (ch is >= '\u3040' and <= '\u30FF') hasKana = true;
            else if (ch is >= '\u4E00' and <= '\u9FFF') hasHan = true;
        }
        // No note appears for an empty report or a Chinese UI. Any kana takes precedence over Han,
        // and the Japan note shows only in an English UI. For example, an English UI with an
        // all-Han report shows the Taiwan note, while a Japanese UI with kana shows none.
        var text = md.Length == 0 || UiI18n.IsZh ? null
            : hasKana ? (UiI18n.IsEn ? ReportMarketNoteText.JapanReport : null)
            : hasHan ? ReportMarketNoteText.TaiwanReport : null;
        ReportMarketNoteBar.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        ReportMarketNoteLabel.Text = text ?? "";
        // Button text and tooltip are reassigned on every call.
        ReportMarketNoteButton.Content = ReportMarketNoteText.ExamplesButton;
        ReportMarketNoteButton.ToolTip = ReportMarketNoteText.ExamplesButtonTip;
    }

    private void OnReportMarketNoteExamples(object sender, RoutedEventArgs e)
    {
        // Opens the catalog on one category and stops if nothing is chosen or the user declines to
        // discard current work.
        var dialog = CreateExampleCatalogDialog();
        dialog.SelectCategory("海外市場");
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SelectedRelativePath)) return;
        if (!ConfirmDiscard(UiI18n.Pick("開啟範例專案", "Open Example Project", "サンプルを開く"))) return;
        if (OpenExample(dialog.SelectedRelativePath))
        {
            // When the example opens, it either runs at once and lands on the dialog's target
            // page, or shows page 0.
            if (dialog.RunImmediately)
                OpenCatalogExampleAndRunAsync(dialog.TargetPageAfterRun);
            else
                ShowPage(0);
        }
    }

    /// <summary>
    /// Also refreshes the market note, so each caller that updates the count refreshes the note
    /// too.
    /// </summary>
    internal void UpdateReportChapterCountLabel()
    {
        UpdateReportMarketNote();

        if (ReportChapterCountText == null) return;
        int total = _reportStructure.Chapters.Count;
        if (total == 0) { ReportChapterCountText.Text = ""; return; }
        // Uses the same selection rule as the sync handler: a chapter's own id or any subsection
        // id.
        int selected = _reportStructure.Chapters.Count(ch =>
            _checkedChapterIds.Contains(ch.Id)
            || ch.Subsections.Any(s => _checkedChapterIds.Contains(s.Id)));
        ReportChapterCountText.Text = ReportPreviewText.ChaptersSelected(selected, total);
    }

    /// <summary>
    /// The flag stops each checkbox setter from triggering its own refresh; one refresh follows.
    /// </summary>
    private void OnReportSelectAll(object sender, RoutedEventArgs e)
    {
        // No effect on the fallback tree, which has no parsed chapters.
        if (_reportStructure.Chapters.Count == 0) return;
        _updatingChapterChecks = true;
        try
        {
            _checkedChapterIds.Clear();
            foreach (var ch in _reportStructure.Chapters)
            {
                _checkedChapterIds.Add(ch.Id);
                foreach (var sub in ch.Subsections) _checkedChapterIds.Add(sub.Id);
            }
            foreach (var chapterItem in ReportNav.Items.OfType<ReportChapterTreeItem>())
            {
                chapterItem.IsChapterChecked = true;
                foreach (var child in chapterItem.Items.OfType<ReportChapterTreeItem>())
                    child.IsChapterChecked = true;
            }
        }
        finally { _updatingChapterChecks = false; }
        RefreshFilteredReportPreview();
        SetStatus(ReportPreviewText.SelectedAll(_reportStructure.Chapters.Count), Theme.Muted);
    }

    private void OnReportSelectSummaryOnly(object sender, RoutedEventArgs e)
    {
        if (_reportStructure.Chapters.Count == 0) return;
        _updatingChapterChecks = true;
        try
        {
            _checkedChapterIds.Clear();
            foreach (var ch in _reportStructure.Chapters)
            {
                bool chapterIsSummary = MarkdownView.IsSummaryHeading(ch.Title);
                var summarySubs = ch.Subsections.Where(s => MarkdownView.IsSummaryHeading(s.Title)).ToList();
                // A summary chapter brings all its subsections. Otherwise only subsections with
                // summary titles are added, and the chapter id stays out of the set.
                if (chapterIsSummary)
                {
                    _checkedChapterIds.Add(ch.Id);
                    foreach (var sub in ch.Subsections) _checkedChapterIds.Add(sub.Id);
                }
                else if (summarySubs.Count > 0)
                {
                    foreach (var sub in summarySubs) _checkedChapterIds.Add(sub.Id);
                }
            }
            // With no summary headings anywhere, the first and last chapters are used; Distinct
            // prevents a double add when there is only one chapter.
            if (_checkedChapterIds.Count == 0)
            {
                var firstChapter = _reportStructure.Chapters[0];
                var lastChapter = _reportStructure.Chapters[^1];
                foreach (var ch in new[] { firstChapter, lastChapter }.Distinct())
                {
                    _checkedChapterIds.Add(ch.Id);
                    foreach (var sub in ch.Subsections) _checkedChapterIds.Add(sub.Id);
                }
            }

            // A chapter shows checked when it or any child is in the set, even if its own id is
            // absent.
            foreach (var chapterItem in ReportNav.Items.OfType<ReportChapterTreeItem>())
            {
                bool anyChildChecked = false;
                foreach (var child in chapterItem.Items.OfType<ReportChapterTreeItem>())
                {
                    bool checkedChild = _checkedChapterIds.Contains(child.SectionId);
                    child.IsChapterChecked = checkedChild;
                    if (checkedChild) anyChildChecked = true;
                }
                chapterItem.IsChapterChecked = _checkedChapterIds.Contains(chapterItem.SectionId) || anyChildChecked;
            }
        }
        finally { _updatingChapterChecks = false; }
        RefreshFilteredReportPreview();
        SetStatus(ReportPreviewText.SummaryOnly, Theme.Muted);
    }

    /// <summary>
    /// Writes the current chapter selection into the project's report.chapters setting as an edit
    /// operation.
    /// </summary>
    private void OnReportSyncToToml(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Editor?.Text))
        {
            SetStatus(ReportPreviewText.SyncNoProject, Theme.Warning);
            return;
        }
        if (_reportStructure.Chapters.Count == 0)
        {
            SetStatus(ReportPreviewText.SyncNoChapters, Theme.Warning);
            return;
        }
        // Selection rule matches the count label, so a chapter with only some subsections checked
        // is included whole.
        var selectedChapters = _reportStructure.Chapters
            .Where(ch => _checkedChapterIds.Contains(ch.Id)
                || ch.Subsections.Any(s => _checkedChapterIds.Contains(s.Id)))
            .ToList();
        if (selectedChapters.Count == 0)
        {
            SetStatus(ReportPreviewText.SyncNeedOne, Theme.Warning);
            return;
        }

        // When every chapter is selected, the setting is removed rather than listing them all.
        bool allSelected = selectedChapters.Count == _reportStructure.Chapters.Count;
        JsonObject editOp;
        if (allSelected)
        {
            editOp = new JsonObject
            {
                ["op"] = "unset",
                ["path"] = "report.chapters"
            };
        }
        else
        {
            var arr = new JsonArray();
            // Lists chapter keywords, skipping blanks and ordinal duplicates. For example, three
            // chapters with two selected produce a set operation with two keywords, or fewer if a
            // keyword is blank or repeated.
            foreach (var kw in selectedChapters
                         .Select(c => c.CleanKeyword)
                         .Where(s => !string.IsNullOrWhiteSpace(s))
                         .Distinct(StringComparer.Ordinal))
            {
                arr.Add(kw);
            }
            editOp = new JsonObject
            {
                ["op"] = "set",
                ["path"] = "report.chapters",
                ["value"] = arr
            };
        }

        // The edit is first tried against the editor text with all existing ops plus a clone. On
        // failure _ops is left unchanged. The clone keeps editOp detached from the trial array,
        // since a System.Text.Json node can have only one parent.
        var opsArr = OpsArray(_ops);
        opsArr.Add((JsonObject)editOp.DeepClone());
        if (!TryEdit(Editor.Text, opsArr, out var newParams, out var err))
        {
            SetStatus(ReportPreviewText.SyncFailed(ProjectErrorText.Localize(err)), Theme.Danger);
            return;
        }

        RecordEdit(UndoText.SyncReportChapters, "report.chapters");
        _ops.Add(editOp);
        RebuildParams(null);
        UpdateChangedText();
        MarkInputsChanged();
        SetStatus(
            allSelected ? ReportPreviewText.SyncedAll : ReportPreviewText.SyncedSome(selectedChapters.Count),
            Theme.Success);
    }

    /// <summary>
    /// The print source is the filtered Markdown, so the printout follows the checkboxes.
    /// </summary>
    private string GetCurrentFilteredReportMarkdown()
    {
        if (_reportStructure.Chapters.Count == 0)
            return _rawReportMarkdown; // fallback：舊報告格式，無章節樹
        return MarkdownView.FilterMarkdown(_reportStructure, _checkedChapterIds);
    }

    private ReportPrintOptions BuildCurrentPrintOptions(Size pageSize)
    {
        string projName = ProjectName?.Text ?? "";
        string location = "";
        string engineer = "";  // 解算結果的工程顧問
        // Name, location and engineer from the solved results' project object override the
        // defaults, but only when they are strings; otherwise the name stays as the text box
        // value.
        if (_results.HasValue &&
            _results.Value.ValueKind == JsonValueKind.Object &&
            _results.Value.TryGetProperty("project", out var projEl) &&
            projEl.ValueKind == JsonValueKind.Object)
        {
            if (projEl.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                projName = n.GetString() ?? projName;
            if (projEl.TryGetProperty("location", out var loc) && loc.ValueKind == JsonValueKind.String)
                location = loc.GetString() ?? "";
            if (projEl.TryGetProperty("engineer", out var eng) && eng.ValueKind == JsonValueKind.String)
                engineer = eng.GetString() ?? "";
        }

        string reportTitle = "";
        string reportHeader = "";
        string reportFooter = "";
        string reportApplicant = "";
        string reportDesigner = "";
        var reportLayout = CurrentReportLayout();
        string localizedToday = reportLayout.FormatDate(DateTime.Today);
        // An explicit date text in the layout wins over today's formatted date.
        string reportDate = reportLayout.DateText.Length > 0 ? reportLayout.DateText : localizedToday;
        try
        {
            // GetValue<string> throws on a non-string value. The catch keeps whatever fields were
            // read before the throw, and the rest stay empty.
            if (NodeAt(WorkingJson(), "report") is JsonObject reportNode)
            {
                reportTitle = reportNode["title"]?.GetValue<string>() ?? "";
                reportHeader = reportNode["header"]?.GetValue<string>() ?? "";
                reportFooter = reportNode["footer"]?.GetValue<string>() ?? "";
                reportApplicant = reportNode["applicant"]?.GetValue<string>() ?? "";
                reportDesigner = reportNode["designer"]?.GetValue<string>() ?? "";
            }
        }
        catch
        {
            // 僅做說明書列印資訊收集，不影響主流程
        }

        // 未授權時不輸出簽認頁，並加上試算浮水印與頁尾註記。
        var reportLocale = reportLayout.ReportLocale;
        // Header precedence is report header, then report title, then a localized title with the
        // project name, then a generic title.
        string headerTitle = !string.IsNullOrWhiteSpace(reportHeader)
            ? reportHeader
            : (!string.IsNullOrWhiteSpace(reportTitle)
                ? reportTitle
                : (!string.IsNullOrWhiteSpace(projName)
                    ? DeliverableText.ReportTitleFor(reportLocale, projName)
                    : DeliverableText.ReportTitle(reportLocale)));
        // Footer precedence is report footer, then designer with a fixed suffix, then a localized
        // default with the report date.
        string footerLeft = !string.IsNullOrWhiteSpace(reportFooter)
            ? reportFooter
            : (!string.IsNullOrWhiteSpace(reportDesigner)
                ? $"{reportDesigner} · DalleRen"
                : DeliverableText.FooterDefault(reportLocale, reportDate));
        // Both flags are needed. Otherwise the footer gets a trial suffix, the watermark is turned
        // on, and the signature block is omitted; the block also needs the checkbox to be checked
        // or absent.
        bool eSignReady = Licensed && Exportable;
        if (!eSignReady)
            footerLeft += DeliverableText.TrialFooterSuffix(reportLocale);

        return new ReportPrintOptions
        {
            HeaderTitle = headerTitle,
            FooterLeft = footerLeft,
            ProjectName = projName,
            Location = location,
            Applicant = reportApplicant,
            Designer = reportDesigner,
            Engineer = engineer,
            ReportDate = reportDate,
            IncludeSignatureBlock = eSignReady && (ReportSignCheck?.IsChecked ?? true),
            ShowTrialWatermark = !eSignReady,
            PageSize = pageSize,
            Layout = reportLayout,
            PrintDateText = localizedToday
        };
    }

    /// <summary>試算狀態時把簽證／執業圖記相關章節抽掉。</summary>
    private static string StripSignatureSectionsForTrial(string md)
    {
        // A blank input returns empty.
        if (string.IsNullOrWhiteSpace(md)) return "";
        // Line endings are normalized and the result is joined with "\n", so CRLF input comes back
        // as LF.
        var lines = md.Replace("\r\n", "\n").Split('\n');
        var kept = new List<string>(lines.Length);
        bool inSig = false;
        foreach (var raw in lines)
        {
            var ln = raw.Trim();
            // Every trimmed H2 or H3 heading resets inSig. A heading containing any listed marker
            // starts a dropped run that includes the heading itself, and the next heading without
            // a marker ends it. For example, "## A", "text", "## <marker>", "seal", "### B" keeps
            // "## A", "text", "### B".
            if (ln.StartsWith("## ", StringComparison.Ordinal) || ln.StartsWith("### ", StringComparison.Ordinal))
                inSig = ln.Contains("簽證", StringComparison.Ordinal)
                     || ln.Contains("執業圖記", StringComparison.Ordinal)
                     || ln.Contains("簽認欄", StringComparison.Ordinal)
                     || ln.Contains("Professional Engineer Seal", StringComparison.Ordinal)
                     || ln.Contains("技術者署名・押印", StringComparison.Ordinal);
            if (!inSig) kept.Add(raw);
        }
        return string.Join("\n", kept);
    }

    private void OnPrintReport(object sender, RoutedEventArgs e)
    {
        string md = GetCurrentFilteredReportMarkdown();
        // Empty after filtering, for example with every section unchecked, is reported instead of
        // printed.
        if (string.IsNullOrWhiteSpace(md))
        {
            SetStatus(ReportPreviewText.NothingToPrint, Theme.Warning);
            return;
        }
        // With results present but not exportable, printing stops at the upgrade prompt. Without
        // results it continues, and prints as a trial if not ready.
        if (_results.HasValue && !Exportable)
        {
            PromptExportEntitlementUpgrade();
            return;
        }
        // 未授權狀態：抽掉簽認／執業圖記章節，改印附試算浮水印的報告。
        bool eSignReady = Licensed && Exportable;
        // Trial prints lose signature sections. A ready print with the sign box checked or absent
        // must first pass placeholder confirmation.
        if (!eSignReady)
        {
            md = StripSignatureSectionsForTrial(md);
        }
        else if (ReportSignCheck?.IsChecked != false
                 && !EnsurePlaceholdersConfirmedBeforeExport(ExportText.ActionSignedPrint))
        {
            return;
        }
        try
        {
            var dlg = new PrintDialog();
            try
            {
                // Requests A4 portrait; a printer that rejects this keeps its driver settings.
                dlg.PrintTicket.PageMediaSize =
                    new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
                dlg.PrintTicket.PageOrientation =
                    System.Printing.PageOrientation.Portrait;
            }
            catch
            {
                // 印表機不接受預設紙張時沿用驅動程式設定
            }
            if (dlg.ShowDialog() != true) return;

            // A printable area not above 300 by 400 is replaced by A4 in 96-per-inch units: 210 mm
            // / 25.4 × 96 ≈ 793.7 and 297 mm ≈ 1122.5.
            Size pageSize = new(
                dlg.PrintableAreaWidth > 300 ? dlg.PrintableAreaWidth : 793.7,
                dlg.PrintableAreaHeight > 400 ? dlg.PrintableAreaHeight : 1122.5);
            var opts = BuildCurrentPrintOptions(pageSize);
            // Printing builds its own document from the Markdown and options rather than reusing
            // the preview document.
            var paginator = new ReportDocumentPaginator(MarkdownView.BuildForPrint(md, opts), opts);
            dlg.PrintDocument(paginator, opts.HeaderTitle);
            SetStatus(eSignReady
                ? ReportPreviewText.PrintSent(paginator.PageCount)
                : ReportPreviewText.PrintSentTrial(paginator.PageCount), Theme.Success);
        }
        catch (Exception ex)
        {
            // Any failure in the dialog, layout or printing ends as a warning status instead of an
            // exception.
            SetStatus(ReportPreviewText.PrintIncomplete(OsErrorText.Describe(ex)), Theme.Warning);
        }
    }
}
