/*
 * Draws engineering cross-sections of a box culvert, a rectangular tank and a trapezoidal lined
 * channel, and runs the view's zoom-and-pulse highlight and its overlay layer. LoadTankSection and
 * LoadChannelSection clear the view, store a clamped spec tuple, set the world rectangle _w and
 * _view around the shape, and invalidate. Each of the three Render methods returns when its spec
 * is null. Otherwise it clips to the plot area, draws concrete and water through ToScreen, adds
 * dimension lines, then pops the clip before drawing title and footer text. SmoothZoomAndRedPulse
 * picks a target and starts a timer whose tick count, _secPulseTick, drives both the view
 * interpolation in StepSectionPulseFrame and the ring drawn by DrawGen2Wave3SectionOverlays. Small
 * helpers turn world-space point lists into StreamGeometry, some mirrored in x, and draw stress
 * bands and resultant arrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
    static readonly Color[] LightSoilColors =
    {
        Color.FromRgb(233, 220, 196), Color.FromRgb(215, 194, 158), Color.FromRgb(200, 179, 140),
        Color.FromRgb(188, 170, 164), Color.FromRgb(215, 204, 200)
    };
    static readonly Color[] DarkSoilColors =
    {
        Color.FromRgb(51, 41, 31), Color.FromRgb(61, 49, 35), Color.FromRgb(47, 41, 34),
        Color.FromRgb(43, 46, 52), Color.FromRgb(53, 47, 44)
    };

    /// <summary>
    /// World z grows upward from the underside of the bottom slab at z = 0. The clear opening runs
    /// from bot to bot + h, the roof top is at apexZ, and the ground surface is at baseZ, the cover
    /// depth above that. For example, w = 2, h = 1.5, wall = 0.25, top = bot = 0.3 and dep = 1 give
    /// half widths 1 and 1.25 and z levels 0.3, 1.8, 2.1 and 3.1.
    /// </summary>
    void RenderCulvert(DrawingContext dc)
    {
        (string n, double w, double h, double wall, double top, double bot, double dep)? c = _culvertSpec;
        if (!c.HasValue) { return; }
        (string n, double w, double h, double wall, double top, double bot, double dep) = c.GetValueOrDefault();
        double itemW = ActualWidth; double itemH = ActualHeight;
        var palInk = (SolidColorBrush)InkBrush;
        var palMuted = (SolidColorBrush)MutedBrush;
        double hw = w * 0.5, outHW = hw + wall, groundZ = 0; double botZ = bot, topZ = bot + h, apexZ = topZ + top, baseZ = apexZ + dep;
        // Clips to the plot area between the ML/MR margins and the 36 px title band and 40 px
        // footer band, widened by a few pixels. Math.Max keeps at least 10 px on a tiny control.
        // Title and footer are drawn after Pop, so they stay outside this clip.
        dc.PushClip(new RectangleGeometry(new Rect(ML - 4, 36, Math.Max(10, itemW - ML - MR + 8), Math.Max(10, itemH - 40 - 40 + 8))));
        var tri = new StreamGeometry();
        using (StreamGeometryContext g = tri.Open())
        {
            g.BeginFigure(ToScreen(_w.Left, baseZ), true, true); // use plot extent (main).Left/Right; close over earth
            g.LineTo(ToScreen(_w.Right, baseZ), true, false);
            g.LineTo(ToScreen(_w.Right, _w.Y), true, false);
            g.LineTo(ToScreen(_w.Left, _w.Y), true, false);
        }
        // Backfill is drawn first so the culvert drawn next covers it.
        dc.DrawGeometry(Fill("backfill", SoilColors[0], HatchInk), new Pen(GroundLineBrush, 1.6 * _presentationScale), tri);
        var outer = new RectangleGeometry(new Rect(ToScreen(-outHW, apexZ), ToScreen(outHW, groundZ)));
        var inner = new RectangleGeometry(new Rect(ToScreen(-hw, topZ), ToScreen(hw, botZ)));
        // The wall ring is the outer rectangle with the clear opening excluded, so it can be
        // filled and stroked as one shape.
        var wall_ = new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner);
        var ps = new Pen(palInk, 1.8 * _presentationScale);
        // The opening is painted white before the wall so the backfill hatch does not show inside
        // the barrel.
        dc.DrawGeometry(Brushes.White, null, inner); dc.DrawGeometry(Fill("concrete", ConcreteBg, ConcreteInk), ps, wall_);
        DimH(dc, -hw, hw, botZ, groundZ - 0.22 * (apexZ - groundZ), SectionViewText.CulvertClearWidth(w), palInk, null, "clear_width_m", w);
        DimV(dc, botZ, topZ, -outHW, -outHW - 0.25 * w, SectionViewText.CulvertClearHeight(h), palInk, "clear_height_m", h);
        DimH(dc, hw, outHW, topZ, apexZ + 0.14 * h, SectionViewText.CulvertWall(wall), palInk, null, "wall_m", wall);
        DimV(dc, topZ, apexZ, outHW, outHW + 0.20 * w, SectionViewText.CulvertTopSlab(top), palInk, "top_slab_m", top);
        DimV(dc, 0, botZ, outHW, outHW + 0.36 * w, SectionViewText.CulvertBottomSlab(bot), palInk, "bottom_slab_m", bot);
        // Cover of 0.05 or less gets no dimension line.
        if (dep > 0.05) { DimV(dc, apexZ, baseZ, 0, -hw * 0.4, SectionViewText.CulvertCover(dep), palInk, "cover_m", dep); }
        dc.Pop();
        dc.DrawText(Text(SectionViewText.CulvertTitle(n) + SectionViewText.CulvertTitleHint, 13.5, palInk, true), new Point(ML, 10));
        // The footer receives the outer width 2·outHW and the total structure height apexZ, along
        // with the cover.
        dc.DrawText(Text(SectionViewText.CulvertFooter(2 * outHW, apexZ, dep), 11.5, palMuted, false), new Point(ML, itemH - 40 + 10));
    }

    /// <summary>
    /// A negative waterDepthM selects 80 % of innerH. Widths and heights are floored at 0.8 and
    /// thicknesses at 0.15, while water depth is clamped to [0, innerH] using innerH as passed. The
    /// world rect spans 1.8 times the outer width, centred on x = 0, and 1.75 times the outer
    /// height, starting 0.45 of it below z = 0. With innerW 4 and wallT 0.3, geoW = 4.6, so x runs
    /// from -4.14 over a width of 8.28.
    /// </summary>
    public void LoadTankSection(string name, double innerW, double innerH, double wallT = 0.3, double baseT = 0.4, double waterDepthM = -1)
    { Clear(); _tankMode = true; double wd = waterDepthM >= 0 ? waterDepthM : innerH * 0.8;
        _tankSpec = (name, Math.Max(0.8, innerW), Math.Max(0.8, innerH), Math.Max(0.15, wallT), Math.Max(0.15, baseT), Math.Clamp(wd, 0, innerH));
        _title = SectionViewText.TankTitle(name); double geoW = _tankSpec.Value.Item2 + 2 * _tankSpec.Value.Item4, geoH = _tankSpec.Value.Item3 + _tankSpec.Value.Item5; _w = _view = new Rect(-geoW * 0.9, -geoH * 0.45, geoW * 1.8, geoH * 1.75); InvalidateVisual();
    }

    /// <summary>
    /// z = 0 is the underside of the base, bt is the floor and zTop is the rim.
    /// </summary>
    void RenderTank(DrawingContext dc)
    {
        (string n, double inner, double h, double wt, double bt, double wd)? c = _tankSpec;
        if (!c.HasValue) { return; }
        (string n, double inner, double h, double wt, double bt, double wd) = c.GetValueOrDefault();
        double itemW = ActualWidth; double itemH = ActualHeight;
        var palInk = (SolidColorBrush)InkBrush; var palMuted = (SolidColorBrush)MutedBrush;
        double hw = inner * 0.5, outHW = hw + wt; double zTop = bt + h;
        dc.PushClip(new RectangleGeometry(new Rect(ML - 4, 36, Math.Max(10, itemW - ML - MR + 8), Math.Max(10, itemH - 40 - 40 + 8))));
        // Water is drawn before the walls so the concrete outline sits over its edges, and only
        // when its depth exceeds 0.02.
        if (wd > 0.02) { var wr = new Rect(ToScreen(-hw, bt + wd), ToScreen(hw, bt)); dc.DrawRectangle(CanvasThemePalette.Brush(75, 0x38, 0xBD, 0xF8), new Pen(WaterBrush, 1.4) { DashStyle = DashStyles.Dash }, wr); }
        // Eight vertices trace the wall and base as one closed U outline: across the left rim,
        // down the inner face, along the floor, up and across the right rim, then down the right
        // outer face and back along the underside.
        var pts = new[] { new Point(-outHW, zTop), new Point(-hw, zTop), new Point(-hw, bt), new Point(hw, bt), new Point(hw, zTop), new Point(outHW, zTop), new Point(outHW, 0), new Point(-outHW, 0) };
        var wall = new StreamGeometry();
        using (StreamGeometryContext g = wall.Open()) { g.BeginFigure(ToScreen(pts[0].X, pts[0].Y), true, true); foreach (Point p in pts.Skip(1)) { g.LineTo(ToScreen(p.X, p.Y), true, false); } }
        dc.DrawGeometry(Fill("concrete", ConcreteBg, ConcreteInk), new Pen(palInk, 1.8 * _presentationScale), wall);
        DimH(dc, -hw, hw, 0, -0.24 * zTop, SectionViewText.TankInnerWidth(inner), palInk, null, "width_m", inner);
        DimV(dc, bt, zTop, -outHW, -outHW - 0.18 * inner, SectionViewText.TankDepth(h), palInk, "height_m", h);
        DimH(dc, hw, outHW, zTop, zTop + 0.12 * h, SectionViewText.TankWall(wt), palInk, null, "wall_m", wt);
        DimV(dc, 0, bt, outHW, outHW + 0.18 * inner, SectionViewText.TankBase(bt), palInk, "base_m", bt);
        dc.Pop();
        dc.DrawText(Text(SectionViewText.TankTitle(n) + SectionViewText.TankTitleHint, 13.5, palInk, true), new Point(ML, 10));
        // Freeboard is the clear height minus the water depth.
        double app = wd, free = h - wd;
        dc.DrawText(Text(SectionViewText.TankFooter(app, free), 11.5, palMuted, false), new Point(ML, itemH - 40 + 10));
    }

    /// <summary>
    /// A negative designDepthM selects 68 % of depthM before the clamp. sideSlope is the horizontal
    /// run per unit depth, floored at 0 for vertical sides. geoW is the lined top width B + 2·m·h +
    /// 2·lin: B = 2, h = 1.5, m = 0.5 and lin = 0.2 give 3.9, so x spans -3.315 over 6.63 and z
    /// runs from -0.825 over 2·h = 3.
    /// </summary>
    public void LoadChannelSection(string name, double bottomW, double depthM, double sideSlope = 0.5, double liningT = 0.2, double designDepthM = -1)
    { Clear(); _channelMode = true; double dd = designDepthM >= 0 ? designDepthM : depthM * 0.68;
        _channelSpec = (name, Math.Max(0.3, bottomW), Math.Max(0.3, depthM), Math.Max(0, sideSlope), Math.Max(0.1, liningT), Math.Clamp(dd, 0, depthM));
        _title = SectionViewText.ChannelTitle(name); double geoW = _channelSpec.Value.Item2 + 2 * _channelSpec.Value.Item4 * _channelSpec.Value.Item3 + 2 * _channelSpec.Value.Item5; _w = _view = new Rect(-geoW * 0.85, -_channelSpec.Value.Item3 * 0.55, geoW * 1.7, _channelSpec.Value.Item3 * 2); InvalidateVisual();
    }

    void RenderChannel(DrawingContext dc)
    {
        (string n, double B, double h, double mm, double lin, double dd)? c = _channelSpec;
        if (!c.HasValue) { return; }
        (string n, double B, double h, double mm, double lin, double dd) = c.GetValueOrDefault();
        double itemW = ActualWidth; double itemH = ActualHeight;
        var palInk = (SolidColorBrush)InkBrush; var palMuted = (SolidColorBrush)MutedBrush;
        // hb is half the bed width and ht is the half width at the top of the ditch; with the
        // numbers above, ht = 1 + 0.5·1.5 = 1.75.
        double hb = B * 0.5, ht = hb + mm * h;
        dc.PushClip(new RectangleGeometry(new Rect(ML - 4, 36, Math.Max(10, itemW - ML - MR + 8), Math.Max(10, itemH - 40 - 40 + 8))));
        // The water trapezoid runs from the bed up to the design depth, where its half width is hb
        // + m·dd; it is skipped at depths of 0.01 or less.
        if (dd > 0.01) { double wt2 = hb + mm * dd; var wr = new StreamGeometry(); using (StreamGeometryContext g = wr.Open()) { g.BeginFigure(ToScreen(-wt2, dd), true, true); g.LineTo(ToScreen(wt2, dd), true, false); g.LineTo(ToScreen(hb, 0), true, false); g.LineTo(ToScreen(-hb, 0), true, false); } dc.DrawGeometry(CanvasThemePalette.Brush(80, 0x38, 0xBD, 0xF8), new Pen(WaterBrush, 1.4) { DashStyle = DashStyles.Dash }, wr); }
        // The lining polygon follows the inner trapezoid. Its top is extended outward by lin at z
        // = h, and its underside sits at z = -lin with outer corners at ±(hb + lin).
        var pts = new[] { new Point(-ht - lin, h), new Point(-ht, h), new Point(-hb, 0), new Point(hb, 0), new Point(ht, h), new Point(ht + lin, h), new Point(hb + lin, -lin), new Point(-hb - lin, -lin) };
        var s = new StreamGeometry();
        using (StreamGeometryContext g = s.Open()) { g.BeginFigure(ToScreen(pts[0].X, pts[0].Y), true, true); foreach (Point p in pts.Skip(1)) { g.LineTo(ToScreen(p.X, p.Y), true, false); } }
        dc.DrawGeometry(Fill("concrete", ConcreteBg, ConcreteInk), new Pen(palInk, 1.8 * _presentationScale), s);
        DimH(dc, -hb, hb, -lin, -lin - 0.25 * h, SectionViewText.ChannelBottomWidth(B), palInk, null, "bottom_width_m", B);
        DimV(dc, 0, h, -ht - lin, -ht - lin - 0.22 * B, SectionViewText.ChannelDepth(h), palInk, "ditch_depth_m", h);
        DimH(dc, ht, ht + lin, h, h + 0.14 * h, SectionViewText.ChannelLining(lin), palInk, null, "lining_thickness_m", lin);
        dc.Pop();
        dc.DrawText(Text(SectionViewText.ChannelTitle(n) + SectionViewText.ChannelTitleHint, 13.5, palInk, true), new Point(ML, 10));
        // The footer receives the design depth, the side slope and the freeboard h - dd.
        dc.DrawText(Text(SectionViewText.ChannelFooter(dd, mm, h - dd), 11.5, palMuted, false), new Point(ML, itemH - 40 + 10));
    }

    /// <summary>
    /// The target falls back in order: the explicit point, then the first geometry warning, then
    /// the middle point by index of the governing surface, then the centre of _w, and finally the
    /// origin.
    /// </summary>
    public void SmoothZoomAndRedPulse(Point? targetWorld = null, string label = null)
    {
        Point tgt;
        if (targetWorld.HasValue) { tgt = targetWorld.Value; }
        else if (_geoWarnings.Count > 0) { tgt = _geoWarnings[0].Item1; }
        else
        {
            Surf? gov = _surfs.FirstOrDefault(s => s.Governing);
            if (gov?.Pts is { Length: > 0 } pts) { tgt = gov.Pts[gov.Pts.Length / 2]; }
            else if (!_w.IsEmpty) { tgt = new Point(_w.X + _w.Width * 0.5, _w.Y + _w.Height * 0.5); }
            else { tgt = new Point(0, 0); }
        }
        // Restarts the tick count and completed cycles, and counts this trigger in
        // RedPulseTriggerCount.
        _secPulseWorld = tgt; _secPulseLabel = label ?? SectionViewText.PulseDefaultLabel; _secPulseTick = 0; RedPulseTriggerCount++; CompletedRedPulseCycles = 0;
        if (!_w.IsEmpty)
        {
            // The target view is 62 % of _w in each dimension, at least 4 by 3, centred on the
            // target; a 20 × 10 world gives 12.4 × 6.2.
            double cw = Math.Max(4, _w.Width * 0.62); double ch = Math.Max(3, _w.Height * 0.62);
            _secAnimStartView = _view.IsEmpty ? _w : _view;
            _secAnimTargetView = new Rect(tgt.X - cw * 0.5, tgt.Y - ch * 0.5, cw, ch);
        }
        // Before layout or with no view, jumps straight to the target, reports all three cycles
        // done and starts no timer.
        if (ActualWidth <= 1 || ActualHeight <= 1 || _view.IsEmpty)
        {
            if (!_secAnimTargetView.IsEmpty) { _view = _secAnimTargetView; }
            CompletedRedPulseCycles = 3; return;
        }
        // Any running pulse timer is stopped first so only one timer advances _secPulseTick.
        _secPulseTimer?.Stop();
        _secPulseTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(22), DispatcherPriority.Render,
            (_, _) => StepSectionPulseFrame(), Dispatcher);
        _secPulseTimer.Start();
        // Draws the first frame now rather than after the first 22 ms interval.
        StepSectionPulseFrame();
    }

    /// <summary>Tests only: drain the section pulse without a real timer/frame clock.</summary>
    public void CompletePulseImmediatelyForTest()
    {
        if (!_secPulseWorld.HasValue) { return; }
        // Loops until StepSectionPulseFrame stops the timer at tick 36. When no timer was started,
        // as on the immediate-jump path, nothing runs.
        while (_secPulseTimer?.IsEnabled == true) { StepSectionPulseFrame(); }
    }

    void StepSectionPulseFrame()
    {
        _secPulseTick++;
        int zoomFrames = 10;
        if (_secPulseTick <= zoomFrames && !_secAnimTargetView.IsEmpty)
        {
            double t = (double)_secPulseTick / zoomFrames;
            // Ease-out cubic: t = 0.5 gives e = 0.875, and tick 10 gives e = 1, landing exactly on
            // the target view.
            double e = 1.0 - Math.Pow(1.0 - t, 3.0);
            _view = new Rect(
                _secAnimStartView.X + (_secAnimTargetView.X - _secAnimStartView.X) * e,
                _secAnimStartView.Y + (_secAnimTargetView.Y - _secAnimStartView.Y) * e,
                _secAnimStartView.Width + (_secAnimTargetView.Width - _secAnimStartView.Width) * e,
                _secAnimStartView.Height + (_secAnimTargetView.Height - _secAnimStartView.Height) * e);
            InvalidateVisual();
        }
        // Cycles are counted in whole SecTicksPerPulse blocks, capped at 3.
        CompletedRedPulseCycles = Math.Min(3, _secPulseTick / SecTicksPerPulse);
        RenderOverlay();
        // Tick 36 ends the pulse. The overlay draws the ring only below 36, so the extra
        // RenderOverlay clears it.
        if (_secPulseTick >= 36) { _secPulseTimer?.Stop(); CompletedRedPulseCycles = 3; RenderOverlay(); }
    }

    /// <summary>
    /// Draws three independent layers in order: the hovered editable dimension highlight, the
    /// ruler, and the pulse ring.
    /// </summary>
    void DrawGen2Wave3SectionOverlays(DrawingContext dc, Rect plotClip)
    {
        bool dark = IsDarkCanvas;
        // The index is range-checked because the hover index and the dimension list are kept
        // separately.
        if (_hoveredEditableDimIdx >= 0 && _hoveredEditableDimIdx < _editableDims.Count)
        {
            Rect r = _editableDims[_hoveredEditableDimIdx].HitRectScreen;
            r.Inflate(4, 2);
            var hb = new SolidColorBrush(Color.FromArgb(0x4E, 0x38, 0xBD, 0xF8));
            var hp = new Pen(new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)), 1.6);
            dc.DrawRoundedRectangle(hb, hp, r, 4, 4);
            FormattedText tip = Text(SectionViewText.EditDimTip, 9.5, new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)), true);
            dc.DrawRoundedRectangle(HaloBgBrush, null, new Rect(r.Right + 4, r.Top, tip.Width + 8, tip.Height + 2), 3, 3);
            dc.DrawText(tip, new Point(r.Right + 8, r.Top + 1));
        }
        if (_rulerStartWorld is Point wsw)
        {
            Point? wew = _rulerEndWorld;
            // With no fixed end point, the ruler follows the hovered pointer while ruler mode is
            // on.
            if (!wew.HasValue && _rulerMode && _rulerHoverScreen is Point hv) { wew = ToWorld(hv); }
            // A ruler shorter than 1e-6 on both axes is not measured or drawn.
            if (wew is Point wp && (Math.Abs(wp.X - wsw.X) > 1e-6 || Math.Abs(wp.Y - wsw.Y) > 1e-6))
            {
                SectionRulerResult sec = CanvasRulerMath.MeasureSection(wsw, wp);
                // LastRulerResult is updated as a side effect of rendering, so it holds the last
                // measurement drawn.
                LastRulerResult = sec;
                CanvasRulerMath.DrawSectionRulerOverlay(dc, ToScreen(wsw.X, wsw.Y), ToScreen(wp.X, wp.Y), sec,
                    dark, (s, sz, br, b) => Text(s, sz, br, b), plotClip);
            }
        }
        if (_secPulseWorld is Point pw)
        {
            int lingerTicks = 36;
            // The ring shows on ticks 1 through 35, matching the stop at tick 36 in
            // StepSectionPulseFrame.
            if (_secPulseTick > 0 && _secPulseTick < lingerTicks)
            {
                // pulseIdx is the SecTicksPerPulse block the tick falls in, capped at 2, so at
                // most three rings are requested; local is the tick within that block.
                int pulseIdx = Math.Min(2, (_secPulseTick - 1) / SecTicksPerPulse);
                int local = (_secPulseTick - 1) % SecTicksPerPulse;
                double phase = local / 11.0;
                CanvasRulerMath.DrawRedPulseRing(dc, ToScreen(pw.X, pw.Y), phase, pulseIdx + 1,
                    _secPulseLabel, dark, (s, sz, br, b) => Text(s, sz, br, b));
            }
        }
    }

    /// <summary>
    /// X must strictly increase along the polyline. Each violation adds a warning at the offending
    /// vertex with a 1-based index: X = 0, 2, 2, 5 gives one warning at i = 2, reported as point 3.
    /// Null or single-point input adds nothing. These warnings are SmoothZoomAndRedPulse's default
    /// target.
    /// </summary>
    void CheckPolyline(string label, Point[]? pts)
    {
        if (pts == null || pts.Length < 2) { return; }
        for (int i = 1; i < pts.Length; i++)
        {
            if (pts[i].X <= pts[i - 1].X)
            {
                _geoWarnings.Add((pts[i], SectionViewText.GeoWarnNotIncreasing(label, i + 1, pts[i].X, pts[i - 1].X)));
            }
        }
    }

    Point StressToScreen(double x, double z, ref StressBandScope a) => ToScreen(x, z);
    /// <summary>
    /// Builds a closed band. It starts at lo of the first row, runs along hi through the rows in
    /// list order, then returns along lo in reverse. Each x is xbAll + value·kscale at the row's Z.
    /// It needs at least two rows and _showStress, and records "stress" in DrawnLayers only when it
    /// draws.
    /// </summary>
    void DrawStressBand(Func<(double, double, double, double), double> lo, Func<(double, double, double, double), double> hi, Color col, ref StressBandScope a)
    {
        if (a.prof.Count < 2 || !_showStress) { return; }
        DrawnLayers.Add("stress");
        var g = new StreamGeometry();
        using (StreamGeometryContext k = g.Open())
        {
            k.BeginFigure(StressToScreen(a.xbAll + lo(a.prof[0]) * a.kscale, a.prof[0].Item1, ref a), true, true);
            foreach ((double z, double lo0, double hi0, double wb0) in a.prof) { k.LineTo(StressToScreen(a.xbAll + hi((z, lo0, hi0, wb0)) * a.kscale, z, ref a), true, false); }
            foreach ((double z, double lo0, double hi0, double wb0) in a.prof.AsEnumerable().Reverse()) { k.LineTo(StressToScreen(a.xbAll + lo((z, lo0, hi0, wb0)) * a.kscale, z, ref a), true, false); }
        }
        // The outline reuses the fill colour's RGB at alpha 0xC8.
        a.dc.DrawGeometry(new SolidColorBrush(col), new Pen(new SolidColorBrush(Color.FromArgb(0xC8, col.R, col.G, col.B)), 0.8), g);
    }

    /// <summary>
    /// Negates x, mirroring the point about x = 0.
    /// </summary>
    Point MirroredToScreen(double x, double z, ref SedimentSurface a) => ToScreen(-x, z);
    /// <summary>
    /// The first tuple begins a filled, closed figure and the rest add line segments; empty input
    /// yields an empty geometry.
    /// </summary>
    StreamGeometry MirroredGeometry(IEnumerable<(double, double)> pts, ref SedimentSurface a)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext k = g.Open())
        {
            bool first = true;
            foreach ((double x, double z) in pts) { if (first) { k.BeginFigure(MirroredToScreen(x, z, ref a), true, true); first = false; } else { k.LineTo(MirroredToScreen(x, z, ref a), true, false); } }
            return g;
        }
    }
    /// <summary>
    /// z equals hm at x = m2·hm and rises by ta for each unit that x decreases. hm = 2, m2 = 3 and
    /// ta = 0.1 give 2 at x = 6 and 2.2 at x = 4.
    /// </summary>
    double SlopeZ(double x, ref SedimentSurface a) => a.hm + (a.m2 * a.hm - x) * a.ta;
    Point MirrorToScreen(double x, double z) => ToScreen(-x, z);
    StreamGeometry MirrorGeometry(IEnumerable<(double, double)> pts)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext k = g.Open())
        {
            bool first = true;
            foreach ((double x, double z) in pts) { if (first) { k.BeginFigure(MirrorToScreen(x, z), true, true); first = false; } else { k.LineTo(MirrorToScreen(x, z), true, false); } }
            return g;
        }
    }
    Point PlotToScreen(double x, double z) => ToScreen(x, z);
    /// <summary>
    /// closed sets both the filled and the closed flags, so false yields an open, unfilled
    /// polyline.
    /// </summary>
    StreamGeometry PlotGeometry(IEnumerable<(double, double)> pts, bool closed = true)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext k = g.Open())
        {
            bool first = true;
            foreach ((double x, double z) in pts) { if (first) { k.BeginFigure(PlotToScreen(x, z), closed, closed); first = false; } else { k.LineTo(PlotToScreen(x, z), true, false); } }
            return g;
        }
    }

    Point ResultantToScreen(double x, double z, ref ResultantScope a) => ToScreen(x, z);
    /// <summary>
    /// As PlotGeometry, but takes Points and maps them through ResultantToScreen.
    /// </summary>
    StreamGeometry ResultantGeometry(IEnumerable<Point> pts, bool closed, ref ResultantScope a)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext k = g.Open())
        {
            bool first = true;
            foreach (Point p in pts) { if (first) { k.BeginFigure(ResultantToScreen(p.X, p.Y, ref a), closed, closed); first = false; } else { k.LineTo(ResultantToScreen(p.X, p.Y, ref a), true, false); } }
            return g;
        }
    }

    void DrawResultant(string label, JsonElement an, double xa, double xb, double z, Brush br, ref ResultantScope a)
    {
        // Returns without drawing when the analysis lacks a resultant_point array.
        if (!an.TryGetProperty("resultant_point", out JsonElement d) || d.ValueKind != JsonValueKind.Array) { return; }
        // With stress shown, shades the middle third of the base between xa + base/3 and xa +
        // 2·base/3, spanning ±3 % of a.hgt around z; xa = 0 and xb = 3 give 1 to 2.
        Point pt = Pt(d); double base_ = xb - xa; if (_showStress) { double lo2 = xa + base_ / 3, hi2 = xa + 2 * base_ / 3; a.dc.DrawRectangle(a.midThirdFill, new Pen(a.green, 0.8), new Rect(ResultantToScreen(lo2, z + 0.03 * a.hgt, ref a), ResultantToScreen(hi2, z - 0.03 * a.hgt, ref a))); }
        // The arrow points down onto the resultant from 36 px above it, and a dot marks the point.
        var pn = ResultantToScreen(pt.X, pt.Y, ref a); Arrow(a.dc, new Point(pn.X, pn.Y - 36), pn, br, 2.0, 9.0); a.dc.DrawEllipse(br, new Pen(HandleFillBrush, 1.2), pn, 4.5, 4.5);
        // The label ends 7 px left of the point. Resultants records each label with its world
        // point.
        string q = SectionViewText.ResultantText(label, Num(an, "normal_kn"), Num(an, "eccentricity_m")); var tq = Text(q, 10.5, br, true); Halo(a.dc, tq, new Point(pn.X - 7 - tq.Width, pn.Y - 30)); Resultants.Add((q, pt));
    }

    /// <summary>Locals that RenderWall's FillEnvelope shares with DrawStressBand.</summary>
    struct StressBandScope { public DrawingContext dc; public List<(double Z, double Earth, double Sur, double Water)> prof; public double xbAll, kscale; }
    /// <summary>Sediment surface of RenderDam: height hm at the upstream face (slope m2), rising at tan ta.</summary>
    struct SedimentSurface { public double hm, m2, ta; }
    /// <summary>Locals that RenderGabion's WorldPolygon and DrawResultant share.</summary>
    struct ResultantScope { public DrawingContext dc; public Brush midThirdFill, green; public double hgt; }

    /// <summary>
    /// Returns an em dash when Num yields NaN or infinity; otherwise formats with f in the current
    /// culture.
    /// </summary>
    internal static string FormatNum(JsonElement e, string key, string f)
    {
        double v = Num(e, key); return double.IsFinite(v) ? v.ToString(f) : "—";
    }
}
