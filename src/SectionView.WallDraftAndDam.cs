/*
 * Builds the draft geometry for a retaining-wall sketch and paints a dam stability section onto
 * this element. LoadWallDraft turns sketch dimensions, or caller-supplied polygons, into the wall
 * body list and geometry warnings. It then derives the padded world rectangle _w and the view from
 * those polygons and requests a redraw. RenderDam reads its numbers from two JSON documents, the
 * body geometry in _damBody and the computed load case in _damCase. From them it draws ground,
 * sediment, the dam, water, force arrows, the base reaction, the stress diagram and dimensions
 * inside a plot-area clip, then the title, footnote and legend outside it. The draft-mode flags
 * and sketch fields are read through the small properties at the top and reset together by
 * ClearDraftSketchModes.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using HydroStudio.Services;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
    // ---------------------------------------------------------------- dam / pond draft modes

    internal bool WallDraftMode => _wallDraftMode;

    internal bool DamDraftMode => _damDraftMode;

    internal bool PondDraftMode => _pondDraftMode;

    /// <summary>True if any sketch (wall / dam / pond) is currently active.</summary>
    internal bool AnyDraftSketchMode => (_wallDraftMode || _damDraftMode || _pondDraftMode);

    /// <summary>
    /// Only the text of each warning is exposed; the anchor point stored with it is dropped.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<string> GeoWarningMessages
        => _geoWarnings.Select(w => w.Text);

    /// <summary>Drop all sketch state.</summary>
    private void ClearDraftSketchModes()
    {
        _wallDraftMode = _damDraftMode = _pondDraftMode = false;
        _wallSketch = null;
        _damSketch = null;
        _pondSketch = null;
    }

    // ---------------------------------------------------------------- wall draft mode
    /// <summary>Load a draft cantilever/gravity wall section (panel-dimension sketch).
    /// Seeds the section shape runtime state, builds the wall polygon(s) from the
    /// supplied dimensions, and switches the section view into wall-draft mode.
    /// </summary>
    public void LoadWallDraft(string title, WallSketchData d, bool keepView = false)
    {
        // The current view is saved before Clear() so it can be put back at the end when hadView
        // holds.
        var prevView = _view;
        // A subsequent open of the module (switching modules between sketches) must not
        // grab the previous fit as if it had been a user zoom.
        bool hadView = keepView && !_view.IsEmpty && _wallDraftMode;
        // hadView is computed before this point because _wallDraftMode is forced to true right
        // after, so testing it later would always pass.
        Clear();
        _wallDraftMode = true;
        _isDraft = true;
        _wallSketch = d;
        _title = title;

        // Wall body polygons (left-to-right along gallery axis, world metres).
        var polys = d.CustomBodies;
        // Caller-supplied polygons take precedence over the Type-based shapes; a null or empty
        // list falls through to the gravity or cantilever generator.
        if (polys != null && polys.Count > 0)
        {
            foreach (var cb in polys)
            {
                // A polygon with fewer than three points encloses no area and is skipped silently;
                // the stored flag is the inverse of isMat.
                if (cb.pts.Length < 3) continue;
                _wallBodies.Add((cb.pts, !cb.isMat, cb.label));
            }
        }
        else if (string.Equals(d.Type, "gravity", StringComparison.OrdinalIgnoreCase))
        {
            // Each dimension gets a floor, so zero or negative inputs still produce a drawable
            // trapezoid.
            double h = Math.Max(0.2, d.Height);
            double baseW = Math.Max(0.2, d.BaseWidth);
            double topW = Math.Max(0.1, d.TopWidth);
            // Trapezoid. Front offset = frontSlope × h (slope dimension).
            double frontOff = d.FrontSlope * h;
            // Base runs from x = 0 to baseW at y = 0; crest runs from frontOff to frontOff + topW
            // at y = h, e.g. h = 3, FrontSlope = 0.5, TopWidth = 0.5 gives a crest from 1.5 to
            // 2.0.
            _wallBodies.Add((new[]
            {
                new Point(0, 0), new Point(baseW, 0),
                new Point(0 + frontOff + topW, h), new Point(0 + frontOff, h),
            }, false, "混凝土牆體"));
            // Compares the raw BaseWidth, not the floored baseW, with the crest's far edge; with
            // the numbers above a BaseWidth of 1.8 is flagged because 1.8 < 2.0.
            if (d.BaseWidth < frontOff + topW - 1e-4)
                _geoWarnings.Add((new Point(baseW, 0),
                    SectionViewText.GeoWarnGravityOverhang(baseW, frontOff + topW)));
        }
        else
        {
            // Cantilever: base plate + stem.
            double h = Math.Max(0.2, d.Height);
            // Keeps the base plate at least 0.05 m thick and at least 0.05 m below the crest, e.g.
            // h = 0.2 caps it at 0.15; the lower bound wins when h is tiny.
            double baseT = Math.Clamp(d.BaseThickness, 0.05, Math.Max(0.05, h - 0.05));
            double toe = Math.Max(0.0, d.Toe);
            double stemBot = Math.Max(0.1, d.StemBottom);
            double stemTop = Math.Max(0.1, d.StemTop);
            double heel = Math.Max(0.0, d.Heel);
            // Total base length is toe plus stem foot plus heel, e.g. 0.5 + 0.4 + 1.6 = 2.5 m.
            double totalLength = toe + stemBot + heel;

            // Base plate
            _wallBodies.Add((new[]
            {
                new Point(0,           0),
                new Point(totalLength, 0),
                new Point(totalLength, baseT),
                new Point(0,           baseT),
            }, false, "混凝土底版"));

            Point[] stem;
            // Battered front: the back face stays vertical at toe + stemBot and the front face
            // leans in to a crest of width stemTop.
            if (d.BatterFront)
            {
                stem = new[]
                {
                    new Point(toe,            baseT),
                    new Point(toe + stemBot,   baseT),
                    new Point(toe + stemBot,   h),
                    new Point(toe + stemBot - stemTop, h),
                };
            }
            else
            {
                // Otherwise the front face is vertical at x = toe and the back face leans from toe
                // + stemBot down at the base to toe + stemTop at the crest.
                stem = new[]
                {
                    new Point(toe,            baseT),
                    new Point(toe + stemBot,   baseT),
                    new Point(toe + stemTop,   h),
                    new Point(toe,             h),
                };
            }
            // In both branches stem[1] is the bottom back corner and stem[2] the top back corner;
            // the heel fill below depends on that ordering.
            _wallBodies.Add((stem, false, "混凝土牆身"));
            // Heel fill, top slopes up and away from the wall.
            if (heel > 1e-3)
            {
                double tan = Math.Tan(d.BackfillSlopeDeg * Math.PI / 180);
                // The fill top rises from the stem's back crest to the heel end at the backfill
                // slope; a slope of 0 gives tipY = h, and a steep negative slope is held at the
                // plate top baseT.
                double tipY = Math.Max(baseT, h + (totalLength - stem[2].X) * tan);
                // The fill is stored with the flag set to true, while every generated concrete
                // body in this method uses false.
                _wallBodies.Add((new[] { stem[1], new Point(totalLength, baseT),
                                         new Point(totalLength, tipY), stem[2] }, true,
                    "踵版上回填土"));
            }
            // Keying tooth under the base plate (anti-sliding mat).
            if (d.KeyDepth > 1e-3 && d.KeyWidth > 1e-3)
            {
                // The key is a rectangle hanging from y = 0 down to −KeyDepth, positioned by KeyX
                // along the base.
                double kx = d.KeyX, kw = d.KeyWidth, kd = d.KeyDepth;
                _wallBodies.Add((new[]
                {
                    new Point(kx,      0),
                    new Point(kx + kw, 0),
                    new Point(kx + kw, -kd),
                    new Point(kx,      -kd),
                }, false, "混凝土止滑榫"));
                // Flags a key reaching past either end of the base plate, with a 1e-4 m tolerance.
                if ((kx < -1e-4) || (kx + kw > totalLength + 1e-4))
                    _geoWarnings.Add((new Point(kx + kw / 2, -kd / 2),
                        SectionViewText.GeoWarnKeyOutside(kx, kx + kw, totalLength)));
            }
            // Slenderness sanity (only flag impossible geometry)
            if (d.BaseThickness >= d.Height)
                _geoWarnings.Add((new Point(toe, h), SectionViewText.GeoWarnBaseTooThick(d.BaseThickness, d.Height)));
            // The stem crest may not be thicker than its foot; the warning is anchored at the
            // crest corner.
            if (d.StemTop > d.StemBottom + 1e-4)
                _geoWarnings.Add((new Point(toe + stemTop, h), SectionViewText.GeoWarnStemTopThicker(d.StemTop, d.StemBottom)));
        }

        // Water above the wall crest.
        if (d.WaterHeight > d.Height + 1e-4)
            _geoWarnings.Add((new Point(0, d.Height),
                SectionViewText.GeoWarnWaterAboveWall(d.WaterHeight, d.Height)));

        // World bbox over the traced wall polygons.
        if (_wallBodies.Count > 0)
        {
            // The bounding box covers every stored body, including caller-supplied ones.
            double minX = _wallBodies.Min(b => b.Pts.Min(p => p.X));
            double maxX = _wallBodies.Max(b => b.Pts.Max(p => p.X));
            double maxY = _wallBodies.Max(b => b.Pts.Max(p => p.Y));
            // minY is never above 0, so a key below the base stays inside the frame.
            double minY = Math.Min(0.0, _wallBodies.Min(b => b.Pts.Min(p => p.Y)));
            // Width and height floors of 1 m keep a tiny wall from zooming in without limit.
            double wWorld = Math.Max(maxX - minX, 1.0);
            double hWorld = Math.Max(maxY,         1.0);
            // The top edge lands at 1.3 × hWorld whatever minY is, e.g. minX 0, maxX 4, maxY 5,
            // minY −0.5 gives x from −2.6 to 7.6 and y from −3.25 to 6.5.
            _w = new Rect(
                minX - 0.65 * wWorld,
                minY - 0.55 * hWorld,
                wWorld * 2.55,
                hWorld * 1.85 - minY);
            // Re-sketching an open tab swaps the wall within the module: keep the framing.
            _view = hadView ? prevView : _w;
        }
        InvalidateVisual();
    }

    // ---------------------------------------------------------------- dam drawing ----------
    private void RenderDam(DrawingContext dc)
    {
        double W = ActualWidth, H = ActualHeight;
        // Nothing is drawn until both JSON documents are present and a world rectangle exists.
        if (_damBody is not { } body || _damCase is not { } dc2 || _w.IsEmpty)
            return;
        // Pixels per world unit; used only to hide the eccentricity dimension when it would be too
        // short to read.
        double F = Frame().ppu;
        Point Pt(double x, double z) => MirrorToScreen(x, z);
        StreamGeometry Poly(IEnumerable<(double, double)> pts) => MirrorGeometry(pts);
        var ink = InkBrush; var muted = MutedBrush;

        var e = body.GetProperty("body");
        double ha = Num(e, "ha"), t1 = Num(e, "t1");
        double m1 = Num(e, "m1"), m2 = Num(e, "m2");
        // Base length is the crest width plus both face runs, e.g. t1 = 2, m1 = 0.2, m2 = 0.7, ha
        // = 10 gives L = 2 + 9 = 11 m.
        double L = t1 + (m1 + m2) * ha;
        double embed = Num(body, "embed_m");
        double hHead = Num(body, "h_m");
        double soilTan = Num(body.GetProperty("soil"), "tan_alpha");
        // A missing or non-finite sediment slope is treated as level.
        if (!double.IsFinite(soilTan))
            soilTan = 0;
        // Heel and toe are the sign-flipped x extents of _w, matching the negated x passed to
        // DrawFlash and the dimension helpers below.
        double heel = -_w.Right, toe = -_w.Left;

        // original ground + soil mass above the neutral axis (which sits at z = 0)
        dc.PushClip(new RectangleGeometry(new Rect(ML - 4, 36, W - ML - MR + 8, H - 40 - 40 + 8)));
        // Ground fills from the embedment depth down to the bottom of the world rectangle across
        // its full width.
        dc.DrawGeometry(Fill("soil", SubsoilBg, HatchInk), null,
            Poly(new (double x, double z)[] { (heel, embed), (toe, embed), (toe, _w.Y), (heel, _w.Y) }));
        double hm = Math.Min(Num(dc2, "hm"), ha);
        // Sediment height is capped at the dam height; a non-finite value falls back to the full
        // height.
        if (!double.IsFinite(hm)) hm = ha;
        var sed = new SedimentSurface { hm = hm, m2 = m2, ta = soilTan };
        double MassWidth(double x) => SlopeZ(x, ref sed);
        // The sediment polygon follows the face x = m2·z from embed up to hm, then meets the
        // surface at the heel edge.
        dc.DrawGeometry(Fill("sand_gravel", SoilColors[0], HatchInk), new Pen(BrownForceBrush, 0.8),
            Poly(new (double x, double y)[]
            {
                (m2 * embed, embed), (m2 * hm, hm),
                (heel, MassWidth(heel)), (heel, embed),
            }));

        // dam body
        var ditchInk = IsDarkCanvas ? CanvasThemePalette.Brush(144, 164, 174) : CanvasThemePalette.Brush(55, 71, 79);
        // The four corners give a crest of width t1 between x = m2·ha and x = L − m1·ha.
        dc.DrawGeometry(Fill("concrete", ConcreteBg, ConcreteInk), new Pen(ditchInk, 1.5),
            Poly(new (double x, double y)[] { (0, 0), (L, 0), (L - m1 * ha, ha), (m2 * ha, ha) }));
        // The same outline with negated x.
        DrawFlash(dc, new[] { new Point[] { new(0, 0), new(-L, 0), new(-(L - m1 * ha), ha), new(-(m2 * ha), ha) } }, true);

        // headwater level (only when supplied)
        double hBar = Num(dc2, "h_bar");
        var hw = WaterBrush;
        // The headwater line is drawn only when enabled and the load case supplies a positive
        // finite level.
        if (_showWater && double.IsFinite(hBar) && hBar > 0)
        {
            DrawnLayers.Add("water");
            // The line starts where the level meets the face x = m2·z, never above the crest.
            double xs = Math.Min(m2 * Math.Min(hBar, ha), m2 * ha);
            dc.DrawLine(new Pen(hw, 1.4) { DashStyle = DashStyles.Dash },
                Pt(xs, hBar), Pt(heel, hBar));
            var anc = Pt((xs + heel) / 2, hBar);
            var tri = new StreamGeometry();
            using (var g = tri.Open())
            {
                // The marker triangle sits above the midpoint of the line, 12 px wide with its tip
                // 1 px above it.
                g.BeginFigure(new Point(anc.X - 6, anc.Y - 10), true, true);
                g.LineTo(new Point(anc.X + 6, anc.Y - 10), true, false);
                g.LineTo(new Point(anc.X, anc.Y - 1), true, false);
            }
            dc.DrawGeometry(hw, null, tri);
            var ft = Text(SectionViewText.HeelWaterLevel(hBar), 11, hw);
            Halo(dc, ft, new Point(anc.X + 10, anc.Y - ft.Height - 2));
        }

        // uplift line
        dc.DrawLine(new Pen(BrownForceBrush, 1) { DashStyle = DashStyles.Dash },
            Pt(L - m1 * embed, embed), Pt(toe, embed));

        // water forces (arrows + labels, kept apart)
        var forces = dc2.GetProperty("forces");
        var fs = forces.EnumerateArray().ToList();
        // Largest force magnitude for arrow scaling, or 0 when the list is empty.
        double maxF = fs.Select(f => Math.Abs(Num(f, "h"))).DefaultIfEmpty(0).Max();
        var verd = IsDarkCanvas ? BrownForceBrush : CanvasThemePalette.Brush(78, 52, 46);
        int placed = 0;
        var used = new System.Collections.Generic.List<Rect>();
        // Zero forces are skipped and the rest go largest first, so the label cap below keeps the
        // biggest ones.
        foreach (var f in fs.Where(f => Math.Abs(Num(f, "h")) > 1e-9).OrderByDescending(f => Math.Abs(Num(f, "h"))))
        {
            double h = Num(f, "h"), arm = Num(f, "arm");
            // Each force is anchored on the face x = m2·z at its lever-arm height, clamped to
            // 0…ha.
            double xp = m2 * Math.Clamp(arm, 0, ha);
            // Arrow length runs from 18 to 78 px in proportion to |h|, e.g. maxF = 20 and h = 10
            // gives 48 px.
            double len = 18 + 60 * Math.Abs(h) / Math.Max(maxF, 1e-9);
            var hp = Pt(xp, arm);
            var tip = new Point(hp.X + (h > 0 ? len : -len), hp.Y);
            // arrow head at the application point
            Arrow(dc, h > 0 ? tip : hp, h > 0 ? hp : tip, verd, 1.6, 8);
            // Only the first ten forces get labels; every force still gets an arrow.
            if (placed++ < 10)
            {
                var ft = Text($"{f.GetProperty("symbol").GetString()} {Math.Abs(h):0.00}", 10.5, verd);
                double labelX = Math.Max(hp.X, tip.X) + 3, labelY = hp.Y - ft.Height / 2;
                // nudge downward until the rect doesn't overlap a previous one
                while (used.Any(r => r.IntersectsWith(new Rect(labelX, labelY, ft.Width, ft.Height))))
                {
                    // Each step moves the label down one text height until it clears every label
                    // already placed.
                    labelY += ft.Height;
                }
                used.Add(new Rect(labelX, labelY, ft.Width, ft.Height));
                Halo(dc, ft, new Point(labelX, labelY));
            }
        }

        // Σ reaction at the base and the middle third
        double xr = Num(dc2, "x"), ver = Num(dc2, "sum_v"), eE = Num(dc2, "e");
        var red = CrimsonBrush; var grn = GreenBrush;
        var stripBrush = IsDarkCanvas ? CanvasThemePalette.Brush(95, 56, 142, 60) : CanvasThemePalette.Brush(120, 200, 230, 201);
        // The middle-third strip covers L/3 to 2L/3 in a thin band just below the base.
        dc.DrawRectangle(stripBrush, new Pen(grn, 0.8), new Rect(Pt(2 * L / 3, 0), Pt(L / 3, -0.05 * ha)));
        if (double.IsFinite(xr))
        {
            var p0 = Pt(xr, 0);
            // A 50 px arrow points down onto the resultant's position at x.
            Arrow(dc, new Point(p0.X, p0.Y - 50), p0, red, 2.2, 10);
            var ft = Text($"ΣV = {ver:0.00} t/m，x = {xr:0.00} m", 11, red, true);
            Halo(dc, ft, new Point(p0.X + 6, p0.Y - 50));
        }

        // neutral axis
        dc.DrawLine(new Pen(muted, 0.9) { DashStyle = new DashStyle(new double[] { 8, 3, 2, 3 }, 0) },
            Pt(L / 2, ha * 0.2), Pt(L / 2, -0.4 * ha));

        // base stress diagram
        double sU = Num(dc2, "bpu"), sD = Num(dc2, "bpd");
        double sl = Math.Max(Math.Abs(sU), Math.Abs(sD));
        if (_showStress && double.IsFinite(sl) && sl > 0)
        {
            DrawnLayers.Add("stress");
            var purp = PurpleBrush;
            var diagFill = CanvasThemePalette.Brush(140, 142, 36, 170);
            // Scale puts the larger end stress at 0.28·ha, drawn from a baseline 0.07·ha below the
            // base, e.g. ha = 10, sU = 12, sD = 4 gives k ≈ 0.233 and a 2.8 m heel ordinate.
            double k = 0.28 * ha / sl, z0 = -0.07 * ha;
            dc.DrawGeometry(diagFill, new Pen(purp, 1),
                Poly(new (double x, double y)[] { (0, z0), (0, z0 - sU * k), (L, z0 - sD * k), (L, z0) }));
            foreach (var (xx, val, lab) in new[] { (0.0, sU, SectionViewText.SigmaHeel),
                                                     (L, sD, SectionViewText.SigmaToe) })
            {
                string s0 = $"{lab} = {val:0.00} t/m²";
                var ft = Text(s0, 11, purp, true);
                var at = Pt(xx, z0 - val * k);
                // The heel label goes to the right of its point and the toe label to the left, so
                // both face inward.
                Halo(dc, ft, new Point(xx == 0 ? at.X + 4 : at.X - ft.Width - 4, at.Y + 2));
                // Each stress label is also recorded in _notes.
                _notes.Add(s0);
            }
        }

        // dimensions
        DimV(dc, 0, ha, -L, -L - 0.22 * (toe - L), $"Ha = {ha:0.00} m", ink);
        // The embedment dimension appears only for a positive depth.
        if (embed > 0)
            DimV(dc, 0, embed, -(L - m1 * embed), -L - 0.09 * (toe - L), $"Nb {embed:0.00}", ink);
        DimH(dc, -(L - m1 * ha), -(m2 * ha), ha, ha + 0.12 * ha, $"t1 = {t1:0.00} m", ink);
        DimH(dc, -L, 0, 0, -0.5 * ha, $"L = {L:0.00} m", ink);
        // head above the crest
        if (double.IsFinite(hHead) && hHead > 0)
        {
            var hblue = IsDarkCanvas ? WaterBrush : CanvasThemePalette.Brush(13, 71, 161);
            dc.DrawLine(new Pen(hblue, 1.2) { DashStyle = DashStyles.Dot },
                Pt(L - m1 * ha, ha + hHead), Pt(m2 * ha, ha + hHead));
            DimV(dc, ha, ha + hHead, - (L - m1 * ha), -(L - m1 * ha) - 0.06 * L, $"h = {hHead:0.00} m", hblue);
        }
        // The eccentricity dimension spans from L/2 to x and is drawn only when longer than 4 px
        // on screen.
        if (double.IsFinite(eE) && double.IsFinite(xr) && Math.Abs(eE) * F > 4)
            DimH(dc, -Math.Max(L / 2, xr), -Math.Min(L / 2, xr), 0, -0.38 * ha,
                $"e = {Math.Abs(eE):0.00} m", red);

        // Ends the plot-area clip; the title, footnote and legend below draw unclipped.
        dc.Pop();

        // title
        dc.DrawText(Text(_title + SectionViewText.DamTitleSuffix, 14, ink, true), new Point(ML, 10));

        // footnote
        string fsl = double.IsFinite(Num(dc2, "fs_sliding")) ? $"{Num(dc2, "fs_sliding"):0.00}" : "—";
        string fot = double.IsFinite(Num(dc2, "fs_overturning")) ? $"{Num(dc2, "fs_overturning"):0.00}" : "—";
        // The middle-third check counts as met only when the property exists and is JSON true.
        bool mid = dc2.TryGetProperty("middle_third_ok", out var m13) && m13.ValueKind == JsonValueKind.True;
        dc.DrawText(Text(SectionViewText.DamSummary(fsl, fot, xr, eE, mid, Num(dc2, "sigma_max")), 12, muted),
            new Point(ML, H - 40 + 10));

        // legend
        double lx = W - MR + 16; double ly = 40;
        dc.DrawText(Text(SectionViewText.LegendMaterialsHatch, 12, ink, true), new Point(lx, ly)); ly += 20;
        // The swatches use the same hatch keys and colours as the fills above.
        foreach (var (br, txt) in new[]
        {
            (Hatches.Brush("concrete", ConcreteBg, ConcreteInk), SectionViewText.LegendDamBody(Hatches.Label("concrete"))),
            (Hatches.Brush("sand_gravel", SoilColors[0], HatchInk), SectionViewText.LegendSediment(Hatches.Label("sand_gravel"))),
            (Hatches.Brush("soil", SubsoilBg, HatchInk), SectionViewText.LegendOriginalGround(Hatches.Label("soil"))),
        })
        {
            LegendSwatch(dc, br, lx, ly);
            dc.DrawText(Text(txt, 10.5, ink), new Point(lx + 28, ly + 1)); ly += 20;
        }
        ly += 6;
        dc.DrawText(Text(SectionViewText.LegendForcesStresses, 12, ink, true), new Point(lx, ly)); ly += 20;
        Arrow(dc, new Point(lx + 20, ly + 8), new Point(lx, ly + 8), verd, 1.6, 7);
        dc.DrawText(Text(SectionViewText.LegendHorizontalForce, 11, ink), new Point(lx + 26, ly)); ly += 18;
        Arrow(dc, new Point(lx + 9, ly), new Point(lx + 9, ly + 15), red, 2, 7);
        dc.DrawText(Text(SectionViewText.LegendSumVPoint, 11, ink), new Point(lx + 26, ly)); ly += 18;
        dc.DrawRectangle(stripBrush, new Pen(grn, 0.8), new Rect(lx, ly + 3, 18, 9));
        dc.DrawText(Text(SectionViewText.LegendMiddleThird, 11, ink), new Point(lx + 26, ly)); ly += 18;
        // The same colour as the stress diagram fill.
        dc.DrawRectangle(CanvasThemePalette.Brush(140, 142, 36, 170), null, new Rect(lx, ly + 3, 18, 11));
        dc.DrawText(Text(SectionViewText.LegendDamBaseStress, 11, ink), new Point(lx + 26, ly));
    }
}
