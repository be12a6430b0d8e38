/*
 * Builds, picks and draws trial slip surfaces for slope analysis. Candidates come from two places:
 * grid centres, whose circular arc is cut against the ground profile by TryBuildTrialArc, and
 * stored surfaces in _surfs. Both are turned into TrialSurfaceInfo by the BuildTrialFrom* methods.
 * FindTrialAt maps a screen point to one candidate, and the hover and pin methods store it in
 * _hoverTrial or _pinnedTrial, comparing candidates by KeyId. The drawing methods and
 * FormatTrialSummary read only those two fields, so the hover or pin methods must run before the
 * overlay is rendered.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
    /// <summary>依圓心與（選用）半徑建立與棄土稜線相交的試算滑動面弧線。</summary>
    bool TryBuildTrialArc(double xc, double zc, double? rOpt,
        out Point[] arcPts, out double radius, out double maxDepth,
        out double xAtMaxDepth, out double zGroundAtMax, out double zArcAtMax)
    {
        // Every out value gets a default first, so each early false return still leaves defined
        // results. The depth location falls back to the centre.
        arcPts = System.Array.Empty<Point>();
        radius = 0;
        maxDepth = 0;
        xAtMaxDepth = xc;
        zGroundAtMax = zArcAtMax = zc;
        // At() interpolates along the ground profile, which needs at least two vertices.
        if (_ground.Length < 2) return false;

        // A supplied radius is used only if it is finite and above 0.05. Otherwise the radius is
        // derived from the ground geometry.
        if (rOpt.HasValue && double.IsFinite(rOpt.Value) && rOpt.Value > 0.05)
            radius = rOpt.Value;
        else
        {
            // This is the distance to the nearest ground vertex only, not to the segments between
            // vertices.
            var distMin = double.PositiveInfinity;
            for (int k = 0; k < _ground.Length; k++)
            {
                var d = System.Math.Sqrt((_ground[k].X - xc) * (_ground[k].X - xc) +
                    (_ground[k].Y - zc) * (_ground[k].Y - zc));
                if (d < distMin) distMin = d;
            }
            // The radius is the nearest-vertex distance plus 0.22 × ground relief, where relief is
            // at least 1 and the added amount is capped at 3. Example: distMin 10 and relief 20
            // give 4.4, capped to 3, so the radius is 13. Relief 5 gives 1.1, so the radius is
            // 11.1.
            var dzSpan = System.Math.Max(1.0, _ground.Max(p => p.Y) - _ground.Min(p => p.Y));
            radius = distMin + System.Math.Min(3.0, dzSpan * 0.22);
        }

        double xMinG = _ground[0].X;
        double xMaxG = _ground[^1].X;
        // The scan interval is the overlap of the circle's x extent and the ground's x extent. The
        // 1e-5 inset keeps samples strictly inside the circle. _ground[0] and _ground[^1] are
        // taken as the x extremes, so the profile is expected to be ordered by X.
        double lo = System.Math.Max(xMinG, xc - radius + 1e-5);
        double hi = System.Math.Min(xMaxG, xc + radius - 1e-5);
        // If less than 0.15 of horizontal overlap remains, no usable arc is built.
        if (hi - lo < 0.15) return false;

        double rr = radius;
        // Returns the lower half of the circle, zc − √(r² − dx²). A negative discriminant is
        // clamped to zero, which gives zc at the circle's edge.
        double ZArc(double bh)
        {
            var dx = bh - xc;
            var disc = rr * rr - dx * dx;
            return zc - System.Math.Sqrt(System.Math.Max(0.0, disc));
        }

        // A run is a contiguous stretch where the arc lies at or below ground (d = ground − arc ≥
        // 0). pick holds the longest run so far and cur holds the run in progress.
        var pick = new List<Point>();
        var cur = new List<Point>();

        // Samples the left end of the interval. A tolerance of −1e-5 lets the arc touch the ground
        // without the run breaking.
        double px = lo, pg = At(_ground, lo), pa = ZArc(lo), pd = pg - pa;
        if (pd >= -1e-5)
        {
            // Min(arc, ground) clamps a point onto the ground when the arc sits marginally above
            // it.
            cur.Add(new Point(px, System.Math.Min(pa, pg)));
            if (pd > maxDepth) { maxDepth = pd; xAtMaxDepth = px; zGroundAtMax = pg; zArcAtMax = pa; }
        }

        // The interval is cut into 96 equal steps. Example: lo 0 and hi 48 give a step of 0.5.
        const int nSeg = 96;
        for (int k = 1; k <= nSeg; k++)
        {
            double x = lo + (hi - lo) * k / nSeg;
            double g = At(_ground, x), a = ZArc(x), d = g - a;

            // This is the entry crossing, where the arc moves from above ground to below it. Ten
            // bisection halvings shrink the bracket to 1/1024 of a step. The run restarts at that
            // ground point so the arc begins exactly on the surface.
            if (pd < 0 && d >= 0)
            {
                double xa = px, xb = x;
                for (int it = 0; it < 10; it++)
                {
                    double xm = 0.5 * (xa + xb);
                    if (At(_ground, xm) - ZArc(xm) < 0) xa = xm; else xb = xm;
                }
                double xEnd = 0.5 * (xa + xb);
                cur.Clear();
                cur.Add(new Point(xEnd, At(_ground, xEnd)));
            }

            // Samples in contact extend the current run and update the deepest point found.
            if (d >= -1e-5)
            {
                cur.Add(new Point(x, System.Math.Min(a, g)));
                if (d > maxDepth) { maxDepth = d; xAtMaxDepth = x; zGroundAtMax = g; zArcAtMax = a; }
            }
            else if (pd >= 0)
            {
                double xa = px, xb = x;
                for (int it = 0; it < 10; it++)
                {
                    double xm = 0.5 * (xa + xb);
                    if (At(_ground, xm) - ZArc(xm) >= 0) xa = xm; else xb = xm;
                }
                double xExit = 0.5 * (xa + xb);
                cur.Add(new Point(xExit, At(_ground, xExit)));
                if (cur.Count > pick.Count) pick = new List<Point>(cur);
                cur.Clear();
            }
            // The current sample becomes the previous one for the next crossing test.
            px = x; pg = g; pa = a; pd = d;
        }

        // A run still open at hi, where the arc ends below ground at the clipped edge, also
        // competes. It is assigned without a copy because cur is no longer used.
        if (cur.Count > pick.Count) pick = cur;
        // A result needs at least two points and a horizontal span of at least 0.15.
        if (pick.Count < 2 || pick[^1].X - pick[0].X < 0.15) return false;

        arcPts = pick.ToArray();
        return true;
    }

    /// <summary>
    /// Grid entries are (x, z, Fs, R) tuples. The result is null for an index out of range, a
    /// missing or non-finite Fs, or an arc that fails to build. The "grid:" key identifies this
    /// candidate for hover and pin comparisons. A depth strictly between 0 and 0.8 marks the
    /// surface as a shallow skin.
    /// </summary>
    TrialSurfaceInfo BuildTrialFromGridIndex(int idx)
    {
        if (idx < 0 || idx >= _grid.Count) return null;

        var (xc, zc, fs, rOpt) = _grid[idx];
        if (!fs.HasValue || !double.IsFinite(fs.Value)) return null;

        if (!TryBuildTrialArc(xc, zc, rOpt, out var arcPts, out var radius,
                out var maxDepth, out var xAtMax, out var zGroundMax, out var zArcMax))
            return null;

        return new TrialSurfaceInfo(
            "grid:" + idx,
            SectionViewText.TrialCenterLabel(xc, zc),
            fs.Value,
            new Point(xc, zc),
            radius,
            arcPts,
            maxDepth,
            xAtMax,
            zGroundMax,
            zArcMax,
            maxDepth > 0 && maxDepth < 0.8);
    }

    /// <summary>
    /// Stored surfaces already carry their polyline, so only the maximum depth below ground is
    /// computed here. If no point lies below ground, depth stays 0 and the middle point is used as
    /// the marker position. The radius is taken from the centre to the first point, and only when a
    /// centre exists.
    /// </summary>
    TrialSurfaceInfo BuildTrialFromSurfIndex(int idx)
    {
        if (idx < 0 || idx >= _surfs.Count) return null;

        var s = _surfs[idx];
        if (s.Pts.Length < 2) return null;

        double maxDepth = 0;
        double xAtMax = s.Pts[s.Pts.Length / 2].X;
        double zG = At(_ground, xAtMax);
        double zA = s.Pts[s.Pts.Length / 2].Y;
        foreach (var p in s.Pts)
        {
            double gZ = At(_ground, p.X);
            double dep = gZ - p.Y;
            if (dep > maxDepth)
            {
                maxDepth = dep;
                xAtMax = p.X;
                zG = gZ;
                zA = p.Y;
            }
        }

        double? radius = s.Center.HasValue
            ? (s.Center.Value - s.Pts[0]).Length
            : null;

        return new TrialSurfaceInfo(
            "surf:" + idx,
            s.Kind + "（" + s.Method + "）",
            s.Fs,
            s.Center,
            radius,
            s.Pts,
            maxDepth,
            xAtMax,
            zG,
            zA,
            maxDepth > 0 && maxDepth < 0.8);
    }

    /// <summary>依螢幕座標尋找附近試算滑動面（格點試算面優先於內插弧）。</summary>
    TrialSurfaceInfo FindTrialAt(Point screenPos)
    {
        // Candidates are searched in three passes with fixed priority: grid centres, then stored
        // surfaces, then envelope arcs. Each pass returns as soon as it builds a valid trial. If a
        // grid arc fails to build, the search falls through to the next pass.
        if (!_showTrialSurfaces || !IsSlopeAnalysisMode) return null;

        var world = ToWorld(screenPos);
        double bestDist = 24;
        int bestGrid = -1;

        if (_grid.Count > 0)
        {
            // When the Fs map is shown and the cursor lies within the grid bounds plus a 0.5
            // margin, the pick radius for grid centres widens from 24 px to 64 px.
            var gridHit = _showFsMap
                && _gridXs.Length >= 2 && _gridZs.Length >= 2
                && world.X >= _gridXs[0] - 0.5
                && world.X <= _gridXs[^1] + 0.5
                && world.Y >= _gridZs[0] - 0.5
                && world.Y <= _gridZs[^1] + 0.5;
            double gridPick = gridHit ? 64 : 24;
            int bestGridNear = -1;
            for (int k = 0; k < _grid.Count; k++)
            {
                var g = _grid[k];
                if (!g.Fs.HasValue || !double.IsFinite(g.Fs.Value)) continue;
                var d = (ToScreen(g.X, g.Z) - screenPos).Length;
                if (d < gridPick)
                {
                    gridPick = d;
                    bestGridNear = k;
                }
            }
            if (bestGridNear >= 0)
            {
                var hit = BuildTrialFromGridIndex(bestGridNear);
                if (hit != null) return hit;
            }
        }

        // Stored surfaces are hit within 12 px of their centre, which wins immediately, or within
        // 10 px of any polyline segment, where the nearest one is kept.
        bestDist = 10;
        bestGrid = -1;
        for (int i = 0; i < _surfs.Count; i++)
        {
            var s = _surfs[i];
            if (s.Center.HasValue)
            {
                var cs = ToScreen(s.Center.Value.X, s.Center.Value.Y);
                if ((cs - screenPos).Length < 12) { bestGrid = i; break; }
            }
            for (int k = 1; k < s.Pts.Length; k++)
            {
                double d = DistToSegment(screenPos,
                    ToScreen(s.Pts[k - 1].X, s.Pts[k - 1].Y),
                    ToScreen(s.Pts[k].X, s.Pts[k].Y));
                if (d < bestDist) { bestDist = d; bestGrid = i; }
            }
        }
        if (bestGrid >= 0)
            return BuildTrialFromSurfIndex(bestGrid);

        if (_showTrialEnvelope && _grid.Count > 0)
        {
            // The envelope band test works in world units. The 8.5 px band is divided by pixels
            // per unit, so 10 px/unit gives a band of 0.85. A grid entry matches when the cursor's
            // distance to its circle, |dist − R|, falls inside the band. The test is only made
            // when the cursor is at most 0.2 above the ground.
            const double bandPx = 8.5;
            int gridBand = -1;
            double scale = Frame().ppu;
            if (scale > 0)
            {
                double bandWorld = bandPx / scale;
                for (int k = 0; k < _grid.Count; k++)
                {
                    var g = _grid[k];
                    if (!g.Fs.HasValue || !g.R.HasValue) continue;
                    if (g.R.Value <= 0.1) continue;
                    if (world.Y > At(_ground, world.X) + 0.2) continue;
                    double d = System.Math.Abs(System.Math.Sqrt(
                        (world.X - g.X) * (world.X - g.X) + (world.Y - g.Z) * (world.Y - g.Z))
                        - g.R.Value);
                    if (d < bandWorld) { bandWorld = d; gridBand = k; }
                }
                if (gridBand >= 0)
                {
                    var t = BuildTrialFromGridIndex(gridBand);
                    if (t != null) return t;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns whether anything changed, so the caller knows whether a redraw is needed.
    /// </summary>
    bool ClearHoverTrial()
    {
        if (_hoverTrial == null) return false;
        _hoverTrial = null;
        return true;
    }

    /// <summary>移動時更新游標所指試算滑動面。</summary>
    bool UpdateTrialHover(Point screenPos)
    {
        // Changes are detected by KeyId, with null mapped to "". A fresh object for the same
        // surface therefore does not count as a change, and moving from nothing to nothing also
        // returns false.
        var hit = FindTrialAt(screenPos);
        string prev = _hoverTrial?.KeyId ?? "";
        string next = hit?.KeyId ?? "";
        _hoverTrial = hit;
        return prev != next;
    }

    /// <summary>點選切換釘選試算滑動面（再次點選同一圓弧則取消）。</summary>
    bool TryTogglePinTrialAt(Point screenPos)
    {
        var trial = FindTrialAt(screenPos);
        if (trial == null) return false;

        // Clicking the already pinned surface unpins it. Both paths drop _boxGridStatsNote,
        // because that note belongs to the previous pin.
        if (_pinnedTrial != null && _pinnedTrial.KeyId == trial.KeyId)
        {
            _pinnedTrial = null;
            _boxGridStatsNote = null;
            RenderOverlay();
            Info?.Invoke(SectionViewText.TrialUnpinned);
            return true;
        }

        _pinnedTrial = trial;
        _boxGridStatsNote = null;
        RenderOverlay();
        Info?.Invoke(FormatTrialSummary(trial, true));
        return true;
    }

    /// <summary>依螢幕座標釘選試算滑動面；未命中時改取最近的格點圓心。</summary>
    public bool TryPinNearestTrialAt(Point screenPos)
    {
        // _showTrialSurfaces is forced on so FindTrialAt is not blocked by the visibility toggle,
        // and it is restored before any return. The slope-mode check still applies.
        bool prevTrials = _showTrialSurfaces;
        _showTrialSurfaces = true;
        var trial = FindTrialAt(screenPos);
        // If nothing is hit, this falls back to the nearest grid centre with a finite Fs, with no
        // distance limit. Unlike the toggle, this method never unpins a surface and leaves
        // _boxGridStatsNote untouched.
        if (trial == null && _grid.Count > 0)
        {
            double best = double.PositiveInfinity;
            int bestK = -1;
            for (int k = 0; k < _grid.Count; k++)
            {
                var g = _grid[k];
                if (!g.Fs.HasValue || !double.IsFinite(g.Fs.Value)) continue;
                var d = (ToScreen(g.X, g.Z) - screenPos).Length;
                if (d < best)
                {
                    best = d;
                    bestK = k;
                }
            }
            if (bestK >= 0)
                trial = BuildTrialFromGridIndex(bestK);
        }
        _showTrialSurfaces = prevTrials;
        if (trial == null) return false;

        _pinnedTrial = trial;
        RenderOverlay();
        Info?.Invoke(FormatTrialSummary(trial, true));
        return true;
    }

    string ActivePinnedTrialSummary() =>
        _pinnedTrial != null ? FormatTrialSummary(_pinnedTrial, true) : "";

    string ActiveHoverOrPinnedTrialSummary()
    {
        // The hover summary takes precedence over the pinned one.
        if (_hoverTrial != null) return FormatTrialSummary(_hoverTrial, false);
        if (_pinnedTrial != null) return FormatTrialSummary(_pinnedTrial, true);
        return "";
    }

    string FormatTrialSummary(TrialSurfaceInfo t, bool pinned)
    {
        string label = pinned ? SectionViewText.TrialPinnedPrefix : SectionViewText.TrialHoverPrefix;
        string radiusTxt = t.Radius.HasValue ? SectionViewText.TrialRadius(t.Radius.Value) : "";
        string warn = t.IsShallowSkin ? SectionViewText.TrialShallowSkinWarn : "";
        // A trial passes when Fs ≥ _minFs. The fail text carries the margin, so Fs 1.12 against a
        // minimum of 1.3 gives −0.18. The span is the last arc x minus the first, which the
        // builders keep at two or more points.
        string passTxt = t.Fs >= _minFs
            ? SectionViewText.TrialPass(_minFs)
            : SectionViewText.TrialFail(_minFs, t.Fs - _minFs);

        return SectionViewText.TrialSummary(
            label,
            t.SourceLabel,
            t.Fs,
            passTxt,
            radiusTxt,
            t.MaxDepthM,
            t.ArcPts[^1].X - t.ArcPts[0].X,
            warn);
    }

    /// <summary>整片試算滑動面面色帶。</summary>
    void DrawTrialEnvelope(DrawingContext dc)
    {
        // Each envelope arc is drawn in the colour SafetyMapColor gives for its Fs, at alpha 95.
        // The layer name is recorded in DrawnLayers.
        if (!_showTrialEnvelope || _envelopeArcs.Count == 0) return;
        DrawnLayers.Add("trial_envelope");
        foreach (var (arc, fs) in _envelopeArcs)
        {
            if (arc.Length < 2) continue;
            var col = SafetyMapColor(fs, _minFs);
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(95, col.R, col.G, col.B)), 1.05);
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(ToScreen(arc[0].X, arc[0].Y), false, false);
                for (int k = 1; k < arc.Length; k++)
                    c.LineTo(ToScreen(arc[k].X, arc[k].Y), true, false);
            }
            dc.DrawGeometry(null, pen, g);
        }
    }

    /// <summary>截面上框選取景範圍（虛線藍框）。</summary>
    void DrawSectionSelectionBox(DrawingContext dc)
    {
        // A null _secBoxStart means no box drag is in progress.
        if (_secBoxStart is not { } a) return;

        // The rectangle is normalised so dragging in any direction works. It is skipped only when
        // both sides are under 2 px, so a thin box still draws.
        var rect = new Rect(
            System.Math.Min(a.X, _secBoxNow.X),
            System.Math.Min(a.Y, _secBoxNow.Y),
            System.Math.Abs(_secBoxNow.X - a.X),
            System.Math.Abs(_secBoxNow.Y - a.Y));
        if (rect.Width < 2 && rect.Height < 2) return;

        var fill = new SolidColorBrush(Color.FromArgb(38, 2, 136, 209));
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(2, 119, 189)), 1.5)
        {
            DashStyle = DashStyles.Dash
        };
        dc.DrawRectangle(fill, pen, rect);
    }

    /// <summary>框選結構物 handle 與釘選／懸停試算滑動面弧線 — 畫於圖面內。</summary>
    void DrawTrialAndSupportOverlayInPlot(DrawingContext dc)
    {
        if (_selectedSupportIndices.Count > 0)
        {
            DrawnLayers.Add("support_selection_handles");
            var selPen = new Pen(
                CanvasThemePalette.Brush(200, 0, 172, 193),
                6.5)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            var handlePen = new Pen(
                IsDarkCanvas
                    ? CanvasThemePalette.Brush(77, 208, 225)
                    : CanvasThemePalette.Brush(0, 131, 143),
                2);
            foreach (int idx in _selectedSupportIndices)
            {
                if (idx < 0 || idx >= _supports.Count) continue;
                var sd = _supports[idx];
                var h = ToScreen(sd.Head.X, sd.Head.Y);
                var e = ToScreen(sd.End.X, sd.End.Y);
                dc.DrawLine(selPen, h, e);
                dc.DrawEllipse(HandleFillBrush, handlePen, h, 5.5, 5.5);
                dc.DrawEllipse(HandleFillBrush, handlePen, e, 5.5, 5.5);
            }
        }

        // The pinned arc is drawn first so the hover arc lands on top. A hover on the pinned
        // surface is skipped to avoid drawing it twice.
        if (_pinnedTrial != null)
            DrawSingleTrialArcOverlay(dc, _pinnedTrial, isPinned: true);

        if (_showTrialSurfaces && _hoverTrial != null
            && (_pinnedTrial == null || _hoverTrial.KeyId != _pinnedTrial.KeyId))
            DrawSingleTrialArcOverlay(dc, _hoverTrial, isPinned: false);
    }

    void DrawSingleTrialArcOverlay(DrawingContext dc, TrialSurfaceInfo t, bool isPinned)
    {
        if (t.ArcPts.Length < 2) return;

        // The shallow-skin colour overrides the pinned and hover colours. Each case has one
        // variant for a dark canvas and one for a light canvas.
        Color arcBase = IsDarkCanvas
            ? (t.IsShallowSkin
                ? Color.FromRgb(255, 183, 77)
                : (isPinned ? Color.FromRgb(206, 147, 216) : Color.FromRgb(77, 208, 225)))
            : (t.IsShallowSkin
                ? Color.FromRgb(230, 81, 0)
                : (isPinned ? Color.FromRgb(106, 27, 154) : Color.FromRgb(0, 131, 143)));
        var arcBrush = new SolidColorBrush(arcBase);
        var haloPen = new Pen(
            new SolidColorBrush(Color.FromArgb(isPinned ? (byte)95 : (byte)75, arcBase.R, arcBase.G, arcBase.B)),
            isPinned ? 7 : 5.5)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        var mainPen = new Pen(arcBrush, isPinned ? 2.8 : 2.3)
        {
            DashStyle = isPinned ? DashStyles.Solid : new DashStyle(new[] { 5.0, 2.2 }, 0)
        };

        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(ToScreen(t.ArcPts[0].X, t.ArcPts[0].Y), false, false);
            for (int k = 1; k < t.ArcPts.Length; k++)
                c.LineTo(ToScreen(t.ArcPts[k].X, t.ArcPts[k].Y), true, false);
        }
        // The wide translucent halo is drawn before the main stroke, giving the arc an outline.
        dc.DrawGeometry(null, haloPen, g);
        dc.DrawGeometry(null, mainPen, g);

        // Dotted radial lines join the centre to both arc endpoints, showing the circle the arc
        // belongs to.
        if (t.Center.HasValue)
        {
            var cs = t.Center.Value;
            var cen = ToScreen(cs.X, cs.Y);
            var radial = new Pen(
                new SolidColorBrush(Color.FromArgb(165, arcBase.R, arcBase.G, arcBase.B)),
                1.05)
            {
                DashStyle = DashStyles.Dot
            };
            dc.DrawLine(radial, cen, ToScreen(t.ArcPts[0].X, t.ArcPts[0].Y));
            dc.DrawLine(radial, cen, ToScreen(t.ArcPts[^1].X, t.ArcPts[^1].Y));

            dc.DrawEllipse(
                new SolidColorBrush(Color.FromArgb(60, arcBase.R, arcBase.G, arcBase.B)),
                new Pen(arcBrush, 1.8),
                cen, 7.5, 7.5);
            dc.DrawEllipse(
                arcBrush,
                new Pen(HandleFillBrush, 1.2),
                cen, 3.2, 3.2);
        }

        // The depth marker is a vertical dashed line at XAtMaxDepth between the ground and the
        // arc. It is drawn only when the depth exceeds 0.05.
        if (t.MaxDepthM > 0.05)
        {
            var p1 = ToScreen(t.XAtMaxDepth, t.ZGroundAtMax);
            var p2 = ToScreen(t.XAtMaxDepth, t.ZArcAtMax);
            var depthPen = new Pen(arcBrush, 1.4)
            {
                DashStyle = DashStyles.Dash
            };
            dc.DrawLine(depthPen, p1, p2);
            dc.DrawEllipse(arcBrush, null, p1, 2.5, 2.5);
            dc.DrawEllipse(arcBrush, null, p2, 2.5, 2.5);

            var lbl = Text($"Dmax={t.MaxDepthM:0.00}m", 10, arcBrush, true);
            Halo(dc, lbl, new Point(p2.X + 5, 0.5 * (p1.Y + p2.Y) - lbl.Height / 2));
        }
    }

    /// <summary>試算滑動面資訊卡 — 懸停時跟隨游標，釘選時置於圖面左上。</summary>
    void DrawTrialCardOverlay(DrawingContext dc, double pw, double ph,
        bool suppressHoverCard)
    {
        // The card shows the hover trial unless suppressed or trial surfaces are hidden, and
        // otherwise shows the pinned trial. When the hovered trial is also the pinned one,
        // cardPinned is true and the card uses the pinned layout.
        TrialSurfaceInfo cardTrial =
            !suppressHoverCard && _showTrialSurfaces && _hoverTrial != null
                ? _hoverTrial
                : _pinnedTrial;
        if (cardTrial == null) return;

        bool cardPinned = _pinnedTrial != null
            && cardTrial.KeyId == _pinnedTrial.KeyId;

        var lines = new List<(string txt, Brush br, bool bold)>
        {
            (SectionViewText.TrialCardHead(cardPinned, cardTrial.SourceLabel), Brushes.White, true),
            (SectionViewText.TrialCardFs(cardTrial.Fs, _minFs, cardTrial.Fs - _minFs),
                new SolidColorBrush(cardTrial.Fs >= _minFs
                    ? Color.FromRgb(165, 214, 167)
                    : Color.FromRgb(255, 171, 145)), true),
            (SectionViewText.TrialCardDepth(
                    cardTrial.MaxDepthM,
                    cardTrial.ArcPts[^1].X - cardTrial.ArcPts[0].X)
                + (cardTrial.Radius.HasValue
                    ? SectionViewText.TrialCardRadius(cardTrial.Radius.Value)
                    : ""),
                new SolidColorBrush(Color.FromRgb(224, 242, 241)), false)
        };
        if (cardTrial.IsShallowSkin)
            lines.Add((SectionViewText.TrialCardShallow,
                new SolidColorBrush(Color.FromRgb(255, 213, 79)), true));
        if (_boxGridStatsNote != null && cardPinned)
            lines.Add((_boxGridStatsNote,
                new SolidColorBrush(Color.FromRgb(129, 212, 250)), false));
        lines.Add((cardPinned
                ? SectionViewText.TrialCardUnpinHint
                : SectionViewText.TrialCardPinHint,
            new SolidColorBrush(Color.FromRgb(176, 190, 197)), false));

        var ft = lines.Select((x, i) => Text(x.txt, i == 0 ? 11.5 : 10.8, x.br, x.bold))
            .ToList();
        // The card size follows its text: width is the widest line plus 22, and height is the sum
        // of each line's height plus 2.5, plus 12.
        double cw = ft.Max(f => f.Width) + 22;
        double ch = ft.Sum(f => f.Height + 2.5) + 12;

        double lx, ty;
        // A hover card sits up and to the right of the cursor. It flips left if it would pass the
        // plot's right edge (ML + pw) and drops below the cursor if its top would fall under 40.
        // The Max(44, …) keeps the clamp range valid when the card is taller than the plot.
        if (!suppressHoverCard && _hoverTrial != null && !cardPinned)
        {
            lx = _hoverAt.X + 18;
            ty = _hoverAt.Y - ch - 12;
            if (lx + cw > ML + pw) lx = _hoverAt.X - cw - 18;
            if (ty < 40) ty = _hoverAt.Y + 18;
            lx = System.Math.Max(ML + 4, lx);
            ty = System.Math.Clamp(ty, 40 + 4, Math.Max(44, 40 + ph - ch - 4));
        }
        else
        {
            lx = ML + 8;
            // The pinned card is placed top-left and shifted down by 38 when _isDraft is set and
            // by 34 when _gridBoundaryHit is set.
            ty = 40 + (_isDraft ? 38 : 8) + (_gridBoundaryHit ? 34 : 0);
        }

        var box = new Rect(lx, ty, cw, ch);
        var borderCol = cardTrial.IsShallowSkin
            ? Color.FromRgb(255, 179, 0)
            : Color.FromRgb(77, 208, 225);
        dc.DrawRoundedRectangle(
            new SolidColorBrush(Color.FromArgb(232, 30, 41, 59)),
            new Pen(new SolidColorBrush(borderCol), 1.3),
            box, 6, 6);

        double y = ty + 6;
        foreach (var f in ft)
        {
            dc.DrawText(f, new Point(lx + 11, y));
            y += f.Height + 2.5;
        }

        // The same summary text is also pushed into _overlayNotes.
        _overlayNotes.Add("試算滑動面："
            + FormatTrialSummary(cardTrial, cardPinned));
    }

}
