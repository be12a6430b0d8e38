/*
 * Turns mouse input into panning, box selection, point picking, sketch-tool clicks and vertex
 * editing on a map control, and builds the flood overlay bitmap that the control draws. World and
 * screen coordinates are linked by the centre `_cx`/`_cy` and `_scale` (pixels per world unit),
 * with Y flipped. A button-down picks one mode (vertex grab, box select or pan drag), and the
 * matching move and button-up handlers continue and finish only that mode. `RebuildFlood` stores
 * the values it coloured in `_floodVals`, and the hover readout reads them back, so the readout
 * matches the overlay that was last built. Vertex edits change `EditShape` point lists in place
 * and raise `VertexMoved`, `VertexInserted` or `VertexDeleted` afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HydroStudio;

public sealed partial class MapView : FrameworkElement
{
    #region 淹水疊圖

    private void RebuildFlood()
    {
        // The old bitmap is dropped first, so the early return below leaves no stale overlay on
        // screen.
        _floodBmp = null;
        if (_fgrid == null || _case < 0)
        {
            _floodVals = null;
            return;
        }
        FloodCase fc = _cases[_case];
        int n = _fgrid.Nc * _fgrid.Nr;
        // The value buffer is reused when its length still equals the cell count, and is
        // reallocated only when the grid size changes.
        float[] vals = _floodVals is { Length: var l } && l == n ? _floodVals : new float[n];
        Func<double, Color> color = DepthColor;

        switch (_mode)
        {
            // When the case has no frames, this guard fails and the switch falls to the default
            // (maximum depth). Example: `_frame` = 2.25 with 5 frames gives f0 = 2, f1 = 3, a =
            // 0.25, so each cell is F2 + 0.25·(F3 − F2). At the last frame f1 equals f0, so the
            // value is exact.
            case FloodMode.Frame when fc.Frames.Length > 0:
            {
                int f0 = Math.Clamp((int)Math.Floor(_frame), 0, fc.Frames.Length - 1);
                int f1 = Math.Min(f0 + 1, fc.Frames.Length - 1);
                float a = (float)Math.Clamp(_frame - f0, 0.0, 1.0);
                for (int i = 0; i < n; i++) vals[i] = fc.Frames[f0][i] + (fc.Frames[f1][i] - fc.Frames[f0][i]) * a;
                _floodTitle = MapViewText.FloodTitleFrame(fc.Name, (_startS + InterpT(fc)) / 3600.0);
                break;
            }
            case FloodMode.Diff:
            {
                // The baseline is the case keyed "pre", or the first case when none has that key.
                // Selecting the baseline itself gives all-zero differences and the special title.
                var pre = _cases.FirstOrDefault(c => c.Key == "pre") ?? _cases[0];
                for (int i = 0; i < n; i++) vals[i] = fc.Max[i] - pre.Max[i];
                color = DiffColor;
                _floodTitle = ReferenceEquals(pre, fc) ? MapViewText.FloodTitleDiffZero : MapViewText.FloodTitleDiff(fc.Name, pre.Name);
                break;
            }
            case FloodMode.Speed:
                // Both copies read the first n entries, so `Speed` and `Max` must hold at least
                // one value per grid cell.
                Array.Copy(fc.Speed, vals, n);
                color = SpeedColor;
                _floodTitle = MapViewText.FloodTitleSpeed(fc.Name);
                break;
            default:
                Array.Copy(fc.Max, vals, n);
                _floodTitle = MapViewText.FloodTitleMaxDepth(fc.Name);
                break;
        }

        // 同尺寸時改為覆寫重用；底圖換尺寸才真正重配。
        int px = _fgrid.Nc * _fgrid.Nr;
        // 重用緩衝區：覆寫整個範圍（NaN 格顯式清成透明），不累積上一幀的像素。
        byte[] buf = _floodPx is { Length: var bl } && bl == px * 4 ? _floodPx : new byte[px * 4];
        // Pixels are Bgra32, four bytes per cell, in the same row-major order as the grid index,
        // so cell i starts at byte i*4.
        for (int i = 0; i < n; i++)
        {
            // Transparency follows the terrain grid's NaN cells, not the flood value, so cells
            // outside the terrain are blank whatever their flood value.
            if (float.IsNaN(_fgrid.Z[i]))
            {
                buf[i * 4] = buf[i * 4 + 1] = buf[i * 4 + 2] = buf[i * 4 + 3] = 0; // NaN 格清成透明
                continue;
            }
            var c = color(vals[i]);
            buf[i * 4] = c.B;
            buf[i * 4 + 1] = c.G;
            buf[i * 4 + 2] = c.R;
            buf[i * 4 + 3] = c.A;
        }
        // The WriteableBitmap is reallocated only when the grid dimensions change. Otherwise the
        // same bitmap is overwritten, and `FloodBitmapAllocs` counts the reallocations.
        if (_floodWb is null || _floodWb.PixelWidth != _fgrid.Nc || _floodWb.PixelHeight != _fgrid.Nr)
        {
            _floodWb = new WriteableBitmap(_fgrid.Nc, _fgrid.Nr, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            FloodBitmapAllocs++; // 量測點
        }
        // The stride is Nc*4 bytes, which matches one grid row of Bgra32 pixels.
        _floodWb.WritePixels(new Int32Rect(0, 0, _fgrid.Nc, _fgrid.Nr), buf, _fgrid.Nc * 4, 0);
        _floodPx = buf;
        _floodBmp = _floodWb;
        _floodVals = vals;
    }

    #endregion

    #region 視角

    /// <summary>
    /// Sizes the view so the fit extent fills the smaller screen ratio with an 8% margin. Example:
    /// a 1000×500 px control and a 2000×500 m extent give min(0.5, 1)·0.92 = 0.46 px/m. Extents
    /// below 1 unit are treated as 1 so the division stays finite.
    /// </summary>
    public void Fit()
    {
        var extent = FitExtent();
        // Before layout the size is zero, so the method returns without setting `_fitted`, and
        // `OnRenderSizeChanged` tries again later.
        if (extent.IsEmpty || ActualWidth <= 0 || ActualHeight <= 0) return;
        _scale = Math.Min(ActualWidth / Math.Max(extent.Width, 1), ActualHeight / Math.Max(extent.Height, 1)) * 0.92;
        _cx = extent.X + extent.Width / 2;
        _cy = extent.Y + extent.Height / 2;
        _fitted = true;
        InvalidateVisual();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // A zoom requested before the control had a size is applied once, on the first resize that
        // follows. It is cleared before `ZoomTo` runs, so it is not applied a second time.
        // Otherwise the first real size triggers an automatic fit.
        if (_pendingZoom is { } pend) { var z = pend; _pendingZoom = null; ZoomTo(z, _pendingMin); }
        else if (!_fitted) Fit();
    }

    /// <summary>
    /// Screen Y grows downward while world Y grows upward, hence the negated Y term. Example: `_cx`
    /// = 100, `_scale` = 2, width 800 maps world x 150 to (50·2) + 400 = 500 px. `ToWorld` is the
    /// exact inverse.
    /// </summary>
    private Point ToScreen(double x, double y) =>
        new((x - _cx) * _scale + ActualWidth / 2, -(y - _cy) * _scale + ActualHeight / 2);

    private Point ToWorld(Point s) =>
        new((s.X - ActualWidth / 2) / _scale + _cx, -(s.Y - ActualHeight / 2) / _scale + _cy);

    private Rect ScreenRect(Raster r)
    {
        // The top screen edge comes from Y0 + Height because world Y increases upward, so Y0 is
        // the raster's bottom edge.
        var topLeft = ToScreen(r.X0, r.Y0 + r.Height);
        return new Rect(topLeft.X, topLeft.Y, r.Width * _scale, r.Height * _scale);
    }

    public Point? LastClick { get; set; }

    /// <summary>
    /// Setting `_fitted` stops a later resize from replacing this explicit view with an automatic
    /// fit.
    /// </summary>
    public void CenterOn(Point w, double pxPerMeter)
    {
        _cx = w.X;
        _cy = w.Y;
        _scale = pxPerMeter;
        _fitted = true;
        InvalidateVisual();
    }

    public event Action<Point>? Picked;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Point s = e.GetPosition(this);
        Focus();
        // A double-click with a drawing tool finishes the sketch. `_skipUp` makes the button-up
        // that follows skip the click-versus-drag test, so it does not add a stray sketch point.
        if (_tool != Tool.None && _tool != Tool.BoxSelect && _tool != Tool.FloodProbe && e.ClickCount == 2)
        {
            SketchFinish(); _skipUp = true; e.Handled = true;
            return;
        }
        // In edit mode, a double-click on an edge inserts a vertex. A press on a vertex then
        // starts a grab, and mouse capture keeps the drag going outside the control.
        if (_tool == Tool.None && _editMode && e.ClickCount == 2 && EditInsertAt(s)) { e.Handled = true; return; }
        if (_tool == Tool.None && EditPress(s)) { CaptureMouse(); e.Handled = true; return; }

        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // 框選：直接拉框（BoxSelect 工具）或非編輯模式 + Shift+拉框
        if (_tool == Tool.BoxSelect || (_tool == Tool.None && !_editMode && shift))
        {
            _boxSelecting = true;
            // `_downAt` also records the press here, so every mode measures click distance from
            // the same point.
            _boxStartScreen = _boxCurrentScreen = _downAt = s;
            CaptureMouse();
            e.Handled = true;
            return;
        }
        // When nothing else claims the press, it starts a pan. `_downAt` lets the button-up tell a
        // click (under 3 px of movement) from a drag.
        _drag = true;
        _last = _downAt = s;
        CaptureMouse();
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        // 手繪進行中：右鍵＝結束；結束不了時取消
        if (_tool != Tool.None && _tool != Tool.BoxSelect && _tool != Tool.FloodProbe)
        {
            // Right-click first tries to finish the sketch and cancels only when finishing fails
            // and the sketch is not already done.
            if (!SketchFinish() && !_sketchDone) SketchCancel();
            e.Handled = true;
            return;
        }
        // In edit mode, right-clicking a vertex deletes it, subject to the shape's minimum point
        // count.
        if (_editMode && EditDeleteAt(e.GetPosition(this))) { e.Handled = true; return; }
        base.OnMouseRightButtonUp(e);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        Point s = e.GetPosition(this);
        if (_grab.HasValue) { EditRelease(s); ReleaseMouseCapture(); return; }
        if (_boxSelecting)
        {
            _boxSelecting = false;
            ReleaseMouseCapture();
            RenderSketch();
            // A box shorter than 4 px on the diagonal counts as a click and picks a single point
            // instead.
            if ((s - _boxStartScreen).Length >= 4)
            {
                var a = ToWorld(_boxStartScreen);
                var b = ToWorld(s);
                var box = new Rect(a, b); // 對角順序不保證左下/右上，Rect(P1,P2) 本來就取得到
                // Shift or Ctrl held at release means the selection should be added to rather than
                // replaced.
                bool addMode = (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0;
                BoxSelected?.Invoke(box, addMode);
            }
            else
            {
                var w = ToWorld(s);
                LastClick = w;
                Picked?.Invoke(w); InvalidateVisual();
            }
            return;
        }
        _drag = false;
        ReleaseMouseCapture();
        // This consumes the button-up left over from a double-click that finished a sketch.
        if (_skipUp) { _skipUp = false; return; }
        // Less than 3 px of travel since the press counts as a click. With a drawing tool active
        // it becomes a sketch vertex, otherwise it is reported through `Picked`.
        if ((s - _downAt).Length < 3)
        {
            if (_tool != Tool.None) { SketchClick(s); return; }
            var w = ToWorld(s);
            LastClick = w;
            Picked?.Invoke(w); InvalidateVisual();
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        Point s = e.GetPosition(this);
        if (_grab.HasValue) { EditDrag(s); return; }
        if (_boxSelecting)
        {
            _boxCurrentScreen = s;
            var p0 = ToWorld(_boxStartScreen); var p1 = ToWorld(s);
            Hover?.Invoke(MapViewText.BoxSelecting(Math.Abs(p1.X - p0.X), Math.Abs(p1.Y - p0.Y)));
            RenderSketch();
            return;
        }
        if (_drag)
        {
            // Panning moves the centre opposite to the mouse in X and with it in Y because of the
            // flip. Example: dragging 10 px right at `_scale` 2 lowers `_cx` by 5 world units.
            _cx -= (s.X - _last.X) / _scale;
            _cy += (s.Y - _last.Y) / _scale;
            _last = s;
            InvalidateVisual();
        }
        var wpt = ToWorld(s);
        string readout = $"E {wpt.X:0.0}　N {wpt.Y:0.0}";
        // A DEM cell value is preferred for the ground text. The fallback estimate is shown only
        // when the DEM has no valid cell under the cursor.
        var ground = SampleElevationWithFallback(wpt);
        bool hasGround = false;
        if (_dem is { } d)
        {
            int i = d.Index(wpt.X, wpt.Y);
            if (i >= 0 && !float.IsNaN(d.Z[i])) { readout += MapViewText.HoverGround(d.Z[i]); hasGround = true; }
        }
        if (!hasGround && ground is { } tip) readout += MapViewText.HoverEstElev(tip);
        // The cursor readout uses the fallback elevation whenever one exists, even if the DEM
        // supplied the hover text.
        string readoutText = ground is { } al ? $"⌖ E = {wpt.X:0.00} m ｜ N = {wpt.Y:0.00} m ｜ Z = {al:0.00} m"
            : $"⌖ E = {wpt.X:0.00} m ｜ N = {wpt.Y:0.00} m";
        LastCursorReadout = readoutText;
        NotifyCursorReadoutChanged(LastCursorReadout);
        // The depth shown is whatever `RebuildFlood` last stored, and it is labelled by the
        // current mode, so the two must be kept in step.
        if (_fgrid is { } fg && _floodVals is { } vals)
        {
            int i = fg.Index(wpt.X, wpt.Y);
            if (i >= 0 && !float.IsNaN(fg.Z[i]))
                readout += _mode switch
                {
                    FloodMode.Diff => MapViewText.HoverDepthDiff(vals[i]),
                    FloodMode.Speed => MapViewText.HoverMaxSpeed(vals[i]),
                    _ => MapViewText.HoverDepth(vals[i])
                };
        }
        if (ShowSlope && SlopeAt(wpt.X, wpt.Y) is { } slope)
            readout += MapViewText.HoverSlopeCell(slope.Item6, slope.Item5, slope.Item4, _slopeClasses[slope.Item3 - 1].Item1);
        if (ShowNetwork && HasNetwork && !_editMode)
        {
            string card = NetworkHover(s);
            readout += card;
            string trimmed = card.Trim('　', ' ');
            // The hover card is re-rendered when it changed or is non-empty, so a visible card
            // follows the cursor position.
            if (trimmed != _hoverCard || trimmed.Length > 0) { _hoverCard = trimmed; _hoverCardAt = s; RenderSketch(); }
        }
        if (_editMode)
        {
            var hit = HitVertex(s);
            // The highlight is redrawn only when the hovered vertex actually changes.
            if (!Nullable.Equals(hit, _hot)) { _hot = hit; RenderSketch(); }
            readout += hit is { } hv
                ? MapViewText.HoverEditVertex(hv.Shape.Label, hv.Shape.IsPoint, hv.Index + 1, hv.Shape.IsSet)
                : HitEdge(s) is { } he ? MapViewText.HoverEditEdge(he.Shape.Label) : MapViewText.HoverEditHelp;
        }
        if (_tool != Tool.None) readout += SketchHover(s);
        Hover?.Invoke(readout);
    }

    /// <summary>去掉標籤結尾的「 · 位置」／「 · Position」後綴（序數比較，不綁 CurrentCulture）。</summary>
    internal static string StripLocationSuffix(string label)
    {
        // Only the first matching suffix is removed. For example, "Gauge A · Position" becomes
        // "Gauge A".
        foreach (string suffix in new[] { " · 位置", " · Position" })
            if (label.EndsWith(suffix, StringComparison.Ordinal)) return label[..^suffix.Length];
        return label;
    }
    #endregion

    #region 編輯頂點

    public bool EditMode
    {
        get => _editMode;
        set
        {
            _editMode = value;
            // Clearing the hover and grab here keeps a mode switch from leaving a vertex
            // highlighted or half-dragged.
            _hot = _grab = null;
            Cursor = value ? Cursors.Arrow : Cursors.Hand;
            InvalidateVisual();
        }
    }

    public event Action<EditShape, int, Point>? VertexMoved;
    public event Action<EditShape, int, Point>? VertexInserted;
    public event Action<EditShape, int>? VertexDeleted;

    public void SetEditShapes(IEnumerable<EditShape> shapes, IEnumerable<(string, string)> links)
    {
        EditShapes.Clear();
        EditShapes.AddRange(shapes);
        EditLinks.Clear();
        EditLinks.AddRange(links);
        _hot = null;
        // An active grab survives the refresh only if its shape is still in the new list.
        if (_grab is { } g && !EditShapes.Contains(g.Item1)) _grab = null;
        InvalidateVisual();
    }

    public Point WorldToScreen(Point w) => ToScreen(w.X, w.Y);

    public Point ScreenToWorld(Point s) => ToWorld(s);

    private (EditShape Shape, int Index)? HitVertex(Point s, double tol = 8)
    {
        (EditShape Shape, int Index)? best = null;
        double bestDist = double.MaxValue;
        // Point shapes are checked before lines, and a later candidate must be more than 0.5 px
        // closer to replace the best one. Near-ties therefore go to point shapes and to earlier
        // vertices.
        foreach (var shape in EditShapes.OrderBy(x => x.IsPoint ? 0 : 1))
        {
            for (int i = 0; i < shape.Pts.Count; i++)
            {
                double dist = (ToScreen(shape.Pts[i].X, shape.Pts[i].Y) - s).Length;
                if (dist <= tol && dist < bestDist - 0.5)
                {
                    bestDist = dist;
                    best = (shape, i);
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Projects the cursor onto each segment, including the wrap-around segment of closed shapes,
    /// and keeps the closest foot within the tolerance. Projections near either end (t outside
    /// 0.02–0.98) are ignored so vertex hits win there. Example: segment (0,0)–(100,0) with cursor
    /// (30,5) gives t = 0.3, foot (30,0) and distance 5, a hit. The returned index i+1 is where the
    /// new vertex goes.
    /// </summary>
    private (EditShape Shape, int Index, Point World)? HitEdge(Point s, double tol = 7)
    {
        (EditShape Shape, int Index, Point World)? best = null;
        double bestDist = tol;
        foreach (var shape in EditShapes)
        {
            if (shape.IsPoint || shape.IsSet) continue;
            int n = shape.Pts.Count;
            int segs = shape.Closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                Point a = ToScreen(shape.Pts[i].X, shape.Pts[i].Y);
                Vector v = ToScreen(shape.Pts[(i + 1) % n].X, shape.Pts[(i + 1) % n].Y) - a;
                double t = v.LengthSquared > 0 ? Math.Clamp((s - a) * v / v.LengthSquared, 0.0, 1.0) : 0.0;
                Point foot = a + v * t;
                double dist = (s - foot).Length;
                if (dist <= bestDist && t > 0.02 && t < 0.98)
                {
                    bestDist = dist;
                    best = (shape, i + 1, ToWorld(foot));
                }
            }
        }
        return best;
    }

    public bool EditPress(Point s)
    {
        if (!_editMode || HitVertex(s) is not { } hit) return false;
        _grab = hit;
        // The start position is kept so that a release without real movement can restore it
        // exactly.
        _grabFrom = hit.Shape.Pts[hit.Index];
        return true;
    }

    public void EditDrag(Point s)
    {
        if (_grab is not { } g) return;
        Point w = ToWorld(s);
        // During the drag the point is moved in place on every mouse move, and no event is raised
        // until release.
        g.Item1.Pts[g.Item2] = w;
        Hover?.Invoke(MapViewText.EditMoving(g.Item1.Label, g.Item1.IsPoint, g.Item2 + 1, w.X, w.Y));
        RenderSketch();
    }

    public bool EditRelease(Point s)
    {
        if (_grab is not { } g) return false;
        _grab = null;
        // A release within 1 px of the start restores the original point and reports no move.
        if ((ToScreen(_grabFrom.X, _grabFrom.Y) - s).Length < 1)
        {
            g.Item1.Pts[g.Item2] = _grabFrom;
            InvalidateVisual();
            return false;
        }
        Point w = ToWorld(s);
        g.Item1.Pts[g.Item2] = w;
        VertexMoved?.Invoke(g.Item1, g.Item2, w);
        InvalidateVisual();
        return true;
    }

    public bool EditInsertAt(Point s)
    {
        // A vertex under the cursor blocks insertion, so a double-click on a vertex never adds a
        // duplicate next to it.
        if (!_editMode || HitVertex(s).HasValue || HitEdge(s) is not { } edge) return false;
        edge.Shape.Pts.Insert(edge.Index, edge.World);
        VertexInserted?.Invoke(edge.Shape, edge.Index, edge.World);
        InvalidateVisual();
        return true;
    }

    public bool EditDeleteAt(Point s)
    {
        if (!_editMode || HitVertex(s) is not { } hit) return false;
        // Deletion is refused at or below `MinCount`, and the reason is shown in the hover text
        // instead.
        if (hit.Shape.Pts.Count <= hit.Shape.MinCount)
        {
            Hover?.Invoke(hit.Shape.IsPoint
                ? MapViewText.EditCannotDeletePoint(hit.Shape.Label)
                : MapViewText.EditMinPoints(hit.Shape.Label, hit.Shape.MinCount));
            return false;
        }
        hit.Shape.Pts.RemoveAt(hit.Index);
        // The hovered index may now point at a different vertex, so it is cleared.
        _hot = null;
        VertexDeleted?.Invoke(hit.Shape, hit.Index);
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Draws link lines, then shape outlines, then vertex handles, then point labels, so labels end
    /// up on top of handles.
    /// </summary>
    private void DrawEdit(DrawingContext dc)
    {
        bool dark = IsDarkCanvas;
        Color col = dark ? Color.FromRgb(244, 143, 177) : EditColor;
        SolidColorBrush brush = CanvasThemePalette.Brush(col);
        var pen = new Pen(brush, 1.8);
        SolidColorBrush fill = CanvasThemePalette.Brush(36, col.R, col.G, col.B);
        var linkPen = new Pen(brush, 1.2) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };

        // 點位依 Key 建索引，畫連結虛線
        var points = EditShapes.Where(x => x.IsPoint)
            .GroupBy(x => x.Key)
            .ToDictionary(grp => grp.Key, grp => grp.First());
        foreach (var (fromKey, toKey) in EditLinks)
        {
            if (points.TryGetValue(fromKey, out var p) && points.TryGetValue(toKey, out var q))
                dc.DrawLine(linkPen, ToScreen(p.Pts[0].X, p.Pts[0].Y), ToScreen(q.Pts[0].X, q.Pts[0].Y));
        }

        foreach (var shape in EditShapes.Where(x => !x.IsPoint && !x.IsSet && x.Pts.Count >= 2))
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // Closed shapes are filled and closed. Open ones draw as an unfilled polyline.
                ctx.BeginFigure(ToScreen(shape.Pts[0].X, shape.Pts[0].Y), shape.Closed, shape.Closed);
                foreach (Point pt in shape.Pts.Skip(1))
                    ctx.LineTo(ToScreen(pt.X, pt.Y), true, false);
            }
            dc.DrawGeometry(shape.Closed ? fill : null, pen, geo);
        }

        var handlePen = new Pen(brush, 1.4);
        SolidColorBrush setBrush = dark ? CanvasThemePalette.Brush(206, 147, 216) : CanvasThemePalette.Brush(106, 27, 154);
        SolidColorBrush handleFill = MapHandleFillBrush;
        // The 10 px margin keeps handles that overlap the edge visible while skipping those fully
        // off screen.
        var bounds = new Rect(-10, -10, ActualWidth + 20, ActualHeight + 20);
        foreach (var shape in EditShapes)
        {
            for (int i = 0; i < shape.Pts.Count; i++)
            {
                Point sp = ToScreen(shape.Pts[i].X, shape.Pts[i].Y);
                if (!bounds.Contains(sp)) continue;
                bool hot = (_hot is { } hv && ReferenceEquals(hv.Item1, shape) && hv.Item2 == i)
                        || (_grab is { } gv && ReferenceEquals(gv.Item1, shape) && gv.Item2 == i);
                // A vertex is drawn enlarged while it is hovered or grabbed.
                double r = hot ? 6 : 4;
                if (shape.IsSet)
                    dc.DrawEllipse(hot ? brush : setBrush, null, sp, hot ? 5 : 2.2, hot ? 5 : 2.2);
                else if (shape.IsPoint)
                    dc.DrawEllipse(hot ? brush : handleFill, handlePen, sp, r + 1, r + 1);
                else
                    dc.DrawRectangle(hot ? brush : handleFill, handlePen, new Rect(sp.X - r, sp.Y - r, 2 * r, 2 * r));
            }
        }

        foreach (var shape in EditShapes.Where(x => x.IsPoint))
        {
            Point sp = ToScreen(shape.Pts[0].X, shape.Pts[0].Y);
            // Labels sit 7 px right of the point and just above it.
            FormattedText ft = Text(StripLocationSuffix(shape.Label), 10.5, brush, true);
            dc.DrawText(ft, new Point(sp.X + 7, sp.Y - ft.Height - 1));
        }
    }

    #endregion
}
