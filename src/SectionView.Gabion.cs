/*
 * Draws a gabion retaining-wall cross-section and its stability results from two JSON elements:
 * the geometry (`_gGeo`) and the load case (`_gCase`). `RenderGabion` first clips to the plot area
 * and draws the subsoil, backfill, ledge soil and cage polygons in world coordinates, all through
 * one shared `ResultantScope`. It then adds the resultant markers for the base and each interface,
 * an optional thrust arrow with the base-reaction diagram, and the dimensions. After popping the
 * clip it draws the title, summary and legend in screen space. `LoadMse` switches to
 * reinforced-soil mode, keeps a clone of the design and sizes the world window from its external
 * forces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
    private void RenderGabion(DrawingContext dc)
    {
        // Nothing is drawn unless both the geometry and the case are present; the patterns bind
        // them to `g` and `c`.
        if (_gGeo is not { } g || _gCase is not { } c) return;
        var black = InkBrush;
        var gray = MutedBrush;
        var red = CrimsonBrush;
        var orange = OrangeBrush;
        var green = GreenBrush;
        var midThirdFill = IsDarkCanvas
            ? CanvasThemePalette.Brush(95, 56, 142, 60)
            : CanvasThemePalette.Brush(120, 200, 230, 201);
        // `Resultants` is emptied at the start of every render.
        Resultants.Clear();
        // The clip reaches 4 px past the left and right margins and leaves a 40 px band at the top
        // and bottom, where the title and summary are drawn after the pop.
        dc.PushClip(new RectangleGeometry(
            new Rect(ML - 4, 40 - 4, ActualWidth - ML - MR + 8, ActualHeight - 40 - 40 + 8)));

        var cages = g.GetProperty("cages").EnumerateArray()
            .Select(cg => (Name: cg.GetProperty("name").GetString() ?? "",
                           P: Pts(cg.GetProperty("polygon")))).ToList();
        var allPts = cages.SelectMany(cg => cg.P).ToList();
        double lo = allPts.Min(p => p.X), hi = allPts.Max(p => p.X), height = allPts.Max(p => p.Y);
        // Floored at 1.0 so proportional offsets never collapse; a 0.4 m wall still uses `hgt` =
        // 1.0.
        double hgt = Math.Max(height, 1.0);
        double baseLength = Math.Max(hi - lo, 1.0);
        var a = new ResultantScope { dc = dc, midThirdFill = midThirdFill, green = green, hgt = hgt };
        // Every world polygon goes through the same `ResultantScope` `a`, passed by ref, so later
        // `DrawResultant` calls see the same scope.
        StreamGeometry WorldPolygon(IEnumerable<Point> pts, bool closed) => ResultantGeometry(pts, closed, ref a);
        double eff = Num(g, "effective_height_m");
        // `yCut` is the ground level in front of the wall; height 3.0 with effective height 2.2
        // gives 0.8. A non-finite effective height puts the ground at 0.
        double yCut = double.IsFinite(eff) ? height - eff : 0;
        // Without a `thrust_plane` array, a vertical line at the right-most x from 0 to the full
        // height is used.
        Point[] bp = g.TryGetProperty("thrust_plane", out var tp) && tp.ValueKind == JsonValueKind.Array
            ? Pts(tp) : new[] { new Point(hi, 0), new Point(hi, height) };
        double bRight = bp.Max(p => p.X);

        // subsoil backdrop + backfill
        dc.DrawGeometry(Fill("soil", SubsoilBg, HatchInk), null,
            WorldPolygon(new[] { new Point(_w.Left, 0), new Point(_w.Right, 0),
                        new Point(_w.Right, _w.Y), new Point(_w.Left, _w.Y) }, true));
        // The backfill block starts at the right-most thrust-plane x and extends 1.3 base lengths
        // behind it.
        dc.DrawGeometry(Fill("soil", SoilColors[1], HatchInk), new Pen(gray, 0.6),
            WorldPolygon(new[] { new Point(bRight, 0), new Point(bRight + 1.3 * baseLength, 0),
                        new Point(bRight + 1.3 * baseLength, height),
                        new Point(bRight, height) }, true));
        // Soil in front of the toe is drawn only when the ground level lies above the base.
        if (yCut > 0)
            dc.DrawGeometry(Fill("soil", SoilColors[1], HatchInk), null,
                WorldPolygon(new[] { new Point(_w.Left, 0), new Point(lo, 0), new Point(lo, yCut), new Point(_w.Left, yCut) }, true));
        if (g.TryGetProperty("ledge_soil", out var ls) && ls.ValueKind == JsonValueKind.Array)
            foreach (var l in ls.EnumerateArray())
                dc.DrawGeometry(Fill("backfill", SoilColors[0], HatchInk), new Pen(gray, 0.8),
                    WorldPolygon(Pts(l.GetProperty("polygon")), true));
        foreach (var (_, P) in cages)
            dc.DrawGeometry(Fill("gabion", GabionBg, GabionInk), new Pen(black, 1.4),
                WorldPolygon(P, true));
        DrawFlash(dc, cages.Select(cg => cg.P), true);

        // Formats a finite number with `fmt`; a missing or non-finite value shows as an em dash.
        string F(JsonElement d, string k, string fmt)
        {
            double v = Num(d, k);
            return double.IsFinite(v) ? v.ToString(fmt) : "—";
        }
        dc.DrawLine(new Pen(GroundLineBrush, 1.4), ToScreen(_w.Left, yCut), ToScreen(lo, yCut));
        dc.DrawLine(new Pen(gray, 1.0) { DashStyle = DashStyles.Dash }, ToScreen(bp[0].X, bp[0].Y), ToScreen(bp[^1].X, bp[^1].Y));
        var ifaces = g.TryGetProperty("interfaces", out var iface) && iface.ValueKind == JsonValueKind.Array
            ? iface.EnumerateArray().Select(Pts).ToList() : new List<Point[]>();
        foreach (var P in ifaces)
            dc.DrawLine(new Pen(BrownForceBrush, 1.2) { DashStyle = DashStyles.Dash }, ToScreen(P[0].X, P[0].Y), ToScreen(P[^1].X, P[^1].Y));
        var jb = c.GetProperty("base");
        var ba = jb.GetProperty("analysis");
        DrawResultant(SectionViewText.ResultantBase, ba, lo, hi, 0, red, ref a);
        int i = 0;
        foreach (var jf in c.GetProperty("interfaces").EnumerateArray())
        {
            var fa = jf.GetProperty("analysis");
            // Case interfaces are paired with geometry interfaces by position; without a matching
            // geometry line the marker span is 0 to 0 at y 0.
            Point[]? fp = i < ifaces.Count ? ifaces[i] : null;
            DrawResultant(SectionViewText.InterfaceNo(jf.GetProperty("index").GetInt32()), fa, fp?.Min(p => p.X) ?? 0, fp?.Max(p => p.X) ?? 0, fp == null ? 0 : fp[0].Y, orange, ref a);
            // After the loop, `i` holds the number of case interfaces, which is passed to the
            // summary.
            i++;
        }

        double sh = Num(ba, "sum_h"), smo = Num(ba, "sum_mo");
        if (_showStress && double.IsFinite(sh) && sh > 0)
        {
            DrawnLayers.Add("stress");
            // The thrust height is `sum_mo / sum_h` clamped to the wall; `sum_mo` 60 and `sum_h`
            // 40 give 1.5 m.
            double hs = Math.Clamp(smo / sh, 0, height);
            var st = ToScreen(bRight, hs);
            var thrust = BrownForceBrush;
            // The arrow starts 80 px to the right and points at the thrust-plane position.
            Arrow(dc, new Point(st.X + 80, st.Y), st, thrust, 2.4, 10);
            var tth = Text(SectionViewText.SumH(sh, hs), 11, thrust, true);
            Halo(dc, tth, new Point(st.X + 10, st.Y - tth.Height - 3));
            _notes.Add("ΣH = " + sh.ToString("0.0") + " kN/m");
            double qmx = Num(ba, "q_max_kpa"), qmn = Num(ba, "q_min_kpa");
            double dm = Num(ba, "d_m"), wm = Num(ba, "width_m");
            if (double.IsFinite(qmx) && qmx > 0 && double.IsFinite(qmn))
            {
                var pur = PurpleBrush;
                // The scale makes `qmax` 0.32·`hgt` tall below a baseline at −0.05·`hgt`; with
                // `hgt` 4 and `qmax` 200 kPa, `sc` = 0.0064 and the peak lies 1.28 below the
                // baseline.
                double sc = 0.32 * hgt / qmx, y0 = -0.05 * hgt;
                // When `d` is at most half the width (or either value is missing), `qmax` goes on
                // the left end; width 3 and `d` 1.2 gives 1.2 ≤ 1.5, so `qmax` is on the left.
                bool reversed = !double.IsFinite(dm) || !double.IsFinite(wm) || dm <= wm / 2;
                double qLeft = reversed ? qmx : qmn, qRight = reversed ? qmn : qmx;
                dc.DrawGeometry(CanvasThemePalette.Brush(140, 142, 36, 170), new Pen(pur, 1.0),
                    WorldPolygon(new[] { new Point(lo, y0), new Point(lo, y0 - qLeft * sc),
                                new Point(hi, y0 - qRight * sc), new Point(hi, y0) }, true));
                foreach (var (q0, ed, dim) in new[] { (lo, qLeft, false), (hi, qRight, true) })
                {
                    // The label says `qmax` when the value matches `qmx` within 1e-9, so equal
                    // `qmax` and `qmin` both read as `qmax`.
                    string pt = (Math.Abs(ed - qmx) < 1e-9 ? "qmax" : "qmin") + " = " + ed.ToString("0.0") + " kPa";
                    var ft = Text(pt, 11, pur, true);
                    var pc = ToScreen(q0, y0 - ed * sc);
                    // The right-end label sits to the right of its point and the left-end label to
                    // the left.
                    Halo(dc, ft, new Point(dim ? pc.X + 4 : pc.X - ft.Width - 4, pc.Y - ft.Height / 2));
                    _notes.Add(pt);
                }
            }
        }

        // Dimension offsets scale with the base length, so the overall-height dimension sits
        // further out than the effective-height one.
        DimV(dc, 0, height, lo, lo - 0.32 * baseLength, "H = " + height.ToString("0.00") + " m", black);
        if (yCut > 0) DimV(dc, yCut, height, lo, lo - 0.14 * baseLength,
                           SectionViewText.EffectiveHeight(height - yCut), black);
        DimH(dc, lo, hi, 0, -0.55 * hgt, "B = " + (hi - lo).ToString("0.00") + " m", black);
        // top width of the cage that reaches furthest up
        if (cages.Count > 0)
        {
            // Picks the cage with the highest top point; on a tie the stable sort keeps the first
            // such cage in the input order.
            var tc = cages.OrderByDescending(cg => cg.P.Max(p => p.Y)).First().P;
            double tlo = tc.Min(p => p.X), thi = tc.Max(p => p.X), ytop = tc.Max(p => p.Y);
            DimH(dc, tlo, thi, ytop, ytop + 0.08 * hgt,
                 SectionViewText.TopWidth(thi - tlo), gray, (thi - tlo).ToString("0.00"));
        }
        // Ends the plot clip before text in the margins is drawn.
        dc.Pop();

        dc.DrawText(Text(_title, 14, black, true), new Point(ML, 10));
        dc.DrawText(Text(
            SectionViewText.GabionSummary(F(jb, "fs_sliding", "0.00"), F(ba, "fs_overturning", "0.00"),
                     F(ba, "eccentricity_m", "0.000"), F(ba, "q_max_kpa", "0.0"), i),
            12, gray, false), new Point(ML, ActualHeight - 40 + 10));

        // The legend column begins 16 px into the right margin; each material row advances 20 px.
        double rx = ActualWidth - MR + 16, y = 40;
        dc.DrawText(Text(SectionViewText.LegendMaterialsHatch, 12, black, true), new Point(rx, y));
        y += 20;
        foreach (var (h, label) in new (Brush b, string t)[]
            {
                (Hatches.Brush("gabion", GabionBg, GabionInk),
                    SectionViewText.LegendGabion(Hatches.Label("gabion"))),
                (Hatches.Brush("backfill", SoilColors[0], HatchInk),
                    SectionViewText.LegendStepSoil(Hatches.Label("backfill"))),
                (Hatches.Brush("soil", SoilColors[1], HatchInk),
                    SectionViewText.LegendBackfillAndGround(Hatches.Label("soil"))),
            })
        {
            LegendSwatch(dc, h, rx, y);
            dc.DrawText(Text(label, 10.5, black, false), new Point(rx + 28, y + 1));
            y += 20;
        }
        y += 6;
        dc.DrawText(Text(SectionViewText.LegendResultantsStress, 12, black, true), new Point(rx, y));
        y += 20;
        // Dot colours match the base (red) and interface (orange) resultant markers drawn above.
        foreach (var (col, cap) in new[] { (red, SectionViewText.BaseResultantPoint), (orange, SectionViewText.InterfaceResultantPoint) })
        {
            dc.DrawEllipse(col, null, new Point(rx + 9, y + 8), 4.5, 4.5);
            dc.DrawText(Text(cap, 11, black, false), new Point(rx + 26, y));
            y += 18;
        }
        dc.DrawRectangle(midThirdFill, new Pen(green, 0.8),
                         new Rect(rx, y + 3, 18, 9));
        dc.DrawText(Text(SectionViewText.MiddleThirdB6, 11, black, false),
                    new Point(rx + 26, y));
        y += 18;
        // Same brush as the base-reaction polygon, so the swatch matches the diagram.
        dc.DrawRectangle(CanvasThemePalette.Brush(140, 142, 36, 170), null, new Rect(rx, y + 3, 18, 11));
        dc.DrawText(Text(SectionViewText.BaseReactionKpa, 11, black, false), new Point(rx + 26, y));
    }

    /// <summary>Shows a designed reinforced-soil wall on its own.</summary>
    public void LoadMse(string title, JsonElement design, double embedDepth)
    {
        Clear();
        _mseMode = true;
        // Cloned so the stored element stays usable after the source JSON document is disposed.
        _mse = design.Clone();
        _mseEmbed = embedDepth;
        _title = title;
        var ext = design.GetProperty("external").GetProperty("forces");
        // The wall width is twice `v1_x`.
        double height = Num(ext, "height"), width = 2 * Num(ext, "v1_x");
        // `!(x > 0)` also rejects NaN, so a missing height or `v1_x` skips setting the window and
        // only requests a redraw.
        if (!(height > 0) || !(width > 0)) { InvalidateVisual(); return; }
        // Height 5 and width 4 give a window from (−2.75, −2.75) that is 13.5 wide and 10 high.
        _w = _view = new Rect(-0.55 * height, -0.55 * height, width + 1.9 * height, height * 2);
        InvalidateVisual();
    }
}
