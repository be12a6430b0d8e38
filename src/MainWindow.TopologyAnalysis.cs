/*
 * Reads the project's JSON tree and derives drainage-network topology diagnostics, and also holds
 * settings.json persistence, a Taiwan-coverage test for the current map projection, and the
 * map-tool wiring with its language refresh. AnalyzeTopologyCore first takes the site boundary
 * from ExtractBoundaryRings. It then walks buildings, network nodes, ditches, culverts and the
 * five link groups, and finally runs an isolated-node pass and a connected-component outfall pass.
 * Out-of-bounds tests go through IsPointInsideOrNearRings and MinDistanceToRings. A shared set of
 * referenced ids is filled by the buildings, ditches and link groups and read only by the
 * isolation pass, so that pass must run after them. InitMapTools subscribes the map and window
 * handlers, then restores the basemap choice from settings unless an automation directory is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

public partial class MainWindow : Window
{
    private bool CrsCoversTaiwan()
    {
        // A TWD97 projection counts as covering Taiwan without any geometric test.
        if (MapProjection.IsTwd97) return true;
        var b = MapProjection.Bounds;
        // With four bounds values this is an overlap test, not containment: b[0] and b[2] are
        // compared against the longitude limits 117.5–123 and b[1] and b[3] against the latitude
        // limits 21–27. For example, bounds (120, 22, 121, 25) return true, and so does any box
        // that merely crosses the region.
        if (b is { Length: 4 })
            return b[0] < 123.0 && b[2] > 117.5 && b[1] < 27.0 && b[3] > 21.0;
        // Fallback when the bounds are not exactly four values: only the centre of the current
        // world view is inverse-projected and tested. An empty view gives false.
        var vw = Map.ViewWorld;
        if (vw.IsEmpty) return false;
        var ll = MapProjection.Inverse(vw.Left + vw.Width / 2, vw.Top + vw.Height / 2);
        var lon = ll.Item1;
        var lat = ll.Item2;
        // A non-finite longitude from the inverse projection yields false. Latitude needs no such
        // check here, because NaN fails every comparison anyway.
        return double.IsFinite(lon) && lon > 117.5 && lon < 123.0 && lat > 21.0 && lat < 27.0;
    }

    /// <summary>從網格混合子 JSON 推敲網絡拓樸問題（純讀）；回傳 (邊界準則環, 系統影響範疇環, 線段, 點, 診斷項)。</summary>
    private static (List<Point[]> siteRings, List<Point[]> coverageRings, List<(string Id, string Kind, Point[] Pts, bool Reg)> Links, List<(string Id, string Kind, Point Pt)> Nodes, List<TopoDiagItem> Items) AnalyzeTopologyCore(JsonNode? root)
    {
        // Boundary rings are extracted first, and the result tuple is returned even when root is
        // null; in that case every list is empty.
        var siteRings = ExtractBoundaryRings(root);
        var covRings = new List<Point[]>();
        var links = new List<(string Id, string Kind, Point[] Pts, bool Reg)>();
        var nodes = new List<(string Id, string Kind, Point Pt)>();
        var items = new List<TopoDiagItem>();
        if (root == null) return (siteRings, covRings, links, nodes, items);

        // ── 建築物 polygon：蓋住的節點自然是頂沈管，不是孤立（與 Ring 3 推導同邏輯）──
        var referencedIds = new HashSet<string>(StringComparer.Ordinal);
        // Each building polygon with at least three points becomes a coverage ring. The roof_node
        // is recorded as referenced even when the polygon is too short, so that node is never
        // reported as isolated.
        if (NodeAt(root, "flood2d.buildings") is JsonArray blds)
            for (var bi = 0; bi < blds.Count; bi++)
            {
                var b = blds[bi];
                var bp = ReadPoints(b?["polygon"]);
                if (bp.Count >= 3)
                {
                    var arr = bp.ToArray();
                    covRings.Add(arr);
                    // The fallback name is 1-based, so index 0 becomes "B1".
                    var bName = ReadString(b, "name") ?? $"B{bi + 1}";

                    // The boundary check runs only when a site boundary exists, with a 0.5
                    // tolerance. The first outside vertex becomes the marker, and the detail
                    // reports how many vertices lie outside and the largest distance among them.
                    if (siteRings.Count > 0)
                    {
                        var outPts = arr.Where(p => !IsPointInsideOrNearRings(siteRings, p, 0.5)).ToArray();
                        if (outPts.Length > 0)
                        {
                            var firstOut = outPts[0];
                            var maxDist = outPts.Max(p => MinDistanceToRings(siteRings, p));
                            items.Add(new TopoDiagItem(TopoDiagKind.OutOfBounds, false, $"flood2d.buildings.{bi}", bName,
                                MapDiagText.BuildingOutside(bName),
                                MapDiagText.BuildingOutsideDetail(outPts.Length, maxDist),
                                [firstOut]));
                        }
                    }
                }

                var roof = ReadString(b, "roof_node");
                if (roof is { Length: > 0 }) referencedIds.Add(roof);
            }
        // Without a network section, only the building results are returned.
        var net = NodeAt(root, "flood2d.network");
        if (net == null) return (siteRings, covRings, links, nodes, items);

        var nodeList = new List<ParsedNetNode>();
        // nodeList keeps every parsed node, duplicates included, but nodeMap keeps only the first
        // node for each id. As a result, lookups and components resolve a duplicate id to its
        // first entry.
        var nodeMap = new Dictionary<string, ParsedNetNode>(StringComparer.Ordinal);
        if (net["nodes"] is JsonArray nds)
            for (var i = 0; i < nds.Count; i++)
            {
                var nd = nds[i];
                if (nd == null) continue;
                // A missing id becomes N1, N2, … by position, and a missing kind defaults to
                // junction.
                var id = ReadString(nd, "id") ?? $"N{i + 1}";
                var kind = ReadString(nd, "kind") ?? "junction";
                var hasAt = TryReadPoint(nd["at"], out var pAt);
                var pn = new ParsedNetNode
                {
                    Index = i, Path = $"flood2d.network.nodes.{i}", Id = id, Kind = kind, At = pAt, HasAt = hasAt,
                    Invert = ReadNumber(nd, "invert"), Rim = ReadNumber(nd, "rim"), DepthM = ReadNumber(nd, "depth_m")
                };
                nodeList.Add(pn);
                if (!nodeMap.ContainsKey(id)) nodeMap[id] = pn;
                // Only nodes with a readable "at" point are returned for drawing.
                if (hasAt) nodes.Add((id, kind, pAt));

                // 點標高錯誤檢查 (Domain Validation & Physics)
                if (pn.Rim.HasValue && pn.Invert.HasValue && pn.Rim.Value <= pn.Invert.Value + 1e-6)
                {
                    items.Add(new TopoDiagItem(TopoDiagKind.ElevationError, true, pn.Path, id,
                        MapDiagText.RimBelowInvert(id),
                        MapDiagText.RimBelowInvertDetail(pn.Rim!.Value, pn.Invert!.Value),
                        hasAt ? [pAt] : []));
                }
                else if (pn.DepthM.HasValue && pn.DepthM.Value <= 0 && !string.Equals(kind, "surface", StringComparison.OrdinalIgnoreCase))
                {
                    items.Add(new TopoDiagItem(TopoDiagKind.ElevationError, true, pn.Path, id,
                        MapDiagText.BadDepth(id),
                        MapDiagText.BadDepthDetail(pn.DepthM!.Value),
                        hasAt ? [pAt] : []));
                }

                // Node kinds starting with "outfall" (case-insensitive) are exempt from the
                // boundary check. Every other located node is tested with the same 0.5 tolerance.
                if (hasAt && siteRings.Count > 0 && !kind.StartsWith("outfall", StringComparison.OrdinalIgnoreCase) && !IsPointInsideOrNearRings(siteRings, pAt, 0.5))
                {
                    var dist = MinDistanceToRings(siteRings, pAt);
                    items.Add(new TopoDiagItem(TopoDiagKind.OutOfBounds, false, pn.Path, id,
                        MapDiagText.NodeOutside(id),
                        MapDiagText.NodeOutsideDetail(dist),
                        [pAt]));
                }
            }

        // Ditches are drawn when they have at least two points, and their "to" id counts as
        // referenced even if no such node exists. Ditches never enter parsedLinks, so they play no
        // part in the component graph.
        if (net["ditches"] is JsonArray dit)
            for (var i = 0; i < dit.Count; i++)
            {
                var d = dit[i];
                if (d == null) continue;
                var id = ReadString(d, "id") ?? $"D{i + 1}";
                var path = ReadPoints(d["path"]);
                if (path.Count >= 2) links.Add((id, "側溝", path.ToArray(), false));
                var to = ReadString(d, "to");
                if (to is { Length: > 0 })
                {
                    referencedIds.Add(to);
                    // A missing downstream node is marked at the ditch's last path point, or with
                    // no point when the path is empty.
                    if (!nodeMap.ContainsKey(to))
                        items.Add(new TopoDiagItem(TopoDiagKind.MissingEndpoint, true, $"flood2d.network.ditches.{i}", id,
                            MapDiagText.DitchNoDownstream(id),
                            MapDiagText.DitchNoDownstreamDetail(to),
                            path.Count > 0 ? [path[path.Count - 1]] : []));
                }
            }
        // Culverts are geometry only: a path of two or more points, else a two-point line built
        // from the from/to coordinates. They add no referenced ids and raise no diagnostics.
        if (net["culverts"] is JsonArray cul)
            for (var i = 0; i < cul.Count; i++)
            {
                var c = cul[i];
                if (c == null) continue;
                var id = ReadString(c, "id") ?? $"C{i + 1}";
                var path = ReadPoints(c["path"]);
                if (path.Count < 2 && TryReadPoint(c["from"], out var p1) && TryReadPoint(c["to"], out var p2))
                    path = [p1, p2];
                if (path.Count >= 2) links.Add((id, "涵管", path.ToArray(), false));
            }

        var parsedLinks = new List<ParsedNetLink>();
        // Each tuple gives the JSON key, the group label and a regulator flag. The flag is false
        // only for plain links, which makes those the only links that get the slope check below.
        foreach (var (key, label, isReg) in new[]
                 {
                     ("links", "管渠", false),
                     ("orifices", "孔口", true),
                     ("weirs", "堰", true),
                     ("pumps", "抽水機", true),
                     ("outlets", "出流設施", true)
                 })
        {
            if (net[key] is not JsonArray arr) continue;
            for (var i = 0; i < arr.Count; i++)
            {
                var l = arr[i];
                if (l == null) continue;
                // A missing id falls back to the key plus a 1-based index, for example links_1.
                var id = ReadString(l, "id") ?? $"{key}_{i + 1}";
                // Missing endpoints become empty strings rather than null, because
                // Dictionary.TryGetValue throws on a null key.
                var from = ReadString(l, "from") ?? "";
                var to = ReadString(l, "to") ?? "";
                var path = ReadPoints(l["path"]);
                var pl = new ParsedNetLink
                {
                    GroupKey = key, GroupLabel = label, Index = i, Path = $"flood2d.network.{key}.{i}", Id = id,
                    From = from, To = to, ZFrom = ReadNumber(l, "z_from"), ZTo = ReadNumber(l, "z_to"),
                    FromOffset = ReadNumber(l, "from_offset_m"), ToOffset = ReadNumber(l, "to_offset_m"),
                    Vertices = path, IsRegulator = isReg
                };
                parsedLinks.Add(pl);
                if (from.Length > 0) referencedIds.Add(from);
                if (to.Length > 0) referencedIds.Add(to);

                var hasFrom = nodeMap.TryGetValue(from, out var fromN);
                var hasTo = nodeMap.TryGetValue(to, out var toN);

                // Drawn geometry uses the explicit path when it has two or more vertices.
                // Otherwise it uses whichever endpoint nodes exist and have coordinates, and the
                // link is drawn only if both do.
                var l2d = new List<Point>();
                if (path.Count >= 2) l2d.AddRange(path);
                else
                {
                    if (hasFrom && fromN.HasAt) l2d.Add(fromN.At);
                    if (hasTo && toN.HasAt) l2d.Add(toN.At);
                }
                if (l2d.Count >= 2) links.Add((id, label, l2d.ToArray(), isReg));

                // A dangling link is an error. Its detail names the missing side or sides, and its
                // markers are the drawn points, or failing those the one located endpoint.
                if (!hasFrom || !hasTo)
                {
                    var errPts = new List<Point>();
                    if (l2d.Count > 0) errPts.AddRange(l2d);
                    else
                    {
                        if (hasFrom && fromN.HasAt) errPts.Add(fromN.At);
                        if (hasTo && toN.HasAt) errPts.Add(toN.At);
                    }
                    var missingPartDetail = !hasFrom && !hasTo
                        ? MapDiagText.MissingBoth(from, to)
                        : !hasFrom ? MapDiagText.MissingFrom(from) : MapDiagText.MissingTo(to);
                    items.Add(new TopoDiagItem(TopoDiagKind.MissingEndpoint, true, pl.Path, id,
                        MapDiagText.LinkDangling(MapViewText.NetGroup(label), id), missingPartDetail, errPts.ToArray()));
                }
                else if (string.Equals(from, to, StringComparison.Ordinal))
                {
                    // This branch is reached only when both endpoints exist. A link whose from and
                    // to ids are equal is reported as a self-loop instead of being slope-checked.
                    items.Add(new TopoDiagItem(TopoDiagKind.MissingEndpoint, true, pl.Path, id,
                        MapDiagText.LinkSelfLoop(MapViewText.NetGroup(label), id),
                        MapDiagText.SelfLoopDetail(from),
                        hasFrom && fromN.HasAt ? [fromN.At] : []));
                }
                else if (!isReg)
                {
                    // 反/零坡檢查 (Slope Check)
                    var upZ = pl.ZFrom ?? (fromN.Invert + pl.FromOffset.GetValueOrDefault());
                    var dnZ = pl.ZTo ?? (toN.Invert + pl.ToOffset.GetValueOrDefault());
                    // Each end's elevation is the explicit z_from/z_to, else the node invert plus
                    // its offset, with a missing offset counted as 0. For example, invert 5.0 with
                    // offset 0.3 gives 5.3. If neither z nor invert exists, that end is null and
                    // the check is skipped.
                    if (upZ.HasValue && dnZ.HasValue)
                    {
                        // The markers fall back to the endpoint coordinates, or to none, when
                        // there is no drawn geometry.
                        var pts = l2d.Count >= 2 ? l2d.ToArray() : (fromN.HasAt && toN.HasAt ? new[] { fromN.At, toN.At } : Array.Empty<Point>());
                        // The upstream end lying more than 1e-5 below the downstream end is an
                        // adverse-slope error. For example, up 5.30 and down 5.32 give a drop of
                        // 0.02. A difference within 1e-5 is only a flat-slope warning.
                        if (upZ.Value < dnZ.Value - 1e-5)
                        {
                            var drop = dnZ.Value - upZ.Value;
                            items.Add(new TopoDiagItem(TopoDiagKind.ReverseSlope, true, pl.Path, id,
                                MapDiagText.AdverseSlope(id, from, to),
                                MapDiagText.AdverseSlopeDetail(upZ.Value, dnZ.Value, drop), pts));
                        }
                        else if (Math.Abs(upZ.Value - dnZ.Value) <= 1e-5)
                        {
                            items.Add(new TopoDiagItem(TopoDiagKind.FlatSlope, false, pl.Path, id,
                                MapDiagText.ZeroSlope(id), MapDiagText.ZeroSlopeDetail(upZ.Value), pts));
                        }
                    }
                }
            }
        }

        // ── 網路孤立了（Ring 3）──
        if (nodeList.Count > 0 && (parsedLinks.Count > 0 || nodeList.Count > 1))
            foreach (var pn in nodeList)
            {
                // This pass runs only when there is at least one link or more than one node, so a
                // lone node in an otherwise empty network is not flagged. References come from
                // roof nodes, ditch targets and link endpoints; culverts do not count.
                if (!referencedIds.Contains(pn.Id))
                    items.Add(new TopoDiagItem(TopoDiagKind.IsolatedNode, false, pn.Path, pn.Id,
                        MapDiagText.IsolatedNode(pn.Id), MapDiagText.IsolatedNodeDetail,
                        pn.HasAt ? [pn.At] : []));
            }

        // ── 無出流口 / Ring 1 ──
        var adj = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // The adjacency graph is undirected and built from every parsed link group. Links are
        // skipped when an endpoint is unknown or when both ends are the same node.
        foreach (var pn in nodeList) adj[pn.Id] = [];
        foreach (var pl in parsedLinks)
        {
            if (adj.ContainsKey(pl.From) && adj.ContainsKey(pl.To) && pl.From != pl.To)
            {
                adj[pl.From].Add(pl.To);
                adj[pl.To].Add(pl.From);
            }
        }
        var visited = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pn in nodeList)
        {
            // A breadth-first search starts from each unvisited node that has at least one
            // neighbour, so nodes with no edges form no component here.
            if (visited.Contains(pn.Id) || adj[pn.Id].Count == 0) continue;
            var component = new List<ParsedNetNode>();
            var q = new Queue<string>();
            visited.Add(pn.Id);
            q.Enqueue(pn.Id);
            while (q.Count > 0)
            {
                var cur = q.Dequeue();
                // Component members are resolved through nodeMap, so a duplicated id contributes
                // only its first node.
                if (nodeMap.TryGetValue(cur, out var cn)) component.Add(cn);
                foreach (var neighbor in adj[cur])
                {
                    if (visited.Add(neighbor)) q.Enqueue(neighbor);
                }
            }
            // A component is acceptable when any member has the exact kind outfall, outfall_stage
            // or surface. Note that this is exact matching, unlike the prefix test used for the
            // boundary exemption.
            if (component.Any(c => string.Equals(c.Kind, "outfall", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(c.Kind, "outfall_stage", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(c.Kind, "surface", StringComparison.OrdinalIgnoreCase))) continue;
            if (component.Count < 2) continue;
            // At most five ids are listed; for example, a seven-node component shows five ids
            // followed by the MoreNodes suffix carrying the total of 7.
            var joined = string.Join(MapDiagText.ListSep, component.Take(5).Select(c => c.Id)) +
                         (component.Count > 5 ? MapDiagText.MoreNodes(component.Count) : "");
            var pts = component.Where(c => c.HasAt).Select(c => c.At).ToArray();
            // The report is anchored on the first node reached by the search, and its markers are
            // every located member.
            items.Add(new TopoDiagItem(TopoDiagKind.NoOutfall, true, component[0].Path, component[0].Id,
                MapDiagText.NoOutfall(component[0].Id), MapDiagText.NoOutfallDetail(joined), pts));
        }

        // Items with IsError true are moved ahead of the rest. List.Sort is not stable, so the
        // order within each group may change.
        items.Sort((a, b) => b.IsError.CompareTo(a.IsError));
        return (siteRings, covRings, links, nodes, items);
    }

    // ParsedNetNode and ParsedNetLink are built in MainWindow.Records.cs and MainWindow.HelperTypes.cs.

    private static List<Point[]> ExtractBoundaryRings(JsonNode? root)
    {
        var rings = new List<Point[]>();
        if (root == null) return rings;

        // The first source that yields rings wins: the site polygon, then the slope-analysis
        // boundary, then the design polygon.
        CollectRings(NodeAt(root, "flood2d.site_polygon"), rings);
        if (rings.Count == 0)
            CollectRings(NodeAt(root, "terrain.slope_analysis.boundary"), rings);
        if (rings.Count == 0)
            CollectRings(NodeAt(root, "terrain.design.polygon"), rings);

        return rings;
    }

    private static bool IsPointInsideOrNearRings(List<Point[]> rings, Point q, double tolMeters)
    {
        foreach (var ring in rings)
        {
            // A point passes if it lies inside any ring; otherwise it passes if it is within the
            // tolerance of any ring edge.
            if (MapView.Contains(ring, q)) return true;
        }
        return MinDistanceToRings(rings, q) <= tolMeters;
    }

    /// <summary>
    /// The distance to each edge is found by projecting q onto the segment, including the closing
    /// edge from the last vertex back to the first. For example, q=(5,3) against edge (0,0)–(10,0)
    /// gives t=0.5, a projection of (5,0) and a distance of 3. A zero-length edge measures the
    /// distance to p1.
    /// </summary>
    private static double MinDistanceToRings(List<Point[]> rings, Point q)
    {
        var minDist = double.MaxValue;
        foreach (var ring in rings)
        {
            var n = ring.Length;
            for (var i = 0; i < n; i++)
            {
                var p1 = ring[i];
                var p2 = ring[(i + 1) % n];
                var seg = p2 - p1;
                var lenSq = seg.LengthSquared;
                double t;
                if (lenSq > 0)
                {
                    t = Vector.Multiply(q - p1, seg) / lenSq;
                    t = Math.Clamp(t, 0.0, 1.0);
                }
                else
                {
                    t = 0;
                }
                var proj = p1 + seg * t;
                var dist = (q - proj).Length;
                if (dist < minDist) minDist = dist;
            }
        }
        // When no edge exists at all, the result is 0.0 rather than MaxValue.
        return minDist == double.MaxValue ? 0.0 : minDist;
    }

    internal static string? TileCacheOverride { get; set; }

    /// <summary>
    /// The settings file lives in roaming user data, unless RecentOverride is set; in that case it
    /// sits beside that file.
    /// </summary>
    private static string SettingsPath => RecentOverride == null
        ? UserDataPaths.Roaming("settings.json")
        : Path.Combine(System.IO.Path.GetDirectoryName(RecentOverride)!, "settings.json");

    private static JsonObject LoadSettings()
    {
        try
        {
            // A missing file, a non-object root, or an IO, permission or parse failure all yield
            // an empty object.
            return File.Exists(SettingsPath) && JsonNode.Parse(File.ReadAllText(SettingsPath)) is JsonObject s ? s : new JsonObject();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new JsonObject(); }
    }

    private static void SaveSetting(string key, string value)
    {
        try
        {
            // Each save reloads the whole file and rewrites it indented, so keys written by
            // earlier calls are kept. Write failures are ignored.
            var s = LoadSettings();
            s[key] = (JsonNode)value;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, s.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 設定存不下不影響主功能 */ }
    }

    // ── 地圖工具（檢視 + 繪制）──
    private void InitMapTools()
    {
        // The two extra tool entries are added before any handlers are attached.
        EnsureMapToolBoxItems();
        HydroStudio.MapProjection.Changed += OnProjectCrsChanged;
        var mapLang = UiI18n.CurrentLanguage;
        // LayoutUpdated fires often, so the captured language is compared first, and the map text
        // is refreshed only when the language has actually changed.
        Map.LayoutUpdated += (_, _) =>
        {
            if (string.Equals(mapLang, UiI18n.CurrentLanguage, StringComparison.Ordinal))
                return;
            mapLang = UiI18n.CurrentLanguage;
            RefreshMapToolsLanguage();
        };
        Map.SketchFinished += OnSketchFinished;
        Map.Picked += OnMapPicked;
        Map.VertexMoved += OnVertexMoved;
        Map.VertexInserted += OnVertexInserted;
        Map.VertexDeleted += OnVertexDeleted;
        Map.ToolShortcut += SetMapTool;
        Map.BoxSelected += OnMapBoxSelected;
        Map.DeleteKeyPressed += OnMapDeleteKey;
        PreviewKeyDown += OnWindowPreviewKey;
        // 狀態列顯示縮放%。
        PreviewMouseWheel += OnWindowPreviewMouseWheelZoom;
        SizeChanged += (_, _) => SyncStatusZoom();
        Loaded += (_, _) => SyncStatusZoom();
        InitRefWizard();

        InitEnhancedMapContextMenu();
        InitSectionInteractiveTools();
        EnsureModelExplorerUI();
        // The automation modes return here, after every handler is attached but before settings
        // are read.
        if (_snapshotDir != null || _selftestDir != null || _uxTestDir != null) return; // 自動化截圖／自檢／介面巡檢：不碰 settings.json
        // The flag is raised only while the restored basemap index is applied, and the finally
        // block resets it even if LoadCustomTiles throws.
        _loadingSettings = true;
        try
        {
            var want = (LoadSettings()["basemap"] as JsonValue)?.TryGetValue<string>(out var b) == true ? b : "";
            // Unknown or empty values select index 0, and custom tiles are chosen only when
            // LoadCustomTiles returns something.
            BasemapBox.SelectedIndex = want switch
            {
                "EMAP3826" => 1,
                "PHOTO3826" => 2,
                "osm" => 3,
                "custom" when LoadCustomTiles() != null => 4,
                _ => 0
            };
        }
        finally
        {
            _loadingSettings = false;
        }
    }


    private void EnsureMapToolBoxItems()
    {
        // The two items are added only while the box holds eight or fewer entries, so repeated
        // calls do not add them twice. Starting from eight entries, they land at indices 8 and 9.
        if (MapToolBox == null || MapToolBox.Items.Count > 8) return;
        MapToolBox.Items.Add(new ComboBoxItem
        {
            Content = MapViewText.ToolName(MapView.Tool.BoxSelect),
            ToolTip = MapToolText.BoxSelectTip
        });
        MapToolBox.Items.Add(new ComboBoxItem
        {
            Content = MapViewText.ToolName(MapView.Tool.FloodProbe),
            ToolTip = MapToolText.FloodProbeTip
        });
    }

    /// <summary>主視窗語系切換後，同步地圖區專屬工具面板文案。</summary>
    internal void RefreshMapToolsLanguage()
    {
        _refreshMapContextMenuHeaders?.Invoke();

        // Relabelling requires at least ten entries, with entries 8 and 9 being ComboBoxItems that
        // carry a tooltip, matching the positions EnsureMapToolBoxItems fills.
        if (MapToolBox != null && MapToolBox.Items.Count > 9
            && MapToolBox.Items[8] is ComboBoxItem { ToolTip: _ } boxItem
            && MapToolBox.Items[9] is ComboBoxItem { ToolTip: _ } probeItem)
        {
            boxItem.Content = MapViewText.ToolName(MapView.Tool.BoxSelect);
            boxItem.ToolTip = MapToolText.BoxSelectTip;
            probeItem.Content = MapViewText.ToolName(MapView.Tool.FloodProbe);
            probeItem.ToolTip = MapToolText.FloodProbeTip;
        }

        UpdateCrsButton();
        if (LayerHudToggle != null && LayerHudBody != null)
            LayerHudToggle.Content = LayerHudBody.Visibility == Visibility.Visible
                ? MapToolText.LayersExpanded
                : MapToolText.LayersCollapsed;
        UpdateMapDiagButtonBadge();

        // The probe panel is expected to hold the pop-out button first and the CSV-copy button
        // second.
        if (_floodProbeActionsPanel is { Children.Count: >= 2 }
            && _floodProbeActionsPanel.Children[0] is Button popoutBtn
            && _floodProbeActionsPanel.Children[1] is Button csvBtn)
        {
            popoutBtn.Content = MapToolText.ProbePopout;
            popoutBtn.ToolTip = MapToolText.ProbePopoutTip;
            csvBtn.Content = MapToolText.ProbeCopyCsv;
            csvBtn.ToolTip = MapToolText.ProbeCopyCsvTip;
        }

        if (_secChipTrialSurf != null)
        {
            _secChipTrialSurf.Content = MapToolText.ChipTrialSurfaces;
            _secChipTrialSurf.ToolTip = MapToolText.ChipTrialSurfacesTip;
        }

        if (_secChipTrialEnv != null)
        {
            _secChipTrialEnv.Content = MapToolText.ChipEnvelope;
            _secChipTrialEnv.ToolTip = MapToolText.ChipEnvelopeTip;
        }

        // The map's own text is refreshed last, after the surrounding panels.
        Map?.RefreshUiLanguage();
    }
}
