/*
 * Draws the map's screen-space furniture (title box, compass, scale bar, basemap attribution,
 * callouts and a legend built from whichever layers are visible), plus flux lines and an animated
 * velocity particle field. DrawFluxLines draws each flux line and queues its mid-length arrow in
 * _fluxArrows and its end label in _fluxLabelAt. DrawFluxLabels then draws those queued items on
 * top and empties both queues. Turning ShowParticles on seeds particles on cells with enough speed
 * and starts a dispatcher timer of about 30 Hz. Each tick calls StepParticles, which moves, ages,
 * respawns and trails every particle and then calls RenderParticles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

public sealed partial class MapView : FrameworkElement
{
    void DrawOverlays(DrawingContext dc, double W, double H)
    {
        var dark = IsDarkCanvas;
        var ink = MapInkBrush;
        var muted = MapMutedBrush;
        var title = TitleText();
        // The box is 20 px wider than the title, so the text drawn at x=22 has 10 px of padding
        // inside a box that starts at x=12.
        Box(dc, new Rect(12, 12, title.Width + 20, 28));
        dc.DrawText(title, new Point(22, 17));

        // The compass centre sits 38 px in from the right edge and 44 px down, inside a ring of
        // radius 19.
        var c = new Point(W - 38, 44);
        var compassFill = dark ? CanvasThemePalette.Brush(230, 20, 31, 46) : CanvasThemePalette.Brush(225, 255, 255, 255);
        dc.DrawEllipse(compassFill, new Pen(dark ? CanvasThemePalette.Brush(61, 82, 107) : CanvasThemePalette.Brush(176, 190, 197), 1), c, 19, 19);
        var northBrush = dark ? CanvasThemePalette.Brush(30, 45, 61) : Brushes.White;
        // Two half-needles share the tip at c.Y-15 and the notch at c.Y+6. A sign of -1 builds the
        // left half, filled with ink, and +1 builds the right half, filled with northBrush.
        foreach ((double sign, Brush fill) in new[] { (-1.0, (Brush)ink), (1.0, northBrush) })
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(c.X, c.Y - 15), true, true);
                ctx.LineTo(new Point(c.X + 6.5 * sign, c.Y + 11), true, false);
                ctx.LineTo(new Point(c.X, c.Y + 6), true, false);
            }
            dc.DrawGeometry(fill, new Pen(ink, .9), g);
        }
        var nText = Text("N", 12, ink, true);
        // Centres the "N" horizontally and places it 1 px above the ring's top edge at c.Y-19.
        dc.DrawText(nText, new Point(c.X - nText.Width / 2, c.Y - 19 - nText.Height - 1));
        var gridNorth = Text(MapViewText.GridNorth, 9.5, muted);
        dc.DrawText(gridNorth, new Point(c.X - gridNorth.Width / 2, c.Y + 20));
        CompassDrawn = true;

        // The bar aims for about 110 screen px: target is that width in map units, Nice gives the
        // bar's length m, and px = m*_scale is the width actually drawn.
        var target = 110 / _scale;
        double m = Nice(target), px = m * _scale;
        // The bar's right end is 24 px from the right edge and its baseline 26 px above the
        // bottom.
        Point p = new(W - px - 24, H - 26);
        Box(dc, new Rect(p.X - 10, p.Y - 22, px + 20, 34));
        var sb = new Pen(ink, 2);
        dc.DrawLine(sb, p, new Point(p.X + px, p.Y));
        dc.DrawLine(sb, new Point(p.X, p.Y - 5), new Point(p.X, p.Y + 2));
        dc.DrawLine(sb, new Point(p.X + px, p.Y - 5), new Point(p.X + px, p.Y + 2));
        // Lengths of 1000 or more are shown in km with at most one decimal, so 1500 becomes "1.5
        // km" and 500 becomes "500 m".
        var lb = Text(m >= 1000 ? $"{m / 1000:0.#} km" : $"{m:0} m", 11.5, ink);
        dc.DrawText(lb, new Point(p.X + px / 2 - lb.Width / 2, p.Y - 19));
        if (_basemap != null)
        {
            // The suffix is empty while online. When offline, an XyzBasemap without
            // AllowStaleOffline gets the no-cache text and any other basemap gets the cached text.
            var staleSuffix = _basemap.Offline
                ? _basemap is XyzBasemap stale && !stale.AllowStaleOffline ? MapViewText.OfflineNoCache : MapViewText.OfflineCached
                : "";
            var attribution = Text(_basemap.AttributionText + staleSuffix, 11, ink);
            // Right-aligned so its right edge sits at W-12, with its bottom at H-52 so it stays
            // clear of the scale bar box.
            var rect = new Rect(W - attribution.Width - 24, H - 52 - attribution.Height - 6, attribution.Width + 12, attribution.Height + 6);
            Box(dc, rect);
            dc.DrawText(attribution, new Point(rect.X + 6, rect.Y + 3));
        }
        DrawCallouts(dc, W, H, ink);

        // Legend
        var keys = new List<(string Label, Brush? Fill, Pen? Border)>();
        // Cleared every draw, so the ticks only hold values when DrawColorbar runs for a visible
        // flood layer.
        ColorbarTicks.Clear();
        if (ShowFlood && _floodBmp != null) DrawColorbar(dc, W, H, ink, muted); // continuous depth scale
        // Legend keys are read by their brushes: a fill alone draws a swatch, a border alone draws
        // a line sample, both draw a bordered swatch, and neither draws a text-only row in the
        // muted brush.
        if (ShowSite && _site is not null)
            keys.Add((MapViewText.LegendSite, CanvasThemePalette.Brush(dark ? (byte)66 : (byte)60, dark ? (byte)255 : (byte)239, dark ? (byte)152 : (byte)108, dark ? (byte)0 : (byte)0),
                      new Pen(CanvasThemePalette.Brush(dark ? (byte)255 : (byte)239, dark ? (byte)152 : (byte)108, dark ? (byte)0 : (byte)0), 2)));
        if (ShowSite && _pad is not null) keys.Add((MapViewText.LegendPad, null, new Pen(CanvasThemePalette.Brush(dark ? (byte)148 : (byte)85, dark ? (byte)163 : (byte)85, dark ? (byte)184 : (byte)85), 1.5) { DashStyle = DashStyles.Dash }));
        if (ShowWatershed && _ws is not null) keys.Add((MapViewText.LegendWatershed, null, new Pen(CanvasThemePalette.Brush(dark ? (byte)100 : (byte)31, dark ? (byte)181 : (byte)78, dark ? (byte)246 : (byte)121), 2) { DashStyle = DashStyles.Dash }));
        if (ShowWatershed && _flow is not null) keys.Add((MapViewText.LegendLongestPath, null, new Pen(CanvasThemePalette.Brush(dark ? (byte)41 : (byte)0, dark ? (byte)182 : (byte)119, dark ? (byte)246 : (byte)200), 2.4)));
        if (ShowContours && _contours.Count > 0) keys.Add((MapViewText.LegendContours, null, new Pen(CanvasThemePalette.Brush(dark ? (byte)215 : (byte)190, dark ? (byte)215 : (byte)109, dark ? (byte)186 : (byte)76, dark ? (byte)142 : (byte)46), 1.3)));
        // A slope class is listed only if some cell uses it; cells store a 1-based class index in
        // Item3, hence ci + 1.
        if (ShowSlope && HasSlope)
            for (int ci = 0; ci < _slopeClasses.Count; ci++)
                if (_slopeCells.Any(c => c.Item3 == ci + 1))
                    keys.Add((_slopeClasses[ci].Item1 + " " + _slopeClasses[ci].Item2, _slopeClasses[ci].Item3, null));
        if (ShowBuildings && HasBuildings)
        {
            var houseBorder = new Pen(CanvasThemePalette.Brush(dark ? (byte)203 : (byte)66, dark ? (byte)213 : (byte)66, dark ? (byte)225 : (byte)66), .8);
            keys.Add((MapViewText.LegendExistingBuildings, CanvasThemePalette.Brush(dark ? (byte)205 : (byte)215, dark ? (byte)100 : (byte)144, dark ? (byte)116 : (byte)144, dark ? (byte)139 : (byte)144), houseBorder));
            if (_buildings.Any(b => b.Post)) keys.Add((MapViewText.LegendNewBuildings, CanvasThemePalette.Brush(dark ? (byte)220 : (byte)225, dark ? (byte)184 : (byte)161, dark ? (byte)139 : (byte)122, dark ? (byte)106 : (byte)94), houseBorder));
        }
        if (ShowNetwork && HasNetwork)
        {
            // When the selected case has link results, each RatioClasses entry gets its own
            // coloured key; otherwise a single generic conduit key is added.
            if (_case >= 0 && _cases[_case].Links != null)
                foreach ((var label, double ratio) in RatioClasses)
                    keys.Add((MapViewText.LegendConduitClass(label), null, new Pen(CanvasThemePalette.Brush(ActiveRatioColor(ratio)), 3)));
            else keys.Add((MapViewText.LegendDrainConduits, null, new Pen(CanvasThemePalette.Brush(dark ? (byte)148 : (byte)93, dark ? (byte)163 : (byte)109, dark ? (byte)184 : (byte)126), 3)));
            keys.Add((MapViewText.LegendOverflowManholes, CanvasThemePalette.Brush(dark ? (byte)255 : (byte)198, dark ? (byte)82 : (byte)40, dark ? (byte)82 : (byte)40), null));
            bool pc = PostCase;
            if (_nodes.Any(n => n.Kind == NodeKind.Storage)) keys.Add((MapViewText.LegendStorage, CanvasThemePalette.Brush(ActiveStorageColor), null));
            if (_links.Any(l => l.Kind == LinkKind.Pump)) keys.Add((MapViewText.LegendPump, CanvasThemePalette.Brush(ActivePumpColor), null));
            if (_links.Any(l => l.Kind == LinkKind.Orifice)) keys.Add((MapViewText.LegendOrificeGate, CanvasThemePalette.Brush(ActiveGateColor), null));
            if (_links.Any(l => l.Kind == LinkKind.Weir)) keys.Add((MapViewText.LegendWeir, CanvasThemePalette.Brush(ActiveWeirColor), null));
            if (_links.Any(l => l.Kind == LinkKind.Outlet)) keys.Add((MapViewText.LegendOutlet, CanvasThemePalette.Brush(ActiveOutletColor), null));
        }
        if (_editMode && EditShapes.Count > 0) keys.Add((MapViewText.LegendEditable, null, new Pen(CanvasThemePalette.Brush(dark ? Color.FromRgb(244, 143, 177) : EditColor), 1.8)));
        foreach (var overlay in Overlays.Where(o => o.Visible)) keys.Add((MapViewText.LegendOverlay(overlay.Name), null, null));
        // With no keys the method returns before LegendRect is assigned.
        if (keys.Count == 0) return;
        const double rowH = 19, colW = 182;
        double ROWH = rowH, COLW = colW;
        // Outside Chinese UI, columns widen to the longest label plus 48 px of swatch room,
        // clamped to 182–280; for example, a 150 px label gives 198.
        if (!UiI18n.IsZh)
        {
            double longest = keys.Max(k => Text(k.Label, 11.5, ink).Width);
            ROWH = 19; COLW = Math.Min(280, Math.Max(COLW, longest + 48));
        }
        // If fewer than three rows fit below ReservedTop and a left panel is reserved, the legend
        // moves to just right of that panel.
        bool vertical = (H - 12 - ReservedTop - 14) / ROWH < 3 && ReservedLeft > 0;
        double leftX = vertical ? ReservedLeft + 8 : 12;
        // At least three rows per column. rows is then recomputed to balance the columns: 7 keys
        // with perCol 5 give 2 columns of 4 rows.
        int perCol = Math.Max(3, (int)((H - 12 - (vertical ? 84 : Math.Max(84, ReservedTop)) - 14) / ROWH));
        int cols = Math.Max(1, (int)Math.Ceiling(keys.Count / (double)perCol));
        int rows = (int)Math.Ceiling(keys.Count / (double)cols);
        double width = cols * COLW, height = rows * ROWH + 14;
        // The legend sits 12 px above the bottom edge, and LegendRect records where it was placed.
        Point o = new(leftX, H - height - 12); LegendRect = new Rect(o.X, o.Y, width, height);
        Box(dc, new Rect(o.X, o.Y, width, height));
        for (int idx = 0; idx < keys.Count; idx++)
        {
            var k = keys[idx];
            // Keys fill column by column: idx % rows picks the row and idx / rows picks the
            // column.
            double yy = o.Y + 8 + idx % rows * ROWH, xx = o.X + idx / rows * COLW;
            if (k.Fill is not null || k.Border is not null)
            {
                Rect sw = new(xx + 10, yy + 3, 22, 11);
                if (k.Fill is not null && k.Border is null) dc.DrawRectangle(k.Fill, null, sw);
                else if (k.Fill is not null) dc.DrawRectangle(k.Fill, k.Border, sw);
                else dc.DrawLine(k.Border!, new Point(sw.Left, sw.Top + 5.5), new Point(sw.Right, sw.Top + 5.5));
            }
            var t = Text(k.Label, 11.5, k.Fill is null && k.Border is null ? muted : ink);
            // Labels are cut to one line within the column, less the 44 px used by the swatch, and
            // end in an ellipsis when too long.
            t.MaxTextWidth = COLW - 44; t.MaxLineCount = 1; t.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(t, new Point(xx + 40, yy));
        }
    }
    /// <summary>When set, a normal arrow is drawn at each line's mid-point: true = left side, false = right side.</summary>
    internal bool? FluxPositiveLeft { get; set; }
    /// <summary>
    /// Lines with fewer than two points are dropped, because DrawFluxLines indexes pts[1] and
    /// pts[^2].
    /// </summary>
    internal void SetFluxLines(IEnumerable<FluxLine> lines)
    {
        FluxLines.Clear();
        FluxLines.AddRange(lines.Where(l => l.Pts.Length >= 2));
        InvalidateVisual();
    }
    /// <summary>
    /// Null when no case is selected or the index is outside _cases.
    /// </summary>
    internal string? CurrentCaseName => _case >= 0 && _case < _cases.Count ? _cases[_case].Name : null;
    Color ActiveFluxColor => IsDarkCanvas ? Color.FromRgb(240, 98, 146) : FluxColor;

    void DrawFluxLines(DrawingContext dc)
    {
        // All three collections are rebuilt on each draw, so labels and arrows from hidden or
        // removed lines do not linger.
        FluxLabels.Clear(); _fluxLabelAt.Clear(); _fluxArrows.Clear();
        if (!ShowFluxLines || FluxLines.Count == 0) return;
        var ink = new SolidColorBrush(ActiveFluxColor);
        // Backing under the line keeps it readable on flood/basemap colours.
        var back = new Pen(IsDarkCanvas ? CanvasThemePalette.Brush(215, 15, 23, 34) : Brushes.White, 5.5)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        var pen = new Pen(ink, 2.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        var hatch = new Pen(ink, 2.2);
        string? caseName = CurrentCaseName;
        foreach (var ln in FluxLines)
        {
            var pts = ln.Pts.Select(q => ToScreen(q.X, q.Y)).ToList();
            var g = new StreamGeometry();
            using (var c = g.Open()) { c.BeginFigure(pts[0], false, false); foreach (var q in pts.Skip(1)) c.LineTo(q, true, true); }
            dc.DrawGeometry(null, back, g); dc.DrawGeometry(null, pen, g);
            // Draws a 14 px cross tick at each end, perpendicular to the first and last segments;
            // a zero-length end segment is skipped.
            foreach ((Point a, Point b) in new[] { (pts[0], pts[1]), (pts[^1], pts[^2]) })
            {
                Vector d = b - a; if (d.Length < 1e-9) continue; d.Normalize();
                var e = new Vector(-d.Y, d.X) * 7;
                dc.DrawLine(hatch, a - e, a + e);
            }
            // Arrow at the mid-length point, perpendicular to the segment it falls on.
            double total = 0; for (int i = 1; i < pts.Count; i++) total += (pts[i] - pts[i - 1]).Length;
            // Walks the segments until half the total length is reached, then interpolates. For
            // (0,0),(10,0),(10,30) the total is 40, and the second segment reaches 20, giving
            // (10,0)+(0,30)*(10/30) = (10,10).
            Point mid = pts[0]; Vector seg0 = pts[1] - pts[0]; double acc = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                Vector step = pts[i] - pts[i - 1]; double len = step.Length;
                if (acc + len >= total / 2 && len > 0) { mid = pts[i - 1] + (pts[i] - pts[i - 1]) * ((total / 2 - acc) / len); seg0 = pts[i] - pts[i - 1]; break; }
                acc += len;
            }
            // In screen coordinates, where y points down, posLeft picks the normal to the left of
            // the travel direction: a segment along (1,0) gives (0,-1).
            if (FluxPositiveLeft is { } posLeft && seg0.Length > 1e-9)
            {
                seg0.Normalize();
                _fluxArrows.Add((mid, posLeft ? new Vector(seg0.Y, -seg0.X) : new Vector(-seg0.Y, seg0.X)));
            }
            // Appends the selected case's info after an ideographic space, but only if the line
            // has a non-empty entry for that case.
            string tag = ln.Name + (caseName != null && ln.CaseInfo.TryGetValue(caseName, out var info) && info.Length > 0 ? "　" + info : "");
            FluxLabels.Add(tag);
            // label anchored at the end of the path, offset along its last direction
            Vector ed = pts[^1] - pts[^2]; if (ed.Length > 1e-9) ed.Normalize();
            _fluxLabelAt.Add((tag, pts[^1], ed));
        }
    }
    void DrawFluxLabels(DrawingContext dc)
    {
        // When flux lines are hidden, the queued arrows and labels are discarded without being
        // drawn.
        if (!ShowFluxLines) { _fluxLabelAt.Clear(); _fluxArrows.Clear(); return; }
        var ink = new SolidColorBrush(ActiveFluxColor);
        var paper = IsDarkCanvas ? CanvasThemePalette.Brush(215, 15, 23, 34) : Brushes.White;
        var chip = IsDarkCanvas ? CanvasThemePalette.Brush(236, 20, 31, 46) : CanvasThemePalette.Brush(235, 255, 255, 255);
        foreach ((Point mid, Vector n) in _fluxArrows)
        {
            // The shaft runs 18 px along the normal. The head's tip is 3 px beyond the tail, and
            // its base is 5 px back with a half-width of 4.5 px.
            Point tail = mid + n * 18; Vector tg = new Vector(-n.Y, n.X) * 4.5;
            var ah = new StreamGeometry();
            using (var c = ah.Open()) { c.BeginFigure(tail + n * 3, true, true); c.LineTo(tail - n * 5 + tg, true, false); c.LineTo(tail - n * 5 - tg, true, false); }
            // Each arrow is stroked first in the paper colour as a halo, then in ink, so it stays
            // visible over any backdrop.
            dc.DrawLine(new Pen(paper, 4.5), mid, tail); dc.DrawGeometry(null, new Pen(paper, 2.5), ah);
            dc.DrawLine(new Pen(ink, 2), mid, tail); dc.DrawGeometry(ink, null, ah);
        }
        _fluxArrows.Clear();
        foreach ((string tag, Point anchor, Vector e) in _fluxLabelAt)
        {
            var t = Text(tag, 11, ink, true);
            // Pushes the chip 8 px out, plus half its width weighted by |e.X| and half its height
            // weighted by |e.Y|. For e=(1,0) and a 60 px label, the centre lands 43 px past the
            // end.
            Point p = anchor + e * (8 + Math.Abs(e.X) * (t.Width / 2 + 5) + Math.Abs(e.Y) * (t.Height / 2 + 2));
            Rect r = new Rect(p.X - t.Width / 2 - 5, p.Y - t.Height / 2 - 2, t.Width + 10, t.Height + 4);
            dc.DrawRoundedRectangle(chip, new Pen(ink, 1), r, 3, 3);
            dc.DrawText(t, new Point(r.X + 5, r.Y + 2));
        }
        // Emptied after drawing, so each frame draws only what DrawFluxLines queued for it.
        _fluxLabelAt.Clear();
    }

    // ---------- flow-rate particles (DEM velocity) ----------
    internal static string ParticleCaption => MapViewText.ParticleCaption;
    internal int ParticleTicks { get; private set; }
    internal int ParticleCount => _px.Length;
    /// <summary>
    /// True only when a grid and a case exist and the case's Vu holds exactly one value per grid
    /// cell (Nc*Nr).
    /// </summary>
    public bool HasVelocity => _fgrid is not null && _case >= 0 && _cases[_case].Vu.Length == _fgrid.Nc * _fgrid.Nr && _cases[_case].Vu.Length > 0;
    public bool ShowParticles
    {
        get => _particles;
        set
        {
            // Stays false whenever there is no velocity data. The timer is created once and
            // reused, ticking every 33 ms at Render priority.
            _particles = value && HasVelocity;
            if (_particles)
            {
                SeedParticles(); _pTimer ??= new System.Windows.Threading.DispatcherTimer(
                    TimeSpan.FromMilliseconds(33), System.Windows.Threading.DispatcherPriority.Render, (_, _) => TickParticles(), Dispatcher);
                _pLast = DateTime.Now; // dt is measured from enable — never a stale multi-second leap
                _pTimer.Start();
            }
            else { _pTimer?.Stop(); _px = _py = _page = Array.Empty<double>(); _ptrail = Array.Empty<Point[]>(); ParticleLabel = ""; RenderParticles(); }
        }
    }
    /// <summary>
    /// Seeds are cells with a valid elevation and a speed of at least 0.1 (squared, 0.01). The
    /// particle count is twice the seed count, capped at 600, and is zero when there are no seeds,
    /// so Respawn never picks from an empty array.
    /// </summary>
    void SeedParticles()
    {
        var r = _fgrid!; var fc = _cases[_case];
        var wet = new List<int>();
        for (int k = 0; k < fc.Vu.Length; k++)
            if (!float.IsNaN(r.Z[k]) && fc.Vu[k] * fc.Vu[k] + fc.Vv[k] * fc.Vv[k] >= 0.01) wet.Add(k);
        _seeds = wet.ToArray();
        int n = _seeds.Length == 0 ? 0 : Math.Min(600, 2 * _seeds.Length);
        _px = new double[n]; _py = new double[n]; _page = new double[n]; _ptrail = new Point[n][];
        for (int i = 0; i < n; i++) Respawn(i);
    }
    /// <summary>
    /// Rows count down from the top while y grows upward, so y uses Nr-1-row. With Nr=100, row 0
    /// lands between Y0+99*Cell and Y0+100*Cell, at a random spot inside the cell.
    /// </summary>
    void Respawn(int k)
    {
        var r = _fgrid!; int cell = _seeds[_rng.Next(_seeds.Length)];
        int row = cell / r.Nc, col = cell % r.Nc;
        _px[k] = r.X0 + (col + _rng.NextDouble()) * r.Cell;
        _py[k] = r.Y0 + (r.Nr - 1 - row + _rng.NextDouble()) * r.Cell;
        // A random starting age of 0–1.5 s against the 3 s limit spreads respawns out over time.
        _page[k] = _rng.NextDouble() * 1.5; // stagger rebirths
        _ptrail[k] = new[] { new Point(_px[k], _py[k]) };
    }
    void TickParticles()
    {
        if (!IsVisible || !_particles) return;
        // dt is clamped between 5 ms and DiffRange, so a late tick cannot throw particles a long
        // way.
        var now = DateTime.Now; double dt = Math.Clamp((now - _pLast).TotalSeconds, .005, DiffRange); _pLast = now;
        StepParticles(1, dt);
    }
    internal void StepParticles(int steps, double dt = 1.0 / 30.0)
    {
        if (!_particles || _fgrid is not { } r) return;
        var fc = _cases[_case];
        // Speeds are scaled so that one velocity unit moves a particle 120 screen px per second at
        // any zoom: map distance is vu*dt*120/_scale.
        double ms = 120 / Math.Max(1e-9, _scale);
        for (int s = 0; s < steps; s++)
        {
            // Cleared on each step, so the list holds at most 50 live samples from the latest step
            // only.
            ParticleSamples.Clear();
            for (int i = 0; i < _px.Length; i++)
            {
                int cell = r.Index(_px[i], _py[i]);
                double vu = cell >= 0 ? fc.Vu[cell] : double.NaN, vv = cell >= 0 ? fc.Vv[cell] : double.NaN;
                _page[i] += dt;
                // Respawns a particle that leaves the grid, reaches a no-data cell, or is older
                // than 3 s. It also respawns when speed falls below 0.05 (squared 0.0025) or is
                // NaN, because the negated comparison is true for NaN.
                if (cell < 0 || float.IsNaN(r.Z[cell]) || !(vu * vu + vv * vv >= .0025) || _page[i] > 3)
                { Respawn(i); continue; }
                if (ParticleSamples.Count < 50) ParticleSamples.Add((cell, vu, vv));
                _px[i] += vu * dt * ms; _py[i] += vv * dt * ms;
                // The new position goes first and older points shift back one place; the trail is
                // capped at TicksPerPulseCycle points.
                var old = _ptrail[i]; var t = new Point[Math.Min(TicksPerPulseCycle, old.Length + 1)];
                t[0] = new Point(_px[i], _py[i]); Array.Copy(old, 0, t, 1, t.Length - 1); _ptrail[i] = t;
            }
            ParticleTicks++;
        }
        RenderParticles();
    }
}
