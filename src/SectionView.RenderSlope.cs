/*
 * Draws the slope-stability section into a DrawingContext as stacked layers, each painted over the
 * ones before it. Inside a clip come the grid, strata fills, regions, ground and water lines, FEM
 * equipotentials, the safety-factor map or its contours, supports, slip surfaces, support crossing
 * points, edit overlays and geometry warnings. After the clip is popped it draws the edit handles,
 * the draft banner, the axis titles and a right-hand legend column. All world points go through
 * the local P helper. The method records what it drew by adding to DrawnLayers and _notes, so
 * those collections gain entries on every render.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
    private void RenderSlope(DrawingContext dc)
    {
        // Every world-to-screen conversion below goes through this helper; the second argument is
        // the elevation coordinate passed to ToScreen.
        Point P(double x, double si) => ToScreen(x, si);
        var w = ActualWidth; var h = ActualHeight;
        var dark = IsDarkCanvas;
        var ink = InkBrush; var mute = MutedBrush;
        // With no window or fewer than two ground points there is nothing to frame, so a message
        // is drawn and the method returns before any clip is pushed.
        if (_w.IsEmpty || _ground.Length < 2) { dc.DrawText(Text(SectionViewText.NoSlopeAnalysis, 14, mute), new Point(20, 20)); return; }
        // The plot area is the width minus the ML and MR margins and the height minus 40 px at top
        // and bottom.
        double cw = w - ML - MR, ch = h - 40 - 40;
        // Below 50 px in either direction nothing at all is drawn, not even the legend.
        if (cw < 50 || ch < 50) return;
        // Frame supplies the scale s, the screen x of the origin and bottomY; s and bottomY are
        // used again for the x labels and the cell-size fallback.
        var (s, originXScreen, bottomY) = Frame();

        // This clip stays active until the matching Pop near the end, so every drawing call in
        // between is cut to the plot rectangle.
        dc.PushClip(new RectangleGeometry(new Rect(52, 36, cw + 8, ch + 8)));

        // 网格
        var gp = GridPen;
        // NiceStep picks the grid spacing for about 8 vertical and 6 horizontal lines across the
        // visible extents.
        double step = NiceStep(_view.Width, 8);
        double stepY = NiceStep(_view.Height, 6);
        // Starts at the first multiple of step at or after _view.X; for example _view.X = -3.2
        // with step 5 starts at 0 and continues 5, 10, … up to _view.Right.
        for (double gx = Math.Ceiling(_view.X / step) * step; gx <= _view.Right; gx += step)
        {
            dc.DrawLine(gp, P(gx, _view.Y), P(gx, _view.Bottom));
            var t = Text(gx.ToString("0.#"), 11, mute);
            // The x label's vertical position is bottomY plus the view height scaled by s and
            // _vex, raised by the text height and 2 px.
            dc.DrawText(t, new Point(P(gx, 0).X - t.Width / 2, bottomY + _view.Height * s * _vex - t.Height - 2));
        }
        for (double gy = Math.Ceiling(_view.Y / stepY) * stepY; gy <= _view.Bottom; gy += stepY)
        {
            dc.DrawLine(gp, P(_view.X, gy), P(_view.Right, gy));
            var t = Text(gy.ToString("0.#"), 11, mute);
            // Elevation labels sit 2 px right of the origin's screen x and are centred vertically
            // on their grid line.
            dc.DrawText(t, new Point(originXScreen + 2, P(0, gy).Y - t.Height / 2));
        }

        // 地层
        var tops = new List<Point[]> { _ground };
        // tops holds the ground followed by each layer's top line, so band k lies between tops[k]
        // and tops[k+1].
        tops.AddRange(_layers.Select(l => l.Pts));
        // Layer names are listed in the same order as tops.
        var names = _layers.Select(l => l.Name).ToList();
        // Bands without a hatch entry fall back to the "soil" pattern.
        string HatchOf(int sk) => sk < _hatches.Count ? _hatches[sk] : "soil";
        // Appending the base layer makes names one longer than _layers, which equals tops.Count,
        // so the last band has no lower line.
        names.Add(_base ?? SectionViewText.BaseLayerDefault);
        // Each band edge is sampled at N + 1 = 201 evenly spaced x values.
        int N = 200;
        // Every band spans horizontally from the first to the last ground vertex.
        double _xl = _ground[0].X, _xr = _ground[^1].X;
        var strokePen = new Pen(dark ? CanvasThemePalette.Brush(180, 156, 133, 110) : CanvasThemePalette.Brush(160, 90, 74, 58), 0.9);
        for (int k = 0; k < names.Count; k++)
        {
            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                // Only the last band gets a null bottom, which sends its lower edge down to _w.Y.
                var top = tops[k]; var bot = k + 1 < tops.Count ? tops[k + 1] : null;
                // Math.Min clips each boundary to the ground; a layer top at 12 where the ground
                // is at 10 is drawn at 10, so strata never rise above the surface.
                g.BeginFigure(P(_xl, Math.Min(At(top, _xl), At(_ground, _xl))), true, true);
                for (int i = 0; i <= N; i++) { double x = _xl + (_xr - _xl) * i / N; g.LineTo(P(x, Math.Min(At(top, x), At(_ground, x))), true, false); }
                // The lower edge is walked right to left, so together with the upper edge it forms
                // one closed polygon.
                for (int i = N; i >= 0; i--) { double x = _xl + (_xr - _xl) * i / N; g.LineTo(P(x, bot == null ? _w.Y : Math.Min(At(bot, x), At(_ground, x))), true, false); }
            }
            // Soil colours repeat once k passes the palette length, because the index is taken
            // modulo SoilColors.Length.
            dc.DrawGeometry(Fill(HatchOf(k), SoilColors[k % SoilColors.Length], HatchInk), strokePen, geo);
        }

        // Regions with fewer than three vertices cannot enclose an area and are skipped.
        foreach (var (_, pts, concrete, hk) in _regions.Where(r => r.Pts.Length >= 3))
        {
            var geo = new StreamGeometry();
            using (var g = geo.Open()) { g.BeginFigure(P(pts[0].X, pts[0].Y), true, true); foreach (var pt in pts.Skip(1)) g.LineTo(P(pt.X, pt.Y), true, false); }
            // Concrete regions get a solid outline; all other regions get a thinner dashed outline
            // and a neutral background under the hatch.
            if (concrete) dc.DrawGeometry(Fill(hk, ConcreteBg, ConcreteInk), new Pen(dark ? CanvasThemePalette.Brush(148, 163, 184) : CanvasThemePalette.Brush(55, 71, 79), 1.2), geo);
            else dc.DrawGeometry(Fill(hk, dark ? Color.FromRgb(47, 43, 40) : Color.FromRgb(239, 235, 233), HatchInk), new Pen(dark ? CanvasThemePalette.Brush(188, 161, 141) : CanvasThemePalette.Brush(141, 110, 99), 0.8) { DashStyle = DashStyles.Dash }, geo);
        }

        // 地面线与地下水位
        DrawSlipFilterBand(dc);
        // The ground polyline is drawn after the strata, regions and slip filter band so it stays
        // visible over them; its width follows _presentationScale.
        var gg = new StreamGeometry();
        using (var g = gg.Open()) { g.BeginFigure(P(_ground[0].X, _ground[0].Y), false, false); foreach (var pt in _ground.Skip(1)) g.LineTo(P(pt.X, pt.Y), true, false); }
        dc.DrawGeometry(null, new Pen(GroundLineBrush, 2.2 * _presentationScale), gg);

        var water = WaterBrush;
        // The water table needs at least two points and the visibility flag.
        if (_showWater && _water is { Length: >= 2 })
        {
            // The equipotential block below also adds "water", so both can record it in one
            // render.
            DrawnLayers.Add("water");
            var wg = new StreamGeometry();
            using (var g = wg.Open()) { g.BeginFigure(P(_water[0].X, _water[0].Y), false, false); foreach (var pt in _water.Skip(1)) g.LineTo(P(pt.X, pt.Y), true, false); }
            dc.DrawGeometry(null, new Pen(water, 1.6) { DashStyle = DashStyles.Dash }, wg);
            // The marker sits at the middle vertex, index Length / 2; five points give index 2.
            // The triangle points down with its tip 1 px above the line.
            var wm = _water[_water.Length / 2]; var wm0 = P(wm.X, wm.Y);
            var tri = new StreamGeometry();
            using (var g = tri.Open()) { g.BeginFigure(new Point(wm0.X - 6, wm0.Y - 10), true, true); g.LineTo(new Point(wm0.X + 6, wm0.Y - 10), true, false); g.LineTo(new Point(wm0.X, wm0.Y - 1), true, false); }
            dc.DrawGeometry(water, null, tri);
        }

        // 渗流场（FEM 等势线）
        var eqBrush = dark ? CanvasThemePalette.Brush(206, 147, 216) : CanvasThemePalette.Brush(123, 31, 162);
        if (_showWater && _femEquipotentials.Count > 0)
        {
            DrawnLayers.Add("water");
            var ep = new Pen(eqBrush, 1.15) { DashStyle = DashStyles.Dash };
            foreach (var (headM, polys) in _femEquipotentials)
            {
                var eg = new StreamGeometry();
                using (var g = eg.Open())
                    foreach (var poly in polys)
                    {
                        // Each polyline must hold at least one point, because poly[0] starts its
                        // figure.
                        g.BeginFigure(P(poly[0].X, poly[0].Y), false, false);
                        foreach (var pt in poly.Skip(1)) g.LineTo(P(pt.X, pt.Y), true, false);
                    }
                dc.DrawGeometry(null, ep, eg);
                // 在最长的连续线段上标注水头值
                var longest = polys.OrderByDescending(l => l.Length).First();
                var lm = P(longest[longest.Length / 2].X, longest[longest.Length / 2].Y);
                // Head values are labelled in metres with one decimal place.
                var txt = Text($"H={headM:0.0}m", 9.5, eqBrush);
                Halo(dc, txt, new Point(lm.X - txt.Width / 2, lm.Y - txt.Height - 1));
            }
        }

        // 安全系数分布云图
        var fsAccent = dark ? CanvasThemePalette.Brush(255, 107, 107) : CanvasThemePalette.Brush(183, 28, 28);
        if (_showFsMap && _grid.Count > 0)
        {
            DrawnLayers.Add("fs_map");
            // The prebuilt bitmap is preferred and needs at least two grid x and z values;
            // otherwise each grid cell is drawn as its own square.
            if (_fsMapBmp is not null && _gridXs.Length >= 2 && _gridZs.Length >= 2)
            {
                // The top-left corner uses the last z and the bottom-right the first z; Min and
                // Abs give a valid rectangle whichever way the screen axis runs.
                var tl = P(_gridXs[0], _gridZs[^1]);
                var br = P(_gridXs[^1], _gridZs[0]);
                var rect = new Rect(Math.Min(tl.X, br.X), Math.Min(tl.Y, br.Y), Math.Abs(br.X - tl.X), Math.Abs(br.Y - tl.Y));
                dc.DrawImage(_fsMapBmp, rect);
                dc.DrawRectangle(null, new Pen(dark ? CanvasThemePalette.Brush(160, 148, 163, 184) : CanvasThemePalette.Brush(140, 84, 110, 122), 0.8) { DashStyle = DashStyles.Dot }, rect);

                var fsLine = new Pen(fsAccent, 1.6); // 要求安全系数等值线
                var stabLine = new Pen(dark ? CanvasThemePalette.Brush(215, 226, 232, 240) : CanvasThemePalette.Brush(205, 38, 50, 56), 0.95); // 其余等值线

                // Each contour entry has a level v, a flag for the required-FS level and a list of
                // separate two-point segments.
                foreach (var (v, isFsLine, lines) in _fsContours)
                {
                    if (lines.Count == 0) continue;
                    var pen = isFsLine ? fsLine : stabLine;
                    var geo = new StreamGeometry();
                    using (var g = geo.Open())
                    {
                        foreach (var (a, b) in lines)
                        {
                            // Every segment opens its own figure, so segments are never joined
                            // into one continuous line.
                            g.BeginFigure(P(a.X, a.Y), false, false);
                            g.LineTo(P(b.X, b.Y), true, false);
                        }
                    }
                    dc.DrawGeometry(null, pen, geo);
                    // The label sits at the midpoint of the middle segment; seven segments use
                    // index 3.
                    var mid = lines[lines.Count / 2];
                    var lp = P((mid.Item1.X + mid.Item2.X) / 2, (mid.Item1.Y + mid.Item2.Y) / 2);
                    var ctxt = Text($"{v:0.00}", 9.5, isFsLine ? fsAccent : ink, isFsLine);
                    Halo(dc, ctxt, new Point(lp.X - ctxt.Width / 2, lp.Y - ctxt.Height / 2));
                }
            }
            else
            {
                // The cell size in pixels is s times CellSize (at least 0.3), clamped to 3–10 px.
                // For example s = 20 with cell 0.5 gives 10, and s = 4 with cell 0.5 gives 2,
                // raised to 3.
                var cw2 = Math.Max(3, Math.Min(10, s * Math.Max(0.3, CellSize())));
                foreach (var (gx, gz, fs2, _) in _grid)
                {
                    var c = P(gx, gz);
                    // Cells without a safety factor are drawn as translucent grey.
                    var col = fs2 is { } v ? SafetyMapColor(v, _minFs) : Color.FromArgb(80, 158, 158, 158);
                    dc.DrawRectangle(new SolidColorBrush(col), null, new Rect(c.X - cw2 / 2, c.Y - cw2 / 2, cw2, cw2));
                }
            }
        }

        // 试算包络（随鼠标）
        DrawTrialEnvelope(dc);

        // 支护
        foreach (var sp in _supports)
        {
            // Kinds other than anchor, nail and geogrid, including pile, take the last colour.
            var sc = sp.Kind switch { "anchor" => Color.FromRgb(55, 71, 79), "nail" => Color.FromRgb(93, 64, 55), "geogrid" => Color.FromRgb(46, 125, 50), _ => Color.FromRgb(69, 39, 160) };
            // In the dark theme the colour is passed through AdaptColorForDark with factor 0.68.
            var scb = CanvasThemePalette.Brush(dark ? CanvasThemePalette.AdaptColorForDark(sc, 0.68) : sc);
            var d = sp.End - sp.Head; double len = d.Length;
            // An anchor with a positive bond length and a nonzero length is split into a thin free
            // part and a thick bonded part at the far end. Every other support is a single line
            // whose width and dash depend on its kind.
            if (sp.Kind == "anchor" && sp.Bond > 0 && len > 0)
            {
                // The free part ends at fraction 1 − Bond/len. For len 20 and Bond 8 that is 0.6,
                // i.e. 12 m from the head; if Bond ≥ len the fraction clamps to 0 and the whole
                // anchor is drawn thick.
                var boxEnd = sp.Head + (sp.End - sp.Head) * Math.Max(0, 1 - sp.Bond / len);
                dc.DrawLine(new Pen(scb, 1.4), P(sp.Head.X, sp.Head.Y), P(boxEnd.X, boxEnd.Y));
                dc.DrawLine(new Pen(scb, 4.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, P(boxEnd.X, boxEnd.Y), P(sp.End.X, sp.End.Y));
            }
            else dc.DrawLine(new Pen(scb, sp.Kind == "pile" ? 4 : sp.Kind == "geogrid" ? 2 : 1.6) { DashStyle = sp.Kind == "geogrid" ? DashStyles.Dash : DashStyles.Solid }, P(sp.Head.X, sp.Head.Y), P(sp.End.X, sp.End.Y));
            // The head gets a 6 px square with the name placed to its left and above.
            var m = P(sp.Head.X, sp.Head.Y);
            dc.DrawRectangle(scb, null, new Rect(m.X - 3, m.Y - 3, 6, 6));
            var lb = Text(sp.Name, 10.5, scb);
            dc.DrawText(lb, new Point(m.X - lb.Width - 4, m.Y - lb.Height));
        }

        // 滑动面（临界的在最上层）
        foreach (var su in _surfs.OrderBy(x => x.Governing))
        {
            // The loop orders by Governing, and false sorts first, so governing surfaces are
            // painted last and lie on top.
            var baseCol = KindColor(su.Kind);
            // Unacceptable surfaces lose their kind colour and become grey and dotted.
            var col = CanvasThemePalette.Brush(su.Acceptable ? baseCol : Color.FromRgb(158, 158, 158));
            var pen = new Pen(col, (su.Governing ? 3.4 : 1.8) * _presentationScale);
            if (!su.Acceptable) pen.DashStyle = DashStyles.Dot;
            var geo = new StreamGeometry();
            using (var g = geo.Open()) { g.BeginFigure(P(su.Pts[0].X, su.Pts[0].Y), false, false); foreach (var pt in su.Pts.Skip(1)) g.LineTo(P(pt.X, pt.Y), true, false); }
            dc.DrawGeometry(null, pen, geo);
            // The centre, its two radius lines and the cross are drawn only when a centre exists
            // and its y does not exceed _w.Bottom.
            if (su.Center is { } c && c.Y <= _w.Bottom)
            {
                var cp = new Pen(new SolidColorBrush(Color.FromArgb(150, baseCol.R, baseCol.G, baseCol.B)), 0.9) { DashStyle = DashStyles.Dash };
                dc.DrawLine(cp, P(c.X, c.Y), P(su.Pts[0].X, su.Pts[0].Y));
                dc.DrawLine(cp, P(c.X, c.Y), P(su.Pts[^1].X, su.Pts[^1].Y));
                var cm = P(c.X, c.Y);
                dc.DrawLine(new Pen(col, 1.5), new Point(cm.X - 5, cm.Y), new Point(cm.X + 5, cm.Y));
                dc.DrawLine(new Pen(col, 1.5), new Point(cm.X, cm.Y - 5), new Point(cm.X, cm.Y + 5));
            }
            if (su.Governing)
            {
                var fillCol = new Pen(new SolidColorBrush(Color.FromArgb(dark ? (byte)145 : (byte)110, baseCol.R, baseCol.G, baseCol.B)), 0.7);
                // Slice lines are drawn only for governing surfaces, each running vertically at
                // the slice's left x from the ground down to the first value of SliceBase.
                if (_showSlices && _slices.Count > 0)
                {
                    DrawnLayers.Add("slices");
                    foreach (var sl in _slices) dc.DrawLine(fillCol, P(sl.XL, At(_ground, sl.XL)), P(sl.XL, SliceBase(sl).Item1));
                }
                // The governing label is boxed and placed 8 px below the surface's middle vertex.
                var mid = su.Pts[su.Pts.Length / 2];
                var lb = Text(SectionViewText.GoverningLabel(su.Method, su.Fs), 12.5, col, bold: true);
                var ps = P(mid.X, mid.Y);
                var halo = dark ? CanvasThemePalette.Brush(235, 22, 32, 46) : CanvasThemePalette.Brush(225, 255, 255, 255);
                dc.DrawRoundedRectangle(halo, new Pen(col, 1), new Rect(ps.X - lb.Width / 2 - 5, ps.Y + 8, lb.Width + 10, lb.Height + 4), 4, 4);
                dc.DrawText(lb, new Point(ps.X - lb.Width / 2, ps.Y + 10));
            }
        }

        // DrawFlash receives only the governing surfaces' polylines.
        DrawFlash(dc, _surfs.Where(x => x.Governing).Select(x => x.Pts), false);

        // 支护阈值穿越点
        foreach (var a in _acts.Where(a => a.Crossed))
        {
            // Only supports whose Crossed flag is set get a marker and a force label in kN/m.
            var q = P(a.At.X, a.At.Y);
            var colOrange = OrangeBrush;
            dc.DrawEllipse(colOrange, new Pen(HandleFillBrush, 1), q, 4.5, 4.5);
            var t = Text($"{a.Force:0.0} kN/m", 10.5, colOrange, bold: true);
            Halo(dc, t, new Point(q.X + 6, q.Y - t.Height - 2));
        }

        // 编辑覆盖层：搜索范围矩形（仅编辑/草稿时）
        if ((_edit || _isDraft) && _searchRect is { } rr && rr.Width > 0 && rr.Height > 0)
        {
            // The search rectangle is in world coordinates, so its corners are converted and
            // normalised the same way as the FS bitmap.
            var tl = P(rr.X, rr.Bottom); var br = P(rr.Right, rr.Y);
            var rect = new Rect(Math.Min(tl.X, br.X), Math.Min(tl.Y, br.Y), Math.Abs(br.X - tl.X), Math.Abs(br.Y - tl.Y));
            var searchC = dark ? Color.FromRgb(77, 208, 225) : Color.FromRgb(0, 131, 143);
            // The fill alpha is 28 in the dark theme and 18 in the light theme, so the rectangle
            // only faintly tints what is below it.
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(dark ? (byte)28 : (byte)18, 0, 172, 193)), new Pen(CanvasThemePalette.Brush(searchC), 1.4) { DashStyle = DashStyles.Dash }, rect);
            var st = Text(SectionViewText.SearchRangeLabel(rr.X, rr.Right, rr.Y, rr.Bottom), 10, CanvasThemePalette.Brush(searchC), bold: true);
            Halo(dc, st, new Point(rect.X + 4, rect.Y + 3));
        }

        // 编辑覆盖层：分层线（仅编辑/草稿时）
        if (_edit || _isDraft)
        {
            var np = new Pen(dark ? CanvasThemePalette.Brush(188, 161, 141) : CanvasThemePalette.Brush(141, 110, 99), 1.3) { DashStyle = DashStyles.Dot };
            // Layer boundaries with at least two points are drawn dotted on top so they can be
            // seen during editing.
            foreach (var (_, pts) in _layers.Where(l => l.Pts.Length >= 2))
            {
                var geo = new StreamGeometry();
                using (var g = geo.Open()) { g.BeginFigure(P(pts[0].X, pts[0].Y), false, false); foreach (var pt in pts.Skip(1)) g.LineTo(P(pt.X, pt.Y), true, false); }
                dc.DrawGeometry(null, np, geo);
            }
        }

        // 几何警告
        if (_geoWarnings.Count > 0)
        {
            var warnStroke = CrimsonBrush;
            // At most eight warnings get markers, but the draft banner reports the full count.
            foreach (var (at, msg) in _geoWarnings.Take(8))
            {
                var pp = P(at.X, at.Y);
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(45, 229, 57, 53)), new Pen(warnStroke, 2), pp, 11, 11);
                dc.DrawEllipse(warnStroke, new Pen(HandleFillBrush, 1.2), pp, 4, 4);
                var txt = Text("⚠ " + msg, 10, warnStroke, true);
                Halo(dc, txt, new Point(pp.X + 12, pp.Y - txt.Height / 2));
            }
        }

        DrawGridBoundaryWarningFrame(dc);

        // This Pop ends the clip pushed earlier; everything drawn after it can extend into the
        // margins.
        dc.Pop();

        // 编辑态交互顶点（宿主绘制，覆盖层之上）
        DrawEditHandles(dc);

        // 草稿横幅
        if (_isDraft)
        {
            // The banner counts as doubtful whenever any geometry warning exists, and that choice
            // picks its colours and message.
            bool doubtful = _geoWarnings.Count > 0;
            var bg = dark
                ? (doubtful ? Color.FromArgb(238, 53, 22, 24) : Color.FromArgb(238, 19, 42, 30))
                : (doubtful ? Color.FromArgb(235, 255, 235, 238) : Color.FromArgb(235, 232, 245, 233));
            var bd = doubtful ? Color.FromRgb(239, 83, 80) : Color.FromRgb(102, 187, 106);
            var bt = doubtful
                ? Color.FromRgb(255, 138, 128)
                : Color.FromRgb(129, 199, 132);
            // In the light theme darker text colours replace the ones chosen for the dark theme.
            if (!dark)
                bt = doubtful ? Color.FromRgb(183, 28, 28) : Color.FromRgb(27, 94, 32);
            var msg = doubtful ? SectionViewText.DraftBannerWarn(_geoWarnings.Count) : SectionViewText.DraftBannerOk;
            var t = Text(msg, 11, CanvasThemePalette.Brush(bt), true);
            dc.DrawRoundedRectangle(CanvasThemePalette.Brush(bg), new Pen(CanvasThemePalette.Brush(bd), 1), new Rect(62, 46, t.Width + 14, t.Height + 6), 5, 5);
            dc.DrawText(t, new Point(69, 49));
            // The banner message is added to _notes on every draft render.
            _notes.Add(msg);
        }

        DrawGridBoundaryBanner(dc);

        // 坐标轴标题
        dc.DrawText(Text("x (m)", 11, mute), new Point(ML + cw - 30, h - 40 + 8));
        dc.DrawText(Text(SectionViewText.AxisElevation, 11, mute), new Point(4, 18));
        dc.DrawText(Text(_title + SectionViewText.SlopeTitleHint, 14, ink, true), new Point(ML, 10));

        // 右侧图例列
        double lx = w - MR + 16, ly = 40;
        dc.DrawText(Text(SectionViewText.LegendStrataHatch, 12, ink, true), new Point(lx, ly));
        ly += 20;
        // The legend uses the same names, HatchOf and SoilColors indexing as the fills, so each
        // swatch matches its band; each entry takes 32 px.
        for (int k = 0; k < names.Count; k++)
        {
            LegendSwatch(dc, Hatches.Brush(HatchOf(k), SoilColors[k % SoilColors.Length], HatchInk), lx, ly);
            dc.DrawText(Text(names[k], 11.5, ink), new Point(lx + 28, ly));
            ly += 15;
            dc.DrawText(Text(Hatches.Label(HatchOf(k)), 10, mute), new Point(lx + 28, ly));
            ly += 17;
        }
        ly += 6;
        dc.DrawText(Text(SectionViewText.LegendSlipSurfaces, 12, ink, true), new Point(lx, ly));
        ly += 20;
        // Each surface entry uses 35 px: a kind line, then method and FS in the surface colour.
        foreach (var su in _surfs)
        {
            var c = CanvasThemePalette.Brush(su.Acceptable ? KindColor(su.Kind) : Color.FromRgb(158, 158, 158));
            var pen = new Pen(c, su.Governing ? 3.4 : 2.0);
            if (!su.Acceptable) pen.DashStyle = DashStyles.Dot;
            dc.DrawLine(pen, new Point(lx, ly + 8), new Point(lx + 18, ly + 8));
            dc.DrawText(Text(SectionViewText.SlipKind(su.Kind), 11.5, ink, su.Governing), new Point(lx + 26, ly));
            ly += 16;
            dc.DrawText(Text(SectionViewText.SurfMethodFs(su.Method, su.Fs, su.Acceptable), 11, c), new Point(lx + 26, ly));
            ly += 19;
        }
        // 加粗示例：控制滑面
        dc.DrawLine(new Pen(ink, 3.4), new Point(lx, ly + 8), new Point(lx + 18, ly + 8));
        dc.DrawText(Text(SectionViewText.LegendThickGoverning, 11.5, ink), new Point(lx + 26, ly));
        ly += 18;
        dc.DrawLine(new Pen(mute, 1.8) { DashStyle = DashStyles.Dot }, new Point(lx, ly + 8), new Point(lx + 18, ly + 8));
        dc.DrawText(Text(SectionViewText.LegendDottedUnacceptable, 11.5, ink), new Point(lx + 26, ly));
        ly += 18;
        // The water entry depends only on _water being non-null, not on _showWater or its length.
        if (_water is not null)
        {
            dc.DrawLine(new Pen(water, 1.6) { DashStyle = DashStyles.Dash }, new Point(lx, ly + 8), new Point(lx + 18, ly + 8));
            dc.DrawText(Text(SectionViewText.LineWater, 11.5, ink), new Point(lx + 26, ly)); ly += 18;
        }
        if (_femEquipotentials.Count > 0)
        {
            dc.DrawLine(new Pen(eqBrush, 1.2) { DashStyle = DashStyles.Dash }, new Point(lx, ly + 8), new Point(lx + 18, ly + 8));
            dc.DrawText(Text(SectionViewText.LegendFemEquipotential, 11.5, ink), new Point(lx + 26, ly)); ly += 18;
        }
        // A filter entry appears when either threshold exceeds 0.001; if both are set, only the
        // depth is described.
        if (_minSlipDepthFilterM > 0.001 || _minSlipVolumeFilterM3 > 0.001)
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(75, 255, 179, 0)), new Pen(OrangeBrush, 1.2) { DashStyle = DashStyles.Dash }, new Rect(lx, ly + 2, 18, 12));
            var filterDesc = _minSlipDepthFilterM > 0.001
                ? SectionViewText.FilterBandDepth(_minSlipDepthFilterM)
                : SectionViewText.FilterVolume(_minSlipVolumeFilterM3);
            dc.DrawText(Text(filterDesc, 11, OrangeBrush), new Point(lx + 24, ly)); ly += 18;
        }

        // 图例：安全系数云图色标
        if (_showFsMap && _grid.Count > 0)
        {
            ly += 6;
            dc.DrawText(Text(SectionViewText.LegendSafetyMap, 12, ink, true), new Point(lx, ly));
            ly += 18;
            // The colour bar is labelled below, less than minFs, minFs, 1.3× and at least 1.6×;
            // minFs 1.3 gives 1.3, 1.69 and 2.08.
            var gradTips = new GradientStopCollection();
            gradTips.Add(new GradientStop(Color.FromRgb(183, 28, 28), 0.0));
            gradTips.Add(new GradientStop(Color.FromRgb(245, 124, 0), 0.25));
            gradTips.Add(new GradientStop(Color.FromRgb(251, 192, 45), 0.45));
            gradTips.Add(new GradientStop(Color.FromRgb(67, 160, 71), 0.72));
            gradTips.Add(new GradientStop(Color.FromRgb(2, 119, 189), 1.0));
            var gb = new LinearGradientBrush(gradTips, new Point(0, 0), new Point(1, 0));
            dc.DrawRectangle(gb, new Pen(mute, 0.6), new Rect(lx, ly + 2, 160, 10));
            ly += 15;
            dc.DrawText(Text($"<{_minFs:0.0#}", 10, fsAccent, bold: true), new Point(lx, ly));
            dc.DrawText(Text($"{_minFs:0.0#}", 10, ink, bold: true), new Point(lx + 48, ly));
            dc.DrawText(Text($"{1.3 * _minFs:0.0#}", 10, ink), new Point(lx + 96, ly));
            dc.DrawText(Text($"≥{1.6 * _minFs:0.0#}", 10, dark ? CanvasThemePalette.Brush(79, 195, 247) : CanvasThemePalette.Brush(2, 119, 189)), new Point(lx + 132, ly));
            ly += 16;
            dc.DrawLine(new Pen(fsAccent, 1.6), new Point(lx, ly + 7), new Point(lx + 18, ly + 7));
            dc.DrawText(Text(SectionViewText.RequiredFsContour(_minFs), 10.5, ink), new Point(lx + 24, ly));
            ly += 16;
            // The hover hint for trial surfaces is shown only when ShowTrialSurfaces is set.
            if (ShowTrialSurfaces)
            {
                dc.DrawText(Text(SectionViewText.TrialHoverHint, 10, dark ? CanvasThemePalette.Brush(77, 182, 172) : CanvasThemePalette.Brush(0, 121, 107)), new Point(lx, ly));
                ly += 15;
            }
        }

        // This section is controlled by the support count but lists the first eight entries of
        // _acts.
        if (_supports.Count > 0)
        {
            ly += 6;
            dc.DrawText(Text(SectionViewText.LegendSupports, 12, ink, true), new Point(lx, ly));
            ly += 18;
            foreach (var a in _acts.Take(8))
            {
                // Crossed entries show the force and the governing value in parentheses; the rest
                // show only the governing value.
                var txt = a.Crossed ? $"{a.Name}：{a.Force:0.0} kN/m（{a.Governing}）" : $"{a.Name}：{a.Governing}";
                dc.DrawText(Text(txt, 10.5, a.Crossed ? ink : mute), new Point(lx, ly));
                ly += 15;
            }
        }
    }
}
