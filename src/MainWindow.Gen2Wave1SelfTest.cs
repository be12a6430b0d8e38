/*
 * Adds a named flux line to the working project as a JSON append edit, and drives a scripted self
 * test of the main window that is switched on by an environment variable. AddFluxLine checks the
 * proposed edit against the pending `_ops` list before it commits the edit. After that it rebuilds
 * the parameter list and marks the inputs as changed. The static Loaded class handler runs once
 * per process, calls RunAllSelfTestsAsync and ends the process with an exit code.
 * RunGen2Wave1SelfTestAsync walks one example project through a series of stages: perspective
 * filtering, command palette edits with undo, presentation masking, window snapping and a floating
 * report window. Each stage logs a PASS or FAIL line, and the finally block restores the default
 * view state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace HydroStudio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when the new line has been validated and committed. A blank name, a
        /// cancelled prompt, a duplicate name or a rejected edit each return false and leave `_ops`
        /// unchanged.
        /// </summary>
        internal bool AddFluxLine(IReadOnlyList<Point> pts, string? name = null)
        {
            // 防呆：使用者想要的名稱不能與既有斷面重複。
            var existing = (NodeAt(WorkingJson(), "flood2d.flux_lines") as JsonArray)?.OfType<JsonObject>()
                .Select(o => o["name"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").ToHashSet()
                                      ?? new HashSet<string>();
            // Names that are missing or not strings collapse to one empty entry in the set. If
            // flux_lines is absent, the set is empty and the default becomes 斷面 1. With names {斷面
            // 1, 斷面 3}, serial starts at 3, finds it taken, and settles on 4.
            int serial = existing.Count + 1;
            while (existing.Contains($"斷面 {serial}")) serial++;
            // A name supplied by the caller skips the prompt. It still goes through the trim and
            // duplicate checks below.
            if (name is null)
            {
                var defaultName = $"斷面 {serial}";
                // When FluxNameHook is set, it supplies the name in place of the modal dialog. A
                // null or blank answer from the hook cancels just like closing the dialog.
                if (FluxNameHook is not null) name = FluxNameHook(defaultName);
                else
                {
                    var dialog = new InputDialog(FluxLineText.AddDialogTitle, FluxLineText.AddDialogPrompt, defaultName) { Owner = this };
                    // Cancelling the dialog yields null. The blank check then returns false
                    // without posting a status message.
                    name = dialog.ShowDialog() == true ? dialog.Value : null;
                }
            }
            if (string.IsNullOrWhiteSpace(name)) return false;
            name = name.Trim();
            // The duplicate test runs after trimming, so " 斷面 1 " collides with an existing 斷面 1.
            // The HashSet uses ordinal, case-sensitive comparison.
            if (existing.Contains(name)) { SetStatus(FluxLineText.NameExists(name), Theme.Danger); return false; }
            // Each coordinate goes through R2 before Pt builds the stored point, so the saved path
            // holds the R2 values rather than the raw doubles.
            var path = new JsonArray(pts.Select(q => (JsonNode?)Pt(R2(q.X), R2(q.Y))).ToArray());
            var op = new JsonObject { ["op"] = "append", ["path"] = "flood2d.flux_lines",
                ["value"] = new JsonObject { ["name"] = name, ["path"] = path } };
            // Enumerable.Append yields a new sequence and does not modify `_ops`. The full op list
            // including the candidate is applied to the editor text as a trial, so a failure
            // leaves the pending ops intact.
            if (!TryEdit(Editor.Text, OpsArray(_ops.Append(op)), out _, out var error))
            { SetStatus(FluxLineText.AddFailed(error), Theme.Danger); return false; }
            // The op joins `_ops` only after the trial edit succeeded. The parameter rebuild and
            // the change mark that follow depend on it being present.
            _ops.Add(op);
            RebuildParams();
            MarkInputsChanged();
            SetStatus(FluxLineText.Added(name, pts.Count), Theme.Success);
            return true;
        }

        /* 本機自測：設定環境變數 HY_GEN2_ALL_SELFTEST=<輸出目錄> 即啟動，完成後以結束代碼回報結果；未設變數時不啟動、零行為變動。 */
        internal static void RegisterGen2AllSelfTestHook()
        {
            // Registers a class handler, so it fires for the Loaded event of every MainWindow
            // instance. It must be called before a window loads for the self test to start.
            EventManager.RegisterClassHandler(
                typeof(MainWindow),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnMainWindowLoadedForGen2All));
        }

        /// <summary>
        /// Runs as async void because it is an event handler. Exceptions thrown after the start are
        /// caught below and turned into exit code 2 with a fatal text file.
        /// </summary>
        private static async void OnMainWindowLoadedForGen2All(object sender, RoutedEventArgs e)
        {
            // The flag is set before the first await. A second window that loads during a run
            // returns here instead of starting another run.
            if (_gen2AllAutoStarted || sender is not MainWindow mw) return;
            var dir = Environment.GetEnvironmentVariable("HY_GEN2_ALL_SELFTEST");
            // When the variable is unset or whitespace, nothing else happens and the window
            // behaves normally.
            if (string.IsNullOrWhiteSpace(dir)) return;
            _gen2AllAutoStarted = true;
            // A relative directory is resolved against the current working directory.
            var outDir = Path.GetFullPath(dir);
            Directory.CreateDirectory(outDir);
            try
            {
                // The short delay lets the window finish its first layout pass after Loaded before
                // tests touch the UI.
                await Task.Delay(200);
                var ok = await mw.RunAllSelfTestsAsync(outDir);
                // Exit code 0 means every test passed and 1 means at least one failed. Exit code 2
                // is reserved for an unexpected exception.
                Environment.Exit(ok ? 0 : 1);
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(outDir, "gen2_all_selftest_fatal.txt"), ex.ToString(), Encoding.UTF8);
                Environment.Exit(2);
            }
        }

        /// <summary>
        /// Collects one log line per check, prefixed PASS or FAIL. A failing check does not stop
        /// later checks, and Passed is false if any check failed. When workDir is null or blank, a
        /// new temp folder named with the first 8 hex digits of a GUID is used.
        /// </summary>
        public async Task<(bool Passed, List<string> Lines)> RunGen2Wave1SelfTestAsync(string? workDir = null)
        {
            var tempRoot = !string.IsNullOrWhiteSpace(workDir)
                ? Path.GetFullPath(workDir!)
                : Path.Combine(Path.GetTempPath(), "hydrostudio-gen2-wave1-test-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(tempRoot);
            var logs = new List<string>();
            bool allPassed = true;
            // The local function captures both logs and allPassed, so every check result flows
            // into the returned tuple.
            void Check(bool ok, string label)
            {
                logs.Add((ok ? "PASS | " : "FAIL | ") + label);
                if (!ok) allPassed = false;
            }
            try
            {
                // 共用範例專案：全展開基準、別名搜尋、直改與還原、簡報模式、專案檔逐字一致驗證都基於同一個檔。
                var projectFile = FindExample("extension_modules_demo.toml");
                // If the example cannot be found, this FAIL is the only check logged and every
                // later stage is skipped.
                Check(projectFile is not null && File.Exists(projectFile), "定位範例專案 examples/extension_modules_demo.toml");
                if (projectFile is not null && File.Exists(projectFile))
                {
                    // The decoder is given a callback that always returns true. If decoding yields
                    // null, the file is read as plain UTF-8. The text is copied to the temp folder
                    // without a BOM, so the example itself is never loaded or saved over.
                    var originalToml = DecodeProjectText(File.ReadAllBytes(projectFile), () => true, out _)
                        ?? File.ReadAllText(projectFile, Encoding.UTF8);
                    var mainProjectFile = Path.Combine(tempRoot, "extension_modules_roundtrip.toml");
                    File.WriteAllText(mainProjectFile, originalToml, new UTF8Encoding(false));

                    // The baseline runs with presentation off and the FullExpert perspective,
                    // without saving the preference, so every group is visible and computed.
                    SetPresentationMode(false);
                    SetProjectPerspective(ProjectPerspectiveKind.FullExpert, save: false);
                    LoadProject(mainProjectFile);
                    await RunAsync(null);
                    await Task.Delay(80);
                    int checkCount = _checks.Count;
                    // The digest joins code, verdict and value for each check in order. The later
                    // recheck must reproduce this exact string.
                    var baselineCheckDigest = string.Join("|", _checks.Select(c => $"{c.Code}:{c.Verdict}:{c.Value}"));
                    Check(_results.HasValue && checkCount > 0, $"全展開基準計算完成（共 {checkCount} 項檢核）");

                    // 引擎一：「① 山坡地水土保持」視角降噪收合與保護機制。
                    // 先清除清單的關鍵字過濾與勾選，確保斷言與本機殘留的過濾狀態無關。
                    var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_params);
                    // Clearing the text filter and both checkboxes makes the perspective the only
                    // filter acting on the default view below.
                    if (ParamFilter is not null) ParamFilter.Text = "";
                    if (OnlySet is not null) OnlySet.IsChecked = false;
                    if (OnlyChanged is not null) OnlyChanged.IsChecked = false;
                    SetProjectPerspective(ProjectPerspectiveKind.HillsideSwc, save: false);
                    await Task.Delay(40);
                    // Enumerating the default collection view of `_params` returns only the items
                    // that pass its current filter, so this list reflects what the perspective
                    // shows.
                    var itemsHillside = view.Cast<ParamItem>().ToList();
                    bool outflowHiddenOk = !itemsHillside.Any(p => p.Path.StartsWith("outflow.", StringComparison.Ordinal));
                    bool flood2dHiddenOk = !itemsHillside.Any(p => p.Path.StartsWith("flood2d.", StringComparison.Ordinal));
                    Check(outflowHiddenOk && flood2dHiddenOk, "引擎一降噪收合：於「① 山坡地水土保持」視角下，本案未填資料之空白模組（outflow、flood2d）已自動隱藏");

                    // Modules outside the Hillside perspective that hold data must still appear;
                    // these are the non-empty protection cases.
                    bool bridgesKept = itemsHillside.Any(p => p.Path.StartsWith("swc.bridges.", StringComparison.Ordinal));
                    bool counterforts_boreholes_kept = itemsHillside.Any(p => p.Path.StartsWith("geotech.counterforts.", StringComparison.Ordinal))
                        && itemsHillside.Any(p => p.Path.StartsWith("geotech.boreholes.", StringComparison.Ordinal));
                    bool pavementsCarbonKept = itemsHillside.Any(p => p.Path.StartsWith("swc.pavements.", StringComparison.Ordinal))
                        && itemsHillside.Any(p => p.Path.StartsWith("carbon.", StringComparison.Ordinal));
                    Check(bridgesKept && counterforts_boreholes_kept && pavementsCarbonKept,
                        "引擎一非空保護：不屬當前視角但本案填有非預設數據之橋梁、大地鑽孔／扶壁、鋪面與碳排模組均自動保留顯示（零誤藏）");

                    var retained = ProjectPerspectiveManager.RetainedNonEmptyGroups;
                    var conv = new PerspectiveRetainedGroupVisibilityConverter();
                    // Every retained group must make the converter return Visible. An empty
                    // retained list fails the check, because Count > 0 is required.
                    bool badgeOk = retained.Count > 0 && retained.All((string g) =>
                        Equals(conv.Convert(g, typeof(Visibility), null, System.Globalization.CultureInfo.InvariantCulture), Visibility.Visible));
                    Check(badgeOk, $"引擎一「{ProjectPerspectiveManager.RetainedBadgeText}」標註：共 {retained.Count} 個非空保留群組正確觸發醒目膠囊標籤");

                    // 引擎一連動：品管蜂巢圖分母僅統計視角內群組，與未過濾對照驗證。
                    var rows = ParseSignoffRowsForSelfTest(WorkingText());
                    // Passing true applies the perspective filter and false keeps all rows. The
                    // check needs the filtered count to be strictly smaller and the unfiltered
                    // count to equal the parsed total.
                    var viewRows = FilterSignoffRowsByPerspective(rows, true);
                    var allRows = FilterSignoffRowsByPerspective(rows, false);
                    Check(rows.Count > 0 && viewRows.Count < allRows.Count && allRows.Count == rows.Count,
                        $"引擎一連動品管蜂巢圖分母：視角過濾後 {viewRows.Count} 格 ＜ 全部 {allRows.Count} 格（取消勾選時完整顯示全部）");

                    var allPerspectives = new[] {
                        ProjectPerspectiveKind.HillsideSwc, ProjectPerspectiveKind.UrbanOutflowSewer,
                        ProjectPerspectiveKind.GeotechDeepExcavation, ProjectPerspectiveKind.RiverBridgeSaboworks,
                        ProjectPerspectiveKind.MountainRoadCarbonCost, ProjectPerspectiveKind.FullExpert };
                    // The loop cycles through all six perspectives and ends on FullExpert, so the
                    // save below happens in the fully expanded view.
                    foreach (var p in allPerspectives) { SetProjectPerspective(p, save: false); await Task.Delay(25); }
                    var afterPath = Path.Combine(tempRoot, "extension_modules_after_6_perspectives.toml");
                    bool saved = SaveProject(afterPath);
                    var afterText = File.Exists(afterPath) ? File.ReadAllText(afterPath, Encoding.UTF8) : "";
                    // Line endings are normalised to LF on both sides before an ordinal compare.
                    // Any other difference in the saved text fails the round trip.
                    bool roundTripIdentical = string.Equals(originalToml.Replace("\r\n", "\n"), afterText.Replace("\r\n", "\n"), StringComparison.Ordinal);
                    Check(saved && roundTripIdentical, "驗收基準 1 通過：依序切換六大標案視角再切回全展開存檔，專案檔參數與原檔逐字 100% 一致（零遺失）");

                    // A recompute after the perspective cycle must reproduce the baseline digest
                    // exactly.
                    await RunAsync(null);
                    await Task.Delay(40);
                    var recheckDigest = string.Join("|", _checks.Select(c => $"{c.Code}:{c.Verdict}:{c.Value}"));
                    Check(string.Equals(baselineCheckDigest, recheckDigest, StringComparison.Ordinal), "驗收基準 1 計算驗證：視角切換前後之核心計算檢核結果 100% 一致");

                    // 引擎三：多維度別名全域搜尋 = 直接原地改寫，含複合「符號/文字 = 數值」語法與一鍵復原。
                    var entries = BuildCommandPaletteEntries();
                    // For each keyword, only the first parameter-category match is inspected. It
                    // needs a module path, a current-value display and a sign-off badge other than
                    // NotApplicable.
                    string[] dimensionKeywords = new[] { "phi", "c", "fc'", "fy", "n", "N", "大底厚度", "保護層", "出水高" };
                    bool aliasSearchOk = true;  var aliasMissing = new List<string>();
                    foreach (var kw in dimensionKeywords)
                    {
                        var matches = CommandPaletteDialog.FilterEntries(entries, kw).Where(e => e.Category == "參數").ToList();
                        if (matches.Count == 0 || string.IsNullOrEmpty(matches[0].ModulePath)
                            || string.IsNullOrEmpty(matches[0].CurrentValueDisplay) || matches[0].SignoffBadge == ParamSignoffBadgeKind.NotApplicable)
                        { aliasSearchOk = false; aliasMissing.Add(kw); }
                    }
                    Check(aliasSearchOk, aliasMissing.Count == 0
                        ? "引擎三多維度別名搜尋：phi, c, fc', fy, n, N, 大底厚度, 保護層, 出水高 均精準命中參數並顯示模組路徑、現值單位與簽證狀態"
                        : "引擎三別名搜尋未命中或缺中繼資料：" + string.Join(", ", aliasMissing));

                    var phiParam = _allParams.FirstOrDefault(p => p.Path == "geotech.counterforts.0.phi_deg");
                    Check(phiParam is not null && phiParam.HasNumber, $"定位測試參數 {"geotech.counterforts.0.phi_deg"}");
                    if (phiParam is not null && phiParam.HasNumber)
                    {
                        double origPhi = phiParam.Number!.Value;
                        // The edit must succeed and the live parameter must read 35.5 within 1e-6.
                        // The status text is shown in the log label either way.
                        bool updatedOk = CommandPaletteDialog.TryExecuteInlineEditHeadless(entries, "geotech.counterforts.0.phi_deg", "35.5", out var inlineStatus)
                            && phiParam.HasNumber && Math.Abs(phiParam.Number!.Value - 35.5) < 1e-6;
                        // Focusing the window lets the routed Undo command find a target. UndoEdit
                        // is the fallback when the command cannot execute.
                        Keyboard.Focus(this);
                        if (ApplicationCommands.Undo.CanExecute(null, this)) ApplicationCommands.Undo.Execute(null, this); else UndoEdit();
                        await Task.Delay(30);
                        var phiParamAfterUndo = _allParams.FirstOrDefault(p => p.Path == "geotech.counterforts.0.phi_deg");
                        bool revertedOk = phiParamAfterUndo is not null && phiParamAfterUndo.HasNumber && Math.Abs(phiParamAfterUndo.Number!.Value - origPhi) < 1e-6;
                        Check(updatedOk && revertedOk, $"引擎三搜尋列原地直改與 Ctrl+Z 復原：成功改為 35.5° 並一鍵復原回 {origPhi}°（{inlineStatus}）");

                        // 複合「路徑 = 數值」語法直改、復原後跳轉並閃爍提示該列。
                        var compFlag = _allParams.FirstOrDefault(p => p.Path == "geotech.counterforts.0.base_t_m");
                        if (compFlag is not null && compFlag.HasNumber)
                        {
                            double origSlab = compFlag.Number!.Value;
                            // This exercises the combined "path = value" input with a freshly
                            // built entry list and no status output.
                            bool slabChanged = CommandPaletteDialog.TryExecuteInlineEditHeadless(BuildCommandPaletteEntries(), "geotech.counterforts.0.base_t_m = 1.15", null, out _)
                                && compFlag.HasNumber && Math.Abs(compFlag.Number!.Value - 1.15) < 1e-6;
                            Keyboard.Focus(this);
                            if (ApplicationCommands.Undo.CanExecute(null, this)) ApplicationCommands.Undo.Execute(null, this); else UndoEdit();
                            await Task.Delay(30);
                            var restoredParam = _allParams.FirstOrDefault(p => p.Path == "geotech.counterforts.0.base_t_m");
                            bool slabUndoOk = restoredParam is not null && restoredParam.HasNumber && Math.Abs(restoredParam.Number!.Value - origSlab) < 1e-6;
                            // JumpToParam must raise the flash sequence by exactly one. It must
                            // also light exactly one item that is the same ParamItem instance,
                            // checked by reference.
                            int seqBefore = LastFlash.seq;
                            if (restoredParam is not null) JumpToParam(restoredParam);
                            var flash = LastFlash;
                            bool flashOnRow = restoredParam is not null && flash.seq == seqBefore + 1 && flash.active && flash.items.Count == 1 && ReferenceEquals(flash.items[0], restoredParam);
                            await Task.Delay(20);
                            // The jumped-to parameter must be present in the filtered `_params`
                            // collection, meaning it is visible in the list.
                            bool paramInList = restoredParam is not null && _params.Contains(restoredParam);
                            Check(slabChanged && slabUndoOk && flashOnRow && paramInList,
                                "引擎三複合直改語法與一鍵跳轉展開閃爍提示框驗證通過" + (flashOnRow && paramInList ? "" : $"（閃爍序號 {seqBefore}→{flash.seq}、對象 {flash.items.Count} 列{(flash.items.Count > 0 ? "：" + flash.items[0].Path : "")}、當下已亮 {flash.active}、列在清單 {paramInList}）"));
                        }
                    }

                    // 引擎九企業簡報防洩密遮罩（驗收基準 3）：以合成的高單價與私密批註建立測試專案，
                    // 開啟簡報模式後逐頁檢查可見文字不得出現明文，且物理量與檢核結果仍保留。
                    var maskedToml = originalToml
                        .Replace("unit_price = 3200.0", "unit_price = 38765.0")
                        .Replace("unit_price = 600.0", "unit_price = 19432.0")
                        .Replace("note = \"全部數值為示範用之合成資料\"", "note = \"大華建材私下訪價每方38765元勿外流\"");
                    // The replacements above change text only where those exact strings occur in
                    // the example. Here a sign-off note is added through the native call, and its
                    // text is adopted only when the result has ok true and a string text. Any
                    // exception keeps the replaced TOML as it is.
                    try
                    {
                        var signoffArgs = JsonSerializer.Serialize(new
                        {
                            op = "qc_add",
                            author = "內部校核技師",
                            role = "checker",
                            target = "swc.tanks.0",
                            text = "校核內部提醒：底版配筋待複核勿給業主看",
                        });
                        using var signoffDoc = JsonDocument.Parse(Native.SignoffJson(maskedToml, signoffArgs));
                        if (signoffDoc.RootElement.TryGetProperty("ok", out var okElement) && okElement.GetBoolean()
                            && signoffDoc.RootElement.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String)
                            maskedToml = textElement.GetString() ?? maskedToml;
                    }
                    catch { }
                    var shieldFile = Path.Combine(tempRoot, "presentation_shield_test.toml");
                    // The masked project is written and loaded as a separate temp file and
                    // computed fresh before the presentation checks.
                    File.WriteAllText(shieldFile, maskedToml, new UTF8Encoding(false));
                    SetPresentationMode(false);
                    LoadProject(shieldFile);
                    await RunAsync(null);
                    await Task.Delay(100);

                    // 引擎二：智慧畫布於簡報模式下放大重繪，字級與主線寬須確實增大。
                    ShowPage(ToolsPage);
                    EnsureToolsPage();
                    await Task.Delay(80);
                    // The first ToolSketchView in the visual tree is laid out and rendered at
                    // 520×320, so its recorded maxima reflect that size. If none exists, both
                    // baselines are 0 and the check at 281 fails.
                    var sketch = FindVisualDescendants<ToolSketchView>(this).FirstOrDefault();
                    if (sketch is not null)
                    {
                        sketch.Measure(new Size(520, 320));
                        sketch.Arrange(new Rect(0, 0, 520, 320));
                        ForceRenderElement(sketch, 520, 320);
                    }
                    double normalSketchFont = sketch?.LastRenderedMaxFontSize ?? 0;
                    double normalSketchStroke = sketch?.LastRenderedMaxStrokeWidth ?? 0;
                    // The scale is set before presentation mode is turned on.
                    PresentationScale = 1.4;
                    SetPresentationMode(true);
                    await Task.Delay(100);

                    Check(IsPresentationMode && SuppressNonUrgentUpdateDots && CanvasThemePalette.IsPresentationMode && !DarkTheme,
                        "引擎九簡報模式狀態：已切換高對比白底投影配色，並啟用 SuppressNonUrgentUpdateDots 暫停非緊急更新圓點");

                    ShowPage(ToolsPage);
                    await Task.Delay(80);
                    sketch = FindVisualDescendants<ToolSketchView>(this).FirstOrDefault();
                    if (sketch is not null)
                    {
                        sketch.InvalidateVisual();
                        ForceRenderElement(sketch, 520, 320);
                    }
                    double presentationSketchFont = sketch?.LastRenderedMaxFontSize ?? 0;
                    double presentationSketchStroke = sketch?.LastRenderedMaxStrokeWidth ?? 0;
                    // Both values must grow by more than 25%. For example, a 12 px baseline font
                    // needs more than 15 px.
                    Check(normalSketchFont > 0 && presentationSketchFont > normalSketchFont * 1.25 && presentationSketchStroke > normalSketchStroke * 1.25,
                        $"引擎九投影畫布放大：ToolSketchView 最大字級 {normalSketchFont:0.##} → {presentationSketchFont:0.##} px，主線寬 {normalSketchStroke:0.##} → {presentationSketchStroke:0.##} px");

                    // The inspector is shown and the filter set to swc.cost so the cost parameters
                    // are on screen for the leak scan.
                    if (InspectorToggle is not null) InspectorToggle.IsChecked = true;
                    if (ParamFilter is not null) ParamFilter.Text = "swc.cost";
                    await Task.Delay(80);

                    // Both plain and thousands-grouped forms of the prices are checked. Matching
                    // ignores case.
                    string[] forbiddenPlainTexts = { "38765", "38,765", "19432", "19,432", "大華建材私下訪價", "勿給業主看" };
                    var leakedLocations = new List<string>();
                    int maskBadgeHitCount = 0;
                    bool physicalQuantityPreserved = false;
                    foreach (var page in new[] { 0, 5, 7 })
                    {
                        ShowPage(page);
                        // Page 7 needs its parked report document restored before the scan, so the
                        // report text is actually in the visual tree.
                        if (page == 7) RestoreParkedReportDocument();
                        RefreshPresentationMaskNow();
                        await Task.Delay(120);
                        foreach (var (location, text) in CollectAllVisiblePlainTexts(this))
                        {
                            if (text.Contains(PresentationMaskToken, StringComparison.Ordinal)) maskBadgeHitCount++;
                            // Seeing 400 or 符合 anywhere counts as proof that physical quantities
                            // or check results still show.
                            if (text.Contains("400", StringComparison.Ordinal) || text.Contains("符合", StringComparison.Ordinal))
                                physicalQuantityPreserved = true;
                            foreach (var forbidden in forbiddenPlainTexts)
                            {
                                if (text.Contains(forbidden, StringComparison.OrdinalIgnoreCase))
                                    leakedLocations.Add($"Page[{page}] {location}: \"{TruncateForLog(text)}\"");
                            }
                        }
                    }
                    // The command palette's value display is checked for the raw price as well.
                    var priceEntry = BuildCommandPaletteEntries().FirstOrDefault(e => e.ModulePath == "swc.cost.items.0.unit_price");
                    if (priceEntry is not null && priceEntry.CurrentValueDisplay.Contains("38765", StringComparison.Ordinal))
                        leakedLocations.Add("CommandPalette: " + priceEntry.CurrentValueDisplay);
                    // The check passes only with zero leaks, at least one mask token hit and
                    // preserved quantities. On failure the label lists up to five leak locations.
                    Check(leakedLocations.Count == 0 && maskBadgeHitCount > 0 && physicalQuantityPreserved,
                        leakedLocations.Count != 0
                            ? "驗收基準 3 偵測到明文外洩：" + string.Join(" ; ", leakedLocations.Take(5))
                            : $"驗收基準 3 通過：遍歷全視窗與計算書可見文字節點共 0 處外洩單價或私密批註明文（命中遮罩 {maskBadgeHitCount} 處，且保留物理數量與檢核結果）");

                    // 引擎九雙螢幕安全彈回：越界座標須回到主螢幕工作區內。
                    var offscreen = new Rect(19800, -9200, 1080, 760);
                    // A rectangle far off every screen must be moved so that its centre lies
                    // inside the primary work area.
                    var snapped = EnsureWindowBoundsOnConnectedScreens(offscreen, new Size(1080, 760));
                    var workArea = SystemParameters.WorkArea;
                    var snappedCenter = new Point(snapped.Left + snapped.Width * 0.5, snapped.Top + snapped.Height * 0.5);
                    Check(workArea.Contains(snappedCenter),
                        $"引擎九雙螢幕安全彈回：越界副螢幕座標 ({offscreen.Left:0},{offscreen.Top:0}) 自動彈回主螢幕中央 ({snapped.Left:0},{snapped.Top:0})");

                    // The floating report window must be visible and use layout rounding. It is
                    // closed again before the check is logged.
                    var floatReportWin = OpenDedicatedFloatingPage(7);
                    await Task.Delay(60);
                    bool floatWinOk = floatReportWin is not null && floatReportWin.IsVisible && floatReportWin.UseLayoutRounding;
                    CloseDedicatedFloatingPage(7, true);
                    await Task.Delay(40);
                    Check(floatWinOk, "");

                    if (ParamFilter is not null) ParamFilter.Text = "";

                    // Leaving presentation mode must reset all three flags that were checked as
                    // set at 268.
                    SetPresentationMode(false);
                    await Task.Delay(60);
                    Check(!IsPresentationMode && !SuppressNonUrgentUpdateDots && !CanvasThemePalette.IsPresentationMode,
                        "退出簡報防洩密模式後，全域狀態與介面原貌已無損還原");
                }
            }
            catch (Exception ex)
            {
                // Checks already logged stay in the list, and the exception text is added as a
                // final FAIL line.
                allPassed = false;
                logs.Add("FAIL | 自測執行期間發生未預期例外：" + ex);
            }
            finally
            {
                // 無論驗收是否提前中斷，皆還原預設展開基準並收回浮動視窗。
                try { SetPresentationMode(false); SetProjectPerspective(ProjectPerspectiveKind.FullExpert, save: false); DockAllFloatingWindows(); } catch { }
            }

            return (allPassed, logs);
        }
    }
}
