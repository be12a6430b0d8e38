/*
 * Provides edit-mode interaction for the section view. It builds handle lists for line vertices,
 * support endpoints, search-rectangle corners and wall dimensions, draws them, and hit-tests line
 * segments. A drag is tracked by one of four nullable fields (_dragV, _dragSearch, _dragSup,
 * _dragWall). The left-button release ends whichever drag is set, writes the rounded result into
 * the view's own arrays or rectangle, and raises the matching event. The *ForTest methods set the
 * same fields and call the same update and end methods, so tests follow the mouse path. A
 * right-click near a vertex only raises a deletion request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;
/// <summary>標準剖面圖（橫軸=水平距離 m、縱軸=高程 m，等比例）。多層地層 + 地下水位 + 土釘牆 + 滑動體。</summary>
public sealed partial class SectionView : FrameworkElement {
    /// <summary>
    /// A right-click records the world point only when the view is non-empty, because ToWorld needs
    /// a view. In edit mode it looks for a vertex handle within 8 screen pixels and requests
    /// deletion only if that line has more than 2 points, so at least two remain. The arrays
    /// themselves are not changed here; VertexDeleted carries the request.
    /// </summary>
    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) {
        var p = e.GetPosition(this);
        if (!_view.IsEmpty)
            LastRightClickWorld = ToWorld(p);
        LastRightClickScreen = p;
        if (_edit && !_view.IsEmpty) {
            var sp = p;
            // The first handle within range wins, not the nearest, in VertexHandles order: ground,
            // then layers, then water.
            foreach (var h in VertexHandles()) {
                var hs = ToScreen(h.world.X, h.world.Y);
                if ((hs - sp).Length <= 8) {
                    // Line returns null for a layer index past _layers.Count, which counts as not
                    // deletable.
                    var line = Line(h.kind, h.layer);
                    if (line is not null && line.Length > 2) {
                        VertexDeleted?.Invoke(h.kind, h.layer, h.index);
                        e.Handled = true;
                    }
                    // Returns once any handle is hit, even if deletion was refused, so base
                    // handling is skipped; e.Handled is set only when deletion was raised.
                    return;
                }
            }
        }
        base.OnMouseRightButtonDown(e);
    }

    public event Action? Clicked;

    /// <summary>編輯模式：可拖動地表、地層與地下水位線的頂點，以及搜尋範圍、土釘端點與擋土牆尺寸。</summary>
    public bool EditMode {
        get => _edit;
        set {
            // Setting the mode clears all four drag states, so toggling mid-drag drops that drag
            // without raising any event.
            _edit = value;
            _dragV = null;
            _dragWall = null;
            _dragSearch = null; _dragSup = null;
            InvalidateVisual();
        }
    }
    /// <summary>編輯模式下拖動某頂點後觸發，參數為放開時的世界座標。</summary>
    public event Action<string, int, int, Point>? VertexMoved;
    public event Action<string, int, int, Point>? VertexInserted;
    /// <summary>
    /// Parameters are the line kind, layer index and vertex index, matching the VertexHandles
    /// tuple.
    /// </summary>
    public event Action<string, int, int>? VertexDeleted;
    public event Action<Rect>? SearchRectChanged;
    public event Action<int, bool, Point>? SupportEndpointMoved;   // 土釘末端拖曳
    public event Action<string, double>? WallDimChanged;              // 土釘擋土牆編輯模式拖動後觸發, 新尺寸 (m)。

    // 各線段順序端點。

    private Point[]? Line(string kind, int layer) =>
        kind switch { "ground" => _ground, "layer" => layer < _layers.Count ? _layers[layer].Pts : null, _ => _water };

    internal List<(int Idx, Point Pt)> SearchHandles() {
        var list = new List<(int, Point)>();
        // Empty in any special mode, or when the rectangle is missing or has a non-positive width
        // or height. Corner indices 0–3 here match the cases in UpdateSearchDrag.
        if (_wallMode || _damMode || _gabionMode || _mseMode || _profileMode || AnyDraftSketchMode || _searchRect is not { Width: > 0, Height: > 0 } r) return list;
        list.Add((0, new Point(r.X, r.Y)));
        list.Add((1, new Point(r.Right, r.Y)));
        list.Add((2, new Point(r.Right, r.Bottom)));
        list.Add((3, new Point(r.X, r.Bottom)));
        return list;
    }

    /// <summary>
    /// Each support yields two handles, head first (isHead true), then end.
    /// </summary>
    internal List<(int si, bool isHead, Point world)> SupportHandles() {
        var list = new List<(int, bool, Point)>();
        if (_wallMode || _damMode || _gabionMode || _mseMode || _profileMode || AnyDraftSketchMode)
            return list;
        for (int k = 0; k < _supports.Count; k++) {
            list.Add((k, true, _supports[k].Head));
            list.Add((k, false, _supports[k].End));
        }
        return list;
    }

    /// <summary>
    /// Finds the nearest segment under the cursor across ground, layers and water. It returns the
    /// kind, the layer, the index i of the segment's second vertex (inserting at i lands between
    /// i-1 and i) and the projected point in world coordinates. Example: a=(0,0), b=(100,0), cursor
    /// (50,5) gives t=0.5, projection (50,0), distance 5 &lt; 7.5, a hit with insert index 1.
    /// </summary>
    private (string Kind, int Index, int Insert, Point MidW)? FindSegmentHit(Point sp) {
        if (_wallMode || _damMode || _gabionMode || _mseMode || _profileMode || AnyDraftSketchMode) return null;
        var segs = new List<(string kind, int layer, Point[] line)>();
        if (_ground.Length >= 2) segs.Add(("ground", 0, _ground));
        for (int li = 0; li < _layers.Count; li++)
            if (_layers[li].Pts.Length >= 2) segs.Add(("layer", li, _layers[li].Pts));
        if (_water is { Length: >= 2 }) segs.Add(("water", 0, _water));
        // best starts at the tolerance and only shrinks, so a later segment replaces a hit only
        // when it is strictly closer.
        const double tol = 7.5;
        double best = tol; (string, int, int, Point)? hit = null;
        foreach (var (kind, layer, line) in segs)
            for (int i = 1; i < line.Length; i++) {
                var a = ToScreen(line[i - 1].X, line[i - 1].Y);
                var b = ToScreen(line[i].X, line[i].Y);
                // 端點優先：拖曳編輯的頂點控制柄在端點重編，被段插入吃掉會造成「拖曳一直插入、不重編」的錯覚。
                if ((a - sp).Length <= 8 || (b - sp).Length <= 8) continue;
                var ab = b - a; double l2 = ab.LengthSquared;
                // Skips segments shorter than 4 screen pixels (squared length under 16).
                if (l2 < 16) continue;
                // Clamping t to 0.05–0.95 keeps the insertion point off the segment ends.
                double t = Math.Clamp(((sp - a) * ab) / l2, 0.05, 0.95);
                var proj = a + ab * t;
                var dist = (sp - proj).Length;
                if (dist < best) { best = dist; hit = (kind, layer, i, ToWorld(proj)); }
            }
        return hit;
    }

    internal List<(string kind, int layer, int index, Point world)> VertexHandles() {
        var list = new List<(string, int, int, Point)>();
        if (_wallMode || _damMode || _gabionMode || _mseMode || _profileMode || AnyDraftSketchMode)
            return list;
        for (int k = 0; k < _ground.Length; k++) list.Add(("ground", 0, k, _ground[k]));
        for (int li = 0; li < _layers.Count; li++)
            for (int k = 0; k < _layers[li].Pts.Length; k++)
                list.Add(("layer", li, k, _layers[li].Pts[k]));
        // Water vertices are listed only when a water line exists; ground and layers always
        // contribute whatever points they hold.
        if (_water is not null)
            for (int k = 0; k < _water.Length; k++) list.Add(("water", 0, k, _water[k]));
        return list;
    }

    /// <summary>
    /// Uses the first front (non-Back) bodies whose labels contain "牆身" and "底版". If either is
    /// absent, its Pts is null and no handles are returned. Toe is left footing X minus the body
    /// base's left X, and heel is right footing X minus the base's right X. Example: footing X 0–4,
    /// base X 1–1.5 gives toe 1 and heel 2.5. Height and base thickness take the raw top and footZB
    /// values.
    /// </summary>
    internal List<(string key, Point world, double value, bool horizontal)> WallHandles() {
        var handles = new List<(string key, Point world, double value, bool horizontal)>();
        var body = _wallBodies.FirstOrDefault(b => !b.Back && b.Label.Contains("牆身"));
        var foot = _wallBodies.FirstOrDefault(b => !b.Back && b.Label.Contains("底版"));
        if ((!_wallMode && !_wallDraftMode) || body.Pts is null || foot.Pts is null) return handles;
        double footXL = foot.Pts.Min(p => p.X), footXR = foot.Pts.Max(p => p.X), footZB = foot.Pts.Max(p => p.Y);
        double zs0 = body.Pts.Min(p => p.Y), top = body.Pts.Max(p => p.Y);
        var baseP = body.Pts.Where(p => Math.Abs(p.Y - zs0) < 1e-6).ToList();
        double bxL = baseP.Min(p => p.X), bxR = baseP.Max(p => p.X);
        double headInnerX = body.Pts.Where(p => Math.Abs(p.Y - top) < 1e-6).Min(p => p.X);
        handles.Add(("height_m", new Point(headInnerX, top), top, false));
        handles.Add(("toe_m", new Point(footXL, footZB / 2), bxL - footXL, true));
        handles.Add(("heel_m", new Point(footXR, footZB / 2), footXR - bxR, true));
        handles.Add(("base_thickness_m", new Point((footXL + bxL) / 2, footZB), footZB, false));
        return handles;
    }

    /// <summary>
    /// Sets the drag state and runs the same end step as a mouse release.
    /// </summary>
    internal bool DragVertexForTest(string kind, int layer, int index, Point w) {
        _dragV = (kind, layer, index);
        return EndVertexDrag(w);
    }

    internal void DragWallForTest(string key, double value) {
        _dragWall = (key, value);
        EndWallDrag();
    }

    internal void DragSearchCornerForTest(int corner, Point w) {
        _dragSearch = corner;
        UpdateSearchDrag(w);
        EndSearchDrag();
    }

    internal void DragSupportEndpointForTest(int index, bool isHead, Point w) {
        _dragSup = (index, isHead);
        UpdateSupportDrag(w);
        EndSupportDrag();
    }

    /// <summary>放開滑鼠時完成頂點拖曳（測試也走這裡，參見 DragVertexForTest）。</summary>
    private bool EndVertexDrag(Point w) {
        // Returns false when no vertex drag is active or the stored index no longer fits the line;
        // the stale drag is cleared in the latter case.
        if (_dragV is not { } dv) return false;
        var line = Line(dv.kind, dv.layer);
        if (line is null || dv.index >= line.Length) { _dragV = null; return false; }
        // X is clamped 0.01 m inside its neighbours so the line stays strictly increasing in X;
        // end vertices are unbounded on their open side. Example: neighbours at 10 and 12, dropped
        // at 13, gives 11.99. If the neighbours are closer than 0.02 m, no clamp is applied.
        double lo = dv.index > 0 ? line[dv.index - 1].X + 0.01 : double.MinValue;
        double hi = dv.index + 1 < line.Length ? line[dv.index + 1].X - 0.01 : double.MaxValue;
        var proposed = lo < hi ? Math.Clamp(w.X, lo, hi) : w.X;
        var np = new Point(Math.Round(proposed, 2), Math.Round(w.Y, 2));
        // Writes into the array that _ground, a layer's Pts or _water holds, so the redraw sees
        // the change before the event fires.
        line[dv.index] = np;
        _dragV = null;
        if (_isDraft) RebuildGeoWarnings();
        InvalidateVisual();
        VertexMoved?.Invoke(dv.kind, dv.layer, dv.index, np);
        return true;
    }

    /// <summary>
    /// Moves only the dragged corner and keeps the opposite edges at least 0.5 m apart. Example: X
    /// 0 and Right 10, with corner 0 dragged to X 12, gives X 9.5. Nothing is raised until
    /// EndSearchDrag.
    /// </summary>
    private void UpdateSearchDrag(Point w) {
        if (_dragSearch is not { } corner || _searchRect is not { } rect) return;
        double x = rect.X, xr = rect.Right, y = rect.Y, yb = rect.Bottom;
        switch (corner) {
            case 0: x = Math.Min(w.X, xr - 0.5); y = Math.Min(w.Y, yb - 0.5); break;
            case 1: xr = Math.Max(w.X, x + 0.5); y = Math.Min(w.Y, yb - 0.5); break;
            case 2: xr = Math.Max(w.X, x + 0.5); yb = Math.Max(w.Y, y + 0.5); break;
            case 3: x = Math.Min(w.X, xr - 0.5); yb = Math.Max(w.Y, y + 0.5); break;
        }
        _searchRect = new Rect(Math.Round(x, 2), Math.Round(y, 2), Math.Round(xr - x, 2), Math.Round(yb - y, 2));
    }

    private void EndSearchDrag() {
        // Raises only if a corner drag was active, so a stray call just redraws.
        if (_dragSearch is not null && _searchRect is { } rect)
            SearchRectChanged?.Invoke(rect);
        _dragSearch = null;
        InvalidateVisual();
    }

    private void UpdateSupportDrag(Point w) {
        if (_dragSup is not { } h) return;
        // An out-of-range index is ignored; the record is replaced through a with-expression, not
        // edited in place.
        if (h.index < 0 || h.index >= _supports.Count) return;
        var np = new Point(Math.Round(w.X, 2), Math.Round(w.Y, 2));
        var v = _supports[h.index];
        _supports[h.index] = h.isHead ? v with { Head = np } : v with { End = np };
    }

    private void EndSupportDrag() {
        if (_dragSup is { } h && h.index >= 0 && h.index < _supports.Count) {
            // Reports the endpoint already stored by UpdateSupportDrag, so the update must run
            // first to include the release point.
            var np = h.isHead ? _supports[h.index].Head : _supports[h.index].End;
            SupportEndpointMoved?.Invoke(h.index, h.isHead, np);
        }
        _dragSup = null;
        InvalidateVisual();
    }

    private void EndWallDrag() {
        // A non-positive value is dropped without an event, but the drag is still cleared.
        if (_dragWall is { } d && d.value > 0) WallDimChanged?.Invoke(d.key, Math.Round(d.value, 2));
        _dragWall = null;
        InvalidateVisual();
    }

    private void DrawEditHandles(DrawingContext dc) {
        // Vertex, support and search handle lists come back empty in wall, dam, gabion, MSE,
        // profile or draft-sketch modes. Wall handles appear only in wall or wall-draft mode, so
        // the mode decides which shapes are drawn.
        if (!_edit) return;
        var darkCanvas = IsDarkCanvas;
        var handleFill = HandleFillBrush;
        foreach (var (kind, _, _, world) in VertexHandles()) {
            var s = ToScreen(world.X, world.Y);
            var hue = kind switch {
                "ground" => darkCanvas ? Color.FromRgb(224, 195, 162) : Color.FromRgb(62, 44, 28),
                "layer" => darkCanvas ? Color.FromRgb(188, 161, 141) : Color.FromRgb(141, 110, 99),
                _ => darkCanvas ? Color.FromRgb(79, 195, 247) : Color.FromRgb(21, 101, 192),
            };
            // A 9×9-pixel square centred on the vertex, outlined in the colour for its line kind.
            dc.DrawRectangle(handleFill, new Pen(CanvasThemePalette.Brush(hue), 1.8), new Rect(s.X - 4.5, s.Y - 4.5, 9, 9));
        }

        var supportFill = CanvasThemePalette.Brush(darkCanvas ? Color.FromRgb(206, 147, 216) : Color.FromRgb(123, 31, 162));
        foreach (var (_, _, world) in SupportHandles()) {
            var s = ToScreen(world.X, world.Y);
            dc.DrawEllipse(supportFill, new Pen(handleFill, 1.5), s, 5.2, 5.2);
        }

        var searchStroke = CanvasThemePalette.Brush(darkCanvas ? Color.FromRgb(77, 208, 225) : Color.FromRgb(0, 131, 143));
        foreach (var (_, world) in SearchHandles()) {
            var s = ToScreen(world.X, world.Y);
            var diamond = new StreamGeometry();
            using (var ctx = diamond.Open()) {
                // A diamond reaching 6 pixels from the centre on each axis.
                ctx.BeginFigure(new Point(s.X, s.Y - 6), true, true);
                ctx.LineTo(new Point(s.X + 6, s.Y), true, false);
                ctx.LineTo(new Point(s.X, s.Y + 6), true, false);
                ctx.LineTo(new Point(s.X - 6, s.Y), true, false);
            }
            dc.DrawGeometry(searchStroke, new Pen(handleFill, 1.4), diamond);
        }

        foreach (var (_, world, _, _) in WallHandles()) {
            var s = ToScreen(world.X, world.Y);
            dc.DrawEllipse(CanvasThemePalette.Brush(255, 160, 0), new Pen(handleFill, 1.5), s, 6, 6);
        }

        if (_dragWall is { } d) {
            var ft = Text(SectionViewText.WallDragTip(d.key, d.value), 12, Brushes.White, true);
            // The dimension tip sits 14 pixels right of and 24 above the hover point.
            var at = _hoverAt + new Vector(14, -24);
            dc.DrawRoundedRectangle(CanvasThemePalette.Brush(230, 230, 81, 0), null,
                new Rect(at.X - 4, at.Y - 2, ft.Width + 8, ft.Height + 4), 4, 4);
            dc.DrawText(ft, at);
        }

        if (!_wallMode && !_damMode && !_gabionMode && !_mseMode && !_profileMode && !AnyDraftSketchMode) {
            var tipFg = darkCanvas ? CanvasThemePalette.Brush(128, 222, 234) : CanvasThemePalette.Brush(0, 96, 100);
            var tipBg = darkCanvas ? CanvasThemePalette.Brush(230, 15, 41, 54) : CanvasThemePalette.Brush(225, 224, 247, 250);
            var tipBd = darkCanvas ? CanvasThemePalette.Brush(38, 198, 218) : CanvasThemePalette.Brush(128, 222, 234);
            var tip = Text(SectionViewText.EditGeometryTip, 10.5, tipFg, true);
            // The geometry hint box is fixed 60 pixels from the left and near the bottom edge.
            dc.DrawRoundedRectangle(tipBg, new Pen(tipBd, 1), new Rect(60, ActualHeight - 40 + 4, tip.Width + 12, tip.Height + 4), 4, 4);
            dc.DrawText(tip, new Point(66, ActualHeight - 40 + 6));
        }
    }

    /// <summary>放開左鍵：先結束進行中的拖曳編輯或框選，否則視為點選。</summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        // Release order: vertex, search corner, support, wall, box selection, then click. Only the
        // first active one ends. Search and support apply the release position before ending, the
        // vertex passes it to EndVertexDrag, and the wall uses its stored value.
        if (_dragV is not null) {
            EndVertexDrag(ToWorld(e.GetPosition(this))); ReleaseMouseCapture();
            return;
        }
        if (_dragSearch is not null) {
            UpdateSearchDrag(ToWorld(e.GetPosition(this)));
            EndSearchDrag(); ReleaseMouseCapture();
            return;
        }
        if (_dragSup is not null) {
            UpdateSupportDrag(ToWorld(e.GetPosition(this)));
            EndSupportDrag(); ReleaseMouseCapture();
            return;
        }
        if (_dragWall is not null) {
            EndWallDrag();
            ReleaseMouseCapture();
            return;
        }
        if (IsSectionBoxSelecting) {
            var releasePos = e.GetPosition(this);
            ReleaseMouseCapture();
            // If the box selection does not complete, the release falls through to click handling.
            if (FinishSectionBoxSelect(releasePos))
                return;
        }
        var up = e.GetPosition(this);
        // It is a click when the pointer moved under 4 pixels from the _drag point; a Shift
        // release counts even without that.
        bool click = _drag is { } dd && (up - dd).Length < 4;
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        _drag = null; ReleaseMouseCapture();
        if ((click || shift) && !_view.IsEmpty) {
            // 編輯模式與牆體/壩體/加筋土/MSE/剖面/草稿模式下不切換選取，也不清除釘選。
            if (!_edit && !_wallMode && !_damMode && !_gabionMode && !_mseMode && !_profileMode && !AnyDraftSketchMode) {
                // 先切換土釘選取（Shift）
                if ((Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && TryToggleSelectSupportAt(up))) return;
                // 再切換滑動體的釘選
                if (TryTogglePinTrialAt(up)) return;
                // 最後切換切片的釘選
                if (_slices.Count > 0) {
                    var pt = ToWorld(up);
                    // A slice is hit when X is in [XL, XR) and Y lies within 0.5 m of its base and
                    // top. Clicking the pinned slice unpins it (-1), and clicking elsewhere clears
                    // any pin.
                    int idx = _slices.FindIndex(s => pt.X >= s.XL && pt.X < s.XR && pt.Y >= s.ZBase - .5 && pt.Y <= s.ZTop + .5);
                    if (idx >= 0) PinSlice(_pinned == idx ? -1 : idx);
                    else if (_pinned >= 0) PinSlice(-1);
                }
            }
            // Raised for every click or Shift release over a non-empty view, including edit and
            // special modes, unless a support or trial toggle returned first.
            Clicked?.Invoke();
        }
    }

    /// <summary>
    /// Clears hover on leave and redraws only if a slice or trial hover changed. The info text then
    /// shows the pinned slice when its index is valid, or else the pinned trial summary.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e) {
        // 移出剖面圖即清除懸停的滑動體。
        var hoverTrialChanged = ClearHoverTrial();
        if (_hover >= 0 || hoverTrialChanged)
        { _hover = -1; RenderOverlay();
          Info?.Invoke(_pinned >= 0 && _pinned < _slices.Count ? SectionViewText.PinnedPrefix + SliceText(_pinned) : ActivePinnedTrialSummary()); }
    }
}
