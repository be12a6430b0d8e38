/*
 * Lets the user edit the report layout, filter and open exported files, mount the extra canvas and
 * diagnostic panels, and apply dimensions typed on the section view. Most edits become
 * {op,path,value} objects that are checked with TryEdit against Editor.Text plus the existing _ops
 * before being added to _ops. Each successful write is then followed by RebuildParams and
 * MarkInputsChanged. The file list and the open-file button share _filesShownCount and the export
 * and result revisions. Diagnostic cards are built from _checks, the working JSON and an optional
 * rule pack that is read from disk on each request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// Reads the report layout controls, validates them, and turns every default choice into null
    /// so WriteReportLayout removes that key. Returns false when the font box or editor is missing,
    /// or when the page start or seal size is invalid; in that case a warning status is shown and
    /// nothing is written.
    /// </summary>
    internal bool ApplyReportLayoutFromControls()
    {
        if (ReportFontBox == null || Editor == null) return false;
        // A missing selection or a missing Tag counts as "default", which is stored as an unset
        // key.
        var font = (ReportFontBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "default";
        var dateStyle = (ReportDateStyleBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";
        var dateText = ReportDateBox.Text.Trim();
        var prefix = ReportPagePrefixBox.Text;
        var startText = ReportPageStartBox.Text.Trim();
        int? pageStart = null;
        if (startText.Length > 0)
        {
            // NumberStyles.None rejects signs, spaces and group separators, so "+5" and "1,000"
            // fail, as do "0" and "100000", which fall outside 1–99999. An empty box means no page
            // start at all.
            if (!int.TryParse(startText, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var ps)
                || ps is < 1 or > 99999)
            {
                SetStatus(ReportLayoutText.PageStartInvalid, Theme.Warning);
                return false;
            }
            pageStart = ps;
        }
        // Both seal sides are in centimetres, use the invariant culture and must lie between 3 and
        // 12 inclusive. Float style has no thousands flag, so a comma input such as "6,5" fails to
        // parse.
        if (!double.TryParse(ReportSealWBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var sw)
            || !double.TryParse(ReportSealHBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var sh)
            || sw is < 3d or > 12d
            || sh is < 3d or > 12d)
        {
            SetStatus(ReportLayoutText.SealSizeInvalid, Theme.Warning);
            return false;
        }

        // Each entry maps a default value to null so the key is removed. The seal box counts as
        // default only when it is 6 × 5 within 1e-9; 6 × 5.5 is written as the array [6, 5.5].
        var writes = new List<(string Path, System.Text.Json.Nodes.JsonNode? Value)>
        {
            ("report.font", font == "default" ? null : font),
            ("report.date_style", dateStyle == "auto" ? null : dateStyle),
            ("report.date", dateText.Length == 0 ? null : dateText),
            ("report.page_prefix", prefix.Length == 0 ? null : prefix),
            ("report.page_start", pageStart.HasValue ? pageStart.Value : null),
            ("report.seal_box_cm",
                Math.Abs(sw - 6d) < 1e-9
                && Math.Abs(sh - 5d) < 1e-9
                    ? null
                    : new System.Text.Json.Nodes.JsonArray(sw, sh)),
        };
        return WriteReportLayout(writes);
    }

    // Applies (path,value) layout edits (a null Value removes the key) as
    // {op,path,value} ops through the editor-json path, in one undo unit, and
    // refreshes the report preview. No-op edits are skipped.
    internal bool WriteReportLayout(
        IReadOnlyList<(string Path, System.Text.Json.Nodes.JsonNode? Value)> edits)
    {
        // Each edit is compared with what WorkingJson() currently holds at that path, so only real
        // changes become ops.
        var working = WorkingJson();
        var changed = new List<System.Text.Json.Nodes.JsonObject>();
        foreach (var (path, value) in edits)
        {
            var current = NodeAt(working, path);
            if (value == null)
            {
                if (current != null)
                    changed.Add(new System.Text.Json.Nodes.JsonObject
                    {
                        ["op"] = "unset", ["path"] = path,
                    });
            }
            else if (current == null || current.ToJsonString() != value.ToJsonString())
            {
                changed.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["op"] = "set", ["path"] = path, ["value"] = value.DeepClone(),
                });
            }
        }
        // When no op changed anything, the method returns true without touching the editor, undo
        // or status.
        if (changed.Count == 0) return true;
        // The whole op list, old and new, is checked against the editor text before anything is
        // committed. On failure, the controls are synced back so they don't show values that were
        // never written.
        if (!TryEdit(Editor.Text, OpsArray(_ops.Concat(changed)),
                out var back, out var err))
        {
            SetStatus(ReportLayoutText.WriteFailed(ProjectErrorText.Localize(err)),
                Theme.Danger);
            SyncReportLayoutControls();
            return false;
        }

        // This collects the paths the new ops touch, so only parameter cards on those paths are
        // reset below.
        var paths = changed.Select(o => o["path"]!.GetValue<string>()).ToHashSet();
        using (BatchEdit(UndoText.ReportLayoutEdit))
        {
            // Cards on these paths that have pending edits or input errors are reset before the
            // new ops are added. ToList takes a snapshot before any Reset runs.
            foreach (var p in _allParams
                         .Where(p => (p.IsChanged || p.HasInputError) && paths.Contains(p.Path))
                         .ToList())
                p.Reset();
            foreach (var o in changed) _ops.Add(o);
            RebuildParams();
        }
        MarkInputsChanged();
        RefreshFilteredReportPreview();

        // The status summary is built from the layout as read back after the write, not from the
        // raw control values.
        var summary = CurrentReportLayout();
        var dateSummary = summary.DateText.Length > 0
            ? summary.DateText
            : ReportLayoutText.DateOfPrinting;
        // In the English UI, a date that contains Han characters is replaced by the English form
        // from EnglishReportDate.
        if (UiI18n.IsEn && ContainsHanChar(dateSummary)) EnglishReportDate(summary, out dateSummary);
        // A sample page label is shown only when a prefix or a start number is set; otherwise the
        // page part is left out.
        var pageSummary = summary.PagePrefix.Length > 0 || summary.PageStart != null
            ? summary.PageText(0, 1)
            : null;
        // The English fallback shows just the start number, for example "12", or "1" when no start
        // is set.
        if (UiI18n.IsEn && pageSummary != null && ContainsHanChar(pageSummary))
            pageSummary = summary.PageStart?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "1";
        SetStatus(
            ReportLayoutText.Updated(
                summary.IsOfficialFont ? ReportLayoutText.FontOfficial : ReportLayoutText.FontJhengHei,
                dateSummary, pageSummary,
                summary.SealWidthCm, summary.SealHeightCm),
            Theme.Success);
        return true;
    }


    // ---- file list -------------------------------------------------------------

    /// <summary>Rows shown after the last filter; negative until the filter has run.</summary>
    private int _filesShownCount = -1;
    /// <summary>_resultRevision of the export that wrote _lastOutDir; -1 when none is valid.</summary>
    private long _exportRevision = -1;

    /// <summary>
    /// Filters _fileRows by category index (1 documents and tables, 2 GIS, 3 CAD and 3D, 4 SWMM,
    /// any other index all rows) and by a case-insensitive search over Name and Use. Both tests
    /// must pass. For example, category 2 with the search "flow" shows a GeoJSON row whose Use
    /// contains "Flow".
    /// </summary>
    private void ApplyFileFilter()
    {
        if (FileList == null || FilesEmpty == null) return;  // chrome not built yet
        var search = FileSearch.Text.Trim();
        var category = FileCategory.SelectedIndex;
        var shown = _fileRows.Where(f =>
        {
            bool inCategory = category switch
            {
                1 => f.Kind is "Word" or "Excel" or "CSV" or "Markdown" or "JSON",
                2 => f.Kind is "GeoJSON" or "Shapefile" or "GeoTIFF" or "ASCII Grid",
                3 => f.Kind is "DXF" or "OBJ" or "glTF 2.0",
                4 => f.Kind == "SWMM 5",
                _ => true,
            };
            bool inSearch = search.Length == 0
                || f.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                || f.Use.Contains(search, StringComparison.OrdinalIgnoreCase);
            return inCategory && inSearch;
        }).ToList();
        FileList.ItemsSource = shown;
        // The count is stored so RefreshFilesInfoTexts can rebuild the info line later without
        // filtering again.
        _filesShownCount = shown.Count;
        RefreshFilesInfoTexts();
        FilesEmpty.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Replacing ItemsSource can change the selection, so the open button state is
        // re-evaluated.
        UpdateFileSelection();
    }

    private void RefreshFilesInfoTexts()
    {
        // The count stays -1 until the first filter has run, and until then the info text is left
        // alone.
        if (FilesInfo == null || _filesShownCount < 0) return;
        // Three counts are shown: rows after the filter, all rows, and the total file count.
        FilesInfo.Text = ResultPagesText.FilesInfo(_filesShownCount, _fileRows.Count, _totalFileCount);
        FilesInfo.ToolTip = ResultPagesText.FilesInfoTip;
    }

    private void OnFileCategoryChanged(object sender, SelectionChangedEventArgs e) => ApplyFileFilter();

    private void OnFileSearch(object sender, TextChangedEventArgs e) => ApplyFileFilter();

    private void OnFileSelected(object sender, SelectionChangedEventArgs e)
        => UpdateFileSelection();

    // Enabled only for a row from the current, successful export: identical revisions
    // mean nothing was edited or recalculated since the export that produced the folder.
    private bool CanOpenSelectedExport =>
        FileList.SelectedItem is FileRow
        && _lastOutDir != null
        && _exportError == null
        && _exportRevision >= 0
        && _exportRevision == _resultRevision
        && _exportRevision == _inputRevision;

    /// <summary>
    /// The button's enabled state and tooltip both follow CanOpenSelectedExport. Any edit or
    /// recalculation that moves a revision away from _exportRevision disables the button.
    /// </summary>
    private void UpdateFileSelection()
    {
        if (OpenExportedFileButton == null || FileList == null) return;  // chrome not built yet
        OpenExportedFileButton.IsEnabled = CanOpenSelectedExport;
        OpenExportedFileButton.ToolTip = CanOpenSelectedExport
            ? ResultPagesText.OpenFileTipReady
            : ResultPagesText.OpenFileTipNotReady;
    }

    // Open the selected exported file: only a bare file name from the export list,
    // re-verified to resolve INSIDE _lastOutDir, opened through the shell.
    // try/catch keeps a refusal a readable status line, not an unhandled crash.
    private void OnOpenExportedFile(object sender, RoutedEventArgs e)
    {
        // A mouse event counts only when it comes from a file list row.
        if (e is MouseButtonEventArgs
            && ItemsControl.ContainerFromElement(FileList, e.OriginalSource as DependencyObject)
                is not DataGridRow)
            return;
        // The check is repeated here because this handler can be reached by a row double-click as
        // well as by the button.
        if (!CanOpenSelectedExport || FileList.SelectedItem is not FileRow row) return;
        try
        {
            // GetFullPath resolves any `..` the combined path carries; then the bare
            // file name is re-verified to resolve INSIDE the export folder before launch.
            var canonicalOut = Path.GetFullPath(_lastOutDir!).TrimEnd(Path.DirectorySeparatorChar)
                               + Path.DirectorySeparatorChar;
            // A trailing separator is added so the prefix test can't match a sibling folder. For
            // example, "C:\x\out" becomes "C:\x\out\", so "C:\x\out2\a.txt" fails, and a name
            // "..\a.txt" resolves to "C:\x\a.txt", which also fails.
            var target = Path.GetFullPath(Path.Combine(canonicalOut, row.Name));
            // The comparison ignores case. A path outside the folder is reported as a missing
            // file, the same as a file that no longer exists.
            if (!target.StartsWith(canonicalOut, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(target))
                throw new FileNotFoundException(ResultPagesText.ExportedFileMissing, row.Name);
            // UseShellExecute opens the file with the application the system associates with its
            // type.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure, including the refusal thrown above, becomes a danger status line.
            SetStatus(ResultPagesText.OpenFileFailed(OsErrorText.Describe(ex)), Theme.Danger);
        }
    }

    /// <summary>
    /// The filter runs only once the check list and its empty placeholder exist.
    /// </summary>
    private void OnCheckSearch(object sender, TextChangedEventArgs e)
    {
        if (CheckList != null && ChecksEmpty != null) OnCheckFilter(sender, e);
    }

    private void OnClearCheckSearch(object sender, RoutedEventArgs e)
    {
        CheckSearch.Clear();
        CheckSearch.Focus();
    }

    /// <summary>
    /// Each pin bar control may not exist yet, so each is updated only if present. The badge uses
    /// the label delegate's text when a delegate is set and falls back to the empty-badge text.
    /// </summary>
    private void RefreshOverviewPinBarTexts()
    {
        if (_overviewPinButton != null) _overviewPinButton.Content = ResultPagesText.PinButton;
        if (_overviewCompareButton != null)
            _overviewCompareButton.Content = ResultPagesText.OpenCompareButton;
        if (_overviewPinBadge != null)
            _overviewPinBadge.Text = _overviewPinBadgeLabel?.Invoke() ?? ResultPagesText.PinBadgeEmpty;
    }
    internal PlainDiagnosticPanel? PlainDiagPanel => _plainDiagPanel;

    internal ScenarioPinDecisionBoard? ScenarioPinBoard => _scenarioPinBoard;

    internal TornadoSensitivityPanel? TornadoPanel => _tornadoPanel;

    /// <summary>
    /// Mounts the ruler overlays, diagnostic panels and scenario and tornado panels once. The flag
    /// is set before mounting, so a re-entrant call does nothing. When HY_GEN2_WAVE3_SELFTEST names
    /// a directory, one self-test run is queued at ApplicationIdle, after pending dispatcher work.
    /// </summary>
    internal void EnsureGen2Wave3Mounted()
    {
        if (_gen2Wave3Mounted) return;
        _gen2Wave3Mounted = true;
        MountEngine6CanvasRulerOverlays();
        MountEngine7PlainDiagnosticAndPulseLocator();
        MountEngine8ScenarioPinAndTornadoPanels();
        var selfTestDir = Environment.GetEnvironmentVariable(
            "HY_GEN2_WAVE3_SELFTEST");
        if (!_gen2SelfTestTriggered && !string.IsNullOrWhiteSpace(selfTestDir))
        {
            _gen2SelfTestTriggered = true;
            Dispatcher.BeginInvoke(new Action(async () => await RunGen2Wave3SelfTestBootAsync(selfTestDir)),
                DispatcherPriority.ApplicationIdle);
        }
    }

    // Engine 6: floating ruler overlay bars on the map, section and chart canvases.
    private void MountEngine6CanvasRulerOverlays()
    {
        // Each overlay bar is added only when its canvas sits directly in a Grid; otherwise that
        // canvas gets no bar.
        if (Map?.Parent is Grid mapGrid)
        {
            var mapBar = CanvasRulerToolbarFactory.CreateFloatingOverlayBar(
                () => ResultPagesText.MapRulerHint,
                on =>
                {
                    // Turning the ruler on keeps Distance or Area if one is already active and
                    // otherwise picks Distance. Turning it off returns to Browse only if a
                    // measuring tool is active.
                    if (on)
                    {
                        if (Map.ActiveTool != MapView.Tool.Distance
                            && Map.ActiveTool != MapView.Tool.Area)
                            Map.ActiveTool = MapView.Tool.Distance;
                    }
                    else if (Map.ActiveTool is MapView.Tool.Distance or MapView.Tool.Area)
                        Map.ActiveTool = MapView.Tool.Browse;
                },
                out _mapRulerToggle,
                out var mapReadout);
            Map.CursorReadoutChanged += txt => mapReadout.Text = txt;
            // Tools chosen by shortcut also move the ruler toggle, so it stays checked exactly
            // while Distance or Area is active.
            Map.ToolShortcut += tool =>
            {
                Map.ActiveTool = tool;
                if (_mapRulerToggle is { } t)
                    t.IsChecked = tool is MapView.Tool.Distance or MapView.Tool.Area;
            };
            mapGrid.Children.Add(mapBar);
        }

        if (Section?.Parent is Grid secGrid)
        {
            var secBar = CanvasRulerToolbarFactory.CreateFloatingOverlayBar(
                () => ResultPagesText.SectionRulerHint,
                on => Section.RulerMode = on,
                out _secRulerToggle,
                out var secReadout);
            Section.RulerModeChanged += on =>
            {
                // The toggle is set only when it differs from the canvas state, which avoids
                // setting the same value again.
                if (_secRulerToggle is { } t && t.IsChecked != on) t.IsChecked = on;
            };
            Section.CursorReadoutChanged += txt => secReadout.Text = txt;
            Section.InlineDimensionCommitted += OnSectionInlineDimensionCommitted;
            secGrid.Children.Add(secBar);
        }

        if (Chart?.Parent is Grid chartGrid)
        {
            var chartBar = CanvasRulerToolbarFactory.CreateFloatingOverlayBar(
                () => ResultPagesText.ChartRulerHint,
                on => Chart.RulerMode = on,
                out _chartRulerToggle,
                out var chartReadout,
                includeProfileEditLock: true,
                onEditLockChanged: unlocked => Chart.ProfileDragEnabled = unlocked);
            Chart.RulerModeChanged += on =>
            {
                if (_chartRulerToggle is { } t && t.IsChecked != on) t.IsChecked = on;
            };
            Chart.CursorReadoutChanged += txt => chartReadout.Text = txt;
            chartGrid.Children.Add(chartBar);
        }
    }

    /// <summary>
    /// Applies a dimension typed on the section view, rounded to 3 decimals, inside one undo batch.
    /// It first tries a numeric card under the active element, then any numeric card ending in the
    /// key, then a direct JSON write. If results already exist and this is not unattended test
    /// mode, the calculation is run again.
    /// </summary>
    private void OnSectionInlineDimensionCommitted(
        EditableSectionDim dim, double newValue, string rawExpr)
    {
        var rounded = Math.Round(newValue, 3);

        using (BatchEdit(UndoText.SectionDimEdit(dim.DisplayLabel, rounded, dim.Unit, rawExpr)))
        {
            bool applied = false;
            var activePrefix = SectionElementPath();
            if (!string.IsNullOrEmpty(activePrefix))
            {
                // Given the prefix "swc.walls.2" and the key "height", this matches
                // "swc.walls.2.section.height" through EndsWith. It also matches
                // "swc.walls.2.height.x" through IndexOf, which starts its search at the dot after
                // the prefix.
                var scopedTarget = _allParams
                    .FirstOrDefault(p => p.Kind == ParamKind.Number
                        && p.Path.StartsWith(activePrefix + ".", StringComparison.Ordinal)
                        && (p.Path.EndsWith("." + dim.Key, StringComparison.Ordinal)
                            || p.Path.IndexOf("." + dim.Key + ".", activePrefix.Length, StringComparison.Ordinal) >= 0));
                if (scopedTarget is not null)
                {
                    scopedTarget.Number = rounded;
                    applied = true;
                }
            }
            if (!applied)
            {
                // The fallback takes the first numeric card anywhere whose path ends in the key,
                // whatever element it belongs to.
                var fallback = _allParams.FirstOrDefault(p =>
                    p.Kind == ParamKind.Number
                    && p.Path.EndsWith("." + dim.Key, StringComparison.Ordinal));
                if (fallback is not null)
                {
                    fallback.Number = rounded;
                    applied = true;
                }
            }
            if (!applied)
            {
                // No matching editable card: write the first element's concrete path directly.
                var target = Section.CulvertMode
                    ? $"swc.culverts.0.{dim.Key}"
                    : Section.TankMode
                    ? $"swc.tanks.0.{dim.Key}"
                    : Section.ChannelMode
                    ? $"swc.ditches.0.{dim.Key}"
                    : (Section.DamMode || Section.DamDraftMode) && !string.IsNullOrEmpty(activePrefix)
                    ? $"{activePrefix}.{dim.Key}"
                    : $"swc.walls.0.section.{dim.Key}";
                // The mode flags are tested in order: culvert, tank, channel, then dam. The dam
                // branch applies only when an active prefix exists, and anything else writes to
                // the first wall's section.
                ApplyJsonScalarPathToEditor(target, rounded);
            }
        }
        SetStatus(ResultPagesText.SectionDimEdited(rawExpr, rounded, dim.Unit), Theme.Success);
        // The recalculation is started only when earlier results exist.
        if (_results != null && !IsUnattendedTestMode) RunAsync();
    }

    /// <summary>
    /// First tries a "set" op. On success it appends the op, rebuilds the cards, marks the inputs
    /// changed and records an undo step keyed "op:" plus the path. If TryEdit rejects the op, it
    /// falls back to replacing a "leaf = number" assignment in the editor text.
    /// </summary>
    internal void ApplyJsonScalarPathToEditor(string dotPath, double value)
    {
        var op = new System.Text.Json.Nodes.JsonObject
        {
            ["op"] = "set",
            ["path"] = dotPath,
            ["value"] = value,
        };
        if (TryEdit(Editor.Text, OpsArray(_ops.Append(op)), out _, out _))
        {
            _ops.Add(op);
            RebuildParams();
            MarkInputsChanged();
            RecordEdit(UndoText.UpdateParam(dotPath), "op:" + dotPath);
            return;
        }

        // Fallback to a text edit when the op write fails.
        var leaf = dotPath.Split('.').Last();
        // The pattern matches lines that start with the leaf name, an "=", and a plain number such
        // as -12 or 3.5, with no exponent. Group 1 keeps everything before the number, so only the
        // number is replaced.
        var pattern = new System.Text.RegularExpressions.Regex(
            @"(^\s*" + System.Text.RegularExpressions.Regex.Escape(leaf) + @"\s*=\s*)(-?\d+(?:\.\d+)?)",
            System.Text.RegularExpressions.RegexOptions.Multiline);
        // Target the same-named occurrence whose ordinal matches the path's first array index.
        var hit = 0;
        // For "swc.walls.2.section.height" the ordinal is 2, so the third "height =" line in the
        // text is rewritten and the others are kept.
        var targetOrd = ExtractFirstArrayIndex(dotPath);
        var updated = pattern.Replace(Editor.Text, m =>
        {
            var idx = hit++;
            return idx == targetOrd
                ? m.Groups[1].Value + value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                : m.Value;
        });
        // The text is assigned only when a match was replaced. If the text has fewer occurrences
        // than the ordinal, the editor is left unchanged.
        if (updated != Editor.Text) Editor.Text = updated;
    }

    /// <summary>
    /// Returns the first segment that parses as a non-negative integer, so "a.3.b.1" gives 3, and
    /// returns 0 when there is none.
    /// </summary>
    private static int ExtractFirstArrayIndex(string dotPath)
    {
        foreach (var seg in dotPath.Split('.'))
            if (int.TryParse(seg, out var ix) && ix >= 0) return ix;
        return 0;
    }

    // Engine 7: plain-diagnostic card panels on the checks page and the issue banner,
    // plus locate routes from the checks list itself.
    private void MountEngine7PlainDiagnosticAndPulseLocator()
    {
        // (A) plain-diagnostic card panels
        _plainDiagPanel = new PlainDiagnosticPanel();
        // A card's locate request runs the same locate routine used by the banner and the check
        // list.
        _plainDiagPanel.CardLocateRequested += card => ExecuteBidirectionalErrorLocate(card);
        if (PageChecks != null)
        {
            System.Windows.Controls.DockPanel.SetDock(_plainDiagPanel, System.Windows.Controls.Dock.Top);
            // The panel is docked at the top, inserted after the first existing child, or first
            // when the page is empty.
            var insertAt = PageChecks.Children.Count > 0 ? 1 : 0;
            PageChecks.Children.Insert(insertAt, _plainDiagPanel);
        }

        if (IssueText != null && IssuePanel?.Child is DockPanel issueDock)
        {
            _issueBannerDiagPanel = new PlainDiagnosticPanel { Margin = new Thickness(0, 6, 0, 0) };
            _issueBannerDiagPanel.CardLocateRequested += card => ExecuteBidirectionalErrorLocate(card);
            // The banner panel goes into IssueText's StackPanel host when there is one; otherwise
            // it is docked at the bottom of the issue dock.
            if (IssueText.Parent is StackPanel issueHost)
                issueHost.Children.Add(_issueBannerDiagPanel);
            else
            {
                System.Windows.Controls.DockPanel.SetDock(
                    _issueBannerDiagPanel,
                    System.Windows.Controls.Dock.Bottom);
                issueDock.Children.Add(_issueBannerDiagPanel);
            }
            // Rewriting IssueText.Text inside its own TextChanged handler raises the event again,
            // and this flag stops that nested pass.
            var sanitizingIssue = false;
            IssueText.TextChanged += (_, _) =>
            {
                if (sanitizingIssue) return;
                var raw = IssueText.Text;
                if (string.IsNullOrWhiteSpace(raw))
                {
                    _issueBannerDiagPanel.LoadCards(Array.Empty<PlainDiagnosticCard>());
                    return;
                }
                sanitizingIssue = true;
                try
                {
                    var cards = BuildCurrentPlainDiagnosticCards(raw);
                    // The banner shows at most the first two cards.
                    _issueBannerDiagPanel.LoadCards(cards.Take(2).ToList());
                    // The banner text is replaced with its jargon-free form only when sanitizing
                    // changed it.
                    var sanitized = PlainDiagnosticTranslator.SanitizeNoJargon(raw);
                    if (sanitized != raw) IssueText.Text = sanitized;
                }
                finally { sanitizingIssue = false; }
            };
        }

        if (CheckList != null)
        {
            CheckList.MouseDoubleClick += (_, _) =>
            {
                // A double-click opens a locate card only for a selected row whose verdict is
                // "NG".
                if (CheckList.SelectedItem is not CheckRow c || c.Verdict != "NG") return;
                var card = PlainDiagnosticTranslator.TranslateFailedCheckRow(
                    c, 0, WorkingJson(), CurrentCoachAdvices());
                ExecuteBidirectionalErrorLocate(card);
            };
            // A locate button inside a row: handled at the list level, so the cells stay
            // template-recycle-safe; the button's DataContext names the row.
            CheckList.AddHandler(
                Button.ClickEvent,
                new RoutedEventHandler((_, ev) =>
                {
                    // Unlike the double-click, the button path locates any row its button belongs
                    // to, with no verdict check.
                    if (ev.OriginalSource is not Button button
                        || button.DataContext is not CheckRow row) return;
                    var card = PlainDiagnosticTranslator.TranslateFailedCheckRow(
                        row, 0, WorkingJson(), CurrentCoachAdvices());
                    ExecuteBidirectionalErrorLocate(card);
                }),
                handledEventsToo: true);
        }
    }

    // Loads the active rule pack; null when none is set or it cannot be read.
    private RulePack? TryLoadActiveRulePack()
    {
        // The pack is read from disk on every call, with no cache here.
        if (string.IsNullOrWhiteSpace(_rulePackPath) || !File.Exists(_rulePackPath)) return null;
        try { return RulePack.Load(_rulePackPath); }
        catch { return null; }
    }
    /// <summary>
    /// Returns an empty list when no pack is available. The agency is the stored _ruleAgency when
    /// set; otherwise it is detected from the pack and the project location.
    /// </summary>
    private List<CoachAdvice> CurrentCoachAdvices(RulePack? overridePack = null)
    {
        var pack = overridePack ?? TryLoadActiveRulePack();
        if (pack == null) return new List<CoachAdvice>();
        var agency = _ruleAgency ?? RuleCoach.DetectAgency(pack, ProjectLocation());
        return RuleCoach.Advise(pack, _checks, CoachNumbers(), agency);
    }
    /// <summary>
    /// Works without a rule pack, in which case the agency is null too. An explicit issue text
    /// takes precedence over the banner text, and the banner text counts only while the issue panel
    /// is visible.
    /// </summary>
    internal List<PlainDiagnosticCard> BuildCurrentPlainDiagnosticCards(
        string? extraRawIssue = null,
        RulePack? overridePack = null)
    {
        var pack = overridePack ?? TryLoadActiveRulePack();
        var agency = pack == null ? null : (_ruleAgency ?? RuleCoach.DetectAgency(pack, ProjectLocation()));
        // An issue currently shown in the banner is a diagnostic source too.
        string? issueText = extraRawIssue ?? (IssuePanel?.Visibility == Visibility.Visible
            ? IssueText?.Text
            : null);
        return PlainDiagnosticTranslator.BuildCards(_checks, issueText, WorkingJson(), pack, CoachNumbers(), agency);
    }
}
