/*
 * Draws a retaining-wall cross-section from the polygons in _wallBodies and the JSON result in
 * _wallCase. Inside a clip it draws, in order, the bodies, the ground line, stacked lateral
 * pressure bands, load arrows, the resultant, a base-pressure diagram below the wall, and
 * dimensions. It then pops the clip and adds edit handles, the title, a result summary and a
 * legend in the right margin. _xbAll and _kscale are written here before DrawStressBand receives
 * them through a StressBandScope, and later code relies on that order.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 重力式 / RC 懸臂牆剖面圖。
/// </summary>
public sealed partial class SectionView : FrameworkElement
{
    /// <summary>Outer x of the wall bodies and the pressure scale (m per kPa) of the last RenderWall.</summary>
    private double _xbAll, _kscale;

    /// <summary>
    /// With no bodies or no case result it only prints a message and returns, so everything below
    /// can assume at least one polygon and a JSON object.
    /// </summary>
    private void RenderWall(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (_wallBodies.Count == 0 || _wallCase is null)
        {
            dc.DrawText(Text(SectionViewText.NoWallPolygon, 14, MutedBrush), new Point(20, 20)); return;
        }
        var j = _wallCase.Value;
        // eFs multiplies world lengths below so they can be compared against pixel thresholds,
        // such as 10 px for arrows and 2 px for eccentricity.
        var (eFs, _, _) = Frame();
        Point P(double x, double z) => ToScreen(x, z);

        var inkPen = InkBrush;
        var gridPen = MutedBrush;
        var accentLoad = IsDarkCanvas ? CanvasThemePalette.Brush(0xFF, 0x8A, 0x65) : CanvasThemePalette.Brush(0xD8, 0x43, 0x15);

        // The clip leaves out the ML/MR side margins and the 40-unit title and summary strips,
        // widened by 4 on each side; it is popped before the handles and legend.
        dc.PushClip(new RectangleGeometry(new Rect(ML - 4, 36, w - ML - MR + 8, h - 40 - 40 + 8)));

        // OrderBy on !Back puts bodies with Back true first, so the backfill is painted and the
        // concrete is drawn over it.
        foreach (var body in _wallBodies.OrderBy(x => !x.Back))
        {
            var pts = body.Pts;
            bool back = body.Back;
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // Each polygon is a closed, filled figure starting at its first point, so every
                // body needs at least one point.
                ctx.BeginFigure(P(pts[0].X, pts[0].Y), true, true);
                foreach (var p in pts.Skip(1)) ctx.LineTo(P(p.X, p.Y), true, false);
            }
            dc.DrawGeometry(back ? Fill("backfill", SoilColors[0], HatchInk) : Fill("concrete", ConcreteBg, ConcreteInk),
                new Pen(back ? gridPen : inkPen, back ? 0.8 : 1.4), geometry);
        }
        DrawFlash(dc, _wallBodies.Where(b => !b.Back).Select(b => b.Pts), true);

        // The concrete bodies fix the toe x (xb), the right edge (xrH) and the top (zTop); if
        // there are only backfill bodies, all points are used instead.
        var foundation = _wallBodies.Where(b => !b.Back).SelectMany(b => b.Pts).ToList();
        if (foundation.Count == 0) foundation = _wallBodies.SelectMany(b => b.Pts).ToList();
        var xb = foundation.Min(p => p.X); var xrH = foundation.Max(p => p.X); var zTop = foundation.Max(p => p.Y);
        // _xbAll includes the backfill, so pressure bands start at the outermost point of any
        // body.
        _xbAll = _wallBodies.Max(b => b.Pts.Max(p => p.X));
        // The dashed ground line at z = 0 extends 0.3·B left of the toe and 1.2·B past _xbAll,
        // where B = xrH − xb.
        dc.DrawLine(new Pen(gridPen, 1) { DashStyle = DashStyles.Dash }, P(xb - 0.3 * (xrH - xb), 0), P(_xbAll + 1.2 * (xrH - xb), 0));

        var prof = j.GetProperty("pressure_profile").EnumerateArray()
            .Select(p => (Z: p.GetProperty("z_m").GetDouble(), Earth: p.GetProperty("earth_kpa").GetDouble(),
                          Sur: p.GetProperty("surcharge_kpa").GetDouble(), Water: p.GetProperty("water_kpa").GetDouble()))
            .ToList();
        double maxP = prof.Count > 0 ? prof.Max(p => p.Earth + p.Sur + p.Water) : 0;
        double zWorld = prof.Count > 0 ? prof.Max(p => p.Z) : Math.Max(zTop, 1.0);
        // The scale makes the largest total pressure span _xbAll − xb; for example, 4 m and maxP
        // 80 kPa give 0.05 m per kPa. With maxP at 0 the scale is 0 and the bands collapse.
        _kscale = maxP > 0 ? (_xbAll - xb) * 1.0 / maxP : 0;

        double xOut = _xbAll;  // 土壓外緣
        // Each call builds a fresh scope from the current fields; the three calls stack bands
        // between cumulative lower and upper pressures, so earth, then surcharge, then water sit
        // one outside the other.
        void FillEnvelope(Func<(double Z, double Earth, double Sur, double Water), double> lo, Func<(double Z, double Earth, double Sur, double Water), double> hi, Color col, DrawingContext d)
        { var a = new StressBandScope { dc = d, prof = prof, xbAll = _xbAll, kscale = _kscale }; DrawStressBand(lo, hi, col, ref a); }
        FillEnvelope(p => 0, p => p.Earth, Color.FromArgb(150, 161, 136, 127), dc);    // 土壓
        FillEnvelope(p => p.Earth, p => p.Earth + p.Sur, Color.FromArgb(150, 255, 183, 77), dc);  // 附加均布荷重
        FillEnvelope(p => p.Earth + p.Sur, p => p.Earth + p.Sur + p.Water, Color.FromArgb(150, 66, 165, 245), dc); // 水壓

        if (_showStress && prof.Count >= 2 && maxP > 0)
        {
            var brownForce = BrownForceBrush;
            // The points reuse X for depth z and Y for total pressure, sorted by z so At can
            // interpolate along depth.
            var pb = prof.Select(p => new Point(p.Z, p.Earth + p.Sur + p.Water)).OrderBy(p => p.X).ToArray();
            double zMin = pb[0].X, zMax = pb[pb.Length - 1].X;
            // The arrows sit at the interior sixths of the depth range (zMin 0 and zMax 6 give z =
            // 1…5). Each runs from the envelope to just past xOut and is skipped when shorter than
            // 10 px on screen.
            for (int i = 1; i <= 5; i++)
            {
                double zz = zMin + (zMax - zMin) * i / 6.0;
                double qq = At(pb, zz);
                if (qq * _kscale * eFs >= 10)
                    Arrow(dc, P(xOut + qq * _kscale, zz), P(xOut + 0.02 * (xrH - xb), zz), brownForce, 1.1, 7);
            }
        }

        if (_showStress && prof.Count > 0)
        {
            // The label goes at the envelope tip of the profile point with the smallest z.
            var deepest = prof.OrderBy(p => p.Z).First();
            var tb = Text($"{deepest.Earth + deepest.Sur + deepest.Water:0.0} kPa", 11, inkPen);
            var tp2 = P(xOut + (deepest.Earth + deepest.Sur + deepest.Water) * _kscale, deepest.Z);
            dc.DrawText(tb, new Point(tp2.X + 4, tp2.Y - tb.Height));
        }

        string seismicNote = null;
        // seismic_increment must be a two-element array: the first value goes only to the note
        // text, and the second is the z of an arrow that starts 70 px right of xOut. The note also
        // decides the later legend row.
        if (_showStress && j.TryGetProperty("seismic_increment", out var siv) && siv.ValueKind == JsonValueKind.Array && siv.GetArrayLength() == 2)
        {
            double hh = siv[0].GetDouble(), pb = siv[1].GetDouble();
            var tip = P(xOut, pb);
            Arrow(dc, new Point(tip.X + 70, tip.Y), tip, accentLoad, 2.4, 10);
            seismicNote = SectionViewText.SeismicIncrement(hh, pb);
            var t = Text(seismicNote, 11, accentLoad, bold: true);
            Halo(dc, t, new Point(tip.X + 8, tip.Y - t.Height - 2));
            _notes.Add(seismicNote);
        }

        // resultant_x_m is measured from the toe xb; the arrow drops 44 px onto z = 0. e is read
        // through Num and is checked with IsFinite before the eccentricity dimension is drawn.
        double Rx = j.GetProperty("resultant_x_m").GetDouble();
        double e = Num(j, "eccentricity_m");
        var rt = P(xb + Rx, 0);
        var crimson = CrimsonBrush;
        Arrow(dc, new Point(rt.X, rt.Y - 44), rt, crimson, 2, 9);
        var mid = (xb + xrH) / 2;
        // zMinAll is the lowest body point but never above 0; dimOff, 0.35·zWorld below it, is the
        // room for the base-pressure diagram.
        double zMinAll = Math.Min(0, _wallBodies.Min(b => b.Pts.Min(p => p.Y)));
        double dimOff = 0.35 * zWorld;
        dc.DrawLine(
            new Pen(gridPen, 0.9) { DashStyle = new DashStyle(new double[] { 8, 3, 2, 3 }, 0) },
            P(mid, zTop * 0.25), P(mid, zMinAll - dimOff));

        // base_pressure entries are [x, q] with x from the toe; qBarScale makes the qMax ordinate
        // exactly dimOff tall, and the polygon closes back to zMinAll.
        var bp = j.GetProperty("base_pressure").EnumerateArray().Select(p => (X: p[0].GetDouble(), Q: p[1].GetDouble())).ToList();
        double qMax = bp.Count > 0 ? bp.Max(p => p.Q) : 0;
        double qBarScale = qMax > 0 ? dimOff / qMax : 0;
        if (_showStress && bp.Count >= 2)
        {
            DrawnLayers.Add("stress");
            var purpleStroke = PurpleBrush;
            var ub = new StreamGeometry();
            using (var ctx = ub.Open())
            {
                ctx.BeginFigure(P(xb + bp[0].X, zMinAll), true, true);
                foreach (var p in bp) ctx.LineTo(P(xb + p.X, zMinAll - p.Q * qBarScale), true, false);
                ctx.LineTo(P(xb + bp[bp.Count - 1].X, zMinAll), true, false);
            }
            dc.DrawGeometry(CanvasThemePalette.Brush(0x8C, 0x8E, 0x24, 0xAA), new Pen(purpleStroke, 1), ub);
            foreach (var (p, end) in new[] { (bp[0], false), (bp[bp.Count - 1], true) })
            {
                // An end reads qmax when it is within 1e-9 of the maximum, so two equal ends are
                // both labelled qmax.
                string label = $"{(p.Q >= bp.Max(v => v.Q) - 1e-9 ? "qmax" : "qmin")} = {p.Q:0.0} kPa";
                var tq = Text(label, 11, purpleStroke, bold: true);
                var tp = P(xb + p.X, zMinAll - p.Q * qBarScale);
                Halo(dc, tq, new Point(end ? tp.X + 4 : tp.X - tq.Width - 4, tp.Y - tq.Height / 2));
                _notes.Add(label);
            }
        }

        DimV(dc, 0, zTop, xb, xb - 0.3 * (xrH - xb), $"H = {zTop:0.00} m", inkPen);
        double off2 = zMinAll - dimOff;
        // y1 holds the overall B dimension and y2 the toe/stem/heel row, both below the pressure
        // diagram.
        double y1 = off2 - 0.22 * zWorld, y2 = off2 - 0.06 * zWorld;
        DimH(dc, xb, xrH, zMinAll, y1, $"B = {(xrH - xb):0.00} m", inkPen);

        // When nothing matches, the default value has a null Pts, which is what the check tests.
        var body2 = _wallBodies.FirstOrDefault(b => !b.Back && b.Label.Contains("牆身"));
        if (body2.Pts is not null)
        {
            var foundation2 = _wallBodies.Any(b => b.Label.Contains("底版"));
            if (foundation2)
            {
                var pfA = body2.Pts.ToList();
                double zs0 = pfA.Min(p => p.Y);
                // The vertices at the stem's lowest y give its bottom width; that width splits B
                // into toe, stem and heel, and a toe or heel under 1e-6 gets no dimension.
                var pf = pfA.Where(p => Math.Abs(p.Y - zs0) < 1e-6).ToList();
                double wx0 = pf.Min(p => p.X), wx1 = pf.Max(p => p.X);
                if (wx0 - xb > 1e-6) DimH(dc, xb, wx0, zMinAll, y2, SectionViewText.DimToe(wx0 - xb), inkPen, $"{wx0 - xb:0.00}", "toe_m");
                DimH(dc, wx0, wx1, zMinAll, y2, SectionViewText.DimStem(wx1 - wx0), inkPen, $"{wx1 - wx0:0.00}", "stem_bottom_m");
                if (xrH - wx1 > 1e-6) DimH(dc, wx1, xrH, zMinAll, y2, SectionViewText.DimHeel(xrH - wx1), inkPen, $"{xrH - wx1:0.00}", "heel_m");
                
                // Slab thickness is the y span of the first 底版 body, dimensioned 0.12·B left of
                // the toe.
                var foundationPts = _wallBodies.First(b => b.Label.Contains("底版")).Pts;
                var ht = foundationPts.Max(p => p.Y) - foundationPts.Min(p => p.Y);
                DimV(dc, foundationPts.Min(p => p.Y), foundationPts.Max(p => p.Y), xb, xb - 0.12 * (xrH - xb),
                    $"t {ht:0.00}", inkPen);
            }
        }

        var keySeg = _wallBodies.FirstOrDefault(b => b.Label.Contains("止滑榫"));
        if (keySeg.Pts is not null)
        {
            // Key depth runs from z = 0 down to the key's lowest point; the label gets −ky so it
            // reads positive.
            var kx = keySeg.Pts.Max(p => p.X); var ky = keySeg.Pts.Min(p => p.Y);
            DimV(dc, ky, 0, kx, kx + 0.12 * (xrH - xb), SectionViewText.DimKeyDepth(-ky), inkPen, "key_depth_m");
        }

        // The e dimension runs from mid to the resultant line and is drawn only when that gap
        // exceeds 2 px on screen, on a row below y1.
        if (double.IsFinite(e) && Math.Abs(xb + Rx - mid) * eFs > 2)
        {
            double yOff2 = y1 - 0.1 * zWorld;
            var pen = new Pen(crimson, 0.8) { DashStyle = DashStyles.Dash };
            dc.DrawLine(pen, P(xb + Rx, 0), P(xb + Rx, yOff2));
            DimH(dc, Math.Min(mid, xb + Rx), Math.Max(mid, xb + Rx), off2, yOff2, $"e = {Math.Abs(e):0.000} m", crimson);
        }

        // The title, summary, handles and legend are drawn after the clip is removed, so they can
        // use the margins.
        dc.Pop();
        DrawEditHandles(dc);

        // These values are read with GetProperty and must be present, while q_min_kpa goes through
        // Num like e.
        double fsSliding = j.GetProperty("fs_sliding").GetDouble(), fsOverturning = j.GetProperty("fs_overturning").GetDouble(), ecc = j.GetProperty("eccentricity_m").GetDouble();
        double eccLimit = j.GetProperty("eccentricity_limit_m").GetDouble();
        string res = SectionViewText.WallSummary(fsSliding, fsOverturning, ecc, eccLimit, j.GetProperty("q_max_kpa").GetDouble(), Num(j, "q_min_kpa"));
        dc.DrawText(Text(_title, 14, inkPen, bold: true), new Point(ML, 10));
        dc.DrawText(Text(res, 12, gridPen), new Point(ML, h - 40 + 10));

        // The legend starts 16 units inside the right margin, and legendY moves down after each
        // row.
        double legendX = w - MR + 16, legendY = 40;
        dc.DrawText(Text(SectionViewText.LegendMaterialsHatch, 12, inkPen, bold: true), new Point(legendX, legendY));
        legendY += 20;
        foreach (var (brush, text) in new[] {
            (Hatches.Brush("concrete", ConcreteBg, ConcreteInk), Hatches.Label("concrete")),
            (Hatches.Brush("backfill", SoilColors[0], HatchInk), SectionViewText.LegendBackfill(Hatches.Label("backfill"))) })
        {
            LegendSwatch(dc, brush, legendX, legendY);
            dc.DrawText(Text(text, 10.5, inkPen), new Point(legendX + 28, legendY + 1)); legendY += 20;
        }
        legendY += 6;
        dc.DrawText(Text(SectionViewText.LegendBackPressure, 12, inkPen, bold: true), new Point(legendX, legendY)); legendY += 20;
        // These swatches use the RGB of the three band fills without their alpha, plus a
        // base-reaction swatch.
        foreach (var (swatch, text) in new[] {
            (Color.FromRgb(161, 136, 127), SectionViewText.ActiveEarthPressureKa),
            (Color.FromRgb(255, 183, 77), SectionViewText.SurchargeLateral),
            (Color.FromRgb(66, 165, 245), SectionViewText.WaterPressure),
            (Color.FromRgb(142, 36, 170), SectionViewText.BaseReactionKpa) })
        {
            dc.DrawRectangle(new SolidColorBrush(swatch), null, new Rect(legendX, legendY + 3, 18, 11));
            dc.DrawText(Text(text, 11.5, inkPen), new Point(legendX + 26, legendY)); legendY += 18;
        }
        dc.DrawLine(new Pen(crimson, 2), new Point(legendX + 9, legendY + 2), new Point(legendX + 9, legendY + 14));
        dc.DrawText(Text(SectionViewText.ResultantFromToe(Rx), 11.5, inkPen), new Point(legendX + 26, legendY)); legendY += 18;
        // The seismic legend row appears only when the seismic arrow was drawn.
        if (seismicNote is not null)
        {
            Arrow(dc, new Point(legendX + 20, legendY + 8), new Point(legendX, legendY + 8), accentLoad, 2, 7);
            dc.DrawText(Text(SectionViewText.LegendSeismicIncrement, 11.5, inkPen), new Point(legendX + 26, legendY)); legendY += 18;
        }
        // The inclination note is shown only for angles beyond 1e-9 in size.
        if (j.TryGetProperty("pressure_incl_deg", out var inc)&& Math.Abs(inc.GetDouble()) > 1e-9)
            dc.DrawText(Text(SectionViewText.PressureInclination(inc.GetDouble()), 11, gridPen), new Point(legendX, legendY));
    }
}
