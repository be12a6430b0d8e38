/*
 * Holds the map view's layer state and draws a timed radar-style highlight over a world rectangle.
 * Theme brushes are re-read on each access, and theme changes redraw the main, sketch and particle
 * visuals. It parses JSON rasters and polylines, shifting polylines into the view's local origin.
 * It maps a fractional frame index to simulation time and labels. It samples one flood grid cell
 * across every loaded case and rebuilds depth, estimated velocity, arrival, duration and hazard
 * series for that cell.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace HydroStudio;

public sealed partial class MapView : FrameworkElement
{
    /// <summary>
    /// Runs for 2.25 s after _radarAnimStartUtc and packs three pulses into that time. For example,
    /// at 0.5 s rawPulse is 0.667, so pulse is 0.667 and pulseStrength is 0.5 − 0.5·cos(240°) =
    /// 0.75.
    /// </summary>
    void DrawRadarPulse(DrawingContext dc)
    {
        if (_radarPulseWorld.IsEmpty) return;
        var age = DateTime.UtcNow - _radarAnimStartUtc;
        var seconds = age.TotalSeconds;
        // A negative age or one past the 2.25 s window draws nothing, so the highlight simply
        // disappears once its time is up.
        if (seconds < 0 || seconds > 2.25) return;

        const int pulses = 3;
        var rawPulse = seconds / 2.25 * pulses;
        var pulse = rawPulse - Math.Floor(rawPulse);
        var pulseStrength = 0.5 - 0.5 * Math.Cos(pulse * Math.PI * 2);
        // The last 0.35 s ramps every alpha from 1 down to 0. At 2.075 s, fade = (2.25 − 2.075) /
        // 0.35 = 0.5.
        var fade = seconds > 1.9 ? Math.Clamp((2.25 - seconds) / 0.35, 0, 1) : 1.0;
        var tl = ToScreen(_radarPulseWorld.Left, _radarPulseWorld.Bottom);
        var br = ToScreen(_radarPulseWorld.Right, _radarPulseWorld.Top);
        // WPF's Rect(Point, Point) builds the rectangle spanning both corners, so it is valid
        // whichever way ToScreen orders the Y values.
        var rect = new Rect(tl, br);
        var center = new Point((rect.Left + rect.Right) * 0.5, (rect.Top + rect.Bottom) * 0.5);
        var red = Color.FromRgb(0xD5, 0x00, 0x00);
        // outer swings between 155 and 250 with pulseStrength. outerAlpha shrinks from 210 to 0 as
        // each pulse advances, so the expanding ring fades while it grows.
        var outer = (byte)Math.Clamp((155 + 95 * pulseStrength) * fade, 0, 255);
        var outerAlpha = (byte)Math.Clamp((210 * (1 - pulse)) * fade, 0, 255);
        var ringPen = new Pen(new SolidColorBrush(Color.FromArgb(outer, red.R, red.G, red.B)), 2.8 + 1.4 * pulseStrength);
        var ringOuter = new Pen(new SolidColorBrush(Color.FromArgb(outerAlpha, 0xFF, 0x17, 0x44)), 2.4);
        // The box style needs the flag and at least 18 px on one side. Smaller boxes fall through
        // to the circle-and-crosshair marker so they stay visible.
        if (_radarPulseIsBox && (rect.Width >= 18 || rect.Height >= 18))
        {
            var fill = new SolidColorBrush(Color.FromArgb((byte)Math.Clamp((36 + 48 * pulseStrength) * fade, 0, 255), 0xFF, 0x17, 0x44));
            dc.DrawRoundedRectangle(fill, ringPen, rect, 4, 4);
            var outside = rect;
            // The outer ring grows from 6 to 26 px beyond the box during each pulse.
            var outerExpand = 6 + 20 * pulse;
            outside.Inflate(outerExpand, outerExpand);
            dc.DrawRoundedRectangle(null, ringOuter, outside, 6, 6);
            // Clipping keeps the hatch lines inside the box. The Pop below must balance this push,
            // or later drawing stays clipped.
            dc.PushClip(new RectangleGeometry(rect));
            var hatch = new Pen(new SolidColorBrush(Color.FromArgb((byte)(95 * fade), 0xC6, 0x28, 0x28)), 1.2);
            const double stripe = 12;
            // Each stripe rises one rect.Height over one rect.Height, so it runs at 45°. Starting
            // at Left − Height covers the bottom-left corner, and running to Right + stripe covers
            // the top-right corner.
            for (var offset = rect.Left - rect.Height; offset < rect.Right + stripe; offset += stripe)
                dc.DrawLine(hatch, new Point(offset, rect.Bottom), new Point(offset + rect.Height, rect.Top));
            dc.Pop();
        }
        else
        {
            // The radius is half the larger screen side, held between 14 and 64 px. A point-sized
            // area still gets a 14 px marker.
            var pixelRadius = Math.Clamp(Math.Max(rect.Width, rect.Height) * 0.5, 14, 64);
            var centerAlpha = (byte)Math.Clamp((45 + 55 * pulseStrength) * fade, 0, 255);
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(centerAlpha, 0xFF, 0x17, 0x44)), ringPen, center, pixelRadius + 4 * pulseStrength, pixelRadius + 4 * pulseStrength);
            // The outer ring sweeps from 8 to 42 px beyond the marker radius in each pulse.
            var pixelOuter = pixelRadius + 8 + 34 * pulse;
            dc.DrawEllipse(null, ringOuter, center, pixelOuter, pixelOuter);
            var cross = new Pen(new SolidColorBrush(Color.FromArgb(outer, 0xB7, 0x1C, 0x1C)), 1.8);
            dc.DrawLine(cross, new Point(center.X - 9, center.Y), new Point(center.X + 9, center.Y));
            dc.DrawLine(cross, new Point(center.X, center.Y - 9), new Point(center.X, center.Y + 9));
        }

        if (!string.IsNullOrWhiteSpace(_radarPulseLabel))
        {
            var ft = Text("🎯 " + _radarPulseLabel, 11.5, new SolidColorBrush(Color.FromArgb(outer, 0xB7, 0x1C, 0x1C)), true);
            // The label sits 10 px above the box top, or 24 px above the marker centre.
            // Math.Max(8, y) below keeps it from leaving the top of the view.
            var y = (_radarPulseIsBox ? rect.Top : center.Y - 24) - ft.Height - 10;
            var bg = new Rect(center.X - ft.Width / 2 - 8, Math.Max(8, y), ft.Width + 16, ft.Height + 6);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb((byte)(242 * fade), 255, 255, 255)), new Pen(new SolidColorBrush(Color.FromArgb(outer, 0xD5, 0x00, 0x00)), 1.4), bg, 4, 4);
            dc.DrawText(ft, new Point(bg.Left + 8, bg.Top + 3));
        }
    }

    public bool LockWhiteCanvas
    {
        get => _lockWhiteCanvas;
        // Setting the same value does nothing. Any change triggers a full theme redraw.
        set { if (_lockWhiteCanvas == value) return; _lockWhiteCanvas = value; RefreshTheme(); }
    }
    internal bool IsDarkCanvas => CanvasThemePalette.ShouldUseDarkCanvas(_lockWhiteCanvas);

    /// <summary>
    /// Redraws the main visual and the sketch visual, and rebuilds particles only when the particle
    /// layer is on, so all of them pick up the current brushes.
    /// </summary>
    public void RefreshTheme()
    {
        InvalidateVisual();
        RenderSketch();
        if (_particles) RenderParticles();
    }

    /// <summary>
    /// These brushes are created on each access from IsDarkCanvas, so a theme switch needs no
    /// cached state to be cleared.
    /// </summary>
    SolidColorBrush MapInkBrush => IsDarkCanvas ? CanvasThemePalette.Brush(0xDC, 0xE5, 0xEE) : CanvasThemePalette.Brush(31, 41, 51);
    SolidColorBrush MapMutedBrush => IsDarkCanvas ? CanvasThemePalette.Brush(0x94, 0xA3, 0xB8) : CanvasThemePalette.Brush(107, 119, 133);
    SolidColorBrush MapHandleFillBrush => IsDarkCanvas ? CanvasThemePalette.Brush(0x18, 0x22, 0x30) : CanvasThemePalette.Brush(255, 255, 255);

    readonly List<Point[]> _previewSiteRings = new();
    readonly List<Point[]> _previewBuildings = new();
    readonly List<(string Id, string Succ, Point[] Geometry, bool Regulator)> _previewLinks = new();
    readonly List<(string Type, string Id, Point Position)> _previewNodes = new();
    Rect _previewBounds = Rect.Empty;
    readonly List<TopoDiagItem> _diagnostics = new();

    public bool HasSlope => _slopeCells.Count > 0;
    public int SlopeCellCount => _slopeCells.Count;
    public bool HasBuildings => _buildings.Count > 0;
    public bool HasNetwork => _links.Count > 0 || _nodes.Count > 0;
    /// <summary>
    /// A flood layer needs both a grid and at least one case; TrySampleFloodSeries checks the same
    /// pair.
    /// </summary>
    public bool HasFlood => _fgrid != null && _cases.Count > 0;
    readonly List<BuildingShape> _buildings = new();
    readonly List<NetLink> _links = new();
    readonly List<NetNode> _nodes = new();
    public event Action<Rect, bool>? BoxSelected;
    readonly List<(bool Major, StreamGeometry Geom)> _contours = new();
    readonly List<(double X, double Y, int Class, double Slope, int Direction, string Name)> _slopeCells = new();
    Rect _radarPulseWorld = Rect.Empty;
    readonly List<(string Name, string Label, SolidColorBrush Brush)> _slopeClasses = new();
    readonly List<FloodCase> _cases = new();
    Rect _bounds = Rect.Empty;
    double _scale = 1;
    /// <summary>
    /// −1 means no case is selected. FrameCount, TimeLabel, LastT and PostCase all treat it as
    /// empty.
    /// </summary>
    int _case = -1;
    string _floodTitle = "";
    public bool ShowHillshade = true, ShowContours = true, ShowWatershed = true, ShowSite = true,
        ShowFlood = true, ShowBuildings = true, ShowNetwork = true, ShowSlope = true;
    public List<string> CaseNames { get; } = new();
    public List<string> CaseKeys { get; } = new();
    public List<EditShape> EditShapes { get; } = new();
    public List<(string From, string To)> EditLinks { get; } = new();

    readonly TextCache _texts = new("Microsoft JhengHei UI, Segoe UI", FontWeights.SemiBold);
    bool _showCallouts = true;
    internal List<string> Callouts { get; } = new();
    string _hoverCard = "";
    internal Rect LegendRect { get; private set; } = Rect.Empty;
    internal List<(int Ci, Vector V)> Arrows { get; } = new();
    internal List<string> ColorbarTicks { get; } = new();

    internal List<FluxLine> FluxLines { get; } = new();
    public bool ShowFluxLines = true;
    internal List<string> FluxLabels { get; } = new();
    readonly List<(string Name, Point World, Vector Flow)> _fluxLabelAt = new();
    readonly List<(Point World, Vector Flow)> _fluxArrows = new();

    // ---- Particle animation state.
    readonly DrawingVisual _fxVisual = new();
    /// <summary>
    /// The fixed seed makes particle placement repeat the same way each run.
    /// </summary>
    readonly Random _rng = new(20261110);
    /// <summary>
    /// These are parallel per-particle arrays for position, age and trail, and must be resized
    /// together.
    /// </summary>
    double[] _px = Array.Empty<double>(), _py = Array.Empty<double>(), _page = Array.Empty<double>();
    Point[][] _ptrail = Array.Empty<Point[]>();
    int[] _seeds = Array.Empty<int>();
    internal string ParticleLabel { get; private set; } = "";
    internal List<(int Ci, double Tm, double Vm)> ParticleSamples { get; } = new();
    internal List<LocalOverlay> Overlays { get; } = new();

    readonly List<Point> _sketch = new();
    readonly List<SnapTarget> _sketchSnap = new();
    readonly DrawingVisual _sketchVisual = new();
    public List<SnapTarget> SnapTargets { get; } = new();
    public string MeasureText { get; private set; } = "";
    public string LastCursorReadout { get; private set; } = "";

    /// <summary>
    /// Both DrawingVisuals are registered as visual children so they render above the element's own
    /// drawing.
    /// </summary>
    public MapView()
    {
        ClipToBounds = true;
        Focusable = true;
        Cursor = Cursors.Hand;
        AddVisualChild(_fxVisual);
        AddVisualChild(_sketchVisual);
    }

    /// <summary>
    /// GetProperty throws if any of these keys is missing. Non-numeric z entries become NaN, which
    /// the flood code treats as a no-data cell.
    /// </summary>
    static Raster ReadRaster(System.Text.Json.JsonElement g) => new()
    {
        Nc = g.GetProperty("ncols").GetInt32(), Nr = g.GetProperty("nrows").GetInt32(),
        X0 = g.GetProperty("x0").GetDouble(), Y0 = g.GetProperty("y0").GetDouble(),
        Cell = g.GetProperty("cell").GetDouble(),
        Z = g.GetProperty("z").EnumerateArray().Select(v => v.ValueKind == System.Text.Json.JsonValueKind.Number ? (float)v.GetDouble() : float.NaN).ToArray()
    };
    /// <summary>
    /// Like the z values of ReadRaster, any non-number element becomes NaN.
    /// </summary>
    static float[] Floats(System.Text.Json.JsonElement a) => a.EnumerateArray()
        .Select(v => v.ValueKind == System.Text.Json.JsonValueKind.Number ? (float)v.GetDouble() : float.NaN).ToArray();

    /// <summary>
    /// Points are shifted by _ox/_oy into the view's local origin. The closed flag sets both fill
    /// and closure on the figure. An empty array yields an empty geometry.
    /// </summary>
    StreamGeometry Poly(System.Text.Json.JsonElement pts, bool closed)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            bool first = true;
            foreach (var p in pts.EnumerateArray())
            {
                var pt = new Point(p[0].GetDouble() - _ox, p[1].GetDouble() - _oy);
                if (first) { c.BeginFigure(pt, closed, closed); first = false; } else c.LineTo(pt, true, false);
            }
        }
        // Freezing makes the geometry immutable, so it can be cached and drawn without change
        // tracking.
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Scans linearly and returns the first cell that contains the point and has a class within
    /// 1..count. The half-open bounds give a point on a shared edge to only one cell.
    /// </summary>
    public (double X, double Y, int Class, double Slope, int Direction, string Name)? SlopeAt(double x, double y)
    {
        foreach (var s in _slopeCells)
        {
            if (x >= s.X && x < s.X + _slopeCell && y >= s.Y && y < s.Y + _slopeCell && s.Class >= 1 && s.Class <= _slopeClasses.Count)
                return s;
        }
        return null;
    }

    // ---------------------------------------------------------------- Mode/Time
    public int FrameCount => _case < 0 || _case >= _cases.Count ? 0 : _cases[_case].Frames.Length;
    /// <summary>
    /// The index can be fractional. Only Frame mode rebuilds the flood surface; other modes just
    /// repaint.
    /// </summary>
    public double FrameIndex
    {
        get => _frame;
        set
        {
            _frame = value;
            if (_mode == FloodMode.Frame) RebuildFlood();
            InvalidateVisual();
        }
    }
    public string TimeLabel
    {
        get
        {
            // Outside Frame mode, or when there are no frames, the label shows the whole simulated
            // span in hours. With no case it is empty.
            if (_case < 0 || _mode != FloodMode.Frame || FrameCount == 0)
                return _case < 0 ? "" : MapViewText.SimHoursRange(_startS / 3600.0, (_startS + LastT()) / 3600.0);
            var c = _cases[_case]; double t = InterpT(c);
            return MapViewText.StormHourFrame((_startS + t) / 3600.0, Math.Round(_frame) + 1.0, c.Frames.Length);
        }
    }
    double LastT() => _case < 0 || _cases[_case].T.Length == 0 ? 0 : _cases[_case].T[^1];
    /// <summary>
    /// Interpolates linearly between neighbouring frame times. With _frame = 2.25, T[2] = 600 and
    /// T[3] = 900, it returns 675. Indexes past the end clamp to the last time.
    /// </summary>
    double InterpT(FloodCase c)
    {
        if (c.T.Length == 0) return 0;
        int i = Math.Clamp((int)Math.Floor(_frame), 0, c.T.Length - 1);
        int j = Math.Min(i + 1, c.T.Length - 1);
        double f = Math.Clamp(_frame - i, 0, 1);
        return c.T[i] + (c.T[j] - c.T[i]) * f;
    }
    /// <summary>
    /// Any selected case whose key is not "pre" counts as post.
    /// </summary>
    bool PostCase => _case >= 0 && _cases[_case].Key != "pre";

    public event Action<string>? Hover;

    public bool TrySampleFloodSeries(Point world, out FloodProbeResult result)
    {
        result = null!;
        // Fails outside the grid or on a no-data ground cell, and result is then left null.
        if (_fgrid == null || _cases.Count == 0) return false;
        int index = _fgrid.Index(world.X, world.Y);
        if (index < 0 || index >= _fgrid.Z.Length || float.IsNaN(_fgrid.Z[index])) return false;

        // Arrays that are short or hold NaN read as 0, so cases with missing layers still produce
        // series.
        static double At(float[] a, int i) => i < a.Length && !float.IsNaN(a[i]) ? a[i] : 0;

        var grid = _fgrid;
        double ground = grid.Z[index];
        int row = index / grid.Nc, col = index % grid.Nc;
        // The floor of 0.001 keeps the slope divisions below from dividing by zero.
        double cell = Math.Max(grid.Cell, 0.001);
        var series = new List<FloodProbeCaseSeries>();
        foreach (var fc in _cases)
        {
            double maxDepth = Math.Max(0, At(fc.Max, index));
            double maxSpeed = Math.Max(0, At(fc.Speed, index));
            double vu = At(fc.Vu, index), vv = At(fc.Vv, index);
            int count = Math.Min(fc.Frames.Length, fc.T.Length);
            double[] times = Array.Empty<double>(), depths = Array.Empty<double>(), velocities = Array.Empty<double>();
            // hazard starts as max depth × max speed, and stays that way when a case has no
            // frames.
            double peakDepthT = 0, peakVelT = 0, arrival = double.NaN, duration = 0, hazard = maxDepth * maxSpeed;
            if (count > 0)
            {
                times = new double[count]; depths = new double[count]; velocities = new double[count];
                var conveyance = new double[count];
                double maxConv = 0, frameMaxDepth = 0;
                for (int k = 0; k < count; k++)
                {
                    times[k] = (_startS + fc.T[k]) / 60.0;
                    var frame = fc.Frames[k];
                    double h = Math.Max(0, At(frame, index));
                    // Gives the water surface of a neighbour. Indexes clamp to the grid, and a
                    // no-data neighbour takes this cell's surface, so that side adds no gradient.
                    double Eta(int r, int c)
                    {
                        int j = Math.Clamp(r, 0, grid.Nr - 1) * grid.Nc + Math.Clamp(c, 0, grid.Nc - 1);
                        if (j < 0 || j >= grid.Z.Length || float.IsNaN(grid.Z[j])) return ground + h;
                        return grid.Z[j] + Math.Max(0, At(frame, j));
                    }
                    depths[k] = h;
                    if (h > frameMaxDepth) { frameMaxDepth = h; peakDepthT = times[k]; }
                    // Arrival is the first frame whose depth reaches 1 cm, and stays NaN if none
                    // does.
                    if (double.IsNaN(arrival) && h >= 0.01) arrival = times[k];
                    if (h > 0.0001)
                    {
                        // Inside the grid this is a central difference across two cells. At an
                        // edge the clamped neighbour is this cell, so the step is one cell.
                        double dx = col > 0 && col + 1 < grid.Nc ? 2 * cell : cell;
                        double dy = row > 0 && row + 1 < grid.Nr ? 2 * cell : cell;
                        double sx = (Eta(row, col + 1) - Eta(row, col - 1)) / dx;
                        double sy = (Eta(row - 1, col) - Eta(row + 1, col)) / dy;
                        double slope = Math.Sqrt(sx * sx + sy * sy);
                        // h^(2/3)·√S is a Manning-style conveyance. The slope floor of 1e-5 keeps
                        // flat water from giving zero.
                        conveyance[k] = Math.Pow(h, 2.0 / 3.0) * Math.Sqrt(Math.Max(slope, 1e-5));
                        if (conveyance[k] > maxConv) maxConv = conveyance[k];
                    }
                }
                hazard = 0;
                double peakVel = 0;
                for (int k = 0; k < count; k++)
                {
                    double h = depths[k], v = 0;
                    if (h > 0.0001 && maxSpeed > 0)
                    {
                        // Velocity is the recorded max speed scaled by the conveyance ratio, so
                        // the peak-conveyance frame gets maxSpeed. The fallback uses the depth
                        // ratio: h = 0.5, peak = 1.0 and maxSpeed = 2 give 2·0.63 = 1.26 m/s.
                        if (maxConv > 1e-8) v = maxSpeed * (conveyance[k] / maxConv);
                        else if (frameMaxDepth > 0.0001) v = maxSpeed * Math.Pow(h / frameMaxDepth, 2.0 / 3.0);
                    }
                    velocities[k] = Math.Round(v, 4);
                    if (v > peakVel) { peakVel = v; peakVelT = times[k]; }
                    if (h * v > hazard) hazard = h * v;
                    // An interval counts toward duration when either of its ends is at least 5 cm
                    // deep.
                    if (k > 0 && (depths[k] >= 0.05 || depths[k - 1] >= 0.05)) duration += Math.Max(0, times[k] - times[k - 1]);
                }
                maxDepth = Math.Max(maxDepth, frameMaxDepth);
                // Hazard is kept at no less than 85 % of max depth × max speed.
                hazard = Math.Max(hazard, maxDepth * maxSpeed * 0.85);
            }
            series.Add(new FloodProbeCaseSeries
            {
                Key = fc.Key, Name = fc.Name, TimeMin = times, DepthM = depths, VelocityMps = velocities,
                MaxDepthM = maxDepth, PeakDepthTimeMin = peakDepthT, MaxVelocityMps = maxSpeed, PeakVelocityTimeMin = peakVelT,
                ArrivalTimeMin = arrival, DurationMin = duration, MaxHazardHv = hazard, VelEastMps = vu, VelNorthMps = vv
            });
        }
        // The clamp turns a _case of −1 into 0. series is never empty here, because _cases has at
        // least one entry.
        result = new FloodProbeResult
        {
            World = world, GridIndex = index, GroundElevM = ground, CellSizeM = cell,
            ActiveCaseIndex = Math.Clamp(_case, 0, series.Count - 1), Cases = series
        };
        return true;
    }

    /// <summary>
    /// Matches four specific link type names and nothing else.
    /// </summary>
    static bool IsRegulator(string g) => g is "孔口" or "堰" or "抽水機" or "出流設施";

    /// <summary>
    /// Unlike Poly, these points keep raw coordinates with no origin shift.
    /// </summary>
    static Point[] ReadRingPts(System.Text.Json.JsonElement pts) =>
        pts.EnumerateArray().Select(p => new Point(p[0].GetDouble(), p[1].GetDouble())).ToArray();
}
