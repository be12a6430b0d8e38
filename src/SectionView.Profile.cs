/*
 * Renders a soil profile section and manages the trial-slip and support-selection overlays on the
 * same canvas. RenderProfile reads the JSON in _prof (ground, layer bottoms, water table, bores
 * with test records) and draws a clipped plot of grid, soil bands, bore columns and axis labels,
 * then titles and a legend outside the clip. BuildTrialEnvelopeCache fills _envelopeArcs with arcs
 * for a sample of grid centres that have a finite Fs. Selection works by click, which toggles the
 * nearest support, or by box drag through Begin, Update and Finish, which share _secBoxStart and
 * _secBoxNow. A finished box selects supports crossing it, or else pins the lowest-Fs trial centre
 * inside it; selection changes call RenderOverlay, and setters and the filter band call
 * InvalidateVisual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
    /// <summary>
    /// Rebuilds the cache from scratch. It keeps the SecTicksPerPulse lowest-Fs centres plus an
    /// evenly strided sample of all finite ones. The strided pass stops adding once the set holds
    /// 52, and arcs are appended in descending Fs order, so the lowest Fs values end up last in the
    /// list.
    /// </summary>
    private void BuildTrialEnvelopeCache()
    {
        _envelopeArcs.Clear();
        // With fewer than two ground points or an empty grid, the cache stays empty.
        if (_ground.Length < 2 || _grid.Count == 0) return;
        var idxFs = new List<int>();
        for (int i = 0; i < _grid.Count; i++)
        {
            // Centres with a null, NaN or infinite Fs never enter the candidate list.
            if (_grid[i].Fs is not { } fs || !double.IsFinite(fs)) continue;
            idxFs.Add(i);
        }
        if (idxFs.Count == 0) return;
        var keep = new HashSet<int>();
        // A HashSet is used so an index picked by both the lowest-Fs pass and the strided pass is
        // kept once.
        foreach (var gi in idxFs.OrderBy(i => _grid[i].Fs!.Value).Take(SecTicksPerPulse)) keep.Add(gi);
        // Example: 400 finite centres give a stride of 10, so indices 0, 10, 20 and so on are
        // added until the set reaches 52. Fewer than 40 centres give a stride of 1.
        int stride = Math.Max(1, idxFs.Count / 40);
        for (int k = 0; k < idxFs.Count && keep.Count < 52; k += stride) keep.Add(idxFs[k]);
        foreach (var gi in keep.OrderByDescending(i => _grid[i].Fs!.Value))
        {
            var g = _grid[gi];
            if (g.Fs is not { } fs || !double.IsFinite(fs)) continue;
            // Centres whose arc cannot be built are dropped silently.
            if (!TryBuildTrialArc(g.X, g.Z, g.R, out Point[] arc, out _, out double Ri, out _, out _, out _)) continue;
            // An Ri output of 0.05 or less also excludes the arc.
            if (Ri <= 0.05) continue;
            _envelopeArcs.Add((arc, fs));
        }
    }

    private void RenderProfile(DrawingContext dc)
    {
        double cw = ActualWidth, ch = ActualHeight;
        // Without a profile document or a water extent, the method only draws a notice and
        // returns.
        if (_prof is not { } prof || _w.IsEmpty) { dc.DrawText(Text(SectionViewText.ProfileIncomplete, 14, MutedBrush), new Point(20, 20)); return; }
        // The plot area leaves 40 px at the top and bottom. If it would be narrower or shorter
        // than 50 px, nothing at all is drawn.
        double pw = cw - ML - MR, ph = ch - 40 - 40;
        if (pw < 50 || ph < 50) return;
        var (s, ox, oy) = Frame();
        double sx = NiceStep(_view.Width, 8), sz = NiceStep(_view.Height, 6);
        var inkC = InkBrush; var muted = MutedBrush; var waterC = WaterBrush;
        var roomLab = IsDarkCanvas
            ? CanvasThemePalette.Brush(210, 144, 164, 174)
            : CanvasThemePalette.Brush(200, 55, 71, 79);
        var strat = new Pen(IsDarkCanvas
            ? CanvasThemePalette.Brush(170, 140, 122, 107)
            : CanvasThemePalette.Brush(170, 90, 74, 58), 0.9);
        // GetProperty throws if "profile", "ground" or "bottoms" is absent, so the document must
        // carry them.
        var profElement = prof.GetProperty("profile");
        var ground = Pts(profElement.GetProperty("ground"));
        var layers = profElement.GetProperty("bottoms").EnumerateArray().Select(Pts).ToList();
        // BoreLabels is refilled on every render with one entry per test and one per bore head.
        BoreLabels.Clear();
        // The clip is 4 px wider on each side than the plot, so edge strokes stay visible. The Pop
        // further down ends it before the axis titles and legend are drawn.
        dc.PushClip(new RectangleGeometry(new Rect(ML - 4, 36, pw + 8, ph + 8)));
        var grid = GridPen;
        Point P(double a, double b) => ToScreen(a, b);
        // Grid lines start at the first multiple of the step inside the view. For example, view X
        // = 13 with sx = 5 gives lines at 15, 20 and onward.
        double xs = Math.Ceiling(_view.X / sx) * sx;
        for (; xs <= _view.Right; xs += sx) dc.DrawLine(grid, P(xs, _view.Y), P(xs, _view.Bottom));
        double zs = Math.Ceiling(_view.Y / sz) * sz;
        for (; zs <= _view.Bottom; zs += sz) dc.DrawLine(grid, P(_view.X, zs), P(_view.Right, zs));

        double x0 = ground[0].X, x1 = ground[^1].X;
        // Each band boundary is sampled at K+1 = 161 evenly spaced chainages between the first and
        // last ground points.
        const int K = 160;
        for (int k = 0; k < _profUnits.Count; k++)
        {
            // Unit k is bounded above by the ground (k = 0) or by layer k−1's bottom. Below, it is
            // bounded by layer k, or by _w.Y when no such layer exists. With 3 layers, units 0 to
            // 3 are drawn and any later units are skipped.
            var top = k == 0 ? ground : layers[Math.Min(k - 1, layers.Count - 1)];
            var bot = k < layers.Count ? layers[k] : null;
            if (k > layers.Count) continue;
            var band = new StreamGeometry();
            using (var ctx = band.Open())
            {
                // Taking Math.Min with the ground keeps every band from rising above the ground
                // surface where a layer line crosses it.
                ctx.BeginFigure(P(x0, Math.Min(At(top, x0), At(ground, x0))), true, true);
                for (int i = 0; i <= K; i++) { double a = x0 + (x1 - x0) * i / K; ctx.LineTo(P(a, Math.Min(At(top, a), At(ground, a))), true, false); }
                // The bottom edge is traced in reverse so that the figure closes into one polygon.
                for (int i = K; i >= 0; i--) { double a = x0 + (x1 - x0) * i / K; ctx.LineTo(P(a, bot == null ? _w.Y : Math.Min(At(bot, a), At(ground, a))), true, false); }
            }
            dc.DrawGeometry(Fill(_profHatches[k], SoilColors[k % SoilColors.Length], HatchInk), strat, band);
        }
        var gl = new StreamGeometry();
        using (var ctx = gl.Open())
        {
            ctx.BeginFigure(P(ground[0].X, ground[0].Y), false, false);
            foreach (var p in ground.Skip(1)) ctx.LineTo(P(p.X, p.Y), true, false);
        }
        // The ground line is drawn after the bands so it sits on top of their hatching.
        dc.DrawGeometry(null, new Pen(GroundLineBrush, 2.2), gl);

        // The water table is drawn only when water display is on and the array has at least two
        // points.
        if (_showWater && profElement.TryGetProperty("water_table", out var wt) && wt.ValueKind == JsonValueKind.Array && wt.GetArrayLength() >= 2)
        {
            DrawnLayers.Add("water");
            var wll = Pts(wt);
            var wg = new StreamGeometry();
            using (var ctx = wg.Open())
            {
                ctx.BeginFigure(P(wll[0].X, wll[0].Y), false, false);
                foreach (var p in wll.Skip(1)) ctx.LineTo(P(p.X, p.Y), true, false);
            }
            dc.DrawGeometry(null, new Pen(waterC, 1.6) { DashStyle = DashStyles.Dash }, wg);
            // The marker sits 4% of the view width right of the first water-table point. Its
            // downward triangle has its tip 1 px above the line.
            var tri = P(wll[0].X + .04 * _view.Width, At(wll, wll[0].X + .04 * _view.Width));
            var sg2 = new StreamGeometry();
            using (var ctx = sg2.Open()) { ctx.BeginFigure(new Point(tri.X - 6, tri.Y - 10), true, true); ctx.LineTo(new Point(tri.X + 6, tri.Y - 10), true, false); ctx.LineTo(new Point(tri.X, tri.Y - 1), true, false); }
            dc.DrawGeometry(waterC, null, sg2);
            Halo(dc, Text(SectionViewText.LineWater, 11, waterC), new Point(tri.X + 9, tri.Y - 16));
        }

        foreach (var b in profElement.GetProperty("bores").EnumerateArray())
        {
            var n = b.GetProperty("name").GetString() ?? "";
            // The column runs from ground_z down to ground_z − depth, at chainage "s".
            double x = Num(b, "s"), gz = Num(b, "ground_z"), depth = BoreDepth(b);
            var g0 = P(x, gz);
            const double hr = 6;
            // Non-numeric bottom entries become NaN, so the fallback below handles them.
            var bz = b.GetProperty("bottoms_z").EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN).ToList();
            double prev = gz;
            for (int k = 0; k < _profUnits.Count; k++)
            {
                // A missing or NaN bottom falls back to the bore base, and no bottom may go below
                // the base. Units with no positive thickness are skipped. Example: gz = 10, depth
                // = 6, bz = [8, NaN] gives unit 0 from 10 to 8, unit 1 from 8 to 4, and unit 2
                // skipped.
                double bot = (k < bz.Count && double.IsFinite(bz[k])) ? bz[k] : gz - depth;
                bot = Math.Max(bot, gz - depth);
                if (bot >= prev - 1e-9) continue;
                var pa = P(x, prev); var pb = P(x, bot);
                dc.DrawRectangle(new SolidColorBrush(SoilColors[k % SoilColors.Length]), null, new Rect(pa.X - hr, pa.Y, 2 * hr, pb.Y - pa.Y));
                prev = bot;
            }
            var t0 = P(x, gz - depth);
            // The outline covers the full column after all the coloured unit segments are painted.
            dc.DrawRectangle(null, new Pen(inkC, 1.3), new Rect(g0.X - hr, g0.Y, 2 * hr, t0.Y - g0.Y));
            if (_profTests.TryGetValue(n, out var prvs))
            {
                // Separate trackers are kept for the right-hand and left-hand label columns, so
                // labels alternate sides when crowded.
                double lastY = double.NegativeInfinity, lastRY = double.NegativeInfinity;
                // Tests are processed in ascending order of their first tuple element.
                foreach (var t in prvs.OrderBy(t => t.Item1))
                {
                    var pp = P(x, gz - t.Depth);
                    dc.DrawLine(new Pen(inkC, 1), new Point(pp.X + hr, pp.Y), new Point(pp.X + hr + 5, pp.Y));
                    // Bar length caps N at 50 and scales it to 36 px. For example, N = 25 gives 18
                    // px. The drawn width is never below 1 px.
                    double w = Math.Min(50, t.N) / 50.0 * 36;
                    dc.DrawRectangle(roomLab, null, new Rect(pp.X + hr + 5, pp.Y - 2.5, Math.Max(1, w), 5));
                    var lf = Text($"N={t.N:0}", 10, inkC);
                    // A label goes on the right if it clears the last right-hand label by its own
                    // height. Otherwise it goes on the left under the same rule, or is skipped.
                    // BoreLabels still records every test.
                    if (pp.Y - lastY >= lf.Height) { Halo(dc, lf, new Point(pp.X + hr + 8 + w, pp.Y - lf.Height / 2)); lastY = pp.Y; }
                    else if (pp.Y - lastRY >= lf.Height) { Halo(dc, lf, new Point(pp.X - hr - 4 - lf.Width, pp.Y - lf.Height / 2)); lastRY = pp.Y; }
                    BoreLabels.Add($"{n} {t.Depth:0.0} m N={t.N:0}");
                }
            }
            // The groundwater tick is drawn as a short line just left of the column, and only when
            // water display is on.
            if (b.TryGetProperty("gwt_z", out var gwz) && gwz.ValueKind == JsonValueKind.Number && _showWater)
            {
                var wp = P(x, gwz.GetDouble());
                dc.DrawLine(new Pen(waterC, 2), new Point(wp.X - hr - 6, wp.Y), new Point(wp.X - hr, wp.Y));
            }
            var lab = SectionViewText.BoreHead(n, Num(b, "offset"));
            var lt = Text(lab, 11.5, inkC, true);
            Halo(dc, lt, new Point(g0.X - lt.Width / 2, g0.Y - lt.Height - 6));
            BoreLabels.Add(lab);
        }

        double xl = Math.Ceiling(_view.X / sx) * sx;
        // X-axis numbers sit along the bottom edge of the scaled view. Z-axis numbers sit just
        // right of the frame origin.
        for (; xl <= _view.Right; xl += sx) { var ft = Text(xl.ToString("0.#"), 11, muted); Halo(dc, ft, new Point(P(xl, 0).X - ft.Width / 2, oy + _view.Height * s * _vex - ft.Height - 2)); }
        double zl = Math.Ceiling(_view.Y / sz) * sz;
        for (; zl <= _view.Bottom; zl += sz) { var ft = Text(zl.ToString("0.#"), 11, muted); Halo(dc, ft, new Point(ox + 2, P(0, zl).Y - ft.Height / 2)); }
        DrawFlash(dc, [ground], false);
        dc.Pop();
        dc.DrawText(Text(SectionViewText.AxisChainage, 11, muted), new Point(ML + pw - 130, ch - 40 + 8));
        dc.DrawText(Text(SectionViewText.AxisElevation, 11, muted), new Point(4, 18));
        // When the document has no "slope_model" object, the status line switches to the
        // cannot-write text in orange.
        bool ok = prof.TryGetProperty("slope_model", out var sm) && sm.ValueKind == JsonValueKind.Object;
        dc.DrawText(Text(SectionViewText.ProfileTitle(_title, Num(profElement, "length"), _vex), 14, inkC, true), new Point(ML, 10));
        dc.DrawText(Text(ok ? SectionViewText.ProfileCanWrite : SectionViewText.ProfileCannotWrite, 12,
            ok ? muted : OrangeBrush), new Point(ML, ch - 40 + 24));
        // The legend starts 16 px into the right margin, and ly advances by a fixed amount per
        // row.
        double lx = cw - MR + 16, ly = 40;
        dc.DrawText(Text(SectionViewText.LegendProfileUnits, 12, inkC, true), new Point(lx, ly)); ly += 20;
        for (int k = 0; k < _profUnits.Count; k++)
        {
            LegendSwatch(dc, Hatches.Brush(_profHatches[k], SoilColors[k % SoilColors.Length], HatchInk), lx, ly);
            dc.DrawText(Text(_profUnits[k], 11.5, inkC), new Point(lx + 28, ly)); ly += 15;
            dc.DrawText(Text(Hatches.Label(_profHatches[k]), 10, muted), new Point(lx + 28, ly)); ly += 17;
        }
        ly += 6;
        dc.DrawText(Text(SectionViewText.LegendBores, 12, inkC, true), new Point(lx, ly)); ly += 20;
        dc.DrawRectangle(null, new Pen(inkC, 1.3), new Rect(lx + 4, ly, 10, 16));
        dc.DrawText(Text(SectionViewText.BoreColumn, 11, inkC), new Point(lx + 26, ly)); ly += 20;
        dc.DrawRectangle(roomLab, null, new Rect(lx, ly + 5, 18, 5));
        dc.DrawText(Text(SectionViewText.SptBar, 11, inkC), new Point(lx + 26, ly)); ly += 18;
        dc.DrawLine(new Pen(waterC, 1.6) { DashStyle = DashStyles.Dash }, new Point(lx, ly + 8), new Point(lx + 18, ly + 8));
        dc.DrawText(Text(SectionViewText.LineWater, 11, inkC), new Point(lx + 26, ly));
    }

    public bool ShowTrialSurfaces
    {
        get => _showTrialSurfaces;
        set
        {
            // Assigning the current value does nothing. Turning the surfaces off also drops the
            // hovered trial so it cannot linger.
            if (_showTrialSurfaces == value) return;
            _showTrialSurfaces = value;
            if (!value) _hoverTrial = null;
            InvalidateVisual();
        }
    }

    public bool ShowTrialEnvelope
    {
        get => _showTrialEnvelope;
        set
        {
            if (_showTrialEnvelope == value) return;
            _showTrialEnvelope = value;
            InvalidateVisual();
        }
    }

    public Point? LastRightClickWorld { get; private set; }

    public Point LastRightClickScreen { get; private set; }

    /// <summary>
    /// Slope analysis applies only when no other editing or sketch mode is active and the ground
    /// has at least two points.
    /// </summary>
    public bool IsSlopeAnalysisMode =>
        !_wallMode && !_damMode && !_gabionMode && !_mseMode && !_profileMode && !AnyDraftSketchMode && _ground.Length >= 2;

    public bool HasTrialGrid => _grid.Count > 0;

    public bool HasPinnedTrialSurface => _pinnedTrial != null;

    public IReadOnlyList<int> SelectedSupportIndices => _selectedSupportIndices;

    public event Action<IReadOnlyList<int>>? SupportsSelected;

    internal bool IsSectionBoxSelecting => _secBoxStart.HasValue;

    internal bool HasActiveTrialOverlay =>
        (_showTrialSurfaces && _hoverTrial != null) || _pinnedTrial != null || _boxGridStatsNote != null;

    /// <summary>
    /// Only resets fields; it neither invalidates nor raises Info, so the caller must trigger the
    /// redraw.
    /// </summary>
    private void ClearTrialAndSelectionState()
    {
        _hoverTrial = null;
        _pinnedTrial = null;
        _boxGridStatsNote = null;
        _envelopeArcs.Clear();
        _secBoxStart = null;
        _selectedSupportIndices.Clear();
        _gridBoundaryHit = false;
        _gridBoundaryHitCenter = null;
        _gridBoundaryWarning = "";
    }

    public double MinSlipDepthFilterM => _minSlipDepthFilterM;

    public double MinSlipVolumeFilterM3 => _minSlipVolumeFilterM3;

    public bool GridBoundaryHit => _gridBoundaryHit;

    public string GridBoundaryWarning => _gridBoundaryWarning;

    public void SetSlipFilterBand(double minDepthM, double minVolumeM3 = 0)
    {
        // Non-finite or non-positive inputs become 0. Depth is capped at 50 and volume at 5000, so
        // (80, −1) stores 50 and 0. A redraw happens only if either value changes by at least
        // 1e-6.
        double depth = double.IsFinite(minDepthM) && minDepthM > 0 ? Math.Min(minDepthM, 50) : 0;
        double vol = double.IsFinite(minVolumeM3) && minVolumeM3 > 0 ? Math.Min(minVolumeM3, 5000) : 0;
        if (Math.Abs(_minSlipDepthFilterM - depth) < 1e-6 && Math.Abs(_minSlipVolumeFilterM3 - vol) < 1e-6) return;
        _minSlipDepthFilterM = depth;
        _minSlipVolumeFilterM3 = vol;
        InvalidateVisual();
    }

    public void ClearPinnedTrialSurface()
    {
        if (_pinnedTrial == null && _boxGridStatsNote == null) return;
        _pinnedTrial = null;
        _boxGridStatsNote = null;
        RenderOverlay();
        // After unpinning, Info reports the pinned slice if the index is valid, otherwise an empty
        // string.
        Info?.Invoke(_pinned >= 0 && _pinned < _slices.Count ? SectionViewText.PinnedPrefix + SliceText(_pinned) : "");
    }

    public void ClearSupportSelection()
    {
        if (_selectedSupportIndices.Count == 0) return;
        _selectedSupportIndices.Clear();
        RenderOverlay();
    }

    /// <summary>
    /// Returns the support whose screen-space segment lies strictly within 9 px of the point,
    /// taking the nearest. On equal distance the lower index wins.
    /// </summary>
    public int? HitSupportAt(Point screenPos)
    {
        if (_supports.Count == 0 || _view.IsEmpty) return null;
        double bestDist = 9;
        int? best = null;
        for (int i = 0; i < _supports.Count; i++)
        {
            var head = ToScreen(_supports[i].Head.X, _supports[i].Head.Y);
            var end = ToScreen(_supports[i].End.X, _supports[i].End.Y);
            double d = DistToSegment(screenPos, head, end);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    private bool TryToggleSelectSupportAt(Point screenPos)
    {
        var hit = HitSupportAt(screenPos);
        if (!hit.HasValue) return false;
        // Remove returns false when the index is absent, and it is then added, which makes this a
        // toggle. The list is kept sorted.
        if (!_selectedSupportIndices.Remove(hit.Value)) _selectedSupportIndices.Add(hit.Value);
        _selectedSupportIndices.Sort();
        RenderOverlay();
        Info?.Invoke(_selectedSupportIndices.Count > 0
            ? SectionViewText.SupportsSelected(_selectedSupportIndices.Select(i => _supports[i].Name))
            : SectionViewText.SupportSelectionCleared);
        // ToArray hands subscribers a snapshot, so later toggles do not alter what they received.
        SupportsSelected?.Invoke(_selectedSupportIndices.ToArray());
        return true;
    }

    private void BeginSectionBoxSelect(Point screenStart)
    {
        _secBoxStart = screenStart; _secBoxNow = screenStart;
        RenderOverlay();
    }

    private void UpdateSectionBoxSelect(Point screenNow)
    {
        if (_secBoxStart == null) return;
        _secBoxNow = screenNow;
        RenderOverlay();
    }

    /// <summary>
    /// A drag shorter than 6 px clears the box and returns false, so the caller can treat it as a
    /// click. The box is then converted to world coordinates.
    /// </summary>
    private bool FinishSectionBoxSelect(Point screenEnd)
    {
        if (_secBoxStart is not { } s0) return false;
        _secBoxStart = null;
        if ((screenEnd - s0).Length < 6) { RenderOverlay(); return false; }
        var p0 = ToWorld(s0);
        var p1 = ToWorld(screenEnd);
        var rect = new Rect(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y), Math.Abs(p1.X - p0.X), Math.Abs(p1.Y - p0.Y));
        // 框里有桩就优先
        var hit = new List<int>();
        for (int i = 0; i < _supports.Count; i++)
        {
            var sp = _supports[i];
            if (SegmentIntersectsRect(sp.Head, sp.End, rect)) hit.Add(i);
        }
        if (hit.Count > 0)
        {
            // Supports crossing the box are added to the existing selection without duplicates
            // rather than replacing it.
            foreach (var idx in hit) if (!_selectedSupportIndices.Contains(idx)) _selectedSupportIndices.Add(idx);
            _selectedSupportIndices.Sort();
            RenderOverlay();
            Info?.Invoke(SectionViewText.BoxSelectSupports(_selectedSupportIndices.Count, _selectedSupportIndices.Select(i => _supports[i].Name)));
            SupportsSelected?.Invoke(_selectedSupportIndices.ToArray());
            return true;
        }
        // 框里无桩：按试算中心统计，锚定 Fs 最小者
        if (IsSlopeAnalysisMode && _grid.Count > 0)
        {
            // Among centres inside the box with a finite Fs, the minimum picks the trial to pin
            // and the maximum feeds the summary note.
            int best = -1; double bestFs = double.PositiveInfinity, worstFs = double.NegativeInfinity;
            int n = 0;
            for (int i = 0; i < _grid.Count; i++)
            {
                var g = _grid[i];
                if (g.Fs is not { } fs || !double.IsFinite(fs)) continue;
                if (!rect.Contains(new Point(g.X, g.Z))) continue;
                n++;
                if (fs < bestFs) { bestFs = fs; best = i; }
                if (fs > worstFs) worstFs = fs;
            }
            if (n > 0 && best >= 0)
            {
                // If no trial can be built for that centre, control falls through to a plain
                // redraw.
                var selected = BuildTrialFromGridIndex(best);
                if (selected != null)
                {
                    _pinnedTrial = selected;
                    _boxGridStatsNote = SectionViewText.BoxSelectGrid(n, bestFs, worstFs);
                    RenderOverlay();
                    Info?.Invoke(_boxGridStatsNote + "｜" + FormatTrialSummary(selected, true));
                    return true;
                }
            }
        }
        // A real drag returns true even when nothing was selected, so the gesture counts as
        // handled.
        RenderOverlay();
        return true;
    }

    /// <summary>
    /// An endpoint inside the rectangle is enough. Otherwise the bounding boxes must overlap before
    /// the four edges are tested for a crossing.
    /// </summary>
    private static bool SegmentIntersectsRect(Point a, Point b, Rect r)
    {
        if (r.Contains(a) || r.Contains(b)) return true;
        var seg = new Rect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        if (!r.IntersectsWith(seg)) return false;
        var tl = new Point(r.Left, r.Top); var tr = new Point(r.Right, r.Top);
        var br = new Point(r.Right, r.Bottom); var bl = new Point(r.Left, r.Bottom);
        return SegmentsIntersect(a, b, tl, tr) || SegmentsIntersect(a, b, tr, br) || SegmentsIntersect(a, b, br, bl) || SegmentsIntersect(a, b, bl, tl);
    }

    private static bool SegmentsIntersect(Point p1, Point p2, Point p3, Point p4)
    {
        double Cross(Point o, Point e, Point f) => (e.X - o.X) * (f.Y - o.Y) - (e.Y - o.Y) * (f.X - o.X);
        double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2), d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
        // Both pairs of cross products must have strictly opposite signs. Collinear segments, or
        // ones that only touch at an endpoint, give a zero and do not count.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    private static double DistToSegment(Point p, Point a, Point b)
    {
        // The point is projected onto the segment and t is clamped to [0, 1]; a segment of
        // near-zero length uses the distance to a. Example: a = (0,0), b = (10,0), p = (15,3)
        // gives t = 1 and a distance of √34 ≈ 5.83.
        var ab = b - a; var den = ab.LengthSquared;
        if (den < 1e-9) return (p - a).Length;
        var t = Math.Clamp(((p - a) * ab) / den, 0, 1);
        return (p - (a + ab * t)).Length;
    }
}
