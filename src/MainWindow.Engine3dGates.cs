/*
 * Drives the 3D scene view through set states to produce release screenshots and self-checks.
 * RunEngine3dShotsAsync runs the demo engine in three HUD languages and resizes the window. It
 * then points the camera at named nodes, saves control snapshots and trilingual HTML exports, and
 * finally puts the previous size and state back. RunGate13DesktopAsync and RunGate15OrthoAsync
 * render the scene under contrasting settings and compare PNGs by mean absolute pixel difference.
 * Each verdict and a detail string go to the supplied check callback. Gate 15 also writes its own
 * test images, world files, GeoTIFFs and tile cache, and compares NetGuard counters before and
 * after each basemap build.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;

namespace HydroStudio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 桌面出貨截圖：在<b>真實桌面 SceneView</b>上依序截取等高線、稜線三檔、水深與地形陰影貼圖，
        /// 匯出三語 HTML；另截深開挖成員卡與淹水示範，全部落在 <c>shotsDir</c>。
        /// </summary>
        private async Task RunEngine3dShotsAsync(string shotsDir, JsonNode appNode)
        {
            Directory.CreateDirectory(shotsDir);
            ShowPage(4);
            // All three envelopes are parsed up front. Only the default-language one feeds the
            // scene, while all three feed the HTML exports in step 4. The using declarations keep
            // their RootElements valid until the method ends.
            using var env = RunShotDemo("");
            using var envEn = RunShotDemo("en");
            using var envJa = RunShotDemo("ja");
            var sceneEl = env.RootElement.GetProperty("scene");
            // Camera targets are looked up by node name in the default-language scene, so these
            // strings must match the node names that run produces.
            var site = ShotNodeCenter(sceneEl, "整地");
            var wall = ShotNodeCenter(sceneEl, "3D 擋土牆：W-IND1");
            var pond = ShotNodeCenter(sceneEl, "水面");
            // Scene size, window size and window state are saved here and written back after the
            // last step.
            var oldW = Scene.Width;
            var oldH = Scene.Height;
            var winW = Width;
            var winH = Height;
            var winState = WindowState;
            // The window is forced to Normal at a fixed 1720×1060, and the scene's explicit size
            // is cleared to NaN so it follows the layout, so the snapshots share one window size.
            WindowState = WindowState.Normal;
            Width = 1720;
            Height = 1060;
            Scene.Width = double.NaN;
            Scene.Height = double.NaN;
            // View options are reset before and after loading: large font off, no drape, automatic
            // contour interval (-1, as Gate 13 also uses), standard edges, overlay 0 and no
            // selection. This keeps earlier interactive state out of the shots.
            Scene.SetReviewerLargeFontMode(false);
            Scene.Load(sceneEl);
            Scene.ClearOrthoDrape();
            Scene.ContourStep = -1;
            Scene.EdgeMode = 1;
            Scene.TacticalOverlayModeIndex = 0;
            Scene.ClearSelectionForShots();
            // Every state change is followed by WaitForRenderAsync before a snapshot is saved, so
            // the PNG shows the new state rather than the previous frame.
            await WaitForRenderAsync();
            // 0. 等高線
            Scene.SnapCamera(site.x, site.y, site.z, 5.5, -55, 32);
            await WaitForRenderAsync();
            Scene.SaveControlSnapshot(Path.Combine(shotsDir, "desktop_01_contours_auto.png"));
            // 1. 稜線 關閉/標準/高
            foreach (int mode in new[] { 0, 1, 2 })
            {
                // The same wall camera is used for all three modes, so the PNGs differ only in
                // edge drawing. The file suffix maps 0 to off, 1 to standard and 2 to high, and
                // mode 1 is set back after the loop.
                Scene.EdgeMode = mode;
                Scene.SnapCamera(wall.x, wall.y, wall.z, 1.2, -60, 30);
                await WaitForRenderAsync();
                Scene.SaveControlSnapshot(Path.Combine(shotsDir, "desktop_02_edges_" +
                    (mode == 0 ? "off" : mode == 1 ? "standard" : "high") + ".png"));
            }
            Scene.EdgeMode = 1;

            // 2. 水深（池面取最高水位）
            var waterAnim = Scene.Animations.FirstOrDefault(an => an.Name.StartsWith("滯洪池水位", StringComparison.Ordinal));
            var waterTrack = waterAnim?.Tracks.FirstOrDefault(tr => tr.Type == "translation" && tr.Values.Length > 0);
            if (waterAnim != null && waterTrack != null)
                Scene.Apply(waterAnim, waterTrack.Times[Enumerable.Range(0, waterTrack.Values.Length)
                    .OrderByDescending(i => waterTrack.Values[i][2]).First()]);
            Scene.SnapCamera(pond.x, pond.y, pond.z, 1.7, -70, 35);
            await WaitForRenderAsync();
            Scene.SaveControlSnapshot(Path.Combine(shotsDir, "desktop_03_water_depth.png"));
            // 3. 地形陰影貼圖＋等高線
            TacticalOrthoDrapeService.OrthoDrapeTexture? shadedRef = null;
            try
            {
                shadedRef = TacticalOrthoDrapeService.LoadFromLocalGeoreferencedImage(
                    WriteShadedReliefDrape(sceneEl, Path.Combine(shotsDir, "drape"), MapProjection.Code),
                    MapProjection.Code);
            }
            catch (InvalidDataException) { }
            if (shadedRef != null)
            {
                Scene.ApplyOrthoDrape(shadedRef, 1.0);
                Scene.SnapCamera(site.x, site.y, site.z, 5.5, -55, 32);
                await WaitForRenderAsync();
                Scene.SaveControlSnapshot(Path.Combine(shotsDir, "desktop_04_ortho_contours.png"));
            }

            // 4. 三語 HTML
            foreach (var (hl, en) in new[] { ("zh-TW", env), ("en", envEn), ("ja", envJa) })
            {
                var t = ShotTally(en.RootElement);
                InteractiveHtml3dExporter.ExportToFile(Path.Combine(shotsDir, "demo_" + hl + ".html"),
                    en.RootElement, appNode, new InteractiveHtml3dExporter.ExportMetadata
                    {
                        ProjectName = hl == "zh-TW" ? "示範高科技廠房整地"
                            : hl == "en" ? "Demo high-tech plant grading"
                            : "ハイテク工場の造成サンプル",
                        IsLicensed = true, HudLanguage = hl,
                        OrthoDrape = shadedRef,
                        ToolCount = ReferralBoardPanel.CoreToolCount(),
                        TotalChecks = t.Total, PassedChecks = t.Passed, FailedChecks = t.Failed, UndeterminedChecks = t.Undetermined
                    });
            }

            // 5. 深開挖：成員卡與色條截圖＋三語 HTML
            using (var bc = JsonDocument.Parse(Native.Run(Engine3dBracedCutToml, shotsDir, null, null)))
            {
                if (bc.RootElement.TryGetProperty("scene", out var bs)
                    && bs.TryGetProperty("members", out var bms))
                {
                    Scene.Load(bs);
                    Scene.EdgeMode = 1;
                    // A strut with a numeric dc must exist, since First throws otherwise. The pile
                    // is the first member with a null dc and is optional: with no match,
                    // FirstOrDefault returns a default JsonElement of kind Undefined, which the
                    // Object test below filters out.
                    var strut = bms.EnumerateArray().First(m =>
                        m.GetProperty("kind").GetString() == "strut" && m.GetProperty("dc").ValueKind == JsonValueKind.Number);
                    var pile = bms.EnumerateArray().FirstOrDefault(m => m.GetProperty("dc").ValueKind == JsonValueKind.Null);
                    // Here the camera target is given as fixed world coordinates rather than taken
                    // from a node.
                    Scene.SnapCamera(250012, 2650008, 94, 6, -60, 36);
                    // Overlay 1 with the strut selected gives the colour bar and member card shot.
                    // Selecting the pile then gives the no-data card.
                    Scene.TacticalOverlayModeIndex = 1;
                    Scene.SelectNodeByName(strut.GetProperty("node_name").GetString()!);
                    await WaitForRenderAsync();
                    Scene.SaveControlSnapshot(Path.Combine(shotsDir, "desktop_05_colorbar_member_card.png"));
                    if (pile.ValueKind == JsonValueKind.Object)
                    {
                        Scene.SelectNodeByName(pile.GetProperty("node_name").GetString()!);
                        await WaitForRenderAsync();
                        Scene.SaveControlSnapshot(Path.Combine(shotsDir, "desktop_06_member_card_no_data.png"));
                    }
                    // 無分析資料之圖例
                    Scene.TacticalOverlayModeIndex = 7;
                    await WaitForRenderAsync();
                    Scene.SaveControlSnapshot(Path.Combine(shotsDir, "desktop_07_legend_unavailable.png"));
                    Scene.TacticalOverlayModeIndex = 0;
                    // A single tally from the braced run's own envelope is shared by all three
                    // language exports, which carry no drape.
                    var bt = ShotTally(bc.RootElement);
                    // 三語 HTML
                    foreach (var hl in new[] { "zh-TW", "en", "ja" })
                        InteractiveHtml3dExporter.ExportToFile(Path.Combine(shotsDir, "demo_members_" + hl + ".html"),
                            bc.RootElement, appNode, new InteractiveHtml3dExporter.ExportMetadata
                            {
                                ProjectName = hl == "zh-TW" ? "深開挖支撐 3D" : hl == "en" ? "Braced excavation 3D" : "切梁式掘削 3D",
                                IsLicensed = true, HudLanguage = hl,
                                ToolCount = ReferralBoardPanel.CoreToolCount(),
                                TotalChecks = bt.Total, PassedChecks = bt.Passed, FailedChecks = bt.Failed, UndeterminedChecks = bt.Undetermined
                            });
                }
            }

            // 6. 淹水示範（examples/flood_demo/flood_demo.toml）
            var floodToml = FindRepoFile(Path.Combine("examples", "flood_demo", "flood_demo.toml"));
            // The flood shots and HTML are skipped when FindRepoFile's path does not exist.
            if (File.Exists(floodToml))
            {
                // The TOML is read as UTF-8 and run with its own folder as the directory argument,
                // unlike the braced case, which uses shotsDir.
                using var bf = JsonDocument.Parse(Native.Run(File.ReadAllText(floodToml, Encoding.UTF8), Path.GetDirectoryName(floodToml), null, null));
                if (bf.RootElement.TryGetProperty("scene", out var bfs))
                {
                    Scene.Load(bfs);
                    Scene.ClearSelectionForShots();
                    await WaitForRenderAsync();
                    // Overlays 3 and 5 are shot in turn with the mode number in the file name,
                    // then overlay 0 gives the base shot.
                    foreach (var mode in new[] { 3, 5 })
                    {
                        Scene.TacticalOverlayModeIndex = mode;
                        await WaitForRenderAsync();
                        Scene.SaveControlSnapshot(Path.Combine(shotsDir, $"desktop_08_field_mode{mode}.png"));
                    }
                    Scene.TacticalOverlayModeIndex = 0;
                    await WaitForRenderAsync();
                    Scene.SaveControlSnapshot(Path.Combine(shotsDir, "desktop_09_flood_mode0_base.png"));
                    var (ftot, fpass, ffail, fund) = ShotTally(bf.RootElement);
                    InteractiveHtml3dExporter.ExportToFile(Path.Combine(shotsDir, "demo_flood_zh-TW.html"),
                        bf.RootElement, appNode, new InteractiveHtml3dExporter.ExportMetadata
                        {
                            ProjectName = "flood_demo", IsLicensed = true, HudLanguage = "zh-TW",
                            ToolCount = ReferralBoardPanel.CoreToolCount(),
                            TotalChecks = ftot, PassedChecks = fpass, FailedChecks = ffail, UndeterminedChecks = fund
                        });
                }
            }

            // Puts back the scene size, window size and window state saved before the shots.
            Scene.Width = oldW;
            Scene.Height = oldH;
            Width = winW;
            Height = winH;
            WindowState = winState;
        }

        /// <summary>
        /// Gate_13（桌面）：等高線開關與自動等高距、水深貼圖、稜線關閉／標準／高對比三檔之桌面檢核。
        /// </summary>
        private async Task RunGate13DesktopAsync(string outDir, Action<string, bool, string> check)
        {
            // Output goes to desktop_m2 under outDir. laidOut records whether the scene is at
            // least 16×16, which the verdict requires.
            var dir = Path.Combine(outDir, "desktop_m2");
            Directory.CreateDirectory(dir);
            bool laidOut = Scene.ActualWidth >= 16 && Scene.ActualHeight >= 16;

            // ── 等高線：關閉與 1 m 之畫面須有差 ──
            Scene.ClearOrthoDrape();
            Scene.ContourStep = 0; // 關閉
            var c0 = Path.Combine(dir, "contour_off.png");
            var c1 = Path.Combine(dir, "contour_1m.png");
            Scene.ExportTactical4kPng(c0, false, false);
            Scene.ContourStep = 1;
            // The baked layer count is read after switching to 1 m and must be at least 1.
            int layers = Scene.SurfaceLayerCount;
            Scene.ExportTactical4kPng(c1, false, false);
            double contourDiff = MeanAbsPixelDiff(c0, c1);
            // 自動等高距須落在固定階序內
            Scene.ContourStep = -1;
            double autoIv = Scene.CurrentContourInterval();
            bool autoOk = new[] { 0.5, 1d, 2d, 5d, 10d, 20d, 50d, 100d }.Contains(autoIv);

            // ── 水深貼圖 ──
            var (dMin, dMax) = Scene.WaterDepthRange;
            bool waterOk = Scene.WaterDepthLayerCount >= 1 && dMax > dMin && dMin >= 0;
            // ── 稜線：關閉／標準／高對比 ──
            var shots = new List<string>();
            var counts = new List<int>();
            foreach (int mode in new[] { 0, 1, 2 })
            {
                // Counts and PNG paths are stored in mode order, so counts[i] and shots[i] both
                // belong to mode i.
                Scene.EdgeMode = mode;
                counts.Add(Scene.CreaseEdgeCount);
                string p = Path.Combine(dir, $"edges_{mode}.png");
                Scene.ExportTactical4kPng(p, false, false);
                shots.Add(p);
            }
            Scene.EdgeMode = 1; // 還原預設
            // d01 compares off with standard, and d12 compares standard with high contrast.
            double d01 = MeanAbsPixelDiff(shots[0], shots[1]), d12 = MeanAbsPixelDiff(shots[1], shots[2]);
            bool edgeOk = counts[0] == 0 && counts[1] > 0 && counts[2] == counts[1]
                && d01 > 0.05 && d12 > 0.05; // 關閉不畫；標準與高對比計數相同、畫面皆可辨
            // This is the method's only await. The exports above are not awaited.
            await Task.Yield();
            // The verdict ANDs every sub-condition. The detail string reports each measured value,
            // so a failure can be traced to the part that fell short.
            check("Gate13_DesktopContoursWaterEdges",
                laidOut && layers >= 1 && contourDiff > 0.05 && autoOk && waterOk && edgeOk,
                $"3D 頁 {Scene.ActualWidth:F0}×{Scene.ActualHeight:F0}；桌面等高線烘焙 {layers} 節點（1 m 與關閉之畫面平均差 {contourDiff:F2}；自動等高距 {autoIv} m）；水深貼圖 {Scene.WaterDepthLayerCount} 節點、水深 {dMin:F2}～{dMax:F2} m；" +
                $"稜線：關閉 {counts[0]}／標準 {counts[1]}／高對比 {counts[2]} 條，畫面差 {d01:F2}／{d12:F2}");
        }

        /// <summary>
        /// Gate_15（正射影像貼地形）：本機影像＋世界檔、GeoTIFF 內嵌地理參照、
        /// NLSC 底圖快取（未過期不連線／封閉模式只用快取）三組檢核，含桌面貼合與 HTML 匯出。
        /// </summary>
        private async Task RunGate15OrthoAsync(string outDir, Action<string, bool, string> check,
            JsonElement envelopeRoot, JsonNode appNode)
        {
            var dir = Path.Combine(outDir, "ortho");
            Directory.CreateDirectory(dir);
            string crs = MapProjection.Code;
            // Expected bounds as (minX, maxX, minY, maxY). The world file below puts the top-left
            // pixel centre at 254300.25, 2681479.75 with 0.5 m pixels, so the outer edge lies half
            // a pixel out at 254300, 2681480. 256 columns span 128 m to 254428, and 192 rows span
            // 96 m down to 2681384.
            var wb = (254300d, 254428d, 2681384d, 2681480d);
            // 測試影像＋世界檔（0.5 m 像元）
            var img = Path.Combine(dir, "drone_ortho.png");
            WriteTestOrthoPng(img, 256, 192);
            // World file lines, in order: x pixel size, two rotation terms, negative y pixel size,
            // then the X and Y of the top-left pixel centre. "R" with the invariant culture keeps
            // full precision and a dot separator.
            File.WriteAllText(Path.ChangeExtension(img, ".pgw"), string.Join("\n",
                new[] { 0.5, 0, 0, -0.5, 254300.25, 2681479.75 }.Select(v => v.ToString("R", CultureInfo.InvariantCulture))),
                Encoding.ASCII);
            // The .prj beside the image gives the projection as WKT naming EPSG 3826, so the load
            // below can match it against the project CRS.
            File.WriteAllText(Path.ChangeExtension(img, ".prj"),
                "PROJCS[\"TWD97 / TM2 zone 121\",GEOGCS[\"TWD97\",DATUM[\"Taiwan_Datum_1997\",SPHEROID[\"GRS 1980\",6378137,298.257222101,AUTHORITY[\"EPSG\",\"7019\"]],AUTHORITY[\"EPSG\",\"1026\"]],AUTHORITY[\"EPSG\",\"3824\"]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"central_meridian\",121],PARAMETER[\"scale_factor\",0.9999],PARAMETER[\"false_easting\",250000],UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"3826\"]]",
                Encoding.ASCII);
            TacticalOrthoDrapeService.OrthoDrapeTexture? local = null;
            string localMsg = "";
            // Only InvalidDataException and IOException are caught; their message is kept in
            // localMsg for the report. Any other exception leaves the gate.
            try { local = TacticalOrthoDrapeService.LoadFromLocalGeoreferencedImage(img, crs); }
            catch (Exception e) when (e is InvalidDataException or IOException) { localMsg = e.Message; }
            // Bounds are checked to 1e-9 here, against 1e-6 for the GeoTIFF below, along with the
            // pixel size and the normalized CRS.
            bool localMatches = local is not null
                && Math.Abs(local.WorldBounds.Item1 - wb.Item1) < 1e-9
                && Math.Abs(local.WorldBounds.Item2 - wb.Item2) < 1e-9
                && Math.Abs(local.WorldBounds.Item3 - wb.Item3) < 1e-9
                && Math.Abs(local.WorldBounds.Item4 - wb.Item4) < 1e-9
                && local.WidthPx == 256 && local.HeightPx == 192
                && local.CrsCode == TacticalOrthoDrapeService.NormalizeCrs(crs);
            // 不得猜之 4 情形：錯 CRS／無座標系／世界檔旋轉／無世界檔
            var negatives = new List<(string Case, string Expect, string Actual)>();
            // Asking for EPSG:3857 while the .prj declares the project CRS must be refused. The
            // expected message lists the normalized project CRS first, then EPSG:3857.
            Reject("crs3857", () => TacticalOrthoDrapeService.LoadFromLocalGeoreferencedImage(img, "EPSG:3857"),
                Engine3dText.OrthoCrsMismatch(TacticalOrthoDrapeService.NormalizeCrs(crs), "EPSG:3857"), null);
            // A copy with the world file but no .prj, and no declared CRS, has no coordinate system.
            Reject("noprj", () =>
            {
                string noPrj = Path.Combine(dir, "noprj.png");
                File.Copy(img, noPrj, true);
                File.Copy(Path.ChangeExtension(img, ".pgw"), Path.ChangeExtension(noPrj, ".pgw"), true);
                TacticalOrthoDrapeService.LoadFromLocalGeoreferencedImage(noPrj, crs);
            }, Engine3dText.OrthoCrsUnknown("noprj.png"), null);
            Reject("rotated", () =>
            {
                // The second term of this world file is 0.05, a rotation, which must be refused
                // with OrthoRotated. The image is copied to rotated.png so that this world file
                // sits beside it.
                string rotWld = Path.Combine(dir, "rotated.pgw");
                File.WriteAllText(rotWld, string.Join("\n", new[] { 0.5, 0.05, 0, -0.5, 254300.25, 2681480.0 }.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
                File.Copy(img, Path.ChangeExtension(rotWld, ".png"), true);
                TacticalOrthoDrapeService.LoadFromLocalGeoreferencedImage(Path.ChangeExtension(rotWld, ".png"), crs);
            }, Engine3dText.OrthoRotated, null);
            // A copy of the image with no world file beside it, so the loader has to report that
            // the world file is missing.
            Reject("noworld", () =>
            {
                // The expected message lists the three world-file names tried for noworld.png:
                // .pgw, .pngw and .wld.
                string noWorld = Path.Combine(dir, "noworld.png");
                File.Copy(img, noWorld, true);
                TacticalOrthoDrapeService.LoadFromLocalGeoreferencedImage(noWorld, crs);
            }, Engine3dText.OrthoWorldFileMissing("noworld.pgw, noworld.pngw, noworld.wld"), null);
            bool noGuess = negatives.All(n => n.Actual == n.Expect);

            // Records the message a load that must refuse actually gave; a load that does not
            // throw is recorded with an empty message. note, when given, is added to the case name.
            void Reject(string name, Action load, string expect, string? note)
            {
                string actual = "";
                try { load(); }
                catch (Exception e) when (e is InvalidDataException or IOException) { actual = e.Message; }
                negatives.Add((note is null ? name : name + " " + note, expect, actual));
            }

            // ── 桌面：貼合前後畫面須明顯不同 ──
            string before = Path.Combine(dir, "desktop_before.png"), after = Path.Combine(dir, "desktop_after.png");
            // Contours are switched off with the old step kept, so the before/after difference
            // comes only from the image. The step is put back after sampling.
            double keepIv = Scene.ContourStep;
            Scene.ContourStep = 0; // 關等高線，差異只來自影像
            Scene.ClearOrthoDrape();
            Scene.ExportTactical4kPng(before, false, false);
            // Gives the number of nodes draped, or 0 when the local load failed. UpdateLayout runs
            // before the second export.
            int nodes = local is not null ? Scene.ApplyOrthoDrape(local, 1.0) : 0;
            UpdateLayout();
            Scene.ExportTactical4kPng(after, false, false);
            double pixelDiff = MeanAbsPixelDiff(before, after);
            // UV 誤差與貼圖取色（紅塊／淺格）
            double uvErrMax = Scene.SurfaceUvMaxError();
            System.Windows.Media.Color? redColor = Scene.SampleSurfaceTexture(254308, 2681472);
            System.Windows.Media.Color? whiteColor = Scene.SampleSurfaceTexture(254340, 2681472);
            bool colorOk = IsNearColor(redColor, 230, 30, 30) && IsNearColor(whiteColor, 176, 150, 104);
            Scene.ContourStep = keepIv;
            bool desktopOk = nodes >= 1 && uvErrMax < 1e-6 && colorOk && pixelDiff > 0.5;

            // ── HTML ──
            string htmlPath = Path.Combine(dir, "ortho_local_en.html");
            InteractiveHtml3dExporter.ExportToFile(htmlPath, envelopeRoot, appNode,
                new InteractiveHtml3dExporter.ExportMetadata
                {
                    ProjectName = "Ortho drape check", IsLicensed = true, TotalChecks = 18, PassedChecks = 18,
                    HudLanguage = "en", OrthoDrape = local
                });
            // When the local load failed, the HTML check is not run and the not-loaded message is
            // reported instead.
            var (htmlOk, htmlMsg) = local is null ? (false, "本機影像未載入")
                : Engine3dGateChecks.CheckHtmlOrtho(File.ReadAllText(htmlPath, Encoding.UTF8), true, wb, local.AttributionFor("en"), 3 * 1024 * 1024);
            check("Gate15_OrthoDrape3dTerrain_LocalImage",
                localMatches && noGuess && desktopOk && htmlOk,
                $"本機影像＋世界檔範圍 {(localMatches ? "正確" : $"錯誤 {localMsg}")}；不得猜之 4 情形 {(noGuess ? "皆報錯" : string.Join(" / ", negatives.Where(n => n.Actual != n.Expect).Select(n => $"{n.Case}={n.Actual}")))}；" +
                $"桌面貼合 {nodes} 節點、UV 最大誤差 {uvErrMax:E1}、貼圖取色 紅塊 {redColor}／淺格 {whiteColor}、貼合前後畫面平均差 {pixelDiff:F1}；HTML：{htmlMsg}");

            // ── GeoTIFF 內嵌地理參照 ──
            string tiffDir = Path.Combine(dir, "geotiff");
            Directory.CreateDirectory(tiffDir);
            string tif3826 = Path.Combine(tiffDir, "ortho_3826.tif");
            string tif4326 = Path.Combine(tiffDir, "ortho_4326.tif");
            string tifNoGeo = Path.Combine(tiffDir, "ortho_nogeo.tif");
            // The EPSG:3826 GeoTIFF uses the same top-left corner and 0.5 m pixels as the PNG, so
            // it must give the same bounds without a .tfw. The EPSG:4326 one is in degrees, and
            // the third gets no georeference.
            WriteTestGeoTiff(tif3826, 256, 192, (254300, 2681480.0, 0.5, 0.5), true, 3826);
            WriteTestGeoTiff(tif4326, 256, 192, (121.2, 24.2, 0.000005, 0.000005), false, 4326);
            WriteTestGeoTiff(tifNoGeo, 256, 192, null, true, 3826);
            TacticalOrthoDrapeService.OrthoDrapeTexture? g3826 = null;
            string g3826Msg = "";
            try { g3826 = TacticalOrthoDrapeService.LoadFromLocalGeoreferencedImage(tif3826, crs); }
            catch (Exception e) when (e is InvalidDataException or IOException) { g3826Msg = e.Message; }
            bool geoMatches = g3826 is not null
                && Math.Abs(g3826.WorldBounds.Item1 - wb.Item1) < 1e-6
                && Math.Abs(g3826.WorldBounds.Item2 - wb.Item2) < 1e-6
                && Math.Abs(g3826.WorldBounds.Item3 - wb.Item3) < 1e-6
                && Math.Abs(g3826.WorldBounds.Item4 - wb.Item4) < 1e-6
                && g3826.WidthPx == 256 && g3826.HeightPx == 192
                && g3826.CrsCode == TacticalOrthoDrapeService.NormalizeCrs(crs);
            // The message with which loading a GeoTIFF is refused; empty when it loads.
            string RejectMsg(string path)
            {
                try { TacticalOrthoDrapeService.LoadFromLocalGeoreferencedImage(path, crs); return ""; }
                catch (Exception e) when (e is InvalidDataException or IOException) { return e.Message; }
            }
            string g3824Msg = RejectMsg(tif4326);
            string gNoGeoMsg = RejectMsg(tifNoGeo);
            // This mismatch message lists EPSG:4326 first, the reverse order of the crs3857 case.
            // The no-geo case passes when its message starts with the georef-failed text for that
            // file with an empty detail and mentions ModelPixelScale.
            bool geoCrsOk = g3824Msg == Engine3dText.OrthoCrsMismatch("EPSG:4326", TacticalOrthoDrapeService.NormalizeCrs(crs));
            string noGeoWant = Engine3dText.OrthoGeoTiffGeorefFailed("ortho_nogeo.tif", "");
            bool noGeoOk = gNoGeoMsg.StartsWith(noGeoWant, StringComparison.Ordinal)
                && gNoGeoMsg.Contains("ModelPixelScale", StringComparison.Ordinal);
            check("Gate15_OrthoDrape3dTerrain_GeoTiffEmbedded",
                geoMatches && geoCrsOk && noGeoOk,
                $"EPSG:3826 GeoTIFF（無 .tfw）範圍 {(geoMatches ? "與 PNG＋世界檔一致" : $"錯誤 {g3826Msg}")}；EPSG:4326 {(geoCrsOk ? "報座標系不一致" : $"＝{g3824Msg}")}；無地理參照標籤 {(noGeoOk ? "報錯" : $"＝{gNoGeoMsg}")}");

            // ── NLSC 底圖：未過期快取不得連線；刪去部分圖磚、其餘改為過期後，封閉模式只用快取 ──
            bool haveBounds = Scene.TryGetTerrainWorldBounds(out var tb);
            var (level, tiles, _) = TacticalOrthoDrapeService.PlanTiles(tb);
            string cacheRoot = Path.Combine(dir, "nlsc_cache");
            if (Directory.Exists(cacheRoot))
                Directory.Delete(cacheRoot, true);
            foreach (var (col, row) in tiles)
                WriteCachedTile(cacheRoot, "PHOTO3826", level, col, row, DateTime.UtcNow.AddDays(30));
            long out0 = NetGuard.OutboundAttempts;
            long sock0 = NetGuard.ActualSocketTransmissions;
            var online = await TacticalOrthoDrapeService.BuildFromNlscBasemapAsync(tb, "PHOTO3826", cacheRoot, crs, false, CancellationToken.None);
            long outDelta = NetGuard.OutboundAttempts - out0;
            long sockDelta = NetGuard.ActualSocketTransmissions - sock0;
            // The unsealed build must also use every planned tile and keep 1 to 64 tiles with at
            // most 2048 px per side. Its texture must be marked as not embeddable in exports.
            bool nlscOk = haveBounds && online.Texture != null
                && tiles.Count > 0 && tiles.Count <= 64
                && online.Texture.TilesUsed == tiles.Count
                && online.Texture.WidthPx <= 2048 && online.Texture.HeightPx <= 2048
                && outDelta == 0 && sockDelta == 0
                && !online.Texture.EmbeddingInExportPermitted;
            // Every third tile (indices 0, 3, 6 and so on) is deleted with its .exp file. The rest
            // get an expiry 30 days in the past, stored as UTC ticks. With 10 tiles, 4 are removed
            // and 6 stay expired, so cachedTiles is 6.
            int removed = 0;
            for (int n = 0; n < tiles.Count; n++)
            {
                var (col, row) = tiles[n];
                string tilePath = Path.Combine(cacheRoot, "PHOTO3826", level.ToString(CultureInfo.InvariantCulture), $"{col}_{row}.img");
                if (n % 3 == 0)
                {
                    File.Delete(tilePath);
                    File.Delete(tilePath + ".exp");
                    removed++;
                }
                else
                {
                    File.WriteAllText(tilePath + ".exp", DateTime.UtcNow.AddDays(-30).Ticks.ToString(CultureInfo.InvariantCulture));
                }
            }
            TacticalOrthoDrapeService.DrapeResult sealedResult;
            long sealedOut, sealedSock, sealedBlocked;
            // The same build runs inside the sealed test scope, with counters sampled inside it.
            // It must report cache-only use, use exactly the remaining tiles, expired ones
            // included, and make no attempts or socket transmissions. It must also raise the
            // PublicHydroGeoDataQuery block count by at least one.
            using (NetGuard.EnterTestScope(true, null, null, null))
            {
                long sOut0 = NetGuard.OutboundAttempts;
                long sSock0 = NetGuard.ActualSocketTransmissions;
                long sGate0 = NetGuard.GetChannelBlockedCount(OutboundChannelKind.PublicHydroGeoDataQuery);
                sealedResult = await TacticalOrthoDrapeService.BuildFromNlscBasemapAsync(tb, "PHOTO3826", cacheRoot, crs, false, CancellationToken.None);
                sealedOut = NetGuard.OutboundAttempts - sOut0;
                sealedSock = NetGuard.ActualSocketTransmissions - sSock0;
                sealedBlocked = NetGuard.GetChannelBlockedCount(OutboundChannelKind.PublicHydroGeoDataQuery) - sGate0;
            }
            int cachedTiles = tiles.Count - removed;
            bool sealedOk = sealedResult.SealedCacheOnly && sealedResult.Texture != null
                && sealedResult.Texture.TilesUsed == cachedTiles
                && sealedOut == 0 && sealedSock == 0 && sealedBlocked >= 1
                && sealedResult.Message == Engine3dText.NlscSealedCacheOnly(cachedTiles, tiles.Count);
            // The NLSC HTML is checked with embedding not expected and no bounds or attribution.
            // DescribeOrthoEmbedding on the same metadata must give the not-embedded notice.
            string nlscHtml = Path.Combine(dir, "ortho_nlsc_zh.html");
            var nlscMeta = new InteractiveHtml3dExporter.ExportMetadata
            {
                ProjectName = "Ortho drape check", IsLicensed = true, TotalChecks = 18, PassedChecks = 18,
                OrthoDrape = online.Texture
            };
            InteractiveHtml3dExporter.ExportToFile(nlscHtml, envelopeRoot, appNode, nlscMeta);
            var (nlscHtmlOk, nlscHtmlMsg) = Engine3dGateChecks.CheckHtmlOrtho(File.ReadAllText(nlscHtml, Encoding.UTF8), false, null, null, 3 * 1024 * 1024);
            bool notEmbeddedNote = InteractiveHtml3dExporter.DescribeOrthoEmbedding(nlscMeta) == Engine3dText.NlscNotEmbedded;
            check("Gate15_OrthoDrape3dTerrain_NlscOfflineAndSealed",
                nlscOk && sealedOk && nlscHtmlOk && notEmbeddedNote,
                $"層級 L{level}、圖磚 {tiles.Count} 張（≤ 64）、貼圖 {online.Texture?.WidthPx}×{online.Texture?.HeightPx}；未過期快取之連線嘗試 {outDelta}、實際連線 {sockDelta}；" +
                $"封閉模式：用快取 {sealedResult.Texture?.TilesUsed}/{tiles.Count}（缺 {removed}、其餘過期照用）、連線嘗試 {sealedOut}、實際連線 {sealedSock}、總閘門攔截 +{sealedBlocked}；HTML：{nlscHtmlMsg}；不內嵌提示 {(notEmbeddedNote ? "有" : "缺")}");
            // Leaves the scene draped with the local image when that load succeeded.
            if (local != null) Scene.ApplyOrthoDrape(local, 1.0);
        }
    }
}
