/*
 * Keeps the main window's workspace in step with the project text, the parameter list and the run
 * state, and carries projects from example lookup through validation, merge and save to closing.
 * Handlers for editing, filtering, navigation and sizing change the shared fields (_results,
 * _running, _ops, _allParams, _syncingInputs), then most of them funnel into RefreshWorkspace,
 * which derives the button states, status texts and empty-page placeholders from those fields.
 * Saving runs ValidateInputs, then TryComposeProject, then a temp-file write, then
 * AcceptMergedText, so the editor ends up holding exactly the merged text that was written to
 * disk.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using HydroStudio;
using static HydroStudio.WorkspaceThemeResources;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfRect = System.Windows.Rect;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfClipboard = System.Windows.Clipboard;
using WpfVisibility = System.Windows.Visibility;
using WpfPath = System.Windows.Shapes.Path;
using WpfLine = System.Windows.Shapes.Line;
using WpfEllipse = System.Windows.Shapes.Ellipse;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPathGeometry = System.Windows.Media.PathGeometry;
using WpfPathFigure = System.Windows.Media.PathFigure;
using WpfLineSegment = System.Windows.Media.LineSegment;
using WpfSweepDirection = System.Windows.Media.SweepDirection;
using WpfArcSegment = System.Windows.Media.ArcSegment;
using WinSize = System.Windows.Size;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfColors = System.Windows.Media.Colors;
using WpfClipboardData = System.Windows.DataFormats;
using WpfFlowDirection = System.Windows.FlowDirection;
using WpfFontWeights = System.Windows.FontWeights;
using WpfFontStyles = System.Windows.FontStyles;
using NumRand = System.Random;



namespace HydroStudio;

/// <summary>MainWindow 桌面主視窗：開啟/編輯/儲存專案、執行模擬並顯示結果。</summary>
public partial class MainWindow
{
    /// <summary>
    /// Runs once per window. The flag is set before any work, so a refresh that arrives while
    /// presentation setup or perspective loading is still running returns at once instead of
    /// starting the setup again.
    /// </summary>
    private void EnsureGen2Wave1Initialized()
    {
        if (_gen2Wave1Initialized)
            return;

        _gen2Wave1Initialized = true;
        // Gen2 B-1-1 presentation-mode bootstrap (config wiring only).
        InitPresentationAndMultiMonitorSupport();
        LoadSavedProjectPerspectiveSetting();

        // Gen2 B-7 wave1 self-test hook: env-var gated, inert in normal runs.
        if (Environment.GetEnvironmentVariable("HY_GEN2_WAVE1_SELFTEST") is { } wave1Dir &&
            !string.IsNullOrWhiteSpace(wave1Dir))
        {
            // The probe is hooked to Loaded so it runs against a fully built window; it awaits the
            // self-test, then writes the log, then shuts the application down with exit code 0 on
            // success or 2 on failure.
            Loaded += async (_, _) =>
            {
                var (ok, lines) = await RunGen2Wave1SelfTestAsync(wave1Dir);
                try
                {
                    Directory.CreateDirectory(wave1Dir);
                    // The summary line is appended after every probe line, so it is always the
                    // last line in gen2_wave1_selftest.log.
                    File.WriteAllLines(
                        Path.Combine(wave1Dir, "gen2_wave1_selftest.log"),
                        lines.Append(ok ? "SUMMARY: ALL PASSED" : "SUMMARY: FAILED"));
                }
                catch
                {
                    // best-effort
                }

                // Terminate after the probe so the self-test run exits
                // instead of idling on an empty window.
                System.Windows.Application.Current.Shutdown(ok ? 0 : 2);
            };
        }
    }

    /// <summary>
    /// This is the central refresh; the early return covers calls that arrive before these controls
    /// exist. The status block below is a priority chain: running, then invalid parameter input,
    /// then failed run, then stale results, then current results, then no results, so only the
    /// first matching state is shown.
    /// </summary>
    private void RefreshWorkspace()
    {
        if (ResultState == null || Editor == null || BusyProgress == null) return;
        EnsureGen2Wave1Initialized();
        // A perspective queued for the current project path is applied here, and only once,
        // because it is consumed.
        if (ProjectPerspectiveManager.TryConsumePendingProjectPerspective(_projectPath, out var pendingPerspective))
            SetProjectPerspective(pendingPerspective, true);
        EnhanceLegacyDetachedWindowIfNeeded();
        // A buffer holding only whitespace counts as no project, which disables Save, Save As,
        // Export and Run.
        bool hasBuffer = !string.IsNullOrWhiteSpace(Editor.Text);
        var hasChanges = HasPendingChanges;
        SaveState.Text = hasChanges ? UiI18n.Pick("有未儲存變更 · Ctrl+S", "Unsaved changes · Ctrl+S", "未保存の変更あり · Ctrl+S")
                         : hasBuffer ? UiI18n.Pick("已儲存", "Saved", "保存済") : UiI18n.Pick("尚未開啟專案", "No Project Open", "プロジェクト未選択");
        SaveState.Foreground = hasChanges ? Theme.Warning : Theme.Muted;
        Title = FormatBrandWindowTitle(hasChanges);

        SaveButton.IsEnabled = hasBuffer;
        SaveAsButton.IsEnabled = hasBuffer;
        ExportButton.IsEnabled = hasBuffer;
        RunButton.IsEnabled = hasBuffer && !_running;
        RunLabel.Text = _running ? UiI18n.Pick("計算中…", "Running...", "計算中...")
                        : UiI18n.Pick("執行計算", "Run (F5)", "計算実行");
        BusyProgress.Visibility = _running ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        // An export-only job shows the busy bar but no cancel button; a real calculation shows
        // both.
        CancelRunButton.Visibility = _running && !_exportingOnly ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        OutputFolderButton.IsEnabled = _lastOutDir != null;
        CloseGuideButton.Visibility = hasBuffer ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        OverviewDetails.Visibility = _results.HasValue ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        // Map diagnostics are refreshed when the diagnostic mode is on, the map page is visible,
        // or page 2 sits in a detached window.
        if (_mapDiagActive || PageMap?.IsVisible == true || IsPageDetached(2))
            RefreshMapDiagnostics(false);
        RefreshDetachedWindowTitle();
        // FindIndex gives -1 when no navigation item is checked, and UpdatePageEmpty then treats
        // it like any other page that needs results.
        UpdatePageEmpty(Array.FindIndex(NavItems, n => n.IsChecked == true));

        RefreshExportUi();
        // Primary is the default colour; the failure, stale and result branches override it below.
        ResultState.Foreground = Theme.Primary;
        if (_running)
        {
            ResultState.Text = _exportingOnly ? UiI18n.Pick("正在輸出檔案", "Exporting Files", "ファイル出力中")
                               : _runExport ? UiI18n.Pick("準備完整計算結果", "Preparing Full Calculation", "完全計算を準備中")
                               : _runFast ? UiI18n.Pick("快速預覽計算中", "Running Fast Preview", "高速プレビュー計算中")
                               : UiI18n.Pick("完整計算中", "Running Full Calculation", "完全計算を実行中");
            // _rerun means another run is already queued behind the current one, so the hint says
            // the latest settings will follow rather than offering to keep browsing.
            ResultHint.Text = !_rerun
                ? (_exportingOnly
                    ? UiI18n.Pick($"正在寫入 {_resultTime:HH:mm:ss} 的完整結果；可以繼續瀏覽圖表與檢核。",
                                  $"Writing full results from {_resultTime:HH:mm:ss}; you can keep browsing charts and checks.",
                                  $"{_resultTime:HH:mm:ss} の計算結果を出力中です。図表の閲覧を続けられます。")
                    : UiI18n.Pick("可繼續調整參數；畫面上的既有結果來自上一次計算。",
                                  "You may continue adjusting parameters; displayed results are from the previous run.",
                                  "パラメータ調整を続けられます（表示中の結果は前回の計算分です）。"))
                : UiI18n.Pick("已排入下一次工作；完成後會確認最新設定。",
                              "Queued next run; latest settings will be applied once finished.",
                              "次回計算を予約しました。完了後に最新設定を適用します。");
        }
        else if (_allParams.Any(p => p.HasInputError))
        {
            ResultState.Text = UiI18n.Pick("參數需要修正", "Invalid Parameter Input", "パラメータの修正が必要");
            ResultState.Foreground = Theme.Danger;
            ResultHint.Text = UiI18n.Pick("紅色欄位的輸入尚未採用，請修正後再儲存或計算。",
                                          "Red-highlighted inputs are invalid. Fix them before saving or running.",
                                          "赤枠の入力値は未反映です。修正してから保存・計算してください。");
        }
        else if (_lastRunFailed)
        {
            ResultState.Text = UiI18n.Pick("計算未完成", "Calculation Failed", "計算未完了");
            ResultState.Foreground = Theme.Danger;
            ResultHint.Text = UiI18n.Pick("請依錯誤訊息修正設定，再按 F5 重新計算。",
                                          "Check the error message above, fix inputs, and press F5 to re-run.",
                                          "エラー内容を確認して修正後、F5 で再計算してください。");
        }
        else if (_results.HasValue &&
                 (_resultRevision != _inputRevision || (_resultFast && FastMode.IsChecked != true)))
        {
            // Results are stale when the input revision moved past the revision they were computed
            // from, or when they are fast-preview results and Fast Preview has since been turned
            // off.
            ResultState.Text = UiI18n.Pick("設定已變更 · 結果待更新", "Inputs Modified · Outdated Results", "設定変更あり · 再計算待ち");
            ResultState.Foreground = Theme.Warning;
            ResultHint.Text = UiI18n.Pick($"目前顯示 {_resultTime:HH:mm:ss} 的{(_resultFast ? "快速預覽" : "完整")}結果。按 F5 套用目前設定。",
                                          $"Showing {(_resultFast ? "fast preview" : "full")} results from {_resultTime:HH:mm:ss}. Press F5 to update.",
                                          $"{_resultTime:HH:mm:ss} 時点の{(_resultFast ? "高速プレビュー" : "完全")}結果を表示中。F5 で最新設定を反映します。");
        }
        else if (_results.HasValue)
        {
            ResultState.Text = _resultFast ? UiI18n.Pick("快速預覽 · 部分結果", "Fast Preview · Partial Results", "高速プレビュー · 一部結果")
                               : UiI18n.Pick("完整計算已更新", "Full Calculation Up to Date", "完全計算 完了・最新");
            ResultState.Foreground = _resultFast ? Theme.Warning : Theme.Success;
            ResultHint.Text = !_resultFast
                ? UiI18n.Pick($"最後計算 {_resultTime:HH:mm:ss} · 請查看檢核與計算註記，再輸出交付。",
                              $"Last run {_resultTime:HH:mm:ss} · Review checks and notes before exporting deliverables.",
                              $"最終計算 {_resultTime:HH:mm:ss} · 照査結果と注記を確認のうえ成果出力してください。")
                : UiI18n.Pick("未計算二維淹水、方案比較與敏感度掃描。選擇「輸出檔案」時會先補算完整結果。",
                              "2D flood, scenarios, and sweeps are skipped. Exporting files will run full calculation automatically.",
                              "2D 浸水・ケース比較・感度分析は省略されています。成果出力時に自動計算されます。");
        }
        else
        {
            ResultState.Text = hasBuffer ? UiI18n.Pick("專案已就緒 · 尚無計算結果", "Project Ready · Not Yet Computed", "準備完了 · 未計算")
                               : UiI18n.Pick("從一份專案開始", "Start with a Project", "プロジェクトを開始");
            ResultHint.Text = hasBuffer ? UiI18n.Pick("調整右側參數後按 F5，或直接執行完整計算。",
                                                      "Adjust parameters on the right and press F5 to run calculation.",
                                                      "右パネルでパラメータを確認し、F5 で計算を実行してください。")
                              : UiI18n.Pick("開啟既有專案，或從總覽選擇範例。",
                                            "Open an existing .toml project, or choose an example from Overview / Examples.",
                                            "既存のプロジェクトを開くか、サンプル一覧から選択してください。");
        }

        // In presentation mode, non-urgent update dots are hidden and the presentation mask is
        // redrawn after every refresh.
        if (IsPresentationMode)
        {
            if (LibUpdateBadge != null && SuppressNonUrgentUpdateDots)
                LibUpdateBadge.Visibility = System.Windows.Visibility.Collapsed;
            RefreshPresentationMaskNow();
        }
        // This runs last, so any strip text written above is still re-localised when the language
        // has changed since the previous refresh.
        RefreshB2ChromeIfLanguageChanged();
    }

    // B-2 非模態提示列文字是靜態 Text(非繫結), 故語言切換須重呼文字函式;
    // 僅當 Text 仍是上次我們顯示的文字(即由我們管理)才重取, 一旦其他流程改寫 Text 即停止自動換語言。
    // B-2 non-modal notice strips use static Text (not bindings), so a language change
    // must re-call the text-producing methods, but only while the strip still shows the
    // text it was last given; once something else rewrote it, it is no longer re-localised.
    private void SetProjectPathLabel(Func<string> label)
    {
        // Keeps both the text producer and the exact string it produced; RefreshB2Chrome later
        // compares the label against that string to decide whether it still owns the label.
        _projectPathLabel = label;
        ProjectPath.Text = _projectPathLabelShown = label();
    }

    private void SetProjectNameLabel(Func<string> label)
    {
        _projectNameLabel = label;
        ProjectName.Text = _projectNameLabelShown = label();
    }

    /// <summary>
    /// A null _b2ChromeLanguage is treated as "zh-TW". The first call therefore does nothing under
    /// zh-TW and re-localises under any other language; after that, a refresh happens only when the
    /// language actually changes.
    /// </summary>
    private void RefreshB2ChromeIfLanguageChanged()
    {
        var current = UiI18n.CurrentLanguage;
        var last = _b2ChromeLanguage ?? "zh-TW";
        _b2ChromeLanguage = current;
        if (string.Equals(last, current, StringComparison.Ordinal))
            return;

        RefreshB2Chrome();
    }

    /// <summary>
    /// For example, if ProjectPath still shows the English label it was last given, it is
    /// re-rendered in the new language; if a status flow has replaced that text, the producer is
    /// dropped and the label is left alone from then on.
    /// </summary>
    internal void RefreshB2Chrome()
    {
        if (_projectPathLabel != null && ProjectPath != null)
        {
            if (string.Equals(ProjectPath.Text, _projectPathLabelShown, StringComparison.Ordinal))
                ProjectPath.Text = _projectPathLabelShown = _projectPathLabel();
            else
                _projectPathLabel = null;
        }
        if (_projectNameLabel != null && ProjectName != null)
        {
            if (string.Equals(ProjectName.Text, _projectNameLabelShown, StringComparison.Ordinal))
                ProjectName.Text = _projectNameLabelShown = _projectNameLabel();
            else
                _projectNameLabel = null;
        }

        // These chrome texts are re-rendered unconditionally, unlike the two ownership-checked
        // labels above.
        RefreshAdvancedExportButtonTexts();
        RefreshScratchpadChromeTexts();
        RefreshEditorChromeTexts();
        RefreshUndoUi();
        RefreshReportLayoutChoiceTexts();
        RefreshOverviewPinBarTexts();
        RefreshFilesInfoTexts();
    }

    private void OnEditorChanged(object sender, TextChangedEventArgs e)
    {
        // Program-driven mutations (assigning Editor.Text) must dirty state the
        // same as keystrokes; undo is recorded only outside input syncing.
        if (ChangedText != null)
            MarkInputsChanged();
        if (ChangedText != null && !_syncingInputs)
            RecordEdit(UndoText.EditProjectText, "editor");
        // Any edit clears the highlighted error line, because the line number may no longer point
        // at the failing text.
        _editorErrorLine = -1;
        RefreshEditorOutline();
        UpdateEditorCaretAndOutline();
    }

    /// <summary>
    /// Returns early until the editor and change tracking exist, so mode toggles raised during
    /// window construction are ignored.
    /// </summary>
    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        if (Editor == null || ChangedText == null) return;
        MarkInputsChanged();
        // 僅即時試算開啟時啟動自動重算
        if (LiveMode.IsChecked == true)
        {
            // Stop followed by Start restarts the debounce interval, so rapid toggles trigger only
            // one recalculation after the last change.
            _debounce.Stop();
            _debounce.Start();
        }
    }

    private void OnClearFilter(object sender, RoutedEventArgs e)
    {
        if (_selPrefix != null)
            ClearSelection();    // 清空參數搜尋時同時關閉追蹤模式
        // Both quick filters are cleared as well as the search box, so the full parameter list
        // comes back.
        ParamFilter.Clear();
        OnlySet.IsChecked = false;
        OnlyChanged.IsChecked = false;
        if (_section.Length > 0)
            SetParamSection("");   // 清空篩選時同時回到「完整參數」，避免仍侷限在某區塊
        ParamFilter.Focus();
    }

    private void OnGuide(object sender, RoutedEventArgs e)
    {
        WelcomeCard.Visibility = WpfVisibility.Visible;
        ShowPage(0);
        PageOverview.ScrollToTop();
    }

    private void OnCloseGuide(object sender, RoutedEventArgs e) => WelcomeCard.Visibility = WpfVisibility.Collapsed;

    private void OnOverview(object sender, RoutedEventArgs e)
    {
        ShowPage(0);
    }

    /// <summary>
    /// When text stays null, the empty-page overlay is hidden. Pages 0, 8 and 10 never get the
    /// generic "needs results" text; page 3 with draft sections, and page 2 with an active
    /// diagnostic preview network, stay visible without results.
    /// </summary>
    private void UpdatePageEmpty(int page)
    {
        if (EmptyPage == null) return;
        string text = null;
        if (page == 3 && !_results.HasValue && HasAnyDraftSection)
        {
            text = null;
        }
        // Gen2 Draft B-3/B-4: map page must never go truly blank on diag context.
        else if (page == 2 && !_results.HasValue && _mapDiagActive
                 && Map?.HasPreviewNetwork == true)
        {
            text = null;
        }
        else switch (page)
        {
            case 0:
            case 8:
            case 10:
                break;
            default:
                if (!_results.HasValue)
                {
                    text = _running ? UiI18n.Pick("計算完成後會在這裡顯示結果。可先回總覽查看狀態。",
                                                  "Results will appear here once calculation finishes.",
                                                  "計算完了後にここへ結果が表示されます。")
                        : UiI18n.Pick("開啟專案並執行計算後，即可查看此頁資料；若計算失敗，請先修正上方提示。",
                                      "Open a project and press F5 to view this page; fix any errors shown above if calculation failed.",
                                      "プロジェクトを開いて F5 で計算を実行すると表示されます。");
                }
                break;
        }

        // The page-specific messages apply even when results exist; for example, a computed
        // project with no slopes and an empty SlopeBox still shows the no-section hint on page 3.
        if (text == null && page == 3 && _slopes.Count == 0 && !HasAnyDraftSection
            && SlopeBox.Items.Count == 0)
        {
            text = UiI18n.Pick("目前專案沒有邊坡剖面資料。可開啟水土保持範例，或在專案加入邊坡設定後重算。",
                               "No 2D slope/wall section data in this project. Open an SWC example or add a slope/wall element.",
                               "このプロジェクトには断面データがありません。砂防サンプルを開くか斜面・擁壁を追加してください。");
        }
        else if (text == null && page == 6
                 && ScenarioGrid.ItemsSource == null && _sweeps.Count == 0)
        {
            // The wording depends on whether the shown results came from fast preview, since fast
            // preview skips scenarios and sweeps.
            text = _resultFast
                ? UiI18n.Pick("快速預覽略過方案比較與敏感度掃描。關閉快速預覽後按 F5 計算。",
                              "Fast Preview skips scenario comparisons & sensitivity sweeps. Turn off Fast Preview and press F5.",
                              "高速プレビューではケース比較と感度分析が省略されます。オフにして F5 を実行してください。")
                : UiI18n.Pick("目前專案未設定方案比較或敏感度掃描。可先從出流管制範例了解比較方式。",
                              "No scenario comparison or sensitivity sweep configured in this project.",
                              "ケース比較または感度分析が設定されていません。");
        }

        EmptyPage.Visibility = text == null ? WpfVisibility.Collapsed : WpfVisibility.Visible;
        if (text != null) EmptyPageHint.Text = text;
        UpdateSecondaryEmpty();
    }

    /// <summary>
    /// In split view the primary column's real width is used once it exceeds 40; a narrower value
    /// is taken to mean layout has not finished, and 53% of the page host is used instead.
    /// </summary>
    private double PrimaryPaneEffectiveWidth()
    {
        if (IsSplitViewActive && PrimaryPaneCol != null && PrimaryPaneCol.ActualWidth > 40)
            return PrimaryPaneCol.ActualWidth;
        if (!IsSplitViewActive)
            return PageHost.ActualWidth;
        // 寬度未就緒時以舊比例近似
        return PageHost.ActualWidth * 0.53;
    }

    // KPI 卡寬度 = 可用寬 ÷ 欄數 − 間距，自訂欄寬後仍等分填滿
    private double KpiWidth()
    {
        // Worked example: with a 1100-wide page host and no split, available = 1048, cols =
        // (int)(1048/260) = 4, and the width is 1048/4 − 12 = 250. A 200-wide host clamps
        // available to 240, giving cols 1 and a width of 228.
        var available = Math.Max(240, PrimaryPaneEffectiveWidth() - 52);
        int cols = Math.Max(1, (int)(available / 260));
        return available / cols - 12;
    }

    // 工作區寬度改變時重排 KPI 卡、備註與敏感度資料的欄位。
    private void OnWorkspaceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        AdjustReportNavWidth();    // nav bar width tracks the page host
        if (KpiPanel == null || NotesCard == null) return;
        foreach (var kpi in KpiPanel.Children.OfType<Border>())
            kpi.Width = KpiWidth();

        // Below 760, both layouts switch to one column: notes move under the summary and sweep
        // data moves under the sweep chart.
        var narrow = PrimaryPaneEffectiveWidth() < 760;
        SummaryColumn.Width = new GridLength(narrow ? 1 : 3, GridUnitType.Star);
        // 窄寬隱藏 NotesColumn
        NotesColumn.Width = narrow ? new GridLength(0) : new GridLength(2, GridUnitType.Star);
        NotesCard.SetValue(Grid.RowProperty, narrow ? 1 : 0);      // 窄寬備註置下方
        NotesCard.SetValue(Grid.ColumnProperty, narrow ? 0 : 1);   // 窄寬單欄佔滿; 寬寬恢復雙欄靠右

        // 敏感度資料窄寬置下方單欄, 寬寬恢復右欄
        if (SweepDataColumn != null && SweepDataRow != null)
        {
            SweepDataColumn.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            SweepDataRow.Height = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            SweepGrid.SetValue(Grid.ColumnProperty, narrow ? 0 : 1);
            SweepGrid.SetValue(Grid.RowProperty, narrow ? 1 : 0);
            SweepContent.Height = narrow ? 440 : 320;
        }
    }

    // 跳到第一個需要修正的參數
    private void OnResolveIssue(object sender, RoutedEventArgs e)
    {
        // The first match in _allParams order wins: either an input that failed to parse, or a
        // required numeric field with no number.
        var p = _allParams.FirstOrDefault(p => p.HasInputError
                                               || (p.Required && p.Kind == ParamKind.Number && !p.HasNumber));
        if (p == null)
        {
            // TOML 解析錯誤有行號時跳到該行，而非盲目聚焦編輯器
            if (TryExtractTomlErrorLine(IssueText.Text, out int line))
            {
                JumpToEditorLine(line, true);
                return;
            }
            ShowPage(8);   // 其他錯誤回到編輯器
            Editor.Focus();
            return;
        }

        InspectorToggle.IsChecked = true;
        OnlySet.IsChecked = false;
        OnlyChanged.IsChecked = false;
        // The filter is set to the parameter's full path, so the list narrows to it, and the
        // inspector is opened so it can be seen.
        ParamFilter.Text = p.Path;
        ParamList.ScrollIntoView(p);
    }

    // Locate "examples/<name>" by walking up from the executable directory and the CWD,
    // so a development run from the project directory also finds them.
    private static string FindExample(string name)
    {
        // The base directory is searched before the working directory. For a base of
        // C:\app\bin\Debug the probes are C:\app\bin\Debug\examples\name, then
        // C:\app\bin\examples\name, and so on up to the drive root; the first file that exists is
        // returned.
        foreach (var root in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            for (var d = new DirectoryInfo(root); d != null; d = d.Parent)
            {
                var path = Path.Combine(d.FullName, "examples", name);
                if (File.Exists(path))
                    return path;
            }
        }
        return null;
    }

    private void OnExample(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the example name; nothing happens if the user declines to
        // discard current changes. A successfully opened example is calculated at once.
        if (sender is not Button { Tag: string name } || !ConfirmDiscard(ProjectFileText.ActionOpenExample))
            return;
        if (OpenExample(name))
            _ = RunAsync(null);
    }

    // 目前語言有對應的範例子目錄且檔案存在時改用該語言版本
    internal static string LocalizedExampleName(string name)
    {
        // Example: with language folder "ja" and name "swc\a.toml", the name becomes "swc/a.toml"
        // and then "ja/swc/a.toml" if that file exists, otherwise "swc/a.toml". Names already
        // under a language folder or "intl", or a call with no language folder, come back
        // unchanged apart from the slash conversion.
        var normalized = name.Replace('\\', '/');
        var languageFolder = ExampleCatalogDialog.ExampleLanguageFolder;
        int slash = normalized.IndexOf('/');
        var firstFolder = slash > 0 ? normalized.Substring(0, slash) : "";
        if (languageFolder.Length == 0 || ExampleCatalogDialog.IsLanguageFolder(firstFolder)
            || string.Equals(firstFolder, "intl", StringComparison.OrdinalIgnoreCase))
            return normalized;
        var localized = languageFolder + "/" + normalized;
        return FindExample(localized) == null ? normalized : localized;
    }

    internal static string FindLocalizedExample(string name) => FindExample(LocalizedExampleName(name));

    private bool OpenExample(string name)
    {
        var path = FindLocalizedExample(name);
        if (path == null)
        {
            SetStatus(ProjectFileText.ExampleFolderNotFound, Theme.Danger);
            return false;
        }
        try
        {
            LoadProject(path);
            // _templateSource is recorded only after a successful load, and the path label marks
            // the example as read-only.
            _templateSource = path;
            SetProjectPathLabel(() => ProjectFileText.ExampleReadOnlyPath(path));
            return true;
        }
        catch (Exception ex)
        {
            // The flag is cleared in case the failed load left it set; otherwise later editor
            // changes would skip undo recording in OnEditorChanged.
            _syncingInputs = false;
            SetStatus(ProjectFileText.OpenFailed(ProjectErrorText.Localize(OsErrorText.Describe(ex))), Theme.Danger);
            return false;
        }
    }

    private void OnDemoCard(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tag } && ConfirmDiscard(ProjectFileText.ActionOpenExample))
            _ = OpenDemoAsync(tag);
    }

    // tag 格式為「範例檔名|頁碼」
    internal async Task<bool> OpenDemoAsync(string tag)
    {
        // For "a.toml|4" the example is opened, calculated, and page 4 is shown. A tag with one
        // part or with three parts, a page that is not an integer, a failed open, or a run that
        // yields no results each return false.
        var parts = tag.Split('|');
        if (parts.Length != 2 || !int.TryParse(parts[1], out int page) || !OpenExample(parts[0]))
            return false;
        await RunAsync(null);
        if (!_results.HasValue)
            return false;
        ShowPage(page);
        return true;
    }

    private void OnDeliverCard(object sender, MouseButtonEventArgs e) => ShowPage(9);

    private bool ValidateInputs(bool requireFields)
    {
        // The focused TextBox's binding is pushed to its source first, so a value typed but not
        // yet committed is validated too.
        if (Keyboard.FocusedElement is TextBox focused)
        {
            focused.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (Validation.GetHasError(focused))
            {
                SetStatus(ProjectFileText.FieldFormatInvalid, Theme.Danger);
                return false;
            }
        }

        var invalid = _allParams.Where(p => p.HasInputError).ToList();
        if (invalid.Count > 0)
        {
            // Only the first three offenders are named in the status text. Input errors always
            // block, while missing required numbers block only when requireFields is true.
            SetStatus(ProjectFileText.FixParamInputs(invalid.Take(3).Select(p => (p.Label, p.InputError))), Theme.Danger);
            return false;
        }

        var missing = _allParams.Where(p => p.Required && p.Kind == ParamKind.Number && !p.HasNumber).ToList();
        if (requireFields && missing.Count > 0)
        {
            SetStatus(ProjectFileText.RequiredParamsMissing(missing.Take(3).Select(p => p.Label)), Theme.Danger);
            return false;
        }
        return true;
    }

    private bool TryComposeProject(out string written)
    {
        // written starts as the unchanged editor text, so callers get the current text even when
        // this returns false.
        written = Editor.Text;
        if (!ValidateInputs(false))
            return false;

        var ops = OpsArray(_ops);
        foreach (var (path, value, unset) in CollectOverrides(false))
        {
            // DeepClone is needed because a System.Text.Json node can belong to only one parent,
            // and the value is still held by its parameter.
            ops.Add(unset
                ? new JsonObject { ["op"] = "unset", ["path"] = path }
                : new JsonObject { ["op"] = "set", ["path"] = path, ["value"] = value.DeepClone() });
        }
        // 規則文字已改時移除舊的外部規則檔引用
        foreach (var item in _allParams.Where(p => p.IsChanged && p.Kind == ParamKind.Text && p.Path.EndsWith(".rules")))
        {
            // Example: a changed text parameter at "a.b.rules" adds an unset of "a.b.rules_file",
            // so the edited inline rules are not overridden by the external file.
            ops.Add(new JsonObject
            {
                ["op"] = "unset",
                ["path"] = item.Path.Substring(0, item.Path.LastIndexOf('.')) + ".rules_file",
            });
        }

        if (!TryEdit(Editor.Text, ops, out written, out var error))
        {
            SetStatus(ProjectFileText.MergeFailed(ProjectErrorText.Localize(error)), Theme.Danger);
            return false;
        }
        return true;
    }

    private void AcceptMergedText(string written)
    {
        // While _syncingInputs is true, assigning Editor.Text still marks inputs changed but
        // records no undo step; the finally block resets the flag even when RebuildParams throws.
        _syncingInputs = true;
        try
        {
            Editor.Text = written;
            // The pending ops and the parameter list are dropped because they are now part of the
            // text; RebuildParams rebuilds the list from it.
            _ops.Clear();
            _allParams.Clear();
            RebuildParams(null);
        }
        finally
        {
            _syncingInputs = false;
        }
        RefreshWorkspace();
    }

    // 先寫入同目錄暫存檔再取代目標檔，避免寫入中斷留下損毀的專案
    private bool SaveProject(string path)
    {
        string tempPath = null;
        try
        {
            if (!TryComposeProject(out var text))
                return false;

            path = Path.GetFullPath(path);
            // Comparison is case-insensitive, and the trailing separator is trimmed, so "C:\p\"
            // and "C:\p" count as the same folder.
            bool movedDirectory = !string.Equals(
                Path.GetFullPath(ProjectDir).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetDirectoryName(path),
                StringComparison.OrdinalIgnoreCase);
            // The temp file sits in the target directory, so the following Move replaces the
            // target within the same folder; the target is never left half-written.
            tempPath = Path.Combine(Path.GetDirectoryName(path), ".hydrostudio-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(tempPath, text);
            File.Move(tempPath, path, true);
            // After a successful move there is no temp file left, so clearing tempPath keeps the
            // finally block from deleting anything.
            tempPath = null;

            _projectPath = path;
            _savedText = text;
            ProjectPath.Text = path;
            AcceptMergedText(text);
            ClearAutosave();
            // After a save into a different folder, inputs are marked changed again.
            if (movedDirectory)
                MarkInputsChanged();
            // Imported BIM models travel in the capsule cache beside the project; an old capsule is
            // rewritten even when every model was removed, so they don't come back on load.
            var bimNotes = new List<string>();
            if (Scene.ImportedBimModels.Count > 0 || File.Exists(GetProjectBimCapsuleCachePath(path)))
                SaveProjectBimCapsuleCache(path, Scene.ImportedBimModels, Scene.WorldCenterOrigin.X, Scene.WorldCenterOrigin.Y, Scene.WorldCenterOrigin.Z, bimNotes);
            // The saved message comes first, followed by any notes from writing the capsule cache.
            SetStatus(string.Join(" ", bimNotes.Prepend(ProjectFileText.SavedAll(path))), Theme.Success);
            return true;
        }
        catch (Exception ex)
        {
            SetStatus(ProjectFileText.SaveFailed(OsErrorText.Describe(ex)), Theme.Danger);
            return false;
        }
        finally
        {
            // The temp file is deleted only when the write or move failed; IO and access errors
            // during that cleanup are ignored so they cannot hide the original failure. The
            // workspace is refreshed on every path.
            if (tempPath != null)
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            RefreshWorkspace();
        }
    }

    /// <summary>
    /// Returns false to keep the window open. If ShouldAskUser is false, both prompts are skipped
    /// and closing proceeds.
    /// </summary>
    internal bool ConfirmCloseWithPendingWork()
    {
        if (ShouldAskUser && _running
            && UiMessageBox.Show(this, CloseConfirmText.RunningMessage, CloseConfirmText.RunningCaption,
                                 MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return false;

        if (ShouldAskUser && HasPendingChanges)
        {
            var answer = UiMessageBox.Show(this, CloseConfirmText.UnsavedMessage, CloseConfirmText.UnsavedCaption,
                                           MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Cancel)
                return false;
            if (answer == MessageBoxResult.Yes)
            {
                // Choosing Yes saves, but closing is allowed only if the save actually cleared the
                // pending changes; a failed save keeps the window open.
                OnSave(this, new RoutedEventArgs());
                return !HasPendingChanges;
            }
            if (answer == MessageBoxResult.No)
                ClearAutosave();
        }
        return true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The window stays open when the user declines, and base.OnClosing still runs with the
        // cancelled event.
        if (!ConfirmCloseWithPendingWork())
        {
            e.Cancel = true;
            base.OnClosing(e);
            return;
        }

        // Cleanup runs only when no other handler has already cancelled the close. Window bounds
        // are saved first, then floating and detached windows are docked back, then every timer is
        // stopped so no tick fires on a closing window.
        if (!e.Cancel)
        {
            SaveWindowBoundsSetting("main", this);
            DockAllFloatingWindows();
            DockBackDetachedWindow(false);
            _debounce.Stop();
            _timer.Stop();
            _mapTimer.Stop();
            _autosaveTimer.Stop();
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The generation counter is bumped and the queued-run flag is cleared, so no follow-up run
        // is started, and the prepared object is disposed and released.
        _projectGen++;
        _rerun = false;
        _prepared?.Dispose();
        _prepared = null;
        base.OnClosed(e);
    }

    internal (string, string, double) LastProgress { get; private set; }
}
