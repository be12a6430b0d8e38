/*
 * Supplies map background tiles in the XYZ web tile scheme from a configurable URL template,
 * placed on the model's projection. On each draw, Tiles inverse-projects a 3×3 grid of points in
 * the visible model rectangle to longitude and latitude and picks a zoom from the scale. It
 * returns only tiles already in memory, as affine frames, and starts a background load for each
 * tile that is missing. A load tries the disk cache first, checking expiry and attribution, then
 * fetches over HTTP behind a connection semaphore. It records the decoded image, or null, in
 * memory and raises TileArrived so the caller redraws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace HydroStudio;

/// <summary>
/// XYZ 規格圖磚底圖——OpenStreetMap 等可換網址的點陣圖磚底圖。
/// 磚在模型投影上擺位；任何失敗（無網⋯）就回空，繪製少畫一張，不擾動其他圖層。
/// </summary>
internal sealed class XyzBasemap : ITileBasemap
{
    /// <summary>OpenStreetMap 標準圖磚網址——<see cref="XyzBasemap.OpenStreetMap"/> 預用。</summary>
    public const string OsmUrl = "https://tile.openstreetmap.org/{z}/{x}/{y}.png";
    /// <summary>
    /// Attribution text for the built-in preset; cached tiles are tagged with the attribution they
    /// were fetched under.
    /// </summary>
    public const string OsmAttribution = "© OpenStreetMap contributors";

    /// <summary>組出 User-Agent：程式名、三段版本與簡短說明。</summary>
    private static string BuildUserAgent()
    {
        // Build is -1 when the assembly version sets only major and minor, so it is clamped to 0:
        // version 2.3 yields "2.3.0". A missing version falls back to "1.0.0".
        Version? version = typeof(XyzBasemap).Assembly.GetName().Version;
        string text = version is not null
            ? $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}"
            : "1.0.0";
        return $"DalleRen-HydroStudio/{text} "
            + "(Windows desktop engineering software)";
    }

    /// <summary>第 0 級（z=0）一像素等於赤道上多少公尺——ZoomFor 由此推出層級。</summary>
    private const double WebMercatorResolution0 = 156543.03392804097;

    /// <summary>
    /// OpenStreetMap 圖磚政策要求可辨識的 User-Agent；版本取自組件，不必手改。
    /// </summary>
    public static readonly string UserAgent = BuildUserAgent();

    /// <summary>
    /// One client is shared by every instance. Its 20-second timeout sits above the 15-second token
    /// that each tile request uses.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        var client = NetGuard.CreateClient(TimeSpan.FromSeconds(20), OutboundChannelKind.PublicHydroGeoDataQuery);
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    public string Key { get; }
    public string Name { get; }
    public string UrlTemplate { get; }
    public string AttributionText { get; }
    public int MaxZoom { get; }
    public bool AllowStaleOffline { get; }

    /// <summary>
    /// Keyed "z/x/y". A null value marks a tile already tried and found missing or undecodable, so
    /// Tiles skips it; no entry means the tile has not been loaded yet.
    /// </summary>
    private readonly ConcurrentDictionary<string, BitmapSource?> _mem = new();
    /// <summary>
    /// Marks tiles whose load has started. Entries are only ever added, so each tile key is
    /// requested at most once per instance, even after a failure.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pending = new();
    /// <summary>
    /// Caps concurrent HTTP sends at the clamped connection count.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    private readonly string _dir;
    /// <summary>
    /// These counters are changed with Interlocked from the load tasks and read through Volatile by
    /// the properties below.
    /// </summary>
    private int _inflight;
    private int _downloaded;
    private int _fromCache;

    /// <summary>
    /// Raised when a decoded tile enters memory, whether from the cache, the network or a stale
    /// fallback, so the caller can redraw and collect it on the next Tiles call. Nothing is raised
    /// when a tile is marked missing.
    /// </summary>
    public event Action? TileArrived;

    /// <summary>
    /// Set to false whenever a server answers, even with an error status. Set to true when a fetch
    /// throws, including on timeout.
    /// </summary>
    public bool Offline { get; private set; }
    public int Downloaded => Volatile.Read(in _downloaded);
    public int FromCache => Volatile.Read(in _fromCache);
    public int InFlight => Volatile.Read(in _inflight);
    /// <summary>
    /// LastZoom and LastCount record the zoom and tile count of the latest Tiles call. LastCount is
    /// set even when the view needs too many tiles to draw.
    /// </summary>
    public int LastZoom { get; private set; }
    public int LastCount { get; private set; }

    public XyzBasemap(string key, string name, string urlTemplate, string attribution,
                      int maxZoom, bool allowStaleOffline, int maxConnections, string? cacheRoot = null)
    {
        string? invalid = Validate(urlTemplate, attribution, maxZoom);
        if (invalid is not null)
        {
            throw new ArgumentException(invalid);
        }

        Key = key;
        Name = name;
        UrlTemplate = urlTemplate.Trim();
        AttributionText = attribution.Trim();
        MaxZoom = maxZoom;
        AllowStaleOffline = allowStaleOffline;
        // Connections are clamped to the range 1 to 4: 0 becomes 1 and 8 becomes 4.
        _gate = new SemaphoreSlim(Math.Clamp(maxConnections, 1, 4));
        // Each basemap key gets its own folder under cacheRoot/xyz, so basemaps with different
        // keys keep separate cached files.
        _dir = Path.Combine(cacheRoot ?? UserDataPaths.Local("tiles"), "xyz", key);
    }

    /// <summary>內建的 OpenStreetMap——兩條連線、不用過期舊磚。</summary>
    public static XyzBasemap OpenStreetMap(string? cacheRoot = null)
        => new("osm", "OpenStreetMap", OsmUrl, OsmAttribution, 19,
               allowStaleOffline: false, maxConnections: 2, cacheRoot: cacheRoot);

    /// <summary>
    /// 驗證底圖網址／署名／縮放上限——回錯誤訊息、無則 <see langword="null"/>。
    /// </summary>
    public static string? Validate(string? url, string? attribution, int maxZoom)
    {
        // Checks run in order and the first failure is returned: the scheme, then the {z}, {x} and
        // {y} tokens in that order, then a non-blank attribution, then a zoom from 0 to 22. A
        // template lacking both {x} and {y} reports {x}.
        url = (url ?? "").Trim();
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return BasemapText.TileUrlScheme;
        }

        foreach (string token in new[] { "{z}", "{x}", "{y}" })
        {
            if (!url.Contains(token, StringComparison.Ordinal))
            {
                return BasemapText.TileUrlMissing(token);
            }
        }

        if (string.IsNullOrWhiteSpace(attribution))
        {
            return BasemapText.TileAttributionRequired;
        }

        return maxZoom is < 0 or > 22 ? BasemapText.TileMaxZoomRange : null;
    }

    // ── 取磚（純數學）──────────────────────────────────────

    public static int LonToX(double lon, int z) => (int)Math.Floor((lon + 180.0) / 360.0 * (1 << z));
    /// <summary>
    /// Converts latitude to a tile row by the Web Mercator formula; rows grow southward. At z=1,
    /// latitude 0 gives ln(1) = 0, so y = (1 − 0)/2·2 = 1.
    /// </summary>
    public static int LatToY(double lat, int z)
    {
        double r = lat * System.Math.PI / 180.0;
        return (int)Math.Floor((1.0 - Math.Log(Math.Tan(r) + 1.0 / Math.Cos(r)) / System.Math.PI) / 2.0 * (1 << z));
    }
    /// <summary>
    /// XToLon and YToLat invert the two formulas and give a tile's west and north edges; passing
    /// x+1 or y+1 gives the east and south edges.
    /// </summary>
    public static double XToLon(int x, int z) => x / (double)(1 << z) * 360.0 - 180.0;
    public static double YToLat(int y, int z) => Math.Atan(Math.Sinh(System.Math.PI * (1 - 2.0 * y / (1 << z)))) * 180.0 / System.Math.PI;

    /// <summary>每像素幾公尺 → 用哪級圖磚。赤道第 0 級 ≈156543 公尺/像素。</summary>
    public int ZoomFor(double metersPerPixel, double lat)
    {
        // Zoom = log2(156543·cos(lat)/metersPerPixel), rounded and clamped to the range 0 to
        // MaxZoom. At the equator, 10 m per pixel gives log2(15654.3) ≈ 13.93, so zoom 14. At
        // latitude 60° the cosine halves that to about 12.93, so zoom 13. The Max guard keeps a
        // zero or negative scale out of the division.
        double z = Math.Log2(WebMercatorResolution0 * Math.Cos(lat * System.Math.PI / 180.0) / Math.Max(metersPerPixel, 1e-6));
        return Math.Clamp((int)Math.Round(z), 0, MaxZoom);
    }

    /// <summary>依範本填入第 z 級、第 x 欄、第 y 列的三個號碼——這就是取磚的網址。</summary>
    public string Url(int z, int x, int y) => UrlTemplate
        .Replace("{z}", z.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
        .Replace("{x}", x.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
        .Replace("{y}", y.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>
    /// 呼叫端給模型座標下的可視矩形，回要畫的磚。
    /// 每回合只回記憶體已有的；缺的就背景下載、下次回合才出現——不阻塞繪製。
    /// </summary>
    public List<(Point Pos, Vector XAxis, Vector YAxis, BitmapSource Image)> Tiles(Rect view, double metersPerPixel)
    {
        var result = new List<(Point, Vector, Vector, BitmapSource)>();
        LastCount = 0;
        // An empty or degenerate view returns no tiles and leaves LastCount at 0.
        if (view.IsEmpty || view.Width <= 0 || view.Height <= 0) return result;

        if (!ViewLonLatBounds(view,
                out double lonMin, out double lonMax, out double latMin, out double latMax))
            return result;
        // Web Mercator tiles stop near ±85.05°, so any view reaching past 85° returns nothing
        // rather than being clipped.
        if (latMax > 85.0 || latMin < -85.0) return result;   // 超出 WebMercator 可用緯度
        int z = ZoomFor(metersPerPixel, (latMin + latMax) / 2);
        LastZoom = z;

        // Column and row ranges are clamped to the range 0 to 2^z−1. The north edge, latMax, gives
        // the smallest row, because rows grow southward.
        int xMin = Math.Max(0, LonToX(lonMin, z));
        int xMax = Math.Min((1 << z) - 1, LonToX(lonMax, z));
        int yMin = Math.Max(0, LatToY(latMax, z));
        int yMax = Math.Min((1 << z) - 1, LatToY(latMin, z));

        // The product is taken as a long so that a huge range cannot overflow. A 20×16 range gives
        // 320, which exceeds 300, so nothing is drawn while LastCount still reports 320.
        long count = (long)(xMax - xMin + 1) * (yMax - yMin + 1);
        LastCount = (int)Math.Min(count, int.MaxValue);
        if (count > 300) return result;     // 磚數過多就不畫，免得一次下載數百張

        for (int ty = yMin; ty <= yMax; ty++)
        {
            for (int tx = xMin; tx <= xMax; tx++)
            {
                string key = $"{z}/{tx}/{ty}";
                if (_mem.TryGetValue(key, out BitmapSource? img))
                {
                    if (img is null) continue;      // 已知缺
                    var frame = Frame(z, tx, ty, img);
                    // Frames whose projection failed come back with a NaN origin and are dropped.
                    if (double.IsFinite(frame.origin.X) && double.IsFinite(frame.origin.Y)) result.Add(frame);
                    continue;
                }
                // TryAdd admits only the first request for a key, so repeated draws do not start
                // duplicate loads. The task is not awaited, so drawing is not blocked.
                if (!_pending.TryAdd(key, 0)) continue;   // 已在背景下載中
                _ = LoadAsync(z, tx, ty, key);
            }
        }

        return result;
    }

    /// <summary>
    /// 由可視矩形取<b>經度／緯度</b>範圍（度）。
    /// 回 <c>false</c> = 投影失敗、得到非有限值，或經度跨幅達 180°。
    /// </summary>
    public static bool ViewLonLatBounds(
        Rect view,
        out double lonMin, out double lonMax, out double latMin, out double latMax)
    {
        // Starting from inverted extremes lets the first probe point set all four bounds.
        lonMin = latMin = double.MaxValue;
        lonMax = latMax = double.MinValue;

        // 3×3 取樣點（四角、邊中點與中心）一次逆投影成經緯度。
        double[] probe = new double[18]; int probeCount = 0;
        foreach (double u in new[] { 0.0, 0.5, 1.0 })
            foreach (double v in new[] { 0.0, 0.5, 1.0 })
            {
                probe[probeCount++] = view.Left + u * view.Width;
                probe[probeCount++] = view.Top + v * view.Height;
            }

        if (!MapProjection.InverseBatch(probe))
            return false;
        // Any non-finite coordinate rejects the whole view; otherwise the nine points widen the
        // bounds. A view straddling ±180°, say from 179° to −179°, ends with a 358° span and is
        // rejected by the final test.
        for (int i = 0; i < 18; i += 2)
        {
            double lng = probe[i], lat = probe[i + 1];
            if (!double.IsFinite(lng) || !double.IsFinite(lat))
            {
                return false;
            }

            lonMin = Math.Min(lonMin, lng); lonMax = Math.Max(lonMax, lng);
            latMin = Math.Min(latMin, lat); latMax = Math.Max(latMax, lat);
        }

        // 經度跨幅達 180° 取不到連續範圍，退回「沒圖」。
        return lonMax - lonMin < 180.0;
    }

    /// <summary>第 z 級、第 x 欄、第 y 列那片——左上角、到右上角與左下角的兩向量、原圖。</summary>
    public static (Point origin, Vector step1, Vector step2, BitmapSource img) Frame(int z, int x, int y, BitmapSource img)
    {
        // The north edge comes from row y and the south edge from row y+1, so top is greater than
        // bottom.
        double left = XToLon(x, z), right = XToLon(x + 1, z), top = YToLat(y, z), bottom = YToLat(y + 1, z);
        // 左上、右上、左下三角投影到模型座標，構成局部仿射。
        var latLon = new double[] { left, top, right, top, left, bottom };
        // The array holds longitude, latitude pairs for the top-left, top-right and bottom-left
        // corners and is read back as model x, y pairs. On failure, a NaN origin tells Tiles to
        // drop the frame.
        if (!MapProjection.ForwardBatch(latLon))
            return (new Point(double.NaN, double.NaN), new Vector(), new Vector(), img);
        Point origin = new(latLon[0], latLon[1]);
        // step1 runs from the top-left corner to the top-right and step2 to the bottom-left, so
        // origin + u·step1 + v·step2 places image point (u, v) for u and v between 0 and 1.
        return (origin, new Point(latLon[2], latLon[3]) - origin, new Point(latLon[4], latLon[5]) - origin, img);
    }

    /// <summary>
    /// Each tile file z/x_y.img sits beside a .json file holding the expiry in UTC ticks and a
    /// .attribution file holding the attribution it was fetched under.
    /// </summary>
    private string CachePath(int z, int x, int y) => Path.Combine(_dir, z.ToString(CultureInfo.InvariantCulture), $"{x}_{y}.img");

    /// <summary>把位元組解成凍結的點陣圖；不是圖片就回 null。</summary>
    internal static BitmapSource? Decode(byte[] bytes)
    {
        // Empty input returns null before WPF sees it.
        if (bytes.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;    // 載入時一次讀完，之後不再依賴串流
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing lets the bitmap be used on the UI thread even though it was decoded on a
            // load task.
            bitmap.Freeze();
            // 不是圖片（有些磚伺服器回錯誤頁）或下載壞了 → 當作沒有
            return bitmap.PixelWidth > 0 ? bitmap : null;
        }
        catch (Exception ex) when (ex is NotSupportedException or System.IO.FileFormatException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Cache-Control: max-age → Expires → 7 天。</summary>
    private static DateTime ExpiryOf(HttpResponseMessage resp)
    {
        // Priority is max-age, then Expires, then seven days; for example, max-age=3600 gives now
        // plus one hour.
        var maxAge = resp.Headers.CacheControl?.MaxAge;
        if (maxAge is not null)
        {
            return DateTime.UtcNow + maxAge.Value;
        }
        var expires = resp.Content.Headers.Expires;
        if (expires is not null)
        {
            return expires.Value.UtcDateTime;
        }
        return DateTime.UtcNow.AddDays(7);
    }

    private async Task LoadAsync(int z, int x, int y, string key)
    {
        // InFlight covers the whole load, including the disk cache read, not only network time.
        Interlocked.Increment(ref _inflight);
        try
        {
            await LoadCoreAsync(z, x, y, key);
        }
        finally
        {
            Interlocked.Decrement(ref _inflight);
        }
    }

    private async Task LoadCoreAsync(int z, int x, int y, string key)
    {
        string path = CachePath(z, x, y);
        string attributionPath = path + ".attribution";
        byte[]? stale = null;

        // ① 快取可用且未過期
        try
        {
            if (File.Exists(path))
            {
                // Cached files whose recorded attribution is missing or differs are ignored
                // entirely, not even kept as stale, so a changed attribution forces a refetch.
                bool attributionMatches = File.Exists(attributionPath)
                    && string.Equals(File.ReadAllText(attributionPath, Encoding.UTF8).Trim(),
                        AttributionText, StringComparison.Ordinal);
                var json = attributionMatches ? File.ReadAllText(path + ".json") : null;
                if (json is not null)
                {
                    using var doc = JsonDocument.Parse(json);
                    // exp is read as UTC ticks, the same unit the writer stores.
                    long exp = doc.RootElement.GetProperty("exp").GetInt64();
                    if (exp > DateTime.UtcNow.Ticks)
                    {
                        var bytes = await File.ReadAllBytesAsync(path);
                        if (Decode(bytes) is { } img)
                        {
                            _mem[key] = img;
                            Interlocked.Increment(ref _fromCache);
                            TileArrived?.Invoke();
                        }
                        else
                        {
                            // An unexpired file that no longer decodes marks the tile missing
                            // without trying the network.
                            _mem[key] = null;
                        }
                        return;
                    }
                    stale = await File.ReadAllBytesAsync(path);   // 過期仍可當離線退路
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { /* 毀損 → 重抓 */ }

        // ② 連線（每磚獨立守 15 秒）
        try
        {
            using var req = NetGuard.AllowPublic(
                new HttpRequestMessage(HttpMethod.Get, Url(z, x, y)));
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            HttpResponseMessage resp;
            // Waiting for a connection slot uses the same 15-second token, so a tile queued behind
            // others can time out before it is sent.
            await _gate.WaitAsync(cts.Token);
            try
            {
                resp = await Http.SendAsync(req, cts.Token);
            }
            finally
            {
                // SendAsync without a completion option buffers the whole body, so the slot is
                // held until the download finishes. The finally block still releases it if sending
                // throws.
                _gate.Release();
            }
            Offline = false;
            if (!resp.IsSuccessStatusCode)
            {
                // A non-success status marks the tile missing; the stale copy is not used here,
                // because the server did answer.
                _mem[key] = null;
                return;
            }
            byte[] bytes = await resp.Content.ReadAsByteArrayAsync(cts.Token);
            if (Decode(bytes) is not { } img)
            {
                _mem[key] = null;
                return;
            }
            // The tile is put in memory before the disk write, so a failed write still leaves
            // the tile shown and does not mark the app Offline.
            _mem[key] = img;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, bytes);
                // Writes {"exp": ticks}, which the cache check reads back.
                File.WriteAllText(path + ".json", JsonSerializer.Serialize(new
                {
                    exp = ExpiryOf(resp).Ticks,
                }));
                File.WriteAllText(attributionPath, AttributionText, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 寫快取失敗 → 只留在記憶體 */ }
            // Counted as downloaded even when the disk write failed.
            Interlocked.Increment(ref _downloaded);
            TileArrived?.Invoke();
        }
        catch (Exception)
        {
            // Any other failure lands here, including the 15-second timeout.
            Offline = true;
            // Stale bytes are used only when this basemap allows it, which the OpenStreetMap
            // preset does not, and only if they still decode.
            if (stale is not null && AllowStaleOffline && Decode(stale) is { } old)
            {
                // 離線時退用過期舊磚。
                _mem[key] = old;
                TileArrived?.Invoke();
                return;
            }
            // Otherwise the tile is marked missing. Because its key stays pending, this instance
            // does not request it again.
            _mem[key] = null;
        }
    }
}
