/*
 * Runs a self-check of IFC import and reports it through the check callback. A sample IFC is
 * parsed by the native core, and the first wall's world bounds and the mesh count are checked. The
 * same file is then aligned through the C# manager with a two-point calibration and imported into
 * the scene. Host text is checked in three languages. When an envelope is given, the gate also
 * checks that its strut member has its own node and ends up in the binary scene package. All
 * results fold into one pass flag and one detail string.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// If bcEnv is null, sceneReason stays false, so the gate reports failure even when every IFC
    /// check passes.
    /// </summary>
    public async System.Threading.Tasks.Task RunGate12Async(JsonDocument bcEnv, Action<string, bool, string> check)
    {
        string sample = FindRepoFile(Path.Combine("crates", "hy-terrain", "tests", "data", "gate12_sample.ifc"));
        bool ok = false;
        string detail;
        try
        {
            using var doc = JsonDocument.Parse(Native.BimImportJson(sample, null));
            JsonElement root = doc.RootElement;
            bool coreOk = root.GetProperty("ok").GetBoolean() && root.GetProperty("units_applied").GetBoolean();
            // FirstOrDefault yields a default JsonElement with ValueKind Undefined when no IFCWALL
            // exists. Without a wall, min and max keep their extreme seeds and the bounds test
            // fails.
            JsonElement wall = root.GetProperty("meshes").EnumerateArray().FirstOrDefault(m => m.GetProperty("class").GetString() == "IFCWALL");
            double[] min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] max = new[] { double.MinValue, double.MinValue, double.MinValue };
            if (wall.ValueKind == JsonValueKind.Object)
                foreach (JsonElement v in wall.GetProperty("vertices").EnumerateArray())
                    for (int a = 0; a < 3; a++)
                    {
                        min[a] = Math.Min(min[a], v[a].GetDouble());
                        max[a] = Math.Max(max[a], v[a].GetDouble());
                    }
            // Each face of the wall box must match within 1e-6 m: x from 9.8 to 10.0, y from 21 to
            // 25, and z from 3 to 6.
            bool bounds = Math.Abs(min[0] - 9.8) < 0.000001 && Math.Abs(max[0] - 10.0) < 0.000001
                && Math.Abs(min[1] - 21.0) < 0.000001 && Math.Abs(max[1] - 25.0) < 0.000001
                && Math.Abs(min[2] - 3.0) < 0.000001 && Math.Abs(max[2] - 6.0) < 0.000001;
            int meshesBefore = root.GetProperty("meshes").GetArrayLength();
            // Theta is 30°, so the second target lies 10 m from (px, py) at that angle, about
            // (px+8.660, py+5.000). That makes the two point pairs a pure rotation plus
            // translation with no scale, and the residual must stay under 1 mm.
            double theta = Math.PI / 6.0;
            double px = 254300.0, py = 2681440.0;
            TacticalBimAlignAndClashManager.ImportedBimResult imported = TacticalBimAlignAndClashManager.ImportAndAlignExternalBim(
                sample, 254320.5, 2681450.25, 112.0, null, null,
                ((0.0, 0.0), (10.0, 0.0), (px, py), (px + 10 * Math.Cos(theta), py + 10 * Math.Sin(theta))));
            // Calibration requires meters at scale 1 with Z up, a first real dimension strictly
            // between 1 and 500, and a third strictly between 1 and 200.
            bool calibrated = imported.Lock.Unit == TacticalBimAlignAndClashManager.BimUnitKind.MeterSourceLocal
                && imported.Lock.ScaleToMeter == 1.0
                && imported.Lock.UpAxis == TacticalBimAlignAndClashManager.BimUpAxis.ZUp
                && imported.RealDimensionsM.Item1 is > 1 and < 500
                && imported.RealDimensionsM.Item3 is > 1 and < 200;

            int beforeImports = Scene.ImportedBimModels.Count;
            Scene.ImportExternalBimModelToScene(sample);
            // The model count must rise by exactly one, and the extension test uses an upper-case
            // name.
            bool hostImport = Scene.ImportedBimModels.Count == beforeImports + 1 && SceneView.AcceptsBimFile("model.IFC");
            // Every language must mention .ifc in both the empty-scene hint and the hot-swap
            // filter.
            bool hostText = new[] { "zh-TW", "en", "ja" }.All(lang => InteractiveHtml3dExporter.InLang(lang,
                () => SceneViewText.EmptyScene.Contains(".ifc", StringComparison.Ordinal)
                    && SceneViewText.HotSwapDialogFilter.Contains("*.ifc", StringComparison.Ordinal)));
            bool sceneReason = false;
            string beamLine = "無深開挖結果";
            if (bcEnv is not null)
            {
                if (bcEnv.RootElement.TryGetProperty("scene", out JsonElement scene) && scene.TryGetProperty("members", out JsonElement sm))
                {
                    // First throws InvalidOperationException when there is no strut or no matching
                    // node; the catch below turns that into a failing detail.
                    JsonElement strut = sm.EnumerateArray().First(m => m.GetProperty("kind").GetString() == "strut");
                    string node = strut.GetProperty("node_name").GetString()!;
                    JsonElement sn = scene.GetProperty("nodes").EnumerateArray().First(n => n.GetProperty("name").GetString() == node);
                    List<(double x, double y, double z)> vertices = sn.GetProperty("mesh").GetProperty("vertices").EnumerateArray()
                        .Select(v => (v[0].GetDouble(), v[1].GetDouble(), v[2].GetDouble())).ToList();
                    double wAxis = vertices.Max(v => v.x) - vertices.Min(v => v.x);
                    double hAxis = vertices.Max(v => v.y) - vertices.Min(v => v.y);
                    double length = vertices.Max(v => v.z) - vertices.Min(v => v.z);
                    // Sorting the three extents puts the cross-section first whatever the member's
                    // orientation. For example, extents 0.3, 8.0 and 0.3 give [0.3, 0.3, 8.0].
                    double[] section = new[] { wAxis, hAxis, length }.OrderBy(v => v).ToArray();
                    // This counts members whose node_name matches some scene node; it must equal
                    // the member count.
                    int nodeCount = sm.EnumerateArray().Count(m => scene.GetProperty("nodes").EnumerateArray()
                        .Any(n => n.GetProperty("name").GetString() == m.GetProperty("node_name").GetString()));
                    TacticalBinarySceneCodec.TacticalScenePackage package = TacticalBinarySceneCodec.BuildFromEnvelopeScene(scene, null, TacticalBinarySceneCodec.QuantizationBits.Bits24, null);
                    // The strut passes with at least 24 vertices, both section sides within 0.06
                    // of 0.3 m, and a package mesh named after its node.
                    sceneReason = vertices.Count >= 24 && Math.Abs(section[0] - 0.3) < 0.06 && Math.Abs(section[1] - 0.3) < 0.06
                        && nodeCount == sm.GetArrayLength() && package.Meshes.Any(m => m.Name == node);
                    beamLine = $"內撐 {strut.GetProperty("member_id").GetString()}（{strut.GetProperty("section_label").GetString()}）節點頂點 {vertices.Count}、斷面外包 {section[0]:F3}×{section[1]:F3} m、長 {section[2]:F2} m；桿件 {sm.GetArrayLength()} 筆皆有獨立節點並封入 HYT3D2";
                }
            }
            // At least 7 meshes must come from the core parse.
            ok = coreOk && bounds && meshesBefore >= 7 && calibrated && imported.TwoPointMaxResidualMeters < 0.001
                && hostImport && hostText && sceneReason;
            detail = $"IFC（核心解析）{meshesBefore} 類、牆世界範圍 x {min[0]:F3}～{max[0]:F3}／y {min[1]:F3}～{max[1]:F3}／z {min[2]:F3}～{max[2]:F3} m；"
                + $"C# 單位 {imported.Lock.Unit}×{imported.Lock.ScaleToMeter}、{imported.Lock.UpAxis}；"
                + $"雙點套圖殘差 {imported.TwoPointMaxResidualMeters * 1000:F4} mm；拖放與構件樹 {(hostImport ? "有" : "缺")}、三語提示 {(hostText ? "有" : "缺")}；"
                + beamLine;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidDataException or EntryPointNotFoundException or DllNotFoundException or JsonException or KeyNotFoundException or InvalidOperationException or IOException)
        {
            detail = "失敗：" + ex.Message;
        }
        // Yielding means the check callback always runs as an asynchronous continuation rather
        // than synchronously inside the call.
        await System.Threading.Tasks.Task.Yield();
        check("Gate12_Lod300TrueHBeamAndIfcImport", ok, detail);
    }
}
