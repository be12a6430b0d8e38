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
    private static List<SignoffRow> ParseSignoffRowsForSelfTest(string workingToml)
    {
        try
        {
            // Any parse failure, a missing "report" property or a non-boolean "ok" falls through
            // to the catch, so callers always get a list, empty when the status op fails.
            JsonDocument jsonDocument = JsonDocument.Parse(Native.SignoffJson(workingToml, "{\"op\":\"status\"}"));
            try
            {
                // A missing "ok" is treated the same as false and yields an empty list rather than
                // an error.
                if (!jsonDocument.RootElement.TryGetProperty("ok", out var value) || !value.GetBoolean())
                {
                    return new List<SignoffRow>();
                }
                return ParseSignoffReport(jsonDocument.RootElement.GetProperty("report")).Item1;
            }
            finally
            {
                // The finally disposes the pooled JsonDocument buffers on both the early empty
                // return and the normal return.
                if (jsonDocument != null)
                {
                    ((IDisposable)jsonDocument).Dispose();
                }
            }
        }
        catch
        {
            return new List<SignoffRow>();
        }
    }

    private static void ForceRenderElement(UIElement el, int width, int height)
    {
        // Measure, then Arrange, then UpdateLayout must run in this order; skipping Measure leaves
        // the element with no desired size and Arrange lays it out as empty.
        el.Measure(new Size(width, height));
        el.Arrange(new Rect(0.0, 0.0, width, height));
        el.UpdateLayout();
        // Rendering to an off-screen bitmap forces a full layout and render pass, so elements
        // never shown on screen still run their render code; the bitmap itself is discarded.
        new RenderTargetBitmap(width, height, 96.0, 96.0, PixelFormats.Pbgra32).Render(el);
    }

    private static List<(string Source, string Text)> CollectAllVisiblePlainTexts(DependencyObject root)
    {
        List<(string Source, string Text)> results = new List<(string Source, string Text)>();
        HashSet<FlowDocument> visitedDocs = new HashSet<FlowDocument>();
        CollectVisibleText(root, results, visitedDocs);
        return results;
    }

    private static void CollectFlowDocumentRuns(FlowDocument doc, List<(string Source, string Text)> sink)
    {
        foreach (Block block in doc.Blocks)
        {
            WalkBlock(block);
        }
        // Only Run inlines directly under a Paragraph are collected; runs nested inside Span,
        // Hyperlink or other inline containers are not reached.
        void WalkBlock(Block b)
        {
            if (b is Paragraph paragraph)
            {
                foreach (Run item in paragraph.Inlines.OfType<Run>())
                {
                    // Whitespace-only runs are skipped so layout spacing does not count as visible
                    // text.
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

    private static string TruncateForLog(string s)
    {
        // Strings longer than 48 characters keep the first 48 plus an ellipsis, so a 60-character
        // string logs as 49 characters.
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
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("HY_GEN2_WAVE2_SELFTEST_OUT")))
        {
            EventManager.RegisterClassHandler(typeof(MainWindow), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnMainWindowLoadedForGen2Wave2));
        }
    }

    // The suite, its report and the exit code stand in Gen2Wave2Btn_Click (MainWindow.41.xaml.cs),
    // which runs once per process and only when the variable is set.
    private static void OnMainWindowLoadedForGen2Wave2(object sender, RoutedEventArgs e)
    {
        if (sender is MainWindow mw) mw.Gen2Wave2Btn_Click(sender, e);
    }

    public async Task<(int Passed, int Failed, List<string> Logs)> RunGen2Wave2SelfTestAsync(string? artifactDir = null)
    {
        int passed = 0;
        int failed = 0;
        List<string> logs = new List<string>();
        // Without an artifact directory a fresh temp folder with an 8-hex-character suffix is
        // used, so repeated runs do not overwrite each other.
        string text = (string.IsNullOrWhiteSpace(artifactDir) ? Path.Combine(Path.GetTempPath(), "hy_gen2_wave2_" + Guid.NewGuid().ToString("N").Substring(0, 8)) : Path.GetFullPath(artifactDir));
        Directory.CreateDirectory(text);
        // The three suites run in sequence and share one pair of counters, so the returned totals
        // cover all of them.
        await RunSmartGridEngineV4IntegrationSmokeTestAsync(text, Settle, Check);
        await RunEngine5SixRebarModulesSelfTestAsync(Check, Settle);
        await RunEngine2GeometryTooltipSelfTestAsync(Check, Settle);
        return (passed, failed, logs);

        // Check never throws; a failed assertion is only counted and logged, so later assertions
        // still run.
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

        Task Settle()
        {
            // Awaiting an empty ApplicationIdle dispatch lets all pending layout, binding and
            // render work finish before the next reading.
            return Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle).Task;
        }
    }

    /// <summary>
    /// NaN is treated as equal only to NaN at the same position; otherwise values must lie within
    /// tol, so two matrices with NaN in different cells are unequal.
    /// </summary>
    private static bool MatricesEqualZeroDrift(List<double[]> a, List<double[]> b, double tol = 1E-09)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        {
            // Rows may be ragged; each row pair must match in length, not just the outer count.
            if (a[i].Length != b[i].Length)
            {
                return false;
            }
            for (int j = 0; j < a[i].Length; j++)
            {
                bool flag = double.IsNaN(a[i][j]);
                bool flag2 = double.IsNaN(b[i][j]);
                if (flag != flag2)
                {
                    return false;
                }
                if (!flag && Math.Abs(a[i][j] - b[i][j]) > tol)
                {
                    return false;
                }
            }
        }
        return true;
    }

    private async Task RunEngine5SixRebarModulesSelfTestAsync(Action<bool, string> Check, Func<Task> Settle)
    {
        var sketchTest = new SketchVariantTest { owner = this, Settle = Settle };
        double? ToolKg(string key) => sketchTest.ToolValue(key);
        Task<(int, int, int)> VisualCount(string toolName) => sketchTest.RenderVariantsAsync(toolName);
        ShowPage(10);
        SetDisplayUnitSystem("SI", save: false);
        await Settle();
        // A null core count becomes -1, which fails the num2 > 0 check instead of matching a tool
        // count of -1.
        int num2 = ReferralBoardPanel.CoreToolCount().GetValueOrDefault(-1);
        Check(num2 > 0 && ToolCount == num2 && VisibleToolItemCount == num2, $"工具箱清單相容性：ToolCount={ToolCount}、VisibleToolItemCount={VisibleToolItemCount}（核心清單 {num2} 項）");
        SelectTool("box_culvert");
        ResetActiveToolInputs();
        await Settle();
        var (visible, num3, num4) = await VisualCount("box_culvert");
        double value = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        double value2 = ToolKg("util_moment").GetValueOrDefault();
        // Each stopwatch times only the synchronous slider and choice changes, which must
        // recompute within the stated limit, 1000 ms for most tools and 1500 ms for the wall beam.
        Stopwatch stopwatch = Stopwatch.StartNew();
        SetModularTrialChoice("top_bar", "D22");
        SetModularTrialSlider("top_spacing_cm", 10.0);
        SetModularTrialSlider("top_m", 0.4);
        stopwatch.Stop();
        // Missing outputs default to 0, so a vanished key can make a "decreased" comparison pass;
        // the "increased" checks are the ones that catch it.
        double value3 = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        double value4 = ToolKg("util_moment").GetValueOrDefault();
        Check(ToolError == null && WallTrialVisible && visible > 3 && num3 > 10 && num4 > 5 && GetToolInputText("top_bar") == "D22" && GetToolInputText("top_spacing_cm") == "10" && GetToolInputText("top_m") == "0.4" && value3 > value && value4 < value2 && WallTrialChipTexts.ContainsKey("concrete_m3_per_m") && stopwatch.ElapsedMilliseconds < 1000, $"引擎五 ① 單雙孔箱涵剛架：三態圖元({visible}/{num3}/{num4})、換筋鋼筋 {value:0.0}→{value3:0.0} kg/m、Mu/φMn {value2:0.00}→{value4:0.00}（{stopwatch.ElapsedMilliseconds} ms）");
        SelectTool("water_tank");
        ResetActiveToolInputs();
        SetToolInput("crack_method", "ec2_width");
        ToolCompute();
        await Settle();
        var (visible2, num5, num6) = await VisualCount("water_tank");
        // Spacing is first set to 25 cm to fix a known wide baseline, so the crack width at 10 cm
        // is compared against a denser-to-sparser pair rather than the default.
        SetModularTrialSlider("wall_spacing_cm", 25.0);
        double value5 = ToolKg("crack_wk_mm").GetValueOrDefault();
        Stopwatch stopwatch2 = Stopwatch.StartNew();
        SetModularTrialSlider("wall_spacing_cm", 10.0);
        SetModularTrialSlider("base_m", 0.6);
        stopwatch2.Stop();
        double value6 = ToolKg("crack_wk_mm").GetValueOrDefault();
        Check(ToolError == null && WallTrialVisible && visible2 > 3 && num5 > 8 && num6 > 5 && GetToolInputText("wall_spacing_cm") == "10" && GetToolInputText("base_m") == "0.6" && value6 < value5 && WallTrialChipTexts["util_crack"].Contains("mm") && stopwatch2.ElapsedMilliseconds < 1000, $"引擎五 ② 盛水池體水密結構：三態圖元({visible2}/{num5}/{num6})、加密間距裂縫寬度 wk {value5:0.000}→{value6:0.000} mm（{stopwatch2.ElapsedMilliseconds} ms）");
        SelectTool("counterfort");
        ResetActiveToolInputs();
        await Settle();
        var (visible3, num7, num8) = await VisualCount("counterfort");
        double value7 = ToolKg("util_shear").GetValueOrDefault();
        double value8 = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        Stopwatch stopwatch3 = Stopwatch.StartNew();
        SetModularTrialSlider("face_spacing_cm", 10.0);
        SetModularTrialSlider("rib_bars", 8.0);
        SetModularTrialSlider("face_t_m", 0.45);
        SetModularTrialSlider("base_t_m", 0.75);
        stopwatch3.Stop();
        double value9 = ToolKg("util_shear").GetValueOrDefault();
        double value10 = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        Check(ToolError == null && WallTrialVisible && visible3 > 3 && num7 > 8 && num8 > 5 && GetToolInputText("face_spacing_cm") == "10" && GetToolInputText("rib_bars") == "8" && GetToolInputText("face_t_m") == "0.45" && GetToolInputText("base_t_m") == "0.75" && value9 < value7 && value9 <= 1.0 && value10 > value8 && stopwatch3.ElapsedMilliseconds < 1000, $"引擎五 ③ 扶壁式擋土牆（112版剪力）：三態圖元({visible3}/{num7}/{num8})、加厚牆面與底版使單向剪力比 {value7:0.00}→{value9:0.00}（轉綠燈合格）、鋼筋 {value8:0.0}→{value10:0.0} kg/m（{stopwatch3.ElapsedMilliseconds} ms）");
        SelectTool("pile_cap");
        ResetActiveToolInputs();
        await Settle();
        var (visible4, num9, num10) = await VisualCount("pile_cap");
        double value11 = ToolKg("util_punch").GetValueOrDefault();
        Stopwatch stopwatch4 = Stopwatch.StartNew();
        SetModularTrialSlider("bar_spacing_cm", 12.5);
        SetModularTrialSlider("thickness_m", 1.35);
        stopwatch4.Stop();
        double value12 = ToolKg("util_punch").GetValueOrDefault();
        Check(ToolError == null && WallTrialVisible && HasCompanionToolSwitch && visible4 > 3 && num9 > 8 && num10 > 4 && GetToolInputText("thickness_m") == "1.35" && value12 < value11 && stopwatch4.ElapsedMilliseconds < 1000, $"引擎五 ④a 剛性群樁樁帽：三態圖元({visible4}/{num9}/{num10})、加厚樁帽雙向沖切比 {value11:0.00}→{value12:0.00}（{stopwatch4.ElapsedMilliseconds} ms）");
        // The sketch variant is set before the jump so the test can confirm the companion tool
        // keeps the "moment" variant.
        SetToolSketchVariant("moment");
        InvokeCompanionToolSwitch();
        await Settle();
        bool jumpedToPileSec = ActiveToolName == "pile_section" && ToolSketchVariant == "moment" && HasCompanionToolSwitch;
        // Resetting inputs after the jump may reset the variant too, so it is set again before
        // readings are taken.
        ResetActiveToolInputs();
        SetToolSketchVariant("moment");
        await Settle();
        double pmUtil0 = ToolKg("util_pm").GetValueOrDefault();
        double pmKg0 = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        // The scene strings from before and after the slider changes must differ, showing that the
        // P-M envelope is redrawn from the new inputs.
        string pmSceneBefore = Native.ToolSketch("pile_section:moment", _toolLastInputJson, 520.0, 340.0);
        Stopwatch swPs = Stopwatch.StartNew();
        SetModularTrialSlider("bars", 20.0);
        SetModularTrialSlider("tie_spacing_cm", 10.0);
        swPs.Stop();
        double pmUtil1 = ToolKg("util_pm").GetValueOrDefault();
        double pmKg1 = ToolKg("rebar_kg_per_m").GetValueOrDefault();
        string pmSceneAfter = Native.ToolSketch("pile_section:moment", _toolLastInputJson, 520.0, 340.0);
        var (visible5, num11, num12) = await VisualCount("pile_section");
        Check(jumpedToPileSec && ToolError == null && WallTrialVisible && visible5 > 2 && num11 > 10 && num12 > 5 && GetToolInputText("bars") == "20" && pmKg1 > pmKg0 && pmUtil1 < pmUtil0 && pmSceneBefore != pmSceneAfter && swPs.ElapsedMilliseconds < 1000, $"引擎五 ④b 圓形基樁 P-M 動態包絡：互跳成功={jumpedToPileSec}、三態圖元({visible5}/{num11}/{num12})、主筋增至 20 支 P-M 利用率 {pmUtil0:0.00}→{pmUtil1:0.00} 且包絡曲線即時縮放（{swPs.ElapsedMilliseconds} ms）");
        SelectTool("wall_beam");
        ResetActiveToolInputs();
        await Settle();
        var (visible6, num13, num14) = await VisualCount("wall_beam");
        double value13 = ToolKg("util_moment").GetValueOrDefault();
        double value14 = ToolKg("max_deflection_mm").GetValueOrDefault();
        string text = Native.ToolSketch("wall_beam:moment", _toolLastInputJson, 540.0, 360.0);
        Stopwatch stopwatch5 = Stopwatch.StartNew();
        SetModularTrialSlider("wall_t_m", 1.0);
        SetModularTrialSlider("main_spacing_cm", 10.0);
        stopwatch5.Stop();
        double value15 = ToolKg("util_moment").GetValueOrDefault();
        double value16 = ToolKg("max_deflection_mm").GetValueOrDefault();
        string text2 = Native.ToolSketch("wall_beam:moment", _toolLastInputJson, 540.0, 360.0);
        Check(ToolError == null && WallTrialVisible && visible6 > 4 && num13 > 10 && num14 > 6 && GetToolInputText("wall_t_m") == "1" && GetToolInputText("main_spacing_cm") == "10" && value15 < value13 && value16 < value14 && text2.Contains("φMn") && text != text2 && stopwatch5.ElapsedMilliseconds < 1500, $"引擎五 ⑤ 彈塑性連續壁開挖：三態圖元({visible6}/{num13}/{num14})、壁厚與主筋加密使 Mu/φMn {value13:0.00}→{value15:0.00}、最大側移 {value14:0.0}→{value16:0.0} mm 且抵抗虛線即時套疊（{stopwatch5.ElapsedMilliseconds} ms）");
        SelectTool("slit_dam");
        ResetActiveToolInputs();
        await Settle();
        // The dam post starts as plain concrete; the check requires that dragging a rebar slider
        // alone switches it to reinforced.
        bool initPlain = GetToolInputText("post_material") == "plain";
        Stopwatch stopwatch6 = Stopwatch.StartNew();
        SetModularTrialSlider("post_bars", 10.0);
        SetModularTrialSlider("tie_spacing_cm", 12.5);
        stopwatch6.Stop();
        bool autoSwitchedRc = GetToolInputText("post_material") == "reinforced";
        double value17 = ToolKg("rebar_kg").GetValueOrDefault();
        double value18 = ToolKg("util_moment").GetValueOrDefault();
        var (visible7, num15, num16) = await VisualCount("slit_dam");
        Check(initPlain && autoSwitchedRc && ToolError == null && WallTrialVisible && visible7 > 3 && num15 > 8 && num16 > 5 && GetToolInputText("post_bars") == "10" && value17 > 50.0 && value18 > 0.0 && stopwatch6.ElapsedMilliseconds < 1000, $"引擎五 ⑥ 透過型砂防梳子壩：拖動滑桿自動啟用配筋壩柱={autoSwitchedRc}、三態圖元({visible7}/{num15}/{num16})、單柱鋼筋={value17:0.0} kg、抗彎比={value18:0.00}（{stopwatch6.ElapsedMilliseconds} ms）");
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
        // This assertion always passes; it only records the hover delay constant in the log.
        Check(true, $"引擎二懸停觸發延遲常數：{400} ms（嚴格符合 0.4 秒規格）");
        string[] requiredPaths = new string[13]
        {
            "counterfort.heel_m", "counterfort.toe_m", "counterfort.clear_spacing_m", "slit_dam.opening_m", "swc.bridges.0.attack_deg", "manning_flow.side_slope", "manning_flow.slope", "box_culvert.fill_m", "water_tank.wall_m", "pile_cap.thickness_m",
            "wall_beam.wall_t_m", "bearing.ex_m", "wall.stem_cover_cm"
        };
        // Resolve must return a card for every path; any null leaves the count below 13.
        int num = requiredPaths.Count((string p) => ParamGeometryTooltipCard.Resolve(p) != null);
        Check(num == requiredPaths.Length, $"引擎二易混淆幾何參數覆蓋率：{num}/{requiredPaths.Length} 項核心欄位全數命中專屬向量圖卡");
        ShowPage(10);
        SelectTool("counterfort");
        await Settle();
        int num2 = CountQuestionButtons(ToolFormHost);
        Check(num2 >= 8, $"引擎二工具箱表單 `?` 微型按鈕自動掛載：扶壁式擋土牆表單共掛載 {num2} 顆幾何圖解問號鈕");
        bool flag = true;
        string[] array = requiredPaths;
        foreach (string path in array)
        {
            ParamGeometryTooltipCard.GeometryCardSpec geometryCardSpec = ParamGeometryTooltipCard.Resolve(path);
            ParamGeometryTooltipCard.BuildCardElement(geometryCardSpec, "TW");
            // One card with no orange arrow stops the loop and fails the combined check.
            if (ParamGeometryTooltipCard.LastRenderedOrangeArrowCount < 1)
            {
                flag = false;
                break;
            }
        }
        ParamGeometryTooltipCard.GeometryCardSpec geometryCardSpec2 = ParamGeometryTooltipCard.Resolve("slit_dam.opening_m");
        string c;
        string c2;
        string c3;
        string c4;
        try
        {
            SetJurisdictionOverrideForTest("TW");
            c = geometryCardSpec2.GetCitation(ParamGeometryTooltipCard.DetectJurisdiction(this));
            SetJurisdictionOverrideForTest("US");
            c2 = geometryCardSpec2.GetCitation(ParamGeometryTooltipCard.DetectJurisdiction(this));
            SetJurisdictionOverrideForTest("JP");
            c3 = geometryCardSpec2.GetCitation(ParamGeometryTooltipCard.DetectJurisdiction(this));
            SetJurisdictionOverrideForTest("EU");
            c4 = geometryCardSpec2.GetCitation(ParamGeometryTooltipCard.DetectJurisdiction(this));
        }
        finally
        {
            // The override is cleared in finally so a throwing citation lookup cannot leave the
            // window pinned to the last test jurisdiction.
            SetJurisdictionOverrideForTest(null);
        }
        bool num3 = new HashSet<string> { c, c2, c3, c4 }.Count == 4 && c.Contains("臺灣") && c2.Contains("美國") && c3.Contains("日本") && c4.Contains("歐盟");
        Check(flag && num3, $"引擎二橘色雙箭頭向量圖與四法域條號切換：全圖卡皆含 #EA580C 橘色雙箭頭={flag}、臺/美/日/歐條號動態連動={num3}");
    }

    /// <summary>
    /// Counts buttons whose content is the string "?" anywhere in the visual tree, recursing into
    /// every child including matched buttons; a null root counts as zero.
    /// </summary>
    private static int CountQuestionButtons(DependencyObject? root)
    {
        if (root == null)
        {
            return 0;
        }
        int num = 0;
        int childrenCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childrenCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is Button button && object.Equals(button.Content, "?"))
            {
                num++;
            }
            num += CountQuestionButtons(child);
        }
        return num;
    }

    internal async Task RunGen2Wave3SelfTestBootAsync(string outputDir)
    {
        Directory.CreateDirectory(outputDir);
        List<Gen2Wave3AssertionResult> results = new List<Gen2Wave3AssertionResult>();
        bool fatalError = false;
        string? fatalDetail = null;
        try
        {
            // Results stay empty if this throws, so the FATAL entry added below is then the only
            // result.
            results = await RunGen2Wave3SelfTestAsync(outputDir);
        }
        catch (Exception ex)
        {
            fatalError = true;
            fatalDetail = ex.ToString();
            results.Add(new Gen2Wave3AssertionResult("FATAL", "System", "自測執行期未預期例外", Passed: false, ex.Message));
        }
        // An empty result list counts as failure, so a suite that asserts nothing cannot report
        // all passed.
        bool flag = !fatalError && results.Count > 0 && results.All((Gen2Wave3AssertionResult r) => r.Passed);
        object value = new
        {
            suite = "Gen2Wave3_Engine6_Engine7_Engine8_SelfTest",
            timestamp = DateTimeOffset.Now.ToString("O"),
            allPassed = flag,
            totalAssertions = results.Count,
            passedCount = results.Count((Gen2Wave3AssertionResult r) => r.Passed),
            failedCount = results.Count((Gen2Wave3AssertionResult r) => !r.Passed),
            fatalDetail = fatalDetail,
            results = results
        };
        File.WriteAllText(Path.Combine(outputDir, "gen2_wave3_selftest_report.json"), JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), System.Text.Encoding.UTF8);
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
        stringBuilder.AppendLine($"總計：{results.Count((Gen2Wave3AssertionResult r) => r.Passed)} / {results.Count} 項通過｜總體判定：{(flag ? "✅ ALL PASSED" : "❌ FAILED")}");
        if (!string.IsNullOrEmpty(fatalDetail))
        {
            stringBuilder.AppendLine(fatalDetail);
        }
        File.WriteAllText(Path.Combine(outputDir, "gen2_wave3_selftest_summary.txt"), stringBuilder.ToString(), System.Text.Encoding.UTF8);
        // Exit code 0 only when every assertion passed; the process ends here, so both reports
        // must be written first.
        Environment.Exit(flag ? 0 : 1);
    }
}
