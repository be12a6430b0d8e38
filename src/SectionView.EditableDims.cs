/*
 * Handles a ruler mode toggled from the keyboard, and a list of editable dimension labels that
 * canvas drawing registers, hit-tests, and edits through an inline formula popup. A committed
 * value is applied first to the local culvert, tank or channel section by reloading it, then
 * raised through InlineDimensionCommitted. It also reads slip-filter thresholds and grid-boundary
 * flags from an analysis JSON element into fields. The filter band, the boundary frame and the
 * warning banner are drawn later from those fields. The test entry points drive the same paths as
 * mouse and popup interaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
    // -------- f17.4: 真 CAD 屬性編輯：挑出可編輯標註 --------

    /// <summary>量距模式開關。true = MouseDown 不再 Pan/Zoom，改為量距。</summary>
    public bool RulerMode
    {
        get => _rulerMode;
        // Returns early when nothing changes, so RulerModeChanged is not raised twice. Switching
        // off clears both endpoints and the hover point but leaves LastRulerResult in place.
        set
        {
            if (_rulerMode == value) return;
            _rulerMode = value;
            if (!value)
            {
                _rulerStartWorld = _rulerEndWorld = null;
                _rulerHoverScreen = null;
            }
            Cursor = value ? Cursors.Cross : Cursors.Arrow;
            this.RulerModeChanged?.Invoke(value);
            RenderOverlay();
        }
    }

    public event Action<bool>? RulerModeChanged;
    public event Action<string>? CursorReadoutChanged;
    public event Action<EditableSectionDim, double, string>? InlineDimensionCommitted;

    public SectionRulerResult? LastRulerResult { get; private set; }

    /// <summary>可編輯尺寸清單（唯讀）。</summary>
    public IReadOnlyList<EditableSectionDim> EditableDimensions => _editableDims;

    /// <summary>目前游標下的可編輯尺寸；若無則回傳 null。</summary>
    public EditableSectionDim? HoveredEditableDimension =>
        _hoveredEditableDimIdx >= 0 && _hoveredEditableDimIdx < _editableDims.Count
            ? _editableDims[_hoveredEditableDimIdx]
            : null;

    /// <summary>f20.2-1 本視角已觸發的紅脈衝次數。</summary>
    public int RedPulseTriggerCount { get; private set; }
    /// <summary>f20.2-1 本視角已完成的紅脈衝週期數。</summary>
    public int CompletedRedPulseCycles { get; private set; }
    /// <summary>f20.2-1 最近一次觸發紅脈衝的世界座標（cx/cz）。</summary>
    public System.Windows.Point? LastRedPulseWorld => _secPulseWorld;

    private void NotifyCursorReadoutChanged(string text) => this.CursorReadoutChanged?.Invoke(text);

    /// <summary>
    /// R toggles ruler mode only when no modifier key is held. Escape is left unhandled unless a
    /// ruler is active or a start point exists.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // 量距快捷鍵 R：切換量距模式
        if (e.Key == Key.R && Keyboard.Modifiers == ModifierKeys.None)
        {
            RulerMode = !RulerMode;
            e.Handled = true;
            return;
        }
        // Esc：清除量距線
        if (e.Key == Key.Escape && (_rulerMode || _rulerStartWorld.HasValue))
        {
            // Endpoints are cleared here, not left to the setter, because the setter returns early
            // when ruler mode is already off while a start point still exists.
            _rulerStartWorld = _rulerEndWorld = null;
            LastRulerResult = null;
            RulerMode = false;
            e.Handled = true;
        }
    }

    /// <summary>供測試/截圖使用：直接給定兩點世界座標進行量距（不需 UI 互動）。</summary>
    public SectionRulerResult MeasurePointsForTest(Point worldA, Point worldB)
    {
        // Writes the field directly instead of using RulerMode, so the cursor is not changed and
        // RulerModeChanged is not raised.
        _rulerMode = true;
        _rulerStartWorld = worldA;
        _rulerEndWorld = worldB;
        LastRulerResult = CanvasRulerMath.MeasureSection(worldA, worldB);
        RenderOverlay();
        return LastRulerResult;
    }

    /// <summary>
    /// Any of these flags enables dimension registration. Keys are inferred from label text only in
    /// the wall and dam branches below; the other modes need an explicit key.
    /// </summary>
    private bool IsStructuralEditableMode =>
        _wallMode || _damMode || _culvertMode || _tankMode || _channelMode || _wallDraftMode || _damDraftMode || _pondDraftMode || _gabionMode || _mseMode;

    /// <summary>
    /// An explicit value wins over fallbackSpanVal. Candidates with no resolvable key, or with a
    /// value of zero or less, are dropped. Each accepted call appends one entry with the value
    /// rounded to three decimals and the unit fixed to metres.
    /// </summary>
    private void RegisterEditableDimCandidate(string label, Rect hitRectScreen, double fallbackSpanVal, string? explicitKey, double? explicitVal)
    {
        if (!IsStructuralEditableMode)
        {
            return;
        }

        var finalKey = explicitKey;
        var finalVal = explicitVal ?? fallbackSpanVal;

        // 依標籤語意自動推定編輯鍵（若畫布未明確傳入）
        if (string.IsNullOrEmpty(finalKey))
        {
            if (_wallMode || _wallDraftMode)
            {
                // Prefix matching is ordinal, so spacing must match exactly. For example, "H =
                // 4.50 m" in wall mode becomes height_m, while "Ha = …" does not match "H ="
                // because the second character differs.
                if (label.StartsWith("H =", StringComparison.Ordinal)) finalKey = "height_m";
                else if (label.StartsWith("趾 ", StringComparison.Ordinal)) finalKey = "toe_m";
                else if (label.StartsWith("牆身 ", StringComparison.Ordinal)) finalKey = "stem_bottom_m";
                else if (label.StartsWith("踵 ", StringComparison.Ordinal)) finalKey = "heel_m";
                else if (label.StartsWith("t ", StringComparison.Ordinal)) finalKey = "base_thickness_m";
                else if (label.StartsWith("榫深 ", StringComparison.Ordinal)) finalKey = "key_depth_m";
            }
            else if (_damMode || _damDraftMode)
            {
                if (label.StartsWith("Ha =", StringComparison.Ordinal)) finalKey = "dam_height_m";
                else if (label.StartsWith("t1 =", StringComparison.Ordinal)) finalKey = "crest_width_m";
                else if (label.StartsWith("He ", StringComparison.Ordinal)) finalKey = "effective_height_m";
            }
        }

        if (string.IsNullOrEmpty(finalKey) || finalVal <= 0)
        {
            return;
        }

        // 將「內嵌編輯輸入框」錨定在該圖素矩形下緣正中央（螢幕座標）
        var anchorScreen = new Point(hitRectScreen.Left + hitRectScreen.Width * 0.5, hitRectScreen.Bottom);

        _editableDims.Add(new EditableSectionDim(
            finalKey,
            label,
            Math.Round(finalVal, 3),
            "m",
            hitRectScreen,
            anchorScreen));
    }

    /// <summary>
    /// Scans from the last entry to the first, so when rects overlap, the most recently registered
    /// one wins. Returns -1 when no rect matches.
    /// </summary>
    private int HitTestEditableDim(Point screenPt)
    {
        // 具有浮動容差的碰撞：點進矩形內部直接返回索引
        for (var i = _editableDims.Count - 1; i >= 0; i--)
        {
            var rect = _editableDims[i].HitRectScreen;
            // Rect is a value type, so this inflates a copy and leaves the stored rect untouched.
            // A 40×12 rect is tested as 46×18.
            rect.Inflate(3, 3); // 3px 磁吸容差
            if (rect.Contains(screenPt))
            {
                return i;
            }
        }
        return -1;
    }

    private void OpenInlineFormulaForDim(EditableSectionDim dim)
    {
        // The local geometry is updated before the event fires, so handlers run after the section
        // has been reloaded with the new value.
        _inlineFormulaPopup.Open(this, dim, (d, newVal, rawExpr) =>
        {
            ApplyLocalStructuralDimPreview(d.Key, newVal);
            InlineDimensionCommitted?.Invoke(d, newVal, rawExpr);
        });
    }

    /// <summary>
    /// 即時同步更新本地端幾何狀態。
    /// </summary>
    private void ApplyLocalStructuralDimPreview(string key, double newVal)
    {
        // The branches are checked in the order culvert, tank, channel, and the first active mode
        // with a spec wins. An unrecognised key reloads the section with unchanged values. Wall
        // and dam keys fall through to a repaint only.
        if (_culvertMode && _culvertSpec != null)
        {
            // The tuple order is name, clear width, clear height, wall, top slab, bottom slab,
            // cover, matching the LoadCulvertSection parameters. Values pass through its minimum
            // clamps, so a clear_width_m of 0.2 becomes 0.4.
            var (n, cw, ch, wt, tt, bt, cv) = _culvertSpec.Value;
            (double cw2, double ch2, double wt2, double tt2, double bt2, double cv2) =
                key switch
                {
                    "clear_width_m" => (newVal, ch, wt, tt, bt, cv),
                    "clear_height_m" => (cw, newVal, wt, tt, bt, cv),
                    "wall_m" => (cw, ch, newVal, tt, bt, cv),
                    "top_slab_m" => (cw, ch, wt, newVal, bt, cv),
                    "bottom_slab_m" => (cw, ch, wt, tt, newVal, cv),
                    "cover_m" => (cw, ch, wt, tt, bt, newVal),
                    _ => (cw, ch, wt, tt, bt, cv)
                };
            LoadCulvertSection(n, cw2, ch2, wt2, tt2, bt2, cv2);
            return;
        }

        if (_tankMode && _tankSpec != null)
        {
            // extra is passed back to LoadTankSection unchanged; only the four listed keys edit
            // the spec.
            var (n, w, h, ww, wb, extra) = _tankSpec.Value;
            (double w2, double h2, double ww2, double wb2) =
                key switch
                {
                    "width_m" => (newVal, h, ww, wb),
                    "height_m" => (w, newVal, ww, wb),
                    "wall_m" => (w, h, newVal, wb),
                    "base_m" => (w, h, ww, newVal),
                    _ => (w, h, ww, wb)
                };
            LoadTankSection(n, w2, h2, ww2, wb2, extra);
            return;
        }

        if (_channelMode && _channelSpec != null)
        {
            // side and rest pass through unchanged; only bottom width, depth and lining thickness
            // are editable here.
            var (n, bw, d, side, lin, rest) = _channelSpec.Value;
            (double bw2, double d2, double lin2) =
                key switch
                {
                    "bottom_width_m" => (newVal, d, lin),
                    "ditch_depth_m" => (bw, newVal, lin),
                    "lining_thickness_m" => (bw, d, newVal),
                    _ => (bw, d, lin)
                };
            LoadChannelSection(n, bw2, d2, side, lin2, rest);
            return;
        }

        // 其他模式：僅觸發螢幕重繪
        InvalidateVisual();
    }

    /// <summary>
    /// [供測試] 以編輯鍵或顯示標籤子字串鎖定可編輯尺寸，並返回是否找到。
    /// </summary>
    public bool SimulateHoverEditableDimForTest(string keyOrLabel)
    {
        // Matches an exact key ignoring case, or a case-insensitive substring of the label.
        // FindIndex returns the first match in list order, unlike the hit test, which prefers the
        // last. A miss stores -1, which clears the hover.
        var idx = _editableDims.FindIndex(d =>
            string.Equals(d.Key, keyOrLabel, StringComparison.OrdinalIgnoreCase) ||
            d.DisplayLabel.Contains(keyOrLabel, StringComparison.OrdinalIgnoreCase));
        _hoveredEditableDimIdx = idx;
        RenderOverlay();
        return idx >= 0;
    }

    /// <summary>
    /// [供測試] 以自訂算式寫入目標編輯圖素，並同步觸發幾何重繪。
    /// </summary>
    public bool CommitInlineDimExpressionForTest(string keyOrLabel, string expression, out double evaluatedValue)
    {
        // Returns false, with evaluatedValue possibly set by TryEvaluate, when no dimension
        // matches, the expression fails to evaluate, or the result is zero or less. On success it
        // follows the same preview-then-event order as the popup callback.
        evaluatedValue = 0;
        var idx = _editableDims.FindIndex(d =>
            string.Equals(d.Key, keyOrLabel, StringComparison.OrdinalIgnoreCase) ||
            d.DisplayLabel.Contains(keyOrLabel, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return false;
        var dim = _editableDims[idx];

        // 以 EngineeringInput.TryEvaluate 求值
        if (!EngineeringInput.TryEvaluate(expression, dim.Unit, false,
            out evaluatedValue, out _, out _) || evaluatedValue <= 0) return false;

        ApplyLocalStructuralDimPreview(dim.Key, evaluatedValue);
        InlineDimensionCommitted?.Invoke(dim, evaluatedValue, expression);
        return true;
    }

    public void LoadCulvertSection(string name, double clearW, double clearH, double wallT = 0.3, double topSlabT = 0.3, double botSlabT = 0.35, double coverM = 1.2)
    {
        // Clear runs first, so the culvert mode and spec set after it are not wiped.
        Clear();
        _culvertMode = true;
        // Minimums: clear width and height 0.4, wall and top slab 0.12, bottom slab 0.15, cover 0.
        _culvertSpec = (name, Math.Max(0.4, clearW), Math.Max(0.4, clearH), Math.Max(0.12, wallT),
            Math.Max(0.12, topSlabT), Math.Max(0.15, botSlabT), Math.Max(0, coverM));
        _title = SectionViewText.CulvertTitle(name);
        var spec = _culvertSpec.Value;
        // Outer width is the clear width plus two walls. Outer height is the clear height plus top
        // slab, bottom slab and cover.
        var outerW = spec.Item2 + 2 * spec.Item4;
        var outerH = spec.Item3 + spec.Item5 + spec.Item6 + spec.Item7;
        // With clear 2×2 and default thicknesses, outerW = 2.6 and outerH = 3.85. The rect then
        // starts at (-2.99, -1.7325) with size 5.98×6.7375, so the horizontal extent is centred on
        // x = 0.
        _w = _view = new Rect(-outerW * 1.15, -outerH * 0.45, outerW * 2.3, outerH * 1.75);
        InvalidateVisual();
    }

    private void DetectGridBoundaryAndFilter(JsonElement s)
    {
        // The min_slip_* keys take precedence over the shorter names, and negative values clamp to
        // 0. When Opt yields nothing for either key, the field keeps its earlier value.
        if (Opt(s, "min_slip_depth_m") is { } d)
            _minSlipDepthFilterM = Math.Max(0, d);
        else if (Opt(s, "min_depth_m") is { } d2)
            _minSlipDepthFilterM = Math.Max(0, d2);
        if (Opt(s, "min_slip_volume_m3") is { } m3)
            _minSlipVolumeFilterM3 = Math.Max(0, m3);
        else if (Opt(s, "min_volume_m3") is { } m32)
            _minSlipVolumeFilterM3 = Math.Max(0, m32);

        // Reset before recomputing, so a hit from an earlier result does not persist.
        _gridBoundaryHit = false;
        _gridBoundaryHitCenter = null;
        _gridBoundaryWarning = "";

        var flag = false;
        string? center = null;
        // flag and center pass by reference through the root, the "governing" object and each
        // "analyses" array item, so any of these sources can set the flag.
        FlagFromSource(s, ref flag, ref center);
        if (s.TryGetProperty("governing", out var gov))
            FlagFromSource(gov, ref flag, ref center);
        if (s.TryGetProperty("analyses", out var anal) && anal.ValueKind == JsonValueKind.Array)
            foreach (var item in anal.EnumerateArray())
                FlagFromSource(item, ref flag, ref center);

        Point? pt = null;
        // The reference centre is chosen in order: a governing surface, then a surface of kind
        // "圓弧格網搜尋", then any surface that has a centre.
        var reference = _surfs.FirstOrDefault(sf => sf.Center is not null && sf.Governing)
                        ?? _surfs.FirstOrDefault(sf => sf.Center is not null && sf.Kind == "圓弧格網搜尋")
                        ?? _surfs.FirstOrDefault(sf => sf.Center is not null);
        if (reference?.Center is { } rc)
            pt = rc;
        else if (_grid.Count > 0)
        {
            // Without a reference, the grid node with the lowest finite Fs is used. For Fs values
            // 1.4, NaN and 1.2, the 1.2 node is chosen. Ties keep the earlier node because the
            // comparison is strict.
            var best = double.PositiveInfinity;
            foreach (var g in _grid)
                if (g.Fs.HasValue && double.IsFinite(g.Fs.Value) && g.Fs.Value < best)
                {
                    best = g.Fs.Value;
                    pt = new Point(g.X, g.Z);
                }
        }

        var atBoundary = false;
        if (pt is { } p && _grid.Count > 0)
        {
            // Stored axis arrays are preferred; otherwise distinct node coordinates rounded to six
            // decimals are sorted.
            var gxsSorted = _gridXs.Length > 0 ? _gridXs
                : _grid.Select(g => Math.Round(g.X, 6)).Distinct().OrderBy(v => v).ToArray();
            var gzsSorted = _gridZs.Length > 0 ? _gridZs
                : _grid.Select(g => Math.Round(g.Z, 6)).Distinct().OrderBy(v => v).ToArray();
            // An axis needs at least two distinct values to be tested, so a single-column grid
            // never triggers on X.
            if (gxsSorted.Length > 1)
            {
                // The tolerance is 1e-4 of the span, with a floor of 1e-4. For x from 10 to 30 it
                // is 0.002, so a centre at 10.001 counts as on the boundary.
                var eps = Math.Max(1e-4, (gxsSorted[^1] - gxsSorted[0]) * 1e-4);
                if (p.X <= gxsSorted[0] + eps || p.X >= gxsSorted[^1] - eps)
                    atBoundary = true;
            }
            if (gzsSorted.Length > 1)
            {
                var eps = Math.Max(1e-4, (gzsSorted[^1] - gzsSorted[0]) * 1e-4);
                if (p.Y <= gzsSorted[0] + eps || p.Y >= gzsSorted[^1] - eps)
                    atBoundary = true;
            }
        }

        // _gridBoundaryHitCenter can stay null when a source flag triggers but no centre could be
        // found.
        if (flag || atBoundary)
        {
            _gridBoundaryHit = true;
            _gridBoundaryHitCenter = pt;
            _gridBoundaryWarning = SectionViewText.GridBoundaryHitWarning;
        }
    }

    private void DrawSlipFilterBand(DrawingContext dc)
    {
        // Nothing is drawn when the ground has fewer than two points or both thresholds are at or
        // below 0.001.
        if (_ground.Length < 2 || (_minSlipDepthFilterM <= 0.001 && _minSlipVolumeFilterM3 <= 0.001))
            return;
        DrawnLayers.Add("filter_band");
        var x0 = _ground[0].X;
        var x1 = _ground[^1].X;
        if (x1 - x0 <= 0.0001) return;

        var orange = OrangeBrush;
        var fillBrush = CanvasThemePalette.Brush(68, 0xFF, 0xB3, 0x00);
        var gridPen = new Pen(CanvasThemePalette.Brush(85, 0xEF, 0x6C, 0x00), 0.9);

        if (_minSlipDepthFilterM > 0.001)
        {
            // The band is a closed polygon that runs forward along the ground in 160 segments and
            // back along the ground minus the depth. Over an 80 m span, each step is 0.5 m.
            const int n = 160;
            var outer = new StreamGeometry();
            var innerV = new StreamGeometry();
            using (var g = outer.Open())
            {
                g.BeginFigure(ToScreen(x0, At(_ground, x0)), true, true);
                for (var i = 1; i <= n; i++)
                {
                    var x = x0 + (x1 - x0) * i / n;
                    g.LineTo(ToScreen(x, At(_ground, x)), true, false);
                }
                for (var i = n; i >= 0; i--)
                {
                    var x = x0 + (x1 - x0) * i / n;
                    g.LineTo(ToScreen(x, At(_ground, x) - _minSlipDepthFilterM), true, false);
                }
            }
            // Open polyline tracing only the lower edge, which is drawn dashed after the fill.
            using (var g = innerV.Open())
            {
                g.BeginFigure(ToScreen(x0, At(_ground, x0) - _minSlipDepthFilterM), false, false);
                for (var i = 1; i <= n; i++)
                {
                    var x = x0 + (x1 - x0) * i / n;
                    g.LineTo(ToScreen(x, At(_ground, x) - _minSlipDepthFilterM), true, false);
                }
            }
            dc.DrawGeometry(fillBrush, null, outer);
            const int vn = 28;
            // i runs from 1 to 27, so 27 interior verticals are drawn and both ends are skipped.
            for (var i = 1; i < vn; i++)
            {
                var x = x0 + (x1 - x0) * i / vn;
                var ztop = At(_ground, x);
                dc.DrawLine(gridPen, ToScreen(x, ztop), ToScreen(x, ztop - _minSlipDepthFilterM));
            }
            dc.DrawGeometry(null, new Pen(orange, 1.7) { DashStyle = DashStyles.Dash }, innerV);
        }

        // The label sits 45% of the way across, at mid-depth of the band, or 0.35 below the ground
        // when only the volume filter is set.
        var mx = x0 + (x1 - x0) * 0.45;
        var mz = At(_ground, mx) - (_minSlipDepthFilterM > 0.001 ? _minSlipDepthFilterM * 0.5 : 0.35);
        var labelPt = ToScreen(mx, mz);
        var label = _minSlipDepthFilterM > 0.001 && _minSlipVolumeFilterM3 > 0.001
            ? SectionViewText.FilterBandBoth(_minSlipDepthFilterM, _minSlipVolumeFilterM3)
            : _minSlipDepthFilterM > 0.001
                ? SectionViewText.FilterBandDepthOnly(_minSlipDepthFilterM)
                : SectionViewText.FilterVolumeOnly(_minSlipVolumeFilterM3);
        var ftxt = Text(label, 10, orange, bold: true);
        var box = new Rect(labelPt.X - ftxt.Width / 2 - 6, labelPt.Y - ftxt.Height / 2 - 2, ftxt.Width + 12, ftxt.Height + 4);
        var bg = IsDarkCanvas
            ? CanvasThemePalette.Brush(232, 0x29, 0x1F, 0x12)
            : CanvasThemePalette.Brush(232, 0xFF, 0xF8, 0xE1);
        dc.DrawRoundedRectangle(bg, new Pen(orange, 1), box, 4, 4);
        dc.DrawText(ftxt, new Point(box.X + 6, box.Y + 2));
        // The label text is also appended to _notes each time the band is drawn.
        _notes.Add(label);
    }

    private void DrawGridBoundaryWarningFrame(DrawingContext dc)
    {
        if (!_gridBoundaryHit) return;

        Rect? abg = null;
        // Grid axis extents take priority over _searchRect. An axis narrower than 0.001 is widened
        // by 0.4 on each side, giving a 0.8-wide frame.
        if (_gridXs.Length >= 1 && _gridZs.Length >= 1)
        {
            var bgx0 = _gridXs[0];
            var bgx1 = _gridXs[^1];
            var bgz0 = _gridZs[0];
            var bgz1 = _gridZs[^1];
            if (bgx1 - bgx0 < 0.001) { bgx0 -= 0.4; bgx1 += 0.4; }
            if (bgz1 - bgz0 < 0.001) { bgz0 -= 0.4; bgz1 += 0.4; }
            abg = new Rect(bgx0, bgz0, bgx1 - bgx0, bgz1 - bgz0);
        }
        else if (_searchRect is { } sr_meta && sr_meta.Width > 0 && sr_meta.Height > 0)
        {
            abg = sr_meta;
        }

        var redBrush = new SolidColorBrush(IsDarkCanvas
            ? Color.FromRgb(0xFF, 0x8A, 0x65)
            : Color.FromRgb(0xD8, 0x43, 0x15));

        if (abg is { } abgr)
        {
            // Opposite corners are converted and then normalised with Min/Abs, so the rect is
            // valid whatever the screen axis direction. Each side is at least 6 px.
            var wp1 = ToScreen(abgr.X, abgr.Bottom);
            var wp2 = ToScreen(abgr.Right, abgr.Y);
            var metaRect = new Rect(
                Math.Min(wp1.X, wp2.X),
                Math.Min(wp1.Y, wp2.Y),
                Math.Max(6, Math.Abs(wp2.X - wp1.X)),
                Math.Max(6, Math.Abs(wp2.Y - wp1.Y)));
            // A wide translucent stroke is drawn first, then a dashed outline on top of the same
            // rect.
            dc.DrawRectangle(CanvasThemePalette.Brush(22, 0xFF, 0x3D, 0x00),
                new Pen(CanvasThemePalette.Brush(92, 0xFF, 0x57, 0x22), 6.5), metaRect);
            dc.DrawRectangle(null, new Pen(redBrush, 2.6)
            {
                DashStyle = DashStyles.Dash
            }, metaRect);
        }

        if (_gridBoundaryHitCenter is { } bhc)
        {
            // The marker is an outer ring of radius 11.5 and a filled dot of radius 4.2. The tag
            // starts 12 px to the right and is centred vertically on the point.
            var sp = ToScreen(bhc.X, bhc.Y);
            dc.DrawEllipse(CanvasThemePalette.Brush(55, 0xFF, 0x3D, 0x00), new Pen(redBrush, 2.2), sp, 11.5, 11.5);
            dc.DrawEllipse(redBrush, new Pen(HandleFillBrush, 1.3), sp, 4.2, 4.2);
            var ctag = Text(SectionViewText.BoundaryHitCenter, 10, redBrush, bold: true);
            Halo(dc, ctag, new Point(sp.X + 12, sp.Y - ctag.Height / 2));
        }
    }

    private void DrawGridBoundaryBanner(DrawingContext dc)
    {
        if (!_gridBoundaryHit) return;
        var gbLine = SectionViewText.GridBoundaryHitWarning;
        var warnColor = IsDarkCanvas
            ? CanvasThemePalette.Brush(0xFF, 0xAB, 0x91)
            : CanvasThemePalette.Brush(0xBF, 0x36, 0x0C);
        var warnStroke = IsDarkCanvas
            ? CanvasThemePalette.Brush(0xFF, 0x70, 0x43)
            : CanvasThemePalette.Brush(0xFF, 0x57, 0x22);
        var warnBg = IsDarkCanvas
            ? CanvasThemePalette.Brush(242, 44, 21, 18)
            : CanvasThemePalette.Brush(242, 251, 233, 231);
        var gbTxt = Text(gbLine, 11.5, warnColor, bold: true);
        const double bannerY = 40;
        // The banner top is 78 in draft mode and 46 otherwise, with a fixed left edge at 62 and
        // 9/4 px text padding.
        var topOffset = bannerY + (_isDraft ? 38 : 3 + 3);
        var gbBox = new Rect(62, topOffset, gbTxt.Width + 18, gbTxt.Height + 8);
        dc.DrawRoundedRectangle(warnBg, new Pen(warnStroke, 1.6), gbBox, 5, 5);
        dc.DrawText(gbTxt, new Point(gbBox.X + 9, gbBox.Y + 4));
        // As with the filter label, the warning line is appended to _notes on each draw.
        _notes.Add(gbLine);
    }
}
