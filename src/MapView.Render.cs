/*
 * Renders the map control and answers hover and zoom input. OnRender paints bottom to top:
 * background, basemap, hillshade, overlay images, flood raster, overlay lines, then world-space
 * layers under one matrix (slope cells, contours, site, watershed, buildings, network links), then
 * screen-space markers and labels, with the sketch layer last. The selected case (`_case` indexing
 * `_cases`) drives colours and flood flags for links and nodes, and `PostCase` decides whether
 * post-only items appear. NetworkHover builds hover text from the same network lists and case
 * rows, and ProbeHover stores that text for display. OnMouseWheel changes `_scale` and
 * `_cx`/`_cy`, which the world matrix in OnRender reads.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

public sealed partial class MapView : FrameworkElement
{
    /// <summary>
    /// Builds hover text for the network item under `p`; a node hit from PickNetwork wins over a
    /// link hit, and case results are appended only when a case is selected and has a row for that
    /// id.
    /// </summary>
    string NetworkHover(Point p)
    {
        // A negative `_case` means no case is selected, so only the item's group and id are shown.
        FloodCase? c = _case >= 0 ? _cases[_case] : null;
        var (n, l) = PickNetwork(p);
        if (n != null) {
            string text = MapViewText.HoverNetItem(n.Group, n.Id);
            // Storage volume is passed only for group "蓄水池". Inlet peak and overflow are passed as
            // null unless they are positive, so a zero result drops out of the text.
            if (c?.Nodes != null && c.Nodes.TryGetValue(n.Id, out var r))
                text += MapViewText.HoverNodeResult(r.MaxDepth, n.Group == "蓄水池" ? r.MaxVol : null,
                    r.InletPk > 0 ? r.InletPk : null, r.Overflow > 0 ? r.Overflow : null, r.FloodMin);
            return text;
        }
        if (l == null) return "";           // probed, nothing here -> no card
        string s = MapViewText.HoverNetItem(l.Group, l.Id);
        // A link is looked up in the case's link rows first; only when it has no link row is the
        // regulator table tried, so an id found in both shows link results.
        if (c?.Links != null && c.Links.TryGetValue(l.Id, out var lr))
            s += MapViewText.HoverLinkResult(lr.MaxQ, lr.QFull, lr.Ratio, lr.SurchMin > 0 ? lr.SurchMin : null);
        else if (c?.Regs != null && c.Regs.TryGetValue(l.Id, out var rr)) {
            s += MapViewText.HoverRegResult(rr.MaxQ, rr.Volume);
            // Group "抽水機" shows start count and run minutes. Other regulators show one setting
            // when SMax and SMin differ by less than 1e-6, else a range; for example SMin 0.3 and
            // SMax 0.8 gives a range.
            if (rr.Kind == "抽水機") s += MapViewText.HoverPumpRun(rr.Starts, rr.OnMin);
            else s += Math.Abs(rr.SMax - rr.SMin) < 1e-6 ? MapViewText.HoverRegSetting(rr.SMin) : MapViewText.HoverRegSettingRange(rr.SMin, rr.SMax);
        }
        return s;
    }
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        Point m = e.GetPosition(this), w = ToWorld(m);
        // Each wheel event zooms by a fixed 1.2 in or out, whatever the size of `Delta`.
        _scale *= e.Delta > 0 ? 1.2 : 1 / 1.2;
        // Re-centres so the world point under the cursor stays there. With the world matrix in
        // OnRender, screen x = _scale·(x − _cx) + W/2. Putting `w.X` in gives back `m.X`, and the
        // y axis is flipped the same way.
        _cx = w.X - (m.X - ActualWidth / 2) / _scale;
        _cy = w.Y + (m.Y - ActualHeight / 2) / _scale;
        InvalidateVisual();
    }

    /// <summary>
    /// Shared FormattedText is fetched from `_texts`, keyed on string, size, brush and weight, so
    /// labels drawn every frame are not rebuilt.
    /// </summary>
    FormattedText Text(string s, double size, Brush b, bool bold = false) => _texts.Get(this, s, size, b, bold);
    /// <summary>
    /// Reports the text cache's hit and miss counters.
    /// </summary>
    internal (int hits, int misses) TextCacheStats => (_texts.Hits, _texts.Misses);
    /// <summary>Uncached, for one-off labels.</summary>
    FormattedText NewText(string s, double size, Brush b, bool bold = false) => new(s, System.Globalization.CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight, new Typeface(new System.Windows.Media.FontFamily("Microsoft JhengHei UI, Segoe UI"),
            FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), size, b,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Rounds `v` to a 1, 2, 5 or 10 step of its power of ten. For 37: e = 10, f = 3.7, so the
    /// result is 5·10 = 50. For 0.12: e = 0.1, f = 1.2, so the result is 0.1. Zero yields 0 and a
    /// negative value yields NaN.
    /// </summary>
    static double Nice(double v) { double e = Math.Pow(10, Math.Floor(Math.Log10(v))), f = v / e; return (f < 1.5 ? 1 : f < 3.5 ? 2 : f < 7.5 ? 5 : 10) * e; }

    /// <summary>Count of full rendered paint passes.</summary>
    internal int RenderCount { get; private set; }

    /// <summary>
    /// Each call is one full paint pass and increments RenderCount. Drawing order is the stacking
    /// order, so moving a block moves its layer above or below the others.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        RenderCount++;
        double W = ActualWidth, H = ActualHeight;
        bool dark = IsDarkCanvas;
        // Export mode or `_lockWhiteCanvas` forces white even on a dark canvas.
        Brush bg = CanvasThemePalette.ForceLightForExport || _lockWhiteCanvas ? Brushes.White : dark ? CanvasThemePalette.Brush(15, 23, 34) : Brushes.White;
        dc.DrawRectangle(bg, null, new Rect(0, 0, W, H));
        bool hasLayer = _basemap != null || Overlays.Count > 0;
        // With no bounds and no basemap or overlay, nothing below can be placed. The preview
        // network or a placeholder text is drawn, then the sketch, and the method returns.
        if (_bounds.IsEmpty && !hasLayer)
        {
            if (_showDiagnostics && HasPreviewNetwork)
            {
                DrawPreviewNetwork(dc, W, H);
                RenderSketch();
                return;
            }
            dc.DrawText(Text(MapViewText.NoMapData, 14, MapMutedBrush), new Point(20, 20));
            RenderSketch();
            return; // nothing to show yet — only the sketch layer
        }
        DrawBasemap(dc);
        if (ShowHillshade && _hill != null)
        {
            // Fade the hillshade when a tile basemap lies under it.
            double hillOpacity = _basemap != null ? 0.5 : dark ? 0.8 : 1.0;
            // Opacity is pushed only when below full, so every PushOpacity is matched by the Pop
            // after DrawImage.
            if (hillOpacity < 0.999) dc.PushOpacity(hillOpacity);
            dc.DrawImage(_hill, ScreenRect(_dem!));
            if (hillOpacity < 0.999) dc.Pop();
        }
        else if (_dem != null && !hasLayer)
            dc.DrawRectangle(dark ? CanvasThemePalette.Brush(22, 34, 49) : Brushes.White, null, ScreenRect(_dem)); // plain backing under the DEM when no layer
        DrawOverlayImages(dc); // overlay images sit under
        if (ShowFlood && _floodBmp != null)
        {
            var dg = new DrawingGroup();
            // Nearest-neighbour scaling keeps flood cells with hard edges instead of blending
            // neighbouring depths when zoomed. Flow arrows are drawn only with the flood layer.
            RenderOptions.SetBitmapScalingMode(dg, BitmapScalingMode.NearestNeighbor); // keep bleed-free
            using (var fc = dg.Open()) fc.DrawImage(_floodBmp, ScreenRect(_fgrid!));
            dc.DrawDrawing(dg);
            DrawFlowArrows(dc, W, H);
        }
        DrawOverlayLines(dc, W, H); // overlay lines sit above

        // world transform
        var world = new Matrix(_scale, 0, 0, -_scale, (_ox - _cx) * _scale + W / 2, -(_oy - _cy) * _scale + H / 2);
        dc.PushTransform(new MatrixTransform(world));
        // Pen widths inside the world transform are scaled by `_scale`. Multiplying by `tof` keeps
        // them at fixed screen pixels at any zoom.
        double tof = 1.0 / _scale; // 1 / world-to-screen scale
        if (ShowSlope && HasSlope)
        {
            dc.PushOpacity(0.62);
            var border = new Pen(dark ? CanvasThemePalette.Brush(140, 30, 41, 59) : CanvasThemePalette.Brush(150, 117, 117, 117), 0.6 * tof);
            // Class numbers are 1-based into `_slopeClasses`; cells whose class is 0 or beyond the
            // list are skipped.
            foreach (var (x0, y0, cls, opacity, _, _) in _slopeCells)
                if (cls >= 1 && cls <= _slopeClasses.Count)
                    dc.DrawRectangle(_slopeClasses[cls - 1].Brush, border, new Rect(x0 - _ox, y0 - _oy, _slopeCell, _slopeCell));
            dc.Pop();
        }
        if (ShowContours)
        {
            var p0 = new Pen(dark ? CanvasThemePalette.Brush(135, 200, 169, 126) : CanvasThemePalette.Brush(110, 109, 76, 46), 0.7 * tof);
            var p1 = new Pen(dark ? CanvasThemePalette.Brush(215, 215, 186, 142) : CanvasThemePalette.Brush(190, 109, 76, 46), 1.3 * tof);
            // The boolean of each contour picks the thicker, more opaque pen.
            foreach (var (w, g) in _contours) dc.DrawGeometry(null, w ? p1 : p0, g);
        }
        if (ShowSite)
        {
            if (_pad != null)
            {
                var pf = dark ? CanvasThemePalette.Brush(46, 148, 163, 184) : CanvasThemePalette.Brush(40, 128, 128, 128);
                var pen = new Pen(dark ? CanvasThemePalette.Brush(148, 163, 184) : CanvasThemePalette.Brush(85, 85, 85), 1.5 * tof) { DashStyle = DashStyles.Dash };
                dc.DrawGeometry(pf, pen, _pad);
            }
            if (_site != null)
            {
                var sf = dark ? CanvasThemePalette.Brush(44, 255, 152, 0) : CanvasThemePalette.Brush(38, 239, 108, 0);
                var sp = new Pen(dark ? CanvasThemePalette.Brush(255, 152, 0) : CanvasThemePalette.Brush(239, 108, 0), 2.2 * tof);
                dc.DrawGeometry(sf, sp, _site);
            }
        }
        if (ShowWatershed)
        {
            if (_ws != null) dc.DrawGeometry(null, new Pen(dark ? CanvasThemePalette.Brush(100, 181, 246) : CanvasThemePalette.Brush(31, 78, 121), 2 * tof) { DashStyle = DashStyles.Dash }, _ws);
            if (_flow != null) dc.DrawGeometry(null, new Pen(dark ? CanvasThemePalette.Brush(41, 182, 246) : CanvasThemePalette.Brush(0, 119, 200), 2.4 * tof), _flow);
        }
        bool post = PostCase;
        if (ShowBuildings && HasBuildings)
        {
            var bldg = dark ? CanvasThemePalette.Brush(0xCD, 0x64, 0x74, 0x8B) : CanvasThemePalette.Brush(0xD7, 0x90, 0x90, 0x90);
            var bldgPost = dark ? CanvasThemePalette.Brush(0xDC, 0xB8, 0x8B, 0x6A) : CanvasThemePalette.Brush(0xE1, 0xA1, 0x7A, 0x5E);
            var bp = new Pen(dark ? CanvasThemePalette.Brush(203, 213, 225) : CanvasThemePalette.Brush(66, 66, 66), 0.8 * tof);
            foreach (var b in _buildings)
                if (_case < 0 ? !b.Post : post ? b.InPost : b.InPre) // without a case only the existing buildings are drawn
                    dc.DrawGeometry(b.Post ? bldgPost : bldg, bp, b.G);
        }
        if (ShowNetwork && HasNetwork)
        {
            // Link colour comes from the case's flow ratio. Links without a case row, or with no
            // case, get the `closed` brush.
            var lrow = _case >= 0 ? _cases[_case].Links : null;
            var closed = dark ? CanvasThemePalette.Brush(148, 163, 184) : CanvasThemePalette.Brush(93, 109, 126);
            foreach (var l in _links)
            {
                if (l.PostOnly && !post) continue;
                if (IsRegulator(l.Group)) continue; // regulators are drawn with the markers below
                var pbh = lrow != null && lrow.TryGetValue(l.Id, out var r) ? CanvasThemePalette.Brush(ActiveRatioColor(r.Ratio)) : closed;
                bool isSeg = l.Group == "側溝" || l.Group == "明溝";
                var pen = new Pen(pbh, l.Group == "涵管" ? 3.2 * tof : isSeg ? 2.2 * tof : 2.6 * tof)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                // WPF dash lengths are multiples of pen thickness, so this pattern scales with the
                // screen-fixed width.
                if (isSeg) pen.DashStyle = new DashStyle(new[] { 2.5, 1.2 }, 0);
                dc.DrawGeometry(null, pen, l.G);
            }
        }
        // Ends the world transform. Markers below are placed through ToScreen with pixel sizes, so
        // they keep their size at any zoom.
        dc.Pop();

        // network markers drawn in screen space
        Brush fillBrush = dark ? CanvasThemePalette.Brush(15, 23, 34) : Brushes.White;
        if (ShowNetwork && HasNetwork)
        {
            var nrow = _case >= 0 ? _cases[_case].Nodes : null;
            var nodePen = new Pen(dark ? CanvasThemePalette.Brush(203, 213, 225) : CanvasThemePalette.Brush(38, 50, 56), 1.2);
            var nodeFlood = dark ? CanvasThemePalette.Brush(255, 82, 82) : CanvasThemePalette.Brush(198, 40, 40);
            var storageFill = CanvasThemePalette.Brush(ActiveStorageColor);
            var manholeFill = MapHandleFillBrush;
            foreach (var n in _nodes)
            {
                if (n.PostOnly && !post) continue;
                var p = ToScreen(n.P.X, n.P.Y);
                // A node counts as flooded only with a selected case whose row shows overflow
                // above zero.
                bool fl = nrow != null && nrow.TryGetValue(n.Id, out var r) && r.Overflow > 0;
                // Outlet groups are matched by substring, while the other groups must match
                // exactly.
                if (n.Group.Contains("出水口")) // triangle outlet
                {
                    var tg = new StreamGeometry();
                    using (var tc = tg.Open()) { tc.BeginFigure(new Point(p.X, p.Y + 5), true, true); tc.LineTo(new Point(p.X - 5, p.Y - 4), true, false); tc.LineTo(new Point(p.X + 5, p.Y - 4), true, false); }
                    dc.DrawGeometry(storageFill, new Pen(fillBrush, 1), tg);
                }
                else if (n.Group == "人孔") dc.DrawEllipse(fl ? nodeFlood : manholeFill, nodePen, p, fl ? 5 : 3.5, fl ? 5 : 3.5);
                else if (n.Group == "蓄水池") dc.DrawRoundedRectangle(fl ? nodeFlood : storageFill, new Pen(fillBrush, 1.4), new Rect(p.X - 6, p.Y - 6, 12, 12), 2, 2);
                else if (n.Group == "側溝節點")
                {
                    // only a flooded ditch node gets a marker
                    if (fl) dc.DrawEllipse(nodeFlood, null, p, 3.5, 3.5);
                }
                else dc.DrawRectangle(fl ? nodeFlood : CanvasThemePalette.Brush(120, 144, 156), new Pen(fillBrush, 1), new Rect(p.X - 3, p.Y - 3, 6, 6));
            }
            // Pumps/gates/weirs: a dashed pipe arc with a symbol at the arc midpoint.
            // Parallel links between the same nodes are offset perpendicular to the flow line.
            string pairKey(NetLink l) => $"{Math.Round(l.Pts[0].X, 1)},{Math.Round(l.Pts[0].Y, 1)}|{Math.Round(l.Pts[^1].X, 1)},{Math.Round(l.Pts[^1].Y, 1)}";
            // Regulators need at least two points for the start and end used below, and post-only
            // ones follow the same PostCase rule as the links.
            var regs = _links.Where(l => (!l.PostOnly || post) && IsRegulator(l.Group) && l.Pts!.Length >= 2).ToList();
            // Links are grouped by endpoints rounded to 0.1. A link drawn in the opposite
            // direction gets a different key and so is not grouped with its reverse.
            var pairGroups = regs.GroupBy(pairKey).ToDictionary(g => g.Key, g => g.ToList());
            foreach (var l in regs)
            {
                var group = pairGroups[pairKey(l)];
                // The offset centres each group on zero. Three links give −1, 0 and +1, so 16 px
                // steps apart. Two links give −0.5 and +0.5, so neither is drawn straight.
                double off = group.IndexOf(l) - (group.Count - 1) / 2.0; // -…+ offset for parallel links
                var a = ToScreen(l.Pts![0].X, l.Pts[0].Y); var b = ToScreen(l.Pts[^1].X, l.Pts[^1].Y);
                // The 1e-9 floor keeps a zero-length link from dividing by zero when building the
                // normal.
                double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-9);
                var nrm = new Vector(-dy / len, dx / len);
                var off2 = nrm * (off * 16);
                var bars = new Pen(CanvasThemePalette.Brush(l.Group == "抽水機" ? ActivePumpColor : l.Group == "孔口" ? ActiveGateColor : l.Group == "堰" ? ActiveWeirColor : ActiveOutletColor), 2)
                { DashStyle = new DashStyle(new[] { 2.0, 1.6 }, 0), StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                if (off == 0) dc.DrawLine(bars, a, b);
                else
                {
                    var g = new StreamGeometry();
                    // An offset link bends out to the shifted line between its quarter points and
                    // returns to the shared endpoints.
                    using (var gc = g.Open()) { gc.BeginFigure(a, false, false); gc.LineTo(a + off2 + (b - a) * 0.25, true, false); gc.LineTo(a + off2 + (b - a) * 0.75, true, false); gc.LineTo(b, true, false); }
                    dc.DrawGeometry(null, bars, g);
                }
                // The symbol sits at the chord midpoint, moved by the same offset, so it lies on
                // its own bent arc.
                var m = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2) + off2;
                var ring = new Pen(fillBrush, 1.3);
                switch (l.Group)
                {
                    case "抽水機":
                        dc.DrawEllipse(CanvasThemePalette.Brush(ActivePumpColor), ring, m, 7.5, 7.5);
                        { var t = Text("P", 10.5, Brushes.White, true); dc.DrawText(t, new Point(m.X - t.Width / 2, m.Y - t.Height / 2)); }
                        break;
                    case "孔口": // ◇
                        var dgm = new StreamGeometry();
                        using (var dc2 = dgm.Open()) { dc2.BeginFigure(new Point(m.X, m.Y - 6.5), true, true); dc2.LineTo(new Point(m.X + 6.5, m.Y), true, false); dc2.LineTo(new Point(m.X, m.Y + 6.5), true, false); dc2.LineTo(new Point(m.X - 6.5, m.Y), true, false); }
                        dc.DrawGeometry(CanvasThemePalette.Brush(ActiveGateColor), ring, dgm);
                        break;
                    case "堰": // bar across the link
                        // A wider bar in the background colour is drawn first so the narrower
                        // coloured bar on top gets an outline.
                        dc.DrawLine(new Pen(fillBrush, 6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, m - nrm * 7, m + nrm * 7);
                        dc.DrawLine(new Pen(CanvasThemePalette.Brush(ActiveWeirColor), 3.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, m - nrm * 7, m + nrm * 7);
                        break;
                    default: // outlet
                        dc.DrawEllipse(CanvasThemePalette.Brush(ActiveOutletColor), ring, m, 5, 5);
                        break;
                }
            }
        }
        // Outlet and pond markers are drawn after the network so they stay on top of link symbols.
        if (ShowWatershed)
            if (_outlet is Point op)
            {
                var s = ToScreen(op.X, op.Y);
                var outletFill = dark ? CanvasThemePalette.Brush(255, 107, 107) : CanvasThemePalette.Brush(0xC6, 0x28, 0x28);
                dc.DrawEllipse(outletFill, new Pen(fillBrush, 1.5), s, 5.5, 5.5);
                dc.DrawText(Text(MapViewText.LabelOutlet, 11.5, outletFill, true), new Point(s.X + 8, s.Y - 8));
            }
        if (ShowSite)
            if (_pond is Point pd)
            {
                var s = ToScreen(pd.X, pd.Y);
                var pondFill = dark ? CanvasThemePalette.Brush(66, 165, 245) : CanvasThemePalette.Brush(0x2E, 0x86, 0xC1);
                var pondText = dark ? CanvasThemePalette.Brush(100, 181, 246) : CanvasThemePalette.Brush(0x1F, 0x4E, 0x79);
                dc.DrawRectangle(pondFill, new Pen(fillBrush, 1.5), new Rect(s.X - 5, s.Y - 5, 10, 10));
                dc.DrawText(Text(MapViewText.LabelDetentionPond, 11.5, pondText, true), new Point(s.X + 8, s.Y - 8));
            }
        DrawFluxLines(dc);
        DrawOverlayLabels(dc, W, H);
        // last clicked point (not driven by case selection) -> dot with crosshair
        if (LastClick is Point cl) { var s = ToScreen(cl.X, cl.Y);
            var hairStroke = new Pen(dark ? CanvasThemePalette.Brush(0xFF, 0xA7, 0x26) : CanvasThemePalette.Brush(239, 108, 0), 1.8);
            dc.DrawLine(hairStroke, new Point(s.X - 7, s.Y), new Point(s.X + 7, s.Y));
            dc.DrawLine(hairStroke, new Point(s.X, s.Y - 7), new Point(s.X, s.Y + 7));
            dc.DrawEllipse(null, hairStroke, s, 4, 4); }
        DrawOverlays(dc, W, H);
        DrawFluxLabels(dc);
        // The sketch is also drawn on both early-return paths above, so it is present in every
        // pass.
        RenderSketch(); // live vector sketch board always sits on top of the basemap
    }

    public bool ShowCallouts
    {
        get => _showCallouts;
        // Any change repaints, even when the value is the same.
        set { _showCallouts = value; InvalidateVisual(); }
    }

    internal string? HoverCard => _hoverCard;

    internal void ProbeHover(Point p)
    {
        // The hover text is empty when the network is hidden or absent, or in edit mode. Leading
        // and trailing ideographic and ASCII spaces are trimmed so padding alone does not count as
        // a card.
        _hoverCard = ShowNetwork && HasNetwork && !_editMode ? NetworkHover(p).Trim('\u3000', ' ') : "";
        _hoverCardAt = p;
        // This refreshes through RenderSketch, not InvalidateVisual.
        RenderSketch();
    }

    /// <summary>
    /// Uses the same post-only rule as the node drawing, so only ids of drawn nodes are listed.
    /// </summary>
    internal IEnumerable<string> NodeIds => _nodes.Where(n => !n.PostOnly || PostCase).Select(n => n.Id);

    internal Point? NodeScreen(string id)
    {
        // Takes the first node with the id and returns null when none exists; the point is in the
        // same screen space as the markers.
        var node = _nodes.FirstOrDefault(x => x.Id == id);
        if (node == null) return null;
        return ToScreen(node.P.X, node.P.Y);
    }
}
