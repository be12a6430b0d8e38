/*
 * Draws the pond draft section: a trapezoidal basin cut into soil, with an optional water body, an
 * orifice and a weir on the right slope, dimensions and labels. A legend with the full and
 * effective volumes and the areas goes in the right margin, along with a title and a footer. Basin
 * drawing and geometry warnings happen inside a clip that is popped before the margin text, so the
 * legend is not cut off.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

public sealed partial class SectionView
{
    private void RenderPondDraft(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        Point S(double x, double z) => PlotToScreen(x, z);
        StreamGeometry Polyline(IEnumerable<(double, double)> pts, bool closed) => PlotGeometry(pts, closed);
        var sketch = _pondSketch;
        // Nothing is drawn until a sketch exists and the world rectangle has been set.
        if (sketch is null || _w.IsEmpty)
        {
            return;
        }

        var ink = InkBrush;
        var muted = MutedBrush;
        var water = WaterBrush;
        SolidColorBrush steel = IsDarkCanvas ? CanvasThemePalette.Brush(77, 182, 172) : CanvasThemePalette.Brush(0, 121, 107);
        var crimson = CrimsonBrush;
        var bottom = sketch.BottomElev;
        // Top is kept at least 0.4 above bottom, and width and slope are floored, so the section
        // never collapses. With bottom 10, top 12, slope 2 and width 6, depth is 2 and the slope
        // crests sit at x -4 and x 10. The flange is 1.5, because 0.12 × 6 is below that.
        var top = Math.Max(bottom + 0.4, sketch.TopElev);
        var depth = top - bottom;
        var width0 = Math.Max(4.0, sketch.Width);
        var slope = Math.Max(0.1, sketch.SideSlope);
        var bottomLeft = -slope * depth;
        var topLeft = width0 + slope * depth;
        var flange = Math.Max(1.5, width0 * 0.12);

        // Clip geometry + text/hatch to the drawable plot area so the geometry stays in frame.
        dc.PushClip(new RectangleGeometry(new Rect(
            ML - 4.0, 36.0, width - ML - MR + 8.0, height - 40.0 - 40.0 + 8.0)));
        // The soil polygon runs along the ground at top, down the left slope, across the bed, up
        // the right slope, and out to the world edges. It then closes along the world rectangle's
        // Y edge.
        dc.DrawGeometry(
            Fill("soil", SubsoilBg, HatchInk),
            null,
            Polyline(new[]
            {
                (_w.Left, top), (bottomLeft, top), (0, bottom),
                (width0, bottom), (topLeft, top), (_w.Right, top),
                (_w.Right, _w.Y), (_w.Left, _w.Y),
            }, true));

        // The water level is the top minus the freeboard, clamped to at least the bottom, and
        // negative freeboard counts as zero. For example, top 12 with freeboard 0.5 gives 11.5.
        var waterLevel = Math.Max(
            bottom,
            top - Math.Max(0.0, sketch.Freeboard));
        // A water level at the bed, within 0.001, draws no water.
        if (waterLevel > bottom + 0.001)
        {
            // The water edges are where the level meets each side slope.
            var ws0 = -slope * (waterLevel - bottom);
            var ws1 = width0 + slope * (waterLevel - bottom);
            dc.DrawGeometry(CanvasThemePalette.Brush(95, 66, 165, 245), null, Polyline(new[]
            {
                (ws0, waterLevel), (0, bottom), (width0, bottom), (ws1, waterLevel),
            }, true));
            dc.DrawLine(
                new Pen(water, 1.5) { DashStyle = DashStyles.Dash },
                S(ws0, waterLevel), S(ws1, waterLevel));
            var waterLabel = Text(
                SectionViewText.MaxWaterLevel(
                    waterLevel,
                    sketch.Freeboard),
                10.5,
                water,
                true);
            Halo(dc, waterLabel, new Point(
                (S((ws0 + ws1) / 2, waterLevel).X
                    - waterLabel.Width / 2),
                S(0, waterLevel).Y - waterLabel.Height - 3));
        }

        // The outline is drawn after the water so the basin edge stays on top of the water fill.
        dc.DrawGeometry(
            null,
            new Pen(ink, 2.2),
            Polyline(new[]
            {
                (bottomLeft - flange, top),
                (bottomLeft, top),
                (0, bottom),
                (width0, bottom),
                (topLeft, top),
                (topLeft + flange, top),
            }, false));

        var rightFlange = topLeft + flange * 0.45;
        if (sketch.OrificeInvert is double invert)
        {
            var diameter = Math.Max(
                0.15,
                sketch.OrificeDia ?? 0.3);
            // The height above the bed is clamped to 0..depth, so an invert outside the basin is
            // still drawn on the right slope.
            var x = width0 + slope * Math.Clamp(invert - bottom, 0, depth);
            var top0 = S(x, invert);
            var bottom0 = S(x, invert + diameter);
            // The orifice circle's screen radius is at least 5 px so it stays visible at small
            // scales.
            var ry = Math.Max(5,
                Math.Abs(top0.Y - bottom0.Y) / 2);
            var oriFill = IsDarkCanvas ? CanvasThemePalette.Brush(200, 26, 54, 58) : CanvasThemePalette.Brush(200, 224, 242, 241);
            dc.DrawLine(new Pen(steel, 2.2), top0, S(rightFlange, invert));
            dc.DrawEllipse(oriFill, new Pen(steel, 2),
                new Point(top0.X, (top0.Y + bottom0.Y) / 2),
                ry, ry);
            // The label shows the diameter as given, or 0.3 when none is set, while the drawn
            // circle uses a diameter of at least 0.15.
            var oriLabel = Text(
                SectionViewText.OrificeLabel(invert, sketch.OrificeDia ?? 0.3),
                10.5,
                steel,
                true);
            Halo(dc, oriLabel, new Point(
                S(rightFlange, invert).X + 4,
                top0.Y - oriLabel.Height / 2));
        }

        if (sketch.WeirCrest is double crest)
        {
            // Like the orifice, the weir crest is placed on the right slope, and its line reaches
            // out to the right past the slope crest.
            var x = width0 + slope * Math.Clamp(crest - bottom, 0, depth);
            var p0 = S(x, crest);
            var p1 = S(topLeft + flange * 0.7, crest);
            dc.DrawLine(new Pen(crimson, 2.2), p0, p1);
            var weirLabel = Text(
                SectionViewText.WeirLabel(
                    crest,
                    sketch.WeirLength ?? 2),
                10.5,
                crimson,
                true);
            Halo(dc, weirLabel, new Point(
                p1.X + 4,
                p0.Y - weirLabel.Height - 2));
        }

        DimV(dc, bottom, top, bottomLeft,
            bottomLeft - flange * 0.85,
            SectionViewText.PondDepth(depth), ink);
        DimH(dc, 0, width0, bottom, bottom - depth * 0.24,
            SectionViewText.PondBottomWidth(
                width0,
                sketch.Length), ink);

        var topLabel = Text(
            SectionViewText.PondTop(sketch.TopElev),
            10.5, ink, true);
        Halo(dc, topLabel, new Point(
            S(bottomLeft - flange, top).X,
            S(0, top).Y - topLabel.Height - 4));
        var botLabel = Text(
            SectionViewText.PondBottom(
                sketch.BottomElev,
                slope),
            10.5, ink, true);
        Halo(dc, botLabel, new Point(
            S(0, bottom).X + 6,
            S(0, bottom).Y + 4));

        // This is the frustum volume h/3·(A1 + A2 + √(A1·A2)) between the bed area and the area at
        // height h, and h below zero gives 0. With length 10, width 6, slope 2 and h 2, A1 = 60
        // and A2 = 18·14 = 252, giving about 290.
        double PondVol(double h)
        {
            var wet = sketch.Length * width0;
            var hz = Math.Max(0, h);
            var mid = (sketch.Length + 2 * slope * hz)
                * (width0 + 2 * slope * hz);
            return hz / 3 * (wet + mid
                + Math.Sqrt(wet * mid));
        }
        var deadArea = width0 * sketch.Length;
        var topArea = (sketch.Length + 2 * slope * depth) * (width0 + 2 * slope * depth);
        var effectiveLL = PondVol(waterLevel - bottom);
        var fullLL = PondVol(depth);
        // Warnings are drawn while the plot clip is still active.
        DrawDraftGeoWarnings(dc);
        dc.Pop();

        // The legend column starts 12 px into the right margin, outside the plot clip.
        var infoX = width - MR + 12;
        var infoY = 40.0;
        dc.DrawText(Text(
            SectionViewText.LegendPondSummary,
            12,
            ink,
            true), new Point(infoX, infoY));
        infoY += 22;
        dc.DrawText(Text(
            SectionViewText.PondVolumeFull(fullLL),
            10.5,
            ink,
            false), new Point(infoX, infoY));
        infoY += 34;
        dc.DrawText(Text(
            SectionViewText.PondVolumeEffective(
                effectiveLL),
            10.5,
            water,
            true), new Point(infoX, infoY));
        infoY += 36;
        dc.DrawText(Text(
            SectionViewText.PondAreas(
                deadArea,
                topArea),
            10.5,
            muted,
            false), new Point(infoX, infoY));

        dc.DrawText(Text(_title, 14,
            ink, true), new Point(ML, 10));
        dc.DrawText(Text(
            SectionViewText.PondDraftFooter,
            11.5,
            muted,
            false), new Point(
            ML,
            height - 40 + 10));
    }

    /// <summary>Red ring + ⚠ at each geometry warning point (Gabion / Pond draft).</summary>
    private void DrawDraftGeoWarnings(DrawingContext dc)
    {
        // Nothing is drawn for an empty warning list.
        if (_geoWarnings.Count == 0)
        {
            return;
        }
        var fill = CanvasThemePalette.Brush(65, 239, 83, 80);
        var pen = new Pen(CrimsonBrush, 2.0);
        var txt = CrimsonBrush;
        // At most the first five warnings get a ring and a label.
        foreach (var g in _geoWarnings.Take(5))
        {
            var mp = ToScreen(g.At.X, g.At.Y);
            dc.DrawEllipse(fill, pen, mp, 11, 11);
            var warn = Text("⚠ " + g.Text, 10.5, txt, true);
            Halo(dc, warn, new Point(mp.X + 13, mp.Y - warn.Height / 2));
        }
    }
}
