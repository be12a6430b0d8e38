/*
 * Connects map-editing callbacks and the section view to the parameter items in _allParams. The
 * vertex move, insert and delete callbacks rewrite point coordinates or table rows. They keep
 * closed polylines closed through _dupClosed, and when a network node moves they drag the link
 * endpoints that sat on it. FillSlopes builds one SlopeBox list from a results document in a fixed
 * order: slopes, wall cases, dam cases, new sections, gabion cases, then MSE walls.
 * CurrentEditingSlopeIndex and SectionElementPath walk the selected index back through that same
 * order. Without results, _draftEntries drive selection, and LoadSlopeDraftIntoSection rebuilds
 * the section from parameter values, falling back to the working JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>地图控制点的拖动回调。单点对象改写 .0/.1 两个坐标，并带动引用该节点的管线端点；
    /// 折线/表格改写对应行（闭合折线拖起点时末点同步）。</summary>
    private void OnVertexMoved(MapView.EditShape s, int i, Point w)
    {
        // Every write in this callback happens inside one BatchEdit scope opened with the shape's
        // undo-move label, so the point and any endpoints that follow it share that scope.
        using (BatchEdit(MwResultText.UndoMove(s.Label)))
        {
            // Index parameters by path; TryAdd keeps the first item when two share a path, so
            // later duplicates are never edited here.
            var byPath = new Dictionary<string, ParamItem>();
            foreach (var p in _allParams) byPath.TryAdd(p.Path, p);
            if (s.IsPoint)
            {
                // A single point keeps X under Key+".0" and Y under Key+".1"; if either is missing
                // the method returns without writing and without redrawing the handles.
                if (!byPath.TryGetValue(s.Key + ".0", out var px) || !byPath.TryGetValue(s.Key + ".1", out var py)) return;
                // The old position must be read before overwriting, because FollowNode matches
                // endpoints against it; a missing number counts as 0.
                var old = new Point(px.Number.GetValueOrDefault(), py.Number.GetValueOrDefault());
                var now = new Point(R2(w.X), R2(w.Y));
                px.Number = now.X;
                py.Number = now.Y;
                // Runs after the point itself is written, so the status message can report how
                // many endpoints followed.
                int followed = FollowNode(s.Key, old, now, byPath);
                SetStatus(MwResultText.MovedPoint(s.Label, now.X, now.Y, followed), Theme.Success);
            }
            else if (byPath.TryGetValue(s.Key, out var t) && i < t.Rows.Count)
            {
                // For polylines and tables, i is the row index, and rows past the end are ignored
                // by the condition above.
                t.MoveRow(i, R2(w.X), R2(w.Y));
                // A closed polyline stores its start again as its last row, so moving row 0 must
                // move the last row too or the outline would open.
                if (i == 0 && _dupClosed.Contains(s.Key))
                    t.MoveRow(t.Rows.Count - 1, R2(w.X), R2(w.Y));
                SetStatus(MwResultText.MovedVertex(s.Label, i + 1, R2(w.X), R2(w.Y)), Theme.Success);
            }
            // Redraw the map handles from the updated parameters.
            RefreshEditShapes();
        }
    }

    /// <summary>当前编辑的地图控制点从 <paramref name="old"/> 移到 <paramref name="now"/>（控制点已写回 ParamItem）：
    /// ①筛掉没动过的行（防 JSON 中重复但不闭合的点误判同点——那属数据问题，应由校正初始化补闭合）；
    /// ②把曾与该点同值、且其他对象引用它的端点一并跟过去。返回跟动的端点数。</summary>
    private int FollowNode(string nodeKey, Point old, Point now, Dictionary<string, ParamItem> byPath)
    {
        // Only keys shaped like flood2d.network.nodes.N.at qualify; the node's id is read from the
        // working JSON, and a missing or non-string id means nothing follows.
        var m = System.Text.RegularExpressions.Regex.Match(nodeKey, @"^flood2d\.network\.nodes\.(\d+)\.at$");
        if (!m.Success
            || NodeAt(WorkingJson(), $"flood2d.network.nodes.{m.Groups[1].Value}.id") is not JsonValue jid
            || !jid.TryGetValue<string>(out var id))
            return 0;
        int moved = 0;
        // Candidate links are tables with at least two rows whose path matches
        // flood2d.network.<word>.<n>.path; ToList fixes the set before rows are moved.
        foreach (var t in _allParams.Where(p => p.Kind == ParamKind.Table && p.Rows.Count >= 2
                                               && System.Text.RegularExpressions.Regex.IsMatch(p.Path, @"^flood2d\.network\.\w+\.\d+\.path$")).ToList())
        {
            // Dropping the five characters of ".path" gives the element root, e.g.
            // "flood2d.network.x.3.path" becomes "flood2d.network.x.3", where the from/to ids are
            // looked up.
            string el = t.Path.Substring(0, t.Path.Length - 5);
            // An end moves only if it references this node and still sits at the old position, so
            // ends already edited elsewhere are left alone; a link with both ends on the node adds
            // 2.
            if (LinkEndpointId(el, "from", byPath) == id && SamePoint(t.Rows[0], old))
            {
                t.MoveRow(0, now.X, now.Y);
                moved++;
            }
            if (LinkEndpointId(el, "to", byPath) == id && SamePoint(t.Rows[t.Rows.Count - 1], old))
            {
                t.MoveRow(t.Rows.Count - 1, now.X, now.Y);
                moved++;
            }
        }
        // Returned count goes into the status message.
        return moved;
    }

    /// <summary>地图控制点的插入回调：在折线/表格第 <paramref name="i"/> 行处插入新点。</summary>
    private void OnVertexInserted(MapView.EditShape s, int i, Point w)
    {
        // Unknown keys and non-table parameters are ignored; single points have no rows to insert
        // into.
        var t = _allParams.FirstOrDefault(p => p.Path == s.Key);
        if (t is null || t.Kind != ParamKind.Table) return;
        // Row i is created at the map position, so later rows shift down by one.
        t.InsertRow(i, R2(w.X), R2(w.Y));
        SetStatus(MwResultText.InsertedVertex(s.Label, i + 1, R2(w.X), R2(w.Y)), Theme.Success);
        RefreshEditShapes();
    }

    /// <summary>地图控制点的删除回调。<paramref name="i"/> 为 tag：单点对象为 -1；折线/表格为行号（0 起）。</summary>
    private void OnVertexDeleted(MapView.EditShape s, int i)
    {
        // Same lookup as insertion: only table parameters have deletable rows.
        var t = _allParams.FirstOrDefault(p => p.Path == s.Key);
        if (t is null || t.Kind != ParamKind.Table) return;
        // An index at or beyond the row count is ignored.
        if (i >= t.Rows.Count) return;
        t.RemoveRow(t.Rows[i]);
        // 删了起点 → 把末点的坐标同步为新的首点（折线闭合）。
        if (i == 0 && _dupClosed.Contains(s.Key) && t.Rows.Count > 1)
            t.MoveRow(t.Rows.Count - 1, t.Rows[0].X, t.Rows[0].Y);

        // The reported vertex number is 1-based, so deleting row 0 shows vertex 1.
        SetStatus(MwResultText.DeletedVertex(s.Label, i + 1), Theme.Success);
        RefreshEditShapes();
    }


    /// <summary>
    /// True only when the section page exists and is currently shown.
    /// </summary>
    private bool IsSectionPageVisible() => SectionPage is not null && SectionPage.Visibility == Visibility.Visible;

    /// <summary>由计算结果填充剖面列表：每个 swc.slopes[i] 一个剖面；每个 swc.walls[i] 的每个工况一个剖面；
    /// 每个 check_dams[j].body 的每个 case 一个剖面；随后追加新建剖面。</summary>
    private void FillSlopes(JsonElement results)
    {
        // Draft bookkeeping is cleared because a results document now supplies the list.
        _draftSlopeIndices.Clear();
        _draftEntries.Clear();
        // Slopes come first in the list, so a selection below _slopes.Count is a slope index.
        _slopes = Has(results, "swc", out var swcN)
            ? swcN.GetProperty("slopes").EnumerateArray().ToList()
            : new List<JsonElement>();
        // Each wall case holds the wall name, case name, case element and the wall's position j in
        // swc.walls.
        _wallCases = new List<(string, string, JsonElement, int)>();
        _wallDesigns = Has(results, "swc", out var swcRoot) && swcRoot.TryGetProperty("wall_designs", out var wdArr)
                       && wdArr.ValueKind == JsonValueKind.Array ? wdArr.EnumerateArray().ToList() : new List<JsonElement>();
        if (Has(results, "swc", out var swcN2) && swcN2.TryGetProperty("walls", out var wallsArr) && wallsArr.ValueKind == JsonValueKind.Array)
        {
            int j = 0;
            foreach (var wl in wallsArr.EnumerateArray())
            {
                // Each wall entry is an array whose element 0 is the name and element 1 the list
                // of cases.
                foreach (var c in wl[1].EnumerateArray())
                    _wallCases.Add((wl[0].GetString() ?? "", c.GetProperty("case").GetString() ?? "", c, j));
                j++;
            }
        }
        // Each dam case holds the dam name, case name, the body object and the case element.
        _damCases = new List<(string, string, JsonElement, JsonElement)>();
        if (results.TryGetProperty("check_dams", out var damsArr) && damsArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in damsArr.EnumerateArray())
                if (d.TryGetProperty("body", out var body) && body.ValueKind == JsonValueKind.Object)
                    foreach (var c in body.GetProperty("cases").EnumerateArray())
                        _damCases.Add((d.GetProperty("name").GetString() ?? "", c.GetProperty("name").GetString() ?? "", body, c));
        }
        // Remember the selection so it can be restored and clamped after the list is rebuilt.
        int sel = SlopeBox.SelectedIndex;
        var names = _slopes.Select(s => MwResultText.SlopeCaseLabel(s.GetProperty("name").GetString(), s.GetProperty("stage").GetString(), s.GetProperty("case").GetString())).ToList();
        names.AddRange(_wallCases.Select(c => MwResultText.WallCaseLabel(c.Item1, c.Item2)));
        names.AddRange(_damCases.Select(c => MwResultText.DamCaseLabel(c.Item1, c.Item2)));
        // FillNewSections appends new-section names here, so they sit between dam cases and the
        // gabion block.
        FillNewSections(results, names);
        // Gabion cases and MSE walls come last: OffGabion and OffMse are where each block starts.
        _gabionCases = new();
        _mseWalls = new();
        // OffGabion is the index of the first gabion item; with 3 slopes, 2 wall cases, 1 dam case
        // and 2 new sections it is 8.
        OffGabion = names.Count;
        if (Has(results, "swc", out var swcG) && swcG.TryGetProperty("gabion_walls", out var gabArr) && gabArr.ValueKind == JsonValueKind.Array)
        {
            int gi = 0;
            foreach (var g in gabArr.EnumerateArray())
            {
                // Gabion entries keep the wall's geometry and its position gi alongside each case.
                foreach (var c in g.GetProperty("cases").EnumerateArray())
                    _gabionCases.Add((g.GetProperty("name").GetString() ?? "", c.GetProperty("case").GetString() ?? "", g.GetProperty("geometry"), c, gi));
                gi++;
            }
        }
        names.AddRange(_gabionCases.Select(c => NewFeaturesText.GabionItem(c.Item1, c.Item2)));
        // OffMse marks where MSE walls start, after all gabion cases.
        OffMse = names.Count;
        if (Has(results, "swc", out var swcM) && swcM.TryGetProperty("mse_walls", out var mseArr) && mseArr.ValueKind == JsonValueKind.Array)
        {
            int mi = 0;
            foreach (var m in mseArr.EnumerateArray())
                _mseWalls.Add((m.GetProperty("name").GetString() ?? "", m.GetProperty("design"), mi++));
        }
        names.AddRange(_mseWalls.Select(m => NewFeaturesText.MseItem(m.Item1)));

        SlopeBox.ItemsSource = names;
        // The old selection is clamped into range: 7 with 5 names gives 4, and -1 with any names
        // gives 0.
        SlopeBox.SelectedIndex = names.Count == 0 ? -1 : Math.Clamp(sel, 0, names.Count - 1);
        // An empty list clears the section view and hides the profile-to-slope button.
        if (names.Count == 0) { Section.Load(null); ProfileToSlopeButton.Visibility = Visibility.Collapsed; SlopeInfo.Text = MwResultText.NoSections; }
    }

    /// <summary>参数数据刚重排（新建剖面 / 关联坝体 / 加载 ipynb / 撤销重做）后重建草稿剖面列表。</summary>
    internal void RefreshDraftSlopes(bool keepView = false)
        => RefreshDraftSectionsCore(keepView);

    /// <summary>试算区域（xc_min/xc_max/zc_min/zc_max）→ 屏幕矩形；驱动剖面图上的虚线框。
    /// 取到点不齐或矩形退化时返回 null，视图照旧自动取景。</summary>
    private Rect? ReadSlopeSearchRect(int slopeIdx)
    {
        // P yields NaN when the search parameter is missing or holds no number.
        double P(string k) => _allParams.FirstOrDefault(x => x.Path == $"swc.slopes.{slopeIdx}.search.{k}") is { HasNumber: true } p ? p.Number!.Value : double.NaN;
        double xmin = P("xc_min"), xmax = P("xc_max"), zmin = P("zc_min"), zmax = P("zc_max");
        // With xc 10..40 and zc 5..20 the rectangle is at (10,5) with size 30×15; equal or
        // reversed bounds give null.
        return !double.IsNaN(xmin) && !double.IsNaN(xmax) && !double.IsNaN(zmin) && !double.IsNaN(zmax) && xmax > xmin && zmax > zmin
            ? new Rect(xmin, zmin, xmax - xmin, zmax - zmin)
            : null;
    }

    /// <summary>
    /// Rebuilds a draft section for swc.slopes[slopeIdx] from current parameter values, falling
    /// back to the working JSON for names and hatches.
    /// </summary>
    private void LoadSlopeDraftIntoSection(int slopeIdx, bool keepView = false)
    {
        var byPath = new Dictionary<string, ParamItem>();
        foreach (var p in _allParams) byPath.TryAdd(p.Path, p);
        var root = WorkingJson();
        // Title comes from the name parameter, then the JSON name, then a default numbered from 1.
        string title = byPath.TryGetValue($"swc.slopes.{slopeIdx}.name", out var ns) && ns.Text.Length > 0 ? ns.Text
                       : NodeAt(root, $"swc.slopes.{slopeIdx}.name") is JsonValue jn && jn.TryGetValue<string>(out var nsv) && !string.IsNullOrEmpty(nsv) ? nsv
                       : MwResultText.SlopeDefaultName(slopeIdx + 1);
        // Missing ground gives an empty array; the water table needs at least two rows or it is
        // passed as null.
        Point[] ground = byPath.TryGetValue($"swc.slopes.{slopeIdx}.model.ground", out var g) ? g.Rows.Select(r => new Point(r.X, r.Y)).ToArray() : Array.Empty<Point>();
        Point[]? wtRaw = byPath.TryGetValue($"swc.slopes.{slopeIdx}.model.water_table", out var w) && w.Rows.Count >= 2 ? w.Rows.Select(r => new Point(r.X, r.Y)).ToArray() : null;
        // Layer indices come from any parameter under layers.N., deduplicated and sorted
        // ascending.
        var layerIdxs = _allParams.Select(p => System.Text.RegularExpressions.Regex.Match(p.Path, $@"^swc\.slopes\.{slopeIdx}\.model\.layers\.(\d+)\."))
                                  .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).Distinct().OrderBy(k => k).ToList();
        var layerCurves = new List<(string Name, Point[] Bottom, string Hatch)>();
        string? baseLayerName = null, baseLayerHatch = null;
        foreach (var k in layerIdxs)
        {
            string name = byPath.TryGetValue($"swc.slopes.{slopeIdx}.model.layers.{k}.soil.name", out var nn) && nn.Text.Length > 0 ? nn.Text
                          : NodeAt(root, $"swc.slopes.{slopeIdx}.model.layers.{k}.soil.name") is JsonValue jl && jl.TryGetValue<string>(out var lsv) && lsv is not null ? lsv
                          : MwResultText.LayerDefaultName(k + 1);
            string hatch = byPath.TryGetValue($"swc.slopes.{slopeIdx}.model.layers.{k}.hatch", out var hh) && hh.Selected?.Value is string hv ? hv
                           : NodeAt(root, $"swc.slopes.{slopeIdx}.model.layers.{k}.hatch") is JsonValue jh && jh.TryGetValue<string>(out var hsv) && hsv is not null ? hsv
                           : "soil";
            // A bottom with at least two rows becomes a curve; otherwise the layer is the base,
            // and a later base layer overwrites an earlier one.
            if (byPath.TryGetValue($"swc.slopes.{slopeIdx}.model.layers.{k}.bottom", out var bp) && bp.Rows.Count >= 2)
                layerCurves.Add((name, bp.Rows.Select(r => new Point(r.X, r.Y)).ToArray(), hatch));
            else { baseLayerName = name; baseLayerHatch = hatch; }          // 无 bottom = 底层 = 下垫面以下（与计算器一致）
        }
        var supportIdxs = _allParams.Select(p => System.Text.RegularExpressions.Regex.Match(p.Path, $@"^swc\.slopes\.{slopeIdx}\.model\.supports\.(\d+)\."))
                                    .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).Distinct().OrderBy(k => k).ToList();
        var sups = new List<(string, string, Point, Point, double)>();
        foreach (var k in supportIdxs)
        {
            string sp = $"swc.slopes.{slopeIdx}.model.supports.{k}";
            // A support is drawn only when head and end both have numeric X and Z; kind defaults
            // to anchor and bond length to 0.
            if (byPath.TryGetValue(sp + ".head.0", out var hx) && byPath.TryGetValue(sp + ".head.1", out var hz)
                && byPath.TryGetValue(sp + ".end.0", out var ex) && byPath.TryGetValue(sp + ".end.1", out var ez)
                && hx.HasNumber && hz.HasNumber && ex.HasNumber && ez.HasNumber)
            {
                string kind = byPath.TryGetValue(sp + ".kind", out var sk) && sk.Selected?.Value is string skv ? skv : "anchor";
                string name = byPath.TryGetValue(sp + ".name", out var snm) && snm.Text.Length > 0 ? snm.Text : MwResultText.SupportDefaultName(k + 1);
                double bondL = byPath.TryGetValue(sp + ".bond_length_m", out var bl) && bl.HasNumber ? bl.Number!.Value : 0;
                sups.Add((name, kind, new Point(hx.Number!.Value, hz.Number!.Value), new Point(ex.Number!.Value, ez.Number!.Value), bondL));
            }
        }
        // keepView is passed through so an edit-driven rebuild leaves the viewport as it was.
        Section.LoadDraft(MwResultText.DraftTitle(title), ground, layerCurves, baseLayerName, baseLayerHatch, wtRaw, sups, ReadSlopeSearchRect(slopeIdx), keepView);
        // Geometry warnings replace the summary and use the danger colour.
        if (Section.GeoWarningCount > 0)
        {
            SlopeInfo.Text = MwResultText.DraftGeoWarning(Section.GeoWarningCount);
            SlopeInfo.Foreground = Theme.Danger;
        }
        else { SlopeInfo.Text = MwResultText.DraftSummary(ground.Length, layerCurves.Count, wtRaw?.Length, sups.Count); SlopeInfo.Foreground = Theme.Muted; }
    }

    /// <summary>参数表里改了剖面几何数值时同步到剖面视图。只同步当前正在编辑的剖面；
    /// 草稿模式（新建 / 加载 ipynb 后）按索引重建。</summary>
    private void SyncSectionFromParamEdit(string editedPath)
    {
        // Only paths under swc.slopes.N. can affect the section.
        var m = System.Text.RegularExpressions.Regex.Match(editedPath, @"^swc\.slopes\.(\d+)\.");
        if (!m.Success) return;
        int si = int.Parse(m.Groups[1].Value);
        // Edits to a slope that is not currently shown are ignored.
        if (CurrentEditingSlopeIndex() != si) return;

        // In draft mode, or with no results, every slope edit rebuilds the whole draft.
        if (Section.IsDraft || !_results.HasValue) { LoadSlopeDraftIntoSection(si, keepView: true); return; }

        // A search-box edit only moves the dashed rectangle.
        if (editedPath.Contains(".search."))
        {
            Section.SetSearchRect(ReadSlopeSearchRect(si));
            return;
        }
        // Ground, layer bottom, water table and support edits rebuild the drawing; other slope
        // edits leave the view untouched.
        if (editedPath.Contains(".model.ground") || editedPath.Contains(".bottom")
            || editedPath.Contains(".water_table") || editedPath.Contains(".supports."))
            LoadSlopeDraftIntoSection(si, keepView: true);
    }

    /// <summary>当前控制栏选中的条目对应哪个剖面序号（swc 斜坡 / 新建剖面）；计算结果下其他页返回 -1。</summary>
    private int CurrentEditingSlopeIndex()
    {
        int sel = SlopeBox.SelectedIndex;
        if (sel < 0) return -1;
        // Without results, only draft entries of kind "slope" map to a slope index.
        if (!_results.HasValue) return sel < _draftEntries.Count && _draftEntries[sel].Kind == "slope" ? _draftEntries[sel].Index : -1;
        // With results, slopes lead the list, so the selection itself is the slope index.
        return sel < _slopes.Count ? sel : -1;
    }

    /// <summary>
    /// Flag mirrors the toggle; an unset state counts as off.
    /// </summary>
    private void OnFsMapToggle(object sender, RoutedEventArgs e)
        => Section.ShowFsMap = FsMapToggle.IsChecked == true;

    /// <summary>当前选中条目对应的剖面根级 path 前缀（撤销重做后保存视口用）。</summary>
    internal string? SectionElementPath()
    {
        int sel = SlopeBox.SelectedIndex;
        if (sel < 0) return null;
        // Without results, each draft entry carries its own path.
        if (!_results.HasValue) return sel < _draftEntries.Count ? _draftEntries[sel].Path : null;
        if (sel < _slopes.Count) return $"swc.slopes.{sel}";
        // Positions after the slopes address wall cases; Item4 is the wall's position, so several
        // cases of one wall share one path.
        if (sel - _slopes.Count < _wallCases.Count) return $"swc.walls.{_wallCases[sel - _slopes.Count].Item4}";
        int bi = sel - _slopes.Count - _wallCases.Count;
        if (bi < _damCases.Count && _results is { } r && r.TryGetProperty("check_dams", out var damsArr))
        {
            // The dam's array position is found by matching its name against the results'
            // check_dams.
            int idx = damsArr.EnumerateArray().Select((d, n) => (d, n)).FirstOrDefault(x => x.d.GetProperty("name").GetString() == _damCases[bi].Item1).n;
            return $"swc.check_dams.{idx}";
        }
        // Positions after the dam cases are resolved by NewSectionPath.
        return NewSectionPath(sel);
    }

    /// <summary>
    /// Edit mode follows the checkbox; an unset state counts as off.
    /// </summary>
    private void OnSectionEditToggle(object sender, RoutedEventArgs e)
        => Section.EditMode = SectionEdit.IsChecked == true;

}
