/*
 * Runs automated acceptance checks on how the desktop 3D scene handles imported external BIM
 * models. The click handler acts only when an environment variable names a report path. It then
 * runs the wave-two self-test once, writes a Markdown report and shuts the application down with
 * an exit code that reflects the result. The two audit methods record named pass/fail results with
 * Chinese detail text through a callback. Both read and change the shared Scene, and they wait for
 * the renderer or a settle callback after each scene change before measuring.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Colors = System.Windows.Media.Colors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;
using System.Text.Json.Nodes;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Acts as the self-test entry point as well as a button handler. The test path runs only when
    /// the sender is the window itself, not a button, the report variable is set, and the test has
    /// not already started.
    /// </summary>
    private async void Gen2Wave2Btn_Click(object sender, RoutedEventArgs e)
    {
        if (!_gen2Wave2AutoStarted && sender is MainWindow w && !string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("HY_GEN2_WAVE2_SELFTEST_OUT")))
        {
            // The flag is set before the first await, so a second call that arrives during the
            // delay cannot start another run.
            _gen2Wave2AutoStarted = true;
            string outPath = Path.GetFullPath(System.Environment.GetEnvironmentVariable("HY_GEN2_WAVE2_SELFTEST_OUT")!);
            // Work files go in a "gen2_wave2_work" folder next to the report file. The temp folder
            // is used when the report path has no directory part.
            string tempDir = Path.GetDirectoryName(outPath) ?? Path.GetTempPath();
            string workDir = Path.Combine(tempDir, "gen2_wave2_work");
            Directory.CreateDirectory(workDir);

            try
            {
                // A short delay before the test begins, presumably to let the window finish its
                // startup work.
                await Task.Delay(180);
                var results = await w.RunGen2Wave2SelfTestAsync(workDir);
                int pass = results.Passed;
                int fail = results.Failed;
                var lines = results.Logs;

                var sb = new StringBuilder();
                sb.AppendLine($"# 第二代互動體驗【第二波：引擎四、引擎五、引擎二】自動化驗收報告");
                sb.AppendLine($"- 執行時間：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"- 通過項數：{pass}");
                sb.AppendLine($"- 失敗項數：{fail}");
                // The verdict is "ALL PASS" only when no check failed. A run with zero checks also
                // counts as a pass.
                sb.AppendLine($"- 總體判定：{(fail == 0 ? "ALL PASS" : "FAILED")}");
                sb.AppendLine();
                foreach (var l in lines) sb.AppendLine(l);

                Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
                File.WriteAllText(outPath, sb.ToString(), Encoding.UTF8);

                // Exit code 0 means every check passed and 1 means at least one failed. Code 2,
                // set in the catch block below, means the run threw an exception.
                Application.Current?.Shutdown(fail == 0 ? 0 : 1);
            }
            catch (Exception ex)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
                // When the run throws, the report file holds only the exception text, so a missing
                // summary in the report means the run crashed.
                File.WriteAllText(outPath, $"FATAL EXCEPTION:\n{ex}\n", Encoding.UTF8);
                Application.Current?.Shutdown(2);
            }
        }
    }
    /// <summary>
    /// Reloads the engineering scene and then hot-swaps an external model, measuring drift against
    /// values captured beforehand. qname names an imported BIM mesh and sname names a node with six
    /// skinned points, driven by the first animation state. Any measurement that cannot be taken
    /// stays NaN, and because every comparison with NaN is false, its gate fails.
    /// </summary>
    private async System.Threading.Tasks.Task RunOfflineBimAuditAsync(string qname, string sname, string outDir, System.Action<string, bool, string> check)
    {
        Point3D baselineCenter = Scene.WorldCenterOrigin;
        int importedCountBefore = Scene.ImportedBimModels.Count;
        int visualCountBefore = Scene.BimVisualCount;
        Point3D[] qw0 = SceneNodeWorld(qname);
        SceneView.AnimRt? art0 = AnimStatesArray?.FirstOrDefault();
        // The first animation state is applied at t=0 so the sname positions are a rest pose that
        // can be compared with the pose after the reload.
        if (art0 != null) Scene.Apply(art0, 0);
        Point3D[] sw0 = SceneNodeWorld(sname);
        // The rebuilt envelope is centred on the current world origin. The check below requires
        // the scene centre to move more than 1 m after loading, which shows the reload really
        // re-seated the scene.
        string envelope = BuildRichEngineeringEnvelopeJson(baselineCenter.X, baselineCenter.Y, baselineCenter.Z, 45);
        using JsonDocument doc = JsonDocument.Parse(envelope);
        Scene.Load(doc.RootElement.GetProperty("scene"));
        await WaitRendererReadyAsync();
        Point3D sceneCenter = Scene.WorldCenterOrigin;
        Point3D[] qw1 = SceneNodeWorld(qname);
        SceneView.AnimRt? art1 = AnimStatesArray?.FirstOrDefault();
        if (art1 != null) Scene.Apply(art1, 0);
        Point3D[] sw1 = SceneNodeWorld(sname);
        // Takes the largest distance between matching points before and after the reload, across
        // both nodes. For example, one vertex that moved 0.0005 m gives 5e-4, which is within the
        // 1e-3 gate. A change in the number of points, or an empty node, yields NaN.
        double maxDiff = qw0.Length == qw1.Length && sw0.Length == sw1.Length && qw0.Length > 0 && sw0.Length > 0
            ? qw0.Zip(qw1).Concat(sw0.Zip(sw1)).Max(p => (p.First - p.Second).Length) : double.NaN;

        // J_90FixReloadedMatches: animation displacement at t=1 unchanged after reload.
        double animDiff = double.NaN;
        if (art1 != null && sw1.Length == 6)
        {
            Scene.Apply(art1, 1.0);
            Point3D[] sw90 = SceneNodeWorld(sname);
            const double H = Math.PI * 0.5;
            // For each of the six points, the error is the largest single-axis gap between the
            // actual displacement at t=1 and AuditSkinExpectedShift for a quarter turn.
            animDiff = Enumerable.Range(0, 6).Max(i =>
            {
                (double dx, double dy, double dz) = AuditSkinExpectedShift(i, H);
                Vector3D d = sw90[i] - sw1[i];
                return Math.Max(Math.Abs(d.X - dx), Math.Max(Math.Abs(d.Y - dy), Math.Abs(d.Z - dz)));
            });
            // Restore base pose for any follow-up exports.
            Scene.Apply(art1, 0);
        }

        string bimExportPath = Path.Combine(outDir, "audit_bim_after_reload.html");
        InteractiveHtml3dExporter.ExportToFile(bimExportPath, doc.RootElement, null, new InteractiveHtml3dExporter.ExportMetadata
        {
            ProjectName = "BIM reload audit",
            IsLicensed = true,
            ExternalBimMeshes = Scene.ImportedBimModels.SelectMany(b => b.TacticalMeshes).ToList()
        });
        double exportDiff = double.NaN;
        // Finds the export id of the imported mesh whose name equals qname. An empty id matches no
        // package mesh, so exportDiff stays NaN.
        string offlineId = Scene.ImportedBimModels.SelectMany(b => b.TacticalMeshes).FirstOrDefault(m => m.Name == qname)?.Id ?? "";
        using (JsonDocument exportedDoc = Engine3dGateChecks.ReadPayload(File.ReadAllText(bimExportPath, Encoding.UTF8)))
        {
            // ReadPayload can return null, and then no package is decoded.
            TacticalBinarySceneCodec.TacticalScenePackage? pkg = exportedDoc != null
                ? TacticalBinarySceneCodec.DecodeFromBase64(exportedDoc.RootElement.GetProperty("binarySceneB64").GetString()!)
                : null;
            TacticalBinarySceneCodec.TacticalMeshEntry? m = pkg?.Meshes.FirstOrDefault(x => x.Id == offlineId);
            // Distance from a world point to the nearest exported vertex, placed by the package origin.
            double MeshVertexDifference(float[] rel, Point3D w) => Enumerable.Range(0, rel.Length / 3).Min(k =>
                new Vector3D(rel[k * 3] + pkg!.OriginE - w.X, rel[k * 3 + 1] + pkg.OriginN - w.Y, rel[k * 3 + 2] + pkg.OriginZ - w.Z).Length);
            // Runs only when the exported mesh has exactly three floats for each desktop vertex.
            // Each desktop vertex is matched to its nearest exported vertex, so the order of
            // vertices in the export does not matter.
            if (pkg != null && m != null && m.RelativeVertices.Length == qw1.Length * 3)
                exportDiff = Enumerable.Range(0, qw1.Length).Max(i => MeshVertexDifference(m.RelativeVertices, qw1[i]));
        }
        // The model and visual counts must be unchanged by the reload, and there must have been at
        // least one BIM visual to begin with.
        bool ok = Scene.ImportedBimModels.Count == importedCountBefore
            && Scene.BimVisualCount == visualCountBefore
            && visualCountBefore > 0
            && (sceneCenter - baselineCenter).Length > 1.0
            && maxDiff < 1e-3
            && animDiff < 1e-4
            && exportDiff < 2e-3;
        check("Gate02_Asset1118_DesktopKeepsBimAfterReload", ok,
            $"場景中心移動 {(sceneCenter - baselineCenter).Length:F2} m；外部模型 {importedCountBefore}→{Scene.ImportedBimModels.Count}、視圖網格 {visualCountBefore}→{Scene.BimVisualCount}；" +
            $"世界位置最大差 {maxDiff:E2} m；重新落座後動畫 90° 位移誤差 {animDiff:E2} m；離線 HTML 與桌面位置最大差 {exportDiff:E2} m");

        // ------------------------------------------------------------------
        // J_HotSwapReplacesMeshes (V1→V2 點對點位置熱交換)
        // V1/V2 以**剛性位移（東移 3 m）**合理對位；
        // 鎖卡以 V1 置中後的世界位置為準；熱交換套用 V1 的鎖卡，故 V2 世界位置=V1 死板東移 3 m，差值應 ≈ 0。
        var v1 = Scene.ImportExternalBimModelToScene(
            WriteAuditUvQuad(Path.Combine(outDir, "AuditSwapV1.gltf"), "AuditSwap", new double[] { 0, 0, 0 }, new double[] { 1, 1, 1, 1 }));
        // The mesh is found by its name suffix. If no mesh matches, the empty name yields no world
        // points and the later checks fail.
        string v1Name = v1.TacticalMeshes.FirstOrDefault(m => m.Name.EndsWith("AuditSwap", StringComparison.Ordinal))?.Name ?? "";
        Point3D[] v1w = SceneNodeWorld(v1Name);
        int visualCount = Scene.BimVisualCount;
        int importedCount = Scene.ImportedBimModels.Count;
        double v1TargetE = v1.Lock.TargetWorldE;
        // V2 is the same quad shifted 3 m east. It is swapped in under V1's lock record, so it
        // should reuse V1's placement rather than be centred again.
        var v2 = Scene.HotSwapExternalBimModel(v1.Lock.RecordId,
            WriteAuditUvQuad(Path.Combine(outDir, "AuditSwapV2.gltf"), "AuditSwap", new double[] { 3, 0, 0 }, new double[] { 1, 1, 1, 1 }));
        await WaitRendererReadyAsync();
        string v2Name = v2?.TacticalMeshes.FirstOrDefault(m => m.Name.EndsWith("AuditSwap", StringComparison.Ordinal))?.Name ?? "";
        Point3D[] v2w = SceneNodeWorld(v2Name);
        var sceneNodeNames = Scene.NodeNames;
        // For each of the four vertices, the error is the east offset minus 3 plus the absolute
        // north and up offsets. For example, x going from 10 to 13.00002 gives 2e-5, which passes
        // the 1e-4 gate.
        double diffV2vsV1East = v1w.Length == 4 && v2w.Length == 4
            ? Enumerable.Range(0, 4).Max(i => Math.Abs((v2w[i].X - v1w[i].X) - 3)
                                           + Math.Abs(v2w[i].Y - v1w[i].Y)
                                           + Math.Abs(v2w[i].Z - v1w[i].Z))
            : double.NaN;
        double otherAnimDiff = double.NaN;
        var art = AnimStatesArray?.FirstOrDefault();
        // Checks that the hot swap left the other model's animation intact, measured the same way
        // as animDiff, and then restores t=0.
        if (art != null)
        {
            Scene.Apply(art, 0.0);
            Point3D[] sw0b = SceneNodeWorld(sname);
            Scene.Apply(art, 1.0);
            Point3D[] sw1b = SceneNodeWorld(sname);
            otherAnimDiff = sw0b.Length == 6 && sw1b.Length == 6
                ? Enumerable.Range(0, 6).Max(i => { (double dx, double dy, double dz) = AuditSkinExpectedShift(i, Math.PI * 0.5); Vector3D d = sw1b[i] - sw0b[i]; return Math.Max(Math.Abs(d.X - dx), Math.Max(Math.Abs(d.Y - dy), Math.Abs(d.Z - dz))); })
                : double.NaN;
            Scene.Apply(art, 0.0);
        }
        // Because the node list must contain V2's name but not V1's, the two mesh names have to
        // differ. The visual count must also equal the total mesh count of all imported models, so
        // the swap left no orphaned visuals behind.
        bool hotSwap = v1.WasOutlierCentered && v2 != null
                       && v2.Lock.RecordId == v1.Lock.RecordId
                       && v2.Lock.TargetWorldE == v1TargetE
                       && sceneNodeNames.Contains(v2Name)
                       && !sceneNodeNames.Contains(v1Name)
                       && v1Name.Length > 0
                       && v2Name.Length > 0
                       && Scene.ImportedBimModels.Count == importedCount
                       && Scene.BimVisualCount == visualCount
                       && Scene.BimVisualCount == Scene.ImportedBimModels.Sum(b => b.TacticalMeshes.Count)
                       && diffV2vsV1East < 1e-4
                       && otherAnimDiff < 1e-4;
        check("Gate02_Asset1118_DesktopHotSwapReplacesMeshes", hotSwap,
            $"V1「{v1Name}」→ V2「{v2Name}」；視圖含 V2 {sceneNodeNames.Contains(v2Name)}、V1 已移除 {!sceneNodeNames.Contains(v1Name)}；" +
            $"外部模型 {importedCount}→{Scene.ImportedBimModels.Count}、視圖網格 {visualCount}→{Scene.BimVisualCount}；" +
            $"V2 位置＝V1 東移 3 m 之最大差 {diffV2vsV1East:E2} m（沿用原對位鎖，未重新置中）；其他模型動畫 90° 位移誤差 {otherAnimDiff:E2} m");
    }
    /// <summary>
    /// Deletes a freshly imported model, then imports another one, asserting on BIM counts after
    /// each step. Settle is awaited after each scene change so the counts reflect the updated view.
    /// </summary>
    private async System.Threading.Tasks.Task RunOfflineBimRemovalAuditAsync(
        string workDir,
        System.Func<System.Threading.Tasks.Task> Settle,
        System.Action<string, bool, string> Check)
    {
        // Appends a timestamped line to a debug file in workDir. Any write error is ignored, so
        // logging can never fail the audit.
        void OffDebug3D(string msg)
        {
            try
            {
                string path = Path.Combine(workDir, "SelfTest_Offline_BIM_Debug.txt");
                File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
            }
            catch { }
        }
        OffDebug3D("--- offline audit start ---");

        // 清掉上輪殘留，確保「移除前」的數字乾淨。
        var preODel = Scene.RemoveAllExternalBimModels();
        var preOMat = Scene.RegenerateAllMaterialSlots();
        var preOLoc = Scene.ApplyLocalTransformToAllExternalBimModels();
        var v3 = Scene.ImportExternalBimModelToScene(
            WriteAuditUvQuad(Path.Combine(workDir, "AuditSwapV3.gltf"), "AuditSwap", new double[] { 0, 0, 0 }, new double[] { 1, 1, 1, 1 }));
        OffDebug3D($"after import v3={v3.TacticalMeshes.Count}");

        // Builds a one-line summary of the BIM model, visual mesh and node-name counts, with at
        // most ten names from the view and ten from the imported models.
        string OffSceneState(string phase)
        {
            int bim = Scene.ImportedBimModels.Count;
            int visMeshes = Scene.BimVisualCount;
            int names = Scene.NodeNames.Count;
            string nVis = string.Join("|", Scene.NodeNames.Take(10));
            string nImp = string.Join("|", Scene.ImportedBimModels.SelectMany(m => m.TacticalMeshes).Select(m => m.Name).Take(10));
            return $"[{phase}] bimCount={bim} visualMeshes={visMeshes} nodeNames(vis/imp)=[{nVis}] meshNames(imp)=[{nImp}]";
        }
        OffSceneState("after import");

        // 側 2：移除 → 外部 BIM 模型消失、原本模型不受影響。
        int bimBefore = Scene.ImportedBimModels.Count;
        int visEditableBefore = Scene.BimVisualCount;
        int visTotalBefore = Scene.Meshes.Count;
        int animCountBefore = AnimStatesArray.Count;
        OffDebug3D($"pre-delete: bim={bimBefore} visibleEditable={visEditableBefore} visTotal={visTotalBefore}");
        var v3Lock = v3.Lock;  // 保留鎖卡資訊供稍後「再匯入」斷言使用
        bool deleted = Scene.DeleteImportedBimModel(v3.Lock.RecordId);
        await Settle();
        OffSceneState("after delete");
        int bimAfter = Scene.ImportedBimModels.Count;
        int visEditableAfter = Scene.BimVisualCount;
        int visTotalAfter = Scene.Meshes.Count;
        int animCountAfter = AnimStatesArray.Count;
        OffDebug3D($"post-delete: deleted={deleted} bimCount={bimAfter} visibleOnBimAfter={visEditableAfter} visTotalAfter={visTotalAfter} anims={animCountBefore}→{animCountAfter}");
        // Removal passes only when the delete call reports success and both the external model
        // count and the BIM visual count drop to zero.
        bool removed = deleted && bimAfter == 0 && visEditableAfter == 0;
        Check("Gate02_Asset1118_DesktopRemoveDeletesBim", removed,
            $"移除前：外部模型={bimBefore}、視圖含 BIM 網格={visEditableBefore}、總網格(不含 BIM)={visTotalBefore}、動畫頁數={animCountBefore}；" +
            $"移除後：外部模型={bimAfter}、視圖含 BIM 網格={visEditableAfter}、總網格(不含 BIM)={visTotalAfter}、動畫頁數={animCountAfter}；結果={(deleted ? "已移除" : "移除失敗")}");

        // D_1118TokenReimport：剛移除的資產可再匯入。
        var reimport = Scene.ImportExternalBimModelToScene(
            WriteAuditUvQuad(Path.Combine(workDir, "AuditSwapV4.gltf"), "AuditSwap", new double[] { 0, 0, 0 }, new double[] { 1, 1, 1, 1 }));
        await Settle();
        OffSceneState("after reimport v4");
        // The re-import must produce a lock whose content hash differs from the deleted V3 lock.
        // It must also leave exactly one external model, whose mesh count matches the view's BIM
        // visual count.
        bool reimported = reimport != null
                          && !string.Equals(reimport.Lock.ContentSha256, v3Lock.ContentSha256, StringComparison.Ordinal)
                          && Scene.ImportedBimModels.Count == 1
                          && Scene.BimVisualCount == reimport.TacticalMeshes.Count;
        Check("Gate02_Asset1118_DesktopTokenReimport", reimported,
            $"v4 記錄號「{reimport?.Lock.RecordId}」；模型數 {Scene.ImportedBimModels.Count}→1、視圖含 {Scene.BimVisualCount}（與 v4 網格數 {reimport?.TacticalMeshes.Count} 相同）");
    }
}
