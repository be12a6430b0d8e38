/*
 * Runs the project calculation in the background one run at a time, then spreads the engine's JSON
 * envelope across the window's result views, exports, and copies report images. RunAsync validates
 * the input. It then either reuses the current prepared result for an export, or calls the native
 * prepare step with a RunControl whose progress a 200 ms timer polls. On success it swaps in the
 * new prepared run and envelope, calls ShowResults, and exports if a folder was given. Requests
 * that arrive while a run is active collapse into _rerun and _pendingWriteDir, and RunPending
 * replays them afterwards. The _projectGen value captured at the start is checked after each
 * await, so results or failures from a project the user has since left are discarded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using HydroStudio.Services;
using Microsoft.Win32;
using HydroStudio.Contracts;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>目前複製到剪貼簿的報告圖。</summary>
    internal BitmapSource? LastCopyBitmap { get; private set; }
    /// <summary>
    /// Pixel-size text for the last copied image, set together with LastCopyBitmap in
    /// OnCopyReportImage; it stays empty until the first copy.
    /// </summary>
    internal string LastCopyInfo { get; private set; } = "";
    /// <summary>The envelope's "exportable" flag; only an explicit false turns it off.</summary>
    private bool Exportable { get; set; } = true;
    /// <summary>
    /// The full check list from the last ShowResults. OnCheckFilter always derives the shown subset
    /// from it, so searching and the NG filter never drop rows for good.
    /// </summary>
    private List<CheckRow> _checks = new();
    private DispatcherTimer? _progressTimerCore;
    /// <summary>
    /// Created on first access, so the Tick handler is attached exactly once. RunAsync starts and
    /// stops this same instance on every run.
    /// </summary>
    private DispatcherTimer _progressTimer => _progressTimerCore ??= NewProgressTimer();

    private DispatcherTimer NewProgressTimer()
    {
        // At 200 ms, progress is read five times a second while the native run works.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // A DispatcherTimer ticks on the UI thread, so PollProgress can write to controls
        // directly.
        t.Tick += (_, _) => PollProgress();
        return t;
    }

    /// <summary>No one is at the keyboard: a self-test switch is running the window.</summary>
    internal static bool IsUnattendedTestMode => StartupLanguage.IsEnvSelfTestRunning();

    /// <summary>The prepared full result can be written as it is: not a fast preview, and nothing
    /// was edited since it was computed.</summary>
    private bool CanExportCurrent =>
        _prepared != null && _results.HasValue && !_resultFast && !_lastRunFailed && _resultRevision == _inputRevision;

    /// <summary>Writes the prepared result into dir off the UI thread; a failure keeps the results
    /// and offers a retry into the same folder.</summary>
    private async Task ExportPreparedAsync(string dir, int gen)
    {
        // Captures the current prepared run and target folder before the await, so the background
        // export works on these references even if the fields are reassigned meanwhile.
        var job = new PreparedExport { prepared = _prepared!, dir = dir };
        // Set before RefreshWorkspace so the workspace shows the export-only state; the finally
        // block clears it on every path.
        _exportingOnly = true;
        SetStatus(ExportText.ExportingAfterCalc, Theme.Warning);
        RefreshWorkspace();
        try
        {
            // Runs on the thread pool; the await resumes on the UI thread, so the field writes
            // below are safe from UI code.
            string json = await Task.Run(job.Export);
            // The user switched projects during the export. The method returns without a status,
            // but the finally still clears _exportingOnly and refreshes.
            if (gen != _projectGen) return;
            using var doc = JsonDocument.Parse(json);
            FfiResponseBase err = EngineService.ExtractError(doc.RootElement);
            // An error reported in the engine's JSON becomes an exception, so the catch records it
            // as retryable in the same way as an I/O failure.
            if (!err.Ok) throw new InvalidOperationException(err.FormatError(""));
            // The file count comes from the "files" array. A missing or non-array value counts as
            // 0.
            _exportFileCount = doc.RootElement.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array
                ? files.GetArrayLength() : 0;
            _lastOutDir = dir;
            // Records which result revision reached disk, so the workspace can tell whether the
            // written files match the shown result.
            _exportRevision = _resultRevision;
            _exportError = null;
            _retryWriteDir = null;
            // The last argument is true when the editor changed after the result was computed, so
            // the status can note that the export lags the current input.
            SetStatus(ExportText.ExportDone(dir, _exportFileCount, _resultRevision != _inputRevision), Theme.Success);
        }
        catch (Exception ex) when (gen == _projectGen)
        {
            // The exception filter leaves failures from a superseded project unhandled here. They
            // propagate to RunAsync, whose catch ignores them for the same generation reason.
            _exportError = OsErrorText.Describe(ex);
            // The results stay on screen. The remembered folder lets a retry write to the same
            // place.
            _retryWriteDir = dir;
            SetStatus(ExportText.ExportFailedKept, Theme.Danger);
        }
        finally
        {
            _exportingOnly = false;
            RefreshWorkspace();
            UpdateFileSelection();
        }
    }

    /// <summary>The envelope's "checks" array as rows; a missing array gives none.</summary>
    internal static List<CheckRow> BuildChecks(JsonElement checks)
    {
        // When "checks" is absent, ShowResults passes default(JsonElement), whose kind is
        // Undefined, so this returns an empty list.
        var rows = new List<CheckRow>();
        if (checks.ValueKind != JsonValueKind.Array) return rows;
        // S and N return null when a key is missing or has the wrong JSON type. Required fields
        // get "" through ??, while the English and Japanese variants, Target, Op, Value and Limit
        // may stay null.
        static string? S(JsonElement c, string k) => c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static double? N(JsonElement c, string k) => c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        foreach (var c in checks.EnumerateArray())
        {
            // Example: {"verdict":"NG","value":3} yields Verdict "NG", Group "", Value 3.0 and
            // Limit null. Paths is empty unless "paths" is an array, and a JSON null inside it
            // becomes "".
            rows.Add(new CheckRow(S(c, "verdict") ?? "", S(c, "group") ?? "", S(c, "item") ?? "", S(c, "detail") ?? "")
            {
                GroupEn = S(c, "group_en"), ItemEn = S(c, "item_en"), DetailEn = S(c, "detail_en"),
                GroupJa = S(c, "group_ja"), ItemJa = S(c, "item_ja"), DetailJa = S(c, "detail_ja"),
                Target = S(c, "target"), Code = S(c, "code") ?? "", Category = S(c, "category") ?? "",
                Subject = S(c, "subject") ?? "", Value = N(c, "value"), Op = S(c, "op"), Limit = N(c, "limit"),
                Unit = S(c, "unit") ?? "", Basis = S(c, "basis") ?? "",
                Paths = c.TryGetProperty("paths", out var ps) && ps.ValueKind == JsonValueKind.Array
                    ? ps.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : Array.Empty<string>(),
            });
        }
        // Rows keep the array's order; nothing is sorted or deduplicated here.
        return rows;
    }

    /// <summary>The results' sensitivity sweeps, one per [[sweeps]] entry that ran.</summary>
    private readonly List<JsonElement> _sweeps = new();

    /// <summary>The results' "scenarios" rows (name, metrics, error) into ScenarioGrid, and the
    /// first of its "sweeps" (name, path, values, metrics) into the sweep chart.</summary>
    private void FillScenarios(JsonElement results)
    {
        // Clears the grid and sweeps first, so a result without scenarios or sweeps shows nothing
        // left over from the previous run.
        ScenarioGrid.ItemsSource = null;
        _sweeps.Clear();
        if (results.TryGetProperty("scenarios", out var scen) && scen.ValueKind == JsonValueKind.Array && scen.GetArrayLength() > 0)
        {
            // A DataTable is used because metric names are only known while reading. A column is
            // added on a metric's first appearance, and rows that lack that metric leave the cell
            // empty.
            var table = new System.Data.DataTable();
            table.Columns.Add(MwResultText.ColumnScenario);
            foreach (var row in scen.EnumerateArray())
            {
                var r = table.NewRow();
                // GetString returns null for a JSON null, which becomes "".
                r[0] = row.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                if (row.TryGetProperty("metrics", out var m) && m.ValueKind == JsonValueKind.Object)
                    foreach (var kv in m.EnumerateObject())
                    {
                        if (!table.Columns.Contains(kv.Name)) table.Columns.Add(kv.Name);
                        // Numbers show up to three decimals, so 12.34567 becomes "12.346" and 2.0
                        // becomes "2". Other values use their raw JSON text.
                        r[kv.Name] = kv.Value.ValueKind == JsonValueKind.Number ? kv.Value.GetDouble().ToString("0.###") : kv.Value.ToString();
                    }
                // The message column is only created when at least one scenario carries an error
                // string.
                if (row.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                {
                    if (!table.Columns.Contains(MwResultText.ColumnMessage)) table.Columns.Add(MwResultText.ColumnMessage);
                    r[MwResultText.ColumnMessage] = MwResultText.ScenarioFailed(err.GetString() ?? "");
                }
                table.Rows.Add(r);
            }
            ScenarioGrid.ItemsSource = table.DefaultView;
        }
        // Every sweep is kept in _sweeps, even though only the first is drawn below.
        if (results.TryGetProperty("sweeps", out var sw) && sw.ValueKind == JsonValueKind.Array)
            _sweeps.AddRange(sw.EnumerateArray());
        // The sweeps are stored before this check, so they are available even when the chart
        // control does not exist.
        if (SweepChart == null) return;
        SweepChart.Data.Clear();
        SweepChart.ClearExtras();
        if (_sweeps.Count > 0)
        {
            var first = _sweeps[0];
            // The "values" array is the shared x axis for every metric series of this sweep.
            double[] xs = first.GetProperty("values").EnumerateArray().Select(v => v.GetDouble()).ToArray();
            SweepChart.Title = MwResultText.SweepItem(first.GetProperty("name").GetString() ?? "", first.GetProperty("path").GetString() ?? "");
            SweepChart.XTitle = MwResultText.ColumnParamValue;
            // The colors cycle, so a fifth metric reuses the first color (i % 4).
            Color[] colors = [Color.FromRgb(31, 111, 178), Color.FromRgb(198, 40, 40), Color.FromRgb(46, 125, 50), Color.FromRgb(178, 106, 0)];
            int i = 0;
            foreach (var kv in first.GetProperty("metrics").EnumerateObject())
                SweepChart.Data.Add(new(kv.Name, xs, kv.Value.EnumerateArray().Select(v => v.GetDouble()).ToArray(), colors[i++ % colors.Length], false, false, true));
        }
        // Refresh runs even with no sweep, so the cleared chart is redrawn empty.
        SweepChart.Refresh();
    }

    private List<FileRow> _fileRows = new();

    /// <summary>The envelope's "files" array (kind, name, use) into the files page.</summary>
    private void FillFiles(JsonElement files)
    {
        // Missing keys become "". A non-array "files" gives an empty list, which also collapses
        // the deliverables card.
        _fileRows = files.ValueKind == JsonValueKind.Array
            ? files.EnumerateArray().Select(f => new FileRow(
                f.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : "",
                f.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                f.TryGetProperty("use", out var u) ? u.GetString() ?? "" : "")).ToList()
            : new List<FileRow>();
        // The unfiltered total. ApplyFileFilter then narrows _fileRows for display.
        _totalFileCount = _fileRows.Count;
        ApplyFileFilter();
        FillDeliverCard(_fileRows);
    }

    /// <summary>The overview's deliverables card: how many files of each kind the run produces.</summary>
    private void FillDeliverCard(List<FileRow> rows)
    {
        if (DeliverSummary == null) return;
        // GroupBy keeps the order in which kinds first appear. Kinds pdf, csv, pdf give "pdf × 2"
        // then "csv × 1", joined by the separator.
        DeliverSummary.Text = string.Join("　·　", rows.GroupBy(r => r.Kind).Select(g => $"{g.Key} × {g.Count()}"));
        DeliverCard.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Shows the checks that pass the search text and, when ticked, only the NG ones.</summary>
    private void OnCheckFilter(object sender, RoutedEventArgs e)
    {
        // Returns until the check list control exists, since this handler can also fire from other
        // filter controls.
        if (CheckList == null) return;
        string q = CheckSearch?.Text.Trim() ?? "";
        bool ngOnly = CheckNgOnly?.IsChecked == true;
        // The NG match is exact and case-sensitive. The search is case-insensitive over group,
        // item, detail and code joined by spaces, so a query may span adjacent fields.
        var shown = _checks.Where(c => (!ngOnly || c.Verdict == "NG")
            && (q.Length == 0 || $"{c.DisplayGroup} {c.DisplayItem} {c.DisplayDetail} {c.Code}".Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
        CheckList.ItemsSource = shown;
        // The empty-state notice shows whenever the filter leaves no rows, including when there
        // are no checks at all.
        if (ChecksEmpty != null) ChecksEmpty.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- 執行（一次只跑一個）----

    /// <summary>試算在背景跑；一次只跑一個，執行中來的要求只留最新一次（_rerun/_pendingWriteDir）。
    /// writeDir 為 null 時只試算；否則已有可匯出的結果就直接匯出，沒有就先試算再匯出。</summary>
    async Task RunAsync(string? writeDir = null)
    {
        // Stops the debounce timer first, whether this call ends up running, queuing or returning
        // early.
        _debounce.Stop();
        if (_running)   // 上一輪在跑：排隊，跑完由 RunPending 補跑
        {
            // Only the latest request survives. A later preview request (null writeDir) does not
            // clear an export folder that was queued earlier.
            _rerun = true;
            if (writeDir != null)
            {
                _pendingWriteDir = writeDir;
                SetStatus(MwRunText.QueuedExport(writeDir), Theme.Warning);
            }
            RefreshWorkspace();
            return;
        }

        // An empty editor opens the guide instead of running, and nothing is queued.
        if (string.IsNullOrWhiteSpace(Editor.Text)) { OnGuide(this, new RoutedEventArgs()); return; }
        if (!ValidateInputs(requireFields: true))
        {
            RefreshWorkspace();
            return;
        }

        // Compared after every await. If it differs, the results belong to a project that is no
        // longer open.
        int gen = _projectGen;   // 此刻的工作階段：回來要看還是不是它
        JsonDocument? doc = null;
        Native.PreparedRun? prepared = null;
        try
        {
            // Reuse path: no recalculation. Setting _running still makes any new request queue
            // behind this export.
            if (writeDir != null && CanExportCurrent)   // 目前結果可匯出：沿用它，不重算
            {
                _running = true;
                _runExport = true;
                await ExportPreparedAsync(writeDir, gen);
            }
            else
            {
                // Applies the pending edit operations to the editor text to produce the TOML that
                // is run. A failure is reported through the catch like any run failure.
                if (!TryEdit(Editor.Text, OpsArray(_ops), out string toml, out string? bodyErr))
                    throw new InvalidOperationException(bodyErr!);
                string baseDir = ProjectDir;
                // Fast mode applies only to previews; an export always computes the full result.
                bool fast = writeDir == null && FastMode.IsChecked == true;
                long revision = _inputRevision;
                // Snapshots each parameter's text at run start. After success, MarkComputed
                // receives these values, not whatever was typed during the run.
                var atRun = _allParams.Select(p => (p, p.ValueText)).ToList();
                string ov = OverridesJson(fast);
                int changed = _allParams.Count(p => p.IsChanged);
                ArchivedViewNode = null;
                // The archived-view shortcut applies only to a plain full preview with no
                // overrides. Returning here skips the RunPending call at the end of the method.
                if (writeDir == null && changed == 0 && !fast && TryShowArchivedView(toml, atRun, revision, false)) return;
                _runFast = fast;
                _runExport = writeDir != null;
                _running = true;
                SetStatus(changed > 0 ? MwRunText.ComputingWithOverrides(changed) : MwRunText.Computing, Theme.Warning);
                // The control is disposed when this block ends. _runCtl is cleared in the inner
                // finally first, so OnCancelRun and PollProgress never reach a disposed control.
                using (var ctl = new Native.RunControl())
                {
                    _runCtl = ctl;
                    // Resets the progress snapshot so a cancel message cannot name an earlier
                    // run's stage.
                    LastProgress = ("", "", 0.0);
                    // The bar slides as indeterminate until PollProgress sees a non-empty stage.
                    BusyProgress.IsIndeterminate = true;
                    _progressTimer.Start();
                    RefreshWorkspace();

                    var sw = Stopwatch.StartNew();
                    try
                    {
                        // Runs on the thread pool. The same ctl is what OnCancelRun and the timer
                        // use to cancel and read progress.
                        prepared = await Task.Run(() => Native.PrepareRunCtl(toml, baseDir, ov, ctl));
                    }
                    finally
                    {
                        _progressTimer.Stop();
                        // A final poll after the timer stops captures the last stage for the
                        // cancel or finish message.
                        PollProgress();              // 收尾再讀一次
                        _runCtl = null;
                    }
                    sw.Stop();

                    // If the project changed, prepared is still held by the local and the outer
                    // finally disposes it. Nothing on screen is touched.
                    if (gen == _projectGen)   // 試算時又換了檔 → 這份結果不屬於現在這個工作階段
                    {
                        doc = JsonDocument.Parse(prepared.TakeJson());
                        JsonElement root = doc.RootElement;
                        FfiResponseBase err = EngineService.ExtractError(root);

                        // Cancelling also drops any queued rerun or export.
                        if (err.Cancelled)   // 使用者取消：不顯示半成品結果，也不補跑排隊中的匯出
                        {
                            _rerun = false;
                            _pendingWriteDir = null;
                            SetStatus(MwRunText.Cancelled(sw.ElapsedMilliseconds, LastProgress.Item1), Theme.Warning);
                            return;
                        }

                        if (!err.Ok) throw new InvalidOperationException(err.FormatError(""));
                        // The old envelope is kept until the views are refilled and disposed in
                        // the finally, even if ShowResults throws.
                        JsonDocument? prevEnvelope = _envelope;
                        // Hands ownership to the fields. Nulling the locals stops the outer
                        // finally from disposing what the fields now hold.
                        _prepared?.Dispose(); _prepared = prepared; prepared = null;
                        // -1 matches no revision, so the previous export status no longer counts
                        // for this new result.
                        _exportRevision = -1;   // 上一份匯出狀態對新結果無效
                        _envelope = doc; doc = null;
                        try
                        {
                            ShowResults(root);
                            UpdateParamRows(root.GetProperty("results"));
                            // Marks parameters with the values they had at run start.
                            foreach (var (row, atValue) in atRun) row.MarkComputed(atValue);
                        }
                        finally
                        {
                            prevEnvelope?.Dispose();
                        }
                        // Records the input revision the run started from, not the current one, so
                        // CanExportCurrent turns false if the editor changed during the run.
                        _resultRevision = revision;
                        _resultFast = fast;
                        _resultTime = DateTime.Now;
                        _lastRunFailed = false;
                        IssuePanel.Visibility = Visibility.Collapsed;
                        _exportError = null;    // 新結果不是匯出產生的；上次失敗別再跟著顯示
                        _retryWriteDir = null;
                        RefreshModelingStepStatuses();   // 試算若曾失敗，這一算也該把它清掉
                        PrivacyTelemetryManager.Shared.RecordModuleExecution("project_workflow", true, 0);
                        // The last argument flags that the editor changed while computing.
                        SetStatus(MwRunText.Done(sw.ElapsedMilliseconds, changed, fast, revision != _inputRevision), Theme.Success);   // stale：算的當下 Editor 又動過了
                        if (writeDir != null)
                        {
                            // The same prepared run is exported, so the export matches what is
                            // shown.
                            await ExportPreparedAsync(writeDir, gen);   // 沿用同一份 prepared
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures from editing, the native call and ShowResults, including a missing
            // required envelope property, which GetProperty reports by throwing.
            if (gen == _projectGen)   // 舊工作階段的失敗別把新一輪的結果蓋掉／誤報
            {
                // Clears the old results so the failure view does not sit beside outdated numbers.
                ClearResults();
                _lastRunFailed = true;
                RefreshModelingStepStatuses();
                PrivacyTelemetryManager.Shared.RecordModuleExecution("project_workflow", false, 1001);
                OverviewTitle.Text = MwRunText.NotCompletedTitle;
                OverviewSub.Text = MwRunText.NotCompletedSub;
                _overviewShowsFailure = true;
                IssueText.Text = ProjectErrorText.Localize(OsErrorText.Describe(ex));
                IssuePanel.Visibility = Visibility.Visible;
                SetStatus(MwRunText.Failed(ProjectErrorText.Localize(OsErrorText.Describe(ex))), Theme.Danger);
            }
        }
        finally
        {
            // Disposes only what was not handed to the fields above.
            doc?.Dispose();
            prepared?.Dispose();
            // Cleared on every path, so a queued request can start in RunPending.
            _running = false;
            RefreshWorkspace();
        }
        // Reached only when the try completes or an exception is caught; the cancel and
        // archived-view returns skip it.
        await RunPending();
    }

    /// <summary>讀一次進度快照：填 LastProgress、進度條與狀態列。不動引擎、不取走結果。</summary>
    void PollProgress()
    {
        // A null snapshot leaves the UI as it is.
        RunProgressDto? p = EngineService.TryReadProgress(_runCtl);
        if (p == null) return;
        LastProgress = (p.Stage, p.Detail, p.Fraction);
        // LastProgress is updated even before a stage starts, but the bar stays indeterminate
        // until then.
        if (p.Stage.Length == 0) return;            // 這波尚未啟動
        BusyProgress.IsIndeterminate = false;           // 真值秀了就不閒置滑動
        // Clamped to the bar's range, so 1.2 shows as 1.
        BusyProgress.Value = Math.Clamp(p.Fraction, 0, 1);
        StatusText.Text = p.Cancelled
            ? MwRunText.Cancelling
            : MwRunText.Progress(p.Fraction, p.Stage, p.Detail);
    }

    void OnCancelRun(object sender, RoutedEventArgs e)
    {
        // Does nothing when no native run is active, including during an export-only reuse.
        if (_runCtl == null) return;
        _runCtl.Cancel();
        // Cleared here too, so the request queue is empty even if the engine finishes before
        // noticing the cancel.
        _rerun = false; _pendingWriteDir = null;    // 取消後別幫使用者又算一輪
        StatusText.Text = MwRunText.Cancelling;
    }

    /// <summary>排隊中的要求就繼續跑（最新一次的輸出目錄優先）。</summary>
    async Task RunPending()
    {
        // Both flags are cleared before the await, so requests arriving during the replayed run
        // queue afresh.
        if (_rerun is false) return;
        _rerun = false;
        string? dir = _pendingWriteDir; _pendingWriteDir = null;
        await RunAsync(dir);
    }

    internal void SyncExportEntitlements()
    {
        // Copying and chart export need all three: a license, loaded results, and an envelope that
        // did not mark itself unexportable.
        bool canExport = Licensed && _results.HasValue && Exportable;
        MarkdownView.AllowCopy = canExport;
        if (Chart != null) Chart.IsExportEntitled = canExport;
        if (SweepChart != null) SweepChart.IsExportEntitled = canExport;
        // The map profile chart is also allowed when licensed and no results are loaded yet. With
        // results present, the same rule as the other charts applies.
        if (MapProfileChart != null) MapProfileChart.IsExportEntitled = canExport || (Licensed && _results is null);
    }

    internal void PromptExportEntitlementUpgrade()
    {
        // With no one at the keyboard, only the status changes, so no modal dialog blocks the
        // window.
        if (IsUnattendedTestMode)
        {
            SetStatus(MwRunText.ExportNotEntitledUnattended, Theme.Warning);
            return;
        }
        // Unlicensed users see the trial notice. Licensed users whose result is not exportable get
        // the upgrade prompt below.
        if (!Licensed)
        {
            SetStatus(MwRunText.TrialExportNotice, Theme.Warning);
            ShowTrialExportBreakthroughDialog();
            return;
        }
        SetStatus(MwRunText.SingleFieldNotCovered, Theme.Warning);
        if (UiMessageBox.Show(this, MwRunText.UpgradePromptBody, MwRunText.UpgradePromptTitle, MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes) == MessageBoxResult.Yes)
        {
            OpenLicenseDialog().ShowDialog();
        }
    }

    void OnExport(object sender, RoutedEventArgs e)
    {
        // An archived view with results is reprinted instead of exported.
        string? archived = ArchivedViewNode;
        if (archived != null && _results.HasValue)
        {
            ReprintArchivedInteractive(archived);
            return;
        }
        // With results present but not exportable, the user is prompted. With no results yet, the
        // folder is chosen and RunAsync computes before writing.
        if (_results.HasValue && !Exportable)
        {
            PromptExportEntitlementUpgrade();
            return;
        }
        var dlg = new OpenFolderDialog { Title = MwRunText.ExportFolderTitle };
        if (UiFileDialogs.Show(dlg, this) != true) return;
        // Not awaited; RunAsync reports its own failures through the status and issue panel.
        _ = RunAsync(dlg.FolderName);
    }

    /// <summary>「開啟資料夾」：開最近一次寫報表的目錄；還沒匯出過就提示。</summary>
    void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        if (_lastOutDir != null && Directory.Exists(_lastOutDir))
        {
            // ArgumentList passes the folder as one argument, so paths with spaces stay intact.
            var psi = new ProcessStartInfo("explorer.exe");
            psi.ArgumentList.Add(_lastOutDir);
            Process.Start(psi);
            return;
        }
        // Also shown when the last folder has since been deleted.
        SetStatus(MwRunText.NotExportedYet, Theme.Warning);
    }

    /// <summary>3D 場景流向箭頭：取開發後（post）案例的最大流速，約 28 格取一點，淺水或慢流不畫。</summary>
    void SetSceneFlowArrows(JsonElement root)
    {
        // Without a flood map, an empty set clears any arrows left from the previous result.
        if (!root.TryGetProperty("map", out JsonElement map) || map.ValueKind != JsonValueKind.Object
            || !map.TryGetProperty("flood", out JsonElement flood) || flood.ValueKind != JsonValueKind.Object)
        {
            Scene.SetFlowArrows(Array.Empty<(double, double, double, double, double)>(), 1);
            return;
        }
        JsonElement grid = flood.GetProperty("grid");
        int ncols = grid.GetProperty("ncols").GetInt32();
        int nrows = grid.GetProperty("nrows").GetInt32();
        double x0 = grid.GetProperty("x0").GetDouble();
        double y0 = grid.GetProperty("y0").GetDouble();
        double cell = grid.GetProperty("cell").GetDouble();
        // Non-numeric elevations become NaN, and those cells are skipped below.
        double[] z = grid.GetProperty("z").EnumerateArray()
            .Select(v => v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN).ToArray();
        List<JsonElement> cases = flood.GetProperty("cases").EnumerateArray().ToList();
        // Uses the case keyed "post", or falls back to the last case. An empty case list gives
        // default, which the next check rejects.
        JsonElement post = cases.FirstOrDefault(c => c.GetProperty("key").GetString() == "post");
        if (post.ValueKind != JsonValueKind.Object) post = cases.LastOrDefault();
        if (post.ValueKind != JsonValueKind.Object || !post.TryGetProperty("max_vel", out JsonElement maxVel))
        {
            Scene.SetFlowArrows(Array.Empty<(double, double, double, double, double)>(), 1);
            return;
        }
        (double U, double V)[] vel = maxVel.EnumerateArray()
            .Select(v => (v[0].GetDouble(), v[1].GetDouble())).ToArray();
        // Missing depths become 0, which is below the 0.05 cutoff, so those cells get no arrow.
        double[] depth = post.GetProperty("max_depth").EnumerateArray()
            .Select(v => v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0).ToArray();
        // For a 300×200 grid, step = 300/28 = 10. Sampling starts at row and column 5, giving up
        // to 20×30 = 600 arrows. Grids under 28 cells use step 1.
        int step = Math.Max(1, Math.Max(ncols, nrows) / 28);
        var arrows = new List<(double, double, double, double, double)>();
        for (int r = step / 2; r < nrows; r += step)
        {
            for (int c = step / 2; c < ncols; c += step)
            {
                // Cells are in row-major order; the y formula below treats row 0 as the top row.
                int i = r * ncols + c;
                // Skips cells with no terrain value or with depth under 0.05.
                if (i >= vel.Length || double.IsNaN(z[i]) || depth[i] < 0.05) continue;
                var (u, v) = vel[i];
                // Speeds below 0.1 are skipped. u=0.06 and v=0.08 give exactly 0.1, so that arrow
                // is kept.
                if (Math.Sqrt(u * u + v * v) < 0.1) continue;
                // Arrows sit at the cell center. y is flipped so row 0 is farthest from y0, and z
                // is the water surface raised 0.05 above the flood depth.
                arrows.Add((x0 + (c + 0.5) * cell, y0 + (nrows - 1 - r + 0.5) * cell, z[i] + depth[i] + 0.05, u, v));
            }
        }
        // cell * step is the spacing between sampled arrows.
        Scene.SetFlowArrows(arrows, cell * step);
    }

    void ShowResults(JsonElement root)
    {
        // Only an explicit JSON false disables export. A missing flag, true or any other value
        // leaves it on.
        Exportable = !root.TryGetProperty("exportable", out JsonElement exp) || exp.ValueKind != JsonValueKind.False;
        JsonElement results = root.GetProperty("results");
        // _results must be set before SyncExportEntitlements, which reads _results.HasValue.
        _results = results;
        SyncExportEntitlements();
        LoadReportMarkdown(root.GetProperty("markdown").GetString() ?? "");
        ProjectName.Text = results.GetProperty("project").GetProperty("name").GetString() ?? "";
        FillChartChoices(results);
        // The scene is loaded before node labels and flow arrows, which read from it.
        Scene.Load(root.GetProperty("scene"));
        Scene.SceneData.FillNodeLabelsFromCore(Scene.NodeNames, Editor.Text);
        if (Scene.HasScene) SetSceneFlowArrows(root);
        // Every animation is put at time 0 so the scene opens in its initial state.
        foreach (SceneView.AnimRt anim in Scene.Animations) Scene.Apply(anim, 0);
        AnimBox.ItemsSource = Scene.Animations.ToList();
        AnimBox.SelectedIndex = Scene.Animations.Count > 0 ? 0 : -1;
        FillScenarios(results);
        // "checks" and "map" are optional. "markdown", "scene", "files" and "results" are read
        // with GetProperty, which throws when they are missing.
        _checks = BuildChecks(root.TryGetProperty("checks", out JsonElement checks) ? checks : default);
        // Reapplies the current search and NG filter to the new checks.
        OnCheckFilter(this, new RoutedEventArgs());
        FillFiles(root.GetProperty("files"));
        FillMap(root.TryGetProperty("map", out JsonElement mapEl) ? mapEl : default);
        FillSlopes(results);
        BuildOverview(results);
    }

    static string SlopeJurisdictionText(JsonElement g, JsonElement jur, bool pass)
    {
        // The heading is built from the governing case's kind, method and safety factor.
        string head = MwResultText.SlopeGoverningHead(g.GetProperty("kind").GetString(), g.GetProperty("method").GetString(), g.GetProperty("fs").GetDouble());
        string system = jur.GetProperty("system").GetString() ?? "";
        // A non-empty "design" array takes precedence and lists each combination's factor against
        // its requirement. Otherwise a single required value with its basis is shown.
        if (jur.TryGetProperty("design", out JsonElement design) && design.ValueKind == JsonValueKind.Array && design.GetArrayLength() > 0)
        {
            return head + MwResultText.SlopeDesignCombos(system, design.EnumerateArray()
                .Select(x => (x.GetProperty("label").GetString(), x.GetProperty("fs_d").GetDouble(), x.GetProperty("required").GetDouble()))
                .ToList(), pass);
        }
        bool fallbackTw = jur.GetProperty("fallback_tw").GetBoolean();
        string? basis = jur.GetProperty("basis").GetString();
        return head + MwResultText.SlopeRequiredWithBasis(jur.GetProperty("required").GetDouble(), pass, system, basis, fallbackTw);
    }

    /// <summary>
    /// Non-number values become NaN, so comparisons on them come out false.
    /// </summary>
    static double D(JsonElement e) => e.ValueKind != JsonValueKind.Number ? double.NaN : e.GetDouble();

    static bool Has(JsonElement e, string k, out JsonElement v)
    {
        v = default;
        // A JSON null counts as absent, and a non-object e always gives false.
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out v) && v.ValueKind != JsonValueKind.Null;
    }

    void ShowEmptyOverview()
    {
        // Clears the failure flag that RunAsync sets when a run fails.
        _overviewShowsFailure = false;
        OverviewTitle.Text = UiI18n.Pick("歡迎使用 DalleRen", "Welcome to DalleRen", "DalleRen へようこそ");
        OverviewSub.Text = UiI18n.Pick("從參數調整到工程交付，在同一個工作空間完成。", "From modeling and code checks to final deliverables in one unified workspace.", "モデル構築から技術照合・成果品出力までを一つの基盤で完結。");
        OverviewDetails.Visibility = Visibility.Collapsed;
        // The welcome card appears only when there is no project text.
        if (string.IsNullOrWhiteSpace(Editor.Text)) WelcomeCard.Visibility = Visibility.Visible;
    }

    /// <summary>KPI 卡點了去哪一頁：依標題關鍵字分派，對不上的落 5（成果圖總覽）。</summary>
    internal static int KpiPage(string title)
    {
        // Tests run in this order, so a title matching keywords from two groups goes to the
        // earlier group's page.
        if (title.Contains("邊坡") || title.Contains("擋土")) return 3;
        if (title.Contains("淹水") || title.Contains("基地外") || title.Contains("集水區") || title.Contains("挖填")) return 2;
        if (title.Contains("洪峰") || title.Contains("滯洪") || title.Contains("孔口")) return 1;
        return 5;
    }

    /// <summary>KPI 卡：左緣色條過關=綠、不過關=紅、純數值=主色；寬度固定，點了去對應頁。</summary>
    Border Kpi(string title, string value, string sub, bool? pass, int page)
    {
        var head = new DockPanel();
        head.Children.Add(new TextBlock
        {
            Text = title,
            Style = (Style)FindResource("Caption"),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = title,
        });
        // A badge appears only for pass or fail cards. It is inserted before the title because a
        // DockPanel lets its last child fill, so the title takes the space left beside the badge.
        if (pass is bool ok)
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 1, 8, 1),
                Background = ok ? Theme.SuccessSoft : Theme.DangerSoft,
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = new TextBlock
                {
                    Text = MwResultText.Verdict(ok),
                    Foreground = ok ? Theme.Success : Theme.Danger,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                },
            };
            DockPanel.SetDock(badge, Dock.Right);
            head.Children.Insert(0, badge);
        }
        var body = new StackPanel();
        body.Children.Add(head);
        body.Children.Add(new TextBlock
        {
            Text = value,
            Style = (Style)FindResource("KpiValue"),
            Margin = new Thickness(0, 8, 0, 4),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = value,
        });
        body.Children.Add(new TextBlock { Text = sub, Style = (Style)FindResource("Caption") });

        var row = new DockPanel();
        var bar = new Border
        {
            Width = 4,
            CornerRadius = new CornerRadius(2),
            Background = pass is null ? Theme.Primary : pass.Value ? Theme.Success : Theme.Danger,
            Margin = new Thickness(-4, -2, 10, -2),
            Tag = "kpi-bar",
        };
        DockPanel.SetDock(bar, Dock.Left);
        row.Children.Add(bar);
        row.Children.Add(body);

        var card = new Border
        {
            Style = (Style)FindResource("Card"),
            Width = KpiWidth(),
            MinHeight = 120,
            Child = row,
            Cursor = Cursors.Hand,
            Tag = page,
            ToolTip = MwResultText.KpiTip(PageTitle(page)),
        };
        card.MouseLeftButtonUp += (s, e) => ShowPage(page);
        return card;
    }

    static string PageTitle(int i) => MwResultText.PageTitle(i);

    /// <summary>把畫面元件以淺色畫布、白底渲染成指定 DPI 的點陣圖；試用版加斜向浮水印。</summary>
    internal static BitmapSource RenderReportImage(FrameworkElement el, double dpi = 300, bool trialWatermark = false)
    {
        // The light palette applies only for the duration of this render scope.
        using (CanvasThemePalette.EnterLightExportScope(new UIElement[] { el }))
        {
            // At least 1 pixel on each side, so an element that has not been laid out still gives
            // a valid bitmap.
            double w = Math.Max(1, el.ActualWidth);
            double h = Math.Max(1, el.ActualHeight);
            // WPF measures in 1/96 inch. At 300 dpi the scale is 3.125, so a 400×300 element
            // becomes 1250×938 pixels after rounding up.
            double scale = dpi / 96;
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // White is painted first, so transparent parts of the element come out white.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
                dc.DrawRectangle(new VisualBrush(el), null, new Rect(0, 0, w, h));
                if (trialWatermark)
                {
                    MarkdownView.DrawDiagonalWatermarkOverlay(dc, w, h, MwResultText.TrialWatermark, false);
                }
            }
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale), dpi, dpi, PixelFormats.Pbgra32);
            bmp.Render(visual);
            // A frozen bitmap can be shared across threads and handed to the clipboard.
            bmp.Freeze();
            return bmp;
        }
    }

    void OnCanvasLockWhiteChanged(object sender, RoutedEventArgs e)
    {
        // A single checkbox controls all three chart views; the map, section and scene each have
        // their own.
        if (Chart != null && ChartLockWhiteCheck != null)
        {
            bool lockWhite = ChartLockWhiteCheck.IsChecked == true;
            Chart.LockWhiteCanvas = lockWhite;
            if (SweepChart != null) SweepChart.LockWhiteCanvas = lockWhite;
            if (MapProfileChart != null) MapProfileChart.LockWhiteCanvas = lockWhite;
        }
        if (Map != null && MapLockWhiteCheck != null) Map.LockWhiteCanvas = MapLockWhiteCheck.IsChecked == true;
        if (Section != null && SectionLockWhiteCheck != null) Section.LockWhiteCanvas = SectionLockWhiteCheck.IsChecked == true;
        if (Scene != null && SceneLockWhiteCheck != null) Scene.LockWhiteCanvas = SceneLockWhiteCheck.IsChecked == true;
    }

    /// <summary>複製報告圖到剪貼簿：授權可匯出為 300 DPI，否則 96 DPI 加浮水印；剪貼簿被占用時重試幾次。</summary>
    void OnCopyReportImage(object sender, RoutedEventArgs e)
    {
        // The button's Tag selects which view is copied. An unknown tag copies nothing.
        FrameworkElement? target = ((sender as FrameworkElement)?.Tag as string) switch
        {
            "chart" => Chart,
            "section" => Section,
            "map" => Map,
            "scene" => Scene,
            _ => null,
        };
        // Views narrower than 10 units are treated as not shown and are ignored silently.
        if (target == null || target.ActualWidth < 10) return;
        bool full = Licensed && Exportable;
        double dpi = full ? 300 : 96;
        BitmapSource bmp = RenderReportImage(target, dpi, !full);
        LastCopyBitmap = bmp;
        LastCopyInfo = full
            ? MwResultText.CopyInfo(bmp.PixelWidth, bmp.PixelHeight, bmp.DpiX)
            : MwResultText.CopyInfoTrial(bmp.PixelWidth, bmp.PixelHeight);
        Exception? failure = null;
        // Up to five tries with 25 ms sleeps on the UI thread, so at most about 100 ms of waiting.
        for (int i = 0; i < 5; i++)
        {
            try
            {
                Clipboard.SetImage(bmp);
                failure = null;
                break;
            }
            catch (Exception ex)
            {
                failure = ex;
                Thread.Sleep(25);
            }
        }
        // Only the last attempt's error is reported.
        if (failure != null)
        {
            SetStatus(MwResultText.ClipboardAccessFailed(failure.Message), Theme.Danger);
            return;
        }
        // A full copy reports success. A trial copy reports with a warning color, since it is 96
        // dpi and watermarked.
        if (full)
        {
            SetStatus(MwResultText.ImageCopied(LastCopyInfo), Theme.Success);
            return;
        }
        SetStatus(MwResultText.TrialImageCopied(LastCopyInfo), Theme.Warning);
    }
}
