using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace HydroStudio;

/// <summary>
/// MainWindow 的 partial：三維／BIM 驗收關卡共用之樣本產生、等待渲染、取色與差異量測，
/// 以及各關卡之串接（RunEngine3dGatesAsync、RunBimImportAuditGates、RunBimReloadAndHotSwapGatesAsync）。
/// </summary>
public partial class MainWindow
{
    /// <summary>3D 頁動畫清單（同場景動畫）。</summary>
    private List<SceneView.AnimRt> AnimStatesArray => Scene.Animations;

    /// <summary>動畫下拉選單目前所選之動畫。</summary>
    private SceneView.AnimRt? CurrentAnim => AnimBox.SelectedItem as SceneView.AnimRt;

    /// <summary>等版面、渲染與閒置工作都跑完。</summary>
    private async Task WaitForRenderAsync()
    {
        // UpdateLayout runs measure and arrange synchronously first, so the two dispatcher waits
        // below only have to drain work that layout queued.
        UpdateLayout();
        // An empty callback at Render priority completes only after pending items of higher
        // priority have run.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        // The ApplicationIdle wait comes second and also lets input and background work drain
        // before callers go on.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// This and the next name share the same wait and add no scene-specific readiness test.
    /// </summary>
    private Task WaitForSceneReadyAsync() => WaitForRenderAsync();

    private Task WaitRendererReadyAsync() => WaitForRenderAsync();

    /// <summary>自程式目錄往上找存放庫內之相對路徑；找不到時回傳以目前目錄為準之完整路徑。</summary>
    internal static string FindRepoFile(string relative)
    {
        // Walks from the program directory up to the root, so the nearest ancestor holding the
        // relative path wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string p = Path.Combine(dir.FullName, relative);
            if (File.Exists(p)) return p;
        }
        // The fallback resolves against the current directory, and the returned path may not
        // exist.
        return Path.GetFullPath(relative);
    }

    /// <summary>兩張圖每個 BGRA 通道之平均絕對差（0～255）；尺寸不同回 NaN。</summary>
    private static double MeanAbsPixelDiff(string pathA, string pathB)
    {
        static byte[] Load(string p, out int w, out int h)
        {
            using var fs = File.OpenRead(p);
            // Converting to Bgra32 gives both images four bytes per pixel whatever their file
            // format, so the comparison runs byte for byte over matching channels, alpha included.
            var bmp = new FormatConvertedBitmap(BitmapDecoder.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Bgra32, null, 0);
            w = bmp.PixelWidth; h = bmp.PixelHeight;
            var px = new byte[w * h * 4];
            bmp.CopyPixels(px, w * 4, 0);
            return px;
        }
        var a = Load(pathA, out int wa, out int ha);
        var b = Load(pathB, out int wb, out int hb);
        // An empty image would divide by zero below, so it also yields NaN.
        if (wa != wb || ha != hb || a.Length == 0) return double.NaN;
        long sum = 0;
        for (int i = 0; i < a.Length; i++) sum += Math.Abs(a[i] - b[i]);
        // Divides by the byte count, not the pixel count: a 2×2 pair with one channel off by 8
        // gives 8 / 16 = 0.5.
        return sum / (double)a.Length;
    }

    private static void SavePng(BitmapSource bmp, string path)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create does not create folders, and GetFullPath comes first so a bare file name
        // still yields a real directory rather than an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>測試正射影像：32 像素淺／深棋盤格，左上角一格為紅塊。</summary>
    private static byte[] TestOrthoPixels(int w, int h)
    {
        var px = new byte[w * h * 4];
        // Cell parity picks the shade: pixel (40, 10) lies in cell (1, 0), odd, so dark; the red
        // block replaces the light cell (0, 0).
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                (byte r, byte g, byte b) c = x < 32 && y < 32 ? ((byte)230, (byte)30, (byte)30) : ((x / 32 + y / 32) % 2 == 0 ? ((byte)176, (byte)150, (byte)104) : ((byte)96, (byte)80, (byte)56));
                int o = (y * w + x) * 4;
                // Bytes are stored B, G, R, A to match Bgra32.
                px[o] = c.b; px[o + 1] = c.g; px[o + 2] = c.r; px[o + 3] = 255;
            }
        return px;
    }

    private static void WriteTestOrthoPng(string path, int w, int h)
        => SavePng(BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, TestOrthoPixels(w, h), w * 4), path);

    /// <summary>
    /// 未壓縮 RGB GeoTIFF：georef 有值時寫 ModelPixelScale、ModelTiepoint 與 GeoKeyDirectory
    /// （投影座標系用 ProjectedCSTypeGeoKey，地理座標系用 GeographicTypeGeoKey）；null 時不寫任何地理參照標籤。
    /// </summary>
    private static void WriteTestGeoTiff(string path, int w, int h, (double X0, double Y0, double Sx, double Sy)? georef, bool projected, int epsg)
    {
        var bgra = TestOrthoPixels(w, h);
        var rgb = new byte[w * h * 3];
        // Reorders BGRA to RGB and drops alpha, because the strip holds three 8-bit samples per
        // pixel.
        for (int i = 0, j = 0; i < bgra.Length; i += 4, j += 3) { rgb[j] = bgra[i + 2]; rgb[j + 1] = bgra[i + 1]; rgb[j + 2] = bgra[i]; }
        var tags = new List<(ushort Tag, ushort Type, int Count, byte[] Data)>();
        byte[] U16(params ushort[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        byte[] U32(params uint[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        byte[] F64(params double[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        tags.Add((256, 4, 1, U32((uint)w)));
        tags.Add((257, 4, 1, U32((uint)h)));
        tags.Add((258, 3, 3, U16(8, 8, 8)));
        tags.Add((259, 3, 1, U16(1)));
        tags.Add((262, 3, 1, U16(2)));
        // The strip offset is known only after every data block is placed, so this placeholder is
        // overwritten once the layout is complete.
        tags.Add((273, 4, 1, U32(0))); // patched below
        tags.Add((277, 3, 1, U16(3)));
        tags.Add((278, 4, 1, U32((uint)h)));
        tags.Add((279, 4, 1, U32((uint)rgb.Length)));
        tags.Add((284, 3, 1, U16(1)));
        if (georef is { } g)
        {
            // The tiepoint ties raster (0, 0) to model (X0, Y0), and the scale gives Sx and Sy per
            // pixel.
            tags.Add((33550, 12, 3, F64(g.Sx, g.Sy, 0)));
            tags.Add((33922, 12, 6, F64(0, 0, 0, g.X0, g.Y0, 0)));
            ushort model = projected ? (ushort)1 : (ushort)2;
            // Geo keys go as four ushorts each, a header and three keys, so Count is 12; epsg is
            // cast to ushort and must fit 0 to 65535.
            tags.Add((34735, 3, 12, U16(1, 1, 0, 2, 1024, 0, 1, model, projected ? (ushort)3072 : (ushort)2048, 0, 1, (ushort)epsg)));
        }
        // Layout: header, IFD, tag data blocks, then the pixel strip.
        int ifdSize = 2 + tags.Count * 12 + 4;
        // The IFD follows the 8-byte header: ten tags give 2 + 120 + 4 = 126 bytes and data from
        // offset 134, thirteen tags with georef give 170.
        int dataOff = 8 + ifdSize;
        var blocks = new List<byte>();
        var entries = new List<byte>();
        int stripEntry = -1;
        for (int t = 0; t < tags.Count; t++)
        {
            var (tag, type, count, data) = tags[t];
            entries.AddRange(BitConverter.GetBytes(tag));
            entries.AddRange(BitConverter.GetBytes(type));
            entries.AddRange(BitConverter.GetBytes((uint)count));
            // Recorded after type and count, so the index points at this entry's 4-byte value
            // field.
            if (tag == 273) stripEntry = entries.Count;
            // Values of four bytes or fewer sit inline, zero-padded to the full field.
            if (data.Length <= 4) entries.AddRange(data.Concat(new byte[4 - data.Length]));
            else
            {
                entries.AddRange(BitConverter.GetBytes((uint)(dataOff + blocks.Count)));
                blocks.AddRange(data);
                // Pads each block to an even length, so the next block and the strip start on an
                // even offset.
                if (blocks.Count % 2 == 1) blocks.Add(0);
            }
        }
        uint stripOff = (uint)(dataOff + blocks.Count);
        var e = entries.ToArray();
        // The placeholder value sat inline, so it is patched directly in the serialized entries.
        BitConverter.GetBytes(stripOff).CopyTo(e, stripEntry);
        using var fs = File.Create(path);
        // Little-endian marker, 42, then the first IFD at offset 8, right after this header.
        fs.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 });
        fs.Write(BitConverter.GetBytes((ushort)tags.Count));
        fs.Write(e);
        // A zero next-IFD offset makes this the only directory.
        fs.Write(new byte[4]);
        fs.Write(blocks.ToArray());
        fs.Write(rgb);
    }

    /// <summary>寫一張圖磚快取（PNG）與其到期時間（UTC ticks）於 cacheRoot/layer/level/{col}_{row}.img(.exp)。</summary>
    private static void WriteCachedTile(string cacheRoot, string layer, int level, int col, int row, DateTime expiresUtc)
    {
        // level is formatted culture-invariant so the directory name does not change with the
        // locale.
        string path = Path.Combine(cacheRoot, layer, level.ToString(CultureInfo.InvariantCulture), $"{col}_{row}.img");
        WriteTestOrthoPng(path, 256, 256);
        // The sidecar holds the raw tick count, so a reader must parse it invariant and treat it
        // as UTC.
        File.WriteAllText(path + ".exp", expiresUtc.Ticks.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>BGRA 像素陣列於 (u, v) 之最近像元（v 向下），回傳 (r, g, b)。</summary>
    private static (byte, byte, byte) TexelAt(byte[] px, int w, int h, double u, double v)
    {
        // Clamping keeps u = 1.0 on the last texel: with w = 2, u = 0.75 gives x = 1 and u = 1.0
        // also gives x = 1.
        int x = Math.Clamp((int)(u * w), 0, w - 1), y = Math.Clamp((int)(v * h), 0, h - 1);
        int o = (y * w + x) * 4;
        return (px[o + 2], px[o + 1], px[o]);
    }

    /// <summary>2×2 稽核貼圖（列 0：紅、綠；列 1：藍、白）之 PNG Base64。</summary>
    private static string AuditQuadPngB64()
    {
        var px = new byte[16];
        for (int i = 0; i < 4; i++)
        {
            var (r, g, b) = AuditQuadTexels[i];
            px[i * 4] = b; px[i * 4 + 1] = g; px[i * 4 + 2] = r; px[i * 4 + 3] = 255;
        }
        var enc = new PngBitmapEncoder();
        // Stride 8 is two pixels of four bytes.
        enc.Frames.Add(BitmapFrame.Create(BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgra32, null, px, 8)));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// 稽核四邊形 glTF：根節點平移 rootT、2×2 貼圖（CLAMP_TO_EDGE）與 baseColorFactor；貼圖另存為同名 .png
    /// 並以相對 uri 引用，故不同檔名之檔案內容亦不同。
    /// </summary>
    private static string WriteAuditUvQuad(string path, string name, double[] rootT, double[] baseColorFactor)
    {
        string png = Path.ChangeExtension(path, ".png");
        // The texture is rewritten beside the glTF on each call, replacing an earlier file of the
        // same name.
        File.WriteAllBytes(png, Convert.FromBase64String(AuditQuadPngB64()));
        var g = new MiniGltf();
        int pos = g.Floats(AuditQuadPos, "VEC3", 3);
        int uv = g.Floats(AuditQuadUv, "VEC2", 2);
        int idx = g.UShorts(new ushort[] { 0, 1, 2, 0, 2, 3 }, "SCALAR", 1);
        // name and the image file name are spliced into the JSON unescaped, so neither may contain
        // a quote or backslash; node 0 carries only the translation and the mesh sits on child
        // node 1.
        return g.Write(path,
            "\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"translation\":[" + string.Join(",", rootT.Select(MiniGltf.N)) + "],\"children\":[1]},{\"mesh\":0}],"
            + "\"meshes\":[{\"name\":\"" + name + "\",\"primitives\":[{\"attributes\":{\"POSITION\":" + pos + ",\"TEXCOORD_0\":" + uv + "},\"indices\":" + idx + ",\"material\":0}]}],"
            + "\"materials\":[{\"pbrMetallicRoughness\":{\"baseColorFactor\":[" + string.Join(",", baseColorFactor.Select(MiniGltf.N)) + "],\"baseColorTexture\":{\"index\":0}}}],"
            + "\"textures\":[{\"source\":0,\"sampler\":0}],\"samplers\":[{\"wrapS\":33071,\"wrapT\":33071}],"
            + "\"images\":[{\"uri\":\"" + Path.GetFileName(png) + "\"}]");
    }

    /// <summary>
    /// 稽核蒙皮 glTF：六頂點條帶（AuditSkinRest），關節 0 靜止、關節 1 於 1 秒內繞 z 軸由 0° 轉至 90°
    /// （動畫 AuditBend），關節 1 權重為 AuditSkinW1；根節點平移 rootT。
    /// </summary>
    private static string WriteAuditSkin(string path, string name, double[] rootT)
    {
        var g = new MiniGltf();
        int pos = g.Floats(AuditSkinRest, "VEC3", 3);
        int idx = g.UShorts(new ushort[] { 0, 1, 3, 0, 3, 2, 2, 3, 5, 2, 5, 4 }, "SCALAR", 1);
        // Every vertex binds joints 0 and 1 in the first two slots, matching the two nonzero
        // weights below.
        int jnt = g.UBytes(Enumerable.Range(0, 6).SelectMany(_ => new byte[] { 0, 1, 0, 0 }).ToArray(), "VEC4", 4);
        // Weights are (1 − w, w, 0, 0), so each vertex's weights sum to 1.
        int wgt = g.Floats(AuditSkinW1.SelectMany(w => new[] { (float)(1 - w), (float)w, 0f, 0f }).ToArray(), "VEC4", 4);
        // Both inverse bind matrices are identity, so each joint's bind pose is its rest pose at
        // the origin.
        int ibm = g.Floats(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, "MAT4", 16);
        int times = g.Floats(new float[] { 0f, 1f }, "SCALAR", 1);
        float s45 = (float)Math.Sin(Math.PI / 4);
        // Quaternions are (x, y, z, w): identity at 0 s and 90° about z at 1 s, where sin 45° and
        // cos 45° are both s45.
        int rots = g.Floats(new float[] { 0, 0, 0, 1, 0, 0, s45, s45 }, "VEC4", 4);
        return g.Write(path,
            "\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"translation\":[" + string.Join(",", rootT.Select(MiniGltf.N)) + "],\"children\":[1,3]},"
            + "{\"name\":\"J0\",\"children\":[2]},{\"name\":\"J1\"},{\"mesh\":0,\"skin\":0}],"
            + "\"skins\":[{\"joints\":[1,2],\"inverseBindMatrices\":" + ibm + "}],"
            + "\"meshes\":[{\"name\":\"" + name + "\",\"primitives\":[{\"attributes\":{\"POSITION\":" + pos + ",\"JOINTS_0\":" + jnt + ",\"WEIGHTS_0\":" + wgt + "},\"indices\":" + idx + "}]}],"
            + "\"animations\":[{\"name\":\"AuditBend\",\"samplers\":[{\"input\":" + times + ",\"output\":" + rots + "}],\"channels\":[{\"sampler\":0,\"target\":{\"node\":2,\"path\":\"rotation\"}}]}]");
    }

    /// <summary>蒙皮頂點 k 在關節 1 轉 angle 弧度時之位移（東、北、高；glTF (x, y, z) → (x, −z, y)）。</summary>
    private static (double, double, double) AuditSkinExpectedShift(int k, double angle)
    {
        // Only rest x and y are read because a rotation about z leaves z unchanged, which is why
        // the north shift is 0.
        double x = AuditSkinRest[k * 3], y = AuditSkinRest[k * 3 + 1], w = AuditSkinW1[k];
        double c = Math.Cos(angle), s = Math.Sin(angle);
        // Linear blend: shift = w·(R·p − p); for x = 1, y = 0, w = 1 at 90° this gives (−1, 0, 1).
        return (w * (x * c - y * s - x), 0, w * (x * s + y * c - y));
    }

    /// <summary>
    /// 建築師 OBJ 樣本（公釐、Y-up）：16 m × 10 m 別墅外殼（高 7 m＋extraHeightMm）、4.8 m 小客車，
    /// 以及室內兩件 &lt;0.40 m 之五金碎件；座標為局部相對座標。
    /// </summary>
    private static string BuildSampleArchitectObjMillimeterWithDebris(int extraHeightMm)
    {
        var sb = new StringBuilder("# architect villa sample, millimetres, Y-up\n");
        int vbase = 0;
        void Box(string name, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            sb.Append("o ").Append(name).Append('\n');
            // Corners go bottom face first, then top, in the same order for every box; invariant
            // culture keeps a period as the decimal point in any locale.
            foreach (var (x, y, z) in new[] { (x0, y0, z0), (x1, y0, z0), (x1, y0, z1), (x0, y0, z1), (x0, y1, z0), (x1, y1, z0), (x1, y1, z1), (x0, y1, z1) })
                sb.Append(string.Create(CultureInfo.InvariantCulture, $"v {x} {y} {z}\n"));
            // OBJ indices are 1-based and count across all objects, so vbase adds 8 for each
            // earlier box.
            foreach (var f in new[] { (1, 4, 3, 2), (5, 6, 7, 8), (1, 2, 6, 5), (2, 3, 7, 6), (3, 4, 8, 7), (4, 1, 5, 8) })
                sb.Append($"f {vbase + f.Item1} {vbase + f.Item2} {vbase + f.Item3} {vbase + f.Item4}\n");
            vbase += 8;
        }
        // extraHeightMm raises only the shell's top; every other box is fixed.
        Box("建築 別墅外殼", 0, 0, 0, 16000, 7000 + extraHeightMm, 10000);
        Box("小客車 4.8m", 17000, 0, 4000, 21800, 1500, 5800);
        // The door hardware is 120 × 60 × 40 mm and the socket plate 80 × 120 × 50 mm, both under
        // 0.40 m on every side.
        Box("室內 門把五金", 3000, 1000, 3000, 3120, 1060, 3040);
        Box("室內 插座面板", 8000, 300, 9900, 8080, 420, 9950);
        return sb.ToString();
    }

    /// <summary>
    /// 示範工程封包（scene 節點為世界座標頂點；origin 為基地中心）：七大工程階層各至少一節點，
    /// 含擋土牆、滯洪池與水面；northEnlargeM 把北側邊界與整地平臺向北擴大。
    /// </summary>
    private static string BuildRichEngineeringEnvelopeJson(double e0, double n0, double z0, double northEnlargeM)
    {
        var nodes = new JsonArray();
        void Box(string name, double x0, double y0, double zb, double x1, double y1, double zt, double[] rgba, double? fs = null)
        {
            var v = new JsonArray();
            // Bottom four corners, then top four; the triangle indices below refer to this order.
            foreach (var (x, y, z) in new[] { (x0, y0, zb), (x1, y0, zb), (x1, y1, zb), (x0, y1, zb), (x0, y0, zt), (x1, y0, zt), (x1, y1, zt), (x0, y1, zt) })
                v.Add(new JsonArray(x, y, z));
            var t = new JsonArray();
            foreach (var (a, b, c) in new[] { (0, 2, 1), (0, 3, 2), (4, 5, 6), (4, 6, 7), (0, 1, 5), (0, 5, 4), (1, 2, 6), (1, 6, 5), (2, 3, 7), (2, 7, 6), (3, 0, 4), (3, 4, 7) })
                t.Add(new JsonArray(a, b, c));
            var node = new JsonObject
            {
                ["name"] = name, ["origin"] = new JsonArray(e0, n0, z0), ["rotation_z_deg"] = 0,
                ["rgba"] = new JsonArray(rgba.Select(x => (JsonNode)x).ToArray()),
                ["mesh"] = new JsonObject { ["vertices"] = v, ["triangles"] = t }
            };
            // Only nodes given a safety factor carry the key; here that is only the retaining
            // wall.
            if (fs is double f) node["safety_factor"] = f;
            nodes.Add(node);
        }
        double nN = 30 + northEnlargeM;
        // A fine terrain grid keeps the scene large enough for the codec ratio check.
        {
            var v = new JsonArray(); var t = new JsonArray();
            // 40 × 40 cells give 41 × 41 = 1681 vertices and 3200 triangles.
            int nx = 40, ny = 40;
            for (int j = 0; j <= ny; j++)
                for (int i = 0; i <= nx; i++)
                {
                    // The grid spans x −60 to 60 and y −40 to nN, the same extent as the boundary
                    // below.
                    double x = -60 + 120.0 * i / nx, y = -40 + (nN + 40) * j / ny;
                    v.Add(new JsonArray(x, y, -4 + 0.22 * y + 0.5 * Math.Sin(x / 9)));
                }
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    int a = j * (nx + 1) + i;
                    // a + nx + 1 is the vertex directly north of a, so each cell splits into two
                    // triangles along the a to a + nx + 2 diagonal.
                    t.Add(new JsonArray(a, a + 1, a + nx + 2)); t.Add(new JsonArray(a, a + nx + 2, a + nx + 1));
                }
            nodes.Add(new JsonObject
            {
                ["name"] = "現況地形", ["origin"] = new JsonArray(e0, n0, z0), ["rotation_z_deg"] = 0,
                ["rgba"] = new JsonArray(0.55, 0.6, 0.45, 1.0), ["mesh"] = new JsonObject { ["vertices"] = v, ["triangles"] = t }
            });
        }
        // The platform's north edge stays 5 m inside the boundary and moves with northEnlargeM.
        Box("整地平臺", -20, -10, 3.4, 20, nN - 5, 3.5, new[] { 0.7, 0.65, 0.55, 1.0 });
        Box("聯外道路", -60, -20, 2.0, 60, -15, 2.2, new[] { 0.3, 0.3, 0.32, 1.0 });
        Box("滯洪池", -45, 5, 0.0, -30, 20, 3.0, new[] { 0.6, 0.62, 0.64, 1.0 });
        Box("滯洪池水面", -44, 6, 2.0, -31, 19, 2.05, new[] { 0.2, 0.45, 0.8, 0.6 });
        Box("擋土牆 W-1", 10, -12, 3.0, 13.3, 12, 9.0, new[] { 0.75, 0.75, 0.72, 1.0 }, 1.62);
        Box("型鋼內撐", -5, -8, 4.0, 5, -7.6, 4.4, new[] { 0.5, 0.5, 0.55, 1.0 });
        Box("基樁群樁", -2, 0, -8, -1, 1, 3.4, new[] { 0.6, 0.55, 0.5, 1.0 });
        var root = new JsonObject
        {
            ["ok"] = true,
            ["scene"] = new JsonObject { ["nodes"] = nodes, ["boundary"] = new JsonArray(new JsonArray(e0 - 60, n0 - 40), new JsonArray(e0 + 60, n0 - 40), new JsonArray(e0 + 60, n0 + nN), new JsonArray(e0 - 60, n0 + nN)) },
            ["checks"] = new JsonArray()
        };
        // Node vertices are local to origin; the scene readers add origin themselves.
        return root.ToJsonString();
    }

    /// <summary>舊版純文字網格 JSON（世界座標、縮排輸出），作為二進位封包縮減率之基準。</summary>
    private static string BuildVerboseAsciiMeshJsonForRatioComparison(JsonElement scene)
    {
        var nodes = new JsonArray();
        foreach (var n in scene.GetProperty("nodes").EnumerateArray())
        {
            var o = n.GetProperty("origin");
            double ox = o[0].GetDouble(), oy = o[1].GetDouble(), oz = o[2].GetDouble();
            var verts = new JsonArray();
            // Origin is added back and rounded to six decimals, so this baseline holds world
            // coordinates.
            foreach (var v in n.GetProperty("mesh").GetProperty("vertices").EnumerateArray())
                verts.Add(new JsonObject { ["x"] = Math.Round(v[0].GetDouble() + ox, 6), ["y"] = Math.Round(v[1].GetDouble() + oy, 6), ["z"] = Math.Round(v[2].GetDouble() + oz, 6) });
            nodes.Add(new JsonObject
            {
                ["name"] = n.GetProperty("name").GetString(), ["vertices"] = verts,
                ["triangles"] = JsonNode.Parse(n.GetProperty("mesh").GetProperty("triangles").GetRawText())
            });
        }
        // Indented output with named x, y, z fields gives the text size the binary package is
        // measured against.
        return new JsonObject { ["nodes"] = nodes }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>兩封包同名網格之世界座標頂點最大差（公尺）。</summary>
    private static float ComputeMaxVertexDecodeError(TacticalBinarySceneCodec.TacticalScenePackage a, TacticalBinarySceneCodec.TacticalScenePackage b)
    {
        double max = 0;
        foreach (var ma in a.Meshes)
        {
            var mb = b.Meshes.FirstOrDefault(m => m.Id == ma.Id);
            // A mesh missing from b, or one with a different vertex count, counts as an unbounded
            // error; meshes found only in b are never examined.
            if (mb == null || mb.RelativeVertices.Length != ma.RelativeVertices.Length) return float.MaxValue;
            double[] oa = { a.OriginE, a.OriginN, a.OriginZ }, ob = { b.OriginE, b.OriginN, b.OriginZ };
            // Values are flat x, y, z triplets, so i % 3 picks the matching origin axis before
            // world positions are compared.
            for (int i = 0; i < ma.RelativeVertices.Length; i++)
                max = Math.Max(max, Math.Abs(ma.RelativeVertices[i] + oa[i % 3] - (mb.RelativeVertices[i] + ob[i % 3])));
        }
        return (float)max;
    }

    /// <summary>複製批註釘（同構件、同雙重錨點），換審查委員與意見，並沿東向偏移 offsetM。</summary>
    private static TacticalReviewPinAndReplyService.TacticalReviewPin ClonePinWithReviewer(
        TacticalReviewPinAndReplyService.TacticalReviewPin pin, string reviewer, string division, string comment, double offsetM)
    {
        // The JSON round trip yields a separate object, so edits leave the source pin untouched;
        // members the serializer skips come back as defaults.
        var json = JsonSerializer.Serialize(pin);
        var c = JsonSerializer.Deserialize<TacticalReviewPinAndReplyService.TacticalReviewPin>(json)!;
        // A fresh ID of six uppercase hex digits taken from a new GUID.
        c.PinId = "PIN-" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        c.ReviewerName = reviewer;
        c.ReviewerDivision = division;
        c.CommentText = comment;
        // Only east moves; north and height keep the shared anchor.
        c.WorldE += offsetM;
        return c;
    }

    /// <summary>BIM 匯入端到端稽核：glTF 貼圖／動畫／膠囊，以及 sparse、貼圖變換與形變目標。</summary>
    private static void RunBimImportAuditGates(string outDir, Action<string, bool, string> check)
    {
        string dir = Path.Combine(outDir, "bim_audit");
        Directory.CreateDirectory(dir);
        // Both sub-audits write into the same bim_audit folder.
        RunBimAssetTextureAnimGates(dir, check);
        RunGltfImportGates(dir, check);
    }

    /// <summary>重新載入與熱替換（含移除再匯入）之桌面稽核。</summary>
    private async Task RunBimReloadAndHotSwapGatesAsync(string outDir, Action<string, bool, string> check, string quadNodeName, string skinNodeName)
    {
        // The removal audit starts only after the reload audit has finished.
        await RunOfflineBimAuditAsync(quadNodeName, skinNodeName, outDir, check);
        await RunOfflineBimRemovalAuditAsync(outDir, WaitForRenderAsync, check);
    }

    /// <summary>三維引擎第 12～21 關與著色器檢核；深開挖封包由核心實跑 Engine3dBracedCutToml 取得。</summary>
    private async Task RunEngine3dGatesAsync(string outDir, Action<string, bool, string> check, string engineJs, int coreBytes,
        JsonElement envelopeRoot, JsonNode appNode)
    {
        var (shOk, shMsg) = Engine3dGateChecks.CheckShaders(TacticalWebGlShaders.MainFrag, engineJs, coreBytes);
        check("Gate11b_ShadersSinglePass", shOk, shMsg);
        string dir = Path.Combine(outDir, "engine3d");
        Directory.CreateDirectory(dir);
        // The braced-cut envelope is computed once and shared by the later gates; it is disposed
        // when this method returns, after all of them.
        using var bcEnv = JsonDocument.Parse(Native.Run(Engine3dBracedCutToml, dir, null, null));
        // Gates run one after another, each awaited before the next starts.
        await RunGate12Async(bcEnv, check);
        await RunGate13DesktopAsync(dir, check);
        await RunGate14QuantScaleAsync(dir, check, bcEnv, appNode);
        await RunGate15OrthoAsync(dir, check, envelopeRoot, appNode);
        RunGate16HonestExport(dir, check, bcEnv, appNode);
        await RunGate17MeasureAsync(check, bcEnv);
        RunGate18NoFallback(dir, check, appNode);
        RunGate19StaticWater(dir, check, appNode);
        RunGate20ArchiveLabels(dir, check, bcEnv, appNode);
        RunGate21TenderMarket(dir, check, bcEnv, appNode);
    }
}
