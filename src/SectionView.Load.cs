/*
 * Fills the section view from one of three sources and then sets the home rectangle _w and the
 * current view _view. The first source is a slope result JSON with ground, layers, regions,
 * supports, slip surfaces, slices, support forces, centre grid and seepage equipotentials. The
 * other two are a wall body list and a dam description. Each loader starts with Clear and ends
 * with InvalidateVisual. Frame, ToScreen and ToWorld map between world and screen from _view, the
 * control size, the margins and _vex, and zoom and pan change only _view, bounded by _w. A left
 * click is routed in priority order: ruler, editable dimension, edit handles, double-click reset,
 * Ctrl box select, and finally pan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 单个工况的结果断面 (P7_13)：按结果 JSON 里的几何结构化数据绘制 —— 地面线、土层界面、
/// 各安全系数试算中心处的最危险滑动面（GLE 用弯曲圆弧）、反算临界圆心网格 + 最危险圆心、
/// 安全系数图例和临界值。右键保存 PNG / 复制。
/// </summary>
public sealed partial class SectionView : FrameworkElement
{
    /// <summary>
    /// Required members are read with GetProperty, which throws if they are absent. _ground is
    /// loaded first because the surface clipping, the governing ordering and the view bounds below
    /// all read it.
    /// </summary>
    public void Load(System.Text.Json.JsonElement? slope)
    {
        Clear();
        // A null or non-object argument leaves the view cleared and just redraws an empty control.
        if (slope is not { ValueKind: JsonValueKind.Object } doc) { InvalidateVisual(); return; }
        var sec = doc.GetProperty("section");
        _ground = Pts(sec.GetProperty("ground"));
        // Each layer_bottoms entry is a two-element array: element 0 is the layer name and element
        // 1 is its point list.
        foreach (var L in sec.GetProperty("layer_bottoms").EnumerateArray())
            _layers.Add((L[0].GetString() ?? "", Pts(L[1])));
        if (sec.TryGetProperty("base_layer", out var bl) && bl.ValueKind == JsonValueKind.String) _base = bl.GetString();
        if (sec.TryGetProperty("water_table", out var wtE) && wtE.ValueKind == JsonValueKind.Array) _water = Pts(wtE);
        if (sec.TryGetProperty("hatches", out var hatches) && hatches.ValueKind == JsonValueKind.Array)
            foreach (var item in hatches.EnumerateArray()) _hatches.Add(item.GetString() ?? "soil");
        if (sec.TryGetProperty("regions", out var regions) && regions.ValueKind == JsonValueKind.Array)
            foreach (var r in regions.EnumerateArray())
            {
                var rigid = r.GetProperty("rigid").GetBoolean();
                // A missing or empty hatch falls back by material: "concrete" for rigid regions,
                // "soil" otherwise.
                string hatch = r.TryGetProperty("hatch", out var hatchE) && hatchE.GetString() is { Length: > 0 } hatchText
                    ? hatchText
                    : (rigid ? "concrete" : "soil");
                _regions.Add((r.GetProperty("name").GetString() ?? "", Pts(r.GetProperty("polygon")), rigid, hatch));
            }
        if (sec.TryGetProperty("supports", out var supsE) && supsE.ValueKind == JsonValueKind.Array)
            foreach (var (s, k) in supsE.EnumerateArray().Select((x, i) => (x, i)))
            {
                var head = s.GetProperty("head");
                var end = s.GetProperty("end");
                var kind = s.GetProperty("kind").GetString() ?? "";
                // An unnamed support gets its KindLabel text plus its 1-based position in the
                // array, so the entry at index 2 is labelled "<label> 3".
                var name = s.TryGetProperty("name", out var nmE) && nmE.GetString() is { Length: > 0 } nmText
                    ? nmText
                    : $"{KindLabel(kind)} {k + 1}";
                // Bond length is kept only for kind "anchor", and is 0 when that field is absent;
                // every other kind stores 0.
                _supports.Add(new SupportDef(name, kind, new Point(head[0].GetDouble(), head[1].GetDouble()),
                               new Point(end[0].GetDouble(), end[1].GetDouble()),
                               kind == "anchor" ? (Opt(s, "bond_length_m") ?? 0) : 0));
            }
        _minFs = doc.GetProperty("min_fs").GetDouble();
        var gov = doc.GetProperty("governing");
        var gke = gov.GetProperty("kind").GetString() ?? "";
        var gfs = gov.GetProperty("fs").GetDouble();
        foreach (var a in doc.GetProperty("analyses").EnumerateArray())
        {
            var s = new Surf
            {
                Kind = a.GetProperty("kind").GetString() ?? "",
                Method = a.GetProperty("method").GetString() ?? "",
                Fs = a.GetProperty("fs").GetDouble(),
                Acceptable = a.GetProperty("acceptable").GetBoolean(),
            };
            // A surface counts as governing when its kind equals the governing kind and its fs
            // matches to within 1e-12. Identical analyses could all match, and the later
            // FirstOrDefault then picks the first one.
            s.Governing = s.Kind == gke && Math.Abs(s.Fs - gfs) < 1e-12;
            var surf = Pts(a.GetProperty("surface"));
            var outPts = new List<Point>();
            // Densifies the polyline into 20 steps per segment, skipping j = 0 after the first
            // segment so shared vertices are not duplicated. Three input points give 21 + 20 = 41
            // candidates.
            for (var k = 1; k < surf.Length; k++)
                for (var j = 0; j <= 20; j++)
                    if (k <= 1 || j != 0)
                    {
                        var p = new Point(surf[k - 1].X + (surf[k].X - surf[k - 1].X) * j / 20.0,
                                          surf[k - 1].Y + (surf[k].Y - surf[k - 1].Y) * j / 20.0);
                        // A candidate is kept only if its Y is at most At(_ground, p.X) + 1e-6 and
                        // its X lies between the first and last ground X.
                        if (p.Y <= At(_ground, p.X) + 1e-6 && p.X >= _ground[0].X && p.X <= _ground[^1].X)
                            outPts.Add(p);
                    }
            s.Pts = outPts.ToArray();
            if (a.TryGetProperty("circle", out var ci) && ci.ValueKind == JsonValueKind.Object)
            {
                s.Center = new Point(ci.GetProperty("xc").GetDouble(), ci.GetProperty("zc").GetDouble());
            }
            // A surface with fewer than two kept points is discarded. If that happens to the
            // governing one, _govPts ends up empty.
            if (s.Pts.Length >= 2) _surfs.Add(s);
        }
        if (gov.TryGetProperty("slices", out var slicesE) && slicesE.ValueKind == JsonValueKind.Array)
            foreach (var sE in slicesE.EnumerateArray())
                _slices.Add(new Slice(
                    sE.GetProperty("x_l").GetDouble(),
                    sE.GetProperty("x_r").GetDouble(),
                    sE.GetProperty("z_base").GetDouble(),
                    sE.GetProperty("z_top").GetDouble(),
                    sE.GetProperty("alpha_deg").GetDouble(),
                    sE.GetProperty("weight_kn").GetDouble(),
                    sE.GetProperty("pore_kn").GetDouble(),
                    sE.GetProperty("normal_eff_kn").GetDouble(),
                    sE.GetProperty("shear_kn").GetDouble(),
                    sE.GetProperty("strength_kn").GetDouble(),
                    sE.TryGetProperty("soil", out var soilE) ? soilE.GetString() ?? "" : "",
                    Opt(sE, "e_left_kn"), Opt(sE, "e_right_kn"),
                    Opt(sE, "x_left_kn"), Opt(sE, "x_right_kn"),
                    Opt(sE, "support_kn") ?? 0.0));
        // _govPts is the governing surface sorted by X. _facingRight is false only when its left
        // end is lower than its right end, and true when fewer than two points exist.
        var govSurf = _surfs.FirstOrDefault(x => x.Governing);
        _govPts = govSurf == null ? Array.Empty<Point>() : govSurf.Pts.OrderBy(p => p.X).ToArray();
        _facingRight = !(_govPts.Length >= 2 && _govPts[0].Y < _govPts[^1].Y);
        // 最危险滑动面上各支护的受力
        if (gov.TryGetProperty("supports", out var supF) && supF.ValueKind == JsonValueKind.Array)
            foreach (var a in supF.EnumerateArray())
                _acts.Add(new SupportAct(
                    a.GetProperty("name").GetString() ?? "", a.GetProperty("crossed").GetBoolean(),
                    new Point(a.GetProperty("x").GetDouble(), a.GetProperty("z").GetDouble()),
                    a.GetProperty("force_kn_per_m").GetDouble(),
                    a.GetProperty("mode").GetString() ?? "", a.GetProperty("governing").GetString() ?? "",
                    a.GetProperty("t_s_kn").GetDouble(), a.GetProperty("t_n_kn").GetDouble()));
        // fs and r are optional per grid node and stay null when missing.
        if (doc.TryGetProperty("grid_fs", out var gr) && gr.ValueKind == JsonValueKind.Array)
            foreach (var g in gr.EnumerateArray())
                _grid.Add((g.GetProperty("xc").GetDouble(), g.GetProperty("zc").GetDouble(),
                           Opt(g, "fs"), Opt(g, "r")));
        // Runs only after surfaces, slices, support forces and the grid are all loaded.
        BuildTrialEnvelopeCache();
        if (doc.TryGetProperty("seepage_fem", out var femE) && femE.ValueKind == JsonValueKind.Object
            && femE.TryGetProperty("equipotentials", out var femEqE) && femEqE.ValueKind == JsonValueKind.Array)
            foreach (var eq in femEqE.EnumerateArray())
            {
                var head = eq.GetProperty("head_m").GetDouble();
                var levelLines = new List<Point[]>();
                if (eq.TryGetProperty("lines", out var linesE) && linesE.ValueKind == JsonValueKind.Array)
                    foreach (var lineE in linesE.EnumerateArray())
                    {
                        var line = Pts(lineE);
                        if (line.Length >= 2) levelLines.Add(line);
                    }
                // A head level is stored only if at least one of its lines has two or more points.
                if (levelLines.Count > 0) _femEquipotentials.Add((head, levelLines));
            }
        BuildSafetyMap();
        // The view bounds below read _gridXs and _gridZs, so the bounds must be computed after
        // these calls.
        DetectGridBoundaryAndFilter(doc);
        // The title is built as name（stage／case）.
        _title = $"{doc.GetProperty("name").GetString()}（{doc.GetProperty("stage").GetString()}／{doc.GetProperty("case").GetString()}）";
        // 视图：地面 + 一切主体对象（岩土线/构件/滑动面），再留白裁剪。
        var xMin = _ground.Min(p => p.X); var xMax = _ground.Max(p => p.X);
        var yTop = _ground.Max(p => p.Y); var zLo = _ground.Min(p => p.Y);
        // zLo drops to the lowest point of the ground, surfaces, layer bottoms and support ends.
        // Example: ground Y 10–30 and lowest surface at 5 give span 25, zLo = 5 − max(2, 3) = 2,
        // and hi = 30 + max(2, 4.5) = 34.5.
        foreach (var s in _surfs) zLo = Math.Min(zLo, s.Pts.Min(p => p.Y));
        foreach (var L in _layers) { var b = L.Item2; zLo = Math.Min(zLo, b.Min(p => p.Y)); }
        foreach (var sup in _supports) zLo = Math.Min(zLo, Math.Min(sup.Head.Y, sup.End.Y));
        var span = Math.Max(yTop - zLo, 2.0);
        zLo -= Math.Max(2.0, span * 0.12);
        var hi = yTop + Math.Max(2.0, span * 0.18);
        // Only centres below yTop + 0.8·span raise the top, to centre + 0.05·span. Higher centres
        // are left out of the view.
        foreach (var s in _surfs) if (s.Center is Point c && c.Y < yTop + span * 0.8) hi = Math.Max(hi, c.Y + span * 0.05);
        // The grid widens the view only when its top row is within yTop + 2.5·span. _gridXs and
        // _gridZs are read as first = minimum and last = maximum, and the padding is 3% of the
        // ground width on each side.
        if (_gridXs.Length >= 2 && _gridZs.Length >= 2 && _gridZs[^1] <= yTop + span * 2.5)
        {
            var gsp = Math.Max(xMax - xMin, 1.0);
            xMin = Math.Min(xMin, _gridXs[0] - gsp * 0.03);
            xMax = Math.Max(xMax, _gridXs[^1] + gsp * 0.03);
            hi = Math.Max(hi, _gridZs[^1] + span * 0.06);
        }
        // _w is the home view restored by ResetView and used as the reference width for ZoomAt's
        // limits.
        _w = _view = new Rect(xMin, zLo, xMax - xMin, hi - zLo);
        InvalidateVisual();
    }

    /// <summary>挡墙：主体为折线体列表，工况数据另存；主体无滑弧 / 土条（P6_20）；视图：主体包络 + 留白。</summary>
    public void LoadWall(string title, IEnumerable<(Point[] Poly, bool Rigid, string Hatch)> bodies, System.Text.Json.JsonElement wallCase)
    {
        // Bodies with fewer than three points are dropped before the envelope is computed.
        Clear();
        _wallMode = true;
        _wallBodies.AddRange(bodies.Where(b => b.Poly.Length >= 3).Select(b => (b.Poly, !b.Rigid, b.Hatch)));
        // Clone keeps the element usable after its source JsonDocument is disposed.
        _wallCase = wallCase.Clone();
        _title = title;
        // With no usable body no view rectangle is set; only the title and the case are kept.
        if (_wallBodies.Count == 0) { InvalidateVisual(); return; }
        var x0 = _wallBodies.Min(b => b.Pts.Min(p => p.X));
        var x1 = _wallBodies.Max(b => b.Pts.Max(p => p.X));
        var z1 = _wallBodies.Max(b => b.Pts.Max(p => p.Y));
        // z0 never goes above 0, so the view always reaches the base level.
        var z0 = Math.Min(0, _wallBodies.Min(b => b.Pts.Min(p => p.Y)));
        var w = Math.Max(x1 - x0, 1.0);           // 挡墙宽
        // 包络：墙体四周留白
        _w = _view = new Rect(x0 - 0.6 * w, z0 - 0.9 * z1, w * 2.4 + 0.6 * w, z1 * 2.05 - z0);
        InvalidateVisual();
    }

    /// <summary>坝体简图：按坝体尺寸、地基与水位确定视图范围。</summary>
    public void LoadDam(string title, JsonElement body, JsonElement damCase)
    {
        Clear();
        _damMode = true;
        // Both elements are cloned so they remain valid after their source documents are released.
        _damBody = body.Clone();
        _damCase = damCase.Clone();
        _title = title;
        var b = body.GetProperty("body");
        var h = Num(b, "ha");
        var topW = Num(b, "t1");
        var usM = Num(b, "m1");
        var dsM = Num(b, "m2");
        // Example: ha 10, t1 5, m1 2 and m2 1.5 give fullBase 40, width 22 and drain 14.
        var fullBase = topW + (usM + dsM) * h;
        var width = Math.Max(0.55 * fullBase, 3.0);
        var drain = Math.Max(0.35 * fullBase, 2.5);
        var soil = Num(body.GetProperty("soil"), "tan_alpha");
        // A non-finite tan_alpha counts as 0. With tan 0.1 the example gives 10 + (15 + 22)·0.1 =
        // 13.7.
        var bottomX = h + (dsM * h + width) * (double.IsFinite(soil) ? soil : 0);
        var water = Num(body, "h_m");
        // With h_m 8 the top is max(13.7, 18) + 2.5 = 20.5, giving Rect(−54, −6, 76, 26.5).
        var top = Math.Max(bottomX, h + (double.IsFinite(water) ? water : 0)) + 0.25 * h;
        _w = _view = new Rect(-fullBase - drain, -0.6 * h, fullBase + drain + width, top + 0.6 * h);
        InvalidateVisual();
    }

    private static string KindLabel(string k) => SectionViewText.SupportKind(k);

    // ============ 比例因子（P7_17） ============
    /// <summary>快照 / 打印用的文字放大倍数（1 = 现状），限制在 0.5～3。
    /// <see cref="Text"/> 将文字尺寸乘它（上限为 38 × 倍数）。</summary>
    public double PresentationScale
    {
        get => _presentationScale;
        set
        {
            // Changes smaller than 1e-6 after clamping are ignored. Otherwise both the main
            // drawing and the overlay are refreshed.
            var v = Math.Clamp(value, 0.5, 3.0);
            if (Math.Abs(_presentationScale - v) < 1e-6) return;
            _presentationScale = v;
            InvalidateVisual();
            RenderOverlay();
        }
    }

    // ============ 通用：文字 / 比例因子 ============
    /// <summary>经文字缓存取得格式化文字：字号乘以放大倍数，上限为 38 × 倍数。</summary>
    private FormattedText Text(string s, double size, Brush b, bool bold = false) =>
        _texts.Get(this, s, Math.Min(size * _presentationScale, 38.0 * _presentationScale), b, bold);

    /// <summary>内部诊断：文字缓存的命中 / 未命中计数。</summary>
    internal (int Hits, int Misses) TextCacheStats => (_texts.Hits, _texts.Misses);

    // ============ 绘制 ============
    private static double NiceStep(double range, int target)
    {
        // Rounds range/target to 1, 2, 5 or 10 times a power of ten. Range 87 with target 5 gives
        // raw 17.4, mag 10, n 1.74, so the step is 20.
        var raw = range / target;
        var mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var n = raw / mag;
        return (n < 1.5 ? 1 : n < 3 ? 2 : n < 7 ? 5 : 10) * mag;
    }

    /// <summary>世界→屏幕：等比缩放（垂直夸大 _vex）；返回 (s, ox, oy)。</summary>
    private (double ppu, double ox, double oy) Frame()
    {
        var pw = ActualWidth - ML - MR;
        var ph = ActualHeight - 40.0 - 40.0;
        // One scale fits the view both across and down, with the vertical exaggeration included.
        // The leftover space is split evenly to centre the drawing inside the ML/MR and 40 px
        // margins.
        var s = Math.Min(pw / _view.Width, ph / (_view.Height * _vex));
        return (s, ML + (pw - _view.Width * s) / 2, 40.0 + (ph - _view.Height * _vex * s) / 2);
    }

    private Point ToScreen(double x, double z)
    {
        var (s, ox, oy) = Frame();
        // _view.Bottom is Y + Height, which is the highest world elevation, so larger z moves up
        // the screen.
        return new Point(ox + (x - _view.X) * s, oy + (_view.Bottom - z) * s * _vex);
    }

    private Point ToWorld(Point p)
    {
        var (s, ox, oy) = Frame();
        // This is the exact inverse of ToScreen and must change together with it.
        return new Point(_view.X + (p.X - ox) / s, _view.Bottom - (p.Y - oy) / (s * _vex));
    }

    // —— P6_21：视图平移缩放（鼠标滚轮围绕指针缩放 / 左键拖动 / 双击复位）——
    /// <summary>围绕世界坐标点 at 缩放（factor &lt;1 放大）；视图宽限于整断面的 2%～2000%。</summary>
    internal void ZoomAt(Point at, double factor)
    {
        if (_view.IsEmpty) return;
        // Keeps the world point at under the same screen position: each edge moves toward or away
        // from at by factor.
        var next = new Rect(at.X - (at.X - _view.X) * factor, at.Y - (at.Y - _view.Y) * factor,
                            _view.Width * factor, _view.Height * factor);
        // A zoom that would make the width below 2% or above 20× the home width is dropped, and
        // the view stays as it was.
        if (next.Width < _w.Width * 0.02 || next.Width > _w.Width * 20) return;   // 2%～2000%
        _view = next;
        InvalidateVisual();
    }

    internal void ResetView()
    {
        _view = _w;
        InvalidateVisual();
    }

    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        // Wheel up divides the view size by 1.25 (zoom in), and wheel down multiplies it by 1.25.
        ZoomAt(ToWorld(e.GetPosition(this)), e.Delta > 0 ? 1.0 / 1.25 : 1.25);
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        Focus();  // 取焦点以接收键盘操作
        var p = e.GetPosition(this);

        // —— P7_18：测量工具：首次点击定起点，再次点击定终点并计算；已有结果时单击重新开始。
        if (_rulerMode && !_view.IsEmpty)
        {
            var wm = ToWorld(p);
            // Ruler states: with no start, a click sets the start. With a start only, a click sets
            // the end and measures. With both set, a single click restarts, while a double click
            // replaces the end.
            if (_rulerStartWorld is null || (_rulerStartWorld is not null && _rulerEndWorld is not null && e.ClickCount == 1))
            {
                _rulerStartWorld = wm;
                _rulerEndWorld = null;
                LastRulerResult = null;
            }
            else
            {
                _rulerEndWorld = wm;
                LastRulerResult = CanvasRulerMath.MeasureSection(_rulerStartWorld!.Value, wm);
            }
            RenderOverlay();
            e.Handled = true;
            return;
        }

        // P7_23：单击可编辑的尺寸文字 → 打开内联公式编辑。
        var dimHit = HitTestEditableDim(p);
        // Only single clicks open the inline editor, so a double click on a dimension falls
        // through to the editing and reset handling.
        if (dimHit >= 0 && e.ClickCount == 1)
        {
            OpenInlineFormulaForDim(_editableDims[dimHit]);
            e.Handled = true;
            return;
        }

        if (_edit && !_view.IsEmpty)
        {
            // P7_14：双击线段 → 在中点插入顶点。
            if (e.ClickCount == 2)
            {
                // A segment hit reports its midpoint rounded to 2 decimals. With no hit, the click
                // falls through to the handle checks.
                var hit = FindSegmentHit(p);
                if (hit is { } sh)
                {
                    VertexInserted?.Invoke(sh.Kind, sh.Index, sh.Insert,
                        new Point(Math.Round(sh.MidW.X, 2), Math.Round(sh.MidW.Y, 2)));
                    e.Handled = true;
                    return;
                }
            }
            // 编辑态优先：命中搜索圆心 / 支护端点 / 顶点 / 墙体控制点则开始拖动，不移动视图
            foreach (var h in SearchHandles())
                if ((ToScreen(h.Pt.X, h.Pt.Y) - p).Length <= 8)
                { _dragSearch = h.Idx; _hoverAt = p; CaptureMouse(); return; }
            // Handles are tested in order: search centres, support ends, vertices (7 px radius),
            // then wall points (8 px). The first hit captures the mouse and ends handling.
            foreach (var (idx, isEnd, node) in SupportHandles())
                if ((ToScreen(node.X, node.Y) - p).Length <= 8)
                { _dragSup = (idx, isEnd); _hoverAt = p; CaptureMouse(); return; }
            foreach (var (kind, i, v, sp) in VertexHandles())
                if ((ToScreen(sp.X, sp.Y) - p).Length <= 7)
                { _dragV = (kind, i, v); CaptureMouse(); return; }
            foreach (var (key, w, value, _) in WallHandles())
                if ((ToScreen(w.X, w.Y) - p).Length <= 8)
                { _dragWall = (key, value); _hoverAt = p; CaptureMouse(); return; }
        }
        // A double click that hit nothing editable restores the home view.
        if (e.ClickCount == 2) { ResetView(); return; }
        // P7_23：Ctrl + 拖动：框选断面对象。
        if (!_view.IsEmpty && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
        {
            BeginSectionBoxSelect(e.GetPosition(this));
            CaptureMouse();
            return;
        }
        // The starting pointer position and a snapshot of the view are stored, so panning can be
        // measured against where the drag began.
        _drag = e.GetPosition(this);         // 左键拖动平移视图（P6_21）
        _dragView = _view;
        CaptureMouse();
    }
}
