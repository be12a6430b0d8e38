using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HydroStudio;

/// <summary>
/// 內政部國土測繪中心圖磚底圖。EMAP3826／PHOTO3826 走 TWD97 TM2 瓦片矩陣（原點 (50000, 3000000)、
/// 256 像素、第 0 級 2048 公尺/像素，每級減半）；DMAPS／LANDSECT 為 XYZ（Web Mercator）疊加層，
/// 可設不透明度與「白色透明」。缺的磚背景下載，快取於本機；<see cref="CacheOnly"/> 時只讀快取。
/// </summary>
internal sealed class NlscBasemap : ITileBasemap
{
    /// <summary>
    /// Level z has 2048 / 2^z metres per pixel, so a 256-pixel tile spans 524288 m at level 0 and
    /// 64 m at MaxLevel 13, which is 0.25 m per pixel.
    /// </summary>
    public const double OriginX = 50_000, OriginY = 3_000_000, Resolution0 = 2048;
    public const int MaxLevel = 13;
    private const int TilePx = 256;

    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        var client = NetGuard.CreateClient(TimeSpan.FromSeconds(20), OutboundChannelKind.PublicHydroGeoDataQuery);
        client.DefaultRequestHeaders.UserAgent.ParseAdd(XyzBasemap.UserAgent);
        return client;
    }

    /// <summary>
    /// A null value means the tile was tried and is unavailable; Tiles skips it rather than
    /// requesting it again.
    /// </summary>
    private readonly ConcurrentDictionary<string, BitmapSource?> _raw = new();
    private readonly ConcurrentDictionary<string, BitmapSource?> _styled = new();
    /// <summary>
    /// A key is added here once and never removed, so Tiles starts at most one background load per
    /// tile for the life of this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pending = new();
    /// <summary>
    /// At most two requests are sent at once across all tiles of this layer.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(2);
    private readonly string _dir;
    private int _inflight, _downloaded, _fromCache;
    private double _opacity;
    private bool _transparentWhite;

    public NlscBasemap(string layer, string? cacheRoot = null, double opacity = 1, bool transparentWhite = false)
    {
        Layer = layer;
        _opacity = Math.Clamp(opacity, 0, 1);
        _transparentWhite = transparentWhite;
        _dir = Path.Combine(cacheRoot ?? UserDataPaths.Local("tiles"), "nlsc", layer);
    }

    /// <summary>圖層代碼：EMAP3826、PHOTO3826、DMAPS 或 LANDSECT。</summary>
    public string Layer { get; }

    /// <summary>true＝只用本機快取，不連線。</summary>
    public bool CacheOnly { get; set; }

    /// <summary>DMAPS／LANDSECT 為 Web Mercator 圖磚；其餘為 TM2 瓦片矩陣。</summary>
    public bool IsXyz => Layer is "DMAPS" or "LANDSECT";

    public event Action? TileArrived;
    public string AttributionText => IsXyz ? BasemapText.NlscCadastralAttribution : BasemapText.NlscAttribution;
    public bool Offline { get; private set; }
    public int Downloaded => Volatile.Read(in _downloaded);
    public int FromCache => Volatile.Read(in _fromCache);
    public int InFlight => Volatile.Read(in _inflight);

    // ── TM2 瓦片矩陣（純數學）──────────────────────────────

    public static double Resolution(int level) => Resolution0 / (1 << Math.Clamp(level, 0, 30));

    /// <summary>每像素幾公尺 → 最接近的等級（0～<see cref="MaxLevel"/>）。</summary>
    public static int LevelFor(double metersPerPixel)
        => Math.Clamp((int)Math.Round(Math.Log2(Resolution0 / Math.Max(metersPerPixel, 1e-6))), 0, MaxLevel);

    /// <summary>第 level 級、第 row 列、第 col 欄瓦片的 TM2 範圍（列向南遞增）。</summary>
    public static Rect TileRect(int level, int row, int col)
    {
        double tp = TilePx * Resolution(level);
        // Rows count south from OriginY, so the rectangle's Y is the tile's southern edge. At
        // level 10 (512 m tiles), row 0 spans 2999488 to 3000000.
        return new Rect(OriginX + col * tp, OriginY - (row + 1) * tp, tp, tp);
    }

    public string Url(int level, int row, int col) => string.Create(CultureInfo.InvariantCulture,
        $"https://wmts.nlsc.gov.tw/wmts/{Layer}/default/{(IsXyz ? "GoogleMapsCompatible" : "EPSG:3826")}/{level}/{row}/{col}");

    /// <summary>疊加樣式：不透明度 0～1，白色透明。已載入的磚依新樣式重繪。</summary>
    public void SetOverlayStyle(double opacity, bool transparentWhite)
    {
        opacity = Math.Clamp(opacity, 0, 1);
        if (opacity == _opacity && transparentWhite == _transparentWhite) return;
        _opacity = opacity;
        _transparentWhite = transparentWhite;
        _styled.Clear();
        TileArrived?.Invoke();
    }

    /// <summary>可視矩形（目前 CRS）內已在記憶體的磚；缺的背景下載，下次重繪才出現。</summary>
    public List<(Point Pos, Vector XAxis, Vector YAxis, BitmapSource Image)> Tiles(Rect view, double metersPerPixel)
    {
        var result = new List<(Point Pos, Vector XAxis, Vector YAxis, BitmapSource Image)>();
        if (view.IsEmpty || view.Width <= 0 || view.Height <= 0) return result;
        int z, r0, r1, c0, c1;
        if (IsXyz)
        {
            if (!XyzBasemap.ViewLonLatBounds(view, out double lonMin, out double lonMax, out double latMin, out double latMax)
                || latMax > 85.0 || latMin < -85.0) return result;
            // 156543.03392804097 m/px is the zoom-0 Web Mercator resolution at the equator, scaled
            // here by the cosine of the mid latitude. At 23.5° and 1 m/px this gives log2(about
            // 143566) ≈ 17.1, so z = 17.
            z = Math.Clamp((int)Math.Round(Math.Log2(156543.03392804097 * Math.Cos((latMin + latMax) / 2 * Math.PI / 180.0)
                                                     / Math.Max(metersPerPixel, 1e-6))), 0, 20);
            // The northern latitude gives the smaller row, and all indices are clamped to 0 … 2^z
            // − 1.
            c0 = Math.Max(0, XyzBasemap.LonToX(lonMin, z)); c1 = Math.Min((1 << z) - 1, XyzBasemap.LonToX(lonMax, z));
            r0 = Math.Max(0, XyzBasemap.LatToY(latMax, z)); r1 = Math.Min((1 << z) - 1, XyzBasemap.LatToY(latMin, z));
        }
        else
        {
            // 可視矩形四角換到 TM2；非有限值＝投影失敗，不畫。
            double xMin = double.MaxValue, xMax = double.MinValue, yMin = double.MaxValue, yMax = double.MinValue;
            // All four corners are projected because the view may be rotated against TM2, and the
            // tile range covers their bounding box.
            foreach (var p in new[] { view.TopLeft, view.TopRight, view.BottomLeft, view.BottomRight })
            {
                var t = MapProjection.ToTm2(p);
                if (!double.IsFinite(t.X) || !double.IsFinite(t.Y)) return result;
                xMin = Math.Min(xMin, t.X); xMax = Math.Max(xMax, t.X); yMin = Math.Min(yMin, t.Y); yMax = Math.Max(yMax, t.Y);
            }
            z = LevelFor(metersPerPixel);
            double tp = TilePx * Resolution(z);
            // Only the low ends are clamped at 0, so a view wholly west of OriginX or north of
            // OriginY gives c1 < c0 or r1 < r0 and draws nothing. At level 10, x = 250000 gives
            // column floor(200000 / 512) = 390.
            c0 = Math.Max(0, (int)Math.Floor((xMin - OriginX) / tp)); c1 = (int)Math.Floor((xMax - OriginX) / tp);
            r0 = Math.Max(0, (int)Math.Floor((OriginY - yMax) / tp)); r1 = (int)Math.Floor((OriginY - yMin) / tp);
        }
        // A range of more than 300 tiles draws nothing, and the long product keeps a huge range
        // from overflowing.
        if (c1 < c0 || r1 < r0 || (long)(c1 - c0 + 1) * (r1 - r0 + 1) > 300) return result;

        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
            {
                string key = Key(z, r, c);
                if (_raw.TryGetValue(key, out var raw))
                {
                    if (raw is null || Styled(key, raw) is not { } img) continue;
                    var f = Frame(z, r, c, img);
                    if (double.IsFinite(f.Pos.X) && double.IsFinite(f.Pos.Y)) result.Add(f);
                    continue;
                }
                // The load runs unawaited, and its TileArrived lets the next redraw pick the tile
                // up.
                if (_pending.TryAdd(key, 0)) _ = LoadAsync(z, r, c);
            }
        return result;
    }

    /// <summary>取單張磚（快取→連線）；取不到回 null。</summary>
    public async Task<BitmapSource?> FetchTileAsync(int level, int row, int col)
    {
        string key = Key(level, row, col);
        if (!_raw.ContainsKey(key)) await LoadCoreAsync(level, row, col);
        return _raw.TryGetValue(key, out var raw) && raw is not null ? Styled(key, raw) : null;
    }

    private (Point Pos, Vector XAxis, Vector YAxis, BitmapSource Image) Frame(int z, int r, int c, BitmapSource img)
    {
        if (IsXyz)
        {
            // XyzBasemap.Frame takes the column before the row.
            var f = XyzBasemap.Frame(z, c, r, img);
            return (f.origin, f.step1, f.step2, f.img);
        }
        var rect = TileRect(z, r, c);
        // In a WPF Rect, Top is the smaller TM2 Y (the south edge), so (Left, Bottom) is the
        // north-west corner and the image's top-left pixel. XAxis runs along the top edge and
        // YAxis down to the south edge.
        Point o = MapProjection.FromTm2(new Point(rect.Left, rect.Bottom));
        Point right = MapProjection.FromTm2(new Point(rect.Right, rect.Bottom));
        Point down = MapProjection.FromTm2(new Point(rect.Left, rect.Top));
        return (o, right - o, down - o, img);
    }

    private static string Key(int z, int r, int c) => $"{z}/{r}/{c}";

    private string CachePath(int z, int r, int c) => Path.Combine(_dir, z.ToString(CultureInfo.InvariantCulture), $"{r}_{c}.img");

    private BitmapSource? Styled(string key, BitmapSource raw)
    {
        // A fully opaque style without white transparency uses the raw bitmap itself and stores
        // nothing in _styled.
        if (_opacity >= 1 && !_transparentWhite) return raw;
        return _styled.GetOrAdd(key, _ => ApplyStyle(raw, _opacity, _transparentWhite));
    }

    /// <summary>轉為 Bgra32，近白像素（三色皆 ≥ 245）可設透明，其餘乘上不透明度。</summary>
    internal static BitmapSource ApplyStyle(BitmapSource src, double opacity, bool transparentWhite)
    {
        var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int w = conv.PixelWidth, h = conv.PixelHeight, stride = w * 4;
        var px = new byte[stride * h];
        conv.CopyPixels(px, stride, 0);
        StylePixels(px, opacity, transparentWhite);
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride);
        // Freezing lets the bitmap be read from threads other than the one that built it.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>就地改寫 BGRA 位元組。</summary>
    internal static void StylePixels(byte[] bgra, double opacity, bool transparentWhite)
    {
        // Trailing bytes that do not make a whole pixel are left unchanged.
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            // Opacity 0.5 turns alpha 255 into 128, because 127.5 rounds to even.
            if (transparentWhite && bgra[i] >= 245 && bgra[i + 1] >= 245 && bgra[i + 2] >= 245) bgra[i + 3] = 0;
            else bgra[i + 3] = (byte)Math.Round(bgra[i + 3] * opacity);
        }
    }

    private async Task LoadAsync(int z, int r, int c)
    {
        // Only background loads are counted, since FetchTileAsync calls LoadCoreAsync directly.
        Interlocked.Increment(ref _inflight);
        try { await LoadCoreAsync(z, r, c); }
        finally { Interlocked.Decrement(ref _inflight); }
    }

    private async Task LoadCoreAsync(int z, int r, int c)
    {
        string key = Key(z, r, c), path = CachePath(z, r, c);
        try
        {
            // A cache file that cannot be read or decoded falls through to the network.
            if (File.Exists(path) && XyzBasemap.Decode(await File.ReadAllBytesAsync(path)) is { } cached)
            {
                _raw[key] = cached;
                Interlocked.Increment(ref _fromCache);
                TileArrived?.Invoke();
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 毀損 → 重抓 */ }

        // Marking the tile missing keeps Tiles from asking for it again.
        if (CacheOnly) { _raw[key] = null; return; }
        try
        {
            using var req = NetGuard.AllowPublic(new HttpRequestMessage(HttpMethod.Get, Url(z, r, c)));
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            HttpResponseMessage resp;
            // The wait uses the same 15-second token, so time queued for the gate counts against
            // the timeout. The gate is released only once it has been acquired.
            await _gate.WaitAsync(cts.Token);
            try { resp = await Http.SendAsync(req, cts.Token); }
            finally { _gate.Release(); }
            // Any HTTP response, even an error status, counts as being online.
            Offline = false;
            byte[] bytes = resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync(cts.Token) : Array.Empty<byte>();
            if (XyzBasemap.Decode(bytes) is not { } img) { _raw[key] = null; return; }
            // The tile is kept in memory before the cache write, so a failed write still shows it.
            _raw[key] = img;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 寫快取失敗 → 只留在記憶體 */ }
            Interlocked.Increment(ref _downloaded);
            TileArrived?.Invoke();
        }
        catch (Exception)
        {
            // 無網、逾時、被出站閘擋下：當作缺磚。
            Offline = true;
            _raw[key] = null;
        }
    }
}
