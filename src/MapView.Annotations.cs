/*
 * Draws the map's overlay annotations: callout cards for network nodes and links, a hover card
 * near the pointer, flow arrows over the velocity grid, a colour legend for the current flood mode
 * and a shared rounded panel. Each method reads the view's shared state (the selected case index
 * `_case`, `_mode`, `_scale`, whether the canvas is dark) and draws with `ToScreen` and `Text`. As
 * they draw, they record their output in `Callouts`, `Arrows` and `ColorbarTicks`. `Callouts` and
 * `Arrows` are cleared at the start of their methods; `ColorbarTicks` is only appended to here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio
{
    public sealed partial class MapView : FrameworkElement
    {
        // ---------- 绘制 ----------
        private void DrawCallouts(DrawingContext dc, double W, double H, Brush ink)
        {
            // Clearing comes before the early returns, so a hidden or empty network leaves
            // `Callouts` empty instead of holding the previous frame's labels.
            Callouts.Clear();
            if (!_showCallouts || !ShowNetwork || !HasNetwork || _case < 0)
                return;
            FloodCase fc = _cases[_case];
            if (fc.Nodes == null && fc.Links == null)
                return;
            bool dark = IsDarkCanvas;
            bool post = PostCase;
            const int cap = 60;
            // Each candidate carries a rank that sets placement priority. Overflowing nodes get 3,
            // links at or above full ratio get 2.5, and the rest use their depth or flow ratio.
            var cand = new List<(double rank, Point at, string txt, bool ovf)>();
            foreach (var n in _nodes.Where(n => !n.PostOnly || post))
                if (fc.Nodes != null && fc.Nodes.TryGetValue(n.Id, out NodeRes nr))
                    cand.Add((nr.Overflow > 0 ? 3 : nr.DepthRatio, ToScreen(n.P.X, n.P.Y), MapViewText.CalloutNode(n.Id, nr.MaxDepth, nr.Overflow > 0 ? (double?)nr.Overflow : null), nr.Overflow > 0));
            foreach (var l in _links.Where(l => (!l.PostOnly || post) && l.Pts.Length >= 2))
                if (fc.Links != null && fc.Links.TryGetValue(l.Id, out LinkRes lr))
                {
                    // Picks the two middle vertices of the polyline. With 4 points, a is Pts[1]
                    // and b is Pts[2]; with 5 points both are Pts[2], so the label anchors on the
                    // middle vertex.
                    Point a = l.Pts[l.Pts.Length / 2 - (l.Pts.Length % 2 == 0 ? 1 : 0)], b = l.Pts[l.Pts.Length / 2];
                    // A link below full ratio ranks at 0.9 of its ratio, so a link at 0.9 ranks
                    // 0.81, behind a node whose depth ratio is 0.9.
                    cand.Add((lr.Ratio >= 1 ? 2.5 : lr.Ratio * 0.9, ToScreen((a.X + b.X) / 2, (a.Y + b.Y) / 2), $"{l.Id}　Q/Qf = {lr.Ratio:0.00}", lr.Ratio >= 1));
                }
            var placed = new List<Rect>();
            // Cards and anchors must stay 8 px inside the canvas edges.
            var bounds = new Rect(8, 8, W - 16, H - 16);
            var leaderPen = new Pen(CanvasThemePalette.Brush(dark ? (byte)200 : (byte)200, dark ? (byte)148 : (byte)55, dark ? (byte)163 : (byte)71, dark ? (byte)184 : (byte)79), 0.9);
            var warnInk = dark ? CanvasThemePalette.Brush(255, 107, 107) : CanvasThemePalette.Brush(183, 28, 28);
            var cardFill = dark ? CanvasThemePalette.Brush(236, 22, 34, 49) : CanvasThemePalette.Brush(230, 255, 255, 255);
            var cardPen = new Pen(dark ? CanvasThemePalette.Brush(58, 76, 97) : CanvasThemePalette.Brush(176, 190, 197), 1);
            var cardPenHigh = new Pen(dark ? CanvasThemePalette.Brush(255, 82, 82) : CanvasThemePalette.Brush(198, 40, 40), 1);
            // Candidates are handled highest rank first, so the most critical labels claim free
            // space and count toward the 60-card cap before lower-ranked ones.
            foreach (var c in cand.OrderByDescending(x => x.rank))
            {
                // Uses continue rather than break, so the rest of the list is skipped one by one
                // once the cap is reached.
                if (!bounds.Contains(c.at) || placed.Count >= cap) continue;
                FormattedText ft = Text(c.txt, 10.5, c.ovf ? warnInk : ink, c.ovf);
                // The four slots are tried in this order: right-above, right-below, left-above,
                // left-below. For the left slots the card is ft.Width + 10 wide, so its right edge
                // ends 12 px left of the anchor.
                Vector[] spots =
                {
                    new Vector(12, -26), new Vector(12, 8),
                    new Vector(-ft.Width - 22, -26), new Vector(-ft.Width - 22, 8),
                };
                Rect? spot = null;
                foreach (Vector off in spots)
                {
                    var r = new Rect(c.at + off, new Size(ft.Width + 10, ft.Height + 4));
                    if (!bounds.Contains(r) || placed.Any(p => p.IntersectsWith(r))) continue;
                    spot = r; break;
                }
                if (spot == null) continue;
                Rect sp = spot.Value;
                placed.Add(sp);
                // The leader runs from the anchor to the middle of the card's near edge: the left
                // edge when the card is to the right of the anchor, otherwise the right edge.
                dc.DrawLine(leaderPen, c.at, new Point(sp.X + (sp.X > c.at.X ? 0 : sp.Width), sp.Y + sp.Height / 2));
                dc.DrawRoundedRectangle(cardFill, c.ovf ? cardPenHigh : cardPen, sp, 3, 3);
                dc.DrawText(ft, new Point(sp.X + 5, sp.Y + 2));
                // Only labels actually drawn are recorded, so `Callouts` reflects what is visible.
                Callouts.Add(c.txt);
            }
        }
        private void DrawHoverCard(DrawingContext dc, double W, double H)
        {
            // Splits on the first full-width colon into a title and a body, and splits the body on
            // 、 into rows. For example, "A：x、y" gives title "A" and rows "x" and "y"; text with no
            // colon shows only a title.
            if (_hoverCard.Length == 0) return;
            bool dark = IsDarkCanvas;
            string[] head = _hoverCard.Split('：', 2);
            FormattedText title = Text(head[0], 12, System.Windows.Media.Brushes.White, true);
            var rows = head.Length > 1 ? head[1].Split('、').Select(s => Text(s, 11.5, CanvasThemePalette.Brush(236, 239, 241), false)).ToList() : new System.Collections.Generic.List<FormattedText>();
            // DefaultIfEmpty keeps Max from throwing when there are no rows. The card is the
            // widest line plus 20 px of padding.
            double w = Math.Max(title.Width, rows.Select(b => b.Width).DefaultIfEmpty(0).Max()) + 20;
            double h = title.Height + rows.Sum(b => b.Height + 2) + 12;
            double x = _hoverCardAt.X + 16, y = _hoverCardAt.Y + 16;
            // The card sits 16 px below-right of the pointer. It flips to the left or above only
            // when it would cross the 8 px margin, and it is not clamped further.
            if (x + w > W - 8) x = _hoverCardAt.X - w - 16;
            if (y + h > H - 8) y = _hoverCardAt.Y - h - 16;
            var cardFill = dark ? CanvasThemePalette.Brush(242, 20, 31, 46) : CanvasThemePalette.Brush(232, 38, 50, 56);
            // In light mode the card has no outline (null pen).
            var cardPen = dark ? new Pen(CanvasThemePalette.Brush(61, 82, 107), 1) : null;
            dc.DrawRoundedRectangle(cardFill, cardPen, new Rect(x, y, w, h), 5, 5);
            dc.DrawText(title, new Point(x + 10, y + 6));
            double ty = y + 6 + title.Height + 2;
            foreach (FormattedText b in rows)
            {
                dc.DrawText(b, new Point(x + 10, ty));
                ty += b.Height + 2;
            }
        }
        /// <summary>画面左上角已被面板（控制条/疏散面板）占用的高度；图层名会换行到这下方。</summary>
        public double ReservedTop
        {
            get => _reservedTop;
            // Changes under half a pixel are ignored, which avoids a redraw for sub-pixel layout
            // jitter. Any larger change repaints.
            set { if (Math.Abs(_reservedTop - value) < 0.5) return; _reservedTop = value; InvalidateVisual(); }
        }
        /// <summary>左侧被折叠的图例侧栏遮住时，图层名/航向/比例尺要避开。</summary>
        public double ReservedLeft
        {
            get => _reservedLeft;
            set { if (Math.Abs(_reservedLeft - value) < 0.5) return; _reservedLeft = value; InvalidateVisual(); }
        }
        // ---- Flow arrows: direction = flow direction ----

        private void DrawFlowArrows(DrawingContext dc, double W, double H)
        {
            Arrows.Clear();
            // Arrows are drawn only in Speed mode, with a flood grid and a selected case.
            if (_mode != FloodMode.Speed || _fgrid is not { } g || _case < 0)
                return;
            FloodCase fc = _cases[_case];
            int n = g.Nc * g.Nr;
            // Velocity arrays must match the grid's cell count, because the same row-major index
            // is used for elevation and velocity.
            if (fc.Vu.Length != n || fc.Vv.Length != n)
                return;
            // The stride in cells puts arrows about 30 screen px apart. For example, a cell of 2
            // at a scale of 3 px per unit is 6 px per cell, giving ceil(5) = 5. The 1e-9 floor
            // prevents division by zero.
            int dec = Math.Max(1, (int)Math.Ceiling(30.0 / Math.Max(1e-9, g.Cell * _scale)));
            bool dark = IsDarkCanvas;
            var arrow = dark ? CanvasThemePalette.Brush(240, 226, 232, 240) : CanvasThemePalette.Brush(230, 38, 50, 56);
            var pen = new Pen(dark ? CanvasThemePalette.Brush(185, 15, 23, 34) : CanvasThemePalette.Brush(170, 255, 255, 255), 3.2)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            var penF = new Pen(arrow, 1.5)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            var bounds = new Rect(0, 0, W, H);
            // Starting at dec/2 centres each sample within its dec×dec block.
            for (int r = dec / 2; r < g.Nr; r += dec)
            {
                for (int c = dec / 2; c < g.Nc; c += dec)
                {
                    int kk = r * g.Nc + c;
                    // Cells with NaN elevation have no data and get no arrow.
                    if (float.IsNaN(g.Z[kk])) continue;
                    double u = fc.Vu[kk], v = fc.Vv[kk];
                    double m = Math.Sqrt(u * u + v * v);
                    // Speeds below DiffRange are treated as still water and skipped.
                    if (m < DiffRange) continue;
                    // Grid row 0 is the top row, so y counts up from Y0 using Nr - 1 - r.
                    Point p = ToScreen(g.X0 + (c + 0.5) * g.Cell, g.Y0 + (g.Nr - 1 - r + 0.5) * g.Cell);
                    if (!bounds.Contains(p)) continue;
                    var dir = new Vector(u / m, -v / m); // y flips -> screen-down for +y
                    // Length grows from 7 px to 22 px and saturates at a magnitude of 2.5. For
                    // example, m = 1.25 gives 14.5 px.
                    double len = 7 + 15 * Math.Min(1.0, m / 2.5);
                    Point tail = p - dir * len / 2, head = p + dir * len / 2;
                    var side = new Vector(-dir.Y, dir.X);
                    // The wide halo pen is drawn before the thin one, so the arrow stays legible
                    // on any fill.
                    dc.DrawLine(pen, tail, head);
                    dc.DrawLine(penF, tail, head);
                    var geo = new StreamGeometry();
                    using (StreamGeometryContext sgc = geo.Open())
                    {
                        // A closed, filled triangle 6 px long and 6 px wide at the head.
                        sgc.BeginFigure(head, true, true);
                        sgc.LineTo(head - dir * 6 + side * 3, true, false);
                        sgc.LineTo(head - dir * 6 - side * 3, true, false);
                    }
                    dc.DrawGeometry(arrow, null, geo);
                    Arrows.Add((kk, dir));
                }
            }
        }

        internal (double u, double v) VelocityAt(int i)
        {
            // Returns a NaN pair when no case is selected or the index is past the array.
            if (_case < 0 || i >= _cases[_case].Vu.Length) return (double.NaN, double.NaN);
            return (_cases[_case].Vu[i], _cases[_case].Vv[i]);
        }

        /// <summary>本帧是否画了指北针。</summary>
        internal bool CompassDrawn { get; private set; }

        private void DrawColorbar(DrawingContext dc, double W, double H, Brush ink, Brush muted)
        {
            bool dark = IsDarkCanvas;
            // The bar height is 30% of H, clamped to 90–170 px. For example, H = 400 gives 120.
            double bh = Math.Max(90, Math.Min(170, H * 0.30));
            // 色标尽量贴近底部，为比例尺留出空间。
            double bw = 16, top = H - 62 - (_basemap != null ? 30 : 0) - bh, x = W - 104;
            string title;
            var entries = new List<(double y, string label)>();
            Box(dc, new Rect(x - 10, top - 28, 104, bh + 40));
            var box = dark ? CanvasThemePalette.Brush(27, 40, 56) : CanvasThemePalette.Brush(250, 250, 250);
            dc.DrawRectangle(box, null, new Rect(x, top, bw, bh));
            switch (_mode)
            {
                case FloodMode.Diff:
                    title = MapViewText.ColorbarDiff;
                    for (double val = DiffRange; val >= -0.1 - 1e-9; val -= 0.005)
                        dc.DrawRectangle(CanvasThemePalette.Brush(DiffColor(val)), null, new Rect(x, yOf(val), bw, bh / 40.0 + 0.5));
                    foreach (double t in new[] { DiffRange, 0.05, 0, -0.05, -0.10 })
                        entries.Add((yOf(t), t != 0 ? $"{(t > 0 ? "+" : "")}{t * 100:0}{(Math.Abs(t) >= DiffRange ? "+" : "")}".Replace("-10+", "≤ −10").Replace("+10+", "≥ +10") : "0"));
                    // The dashed tolerance line is drawn only when the threshold lies below the
                    // top of the scale. Its label is nudged 1 px up.
                    if (_tol is double thr && thr < DiffRange)
                    {
                        var dash = new Pen(ink, 1.2) { DashStyle = DashStyles.Dash };
                        dc.DrawLine(dash, new Point(x - 4, yOf(thr)), new Point(x + bw + 4, yOf(thr)));
                        entries.Add((yOf(thr) - 1, MapViewText.ColorbarThreshold(thr)));
                    }
                    break;
                case FloodMode.Speed:
                    title = MapViewText.ColorbarSpeed;
                    for (double val = 2.5; val >= 0.05; val -= 0.05)
                        dc.DrawRectangle(CanvasThemePalette.Brush(SpeedColor(val)), null, new Rect(x, yos(val), bw, bh / 50.0 + 0.5));
                    foreach (double val in new[] { 2.5, 2, 1.5, 1, 0.5, 0.05 })
                        entries.Add((yos(val), val >= 2.5 ? "≥ 2.5" : val.ToString("0.0#")));
                    break;
                default:
                    title = MapViewText.ColorbarDepth;
                    for (int i = DepthRamp.Length, s = 0; s < i; s++)
                    {
                        (double dep, Color col) = DepthRamp[i - 1 - s];
                        dc.DrawRectangle(CanvasThemePalette.Brush(col), null, new Rect(x, top + bh * s / i, bw, bh / i));
                        entries.Add((top + bh * (s + 1) / i, s == 0 ? MapViewText.ColorbarAbove(dep) : dep.ToString("0.0#")));
                    }
                    break;
            }
            // The outline is drawn after the fills so it covers the strip edges.
            dc.DrawRectangle(null, new Pen(dark ? CanvasThemePalette.Brush(71, 91, 112) : CanvasThemePalette.Brush(144, 164, 174), 1), new Rect(x, top, bw, bh));

            var t0 = Text(title, 11, ink, true);
            dc.DrawText(t0, new Point(x - 4, top - 24));
            ColorbarTicks.Add(title);
            var tp = new Pen(ink, 1);
            foreach ((double y, string label) in entries)
            {
                dc.DrawLine(tp, new Point(x + bw, y), new Point(x + bw + 4, y));
                FormattedText s = Text(label, 10.5, ink, false);
                dc.DrawText(s, new Point(x + bw + 7, y - s.Height / 2));
                ColorbarTicks.Add(label);
            }

            // Maps DiffRange to the top and -DiffRange to the bottom. yos maps 2.5 to the top and
            // 0 to the bottom, so 1.25 lands mid-bar.
            double yOf(double v) => top + (DiffRange - v) / (2 * DiffRange) * bh;
            double yos(double v) => top + (2.5 - v) / 2.5 * bh;
        }

        private FormattedText TitleText()
        {
            // The flood title is used only when the flood layer is shown and its bitmap exists.
            // Otherwise the title depends on whether terrain bounds are set.
            string s = ShowFlood && _floodBmp != null ? _floodTitle : _bounds.IsEmpty ? MapViewText.TitleBasemap : MapViewText.TitleTerrain;
            return Text(s, 13, MapInkBrush, true);
        }

        /// <summary>图层名（及其换行的次行）占据的右边界 X，供外部让出空间（若有需要）。</summary>
        internal double TitleRight => 12 + TitleText().Width + 20;

        private void Box(DrawingContext dc, Rect r)
        {
            // Draws the shared rounded panel behind legends, with a radius of 6 and colours that
            // depend on the canvas theme.
            if (IsDarkCanvas)
                dc.DrawRoundedRectangle(CanvasThemePalette.Brush(234, 20, 31, 46),
                    new Pen(CanvasThemePalette.Brush(45, 63, 84), 1), r, 6, 6);
            else
                dc.DrawRoundedRectangle(CanvasThemePalette.Brush(232, 255, 255, 255),
                    new Pen(CanvasThemePalette.Brush(221, 227, 234), 1), r, 6, 6);
        }
    }
}
