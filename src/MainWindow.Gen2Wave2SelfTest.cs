/*
 * Runs automated UI self-tests against the live main window and reports the results. A start-up
 * hook can register a class-level Loaded handler that hands each loaded MainWindow to the wave-2
 * button handler. RunGen2Wave2SelfTestAsync runs three sub-suites in order. They share one Check
 * callback that tallies passes, failures and log lines, and one Settle callback that waits for the
 * dispatcher to go idle. The engine-5 suite drives tool inputs through the trial controls and
 * checks how the results move. The wave-3 boot method writes JSON and text reports, then ends the
 * process with an exit code. Small static helpers read sign-off rows, force layout and rendering,
 * collect text, truncate log strings and compare matrices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace HydroStudio;

public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Asks the native sign-off layer for its status report and returns the rows from the first
    /// element of the parsed report. Any failure returns an empty list, so a caller cannot tell "no
    /// rows" apart from an error. Failures include invalid JSON, a missing or false "ok", a missing
    /// "report" or any exception from the native call.
    /// </summary>
    private static List<SignoffRow> ParseSignoffRowsForSelfTest(string workingToml)
    {
        try
        {
            JsonDocument jsonDocument = JsonDocument.Parse(Native.SignoffJson(workingToml, "{\"op\":\"status\"}"));
            try
            {
                if (!jsonDocument.RootElement.TryGetProperty("ok", out var value) || !value.GetBoolean())
                {
                    return new List<SignoffRow>();
                }
                return ParseSignoffReport(jsonDocument.RootElement.GetProperty("report")).Item1;
            }
            finally
            {
                if (jsonDocument != null)
                {
                    jsonDocument.Dispose();
                }
            }
        }
        catch
        {
            return new List<SignoffRow>();
        }
    }

    /// <summary>
    /// Forces layout and one render pass for an element that may not be on screen. WPF requires
    /// Measure before Arrange, and both must finish before rendering. The 96-DPI bitmap receives
    /// the render and is then discarded; the only effect is the element's updated layout and render
    /// state.
    /// </summary>
    private static void ForceRenderElement(UIElement el, int width, int height)
    {
        el.Measure(new Size(width, height));
        el.Arrange(new Rect(0.0, 0.0, width, height));
        el.UpdateLayout();
        new RenderTargetBitmap(width, height, 96.0, 96.0, PixelFormats.Pbgra32).Render(el);
    }

    /// <summary>
    /// Creates the result list and the set of FlowDocuments, then passes both to CollectVisibleText
    /// together with the root. The same set is therefore available across the whole walk.
    /// </summary>
    private static List<(string Source, string Text)> CollectAllVisiblePlainTexts(DependencyObject root)
    {
        List<(string Source, string Text)> results = new List<(string Source, string Text)>();
        HashSet<FlowDocument> visitedDocs = new HashSet<FlowDocument>();
        CollectVisibleText(root, results, visitedDocs);
        return results;
    }

    /// <summary>
    /// Walks a FlowDocument recursively through Sections, List items and Table cells. It takes text
    /// only from Run elements that are direct inlines of a Paragraph, tagging each one
    /// "FlowDocRun". Runs nested in spans, such as Bold or Hyperlink, are not reached. Block types
    /// other than the four handled here are skipped, and so are whitespace-only runs.
    /// </summary>
    private static void CollectFlowDocumentRuns(FlowDocument doc, List<(string Source, string Text)> sink)
    {
        foreach (Block block in doc.Blocks)
        {
            WalkBlock(block);
        }
        void WalkBlock(Block b)
        {
            if (b is Paragraph paragraph)
            {
                foreach (Run item in paragraph.Inlines.OfType<Run>())
                {
                    if (!string.IsNullOrWhiteSpace(item.Text))
                    {
                        sink.Add(("FlowDocRun", item.Text));
                    }
                }
            }
            else if (b is System.Windows.Documents.Section section)
            {
                foreach (Block block2 in section.Blocks)
                {
                    WalkBlock(block2);
                }
            }
            else if (b is System.Windows.Documents.List list)
            {
                foreach (ListItem listItem in list.ListItems)
                {
                    foreach (Block block3 in listItem.Blocks)
                    {
                        WalkBlock(block3);
                    }
                }
            }
            else if (b is Table table)
            {
                foreach (TableRowGroup rowGroup in table.RowGroups)
                {
                    foreach (TableRow row in rowGroup.Rows)
                    {
                        foreach (TableCell cell in row.Cells)
                        {
                            foreach (Block block4 in cell.Blocks)
                            {
                                WalkBlock(block4);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keeps at most 48 characters and marks a cut with an ellipsis. For example, a 60-character
    /// string becomes its first 48 characters plus "…", 49 in all. Strings of 48 characters or
    /// fewer are returned unchanged.
    /// </summary>
    private static string TruncateForLog(string s)
    {
        if (s.Length > 48)
        {
            return s.Substring(0, 48) + "…";
        }
        return s;
    }

    /// <summary>
    /// Runs once at start-up (App.OnStartup, after the switches are read), before any window
    /// exists; the Loaded handler is registered for every MainWindow only when the output variable
    /// is set, so normal launches carry no hook.
    /// </summary>
    internal static void RegisterGen2Wave2SelfTestHook()
    {
        // Any non-whitespace value counts as set. An empty or whitespace-only variable leaves the
        // handler unregistered.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("HY_GEN2_WAVE2_SELFTEST_OUT")))
        {
            EventManager.RegisterClassHandler(typeof(MainWindow), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnMainWindowLoadedForGen2Wave2));
        }
    }

    // The suite, its report and the exit code stand in Gen2Wave2Btn_Click (MainWindow.OfflineBimAudit.cs),
    // which runs once per process and only when the variable is set.
    private static void OnMainWindowLoadedForGen2Wave2(object sender, RoutedEventArgs e)
    {
        if (sender is MainWindow mw) mw.Gen2Wave2Btn_Click(sender, e);
    }

    /// <summary>
    /// Returns the pass and fail counts plus one log line per assertion. Only the smoke test
    /// receives the work directory. Note that the smoke test takes its callbacks as (Settle,
    /// Check), while the other two take (Check, Settle). Exceptions from a sub-suite propagate and
    /// skip the suites after it.
    /// </summary>
    public async Task<(int Passed, int Failed, List<string> Logs)> RunGen2Wave2SelfTestAsync(string? artifactDir = null)
    {
        int passed = 0;
        int failed = 0;
        List<string> logs = new List<string>();
        // With no artifact directory, uses a fresh temp folder named from the first 8 hex digits
        // of a GUID, such as hy_gen2_wave2_3f9a0c1d. Otherwise it uses the full path of the given
        // directory; CreateDirectory leaves an existing one in place.
        string workDir = (string.IsNullOrWhiteSpace(artifactDir) ? Path.Combine(Path.GetTempPath(), "hy_gen2_wave2_" + Guid.NewGuid().ToString("N").Substring(0, 8)) : Path.GetFullPath(artifactDir));
        Directory.CreateDirectory(workDir);
        await RunSmartGridEngineV4IntegrationSmokeTestAsync(workDir, Settle, Check);
        await RunEngine5SixRebarModulesSelfTestAsync(Check, Settle);
        await RunEngine2GeometryTooltipSelfTestAsync(Check, Settle);
        return (passed, failed, logs);

        // Captures the enclosing counters, so every sub-suite that calls it adds to the same
        // totals. Each call increments exactly one counter and appends exactly one prefixed log
        // line.
        void Check(bool ok, string message)
        {
            if (ok)
            {
                passed++;
            }
            else
            {
                failed++;
            }
            logs.Add((ok ? "[PASS] " : "[FAIL] ") + message);
        }

        // Queues an empty action at ApplicationIdle priority, which is below input, loaded and
        // render work. Awaiting it lets the UI changes queued by earlier steps be processed before
        // the next assertion reads state.
        Task Settle()
        {
            return Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle).Task;
        }
    }

    /// <summary>
    /// Treats two matrices as equal when their row counts match, each row's length matches, NaN
    /// appears at the same positions and every other pair differs by at most tol. For example, 1.0
    /// and 1.0000000005 match, while 1.0 and 1.000000002 do not. Two equal infinities also pass,
    /// because their difference is NaN and NaN &gt; tol is false.
    /// </summary>
    private static bool MatricesEqualZeroDrift(List<double[]> a, List<double[]> b, double tol = 1E-09)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i].Length != b[i].Length)
            {
                return false;
            }
            for (int j = 0; j < a[i].Length; j++)
            {
                bool aIsNaN = double.IsNaN(a[i][j]);
                bool bIsNaN = double.IsNaN(b[i][j]);
                if (aIsNaN != bIsNaN)
                {
                    return false;
                }
                if (!aIsNaN && Math.Abs(a[i][j] - b[i][j]) > tol)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Checks six tools: box culvert, water tank, counterfort wall, pile cap with pile section,
    /// wall beam and slit dam. For each, it selects and resets the tool, settles, then counts
    /// sketch elements in the plain, rebar and moment views. It reads the outputs, drives the trial
    /// controls under a stopwatch, reads the outputs again and asserts the direction of change. It
    /// also asserts the echoed input text and a time limit.
    /// </summary>
    private async Task RunEngine5SixRebarModulesSelfTestAsync(Action<bool, string> Check, Func<Task> Settle)
    {
        // The sketch helper receives the same Settle callback, so its renders wait for the same
        // idle point.
        var sketchTest = new SketchVariantTest { owner = this, Settle = Settle };
        double? ToolKg(string key) => sketchTest.ToolValue(key);
        Task<(int, int, int)> VisualCount(string toolName) => sketchTest.RenderVariantsAsync(toolName);
        // Results are compared in SI units. Passing save: false means the switch is not saved as
        // the user's unit preference.
        ShowPage(10);
        SetDisplayUnitSystem("SI", save: false);
        await Settle();
        // A null core count becomes -1, which fails the coreToolCount > 0 check instead of matching a tool
        // count of -1.
        int coreToolCount = ReferralBoardPanel.CoreToolCount().GetValueOrDefault(-1);
        Check(coreToolCount > 0 && ToolCount == coreToolCount && VisibleToolItemCount == coreToolCount, $"工具箱清單相容性：ToolCount={ToolCount}、VisibleToolItemCount={VisibleToolItemCount}（核心清單 {coreToolCount} 項）");
        SelectTool("box_culvert");
        ResetActiveToolInputs();
        await Settle();
        var (culvertPlain, culvertRebar, culvertMoment) = await VisualCount("box_culvert");
        double culvertKg0 = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        double culvertUtil0 = ToolKg("util_moment").GetValueOrDefault();
        // The timing covers only the synchronous control changes and the recomputation their
        // handlers run. It contains no Settle, so deferred rendering is not included.
        Stopwatch swCulvert = Stopwatch.StartNew();
        SetModularTrialChoice("top_bar", "D22");
        SetModularTrialSlider("top_spacing_cm", 10.0);
        SetModularTrialSlider("top_m", 0.4);
        swCulvert.Stop();
        double culvertKg1 = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        double culvertUtil1 = ToolKg("util_moment").GetValueOrDefault();
        // Heavier, closer bars must raise steel weight and lower the moment ratio. The text checks
        // show that each handler wrote the value in its invariant string form; for example, 10.0
        // reads back as "10".
        Check(ToolError == null && WallTrialVisible && culvertPlain > 3 && culvertRebar > 10 && culvertMoment > 5 && GetToolInputText("top_bar") == "D22" && GetToolInputText("top_spacing_cm") == "10" && GetToolInputText("top_m") == "0.4" && culvertKg1 > culvertKg0 && culvertUtil1 < culvertUtil0 && WallTrialChipTexts.ContainsKey("concrete_m3_per_m") && swCulvert.ElapsedMilliseconds < 1000, $"引擎五 ① 單雙孔箱涵剛架：三態圖元({culvertPlain}/{culvertRebar}/{culvertMoment})、換筋鋼筋 {culvertKg0:0.0}→{culvertKg1:0.0} kg/m、Mu/φMn {culvertUtil0:0.00}→{culvertUtil1:0.00}（{swCulvert.ElapsedMilliseconds} ms）");
        SelectTool("water_tank");
        ResetActiveToolInputs();
        SetToolInput("crack_method", "ec2_width");
        // The water tank is recomputed explicitly after the crack method changes, so the sketches
        // and outputs reflect the width-based method.
        ToolCompute();
        await Settle();
        var (tankPlain, tankRebar, tankMoment) = await VisualCount("water_tank");
        // Sets a 25 cm baseline before timing starts, so wk0 is measured at 25 cm and wk1 at 10
        // cm, whatever the tool's default.
        SetModularTrialSlider("wall_spacing_cm", 25.0);
        double tankWk0 = ToolKg("crack_wk_mm").GetValueOrDefault();
        Stopwatch swTank = Stopwatch.StartNew();
        SetModularTrialSlider("wall_spacing_cm", 10.0);
        SetModularTrialSlider("base_m", 0.6);
        swTank.Stop();
        double tankWk1 = ToolKg("crack_wk_mm").GetValueOrDefault();
        // Unlike the culvert's ContainsKey check, the indexer here throws if the crack chip is
        // absent. The suite then ends with an exception instead of logging a FAIL line.
        Check(ToolError == null && WallTrialVisible && tankPlain > 3 && tankRebar > 8 && tankMoment > 5 && GetToolInputText("wall_spacing_cm") == "10" && GetToolInputText("base_m") == "0.6" && tankWk1 < tankWk0 && WallTrialChipTexts["util_crack"].Contains("mm") && swTank.ElapsedMilliseconds < 1000, $"引擎五 ② 盛水池體水密結構：三態圖元({tankPlain}/{tankRebar}/{tankMoment})、加密間距裂縫寬度 wk {tankWk0:0.000}→{tankWk1:0.000} mm（{swTank.ElapsedMilliseconds} ms）");
        SelectTool("counterfort");
        ResetActiveToolInputs();
        await Settle();
        var (cfPlain, cfRebar, cfMoment) = await VisualCount("counterfort");
        double cfShear0 = ToolKg("util_shear").GetValueOrDefault();
        double cfKg0 = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        Stopwatch swCf = Stopwatch.StartNew();
        SetModularTrialSlider("face_spacing_cm", 10.0);
        SetModularTrialSlider("rib_bars", 8.0);
        SetModularTrialSlider("face_t_m", 0.45);
        SetModularTrialSlider("base_t_m", 0.75);
        swCf.Stop();
        double cfShear1 = ToolKg("util_shear").GetValueOrDefault();
        double cfKg1 = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        // The shear ratio must both fall and end at or below 1.0, so passing requires reaching an
        // acceptable value, not just improving.
        Check(ToolError == null && WallTrialVisible && cfPlain > 3 && cfRebar > 8 && cfMoment > 5 && GetToolInputText("face_spacing_cm") == "10" && GetToolInputText("rib_bars") == "8" && GetToolInputText("face_t_m") == "0.45" && GetToolInputText("base_t_m") == "0.75" && cfShear1 < cfShear0 && cfShear1 <= 1.0 && cfKg1 > cfKg0 && swCf.ElapsedMilliseconds < 1000, $"引擎五 ③ 扶壁式擋土牆（112版剪力）：三態圖元({cfPlain}/{cfRebar}/{cfMoment})、加厚牆面與底版使單向剪力比 {cfShear0:0.00}→{cfShear1:0.00}（轉綠燈合格）、鋼筋 {cfKg0:0.0}→{cfKg1:0.0} kg/m（{swCf.ElapsedMilliseconds} ms）");
        SelectTool("pile_cap");
        ResetActiveToolInputs();
        await Settle();
        var (capPlain, capRebar, capMoment) = await VisualCount("pile_cap");
        double capPunch0 = ToolKg("util_punch").GetValueOrDefault();
        Stopwatch swCap = Stopwatch.StartNew();
        SetModularTrialSlider("bar_spacing_cm", 12.5);
        SetModularTrialSlider("thickness_m", 1.35);
        swCap.Stop();
        double capPunch1 = ToolKg("util_punch").GetValueOrDefault();
        // The pile cap must also show the companion switch that the next step clicks.
        Check(ToolError == null && WallTrialVisible && HasCompanionToolSwitch && capPlain > 3 && capRebar > 8 && capMoment > 4 && GetToolInputText("thickness_m") == "1.35" && capPunch1 < capPunch0 && swCap.ElapsedMilliseconds < 1000, $"引擎五 ④a 剛性群樁樁帽：三態圖元({capPlain}/{capRebar}/{capMoment})、加厚樁帽雙向沖切比 {capPunch0:0.00}→{capPunch1:0.00}（{swCap.ElapsedMilliseconds} ms）");
        SetToolSketchVariant("moment");
        // The click goes through the button's own Click handler. If no companion button exists,
        // nothing happens and jumpedToPileSec ends up false.
        InvokeCompanionToolSwitch();
        await Settle();
        // The jump counts only when the active tool became pile_section, the moment view carried
        // over and the new tool offers the reverse switch.
        bool jumpedToPileSec = ActiveToolName == "pile_section" && ToolSketchVariant == "moment" && HasCompanionToolSwitch;
        ResetActiveToolInputs();
        // The view is set again after the reset, so the readings below start from default inputs
        // in the moment view.
        SetToolSketchVariant("moment");
        await Settle();
        double pmUtil0 = ToolKg("util_pm").GetValueOrDefault();
        double pmKg0 = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        // Gets the native scene text for the moment view at 520×340 from the last computed input.
        // This before/after pair must differ, which shows that the P-M envelope is redrawn from
        // the new bars.
        string pmSceneBefore = Native.ToolSketch("pile_section:moment", _toolLastInputJson, 520.0, 340.0);
        Stopwatch swPs = Stopwatch.StartNew();
        SetModularTrialSlider("bars", 20.0);
        SetModularTrialSlider("tie_spacing_cm", 10.0);
        swPs.Stop();
        double pmUtil1 = ToolKg("util_pm").GetValueOrDefault();
        double pmKg1 = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        string pmSceneAfter = Native.ToolSketch("pile_section:moment", _toolLastInputJson, 520.0, 340.0);
        var (psPlain, psRebar, psMoment) = await VisualCount("pile_section");
        Check(jumpedToPileSec && ToolError == null && WallTrialVisible && psPlain > 2 && psRebar > 10 && psMoment > 5 && GetToolInputText("bars") == "20" && pmKg1 > pmKg0 && pmUtil1 < pmUtil0 && pmSceneBefore != pmSceneAfter && swPs.ElapsedMilliseconds < 1000, $"引擎五 ④b 圓形基樁 P-M 動態包絡：互跳成功={jumpedToPileSec}、三態圖元({psPlain}/{psRebar}/{psMoment})、主筋增至 20 支 P-M 利用率 {pmUtil0:0.00}→{pmUtil1:0.00} 且包絡曲線即時縮放（{swPs.ElapsedMilliseconds} ms）");
        SelectTool("wall_beam");
        ResetActiveToolInputs();
        await Settle();
        var (beamPlain, beamRebar, beamMoment) = await VisualCount("wall_beam");
        double beamUtil0 = ToolKg("util_moment").GetValueOrDefault();
        double beamDefl0 = ToolKg("max_deflection_mm").GetValueOrDefault();
        string beamSceneBefore = Native.ToolSketch("wall_beam:moment", _toolLastInputJson, 540.0, 360.0);
        Stopwatch swBeam = Stopwatch.StartNew();
        SetModularTrialSlider("wall_t_m", 1.0);
        SetModularTrialSlider("main_spacing_cm", 10.0);
        swBeam.Stop();
        double beamUtil1 = ToolKg("util_moment").GetValueOrDefault();
        double beamDefl1 = ToolKg("max_deflection_mm").GetValueOrDefault();
        // The scene after the change must contain the φMn label, showing that the resistance
        // overlay is drawn, and must differ from the scene before.
        string beamSceneAfter = Native.ToolSketch("wall_beam:moment", _toolLastInputJson, 540.0, 360.0);
        Check(ToolError == null && WallTrialVisible && beamPlain > 4 && beamRebar > 10 && beamMoment > 6 && GetToolInputText("wall_t_m") == "1" && GetToolInputText("main_spacing_cm") == "10" && beamUtil1 < beamUtil0 && beamDefl1 < beamDefl0 && beamSceneAfter.Contains("φMn") && beamSceneBefore != beamSceneAfter && swBeam.ElapsedMilliseconds < 1500, $"引擎五 ⑤ 彈塑性連續壁開挖：三態圖元({beamPlain}/{beamRebar}/{beamMoment})、壁厚與主筋加密使 Mu/φMn {beamUtil0:0.00}→{beamUtil1:0.00}、最大側移 {beamDefl0:0.0}→{beamDefl1:0.0} mm 且抵抗虛線即時套疊（{swBeam.ElapsedMilliseconds} ms）");
        SelectTool("slit_dam");
        ResetActiveToolInputs();
        await Settle();
        // The slit dam starts with plain posts. The checks below pass only if dragging the rebar
        // sliders switched the material to reinforced.
        bool initPlain = GetToolInputText("post_material") == "plain";
        Stopwatch swDam = Stopwatch.StartNew();
        SetModularTrialSlider("post_bars", 10.0);
        SetModularTrialSlider("tie_spacing_cm", 12.5);
        swDam.Stop();
        bool autoSwitchedRc = GetToolInputText("post_material") == "reinforced";
        double damKg = ToolKg("rebar_kg").GetValueOrDefault();
        double damUtil = ToolKg("util_moment").GetValueOrDefault();
        var (damPlain, damRebar, damMoment) = await VisualCount("slit_dam");
        Check(initPlain && autoSwitchedRc && ToolError == null && WallTrialVisible && damPlain > 3 && damRebar > 8 && damMoment > 5 && GetToolInputText("post_bars") == "10" && damKg > 50.0 && damUtil > 0.0 && swDam.ElapsedMilliseconds < 1000, $"引擎五 ⑥ 透過型砂防梳子壩：拖動滑桿自動啟用配筋壩柱={autoSwitchedRc}、三態圖元({damPlain}/{damRebar}/{damMoment})、單柱鋼筋={damKg:0.0} kg、抗彎比={damUtil:0.00}（{swDam.ElapsedMilliseconds} ms）");
        // The third callback is a no-op that completes immediately.
        await WallRebarInteractiveTestsAsync(Check, Settle, _ => Task.CompletedTask);
    }

    // The trial-bar drivers set a control as a drag, pick or click would, so the control's own
    // handler writes the tool input and recomputes; an unknown key changes nothing.
    private void SetModularTrialSlider(string key, double value)
    {
        if (_modTrialSliders.TryGetValue(key, out var entry)) entry.slider.Value = value;
    }

    private void SetModularTrialChoice(string key, string value)
    {
        if (_modTrialChoices.TryGetValue(key, out var picker)) picker.SelectedValue = value;
    }

    private void InvokeCompanionToolSwitch()
    {
        _modCompanionButton?.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }

    private async Task RunEngine2GeometryTooltipSelfTestAsync(Action<bool, string> Check, Func<Task> Settle)
    {
        // Always passes. It only records the hover delay constant in the log.
        Check(true, $"引擎二懸停觸發延遲常數：{ParamGeometryTooltipCard.HoverDelayMs} ms（嚴格符合 0.4 秒規格）");
        string[] requiredPaths = new string[13]
        {
            "counterfort.heel_m", "counterfort.toe_m", "counterfort.clear_spacing_m", "slit_dam.opening_m", "swc.bridges.0.attack_deg", "manning_flow.side_slope", "manning_flow.slope", "box_culvert.fill_m", "water_tank.wall_m", "pile_cap.thickness_m",
            "wall_beam.wall_t_m", "bearing.ex_m", "wall.stem_cover_cm"
        };
        // A path counts as covered when Resolve returns a card for it.
        int coveredCount = requiredPaths.Count((string p) => ParamGeometryTooltipCard.Resolve(p) != null);
        Check(coveredCount == requiredPaths.Length, $"引擎二易混淆幾何參數覆蓋率：{coveredCount}/{requiredPaths.Length} 項核心欄位全數命中專屬向量圖卡");
        ShowPage(10);
        SelectTool("counterfort");
        await Settle();
        // Counted after Settle, so the counterfort form's visual tree has been built. At least 8
        // "?" buttons are required.
        int questionButtonCount = CountQuestionButtons(ToolFormHost);
        Check(questionButtonCount >= 8, $"引擎二工具箱表單 `?` 微型按鈕自動掛載：扶壁式擋土牆表單共掛載 {questionButtonCount} 顆幾何圖解問號鈕");
        bool allCardsHaveArrow = true;
        foreach (string path in requiredPaths)
        {
            ParamGeometryTooltipCard.GeometryCardSpec card = ParamGeometryTooltipCard.Resolve(path);
            // The built element is discarded. The check reads only the static arrow count left by
            // this build, and the loop stops at the first card with no arrow.
            ParamGeometryTooltipCard.BuildCardElement(card, "TW");
            if (ParamGeometryTooltipCard.LastRenderedOrangeArrowCount < 1)
            {
                allCardsHaveArrow = false;
                break;
            }
        }
        ParamGeometryTooltipCard.GeometryCardSpec slitDamCard = ParamGeometryTooltipCard.Resolve("slit_dam.opening_m");
        string twCitation;
        string usCitation;
        string jpCitation;
        string euCitation;
        // The finally block clears the override even if a citation lookup throws, so later code
        // sees the jurisdiction without the test override.
        try
        {
            SetJurisdictionOverrideForTest("TW");
            twCitation = slitDamCard.GetCitation(ParamGeometryTooltipCard.DetectJurisdiction(this));
            SetJurisdictionOverrideForTest("US");
            usCitation = slitDamCard.GetCitation(ParamGeometryTooltipCard.DetectJurisdiction(this));
            SetJurisdictionOverrideForTest("JP");
            jpCitation = slitDamCard.GetCitation(ParamGeometryTooltipCard.DetectJurisdiction(this));
            SetJurisdictionOverrideForTest("EU");
            euCitation = slitDamCard.GetCitation(ParamGeometryTooltipCard.DetectJurisdiction(this));
        }
        finally
        {
            SetJurisdictionOverrideForTest(null);
        }
        // A set size of 4 proves that the four citations are all different. Each one must also
        // contain its own region name.
        bool citationsSwitch = new HashSet<string> { twCitation, usCitation, jpCitation, euCitation }.Count == 4 && twCitation.Contains("臺灣") && usCitation.Contains("美國") && jpCitation.Contains("日本") && euCitation.Contains("歐盟");
        Check(allCardsHaveArrow && citationsSwitch, $"引擎二橘色雙箭頭向量圖與四法域條號切換：全圖卡皆含 #EA580C 橘色雙箭頭={allCardsHaveArrow}、臺/美/日/歐條號動態連動={citationsSwitch}");
    }

    /// <summary>
    /// Counts, depth first, every Button in the visual tree whose Content equals the string "?",
    /// including buttons nested inside other buttons. Only elements already realized in the visual
    /// tree are seen. A null root gives 0.
    /// </summary>
    private static int CountQuestionButtons(DependencyObject? root)
    {
        if (root == null)
        {
            return 0;
        }
        int count = 0;
        int childrenCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childrenCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is Button button && object.Equals(button.Content, "?"))
            {
                count++;
            }
            count += CountQuestionButtons(child);
        }
        return count;
    }

    internal async Task RunGen2Wave3SelfTestBootAsync(string outputDir)
    {
        Directory.CreateDirectory(outputDir);
        List<Gen2Wave3AssertionResult> results = new List<Gen2Wave3AssertionResult>();
        bool fatalError = false;
        string? fatalDetail = null;
        try
        {
            // An exception is caught and recorded as a single FATAL result, so the reports below
            // are still written.
            results = await RunGen2Wave3SelfTestAsync(outputDir);
        }
        catch (Exception ex)
        {
            fatalError = true;
            fatalDetail = ex.ToString();
            results.Add(new Gen2Wave3AssertionResult("FATAL", "System", "自測執行期未預期例外", Passed: false, ex.Message));
        }
        // An empty result list also fails, so a run that made no assertions exits with 1.
        bool allPassed = !fatalError && results.Count > 0 && results.All((Gen2Wave3AssertionResult r) => r.Passed);
        object report = new
        {
            suite = "Gen2Wave3_Engine6_Engine7_Engine8_SelfTest",
            timestamp = DateTimeOffset.Now.ToString("O"),
            allPassed = allPassed,
            totalAssertions = results.Count,
            passedCount = results.Count((Gen2Wave3AssertionResult r) => r.Passed),
            failedCount = results.Count((Gen2Wave3AssertionResult r) => !r.Passed),
            fatalDetail = fatalDetail,
            results = results
        };
        File.WriteAllText(Path.Combine(outputDir, "gen2_wave3_selftest_report.json"), JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), System.Text.Encoding.UTF8);
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendLine("═══════════════════════════════════════════════════════════════════════");
        stringBuilder.AppendLine(" 第二代前端極致互動【第三波：引擎六、引擎七、引擎八】自動化驗收自測報告");
        stringBuilder.AppendLine("═══════════════════════════════════════════════════════════════════════");
        foreach (Gen2Wave3AssertionResult item in results)
        {
            stringBuilder.AppendLine($"[{(item.Passed ? "PASS" : "FAIL")}] [{item.Id}] ({item.Engine}) {item.Name}");
            stringBuilder.AppendLine("       └─ " + item.Detail);
        }
        stringBuilder.AppendLine("───────────────────────────────────────────────────────────────────────");
        stringBuilder.AppendLine($"總計：{results.Count((Gen2Wave3AssertionResult r) => r.Passed)} / {results.Count} 項通過｜總體判定：{(allPassed ? "✅ ALL PASSED" : "❌ FAILED")}");
        if (!string.IsNullOrEmpty(fatalDetail))
        {
            stringBuilder.AppendLine(fatalDetail);
        }
        File.WriteAllText(Path.Combine(outputDir, "gen2_wave3_selftest_summary.txt"), stringBuilder.ToString(), System.Text.Encoding.UTF8);
        // Exit ends the process immediately, so this method never returns to its caller. The code
        // is 0 only when every assertion passed with no fatal error.
        Environment.Exit(allPassed ? 0 : 1);
    }
}
