/*
 * Draws the map's background layers (basemap tiles, overlay images, lines and labels) and the
 * flow-particle effect. It also supplies snap and hit-test candidates and the plane-geometry and
 * DEM helpers used for measuring and picking. All drawing and picking convert through
 * ToScreen/ToWorld and so depend on the view state _scale, _cx and _cy, which Fit and ZoomTo set.
 * Tile arrivals from the basemap provider are merged into one background-priority redraw through
 * the _tileQueued flag. SetHighlight stores _hl and _hlLabel, which the highlight properties read,
 * and then redraws the sketch.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using IO = System.IO;

namespace HydroStudio;

public sealed partial class MapView : FrameworkElement
{
    /// <summary>流向粒子：每條軌跡頭段先描一道襯底，再依 tick 逐段漸淡；底部置中放說明字。</summary>
    private void RenderParticles()
    {
        // The drawing is opened before any check, so the early return still leaves the effect
        // layer empty and removes particles drawn on an earlier tick.
        using var dc = this._fxVisual.RenderOpen();
        if (!this._particles || this._px.Length == 0)
        {
            return;
        }

        var dark = this.IsDarkCanvas;
        // The translucent, wider halo is drawn only under the first segment, so each trail's head
        // stands out from the basemap.
        var halo = new Pen(dark ? CanvasThemePalette.Brush(130, 15, 23, 34) : CanvasThemePalette.Brush(120, 255, 255, 255), 2.6)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        // Builds one pen per segment position, with alpha falling by 18 per step from 235 (235,
        // 217, 199, …). Segment i uses trail[i - 1], so a trail may have at most
        // TicksPerPulseCycle segments.
        var trail = Enumerable.Range(0, TicksPerPulseCycle).Select(i =>
        {
            var alpha = (byte)(235 - i * 18);
            return new Pen(dark ? CanvasThemePalette.Brush(alpha, 79, 195, 247) : CanvasThemePalette.Brush(alpha, 13, 43, 69), 2.0)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
        }).ToArray();

        // The view is padded by 20 px on each side, so heads just past the edge still draw.
        var view = new Rect(-20, -20, this.ActualWidth + 40, this.ActualHeight + 40);
        foreach (var t in this._ptrail)
        {
            if (t.Length < 2)
            {
                continue;
            }
            // Culling tests only the head; once the head is in view, all of that trail's segments
            // are drawn.
            var head = this.ToScreen(t[0].X, t[0].Y);
            if (!view.Contains(head))
            {
                continue;
            }
            for (var i = 1; i < t.Length; i++)
            {
                var a = this.ToScreen(t[i - 1].X, t[i - 1].Y);
                var b = this.ToScreen(t[i].X, t[i].Y);
                if (i == 1)
                {
                    dc.DrawLine(halo, a, b);
                }
                dc.DrawLine(trail[i - 1], a, b);
            }
        }

        this.ParticleLabel = ParticleCaption;
        var fg = dark ? CanvasThemePalette.Brush(220, 229, 238) : CanvasThemePalette.Brush(13, 43, 69);
        var ft = this.NewText(ParticleCaption, 12, fg, true);
        // The caption box is centred horizontally and placed 92 px above the bottom edge. It is 10
        // px wider than the text on each side and 4 px taller above and below, matching the text
        // offset used below.
        var box = new Rect(this.ActualWidth / 2 - ft.Width / 2 - 10, this.ActualHeight - 92, ft.Width + 20, ft.Height + 8);
        this.Box(dc, box);
        dc.DrawText(ft, new Point(box.X + 10, box.Y + 4));
    }

    /// <summary>幾何吸附候選：網路線段頂點、可見疊圖線頂點、集水區外環頂點；總數上限 20000。</summary>
    public IEnumerable<SnapTarget> GeometrySnapTargets()
    {
        // The single counter n covers all three sources, so the 20000 limit applies to the total.
        // Targets are yielded lazily, and enumeration stops at the 20001st candidate.
        var n = 0;
        foreach (var l in this._links)
        {
            if (l.Pts.Length < 2)
            {
                continue;
            }
            // The first and last points get an "end" label; inner vertices get a 1-based vertex
            // number (i + 1).
            for (var i = 0; i < l.Pts.Length; i++)
            {
                if (++n > 20000)
                {
                    yield break;
                }
                yield return new SnapTarget(l.Pts[i],
                    i == 0 || i == l.Pts.Length - 1
                        ? MapViewText.SnapLinkEnd(l.Group, l.Id)
                        : MapViewText.SnapLinkVertex(l.Group, l.Id, i + 1),
                    null);
            }
        }

        // Hidden overlays give no targets. Overlay lines are not filtered by length, unlike links.
        foreach (var o in this.Overlays.Where(o => o.Visible))
        {
            foreach (var (pts, _) in o.Lines)
            {
                for (var i = 0; i < pts.Length; i++)
                {
                    if (++n > 20000)
                    {
                        yield break;
                    }
                    yield return new SnapTarget(pts[i],
                        i == 0 || i == pts.Length - 1
                            ? MapViewText.SnapOverlayEnd(o.Name)
                            : MapViewText.SnapOverlayVertex(o.Name),
                        null);
                }
            }
        }

        var ws = this.Watershed;
        if (ws is not null)
        {
            foreach (var pt in ws.Ring)
            {
                if (++n > 20000)
                {
                    yield break;
                }
                yield return new SnapTarget(pt, MapViewText.SnapWatershedVertex, null);
            }
        }
    }

    /// <summary>外接底圖 provider：null → 不疊底圖（純 sketch 行為不變）。</summary>
    internal ITileBasemap? Basemap
    {
        get => this._basemap;
        set
        {
            // Assigning the same provider again is a no-op, which keeps the TileArrived handler
            // from being attached twice.
            if (ReferenceEquals(this._basemap, value))
            {
                return;
            }
            if (this._basemap is not null)
            {
                // Detach from the old provider before swapping, so it can no longer trigger
                // redraws.
                this._basemap.TileArrived -= this.OnTileArrived;
            }

            this._basemap = value;
            if (value is not null)
            {
                value.TileArrived += this.OnTileArrived;
            }

            // 尚未 fitted 才 Fit；已經 fitted 的視野不動。
            if (!this._fitted)
            {
                this.Fit();
            }
            this.InvalidateVisual();
        }
    }

    /// <summary>磁磚到貨 → 排一次重畫（合併多塊到貨；不因每塊各叫一次）。</summary>
    private void OnTileArrived()
    {
        // Exchange returns the previous flag value. A 1 means a redraw is already posted, so
        // further arrivals are absorbed into it.
        if (Interlocked.Exchange(ref this._tileQueued, 1) == 1)
        {
            return;                           // 已排程下一個 dispatch 重畫
        }
        this.Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before invalidating, so tiles that arrive after this point post
            // a new redraw instead of being lost.
            Interlocked.Exchange(ref this._tileQueued, 0);
            this.InvalidateVisual();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }
    // ---------------- navigation ----------------

    /// <summary>目前視野的世界座標範圍。</summary>
    public Rect ViewWorld => (ActualWidth <= 0 || ActualHeight <= 0)
        ? Rect.Empty
        : new Rect(ToWorld(new Point(0, ActualHeight)), ToWorld(new Point(ActualWidth, 0)));

    /// <summary>
    /// Priority order: explicit _bounds first. Otherwise the union of overlay bounds, plus preview
    /// bounds when diagnostics are shown. Then preview bounds alone. Finally TaiwanExtent, but only
    /// when a basemap is attached; otherwise the result is empty.
    /// </summary>
    private Rect FitExtent()
    {
        if (!this._bounds.IsEmpty)
        {
            return this._bounds;
        }

        var union = Rect.Empty;
        if (this._showDiagnostics && !this._previewBounds.IsEmpty)
        {
            union.Union(this._previewBounds);
        }

        foreach (var o in this.Overlays)
        {
            union.Union(o.Bounds);
        }
        if (union.IsEmpty && !this._previewBounds.IsEmpty)
        {
            union.Union(this._previewBounds);
        }

        return union.IsEmpty && this._basemap is not null ? TaiwanExtent : union;
    }

    private void DrawBasemap(System.Windows.Media.DrawingContext dc)
    {
        if (this._basemap is null)
        {
            return;
        }

        var group = new DrawingGroup();
        // Low-quality scaling applies to every tile in the group.
        RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.LowQuality);
        using (var g = group.Open())
        {
            // The second argument is world units per screen pixel, the inverse of _scale.
            foreach (var (origin, eu, ev, bmp) in this._basemap.Tiles(this.ViewWorld, 1.0 / this._scale))
            {
                var o = this.ToScreen(origin.X, origin.Y);
                var u = this.ToScreen(origin.X + eu.X, origin.Y + eu.Y);
                var v = this.ToScreen(origin.X + ev.X, origin.Y + ev.Y);
                // Axis-aligned tile: it is drawn as a plain rectangle grown by 0.5 px on every
                // side, so neighbouring tiles overlap and no seams show.
                if (Math.Abs(eu.Y) < 1e-9 && Math.Abs(ev.X) < 1e-9)
                {
                    g.DrawImage(bmp, new Rect(Math.Min(o.X, u.X) - 0.5, Math.Min(o.Y, v.Y) - 0.5,
                                              Math.Abs(u.X - o.X) + 1, Math.Abs(v.Y - o.Y) + 1));
                }
                else
                {
                    // Rotated or skewed tile: this matrix maps the unit square onto the
                    // parallelogram spanned by o→u and o→v. The image is drawn into a unit rect
                    // enlarged by 0.002 for the same seam overlap.
                    g.PushTransform(new MatrixTransform(u.X - o.X, u.Y - o.Y, v.X - o.X, v.Y - o.Y, o.X, o.Y));
                    g.DrawImage(bmp, new Rect(-0.002, -0.002, 1.004, 1.004));
                    g.Pop();
                }
            }
        }
        dc.DrawDrawing(group);
    }

    /// <summary>外接格柵疊圖：在自己的世界位置畫；透明度逐張。</summary>
    private void DrawOverlayImages(System.Windows.Media.DrawingContext dc)
    {
        foreach (var o in this.Overlays)
        {
            if (o.Image is null || !o.Visible)
            {
                continue;
            }

            // World Y grows upward, so the rect's Bottom (its largest Y) is the image's top edge
            // on screen.
            var tl = this.ToScreen(o.ImageWorld.Left, o.ImageWorld.Bottom);
            dc.PushOpacity(o.Opacity);
            dc.DrawImage(o.Image, new Rect(tl.X, tl.Y,
                o.ImageWorld.Width * this._scale, o.ImageWorld.Height * this._scale));
            dc.Pop();
        }
    }

    /// <summary>外接線化圖層：整層當 geometry，一次 transform。</summary>
    private void DrawOverlayLines(System.Windows.Media.DrawingContext dc, double W, double H)
    {
        var dark = this.IsDarkCanvas;
        foreach (var o in this.Overlays)
        {
            if (!o.Visible || o.Lines.Count == 0)
            {
                continue;
            }

            // Overlay geometry is stored relative to p0. The matrix scales by _scale, flips Y, and
            // places p0 at its screen position; for example, p0 equal to (_cx, _cy) lands at (W/2,
            // H/2).
            var (p0, geoms) = o.Geometry();
            dc.PushOpacity(o.Opacity);
            dc.PushTransform(new MatrixTransform(new Matrix(this._scale, 0, 0, -this._scale,
                (p0.X - this._cx) * this._scale + W / 2, -(p0.Y - this._cy) * this._scale + H / 2)));
            foreach (var (col, geom) in geoms)
            {
                var c = dark ? CanvasThemePalette.AdaptColorForDark(col, 0.64) : col;
                // The pen width is divided by _scale because the transform scales strokes too,
                // which keeps lines at 1.2 screen pixels.
                dc.DrawGeometry(null, new Pen(CanvasThemePalette.Brush(c), 1.2 / this._scale), geom);
            }
            // The two pops undo the transform and then the opacity, in reverse push order.
            dc.Pop();
            dc.Pop();
        }
    }

    /// <summary>外接地圖的文字標註——世界錨點 + 地圖單位字高。</summary>
    private void DrawOverlayLabels(System.Windows.Media.DrawingContext dc, double W, double H)
    {
        var dark = this.IsDarkCanvas;
        // 字體下限 7px；超出視野跳過
        var view = new Rect(-50, -20, W + 100, H + 40);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var o in this.Overlays)
        {
            if (!o.Visible || o.Labels.Count == 0)
            {
                continue;
            }
            dc.PushOpacity(o.Opacity);
            var n = 0;
            foreach (var (p, s, size, rot, col) in o.Labels)
            {
                // Label size is in map units. For example, size 2 at 5 px per unit gives 10 px. At
                // 3 px per unit it gives 6 px, which is skipped. At 20 px per unit it gives 40 px,
                // drawn at the 28 px cap.
                var px = size * this._scale;
                if (px < 7)
                {
                    continue;
                }
                var c = ToScreen(p.X, p.Y);
                if (!view.Contains(c))
                {
                    continue;
                }
                var ft = new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface("Microsoft JhengHei UI"),
                    Math.Min(px, 28), CanvasThemePalette.Brush(dark
                        ? CanvasThemePalette.AdaptColorForDark(col, 0.7)
                        : col), dpi);
                if (rot != 0)
                {
                    dc.PushTransform(new RotateTransform(-rot, c.X, c.Y));    // 圖向正＝逆時針；螢幕 y 下
                }
                // Without records, the anchor is the text's bottom-left corner.
                var pos = o.Records.Count > 0
                    ? new Point(c.X - ft.Width / 2, c.Y - ft.Height / 2)      // 文塊：錨點＝中心
                    : new Point(c.X, c.Y - ft.Height);
                dc.DrawText(ft, pos);
                if (rot != 0)
                {
                    dc.Pop();
                }
                // At most 3000 labels are drawn per overlay; skipped labels do not count.
                if (++n >= 3000)
                {
                    break;
                }
            }
            dc.Pop();
        }
    }

    /// <summary>溯源區域；null=尚未繪製。</summary>
    public WatershedInfo? Watershed { get; private set; }

    /// <summary>有無載入 DEM。</summary>
    public bool HasDem => this._dem is not null;

    /// <summary>DEM 格長（公尺）。</summary>
    public double DemCell => this._dem?.Cell ?? 0;

    public double? DemFullCell { get; private set; }

    /// <summary>DEM 在某世界座標的高程；落在範圍外或無資料=null。雙線性。</summary>
    public double? DemAt(Point w)
    {
        var d = this._dem;
        // Index returns a negative value for points outside the grid, which yields null before any
        // sampling.
        if (d is null || d.Index(w.X, w.Y) < 0)
        {
            return null;
        }

        // Subtracting 0.5 puts integer values at cell centres. For example, with Cell 10 and X0 0,
        // X = 15 gives fx = 1.0, so c0 = 1 and tx = 0, and all weight falls on column 1.
        var fx = (w.X - d.X0) / d.Cell - 0.5;       // 格心座標
        var fy = (w.Y - d.Y0) / d.Cell - 0.5;
        var c0 = (int)Math.Floor(fx);
        var r0 = (int)Math.Floor(fy);
        var tx = fx - c0;
        var ty = fy - r0;
        var sum = 0.0;
        var wsum = 0.0;
        for (var dr = 0; dr <= 1; dr++)
        {
            for (var dc = 0; dc <= 1; dc++)
            {
                // Clamping repeats edge cells, so points in the outer half-cell still interpolate.
                var rr = Math.Clamp(r0 + dr, 0, d.Nr - 1);
                var cc = Math.Clamp(c0 + dc, 0, d.Nc - 1);
                var v = d.Z[(d.Nr - 1 - rr) * d.Nc + cc];    // row[0] 為頂
                // NaN (no-data) neighbours are skipped and the remaining weights are renormalised
                // by wsum. If all four are NaN, the result is null.
                if (float.IsNaN(v))
                {
                    continue;
                }

                var wt = (dc == 1 ? tx : 1 - tx) * (dr == 1 ? ty : 1 - ty);
                sum += wt * v;
                wsum += wt;
            }
        }
        return wsum > 1e-9 ? sum / wsum : null;
    }

    /// <summary>沿折線取剖面：回傳 (距離累計 m, 高程 m)。</summary>
    public (double[] Dist, double[] Elev) Profile(IReadOnlyList<Point> pts)
    {
        var ds = new List<double>();
        var zs = new List<double>();
        if (this._dem is null || pts.Count < 2)
        {
            return (ds.ToArray(), zs.ToArray());
        }

        // The step is half a cell, but never finer than 1/4000 of the whole path. For example,
        // with a 10 m cell, a 2 km path steps 5 m, while a 100 km path steps 25 m.
        var step = Math.Max(this._dem.Cell / 2, PathLength(pts) / 4000);
        var acc = 0.0;
        for (var i = 1; i < pts.Count; i++)
        {
            var a = pts[i - 1];
            var b = pts[i];
            var seg = (b - a).Length;
            int n = Math.Max(1, (int)Math.Ceiling(seg / step));
            // Only the first segment samples its start point; later segments start at s = 1, so
            // shared vertices are not sampled twice.
            for (var s = i == 1 ? 0 : 1; s <= n; s++)
            {
                var t = s / (double)n;
                ds.Add(acc + seg * t);
                // Points off the DEM are stored as NaN instead of being dropped, which keeps Dist
                // and Elev aligned index for index.
                zs.Add(this.DemAt(a + (b - a) * t) ?? double.NaN);
            }
            acc += seg;
        }
        return (ds.ToArray(), zs.ToArray());
    }

    /// <summary>折線總長（公尺）。</summary>
    public static double PathLength(IReadOnlyList<Point> p)
    {
        // Fewer than two points give 0.
        var d = 0.0;
        for (var i = 1; i < p.Count; i++)
        {
            d += (p[i] - p[i - 1]).Length;
        }
        return d;
    }

    /// <summary>單一閉合折線/多邊形面積（公尺²，鞋帶公式）。</summary>
    public static double PolygonArea(IReadOnlyList<Point> p)
    {
        if (p.Count < 3)
        {
            return 0;
        }
        // Fans triangles from p[0] and sums their cross products. The ring is treated as closed,
        // and the absolute value makes the result independent of winding. For the unit square
        // (0,0),(1,0),(1,1),(0,1), s = 1 + 1 = 2, giving an area of 1.
        var s = 0.0;
        var o = p[0];
        for (var i = 1; i + 1 < p.Count; i++)
        {
            s += (p[i].X - o.X) * (p[i + 1].Y - o.Y) - (p[i + 1].X - o.X) * (p[i].Y - o.Y);
        }
        return Math.Abs(s) / 2.0;
    }

    /// <summary>周長；三點以上再接回起點。</summary>
    public static double Perimeter(IReadOnlyList<Point> p)
    {
        if (p.Count < 2)
        {
            return 0;
        }
        // Two points count as one open segment; the closing edge is added only from three points
        // up.
        return PathLength(p) + (p.Count > 2 ? (p[0] - p[^1]).Length : 0);
    }

    /// <summary>多邊形是否自相交（只判定，不做任何修正）；暴力 O(n²)。</summary>
    public static bool SelfIntersects(IReadOnlyList<Point> p)
    {
        double Cross(Point o, Point d, Point e) => (d.X - o.X) * (e.Y - o.Y) - (d.Y - o.Y) * (e.X - o.X);
        bool Hit(Point i, Point j, Point k, Point d)
        {
            var d1 = Cross(k, d, i);
            var d2 = Cross(k, d, j);
            var d3 = Cross(i, j, k);
            var d4 = Cross(i, j, d);
            // Only proper crossings count: every sign test is strict, so touching endpoints and
            // collinear overlaps return false.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }
        var n = p.Count;
        if (n < 4)                                  // 三角形永遠唔自交
        {
            return false;
        }
        for (var i = 0; i < n; i++)
        {
            // Starting j at i + 2 skips edges that share a vertex. The % n wrap makes the last
            // edge the closing edge.
            for (var j = i + 2; j < n; j++)
            {
                if (i == 0 && j == n - 1)
                {
                    continue;                       // 首尾邊（閉合）——相鄰
                }
                if (Hit(p[i], p[(i + 1) % n], p[j], p[(j + 1) % n]))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>點在閉合折線內（射線法）。</summary>
    public static bool Contains(IReadOnlyList<Point> poly, Point q)
    {
        var inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            // The straddle test guarantees the two Y values differ, so the division cannot be by
            // zero. Each crossing to the right of q flips the even-odd result, and the first pair
            // (j = last, i = 0) closes the ring.
            if (poly[i].Y > q.Y != poly[j].Y > q.Y
                && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    public void ResetView()
    {
        // Clearing _fitted forces Fit to recompute from FitExtent.
        this._fitted = false;
        this._pendingZoom = null;           // 排隊中的 ZoomTo 作廢
        if (this.ActualWidth > 0)
        {
            this.Fit();                       // 沒畫面時不算範圍——否則 _fitted=true 會把 ZoomTo 擋掉
        }

        this.InvalidateVisual();
    }

    /// <summary>飛到給定世界範圍；視野至少 minSpan 公尺寬（避免小物件放到滿屏）。</summary>
    public void ZoomTo(Rect w, double minSpan = 40)
    {
        if (w.IsEmpty)
        {
            return;
        }

        if (this.ActualWidth <= 0 || this.ActualHeight <= 0)
        {
            this._pendingZoom = w;            // 挨到真的有畫面嗰陣
            this._pendingMin = minSpan;
            return;
        }
        // The tighter axis sets the scale, minSpan sets a floor on the span, and 0.7 leaves a
        // margin. For example, an 800×600 view with a 100×50 box gives min(8, 12) × 0.7 = 5.6 px
        // per metre. A 10×10 box is treated as 40×40, giving 10.5.
        this._scale = Math.Min(this.ActualWidth / Math.Max(w.Width, minSpan),
                               this.ActualHeight / Math.Max(w.Height, minSpan)) * 0.7;    // 四周留邊
        this._cx = w.X + w.Width / 2;
        this._cy = w.Y + w.Height / 2;
        // Marking the view as fitted stops a later Basemap assignment from refitting over this
        // zoom.
        this._fitted = true;
        this.InvalidateVisual();
    }

    /// <summary>命中形狀（頂點優先，其次邊，最後內部）；fillOnly 只測內部。</summary>
    public EditShape? HitShape(Point s, IEnumerable<EditShape> shapes, bool inside = true, bool fillOnly = false)
    {
        var list = shapes.ToList();
        EditShape? best = null;
        // fillOnly jumps straight to the containment test, skipping the vertex and edge passes.
        if (fillOnly) goto Fill;
        var bestD = 9.0;
        // Vertex pass: only point and set shapes, within 9 px. Because the test is a strict <, the
        // earlier shape wins ties.
        foreach (var sh in list.Where(x => x.IsPoint || x.IsSet))
        {
            foreach (var v in sh.Pts)
            {
                var d = (this.ToScreen(v.X, v.Y) - s).Length;
                if (d < bestD)
                {
                    bestD = d;
                    best = sh;
                }
            }
        }

        if (best is not null)
        {
            return best;
        }

        bestD = 6;
        foreach (var sh in list.Where(x => !x.IsPoint && !x.IsSet && x.Pts.Count >= 2))
        {
            var n = sh.Pts.Count;
            // Closed shapes include the wrap-around edge from the last point to the first.
            var segs = sh.Closed ? n : n - 1;
            for (var i = 0; i < segs; i++)
            {
                var d = SegDist(s, this.ToScreen(sh.Pts[i].X, sh.Pts[i].Y), this.ToScreen(sh.Pts[(i + 1) % n].X, sh.Pts[(i + 1) % n].Y));
                if (d < bestD)
                {
                    bestD = d;
                    best = sh;
                }
            }
        }
        // With inside false, the search ends here and fill hits are never reported.
        if (best is not null || !inside)
        {
            return best;
        }
        Fill:
        var w = this.ToWorld(s);      // 最後手段：點落在某個閉合多邊形裡面（面積小者優先）
        // Ordering by area makes a point inside nested polygons pick the innermost, smallest one.
        return list.Where(x => x.Closed && x.Pts.Count >= 3 && Contains(x.Pts, w))
            .OrderBy(x => PolygonArea(x.Pts))
            .FirstOrDefault();
    }

    /// <summary>網路點擊：節點優先（螢幕半徑 8px）；其次調節線（成對時依偏移後的中點）；
    ///   最後一般線段（6px）。只在後期個案出現的元素，非後期個案時略過。</summary>
    private (NetNode? Node, NetLink? Link) PickNetwork(Point p)
    {
        var post = this.PostCase;
        NetNode? bn = null;
        var bd = 8.0;
        // Nodes that only exist in post cases are ignored unless PostCase is set.
        foreach (var n in this._nodes)
        {
            if (n.PostOnly && !post)
            {
                continue;
            }
            var d = (this.ToScreen(n.P.X, n.P.Y) - p).Length;
            if (d < bd)
            {
                bd = d;
                bn = n;
            }
        }
        if (bn is not null)
        {
            return (bn, null);
        }

        // 配管中線：成對偏移線 → 先選同組內偏移最近的那條
        NetLink? bl = null;
        var regs = this._links.Where(l => (!l.PostOnly || post)
            && IsRegulator(l.Group) && l.Pts.Length >= 2).ToList();
        // Links whose endpoints match after rounding to 0.1 share a key. The key depends on
        // direction, so a link with reversed endpoints groups separately.
        static string pairKey(NetLink l)
        {
            var a = l.Pts[0]; var b = l.Pts[^1];
            return $"{Math.Round(a.X, 1)},{Math.Round(a.Y, 1)}|{Math.Round(b.X, 1)},{Math.Round(b.Y, 1)}";
        }
        var lineByKey = regs.GroupBy(pairKey).ToDictionary(g => g.Key, g => g.ToList());
        var bestPair = 10.0;
        foreach (var l in regs)
        {
            var grp = lineByKey[pairKey(l)];
            // Centres the indices around zero: three links get -1, 0 and 1, and two get -0.5 and
            // 0.5. Each midpoint is then shifted 16 px per step along the screen perpendicular
            // before the 10 px test.
            var order = grp.IndexOf(l) - (grp.Count - 1) / 2.0;
            var a = this.ToScreen(l.Pts[0].X, l.Pts[0].Y);
            var b = this.ToScreen(l.Pts[^1].X, l.Pts[^1].Y);
            var sdx = b.X - a.X; var sdy = b.Y - a.Y;
            // The floor keeps the perpendicular finite when both endpoints land on the same pixel.
            var slen = Math.Max(Math.Sqrt(sdx * sdx + sdy * sdy), 1e-9);
            var perp = new Vector(-sdy / slen, sdx / slen);
            var mid = new Point((a.X + b.X) / 2 + perp.X * order * 16, (a.Y + b.Y) / 2 + perp.Y * order * 16);
            var d = (mid - p).Length;
            if (d < bestPair)
            {
                bestPair = d;
                bl = l;
            }
        }
        if (bl is not null)
        {
            return (null, bl);
        }

        var bestD = 6.0;
        foreach (var l in this._links)
        {
            // Regulators were already tested by their shifted midpoints, so they are excluded from
            // the plain 6 px segment pass.
            if (l.PostOnly && !post || IsRegulator(l.Group))
            {
                continue;
            }

            for (var i = 0; i + 1 < l.Pts.Length; i++)
            {
                var d = SegDist(p, this.ToScreen(l.Pts[i].X, l.Pts[i].Y), this.ToScreen(l.Pts[i + 1].X, l.Pts[i + 1].Y));
                if (d < bestD)
                {
                    bestD = d;
                    bl = l;
                }
            }
        }
        return (null, bl);
    }

    /// <summary>命中節點或線段 → 其 (group, id)；先節點（螢幕半徑 8px）。</summary>
    public (string Group, string Id)? HitNetwork(Point s)
    {
        var (n, l) = this.PickNetwork(s);
        if (n is not null)
        {
            return (n.Group, n.Id);
        }

        return l is not null ? (l.Group, l.Id) : null;
    }

    /// <summary>某 id 的節點/配管 geometry（地圖世界座標）。</summary>
    public Point[]? NetworkGeometry(string id)
    {
        // Nodes are searched first, so an id used by both a node and a link returns the node's
        // single point.
        var n = this._nodes.FirstOrDefault(x => x.Id == id);
        if (n is not null)
        {
            return [n.P];
        }

        return this._links.FirstOrDefault(l => l.Id == id)?.Pts;
    }

    /// <summary>Map point of an element: the first point shape under its path; null when it has none.</summary>
    public Point? PointLocation(string arrayPath, string path)
    {
        // Matches the exact key or any descendant key under path + "."; the comparison is ordinal.
        if (this.EditShapes.FirstOrDefault(x => x.IsPoint && x.Pts.Count > 0 && (x.Key == path || x.Key.StartsWith(path + ".", StringComparison.Ordinal))) is { } sh)
            return sh.Pts[0];
        return null;
    }

    /// <summary>Shows a newly drawn polygon element highlighted, labelled with its area.</summary>
    public void CreateCalloutAt(double area, System.Text.Json.Nodes.JsonNode? json, string text, string arrayPath, System.Text.Json.Nodes.JsonObject element, string elementText)
    {
        // Reads "polygon" or, failing that, "outer". Entries with fewer than two numbers are
        // dropped.
        var ring = (element["polygon"] ?? element["outer"]) is System.Text.Json.Nodes.JsonArray a
            ? a.OfType<System.Text.Json.Nodes.JsonArray>().Where(p => p.Count >= 2).Select(p => new Point(p[0]!.GetValue<double>(), p[1]!.GetValue<double>())).ToArray()
            : [];
        // Fewer than three points highlight nothing but still set the label. The label uses
        // invariant formatting: 12345.67 becomes "12345.7 m² (1.2346 ha)".
        this.SetHighlight(ring.Length >= 3 ? [(ring, false)] : null, string.Create(CultureInfo.InvariantCulture, $"{area:0.#} m² ({area / 10000.0:0.####} ha)"));
    }

    /// <summary>網路節點清單。</summary>
    public IEnumerable<(string Id, string Group, Point P)> NetworkNodes =>
        this._nodes.Select(n => (n.Id, n.Group, n.P));

    // ---------------- highlight ----------------

    /// <summary>目前高亮的標籤；沒有高亮時為 null。</summary>
    public string? HighlightLabel => this._hl is { Count: > 0 } ? this._hlLabel : null;

    /// <summary>目前畫面上有幾塊高亮。</summary>
    public int HighlightCount => this._hl?.Count ?? 0;

    /// <summary>換高亮標的；null = 解除。</summary>
    public void SetHighlight(IEnumerable<(Point[] Ring, bool Hole)>? shapes, string? label)
    {
        // Empty rings are discarded, and a null argument clears the highlight.
        this._hl = shapes?.Where(s => s.Ring.Length > 0).ToList();
        this._hlLabel = label;
        this.RenderSketch();
    }
}
