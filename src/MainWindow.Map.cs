/*
 * Handles map-side selection, deletion, direction reversal and locating of model elements in the
 * main window. Selection state is held in _selPrefix and _multiSelectedPrefixes: SelectPrefix sets
 * it, ClearSelection resets it, and InSelection reads it when ApplyFilter decides which parameters
 * to show. Deletion and reversal wrap their JSON edits in a BatchEdit scope so each counts as one
 * undo step, and then refresh edit shapes and snap targets. Highlighting and locating both use
 * CollectMapGeometryForPrefix, which tries drawn shapes first, then from/to endpoint lookup, and
 * then network geometry by id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;

namespace HydroStudio
{
    public partial class MainWindow
    {
        internal void DeleteMultiSelectedElements()
        {
            // Each multi-selected prefix resolves to the parameter at exactly that path, but only
            // if it is an element or is marked deletable. Prefixes with no such parameter are
            // dropped, so targets can be shorter than the selection.
            var targets = _multiSelectedPrefixes
                .Select(pre => _allParams.FirstOrDefault(p => p.Path == pre && (p.Kind == ParamKind.Element || p.Deletable)))
                .Where(p => p != null)
                .Cast<ParamItem>()
                .ToList();
            if (targets.Count == 0)
            {
                SetStatus(MapToolText.SelectionNotDeletable, Theme.Warning);
                return;
            }

            // At most five labels are listed. With 8 targets, the first five labels are joined and
            // the MoreItems(8) suffix is added.
            string list = string.Join(MapToolText.ListSep, targets.Take(5).Select(t => t.Label)) +
                          (targets.Count > 5 ? MapToolText.MoreItems(targets.Count) : "");
            if (UiMessageBox.Show(this, MapToolText.BatchDeleteConfirm(targets.Count, list),
                    MapToolText.BatchDeleteCaption, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            // The selection is cleared before editing, so no selection is left referring to paths
            // that the removals below drop or renumber.
            ClearSelection();
            using (BatchEdit(MapToolText.UndoBatchDelete(targets.Count)))
            {
                // Map entries are unset by key. The rebuild mapper returns null for the entry path
                // and for every path under it, which drops them from the parameter list.
                foreach (var mp in targets.Where(t => t.MapEntry).ToList())
                {
                    _ops.Add(new JsonObject { ["op"] = "unset", ["path"] = mp.Path });
                    RebuildParams(path => path == mp.Path || path.StartsWith(mp.Path + ".") ? null : path);
                }
                // Array items are grouped by their array and removed from the highest index down,
                // so each removal leaves the lower indices still pending unchanged. For example,
                // removing 1 and 3 from a five-item array removes 3 first, so item 1 is still at
                // index 1.
                foreach (var grp in targets.Where(t => !t.MapEntry).GroupBy(t => t.ArrayPath))
                {
                    var desc = grp
                        .Select(t => new { P = t, Idx = int.TryParse(t.Path[(t.Path.LastIndexOf('.') + 1)..], out var n) ? n : -1 })
                        .Where(x => x.Idx >= 0)
                        .OrderByDescending(x => x.Idx)
                        .ToList();
                    foreach (var e in desc)
                    {
                        _ops.Add(new JsonObject { ["op"] = "remove", ["path"] = e.P.Path });
                        // After each remove, the remapper passed to RebuildParams adjusts
                        // parameter paths for that array at the removed index, ready for the next,
                        // lower removal.
                        RebuildParams(RemapAfterRemove(grp.Key, e.Idx));
                    }
                }
            }
            RefreshEditShapes();
            RefreshSnapTargets();
            UpdateChangedText();
            SetStatus(MapToolText.BatchDeleted(targets.Count), Theme.Success);
        }

        private void OnMapDeleteKey()
        {
            // With more than one multi-selected prefix the batch path runs. Otherwise a single
            // selected prefix is confirmed and passed to OnItemAction as a "delete" action.
            if (MultiSelectedCount > 1)
            {
                DeleteMultiSelectedElements();
                return;
            }
            if (!string.IsNullOrEmpty(_selPrefix))
            {
                var it = _allParams.FirstOrDefault(p => p.Path == _selPrefix && (p.Kind == ParamKind.Element || p.Deletable));
                // Nothing happens if the selected prefix is neither an element nor deletable.
                if (it == null) return;
                if (UiMessageBox.Show(this, MapToolText.DeleteConfirm(ElementLabel(it.Path, it.Label)),
                        MapToolText.DeleteCaption, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                    return;
                ClearSelection();
                OnItemAction(it, "delete");
                RefreshEditShapes();
                RefreshSnapTargets();
            }
        }

        internal bool CanReverseElementDirection(string prefix)
        {
            // An element is reversible if it has a text from/to pair, numeric from/to points (only
            // component 0 is checked here), a two-column path table with at least two rows under
            // ".path", or if the prefix itself is a two-column, non-polygon table with at least
            // two rows.
            if (string.IsNullOrEmpty(prefix)) return false;
            if (_allParams.Any(p => p.Path == prefix + ".from" && p.Kind == ParamKind.Text) &&
                _allParams.Any(p => p.Path == prefix + ".to" && p.Kind == ParamKind.Text))
                return true;
            if (_allParams.Any(p => p.Path == prefix + ".from.0" && p.Kind == ParamKind.Number) &&
                _allParams.Any(p => p.Path == prefix + ".to.0" && p.Kind == ParamKind.Number))
                return true;
            var pathTbl = _allParams.FirstOrDefault(p => p.Path == prefix + ".path" &&
                p.Kind == ParamKind.Table && p.Columns == 2);
            if (pathTbl != null && pathTbl.Rows.Count >= 2) return true;
            var genPath = _allParams.FirstOrDefault(p => p.Path == prefix &&
                p.Kind == ParamKind.Table && p.Columns == 2 && !IsPolygonTable(p.Path));
            if (genPath != null && genPath.Rows.Count >= 2) return true;
            return false;
        }

        internal bool ReverseElementDirection(string prefix)
        {
            // Every applicable reversal is applied inside one undo step. The method returns false
            // when none of them actually changed anything.
            if (!CanReverseElementDirection(prefix)) return false;
            string label = ElementLabel(prefix, prefix);
            bool changed = false;
            using (BatchEdit(MapToolText.UndoReverse(label)))
            {
                var from = _allParams.FirstOrDefault(p => p.Path == prefix + ".from" && p.Kind == ParamKind.Text);
                var to = _allParams.FirstOrDefault(p => p.Path == prefix + ".to" && p.Kind == ParamKind.Text);
                if (from != null && to != null)
                {
                    (from.Text, to.Text) = (to.Text, from.Text);
                    changed = true;
                }
                var fx = _allParams.FirstOrDefault(p => p.Path == prefix + ".from.0" && p.Kind == ParamKind.Number);
                var fy = _allParams.FirstOrDefault(p => p.Path == prefix + ".from.1" && p.Kind == ParamKind.Number);
                var tx = _allParams.FirstOrDefault(p => p.Path == prefix + ".to.0" && p.Kind == ParamKind.Number);
                var ty = _allParams.FirstOrDefault(p => p.Path == prefix + ".to.1" && p.Kind == ParamKind.Number);
                // Point swaps need all four coordinates present, while CanReverseElementDirection
                // checks only component 0, so a missing ".1" just skips this step.
                if (fx != null && fy != null && tx != null && ty != null)
                {
                    (fx.Number, tx.Number) = (tx.Number, fx.Number);
                    (fy.Number, ty.Number) = (ty.Number, fy.Number);
                    changed = true;
                }
                // The table under ".path" takes precedence. The prefix-level table is used only
                // when no ".path" table exists.
                var pathTbl = _allParams.FirstOrDefault(p => p.Path == prefix + ".path" &&
                    p.Kind == ParamKind.Table && p.Columns == 2)
                              ?? _allParams.FirstOrDefault(p => p.Path == prefix &&
                                    p.Kind == ParamKind.Table && p.Columns == 2 && !IsPolygonTable(p.Path));
                if (pathTbl != null && pathTbl.Rows.Count >= 2)
                {
                    // Rows are reversed in order. For example, (0,0),(1,0),(1,1) becomes
                    // (1,1),(1,0),(0,0).
                    var pts = pathTbl.Rows.Select(r => (r.X, r.Y)).Reverse().ToList();
                    pathTbl.ReplaceRows(pts);
                    // After the rows are replaced, this table's entry is dropped from _dupClosed.
                    _dupClosed.Remove(pathTbl.Path);
                    changed = true;
                }
            }
            if (!changed) return false;
            RefreshEditShapes();
            RefreshSnapTargets();
            _lastModelTreeSignature = "";
            RefreshModelExplorer();
            RefreshElementFormHeader();
            // The highlight is rebuilt from the edited JSON so it shows the new point order.
            Map.SetHighlight(TryBuildMapHighlightForPrefix(prefix), label);
            SetStatus(MapToolText.Reversed(label), Theme.Success);
            return true;
        }

        private string ElementLabel(string prefix, string fallback)
        {
            // An element owner is shown as "group › label" and any other parameter by its label
            // alone. The fallback is used when no parameter sits at the prefix.
            var owner = _allParams.FirstOrDefault(p => p.Path == prefix);
            if (owner != null)
                return owner.Kind == ParamKind.Element
                    ? owner.DisplayGroup + " › " + owner.DisplayLabel
                    : owner.DisplayLabel;
            return fallback;
        }

        internal void SelectPrefix(string prefix, string label, List<(Point[] pts, bool closed)> hl,
            string source = "地圖選取")
        {
            // A single selection replaces any multi-selection.
            _multiSelectedPrefixes.Clear();
            _selPrefix = prefix;
            _settingFilter = true;
            // _settingFilter is raised only while the text filter is cleared, and finally resets
            // it even if the assignment throws.
            try { ParamFilter.Text = ""; } finally { _settingFilter = false; }
            SelectionText.Text = MapToolText.SelectionLine(source, label);
            SelectionBar.Visibility = Visibility.Visible;
            Map.SetHighlight(hl, label);
            SyncModelTreeSelection();
            ApplyFilter();
            RefreshElementFormHeader();
            // After ApplyFilter narrows _params to the selection, the list scrolls to the first
            // item and all shown items flash.
            if (_params.Count > 0) ParamList.ScrollIntoView(_params[0]);
            FlashParams(_params);
            // The hover text is updated only for the default map-selection source.
            if (source == "地圖選取") MapHover.Text = MapToolText.SelectedHover(label);
        }

        private void ClearSelection()
        {
            _selPrefix = null;
            _multiSelectedPrefixes.Clear();
            // The field filter box is cleared only when it exists and has text.
            if (_elementFieldFilterBox != null && _elementFieldFilterBox.Text.Length > 0)
                _elementFieldFilterBox.Text = "";
            SelectionBar.Visibility = Visibility.Collapsed;
            Map.SetHighlight(null, null);
            SyncModelTreeSelection();
            ApplyFilter();
            RefreshElementFormHeader();
        }

        private void OnClearSelection(object sender, RoutedEventArgs e) => ClearSelection();

        // 選取範圍：物件及其子欄位，可再依 _elementFieldFilter 篩選子欄位
        private bool InSelection(ParamItem p)
        {
            bool underSel;
            // A multi-selection of more than one prefix takes precedence over _selPrefix. With
            // neither set, every parameter counts as selected. Matching requires an ordinal dot
            // boundary, so "a.b" does not capture "a.bc".
            if (_multiSelectedPrefixes.Count > 1)
            {
                underSel = _multiSelectedPrefixes.Any(pre =>
                    p.Path == pre || p.Path.StartsWith(pre + ".", System.StringComparison.Ordinal));
            }
            else if (_selPrefix != null)
            {
                underSel = p.Path == _selPrefix || p.Path.StartsWith(_selPrefix + ".", System.StringComparison.Ordinal);
            }
            else
            {
                return true;
            }
            if (!underSel)
                return false;

            // Element rows always pass the field filter. Other rows pass when the filter appears,
            // case-insensitively, in their label, group, path or note.
            if (_elementFieldFilter.Length == 0 || p.Kind == ParamKind.Element)
                return true;

            return p.Label.Contains(_elementFieldFilter, System.StringComparison.OrdinalIgnoreCase)
                || p.Group.Contains(_elementFieldFilter, System.StringComparison.OrdinalIgnoreCase)
                || p.Path.Contains(_elementFieldFilter, System.StringComparison.OrdinalIgnoreCase)
                || p.Note.Contains(_elementFieldFilter, System.StringComparison.OrdinalIgnoreCase);
        }

        private static void MarkLocatable(List<ParamItem> list)
        {
            // Collects coordinate-table paths, plus numeric ".0" paths whose parent's last segment
            // is a point key. For "e.pos.0" the parent is "e.pos". The length guard keeps the
            // slice valid.
            var pointArrays = list.Where(x =>
                    (x.Kind == ParamKind.Table && x.Columns >= 2 && IsCoordinateTable(x.Path))
                    || (x.Kind == ParamKind.Number && x.Path.EndsWith(".0") && x.Path.Length > 2 && PointKeys.Contains(Last(x.Path[..^2]))))
                .Select(x => x.Path)
                .ToList();
            foreach (var it in list)
            {
                // An element can be located if any collected path lies under it, or if it is an
                // item of a flood2d.network array whose last segment is a link array.
                if (it.Kind == ParamKind.Element)
                    it.CanLocate = pointArrays.Any(g => g.StartsWith(it.Path + '.')) ||
                                   (it.ArrayPath.StartsWith("flood2d.network.") && LinkArrays.Contains(Last(it.ArrayPath)));
                else if (it.Kind == ParamKind.Table && it.Columns >= 2 && IsCoordinateTable(it.Path))
                    it.CanLocate = true;
            }
        }

        private List<(Point[] pts, bool closed)> CollectMapGeometryForPrefix(string prefix, JsonNode json,
            List<MapView.EditShape> shapes)
        {
            // Drawn shapes at the prefix or any child path are used first. The fallbacks below run
            // only while nothing has been found.
            var mapped = shapes.Where(s => s.Path == prefix || IsChildPathOf(prefix, s.Path))
                .Select(s => (s.Pts.ToArray(), s.Closed))
                .ToList();
            // The from/to endpoint fallback applies only when both from and to are strings.
            if (mapped.Count == 0 && NodeAt(json, prefix) is JsonObject obj &&
                obj["from"] is JsonValue jfrom && jfrom.TryGetValue<string>(out var fromS) &&
                obj["to"] is JsonValue jto && jto.TryGetValue<string>(out var toS))
            {
                // Node id → the index before its point shape, so shapes[Idx + 1] is the node.
                var ids = NodeIdsByKey(json).GroupBy(kv => kv.Value).ToDictionary(g => g.Key,
                    g => (Kind: "storm", Idx: shapes.FindIndex(s => s.Key == g.First().Key) - 1));
                // A node id resolves first to the point shape just after its stored index.
                // Otherwise it resolves to the element whose ElementId matches, using the first
                // point of that element's open shape with at least two points, or else
                // Map.PointLocation.
                Point? pt(string v)
                {
                    if (ids.TryGetValue(v, out var pr) && pr.Kind == "storm" && pr.Idx >= 0 && pr.Idx + 1 < shapes.Count &&
                        shapes[pr.Idx + 1].Pts.Count > 0)
                        return shapes[pr.Idx + 1].Pts[0];
                    var n = _allParams.FirstOrDefault(p => p.Kind == ParamKind.Element && ParamBuilder.ElementId(json, p.Path) == v);
                    return n == null ? (Point?)null
                        : shapes.FirstOrDefault(s => s.Path == n.Path && !s.Closed && s.Pts.Count >= 2) is { } sh
                            ? sh.Pts[0]
                            : Map.PointLocation(n.ArrayPath, n.Path);
                }
                var a = pt(fromS);
                // The "to" endpoint is looked up only when the "from" endpoint resolved, and a
                // segment is added only when both endpoints did.
                var b = a != null ? pt(toS) : null;
                if (a != null && b != null)
                    mapped.Add((new[] { a.Value, b.Value }, false));
            }
            // The last fallback asks the map for network geometry by the element's "id" string.
            if (mapped.Count == 0 && NodeAt(json, prefix + ".id") is JsonValue jid && jid.TryGetValue<string>(out var id))
            {
                var nl = Map.NetworkGeometry(id);
                if (nl != null)
                    mapped.Add((nl, false));
            }
            return mapped;
        }

        /// <summary>依參數前綴組出地圖高亮幾何（不改目前地圖選取）；無幾何時傳回 null。</summary>
        internal List<(Point[] pts, bool closed)>? TryBuildMapHighlightForPrefix(string prefix)
        {
            var json = WorkingJson();
            // Shapes are rebuilt from WorkingJson on every call rather than cached.
            var (shapes, _) = BuildShapes(json);
            var mapped = CollectMapGeometryForPrefix(prefix, json, shapes);
            return mapped.Count > 0 ? mapped : null;
        }

        /// <summary>切到地圖頁，縮放聚焦並高亮指定前綴的物件；找不到幾何時傳回 false。</summary>
        internal bool LocatePrefixOnMap(string prefix)
        {
            var json = WorkingJson();
            var (shapes, _) = BuildShapes(json);
            var mapped = CollectMapGeometryForPrefix(prefix, json, shapes);
            if (mapped.Count == 0) return false;
            var pts = mapped.SelectMany(m => m.pts).ToList();
            if (pts.Count == 0) return false;
            // The box starts as the zero-size rectangle at the first point and grows by union. A
            // single point therefore gives an empty-area box.
            var bb = new Rect(pts[0], pts[0]);
            foreach (var q in pts) bb.Union(q);
            var lbl = ElementLabel(prefix, prefix);
            ShowPage(2);
            Map.ZoomTo(bb, 40);
            Map.SetHighlight(mapped, lbl);
            MapHover.Text = MapToolText.Located(lbl);
            return true;
        }

        /// <summary>在地圖上定位物件；找不到幾何時顯示警告。</summary>
        internal bool LocateElement(string prefix)
        {
            // A false result from LocatePrefixOnMap leaves the page and highlight as they were,
            // and only the warning status is shown.
            var ok = LocatePrefixOnMap(prefix);
            if (ok) return true;
            SetStatus(MapToolText.NothingToLocate, Theme.Warning);
            return false;
        }
    }
}
