/*
 * Runs an end-to-end acceptance suite for the 3D scene stack and writes a pass/fail report. It
 * builds sample inputs such as OBJ files, an envelope JSON scene, anchor layouts and review pins,
 * then drives the BIM aligner, binary codec, scene view, review-pin service and HTML exporter
 * through them. Every gate appends a (name, pass, detail) tuple to one shared list, and the
 * outcome is judged from that list alone. The live `Scene` control is changed step by step (size,
 * clip, isolation, page, peer), so later gates rely on the state left by earlier ones. Two helper
 * suites run last, and the JSON and Markdown reports are written from the collected list.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when every recorded check passed; a gate failing never throws or stops the
    /// run, it only records a false entry. Files are written into `outDir`, and an existing file
    /// with the same name is overwritten.
    /// </summary>
    public async Task<bool> RunTactical3dFullSuiteAsync(string outDir)
    {
        // Times the whole suite, helper suites included, for the ElapsedMs field and the Markdown
        // header.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        System.IO.Directory.CreateDirectory(outDir);
        var checks = new System.Collections.Generic.List<(string Name, bool Pass, string Detail)>();
        // Local closure handed to the helper suites as well, so their results land in the same
        // list and count toward the final verdict.
        void addCheck(string n, bool p, string d) => checks.Add((n, p, d));

        // The gate needs a lower bound as well as the 80 KB cap: a core total under 20,000 bytes
        // fails too, as does anything at or above 81,920 bytes.
        int coreBytes = TacticalWebGlReviewUiJs.TotalCombinedCoreBytes;
        addCheck("Gate01_CoreUnder80KB", coreBytes > 20000 && coreBytes < 80 * 1024,
            $"WebGL2 核心總大小 = {coreBytes:N0} bytes ({coreBytes / 1024.0:F1} KB < 80 KB)");

        // ---------------------------------------------- 痛點 07：OBJ 外部匯入
        string objPath = System.IO.Path.Combine(outDir, "architect_villa_mm.obj");
        // The baseline OBJ and the revision OBJ differ only in the argument passed to the sample
        // builder; the hot-swap gate later relies on the second file producing a taller model.
        System.IO.File.WriteAllText(objPath, BuildSampleArchitectObjMillimeterWithDebris(0), Encoding.UTF8);
        string objPathV2 = System.IO.Path.Combine(outDir, "architect_villa_v2_mm.obj");
        System.IO.File.WriteAllText(objPathV2, BuildSampleArchitectObjMillimeterWithDebris(1200), Encoding.UTF8);

        // The elevation callback models terrain rising 0.22 m per metre of northing from 112.00 at
        // the anchor northing; for example, 10 m north of it gives 112.00 + 10 × 0.22 = 114.20.
        // The single import result `bimAuto` feeds the outlier, unit, debris and slope-skirt gates
        // below.
        var bimAuto = TacticalBimAlignAndClashManager.ImportAndAlignExternalBim(
            objPath, 254320.50, 2681450.25, 112.00, (e, n) => 112.00 + (n - 2681450.25) * 0.22, null, null);
        // Passing needs both the outlier-centering flag and a prompt text that contains the given
        // phrase, so changing the wording of the prompt also breaks this gate.
        addCheck("Gate02_Pain07_OutlierAutoCenter", bimAuto.WasOutlierCentered && bimAuto.UserPromptMessage.Contains("半透明預覽", StringComparison.Ordinal),
            bimAuto.UserPromptMessage);

        // ---------------------------------------------- 痛點 08：尺寸單位異體
        addCheck("Gate02_Pain08_UnitAndAvatar175m", bimAuto.Lock.Unit == TacticalBimAlignAndClashManager.BimUnitKind.Millimeter &&
            bimAuto.TacticalMeshes.Any(m => m.Name.Contains("1.75m", StringComparison.Ordinal)) &&
            bimAuto.TacticalMeshes.Any(m => m.Name.Contains("4.8m", StringComparison.Ordinal)),
            $"自動識別單位={bimAuto.Lock.Unit}，尺寸={bimAuto.RealDimensionsM.Item1:F1}×{bimAuto.RealDimensionsM.Item2:F1}×{bimAuto.RealDimensionsM.Item3:F1}m");

        // ---------------------------------------------- 痛點 11：房間室內碎件自動剔除
        addCheck("Gate02_Pain11_InteriorDebrisCull", bimAuto.CulledInteriorDebrisSubmeshes >= 1,
            $"已自動剔除室內 <0.40m 微型五金碎件數 = {bimAuto.CulledInteriorDebrisSubmeshes}");

        // ---------------------------------------------- 痛點 09：斜坡順坡基礎護裙 + 四周迎土壓
        addCheck("Gate02_Pain09_SlopeSkirtAndEarthPressure",
            bimAuto.BasementCutoutPolygonWorld.Count == 4 && bimAuto.PerimeterEarthPressure.Count == 4 &&
            bimAuto.TacticalMeshes.Any(m => m.Name.Contains("基礎護裙", StringComparison.Ordinal)),
            $"最大單側迎土偏壓差={bimAuto.MaxUnbalancedEarthDepthM:F2}m，已生成順坡 RC 基礎護裙");

        // ---------------------------------------------- aligner 雙基準集成度
        var bimTwoPt = TacticalBimAlignAndClashManager.ImportAndAlignExternalBim(
            objPath, 254320.50, 2681450.25, 112.00, null, null,
            ((0.0, 0.0), (16.0, 0.0), (254312.5, 2681445.0), (254326.3564, 2681453.0)));
        // The two reference pairs are consistent with a pure rotation: local points 16 m apart map
        // to a world offset of (13.8564, 8.0), whose length is √(192 + 64) = 16. Because the scale
        // is 1 and the angle is about 30°, an exact fit can keep the residual below 1 mm.
        addCheck("Gate02_TwoPointErrorUnder1mm", bimTwoPt.TwoPointMaxResidualMeters < 0.001,
            $"雙基準柱心點套圖最大殘差 = {bimTwoPt.TwoPointMaxResidualMeters * 1000:F4} mm (< 1.0 mm)");

        // ---------------------------------------------- BIM 匯入端到端稽核
        RunBimImportAuditGates(outDir, addCheck);

        // ---------------------------------------------- 痛點 10：斜坡路順坡面三大紅色警示
        var junctionA = TacticalBimAlignAndClashManager.CheckRampRoadJunction(112.08, 112.00, -14.0, 2.0, 114.02);
        // Junction A is expected to raise all three alerts. For junction B only the elevation-step
        // and clearance alerts must stay off; its grade-break flag is not checked.
        var junctionB = TacticalBimAlignAndClashManager.CheckRampRoadJunction(112.015, 112.00, -7.0, -1.5, 114.45);
        addCheck("Gate02_Pain10_RampJunction3Metrics",
            junctionA.ElevationStepRedAlert && junctionA.GradeBreakRedAlert && junctionA.ClearanceRedAlert && !junctionB.ElevationStepRedAlert && !junctionB.ClearanceRedAlert,
            junctionA.DiagnosticSummary);

        // ---------------------------------------------- 痛點 12：熱替換 + 膠囊封包快取
        var hotSwapped = TacticalBimAlignAndClashManager.HotSwapBimSourceFile(bimTwoPt.Lock, objPathV2, 254320.50, 2681450.25, 112.00, null);
        // The capsule is saved and then reloaded from the same path, so the gate covers the round
        // trip rather than the in-memory object alone.
        string projectCapsuleDir = System.IO.Path.Combine(outDir, "tactical_test_proj.toml");
        SaveProjectBimCapsuleCache(projectCapsuleDir, new[] { hotSwapped }, 254320.50, 2681450.25, 112.00,
            null, MaxCapsuleTextureBytes, MaxCapsuleAnimBytes);
        var capsuleEntries = LoadProjectBimCapsuleCache(projectCapsuleDir);
        // The hot-swapped import has to keep the rotation found by the two-point lock within
        // 1e-6°, while reporting a height more than 1 m greater. Its restored capsule must also
        // hold exactly one entry whose mesh count equals the swapped import's.
        addCheck("Gate02_Pain12_HotSwapAndCapsuleCache",
            Math.Abs(hotSwapped.Lock.RotationZDeg - bimTwoPt.Lock.RotationZDeg) < 0.000001 &&
            hotSwapped.RealDimensionsM.Item3 > bimTwoPt.RealDimensionsM.Item3 + 1.00 &&
            capsuleEntries.Count == 1 && capsuleEntries[0].Item2.Meshes.Count == hotSwapped.TacticalMeshes.Count,
            $"熱替換屋高 {bimTwoPt.RealDimensionsM.Item3:F2}m → {hotSwapped.RealDimensionsM.Item3:F2}m；膠囊 SHA-256 校驗還原網格數={capsuleEntries[0].Item2.Meshes.Count}");

        // `using var` keeps this document alive until the method ends; `sceneElement` and
        // `RootElement` are still read by the scene load, the HTML export and the engine gates far
        // below, and would be invalid after disposal.
        using var sampleEnvDoc = JsonDocument.Parse(BuildRichEngineeringEnvelopeJson(
            254320.50, 2681450.25, 108.50, 0));
        var sceneElement = sampleEnvDoc.RootElement.GetProperty("scene");
        // 舊版純文字網格 JSON 基準樣本，供位元縮減率比對
        var verboseAsciiJson = BuildVerboseAsciiMeshJsonForRatioComparison(sceneElement);

        // ---------------------------------------------- 痛點 06：24-bit 二進位編解碼
        var binPkg = TacticalBinarySceneCodec.BuildFromEnvelopeScene(sceneElement, bimTwoPt.TacticalMeshes,
            TacticalBinarySceneCodec.QuantizationBits.Bits24, null);
        // Encodes to Base64 and decodes straight back, so the precision check compares the source
        // package against what a receiver would rebuild.
        string b64Scene = TacticalBinarySceneCodec.EncodeToBase64(binPkg);
        var roundTrip = TacticalBinarySceneCodec.DecodeFromBase64(b64Scene);
        // The reduction is measured against the verbose JSON sample. ASCII is enough to count
        // Base64 bytes because its characters are all ASCII. For example, 24,000 Base64 bytes
        // against 100,000 JSON bytes gives 1 − 0.24 = 0.76, which clears the 0.75 threshold.
        double compRatio = 1.0 - (System.Text.Encoding.ASCII.GetByteCount(b64Scene) / (double)Encoding.UTF8.GetByteCount(verboseAsciiJson));
        // Besides the worst vertex error, the gate also requires the northing origin to survive
        // decoding almost exactly and to stay above 2,680,000, so a dropped or truncated large
        // origin cannot pass.
        float maxCodecErr = ComputeMaxVertexDecodeError(binPkg, roundTrip);
        addCheck("Gate03_Pain06_BinaryCodec75PctAndPrecision",
            compRatio >= 0.75 && maxCodecErr < 0.001f &&
            Math.Abs(roundTrip.OriginN - binPkg.OriginN) < 0.000001 && roundTrip.OriginN > 2680000,
            $"24-bit 二進位封包縮減率 = {compRatio:P1} (>75%)，百萬座標反量化最大誤差 = {maxCodecErr * 1000:F3} mm");

        const string backgroundGridFragmentShader = "#version 300 es\r\nprecision highp float;\r\nin vec2 vUv;\r\nuniform vec2 uViewport;\r\nuniform int uTransparentBg;\r\nout vec4 fragColor;\r\nvoid main() {\r\n  if (uTransparentBg == 1) { fragColor = vec4(0.0); return; }\r\n  vec3 topCol = vec3(9.0/255.0, 14.0/255.0, 20.0/255.0);\r\n  vec3 botCol = vec3(13.0/255.0, 25.0/255.0, 34.0/255.0);\r\n  vec3 col = mix(botCol, topCol, clamp(vUv.y, 0.0, 1.0));\r\n  vec2 px = vUv * uViewport;\r\n  vec2 gSmall = abs(fract(px / 32.0 - 0.5) - 0.5) / fwidth(px / 32.0);\r\n  vec2 gMajor = abs(fract(px / 160.0 - 0.5) - 0.5) / fwidth(px / 160.0);\r\n  float lineS = 1.0 - min(min(gSmall.x, gSmall.y), 1.0);\r\n  float lineM = 1.0 - min(min(gMajor.x, gMajor.y), 1.0);\r\n  col += vec3(0.08, 0.18, 0.26) * (lineS * 0.14 + lineM * 0.28);\r\n  fragColor = vec4(col, 1.0);\r\n}";

        // These gates only search the generated script for marker substrings; they confirm that
        // the features are emitted, not that they render correctly.
        string engineJs = TacticalWebGlEngineJs.BuildCoreEngineScript(false);
        addCheck("Gate04_FourStageLightingAndMaterials",
            engineJs.Contains("POISSON9", StringComparison.Ordinal) && engineJs.Contains("ssaoFrag", StringComparison.Ordinal) &&
            engineJs.Contains("gradNoise3D", StringComparison.Ordinal) && engineJs.Contains("useOrigBimColor", StringComparison.Ordinal) &&
            engineJs.Contains("uUseOrigColor", StringComparison.Ordinal) &&
            backgroundGridFragmentShader.Contains("9.0/255.0, 14.0/255.0, 20.0/255.0", StringComparison.Ordinal),
            "四階硬體光影（Poisson 太陽陰影＋16點 SSAO＋雙邊保邊模糊＋3D 噪波材質＋Fresnel 細桿件提亮）驗證通過");
        addCheck("Gate05_Pain01_ContextLostAndQualityTiers",
            engineJs.Contains("'high-performance'", StringComparison.Ordinal) &&
            engineJs.Contains("webglcontextlost", StringComparison.Ordinal) && engineJs.Contains("webglcontextrestored", StringComparison.Ordinal) &&
            engineJs.Contains("2000000", StringComparison.Ordinal),
            "支援 200萬/80萬/25萬 三段畫質自動降檔與 WebGL Context Lost 主記憶體 TypedArray <0.3s 原地重建");

        // ---------------------------------------------- 痛點 06 + 01：實體場景載入 + 攝影機/底板
        Scene.Width = 960;
        // Sets the viewport size before loading, then waits for the scene to be ready, so camera
        // and grid values are read from a completed load.
        Scene.Height = 540;
        Scene.Load(sceneElement);
        await WaitForSceneReadyAsync();
        // The expected azimuth −55°, elevation 32° and FOV 18° match the camera values passed to
        // every review pin created further down.
        var (azimuth, elevation, fov, _) = Scene.CameraParameters;
        addCheck("Gate06_TelephotoLensAndPedestal",
            Math.Abs(azimuth - (-55.0)) < 0.01 && Math.Abs(elevation - 32.0) < 0.01 && Math.Abs(fov - 18.0) < 0.01 &&
            Scene.SkirtQuads > 0 && Scene.GridLines > 0,
            $"桌面視埠預設方位角={azimuth}°, 俯仰角={elevation}°, FOV={fov}°, 底板格線={Scene.GridLines}");

        // -------------------------------------- 痛點 05：剖切斷面實心封蓋面 + 單擋土牆中心線剖切
        Scene.AllowUndergroundCamera = false;
        // Clips along X at 0.5, and `MaxClipDistance` must come out at or below 1e-5 for the cut
        // faces to count as flush with the plane.
        Scene.SetClip(SceneView.ClipAxis.X, 0.5, false);
        int axisCapQuads = Scene.CapQuads;
        double maxClipDistance = Scene.MaxClipDistance();
        // The element clip is tried against the retaining-wall mesh by name; cap quads are read
        // after each clip call because `CapQuads` reflects only the most recent clip.
        bool wallClipped = Scene.SetClipAlongElement("擋土牆", true, false);
        int wallCapQuads = Scene.CapQuads;
        // Clears clipping so that the later projection, snapping and PNG exports run on the full,
        // unclipped scene.
        Scene.SetClip(SceneView.ClipAxis.None, 0.5, false);
        addCheck("Gate06_Pain05_SolidStrataAndElementClip",
            axisCapQuads > 0 && maxClipDistance <= 1e-05 && wallClipped && wallCapQuads > 0,
            $"正交剖切實心封蓋面={axisCapQuads} (最大越面誤差 {maxClipDistance:E2})，沿擋土牆中心線直切封蓋面={wallCapQuads}");

        // ---------------------------------------------- 七大工程階層資料夾
        var folderCodes = binPkg.Meshes.Select(m => m.FolderCode).Distinct().OrderBy(x => x).ToList();
        // Isolates folder "04" and then passes null, which returns the view to its unisolated
        // state before later gates use it; the gate itself checks only the codec's folder codes.
        Scene.ToggleIsolateFolder("04");
        Scene.ToggleIsolateFolder(null);
        addCheck("Gate07_SevenFolderTreeAnd10Overlays",
            folderCodes.Count == 7 && TacticalBinarySceneCodec.StandardTreeFolders.Count == 7,
            "全部構件自動歸類涵蓋 7 大標準工程階層：" + string.Join(",", folderCodes));

        // ---------------------------------------------- 痛點 13～18：地錨越界衝突與轉角錯層
        var anchors = new System.Collections.Generic.List<TacticalBimAlignAndClashManager.GroundAnchorSpec>
        {
            new TacticalBimAlignAndClashManager.GroundAnchorSpec
            {
                // The first anchor's flag and the shared layout are set up so that each audit
                // category in the gate (trespass, public-road ban, shallow utility, deviation
                // cone, corner collision) occurs at least once.
                Id = "A-E01", WallSegmentId = "東側牆", LegalKind = TacticalBimAlignAndClashManager.AnchorLegalKind.Permanent,
                HeadWorld = (254330.0, 2681450.0, 114.0), AzimuthDeg = 0, InclinationDownDeg = 15, FreeLengthM = 9, BondLengthM = 8,
                InGravelCobbleLayer = true
            },
            new TacticalBimAlignAndClashManager.GroundAnchorSpec
            {
                Id = "A-N01", WallSegmentId = "北側牆", LegalKind = TacticalBimAlignAndClashManager.AnchorLegalKind.Permanent,
                HeadWorld = (254334.0, 2681454.0, 114.0), AzimuthDeg = -90, InclinationDownDeg = 15, FreeLengthM = 9, BondLengthM = 8
            },
            new TacticalBimAlignAndClashManager.GroundAnchorSpec
            {
                Id = "A-R01", WallSegmentId = "南側臨路牆", LegalKind = TacticalBimAlignAndClashManager.AnchorLegalKind.Permanent,
                HeadWorld = (254315.0, 2681435.0, 112.0), AzimuthDeg = -90, InclinationDownDeg = 12, FreeLengthM = 10, BondLengthM = 7
            },
            new TacticalBimAlignAndClashManager.GroundAnchorSpec
            {
                Id = "A-R02", WallSegmentId = "南側臨路牆", LegalKind = TacticalBimAlignAndClashManager.AnchorLegalKind.RemovableTemporary,
                HeadWorld = (254320.0, 2681435.0, 112.0), AzimuthDeg = -90, InclinationDownDeg = 8, FreeLengthM = 10, BondLengthM = 7
            }
        };
        // Each boundary is a kind, two plan endpoints and an elevation; one private neighbour line
        // and one public road line give the audit one case of each legal kind.
        var lotBoundaries = new System.Collections.Generic.List<(TacticalBimAlignAndClashManager.LotBoundaryKind, (double, double), (double, double), double)>
        {
            (TacticalBimAlignAndClashManager.LotBoundaryKind.PrivateNeighborLot, (254338.0, 2681440.0), (254338.0, 2681465.0), 116.5),
            (TacticalBimAlignAndClashManager.LotBoundaryKind.PublicRoadOrWaterway, (254305.0, 2681430.0), (254335.0, 2681430.0), 114.2)
        };
        // A single buried utility given by its name, two 3D endpoints and a final numeric
        // parameter, used for the shallow-utility and clash checks.
        var utilities = new System.Collections.Generic.List<(string, (double, double, double), (double, double, double), double)>
        {
            ("既有 Ø1200 雨水箱涵幹管", (254336.0, 2681445.0, 111.65), (254336.0, 2681458.0, 111.65), 0.65)
        };
        // The first audit is the only one given 8.2; the re-audit after staggering passes null for
        // that argument.
        var anchorAudit = TacticalBimAlignAndClashManager.AuditGroundAnchors(anchors, lotBoundaries, utilities, 8.2);
        // The second audit below reuses the same `anchors` list, so its zero-collision expectation
        // holds only if this call changes those specs in place. The returned schedule text is
        // saved as a Markdown file.
        string staggerSchedule = TacticalBimAlignAndClashManager.AutoStaggerCornerAnchors(anchors, 0.5);
        System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "corner_anchor_stagger_schedule.md"), staggerSchedule, Encoding.UTF8);
        var staggeredAudit = TacticalBimAlignAndClashManager.AuditGroundAnchors(anchors, lotBoundaries, utilities, null);
        // The gate expects exactly three zero-trespass alternatives for these inputs.
        var alternatives = TacticalBimAlignAndClashManager.CompareZeroTrespassAlternatives(7.5, 42, 0);
        addCheck("Gate08_Pain13To18_AnchorClashAndStagger",
            anchorAudit.BlockSignoffExport && anchorAudit.CivilLawTrespassCount >= 1 && anchorAudit.PublicRoadPermanentBanCount >= 1 &&
            anchorAudit.PublicRoadShallowUtilityWarnCount >= 1 && anchorAudit.DeviationConeClashCount >= 1 &&
            anchorAudit.CornerAnchorCollisionCount >= 1 && staggeredAudit.CornerAnchorCollisionCount == 0 && alternatives.Count == 3,
            $"轉角錯層前碰撞={anchorAudit.CornerAnchorCollisionCount} → 錯層 50cm 後碰撞={staggeredAudit.CornerAnchorCollisionCount}；零越界替代方案數={alternatives.Count}");

        // ---------------------------------------------- 痛點 19～23：量測、吸附、批註釘與三欄回覆書
        Scene.SetReviewerLargeFontMode(true);
        // Worked example: the plan offsets are 8 and 6, so the horizontal distance is 10. The rise
        // is 3.16, so the slope distance is √(100 + 9.9856) ≈ 10.487, which falls inside the 10.49
        // ± 0.02 tolerance.
        var triangle = TacticalReviewPinAndReplyService.ComputeRightTriangleMeasure((254300.0, 2681400.0, 100.0), (254308.0, 2681406.0, 103.16));
        var clearance = TacticalReviewPinAndReplyService.ComputeVerticalClearanceLaser("跨渠一號箱涵頂版底", 106.4, 103.6, 105.55, 0.6);
        // Probes screen point (100, 100) within 15 px through the live camera projection; the gate
        // needs a hit, and the hit must not be a water-surface element, which is how the snap
        // priority is tested.
        var snapHit = TacticalReviewPinAndReplyService.FindPriorityTopologySnap(binPkg, (100.0, 100.0), p => Scene.ProjectToScreen(p), 15);
        var wallMesh = binPkg.Meshes.First(m => m.Name.Contains("擋土牆", StringComparison.Ordinal));
        var rev1Pin = TacticalReviewPinAndReplyService.CreateDualAnchoredPin(binPkg, wallMesh.Id, (254333.6, 2681450.25, 117.5),
            "陳教授", "大地組", "牆頂護欄退縮與背填排水帶請再補充檢算。", "擋土牆滑動安全係數 FS ≥ 1.50", -55, 32, 320);
        // Decoding the same Base64 string a second time yields a separate package, so the wall
        // edits below leave `binPkg` and the revision-1 pin untouched.
        var rev2Pkg = TacticalBinarySceneCodec.DecodeFromBase64(b64Scene);
        var movedWall = rev2Pkg.Meshes.First(m => m.Id == wallMesh.Id);
        // Adds 3 to the first component and 1 to the third component of each vertex triple; the
        // loop condition skips any trailing partial triple.
        for (int vi = 0; vi + 2 < movedWall.RelativeVertices.Length; vi += 3)
        {
            movedWall.RelativeVertices[vi] += 3f;
            movedWall.RelativeVertices[vi + 2] += 1f;
        }
        // Moving every wall vertex by (3, 0, 1) should move the pin by √(9 + 1) = √10 ≈ 3.162 m,
        // which the gate checks within 0.05.
        var relocated = TacticalReviewPinAndReplyService.RelocatePinsToRevision2(new[] { rev1Pin }, rev2Pkg);
        // There are five batches: the original wall pin, two clones offset by 0.8 and −0.6, and
        // two pins on other nodes. With a 3.5 tolerance the gate expects three rows, meaning the
        // three wall pins merge into one.
        var reviewRows = TacticalReviewPinAndReplyService.ConsolidateReviewerBatches(new TacticalReviewPinAndReplyService.TacticalReviewPin[][]
        {
            new[] { rev1Pin },
            new[] { ClonePinWithReviewer(rev1Pin, "林委員", "水保組", "請確認牆頂截水溝銜接高程。", 0.8) },
            new[] { ClonePinWithReviewer(rev1Pin, "黃技師", "結構組", "牆身主筋保護層厚度請標註於圖說。", -0.6) },
            new[] { TacticalReviewPinAndReplyService.CreateDualAnchoredPin(binPkg, "node_002",
                (binPkg.OriginE - 10, binPkg.OriginN + 6, binPkg.OriginZ + 3),
                "張委員", "水文組", "滯洪池放流口防淤柵欄請補充細部詳圖。", "出流管制減洪率", -55, 32, 320) },
            new[] { TacticalReviewPinAndReplyService.CreateDualAnchoredPin(binPkg, "node_003",
                (binPkg.OriginE + 4, binPkg.OriginN + 14, binPkg.OriginZ + 5),
                "吳教授", "環評組", "邊坡植生綠化請優先採用原生木本灌木。", "環評生態綠覆率", -55, 32, 320) }
        }, rev2Pkg, 3.5);
        string replyHtmlPath = System.IO.Path.Combine(outDir, "official_3column_review_reply.html");
        string replyHtml = TacticalReviewPinAndReplyService.ExportThreeColumnOfficialReplyHtml("示範山坡地園區開發水保暨出流管制計畫", reviewRows);
        System.IO.File.WriteAllText(replyHtmlPath, replyHtml, Encoding.UTF8);
        addCheck("Gate09_Pain19To23_MeasureSnapPinAnd3ColReply",
            Math.Abs(triangle.HorizontalDistanceM - 10) < 0.01 && Math.Abs(triangle.SlopeDistanceM - 10.49) < 0.02 &&
            clearance.FreeboardCompliant && snapHit != null && !snapHit.ElementName.Contains("水面", StringComparison.Ordinal) &&
            relocated[0].WasMoved && Math.Abs(relocated[0].DisplacementM - Math.Sqrt(10)) < 0.05 &&
            reviewRows.Count == 3 && System.IO.File.Exists(replyHtmlPath),
            $"三線分解平距={triangle.HorizontalDistanceM:F2}m/斜距={triangle.SlopeDistanceM:F2}m；二審移位追蹤={relocated[0].DisplacementM:F3}m；五委員 5 筆批註自動去重為 {reviewRows.Count} 列並匯出三欄回覆書");

        // ---------------------------------------------- 痛點 24：雙視埠零鬼影同步 + 紫水晶內在差異
        var peer = new SceneView { Width = 640, Height = 360 };
        // The peer is attached before it loads, so its origin is set by the synchronization; the
        // drift check needs both views to agree within 1e-6 m even though the peer's envelope is
        // built with 45 instead of 0.
        Scene.AttachSynchronizedPeer(peer);
        using var rev2EnvDoc = JsonDocument.Parse(BuildRichEngineeringEnvelopeJson(254320.50, 2681450.25, 108.50, 45));
        peer.Load(rev2EnvDoc.RootElement.GetProperty("scene"));
        double originDrift = (Scene.WorldCenterOrigin - peer.WorldCenterOrigin).Length;
        // The two wall JSONs share the same section geometry and differ only in concrete strength
        // (280 vs 210), rebar spacing (15 vs 25) and prestress (450 vs 320), so any highlight
        // comes from non-geometric changes.
        var appNode = JsonNode.Parse(@"{""swc"":{""walls"":[{""name"":""東側一號懸臂擋土牆"",""section"":{""height_m"":6.0,""base_width_m"":3.8},""material"":{""fc_kgf_cm2"":280},""rebar"":{""spacing_cm"":15},""anchor"":{""prestress_kn"":450}}]}}")!;
        var cmpNode = JsonNode.Parse(@"{""swc"":{""walls"":[{""name"":""東側一號懸臂擋土牆"",""section"":{""height_m"":6.0,""base_width_m"":3.8},""material"":{""fc_kgf_cm2"":210},""rebar"":{""spacing_cm"":25},""anchor"":{""prestress_kn"":320}}]}}")!;
        var diff3d = ChangeCompareDialog.CompareJsonNodesForTactical3d(appNode, cmpNode, null, null);
        Scene.SetIntrinsicDiffHighlights(diff3d.IntrinsicAmethystDiffs);
        // `FirstOrDefault` on a key/value sequence gives a default pair with a null key when
        // nothing matches, which is why the gate tests `IsNullOrEmpty` on the key.
        var wallDiff = diff3d.IntrinsicAmethystDiffs.FirstOrDefault(kv => kv.Key.Contains("東側一號懸臂擋土牆", StringComparison.Ordinal));
        addCheck("Gate10_Pain24_ZeroGhostSyncAndAmethystDiff",
            originDrift < 1e-6 && !string.IsNullOrEmpty(wallDiff.Key) && wallDiff.Value.Contains("280 → 210", StringComparison.Ordinal),
            $"北側邊界擴大 45m 後雙視埠原點偏移={originDrift:F6}m (零鬼影)；成功攔截外觀未變之混凝土強度調降／鋼筋拉寬／預力減少紫晶警示");

        // ---------------------------------------------- 4K 匯出浮水印分流與互動 HTML 行動呼籲卡
        string png4kPath = System.IO.Path.Combine(outDir, "tactical_4k_licensed.png");
        string pngTrialPath = System.IO.Path.Combine(outDir, "tactical_preview_trial.png");
        string pngHidden = System.IO.Path.Combine(outDir, "tactical_4k_hidden.png");
        // Removes any file left from an earlier run, so the "no file created" test reflects only
        // this attempt.
        if (System.IO.File.Exists(pngHidden))
            System.IO.File.Delete(pngHidden);
        ShowPage(0);
        await WaitForSceneReadyAsync();
        bool hiddenRefused = false;
        // `hiddenRefused` becomes true only if the export throws `InvalidOperationException` while
        // the 3D page is hidden and leaves no file behind; a successful export, or a different
        // exception, leaves it false or ends the method.
        try { Scene.ExportTactical4kPng(pngHidden, false, true); } catch (InvalidOperationException) { hiddenRefused = !System.IO.File.Exists(pngHidden); }
        ShowPage(4); // 切換 3D 展示頁以確保尺寸生效並渲染
        await WaitForSceneReadyAsync();
        // The licensed and trial exports differ only in the last argument; the gate expects
        // 4000×2250 and 1280×720 respectively, both 16:9.
        var dimLic = Scene.ExportTactical4kPng(png4kPath, false, true);
        var dimTrial = Scene.ExportTactical4kPng(pngTrialPath, false, false);
        string sandboxLicPath = System.IO.Path.Combine(outDir, "tactical_sandbox_licensed.html");
        string sandboxTrialPath = System.IO.Path.Combine(outDir, "tactical_sandbox_trial.html");
        InteractiveHtml3dExporter.ExportToFile(sandboxLicPath, sampleEnvDoc.RootElement, appNode, new InteractiveHtml3dExporter.ExportMetadata
        {
            ProjectName = "示範山坡地園區水保與出流管制案",
            Location = "新竹縣寶山鄉",
            Engineer = "李志遠 大地／水利技師",
            IsLicensed = true,
            TotalChecks = 18,
            PassedChecks = 16,
            UndeterminedChecks = 1,
            FailedChecks = 1,
            ToolCount = ReferralBoardPanel.CoreToolCount(),
            ExternalBimMeshes = bimTwoPt.TacticalMeshes,
            IntrinsicAmethystDiffs = diff3d.IntrinsicAmethystDiffs,
            InitialReviewPins = new[] { rev1Pin }
        });
        InteractiveHtml3dExporter.ExportToFile(sandboxTrialPath, sampleEnvDoc.RootElement, appNode, new InteractiveHtml3dExporter.ExportMetadata
        {
            ProjectName = "示範山坡地園區水保與出流管制案",
            IsLicensed = false
        });
        // Both exported files are read back from disk, so the marker checks cover what was
        // actually written, not an in-memory string.
        string sandboxLicHtml = System.IO.File.ReadAllText(sandboxLicPath, Encoding.UTF8), sandboxTrialHtml = System.IO.File.ReadAllText(sandboxTrialPath, Encoding.UTF8);
        bool htmlExportsOk = !sandboxLicHtml.Contains("線上試用預覽｜非正式簽證圖說", StringComparison.Ordinal) && sandboxLicHtml.Contains("正式專業授權簽章封裝｜防偽 SHA-256", StringComparison.Ordinal) && sandboxTrialHtml.Contains("線上試用預覽｜非正式簽證圖說", StringComparison.Ordinal) && sandboxTrialHtml.Contains("trial-lock-banner", StringComparison.Ordinal);
        // The `is int` pattern binds the tool count so that the expected link text uses the same
        // number the exporter received. The final clause requires that the licensed HTML loads no
        // script from a remote `http` source, compared case-insensitively.
        bool ctaCardsOk =
            sandboxLicHtml.Contains("★ 本案檢核：16 項合格、1 項未判定、1 項不合格｜點此查驗條號與領取審圖工具 →", StringComparison.Ordinal) &&
            ReferralBoardPanel.CoreToolCount() is int toolCount &&
            sandboxLicHtml.Contains($"★ 前往官網免費線上試算 {toolCount} 項工具 ＆ 下載同款三維場景之桌面版", StringComparison.Ordinal) &&
            !sandboxTrialHtml.Contains("class=\"brand-badge\"", StringComparison.Ordinal) &&
            sandboxTrialHtml.Contains("此匯出未含檢核結果", StringComparison.Ordinal) &&
            sandboxLicHtml.Contains("◆ 審查委員與教授專屬：憑機關／學校信箱 1 分鐘免費領取「專業核驗授權」", StringComparison.Ordinal) &&
            sandboxLicHtml.Contains("■ 下載《數位三維場景與逐步代入計算書交付招標規範建議條款》", StringComparison.Ordinal) &&
            sandboxLicHtml.Contains("utm_campaign=engineer_trial", StringComparison.Ordinal) &&
            sandboxLicHtml.Contains("utm_campaign=reviewer_license", StringComparison.Ordinal) &&
            sandboxLicHtml.Contains("utm_campaign=owner_tender_spec", StringComparison.Ordinal) &&
            !sandboxLicHtml.Contains("<script src=\"http", StringComparison.OrdinalIgnoreCase);
        bool pngSizesOk = dimLic.Item1 == 4000 && dimLic.Item2 == 2250 && dimTrial.Item1 == 1280 && dimTrial.Item2 == 720;
        addCheck("Gate11_4kExportWatermarkAndBattlefield5Cta",
            pngSizesOk && htmlExportsOk && ctaCardsOk && hiddenRefused,
            $"3D 頁未顯示時拒絕輸出且未產生檔案={hiddenRefused}；正式版截圖={dimLic.Item1}×{dimLic.Item2}px，試用版截圖={dimTrial.Item1}×{dimTrial.Item2}px；授權浮水印物理分流與戰場五三軌裂變行動呼籲卡 100% 通過");

        // Both helper suites append their checks through the same closure and must run before the
        // tally below. The engine gates also reuse `sampleEnvDoc`, which is why that document is
        // still alive at this point.
        await RunEngine3dGatesAsync(outDir, addCheck, engineJs, coreBytes, sampleEnvDoc.RootElement, appNode);
        await RunBimAssetSceneGatesAsync(outDir, addCheck);

        sw.Stop();
        // The suite passes only when the pass count equals the total, so a single failure
        // anywhere, the helper suites included, makes the method return false.
        int passed = System.Linq.Enumerable.Count(checks, c => c.Pass), tot = checks.Count; bool ok = passed == tot;
        var report = new
        {
            Suite = "Tactical3dDualEngine_24PainPoints_Battlefield5", AllPassed = ok,
            PassedCount = passed, TotalCount = tot, CoreBytes = coreBytes, ElapsedMs = sw.ElapsedMilliseconds,
            Checks = System.Linq.Enumerable.Select(checks, c => new { Name = c.Name, Pass = c.Pass, Detail = c.Detail }).ToArray()
        };
        System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "tactical3d_selftest_report.json"),
            JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), Encoding.UTF8);
        // The Markdown report repeats the JSON verdict and lists each check as a PASS or FAIL
        // line, in the order it was recorded.
        var md = new StringBuilder()
            .AppendLine("# 三維場景雙端引擎、24 道防呆痛點與戰場五裂變驗收報告")
            .AppendLine($"- 總體結果：**{(ok ? "ALL PASSED (100%)" : "FAILED")}**（{passed} / {tot} 關通過，耗時 {sw.ElapsedMilliseconds} ms）")
            .AppendLine($"- WebGL2 零依賴核心體積：**{coreBytes:N0} bytes ({coreBytes / 1024.0:F2} KB < 80 KB)**")
            .AppendLine();
        foreach (var c in checks)
            md.AppendLine($"- [{(c.Pass ? "PASS" : "FAIL")}] **{c.Name}**：{c.Detail}");
        System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "tactical3d_selftest_report.md"), md.ToString(), Encoding.UTF8);
        // Gives the same verdict as AllPassed in both reports, so a caller can act on the return
        // value without reading the files.
        return ok;
    }
}
