/*
 * Runs a headless check, as an async state machine on MainWindow, that loads a braced-cut scene
 * into the desktop view and reads back the member panel and the colorbar state. It then exports an
 * English interactive HTML file from the same scene document, and compares both the view and the
 * file against numbers stored in the scene's members and legends. Each sub-check goes through a
 * shared collector via AddPart, and all parts are reported at the end as one named check with a
 * joined detail string. The machine suspends at most once, waiting for the dispatcher to reach
 * ApplicationIdle, so the panel is read only after layout-triggered updates settle. A second state
 * machine declares the fields a multi-wave self-test run keeps across its awaits.
 */
namespace HydroStudio;

/// <summary>報告書鏡射強度審查與 Overlay 互動浮層的 MainWindow。</summary>
public partial class MainWindow : System.Windows.Window
{
    #region tac_gate14_qscale — Gate 14：量化色階尺與桿件槽來源（生成）

    private partial struct Gate14QuantScaleMachine : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        /// <summary>
        /// State 0 means resuming after the idle wait, and any other value means first entry. On
        /// both normal completion and an exception, the state becomes -2 and the collector and
        /// scene are dropped before the builder is completed.
        /// </summary>
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
            int state = this.machineState;
            MainWindow window = this.owner;
            try
            {
                System.Runtime.CompilerServices.TaskAwaiter awaiter;
                if (state != 0)
                {
                    // The collector is created once per run. Every later AddPart call appends to parts
                    // and may clear ok.
                    this.collector = new MainWindow.Gate14Collector();
                    this.collector.parts = new System.Collections.Generic.List<string>();
                    this.collector.ok = true;
                    var element = this.bcEnv.RootElement;
                    this.scene = element.GetProperty("scene");
                    element = this.scene.GetProperty("members");

                    // The members are materialized once because they are searched twice. First
                    // throws if no member matches, and GetProperty throws if a member lacks n_u_kn
                    // or dc. Either exception lands in the catch and faults the task.
                    var members = System.Linq.Enumerable.ToList(element.EnumerateArray());
                    this.collector.withVal = System.Linq.Enumerable.First(members, (System.Text.Json.JsonElement m) => { return m.GetProperty("n_u_kn").ValueKind == System.Text.Json.JsonValueKind.Number && m.GetProperty("dc").ValueKind == System.Text.Json.JsonValueKind.Number; });
                    // The member whose force and D/C are both JSON null is the no-result case
                    // checked later.
                    this.collector.noVal = System.Linq.Enumerable.First(members, (System.Text.Json.JsonElement m) => { return m.GetProperty("n_u_kn").ValueKind == System.Text.Json.JsonValueKind.Null && m.GetProperty("dc").ValueKind == System.Text.Json.JsonValueKind.Null; });
                    element = this.collector.withVal.GetProperty("n_u_kn");
                    // These three doubles are the reference values that the panel text, the
                    // colorbar and the HTML slots are all compared against.
                    this.nuKn = element.GetDouble();
                    element = this.collector.withVal.GetProperty("n_all_kn");
                    this.nAllKn = element.GetDouble();
                    element = this.collector.withVal.GetProperty("dc");
                    this.dcRatio = element.GetDouble();

                    window.Scene.Load(this.scene);
                    window.UpdateLayout();
                    // 等 UpdateLayout 之後的 Dispatcher 佇列排空完成：SceneView.Load → UpdateMemberPanel 在 Dispatcher 觸發的設定值，必須先落定再檢查（否則檢查與該設定會競速）。
                    awaiter = window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle).GetAwaiter();
                    // If the idle operation has already finished, control falls straight through
                    // to GetResult without suspending.
                    if (!awaiter.IsCompleted)
                    {
                        // Storing state 0 and the awaiter makes the resumed MoveNext take the else
                        // branch. The struct is passed by ref so the builder keeps its saved
                        // fields.
                        this.machineState = 0;
                        this.idleAwaiter = awaiter;
                        this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                        return;
                    }
                }
                else
                {
                    // The stored awaiter is restored and its field cleared, and the state becomes
                    // -1 while the machine runs again.
                    awaiter = this.idleAwaiter;
                    this.idleAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                    this.machineState = -1;
                }

                // GetResult rethrows any fault from the dispatcher operation.
                awaiter.GetResult();
                window.Scene.SelectNodeByName(this.collector.withVal.GetProperty("node_name").GetString());
                var text = window.Scene.MemberPanelText;
                // The pattern captures numbers followed by " kN", allowing thousands commas and an
                // optional fraction, so "1,234.5 kN" parses to 1234.5. Panel order is assumed: the
                // first match is N_u and the second is N_all.
                var nums = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Text.RegularExpressions.Regex.Matches(text, "([0-9][0-9,]*(?:\\.[0-9]+)?) kN"), (System.Text.RegularExpressions.Match m) => { return double.Parse(m.Groups[1].Value.Replace(",", ""), System.Globalization.CultureInfo.InvariantCulture); }));
                var dcm = System.Text.RegularExpressions.Regex.Match(text, "D/C = ([0-9.]+)");
                // Forces must match within 0.005 kN and the displayed D/C within 0.0005. The bar
                // fraction must equal D/C clamped to [0,1], so D/C 1.27 expects a full bar of 1.0.
                // ElementAtOrDefault yields 0 for missing numbers, so the message still formats
                // when the panel shows fewer than two.
                this.collector.AddPart(window.Scene.MemberPanelVisible && nums.Count == 2 && System.Math.Abs(nums[0] - this.nuKn) <= 0.005 && System.Math.Abs(nums[1] - this.nAllKn) <= 0.005 && dcm.Success && System.Math.Abs(double.Parse(dcm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) - this.dcRatio) <= 0.0005 && System.Math.Abs(window.Scene.MemberDcBarFraction - System.Math.Clamp(this.dcRatio, 0.0d, 1.0d)) < 1e-6, $"桌面卡 {this.collector.withVal.GetProperty("member_id").GetString()}：N_u {System.Linq.Enumerable.ElementAtOrDefault(nums, 0)}／N_all {System.Linq.Enumerable.ElementAtOrDefault(nums, 1)} kN、D/C {dcm.Groups[1].Value}（核心 {this.nuKn:F4}／{this.nAllKn:F4}／{this.dcRatio:F5}）");
                window.Scene.SelectNodeByName(this.collector.noVal.GetProperty("node_name").GetString());
                var text2 = window.Scene.MemberPanelText;
                // A missing or null note becomes empty, and the note condition below then always
                // passes.
                var note = this.collector.noVal.TryGetProperty("note", out var nv) ? (nv.GetString() ?? "") : "";
                // The no-result panel must show the no-data text and must not show the design
                // axial label, the allowable axial label or "D/C =". Its bar fraction must be
                // exactly 0.
                this.collector.AddPart(window.Scene.MemberPanelVisible && text2.Contains(Engine3dText.MemberNoData(null), System.StringComparison.Ordinal) && !text2.Contains(Engine3dText.MemberDesignAxial(null), System.StringComparison.Ordinal) && !text2.Contains(Engine3dText.MemberAllowableAxial(null), System.StringComparison.Ordinal) && !text2.Contains("D/C =", System.StringComparison.Ordinal) && window.Scene.MemberDcBarFraction == 0.0d && (note.Length == 0 || text2.Contains(note, System.StringComparison.Ordinal)), $"無結果桿件 {this.collector.noVal.GetProperty("member_id").GetString()}（{this.collector.noVal.GetProperty("kind").GetString()}）不顯示軸力與 D/C，寫「{Engine3dText.MemberNoData(null)}」並原文顯示核心說明");

                // 色階尺模式 1：出處需含圖例第一行的來源。
                var legends = this.scene.GetProperty("legends");
                // First throws if no legend has overlay_mode 1.
                var l1 = System.Linq.Enumerable.First(legends.EnumerateArray(), (System.Text.Json.JsonElement l) => { return l.GetProperty("overlay_mode").GetInt32() == 1; });
                var srcKey = l1.GetProperty("lines")[0].GetProperty("source").GetString() ?? "";
                // Setting the mode index switches the colorbar overlay, which is read right after.
                window.Scene.TacticalOverlayModeIndex = 1;
                var colorbarSpec = window.Scene.ColorbarOverlay?.Spec;
                // The spec must be available with a maximum of at least 1, a mark at 1.0 within
                // 1e-12, at least two stops, and a source containing the first legend line's
                // source. Null-conditionals let the message format even when the spec is null.
                this.collector.AddPart(colorbarSpec != null && colorbarSpec.Available && colorbarSpec.Max >= 1.0d && System.Linq.Enumerable.Any(colorbarSpec.Marks, (System.ValueTuple<double, string> m) => { return System.Math.Abs(m.Item1 - 1.0d) < 1e-12; }) && colorbarSpec.Source.Contains(srcKey, System.StringComparison.Ordinal) && colorbarSpec.Stops.Count >= 2, $"桌面色階尺模式 1：{colorbarSpec?.Title}，{colorbarSpec?.Min:0.###}～{colorbarSpec?.Max:0.###}，門檻 {string.Join("/", (colorbarSpec == null ? null : System.Linq.Enumerable.Select(colorbarSpec.Marks, (System.ValueTuple<double, string> m) => { return m.Item1; })) ?? System.Array.Empty<double>())}，出處含「{srcKey}」");

                // 模式 7（構件強度審查）無資料時標尺狀態為不可用。
                window.Scene.TacticalOverlayModeIndex = 7;
                var colorbarSpec2 = window.Scene.ColorbarOverlay?.Spec;
                // Mode 7 passes only when the spec is unavailable and gives a non-empty reason.
                this.collector.AddPart(colorbarSpec2 != null && !colorbarSpec2.Available && colorbarSpec2.Reason.Length > 0, $"模式 7 無資料、原因「{colorbarSpec2?.Reason}」");
                // Resetting to mode 0 leaves the view in its default overlay after the checks.
                window.Scene.TacticalOverlayModeIndex = 0;

                // 同一 bcEnv 匯出英文檔：驗證 memberSlots、colorbars 包。用 using 釋放 JsonDocument。
                var enPath = System.IO.Path.Combine(outDir, "tactical_members_en.html");
                // ShotTally's four tuple items map in order to total, passed, failed and
                // undetermined checks.
                var tally = MainWindow.ShotTally(bcEnv.RootElement);
                InteractiveHtml3dExporter.ExportToFile(enPath, bcEnv.RootElement, appNode, new InteractiveHtml3dExporter.ExportMetadata{ProjectName = "Braced cut", IsLicensed = true, HudLanguage = "en", TotalChecks = tally.Item1, PassedChecks = tally.Item2, FailedChecks = tally.Item3, UndeterminedChecks = tally.Item4});
                using (var doc = Engine3dGateChecks.ReadPayload(System.IO.File.ReadAllText(enPath, System.Text.Encoding.UTF8)))
                {
                    var root = doc.RootElement;
                    // The mesh list comes from the base64 binary scene embedded in the exported
                    // payload.
                    var v14a = TacticalBinarySceneCodec.DecodeFromBase64(root.GetProperty("binarySceneB64").GetString());
                    // The filters are members of collector. The mesh ids found here key into
                    // memberSlots, so both sides must agree on ids.
                    var m14a = System.Linq.Enumerable.First(v14a.Meshes, new System.Func<TacticalBinarySceneCodec.TacticalMeshEntry, bool>(this.collector.IsWithValMesh));
                    var m14b = System.Linq.Enumerable.First(v14a.Meshes, new System.Func<TacticalBinarySceneCodec.TacticalMeshEntry, bool>(this.collector.IsNoValMesh));
                    var s14a = root.GetProperty("memberSlots").GetProperty(m14a.Id);
                    var s14b = root.GetProperty("memberSlots").GetProperty(m14b.Id);
                    // nuText has " kN" and commas stripped before parsing, so "1,234.5 kN" gives
                    // 1234.5. A null nuText would throw here.
                    var slotNu = double.Parse(s14a.GetProperty("nuText").GetString()!.Replace(" kN", "").Replace(",", ""), System.Globalization.CultureInfo.InvariantCulture);
                    // The slot D/C must equal the core value within 1e-12. A mesh with no
                    // StressRatio becomes -1, which cannot match a non-negative D/C. The no-result
                    // slot needs null nuText and dc and the verdict "undetermined".
                    this.collector.AddPart(System.Math.Abs(slotNu - this.nuKn) <= 0.005 && System.Math.Abs(s14a.GetProperty("dc").GetDouble() - this.dcRatio) < 1e-12 && System.Math.Abs((m14a.StressRatio ?? -1.0d) - this.dcRatio) < 1e-6 && s14b.GetProperty("nuText").ValueKind == System.Text.Json.JsonValueKind.Null && (s14b.GetProperty("dc").ValueKind == System.Text.Json.JsonValueKind.Null && s14b.GetProperty("verdict").GetString() == "undetermined"), $"HTML memberSlots：N_u {slotNu}、D/C {s14a.GetProperty("dc").GetDouble():F5}、網格 D/C 著色 {m14a.StressRatio:F5}；無結果桿件數值為 null、未判定");
                    var barNodes = root.GetProperty("colorbars");
                    var cba7 = barNodes.GetProperty("7");
                    // The colorbars are keyed by mode number as a string. Mode 1 needs a mark at v
                    // = 1.0, and mode 7 must be unavailable. FindLanguageLeaks must find nothing
                    // in mode 7's reason or mode 1's title for "en".
                    this.collector.AddPart(System.Linq.Enumerable.Any(barNodes.GetProperty("1").GetProperty("marks").EnumerateArray(), (System.Text.Json.JsonElement m) => { return System.Math.Abs(m.GetProperty("v").GetDouble() - 1.0d) < 1e-12; }) && !cba7.GetProperty("available").GetBoolean() && Engine3dGateChecks.FindLanguageLeaks(cba7.GetProperty("reason").GetString() ?? "", "en", "reason").Count == 0 && Engine3dGateChecks.FindLanguageLeaks(barNodes.GetProperty("1").GetProperty("title").GetString() ?? "", "en", "title").Count == 0, $"HTML 色階尺：模式 1「{barNodes.GetProperty("1").GetProperty("title").GetString()}」含 1.00 線；模式 7 無資料「{cba7.GetProperty("reason").GetString()}」");

                    // All AddPart results are reported as a single check. ok stays false after any
                    // failed part, and the details are joined with full-width semicolons.
                    check("Gate14_QuantitativeColorbarAndMemberSlot", this.collector.ok, string.Join("；", this.collector.parts));
                }
            }
            catch (System.Exception ex)
            {
                // On failure the exception is handed to the builder, so the awaiting caller
                // observes it.
                this.machineState = -2;
                this.collector = null;
                this.scene = default(System.Text.Json.JsonElement);
                this.builder.SetException(ex);
                return;
            }

            // Normal completion leaves the result for the caller only in the reported check, since
            // the task carries no value.
            this.machineState = -2;
            this.collector = null;
            this.scene = default(System.Text.Json.JsonElement);
            this.builder.SetResult();
        }

        /// <summary>
        /// The builder is told which boxed machine to resume.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
            this.builder.SetStateMachine(stateMachine);
        }
    }
    #endregion

    #region g2w3_selftest — Gen 2 wave-3 provenance/render-state headless gate

    private partial struct RunAllSelfTestsMachine : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        /// <summary>
        /// outDir is where the self-test writes its output. The bool builder reports the overall
        /// verdict of the run.
        /// </summary>
        public int machineState;
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool> builder;
        public MainWindow owner;
        public string outDir;
        /// <summary>
        /// The remaining fields hold per-wave pass and fail counts, logs and results, so they
        /// survive each await.
        /// </summary>
        private MainWindow.WiringAssertScope wiring;
        private System.Diagnostics.Stopwatch sw;
        private bool w1passed;
        private System.Collections.Generic.List<string> wave1Logs;
        private int wave1Pass;
        private int wave1Fail;
        private int w2passed;
        private int w2failed;
        private System.Collections.Generic.List<string> w2logs;
        private System.Collections.Generic.List<MainWindow.Gen2Wave3AssertionResult> w3results;
        private int w3passed;
        private int w3failed;
        /// <summary>
        /// There is one awaiter field per awaited result type, and each is reused when the machine
        /// resumes from that await.
        /// </summary>
        private System.Runtime.CompilerServices.TaskAwaiter waitAwaiter;
        private System.Runtime.CompilerServices.TaskAwaiter<System.ValueTuple<bool, System.Collections.Generic.List<string>>> wave1Awaiter;
        private System.Runtime.CompilerServices.TaskAwaiter<System.ValueTuple<int, int, System.Collections.Generic.List<string>>> wave2Awaiter;
        private System.Runtime.CompilerServices.TaskAwaiter<System.Collections.Generic.List<MainWindow.Gen2Wave3AssertionResult>> wave3Awaiter;
        private System.Runtime.CompilerServices.TaskAwaiter<UpdateSelfTestReport> updateCenterAwaiter;
    }
    #endregion
}
