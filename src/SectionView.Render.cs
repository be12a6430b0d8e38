/*
 * Draws a cross-section canvas and handles mouse movement over it. OnRender clears the per-frame
 * collections and then draws the base picture with one mode renderer, picked by the first mode
 * flag that is set. Hover, drag and ruler feedback go to a separate overlay DrawingVisual, so they
 * can update without redrawing the base picture. OnMouseMove updates the cursor readout and ruler,
 * then checks the drag states in a fixed order: vertex, search box, support, wall handle, box
 * select, then pan. Only after those does it hit-test slices. The slice helpers give the base
 * elevations, force arrows scaled to about 60 px, and the tooltip and card text, while DimH and
 * DimV draw dimensions and register their label boxes as editable hit targets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>剖面繪圖區。</summary>
public sealed partial class SectionView : FrameworkElement
{
    /// <summary>
    /// OnRender clears this list, so it holds only the labels from the latest base render,
    /// including full labels whose short form was drawn.
    /// </summary>
    readonly List<string> _dimLabels = new(); // 已繪尺寸標註 — 供圖面標註驗證（不在畫面上顯示）
    readonly List<string> _notes = new(); // 文字批註
    /// <summary>
    /// Filled only by the short-label branch of DimH and cleared in OnRender, so label stacking is
    /// worked out again on every frame.
    /// </summary>
    readonly List<(double X0, double X1, double Z)> _dimBelow = new(); // 橫尺寸標註已佔用的軸線（避免重疊）
    readonly InlineDimFormulaPopup _inlineFormulaPopup = new();

    /// <summary>
    /// Index into _slices; −1 means no slice is hovered.
    /// </summary>
    int _hover = -1;
    int _pinned = -1; // 釘住的單一條
    /// <summary>
    /// _flashUntil starts at DateTime.MinValue, so this stays false until Flash is called.
    /// </summary>
    internal bool Flashing => DateTime.Now < _flashUntil;
    /// <summary>
    /// Each call resets the window to 1.2 s from now. The 60 ms timer is created once and reused;
    /// on every tick it invalidates the view and stops itself once the window has passed.
    /// </summary>
    internal void Flash() { _flashUntil = DateTime.Now.AddSeconds(1.2); _flashTimer ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(60), System.Windows.Threading.DispatcherPriority.Render, (_, _) => { InvalidateVisual(); if (!Flashing) _flashTimer!.Stop(); }, Dispatcher); _flashTimer.Start(); InvalidateVisual(); }
    void DrawFlash(DrawingContext dc, IEnumerable<Point[]> outlines, bool closed)
    {
        if (!Flashing) return;
        // Remaining seconds, counting down from 1.2 to 0.
        double ph = (_flashUntil - DateTime.Now).TotalSeconds;
        // Alpha is 70 + 150·|sin(2.5π·ph)|, so it stays between 70 and 220 and pulses every 0.4 s.
        // For example, ph = 0.2 gives 220 and ph = 0.4 gives 70.
        var fp = new Pen(new SolidColorBrush(Color.FromArgb((byte)(70 + 150 * Math.Abs(Math.Sin(ph * Math.PI * 2.5))), 255, 160, 0)), 7) { LineJoin = PenLineJoin.Round };
        // Outlines with fewer than two points cannot form a segment, so they are skipped.
        foreach (var pts in outlines.Where(p => p.Length >= 2))
        {
            var geo = new StreamGeometry();
            // Points are world coordinates converted with ToScreen. The figure is never filled,
            // and `closed` only decides whether the last point joins back to the first.
            using (var g = geo.Open()) { g.BeginFigure(ToScreen(pts[0].X, pts[0].Y), false, closed); foreach (var p in pts.Skip(1)) g.LineTo(ToScreen(p.X, p.Y), true, false); }
            dc.DrawGeometry(null, fp, geo);
        }
    }
    /// <summary>條底左右兩端的高程。</summary>
    (double zl, double zr) SliceBase(Slice x)
    {
        // A governing surface with at least two points takes priority; both base ends are read
        // from it at XL and XR.
        if (_govPts.Length >= 2) return (At(_govPts, x.XL), At(_govPts, x.XR));
        // The fallback tilts the base about ZBase by half the width times tan α, with the sign set
        // by the facing. For example, width 2 m and α = 30° give dl = 0.577; facing right, the
        // left end is 0.577 above ZBase and the right end 0.577 below.
        double dl = (x.XR - x.XL) / 2 * Math.Tan(x.Alpha * Math.PI / 180) * (_facingRight ? 1 : -1);
        return (x.ZBase + dl, x.ZBase - dl);
    }
    /// <summary>設懸停條（−1 清除）並刷新疊加層。</summary>
    internal void SetHoverSlice(int k)
    {
        // Any index outside _slices clears the hover instead of throwing.
        _hover = k >= 0 && k < _slices.Count ? k : -1;
        if (_hover >= 0)
        {
            var x = _slices[_hover];
            // _hoverAt is in screen coordinates, taken at the slice's right top corner.
            _hoverAt = ToScreen(x.XR, x.ZTop); // hover 瀏覽時條碼貼在切片頂端
        }
        RenderOverlay();
    }
    /// <summary>釘住單一條（−1 解除）。</summary>
    internal void PinSlice(int k)
    {
        _pinned = k >= 0 && k < _slices.Count ? k : -1;
        RenderOverlay();
        // Text priority is the pinned slice with its prefix, then the hovered slice, then an empty
        // string.
        Info?.Invoke(_pinned >= 0 ? SectionViewText.PinnedPrefix + SliceText(_pinned) : _hover >= 0 && _hover < _slices.Count ? SliceText(_hover) : "");
    }

    /// <summary>滑鼠提示的條文字。</summary>
    internal string SliceText(int k)
    {
        // An out-of-range index, including −1, returns an empty string, so callers can pass the
        // hover or pin index unchecked.
        if (k < 0 || k >= _slices.Count) return "";
        var x = _slices[k];
        // Interslice forces are shown only when both EL and ER have values; one of them alone
        // counts as none.
        string ie = x.EL.HasValue && x.ER.HasValue
            ? SectionViewText.SliceInterfaceForces(x.EL.Value, x.ER.Value, x.XLeft, x.XRight)
            : SectionViewText.SliceNoInterfaceForces;
        string sup = x.Support > 0 ? SectionViewText.SliceSupport(x.Support) : "";
        // Slice numbers are shown one-based.
        return SectionViewText.SliceSummary(k + 1, _slices.Count, x.XL, x.XR, x.Alpha, x.Soil, x.W, x.U, x.N, x.S, x.Strength, ie, sup);
    }

    /// <summary>該條的力向量：W、N′、U、S，及條間力 EL／ER（若有）。</summary>
    internal List<ForceVec> SliceVectors(int k)
    {
        // k must be a valid index into _slices; SliceCard has the same precondition.
        var x = _slices[k];
        var b = SliceBase(x);
        double maxF;
        double xMidLine = (x.XL + x.XR) / 2, zMidLine = (b.zl + b.zr) / 2; // 條基線中點 (x, z)
        var pN = new Point(xMidLine, zMidLine);
        var gz = At(_ground, xMidLine);
        // W is anchored halfway between the base midpoint and the ground at the same x.
        var pW = new Point(xMidLine, (zMidLine + gz) / 2);
        // The largest force sets the scale: N and S count by magnitude, while W and U are used as
        // they are.
        maxF = Math.Max(Math.Max(x.W, Math.Abs(x.N)), Math.Max(Math.Abs(x.S), x.U));
        if (x.EL.HasValue && x.ER.HasValue)
            maxF = Math.Max(maxF, Math.Max(Math.Abs(x.EL.Value), Math.Abs(x.ER.Value)));
        double ppu = Frame().ppu;
        // Scales the largest force to 60 px, which is 60/ppu world units. For example, with ppu =
        // 20 and maxF = 300, S = 0.01 and 300 kN draws as 3 m, which is 60 px. If maxF or ppu is
        // not positive, S = 0 and every arrow has zero length.
        double S = maxF > 0 && ppu > 0 ? 60 / ppu / maxF : 0; // 最大力約 60 px
        // n is the unit direction of the base from its left end to its right end. t is n rotated
        // 90° counterclockwise, so on a flat base t points up; N′ and U are drawn along t.
        var n = new Vector(x.XR - x.XL, b.zr - b.zl);
        n.Normalize();
        var t = new Vector(-n.Y, n.X);
        // S is drawn along −ofs, so its direction flips with _facingRight.
        var ofs = _facingRight ? n : -n; // 剪力方向
        // Moves the N′ and U start points apart along the base by 18% of the slice width so the
        // two arrows do not overlap. A 2 m slice gives 0.36 m to each side.
        var d = n * (x.XR - x.XL) * 0.18;
        var src = new List<ForceVec> {
            new ForceVec("W", pW, pW + new Vector(0, -x.W * S), x.W, CW),
            new ForceVec("N′", pN - d, pN - d + t * (x.N * S), x.N, CN),
            new ForceVec("U", pN + d, pN + d + t * (x.U * S), x.U, CU),
            new ForceVec("S", pN, pN - ofs * (x.S * S), x.S, CS),
        };
        if (x.EL.HasValue && x.ER.HasValue)
        {
            double el = x.EL.Value, er = x.ER.Value;
            double gl = At(_ground, x.XL), gr = At(_ground, x.XR);
            // Each interslice force is applied 36% of the way up from the base end to the ground
            // on its side.
            var pl = new Point(x.XL, b.zl + (gl - b.zl) * 0.36);
            var pr = new Point(x.XR, b.zr + (gr - b.zr) * 0.36);
            // A missing shear component counts as 0, so the arrow is then purely horizontal.
            double hl = x.XLeft.GetValueOrDefault(), hr = x.XRight.GetValueOrDefault();
            double sgn = _facingRight ? -1 : 1; // 顯示用近似
            // EL points right and ER points left. Their vertical components have opposite signs,
            // and _facingRight flips both.
            src.Add(new ForceVec("EL", pl, pl + new Vector(el * S, hl * sgn * S), el, CEL));
            src.Add(new ForceVec("ER", pr, pr + new Vector(-er * S, -hr * sgn * S), er, CER));
        }
        return src;
    }

    /// <summary>卡片的條文字（條號、範圍、α、土壤、W/N′/U/S 數值、EL/ER）。</summary>
    internal string[] SliceCard(int k)
    {
        var x = _slices[k];
        // The lines come in a fixed order: header, x range with α, W, N′, U, S.
        var lines = new List<string> { SectionViewText.SliceCardHead(k + 1, _slices.Count, x.Soil), SectionViewText.SliceCardX(x.XL, x.XR, x.Alpha), $"W = {x.W:0.0} kN/m", $"N′ = {x.N:0.0} kN/m", $"U = u·l = {x.U:0.0} kN/m", SectionViewText.SliceCardS(x.S, x.Strength) };
        if (x.EL.HasValue && x.ER.HasValue)
        { lines.Add(SectionViewText.SliceCardEL(x.EL.Value, x.XLeft.GetValueOrDefault())); lines.Add(SectionViewText.SliceCardER(x.ER.Value, x.XRight.GetValueOrDefault())); }
        return lines.ToArray();
    }

    // ---------------- 繪圖工具 ----------------

    static void Arrow(DrawingContext dc, Point a, Point b, Brush br, double th = 1.8, double head = 8)
    {
        // Vectors shorter than 1 px draw nothing; otherwise d becomes the unit direction of the
        // arrow.
        var d = b - a; if (d.Length < 1) return; d.Normalize();
        var p = new Vector(-d.Y, d.X);
        // The shaft stops 0.6 head-lengths short of the tip, so the filled head covers its end.
        dc.DrawLine(new Pen(br, th), a, b - d * head * 0.6);
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        { ctx.BeginFigure(b, true, true); ctx.LineTo(b - d * head + p * head * 0.42, true, false); ctx.LineTo(b - d * head - p * head * 0.42, true, false); }
        dc.DrawGeometry(br, null, g);
    }

    /// <summary>
    /// Draws a horizontal dimension from x1 to x2 along elevation zLine, with extension lines
    /// starting at elevation zRef.
    /// </summary>
    void DimH(DrawingContext dc, double x1, double x2, double zRef, double zLine, string label, Brush ink, string? shortLabel = null,
        string? editKey = null, double? editVal = null)
    {
        if (!_showDims) return;
        DrawnLayers.Add("dims");
        var a0 = ToScreen(x1, zLine); var a = a0; var b0 = ToScreen(x2, zLine); var b = b0;
        var r0 = ToScreen(x1, zRef); var r = r0; var e0 = ToScreen(x2, zRef); var e = e0;
        var pen = new Pen(ink, 0.8 * _presentationScale);
        // Screen Y grows downward, so a.Y > r.Y means the dimension line lies below the reference.
        // Extension lines start 2 px off the reference and run 4 px past the dimension line.
        double dir = a.Y > r.Y ? 4 : -4;
        dc.DrawLine(pen, new Point(r.X, r.Y + Math.Sign(dir) * 2), new Point(a.X, a.Y + dir));
        dc.DrawLine(pen, new Point(e.X, e.Y + Math.Sign(dir) * 2), new Point(b.X, b.Y + dir));
        // A span over 14 px gets two arrows pointing out from the midpoint; a shorter span gets a
        // plain line.
        if (Math.Abs(b.X - a.X) > 14) { Arrow(dc, new Point((a.X + b.X) / 2, a.Y), a, ink, 0.9 * _presentationScale, 7); Arrow(dc, new Point((a.X + b.X) / 2, b.Y), b, ink, 0.9 * _presentationScale, 7); }
        else dc.DrawLine(pen, a, b);
        var ft = Text(label, 11, ink);
        double span = Math.Abs(b.X - a.X); double cx = (a.X + b.X) / 2;
        Point at;
        // Label placement: if the label fits the span with 6 px to spare, it is centred above the
        // line. If not, and there is no short label, it goes 6 px right of the right end.
        // Otherwise the short label is stacked below the line.
        if (ft.Width + 6 <= span) { at = new Point(cx - ft.Width / 2, a.Y - ft.Height - 1); Halo(dc, ft, at); }
        else if (shortLabel == null) { at = new Point(Math.Max(a.X, b.X) + 6, a.Y - ft.Height / 2); Halo(dc, ft, at); }
        else
        {
            if (shortLabel != null) ft = Text(shortLabel, 11, ink);
            // Starting 3 px below the line, the label moves down one text height while any stored
            // slot at the same y (within 1 px) overlaps it horizontally with 3 px padding. Its own
            // slot is then recorded for later labels.
            double y = a.Y + 3; // 往軸線方向堆疊但不重疊（避免自我遮蓋）
            while (_dimBelow.Any(r => Math.Abs(r.Z - y) < 1 && r.X0 < cx + ft.Width / 2 + 3 && cx - ft.Width / 2 - 3 < r.X1)) y += ft.Height;
            _dimBelow.Add((cx - ft.Width / 2, cx + ft.Width / 2, y));
            at = new Point(cx - ft.Width / 2, y);
            Halo(dc, ft, at);
        }
        _dimLabels.Add(label);
        // The hit box pads the drawn text by 4 px on each side horizontally and 2 px vertically.
        // The value passed on is the span's absolute length in world units.
        RegisterEditableDimCandidate(label, new Rect(at.X - 4, at.Y - 2, ft.Width + 8, ft.Height + 4), Math.Abs(x2 - x1), editKey, editVal);
    }

    /// <summary>
    /// Vertical counterpart of DimH: a dimension from z1 to z2 along x = xLine, with extension
    /// lines from xRef and the label rotated −90°.
    /// </summary>
    void DimV(DrawingContext dc, double z1, double z2, double xRef, double xLine, string label, Brush ink,
        string? editKey = null, double? editVal = null)
    {
        if (!_showDims) return;
        DrawnLayers.Add("dims");
        var a0 = ToScreen(xLine, z1); var a = a0; var b0 = ToScreen(xLine, z2); var b = b0;
        var r0 = ToScreen(xRef, z1); var r = r0; var c0 = ToScreen(xRef, z2); var c = c0;
        var pen = new Pen(ink, 0.8 * _presentationScale);
        // dir is negative when the dimension line lies left of the reference, so the overshoot
        // runs away from the reference.
        double dir = a.X < r.X ? -4 : 4;
        dc.DrawLine(pen, new Point(r.X + Math.Sign(dir) * 2, r.Y), new Point(a.X + dir, a.Y));
        dc.DrawLine(pen, new Point(c.X + Math.Sign(dir) * 2, c.Y), new Point(b.X + dir, b.Y));
        if (Math.Abs(b.Y - a.Y) > 14) { Arrow(dc, new Point(a.X, (a.Y + b.Y) / 2), a, ink, 0.9 * _presentationScale, 7); Arrow(dc, new Point(b.X, (a.Y + b.Y) / 2), b, ink, 0.9 * _presentationScale, 7); }
        else dc.DrawLine(pen, a, b);
        var ft = Text(label, 11, ink);
        var at = new Point(a.X - 3, (a.Y + b.Y) / 2);
        // The text is drawn centred and above the rotation point, so after the −90° turn it reads
        // bottom to top, just left of the line.
        dc.PushTransform(new RotateTransform(-90, at.X, at.Y));
        Halo(dc, ft, new Point(at.X - ft.Width / 2, at.Y - ft.Height));
        dc.Pop();
        _dimLabels.Add(label);
        // The hit box is in unrotated coordinates, so the text's width and height are swapped to
        // cover the rotated label.
        var vBox = new Rect(at.X - ft.Height - 4, at.Y - ft.Width / 2 - 4, ft.Height + 8, ft.Width + 8);
        RegisterEditableDimCandidate(label, vBox, Math.Abs(z2 - z1), editKey, editVal);
    }

    void Halo(DrawingContext dc, FormattedText t, Point at)
    {
        // The background runs 2 px past the text on the left and right so the label stays readable
        // over lines and hatching.
        dc.DrawRoundedRectangle(HaloBgBrush, null, new Rect(at.X - 2, at.Y, t.Width + 4, t.Height), 2, 2);
        dc.DrawText(t, at);
    }

    void LegendSwatch(DrawingContext dc, Brush fill, double lx, double ly)
        => dc.DrawRectangle(fill, new Pen(IsDarkCanvas ? CanvasThemePalette.Brush(100, 116, 139) : Brushes.Gray, 0.6), new Rect(lx, ly + 2, 22, 13));

    internal int RenderCount { get; private set; }
    internal int OverlayCount { get; private set; }
    protected override void OnRender(DrawingContext dc)
    {
        // Counts base renders only; overlay-only updates do not go through here.
        RenderCount++; // 底圖渲染次數
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(CanvasBgBrush, null, new Rect(0, 0, w, h));
        // These lists are rebuilt by the mode renderers during this call, so they must be emptied
        // before drawing.
        _dimLabels.Clear();
        _notes.Clear();
        _dimBelow.Clear();
        _editableDims.Clear();
        DrawnLayers.Clear();
        // Only the first flag that is set counts; slope rendering is used when no other mode is
        // set.
        if (_wallMode) RenderWall(dc);
        else if (_damMode) RenderDam(dc);
        else if (_culvertMode) RenderCulvert(dc);
        else if (_tankMode) RenderTank(dc);
        else if (_channelMode) RenderChannel(dc);
        else if (_gabionMode) RenderGabion(dc);
        else if (_mseMode) RenderMse(dc);
        else if (_profileMode) RenderProfile(dc);
        else if (_wallDraftMode) RenderWallDraft(dc);
        else if (_damDraftMode) RenderDamDraft(dc);
        else if (_pondDraftMode) RenderPondDraft(dc);
        else RenderSlope(dc);
        RenderOverlay(); // hover／拖曳等輕量層另外套用，不重畫底圖
    }

    public string LastCursorReadout { get; private set; } = "";
    protected override void OnMouseMove(MouseEventArgs e)
    {
        var m = e.GetPosition(this);
        // Readout and ruler need a non-empty view, because ToWorld depends on it.
        if (!_view.IsEmpty) // 幾何讀數 + 標尺
        {
            var wp = ToWorld(m);
            LastCursorReadout = $"⌖ X = {wp.X:0.00} m ｜ Z = {wp.Y:0.00} m";
            NotifyCursorReadoutChanged(LastCursorReadout);
            if (_rulerMode)
            {
                _rulerHoverScreen = m;
                if (_rulerStartWorld is { } ws)
                {
                    // 進行中：尚未定案時即時更新量測結果；定案後不再覆寫。
                    if (_rulerEndWorld == null) LastRulerResult = CanvasRulerMath.MeasureSection(ws, wp);
                }
                RenderOverlay();
            }
        }
        // 可編輯尺寸的懸停高亮
        if (!_rulerMode && _editableDims.Count > 0)
        {
            int dimHit = HitTestEditableDim(m);
            if (dimHit != _hoveredEditableDimIdx)
            {
                _hoveredEditableDimIdx = dimHit;
                Cursor = dimHit >= 0 ? Cursors.Hand : Cursors.Arrow;
                RenderOverlay();
            }
        }
        // The drag states are checked in order, and each active one returns, so at most one drag
        // is handled per move.
        if (_dragV.HasValue) // 拖曳編輯頂點，並即時提示
        {
            var (crv, idx, vi) = _dragV.Value;
            var pts = Line(crv, idx);
            if (pts != null && vi < pts.Length)
            {
                var wm = ToWorld(m);
                // Clamps x between the neighbouring vertices with a 0.01 gap so x keeps increasing
                // along the line, and leaves the end vertices unbounded. For example, with
                // neighbours at 2.00 and 3.00 and the mouse at 3.5, x becomes 2.99. If the
                // neighbours are too close for a gap, x is not clamped.
                double lo = vi > 0 ? pts[vi - 1].X + 0.01 : double.MinValue;
                double hi = vi + 1 < pts.Length ? pts[vi + 1].X - 0.01 : double.MaxValue;
                double x = lo < hi ? Math.Clamp(wm.X, lo, hi) : wm.X;
                pts[vi] = new Point(x, wm.Y);
                if (_isDraft) RebuildGeoWarnings(); // 草稿時拖曳即時顯示幾何警告
                InvalidateVisual();
                Info?.Invoke(SectionViewText.DragVertex(crv, idx + 1, vi + 1, pts[vi].X, pts[vi].Y));
                return;
            }
        }
        if (_dragSearch.HasValue)
        {
            UpdateSearchDrag(ToWorld(m));
            _hoverAt = m; InvalidateVisual();
            if (_searchRect is Rect dr) Info?.Invoke(SectionViewText.DragSearchBox(dr.X, dr.Right, dr.Y, dr.Bottom));
            return;
        }
        if (_dragSup.HasValue)
        {
            var (si, isHead) = _dragSup.Value;
            // A support index that is no longer valid falls through to the later handlers.
            if (si >= 0 && si < _supports.Count)
            {
                UpdateSupportDrag(ToWorld(m));
                _hoverAt = m; InvalidateVisual();
                var sp = isHead ? _supports[si].Head : _supports[si].End;
                Info?.Invoke(SectionViewText.DragSupport(_supports[si].Name, isHead, sp.X, sp.Y));
                return;
            }
        }
        if (_dragWall.HasValue)
        {
            var (handle, _) = _dragWall.Value;
            var hd = WallHandles().FirstOrDefault(h => h.key == handle);
            var wp = ToWorld(m);
            // Height follows the mouse elevation. Toe grows as the mouse moves left of the handle
            // and heel as it moves right. For example, toe 1.0 with its handle at x = 5 and the
            // mouse at x = 4.5 gives 1.5.
            double wv = handle switch { "height_m" => wp.Y, "toe_m" => hd.value + (hd.world.X - wp.X), "heel_m" => hd.value + (wp.X - hd.world.X), _ => wp.Y };
            _dragWall = (handle, Math.Max(0.05, wv)); // 尺寸不得≤0
            _hoverAt = m; InvalidateVisual();
            return;
        }
        if (IsSectionBoxSelecting && e.LeftButton == MouseButtonState.Pressed)
        {
            UpdateSectionBoxSelect(m);
            return;
        }
        if (_drag is { } p && e.LeftButton == MouseButtonState.Pressed && !_view.IsEmpty)
        {
            double pz = Frame().ppu;
            // Panning shifts the view from where the drag started by the mouse offset in world
            // units. The Y term is added because screen Y points down, and it is also divided by
            // the vertical exaggeration.
            _view = new Rect(_dragView.X - (m.X - p.X) / pz, _dragView.Y + (m.Y - p.Y) / (pz * _vex), _dragView.Width, _dragView.Height);
            InvalidateVisual();
            return;
        }
        // Slice and trial hovering is skipped when the view is empty and in the modes listed here.
        if (_view.IsEmpty || _wallMode || _damMode || _gabionMode || _mseMode || _profileMode || AnyDraftSketchMode) return;
        var world = ToWorld(m);
        // A hit needs x in [XL, XR) and z within 0.5 m outside ZBase to ZTop; the first slice that
        // matches wins.
        int hit = _slices.Count > 0 ? _slices.FindIndex(x => world.X >= x.XL && world.X < x.XR && world.Y >= x.ZBase - 0.5 && world.Y <= x.ZTop + 0.5) : -1;
        _hoverAt = m;
        bool infoChanged = hit != _hover;
        _hover = hit;
        // The trial-surface hover is tested only when no slice is hit; a slice hit clears it.
        bool trialChanged = hit < 0 ? UpdateTrialHover(m) : ClearHoverTrial();
        if (infoChanged || trialChanged)
            Info?.Invoke(hit >= 0 ? SliceText(hit) : (ActiveHoverOrPinnedTrialSummary() is { Length: > 0 } ts ? ts : (_pinned >= 0 && _pinned < _slices.Count ? SectionViewText.PinnedPrefix + SliceText(_pinned) : "")));
        if (infoChanged || hit >= 0 || trialChanged || HasActiveTrialOverlay) RenderOverlay(); // 只重畫疊加層，不重跑求解
    }

    readonly DrawingVisual _overlay = new();
    double _presentationScale = 1;
    DateTime _flashUntil = DateTime.MinValue;
    /// <summary>
    /// The overlay is the only visual child; it is added in the constructor and index 0 returns it.
    /// </summary>
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => index == 0 ? _overlay : throw new ArgumentOutOfRangeException(nameof(index));

    Point[] _ground = Array.Empty<Point>();
    /// <summary>模型地層線。</summary>
    readonly List<(string Name, Point[] Pts)> _layers = new();
    /// <summary>((R,G,B), 輪廓, 封閉, 標註) — 顏色區。</summary>
    readonly List<(string Name, Point[] Pts, bool Rigid, string Hatch)> _regions = new();
    readonly List<Surf> _surfs = new();
    readonly List<Slice> _slices = new();
    readonly List<SupportDef> _supports = new();
    readonly List<SupportAct> _acts = new();
    readonly List<(double X, double Z, double? Fs, double? R)> _grid = new();
    double[] _gridXs = Array.Empty<double>();
    double[] _gridZs = Array.Empty<double>();
    readonly List<(double Level, bool Safe, List<(Point A, Point B)> Segs)> _fsContours = new();
    readonly List<(double V, List<Point[]> Paths)> _femEquipotentials = new(); // FEM 等勢線折線
    readonly List<string> _hatches = new();

    double _minFs = 1.5;
    Point[] _govPts = Array.Empty<Point>(); // 控制滑動面（條底取其高程）
    bool _facingRight = true;
    string _title = "";
    Rect _w = Rect.Empty, _view = Rect.Empty;
    readonly List<(Point At, string Text)> _geoWarnings = new();
    readonly List<(Point[] Pts, bool Back, string Label)> _wallBodies = new();
    double _vex = 1.0; // Z 向誇大倍率
    bool _showFsMap = true, _showHatch = true, _showSlices = true, _showStress = true, _showDims = true, _showWater = true;
    internal HashSet<string> DrawnLayers { get; } = new();
    readonly List<string> _overlayNotes = new();
    readonly TextCache _texts = new("Microsoft JhengHei UI, Segoe UI", FontWeights.SemiBold);
    internal List<(string Layer, Point At)> Resultants { get; } = new();
    internal List<string> BoreLabels { get; } = new();
    readonly List<string> _profHatches = new();
    readonly List<string> _profUnits = new();
    readonly Dictionary<string, List<(double Depth, double N)>> _profTests = new();
    bool _showTrialSurfaces = true; // 是否繪出 trial 滑弧

    readonly List<(Point[] Pts, double Y)> _envelopeArcs = new();
    readonly List<int> _selectedSupportIndices = new();           // 已選取的支撐索引
    string _gridBoundaryWarning = "";
    readonly List<EditableSectionDim> _editableDims = new();
    int _hoveredEditableDimIdx = -1;
    /// <summary>
    /// Adding _overlay here is what makes GetVisualChild(0) valid. A UI language change calls
    /// RefreshUiLanguage.
    /// </summary>
    public SectionView()
    {
        Focusable = true;
        AddVisualChild(_overlay);
        UiLanguageWatch.Attach(this, RefreshUiLanguage);
    }

    internal void RefreshUiLanguage()
    {
        // Geometry warnings contain localized text, so in draft mode outside sketch modes they are
        // rebuilt before redrawing.
        if (_isDraft && !AnyDraftSketchMode)
            RebuildGeoWarnings();
        InvalidateVisual();
        RenderOverlay();
    }
}
