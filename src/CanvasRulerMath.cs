/*
 * Computes canvas ruler measurements and draws their overlays. MeasurePlan turns a list of plan
 * points into the length and azimuth of the last segment, the total length, an optional polygon
 * area and perimeter, and an elevation profile. It builds that profile by walking the line with
 * PointAlongPolyline and calling the caller's sampler at each station. MeasureSection treats two
 * points of a section view as (horizontal station, elevation) and derives run, rise and slope. The
 * Draw methods only render: they take a DrawingContext, a result from the measure methods and a
 * text factory, and pick CanvasThemePalette brushes by the dark flag. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio
{
    /// <summary>画布测距/断面计算（不依赖 WPF Window）。</summary>
    public static class CanvasRulerMath
    {
        /// <summary>
        /// Angle is measured from +Y toward +X because Atan2 gets dx first. Example: (0,0)→(1,0)
        /// gives 90, →(0,-1) gives 180, and →(-1,0) gives -90, which wraps to 270.
        /// </summary>
        public static double ComputeAzimuthDeg(Point from, Point to)
        {
            var dx = to.X - from.X;
            var dy = to.Y - from.Y;
            // Coincident points have no direction, so 0 is returned rather than relying on
            // Atan2(0,0).
            if (Math.Abs(dx) < 1e-12 && Math.Abs(dy) < 1e-12)
                return 0;
            var raw = Math.Atan2(dx, dy) * 180.0 / Math.PI;
            if (raw < 0)
                raw += 360.0;
            // A tiny negative angle plus 360 can land just under 360; it is snapped to 0 so the
            // result stays in [0, 360) and never displays as 360.
            if (raw >= 359.999999999)
                raw = 0.0;
            return raw;
        }

        /// <summary>米制平面测距；<paramref name="elevationSampler"/> 为 null 或无覆盖时高程为 null。</summary>
        public static PlanRulerResult MeasurePlan(
            IReadOnlyList<Point> pts,
            bool closedPolygon,
            Func<Point, double?>? elevationSampler,
            int sampleCount = 48)
        {
            // A null or empty list gives an all-zero result carrying only the start prompt.
            if (pts == null || pts.Count == 0)
            {
                return new PlanRulerResult(
                    SegmentHorizontalDistM: 0,
                    AzimuthDeg: 0,
                    TotalPolylineLengthM: 0,
                    PolygonAreaM2: null,
                    PolygonPerimeterM: null,
                    MiniProfileSamples: Array.Empty<(double StationM, double GroundZ)>(),
                    MinElevM: null,
                    MaxElevM: null,
                    AvgSlopePct: null,
                    SummaryText: CanvasRulerText.PlanStartPrompt);
            }

            // A single point has no segment, so only its elevation is sampled. The profile then
            // holds at most one sample at station 0, and min and max both equal that elevation.
            if (pts.Count == 1)
            {
                var z0 = elevationSampler?.Invoke(pts[0]);
                var sample0 = z0.HasValue
                    ? new[] { (0.0, z0.Value) }
                    : Array.Empty<(double, double)>();
                return new PlanRulerResult(
                    SegmentHorizontalDistM: 0,
                    AzimuthDeg: 0,
                    TotalPolylineLengthM: 0,
                    PolygonAreaM2: null,
                    PolygonPerimeterM: null,
                    MiniProfileSamples: sample0,
                    MinElevM: z0,
                    MaxElevM: z0,
                    AvgSlopePct: null,
                    SummaryText: CanvasRulerText.PlanStartPoint(pts[0].X, pts[0].Y, z0.HasValue ? CanvasRulerText.PlanStartElevation(z0.Value) : ""));
            }

            // Open polyline length only; the closing edge of a polygon is added later, to the
            // perimeter alone.
            double segSum = 0;
            for (var i = 1; i < pts.Count; i++)
                segSum += (pts[i] - pts[i - 1]).Length;

            // Distance and azimuth describe the last edge drawn, between the final two points, not
            // the whole line.
            var last = pts[^1];
            var p2 = pts[^2];
            var dMeas = (last - p2).Length;
            var azMeas = ComputeAzimuthDeg(p2, last);

            double? areaM2 = null;
            double? perimeterM = null;
            // Shoelace formula; the modulo wraps the last point back to the first. Example: square
            // (0,0),(10,0),(10,10),(0,10) sums to 200, so the area is 100. Abs makes clockwise and
            // counter-clockwise input give the same area.
            if (closedPolygon && pts.Count >= 3)
            {
                double a2 = 0;
                for (var i = 0; i < pts.Count; i++)
                {
                    var a = pts[i];
                    var b = pts[(i + 1) % pts.Count];
                    a2 += a.X * b.Y - b.X * a.Y;
                }

                areaM2 = Math.Abs(a2) * 0.5;
                perimeterM = segSum + (pts[0] - pts[^1]).Length;
            }

            var samples = new List<(double StationAlongM, double ElevM)>();
            // With no sampler, or a line whose points all coincide, no sampling happens, so the
            // profile, min, max and slope stay empty.
            if (elevationSampler != null && segSum > 1e-6)
            {
                // The count is clamped to 8..160 and the loop is inclusive, giving n+1 stations
                // from 0 to segSum. Example: the default 48 over 100 m gives 49 stations about
                // 2.083 m apart.
                var n = Math.Clamp(sampleCount, 8, 160);
                for (var k = 0; k <= n; k++)
                {
                    var stationAlongM = segSum * k / n;
                    var pointOnMap = PointAlongPolyline(pts, stationAlongM);
                    var z = elevationSampler(pointOnMap);
                    // Null, NaN or infinite elevations are dropped. The profile can therefore have
                    // gaps, and its first or last sample need not lie at the line ends.
                    if (z.HasValue && double.IsFinite(z.Value))
                        samples.Add((stationAlongM, z.Value));
                }
            }

            var minZ = samples.Count > 0 ? samples.Min(p => p.ElevM) : (double?)null;
            var maxZ = samples.Count > 0 ? samples.Max(p => p.ElevM) : (double?)null;
            double? avgSlopePct = null;
            // Rise is taken between the first and last valid samples but divided by the full
            // polyline length. Example: 2 m rise over 100 m gives 2%.
            if (samples.Count >= 2 && segSum > 1e-6)
            {
                var z0 = samples[0].ElevM;
                var z1 = samples[^1].ElevM;
                avgSlopePct = (z1 - z0) / segSum * 100.0;
            }

            string prompt;
            // The area summary needs both closedPolygon and at least three points. A closed
            // request with two points falls through to the segment text. Hectares are m² / 10000,
            // so 25000 m² gives 2.5 ha.
            if (closedPolygon && areaM2 is { } area && perimeterM is { } kmPerimeter)
            {
                var hectares = area / 10000.0;
                prompt = CanvasRulerText.PlanArea(area, hectares, kmPerimeter, azMeas);
            }
            else
            {
                // Only a two-point line gets the along-slope suffix; longer polylines report total
                // and last-segment length instead.
                if (pts.Count == 2)
                {
                    prompt = CanvasRulerText.PlanSegment(dMeas, azMeas) + (avgSlopePct is { } ap
                        ? CanvasRulerText.PlanAlongSlope(ap)
                        : "");
                }
                else
                    prompt = CanvasRulerText.PlanPolyline(segSum, dMeas, azMeas);
            }

            return new PlanRulerResult(
                SegmentHorizontalDistM: dMeas,
                AzimuthDeg: azMeas,
                TotalPolylineLengthM: segSum,
                PolygonAreaM2: areaM2,
                PolygonPerimeterM: perimeterM,
                MiniProfileSamples: samples,
                MinElevM: minZ,
                MaxElevM: maxZ,
                AvgSlopePct: avgSlopePct,
                SummaryText: prompt);
        }

        /// <summary>
        /// Walks segments, adding up length, and interpolates linearly inside the first segment
        /// whose running total reaches dist. Example: (0,0),(10,0),(10,10) at dist 15 passes the
        /// first segment (acc 10), then f = 0.5 gives (10,5). A dist past the end returns the last
        /// point.
        /// </summary>
        private static Point PointAlongPolyline(IReadOnlyList<Point> pts, double dist)
        {
            if (pts.Count == 0)
                return default;
            if (dist <= 0 || pts.Count == 1)
                return pts[0];

            double acc = 0;
            for (var i = 1; i < pts.Count; i++)
            {
                var seg = (pts[i] - pts[i - 1]).Length;
                // The seg > 1e-12 test skips zero-length segments so f never divides by zero.
                if (acc + seg >= dist && seg > 1e-12)
                {
                    var f = (dist - acc) / seg;
                    return new Point(
                        pts[i - 1].X + (pts[i].X - pts[i - 1].X) * f,
                        pts[i - 1].Y + (pts[i].Y - pts[i - 1].Y) * f);
                }

                acc += seg;
            }

            return pts[^1];
        }

        /// <summary>剖面断面测距：两端点水平距与高差及坡度。</summary>
        public static SectionRulerResult MeasureSection(Point a, Point b)
        {
            // Y is used as elevation here. dx is absolute, so the point order does not change the
            // run, while dz keeps its sign and is positive when b is higher.
            var dx = Math.Abs(b.X - a.X);
            var dz = b.Y - a.Y;
            var dzAbs = Math.Abs(dz);
            var geometricDist = Math.Sqrt(dx * dx + dz * dz);

            double slopePctV;
            double? dualRatio;
            string slopeText;
            var sign = dz > 1e-6 ? "+" : dz < -1e-6 ? "-" : "";

            // The order of these checks matters. Coincident points come first (1e-9 tolerance).
            // Next a near-vertical run gives an infinite percent and a ratio of 0, then a
            // near-level rise gives 0% and an infinite ratio. Otherwise percent = dz/dx·100 and n
            // = dx/|dz|. Example: dx 20, dz -5 gives -25%, n = 4, and text built from "-", 25 and
            // 4.
            if (dx < 1e-9 && dzAbs < 1e-9)
            {
                slopePctV = 0;
                dualRatio = null;
                slopeText = CanvasRulerText.SlopeFlat;
            }
            else if (dx < 1e-06)
            {
                slopePctV = double.PositiveInfinity;
                dualRatio = 0.0;
                slopeText = CanvasRulerText.SlopeVertical;
            }
            else if (dzAbs < 1e-06)
            {
                slopePctV = 0;
                dualRatio = double.PositiveInfinity;
                slopeText = CanvasRulerText.SlopeLevel;
            }
            else
            {
                slopePctV = dz / dx * 100.0;
                dualRatio = dx / dzAbs;
                slopeText = CanvasRulerText.SlopeDual(sign, Math.Abs(slopePctV), dualRatio.Value);
            }

            var summary = CanvasRulerText.SectionRulerSummary(dx, dz, geometricDist, slopeText);

            return new SectionRulerResult(
                StartWorld: a,
                EndWorld: b,
                DeltaXM: dx,
                DeltaZM: dz,
                SlopeLengthM: geometricDist,
                SlopePercent: slopePctV,
                SlopeRatioN: dualRatio,
                SlopeDualText: slopeText,
                SummaryText: summary);
        }

        /// <summary>迷你地形剖面折线（纯绘制）。</summary>
        public static void DrawMiniTerrainProfileInset(
            DrawingContext dc,
            Rect box,
            PlanRulerResult res,
            bool dark,
            Func<string, double, Brush, bool, FormattedText> textFactory)
        {
            // Nothing is drawn with fewer than two samples or a box smaller than 120×70.
            if (res.MiniProfileSamples.Count < 2 || box.Width < 120 || box.Height < 70)
                return;

            var boxFill = CanvasThemePalette.Brush(
                dark ? (byte)238 : (byte)245,
                dark ? (byte)15 : (byte)255,
                dark ? (byte)23 : (byte)255,
                dark ? (byte)42 : (byte)255);
            var acc = CanvasThemePalette.Brush(dark ? Color.FromRgb(56, 189, 248) : Color.FromRgb(2, 132, 199));
            var main = CanvasThemePalette.Brush(dark ? Color.FromRgb(241, 245, 249) : Color.FromRgb(15, 23, 42));
            var thin = CanvasThemePalette.Brush(dark ? Color.FromRgb(148, 163, 184) : Color.FromRgb(71, 85, 105));

            dc.DrawRoundedRectangle(boxFill, new Pen(acc, 1.2), box, 8, 8);

            // Result min and max are used when present, with sample min and max as the fallback.
            var zLo0 = res.MinElevM ?? res.MiniProfileSamples.Min(p => p.GroundZ);
            var zHi0 = res.MaxElevM ?? res.MiniProfileSamples.Max(p => p.GroundZ);
            // The span has a floor of 0.5 so a flat profile does not give a zero height range,
            // then it is padded 12% below and 15% above. Example: 100..104 m gives span 4 and axis
            // 99.52..104.6.
            var zSpan = Math.Max(0.5, zHi0 - zLo0);
            var zLo = zLo0 - zSpan * 0.12;
            var zHi = zHi0 + zSpan * 0.15;
            // Horizontal scale uses the last sample's station, not the polyline length, with a
            // floor of 0.01 so it never divides by zero.
            var dMax = Math.Max(0.01, res.MiniProfileSamples[^1].StationM);

            var ttl = textFactory(
                CanvasRulerText.MiniProfileTitle(dMax, zHi0 - zLo0),
                10.5,
                acc,
                true);
            dc.DrawText(ttl, new Point(box.X + 10, box.Y + 6));

            // Plot area inside the box: the 42 px left margin holds the elevation labels, and the
            // minimum size is 40×26.
            var plot = new Rect(
                box.X + 42,
                box.Y + 25,
                Math.Max(40, box.Width - 54),
                Math.Max(26, box.Height - 44));

            // Station maps linearly to x. Elevation maps to y with zLo at the plot bottom, since
            // screen y grows downward.
            Point MapPt(double stationM, double elevZ) =>
                new(
                    plot.X + stationM / dMax * plot.Width,
                    plot.Bottom - (elevZ - zLo) / (zHi - zLo) * plot.Height);

            var gridPen = new Pen(CanvasThemePalette.Brush(100, 148, 163, 184), 0.7) { DashStyle = DashStyles.Dot };
            dc.DrawRectangle(null, new Pen(CanvasThemePalette.Brush(130, 100, 116, 139), 0.8), plot);
            dc.DrawLine(gridPen, new Point(plot.X, plot.Y + plot.Height * 0.5), new Point(plot.Right, plot.Y + plot.Height * 0.5));

            // Closed fill shape: from the plot bottom under the first sample, up to it, along
            // every sample, then down to the bottom under the last. Segments are not stroked
            // because the outline is drawn separately.
            var fillGeom = new StreamGeometry();
            using (var sgc = fillGeom.Open())
            {
                var first = MapPt(res.MiniProfileSamples[0].StationM, res.MiniProfileSamples[0].GroundZ);
                sgc.BeginFigure(new Point(first.X, plot.Bottom), true, true);
                sgc.LineTo(first, false, false);
                for (var i = 1; i < res.MiniProfileSamples.Count; i++)
                    sgc.LineTo(MapPt(res.MiniProfileSamples[i].StationM, res.MiniProfileSamples[i].GroundZ), false, false);
                sgc.LineTo(new Point(MapPt(res.MiniProfileSamples[^1].StationM, res.MiniProfileSamples[^1].GroundZ).X, plot.Bottom), false, false);
            }

            var fill = CanvasThemePalette.Brush(dark ? (byte)75 : (byte)65, 16, 185, 129);
            dc.DrawGeometry(fill, null, fillGeom);

            // Open, stroked polyline drawn over the fill as the profile line itself.
            var lineGeom = new StreamGeometry();
            using (var sgc = lineGeom.Open())
            {
                sgc.BeginFigure(MapPt(res.MiniProfileSamples[0].StationM, res.MiniProfileSamples[0].GroundZ), false, false);
                for (var i = 1; i < res.MiniProfileSamples.Count; i++)
                    sgc.LineTo(MapPt(res.MiniProfileSamples[i].StationM, res.MiniProfileSamples[i].GroundZ), true, false);
            }

            var lineCol = dark ? Color.FromRgb(52, 211, 153) : Color.FromRgb(5, 150, 105);
            dc.DrawGeometry(null, new Pen(CanvasThemePalette.Brush(lineCol), 1.8), lineGeom);

            // Labels show the unpadded min and max, not the padded axis limits.
            var yTop = textFactory($"{zHi0:0.0}m", 9, thin, false);
            var yBottom = textFactory($"{zLo0:0.0}m", 9, thin, false);
            dc.DrawText(yTop, new Point(box.X + 6, plot.Y - 2));
            dc.DrawText(yBottom, new Point(box.X + 6, plot.Bottom - yBottom.Height));
            var foot = textFactory(
                CanvasRulerText.MiniProfileFoot(
                    res.MiniProfileSamples[0].GroundZ,
                    res.MiniProfileSamples[^1].GroundZ)
                + (res.AvgSlopePct is { } pctAvg ? CanvasRulerText.MiniProfileAvgSlope(pctAvg) : ""),
                9.5,
                main,
                false);
            dc.DrawText(foot, new Point(plot.X, plot.Bottom + 3));
        }

        /// <summary>
        /// Draws a right triangle in screen coordinates. Dashed legs run horizontally from s1 to
        /// (s2.X, s1.Y) and then vertically to s2, a solid line joins s1 to s2, both ends get
        /// markers, and a two-line badge shows res values.
        /// </summary>
        public static void DrawSectionRulerOverlay(
            DrawingContext dc,
            Point s1,
            Point s2,
            SectionRulerResult res,
            bool dark,
            Func<string, double, Brush, bool, FormattedText> textFactory,
            Rect boundsClip)
        {
            var strokeAcc = CanvasThemePalette.Brush(
                dark ? Color.FromRgb(56, 189, 248) : Color.FromRgb(2, 132, 199));
            var strokeWarn = CanvasThemePalette.Brush(
                dark ? Color.FromRgb(251, 191, 36) : Color.FromRgb(217, 119, 6));
            var bkBlock = CanvasThemePalette.Brush(
                dark ? (byte)238 : (byte)245,
                dark ? (byte)15 : (byte)30,
                dark ? (byte)23 : (byte)41,
                dark ? (byte)42 : (byte)59);
            var textMain = CanvasThemePalette.Brush(Color.FromRgb(248, 250, 252));

            var apex = new Point(s2.X, s1.Y);
            var direct = new Pen(strokeWarn, 1.25) { DashStyle = DashStyles.Dash };
            dc.DrawLine(direct, s1, apex);
            dc.DrawLine(direct, apex, s2);

            var hypPen = new Pen(strokeAcc, 2.3);
            dc.DrawLine(hypPen, s1, s2);

            dc.DrawEllipse(Brushes.White, new Pen(strokeAcc, 2), s1, 4.5, 4.5);
            dc.DrawEllipse(strokeAcc, new Pen(Brushes.White, 1.5), s2, 5, 5);

            var header = CanvasRulerText.RulerLine1(res.DeltaXM, res.DeltaZM);
            var sub = CanvasRulerText.RulerLine2(res.SlopeLengthM, res.SlopeDualText);

            var tHeader = textFactory(header, 11, textMain, true);
            var tSub = textFactory(
                sub,
                11,
                CanvasThemePalette.Brush(Color.FromRgb(125, 211, 252)),
                true);

            var boxW = Math.Max(tHeader.Width, tSub.Width) + 18;
            var boxH = tHeader.Height + tSub.Height + 14;
            // The badge sits 12 px right of the midpoint and above it by its own height plus 10.
            // It is clamped into boundsClip with a 6 px margin only when the clip is big enough,
            // because Math.Clamp throws when min exceeds max.
            var cx = (s1.X + s2.X) * 0.5 + 12;
            var cy = (s1.Y + s2.Y) * 0.5 - boxH - 10;
            if (boundsClip.Width >= boxW + 12)
                cx = Math.Clamp(cx, boundsClip.Left + 6, boundsClip.Right - boxW - 6);
            if (boundsClip.Height >= boxH + 12)
                cy = Math.Clamp(cy, boundsClip.Top + 6, boundsClip.Bottom - boxH - 6);

            var badge = new Rect(cx, cy, boxW, boxH);
            dc.DrawRoundedRectangle(bkBlock, new Pen(strokeAcc, 1.4), badge, 6, 6);
            dc.DrawText(tHeader, new Point(cx + 9, cy + 5));
            dc.DrawText(tSub, new Point(cx + 9, cy + 7 + tHeader.Height));
        }

        public static void DrawRedPulseRing(
            DrawingContext dc,
            Point centerScreen,
            double phase01,
            int pulseNumber1Based,
            string label,
            bool dark,
            Func<string, double, Brush, bool, FormattedText> textFactory)
        {
            // Phase is clamped to 0..1. The rings grow linearly (outer 14→60, inner 8→32) while
            // their alphas fade (235→0 and 85→0). Example: t = 0.5 gives outer 37, inner 20, a1
            // 117, a2 42.
            var t = Math.Clamp(phase01, 0, 1);
            var outerR = 14 + 46 * t;
            var innerR = 8 + 24 * t;
            byte a1 = (byte)Math.Clamp((int)((1 - t) * 235), 0, 255);
            byte a2 = (byte)Math.Clamp((int)((1 - t) * 85), 0, 255);

            var penOuter = new Pen(new SolidColorBrush(Color.FromArgb(a1, 239, 68, 68)), 3.2);
            var penInner = new Pen(new SolidColorBrush(Color.FromArgb(a1, 248, 113, 113)), 2.0);
            var fillFaint = new SolidColorBrush(Color.FromArgb(a2, 239, 68, 68));

            var redCore = CanvasThemePalette.Brush(Color.FromRgb(220, 38, 38));

            dc.DrawEllipse(fillFaint, penOuter, centerScreen, outerR, outerR);
            dc.DrawEllipse(null, penInner, centerScreen, innerR, innerR);
            dc.DrawEllipse(redCore, new Pen(Brushes.White, 1.8), centerScreen, 5.5, 5.5);

            // A badge is drawn up and to the right of the center only for a non-blank label, with
            // its text built from the label and the 1-based pulse number.
            if (!string.IsNullOrWhiteSpace(label))
            {
                var crim = CanvasThemePalette.Brush(235, 127, 29, 29);
                var crimEdge = CanvasThemePalette.Brush(Color.FromRgb(248, 113, 113));
                var crimText = CanvasThemePalette.Brush(Color.FromRgb(254, 242, 242));

                var tFmt = textFactory(CanvasRulerText.PulseLabel(label, pulseNumber1Based), 11, crimText, true);
                var badge = new Rect(
                    centerScreen.X + 14,
                    centerScreen.Y - tFmt.Height - 10,
                    tFmt.Width + 14,
                    tFmt.Height + 6);
                dc.DrawRoundedRectangle(crim, new Pen(crimEdge, 1.2), badge, 5, 5);
                dc.DrawText(tFmt, new Point(badge.X + 7, badge.Y + 3));
            }
        }
    }
}
