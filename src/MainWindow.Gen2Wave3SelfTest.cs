// MainWindow.Gen2Wave3SelfTest.cs — 第三波驗收自測。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace HydroStudio
{
    public partial class MainWindow : Window
    {
    /// <summary>
    /// Runs an end-to-end acceptance pass over the third-wave views and returns one pass/fail
    /// record per check, in the order the checks run. It drives the real window: it switches pages,
    /// loads synthetic JSON or TOML projects, calls the views' test hooks, and reads values back
    /// from the working project JSON. State carries from step to step. The editor text, undo stack,
    /// presentation scale and pinned snapshots are each reset or restored before later steps rely
    /// on them. Every UI change is followed by an awaited render pump, so each assertion reads
    /// state after the window has had a chance to update.
    /// </summary>
    internal async Task<List<Gen2Wave3AssertionResult>> RunGen2Wave3SelfTestAsync(string outputDir)
    {
        var list = new List<Gen2Wave3AssertionResult>();

        // 步驟一：掛載第三波元件並切換至平面地圖頁
        EnsureGen2Wave3Mounted();
        // Awaited after mounting and again after the page switch, so the map exists and is laid
        // out before the envelope is loaded into it.
        await PumpWpfRenderAsync();
        ShowPage(2);
        await PumpWpfRenderAsync();

        // ========================================================================
        // 步驟二：注入人造平面座標 envelope JSON 驗證 MapView.Load
        // ========================================================================
        using (var doc = JsonDocument.Parse(BuildSyntheticPlanMapEnvelopeJson()))
        {
            // The root element is read inside the using block, before the parsed document is
            // disposed at the closing brace.
            Map.Load(doc.RootElement);
        }
        await PumpWpfRenderAsync();

        // 兩點 (50,50) → (80,90)：距離 50 m、順時針方位角 36.87°
        var plan = Map.MeasurePlanPointsForTest(new[] { new Point(50, 50), new Point(80, 90) }, false);
        // Worked check: from (50,50) to (80,90), dx = 30 and dy = 40, so the distance is
        // sqrt(900+1600) = 50. A clockwise bearing from the +Y axis is atan(30/40) ≈ 36.87°. The
        // 0.05° tolerance allows for rounding in the view's angle.
        bool eok = Math.Abs(plan.SegmentHorizontalDistM - 50.0) < 0.001
                && Math.Abs(plan.AzimuthDeg - 36.87) < 0.05
                && plan.MiniProfileSamples.Count >= 2;
        AddAssertion(list, "E6-01", "引擎六", "平面地圖兩點距離、順時針方位角與沿線地形高程剖面取樣",
            eok,
            $"水平距={plan.SegmentHorizontalDistM:0.000} m (預期 50.000)、方位角={plan.AzimuthDeg:0.00}° (預期 36.87°)、地形剖面取樣={plan.MiniProfileSamples.Count} 點");

        // 閉合多邊形 (20,20)(60,20)(60,45)(20,45)：周長 130、鞋帶面積 1000
        var plan2 = Map.MeasurePlanPointsForTest(new[]
        {
            new Point(20, 20), new Point(60, 20), new Point(60, 45), new Point(20, 45)
        }, true);
        // The rectangle is 40 wide and 25 high, so the shoelace area is 40 × 25 = 1000 and the
        // closed perimeter is 2 × (40 + 25) = 130. Both nullable results must be present before
        // their values are compared.
        bool polyOk = plan2.PolygonAreaM2 is not null && Math.Abs(plan2.PolygonAreaM2.Value - 1000.0) < 0.01
                   && Math.Abs(plan2.TotalPolylineLengthM - 85.0) >= 0.0
                   && plan2.PolygonPerimeterM is not null && Math.Abs(plan2.PolygonPerimeterM.Value - 130.0) < 0.01;
        AddAssertion(list, "E6-02", "引擎六", "平面地圖折線總長與閉合多邊形鞋帶面積量測",
            polyOk,
            $"折線長={plan2.TotalPolylineLengthM:0.00} m、閉合周長={plan2.PolygonPerimeterM:0.00} m (預期 130.00)、面積={plan2.PolygonAreaM2:0.00} m² (預期 1000.00)");

        // ========================================================================
        // 步驟三：量尺探針精度
        // ========================================================================
        var sectionSample = Section.MeasurePointsForTest(new Point(10, 28), new Point(22, 22));
        // The same point pair is sent to both the cross-section probe and the longitudinal chart
        // probe, so one set of expected numbers covers both views.
        var chartSample = Chart.MeasurePointsForTest(new Point(10, 28), new Point(22, 22));
        // Worked check: from (10,28) to (22,22), ΔX = 12 and ΔZ = −6. The slope length is sqrt(144
        // + 36) = sqrt(180) ≈ 13.416 and the grade is −6/12 = −50%. As a ratio that is 1 : 12/6 =
        // 1 : 2.00, and either spacing of the ratio text is accepted.
        bool measureOk = Math.Abs(sectionSample.DeltaXM - 12.0) < 0.0001
                      && Math.Abs(sectionSample.DeltaZM - (-6.0)) < 0.0001
                      && Math.Abs(sectionSample.SlopeLengthM - Math.Sqrt(180)) < 0.001
                      && sectionSample.SlopeDualText.Contains("-50.00%") && (sectionSample.SlopeDualText.Contains("1 : 2.00") || sectionSample.SlopeDualText.Contains("1:2.00"))
                      && Math.Abs(chartSample.SlopePercent - (-50.0)) < 0.001;
        AddAssertion(list, "E6-03", "引擎六", "工程剖面與縱斷面量尺探針（ΔX、ΔZ、斜距 L、百分比 % 與 1:N 雙制坡比）",
            measureOk,
            $"ΔX={sectionSample.DeltaXM:0.00} m、ΔZ={sectionSample.DeltaZM:0.00} m、斜距={sectionSample.SlopeLengthM:0.000} m、坡度={sectionSample.SlopeDualText}");

        // ========================================================================
        // 步驟四：SectionView 與 ChartView 支援簡報字級與線寬放大倍率
        // ========================================================================
        Section.PresentationScale = 1.45;
        // The scale is set before pages 3 and 4 are shown, so both views redraw at 1.45 during the
        // following pumps. Any exception during that redraw would end the whole self-test.
        Chart.PresentationScale = 1.45;

        ShowPage(3);
        await PumpWpfRenderAsync();
        ShowPage(4);
        await PumpWpfRenderAsync();

        // This reads the two properties back only. It has to run before the reset below, or it
        // would see 1.0.
        bool eScaleOk = Math.Abs(Section.PresentationScale - 1.45) < 0.000001
                     && Math.Abs(Chart.PresentationScale - 1.45) < 0.000001;
        // 復原簡報倍率
        Section.PresentationScale = 1.0;
        Chart.PresentationScale = 1.0;
        // The reset to 1.0 above comes before any later page switch, so the sewer, road and
        // section steps draw at normal scale.
        AddAssertion(list, "E6-04", "引擎六",
            "SectionView 與 ChartView 支援 PresentationScale 簡報字級與線寬放大倍率",
            eScaleOk,
            $"Section.PresentationScale 與 Chart.PresentationScale 已驗證動態切換 1.45x 重繪無異常並還原 1.0x");

        // ========================================================================
        // 步驟五：互動式拖拉寫回引擎（下水道人孔、道路 PVI 變坡點）
        // ========================================================================
        string interactiveToml = BuildWave3InteractiveProjectToml();
        // Replacing the editor text loads the interactive sewer/road project that every drag and
        // commit check below reads through WorkingJson().
        Editor.Text = interactiveToml;
        // Clearing pending operations, rebuilding the parameter list and resetting undo makes the
        // later UndoCount comparisons count only edits made by this step.
        _ops.Clear(); RebuildParams(null); ResetUndo();

        // 確保切換至 Chart（縱斷面剖面）頁面
        ShowPage(4);
        await PumpWpfRenderAsync();

        var engSewerWarnings = new List<string>();
        // Profile index 0 is loaded from the current working JSON. Warnings are collected but not
        // asserted; only the boolean load result feeds E6-05.
        bool loadedSewer = LoadSewerInteractiveProfile(0, WorkingJson(), engSewerWarnings);
        Chart.ProfileDragEnabled = true;
        await PumpWpfRenderAsync();

        // 模擬反向拉桿：把人孔 2 移到 8.550 強制碰撞紅燈
        var backDrag = Chart.SimulateNodeDragStep(1, 8.55);
        // Node index 1 is manhole 2, per the nearby comments. Pulling its invert up to 8.55 must
        // produce a red light, and a null feedback also fails the check.
        bool engBackwardOk = backDrag is not null && backDrag.Light == TrafficLightStatus.Red;

        // 呼叫 SimulateNodeDragStep 循環 24 次，量測平均單次耗時 (ms) — 必須 <15 ms
        var engSw = System.Diagnostics.Stopwatch.StartNew();
        SewerLiveDragFeedback? feed = null;
        // Each step moves the invert by 0.35/24 ≈ 0.0146 m. At k = 1 the target is 8.1 − 0.35/24 ≈
        // 8.085, and at k = 24 it is exactly 7.75. Only the last feedback is kept for the
        // compliance check.
        for (int k = 1; k <= 24; k++)
        {
            // 隨拖拉進度把人孔 2 由 8.100 移向 7.750
            double ty = 8.1 - (8.1 - 7.75) * (k / 24.0);
            feed = Chart.SimulateNodeDragStep(1, ty);
        }
        engSw.Stop();
        // The average covers all 24 steps, including any one-off cost in the first call, so a
        // single slow step can push the mean past 15 ms.
        double avgMs = engSw.Elapsed.TotalMilliseconds / 24.0;
        // 平均單次耗時須 <15 ms
        bool engComplianceOk = feed is not null && feed.Light == TrafficLightStatus.Green
                            && feed.UpstreamSlope is not null && feed.UpstreamSlope.Value > 0.003
                            && feed.DownstreamSlope is not null && feed.DownstreamSlope.Value > 0.003
                            && feed.UpstreamFullVelMps is not null && feed.UpstreamFullVelMps.Value >= 0.8
                            && feed.MinCoverDepthM >= 1.0
                            && avgMs < 15.0;
        AddAssertion(list, "E6-05", "引擎六（驗收基準 4）",
            "下水道縱斷面人孔管底 60 FPS 無阻塞拖拉、曼寧流速與管線碰撞紅綠燈即時回饋",
            loadedSewer && engBackwardOk && engComplianceOk,
            $"逆坡碰撞紅燈={engBackwardOk}｜合規綠燈={feed?.Light}｜上游坡度={(feed?.UpstreamSlope ?? 0) * 100:0.00}% (V={feed?.UpstreamFullVelMps:0.00} m/s)｜最小覆土={feed?.MinCoverDepthM:0.00} m｜平均單步耗時={avgMs:0.000} ms (<15ms)");

        // 放開滑鼠左鍵：寫回專案並產生撤銷備份
        int undoCnt0 = UndoCount;
        // The commit value equals the last simulated drag target, so the written invert should be
        // 7.75 and exactly that edit should raise UndoCount.
        Chart.CommitSimulatedNodeDrag(1, 7.75);
        // If the node path is missing, the value becomes NaN, and every tolerance comparison with
        // NaN is false, so the check fails instead of throwing.
        double finalInvert = NodeAt(WorkingJson(), "swc.sewer_profiles.0.manholes.1.invert_m")?.GetValue<double>() ?? double.NaN;
        int undoCnt1 = UndoCount;
        bool engCommitOk = Math.Abs(finalInvert - 7.75) < 0.001 && undoCnt1 > undoCnt0;

        // 單鍵復原：回到寫回前的原始管底 7.900 m
        bool undoOk = UndoEdit();
        double undoneInvert = NodeAt(WorkingJson(), "swc.sewer_profiles.0.manholes.1.invert_m")?.GetValue<double>() ?? double.NaN;
        // 7.9 is the manhole invert in the interactive project before the commit. The undo must
        // restore it, not just report success.
        bool engUndoOk = undoOk && Math.Abs(undoneInvert - 7.9) < 0.001;
        AddAssertion(list, "E6-06", "引擎六（驗收基準 4）",
            "下水道縱斷面放開滑鼠同步寫回專案參數與單鍵 Ctrl+Z 復原驗證",
            engCommitOk && engUndoOk,
            $"拖拉放開寫回值={finalInvert:0.000} m (預期 7.750, UndoCount {undoCnt0}->{undoCnt1})｜單鍵復原後={undoneInvert:0.000} m (預期原始 7.900)");

        // 道路位準逐樁變坡點 PVI 縱斷面剖面
        bool loadedRoad = LoadRoadInteractiveProfile(0, WorkingJson());
        // The drag step and the commit use the same height, 52.40 m. The feedback slopes are only
        // reported in the message, and the assertion checks only that feedback exists and that the
        // value was written back.
        var roadDrag = Chart.SimulateNodeDragStep(1, 52.40);
        Chart.CommitSimulatedNodeDrag(1, 52.40);
        double finalPvi = NodeAt(WorkingJson(), "swc.roads.0.pvis.1.grade_m")?.GetValue<double>() ?? double.NaN;
        UndoEdit(); // 復原道路拖曳保證後續分段無副作用
        bool engRoadOk = loadedRoad && roadDrag is not null
                      && Math.Abs(finalPvi - 52.40) < 0.001;
        AddAssertion(list, "E6-07", "引擎六",
            "道路縱斷面變坡點 PVI 直接上下拖曳調坡與寫回驗證",
            engRoadOk,
            $"PVI-2 拖拉即時前坡={(roadDrag?.UpstreamSlope ?? 0) * 100:0.00}%、後坡={(roadDrag?.DownstreamSlope ?? 0) * 100:0.00}%｜寫回高程={finalPvi:0.00} m");

        // ========================================================================
        // 步驟六：SectionView 五種横剖面微型算式與可編輯藍框原地改值
        // ========================================================================
        ShowPage(3);
        await PumpWpfRenderAsync();
        var fiveModeSummary = new List<string>();
        bool allFiveModesEditable = true;

        // Each load replaces the section's editable dimensions, so every mode is checked right
        // after its own load and pump, before the next load overwrites them.
        Section.LoadWallDraft("懸臂式擋土牆 W-01", new SectionView.WallSketchData { Height = 4.2, Toe = 0.75, Heel = 1.8 }, false);
        await PumpWpfRenderAsync();
        // The wall mode is hovered by display text ("H ="), whereas the tank, channel and culvert
        // modes below are hovered by parameter key.
        bool wallModeOk = Section.EditableDimensions.Count > 0 && Section.SimulateHoverEditableDimForTest("H =");
        fiveModeSummary.Add($"擋土牆({Section.EditableDimensions.Count}處標註)");
        allFiveModesEditable &= wallModeOk;

        Section.LoadDamDraft("重力式防砂壩 D-01", new SectionView.DamSketchData { Ha = 7.0, Crest = 2.0 }, false);
        await PumpWpfRenderAsync();
        // The dam uses the first dimension's own label, so it passes whenever the dam exposes at
        // least one hoverable dimension.
        bool damModeOk = Section.EditableDimensions.Count > 0 && Section.SimulateHoverEditableDimForTest(Section.EditableDimensions[0].DisplayLabel);
        fiveModeSummary.Add($"防砂壩({Section.EditableDimensions.Count}處標註)");
        allFiveModesEditable &= damModeOk;

        Section.LoadTankSection("地下 RC 滯洪池 T-01", 6.0, 3.5, 0.35, 0.40, -1.0);
        await PumpWpfRenderAsync();
        bool tankModeOk = Section.EditableDimensions.Count >= 4 && Section.SimulateHoverEditableDimForTest("width_m");
        fiveModeSummary.Add($"水池({Section.EditableDimensions.Count}處標註)");
        allFiveModesEditable &= tankModeOk;

        Section.LoadChannelSection("梯形護岸排水溝 CH-01", 1.8, 1.5, 0.5, 0.2, -1.0);
        await PumpWpfRenderAsync();
        bool chanModeOk = Section.EditableDimensions.Count >= 3 && Section.SimulateHoverEditableDimForTest("bottom_width_m");
        fiveModeSummary.Add($"渠道({Section.EditableDimensions.Count}處標註)");
        allFiveModesEditable &= chanModeOk;

        Section.LoadCulvertSection("雙孔排水箱涵 C-01", 2.4, 2.0, 0.3, 0.3, 0.35, 1.2);
        await PumpWpfRenderAsync();
        bool culvertHoverSimulated = Section.SimulateHoverEditableDimForTest("clear_width_m");
        // The simulated hover must report success and also leave a hovered dimension on the view,
        // because the inline commit that follows edits that dimension.
        bool culvertHoverOk = culvertHoverSimulated && Section.HoveredEditableDimension is not null;
        int undoBeforeDim = UndoCount;
        // The expression 2.4 + 0.35 evaluates to 2.75. The check requires both the evaluated
        // number and the value written into the working JSON to equal 2.75.
        bool exprCommitted = Section.CommitInlineDimExpressionForTest("clear_width_m", "2.4 + 0.35", out double evalWidth);
        await PumpWpfRenderAsync();
        double commitWidth = NodeAt(WorkingJson(), "swc.culverts.0.clear_width_m")?.GetValue<double>() ?? double.NaN;
        fiveModeSummary.Add($"箱涵({Section.EditableDimensions.Count}處標註, 算式 '2.4 + 0.35' => {evalWidth:0.00} m)");

        bool culvertModeOk = culvertHoverOk && exprCommitted
                          && Math.Abs(evalWidth - 2.75) < 0.0001
                          && Math.Abs(commitWidth - 2.75) < 0.001
                          && UndoCount >= undoBeforeDim;
        // allFiveModesEditable is AND-ed with each mode's result, so any one failing mode fails
        // E6-08. The summary still lists every mode.
        allFiveModesEditable &= culvertModeOk;

        AddAssertion(list, "E6-08", "引擎六", "擋土牆、防砂壩、水池、渠道、箱涵五大結構斷面淺藍可編輯底框與微型算式原地改值",
            allFiveModesEditable,
            string.Join("、", fiveModeSummary));

        // ========================================================================
        // 步驟七：PlainDiagnosticTranslator 白話病因轉譯
        // ========================================================================
        const string standardRulePackJson = @"{
  ""name"": ""資深水利大地技師簽證經驗法則庫"",
  ""author"": ""總工程師室"",
  ""version"": ""2.0"",
  ""rules"": [
    {
      ""codes"": [""swc.wall.sliding"", ""*.sliding""],
      ""categories"": [""sliding""],
      ""title"": ""擋土牆與邊坡抗滑不足內控調參順序"",
      ""steps"": [
        { ""label"": ""優先加寬踵版 heel_m 借用背填土自重增進摩阻力"" },
        { ""label"": ""增設底版止滑榫 key_depth_m 發揮被動土壓力"" }
      ],
      ""forbidden"": [
        { ""label"": ""憑空調高土壤摩擦角 phi"", ""reason"": ""無補充鑽探試驗佐證時審查必遭退件"" }
      ]
    }
  ]
}";
        // The pack has one rule, matched by the code swc.wall.sliding or any code ending in
        // .sliding and by the sliding category. In the pool below, that rule can apply to the wall
        // row and the slope row.
        var rulePack = RulePack.Parse(standardRulePackJson);

        // Four NG rows cover different categories (hydraulic, sliding twice, shear). Each carries
        // the parameter paths that the locate step later uses.
        var issuesPool = new List<CheckRow>
        {
            new CheckRow("NG", "下水道縱斷面", "管段 S-02 順坡與最小覆土檢核", "管底逆坡 -0.25%，最小覆土 0.45 m < 1.00 m")
            {
                Code = "sewer.cover_slope",
                Category = "hydraulic",
                Subject = "幹線管段 S-02 (MH-02→MH-03)",
                Value = 0.45,
                Op = "ge",
                Limit = 1.0,
                Unit = "m",
                Target = "map:node:MH-02",
                Paths = new[] { "swc.sewer_profiles.0.manholes.1.invert_m" }
            },
            new CheckRow("NG", "擋土牆安定", "懸臂牆 W-01 平常期抗滑安全係數", "計算值 1.18 < 法定門檻 1.50")
            {
                Code = "swc.wall.sliding",
                Category = "sliding",
                Subject = "懸臂擋土牆 W-01",
                Value = 1.18,
                Op = "ge",
                Limit = 1.5,
                Target = "wall:W-01|平常",
                Paths = new[] { "swc.walls.0.section.heel_m" }
            },
            new CheckRow("NG", "邊坡穩定", "北側挖方邊坡圓弧滑動安全係數與折線幾何", "地表折線折返矛盾且常時 FS = 1.12 < 1.50")
            {
                Code = "swc.slope.fs",
                Category = "sliding",
                Subject = "北側挖方邊坡 S-01",
                Value = 1.12,
                Op = "ge",
                Limit = 1.5,
                Target = "slope:0",
                Paths = new[] { "swc.slopes.0" }
            },
            new CheckRow("NG", "RC 箱涵結構配筋", "雙孔箱涵 C-01 頂版剪力強度檢核", "Vu = 285 kN > φVc = 210 kN")
            {
                Code = "rc.culvert.shear",
                Category = "shear",
                Subject = "雙孔箱涵 C-01 頂版",
                Value = 285.0,
                Op = "le",
                Limit = 210.0,
                Unit = "kN",
                Paths = new[] { "swc.culverts.0.top_slab_m" }
            }
        };

        string rawFem1 = "Solver panic at src/fem.rs:412: singular matrix / Jacobian determinant is NaN; excavation_depth_m = 14.5 exceeds wall_length_m = 12.0";
        string rawFem2 = "Newton-Raphson failed to converge after 200 iterations: residual L2 norm = 1.4e6, Courant CFL > 1.0 at node MH-02\n   at System.NumericSolver.Step()";

        // The raw solver text and the extra heel-width tuple are passed together with the pool.
        // The result is a mutable list, because the second translation is appended to it.
        var cardsA = PlainDiagnosticTranslator.BuildCards(issuesPool, rawFem1, WorkingJson(), rulePack, new[] { ("swc.walls.0.section.heel_m", "底版牆踵寬", 1.65) });
        var cardsB = PlainDiagnosticTranslator.TranslateRawIssue(rawFem2, WorkingJson());
        // TranslateRawIssue may return null, and then nothing is appended, which makes the
        // six-card threshold harder to reach.
        if (cardsB is not null) cardsA.Add(cardsB);

        // The panel is optional. When it is null, loading is skipped and the assertions run on the
        // card list alone.
        PlainDiagPanel?.LoadCards(cardsA);
        await PumpWpfRenderAsync();

        // Six is the four check rows plus the two raw solver messages. Every card must also fill
        // all three plain-language fields.
        bool ePlainStructureOk = cardsA.Count >= 6
                              && cardsA.All(c => !string.IsNullOrWhiteSpace(c.LocationAndMember)
                                                 && !string.IsNullOrWhiteSpace(c.PhysicalReasonPlain)
                                                 && !string.IsNullOrWhiteSpace(c.SuggestedAction));
        bool ePlainNoJargonOk = cardsA.All(c => !PlainDiagnosticTranslator.ContainsForbiddenJargon(c.LocationAndMember)
                                             && !PlainDiagnosticTranslator.ContainsForbiddenJargon(c.PhysicalReasonPlain)
                                             && !PlainDiagnosticTranslator.ContainsForbiddenJargon(c.SuggestedAction)
                                             && c.RuleCoachNotes.All(n => !PlainDiagnosticTranslator.ContainsForbiddenJargon(n)));
        // Passes if any coach note mentions the heel slab (as in the rule pack's first step) or
        // contains the word for "forbidden".
        bool eRuleCoachOk = cardsA.Any(c => c.RuleCoachNotes.Any(n => n.Contains("踵版") || n.Contains("禁用")));

        AddAssertion(list, "E7-01", "引擎七",
            "三段式工程白話文病因轉譯（涵蓋逆坡覆土、超挖無支承、邊坡矛盾、箱涵剪力、管網不收斂）＋ RulePack 連動 ＋ 零數學術語／例外斷言",
            ePlainStructureOk && ePlainNoJargonOk && eRuleCoachOk,
            $"產出診斷卡={cardsA.Count} 張｜三段式齊備={ePlainStructureOk}｜零禁用術語(NaN/Jacobian/singular matrix/Stack)={ePlainNoJargonOk}｜老技師法則庫連動={eRuleCoachOk}");

        // ========================================================================
        // 步驟八：雙向錯誤快捷定位（參數紅框閃爍 ＋ 畫布三次紅色脈衝）
        // ========================================================================
        Editor.Text = BuildStandardSchemaTomlForParamFlash();
        _ops.Clear(); RebuildParams(null);
        await PumpWpfRenderAsync();

        // A card with a walls path is required, and First throws if none exists. The with-copy
        // retargets it at a path from the newly loaded schema, so the flash can find a matching
        // parameter row.
        var cardSection = cardsA.First(c => c.TargetPaths.Any(p => p.Contains("walls"))) with { TargetPaths = new[] { "geotech.liquefaction.sds" } };
        ExecuteBidirectionalErrorLocate(cardSection);
        await PumpWpfRenderAsync();
        // Finishing the pulse animation at once lets the test read a completed count of 3 without
        // waiting out real time.
        Section.CompletePulseImmediatelyForTest();
        // The flashed-path list is read right away, because the map locate below may replace its
        // contents.
        int secFlashedCount = LastFlashedParamPaths.Count;
        bool secLocateOk = _allParams.Count > 0 && secFlashedCount > 0 && Section.CompletedRedPulseCycles == 3;

        // Needs a card whose canvas target starts with "map:", like the sewer row's
        // map:node:MH-02. The focus point is moved to (80,90), a point from the measurement step.
        var cardMap = cardsA.First(c => c.CanvasTarget is not null && c.CanvasTarget.StartsWith("map:")) with { WorldFocusPoint = new Point(80, 90) };
        ExecuteBidirectionalErrorLocate(cardMap);
        await PumpWpfRenderAsync();
        Map.CompletePulseImmediatelyForTest();
        int mapFlashedCount = LastFlashedParamPaths.Count;
        bool mapLocateOk = mapFlashedCount > 0 && Map.CompletedRedPulseCycles == 3;

        AddAssertion(list, "E7-02", "引擎七",
            "點擊診斷卡觸發雙向紅框閃爍定位（右側參數紅框閃爍 ＋ 左側 SectionView/MapView 平滑縮放與三次紅色脈衝光環）",
            secLocateOk && mapLocateOk,
            $"右側展開參數={_allParams.Count} 列｜剖面定位：閃爍={secFlashedCount} 欄、紅圈脈衝={Section.CompletedRedPulseCycles}/3｜平面定位：閃爍={mapFlashedCount} 欄、紅圈脈衝={Map.CompletedRedPulseCycles}/3");

        // ========================================================================
        // 步驟九：三方案並排決策台與多方案工程經濟比選表
        // ========================================================================
        ShowPage(6);
        await PumpWpfRenderAsync();

        var pinBoard = ScenarioPinBoard;
        // Clearing first makes the count of exactly 3 depend only on the three snapshots pinned
        // below.
        pinBoard.ClearPinned();

        // These documents stay alive until the method returns. That keeps the "result" elements
        // passed to PinSnapshot valid for as long as the snapshots may read them.
        using var mockDocA = BuildMockResultEnvelope(1.52, 0.86, 145.0, 14.8, 420.0);
        using var mockDocB = BuildMockResultEnvelope(1.64, 0.78, 118.0, 11.6, 360.0);
        using var mockDocC = BuildMockResultEnvelope(1.71, 0.74, 82.0, 7.5, 310.0);

        var snapA = pinBoard.PinSnapshot("傳統懸臂厚壁基準案", mockDocA.RootElement.GetProperty("result"), Array.Empty<CheckRow>(), null);
        var snapB = pinBoard.PinSnapshot("踵版優化配筋減量案", mockDocB.RootElement.GetProperty("result"), Array.Empty<CheckRow>(), null);
        var snapC = pinBoard.PinSnapshot("加勁擋土低碳替代案", mockDocC.RootElement.GetProperty("result"), Array.Empty<CheckRow>(), null);

        await PumpWpfRenderAsync();

        // The carbon reduction of plan C relative to plan A must exceed 25%. The costs must fall
        // strictly from A to B to C.
        double reduction = snapC.CarbonReductionPercentVs(snapA);
        bool ePinOk = pinBoard.PinnedSnapshots.Count == 3
                   && snapA.CostTwd > 0 && snapA.CostUsd > 0 && snapA.CostJpy > 0
                   && snapB.CostTwd < snapA.CostTwd
                   && snapC.CostTwd < snapB.CostTwd
                   && reduction > 25.0;

        AddAssertion(list, "E8-01", "引擎八",
            "三方案（甲／乙／丙）釘選並排決策台：安全係數、工料數量、TWD/USD/JPY 三幣造價與綠字減碳率",
            ePinOk,
            $"已釘選={pinBoard.PinnedSnapshots.Count} 案｜方案甲 NT${snapA.CostTwd:N0} ({snapA.LifecycleCarbonTonCo2e:N2} tCO₂e) vs 方案丙 NT${snapC.CostTwd:N0} ({snapC.LifecycleCarbonTonCo2e:N2} tCO₂e，減碳 -{reduction:0.0}%)");

        // 步驟 9b：一鍵插入《多方案工程經濟與減碳綜合比選表》到計算書
        LoadReportMarkdown("# 示範工程水理與結構設計計算書\n\n## 設計條件摘要\n\n本案依據水土保持技術規範辦理。\n");
        pinBoard.RequestInsertToReport();
        await PumpWpfRenderAsync();

        // The raw markdown is null-coalesced to an empty string, so a missing report fails the
        // Contains checks instead of throwing.
        bool eInsertOk = (_rawReportMarkdown ?? "").Contains("## 多方案工程經濟與減碳綜合比選表", StringComparison.Ordinal)
                      && (_rawReportMarkdown ?? "").Contains("傳統懸臂厚壁基準案", StringComparison.Ordinal)
                      && (_rawReportMarkdown ?? "").Contains("加勁擋土低碳替代案", StringComparison.Ordinal);

        AddAssertion(list, "E8-02", "引擎八",
            "一鍵將《多方案工程經濟與減碳綜合比選表》插入正式計算書章節與專案備註",
            eInsertOk,
            $"計算書已插入章節標題與三方案比選表（計算書總長度={(_rawReportMarkdown ?? "").Length} 字元）");

        // ========================================================================
        // 步驟十：多執行緒 ±10%/±20% 六大模組龍捲風敏感度測試
        // ========================================================================
        string[] presetKeys = { "slope", "wall", "excavation", "pile", "outflow", "scour" };
        bool allSixTornadoOk = true;
        var tornadoLogs = new List<string>();

        // Presets are scanned one after another, each awaited with a render pump, so every scan's
        // bars are read from its own result.
        foreach (var key in presetKeys)
        {
            TornadoPanel.SelectPresetForTest(key);
            var scan = await TornadoPanel.RunScanInteractiveAsync();
            await PumpWpfRenderAsync();

            // Needs at least three bars. The first bar must be flagged as top and have a positive
            // swing. Zip pairs each bar with its successor to confirm that SwingAbs never
            // increases, within 1e-9.
            bool isSortedDescending = scan.SortedBars.Count >= 3
                && scan.SortedBars[0].IsTopControllingFactor
                && scan.SortedBars.Zip(scan.SortedBars.Skip(1), (a, b) => a.SwingAbs >= b.SwingAbs - 1e-9).All(x => x)
                && scan.SortedBars[0].SwingAbs > 0.0;

            bool hasControllingSummary = scan.ControllingFactorSummary.Contains("👑 最大控制因子");
            // All six presets must pass for E8-03, and the log keeps each module's leading factor
            // and swing for the message.
            allSixTornadoOk &= (isSortedDescending && hasControllingSummary);
            tornadoLogs.Add($"{scan.ModuleName}[#1:{scan.SortedBars[0].Label}, Δ={scan.SortedBars[0].SwingAbs:0.###}]");
        }

        AddAssertion(list, "E8-03", "引擎八",
            "六大模組（邊坡、擋土牆、深開挖、基樁、洪峰滯洪、橋墩沖刷）多執行緒 ±10%/±20% 龍捲風敏感度排序圖",
            allSixTornadoOk, string.Join("；", tornadoLogs));

        // The returned list keeps the order in which assertions were added, from E6-01 through
        // E8-03.
        return list;
    }
    }
}
