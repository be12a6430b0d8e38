/*
 * Builds georeferenced textures for draping an orthophoto over the scene, either from a local
 * image or from a mosaic of NLSC tiles with an optional cadastral overlay. A local image gets its
 * six-parameter transform and CRS from a world file plus .prj or declared code, or from GeoTIFF
 * tags read natively. Its CRS must match the normalized project code, and it is then decoded,
 * converted from pixel centers to outer-edge world bounds, and capped and converted to frozen
 * Bgra32 by FitTexture. The NLSC path plans a tile level within MaxTiles, fetches tiles
 * (cache-only when the outbound gate is closed), and composites them into one bitmap covering
 * exactly the requested bounds. EncodeForExport later turns a permitted texture into a size-capped
 * JPEG data URI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HydroStudio;

internal static class TacticalOrthoDrapeService
{
    public enum DrapeSourceKind { LocalGeoreferencedImage, NlscTiles }

    /// <summary>
    /// Carries the bitmap together with its world extent in the project CRS, given as outer edges
    /// (not pixel centers), plus provenance flags that drive attribution and whether export may
    /// embed the pixels.
    /// </summary>
    public sealed class OrthoDrapeTexture
    {
        public required BitmapSource Image { get; init; }
        public int                   WidthPx  => Image.PixelWidth;
        public int                   HeightPx => Image.PixelHeight;
        public required (double XMin, double XMax, double YMin, double YMax) WorldBounds { get; init; }
        public required string CrsCode { get; init; }
        public required DrapeSourceKind Source { get; init; }
        public required string AttributionText { get; init; }
        /// <summary>
        /// Unlike AttributionText, which is built once with a null language, this picks the text
        /// per call: NLSC textures use the cadastral variant when IncludesCadastral is set, and
        /// local textures quote SourceFileName.
        /// </summary>
        public string AttributionFor(string? lang) => Source == DrapeSourceKind.NlscTiles
            ? (IncludesCadastral ? Engine3dText.NlscCadastralAttribution(lang) : Engine3dText.NlscAttribution(lang))
            : Engine3dText.LocalOrthoAttribution(SourceFileName, lang);
        public string SourceFileName { get; init; } = "";
        public bool   IsFromOfflineLocalFile { get; init; }
        public bool   EmbeddingInExportPermitted { get; init; }
        public int    TileCount  { get; init; }
        public int    TilesUsed  { get; init; }
        public int    TileLevel  { get; init; } = -1;   // NLSC：實際裁切的波段等級（-1＝未記錄）
        public bool   IncludesCadastral        { get; init; }
        public int    CadastralTilesUsed       { get; init; }
    }

    /// <summary>
    /// Ok depends only on Texture being non-null, so a failed build carries nothing but Message,
    /// and a successful one may still carry a partial or sealed-cache notice.
    /// </summary>
    public sealed class DrapeResult
    {
        public OrthoDrapeTexture? Texture { get; init; }
        public string Message { get; init; } = "";
        public bool Ok => Texture is not null;
        /// <summary>
        /// Set when the outbound gate refused the channel and tiles came from the local cache only.
        /// </summary>
        public bool SealedCacheOnly { get; init; }
    }

    // 支援的世界檔副檔名（依影像格式尋找）
    private static readonly Dictionary<string, string[]> WorldFileExts =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { ".png",  new[] { ".pgw", ".pngw", ".wld" } },
            { ".jpg",  new[] { ".jgw", ".jpgw", ".wld" } },
            { ".jpeg", new[] { ".jgw", ".jpegw", ".wld" } },
            { ".tif",  new[] { ".tfw", ".tifw", ".wld" } },
            { ".tiff", new[] { ".tfw", ".tiffw", ".wld" } },
        };

    // ─── 本機「有坐標」影像 ──────────────────────────────────────────────

    public static OrthoDrapeTexture LoadFromLocalGeoreferencedImage(string imagePath, string projectCrsCode,
                                                                    string? declaredImageCrs = null)
    {
        // The extension is checked before the file's existence, so an unsupported format is
        // reported even for a missing path.
        string ext = Path.GetExtension(imagePath);
        if (!WorldFileExts.TryGetValue(ext, out var wexts))
            throw new InvalidDataException(Engine3dText.OrthoUnsupportedFormat(ext));
        if (!File.Exists(imagePath))
            throw new FileNotFoundException(Engine3dText.OrthoDecodeFailed(Path.GetFileName(imagePath)), imagePath);

        string baseNoExt    = Path.Combine(Path.GetDirectoryName(imagePath) ?? "",
                                           Path.GetFileNameWithoutExtension(imagePath));
        // Candidates are tried in the table's order and the first existing one wins, so for a .png
        // a .pgw sidecar is preferred over a generic .wld.
        string? worldPath   = wexts.Select(e => baseNoExt + e).FirstOrDefault(File.Exists);
        (double XScale, double XRot, double YRot, double YScale, double LeftCenter, double TopCenter) xform;
        string? crs;

        if (worldPath is not null)
        {
            xform = ParseWorldFile(worldPath);
            // The .prj must share the image's base name; without a usable code there or a declared
            // one, loading stops here.
            crs   = ResolveImageCrs(baseNoExt + ".prj", declaredImageCrs)
                    ?? throw new InvalidDataException(Engine3dText.OrthoCrsUnknown(Path.GetFileName(imagePath)));
        }
        else if (ext.Equals(".tif", StringComparison.OrdinalIgnoreCase) ||
                 ext.Equals(".tiff", StringComparison.OrdinalIgnoreCase))
        {
            (xform, crs) = ReadGeoTiffGeoref(imagePath);
        }
        else
        {
            // Lists every sidecar name that was looked for, e.g. "a.pgw, a.pngw, a.wld" for a.png.
            throw new InvalidDataException(Engine3dText.OrthoWorldFileMissing(
                string.Join(", ", wexts.Select(e => Path.GetFileName(baseNoExt) + e))));
        }

        // Both sides are in normalized form here, e.g. a project code "3826" becomes "EPSG:3826"
        // and matches a .prj code of 3826.
        string reqCrs = NormalizeCrs(projectCrsCode);
        if (!string.Equals(crs, reqCrs, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Engine3dText.OrthoCrsMismatch(crs, reqCrs));

        BitmapSource raw;
        try
        {
            using var fs = File.OpenRead(imagePath);
            // OnLoad reads all pixels during creation, which lets the stream close at the end of
            // the using block while the frame stays usable.
            raw = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile,
                                       BitmapCacheOption.OnLoad).Frames[0];
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException
                                       or IOException or ArgumentException or InvalidOperationException)
        {
            // Decoder failures of these kinds all surface as InvalidDataException, the same type
            // every other rejection in this loader uses.
            throw new InvalidDataException(Engine3dText.OrthoDecodeFailed(ex.Message), ex);
        }
        int pw = raw.PixelWidth, ph = raw.PixelHeight;
        // Images narrower or shorter than 2 pixels are rejected.
        if (pw < 2 || ph < 2)
            throw new InvalidDataException(Engine3dText.OrthoDecodeFailed($"{pw}×{ph}"));

        // 像素中心 → 角點外緣（多算半格，確保外緣格點必被包圍）
        double xMinW = xform.LeftCenter - xform.XScale * 0.5;
        // Example: LeftCenter 1000, XScale 0.5, 4 pixels wide gives xMin 999.75 and xMax 1001.75,
        // a width of 2 = 4 × 0.5.
        double xMaxW = xform.LeftCenter + xform.XScale * (pw - 0.5);
        double yMaxW = xform.TopCenter - xform.YScale * 0.5;
        // YScale is negative (ValidateWorldFile requires it), so with TopCenter 2000, YScale -0.5
        // and 4 rows, yMax is 2000.25 and yMin is 1998.25.
        double yMinW = xform.TopCenter + xform.YScale * (ph - 0.5);

        // Bounds were taken from the decoded size, so shrinking the bitmap afterwards keeps the
        // same world extent with coarser pixels.
        var tex = FitTexture(raw);
        return new OrthoDrapeTexture
        {
            Image       = tex,
            WorldBounds = (xMinW, xMaxW, yMinW, yMaxW),
            CrsCode     = reqCrs,
            Source      = DrapeSourceKind.LocalGeoreferencedImage,
            AttributionText = Engine3dText.LocalOrthoAttribution(Path.GetFileName(imagePath), null),
            IsFromOfflineLocalFile = true,
            EmbeddingInExportPermitted = true,
            SourceFileName = Path.GetFileName(imagePath),
        };
    }

    /// <summary>World File 六參數 → (XScale, XRot, YRot, YScale, LeftCenter, TopCenter)。
    /// 有旋轉／傾斜（參數 2/3 非 0）即拋 <see cref="InvalidDataException"/>——這版只支援正向投影。</summary>
    internal static (double, double, double, double, double, double)
        ParseWorldFile(string path)
    {
        // Blank lines are dropped, while lines that fail to parse become NaN rather than being
        // skipped, so a bad line cannot shift later values into the wrong slot.
        var nums = File.ReadAllLines(path)
                       .Select(l => l.Trim())
                       .Where(l => l.Length > 0)
                       .Select(l => double.TryParse(l, NumberStyles.Float,
                                       CultureInfo.InvariantCulture, out double v) ? v : double.NaN)
                       .ToArray();
        // Only the first six values are checked and returned; any further lines are ignored.
        return ValidateWorldFile(nums, Path.GetFileName(path));
    }

    private static (double, double, double, double, double, double)
        ValidateWorldFile(double[] nums, string name)
    {
        // Requires six finite numbers, a positive x pixel size and a negative y pixel size, i.e. a
        // north-up image whose rows run southward.
        if (nums.Length < 6 || nums.Take(6).Any(v => !double.IsFinite(v))
                            || nums[0] <= 0 || nums[3] >= 0)
            throw new InvalidDataException(Engine3dText.OrthoWorldFileInvalid(name));
        // 旋轉／傾斜項須留白——直接判 !=0 會把航遙感影像工具常見的浮點噪音
        // （如 -1.2e-8）誤判成真傾斜。容差＝相對像元尺度 1e-9，遠小於影像解析度。
        if (Math.Abs(nums[1]) > 1e-9 * Math.Abs(nums[0]) ||
            Math.Abs(nums[2]) > 1e-9 * Math.Abs(nums[3]))
            throw new InvalidDataException(Engine3dText.OrthoRotated);
        // Values come back in the order they appear in the file.
        return (nums[0], nums[1], nums[2], nums[3], nums[4], nums[5]);
    }

    /// <summary>無世界檔時，由 GeoTIFF 內嵌資訊（經 Native.GeotiffGeorefJson）還原世界檔六參數與 EPSG。
    /// 失敗＝拋 <see cref="InvalidDataException"/> 附精準訊息（不假裝支援，也不崩潰）。</summary>
    internal static ((double, double, double, double, double, double) Xform, string Crs)
        ReadGeoTiffGeoref(string imagePath)
    {
        string name = Path.GetFileName(imagePath);
        string json;
        try
        {
            // Only failures to load or bind the native library are wrapped here; other exceptions
            // from the call pass through unchanged.
            json = Native.GeotiffGeorefJson(imagePath);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                        or BadImageFormatException)
        {
            throw new InvalidDataException(Engine3dText.OrthoGeoTiffGeorefFailed(name, ex.Message), ex);
        }
        // Expects an object with "ok" true, a numeric "world_file" array and a positive integer
        // "epsg"; when "ok" is missing or not true, "error" supplies the message text.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw new InvalidDataException(
                Engine3dText.OrthoGeoTiffGeorefFailed(name,
                    root.TryGetProperty("error", out var err) ? err.GetString() ?? "" : ""));

        // Non-numeric array entries become NaN and a missing array becomes empty, so both are
        // rejected by ValidateWorldFile with the same message as a bad world file.
        var xform = ValidateWorldFile(
            root.TryGetProperty("world_file", out var wf) && wf.ValueKind == JsonValueKind.Array
                ? wf.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number
                                                      ? x.GetDouble() : double.NaN).ToArray()
                : Array.Empty<double>(),
            name);
        if (!root.TryGetProperty("epsg", out var ep) || !ep.TryGetInt32(out int epsg) || epsg <= 0)
            throw new InvalidDataException(Engine3dText.OrthoCrsUnknown(name));
        // The GeoTIFF code is already in the form NormalizeCrs produces, so it compares directly
        // with the project code.
        return (xform, "EPSG:" + epsg.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>影像坐標系：.prj(WKT)最外層 EPSG 優先；其次呼叫端宣告。兩者皆無＝null（呼叫端必須拋錯）。</summary>
    internal static string? ResolveImageCrs(string prjPath, string? declared)
    {
        // A .prj code takes precedence over the caller's declared code; if the .prj exists but
        // yields no outermost code, the declared one is still used.
        if (File.Exists(prjPath))
        {
            string? fromWkt = OutermostEpsg(File.ReadAllText(prjPath));
            if (fromWkt is not null)
                return fromWkt;
        }
        if (!string.IsNullOrWhiteSpace(declared))
            return NormalizeCrs(declared);
        return null;
    }

    /// <summary>WKT 只取「最外層（括號 depth==1）」的 AUTHORITY/ID——避免 DATUM/GEOGCS
    /// 內層 4326（或 6326/6378…）被誤收為投影座標系。引號內的字串不計入括號深度。</summary>
    internal static string? OutermostEpsg(string wkt)
    {
        // Accepts both WKT1 AUTHORITY["EPSG","3826"] and WKT2 ID["EPSG",3826], with square or
        // round brackets and 4 to 6 digits, quoted or not.
        foreach (Match m in Regex.Matches(wkt,
                     @"(?:AUTHORITY|ID)\s*[\[(]\s*""EPSG""\s*,\s*""?(\d{4,6})""?\s*[\])]",
                     RegexOptions.IgnoreCase))
        {
            int depth = 0;
            bool inStr = false;
            // Recomputes the bracket depth from the start of the text up to this match, toggling
            // on quotes so brackets inside names are not counted.
            for (int i = 0; i < m.Index; i++)
            {
                char c = wkt[i];
                if (c == '"') inStr = !inStr;
                else if (!inStr)
                {
                    if (c == '[' || c == '(') depth++;
                    else if (c == ']' || c == ')') depth--;
                }
            }
            // Example: in
            // PROJCS["x",GEOGCS[...,AUTHORITY["EPSG","4326"]],...,AUTHORITY["EPSG","3826"]] the
            // 4326 sits at depth 2 and is skipped, and 3826 at depth 1 is returned.
            if (depth == 1) return "EPSG:" + m.Groups[1].Value;
        }
        return null;
    }

    /// <summary>"3826" / "EPSG:3826" / "epsg: 3826" → "EPSG:3826"；其他字串原樣大寫。</summary>
    internal static string NormalizeCrs(string code)
    {
        string c = code.Trim();
        // Example: " epsg : 3826 " trims and matches, giving "EPSG:3826"; "TWD97" does not match
        // and is returned as "TWD97"; a 3-digit "123" also falls through unchanged.
        var m = Regex.Match(c, @"^(?:EPSG\s*:\s*)?(\d{4,6})$", RegexOptions.IgnoreCase);
        return m.Success ? "EPSG:" + m.Groups[1].Value : c.ToUpperInvariant();
    }

    private static BitmapSource FitTexture(BitmapSource src)
    {
        BitmapSource img = src;
        // Scales uniformly so the longer side fits MaxTexturePx, e.g. 4096×3000 gets k = 0.5 and
        // becomes 2048×1500; smaller images keep k = 1.
        double k = Math.Min(1.0, (double)MaxTexturePx / Math.Max(src.PixelWidth, src.PixelHeight));
        if (k < 1.0) img = new TransformedBitmap(src, new ScaleTransform(k, k));
        // Normalizes to Bgra32 so local and NLSC textures share one pixel format.
        if (img.Format != PixelFormats.Bgra32)
            img = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        var wb = new WriteableBitmap(img);
        // Freezing makes the bitmap immutable and usable from threads other than the one that
        // created it.
        wb.Freeze();
        return wb;
    }

    // ─── NLSC 底圖 ────────────────────────────────────────────────────────

    /// <summary>NLSC 鑲嵌上限瓦片數——超過即拒絕並提示調小範圍。</summary>
    public const int MaxTiles = 64;
    /// <summary>貼圖安全長邊——與 <see cref="FitTexture"/> 同值，確保 GPU 與 PNG 匯出（同一 Image）皆可承載。</summary>
    public const int MaxTexturePx = 2048;
    /// <summary>匯出時內嵌 JPEG 的大小上限。超出先降 JPEG quality，仍超＝再降解析度
    /// （見 <see cref="EncodeForExport"/>）。</summary>
    public const int MaxEmbeddedJpegBytes = 3 * 1024 * 1024;

    /// <summary>以 NLSC 瓦片組出正射影像貼圖。
    /// 採「鑲嵌→裁切」：依全域像元尺度挑等級（<see cref="PlanTiles"/>）→ 涵蓋邊界的瓦片依序走
    /// <see cref="NlscBasemap.FetchTileAsync"/> → 合成為覆蓋 bounds 的單張底圖。
    /// 工程 CRS 須為 EPSG:3826，否則拒絕。出站閘關閉時只用快取（sealed）。
    /// 可選擇疊加 DMAPS 地籍瓦片。全部瓦片皆無 → `Texture=null` 並附訊息。
    /// </summary>
    public static async Task<DrapeResult> BuildFromNlscBasemapAsync(
        (double XMin, double XMax, double YMin, double YMax) bounds,
        string layer = "PHOTO3826", string? cacheRoot = null, string? projectCrsCode = null,
        bool cadastralOverlay = false, System.Threading.CancellationToken ct = default)
    {
        // A null project code falls back to MapProjection.Code before normalizing.
        string projCrs = NormalizeCrs(projectCrsCode ?? MapProjection.Code);
        if (!string.Equals(projCrs, NormalizeCrs("EPSG:3826"), StringComparison.OrdinalIgnoreCase))
            return new DrapeResult { Message = Engine3dText.NlscNotTm2(projCrs) };

        // A refused gate does not abort; it switches every fetch below to cache-only and marks the
        // result as sealed.
        bool sealedMode =
            !NetGuard.TryEnterChannelGate(OutboundChannelKind.PublicHydroGeoDataQuery, out string seal);

        var plan = PlanTiles(bounds);
        // An empty plan with a positive total means even the coarsest level needed more than
        // MaxTiles; a zero total means zero span or bounds entirely outside the tile matrix.
        if (plan.Item2.Count == 0)
            return new DrapeResult
            {
                Message = plan.Item3 > 0
                    ? Engine3dText.NlscTooLarge(plan.Item3)
                    : Engine3dText.OrthoNoOverlap,
            };

        var bm = new NlscBasemap(layer, cacheRoot) { CacheOnly = sealedMode };
        // 先收齊瓦片，再進單一合成迴圈。
        var images = new List<(Rect Rect, BitmapSource Image)>();
        // Tiles are fetched one at a time; cancellation is checked between fetches, and a tile
        // that comes back null is simply left out and later reported as partial.
        foreach (var (r, c) in plan.Item2)
        {
            ct.ThrowIfCancellationRequested();
            BitmapSource? tile = await bm.FetchTileAsync(plan.Item1, r, c);
            if (tile is not null)
                images.Add((NlscBasemap.TileRect(plan.Item1, r, c), tile));
        }
        if (images.Count == 0)
            return new DrapeResult
            {
                Message = sealedMode ? Engine3dText.NlscSealedCacheOnly(0, plan.Item2.Count)
                                     : Engine3dText.NlscNoTiles,
                SealedCacheOnly = sealedMode,
            };

        // ── 透明地籍疊加：每張地籍瓦片以原點與 X/Y 步進向量（世界座標）記錄，
        //   合成時以世界→像素變換 fx = (x − xmin)/(xmax − xmin) × img_width、
        //   fy = (ymax − y)/(ymax − ymin) × img_height（y 翻轉）畫上。
        var cadastralTiles = new List<(System.Windows.Point O, System.Windows.Vector X, System.Windows.Vector Y, BitmapSource Img)>();
        if (cadastralOverlay)
        {
            // 預算＝剩餘可用瓦片數
            var cp = PlanCadastralTiles(bounds, MaxTiles - plan.Item2.Count);
            // Receives at least 4 tiles of budget even when the basemap used all 64, since
            // PlanCadastralTiles raises smaller budgets to 4; a plan with level -1 has no tiles
            // and adds nothing.
            var cbm = new NlscBasemap("DMAPS", cacheRoot) { CacheOnly = sealedMode };
            cbm.SetOverlayStyle(0.75, true);
            foreach (var (c, r) in cp.Item2)
            {
                ct.ThrowIfCancellationRequested();
                BitmapSource? tile = await cbm.FetchTileAsync(cp.Item1, c, r);
                if (tile is null) continue;
                var fr = XyzBasemap.Frame(cp.Item1, r, c, tile);   // 瓦片四角 TWD97
                // A tile whose corners could not be projected into project coordinates has a
                // non-finite origin and is dropped.
                if (!double.IsFinite(fr.origin.X)) continue;   // 投影失敗
                cadastralTiles.Add((fr.origin, fr.step1, fr.step2, fr.img));
            }
        }

        // Target size follows the chosen level's resolution, each axis clamped to 16..MaxTexturePx
        // on its own, e.g. 800 m × 400 m at 0.5 m/px gives 1600×800.
        double res = NlscBasemap.Resolution(plan.Item1);
        double gw = bounds.XMax - bounds.XMin, gh = bounds.YMax - bounds.YMin;
        int imgW = (int)Math.Clamp(Math.Round(gw / res), 16, MaxTexturePx);
        int imgH = (int)Math.Clamp(Math.Round(gh / res), 16, MaxTexturePx);   // 1px＝世界單一尺度
        double k = Math.Min((double)MaxTexturePx / imgW, (double)MaxTexturePx / imgH);
        if (k < 1d) { imgW = (int)(imgW * k); imgH = (int)(imgH * k); }
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            foreach (var (tileR, bs) in images)
            {
                // World to pixel with y flipped: Rect.Bottom (Y + Height) is treated as the tile's
                // north edge, so its distance below YMax gives the top row; parts of tiles outside
                // bounds fall off the render target.
                double px = (tileR.Left - bounds.XMin) / gw * imgW;
                double py = (bounds.YMax - tileR.Bottom) / gh * imgH;
                double pw = tileR.Width / gw * imgW, ph = tileR.Height / gh * imgH;
                dc.DrawImage(bs, new Rect(px, py, pw, ph));
            }
            // 底圖影像之上疊地籍
            double cx = imgW / gw, cy = imgH / gh;
            // The matrix maps a source pixel (u, v) to the world point O + u/iw·X + v/ih·Y and
            // then to target pixels, scaled by cx and cy with y negated, so rotated or skewed tile
            // frames land correctly.
            foreach (var (o, xv, yv, img) in cadastralTiles)
            {
                double iw = img.PixelWidth, ih = img.PixelHeight;
                // 源像素 → 世界步進向量 → 目標像素（y 翻轉），平移＝原點的目標像素位置
                dc.PushTransform(new System.Windows.Media.MatrixTransform(
                    xv.X * cx / iw, -xv.Y * cy / iw, yv.X * cx / ih, -yv.Y * cy / ih,
                    (o.X - bounds.XMin) * cx, (bounds.YMax - o.Y) * cy));
                dc.DrawImage(img, new Rect(0, 0, iw, ih));
                // Pops the per-tile transform so it does not accumulate onto the next cadastral
                // tile.
                dc.Pop();
            }
        }
        // At 96 DPI one drawing unit equals one pixel, which is what the pixel coordinates
        // computed above assume.
        var rtb = new RenderTargetBitmap(imgW, imgH, 96, 96, PixelFormats.Pbgra32);
        // 瓦片縮放採高品質取樣
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        rtb.Render(visual);
        // Converts the premultiplied render output to plain Bgra32 to match textures produced by
        // FitTexture.
        var tex = new WriteableBitmap(new FormatConvertedBitmap(rtb, PixelFormats.Bgra32, null, 0));
        tex.Freeze();

        // A sealed message takes precedence over a partial one; the message is empty only when the
        // gate was open and every planned tile arrived.
        string msg = sealedMode ? Engine3dText.NlscSealedCacheOnly(images.Count, plan.Item2.Count)
                   : images.Count < plan.Item2.Count
                       ? Engine3dText.NlscPartial(images.Count, plan.Item2.Count) : "";
        // WorldBounds is the requested extent itself, not the snapped tile edges, because the
        // composite was drawn relative to those bounds; embedding is disallowed, so
        // EncodeForExport returns null for it.
        return new DrapeResult
        {
            Texture = new OrthoDrapeTexture
            {
                Image = tex,
                WorldBounds = bounds,
                CrsCode = projCrs,
                Source = DrapeSourceKind.NlscTiles,
                AttributionText = cadastralOverlay ? Engine3dText.NlscCadastralAttribution() : Engine3dText.NlscAttribution(),
                IsFromOfflineLocalFile = sealedMode,
                EmbeddingInExportPermitted = false,
                TileCount = plan.Item2.Count,
                TilesUsed = images.Count, TileLevel = plan.Item1,
                IncludesCadastral = cadastralOverlay, CadastralTilesUsed = cadastralTiles.Count,
            },
            Message = msg,
            SealedCacheOnly = sealedMode,
        };
    }

    /// <summary>地籍瓦片規劃（XYZ 瓦片）：由貼圖像元尺度與中心緯度推起始 zoom（上限 20），
    /// 逐級變粗直到瓦片數 ≤ budget（至少 4）。無法換算經緯度＝(-1, 空)。</summary>
    internal static (int Level, List<(int Row, int Col)> Tiles) PlanCadastralTiles(
        (double XMin, double XMax, double YMin, double YMax) b, int budget)
    {
        var tiles = new List<(int Row, int Col)>();
        // Budgets below 4, including zero or negative leftovers, are raised to 4.
        budget = Math.Max(4, budget);
        if (!XyzBasemap.ViewLonLatBounds(new Rect(b.XMin, b.YMin, b.XMax - b.XMin, b.YMax - b.YMin),
                out double lonMin, out double lonMax, out double latMin, out double latMax))
            return (-1, tiles);
        // Meters per texture pixel if the longer side spans MaxTexturePx pixels.
        double scale = Math.Max(b.XMax - b.XMin, b.YMax - b.YMin) / MaxTexturePx;
        // zoom 0 的地面解析度（m/px）× cos(緯度) ÷ 所需像元尺度 → 起始 zoom
        int zStart = Math.Clamp((int)Math.Round(Math.Log2(156543.03392804097 * Math.Cos((latMin + latMax) / 2d * Math.PI / 180d)
                                                          / Math.Max(scale, 0.001))), 0, 20);
        // Example: a 2048 m span gives scale 1; at latitude 24° the zoom-0 resolution of about
        // 156543 m/px times cos 24° ≈ 143000, log2 ≈ 17.1, so the search starts at zoom 17 and
        // goes coarser.
        for (int z = zStart; z >= 0; z--)
        {
            // Rows grow southward in XYZ tiling, so the northern latitude gives the top row and
            // the southern one the bottom row.
            int left = XyzBasemap.LonToX(lonMin, z), right  = XyzBasemap.LonToX(lonMax, z);
            int top  = XyzBasemap.LatToY(latMax, z), bottom = XyzBasemap.LatToY(latMin, z);
            // The product is taken in long so very large tile ranges at high zoom cannot overflow
            // int.
            if ((long)(right - left + 1) * (bottom - top + 1) <= budget)
            {
                for (int r = top; r <= bottom; r++)
                    for (int c = left; c <= right; c++)
                        tiles.Add((r, c));
                return (z, tiles);
            }
        }
        return (-1, tiles);
    }

    /// <summary>NLSC 瓦片規劃：由像元尺度（span/2048）挑起始等級，逐級變粗直到瓦片數 ≤ <see cref="MaxTiles"/>。
    /// 瓦片矩陣原點 (50000, 3000000)；範圍落在原點外＝(-1, 空, 0)；
    /// 各級皆超出上限＝(-1, 空, 最後一級所需瓦片數)。</summary>
    internal static (int Level, List<(int Row, int Col)> Tiles, int TotalTiles) PlanTiles(
        (double XMin, double XMax, double YMin, double YMax) b)
    {
        var tiles = new List<(int Row, int Col)>();
        double span = Math.Max(b.XMax - b.XMin, b.YMax - b.YMin);
        // Written as a negated comparison so NaN spans are rejected along with zero and negative
        // ones.
        if (!(span > 0)) return (-1, tiles, 0);
        int start = NlscBasemap.LevelFor(span / MaxTexturePx);
        int n = 0;
        for (int r = start; r >= 0; r--)
        {
            // Ground width of one 256-pixel tile at level r; lower r means coarser tiles and fewer
            // of them.
            double tp = 256d * NlscBasemap.Resolution(r);
            // Columns count east from x = 50000 and rows count south from y = 3000000; e.g. with
            // 256 m tiles, XMin 300000 gives floor(250000 / 256) = column 976.
            int c0 = (int)Math.Floor((b.XMin - 50_000) / tp);
            int c1 = (int)Math.Floor((b.XMax - 50_000) / tp);
            int r0y = (int)Math.Floor((3_000_000 - b.YMax) / tp);
            int r1y = (int)Math.Floor((3_000_000 - b.YMin) / tp);
            // If the east edge lies west of the origin or the south edge lies north of it, nothing
            // overlaps at any level.
            if (c1 < 0 || r1y < 0) return (-1, tiles, 0);   // 全在瓦片矩陣原點之外
            // Bounds that straddle the origin are clipped to column and row 0 rather than
            // rejected.
            c0 = Math.Max(0, c0); r0y = Math.Max(0, r0y);
            // Example: columns 976..978 and rows 10..11 give 3 × 2 = 6 tiles, within MaxTiles.
            n = (c1 - c0 + 1) * (r1y - r0y + 1);
            if (n <= MaxTiles)
            {
                for (int rr = r0y; rr <= r1y; rr++)
                    for (int cc = c0; cc <= c1; cc++)
                        tiles.Add((rr, cc));
                return (r, tiles, 0);
            }
        }
        // n holds the count from the last level tried, which the caller shows as the required tile
        // count.
        return (-1, tiles, n);
    }

    /// <summary>匯出時把正射影像內嵌為 JPEG data URI。
    /// 策略：JPEG quality 85 起逐步降畫質，再降解析度，直到 ≤<see cref="MaxEmbeddedJpegBytes"/>；
    /// 仍超上限或不允許內嵌回 null。
    /// 回傳 data URI、內嵌長度與實際影像尺寸。</summary>
    public static (string DataUri, int Bytes, int Width, int Height)? EncodeForExport(OrthoDrapeTexture tex)
    {
        if (!tex.EmbeddingInExportPermitted)
            return null;   // NLSC 底圖等：不允許內嵌
        BitmapEncoder MakeEnc(BitmapSource img, int q)
        {
            var enc = new JpegBitmapEncoder { QualityLevel = q };
            enc.Frames.Add(BitmapFrame.Create(img));
            return enc;
        }

        BitmapSource img = tex.Image;
        // Sequence of tries: quality 85, then 77, then 69; after that quality stays at 69 and each
        // failure shrinks the image by 0.75, up to 8 encodes in total, the last at about 0.24 of
        // the original size.
        int    q     = 85;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            var enc = MakeEnc(img, q);
            using var ms = new MemoryStream();
            enc.Save(ms);
            if (ms.Length <= MaxEmbeddedJpegBytes)
                return ($"data:image/jpeg;base64,{Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length)}",
                        (int)ms.Length, img.PixelWidth, img.PixelHeight);
            if (q > 70) { q -= 8; continue; }
            // Each transform wraps the previous image, so the scale compounds: 0.75, 0.5625, 0.42,
            // and so on.
            img = new TransformedBitmap(img, new ScaleTransform(0.75, 0.75));   // 每次縮為 0.75 倍
        }
        return null;
    }
}
