/*
 * Provides helpers for screenshot scripts: verdict tallies, running a bundled demo through the
 * native core, node centres, and a georeferenced shaded-relief image. ShotWorldVerts is the single
 * place where node vertices become world coordinates, and both the centre lookup and the relief
 * renderer use it. The renderer rasterizes the largest mesh as terrain on a 0.5 m grid and
 * overlays other nodes' colours where they are not below it. It then shades by slope and writes a
 * PNG with matching world and projection files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace HydroStudio;

/// <summary>截圖腳本用的 partial：判定統計、示範工程執行、節點中心與地形陰影圖。</summary>
public partial class MainWindow
{
    /// <summary>依 checks 陣列重算判定統計。</summary>
    private static (int Total, int Passed, int Failed, int Undetermined) ShotTally(JsonElement root)
    {
        // 判定數一律取自 core 的 checks 陣列。
        var checks = root.TryGetProperty("checks", out var ck) ? ck : default;
        return ExportCheckTallies(BuildChecks(checks).Select(r => r.Verdict));
    }

    /// <summary>讀 examples/{sub}/industrial_park_demo.toml 並交由 core 執行，回傳結果 JSON。</summary>
    private static JsonDocument RunShotDemo(string sub)
    {
        var p = FindRepoFile(Path.Combine("examples", sub, "industrial_park_demo.toml"));
        return JsonDocument.Parse(Native.Run(File.ReadAllText(p, Encoding.UTF8), Path.GetDirectoryName(p), null, null));
    }

    /// <summary>依名稱前綴取節點世界座標包圍盒中心。</summary>
    private static (double x, double y, double z) ShotNodeCenter(JsonElement scene, string prefix)
    {
        // Bounds start inverted so the first vertex sets them. If no node name starts with the
        // prefix they stay inverted, and the check below throws.
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue,
               maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (var n in scene.GetProperty("nodes").EnumerateArray())
        {
            // This is an ordinal prefix match, so every matching node joins one box; for example,
            // prefix "wall" merges "wall_1" and "wall_2".
            if (!(n.GetProperty("name").GetString() ?? "").StartsWith(prefix, StringComparison.Ordinal)) continue;
            foreach (var w in ShotWorldVerts(n))
            {
                var (x, y, z) = w;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
            }
        }
        if (minX > maxX) throw new InvalidDataException($"截圖用示範專案缺節點「{prefix}」");
        return ((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
    }

    /// <summary>節點頂點＝mesh 相對於 origin 的世界做 Z 旋轉再加上 origin。</summary>
    private static IEnumerable<(double x, double y, double z)> ShotWorldVerts(JsonElement n)
    {
        var org = n.GetProperty("origin");
        double ox = org[0].GetDouble(), oy = org[1].GetDouble(), oz = org[2].GetDouble();
        // A missing or non-numeric rotation counts as zero, which leaves the vertices unrotated.
        double rz = n.TryGetProperty("rotation_z_deg", out var rd) && rd.ValueKind == JsonValueKind.Number
            ? rd.GetDouble() * Math.PI / 180 : 0;
        double c = Math.Cos(rz), s = Math.Sin(rz);
        foreach (var v in n.GetProperty("mesh").GetProperty("vertices").EnumerateArray())
        {
            double lx = v[0].GetDouble(), ly = v[1].GetDouble();
            // Rotation is about the node origin in the XY plane only, and Z is just shifted. For
            // example, at 90° a local (1,0,h) lands at (ox, oy+1, oz+h).
            yield return (ox + lx * c - ly * s, oy + lx * s + ly * c, oz + v[2].GetDouble());
        }
    }

    /// <summary>從 core 的場景節點彩現 Shaded relief：以頂點最多之節點為地形本體，
    /// 其餘節點依 rgba 疊色，並以法向計算西北向光源之明暗；附 PGW 世界檔＋.prj。</summary>
    private static string WriteShadedReliefDrape(JsonElement scene, string dir, string crsCode)
    {
        Directory.CreateDirectory(dir);
        var nodes = scene.GetProperty("nodes").EnumerateArray().ToList();
        // 本體＝mesh 頂點數最多者。
        var body = nodes.OrderByDescending(n => n.GetProperty("mesh").GetProperty("vertices").GetArrayLength()).First();
        (double x, double y, double z)[] bv = ShotWorldVerts(body).ToArray();
        var minE = bv.Min(v => v.x); var maxE = bv.Max(v => v.x);
        var minN = bv.Min(v => v.y); var maxN = bv.Max(v => v.y);
        // Cells are 0.5 m squares covering the body's extent; for example, a 10.2 m east–west span
        // gives ceil(20.4) = 21 columns.
        int W = (int)Math.Ceiling((maxE - minE) / 0.5);
        int H = (int)Math.Ceiling((maxN - minN) / 0.5);
        var zt = Enumerable.Repeat(double.NaN, W * H).ToArray();          // 地形高程
        var zc = Enumerable.Repeat(double.NegativeInfinity, W * H).ToArray(); // 各格目前最高曲面
        var cc = new (double r, double g, double b, double a)[W * H];     // 節點色彩（rgba）
        bool UseTerrain(double z, int idx) => double.IsNaN(zt[idx]) || zc[idx] >= z - 0.3;  // 地形不被其他網格壓掉
        // Rasterizes one node's triangles into the shared grids. Each triangle visits the cells of
        // its bounding box and keeps the cells whose centres pass a tolerant point-in-triangle
        // test. It interpolates height there and then writes either terrain height or overlay
        // colour.
        void Soft(JsonElement n, (double x, double y, double z)[] verts, bool terrain,
            (double r, double g, double b, double a) col)
        {
            // The node's own triangles index its vertices.
            foreach (var tri in n.GetProperty("mesh").GetProperty("triangles").EnumerateArray())
            {
                (double x, double y, double z) P(int ii) => verts[tri[ii].GetInt32()];
                double Area((double x, double y, double z) a, (double x, double y, double z) b, (double x, double y, double z) c)
                    => Math.Abs((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y)) / 2;
                var t = (P(0), P(1), P(2));
                var ei = (int)Math.Floor((Math.Min(t.Item1.x, Math.Min(t.Item2.x, t.Item3.x)) - minE) / 0.5);
                var wi = (int)Math.Floor((Math.Max(t.Item1.x, Math.Max(t.Item2.x, t.Item3.x)) - minE) / 0.5);
                var sn = (int)Math.Floor((Math.Min(t.Item1.y, Math.Min(t.Item2.y, t.Item3.y)) - minN) / 0.5);
                var nn = (int)Math.Floor((Math.Max(t.Item1.y, Math.Max(t.Item2.y, t.Item3.y)) - minN) / 0.5);
                for (int r = Math.Max(0, sn); r < Math.Min(H, nn + 1); r++)
                    for (int c = Math.Max(0, ei); c < Math.Min(W, wi + 1); c++)
                    {
                        int k = r * W + c;
                        // Non-terrain meshes are drawn only over cells that terrain has already
                        // filled, which is why the body is rasterized first.
                        if (!terrain && double.IsNaN(zt[k])) continue;          // 非地形網格：沒地形處不畫
                        var px = (minE + (c + 0.5) * 0.5, minN + (r + 0.5) * 0.5);
                        var area = Area(t.Item1, t.Item2, t.Item3);
                        var a1 = Area(t.Item1, t.Item2, (px.Item1, px.Item2, 0));
                        var a2 = Area(t.Item2, t.Item3, (px.Item1, px.Item2, 0));
                        var a3 = Area(t.Item3, t.Item1, (px.Item1, px.Item2, 0));
                        // The point-in-triangle test uses sub-areas: a cell is rejected only when
                        // one of the three sub-triangles exceeds the whole by more than 0.35 m²,
                        // so cells just outside the edges are also kept.
                        if (a1 > area + 0.35 || a2 > area + 0.35 || a3 > area + 0.35) continue;
                        // Each vertex is weighted by the sub-area opposite it over the whole. At
                        // the centroid all three weights are 1/3, which gives the mean corner
                        // height.
                        var w0 = a2 / area; var w1 = a3 / area; var w2 = a1 / area;
                        var zInt = w0 * t.Item1.z + w1 * t.Item2.z + w2 * t.Item3.z;
                        // 全部網格共用同一最高曲面比較。
                        if (zInt <= zc[k]) continue;
                        zc[k] = zInt;
                        if (terrain && (UseTerrain(zInt, k)))
                        {
                            if (zInt > zt[k]) zt[k] = zInt;            // 地形取最高
                        }
                        else
                        {
                            // Opacity maps to an overlay weight: alpha 1 gives 1, alpha 0.81 gives
                            // 0.5, and alpha 0.62 or less gives zero or less. The strict
                            // comparison with a starting weight of 0 never stores those.
                            var wgt = 1 - (1 - Math.Clamp(col.a, 0, 1)) / (1 - 0.62);
                            if (wgt > cc[k].a) cc[k] = (col.r, col.g, col.b, wgt);  // 畫元件不重疊
                        }
                    }
            }
        }
        Soft(body, bv, terrain: true, (0, 0, 0, 0));                        // 本體＝地形
        foreach (var n in nodes)
        {
            var nm = n.GetProperty("name").GetString();
            if (nm is null || nm == body.GetProperty("name").GetString()) continue;        // 本體已先繪入
            var rgba = n.GetProperty("rgba");
            var col = (rgba[0].GetDouble(), rgba[1].GetDouble(), rgba[2].GetDouble(), rgba.GetArrayLength() > 3 ? rgba[3].GetDouble() : 1.0);
            Soft(n, ShotWorldVerts(n).ToArray(), terrain: false, col);
        }
        // 法向明暗（NW 太陽）
        var bgr = new byte[W * H * 3];
        var zMin = zt.Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Min();
        var zMax = zt.Where(v => !double.IsNaN(v)).DefaultIfEmpty(1).Max();
        double Zc(int c, int r) => Math.Clamp(c, 0, W - 1) is var cc2 && Math.Clamp(r, 0, H - 1) is var rr ? zMean(rr * W + cc2) : 0;
        // Empty cells read as the middle height so that slopes stay finite at the terrain edge. Zc
        // clamps coordinates, so border cells reuse their own row or column.
        double zMean(int k) => double.IsNaN(zt[k]) ? (zMin + zMax) / 2 : zt[k];
        for (int r = 0; r < H; r++)
            for (int c = 0; c < W; c++)
            {
                int k = r * W + c;
                var z = zt[k];
                // Central differences span two 0.5 m cells; for example, neighbours at 2.0 m and
                // 1.0 m give a slope of 1.
                var dx = (Zc(c + 1, r) - Zc(c - 1, r)) / (2 * 0.5);
                var dy = (Zc(c, r + 1) - Zc(c, r - 1)) / (2 * 0.5);
                var zr = 3.0; // 0.5 m 格距感光放大
                var nx = dx * zr; var ny = dy * zr; var nz = Math.Sqrt(nx * nx + ny * ny + 1);
                // The dot product with a fixed light vector is offset, scaled and clamped to
                // 0.3..1.25. Flat ground gets 0.35 + 0.9·0.7071 ≈ 0.99.
                var shade = 0.35 + 0.9 * ((-nx * -0.5 - ny * 0.5 + 1 * 0.7071) / nz); // NW light
                shade = Math.Clamp(shade, 0.3, 1.25);
                var normH = double.IsNaN(z) ? 0 : Math.Clamp((z - zMin) / Math.Max(1e-6, zMax - zMin), 0, 1);
                // Column and row are hashed into an integer whose top byte becomes a fixed
                // per-cell noise in -0.5..0.5, so the same grid always gets the same texture.
                int j2 = (c * 73856093 ^ r * 19349663) * unchecked((int)0x9E3779B1);
                double noise = ((uint)j2 >>> 24) / 255.0 - 0.5;
                double rr, g, b;
                rr = (56 + 100 * normH + 10 * noise) * shade;
                g = (90 + 52 * normH + 14 * noise) * shade;
                b = (50 + 44 * normH + 6 * noise) * shade;
                if (double.IsNaN(z)) { rr = g = b = 40; }      // 無地形處填灰
                // 節點色彩疊在地形上；僅限不低於地形之格。
                if (cc[k].a > 0 && (double.IsNaN(z) || (zc[k] >= z - 0.3)))
                {
                    // Overlay weight is at least 0.35 and overlay lighting stays within 0.85..1.1,
                    // so node colours vary less with slope than the terrain does.
                    var w = Math.Clamp(cc[k].a, 0.35, 1);
                    var ld = Math.Clamp(shade, 0.85, 1.1);
                    rr = rr * (1 - w) + cc[k].r * 255 * ld * w;
                    g = g * (1 - w) + cc[k].g * 255 * ld * w;
                    b = b * (1 - w) + cc[k].b * 255 * ld * w;
                }
                // Grid row r counts from the south, so it is written to image row H-1-r; with H =
                // 4, grid row 0 becomes image row 3.
                int ko = (H - 1 - r) * W + c;  // 影像列由北往南
                bgr[ko * 3] = (byte)Math.Clamp(b, 0, 255); bgr[ko * 3 + 1] = (byte)Math.Clamp(g, 0, 255);
                bgr[ko * 3 + 2] = (byte)Math.Clamp(rr, 0, 255);
            }
        var png = Path.Combine(dir, "shaded_relief_from_core_terrain.png");
        // The bitmap rows are stored with the northern edge (r=H-1) at the top, matching the
        // north-up origin that the world file declares.
        var bmp = System.Windows.Media.Imaging.BitmapSource.Create(W, H, 96, 96,
            System.Windows.Media.PixelFormats.Bgr24, null, bgr, W * 3);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using (var fs = File.Create(png)) enc.Save(fs);
        // The world file holds 0.5 m pixel width, two zero rotation terms and -0.5 m pixel height.
        // It then gives the centre of the top-left pixel, half a cell in from the west and north
        // edges. The "R" format with the invariant culture keeps a period as the decimal
        // separator.
        File.WriteAllText(Path.ChangeExtension(png, ".pgw"),
            string.Join("\n", new[] { 0.5, 0, 0, -0.5, minE + 0.25, minN + H * 0.5 - 0.25 }.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
        // 以 CRS 代碼寫最簡 .prj。
        var ansiCode = crsCode.StartsWith("EPSG:", StringComparison.OrdinalIgnoreCase)
            ? crsCode[5..] : crsCode;
        // An "EPSG:" prefix in any letter case is stripped for the authority code, so "EPSG:1234"
        // gives "1234", and a bare "1234" is used as is.
        File.WriteAllText(Path.ChangeExtension(png, ".prj"),
            $"PROJCS[\"{crsCode}\",AUTHORITY[\"EPSG\",\"{ansiCode}\"]]");
        return png;
    }
}
