/*
 * Draws two free-body views of a slice and builds a colored factor-of-safety map with contour
 * lines. The hover card and the pinned inset both take their text from SliceCard(k), pair lines
 * with color swatches by index, and append a summary to _overlayNotes. BuildSafetyMap clears
 * _fsMapBmp and _fsContours, then reads _grid to get sorted distinct axis values and a value
 * table. It paints a fixed-size premultiplied bitmap through SafetyMapColor and traces
 * marching-squares segments at multiples of a floor taken from _minFs. CellSize gives grid spacing
 * from the X coordinates alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
    /// <summary>
    /// The card starts above and to the right of _hoverAt. It flips to the left if it would pass
    /// the plot's right edge (ML + pw), and below if its top would rise above y = 40. Example: with
    /// cw = 150 and the hover 10 px inside the right edge, cx0 becomes hover X − 168.
    /// </summary>
    private void DrawSliceCard(DrawingContext dc, int k, double pw, double ph)
    {
        var dark = IsDarkCanvas;
        string[] lines = SliceCard(k);
        Color?[] glyphs = { null, null, CW, CN, CU, CS, CEL, CER };
        var ft = lines
            .Select((l, i) => Text(l, i == 0 ? 12 : 11.5, i == 0 ? Brushes.White : CanvasThemePalette.Brush(0xEC, 0xEF, 0xF1), i == 0))
            .ToList();
        double cw = ft.Max(f => f.Width) + 34;
        // Each line takes its height plus 3 px, and 12 px goes to padding (6 above the first line,
        // the rest below).
        double ch_ = ft.Sum(f => f.Height + 3) + 12;
        double cx0 = _hoverAt.X + 18;
        double cy0 = _hoverAt.Y - ch_ - 12;
        if (cx0 + cw > ML + pw) cx0 = _hoverAt.X - cw - 18;
        if (cy0 < 40) cy0 = _hoverAt.Y + 18;
        cx0 = Math.Max(ML, cx0);
        // If the card is taller than ph, the Min wins and the card can sit above y = 40.
        cy0 = Math.Min(Math.Max(40, cy0), 40 + ph - ch_);
        var cardBrush = dark ? CanvasThemePalette.Brush(0xEE, 0x0C, 0x13, 0x1C) : CanvasThemePalette.Brush(0xE1, 0x26, 0x32, 0x38);
        Pen? cardPen = dark ? new Pen(CanvasThemePalette.Brush(0x3A, 0x4C, 0x61), 1.0) : null;
        dc.DrawRoundedRectangle(cardBrush, cardPen, new Rect(cx0, cy0, cw, ch_), 6, 6);
        double ty = cy0 + 6;
        for (int i = 0; i < ft.Count; i++)
        {
            if (i < glyphs.Length && glyphs[i] is Color gc)
                dc.DrawRectangle(CanvasThemePalette.Brush(gc), null, new Rect(cx0 + 10, ty + ft[i].Height / 2 - 4, 12, 8));
            dc.DrawText(ft[i], new Point(cx0 + (i < 2 ? 10 : 28), ty));
            ty += ft[i].Height + 3;
        }

        _overlayNotes.Add("自由體卡：" + string.Join("｜", lines));
    }

    /// <summary>
    /// Draws a box at the top right of the plot. A glyphReserve-wide left column holds a scaled
    /// drawing of slice k with force arrows, and the card text is listed to its right.
    /// </summary>
    private void DrawPinnedInset(DrawingContext dc, int k, double pw, double ph)
    {
        var dark = IsDarkCanvas;
        Slice s = _slices[k];
        string[] lines = SliceCard(k);
        Color?[] glyphs = { null, null, CW, CN, CU, CS, CEL, CER };

        var ink = InkBrush;
        var acc = OrangeBrush;
        var hdr = Text(SectionViewText.PinnedInsetHeader, 11, acc, true);
        var flines = lines.Select((l, i) => Text(l, i == 0 ? 12 : 11, i == 0 ? acc : ink, i == 0)).ToList();
        const double glyphReserve = 126;
        double lw = flines.Max(f => f.Width) + 28;
        // The width covers both the header and the drawing column plus text. The column height is
        // at least 118 px, so the drawing has room even for short text.
        double w = Math.Max(hdr.Width + 20, glyphReserve + lw + 24);
        double cbh = Math.Max(118, flines.Sum(f => f.Height + 2) + 8);
        double h = cbh + hdr.Height + 16;
        // Right-aligned 8 px inside the plot, but never further left than ML + 6.
        double bx = Math.Max(ML + 6, ML + pw - w - 8);
        double by = 46;
        var cardBrush = dark ? CanvasThemePalette.Brush(0xF4, 0x16, 0x20, 0x2E) : CanvasThemePalette.Brush(0xF2, 0xFF, 0xFF, 0xFF);
        dc.DrawRoundedRectangle(cardBrush, new Pen(acc, 1.4), new Rect(bx, by, w, h), 6, 6);
        dc.DrawText(hdr, new Point(bx + 10, by + 6));
        double yt = by + hdr.Height + 10;
        // The polygon is closed with zTop at XL and zBot at XR, under the ground line between
        // them.
        var (zTop, zBot) = SliceBase(s);

        const double insetPad = 28;
        double topL = At(_ground, s.XL), topR = At(_ground, s.XR);
        // The vertical extent runs from the lower base value to the higher ground value.
        double botD = Math.Min(zTop, zBot), topD = Math.Max(topL, topR);
        double spanX = Math.Max(s.XR - s.XL, 0.2);
        double spanZ = Math.Max(topD - botD, 0.2);
        // Spans are floored at 0.2 so the scale stays finite. Example: 70 px across a 2-unit slice
        // gives 35, and 62 px over 3 units gives about 20.7, so scale ≈ 20.7 and the slice fits
        // both ways.
        double scale = Math.Min((glyphReserve - 2 * insetPad) / spanX, (cbh - 2 * insetPad) / spanZ);
        double cx0 = bx + 10 + glyphReserve / 2;
        double cy0 = yt + cbh / 2;
        double xm = 0.5 * (s.XL + s.XR);
        double zm = 0.5 * (botD + topD);
        // Maps world (x, z) to inset pixels around the slice centre, negating z because screen y
        // grows downward.
        Point P(double xw, double zw_) => new(cx0 + (xw - xm) * scale, cy0 - (zw_ - zm) * scale);

        var cbr = dark ? CanvasThemePalette.Brush(0x0E, 0x15, 0x1F) : CanvasThemePalette.Brush(0xF8, 0xFA, 0xFC);
        var cbp = dark ? CanvasThemePalette.Brush(0x33, 0x41, 0x55) : CanvasThemePalette.Brush(0xCF, 0xD8, 0xDC);
        dc.DrawRoundedRectangle(cbr, new Pen(cbp, 0.8), new Rect(bx + 8, yt, glyphReserve, cbh - 4), 4, 4);
        var pgSlice = new StreamGeometry();
        using (var pg = pgSlice.Open())
        {
            pg.BeginFigure(P(s.XL, topL), true, true);
            pg.LineTo(P(s.XR, topR), true, false);
            pg.LineTo(P(s.XR, zBot), true, false);
            pg.LineTo(P(s.XL, zTop), true, false);
        }
        var sfill = dark ? CanvasThemePalette.Brush(0xA5, 0x3D, 0x31, 0x23) : CanvasThemePalette.Brush(0x8C, 0xE9, 0xDC, 0xC4);
        var sstroke = dark ? CanvasThemePalette.Brush(0xD7, 0xB4, 0x9E) : CanvasThemePalette.Brush(0x5D, 0x40, 0x37);
        dc.DrawGeometry(sfill, new Pen(sstroke, 1.3), pgSlice);

        var vecsIn = SliceVectors(k);
        double myIn = vecsIn.Max(v => Math.Abs(v.Value));
        // Arrow lengths are relative to the largest magnitude, so when every value is near zero no
        // arrows are drawn.
        if (myIn > 1e-9)
        {
            foreach (ForceVec v in vecsIn)
            {
                Vector d = v.To - v.From;
                if (d.Length < 1e-9) continue;
                d.Normalize();
                // Flips Y for the same z-up to y-down reason as P. Length runs from 10 px to 32
                // px: a force at half the maximum gets 21 px.
                var outd = new Vector(d.X, -d.Y);
                double len = 10 + 22 * (Math.Abs(v.Value) / myIn);
                Point a = P(v.From.X, v.From.Y);
                Point b = a + outd * len;
                var c = CanvasThemePalette.Brush(v.Color);
                Arrow(dc, a, b, c, 1.8, 6.5);
                var nt = Text(v.Name, 9.5, c, true);
                // The label goes right of the tip for rightward arrows and left of it otherwise,
                // so it does not cover the arrow.
                dc.DrawText(nt, new Point(b.X + (outd.X >= 0 ? 2 : -nt.Width - 2), b.Y - nt.Height / 2));
            }
        }

        double lx = bx + 16 + glyphReserve;
        double ly = yt + 2;
        for (int i = 0; i < flines.Count; i++)
        {
            if (i < glyphs.Length && glyphs[i] is Color gc)
                dc.DrawRectangle(CanvasThemePalette.Brush(gc), null, new Rect(lx, ly + flines[i].Height / 2 - 4, 11, 7));
            dc.DrawText(flines[i], new Point(lx + (i < 2 ? 0 : 16), ly));
            ly += flines[i].Height + 2;
        }

        // Adds the same text under both the pinned label and the hover-card label.
        string compact = string.Join("｜", lines);
        _overlayNotes.Add("鎖定自由體：" + compact);
        _overlayNotes.Add("自由體卡：" + compact);
    }

    /// <summary>
    /// Colors by r = fs / floor, where floor is minFs but at least 0.5. r ≤ 0.85 is solid red, then
    /// blended bands up to 1.8, and blue above that, with alpha falling as r rises. Example: minFs
    /// 1.3, fs 1.365 → r = 1.05, t ≈ 0.33 between yellow and green, R ≈ 209.
    /// </summary>
    private static Color SafetyMapColor(double fs, double minFs)
    {
        static Color Lerp(Color c, Color d, double t, byte alpha)
        {
            t = Math.Clamp(t, 0, 1);
            return Color.FromArgb(
                alpha,
                (byte)Math.Round(c.R + (d.R - c.R) * t),
                (byte)Math.Round(c.G + (d.G - c.G) * t),
                (byte)Math.Round(c.B + (d.B - c.B) * t));
        }

        double floor = Math.Max(minFs, 0.5);
        double r = fs / floor;
        if (r <= 0.85) return Color.FromArgb(175, 183, 28, 28);
        if (r < 1.0) return Lerp(Color.FromRgb(211, 47, 47), Color.FromRgb(245, 124, 0), (r - 0.85) / 0.15, 170);
        if (r < 1.15) return Lerp(Color.FromRgb(251, 192, 45), Color.FromRgb(124, 179, 66), (r - 1.0) / 0.15, 162);
        if (r < 1.4) return Lerp(Color.FromRgb(67, 160, 71), Color.FromRgb(0, 137, 123), (r - 1.15) / 0.25, 155);
        if (r < 1.8) return Lerp(Color.FromRgb(0, 137, 123), Color.FromRgb(2, 119, 189), (r - 1.4) / 0.4, 145);
        return Color.FromArgb(138, 2, 119, 189);
    }

    private void BuildSafetyMap()
    {
        // Reset first so every early return leaves no stale map or contours.
        _fsMapBmp = null;
        _fsContours.Clear();
        // Rounding to 6 decimals merges float noise in the coordinates. The same rounding is used
        // at the lookup below, so BinarySearch finds exact matches.
        _gridXs = _grid.Select(g => Math.Round(g.X, 6)).Distinct().OrderBy(v => v).ToArray();
        _gridZs = _grid.Select(g => Math.Round(g.Z, 6)).Distinct().OrderBy(v => v).ToArray();
        if (_gridXs.Length < 2 || _gridZs.Length < 2 ||
            _gridXs[^1] - _gridXs[0] < 1e-6 || _gridZs[^1] - _gridZs[0] < 1e-6)
            return;

        var vals = new double?[_gridXs.Length, _gridZs.Length];
        // Bilinear interpolation in the grid cell containing (x, z). BinarySearch's complement
        // gives the insertion index; one less is the lower cell index, clamped so i + 1 and j + 1
        // stay valid. Missing corners are dropped and the remaining weights renormalized, and at
        // least 3 of 4 must be present. Example: tx = 0.25, tz = 0.5 with (i+1, j+1) missing
        // leaves weights 0.375, 0.125 and 0.375.
        double? Sample(double x, double z)
        {
            x = Math.Clamp(x, _gridXs[0], _gridXs[^1]);
            z = Math.Clamp(z, _gridZs[0], _gridZs[^1]);
            int i = Array.BinarySearch(_gridXs, x);
            if (i < 0) i = Math.Clamp(~i - 1, 0, _gridXs.Length - 2);
            else i = Math.Min(i, _gridXs.Length - 2);
            int j = Array.BinarySearch(_gridZs, z);
            if (j < 0) j = Math.Clamp(~j - 1, 0, _gridZs.Length - 2);
            else j = Math.Min(j, _gridZs.Length - 2);
            double tx = Math.Clamp((x - _gridXs[i]) / Math.Max(1e-12, _gridXs[i + 1] - _gridXs[i]), 0, 1);
            double tz = Math.Clamp((z - _gridZs[j]) / Math.Max(1e-12, _gridZs[j + 1] - _gridZs[j]), 0, 1);
            var corners = new[]
            {
                (V: vals[i, j], W: (1 - tx) * (1 - tz)),
                (V: vals[i + 1, j], W: tx * (1 - tz)),
                (V: vals[i + 1, j + 1], W: tx * tz),
                (V: vals[i, j + 1], W: (1 - tx) * tz),
            };
            int n = 0;
            double ws = 0, tot = 0;
            foreach (var c in corners)
                if (c.V is double v) { n++; ws += v * c.W; tot += c.W; }
            return n >= 3 && tot > 1e-9 ? ws / tot : null;
        }

        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        int count = 0;
        foreach (var g in _grid)
        {
            // Null, NaN and infinite values are skipped. If two points round to the same node, the
            // last one wins in vals, but both still count toward lo, hi and count.
            if (g.Fs is not double f || !double.IsFinite(f)) continue;
            int xi = Array.BinarySearch(_gridXs, Math.Round(g.X, 6));
            int zi = Array.BinarySearch(_gridZs, Math.Round(g.Z, 6));
            if (xi < 0 || zi < 0) continue;
            vals[xi, zi] = f;
            lo = Math.Min(lo, f);
            hi = Math.Max(hi, f);
            count++;
        }

        if (count < 4) return;

        // The raster size is fixed whatever the grid density. Row 0 is maxZ, and each pixel is
        // sampled at its centre. Pixels where Sample returns null stay all-zero, which is
        // transparent.
        const int cols = 160, rows = 120;
        var pixels = new byte[cols * rows * 4];
        double minX = _gridXs[0], maxX = _gridXs[^1], minZ = _gridZs[0], maxZ = _gridZs[^1];
        for (int j = 0; j < rows; j++)
        {
            double z = maxZ - (maxZ - minZ) * (j + 0.5) / rows;
            for (int i = 0; i < cols; i++)
            {
                double x = minX + (maxX - minX) * (i + 0.5) / cols;
                double? v = Sample(x, z);
                if (v is null) continue;
                Color c = SafetyMapColor(v.Value, _minFs);
                int o = (j * cols + i) * 4;
                // Pbgra32 needs BGRA order with color premultiplied by alpha; +127 rounds the
                // division. Example: R 183, A 175 → (32025 + 127) / 255 = 126.
                pixels[o] = (byte)((c.B * c.A + 127) / 255);
                pixels[o + 1] = (byte)((c.G * c.A + 127) / 255);
                pixels[o + 2] = (byte)((c.R * c.A + 127) / 255);
                pixels[o + 3] = c.A;
            }
        }

        var map = BitmapSource.Create(cols, rows, 96, 96, PixelFormats.Pbgra32, null, pixels, cols * 4);
        // Freezing makes the bitmap immutable, so it can be drawn without further change tracking.
        map.Freeze();
        _fsMapBmp = map;

        double floor = Math.Max(_minFs, 0.5);
        double[] tolerances = { 0.85, 1.0, 1.15, 1.3, 1.5, 1.8 };
        foreach (double tol in tolerances)
        {
            // Levels are floor × tolerance, rounded to 2 decimals, and are kept only if strictly
            // inside the data range. Example: minFs 1.2 gives 1.02, 1.2, 1.38, 1.56, 1.8 and 2.16.
            double cv = Math.Round(floor * tol, 2);
            if (cv <= lo + 1e-4 || cv >= hi - 1e-4) continue;

            Point LerpEdge(Point pa, Point pb, double va, double vb)
            {
                // A flat edge has no unique crossing point, so it uses the midpoint.
                double tt = Math.Abs(vb - va) < 1e-12 ? 0.5 : Math.Clamp((cv - va) / (vb - va), 0, 1);
                return new Point(pa.X + (pb.X - pa.X) * tt, pa.Y + (pb.Y - pa.Y) * tt);
            }

            var segs = new List<(Point A, Point B)>();
            for (int i = 0; i < _gridXs.Length - 1; i++)
            {
                double x0 = _gridXs[i], x1 = _gridXs[i + 1];
                for (int j = 0; j < _gridZs.Length - 1; j++)
                {
                    // Only cells with all four corners known are contoured. The points stay in
                    // world x/z, not pixels.
                    if (vals[i, j] is not double a || vals[i + 1, j] is not double b ||
                        vals[i + 1, j + 1] is not double c || vals[i, j + 1] is not double d)
                        continue;
                    double z0 = _gridZs[j], z1 = _gridZs[j + 1];
                    // The bits are a = (x0, z0) → 1, b = (x1, z0) → 2, c = (x1, z1) → 4, d = (x0,
                    // z1) → 8. A set bit means the corner is at or above the level.
                    int mask = (a >= cv ? 1 : 0) | (b >= cv ? 2 : 0) | (c >= cv ? 4 : 0) | (d >= cv ? 8 : 0);
                    // 0 or 15 means the whole cell is on one side of the level, so there is no
                    // crossing.
                    if (mask == 0 || mask == 15) continue;
                    Point eb = LerpEdge(new Point(x0, z0), new Point(x1, z0), a, b);
                    Point er = LerpEdge(new Point(x1, z0), new Point(x1, z1), b, c);
                    Point et = LerpEdge(new Point(x0, z1), new Point(x1, z1), d, c);
                    Point el = LerpEdge(new Point(x0, z0), new Point(x0, z1), a, d);
                    double mean = 0.25 * (a + b + c + d);
                    switch (mask)
                    {
                        case 1: case 14: segs.Add((el, eb)); break;
                        case 2: case 13: segs.Add((eb, er)); break;
                        case 3: case 12: segs.Add((el, er)); break;
                        case 4: case 11: segs.Add((er, et)); break;
                        case 6: case 9: segs.Add((eb, et)); break;
                        case 7: case 8: segs.Add((el, et)); break;
                        // Saddle cells: the corner mean stands in for the cell centre. If the
                        // centre is at or above the level, the two high corners are joined through
                        // it, and the cuts isolate the two low corners.
                        case 5:
                            if (mean >= cv) { segs.Add((el, et)); segs.Add((eb, er)); }
                            else { segs.Add((el, eb)); segs.Add((er, et)); }
                            break;
                        case 10:
                            if (mean >= cv) { segs.Add((el, eb)); segs.Add((er, et)); }
                            else { segs.Add((el, et)); segs.Add((eb, er)); }
                            break;
                    }
                }
            }

            // Stores the level, a flag set only for tolerance 1.0 (the level equal to floor), and
            // its segments. Levels that cross no cell are not stored.
            if (segs.Count > 0) _fsContours.Add((cv, Math.Abs(tol - 1.0) < 1e-6, segs));
        }
    }

    /// <summary>
    /// Returns the gap between the two smallest distinct raw X values, or 1.0 when there are fewer
    /// than two.
    /// </summary>
    private double CellSize()
    {
        List<double> xs = _grid.Select(g => g.X).Distinct().OrderBy(v => v).ToList();
        return xs.Count > 1 ? xs[1] - xs[0] : 1.0;
    }
}
