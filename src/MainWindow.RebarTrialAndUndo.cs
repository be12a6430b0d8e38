/*
 * Partial MainWindow code covering several tool-page and editor features. After a modular rebar
 * trial computes, it writes the backend's resolved inputs back into the trial bar's radios, combos
 * and sliders, colours the result chips, and redraws the section sketch through Native.ToolSketch.
 * Undo and redo store whole EditSnapshot values in _undo, _current and _redo: RecordEdit pushes
 * the old baseline, and Apply rebuilds parameters from a snapshot while _restoring blocks
 * re-recording. Theme switching adds or removes a dark ResourceDictionary and parks a hidden
 * report document meanwhile. The rest handles 3D clipping, scene picking and split-view page
 * placement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using HydroStudio.Contracts;
using WpfApplication = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace HydroStudio
{
    public partial class MainWindow
    {
// ---------------------------------------------------------
// 模組化鋼筋試算完成後：回填試算列的選項、滑桿與結果指標
// ---------------------------------------------------------
void AfterToolComputeModularRebar(
    RebarTrialModules.ModuleSpec modSpec, string inputJson, ToolOutputDto? dto, JsonElement? defaultScene,
    IReadOnlyDictionary<string, string> siMap)
{
    // ApplyToolSketchVariant reads these two fields later. Clone gives a scene element that stays
    // usable after the JsonDocument that produced it is disposed.
    _toolLastInputJson = inputJson;
    _toolDefaultScene = defaultScene?.Clone();
    if (_wallTrialBar != null)
        _wallTrialBar.Visibility = dto != null ? Visibility.Visible : Visibility.Collapsed;

    // The flag stays raised while controls are set from backend values, and the finally block
    // clears it even if setting a control throws.
    _wallTrialSync = true;
    try
    {
        if (modSpec.ToolName == "slit_dam")
        {
            // RC is chosen only when post_material is present and exactly "reinforced". A missing
            // key or any other value selects the plain radio.
            bool rc = siMap.TryGetValue("post_material", out var pm) && pm == "reinforced";
            if (_slitDamPlainRadio != null) _slitDamPlainRadio.IsChecked = !rc;
            if (_slitDamRcRadio != null) _slitDamRcRadio.IsChecked = rc;
        }
        foreach (var (key, combo) in _modTrialChoices)
        {
            // A missing or empty backend value leaves the combo's current selection as it was.
            if (siMap.TryGetValue(key, out var sv) && !string.IsNullOrEmpty(sv))
                combo.SelectedValue = sv;
        }
        foreach (var (key, (slider, _, spec)) in _modTrialSliders)
        {
            // 自動斷面欄空白 → 滑桿維持下限，不以後端回填的值覆蓋。
            string raw = GetToolInputText(key)?.Trim() ?? "";
            // A slider with a positive AutoBelowThreshold and a blank text field stays at its
            // minimum. Otherwise the backend value is parsed with invariant culture and clamped,
            // so 750 on a 0–500 slider becomes 500. An unparseable value leaves the slider
            // unchanged.
            if (spec.AutoBelowThreshold > 0 && raw.Length == 0)
                slider.Value = slider.Minimum;
            else if (siMap.TryGetValue(key, out var sv)
                     && double.TryParse(sv, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv))
                slider.Value = Math.Clamp(dv, slider.Minimum, slider.Maximum);
            // Label text is refreshed for every slider, including ones whose value was left
            // untouched.
            UpdateModularTrialSliderText(key);
        }
    }
    finally { _wallTrialSync = false; }

    foreach (var chip in modSpec.Chips)
    {
        // Chips whose output key has no built UI entry are skipped.
        if (!_wallTrialChips.TryGetValue(chip.OutputKey, out var ui)) continue;
        double? value = TryToolOutputMetric(chip.OutputKey, dto);
        if (value == null)
        {
            // A missing metric shows the label followed by a dash, in muted, neutral colours.
            ui.value.Text = chip.Label + " —";
            ui.value.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            ui.border.SetResourceReference(Border.BorderBrushProperty, "Line");
            ui.border.SetResourceReference(Border.BackgroundProperty, "Surface");
            continue;
        }
        double v = value.Value;
        // Decimals of zero or less round to an integer. Otherwise a fixed format is built:
        // Decimals 2 gives "0.00", so 1.234 shows as "1.23".
        string txt = chip.Decimals <= 0
            ? Math.Round(v).ToString("0", CultureInfo.InvariantCulture)
            : v.ToString("0." + new string('0', chip.Decimals), CultureInfo.InvariantCulture);
        if (chip.IsUtilization)
        {
            string sec = "";
            if (!string.IsNullOrEmpty(chip.SecondaryValueKey))
            {
                double? secVal = TryToolOutputMetric(chip.SecondaryValueKey, dto);
                if (secVal != null)
                {
                    double s = secVal.Value;
                    // The secondary value always uses three decimals, with its unit appended after
                    // a space when one is set.
                    string secTxt = s.ToString("0.000", CultureInfo.InvariantCulture)
                        + (string.IsNullOrEmpty(chip.SecondaryUnit) ? null : " " + chip.SecondaryUnit);
                    sec = " (" + secTxt + ")";
                }
            }
            // Utilization bands: above 1 + 1e-9 is red/Danger, so exactly 1.0 still passes; above
            // 0.85 up to that limit is yellow/Warning; 0.85 and below is green/Success. For
            // example, 0.92 gives Warning.
            string emoji = v > 1.0 + 1e-9 ? "🔴" : v > 0.85 ? "🟡" : "🟢";
            string tone = v > 1.0 + 1e-9 ? "Danger" : v > 0.85 ? "Warning" : "Success";
            string soft = v > 1.0 + 1e-9 ? "DangerSoft" : v > 0.85 ? "WarningSoft" : "SuccessSoft";
            ui.value.Text = $"{emoji} {chip.Label} {txt}{sec}";
            ui.value.SetResourceReference(TextBlock.ForegroundProperty, tone);
            ui.border.SetResourceReference(Border.BorderBrushProperty, tone);
            ui.border.SetResourceReference(Border.BackgroundProperty, soft);
        }
        else
        {
            // Non-utilization chips show label, value and optional unit in ink colour on the
            // alternate surface.
            string suf = string.IsNullOrEmpty(chip.UnitSuffix) ? "" : " " + chip.UnitSuffix;
            ui.value.Text = chip.Label + " " + txt + suf;
            ui.value.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            ui.border.SetResourceReference(Border.BorderBrushProperty, "Line");
            ui.border.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt");
        }
    }
    // The sketch is redrawn last, using the input JSON and default scene stored at the start of
    // this method.
    ApplyToolSketchVariant();
}
// ---------------------------------------------------------
// 綑綁工具試算結果後，更新截面示意圖（感受試算後斷面變化）
// ---------------------------------------------------------
private void ApplyToolSketchVariant()
{
    // Only the wall tool and modular rebar tools get sketch variants; every other case returns
    // without touching the sketch.
    if (_toolSketch == null || _tool == null || (_tool.Name != "wall" && !RebarTrialModules.IsModularRebarTool(_tool.Name))) return;
    // An empty variant clears the cached size and preferred height and falls back to the stored
    // default scene, but only when that scene is a JSON object.
    if (_toolSketchVariant.Length == 0)
    {
        _wallSketchWidth = _wallSketchHeight = 0;
        _toolSketch.PreferredHeight = null;
        if (_toolDefaultScene is { ValueKind: JsonValueKind.Object } defScene)
            _toolSketch.UpdateFromSceneJson(defScene);
        return;
    }
    if (_toolLastInputJson == null) return;
    double actual = _toolSketch.ActualWidth;
    // A width of 160 or less, as before layout has run, falls back to 560.
    double width = actual > 160 ? actual : 560;
    // The cached height is reused when the width changed by less than 40, so small resizes don't
    // make the sketch jump. Otherwise it is 62% of width clamped to 360–560: width 800 gives 496,
    // and width 1000 gives 620, clamped to 560.
    double height = _wallSketchHeight > 0 && Math.Abs(width - _wallSketchWidth) < 40
        ? _wallSketchHeight
        : Math.Clamp(Math.Round(width * 0.62), 360, 560);
    _wallSketchWidth = width;
    _wallSketchHeight = height;
    _toolSketch.PreferredHeight = height;
    try
    {
        // The native call gets "name:variant" as its key and a height 14 less than the preferred
        // height. The sketch changes only if the reply has an object-valued "sketch" property.
        using var doc = JsonDocument.Parse(Native.ToolSketch(_tool.Name + ":" + _toolSketchVariant,
            _toolLastInputJson, width, height - 14.0));
        if (doc.RootElement.TryGetProperty("sketch", out var sketch) && sketch.ValueKind == JsonValueKind.Object)
            _toolSketch.UpdateFromSceneJson(sketch);
    }
    catch (Exception ex)
    {
        // Parse or native failures go to the status bar instead of propagating to the caller.
        SetStatus(RebarWorkbenchText.SketchFailed(ex.Message), Theme.Danger);
    }
}
// ---------------------------------------------------------
// 鋼筋試算互動 UI 測試（綁工具前：將工具放到 wall 驗證）
// ---------------------------------------------------------
internal async Task WallRebarInteractiveTestsAsync(Action<bool, string> Check, Func<Task> Settle, Func<string, Task> Shot)
{
    // The workspace and tool are restored in the finally block, so the page returns to its prior
    // configuration even if an await or check throws.
    var saveWs = _workspace;
    var saveTool = _tool;
    try
    {
        // 渠牆設定檔（workspace project.kind = channel_revetment）
        _workspace = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.Environment.ProcessPath ?? "") ?? ".",
            "configs", "channel_revetment.yaml");
        SelectTool("wall");   // 渠牆鋼筋試算：核心工具定義建表單並試算
        await Settle();

        var card = FindVisualDescendants<FrameworkElement>(ToolFormHost).FirstOrDefault(x => x.Tag as string == "ToolWallRebarCard");
        Check(card != null, "渠牆 wall：ToolWallRebarCard 存在");
        if (card is Border cb) Check(cb.Visibility == Visibility.Collapsed, "渠牆 wall：試算參考肋預設摺疊");
        Check(_wallTrialBar?.Visibility == Visibility.Collapsed, "渠牆 wall：試算列預設隱藏");

        // 預設值打包（肋寬 config 空白 → 回填渠牆 rib 截面 0.20×1.00）
        var rw = GetToolInputText("rib_width") ?? "";
        // Both sides pass through UiStrings.N4, so normalised forms are compared rather than raw
        // text.
        Check(UiStrings.N4(rw) == UiStrings.N4("0.20"), "渠牆 wall：預設肋寬 = 0.20（渠牆 rib）");
        var rh = GetToolInputText("rib_height") ?? "";
        Check(UiStrings.N4(rh) == UiStrings.N4("1.00"), "渠牆 wall：預設肋高 = 1.00（渠牆 rib）");
        var rl = GetToolInputText("rib_length") ?? "";
        Check(UiStrings.N4(rl) == "0", "渠牆 wall：預設 L = 0");

        // 滑桿區間（後端約束：fc' 200–500、fy 3000–7000）
        string fcPath = ToolUiPath("fc_prime");
        string fyPath = ToolUiPath("fy");
        if (_toolSliders.TryGetValue(fcPath, out var fcSl))
        {
            Check(Math.Abs(fcSl.slider.Minimum - 200) < 1e-6, "fc' 滑桿 min=200");
            Check(Math.Abs(fcSl.slider.Maximum - 500) < 1e-6, "fc' 滑桿 max=500");
        }
        else Check(false, "渠牆 wall：fc' 滑桿存在");
        if (_toolSliders.TryGetValue(fyPath, out var fySl))
        {
            Check(Math.Abs(fySl.slider.Minimum - 3000) < 1e-6, "fy 滑桿 min=3000");
            Check(Math.Abs(fySl.slider.Maximum - 7000) < 1e-6, "fy 滑桿 max=7000");
        }
        else Check(false, "渠牆 wall：fy 滑桿存在");

        // 試算 → 儲存：渠牆結果列與經驗值控制項
        if (ToolFormHost?.Children.Count > 0 && ToolFormHost.Children[0] is Border tBar && tBar.Child is StackPanel sp)
        {
            // The save button is found by name inside the first child's StackPanel. If it is
            // missing, a failed check is recorded instead.
            if (sp.FindName("ToolComputeSave") is Button saveBtn)
            {
                // The click is raised through the dispatcher at Background priority, followed by a
                // fixed 500 ms wait before the trial bar's visibility is checked.
                await Dispatcher.InvokeAsync(() => saveBtn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)), DispatcherPriority.Background);
                await Task.Delay(500);
                Check(_wallTrialBar?.Visibility == Visibility.Visible, "試算後試算列顯示");

                // These keys are expected in the trial-bar slider and chip dictionaries once the
                // trial has run.
                Check(_wallTrialSliders.ContainsKey("rib_width"), "渠牆試算列：rib_width 滑桿");
                Check(_wallTrialSliders.ContainsKey("main_dia"), "渠牆試算列：main_dia 滑桿");
                Check(_wallTrialSliders.ContainsKey("earth_pressure"), "渠牆試算列：earth_pressure 滑桿");
                Check(_wallTrialSliders.ContainsKey("water_pressure"), "渠牆試算列：water_pressure 滑桿");
                Check(_wallTrialSliders.ContainsKey("axial_load"), "渠牆試算列：axial_load 滑桿");
                Check(_wallTrialChips.ContainsKey("selected_main_dia"), "渠牆試算列：採用主筋條件");
                Check(_wallTrialChips.ContainsKey("crack_width"), "渠牆試算列：裂縫 mm");
                Check(_wallTrialChips.ContainsKey("torsion_utilization"), "渠牆試算列：扭矩檢討");
                if (ToolBody != null) await Shot("wall_rebar_trial");
            }
            else Check(false, "渠牆 wall：試算/儲存按鈕存在");
        }
    }
    finally
    {
        _workspace = saveWs;
        _tool = saveTool;
    }
}
/// <summary>Workspace config the wall self-test points the tools page at (restored afterwards).</summary>
private string? _workspace;
/// <summary>Slider key of a current-tool field: the "tool.field" key path shared with the evaluator.</summary>
private string ToolUiPath(string key) => _tool?.Name + "." + key;
// ---------------- 復原／重做 ----------------
internal IDisposable BatchEdit(string label) => new EditBatch(this, label);
internal int UndoCount { get { return _undo.Count; } }
internal int RedoCount { get { return _redo.Count; } }

/// <summary>
/// A snapshot holds the editor text, the ops serialised to a JSON string, and only those parameters
/// that are changed or have an input error, keyed by path. When a path repeats, the first
/// parameter's state wins.
/// </summary>
EditSnapshot Capture(string label)
{
    return new EditSnapshot(
        Editor.Text,
        OpsArray(_ops).ToJsonString(),
        _allParams.Where(p => p.IsChanged || p.HasInputError)
            .GroupBy(p => p.Path)
            .ToDictionary(g => g.Key, g => g.First().State()),
        label);
}

/// <summary>
/// The count check plus the all-in-b test make the parameter maps equal as sets of paths, with
/// states compared by ==.
/// </summary>
static bool SameState(EditSnapshot a, EditSnapshot b)
{
    return a.Text == b.Text && a.Ops == b.Ops
        && a.Params.Count == b.Params.Count
        && a.Params.All(kv => b.Params.TryGetValue(kv.Key, out var s) && s == kv.Value);
}

// 重建控制項/換情境時重設：基線=目前狀態、清空堆疊
void ResetUndo()
{
    // Both stacks are emptied and the current state becomes the baseline. Clearing the edit key
    // stops the next edit from merging into an older step.
    _undo.Clear();
    _redo.Clear();
    _current = Capture(UndoText.InitialLabel);
    _lastEditKey = "";
    RefreshUndoUi();
}

// 左側任何「使用者操作」後呼叫（程式自動調整會被門擋）
void RecordEdit(string label, string key)
{
    // Edits are ignored while Apply is restoring, and before ResetUndo has set a baseline.
    if (_restoring || _current == null) return;
    // Inside a batch, the batch key and label replace the caller's, so every edit in the batch
    // shares one key.
    if (_batchKey != null) { key = _batchKey; label = _batchLabel ?? label; }
    var s = Capture(label);
    if (SameState(s, _current)) return;                 // 沒實際動到 → 不入堆疊
    // An edit merges when it has the same non-empty key and undo is not empty, and either the key
    // is a batch key or under 1.5 s has passed. A merged edit pushes no baseline, so two edits on
    // one key 0.8 s apart make one undo step, while 2 s apart makes two.
    bool merge = key.Length > 0 && key == _lastEditKey
        && (key.StartsWith("batch:") || (DateTime.Now - _lastEditAt).TotalSeconds < 1.5)
        && _undo.Count > 0;
    // The undo stack is capped at 200 entries by dropping the oldest.
    if (!merge) { _undo.Add(_current); if (_undo.Count > 200) _undo.RemoveAt(0); }
    // Any recorded edit discards the redo history.
    _redo.Clear();
    _current = s;
    _lastEditKey = key;
    _lastEditAt = DateTime.Now;
    RefreshUndoUi();
}

void Apply(EditSnapshot s)
{
    // _restoring blocks RecordEdit during the rebuild, and _pendingStates hands each parameter's
    // saved state to RebuildParams. The finally block clears both.
    _restoring = true;
    try
    {
        Editor.Text = s.Text;
        _ops.Clear();
        // Each op is deep-cloned because a JsonNode that already has a parent (here the parsed
        // array) cannot be added to another collection.
        if (JsonNode.Parse(s.Ops) is JsonArray arr)
            foreach (var o in arr.OfType<JsonObject>()) _ops.Add((JsonObject)o.DeepClone());
        _pendingStates = s.Params;                       // 重建時還原每個參數的狀態
        RebuildParams(null);
    }
    finally { _pendingStates = null; _restoring = false; }
    // The baseline is captured again after the rebuild so it matches what the rebuild produced.
    // The cleared key makes the next edit a new step.
    _current = Capture(s.Label);
    _lastEditKey = "";
    UpdateChangedText();
    MarkInputsChanged();
    // This runs only with results and a draft section. If no ops exist and no changed parameter
    // lies under the section element's path, the slope view is refreshed; otherwise the slope
    // being edited is reloaded in place.
    if (_results != null && Section.IsDraft)
    {
        string? secElem = SectionElementPath();
        bool sectionEdited = _ops.Count > 0 || (secElem != null
            && _allParams.Any(p => p.IsChanged && (p.Path == secElem || p.Path.StartsWith(secElem + "."))));
        if (!sectionEdited) OnSlopeChanged(this, null);
        else
        {
            // 改了斷面 → 就地改「目前正在編輯的那個邊坡」，不把整批打回第 0 個。
            int editing = CurrentEditingSlopeIndex();
            if (editing >= 0) LoadSlopeDraftIntoSection(editing, keepView: true);
        }
    }
    RefreshUndoUi();
}

internal bool UndoEdit()
{
    if (_undo.Count == 0 || _current == null) return false;
    var prev = _undo[^1];
    _undo.RemoveAt(_undo.Count - 1);
    // The current state moves to redo before the previous one is applied, and its label is kept
    // for the status message.
    _redo.Add(_current);
    string was = _current.Label;
    Apply(prev);
    SetStatus(UndoText.Undone(was), Theme.Muted);
    return true;
}
internal bool RedoEdit()
{
    if (_redo.Count == 0) return false;
    var next = _redo[^1];
    _redo.RemoveAt(_redo.Count - 1);
    // Redo mirrors undo: the current state goes back onto _undo before the next one is applied.
    if (_current != null) _undo.Add(_current);
    Apply(next);
    SetStatus(UndoText.Redone(next.Label), Theme.Muted);
    return true;
}

void OnUndoCmd(object sender, ExecutedRoutedEventArgs e) => UndoEdit();
void OnRedoCmd(object sender, ExecutedRoutedEventArgs e) => RedoEdit();
void OnUndo(object sender, RoutedEventArgs e) => UndoEdit();
void OnRedo(object sender, RoutedEventArgs e) => RedoEdit();
// 文字框內建 Ctrl+Z → 交回給它（粗糙但內建）；其餘地方讀我們自己的堆疊
void CanUndoCmd(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = !(Keyboard.FocusedElement is TextBox) && _undo.Count > 0;
void CanRedoCmd(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = !(Keyboard.FocusedElement is TextBox) && _redo.Count > 0;

void RefreshUndoUi()
{
    // Returns while UndoButton is null. The undo tooltip names the current state's label, and the
    // redo tooltip names the label on top of the redo stack.
    if (UndoButton == null) return;
    UndoButton.IsEnabled = _undo.Count > 0;
    RedoButton.IsEnabled = _redo.Count > 0;
    UndoButton.ToolTip = _undo.Count > 0 && _current != null ? UndoText.UndoTip(_current.Label) : UndoText.NothingToUndo;
    RedoButton.ToolTip = _redo.Count > 0 ? UndoText.RedoTip(_redo[^1].Label) : UndoText.NothingToRedo;
}
// 更新中心自測
public Task<UpdateSelfTestReport> RunUpdateCenterSelfTestsAsync() => UpdateCenterSelfTest.RunAllAsync();

// 同步版
public static UpdateSelfTestReport RunUpdateCenterSelfTests() => UpdateCenterSelfTest.RunAll();

// ---------------- 主題 ----------------
internal static bool DarkTheme => _dark != null && WpfApplication.Current.Resources.MergedDictionaries.Contains(_dark);

internal void SetTheme(bool dark, bool save = true)
{
    var merged = WpfApplication.Current.Resources.MergedDictionaries;
    // The dark dictionary is created once and reused, so DarkTheme and the Contains checks can
    // test membership by reference.
    if (_dark == null)
        _dark = new ResourceDictionary { Source = new Uri("pack://application:,,,/HydroStudio;component/ThemeDark.xaml") };
    // 報表頁未顯示時先暫放文件，切換主題後再掛回
    if (ReportView != null && !ReportView.IsVisible)
    {
        var doc = ReportView.Document;
        // Only a non-empty document is parked, and the view is detached from it while the
        // resources change.
        if (doc != null && doc.Blocks.Count > 0)
        {
            _parkedReportDoc = doc;
            ReportView.Document = null;
        }
    }
    // Both merges are guarded by Contains, so repeating a call with the same flag changes nothing.
    if (dark && !merged.Contains(_dark)) merged.Add(_dark);
    if (!dark && merged.Contains(_dark)) merged.Remove(_dark);
    ThemeButton.Content = dark
        ? UiI18n.Pick("☀ 淺色", "☀ Light", "☀ ライト")
        : UiI18n.Pick("🌙 深色", "🌙 Dark", "🌙 ダーク");
    // The overview and delivery card are rebuilt, and each view is refreshed so it picks up the
    // new theme's brushes.
    if (_results is JsonElement res) BuildOverview(res);
    if (_fileRows != null) FillDeliverCard(_fileRows);
    CheckList.Items.Refresh();
    RefreshEditorVisuals();
    Chart?.RefreshTheme();
    SweepChart?.RefreshTheme();
    MapProfileChart?.RefreshTheme();
    Map?.RefreshTheme();
    Section?.RefreshTheme();
    Scene?.RefreshTheme();
    if (PageTools != null) CanvasThemePalette.RefreshElementTheme(PageTools);
    if (_detachedWin != null) CanvasThemePalette.RefreshElementTheme(_detachedWin);
    RefreshModelingStepStatuses();
    // Callers applying a loaded setting pass save=false, so the setting is not written back.
    if (save) SaveSetting("theme", dark ? "dark" : "light");
}

void OnThemeToggle(object sender, RoutedEventArgs e) => SetTheme(!DarkTheme, true);

/// <summary>
/// Falls back to the parked document, so callers still reach the report while its view is hidden.
/// </summary>
internal System.Windows.Documents.FlowDocument? ReportDocument => ReportView?.Document ?? _parkedReportDoc;

void SetReportDocument(System.Windows.Documents.FlowDocument? doc)
{
    if (ReportView == null) return;
    // A visible view gets the document directly. A hidden view has it parked and its own Document
    // left null.
    if (ReportView.IsVisible)
    {
        _parkedReportDoc = null;
        ReportView.Document = doc;
        return;
    }
    _parkedReportDoc = doc;
    ReportView.Document = null;
}

void RestoreParkedReportDocument()
{
    // The parked document is handed back only once the view is visible, and only if no document
    // was set in the meantime.
    if (_parkedReportDoc == null || ReportView == null || !ReportView.IsVisible) return;
    var parked = _parkedReportDoc;
    _parkedReportDoc = null;
    if (ReportView.Document == null) ReportView.Document = parked;
}

void LoadThemeSetting()
{
    // The language watcher is always attached. The saved theme is skipped when any snapshot,
    // self-test or UX-test directory is set, so those runs keep the current theme.
    UiLanguageWatch.Attach(this, RefreshPanelsAfterLanguageSwitch);
    if (_snapshotDir != null || _selftestDir != null || _uxTestDir != null) return;
    if (LoadSettings()["theme"] is JsonValue v && v.TryGetValue<string>(out var theme) && theme == "dark")
        SetTheme(true, false);
}

// ---------------- 3D 剖切與點選 ----------------
void OnClipChanged(object sender, RoutedEventArgs e)
{
    if (Scene == null || ClipAxisBox == null || ClipSlider == null || ClipFlip == null) return;
    // Index 0 or any unknown index means no clipping, which also disables the slider and flip
    // controls.
    var axis = ClipAxisBox.SelectedIndex switch
    {
        1 => SceneView.ClipAxis.X,
        2 => SceneView.ClipAxis.Y,
        _ => SceneView.ClipAxis.None,
    };
    ClipSlider.IsEnabled = ClipFlip.IsEnabled = axis != SceneView.ClipAxis.None;
    Scene.SetClip(axis, ClipSlider.Value, ClipFlip.IsChecked == true);
    if (axis != SceneView.ClipAxis.None)
    {
        // The description mentions the strata count when strata exist, and terrain capping
        // otherwise.
        string capped = Scene.StrataCount > 0 ? ViewExtrasText.StrataCapped(Scene.StrataCount) : ViewExtrasText.TerrainCapped;
        string axisName = axis == SceneView.ClipAxis.X ? "x" : "y";
        AnimDesc.Text = ClipFlip.IsChecked == true
            ? ViewExtrasText.ClipDescReversed(axisName, ClipSlider.Value, capped, Scene.CapQuads)
            : ViewExtrasText.ClipDesc(axisName, ClipSlider.Value, capped, Scene.CapQuads);
    }
}

internal string? SceneParamPrefix(string node)
{
    // Picks the parameter whose ".name" text (at least 2 characters, not project.name) occurs in
    // the node label, preferring the longest match: "Pond 2A" wins over "Pond 2".
    var named = _allParams
        .Where(p => p.Path.EndsWith(".name") && p.Path != "project.name"
                    && p.Text is { Length: >= 2 } name && node.Contains(name))
        .OrderByDescending(p => p.Text.Length)
        .FirstOrDefault();
    if (named != null)
        return named.Path.Substring(0, named.Path.Length - ".name".Length);
    // Keyword fallbacks apply only when matching parameters exist under the pond or terrain
    // prefix.
    if ((node.Contains("滯洪池") || node.StartsWith("水面")) && _allParams.Any(p => p.Path.StartsWith("outflow.pond.")))
        return "outflow.pond";
    if ((node.Contains("整地") || node.Contains("地形")) && _allParams.Any(p => p.Path.StartsWith("terrain.")))
        return "terrain";
    return null;
}

void OnScenePicked(string node)
{
    // A node with a matching prefix selects that element in the editor; otherwise only the node
    // label is reported.
    string? prefix = SceneParamPrefix(node);
    if (prefix != null)
    {
        SelectPrefix(prefix, ElementLabel(prefix, node), null, ViewExtrasText.SceneSelectSource);
        AnimDesc.Text = ViewExtrasText.ScenePicked(Scene.SceneData.NodeLabel(node, null), prefix);
        return;
    }
    AnimDesc.Text = ViewExtrasText.ScenePickedNoElement(Scene.SceneData.NodeLabel(node, null));
}

// ---------------- 分割檢視 ----------------
static string[] SplitPageLabels => ViewExtrasText.SplitPageLabels;
/// <summary>
/// -1 in _splitSecondaryPage means no split.
/// </summary>
internal bool IsSplitViewActive => _splitSecondaryPage >= 0;
internal int PrimaryPageIndex => _primaryPage;
internal int SecondaryPageIndex => _splitSecondaryPage;

bool IsPageInSecondarySlot(int page) => _splitSecondaryPage == page;
bool IsPageVisibleInSplit(int page) => _splitSecondaryPage == page || _detachedPageIdx == page;
internal bool IsPageDetached(int page) => _detachedWin != null && _detachedPageIdx == page;

static void PlaceInPrimarySlot(FrameworkElement el)
{
    // The primary slot is column 0 spanning both rows. The secondary slot is column 2, row 1 only.
    Grid.SetColumn(el, 0);
    Grid.SetRow(el, 0);
    Grid.SetRowSpan(el, 2);
}

static void PlaceInSecondarySlot(FrameworkElement el)
{
    Grid.SetColumn(el, 2);
    Grid.SetRow(el, 1);
    Grid.SetRowSpan(el, 1);
}

void EnsureSplitPageItems()
{
    // The combo is filled once; later calls return as soon as it has items.
    if (SplitPageBox == null || SplitPageBox.Items.Count > 0) return;
    foreach (string label in SplitPageLabels)
        SplitPageBox.Items.Add(label);
}

void HandlePrimaryPageChanging(int newPrimary)
{
    var pages = Pages;
    // If the new primary was in the secondary slot, the two pages swap, or the split closes when
    // the old primary is invalid, the same page, or detached.
    if (_splitSecondaryPage == newPrimary)
    {
        // 新主頁原本在副欄 → 舊主頁移到副欄（不行就關閉分割）
        int oldPrimary = _primaryPage;
        _primaryPage = newPrimary;
        PlaceInPrimarySlot(pages[newPrimary]);
        if (oldPrimary >= 0 && oldPrimary < pages.Length && oldPrimary != newPrimary && !IsPageDetached(oldPrimary))
            AssignSecondaryPageCore(oldPrimary);
        else
            SetSplitView(false, -1);
    }
    else if (newPrimary >= 0 && newPrimary < pages.Length && !IsPageDetached(newPrimary))
    {
        PlaceInPrimarySlot(pages[newPrimary]);
    }
    // _primaryPage is updated on every path, including when the index is out of range or detached.
    _primaryPage = newPrimary;
}

int PickDefaultSecondaryPage(int primary)
{
    int pick;
    // Pages 1–4 pair with page 7 when results exist, otherwise page 8. Page 7 prefers page 3 when
    // slopes or draft sections exist, and page 8 prefers page 3 when slope, wall or pond
    // parameters exist.
    if (primary >= 1 && primary <= 4)
        pick = _results != null ? 7 : 8;
    else if (primary == 7)
        pick = _slopes.Count > 0 || HasAnyDraftSection ? 3 : _results != null ? 1 : 8;
    else if (primary == 8)
    {
        if (_slopes.Count > 0 || HasAnyDraftSection
            || _allParams.Any(p => p.Path.StartsWith("swc.slopes.") || p.Path.StartsWith("swc.walls.") || p.Path.StartsWith("outflow.pond.")))
            pick = 3;
        else
            pick = _results != null ? 7 : ToolsPage;
    }
    else
        pick = _results != null ? 7 : 8;

    // If the pick is the primary or is detached, candidates are scanned from index 8 upward,
    // wrapping past the end, until one is neither primary nor detached.
    if (pick == primary || IsPageDetached(pick))
    {
        for (int i = 0; i < Pages.Length; i++)
        {
            int candidate = (i + 8) % Pages.Length;
            if (candidate != primary && !IsPageDetached(candidate))
            {
                pick = candidate;
                break;
            }
        }
    }
    return pick;
}

void AssignSecondaryPageCore(int sec)
{
    var pages = Pages;
    // Out-of-range or detached indexes are ignored, leaving the split unchanged.
    if (sec < 0 || sec >= pages.Length || IsPageDetached(sec)) return;
    if (_splitSecondaryPage >= 0 && _splitSecondaryPage < pages.Length && _splitSecondaryPage != sec)
    {
        int prev = _splitSecondaryPage;
        // When page 1 leaves the secondary slot and is not also primary or detached, HGL playback
        // is stopped.
        if (prev == 1 && _primaryPage != 1 && !IsPageDetached(1))
            StopHglPlayback();
        if (!IsPageDetached(prev))
        {
            // The outgoing page gets primary-slot layout back and is collapsed unless it is the
            // primary page.
            PlaceInPrimarySlot(pages[prev]);
            if (prev != _primaryPage)
                pages[prev].Visibility = Visibility.Collapsed;
        }
    }
    _splitSecondaryPage = sec;
    PlaceInSecondarySlot(pages[sec]);
    pages[sec].Visibility = Visibility.Visible;
    // The tools page is built on demand, and page 3 refreshes its draft slopes when no results
    // exist yet.
    if (sec == ToolsPage) EnsureToolsPage();
    if (sec == 3 && _results == null) RefreshDraftSlopes(false);
    if (SplitPageBox != null)
    {
        // _syncingSplitUi is raised while the combo index is set from code and cleared in finally;
        // the combo index equals the page index.
        _syncingSplitUi = true;
        try { SplitPageBox.SelectedIndex = sec; }
        finally { _syncingSplitUi = false; }
    }
    UpdateSecondaryEmpty();
    AdjustReportNavWidth();
}
    }
}
