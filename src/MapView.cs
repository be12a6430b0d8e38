/*
 * Holds a preview of a network (site outlines, buildings, links and nodes) with its topology
 * diagnostics, and draws them on the map element with an animated zoom-and-pulse to a chosen
 * diagnostic. SetNetworkPreviewAndDiagnostics replaces all preview lists, derives padded world
 * bounds and may fit the view. DrawPreviewNetwork and DrawDiagnostics read that state and map it
 * to pixels through ToScreen, and HitDiagnostic picks items in the same screen space.
 * ZoomToDiagnostic records a pulse rectangle and a start time, then either snaps the view or
 * stores start and end view values. OnRadarAnimTick then blends those values on a 20 ms timer
 * until 2.25 s have passed.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace HydroStudio;

/// <summary>Topology preview + diagnostics overlay drawn on the main map.</summary>
public sealed partial class MapView : FrameworkElement
{
    /// <summary>
    /// Created on the first ZoomToDiagnostic call that reaches the animated path and reused after
    /// that. OnRadarAnimTick stops it once the pulse time has run out.
    /// </summary>
    private DispatcherTimer? _radarAnimTimer;

    /// <summary>
    /// Shared time origin for the zoom ease and the pulse lifetime. It is reset on every
    /// ZoomToDiagnostic call, so a new call restarts both.
    /// </summary>
    private DateTime _radarAnimStartUtc;

    /// <summary>
    /// True while OnRadarAnimTick is still blending the view from the _zoomStart values to the
    /// _zoomEnd values. It is cleared when the blend reaches t = 1.
    /// </summary>
    private bool _radarZoomActive;

    /// <summary>
    /// View centre and scale captured when an animated zoom begins. They stay fixed for the whole
    /// blend.
    /// </summary>
    private double _zoomStartCx;

    private double _zoomStartCy;

    private double _zoomStartScale;

    /// <summary>
    /// Target centre and scale computed by ZoomToDiagnostic.
    /// </summary>
    private double _zoomEndCx;

    private double _zoomEndCy;

    private double _zoomEndScale;

    /// <summary>
    /// True only when the caller asked for a box pulse and the target rectangle is larger than 0.2
    /// world units on both sides.
    /// </summary>
    private bool _radarPulseIsBox;

    private string? _radarPulseLabel;

    private Raster _dem;

    private Raster _fgrid;

    private BitmapSource? _hill;

    private double _slopeCell;

    private Geometry? _ws;

    private Geometry? _flow;

    private Geometry? _site;

    private Geometry? _pad;

    private Point? _outlet;

    private Point? _pond;

    private double _startS;

    private double _intervalS;

    private double? _tol;

    private double _ox;

    private double _oy;

    /// <summary>
    /// View centre in world units. ZoomToDiagnostic and OnRadarAnimTick write it, together with
    /// _scale.
    /// </summary>
    private double _cx;

    private double _cy;

    /// <summary>
    /// Once true, later preview updates no longer fit the view on their own unless the caller
    /// passes fitIfEmpty.
    /// </summary>
    private bool _fitted;

    private bool _drag;

    private Point _last;

    private FloodMode _mode;

    private double _frame;

    private BitmapSource? _floodBmp;

    private float[]? _floodVals;

    private bool _lockWhiteCanvas;

    private bool _boxSelecting;

    private Point _boxStartScreen;

    private Point _boxCurrentScreen;

    private const double DiffRange = 0.1;

    private WriteableBitmap? _floodWb;

    private byte[]? _floodPx;

    private Point _downAt;

    private bool _editMode;

    private (EditShape, int)? _hot;

    private (EditShape, int)? _grab;

    private Point _grabFrom;

    private Point _hoverCardAt;

    /// <summary>
    /// Left margin kept clear for other UI. The diagnostics badge is pushed 12 px to the right of
    /// it when it is positive.
    /// </summary>
    private double _reservedTop;

    private double _reservedLeft;

    private DispatcherTimer? _pTimer;

    private bool _particles;

    private DateTime _pLast;

    private ITileBasemap? _basemap;

    private int _tileQueued;

    private Rect? _pendingZoom;

    private double _pendingMin;

    private List<(Point[], bool)>? _hl;

    private string? _hlLabel;

    private Tool _tool;

    /// <summary>Map tools; the first ten follow the order of the window's tool list (MapToolBox).</summary>
    public enum Tool
    {
        None, Distance, Area, Profile, DrawPoint, DrawLine, DrawPolygon, RefQuery, BoxSelect, FloodProbe,
        /// <summary>
        /// These three values come after the ten tool-list entries and take the values 10, 11 and
        /// 12.
        /// </summary>
        Gate, Pump, Weir,
        /// <summary>
        /// Aliases share the underlying value of their target, so Tool.Pan equals Tool.None and
        /// Tool.MeasureArea equals Tool.Area. A switch that names both spellings would therefore
        /// have duplicate cases.
        /// </summary>
        Browse = None, Select = None, Pan = None, Edit = None, MeasureLength = Distance, MeasureArea = Area,
    }

    /// <summary>Flood colouring, in the order of the window's FloodModeBox.</summary>
    public enum FloodMode { Max, Frame, Diff, Speed }

    private Point? _hoverW;

    private SnapTarget _hoverSnap;

    private bool _sketchDone;

    private bool _skipUp;

    private Point? _floodProbeMarker;

    private string? _floodProbeLabel;

    private DispatcherTimer? _redPulseTimer;

    private Point? _redPulseWorld;

    private string? _redPulseLabel;

    private int _redPulseTick;

    private const int TicksPerPulseCycle = 12;

    private const int TargetRedPulses = 3;

    private double _animStartCx;

    private double _animStartCy;

    private double _animStartScale;

    private double _animTargetCx;

    private double _animTargetCy;

    private double _animTargetScale;

    // ---- Topology preview ----
    public bool HasPreviewNetwork => !_previewBounds.IsEmpty;

    /// <summary>
    /// Padded world rectangle of every finite preview point. It stays empty until some finite point
    /// has been supplied.
    /// </summary>
    internal Rect PreviewBounds => _previewBounds;

    // ---- Diagnostics overlay (shown when ShowDiagnostics) ----
    internal IReadOnlyList<TopoDiagItem> Diagnostics => _diagnostics;

    private bool _showDiagnostics;

    public bool ShowDiagnostics
    {
        get => _showDiagnostics;
        set
        {
            // An unchanged value returns early, which avoids a redundant redraw and sketch render.
            if (_showDiagnostics == value)
            {
                return;
            }

            _showDiagnostics = value;
            InvalidateVisual();
            RenderSketch();
        }
    }

    /// <summary>
    /// Every list is cleared before it is refilled, so each call replaces the whole previous
    /// preview and diagnostics set rather than adding to it. Bounds are then taken over all finite
    /// points in rings, buildings, link geometry, node positions and diagnostic locations.
    /// </summary>
    internal void SetNetworkPreviewAndDiagnostics(
        IEnumerable<Point[]> siteRings,
        IEnumerable<Point[]> buildings,
        IEnumerable<(string a, string b, Point[] geo, bool pressure)> links,
        IEnumerable<(string id, string kind, Point pos)> nodes,
        IEnumerable<TopoDiagItem> diags,
        bool fitIfEmpty = false)
    {
        _previewSiteRings.Clear();
        _previewSiteRings.AddRange(siteRings);
        _previewBuildings.Clear();
        _previewBuildings.AddRange(buildings);
        _previewLinks.Clear();
        _previewLinks.AddRange(links);
        _previewNodes.Clear();
        _previewNodes.AddRange(nodes);
        _diagnostics.Clear();
        _diagnostics.AddRange(diags);

        // Union bounds.
        Rect b = Rect.Empty;
        // Points with NaN or infinite coordinates are skipped, so they cannot stretch the bounds.
        // The first finite point seeds a zero-size rectangle that later points grow.
        void Expand(Point s)
        {
            if (!double.IsFinite(s.X) || !double.IsFinite(s.Y))
            {
                return;
            }

            if (b.IsEmpty)
            {
                b = new Rect(s, new Size(0, 0));
            }
            else
            {
                b.Union(s);
            }
        }

        foreach (Point[] r in _previewSiteRings)
        {
            foreach (Point s in r)
            {
                Expand(s);
            }
        }

        foreach (Point[] r in _previewBuildings)
        {
            foreach (Point s in r)
            {
                Expand(s);
            }
        }

        foreach ((_, _, Point[] g, _) in _previewLinks)
        {
            foreach (Point s in g)
            {
                Expand(s);
            }
        }

        foreach ((_, _, Point p) in _previewNodes)
        {
            Expand(p);
        }

        foreach (TopoDiagItem d in _diagnostics)
        {
            foreach (Point s in d.Locations)
            {
                Expand(s);
            }
        }

        if (!b.IsEmpty)
        {
            // Padding is 14% of each side with a floor of 8 world units. For bounds 100 × 20 this
            // gives padX = 14 and padY = 8, and Inflate adds these on both sides, giving 128 × 36.
            double padX = Math.Max(8, b.Width * 0.14);
            double padY = Math.Max(8, b.Height * 0.14);
            b.Inflate(padX, padY);
        }

        _previewBounds = b;

        // The view is fitted automatically only when the caller forces it or nothing has been
        // fitted yet, and then only if _bounds is still empty while the preview has bounds.
        if (fitIfEmpty || !_fitted)
        {
            if (_bounds.IsEmpty && !_previewBounds.IsEmpty)
            {
                Fit();
            }
        }

        InvalidateVisual();
        RenderSketch();
    }

    /// <summary>
    /// Drawing order is basemap, overlay images, overlay lines, site rings and then buildings, so
    /// later layers paint on top. When the network is hidden, only the status badge is added;
    /// otherwise links, nodes and finally the badge are drawn.
    /// </summary>
    private void DrawPreviewNetwork(DrawingContext dc, double W, double H)
    {
        DrawBasemap(dc);
        DrawOverlayImages(dc);
        DrawOverlayLines(dc, W, H);

        if (this.ShowSite && _previewSiteRings.Count > 0)
        {
            var fill = new SolidColorBrush(Color.FromArgb(30, 239, 108, 0));
            var edge = new Pen(new SolidColorBrush(Color.FromRgb(239, 108, 0)), 2) { DashStyle = DashStyles.Dash };
            // Rings with fewer than three points are skipped. BeginFigure with isClosed true joins
            // the last point back to the first.
            foreach (Point[] ring in _previewSiteRings.Where(r => r.Length >= 3))
            {
                var g = new StreamGeometry();
                using (StreamGeometryContext x = g.Open())
                {
                    x.BeginFigure(ToScreen(ring[0].X, ring[0].Y), true, true);
                    for (int k = 1; k < ring.Length; k++)
                    {
                        x.LineTo(ToScreen(ring[k].X, ring[k].Y), true, false);
                    }
                }

                dc.DrawGeometry(fill, edge, g);
            }
        }

        if (this.ShowBuildings && _previewBuildings.Count > 0)
        {
            var fill = new SolidColorBrush(Color.FromArgb(165, 176, 190, 197));
            var edge = new Pen(new SolidColorBrush(Color.FromRgb(84, 110, 122)), 1.1);
            foreach (Point[] ring in _previewBuildings.Where(r => r.Length >= 3))
            {
                var g = new StreamGeometry();
                using (StreamGeometryContext x = g.Open())
                {
                    x.BeginFigure(ToScreen(ring[0].X, ring[0].Y), true, true);
                    for (int k = 1; k < ring.Length; k++)
                    {
                        x.LineTo(ToScreen(ring[k].X, ring[k].Y), true, false);
                    }
                }

                dc.DrawGeometry(fill, edge, g);
            }
        }

        // This branch returns early, so links, nodes and the second badge below are never drawn
        // while the network is hidden.
        if (!this.ShowNetwork)
        {
            // Network hidden: only the diagnostics badge.
            int errN = _diagnostics.Count(d => d.IsError);
            int warnN = _diagnostics.Count - errN;
            string banner = _diagnostics.Count == 0 ? MapDiagText.BannerOk : MapDiagText.BannerIssues(errN, warnN);
            // The badge is red when any error exists, orange when there are only warnings, and
            // green when the list is empty.
            Color c = errN > 0
                ? Color.FromRgb(183, 28, 28)
                : warnN > 0 ? Color.FromRgb(230, 81, 0) : Color.FromRgb(27, 94, 32);
            FormattedText f = Text(banner, 11.5, new SolidColorBrush(c), true);

            // The badge sits 12 px right of the reserved left margin, or at x = 14 when there is
            // none. For example, _reservedLeft = 200 places it at x = 212.
            Rect badge = new(Math.Max(14, _reservedLeft > 0 ? _reservedLeft + 12 : 14), 12, f.Width + 20, f.Height + 10);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(238, 255, 255, 255)), new Pen(new SolidColorBrush(c), 1.3), badge, 5, 5);
            dc.DrawText(f, new Point(badge.X + 10, badge.Y + 5));
            return;
        }

        // Links.
        var linkPen = new Pen(new SolidColorBrush(Color.FromRgb(55, 71, 79)), 2.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var linkPen2 = new Pen(new SolidColorBrush(Color.FromRgb(0, 131, 143)), 2) { DashStyle = new DashStyle(new double[] { 3.0, 2.0 }, 0) };
        SolidColorBrush arr = new SolidColorBrush(Color.FromRgb(69, 90, 100));
        // Links with fewer than two points are skipped. Pressure links use the dashed teal pen,
        // and all other links use the solid dark pen.
        foreach ((_, _, Point[] g, bool pressure) in _previewLinks)
        {
            if (g.Length < 2)
            {
                continue;
            }

            var sp = g.Select(q => ToScreen(q.X, q.Y)).ToArray();
            var sg = new StreamGeometry();
            using (StreamGeometryContext x = sg.Open())
            {
                x.BeginFigure(sp[0], false, false);
                for (int k = 1; k < sp.Length; k++)
                {
                    x.LineTo(sp[k], true, false);
                }
            }

            dc.DrawGeometry(null, pressure ? linkPen2 : linkPen, sg);

            // Arrow at mid.
            int mid = sp.Length / 2;
            Point a = sp[mid - 1], b = sp[mid];
            Vector d = b - a;
            if (d.Length < 24)
            {
                continue;
            }

            Point m = a + d * 0.5;
            d.Normalize();
            Vector p = new(-d.Y, d.X);
            var arrow = new StreamGeometry();
            using (StreamGeometryContext x = arrow.Open())
            {
                // The tip is 5 px ahead of the segment midpoint and the base is 4 px behind it,
                // with a half-width of 3.5 px along the perpendicular p.
                x.BeginFigure(m + d * 5, true, true);
                x.LineTo(m - d * 4 + p * 3.5, true, false);
                x.LineTo(m - d * 4 - p * 3.5, true, false);
            }

            dc.DrawGeometry(arr, null, arrow);
        }

        // Nodes.
        var nodePen = new Pen(new SolidColorBrush(Color.FromRgb(38, 50, 56)), 1.4);
        SolidColorBrush jun = new SolidColorBrush(Color.FromRgb(21, 101, 192));
        SolidColorBrush st = new SolidColorBrush(Color.FromRgb(2, 119, 189));
        SolidColorBrush nt = new SolidColorBrush(Color.FromRgb(38, 50, 56));
        foreach ((string id, string kind, Point pos) in _previewNodes)
        {
            Point sp = ToScreen(pos.X, pos.Y);
            // Kinds that start with "outfall" in any case draw a downward triangle, and only the
            // exact kind "storage" draws a 12 px square. Every other kind draws a small white
            // circle. Each node's id label is placed above and to the right of it.
            if (kind.StartsWith("outfall", StringComparison.OrdinalIgnoreCase))
            {
                var tri = new StreamGeometry();
                using (StreamGeometryContext x = tri.Open())
                {
                    x.BeginFigure(new Point(sp.X, sp.Y + 6), true, true);
                    x.LineTo(new Point(sp.X - 6, sp.Y - 5), true, false);
                    x.LineTo(new Point(sp.X + 6, sp.Y - 5), true, false);
                }

                dc.DrawGeometry(jun, new Pen(Brushes.White, 1.2), tri);
            }
            else if (string.Equals(kind, "storage", StringComparison.OrdinalIgnoreCase))
            {
                dc.DrawRoundedRectangle(st, new Pen(Brushes.White, 1.3), new Rect(sp.X - 6, sp.Y - 6, 12, 12), 2, 2);
            }
            else
            {
                dc.DrawEllipse(Brushes.White, nodePen, sp, 4.5, 4.5);
            }

            FormattedText f = Text(id, 10.5, nt, true);
            dc.DrawText(f, new Point(sp.X + 6, sp.Y - f.Height - 1));
        }

        // Diagnostics badge (top-left).
        int errN2 = _diagnostics.Count(d => d.IsError);
        int warnN2 = _diagnostics.Count - errN2;
        string banner2 = _diagnostics.Count == 0 ? MapDiagText.BannerOk : MapDiagText.BannerIssues(errN2, warnN2);
        Color c2 = errN2 > 0 ? Color.FromRgb(183, 28, 28) : warnN2 > 0 ? Color.FromRgb(230, 81, 0) : Color.FromRgb(27, 94, 32);
        FormattedText f2 = Text(banner2, 11.5, new SolidColorBrush(c2), true);
        Rect badge2 = new(Math.Max(14, _reservedLeft > 0 ? _reservedLeft + 12 : 14), 12, f2.Width + 20, f2.Height + 10);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(238, 255, 255, 255)), new Pen(new SolidColorBrush(c2), 1.3), badge2, 5, 5);
        dc.DrawText(f2, new Point(badge2.X + 10, badge2.Y + 5));
    }

    /// <summary>
    /// The radar pulse is drawn before the visibility check, so a zoom pulse still shows when
    /// diagnostics are hidden or empty. Items with no locations are skipped.
    /// </summary>
    private void DrawDiagnostics(DrawingContext dc)
    {
        DrawRadarPulse(dc);

        if (!this._showDiagnostics || _diagnostics.Count == 0)
        {
            return;
        }

        var cold = Color.FromRgb(211, 47, 47);
        var warmd = Color.FromRgb(239, 108, 0);
        var drawn = new List<Rect>();

        foreach (TopoDiagItem d in _diagnostics)
        {
            if (d.Locations.Length == 0)
            {
                continue;
            }

            Color col = d.IsError ? cold : warmd;
            var br = new SolidColorBrush(col);
            var fillBr = new SolidColorBrush(Color.FromArgb(46, col.R, col.G, col.B));
            var markerPen = new Pen(br, 2.2);
            var emphasis = new Pen(br, 1.4) { DashStyle = new DashStyle(new double[] { 3.0, 2.0 }, 0) };

            Point centerMarker;
            // Zero-length, overlapping and missing-endpoint items that have at least two locations
            // are drawn as a path: a wide translucent 9 px halo under a dashed 2.8 px line. The
            // marker goes at the midpoint of the middle segment, chosen with the same mid rule
            // used for link arrows.
            if ((d.Kind == TopoDiagKind.ZeroLength ||
                 d.Kind == TopoDiagKind.OverlappingLink ||
                 d.Kind == TopoDiagKind.MissingEndpoint) &&
                d.Locations.Length >= 2)
            {
                Point[] screen = d.Locations.Select(q => ToScreen(q.X, q.Y)).ToArray();
                var g = new StreamGeometry();
                using (StreamGeometryContext x = g.Open())
                {
                    x.BeginFigure(screen[0], false, false);
                    for (int k = 1; k < screen.Length; k++)
                    {
                        x.LineTo(screen[k], true, false);
                    }
                }

                dc.DrawGeometry(
                    null,
                    new Pen(new SolidColorBrush(Color.FromArgb(95, col.R, col.G, col.B)), 9)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round,
                    },
                    g);
                dc.DrawGeometry(
                    null,
                    new Pen(br, 2.8) { DashStyle = new DashStyle(new double[] { 4.0, 2.0 }, 0) },
                    g);

                int mid = screen.Length / 2;
                Point a = screen[mid - 1], b = screen[mid];
                centerMarker = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                // For zero-length items, u runs from b back to a, so the arrow tip lies 8 px
                // toward the first point of the middle pair. When that segment is 16 px or shorter
                // on screen, a circle of radius 11 is drawn instead.
                if (d.Kind == TopoDiagKind.ZeroLength)
                {
                    Vector v = b - a;
                    if (v.Length > 16)
                    {
                        Vector u = a - b;
                        u.Normalize();
                        Vector p = new(-u.Y, u.X);
                        var arr = new StreamGeometry();
                        using (StreamGeometryContext x = arr.Open())
                        {
                            x.BeginFigure(
                                centerMarker + u * 8,
                                true,
                                true);
                            x.LineTo(centerMarker - u * 6 + p * 5.5, true, false);
                            x.LineTo(centerMarker - u * 6 - p * 5.5, true, false);
                        }

                        dc.DrawGeometry(
                            br,
                            new Pen(Brushes.White, 1.2),
                            arr);
                    }
                    else
                    {
                        dc.DrawEllipse(fillBr, markerPen, centerMarker, 11, 11);
                    }
                }
                else
                {
                    dc.DrawEllipse(fillBr, markerPen, centerMarker, 11, 11);
                }
            }
            else
            {
                // Point-like items get a filled circle of radius 13 and a dashed ring of radius 18
                // at every location. Their badge anchors to the first location.
                Point first = ToScreen(d.Locations[0].X, d.Locations[0].Y);
                foreach (Point loc0 in d.Locations)
                {
                    Point canvasPt = ToScreen(loc0.X, loc0.Y);
                    dc.DrawEllipse(fillBr, markerPen, canvasPt, 13, 13);
                    dc.DrawEllipse(null, emphasis, canvasPt, 18, 18);
                }

                centerMarker = first;
            }

            string badge = (d.IsError ? "⛔ " : "⚠ ") + d.Title;
            FormattedText f = Text(badge, 10.5, br, true);
            var badgeRect = new Rect(centerMarker.X + 14, centerMarker.Y - f.Height - 10, f.Width + 12, f.Height + 6);
            // The candidate positions are tried in order: above-right, below-right, above-left,
            // below-left, then higher above-right. The first one that does not intersect an
            // earlier badge wins. If all five collide, the default above-right rectangle is used
            // and overlaps. Only badges are recorded in drawn, so badges may still cover markers.
            Vector[] offsets =
            {
                    new Vector(14, -f.Height - 10),
                    new Vector(14, 10),
                    new Vector(-f.Width - 24, -f.Height - 10),
                    new Vector(-f.Width - 24, 10),
                    new Vector(14, -f.Height * 2 - 18),
                };

            foreach (Vector o in offsets)
            {
                var cand = new Rect(centerMarker + o, new Size(f.Width + 12, f.Height + 6));
                if (!drawn.Any(r => r.IntersectsWith(cand)))
                {
                    badgeRect = cand;
                    break;
                }
            }

            drawn.Add(badgeRect);
            dc.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromArgb(242, 255, 255, 255)),
                new Pen(br, 1.2),
                badgeRect,
                4,
                4);
            dc.DrawText(f, new Point(badgeRect.X + 6, badgeRect.Y + 3));
        }
    }

    /// <summary>
    /// Hit-testing mirrors DrawDiagnostics in screen pixels and returns null when diagnostics are
    /// hidden or empty. Items are tested in list order and the first match wins, so an earlier item
    /// shadows a later one at the same spot.
    /// </summary>
    internal TopoDiagItem? HitDiagnostic(Point screenPt)
    {
        if (!_showDiagnostics || _diagnostics.Count == 0)
        {
            return null;
        }

        foreach (TopoDiagItem d in _diagnostics)
        {
            const double hitR = 14;
            if (d.Locations.Length >= 2 &&
                (d.Kind == TopoDiagKind.ZeroLength ||
                 d.Kind == TopoDiagKind.OverlappingLink ||
                 d.Kind == TopoDiagKind.MissingEndpoint))
            {
                // Distance to each segment uses the projection of the point onto it, clamped to
                // 0..1. For a = (0,0), b = (10,0) and a point at (5,3), t = 0.5, dst = (5,0) and
                // the distance is 3 ≤ 14, so it is a hit. A zero-length segment gives t = 0 and
                // measures to a.
                for (int i = 0; i + 1 < d.Locations.Length; i++)
                {
                    Point a = ToScreen(d.Locations[i].X, d.Locations[i].Y);
                    Point b = ToScreen(d.Locations[i + 1].X, d.Locations[i + 1].Y);
                    Vector ab = b - a;
                    double t = ab.LengthSquared > 0
                        ? Math.Clamp(((screenPt - a) * ab) / ab.LengthSquared, 0, 1)
                        : 0;
                    Point dst = a + ab * t;
                    Vector hit = screenPt - dst;
                    if (hit.Length <= hitR)
                    {
                        return d;
                    }
                }
            }

            // Every item, including path kinds that missed above, is also tested against each of
            // its locations within 18 px. This matches the radius of the dashed ring drawn around
            // point markers.
            const double hitR2 = 18;
            foreach (Point loc in d.Locations)
            {
                Vector hit = ToScreen(loc.X, loc.Y) - screenPt;
                if (hit.Length <= hitR2)
                {
                    return d;
                }
            }
        }

        return null;
    }

    /// <summary>Smoothly zooms to world bounds and pulses a marker around them.</summary>
    public void ZoomToDiagnostic(
            double minX,
            double minY,
            double maxX,
            double maxY)
    {
        // A box pulse is requested only when both extents exceed 1.0 world unit. A span of 0.5 by
        // 20, for example, pulses as a point.
        bool overlap =
            Math.Abs(maxX - minX) > 1.0 &&
            Math.Abs(maxY - minY) > 1.0;
        ZoomToDiagnostic(minX, minY, maxX, maxY, overlap);
    }

    public void ZoomToDiagnostic(
    double minX, double minY, double maxX, double maxY,
    bool isOverlapBox,
    string? badgeLabel = null)
    {
        // Any non-finite coordinate makes the call return before any pulse or view state changes.
        // The min and max values are then sorted, so swapped corners give the same rectangle.
        if (!double.IsFinite(minX) || !double.IsFinite(minY) ||
            !double.IsFinite(maxX) || !double.IsFinite(maxY))
        {
            return;
        }

        double left = Math.Min(minX, maxX);
        double right = Math.Max(minX, maxX);
        double bottom = Math.Min(minY, maxY);
        double top = Math.Max(minY, maxY);

        var contentRect = new Rect(
            new Point(left, bottom),
            new Point(right, top));

        _radarPulseWorld = contentRect;
        _radarPulseIsBox = isOverlapBox &&
                           contentRect.Width > 0.2 &&
                           contentRect.Height > 0.2;
        _radarPulseLabel = badgeLabel;

        _radarAnimStartUtc = DateTime.UtcNow;

        // Before layout has given the element a usable size, the view jumps straight through
        // ZoomTo with 56 and no timer is started.
        if (ActualWidth <= 10 || ActualHeight <= 10)
        {
            _radarZoomActive = false;
            ZoomTo(
                new Rect(
                    new Point(left, bottom),
                    new Point(right, top)),
                56);
            RenderSketch();
            return;
        }

        const double ContentFrameFraction = 0.68;

        // The rectangle, with each side raised to at least 56 world units, is fitted into 68% of
        // the view. For an 800 × 600 view and a 200 × 50 rectangle: min(800/200 = 4, 600/56 ≈
        // 10.71) = 4, and 4 × 0.68 = 2.72.
        double desiredScale =
            Math.Min(
                ActualWidth / Math.Max(contentRect.Width, 56.0),
                ActualHeight / Math.Max(contentRect.Height, 56.0))
            * ContentFrameFraction;

        double mx = left + contentRect.Width * 0.5;
        double my = bottom + contentRect.Height * 0.5;

        // Without a valid current view there is nothing to animate from, so the target centre and
        // scale are applied at once. Otherwise the current and target values are stored for
        // OnRadarAnimTick.
        if (!_fitted ||
            _scale <= 0 ||
            !double.IsFinite(_cx) ||
            !double.IsFinite(_cy))
        {
            _scale = desiredScale;
            _cx = mx;
            _cy = my;
            _fitted = true;
            _radarZoomActive = false;
        }
        else
        {
            _zoomStartCx = _cx;
            _zoomStartCy = _cy;
            _zoomStartScale = _scale;

            _zoomEndCx = mx;
            _zoomEndCy = my;
            _zoomEndScale = desiredScale;

            _fitted = true;
            _radarZoomActive = true;
        }

        // The timer and its Tick handler are set up only once, so repeated calls do not attach the
        // handler more than once.
        if (_radarAnimTimer == null)
        {
            _radarAnimTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(20)
            };
            _radarAnimTimer.Tick += OnRadarAnimTick;
        }

        _radarAnimTimer!.Start();

        InvalidateVisual();
        RenderSketch();
    }

    /// <summary>
    /// Each tick measures time from the shared start. The zoom blend runs for the first 0.28 s, and
    /// the pulse is redrawn until 2.25 s, when the timer stops and the pulse rectangle is cleared.
    /// </summary>
    private void OnRadarAnimTick(object? sender, EventArgs e)
    {
        double elapsed =
            (DateTime.UtcNow - _radarAnimStartUtc).TotalSeconds;

        if (_radarZoomActive)
        {
            const double ZoomDuration = 0.28;

            double t = Math.Clamp(
                elapsed / ZoomDuration,
                0.0,
                1.0);

            // Cubic ease-out: fast at first, slowing near the end. At t = 0.5, eased = 1 − 0.5³ =
            // 0.875.
            double eased = 1.0 - Math.Pow(1.0 - t, 3.0);

            _cx =
                _zoomStartCx +
                (_zoomEndCx - _zoomStartCx) * eased;

            _cy =
                _zoomStartCy +
                (_zoomEndCy - _zoomStartCy) * eased;

            // Scale is blended in log space so zooming feels even across magnitudes. From 1 to 4
            // at eased = 0.5 this gives exp(0.5·ln 4) = 2 rather than 2.5. The 1e-6 floor keeps
            // Log away from zero or negative scales.
            double logStart =
                Math.Log(Math.Max(1e-6, _zoomStartScale));

            double logEnd =
                Math.Log(Math.Max(1e-6, _zoomEndScale));

            _scale =
                Math.Exp(
                    logStart +
                    (logEnd - logStart) * eased);

            InvalidateVisual();

            if (t >= 1.0)
            {
                _radarZoomActive = false;
            }
        }

        // The pulse lifetime is much longer than the 0.28 s zoom, so the view settles and the
        // marker keeps pulsing afterwards.
        const double Total = 2.25;

        if (elapsed >= Total)
        {
            _radarAnimTimer?.Stop();
            _radarPulseWorld = Rect.Empty;
            RenderSketch();
            return;
        }

        RenderSketch();
    }
}
