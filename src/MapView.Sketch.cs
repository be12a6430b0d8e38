/*
 * Manages the map's transient overlay: the in-progress sketch for the active tool, its live
 * measurement, the highlight set, the flood-probe marker and the box-selection rectangle, all
 * painted into the second visual child. The sketch state is `_sketch` (world vertices),
 * `_sketchSnap` (a parallel list holding the snap target or null for each vertex) and
 * `_sketchDone`. `SketchClick`, `SketchUndo`, `SketchCancel`, `SketchFinish` and the hover handler
 * change that state, recompute `MeasureText` through `Measure`, and then call `RenderSketch` to
 * repaint the whole layer. `OnKeyDown` maps keys to tool shortcuts, the delete event, and undo,
 * finish or cancel of the sketch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

public sealed partial class MapView
{
    /// <summary>
    /// Draws each `_hl` entry in screen space. A single-point entry becomes a translucent disc of
    /// radius 11. Longer entries are stroked twice: a wide, semi-transparent halo first, then a
    /// thin theme-dependent core on top. The optional label is anchored to the first point of the
    /// first entry only.
    /// </summary>
    private void DrawHighlight(System.Windows.Media.DrawingContext dc)
    {
        var bins = _hl;
        if (bins is null || bins.Count <= 0)
            return;

        var darkCanvas = IsDarkCanvas;
        var sel = System.Windows.Media.Color.FromRgb(255, 196, 0);
        var halo = new System.Windows.Media.Pen(
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(150, sel.R, sel.G, sel.B)),
            9)
        {
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round,
            LineJoin = System.Windows.Media.PenLineJoin.Round,
        };
        var core = new System.Windows.Media.Pen(
            darkCanvas ? CanvasThemePalette.Brush(255, 179, 0) : CanvasThemePalette.Brush(230, 81, 0),
            1.6);

        System.Windows.Point? anchor = null;
        foreach (var (pts, closed) in bins)
        {
            var s = pts.Select(q => ToScreen(q.X, q.Y)).ToList();
            // `??=` keeps the first entry's first point, so later entries never move the label.
            anchor ??= s[0];
            if (s.Count == 1)
            {
                dc.DrawEllipse(
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(110, sel.R, sel.G, sel.B)),
                    core, s[0], 11, 11);
                continue;
            }

            var g = new System.Windows.Media.StreamGeometry();
            using (var c = g.Open())
            {
                // `closed` sets both isFilled and isClosed, so open entries stay unfilled
                // polylines with no closing edge.
                c.BeginFigure(s[0], closed, closed);
                foreach (var q in s.Skip(1))
                    c.LineTo(q, true, true);
            }

            // Only closed entries get the faint alpha-40 fill. Drawing the halo before the core
            // keeps the core line visible on top of it.
            dc.DrawGeometry(
                closed ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, sel.R, sel.G, sel.B)) : null,
                halo, g);
            dc.DrawGeometry(null, core, g);
        }

        if (!string.IsNullOrEmpty(_hlLabel) && anchor is { } a)
        {
            var brush = darkCanvas ? CanvasThemePalette.Brush(255, 224, 130) : CanvasThemePalette.Brush(93, 64, 55);
            var page = darkCanvas ? CanvasThemePalette.Brush(238, 41, 31, 18) : CanvasThemePalette.Brush(235, 255, 248, 225);
            var ftHl = Text(_hlLabel!, 11.5, brush, true);
            // The label box sits 12 px right of and 12 px above the anchor. It is 12 px wider and
            // 6 px taller than the text, and the text is drawn at a 6/3 px inset, so the padding
            // is even on all sides.
            var box = new System.Windows.Rect(a.X + 12, a.Y - ftHl.Height - 12, ftHl.Width + 12, ftHl.Height + 6);
            dc.DrawRoundedRectangle(page, core, box, 4, 4);
            dc.DrawText(ftHl, new System.Windows.Point(box.X + 6, box.Y + 3));
        }
    }

    /// <summary>
    /// Raised from `OnKeyDown` only while a handler is attached, and the Delete key is then marked
    /// handled.
    /// </summary>
    public event Action? DeleteKeyPressed;

    /// <summary>顯示／清除「水淹查詢」地圖標記（螢幕像素固定大小）。</summary>
    public void SetFloodProbeMarker(System.Windows.Point? world, string? label = null)
    {
        // Passing null for `world` removes the marker at the next repaint. The marker is drawn in
        // screen pixels, so its size does not follow zoom.
        _floodProbeMarker = world;
        _floodProbeLabel = label;
        RenderSketch();
    }

    /// <summary>
    /// Handlers receive the tool plus fresh copies of the vertex and snap lists, taken at the
    /// moment of finishing.
    /// </summary>
    public event Action<Tool, IReadOnlyList<System.Windows.Point>, IReadOnlyList<SnapTarget>>? SketchFinished;
    public IReadOnlyList<System.Windows.Point> Sketch => _sketch;
    public bool SketchDone => _sketchDone;
    public Tool ActiveTool
    {
        get => _tool;
        set
        {
            // The sketch is cancelled on every assignment, even when the same tool is set again.
            _tool = value;
            SketchCancel();
            Cursor = value == Tool.None ? (_editMode ? Cursors.Arrow : Cursors.Hand) : Cursors.Cross;
        }
    }

    private static bool IsAreaTool(Tool t) => t is Tool.DrawPolygon or Tool.Area;
    private static bool IsPointTool(Tool t) => t is Tool.DrawPoint or Tool.RefQuery or Tool.FloodProbe;
    /// <summary>
    /// Point tools finish with 1 vertex, area tools need 3, and every other tool needs 2.
    /// </summary>
    private int MinVertices => IsPointTool(_tool) ? 1 : IsAreaTool(_tool) ? 3 : 2;

    // ===== 暫態標記（VisualLayer 1）：重畫只動這層 ======================

    protected override int VisualChildrenCount => 2;

    /// <summary>
    /// Index 0 (`_fxVisual`) is rendered beneath index 1 (`_sketchVisual`), so the sketch layer can
    /// be redrawn without touching the effects layer.
    /// </summary>
    protected override System.Windows.Media.Visual GetVisualChild(int index) => index switch
    {
        0 => _fxVisual,
        1 => _sketchVisual,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    /// <summary>
    /// `RenderOpen` replaces the visual's whole content, so every overlay must be redrawn on each
    /// call. The call order is the stacking order: edit handles lowest, hover card highest.
    /// </summary>
    private void RenderSketch()
    {
        OverlayCount++;
        using var dc = _sketchVisual.RenderOpen();
        if (_editMode)
            DrawEdit(dc);
        DrawDiagnostics(dc);
        DrawHighlight(dc);
        DrawFloodProbeMarker(dc);
        DrawSelectionBox(dc);
        DrawSketch(dc);
        DrawRedPulseOverlay(dc);
        DrawHoverCard(dc, ActualWidth, ActualHeight);
    }

    /// <summary>
    /// Counts `RenderSketch` calls; it is incremented once per repaint.
    /// </summary>
    internal int OverlayCount { get; private set; }

    private void DrawSelectionBox(System.Windows.Media.DrawingContext dc)
    {
        if (!_boxSelecting)
            return;
        // Building the rect from its two corners normalizes drags made in any direction.
        var rect = new System.Windows.Rect(_boxStartScreen, _boxCurrentScreen);
        // A press without movement (both sides under 1 px) draws nothing; a thin but long drag
        // still draws.
        if (rect.Width < 1 && rect.Height < 1)
            return;
        var dark = IsDarkCanvas;
        var fill = dark ? CanvasThemePalette.Brush(48, 41, 182, 246) : CanvasThemePalette.Brush(42, 2, 136, 209);
        var pen = new System.Windows.Media.Pen(dark ? CanvasThemePalette.Brush(79, 195, 247) : CanvasThemePalette.Brush(2, 119, 189), 1.6)
        {
            DashStyle = new System.Windows.Media.DashStyle(new[] { 4.0, 2.5 }, 0),
        };
        dc.DrawRectangle(fill, pen, rect);
    }

    /// <summary>
    /// Draws a fixed-pixel crosshair: a translucent disc of radius 11, then a 30 px contrast cross
    /// under a 28 px thin cyan cross so the cross stays readable on any background, and finally a
    /// small centre dot.
    /// </summary>
    private void DrawFloodProbeMarker(System.Windows.Media.DrawingContext dc)
    {
        if (_floodProbeMarker is not { } w)
            return;
        var darkCanvas = IsDarkCanvas;
        var p = ToScreen(w.X, w.Y);
        var cyan = darkCanvas
            ? System.Windows.Media.Color.FromRgb(77, 208, 225)
            : System.Windows.Media.Color.FromRgb(0, 131, 143);
        var ipcPurple = CanvasThemePalette.Brush(55, 0, 172, 193);
        var cyanPen = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(cyan), 2);
        var crossPen = new System.Windows.Media.Pen(
            darkCanvas ? CanvasThemePalette.Brush(15, 23, 34) : System.Windows.Media.Brushes.White,
            3);
        var cyanThin = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(cyan), 1.5);
        const double ring = 11;
        dc.DrawEllipse(ipcPurple, cyanPen, p, ring, ring);
        dc.DrawLine(crossPen, new System.Windows.Point(p.X - 15, p.Y), new System.Windows.Point(p.X + 15, p.Y));
        dc.DrawLine(crossPen, new System.Windows.Point(p.X, p.Y - 15), new System.Windows.Point(p.X, p.Y + 15));
        dc.DrawLine(cyanThin, new System.Windows.Point(p.X - 14, p.Y), new System.Windows.Point(p.X + 14, p.Y));
        dc.DrawLine(cyanThin, new System.Windows.Point(p.X, p.Y - 14), new System.Windows.Point(p.X, p.Y + 14));
        dc.DrawEllipse(darkCanvas ? CanvasThemePalette.Brush(22, 34, 49) : System.Windows.Media.Brushes.White, cyanPen, p, 3.5, 3.5);

        if (!string.IsNullOrEmpty(_floodProbeLabel))
        {
            var lab = darkCanvas ? CanvasThemePalette.Brush(128, 222, 234) : CanvasThemePalette.Brush(0, 77, 64);
            var page = darkCanvas ? CanvasThemePalette.Brush(238, 18, 38, 52) : CanvasThemePalette.Brush(238, 224, 247, 250);
            var ft = Text(_floodProbeLabel!, 11, lab, true);
            // The label box starts 14 px right of the marker and ends 8 px above its centre, with
            // the same 6/3 px text inset as the highlight label.
            var box = new System.Windows.Rect(p.X + 14, p.Y - ft.Height - 8, ft.Width + 12, ft.Height + 6);
            dc.DrawRoundedRectangle(page, cyanPen, box, 4, 4);
            dc.DrawText(ft, new System.Windows.Point(box.X + 6, box.Y + 3));
        }
    }

    /// <summary>找最近吸附點（10 像素內），否則用游標世界座標。</summary>
    private (System.Windows.Point world, SnapTarget? snap) Snap(System.Windows.Point s)
    {
        // Only targets strictly closer than 10 screen pixels qualify, and a later target must be
        // strictly closer to replace an earlier one. Example: targets at 6 px and 8 px pick the 6
        // px one; a target at exactly 10 px is ignored.
        SnapTarget? best = null; double bestD = 10;
        foreach (var t in SnapTargets)
        {
            var d = (ToScreen(t.P.X, t.P.Y) - s).Length;
            if (d < bestD) { bestD = d; best = t; }
        }
        // A snapped click returns the target's exact world point, not the cursor position.
        return best is not null ? (best.P, best) : (ToWorld(s), null);
    }

    /// <summary>按一下就把下一個點接到當前繪圖；點工具單按即完成。</summary>
    public void SketchClick(System.Windows.Point s)
    {
        // Clicking after a finished sketch first clears it, so the finished shape stays on screen
        // until the next click.
        if (_tool is Tool.None or Tool.BoxSelect)
            return;
        // 已完成的 ⇒ 這一按當新起一筆
        if (_sketchDone)
        {
            _sketch.Clear();
            _sketchSnap.Clear();
            _sketchDone = false;
        }
        System.Windows.Point w;
        SnapTarget? snap;
        if (_tool is Tool.RefQuery or Tool.FloodProbe)   // 查詢工具不吸附，直接取游標座標
        {
            w = ToWorld(s); snap = null;
        }
        else
        {
            (w, snap) = Snap(s);
        }
        // 重複防護：近距離連按不會塞進一個重複的端點。
        if (_sketch.Count > 0)
        {
            // The guard uses screen distance, so the same two world points count as duplicates
            // when zoomed out and not when zoomed in.
            var d = (ToScreen(_sketch[^1].X, _sketch[^1].Y) - ToScreen(w.X, w.Y)).Length;
            if (d < 2) return;
        }
        // Vertex and snap entries are always added and removed together, which keeps the indices
        // used by `DrawSketch` aligned.
        _sketch.Add(w);
        _sketchSnap.Add(snap);

        // 點工具：單鍵即標記，不等雙鍵。
        if (IsPointTool(_tool))
        {
            // `MinVertices` is 1 for point tools, so this finish always succeeds and raises
            // `SketchFinished` after a single click.
            SketchFinish();
            return;
        }
        MeasureText = Measure(_sketch);
        RenderSketch();
    }

    /// <summary>結束當前繪圖（頂點數足夠時）。</summary>
    public bool SketchFinish()
    {
        // Returns false, changing nothing, when there is no tool, the sketch is already finished,
        // or it has too few vertices. For example, Enter after two clicks with the Area tool is
        // ignored.
        if (_tool == Tool.None || _sketchDone || _sketch.Count < MinVertices)
            return false;
        _sketchDone = true;
        MeasureText = Measure(_sketch);
        RenderSketch();
        // Copies are passed because the live lists are cleared by the next click or by cancel.
        SketchFinished?.Invoke(_tool, _sketch.ToList(), _sketchSnap.ToList());
        return true;
    }

    /// <summary>移除最後一個頂點（完成後不動）。</summary>
    public void SketchUndo()
    {
        // A finished sketch is immutable here; only a new click or cancel resets it.
        if (_sketch.Count == 0 || _sketchDone) return;
        _sketch.RemoveAt(_sketch.Count - 1); _sketchSnap.RemoveAt(_sketchSnap.Count - 1);
        MeasureText = Measure(_sketch);
        RenderSketch();
    }

    /// <summary>清除目前繪圖、量測字串與游標吸附狀態。</summary>
    public void SketchCancel()
    {
        // Hover state is cleared too, so a stale snap ring or rubber band does not survive the
        // cancel.
        _sketch.Clear();
        _sketchSnap.Clear();
        _sketchDone = false;
        _hoverW = null;
        _hoverSnap = null;
        MeasureText = ""; RenderSketch();
    }

    /// <summary>
    /// Besides returning the text, this sets `LastPlanRulerResult` as a side effect. It is
    /// recomputed for non-point tools with 2 or more points and cleared below 2 points. Point tools
    /// with 2 or more points leave it unchanged.
    /// </summary>
    private string Measure(System.Collections.Generic.IReadOnlyList<System.Windows.Point> pts)
    {
        bool area = IsAreaTool(_tool);
        if (!IsPointTool(_tool) && pts.Count >= 2)
        {
            LastPlanRulerResult = CanvasRulerMath.MeasurePlan(pts, area, SampleElevationWithFallback, 48);
        }
        else if (pts.Count < 2)
        {
            LastPlanRulerResult = null;
        }

        if (area)
        {
            // An area reading needs a polygon, so fewer than 3 points give an empty string.
            if (pts.Count < 3) return "";
            double a = PolygonArea(pts), p = Perimeter(pts);
            // The azimuth comes from the ruler result when present; otherwise it is computed from
            // the last segment.
            double area0 = LastPlanRulerResult?.AzimuthDeg ?? CanvasRulerMath.ComputeAzimuthDeg(pts[^2], pts[^1]);
            return MapViewText.MeasureArea(a, p, area0, SelfIntersects(pts));
        }
        if (IsPointTool(_tool) || pts.Count < 2) return "";
        double len = PathLength(pts);
        // The last segment is measured in world units, unlike the screen-space checks used for
        // snapping.
        var last = pts[^1] - pts[^2];
        double seg = last.Length;
        double az = LastPlanRulerResult?.AzimuthDeg
            ?? CanvasRulerMath.ComputeAzimuthDeg(pts[^2], pts[^1]);
        // Two points give a plain distance. More points give a polyline reading with n−1 segments;
        // for example, 4 points report 3 segments.
        string text = pts.Count == 2 ? MapViewText.MeasureDistance(len, az) : MapViewText.MeasurePolyline(len, pts.Count - 1, seg, az);
        if (SampleElevationWithFallback(pts[0]) is double z0
            && SampleElevationWithFallback(pts[^1]) is double z1
            && len > 0)
        {
            // The slope percent is the end-to-end height difference over the path length. Example:
            // z0 = 12, z1 = 7, len = 250 gives 5 / 250 × 100 = 2%. The suffix is skipped when
            // either end has no elevation or the length is zero.
            text += MapViewText.MeasureElevSuffix(z0, z1, Math.Abs(z0 - z1) / len * 100);
        }

        return text;
    }

    /// <summary>游標移動時更新吸附預覽，回傳提示字串。</summary>
    private string SketchHover(Point p)
    {
        // Box select and flood probe return their hint at once, without updating hover or snap
        // state.
        if (_tool == Tool.BoxSelect)
            return MapViewText.HoverBoxSelect;
        if (_tool == Tool.FloodProbe)
        {
            return HasFlood ? MapViewText.HoverFloodProbeReady : MapViewText.HoverFloodProbeNoData;
        }

        Point w;
        SnapTarget? snap;
        if (_tool == Tool.RefQuery)
        {
            w = ToWorld(p);
            snap = null;
        }
        else
        {
            (w, snap) = Snap(p);
        }

        // The snap target is compared by reference. Repainting only on change avoids a full redraw
        // on every mouse move.
        bool changed = _hoverW != w || !ReferenceEquals(_hoverSnap, snap);
        _hoverW = w;
        _hoverSnap = snap;
        // After finishing, the layer repaints only when the cursor lands on a snap target, so the
        // snap ring still shows.
        if (changed && (!_sketchDone || snap is not null))
            RenderSketch();
        string head = snap is not null ? MapViewText.HoverSnap(snap.Label) : "";
        // With no vertices yet, or a finished sketch, only the snap label and a tool hint or
        // start-new hint are returned.
        if (_sketchDone || _sketch.Count == 0)
            return head + (_sketchDone
                ? MapViewText.HoverStartNew(ToolName(_tool))
                : "　｜" + ToolHint(_tool));
        // 游標處先相當於先放一個點，於是每段線段長度和累計長度從第一按自然長出來。
        string m = Measure(_sketch.Append(w).ToList());
        // The preview `Measure` call just above also overwrites `LastPlanRulerResult` with the
        // path including the cursor point, until the next real `Measure`.
        return head + (m.Length > 0 ? "　｜" + m : "") + MapViewText.HoverSketchKeys;
    }

    /// <summary>工具中文名。</summary>
    public static string ToolName(Tool t) => MapViewText.ToolName(t);
    public static string ToolHint(Tool t) => MapViewText.ToolHint(t);

    private void DrawSketch(System.Windows.Media.DrawingContext dc)
    {
        // Returns early when there are no vertices, no snap hover under an active tool, and no
        // measurement card to show.
        if (_sketch.Count == 0 && (_tool == Tool.None || _hoverSnap is null) && MeasureText.Length == 0)
            return;
        var darkCanvas = IsDarkCanvas;
        var col = darkCanvas
            ? System.Windows.Media.Color.FromRgb(206, 147, 216)
            : SketchColor;
        var brush = new System.Windows.Media.SolidColorBrush(col);
        var vertexHaloFill = darkCanvas
            ? CanvasThemePalette.Brush(230, 20, 31, 46)
            : CanvasThemePalette.Brush(225, 255, 255, 255);
        var vertexHaloStroke = darkCanvas
            ? CanvasThemePalette.Brush(24, 34, 48)
            : System.Windows.Media.Brushes.White;
        var panelPen = new System.Windows.Media.Pen(brush, 2.2)
        {
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round,
            LineJoin = System.Windows.Media.PenLineJoin.Round,
        };
        var dashedPen = new System.Windows.Media.Pen(brush, 1.4)
        {
            DashStyle = new System.Windows.Media.DashStyle(new double[] { 4, 3 }, 0),
        };

        var pts = _sketch.Select(q => ToScreen(q.X, q.Y)).ToList();
        // The rubber band to the cursor exists only while the sketch is unfinished.
        System.Windows.Point? cur = !_sketchDone && _hoverW is { } hv ? ToScreen(hv.X, hv.Y) : null;
        bool area = IsAreaTool(_tool);

        // 面 ⇒ 淡填色
        if (area && pts.Count >= 2)
        {
            var poly = new List<System.Windows.Point>(pts);
            if (cur is { } c) poly.Add(c);
            if (poly.Count >= 3)
            {
                var g = new System.Windows.Media.StreamGeometry();
                using (var cx = g.Open())
                {
                    cx.BeginFigure(poly[0], true, true);
                    // Edges added with isStroked false only shape the fill; the outline is drawn
                    // separately below.
                    foreach (var q in poly.Skip(1)) cx.LineTo(q, false, false);
                }
                dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(44, col.R, col.G, col.B)), null, g);
            }
        }
        // 已放下的線
        if (pts.Count >= 2)
        {
            var g = new System.Windows.Media.StreamGeometry();
            using (var cx = g.Open())
            {
                // The outline closes only for finished area sketches. While drawing, the closing
                // edge is the dashed line from the cursor back to the first vertex.
                cx.BeginFigure(pts[0], false, area && _sketchDone);
                foreach (var q in pts.Skip(1)) cx.LineTo(q, true, true);
            }
            dc.DrawGeometry(null, panelPen, g);
        }
        // 最後一段 → 游標
        if (cur is { } end)
        {
            if (pts.Count > 0) dc.DrawLine(dashedPen, pts[^1], end);
            if (area && pts.Count >= 2) dc.DrawLine(dashedPen, end, pts[0]);
        }

        // 距離／折線每段 長度 + 方位角
        if (!(area || IsPointTool(_tool)))
            for (int i = 1; i < pts.Count; i++)
            {
                // 螢幕上太短的段不標示
                var seg = pts[i] - pts[i - 1];
                // The 48 px threshold is in screen space. The shown length and azimuth are then
                // recomputed from the world vertices.
                if (seg.Length < 48) continue;
                seg = _sketch[i] - _sketch[i - 1];
                var segLen = seg.Length;
                var segAz = CanvasRulerMath.ComputeAzimuthDeg(_sketch[i - 1], _sketch[i]);
                var segText = Text($"{segLen:0.0} m (∠{segAz:0.0}°)", 10.5, brush, true);
                var mid = new System.Windows.Point((pts[i].X + pts[i - 1].X) / 2, (pts[i].Y + pts[i - 1].Y) / 2);
                dc.DrawRoundedRectangle(vertexHaloFill, null,
                    new System.Windows.Rect(mid.X - segText.Width / 2 - 3, mid.Y - segText.Height / 2 - 1, segText.Width + 6, segText.Height + 2), 3, 3);
                dc.DrawText(segText, new System.Windows.Point(mid.X - segText.Width / 2, mid.Y - segText.Height / 2));
            }

        // 頂點
        var vertexHaloPen = new System.Windows.Media.Pen(brush, 1.4);
        for (int i = 0; i < pts.Count; i++)
        {
            var pt = pts[i];
            // Indexing `_sketchSnap` by the vertex index relies on both lists having the same
            // length.
            if (_sketchSnap[i] is not null)   // 吸附到既有元件的頂點 ⇒ 綠點
            {
                dc.DrawEllipse(CanvasThemePalette.Brush(0, 160, 90), new System.Windows.Media.Pen(vertexHaloStroke, 1.2), pt, 5, 5);
                continue;
            }
            if (IsPointTool(_tool))
                dc.DrawEllipse(brush, new System.Windows.Media.Pen(vertexHaloStroke, 1.4), pt, 6, 6);
            else dc.DrawRectangle(vertexHaloStroke, vertexHaloPen,
                new System.Windows.Rect(pt.X - 3.5, pt.Y - 3.5, 7, 7));
        }

        // Marks the target the next click would snap to with a ring of radius 9 and its label.
        if (!_sketchDone && _tool != Tool.None && _hoverSnap is { } hs)   // 游標正吸附
        {
            var hp = ToScreen(hs.P.X, hs.P.Y);
            var cyan = darkCanvas ? CanvasThemePalette.Brush(105, 240, 174) : CanvasThemePalette.Brush(0, 138, 78);
            dc.DrawEllipse(null, new System.Windows.Media.Pen(cyan, 2), hp, 9, 9);
            var tg = Text(hs.Label, 10.5, cyan, true);
            dc.DrawRoundedRectangle(vertexHaloFill, null, new System.Windows.Rect(hp.X + 10, hp.Y + 4, tg.Width + 6, tg.Height + 2), 3, 3);
            dc.DrawText(tg, new System.Windows.Point(hp.X + 13, hp.Y + 5));
        }

        // 量測結果卡片
        if (MeasureText.Length > 0)
        {
            var ink = darkCanvas ? CanvasThemePalette.Brush(225, 190, 231) : CanvasThemePalette.Brush(74, 20, 140);
            var ft = NewText(ToolName(_tool) + "：" + MeasureText, 12.0, ink, true);
            // The card starts 10 px right of `TitleRight` and wraps at max(160, width − left −
            // 160). Example: width 900 and left 210 give 530.
            double left = TitleRight + 10;
            ft.MaxTextWidth = Math.Max(160, ActualWidth - left - 160);
            var box = new System.Windows.Rect(left, 12, ft.Width + 20, ft.Height + 10);
            Box(dc, box);
            dc.DrawText(ft, new System.Windows.Point(left + 10, 17));
        }

        // 平面量測：顯示迷你地形剖面
        if (_tool is Tool.Distance or Tool.Area or Tool.DrawLine
            && LastPlanRulerResult?.MiniProfileSamples is { Count: >= 2 })
        {
            // The profile width is 34% of the view, clamped to 180–295. Example: width 600 gives
            // 204; width 1000 gives 295. It sits 14 px from the bottom-right corner, but never
            // above y = 46 or left of x = 12.
            var maxW = 295.0;
            var profW = Math.Min(maxW, Math.Max(180, ActualWidth * 0.34));
            var profH = 116.0;
            var profRect = new System.Windows.Rect(Math.Max(12, ActualWidth - profW - 14), Math.Max(46, ActualHeight - profH - 14), profW, profH);
            CanvasRulerMath.DrawMiniTerrainProfileInset(dc, profRect, LastPlanRulerResult!, darkCanvas, (s, sz, br, bld) => Text(s, sz, br, bld));
        }
    }

    public event Action<Tool>? ToolShortcut;

    /// <summary>
    /// M or R toggles Distance, Shift with either toggles Area, and pressing again with that tool
    /// active returns `Tool.None`. Any other modifier combination gives null.
    /// </summary>
    internal static Tool? ShortcutTool(System.Windows.Input.Key key, ModifierKeys mods, Tool current) => key switch
    {
        Key.M or Key.R => mods switch
        {
            ModifierKeys.None => current == Tool.Distance ? Tool.None : Tool.Distance,
            ModifierKeys.Shift => current == Tool.Area ? Tool.None : Tool.Area,
            _ => (Tool?)null,
        },
        _ => null,
    };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // A shortcut is consumed only while `ToolShortcut` has a subscriber; otherwise the key
        // falls through to the checks below.
        if (ShortcutTool(e.Key, Keyboard.Modifiers, _tool) is { } tool && ToolShortcut is not null)
        {
            ToolShortcut(tool);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Delete && DeleteKeyPressed is not null)
        {
            DeleteKeyPressed();
            e.Handled = true;
            return;
        }

        // 繪圖三鍵：繪圖中才認；沒有工具時這些鍵照常往下給父類。
        if (_tool != Tool.None)
        {
            switch (e.Key)
            {
                case Key.Back:
                    SketchUndo(); e.Handled = true; return;
                case Key.Enter:
                    SketchFinish(); e.Handled = true; return;
                case Key.Escape:
                    // When there is nothing to cancel, Escape goes to the base class so outer
                    // handling still receives it.
                    if (_sketch.Count == 0 && MeasureText.Length == 0) { base.OnKeyDown(e); return; }
                    SketchCancel(); e.Handled = true; return;
            }
        }
        base.OnKeyDown(e);
    }

    /// <summary>游標讀數字串變更時通知。</summary>
    public event Action<string>? CursorReadoutChanged;

    /// <summary>平面量測最近一次結果。</summary>
    public PlanRulerResult? LastPlanRulerResult { get; private set; }

    public int RedPulseTriggerCount { get; private set; }
}
