/*
 * Finds ground elevation at a world point and animates navigation on the map: the view eases
 * toward a target point while a red ring pulses over it, driven by a timer. SmoothZoomAndRedPulse
 * records the start and target centre and scale, then starts a 22 ms DispatcherTimer that calls
 * StepRedPulseFrame. StepRedPulseFrame moves the view and advances the shared tick counter, and
 * DrawRedPulseOverlay reads that counter to draw each ring. A test hook rebuilds the sketch from
 * given points and measures it, sampling heights through SampleElevationWithFallback. The rest
 * declares colours, a raster with a south-west origin, flood-case and network records, and probe
 * and shape types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio
{
    public sealed partial class MapView : FrameworkElement
    {
        /// <summary>
        /// The null-conditional call does nothing when no handler is attached.
        /// </summary>
        private void NotifyCursorReadoutChanged(string text)
        {
            CursorReadoutChanged?.Invoke(text);
        }

        /// <summary>Elevation at a world point: DEM first, then the flood grid, else a smooth synthetic surface.</summary>
        internal double? SampleElevationWithFallback(Point w)
        {
            // NaN or infinite DEM values fall through to the next source, the same as a missing
            // DEM value.
            if (DemAt(w) is double dem && double.IsFinite(dem))
                return dem;
            if (_fgrid != null)
            {
                // Index returns -1 outside the grid, and a NaN cell is treated as having no data.
                int i = _fgrid.Index(w.X, w.Y);
                if (i >= 0 && !float.IsNaN(_fgrid.Z[i]))
                    return _fgrid.Z[i];
            }
            Rect fx = FitExtent();
            if (!fx.IsEmpty && fx.Width > 0)
            {
                // Gives a smooth surface across the fit extent with u and v running 0..1; e.g. at
                // u=0, v=0 it is 18+4.5=22.5, at u=0.5, v=0 it is 18+2.25+2.2=22.45, and at u=1,
                // v=0 it is about 18. Math.Max(1, …) keeps a zero height from dividing by zero.
                double u = (w.X - fx.X) / Math.Max(1, fx.Width);
                double v = (w.Y - fx.Y) / Math.Max(1, fx.Height);
                return 18 + 4.5 * (1 - u) + 2.2 * Math.Sin(u * Math.PI) + 1.5 * v;
            }
            // Because * and % share precedence, this is 15 + ((0.02*…) % 8), so non-negative
            // coordinates give values in [15, 23); e.g. (100,100) gives 0.02*100=2, so 17.
            return 15 + 0.02 * (w.X * 0.6 + w.Y * 0.4) % 8;
        }

        public PlanRulerResult MeasurePlanPointsForTest(
            System.Collections.Generic.IReadOnlyList<Point> worldPts,
            bool closedPolygon = false)
        {
            // closedPolygon selects the area or the length tool before the sketch is rebuilt.
            _tool = closedPolygon ? Tool.MeasureArea : Tool.MeasureLength;

            _sketch.Clear();
            _sketchSnap.Clear();
            // _sketchSnap gets one null per point so it stays the same length as _sketch.
            foreach (var t in worldPts) { _sketch.Add(t); _sketchSnap.Add(null); }

            _sketchDone = true;
            MeasureText = Measure(_sketch);
            // Heights along the path come from SampleElevationWithFallback, so the ruler gets a
            // value even without a DEM or a flood grid.
            LastPlanRulerResult = CanvasRulerMath.MeasurePlan(
                _sketch,
                closedPolygon,
                SampleElevationWithFallback,
                48);
            RenderSketch();
            return LastPlanRulerResult;
        }

        /// <summary>導覽：短時平滑拉近/平移置中，再疊加紅色脈衝光環。</summary>
        public void SmoothZoomAndRedPulse(Point targetWorld, string? label = null, double spanM = 60)
        {
            // The tick is reset to 0 so StepRedPulseFrame and DrawRedPulseOverlay restart the
            // pulse from its first frame.
            _redPulseWorld = targetWorld;
            _redPulseLabel = label;
            _redPulseTick = 0;
            RedPulseTriggerCount++;
            CompletedRedPulseCycles = 0;
            // Floors of 200 and 160 give a usable scale before layout; e.g. 800×600 with spanM 60
            // gives min(13.33, 10)*0.85 = 8.5.
            double w = Math.Max(200, ActualWidth), h = Math.Max(160, ActualHeight);
            double targetScale = Math.Min(w / Math.Max(spanM, 10.0), h / Math.Max(spanM, 10.0)) * 0.85;
            // A view that has not been laid out jumps straight to the target and counts all three
            // cycles as done, with no timer started.
            if (ActualWidth <= 1 || ActualHeight <= 1)
            {
                _cx = targetWorld.X; _cy = targetWorld.Y; _scale = targetScale; _fitted = true;
                CompletedRedPulseCycles = 3;
                return;
            }
            // A non-positive current scale starts the animation at the target scale, so the view
            // does not zoom in from zero.
            _animStartCx = _cx; _animStartCy = _cy; _animStartScale = _scale > 0 ? _scale : targetScale;
            _animTargetCx = targetWorld.X; _animTargetCy = targetWorld.Y; _animTargetScale = targetScale;
            // The previous timer is stopped so two timers never drive the same animation fields.
            _redPulseTimer?.Stop();
            _redPulseTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(22), System.Windows.Threading.DispatcherPriority.Render, (_, _) => StepRedPulseFrame(), Dispatcher);
            _redPulseTimer.Start();
            // Draws the first frame at once instead of waiting one 22 ms interval.
            StepRedPulseFrame();
        }

        public bool TrySmoothZoomAndRedPulseByKeyword(string keyword, string? badgeLabel = null)
        {
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // A node matches when its Id equals the keyword or appears inside it, ignoring
                // case; e.g. "show J12" finds node J12. The first node in _nodes that matches
                // wins.
                NetNode? node = _nodes.FirstOrDefault(n =>
                    string.Equals(n.Id, keyword, StringComparison.OrdinalIgnoreCase)
                    || keyword.Contains(n.Id, StringComparison.OrdinalIgnoreCase));
                if (node != null)
                {
                    SmoothZoomAndRedPulse(node.P, badgeLabel ?? MapViewText.NodeBadge(node.Id), 50);
                    return true;
                }
                // Skips shapes with no points because the target is Pts[0]; the keyword is matched
                // inside Label or Key.
                EditShape? shape = EditShapes.FirstOrDefault(s =>
                    s.Pts.Count > 0
                    && (s.Label.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                        || s.Key.Contains(keyword, StringComparison.OrdinalIgnoreCase)));
                if (shape != null)
                {
                    SmoothZoomAndRedPulse(shape.Pts[0], badgeLabel ?? shape.Label, 65);
                    return true;
                }
            }
            // With no match, or an empty keyword, the view centres on the fit extent (or on the
            // current centre if the extent is empty). The method therefore always returns true.
            Rect fx = FitExtent();
            Point c = fx.IsEmpty ? new Point(_cx, _cy) : new Point(fx.X + fx.Width * 0.5, fx.Y + fx.Height * 0.5);
            SmoothZoomAndRedPulse(c, badgeLabel ?? MapViewText.ProblemLocateBadge, 70);
            return true;
        }

        /// <summary>
        /// Steps frames synchronously until StepRedPulseFrame stops the timer after three cycles.
        /// </summary>
        public void CompletePulseImmediatelyForTest()
        {
            if (_redPulseWorld == null)
                return;
            while (_redPulseTimer != null && _redPulseTimer.IsEnabled)
                StepRedPulseFrame();
        }

        /// <summary>
        /// The first 10 ticks move centre and scale toward the target; the counter then keeps
        /// running until three pulse cycles have passed.
        /// </summary>
        private void StepRedPulseFrame()
        {
            _redPulseTick++;
            const int ticks = 10;
            if (_redPulseTick <= ticks)
            {
                double u = _redPulseTick / (double)ticks;
                // Ease-out cubic: at tick 5, u=0.5 and e=1-0.125=0.875, so the view has covered
                // 87.5% of the move by half time.
                double e = 1 - Math.Pow(1 - u, 3);
                _cx = _animStartCx + (_animTargetCx - _animStartCx) * e;
                _cy = _animStartCy + (_animTargetCy - _animStartCy) * e;
                _scale = _animStartScale + (_animTargetScale - _animStartScale) * e;
                _fitted = true;
                InvalidateVisual();
            }
            // Integer division counts whole cycles finished so far, capped at 3.
            CompletedRedPulseCycles = Math.Min(3, _redPulseTick / TicksPerPulseCycle);
            RenderSketch();
            if (_redPulseTick >= TicksPerPulseCycle * 3)
            {
                _redPulseTimer?.Stop();
                CompletedRedPulseCycles = 3;
                RenderSketch();
            }
        }

        private void DrawRedPulseOverlay(DrawingContext dc)
        {
            Point? worldOpt = _redPulseWorld;
            if (worldOpt is not Point world) return;
            const int total = TicksPerPulseCycle * 3;
            // The ring is drawn only for ticks 1 through total-1, so it disappears once the final
            // tick stops the timer.
            if (_redPulseTick <= 0 || _redPulseTick >= total) return;
            // (tick-1) maps each cycle's first tick to u=0 and its last tick to u=1. The cycle
            // index is clamped to 0..2 and passed on as 1..3.
            int cycle = Math.Min(2, (_redPulseTick - 1) / TicksPerPulseCycle);
            double u = ((_redPulseTick - 1) % TicksPerPulseCycle) / (double)(TicksPerPulseCycle - 1);
            CanvasRulerMath.DrawRedPulseRing(dc, ToScreen(world.X, world.Y), u, cycle + 1, _redPulseLabel, IsDarkCanvas,
                (s, sz, br, bld) => Text(s, sz, br, bld));
        }

        // Palette: purple pump, teal gate, brown weir, blue-grey outlet, blue storage
        private static readonly Color PumpColor   = Color.FromRgb(0x6A, 0x1B, 0x9A);
        private static readonly Color GateColor   = Color.FromRgb(0x00, 0x83, 0x8F);
        private static readonly Color WeirColor   = Color.FromRgb(0xA0, 0x52, 0x2D);
        private static readonly Color OutletColor = Color.FromRgb(0x45, 0x5A, 0x64);
        private static readonly Color StorageColor = Color.FromRgb(0x15, 0x65, 0xC0);

        /// <summary>
        /// Depth thresholds in ascending order, each with an ARGB colour; alpha rises from 0x96 to
        /// 0xEB, so deeper bands are more opaque.
        /// </summary>
        private static readonly (double Depth, Color Col)[] DepthRamp =
        {
            (0.10, Color.FromArgb(0x96, 0xBF, 0xE3, 0xF7)),
            (0.30, Color.FromArgb(0xBE, 0x7F, 0xC4, 0xEE)),
            (0.50, Color.FromArgb(0xCD, 0x3D, 0x9A, 0xE0)),
            (1.00, Color.FromArgb(0xD7, 0x1F, 0x6F, 0xC2)),
            (2.00, Color.FromArgb(0xE1, 0x16, 0x4E, 0x9A)),
            (3.00, Color.FromArgb(0xEB, 0x0E, 0x2F, 0x6B)),
        };

        private static readonly Color EditColor  = Color.FromRgb(0xD8, 0x1B, 0x60);
        private static readonly Color FluxColor  = Color.FromRgb(0xAD, 0x14, 0x57);

        private static readonly Rect TaiwanExtent = new Rect(145000, 2420000, 210000, 385000);
        private static readonly Color SketchColor = Color.FromRgb(0x8E, 0x24, 0xAA);

        /// <summary>
        /// Grid of Nc columns by Nr rows of size Cell, with its origin at (X0, Y0); Z holds one
        /// value per cell, stored row by row from the top row down.
        /// </summary>
        private sealed class Raster { public int Nc, Nr; public double X0, Y0, Cell; public float[] Z = Array.Empty<float>();
            public double Width => Nc * Cell; public double Height => Nr * Cell;
            // cell index at world (x,y); ycell=0 at SW, so storage row ry=Nr-1-ycell
            public int Index(double x, double y) { int ccol = (int)Math.Floor((x - X0) / Cell), cy = (int)Math.Floor((y - Y0) / Cell);
                // E.g. Nc=4, Nr=3, origin (0,0), Cell=10: the point (25,5) gives ccol=2, cy=0, so
                // index (3-1-0)*4+2=10.
                if (ccol < 0 || cy < 0 || ccol >= Nc || cy >= Nr) return -1; return (Nr - 1 - cy) * Nc + ccol; } }

        /// <summary>
        /// One flood scenario: cell arrays plus frame arrays with their times in T. The link, node
        /// and regulator result maps may be null.
        /// </summary>
        private sealed class FloodCase
        {
            public string Key = "", Name = "";
            public float[] Max = Array.Empty<float>(), Speed = Array.Empty<float>();
            public float[] Vu = Array.Empty<float>(), Vv = Array.Empty<float>(); // 速度向量 m/s（向東/向北）
            public float[][] Frames = Array.Empty<float[]>();
            public double[] T = Array.Empty<double>();
            public Dictionary<string, LinkRes>? Links; public Dictionary<string, NodeRes>? Nodes;
            public Dictionary<string, RegRes>? Regs;
        }

        private sealed class BuildingShape { public StreamGeometry G = null!; public bool InPre, InPost, Post; }

        private sealed class NetLink
        {
            public string Id = "", Group = ""; public Point[] Pts = Array.Empty<Point>(); public StreamGeometry G = null!; public bool PostOnly;
            /// <summary>
            /// Four group names map to Pump, Orifice, Weir and Outlet; any other group, including
            /// an empty one, is a Conduit.
            /// </summary>
            public LinkKind Kind => Group switch { "抽水機" => LinkKind.Pump, "孔口" => LinkKind.Orifice, "堰" => LinkKind.Weir, "出流設施" => LinkKind.Outlet, _ => LinkKind.Conduit };
        }

        private sealed class NetNode
        {
            public string Id = "", Group = ""; public Point P; public bool PostOnly;
            /// <summary>
            /// Storage needs an exact group match, while Outfall only needs the group to contain
            /// its word; everything else is a Junction.
            /// </summary>
            public NodeKind Kind => Group == "蓄水池" ? NodeKind.Storage : Group.Contains("出水口") ? NodeKind.Outfall : NodeKind.Junction;
        }

        private enum LinkKind { Conduit, Pump, Orifice, Weir, Outlet }

        private enum NodeKind { Junction, Storage, Outfall }

        private sealed class LinkRes { public double Ratio, DRatio, MaxQ, QFull, SurchMin; }

        private sealed class NodeRes { public double MaxDepth, DepthRatio, FloodMin, Overflow, MaxVol, InletPk; }

        private sealed class RegRes { public string Kind = ""; public double MaxQ, Volume, SMin, SMax, OnMin; public int Starts; }

        /// <summary>驗收／AI 用探針：單一世界座標的灰格與各 per-case 時序（深度/流速/向量/抵達）。</summary>
        public sealed class FloodProbeCaseSeries
        {
            public string Key { get; init; } = "";
            public string Name { get; init; } = "";
            public double[] TimeMin { get; init; } = Array.Empty<double>();
            public double[] DepthM { get; init; } = Array.Empty<double>();
            public double[] VelocityMps { get; init; } = Array.Empty<double>();
            public double MaxDepthM { get; init; }
            public double PeakDepthTimeMin { get; init; }
            public double MaxVelocityMps { get; init; }
            public double PeakVelocityTimeMin { get; init; }
            public double DurationMin { get; init; }
            /// <summary>
            /// Stays NaN unless set, which separates "no arrival" from an arrival at time zero.
            /// </summary>
            public double ArrivalTimeMin { get; init; } = double.NaN;
            public double MaxHazardHv { get; init; }
            public double VelEastMps { get; init; }
            public double VelNorthMps { get; init; }
        }

        public sealed class FloodProbeResult
        {
            public Point World { get; init; }
            public int GridIndex { get; init; }
            public double GroundElevM { get; init; }
            public double CellSizeM { get; init; }
            public int ActiveCaseIndex { get; init; }
            public List<FloodProbeCaseSeries> Cases { get; init; } = new();
        }

        public sealed class EditShape
        {
            public string Key = "", Label = "";
            /// <summary>The parameter path the shape was built from (its key).</summary>
            public string Path => Key;
            public bool IsPoint, IsSet, Closed;
            public List<Point> Pts = new();
            /// <summary>
            /// The fewest points a valid shape needs: 1 for a point, 3 for a set or closed ring, 2
            /// for an open line.
            /// </summary>
            public int MinCount => IsPoint ? 1 : (IsSet || Closed ? 3 : 2);
            /// <summary>Distance from the shape's first point to p (no points: infinitely far).</summary>
            public double Dist(Point p) => Pts.Count == 0 ? double.PositiveInfinity : (Pts[0] - p).Length;
        }

        internal sealed record FluxLine(string Key, string Name, Point[] Pts, IReadOnlyDictionary<string, string> CaseInfo);

        public sealed record WatershedInfo(Point[] Ring, Point[] FlowPath, double AreaHa, double? LongestPathM, double? DropM, double? MeanSlopePct);

        public sealed partial record SnapTarget(Point P, string Label, string? NodeId);

        /// <summary>
        /// Goes from 0 to 3 as pulse cycles finish; it is set straight to 3 when the view is not
        /// laid out or the timer stops.
        /// </summary>
        public int CompletedRedPulseCycles { get; private set; }
        public Point? LastRedPulseWorld => _redPulseWorld;
    }
}
