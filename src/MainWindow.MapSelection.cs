/*
 * Connects the map to the parameter list. Measured geometry (lengths, slopes, watershed area)
 * becomes candidate parameter writes that the user confirms before they apply. Point drags are
 * committed together with the links attached to that point. The new-element dialog opens after
 * drawing. Elements are picked on the map by click, Ctrl/Shift toggle or box. Hits are resolved
 * against the working JSON: shape outlines first, then network ids mapped back to
 * `flood2d.network.<kind>.<i>` paths, then filled interiors. Multi-selection lives in
 * `_multiSelectedPrefixes` beside the single `_selPrefix`, and a set that shrinks to one item
 * falls back to single selection.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HydroStudio.Services;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// 把量到的長度（與坡度）換成寫回「長度＋成對坡度欄」的目標，讓使用者挑。
    /// <c>slope</c> null＝保持設計坡度不動（只改長度）。
    /// </summary>
    private List<GeoTarget> LengthSlopeTargets(double length, double? slope, string what)
    {
        var list = new List<GeoTarget>();
        // Path lookup for the pairing below; TryAdd keeps the first item when two params share a
        // path.
        var by   = new Dictionary<string, ParamItem>();
        foreach (var p in _allParams) by.TryAdd(p.Path, p);
        var lens = _allParams.Where(p => p.Kind == ParamKind.Number && Last(p.Path) == "length_m");
        foreach (var len in lens)
        {
            // Stem is the path minus its last segment, e.g. "a.b.length_m" gives "a.b", so the
            // slope field is searched as a sibling.
            var stem = len.Path[..len.Path.LastIndexOf('.')];
            // Prefers a numeric sibling "slope_pct" over "slope"; a non-numeric field under either
            // name counts as absent.
            var sp = by.TryGetValue(stem + ".slope_pct", out var s) && s.Kind == ParamKind.Number
                ? s : (by.TryGetValue(stem + ".slope", out var s2) && s2.Kind == ParamKind.Number ? s2 : null);
            if (sp is null) continue; // 沒有成對的坡度欄就別亂猜單位
            var pct      = sp.Path.EndsWith("_pct");
            var lv       = Math.Round(length, 2);
            // A percent field gets the fraction times 100 at 3 decimals, a plain field the
            // fraction at 5 decimals: 0.01234567 becomes 1.235 or 0.01235. A null slope, or one of
            // 1e-6 or less, leaves sv null, so only the length is written. The two flags in the
            // detail text tell "no slope given" apart from "slope too small".
            var sv       = slope is > 1e-6 ? Math.Round(pct ? slope.Value * 100.0 : slope.Value, pct ? 3 : 5) : (double?)null;
            var lpath    = len.Path;
            var spath    = sp.Path;
            var spVal    = Fmt(sp);
            var lenVal   = Fmt(len);
            // The closure writes the rounded values only when the user applies this target; length
            // first, then slope if there is one.
            list.Add(new GeoTarget(MapToolText.GroupLengthSlope,
                MapToolText.LengthSlopeTitle(len.Group, len.Label, lv, sv, pct),
                MapToolText.LengthSlopeDetail(what, len.Path, sp.Path, lenVal, spVal, sv is null && slope is null, sv is null && slope is not null),
                () => { SetNumber(lpath, lv); if (sv is double v) SetNumber(spath, v); },
                Path: lpath));
        }
        return list;

        // Current value shown with invariant culture and up to five decimals, or the Blank text
        // when the field has no number.
        string Fmt(ParamItem p) => p.HasNumber ? p.Number!.Value.ToString("0.#####", CultureInfo.InvariantCulture) : MapToolText.Blank;
    }

    private void SetNumber(string path, double v)
    {
        // Writes to the first param with this exact path; a missing or non-numeric path is ignored
        // without error.
        var p = _allParams.FirstOrDefault(x => x.Path == path);
        if (p is not null && p.Kind == ParamKind.Number) p.Number = v;
    }

    /// <summary>以一串點就地置換查表的內容。</summary>
    private void ReplaceTable(string path, IReadOnlyList<System.Windows.Point> pts)
    {
        var p = _allParams.FirstOrDefault(x => x.Path == path);
        // Only a Table param is replaced; any other kind or a missing path leaves everything
        // unchanged.
        if (p is null || p.Kind != ParamKind.Table) return;
        p.ReplaceRows(pts.Select(q => (q.X, q.Y)));
        _dupClosed.Remove(path); // 換過內容 → 清掉「已閉合」標記
    }

    /// <summary>
    /// 點位拖曳的提交：把 <c>prefix.0 / prefix.1</c> 兩欄一次寫回，並讓掛在這點上的
    /// 線改寫對應端點（否則起點拖了，流到 <c>from</c> 還指舊位置，等於沒拖）。
    /// </summary>
    private void MovePointParam(string key, System.Windows.Point w)
    {
        var by = new Dictionary<string, ParamItem>();
        foreach (var p in _allParams) by.TryAdd(p.Path, p);
        // Both coordinate fields must exist, otherwise the drag is dropped.
        if (!by.TryGetValue(key + ".0", out var a) || !by.TryGetValue(key + ".1", out var b)) return;
        // The old position is what FollowNode compares against; an unset coordinate counts as 0.
        var old = new System.Windows.Point(a.Number ?? 0.0, b.Number ?? 0.0);
        // Coordinate writes and endpoint updates sit in one BatchEdit scope, labelled with the
        // key, so they undo as one step.
        using (BatchEdit(MapToolText.UndoMove(key)))
        {
            a.Number = w.X; b.Number = w.Y;
            FollowNode(key, old, w, by);
        }
    }

    /// <summary>
    /// 繪完後要彈出「新增元素」對話框的共用前段：依 engine 提供的欄位建立預填好的對話框；
    /// 找不到該陣列或 engine 無法提供欄位時回 <c>null</c>。呼叫端自行 <c>ShowDialog</c>。
    /// </summary>
    internal NewElementDialog? DrawnElementDialog(string arrayPath,
        Dictionary<string, System.Text.Json.Nodes.JsonNode> presets,
        System.Text.Json.Nodes.JsonObject? fixedFields)
    {
        // The target must be a List param whose ArrayPath matches exactly; otherwise no dialog.
        var arr = _allParams.FirstOrDefault(p => p.Kind == ParamKind.List && p.ArrayPath == arrayPath);
        if (arr is null) return null;
        // The document snapshot is taken before the engine call; the engine gets the working text,
        // not this object.
        var doc = WorkingJson();
        var (env, jdoc) = EngineService.GetNewElementDoc(WorkingText(), arrayPath);
        using (jdoc)
        {
            if (!env.Ok)
            {
                SetStatus(MapToolText.CannotAdd(env.FormatError("")), Theme.Danger);
                return null;
            }
            // Cloned because jdoc is disposed when the using block ends, and a JsonElement cannot
            // outlive its JsonDocument.
            var fields = jdoc.RootElement.GetProperty("fields").Clone();
            return MakeNewElementDialog(arr, fields, doc, presets, fixedFields);
        }
    }

    /// <summary>
    /// 可替換的掛勾：<see cref="DrawHook"/> 接手工具帶回的 <c>(工具, 折點, 磁吸目標)</c>；
    /// <see cref="ElementDialogHook"/> 取代對話框的 <c>ShowDialog()</c>，回傳要新增的元素（null＝取消）。
    /// </summary>
    internal Action<MapView.Tool, IReadOnlyList<System.Windows.Point>,
        IReadOnlyList<MapView.SnapTarget>>? DrawHook { get; set; }
    internal Func<NewElementDialog, System.Text.Json.Nodes.JsonObject?>? ElementDialogHook { get; set; }

    /// <summary>在地圖上新增一個元素（預填可知欄位 —— 如型式 —— 再讓人補其餘）。</summary>
    private void AddDrawnElement(string arrayPath,
        Dictionary<string, System.Text.Json.Nodes.JsonNode> presets,
        System.Text.Json.Nodes.JsonObject? fixedFields)
    {
        var dlg = DrawnElementDialog(arrayPath, presets, fixedFields);
        if (dlg is null) return;
        // A set hook replaces ShowDialog entirely; without it, the result counts only when the
        // dialog returns true. A null result adds nothing.
        var node = ElementDialogHook is { } hook ? hook(dlg)
                                                 : (dlg.ShowDialog() == true ? dlg.Result : null);
        if (node is not null) AddElement(arrayPath, node);
    }

    /// <summary>
    /// 把量出來的流域物理量帶回參數：面積，以及最長流徑的長度與（有下降差時的）坡度。
    /// 先讓人挑要套用哪些，不靜默改寫水文假設。
    /// </summary>
    private void OnWatershedSync(object sender, RoutedEventArgs e)
    {
        // Without a watershed measurement on the map the button does nothing.
        if (Map.Watershed is not { } ws) return;
        // 和「套入點/形狀配色」一樣：量出來先拿給人看、套不套再點頭，不靜默改寫水文假設。
        var dlg = new GeometryApplyDialog(MapToolText.WatershedDialogTitle,
            WatershedSummary(ws), WatershedTargets(ws)) { Owner = this };
        // Only the targets the user ticked are applied, under a single undo label.
        if (dlg.ShowDialog() == true) ApplyTargets(dlg.Chosen, MapToolText.UndoWatershed);
    }

    /// <summary>一次流域量測的摘要文字。</summary>
    internal static string WatershedSummary(MapView.WatershedInfo ws)
        => MapToolText.WatershedSummary(ws.AreaHa, ws.LongestPathM, ws.DropM, ws.MeanSlopePct);

    internal List<GeoTarget> WatershedTargets(MapView.WatershedInfo ws)
    {
        // Hectares to square metres (×10000): 2.5 ha gives 25000 m².
        var list = AreaTargets(ws.AreaHa * 10000.0, MapToolText.WhatWatershedArea);
        if (ws.LongestPathM is { } lp && lp > 0.0)
            list.AddRange(LengthSlopeTargets(lp, ws.DropM / lp, MapToolText.WhatLongestPath));
        return list;
    }

    // ---- 地圖：選取 / 框選 / 流場診斷 ----
    internal int MultiSelectedCount => _multiSelectedPrefixes.Count;
    internal IReadOnlyList<string> MultiSelectedPrefixes => _multiSelectedPrefixes;

    /// <summary>
    /// Order matters: Alt with a flood result probes first; in the select tools, Shift/Ctrl toggles
    /// multi-selection, otherwise a plain click selects or clears.
    /// </summary>
    private void OnMapPicked(System.Windows.Point w)
    {
        MapHover.Text = MapToolText.PickedLocation(w.X, w.Y);
        // 按住 Alt：在流場上查水深/流速；不影響繪圖手勢。
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && Map.HasFlood)
        {
            ShowFloodProbeAt(w, openWindow: false);
            return;
        }
        // 點空白取消目前選取（選取模式下「點哪選哪 / 點空白取消」），方便看全貌
        if (Map.ActiveTool is MapView.Tool.Select or MapView.Tool.BoxSelect)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // 多選：點一下加入/移除
                ToggleSelectAtMap(Map.WorldToScreen(w));
                return;
            }
            var prefix = SelectAtMap(Map.WorldToScreen(w));
            // The probe runs only when the click hit nothing, so element picking wins over flood
            // lookup.
            if (prefix is null && _activeFloodProbe is not null && Map.HasFlood)
            {
                // 沒命中元素且已有查值結果時，單擊就地顯示水深/流速。
                ShowFloodProbeAt(w, openWindow: false);
            }
        }
    }

    /// <summary>由參數路徑推回它屬於的元素（取到第一個陣列索引）。</summary>
    private static string ElementPrefix(string key)
    {
        // Cuts at the first numeric segment: "flood2d.network.links.3.from" gives
        // "flood2d.network.links.3"; a key with no numeric segment is returned unchanged.
        var parts = key.Split('.');
        for (int i = 0; i < parts.Length; i++)
        {
            if (int.TryParse(parts[i], out _))
                return string.Join('.', parts.Take(i + 1));
        }
        return key;
    }

    /// <summary>依穩定 id 回溯「錯誤碼／診斷」對應到哪一個網路元素（回 <c>flood2d.network.&lt;kind&gt;.&lt;i&gt;</c>）。
    /// 沒找到回 null（例如該錯誤不隸屬任何元素，如模式層級的設定衝突）。</summary>
    private static string? FindNetworkElement(JsonNode? json, string id)
    {
        // Kinds are searched in this order and the first id match wins, so an id repeated across
        // arrays resolves to the earliest kind.
        foreach (var kind in new[] { "nodes", "links", "ditches", "orifices", "weirs", "pumps", "outlets", "culverts" })
        {
            if (NodeAt(json, "flood2d.network." + kind) is not JsonArray arr) continue;
            for (int i = 0; i < arr.Count; i++)
                if (arr[i]?["id"] is JsonValue v && v.TryGetValue<string>(out var vid) && vid == id)
                    return $"flood2d.network.{kind}.{i}";
        }
        return null;
    }

    /// <summary>在地圖上找命中的可選元素（先幾何，再網路，最後以填色面後備命中）。
    /// 不改變選取狀態，不起表單；呼叫端再決定要不要 <see cref="SelectPrefix"/>。</summary>
    private (string Prefix, string Label, List<(System.Windows.Point[] Pts, bool Closed)> Geo)? ProbeElementAtMap(System.Windows.Point screen)
    {
        // 同一個 JSON 產生幾何清單並拿來命中
        var doc    = WorkingJson();
        // Shapes come from the same document as the later path lookups, so their keys match.
        var shapes = BuildShapes(doc).Item1;
        {
            // The outline test comes before the network, and the fill test comes last, so a line
            // over a filled area is picked rather than the area.
            var hitShape = Map.HitShape(screen, shapes, inside: false);
            if (hitShape is not null)
            {
                // Fallback label is the key's last segment after trimming a trailing ".0".
                var label = ElementLabel(hitShape.Key, TrimEnd(hitShape.Key, ".0").Split('.').Last());
                return (hitShape.Key, label, new List<(System.Windows.Point[], bool)> { (hitShape.Pts.ToArray(), hitShape.Closed) });
            }
            var hitNet = Map.HitNetwork(screen);
            if (hitNet is { } id)
            {
                // A network hit whose id matches no element falls through to the fill test.
                var el = FindNetworkElement(doc, id.Id);
                if (el is not null)
                {
                    var netGeo = Map.NetworkGeometry(id.Id);
                    // Without network geometry the highlight list is null; the element is still
                    // selected.
                    return (el, ElementLabel(el, MapViewText.NetGroup(id.Group) + " " + id.Id),
                        netGeo is null ? null : new List<(System.Windows.Point[], bool)> { (netGeo, false) });
                }
            }
            // 面後備命中：點落在填色面的內部時也算命中。
            var hitFill = Map.HitShape(screen, shapes, fillOnly: true);
            if (hitFill is not null)
            {
                var label = ElementLabel(hitFill.Key, TrimEnd(hitFill.Key, ".0").Split('.').Last());
                return (hitFill.Key, label, new List<(System.Windows.Point[], bool)> { (hitFill.Pts.ToArray(), hitFill.Closed) });
            }
        }
        return null;
    }

    internal string? SelectAtMap(System.Windows.Point screen)
    {
        // Topology diagnostics outrank elements; the diagnostic's element path is what the caller
        // gets.
        var diag = Map.HitDiagnostic(screen);
        if (diag is not null)
        {
            FocusTopoDiagnostic(diag);
            return diag.ElementPath;
        }
        var hit = ProbeElementAtMap(screen);
        if (hit is { } h)
        {
            SelectPrefix(h.Prefix, h.Label, h.Geo, "地圖選取");
            return h.Prefix;
        }
        // A miss clears any selection; with nothing selected it only drops the map highlight.
        if (_selPrefix is not null || _multiSelectedPrefixes.Count > 0) ClearSelection();
        // 點空白/非元素：清掉地圖上的醒目標示，回沒選狀態
        else Map.SetHighlight(null, null);
        return null;
    }

    /// <summary>多選：Ctrl+左鍵 或 Shift+左鍵 點一元素、再點同一個則取消。不進入表單。</summary>
    internal void ToggleSelectAtMap(System.Windows.Point screen)
    {
        var hit = ProbeElementAtMap(screen);
        string prefix;
        if (hit is { } h) prefix = h.Prefix;
        else
        {
            // 點空白不清空既有多選（否則誤觸 Ctrl+空白就什麼都沒了）；要清就 Esc
            return;
        }

        // On the first toggle while one element is singly selected, that element joins the set so
        // it is not lost. Selected A then Ctrl-click B gives {A, B}. Ctrl-click A itself gives
        // {A}, which collapses back to single selection.
        if (_selPrefix is not null && _multiSelectedPrefixes.Count == 0 && _selPrefix != prefix)
            _multiSelectedPrefixes.Add(_selPrefix);   // 把現有選取併進多選群
        // Remove if present, else add, so a second click on the same element deselects it.
        if (!_multiSelectedPrefixes.Remove(prefix))
            _multiSelectedPrefixes.Add(prefix);

        ApplyMultiSelectionToUi("地圖多選");
    }

    private void OnMapBoxSelected(System.Windows.Rect worldRect, bool append)
    {
        var doc = WorkingJson();
        var shapes = BuildShapes(doc).Item1;
        var hitSet = new List<string>();
        // 框選支援兩種互動：
        // 1. 任一頂點落在框內 → 選中
        // 2. 邊穿過框 → 也選中
        foreach (var shape in shapes)
        {
            // Set shapes and shapes without points never count as hits.
            if (shape.IsSet || shape.Pts.Count == 0) continue;
            bool hit = false;
            if (shape.IsPoint)
            {
                hit = worldRect.Contains(shape.Pts[0]);
            }
            else
            {
                // 1) 任一頂點在框內
                for (int i = 0; i < shape.Pts.Count; i++)
                {
                    if (worldRect.Contains(shape.Pts[i])) { hit = true; break; }
                }
                // 2) 部分相交：邊交叉（使用世界座標直接判斷）
                if (!hit)
                {
                    var closedLine = shape.Closed;
                    var n = shape.Pts.Count;
                    // Closed shapes also test the closing edge (last to first point, via the
                    // modulo); open lines test n-1 segments.
                    var maxI = closedLine ? n : n - 1;
                    for (int i = 0; i < maxI; i++)
                    {
                        if (WorldSegmentIntersectsRect(shape.Pts[i], shape.Pts[(i + 1) % n], worldRect))
                        {
                            hit = true; break;
                        }
                    }
                }
            }
            // Shape keys are reduced to the element prefix, so several shapes of one element give
            // a single hit.
            if (hit) AddHit(ElementPrefix(shape.Key));
        }
        // Network nodes are tested by their world position and mapped back to element paths.
        foreach (var (id, _, w) in Map.NetworkNodes)
        {
            if (!worldRect.Contains(w)) continue;
            var el = FindNetworkElement(doc, id);
            if (el is not null) AddHit(el);
        }
        // 線型網路元素（閘門／泵／涵管／集水溝）：NetworkNodes 只含節點，
        // 另依元素本身的幾何判斷是否有點落在框內。
        foreach (var kind in new[] { "links", "ditches", "orifices", "weirs", "pumps", "outlets", "culverts" })
        {
            if (NodeAt(doc, "flood2d.network." + kind) is not JsonArray arr) continue;
            for (int i = 0; i < arr.Count; i++)
            {
                var key = $"flood2d.network.{kind}.{i}";
                // Elements already hit are skipped to avoid collecting their geometry again.
                if (hitSet.Contains(key)) continue;
                var geo = CollectMapGeometryForPrefix(key, doc, shapes);
                // Only points are tested here: a link whose segment crosses the box with both ends
                // outside is not picked by this loop.
                if (geo.Any(g => g.pts.Any(worldRect.Contains)))
                    AddHit(key);
            }
        }
        // Without append the box replaces the set; with append, an existing single selection is
        // folded in first.
        if (!append)
            _multiSelectedPrefixes.Clear();
        else if (_selPrefix is not null && !_multiSelectedPrefixes.Contains(_selPrefix))
            _multiSelectedPrefixes.Add(_selPrefix);

        foreach (var k in hitSet)
            if (!_multiSelectedPrefixes.Contains(k)) _multiSelectedPrefixes.Add(k);

        // An empty result clears the selection only when not appending, then reports the empty box
        // in the hover text.
        if (_multiSelectedPrefixes.Count == 0)
        {
            if (!append) ClearSelection();
            MapHover.Text = MapToolText.BoxEmpty;
            return;
        }
        ApplyMultiSelectionToUi("地圖框選");

        // Keeps hits unique in first-hit order.
        bool AddHit(string prefix)
        {
            if (!hitSet.Contains(prefix)) hitSet.Add(prefix);
            return true;
        }
    }

    /// <summary>
    /// Endpoint inside the rectangle means hit; otherwise a bounding-box reject, then a
    /// proper-crossing test against the four edges. Segment (0,5)-(10,5) against rect x 3..7, y
    /// 0..10: no endpoint inside, but it crosses the edge x=3, so hit.
    /// </summary>
    private static bool WorldSegmentIntersectsRect(System.Windows.Point a, System.Windows.Point b, System.Windows.Rect r)
    {
        double Cross(System.Windows.Point o, System.Windows.Point p1, System.Windows.Point p2)
            => (p1.X - o.X) * (p2.Y - o.Y) - (p1.Y - o.Y) * (p2.X - o.X);
        bool SegCross(System.Windows.Point p1, System.Windows.Point p2, System.Windows.Point p3, System.Windows.Point p4)
        {
            var d1 = Cross(p3, p4, p1);
            var d2 = Cross(p3, p4, p2);
            var d3 = Cross(p1, p2, p3);
            var d4 = Cross(p1, p2, p4);
            // Proper crossing needs strictly opposite cross-product signs on both pairs, so a
            // segment that only touches or lies along an edge gives false here.
            return (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)));
        }
        if (r.Contains(a) || r.Contains(b)) return true;
        var segRect = new System.Windows.Rect(
            Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
            Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        if (!r.IntersectsWith(segRect)) return false;
        var c1 = new System.Windows.Point(r.Left, r.Top);
        var c2 = new System.Windows.Point(r.Right, r.Top);
        var c3 = new System.Windows.Point(r.Right, r.Bottom);
        var c4 = new System.Windows.Point(r.Left, r.Bottom);
        return SegCross(a, b, c1, c2) || SegCross(a, b, c2, c3) || SegCross(a, b, c3, c4) || SegCross(a, b, c4, c1);
    }

    /// <summary>更新多選結果到側欄與地圖 highlight；只有單一選取時回屬性面板。</summary>
    private void ApplyMultiSelectionToUi(string source)
    {
        // An empty set clears; a single item goes back through SelectPrefix so the property form
        // opens for it.
        if (_multiSelectedPrefixes.Count == 0) { ClearSelection(); return; }
        if (_multiSelectedPrefixes.Count == 1)
        {
            var one = _multiSelectedPrefixes[0];
            _multiSelectedPrefixes.Clear();
            SelectPrefix(one, ElementLabel(one, one), TryBuildMapHighlightForPrefix(one), source);
            return;
        }

        // 多選狀態：單一元素的「_selPrefix 面板」與「_allParams 僅顯單一 prefix」勿再混用。
        _selPrefix = null;
        // The flag is raised while the filter text is cleared and reset in finally even if that
        // throws.
        _settingFilter = true;
        try
        {
            ParamFilter.Text = "";
        }
        finally
        {
            _settingFilter = false;
        }
        var doc = WorkingJson();
        var shapes = BuildShapes(doc).Item1;
        var hgeo = new List<(System.Windows.Point[] Pts, bool Closed)>();
        foreach (var p in _multiSelectedPrefixes)
            hgeo.AddRange(CollectMapGeometryForPrefix(p, doc, shapes));
        // Expands groups of params under any selected element; matching "pre." rather than a bare
        // prefix keeps "links.1" from matching "links.10".
        foreach (var k in _allParams.Where(p => _multiSelectedPrefixes.Any(pre => p.Path == pre || p.Path.StartsWith(pre + ".", StringComparison.Ordinal))).Select(p => p.Group).Distinct())
            ParamGroupState.Collapsed.Remove(k);
        var agg = DescribeMultiSelectionSummary();
        SelectionText.Text = MapToolText.MultiSelectionLine(source, _multiSelectedPrefixes.Count, agg);
        SelectionBar.Visibility = Visibility.Visible;
        // No collected geometry means no highlight shapes, only the count badge.
        Map.SetHighlight(hgeo.Count > 0 ? hgeo : null, MapToolText.MultiSelectedBadge(_multiSelectedPrefixes.Count));
        SyncModelTreeSelection();
        ApplyFilter();
        RefreshElementFormHeader();
        if (_params.Count > 0) ParamList.ScrollIntoView(_params[0]);
        MapHover.Text = MapToolText.MultiSelectedHover(_multiSelectedPrefixes.Count, agg);
    }

    /// <summary>
    /// Each prefix is named by its element name, else by group label (no dot), else by the label of
    /// its parent segment. Equal names are counted, so two unnamed pumps give one "×2" entry.
    /// </summary>
    internal string DescribeMultiSelectionSummary()
    {
        if (_multiSelectedPrefixes.Count == 0) return "";
        var parts = _multiSelectedPrefixes.Select(pre =>
        {
            var fromParam = _allParams.FirstOrDefault(p => p.Path == pre)?.ElementName;
            if (!string.IsNullOrEmpty(fromParam)) return fromParam;
            var dot = pre.LastIndexOf('.');
            if (dot <= 0) return ParamBuilder.GroupLabel(pre);
            return ParamBuilder.KeyLabel(Last(pre[..dot]));
        }).GroupBy(n => n).Select(g => $"{g.Key} ×{g.Count()}");
        return string.Join(MapToolText.ListSep, parts);
    }

    /// <summary>
    /// 批次編輯多選中的查表格：把已選取、所屬陣列可開表格編輯器的元素依陣列分組，
    /// 以選取最多的那一組開啟表格編輯器（走與 <see cref="OpenTable"/> 同一條路徑）。
    /// 沒有可開表格的元素時明確回報。
    /// </summary>
    internal void OpenBatchTableForMultiSelection()
    {
        // 依陣列分組，取選取數最多的一組
        var groups = _multiSelectedPrefixes
            .Select(pre => _allParams.FirstOrDefault(p => p.Path == pre
                                                          && p.Kind == ParamKind.Element && p.ElementIndex >= 0))
            .Where(el => el is not null && _allParams.Any(lp => lp.ArrayPath == el!.ArrayPath && lp.CanOpenTable))
            .GroupBy(el => el!.ArrayPath).OrderByDescending(g => g.Count()).ToList();
        if (groups.Count == 0)
        {
            SetStatus(MapToolText.NoTableForSelection, Theme.Warning);
            return;
        }
        var first = groups[0];
        // Indices are deduplicated and ascending before the table opens.
        var indices = first.Select(el => el!.ElementIndex).Distinct().OrderBy(i => i).ToList();
        OpenElementTable(first.Key, indices);
    }
}
