/*
 * Turns a local GeoTIFF, DXF, SHP or converted DWG file into an overlay of world-coordinate
 * polylines, text labels or a raster image, plus any warnings and notes. Load picks a loader by
 * file extension; each loader fills a new instance and returns it. For SHP, each feature's
 * attributes are kept in Records, so ApplyLabelField can rebuild Labels whenever LabelField
 * changes. Bounds and Geometry compute once and then cache, so Lines, Labels and Image must be
 * complete before either is first read.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HydroStudio;

/// <summary>
/// 本機圖層（GeoTIFF 影像 / DXF 向量 / DWG 自動轉換 / SHP）。
/// </summary>
internal sealed class LocalOverlay
{
    public string Name = "";
    /// <summary>
    /// Each entry is one polyline with one colour; Geometry later merges entries that share a
    /// colour.
    /// </summary>
    public readonly List<(Point[] Pts, Color Col)> Lines = new();     // 世界座標
    /// <summary>
    /// H is the text height in world units; Rot is in degrees.
    /// </summary>
    public readonly List<(Point At, string Text, double H, double Rot, Color Col)> Labels = new(); // Rot 度
    public bool Visible = true;
    public double Opacity = 1.0;
    public string[] Fields = Array.Empty<string>();                   // SHP 屬性欄位名（DBF 順序）
    /// <summary>
    /// Extent sizes the label: ApplyLabelField uses Extent / 8, clamped to 0.6–6.
    /// </summary>
    public readonly List<(string[] Attrs, Point At, double Extent)> Records = new(); // 每筆圖徵的屬性、標記位置與尺度
    public int LabelField = -1;                                        // Fields 索引；-1 = 無標記
    public BitmapSource? Image;                                        // GeoTIFF
    public Rect ImageWorld;                                            // 該影像涵蓋的 TWD97 範圍
    public string? Warning;
    public string? Note;
    /// <summary>
    /// Set only for stretched grayscale TIFFs; holds the minimum and maximum valid pixel values.
    /// </summary>
    public (double Min, double Max)? Range;

    // Bounds / Geometry(Origin) 在世界座標固定不變（Lines/Labels 與 Image/ImageWorld
    // 載入後不再異動），首次計算後快取，避免每次繪製都反覆掃描大型 overlay 的所有點。
    private Rect? _bounds;
    private (Point Origin, List<(Color Col, StreamGeometry Geo)> Groups)? _geom;

    public static LocalOverlay Load(string path)
    {
        // SHP paths skip RequireFile and go straight to Native.ShpJson.
        if (!path.EndsWith(".shp", StringComparison.OrdinalIgnoreCase)) Native.RequireFile(path);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".dwg")
        {
            // The DWG branch succeeds only if conversion reports success and the returned path
            // exists; otherwise the converter's error message becomes the exception text.
            if (DwgTransferGuide.TryAutoConvertWithOda(path, out var converted, out var odaEr) && converted is not null && File.Exists(converted))
            {
                var o = LoadDxf(converted);
                o.Name = Path.GetFileName(path) + BasemapText.OdaConvertedSuffix;
                return o;
            }
            throw new NotSupportedException(odaEr);
        }
        return ext switch
        {
            ".tif" or ".tiff" => LoadGeoTiff(path),
            ".dxf" => LoadDxf(path),
            ".shp" => LoadShp(path),
            _ => throw new NotSupportedException(BasemapText.OverlayUnsupported),
        };
    }

    /// <summary>
    /// 讀取 SHP（由 Native.ShpJson 解析為 JSON）：點以十字、線照原樣、面自動閉合呈現，
    /// 並記錄每筆圖徵的屬性與標記位置。不做座標系統轉換。
    /// </summary>
    public static LocalOverlay LoadShp(string path)
    {
        // Expected JSON fields: ok, error, fields, and features carrying t, parts and attrs, plus
        // optional crs_note, encoding and truncated.
        using var doc = JsonDocument.Parse(Native.ShpJson(path));
        var r = doc.RootElement;
        if (!r.GetProperty("ok").GetBoolean())
            throw new InvalidDataException(r.GetProperty("error").GetString());
        var o = new LocalOverlay { Name = Path.GetFileName(path) };
        o.Fields = r.GetProperty("fields").EnumerateArray().Select(f => f.GetString() ?? "").ToArray();
        var color = Color.FromRgb(106, 27, 154);
        foreach (var f in r.GetProperty("features").EnumerateArray())
        {
            string t = f.GetProperty("t").GetString() ?? "";
            // Empty parts are dropped, and a feature with no parts left is skipped without a
            // Record.
            var pts = f.GetProperty("parts").EnumerateArray()
                .Select(p => p.EnumerateArray().Select(q => new Point(q[0].GetDouble(), q[1].GetDouble())).ToArray())
                .Where(p => p.Length > 0).ToList();
            if (pts.Count == 0) continue;
            // Every attribute becomes a string; numbers keep at most three decimals, so 12.34567
            // gives "12.346" and 5.0 gives "5"; null and other kinds give "".
            var attrs = f.GetProperty("attrs").EnumerateArray()
                .Select(a => a.ValueKind switch
                {
                    JsonValueKind.String => a.GetString() ?? "",
                    JsonValueKind.Number => a.GetDouble().ToString("0.###", CultureInfo.InvariantCulture),
                    JsonValueKind.True => BasemapText.AttrTrue,
                    JsonValueKind.False => BasemapText.AttrFalse,
                    _ => "",
                }).ToArray();
            switch (t)
            {
                case "point":
                    foreach (var p in pts)
                    {
                        // Draws a cross from two 2-unit segments centred on the first point of
                        // each part.
                        var c = p[0];
                        o.Lines.Add((new[] { new Point(c.X - 1, c.Y), new Point(c.X + 1, c.Y) }, color));
                        o.Lines.Add((new[] { new Point(c.X, c.Y - 1), new Point(c.X, c.Y + 1) }, color));
                    }
                    // A point feature's record uses the first part's first point with a fixed
                    // extent of 2, which gives label height 2/8 = 0.25, raised to 0.6 by the
                    // clamp.
                    var pc = pts[0][0];
                    o.Records.Add((attrs, pc, 2)); break;
                case "line":
                    // Parts with a single vertex are not drawn.
                    foreach (var p in pts.Where(p => p.Length >= 2)) o.Lines.Add((p, color));
                    var lp = pts.OrderByDescending(p => p.Length).First();
                    // The label sits on the middle vertex of the longest part; with 5 vertices
                    // that is index 2. Extent is never below 2.
                    o.Records.Add((attrs, lp[lp.Length / 2], Math.Max(2, Extent(lp)))); break;
                default: // polygon
                    foreach (var p in pts.Where(p => p.Length >= 2))
                        o.Lines.Add(((p[0] == p[^1]) ? p : p.Append(p[0]).ToArray(), color));
                    // Uses the ring with the largest absolute area; extent is the square root of
                    // that area, so a 100×100 square gives 100 and label height 12.5, clamped to
                    // 6.
                    var gp = pts.OrderByDescending(p => Math.Abs(SignedArea(p))).First();
                    var c2 = Centroid(gp);
                    o.Records.Add((attrs, c2, Math.Sqrt(Math.Abs(SignedArea(gp))))); break;
            }
        }
        // Fails when nothing was drawable, even if some records were collected.
        if (o.Lines.Count == 0)
            throw new InvalidDataException(BasemapText.ShpNoFeatures);
        var labelNames = new[] { "地號", "LANDNO", "LAND_NO", "段", "NAME", "名稱" };
        // Picks the first field whose name contains any candidate, ignoring case; -1 if none
        // matches.
        o.LabelField = Array.FindIndex(o.Fields, f => labelNames.Any(n => f.Contains(n, StringComparison.OrdinalIgnoreCase)));
        o.ApplyLabelField();
        var notes = new List<string>();
        if (r.TryGetProperty("crs_note", out var cn) && cn.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(cn.GetString())) notes.Add(cn.GetString()!);
        // Encoding and CRS notes are joined with Sep and folded into Note along with the counts
        // and the chosen label field.
        if (r.TryGetProperty("encoding", out var enc) && enc.ValueKind == JsonValueKind.String) notes.Add(BasemapText.ShpEncoding(enc.GetString()));
        if (r.TryGetProperty("truncated", out var trunc) && trunc.ValueKind == JsonValueKind.True) o.Warning = BasemapText.ShpTruncated;
        o.Note = BasemapText.ShpNote(o.Records.Count, o.Fields.Length, notes.Count > 0 ? string.Join(BasemapText.Sep, notes) : null, o.LabelField >= 0 ? o.Fields[o.LabelField] : null);
        return o;
    }

    /// <summary>
    /// Rebuilds Labels from Records for the current LabelField. A record with extent 40 gives
    /// height 5.
    /// </summary>
    public void ApplyLabelField()
    {
        Labels.Clear();
        // An out-of-range index leaves Labels empty.
        if (LabelField < 0 || LabelField >= Fields.Length) return;
        foreach (var (attrs, at, ext) in Records)
        {
            // Skips records with too few attributes or an empty value.
            if (LabelField >= attrs.Length || attrs[LabelField].Length == 0) continue;
            Labels.Add((at, attrs[LabelField], Math.Clamp(ext / 8.0, 0.6, 6.0), 0, Color.FromRgb(74, 20, 140)));
        }
    }

    private static double Extent(Point[] p)
        => Math.Max(p.Max(q => q.X) - p.Min(q => q.X), p.Max(q => q.Y) - p.Min(q => q.Y));
    /// <summary>
    /// Shoelace formula; the sign follows the winding. For the unit square (0,0),(1,0),(1,1),(0,1)
    /// the sum is 2, so the result is 1. A repeated closing point adds nothing.
    /// </summary>
    private static double SignedArea(Point[] p)
    {
        double A = 0;
        for (int i = 0; i < p.Length; i++) { var a = p[i]; var b = p[(i + 1) % p.Length]; A += a.X * b.Y - b.X * a.Y; }
        return A / 2;
    }
    private static Point Centroid(Point[] p)
    {
        double A = SignedArea(p);
        // A zero-area polygon has no centroid, so the vertex mean is used instead.
        if (Math.Abs(A) < 1e-9) return new Point(p.Average(q => q.X), p.Average(q => q.Y));
        double cx = 0, cy = 0;
        for (int i = 0; i < p.Length; i++)
        {
            var a = p[i]; var b = p[(i + 1) % p.Length];
            double k = a.X * b.Y - b.X * a.Y;
            cx += (a.X + b.X) * k; cy += (a.Y + b.Y) * k;
        }
        var c = new Point(cx / (6 * A), cy / (6 * A));
        // For concave shapes the area centroid can fall outside; the vertex mean is then used
        // instead.
        return Inside(c, p) ? c : new Point(p.Average(q => q.X), p.Average(q => q.Y));
    }
    /// <summary>
    /// Even-odd ray casting. The straddle test excludes horizontal edges, so the division never has
    /// a zero denominator.
    /// </summary>
    private static bool Inside(Point q, Point[] p)
    {
        bool inside = false;
        for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
            if ((p[i].Y > q.Y) != (p[j].Y > q.Y) &&
                q.X < (p[j].X - p[i].X) * (q.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
        return inside;
    }

    /// <summary>MTEXT/TEXT 格式碼清除。</summary>
    public static string DecodeDxfText(string s)
    {
        // Turns \U+XXXX escapes into characters, so \U+0041 becomes "A".
        s = Regex.Replace(s, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        // \P must be replaced before the generic strip below; otherwise that pattern would swallow
        // the text up to the next semicolon.
        s = s.Replace(@"\P", " ").Replace("%%d", "°").Replace("%%D", "°")
             .Replace("%%c", "Ø").Replace("%%C", "Ø").Replace("%%p", "±").Replace("%%P", "±");
        // Removes inline codes that end in a semicolon, so "\H2.5;abc" becomes "abc". Braces are
        // removed afterwards.
        s = Regex.Replace(s, @"\\[A-Za-z][^;\\{}]*;", "");   // \Fnnn;\H..; 等格式前置
        return s.Replace("{", "").Replace("}", "").Trim();
    }

    /// <summary>讀取 GeoTIFF：依 PixelScale / Tiepoint 定位；16-bit 與浮點灰階依最小–最大值拉伸，略過 NoData。</summary>
    public static LocalOverlay LoadGeoTiff(string path)
    {
        using var fs = File.OpenRead(path);
        // OnLoad decodes fully here, so the stream can close when the method returns.
        var dec = new TiffBitmapDecoder(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = dec.Frames[0];
        var meta = frame.Metadata as BitmapMetadata ?? throw new InvalidDataException(BasemapText.TiffNoMetadata);
        var g1 = QueryDoubles(meta, "/ifd/{ushort=33550}") ?? throw new InvalidDataException(BasemapText.TiffNoPixelScale);
        var g2 = QueryDoubles(meta, "/ifd/{ushort=33922}") ?? throw new InvalidDataException(BasemapText.TiffNoTiepoint);
        var o = new LocalOverlay { Name = Path.GetFileName(path) };
        // 無 NoData 標記時保留全部像素。
        double? nodata = null;
        // The NoData value is stored as a string; NUL and space padding are trimmed before
        // parsing.
        if (meta.ContainsQuery("/ifd/{ushort=42113}")
            && meta.GetQuery("/ifd/{ushort=42113}") is string ns
            && double.TryParse(ns.Trim('\0', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out var nd)) nodata = nd;
        // Only Gray32Float and Gray16 are stretched. Other formats become Bgra32 unless they are
        // already Bgra32 or Bgr32.
        if (frame.Format == PixelFormats.Gray32Float || frame.Format == PixelFormats.Gray16)
        {
            o.Image = Stretch(frame, nodata, out var lo, out var hi);
            o.Range = (lo, hi);
            o.Note = BasemapText.TiffGrayscale(lo, hi);
        }
        else
        {
            o.Image = frame.Format == PixelFormats.Bgra32 || frame.Format == PixelFormats.Bgr32
                ? frame : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        }
        o.Image.Freeze();
        // ModelTiepoint (33922) 與 ModelPixelScale (33550) 推得左上角原點。
        var ox = g2[3] - g2[0] * g1[0];
        var oy = g2[4] + g2[1] * g1[1];
        // The Rect's Y is the lowest world Y (the image's bottom edge), so Rect.Top holds the
        // southern bound.
        o.ImageWorld = new Rect(ox, oy - frame.PixelHeight * g1[1],
            frame.PixelWidth * g1[0], frame.PixelHeight * g1[1]);
        if (meta.ContainsQuery("/ifd/{ushort=34735}") && meta.GetQuery("/ifd/{ushort=34735}") is ushort[] keys)
        {
            int? epsg = null;
            // Skips the 4-value header, then reads one key per 4 ushorts; the value at offset 3 of
            // key 3072 is taken, and the last match wins.
            for (int i = 4; i + 3 < keys.Length; i += 4)
                if (keys[i] == 3072) epsg = keys[i + 3];
            // A missing key or any value other than 3826 produces a warning.
            if (epsg != 3826) o.Warning = BasemapText.TiffCrsMismatch(o.Name, epsg?.ToString() ?? BasemapText.EpsgNotSpecified);
        }
        else o.Warning = BasemapText.TiffNoCrs(o.Name);
        // The range check appends its warning after any CRS warning, joined with Sep.
        if (o.ImageWorld.Left < 100000 || o.ImageWorld.Right > 400000 || o.ImageWorld.Top < 2400000 || o.ImageWorld.Bottom > 2800000)
            o.Warning = (o.Warning is null ? "" : o.Warning + BasemapText.Sep) + BasemapText.TiffOutsideTaiwan;
        return o;
    }

    private static double[]? QueryDoubles(BitmapMetadata m, string q)
        => m.ContainsQuery(q) && m.GetQuery(q) is double[] a ? a : null;

    private static BitmapSource Stretch(BitmapSource f, double? nodata, out double lo, out double hi)
    {
        // Rejects NaN, infinities, values at or below -1e30, and values within a relative 1e-6 of
        // NoData.
        bool Valid(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v > -1e30f
                               && (nodata is not { } nn || Math.Abs(v - nn) > 1e-6 * Math.Max(1, Math.Abs(nn)));
        int w = f.PixelWidth, h = f.PixelHeight;
        var vals = new float[w * h];
        // The stride is the width times bytes per pixel: 4 for float, 2 for ushort.
        if (f.Format == PixelFormats.Gray32Float) f.CopyPixels(vals, w * 4, 0);
        else { var u = new ushort[w * h]; f.CopyPixels(u, w * 2, 0); for (int i = 0; i < u.Length; i++) vals[i] = u[i]; }
        float mn = float.MaxValue, mx = float.MinValue;
        // If no pixel is valid, lo and hi stay at float.MaxValue and float.MinValue.
        foreach (var v in vals) if (Valid(v)) { mn = Math.Min(mn, v); mx = Math.Max(mx, v); }
        lo = mn; hi = mx;
        var px = new byte[w * h * 4];
        // The floor avoids division by zero; in a constant image every valid pixel maps to 0.
        float sp = Math.Max(1e-6f, mx - mn);
        for (int i = 0; i < vals.Length; i++)
        {
            // Invalid pixels keep all-zero bytes, which makes them fully transparent.
            if (!Valid(vals[i])) continue;
            // With min 10 and max 110, a value of 60 gives 127.5, stored as 127.
            var g = (byte)Math.Clamp((vals[i] - mn) / sp * 255, 0, 255);
            px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = g;
            px[i * 4 + 3] = 255;
        }
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Indexed 1–9 by Col; index 0 is never read.
    /// </summary>
    private static readonly Color[] Aci = { Colors.Black, Colors.Red, Colors.Gold, Colors.Green, Colors.Cyan, Colors.Blue, Colors.Magenta, Colors.Black, Colors.Gray, Colors.LightGray };

    /// <summary>
    /// 純文字解析 DXF：LINE / LWPOLYLINE / POLYLINE+VERTEX / TEXT / MTEXT / CIRCLE / ARC。
    /// </summary>
    public static LocalOverlay LoadDxf(string path)
    {
        string[] fl = File.ReadAllLines(path);
        var o = new LocalOverlay { Name = Path.GetFileName(path) };

        var pairs = new List<(int, string)>();
        // Assumes strict code/value line alternation. Pairs whose code line is not an integer are
        // dropped, and an unpaired last line is ignored.
        for (int i = 0; i + 1 < fl.Length; i += 2)
            if (int.TryParse(fl[i].Trim(), out var c)) pairs.Add((c, fl[i + 1].Trim()));

        bool inEnt = false;
        List<Point>? buf = null;   // 目前累積中的舊式 POLYLINE
        bool bufClosed = false;
        Color bufCol = default;
        for (int k = 0; k < pairs.Count; k++)
        {
            var (code, val) = pairs[k];
            // Entities are read only between the ENTITIES section name and ENDSEC, and each one
            // starts at a code-0 pair.
            if (code == 2 && val == "ENTITIES") inEnt = true;
            if (code == 0 && val == "ENDSEC") inEnt = false;
            if (!inEnt || code != 0) continue;

            string type = val;
            var g = new List<(int, string)>();                      // 該實體的分組碼
            int j = k + 1;
            while (j < pairs.Count && pairs[j].Item1 != 0) g.Add(pairs[j++]);
            // Returns the first value with code c, or d if the code is absent; unparsable text
            // counts as 0.
            double D(int c, double d = 0)
                => g.Where(x => x.Item1 == c).Select(x => ParseNum(x.Item2)).DefaultIfEmpty(d).First();
            // A missing code 62 gives 0, which Col shows as gray.
            int Acol() => (int)D(62); // 0=BYBLOCK、256=BYLAYER、負值皆以灰色顯示

            switch (type)
            {
                case "LINE":
                    o.Lines.Add((new[] { new Point(D(10), D(20)), new Point(D(11), D(21)) }, Col(Acol())));
                    break;
                case "LWPOLYLINE":
                {
                    var xs = g.Where(x => x.Item1 == 10).Select(x => ParseNum(x.Item2)).ToList();
                    var ys = g.Where(x => x.Item1 == 20).Select(x => ParseNum(x.Item2)).ToList();
                    // Zip pairs X and Y in order; an extra unmatched coordinate is dropped.
                    var pts = xs.Zip(ys, (x, y) => new Point(x, y)).ToList();
                    // Adds the closing point only when there are more than 2 points.
                    if ((((int)D(70)) & 1) == 1 && pts.Count > 2) pts.Add(pts[0]);   // Closed flag
                    if (pts.Count < 2) break;
                    o.Lines.Add((pts.ToArray(), Col(Acol())));
                    break;
                }
                case "POLYLINE":   // 舊式 2D：頂點為緊隨其後的 VERTEX 實體
                    // Starts a buffer that the following VERTEX entities fill; SEQEND flushes it.
                    buf = new List<Point>(); bufClosed = (((int)D(70)) & 1) == 1; bufCol = Col(Acol());
                    break;
                case "VERTEX":
                    if (buf is not null) buf.Add(new Point(D(10), D(20)));
                    break;
                case "SEQEND":
                    if (buf is not null && buf.Count >= 2)
                    {
                        if (bufClosed) buf.Add(buf[0]);
                        o.Lines.Add((buf.ToArray(), bufCol));
                    }
                    // A buffer with fewer than 2 points is discarded.
                    buf = null;
                    break;
                case "TEXT":
                case "MTEXT":
                {
                    // MTEXT 長字串以分組碼 3 分段，接在分組碼 1 之前拼接
                    string raw = string.Concat(g.Where(x => x.Item1 == 3).Select(x => x.Item2))
                               + string.Concat(g.Where(x => x.Item1 == 1).Select(x => x.Item2));
                    // Decoding runs on the joined string, so a format code split across chunks is
                    // still removed.
                    raw = DecodeDxfText(raw);
                    double ang = type == "TEXT" ? D(50) : D(50);   // MTEXT 已為度；TEXT 也為度
                    if (raw.Length > 0)
                        o.Labels.Add((new Point(D(10), D(20)), raw, Math.Max(D(40, 1), 0.01), ang, Col(Acol())));
                    break;
                }
                case "CIRCLE":
                case "ARC":
                {
                    double cx = D(10), cy = D(20), rr = D(40), a0 = type == "ARC" ? D(50) : 0, a1 = type == "ARC" ? D(51) : 360;
                    // Wraps the end angle: 350° to 10° becomes 350° to 370°, a 20° sweep.
                    if (a1 < a0) a1 += 360;
                    // 49 samples make 48 segments; for a circle the first and last points
                    // coincide.
                    var pts = Enumerable.Range(0, 49).Select(i =>
                    {
                        double t = (a0 + (a1 - a0) * i / 48.0) * Math.PI / 180;
                        return new Point(cx + rr * Math.Cos(t), cy + rr * Math.Sin(t));
                    }).ToArray();
                    o.Lines.Add((pts, Col(Acol())));
                    break;
                }
            }
            // Jumps to the next code-0 pair so the loop's k++ lands on the next entity, which lets
            // VERTEX and SEQEND entities be seen in turn.
            k = j - 1;
            // Stops parsing once more than 200000 lines exist and sets a warning.
            if (o.Lines.Count > 200000) { o.Warning = BasemapText.DxfTruncated; break; }
        }
        if (o.Lines.Count == 0 && o.Labels.Count == 0)
            throw new InvalidDataException(BasemapText.DxfNoEntities);
        var all = o.Lines.SelectMany(l => l.Pts).Concat(o.Labels.Select(l => l.At)).ToList();
        // Warns when the average X or Y of all points and label anchors is below the expected
        // range.
        if (all.Average(p => p.X) < 100000 || all.Average(p => p.Y) < 2000000)
            o.Warning = (o.Warning is null ? "" : o.Warning + BasemapText.Sep) + BasemapText.DxfNotTm2;
        return o;
    }

    private static double ParseNum(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    /// <summary>
    /// Colour numbers 1–9 map to the table; 0, 256, negatives and anything else give gray.
    /// </summary>
    private static Color Col(int aci) => aci is > 0 and < 10 ? Aci[aci] : Color.FromRgb(66, 66, 66);

    /// <summary>圖層的世界座標範圍（首次計算後快取）。</summary>
    public Rect Bounds
    {
        get
        {
            // Empty bounds are cached too.
            if (_bounds is { } cached) return cached;
            var b = Bounds_();
            _bounds = b;
            return b;
        }
    }
    private Rect Bounds_()
    {
        // An image overlay uses its image extent and ignores Lines and Labels.
        if (Image is not null) return ImageWorld;
        if (Lines.Count == 0 && Labels.Count == 0) return Rect.Empty;
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in Lines.SelectMany(l => l.Pts).Concat(Labels.Select(l => l.At)))
        { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
        return new Rect(new Point(x0, y0), new Point(x1, y1));
    }

    /// <summary>
    /// 以 bounds 中心（捨入為整數）為原點平移座標，依顏色合併為凍結的 StreamGeometry，
    /// 減少繪製呼叫次數；結果快取。
    /// </summary>
    public (Point Origin, List<(Color Col, StreamGeometry Geo)> Groups) Geometry()
    {
        if (_geom is { } cached) return cached;
        var b = Bounds;
        // The origin is the bounds centre rounded to whole units, or (0,0) when the bounds are
        // empty.
        var origin = b.IsEmpty ? default
            : new Point(Math.Round(b.X + b.Width / 2), Math.Round(b.Y + b.Height / 2));
        var groups = new List<(Color, StreamGeometry)>();
        // Builds one frozen StreamGeometry per distinct colour.
        foreach (var g in Lines.GroupBy(l => l.Col))
        {
            var geo = new StreamGeometry();
            using (var c = geo.Open())
                foreach (var (pts, _) in g)
                {
                    // Figures are open and unfilled. Subtracting the origin keeps coordinates near
                    // zero instead of at large world values.
                    c.BeginFigure(new Point(pts[0].X - origin.X, pts[0].Y - origin.Y), false, false);
                    // A one-point polyline produces an empty PolyLineTo; segments are stroked and
                    // not smooth-joined.
                    c.PolyLineTo(pts.Skip(1).Select(p => new Point(p.X - origin.X, p.Y - origin.Y)).ToList(), true, false);
                }
            geo.Freeze();
            groups.Add((g.Key, geo));
        }
        // Cached permanently; a later change to Lines is not reflected.
        _geom = (origin, groups);
        return _geom.Value;
    }
}
