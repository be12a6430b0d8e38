/*
 * Loads a JSON design package into the map view and maps its results to colours. Load first clears
 * all geometry and flood state from any earlier package, then takes the extent from the DEM and
 * flood grids and shifts all vector data by that extent's rounded centre. It then fills the
 * contour, watershed, pad, slope, site, building, pipe-network and per-case flood collections that
 * drawing reads. SetFlood picks a case, mode and frame and rebuilds the flood layer. The static
 * helpers turn depth, depth difference, flow ratio and speed into colours and compute a coloured
 * hillshade bitmap.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HydroStudio;

public sealed partial class MapView : FrameworkElement
{
    /// <summary>載入設計包。重複 Load 先丟棄舊專案的幾何與時變資料；缺欄位時該圖層留空。</summary>
    public void Load(JsonElement m)
    {
        // Particles are switched off before the old data is dropped.
        if (_particles)
            ShowParticles = false;
        // The old extent and fit flag are kept so the view is refitted only when the new package
        // covers a different area.
        var prevBounds = _bounds;
        bool prevFitted = _fitted;
        Watershed = null;
        DemFullCell = null;
        _dem = _fgrid = null; _hill = null; _contours.Clear(); _slopeCells.Clear();
        _slopeClasses.Clear();
        _ws = _flow = _site = _pad = null; _outlet = _pond = null;
        _cases.Clear(); _buildings.Clear(); _links.Clear(); _nodes.Clear();
        CaseNames.Clear();
        CaseKeys.Clear();
        // An index of -1 means no flood case is selected until SetFlood is called again.
        _case = -1; _floodBmp = null; _floodVals = null;
        _bounds = Rect.Empty;
        // A non-object root leaves the view fully cleared and repainted.
        if (m.ValueKind != JsonValueKind.Object) { InvalidateVisual(); return; }
        // Each layer is read only when its key is present with the expected kind; a missing key
        // leaves that layer empty.
        if (m.TryGetProperty("dem", out var dj) && dj.ValueKind == JsonValueKind.Object)
            _dem = ReadRaster(dj);
        if (m.TryGetProperty("dem_full", out var dfj) && dfj.ValueKind == JsonValueKind.Object
            && dfj.TryGetProperty("cell", out var cell)
            && cell.ValueKind == JsonValueKind.Number)
        {
            DemFullCell = cell.GetDouble();
        }
        if (m.TryGetProperty("flood", out var fj) && fj.ValueKind == JsonValueKind.Object)
            _fgrid = ReadRaster(fj.GetProperty("grid"));
        // The extent is the union of the DEM and flood-grid rectangles; union with an empty Rect
        // yields the other rectangle unchanged.
        foreach (var g in new[] { _dem, _fgrid })
            if (g != null) _bounds.Union(new Rect(g.X0, g.Y0, g.Width, g.Height));
        // With neither raster there is no extent or origin, so every vector layer below is
        // skipped.
        if (_bounds.IsEmpty) { InvalidateVisual(); return; }
        // 中心取整到公尺
        _ox = Math.Round(_bounds.X + _bounds.Width / 2);
        _oy = Math.Round(_bounds.Y + _bounds.Height / 2);
        if (_dem != null) _hill = Hillshade(_dem);

        if (m.TryGetProperty("contours", out var cn))
            foreach (var c in cn.EnumerateArray())
                _contours.Add((c.GetProperty("major").GetBoolean(), Poly(c.GetProperty("pts"), closed: false)));
        if (m.TryGetProperty("watershed", out var ws) && ws.ValueKind == JsonValueKind.Object)
        {
            // Num returns null for a missing or non-numeric key: area then falls back to 0, while
            // the other three stay null.
            double? Num(string k) => ws.TryGetProperty(k, out var nv) && nv.ValueKind == JsonValueKind.Number
                ? nv.GetDouble() : null;
            // A ring of fewer than three points draws no outline, though its points are still
            // copied into the watershed info.
            if (ws.GetProperty("ring").GetArrayLength() >= 3)
                _ws = Poly(ws.GetProperty("ring"), true);
            if (ws.GetProperty("flowpath").GetArrayLength() >= 2)
                _flow = Poly(ws.GetProperty("flowpath"), false);
            // "outlet" is required and must be an array holding at least x and y.
            var o = ws.GetProperty("outlet");
            _outlet = new Point(o[0].GetDouble(), o[1].GetDouble());
            Point[] ws_ring = ReadRingPts(ws.GetProperty("ring"));
            Point[] ws_flow = ReadRingPts(ws.GetProperty("flowpath"));
            WatershedInfo fact = new(
                ws_ring,
                ws_flow,
                Num("area_ha") ?? 0,
                Num("longest_path_m"),
                Num("drop_m"),
                Num("mean_slope_pct"));
            Watershed = fact;
        }
        if (m.TryGetProperty("pad", out var pj) && pj.ValueKind == JsonValueKind.Object)
            _pad = Poly(pj.GetProperty("polygon"), true);
        if (m.TryGetProperty("slope", out var sp) && sp.ValueKind == JsonValueKind.Object)
        {
            // Slope "cell", "classes" and "cells" are all required once "slope" is an object.
            _slopeCell = sp.GetProperty("cell").GetDouble();
            foreach (var c in sp.GetProperty("classes").EnumerateArray())
            {
                // A null colour string falls back to grey; the brush is frozen once it is built.
                var br = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                    c.GetProperty("color").GetString() ?? "#CCCCCC")!);
                br.Freeze();
                _slopeClasses.Add((c.GetProperty("name").GetString() ?? "", c.GetProperty("range").GetString() ?? "", br));
            }
            foreach (var c in sp.GetProperty("cells").EnumerateArray())
                _slopeCells.Add((c[0].GetDouble(), c[1].GetDouble(), c[2].GetInt32(), c[3].GetDouble(), c[4].GetInt32(), c[5].GetString() ?? ""));
        }
        if (m.TryGetProperty("pond", out var pd) && pd.ValueKind == JsonValueKind.Object)
            _pond = new Point(pd.GetProperty("x").GetDouble(), pd.GetProperty("y").GetDouble());

        // When "flood" was missing, fj is left at its default kind, so this whole block is
        // skipped.
        if (fj.ValueKind == JsonValueKind.Object)
        {
            // site_rings：多環場址併入同一 geometry（奇偶填色）；缺少時改讀單一 site 環。
            if (fj.TryGetProperty("site_rings", out var sr)
                && sr.ValueKind == JsonValueKind.Array
                && sr.GetArrayLength() > 0)
            {
                // All site rings go into one even-odd geometry, so a ring inside another cuts a
                // hole and does not add a second fill.
                var sg = new StreamGeometry { FillRule = FillRule.EvenOdd };
                using (var sc = sg.Open())
                {
                    // Rings with fewer than three points are skipped; each remaining ring becomes
                    // one closed, filled figure.
                    foreach (var ring in sr.EnumerateArray().Where(r => r.GetArrayLength() >= 3))
                    {
                        bool first = true;
                        foreach (var p in ring.EnumerateArray())
                        {
                            // Points are shifted by the rounded centre, the same origin used for
                            // every other layer.
                            var q = new Point(p[0].GetDouble() - _ox, p[1].GetDouble() - _oy);
                            if (first) { sc.BeginFigure(q, true, true); first = false; }
                            else sc.LineTo(q, true, false);
                        }
                    }
                }
                sg.Freeze();
                _site = sg;
            }
            else if (fj.GetProperty("site").GetArrayLength() >= 3) _site = Poly(fj.GetProperty("site"), true);
            // Start time and interval are required; tolerance is optional and stays null without a
            // number.
            _startS = fj.GetProperty("start_s").GetDouble();
            _intervalS = fj.GetProperty("interval_s").GetDouble();
            _tol = fj.TryGetProperty("tolerance_m", out var tol) && tol.ValueKind == JsonValueKind.Number
                ? tol.GetDouble() : null;
            foreach (var c in fj.GetProperty("cases").EnumerateArray())
            {
                var fc = new FloodCase
                {
                    Key = c.GetProperty("key").GetString() ?? "",
                    Name = c.GetProperty("name").GetString() ?? "",
                    Max = Floats(c.GetProperty("max_depth")),
                    Speed = Floats(c.GetProperty("max_speed"))
                };
                // max_vel holds [u, v] pairs, split into two parallel float arrays of equal
                // length.
                if (c.TryGetProperty("max_vel", out var mv) && mv.ValueKind == JsonValueKind.Array)
                {
                    fc.Vu = mv.EnumerateArray().Select(v => (float)v[0].GetDouble()).ToArray();
                    fc.Vv = mv.EnumerateArray().Select(v => (float)v[1].GetDouble()).ToArray();
                }
                if (c.TryGetProperty("frames", out var frs))
                {
                    // Frames and their times go together: once "frames" is present, "t_s" must be
                    // present too.
                    fc.Frames = frs.EnumerateArray().Select(Floats).ToArray();
                    fc.T = c.GetProperty("t_s").EnumerateArray().Select(v => v.GetDouble()).ToArray();
                }
                if (c.TryGetProperty("network", out var nw) && nw.ValueKind == JsonValueKind.Object)
                {
                    // Link, node and regulator tables are keyed by id; a duplicate id, including
                    // two missing ids that both become "", makes ToDictionary throw.
                    fc.Links = nw.GetProperty("links").EnumerateArray().ToDictionary(
                        x => x.GetProperty("id").GetString() ?? "",
                        x => new LinkRes
                        {
                            Ratio = x.GetProperty("ratio").GetDouble(),
                            DRatio = x.GetProperty("d_ratio").GetDouble(), MaxQ = x.GetProperty("max_q").GetDouble(),
                            QFull = x.GetProperty("q_full").GetDouble(), SurchMin = x.GetProperty("surch_min").GetDouble()
                        });
                    fc.Nodes = nw.GetProperty("nodes").EnumerateArray().ToDictionary(
                        x => x.GetProperty("id").GetString() ?? "",
                        x => new NodeRes
                        {
                            MaxDepth = x.GetProperty("max_depth").GetDouble(),
                            DepthRatio = x.GetProperty("depth_ratio").GetDouble(),
                            FloodMin = x.GetProperty("flood_min").GetDouble(),
                            Overflow = x.GetProperty("overflow").GetDouble(),
                            MaxVol = x.TryGetProperty("max_vol", out var vl) ? vl.GetDouble() : 0,
                            InletPk = x.TryGetProperty("inlet_pk", out var pk) ? pk.GetDouble() : 0
                        });
                    // 缺少 regulators 時保持未設定。
                    if (nw.TryGetProperty("regulators", out var regs))
                        fc.Regs = regs.EnumerateArray().ToDictionary(
                            x => x.GetProperty("id").GetString() ?? "",
                            x => new RegRes
                            {
                                Kind = x.GetProperty("kind").GetString() ?? "",
                                MaxQ = x.GetProperty("max_q").GetDouble(),
                                Volume = x.GetProperty("volume").GetDouble(),
                                SMin = x.GetProperty("s_min").GetDouble(),
                                SMax = x.GetProperty("s_max").GetDouble(),
                                Starts = x.GetProperty("starts").GetInt32(),
                                OnMin = x.GetProperty("on_min").GetDouble()
                            });
                }
                // Cases, names and keys are appended together, so one index selects the same case
                // in all three lists.
                _cases.Add(fc);
                CaseNames.Add(fc.Name);
                CaseKeys.Add(fc.Key);
            }
            // buildings[]：post / in_pre / in_post 標示開發前後歸屬；內層孔一併入幾何（奇偶 FillRule）。
            if (fj.TryGetProperty("buildings", out var bj))
                foreach (var b in bj.EnumerateArray())
                {
                    var sg = new StreamGeometry { FillRule = FillRule.EvenOdd };
                    using (var sc = sg.Open())
                    {
                        // The outer ring is drawn first and the holes after it; the even-odd rule
                        // turns each hole into a cut-out.
                        foreach (var ring in new[] { b.GetProperty("outer") }.Concat(b.GetProperty("holes").EnumerateArray()))
                        {
                            bool first = true;
                            foreach (var p in ring.EnumerateArray())
                            {
                                var q = new Point(p[0].GetDouble() - _ox, p[1].GetDouble() - _oy);
                                if (first) { sc.BeginFigure(q, true, true); first = false; }
                                else sc.LineTo(q, true, false);
                            }
                        }
                    }
                    sg.Freeze();
                    _buildings.Add(new BuildingShape
                    {
                        G = sg,
                        Post = b.GetProperty("post").GetBoolean(),
                        InPre = b.GetProperty("in_pre").GetBoolean(),
                        InPost = b.GetProperty("in_post").GetBoolean()
                    });
                }
            // Network geometry is shared by all cases; the per-case results in each case's Links
            // and Nodes are matched to it by Id.
            if (fj.TryGetProperty("network", out var eg) && eg.ValueKind == JsonValueKind.Object)
            {
                foreach (var l in eg.GetProperty("links").EnumerateArray())
                {
                    var path = l.GetProperty("path");
                    // A path with fewer than two points cannot form a line, so that link is
                    // dropped.
                    if (path.GetArrayLength() < 2) continue;
                    _links.Add(new NetLink
                    {
                        Id = l.GetProperty("id").GetString() ?? "",
                        Group = l.GetProperty("group").GetString() ?? "",
                        G = Poly(path, closed: false),
                        Pts = path.EnumerateArray().Select(q => new Point(q[0].GetDouble(), q[1].GetDouble())).ToArray(),
                        PostOnly = l.GetProperty("post_only").GetBoolean()
                    });
                }
                foreach (var n in eg.GetProperty("nodes").EnumerateArray())
                    _nodes.Add(new NetNode
                    {
                        Id = n.GetProperty("id").GetString() ?? "",
                        Group = n.GetProperty("group").GetString() ?? "",
                        P = new Point(n.GetProperty("x").GetDouble(), n.GetProperty("y").GetDouble()),
                        PostOnly = n.GetProperty("post_only").GetBoolean()
                    });
            }
        }
        // A view already fitted to the same extent keeps its pan and zoom; otherwise it fits now
        // if it has a width, or the reset fit flag leaves that for later.
        if (!prevFitted || prevBounds != _bounds) { _fitted = false; if (ActualWidth > 0) Fit(); }
        InvalidateVisual();
    }

    /// <summary>設定洪水案例、著色模式與幀位置。</summary>
    public void SetFlood(int caseIndex, FloodMode mode, double frame)
    {
        // An out-of-range index, for example 5 with three cases, gives -1, meaning no case.
        _case = caseIndex >= 0 && caseIndex < _cases.Count ? caseIndex : -1;
        _mode = mode;
        // The frame is clamped to [0, FrameCount-1]; with no frames the upper bound is 0, so the
        // result is 0.
        _frame = Math.Clamp(frame, 0, Math.Max(0, FrameCount - 1));
        RebuildFlood();
        InvalidateVisual();
    }

    private static Color DepthColor(double h)
    {
        // The negated comparison also sends NaN to transparent, along with depths below the first
        // threshold.
        if (!(h >= DepthRamp[0].Depth)) return Colors.Transparent;
        var c = DepthRamp[0].Col;
        // The colour of the last entry, in ramp order, whose threshold h reaches is kept.
        foreach (var (th, col) in DepthRamp) if (h >= th) c = col;
        return c;
    }

    private static Color Lerp(Color a, Color b, double t)
    {
        // Channels are cast to byte, which truncates; for example 0 to 255 at t = 0.5 gives 127.
        t = Math.Clamp(t, 0, 1);
        return Color.FromArgb((byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>水深差配色：±DiffRange m 飽和，紅為正、藍為負。</summary>
    private static Color DiffColor(double d)
    {
        // Differences under 2 mm in either direction, and NaN, are left transparent.
        if (double.IsNaN(d) || Math.Abs(d) < 0.002) return Colors.Transparent;
        // With d equal to half of DiffRange, t is 0.5 and the colour lies midway between light and
        // deep red; anything at or beyond DiffRange is fully saturated.
        if (d > 0) // 紅：差值為正
            return Lerp(Color.FromArgb(175, 244, 163, 140), Color.FromArgb(240, 183, 28, 28), d / DiffRange);
        return Lerp(Color.FromArgb(175, 158, 201, 238), Color.FromArgb(240, 21, 62, 138), -d / DiffRange); // 藍：差值為負
    }

    /// <summary>
    /// Bands are below 0.5, 0.5 to 0.8, 0.8 to 1.0, and 1.0 or more; NaN fails every test and gets
    /// the last colour.
    /// </summary>
    private static Color RatioColor(double r) => r < 0.5 ? Color.FromRgb(46, 125, 50)
        : r < 0.8 ? Color.FromRgb(158, 157, 36)
        : r < 1.0 ? Color.FromRgb(239, 108, 0)
        : Color.FromRgb(198, 40, 40);

    // 深色底圖改用較亮的同類色。
    private Color ActiveRatioColor(double r)
    {
        // The bands match RatioColor; only the shades change on a dark canvas.
        if (!IsDarkCanvas) return RatioColor(r);
        return r < 0.5 ? Color.FromRgb(102, 187, 106)
            : r < 0.8 ? Color.FromRgb(212, 225, 87)
            : r < 1.0 ? Color.FromRgb(255, 167, 38)
            : Color.FromRgb(255, 82, 82);
    }

    /// <summary>
    /// The dark-canvas shades replace the fixed colours; on a light canvas the base colours are
    /// used unchanged.
    /// </summary>
    private Color ActivePumpColor => IsDarkCanvas ? Color.FromRgb(186, 104, 200) : PumpColor;
    private Color ActiveGateColor => IsDarkCanvas ? Color.FromRgb(38, 198, 218) : GateColor;
    private Color ActiveWeirColor => IsDarkCanvas ? Color.FromRgb(215, 139, 94) : WeirColor;
    private Color ActiveOutletColor => IsDarkCanvas ? Color.FromRgb(144, 164, 174) : OutletColor;
    private Color ActiveStorageColor => IsDarkCanvas ? Color.FromRgb(66, 165, 245) : StorageColor;

    // 流量比分級圖例：名稱與取色用代表值。
    private static (string Name, double Val)[] RatioClasses => new[] {
        ($"{MapViewText.RatioBelow05}", 0.2), ("0.5～0.8", 0.6), ("0.8～1.0", 0.9),
        ($"{MapViewText.RatioSurcharged}", 1.2) };

    private static double SegDist(Point p, Point a, Point b)
    {
        var ab = b - a;
        // t is the projection of p onto ab, clamped to the segment; a zero-length segment uses t =
        // 0, giving the distance to a.
        double t = ab.LengthSquared > 0 ? Math.Clamp(Vector.Multiply(p - a, ab) / ab.LengthSquared, 0, 1) : 0;
        // For p = (1,1), a = (0,0), b = (2,0): t = 0.5, the nearest point is (1,0), and the
        // distance is 1.
        return (p - (a + ab * t)).Length;
    }

    // 流速色階：< 0.05 m/s 透明，1.0 m/s 起轉紅，2.5 m/s 飽和
    private static Color SpeedColor(double v)
    {
        if (!(v >= 0.05)) return Colors.Transparent;
        // Above 1 m/s, t = (v - 1) / 1.5 reaches 1 at 2.5 m/s; below that, t is the speed itself,
        // so 0.5 m/s sits halfway from yellow to orange.
        if (v >= 1.0) return Lerp(Color.FromArgb(205, 251, 140, 0), Color.FromArgb(235, 183, 28, 28), (v - 1.0) / 1.5);
        return Lerp(Color.FromArgb(170, 255, 224, 130), Color.FromArgb(205, 251, 140, 0), v);
    }

    private static BitmapSource Hillshade(Raster d)
    {
        int W = d.Nc, H = d.Nr;
        var px = new byte[W * H * 4];
        // NaN cells are left out of the elevation range; span is kept above zero so flat terrain
        // cannot divide by zero.
        float zmin = float.MaxValue, zmax = float.MinValue;
        foreach (float v in d.Z)
            if (!float.IsNaN(v)) { zmin = Math.Min(zmin, v); zmax = Math.Max(zmax, v); }
        double span = Math.Max(1e-6, zmax - zmin);
        // The light comes from 45° above the horizon at azimuth 135°, and zf exaggerates the slope
        // 2.5 times.
        const double alt = 45 * Math.PI / 180, az = 135 * Math.PI / 180, zf = 2.5;
        var ramp = new[] { Color.FromRgb(159, 207, 152), Color.FromRgb(228, 225, 169),
                           Color.FromRgb(201, 169, 124), Color.FromRgb(238, 236, 232) };

        // 鄰格出界或無值時以中心格高程代替
        double Z(int r, int c, float fallback)
        {
            // Using the centre value makes the gradient at edges and next to gaps come only from
            // the neighbours that exist.
            if (r < 0 || r >= H || c < 0 || c >= W) return fallback;
            float z = d.Z[r * W + c];
            return float.IsNaN(z) ? fallback : z;
        }
        for (int r = 0; r < H; r++)
            for (int c = 0; c < W; c++)
            {
                float v = d.Z[r * W + c];
                int o = (r * W + c) * 4;
                // Skipped pixels keep all four bytes at zero, so alpha 0 leaves them transparent.
                if (float.IsNaN(v)) continue;   // 透明
                // Horn 3×3 梯度
                double a = Z(r - 1, c - 1, v);
                double b = Z(r - 1, c, v);
                double e = Z(r - 1, c + 1, v);
                double dd = Z(r, c - 1, v);
                double f2 = Z(r, c + 1, v);
                double gg = Z(r + 1, c - 1, v);
                double h = Z(r + 1, c, v);
                double k = Z(r + 1, c + 1, v);
                // These are Horn's weighted differences over the 3×3 window, divided by eight cell
                // widths.
                double dzdx = (e + 2 * f2 + k - (a + 2 * dd + gg)) / (8 * d.Cell);
                double dzdy = (gg + 2 * h + k - (a + 2 * b + e)) / (8 * d.Cell);
                double slp = Math.Atan(zf * Math.Sqrt(dzdx * dzdx + dzdy * dzdy));
                double ph = Math.Atan2(dzdy, -dzdx);
                if (ph < 0) ph += 2 * Math.PI;
                // The Lambertian shade is clamped so slopes facing away from the light give 0, not
                // negative values.
                double sh = Math.Clamp(Math.Cos(alt) * Math.Cos(slp) + Math.Sin(alt) * Math.Sin(slp) * Math.Cos(az - ph), 0, 1);
                // t spans 0 to 3 across the elevation range; a cell at half the range gives t =
                // 1.5, blending ramp[1] and ramp[2] halfway.
                double t = (v - zmin) / span * (ramp.Length - 1);
                // At the highest elevation t = 3; i is clamped to 2 and the weight t - i = 1 gives
                // exactly the last ramp colour.
                int i = Math.Clamp((int)Math.Floor(t), 0, ramp.Length - 2);
                var c0 = Lerp(ramp[i], ramp[i + 1], t - i);
                // Brightness runs from 42% in full shadow to 100% in full light, so shaded ground
                // keeps its colour.
                double lit = 0.42 + 0.58 * sh;
                // The bytes are written in Bgra32 order, blue first, to match the pixel format
                // given below.
                px[o] = (byte)(c0.B * lit); px[o + 1] = (byte)(c0.G * lit); px[o + 2] = (byte)(c0.R * lit);
                px[o + 3] = 255;
            }
        var bmp = BitmapSource.Create(W, H, 96, 96, PixelFormats.Bgra32, null, px, W * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// The count can only be set inside this class.
    /// </summary>
    internal int FloodBitmapAllocs { get; private set; }

    internal void RefreshUiLanguage()
    {
        // The flood layer is rebuilt and the sketch re-rendered before the repaint, so whatever
        // they produce is regenerated under the current UI language.
        RebuildFlood();
        RenderSketch();
        InvalidateVisual();
    }
}
