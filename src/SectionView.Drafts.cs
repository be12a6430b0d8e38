/*
 * Builds and paints section drafts for a WPF element: a retaining wall rendered from precomputed
 * wall bodies, plus a dam and a detention pond whose loaders derive world bounds. Each loader
 * calls Clear, sets its mode flags and sketch, records geometry warnings at world points, sets the
 * world rectangle `_w`, picks the view and requests a redraw. The render methods clip to the plot
 * area, draw soil fills, structure, water, loads and dimensions, draw the warnings, then pop the
 * clip. Title, footer and legend are drawn after the pop, outside the plot area.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
    private void RenderWallDraft(DrawingContext dc)
    {
        double ActualW() => ActualWidth;
        double ActualH() => ActualHeight;
        Point LP(double x, double y) => ToScreen(x, y);
        StreamGeometry Poly(params Point[] pts) => PlotGeometry(pts.Select(p => (p.X, p.Y)));
        var ss = _wallSketch;
        if (ss == null || _wallBodies.Count == 0 || _w.IsEmpty) return;
        var ink = InkBrush;
        var mut = MutedBrush;
        var wat = WaterBrush;
        var wood = OrangeBrush;

        // Extents use only non-back bodies, so backfill polygons never widen the wall's measured
        // base B or height H.
        var all = _wallBodies.Where(b => !b.Back).SelectMany(b => b.Pts).ToList();
        double minX = all.Min(p => p.X), xb = all.Max(p => p.X), ztop = all.Max(p => p.Y);
        // Includes 0 so the dimension rows below always sit under both the ground line and any
        // body that dips below it.
        double ymin = Math.Min(0, _wallBodies.Min(b => b.Pts.Min(p => p.Y)));
        // The 0.5 floor keeps the offsets of the backfill and dimension lines visible for very
        // narrow walls.
        double spanX = Math.Max(xb - minX, 0.5);
        // The backfill extends 0.95 span past the heel, e.g. minX 0 and xb 3 give spanX 3 and xr
        // 5.85.
        double xr = xb + 0.95 * spanX;
        double slope = Math.Tan(ss.BackfillSlopeDeg * Math.PI / 180.0);

        // Clip box is the element minus the left and right margins and 40 px top and bottom bands,
        // padded by 4 px on each side.
        dc.PushClip(new RectangleGeometry(new Rect(ML - 4, 36, ActualW() - ML - MR + 8, ActualH() - 40 - 40 + 8)));

        dc.DrawGeometry(Fill("soil", SubsoilBg, HatchInk), null, Poly(
            new Point(_w.Left, 0), new Point(_w.Right, 0), new Point(_w.Right, _w.Y), new Point(_w.Left, _w.Y)));
        double yHeel = _wallBodies.Max(b => b.Pts[0].Y);
        // The backfill surface rises from the highest first point of any body by the slope over
        // the run to xr, e.g. yHeel 4, run 2.85, 10° gives about 4.50.
        double yR = yHeel + (xr - xb) * slope;
        dc.DrawGeometry(Fill("backfill", SoilColors[0], HatchInk), new Pen(mut, .8), Poly(
            new Point(xb, 0), new Point(xr, 0), new Point(xr, yR), new Point(xb, yHeel)));

        if (ss.PassiveDepth > .001)
        {
            // Passive soil is capped at the wall height so the fill in front never rises above the
            // wall top.
            double pd = Math.Min(ss.PassiveDepth, ztop);
            dc.DrawGeometry(Fill("soil", SoilColors[1], HatchInk), new Pen(mut, .8), Poly(
                new Point(_w.Left, 0), new Point(minX, 0), new Point(minX, pd), new Point(_w.Left, pd)));
            DimV(dc, 0, pd, minX, minX - .14 * spanX, SectionViewText.EmbedDepthDim(pd), mut);
        }

        // Sorting on !Back puts back (soil) bodies first, so concrete is painted over them and
        // keeps its heavier outline.
        foreach (var b in _wallBodies.OrderBy(x => !x.Back))
        {
            var pts = b.Pts;
            var soil = b.Back;
            dc.DrawGeometry(soil ? Fill("backfill", SoilColors[0], HatchInk) : Fill("concrete", ConcreteBg, ConcreteInk),
                new Pen(soil ? mut : ink, soil ? .9 : 1.5), Poly(pts));
        }

        var c0 = LP(0, 0); dc.DrawEllipse(HandleFillBrush, new Pen(wood, 1.8), c0, 4.5, 4.5);
        { var ft = Text(SectionViewText.OriginMarker, 10, wood, true); Halo(dc, ft, new Point(c0.X - ft.Width - 6, c0.Y + 4)); }
        if (ss.WaterHeight > .001)
        {
            // Only the drawn line is capped at 1.15 × wall height; the label still reports the
            // full WaterHeight.
            double yw = Math.Min(ss.WaterHeight, ztop * 1.15);
            dc.DrawLine(new Pen(wat, 1.5) { DashStyle = DashStyles.Dash }, LP(xb, yw), LP(xr, yw));
            var tw = Text(SectionViewText.WaterLevelHw(ss.WaterHeight), 10.5, wat, true);
            Halo(dc, tw, new Point(LP(xr, yw).X - tw.Width - 6, LP(xr, yw).Y - tw.Height - 3));
        }

        if (ss.SurchargeKpa > .001)
        {
            // For a gravity wall the load starts at the heel; otherwise it starts at Toe +
            // StemTop.
            double qx0 = string.Equals(ss.Type, "gravity", StringComparison.OrdinalIgnoreCase)
                ? xb : ss.Toe + ss.StemTop;
            for (int k = 0; k <= 4; k++)
            {
                // k runs 0..4, giving five arrows evenly spaced from qx0 to xr, each ending on the
                // sloped surface.
                double px = qx0 + (xr - qx0) * k / 4.0;
                double py = ztop + Math.Max(0, px - xb) * slope;
                var a = LP(px, py);
                Arrow(dc, new Point(a.X, a.Y - 22), a, wood, 1.5, 6);
            }
            var qt = Text(SectionViewText.SurchargeQ(ss.SurchargeKpa), 10.5, wood, true);
            var qc = LP((qx0 + xr) / 2, ztop + (xr - xb) * .5 * slope);
            Halo(dc, qt, new Point(qc.X - qt.Width / 2, qc.Y - 38));
        }

        DimV(dc, 0, ztop, minX, minX - .34 * spanX, $"H = {ztop:0.00} m", ink);
        // Two dimension rows hang below the lowest point: segment dimensions at 0.12 H and the
        // overall base at 0.27 H.
        double yd1 = ymin - .12 * ztop, yd2 = ymin - .27 * ztop;
        DimH(dc, minX, xb, ymin, yd2, $"B = {xb - minX:0.00} m", ink);
        // The check on Pts below treats a missing label match as a default entry with null points.
        var front = _wallBodies.FirstOrDefault(b => !b.Back && b.Label.Contains("牆身"));
        var toe = _wallBodies.FirstOrDefault(b => !b.Back && b.Label.Contains("底版"));
        if (front.Pts != null && toe.Pts != null)
        {
            double zs0 = front.Pts.Min(p => p.Y);
            // Points at the front body's lowest Y form its bottom edge, whose ends split the base
            // into toe, stem and heel segments.
            var toep = front.Pts.Where(p => Math.Abs(p.Y - zs0) < 1e-6).ToList();
            double xt0 = toep.Min(p => p.X), xrf = toep.Max(p => p.X);
            // Toe and heel dimensions are skipped when their length is near zero; the stem bottom
            // is always drawn.
            if (xt0 > minX + 1e-4) DimH(dc, minX, xt0, ymin, yd1, SectionViewText.DimToe(xt0 - minX), ink, $"{xt0 - minX:0.00}", "toe_m");
            DimH(dc, xt0, xrf, ymin, yd1, SectionViewText.DimStem(xrf - xt0), ink, $"{xrf - xt0:0.00}", "stem_bottom_m");
            if (xb - xrf > 1e-4) DimH(dc, xrf, xb, ymin, yd1, SectionViewText.DimHeel(xb - xrf), ink, $"{xb - xrf:0.00}", "heel_m");
            // Thickness is taken as the toe body's vertical extent and drawn from 0 up beside the
            // heel.
            double yt = toe.Pts.Max(p => p.Y) - toe.Pts.Min(p => p.Y);
            DimV(dc, 0, yt, xb, xb + .14 * spanX, $"t {yt:0.00}", ink);
            // Points above the bottom edge form the stem top; a width needs at least two of them.
            var top = front.Pts.Where(p => p.Y > zs0).ToList();
            if (top.Count >= 2) DimH(dc, top.Min(p => p.X), top.Max(p => p.X), ztop, ztop + .1 * ztop,
                SectionViewText.DimTop(top.Max(p => p.X) - top.Min(p => p.X)), mut);
        }

        var key = _wallBodies.FirstOrDefault(b => b.Label.Contains("止滑榫"));
        if (key.Pts != null)
        {
            double kx0 = key.Pts.Min(p => p.X), kx1 = key.Pts.Max(p => p.X), ky0 = key.Pts.Min(p => p.Y);
            // The key sits below the ground line, so its depth is -ky0 and the dimension runs from
            // ky0 up to 0.
            DimV(dc, ky0, 0, kx1, kx1 + .12 * spanX, SectionViewText.DimKeyDepth(-ky0), ink, "key_depth_m");
            // Key offset is measured from x = 0, the toe origin marked above, and is drawn only
            // when it is positive.
            if (kx0 > 1e-4) DimH(dc, 0, kx0, ky0, ky0 - .05 * ztop, SectionViewText.KeyFromToe(kx0), wood);
        }

        DrawDraftGeoWarnings(dc);
        // Popping after the warnings keeps them clipped, while the handles, title, footer and
        // legend drawn later can use the margins.
        dc.Pop();
        DrawEditHandles(dc);
        dc.DrawText(Text(_title, 14, ink, true), new Point(ML, 10));
        dc.DrawText(Text(SectionViewText.WallDraftFooter, 11.5, mut, false), new Point(ML, ActualH() - 40 + 10));
        double lx = ActualW() - MR + 14, ly = 40;
        dc.DrawText(Text(SectionViewText.LegendDraft, 12, ink, true), new Point(lx, ly)); ly += 20;
        LegendSwatch(dc, Hatches.Brush("concrete", ConcreteBg, ConcreteInk), lx, ly);
        dc.DrawText(Text(SectionViewText.LegendRcWall, 10.5, ink, false), new Point(lx + 28, ly + 1)); ly += 20;
        LegendSwatch(dc, Hatches.Brush("backfill", SoilColors[0], HatchInk), lx, ly);
        dc.DrawText(Text(SectionViewText.LegendBackfillBeta(ss.BackfillSlopeDeg), 10.5, ink, false), new Point(lx + 28, ly + 1)); ly += 22;
        dc.DrawEllipse(HandleFillBrush, new Pen(wood, 1.8), new Point(lx + 9, ly + 7), 4.5, 4.5);
        dc.DrawText(Text(SectionViewText.LegendToeOrigin, 10.5, ink, false), new Point(lx + 24, ly));
    }

    public void LoadDamDraft(string title, DamSketchData d, bool keepView = false)
    {
        var prevView = _view;
        // A previous view is reused only when asked for, one exists, and the control is already in
        // dam draft mode; prevView is read before Clear().
        bool keepV = keepView && !_view.IsEmpty && _damDraftMode;
        Clear();
        _damDraftMode = true;
        _isDraft = true;
        _damSketch = d;
        _title = title;
        // Floors keep a usable shape: Ha at least 0.5, crest at least 0.2, and slopes not
        // negative.
        double Ha = Math.Max(.50, d.Ha), cr = Math.Max(.20, d.Crest), us = Math.Max(0.0, d.DsSlope), ds = Math.Max(0.0, d.UsSlope);
        // Base length is crest plus both slope runs, e.g. cr 1, us 0.2, ds 0.5, Ha 5 give 1 + 0.7
        // × 5 = 4.5.
        double base0 = cr + (us + ds) * Ha;
        // With base0 4.5 the margins are max(2.475, 3) = 3 and max(1.575, 2.5) = 2.5.
        double leftOut = Math.Max(.55 * base0, 3.0), leftTail = Math.Max(.35 * base0, 2.5);
        double tailRise = Math.Max(0.0, d.BedSlope * d.DepositRatio);
        // Deposit height at the far edge rises by tailRise over the run from x = 0, e.g. Ha 5, ds
        // 0.5, leftOut 3, tailRise 0.02 give 5 + 5.5 × 0.02 = 5.11.
        double zTail = Ha + (ds * Ha + leftOut) * tailRise;
        // Warnings test the raw inputs, while the geometry above uses the clamped values.
        if (d.He > d.Ha + 1e-4)
            _geoWarnings.Add((new Point(-base0 / 2, Ha), SectionViewText.GeoWarnHeExceedsHa(d.He, d.Ha)));
        if (d.Crest <= 0)
            _geoWarnings.Add((new Point(-ds * Ha, Ha), SectionViewText.GeoWarnCrestNonPositive(d.Crest)));
        // The rectangle spans x from -base0 - leftTail to leftOut and starts 0.55 Ha plus any toe
        // key below zero.
        _w = new Rect(-base0 - leftTail, -.55 * Ha - Math.Max(0.0, d.ToeKey), base0 + leftOut + leftTail, zTail + .75 * Ha + Math.Max(0.0, d.ToeKey));
        _view = keepV ? prevView : _w;
        InvalidateVisual();
    }

    private void RenderDamDraft(DrawingContext dc)
    {
        double W() => ActualWidth;
        double H() => ActualHeight;
        Point LP(double x, double y) => MirrorToScreen(x, y);
        StreamGeometry Poly(params (double, double)[] pts) => MirrorGeometry(pts);
        var ss = _damSketch;
        if (ss == null || _w.IsEmpty) return;
        var ink = InkBrush;
        var mut = MutedBrush;
        var wood = BrownForceBrush;
        var wat = WaterBrush;

        // He is clamped into [0, Ha], so dryH, the part of Ha above the deposit, never goes
        // negative.
        double Ha = Math.Max(.50, ss.Ha), He = Math.Clamp(ss.He, 0, Ha), dryH = Math.Max(0, Ha - He);
        double cr = Math.Max(.20, ss.Crest), us = Math.Max(0, ss.DsSlope), ds = Math.Max(0, ss.UsSlope);
        double base0 = cr + (us + ds) * Ha;
        // The world rectangle edges are negated, e.g. _w from -7 to 3 gives dsFootX -3 and usFootX
        // 7.
        double dsFootX = -_w.Right, usFootX = -_w.Left;
        double tailRise = Math.Max(0, ss.BedSlope * ss.DepositRatio);

        dc.PushClip(new RectangleGeometry(new Rect(ML - 4, 36, W() - ML - MR + 8, H() - 40 - 40 + 8)));

        dc.DrawGeometry(Fill("soil", SubsoilBg, HatchInk), null,
            Poly((dsFootX, dryH), (usFootX, dryH), (usFootX, _w.Y), (dsFootX, _w.Y)));
        dc.DrawGeometry(Fill("sand_gravel", SoilColors[0], HatchInk), new Pen(wood, .8),
            Poly((ds * dryH, dryH), (ds * Ha, Ha), (dsFootX, Ha + (ds * Ha - dsFootX) * tailRise), (dsFootX, dryH)));
        dc.DrawGeometry(Fill("concrete", ConcreteBg, ConcreteInk), new Pen(ink, 1.5),
            Poly((0, 0), (base0, 0), (base0 - us * Ha, Ha), (ds * Ha, Ha)));

        if (ss.ToeKey > .001)
        {
            // Key width is 12% of the base held within [0.5, 1.2], e.g. base0 4.5 gives 0.54.
            double kw = Math.Min(1.20, Math.Max(.50, .12 * base0));
            dc.DrawGeometry(Fill("concrete", ConcreteBg, ConcreteInk), new Pen(ink, 1.3),
                Poly((base0 - kw, 0), (base0, 0), (base0, -ss.ToeKey), (base0 - kw, -ss.ToeKey)));
            DimV(dc, -ss.ToeKey, 0, -base0, -base0 - .08 * base0, SectionViewText.ToeKeyDepth(ss.ToeKey), wood);
        }

        dc.DrawLine(new Pen(wood, 1.1) { DashStyle = DashStyles.Dash }, LP(dsFootX, dryH), LP(usFootX, dryH));

        var s1 = Text(SectionViewText.UpstreamSlope(ds), 10.5, ink, true);
        Halo(dc, s1, LP(ds * Ha * .45, Ha * .52));
        var s2 = Text(SectionViewText.DownstreamSlope(us), 10.5, ink, true);
        var c2 = LP(base0 - us * Ha * .5, Ha * .52);
        Halo(dc, s2, new Point(c2.X - s2.Width - 6, c2.Y));

        DimV(dc, 0, Ha, -base0, -(base0 + .24 * (usFootX - base0)), $"Ha = {Ha:0.00} m", ink);
        if (dryH > .001)
        {
            // Nb and He stacked dimensions are drawn only when a dry height exists.
            DimV(dc, 0, dryH, -(base0 - us * dryH), -(base0 + .1 * (usFootX - base0)), $"Nb {dryH:0.00}", wood);
            DimV(dc, dryH, Ha, -(base0 - us * Ha), -(base0 + .1 * (usFootX - base0)), $"He {He:0.00}", wat);
        }
        DimH(dc, -(base0 - us * Ha), -(ds * Ha), Ha, Ha + .13 * Ha, $"t1 = {cr:0.00} m", ink);
        // The base dimension row drops below the toe key, if any, so it does not overlap the key.
        DimH(dc, -base0, 0, -Math.Max(0, ss.ToeKey), -Math.Max(0, ss.ToeKey) - .26 * Ha, $"L = {base0:0.00} m", ink);

        DrawDraftGeoWarnings(dc);
        dc.Pop();

        double lx = W() - MR + 12, ly = 40;
        dc.DrawText(Text(SectionViewText.SpillwaySketchTitle, 11.5, ink, true), new Point(lx, ly)); ly += 20;
        double bw = 182, bh = 74, bx0 = lx, by0 = ly;
        // The inset background follows the canvas theme.
        var bg = IsDarkCanvas ? CanvasThemePalette.Brush(24, 34, 48) : CanvasThemePalette.Brush(248, 250, 252);
        dc.DrawRoundedRectangle(bg, new Pen(mut, .8), new Rect(bx0, by0, bw, bh), 4, 4);
        // The spillway pictogram is a fixed trapezoid in pixel coordinates inside the 182 × 74
        // inset.
        var poly = new StreamGeometry();
        using (var gc = poly.Open())
        {
            gc.BeginFigure(new Point(bx0 + 10, by0 + 14), false, false);
            gc.LineTo(new Point(bx0 + 26, by0 + 14), true, false);
            gc.LineTo(new Point(bx0 + 38, by0 + 46), true, false);
            gc.LineTo(new Point(bx0 + bw - 38, by0 + 46), true, false);
            gc.LineTo(new Point(bx0 + bw - 26, by0 + 14), true, false);
            gc.LineTo(new Point(bx0 + bw - 10, by0 + 14), true, false);
        }
        dc.DrawGeometry(null, new Pen(ink, 1.6), poly);
        var desc = Text(SectionViewText.SpillwayBottom(ss.SpillwayBottom, ss.SpillwaySlope), 10, wat, true);
        dc.DrawText(desc, new Point(bx0 + 8, by0 + bh - 22));
        ly = by0 + bh + 14;
        LegendSwatch(dc, Hatches.Brush("concrete", ConcreteBg, ConcreteInk), lx, ly);
        dc.DrawText(Text(SectionViewText.LegendConcreteDam, 10.5, ink, false), new Point(lx + 28, ly + 1)); ly += 20;
        LegendSwatch(dc, Hatches.Brush("sand_gravel", SoilColors[0], HatchInk), lx, ly);
        dc.DrawText(Text(SectionViewText.PlannedSediment(tailRise), 10.5, ink, false), new Point(lx + 28, ly + 1));

        dc.DrawText(Text(_title + SectionViewText.DamUpstreamRight, 14, ink, true), new Point(ML, 10));
        dc.DrawText(Text(SectionViewText.DamDraftFooter, 11.5, mut, false), new Point(ML, H() - 40 + 10));
    }

    public void LoadPondDraft(string title, PondSketchData d, bool keepView = false)
    {
        var prevView = _view;
        // Same rule as the dam loader: keep the view only if asked, non-empty and already in pond
        // draft mode.
        bool keepV = keepView && !_view.IsEmpty && _pondDraftMode;
        Clear();
        _pondDraftMode = true;
        _isDraft = true;
        _pondSketch = d;
        _title = title;
        double yb = d.BottomElev;
        // Top is forced at least 0.4 above the bottom so depth hw stays positive even for bad
        // input.
        double ytop = Math.Max(yb + .4, d.TopElev);
        double hw = ytop - yb;
        double Wb = Math.Max(4.0, d.Width), sd = Math.Max(.1, d.SideSlope);
        // Bottom width widened by the slope run on both sides, e.g. Wb 6, sd 1.5, hw 2 give 6 + 6
        // = 12.
        double bot = Wb + 2 * sd * hw;
        if (d.TopElev <= d.BottomElev)
            _geoWarnings.Add((new Point(Wb / 2, yb), SectionViewText.GeoWarnPondTopBelowBottom(d.TopElev, d.BottomElev)));
        if (d.OrificeInvert is double oiY)
        {
            // Orifice diameter defaults to 0.3 when not given.
            double od = d.OrificeDia ?? .3;
            // Warning anchors sit on the right slope, x = Wb + sd × height above bottom.
            if (oiY < d.BottomElev - 1e-4)
                _geoWarnings.Add((new Point(Wb + sd * Math.Max(0, oiY - yb), oiY), SectionViewText.GeoWarnOrificeBelowBottom(oiY, d.BottomElev)));
            if (oiY + od > d.TopElev + 1e-4)
                _geoWarnings.Add((new Point(Wb + sd * (ytop - yb), ytop), SectionViewText.GeoWarnOrificeAboveTop(oiY + od, d.TopElev)));
            if (d.WeirCrest is double wc && oiY > wc + 1e-4)
                _geoWarnings.Add((new Point(Wb + sd * (ytop - yb), oiY), SectionViewText.GeoWarnOrificeAboveWeir(oiY, wc)));
        }
        // A weir crest at or below the bottom or above the top is flagged; its marker is clamped
        // into the drawn depth.
        if (d.WeirCrest is double wcY && (wcY <= d.BottomElev || wcY > d.TopElev + 1e-4))
            _geoWarnings.Add((new Point(Wb + sd * (ytop - yb), Math.Clamp(wcY, yb, ytop)), SectionViewText.GeoWarnWeirOutOfRange(wcY)));
        // The world box runs 0.22 × bot past the left slope, 1.48 × bot wide, and adds 0.48 depth
        // below the bottom over a 1.95-depth height.
        _w = new Rect(-sd * (ytop - yb) - bot * .22, yb - (ytop - yb) * .48, bot * 1.48, (ytop - yb) * 1.95);
        _view = keepV ? prevView : _w;
        InvalidateVisual();
    }
}
