/*
 * Runs a local preflight check over the parsed project JSON tree, producing a list of diagnostics
 * and a rough compute-cost estimate. With no tree it only re-parses the raw TOML to report a
 * syntax error. Otherwise it runs checks in a fixed sequence: topology, ponds, culverts, slopes,
 * walls, earthwork buffers, ditch cycles, Flood2D zones, coordinate ranges and site polygon. Each
 * check appends entries to one shared list, carrying a code, severity, category, element path and
 * the view to open. A workload pass then turns Flood2D grid steps and seepage FEM element counts
 * into a cost tier, and the list is sorted so entries with IsError true come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;

namespace HydroStudio
{
    public partial class MainWindow
    {
        /// <summary>
        /// 本地体检：扫描整棵项目树，生成诊断列表与计算量预估。
        /// 诊断严重度：error 拦截运行 / warning 仅提醒。
        /// </summary>
        internal (System.Collections.Generic.List<PreflightDiagDto> diags, PreflightWorkloadDto workload)
            ScanProjectRadarLocally(JsonNode? root, string projectDir, string rawToml)
        {
            // Every check below appends to this one list; nothing is removed from it before the
            // final sort.
            var diags = new System.Collections.Generic.List<PreflightDiagDto>();
            // The workload keeps its default values unless a Flood2D or seepage FEM section is
            // found further down.
            var workload = new PreflightWorkloadDto();

            // Without a tree, the only diagnostic that can be produced is a TOML syntax error from
            // the raw text.
            if (root == null)
            {
                if (!string.IsNullOrWhiteSpace(rawToml))
                {
                    // The converted result is discarded; only the error text is used, and an empty
                    // error falls back to the generic message.
                    Native.TomlToJson(rawToml, out var tomlErr);
                    diags.Add(new PreflightDiagDto
                    {
                        Code = "SYN-TOML-001", Severity = "error", Category = "file_syntax",
                        Title = RadarText.TomlSyntaxTitle,
                        Message = string.IsNullOrWhiteSpace(tomlErr) ? RadarText.TomlSyntaxFallback : tomlErr,
                        ElementPath = "", TargetView = "param",
                    });
                }
                // Returns early, so none of the model checks or workload estimates run.
                return (diags, workload);
            }

            // —— 管网拓扑与高程诊断 ——
            foreach (var d in AnalyzeTopologyCore(root).Items)
            {
                // Maps each topology kind to a diagnostic code; any kind not listed, including
                // OutOfBounds, falls through to BND-OUT-001.
                var code = d.Kind switch
                {
                    TopoDiagKind.ElevationError => "ELEV-NODE-001",
                    TopoDiagKind.ReverseSlope => "ELEV-LINK-001",
                    TopoDiagKind.FlatSlope => "ELEV-LINK-002",
                    TopoDiagKind.MissingEndpoint => "TOPO-NET-001",
                    TopoDiagKind.NoOutfall => "TOPO-NET-003",
                    TopoDiagKind.IsolatedNode => "TOPO-NET-004",
                    _ => "BND-OUT-001",
                };
                // Elevation and slope kinds go to elevation_geometry, OutOfBounds to boundary_crs
                // and every other kind to network_topology. The map view is targeted only when the
                // item has locations, and only ElevationError carries the swap_endpoints quick
                // fix.
                var item = new PreflightDiagDto
                {
                    Code = code, Severity = d.IsError ? "error" : "warning",
                    Category = d.Kind is TopoDiagKind.ElevationError or TopoDiagKind.ReverseSlope or TopoDiagKind.FlatSlope ? "elevation_geometry"
                        : d.Kind == TopoDiagKind.OutOfBounds ? "boundary_crs" : "network_topology",
                    Title = d.Title, Message = d.Detail,
                    ElementPath = d.ElementPath,
                    TargetView = d.Locations.Length > 0 ? "map" : "param",
                    QuickFix = d.Kind == TopoDiagKind.ElevationError ? "swap_endpoints" : null,
                };
                // One location becomes a point, two or more become a bounding box, and zero
                // locations leave both unset.
                if (d.Locations.Length == 1) item.Point = new[] { d.Locations[0].X, d.Locations[0].Y };
                else if (d.Locations.Length >= 2) item.Bbox = BboxOf(d.Locations);
                diags.Add(item);
            }

            // —— 滞洪池高程倒挂 ELEV-POND-001（超高缺省 0.6 m）——
            if (NodeAt(root, "swc.ponds") is JsonArray ponds)
            {
                // A pond is checked only when both bottom and top elevations are present;
                // otherwise it is skipped silently.
                for (int i = 0; i < ponds.Count; i++)
                {
                    var pn = ponds[i];
                    if (ModelNum(pn, "bottom_elev") is not double bottom || ModelNum(pn, "top_elev") is not double top) continue;
                    // Freeboard defaults to 0.6 m, so flowCap is the top minus the freeboard; for
                    // example, top 10.0 with no freeboard gives flowCap 9.4.
                    double fb = ModelNum(pn, "freeboard_m") ?? 0.6;
                    double flowCap = top - fb;
                    double? orifice = ModelNum(pn, "orifice_invert_elev");
                    double? spill = ModelNum(pn, "spillway_crest_elev");
                    var problems = new System.Collections.Generic.List<string>();
                    // The 1e-6 tolerance makes a bottom equal to the top count as inverted.
                    if (bottom >= top - 1e-6)
                        problems.Add(RadarText.PondBottomAboveTop(bottom, top));
                    // The orifice must lie strictly between the bottom and flowCap; with bottom
                    // 5.0 and flowCap 9.4, an orifice at 9.4 is flagged.
                    if (orifice is double oz && (oz <= bottom || oz >= flowCap))
                        problems.Add(RadarText.PondOrificeOutOfRange(oz, flowCap));
                    // The spillway crest must be below the top and not below flowCap by more than
                    // 1e-6; with top 10.0 and flowCap 9.4, crests of 9.0 and 10.0 are flagged,
                    // while 9.5 passes.
                    if (spill is double sz && (sz >= top || flowCap > sz + 1e-6))
                        problems.Add(RadarText.PondSpillwayInverted(sz, flowCap, top));
                    // All problems found for one pond are merged into a single diagnostic rather
                    // than one per problem.
                    if (problems.Count > 0)
                        diags.Add(new PreflightDiagDto
                        {
                            Code = "ELEV-POND-001", Severity = "error", Category = "elevation_geometry",
                            Title = RadarText.PondTitle(ModelStr(pn, "name") ?? $"#{i + 1}"),
                            Message = RadarText.PondIssuesMessage(problems),
                            ElementPath = $"swc.ponds.{i}", TargetView = "section",
                        });
                }
            }

            // —— 涵管进口底高程低于出口（逆坡）ELEV-CULV-001 ——
            if (NodeAt(root, "swc.culverts") is JsonArray culverts)
            {
                for (int i = 0; i < culverts.Count; i++)
                {
                    var cv = culverts[i];
                    string name = ModelStr(cv, "name") ?? RadarText.CulvertDefaultName(i + 1);
                    // Flags a culvert only when both inverts exist and the inlet is lower by more
                    // than 1e-5; for example, inlet 3.00 and outlet 3.10 is flagged.
                    if (ModelNum(cv, "inlet_invert_elev") is double inV && ModelNum(cv, "outlet_invert_elev") is double outV
                        && inV < outV - 1e-5)
                        diags.Add(new PreflightDiagDto
                        {
                            Code = "ELEV-CULV-001", Severity = "error", Category = "elevation_geometry",
                            Title = RadarText.CulvertAdverseTitle(name),
                            Message = RadarText.CulvertAdverseMessage(inV, outV),
                            ElementPath = $"swc.culverts.{i}", TargetView = "param",
                            QuickFix = "swap_culvert_inverts",
                        });
                }
            }

            // —— 边坡剖面地面线倒序 / 锚杆锚固段长度 ——
            if (NodeAt(root, "swc.slopes") is JsonArray slopes)
            {
                for (int i = 0; i < slopes.Count; i++)
                {
                    var sl = slopes[i];
                    string name = ModelStr(sl, "name") ?? RadarText.SlopeDefaultName(i + 1);
                    // A null slope entry gives a null model, so the ground list is empty and the
                    // support check is skipped.
                    var model = sl is not null ? sl["model"] : null;
                    var gPts = ReadPts(model?["ground"]);
                    // Ground X values must strictly increase; any step where the next X is at or
                    // below the previous one flags the slope, so X values of 0, 5, 5 are reported
                    // once.
                    if (gPts.Count >= 2 && Enumerable.Range(0, gPts.Count - 1).Any(k => gPts[k + 1].X <= gPts[k].X + 1e-9))
                        diags.Add(new PreflightDiagDto
                        {
                            Code = "GEOM-SLOPE-001", Severity = "error", Category = "elevation_geometry",
                            Title = RadarText.SlopeGroundReversedTitle(name), Message = RadarText.SlopeGroundReversedMessage,
                            ElementPath = $"swc.slopes.{i}.model.ground", TargetView = "section",
                        });
                    if (model?["supports"] is JsonArray sups)
                    {
                        for (int j = 0; j < sups.Count; j++)
                        {
                            var sup = sups[j];
                            // A support with no kind is treated as an anchor; any other kind is
                            // skipped.
                            if ((ModelStr(sup, "kind") ?? "anchor") != "anchor") continue;
                            // A missing bond length counts as 0 and is therefore flagged along
                            // with any negative value.
                            if ((ModelNum(sup, "bond_length_m") ?? 0.0) <= 0)
                                diags.Add(new PreflightDiagDto
                                {
                                    Code = "GEOM-SLOPE-003", Severity = "error", Category = "elevation_geometry",
                                    Title = RadarText.AnchorBondTitle(name, j + 1), Message = RadarText.AnchorBondMessage,
                                    ElementPath = $"swc.slopes.{i}.model.supports.{j}", TargetView = "section",
                                });
                        }
                    }
                }
            }

            // —— 挡墙剖面：顶宽不得大于底宽、底宽须等于趾+墙+踵 ——
            if (NodeAt(root, "swc.walls") is JsonArray walls)
            {
                for (int i = 0; i < walls.Count; i++)
                {
                    var wl = walls[i];
                    string name = ModelStr(wl, "name") ?? RadarText.WallDefaultName(i + 1);
                    // Reads dimensions from the section sub-object when it exists, otherwise from
                    // the wall entry itself.
                    var sec = wl?["section"] ?? wl;
                    // The stem_* keys take precedence over the width keys, and a wall is flagged
                    // only when the top exceeds the bottom by more than 1e-6.
                    if ((ModelNum(sec, "stem_top_m") ?? ModelNum(sec, "top_width_m")) is double topW
                        && (ModelNum(sec, "stem_bottom_m") ?? ModelNum(sec, "base_width_m")) is double botW && topW > botW + 1e-6)
                        diags.Add(new PreflightDiagDto
                        {
                            Code = "GEOM-WALL-001", Severity = "error", Category = "elevation_geometry",
                            Title = RadarText.WallTopWiderTitle(name), Message = RadarText.WallTopWiderMessage(topW, botW),
                            ElementPath = $"swc.walls.{i}.section", TargetView = "section",
                        });
                    // This check needs all four values; the base width is taken from the section
                    // first and then from the wall entry.
                    if (ModelNum(sec, "toe_m") is double toe && ModelNum(sec, "stem_bottom_m") is double stemB
                        && ModelNum(sec, "heel_m") is double heel && (ModelNum(sec, "base_width_m") ?? ModelNum(wl, "base_width_m")) is double bwSum)
                    {
                        // Tolerance is 0.001; for example, toe 0.5 + stem 0.6 + heel 1.2 = 2.3, so
                        // a base width of 2.35 is flagged.
                        if (Math.Abs(bwSum - (toe + stemB + heel)) > 0.001)
                            diags.Add(new PreflightDiagDto
                            {
                                Code = "GEOM-WALL-002", Severity = "error", Category = "elevation_geometry",
                                Title = RadarText.WallBaseSumTitle(name), Message = RadarText.WallBaseSumMessage(bwSum, toe + stemB + heel),
                                ElementPath = $"swc.walls.{i}.section", TargetView = "section",
                            });
                    }
                }
            }

            // —— 土方单元 GEOM-BUF167-001（开挖/填筑范围距既有建筑不足 10m 时预警）——
            bool newBuilding = NodeAt(root, "jurisdiction.urban_new_building") is JsonValue jnb && jnb.TryGetValue<bool>(out var nb2) && nb2;
            // These rings are used twice: as the structures for the buffer check and as the extent
            // for the Flood2D cell count further down.
            var buildings = ExtractBoundaryRings(root);
            // Skipped when the urban_new_building flag is true, when there are no rings, when
            // there is no swc section, or when terrain.edits is not an array.
            if (!newBuilding && buildings.Count > 0 && NodeAt(root, "swc") is not null
                && NodeAt(root, "terrain.edits") is JsonArray edits)
            {
                for (int i = 0; i < edits.Count; i++)
                {
                    var ed = edits[i];
                    // Only edits that define a cut or fill slope are treated as earthwork.
                    if (ModelNum(ed, "cut_slope_h_per_v") is null && ModelNum(ed, "fill_slope_h_per_v") is null) continue;
                    var pts = ReadPts(ed?["polygon"]);
                    if (pts.Count == 0) continue;
                    // Finds the polygon vertex nearest to any ring; only vertices are measured,
                    // not the polygon edges.
                    Point worst = pts[0];
                    double worstD = double.MaxValue;
                    foreach (var pt in pts)
                    {
                        double dd = MinDistanceToRings(buildings, pt);
                        if (dd < worstD) { worstD = dd; worst = pt; }
                    }
                    // Compares against 9.999, so a nearest vertex at exactly 10 m is not flagged.
                    if (worstD < 9.999)
                        diags.Add(new PreflightDiagDto
                        {
                            Code = "GEOM-BUF167-001", Severity = "warning", Category = "elevation_geometry",
                            Title = RadarText.Buffer167Title(ModelStr(ed, "name") ?? RadarText.BufferDefaultName),
                            Message = RadarText.Buffer167Message(worstD),
                            ElementPath = $"terrain.edits.{i}.polygon", TargetView = "map",
                            Point = new[] { worst.X, worst.Y },
                        });
                }
            }

            // —— 行洪沟环路 ——
            if (NodeAt(root, "swc.ditches") is JsonArray ditches)
            {
                // Unnamed ditches are labelled #n; with duplicate names, TryAdd keeps the first
                // index, so references resolve to the earliest ditch with that name.
                var dNames = new System.Collections.Generic.List<string>();
                var ids = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < ditches.Count; i++)
                {
                    string nm = ModelStr(ditches[i], "name") ?? $"#{i + 1}";
                    dNames.Add(nm);
                    ids.TryAdd(nm, i);
                }
                // One adjacency list per ditch; an edge u to i means ditch i lists ditch u in its
                // from array, so edges point downstream.
                var adj = Enumerable.Range(0, ditches.Count).Select(_ => new System.Collections.Generic.List<int>()).ToArray();
                for (int i = 0; i < ditches.Count; i++)
                {
                    if (ditches[i]?["from"] is not JsonArray from) continue;
                    foreach (var nd in from)
                    {
                        // Entries that are not strings, or are empty strings, are ignored.
                        if (nd is not JsonValue jv || !jv.TryGetValue<string>(out var up) || string.IsNullOrEmpty(up)) continue;
                        // Each unresolved upstream name produces its own TOPO-SWC-001 error, and
                        // no edge is added for it.
                        if (ids.TryGetValue(up, out var u)) adj[u].Add(i);
                        else diags.Add(new PreflightDiagDto
                        {
                            Code = "TOPO-SWC-001", Severity = "error", Category = "network_topology",
                            Title = RadarText.DitchUpstreamMissingTitle(dNames[i]),
                            Message = RadarText.DitchUpstreamMissingMessage(up),
                            ElementPath = $"swc.ditches.{i}.from", TargetView = "param",
                        });
                    }
                }
                // Colour 0 marks a ditch not yet visited; the finder shares this array, the stack
                // and the adjacency lists across every call.
                var color = new int[ditches.Count];
                var stack = new System.Collections.Generic.List<int>();
                var finder = new DitchCycleFinder { color = color, stack = stack, adj = adj, dNames = dNames };
                var sink = new DitchCycleSink { diags = diags };
                // Starting a visit from each unvisited ditch covers groups that are not connected
                // to each other.
                for (int i = 0; i < ditches.Count; i++)
                    if (color[i] == 0) finder.Visit(i, ref sink);
            }

            // —— Flood2D 分区：自交与相互重叠 ——
            if (NodeAt(root, "flood2d.zones") is JsonArray zones)
            {
                // Each zone entry keeps its original index so overlap diagnostics can point at the
                // right array element.
                var zoneRects = new System.Collections.Generic.List<(int idx, string name, System.Collections.Generic.List<Point> ring, Rect box)>();
                for (int i = 0; i < zones.Count; i++)
                {
                    string zn = ModelStr(zones[i], "name") ?? RadarText.ZoneDefaultName(i + 1);
                    var ring = ReadPts(zones[i]?["polygon"]);
                    // Zones with fewer than three points are excluded from both the
                    // self-intersection and the overlap checks.
                    if (ring.Count < 3) continue;
                    // A self-intersecting zone is still added to the overlap list below.
                    if (MapView.SelfIntersects(ring))
                        diags.Add(new PreflightDiagDto
                        {
                            Code = "BND-POLY-001", Severity = "error", Category = "boundary_crs",
                            Title = RadarText.ZoneSelfIntersectTitle(zn),
                            Message = RadarText.ZoneSelfIntersectMessage,
                            ElementPath = $"flood2d.zones.{i}.polygon", TargetView = "map", Bbox = BboxOf(ring),
                        });
                    // The bounding box starts as a zero-size rectangle at the first vertex and
                    // grows through each later vertex.
                    var box = new Rect(ring[0], ring[0]);
                    foreach (var q in ring.Skip(1)) box.Union(q);
                    zoneRects.Add((i, zn, ring, box));
                }
                // Each unordered pair of zones is tested once.
                for (int a = 0; a < zoneRects.Count; a++)
                    for (int b = a + 1; b < zoneRects.Count; b++)
                    {
                        var inter = Rect.Intersect(zoneRects[a].box, zoneRects[b].box);
                        // Skips pairs whose boxes do not intersect, or intersect by 0.1 or less in
                        // width or height.
                        if (inter.IsEmpty || inter.Width <= 0.1 || inter.Height <= 0.1) continue;
                        // Samples a 16 by 16 grid of cell centres inside the box intersection and
                        // counts the points that fall inside both rings, tracking the extent of
                        // those hits.
                        const int G = 16;
                        int hits = 0;
                        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                        for (int gi = 0; gi < G; gi++)
                        {
                            double x = inter.Left + (gi + .5) * inter.Width / G;
                            for (int gj = 0; gj < G; gj++)
                            {
                                double y = inter.Top + (gj + .5) * inter.Height / G;
                                var pt = new Point(x, y);
                                if (!MapView.Contains(zoneRects[a].ring, pt) || !MapView.Contains(zoneRects[b].ring, pt)) continue;
                                hits++; x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                            }
                        }
                        // Estimates the overlap as box area times the hit fraction; a 20 by 10
                        // intersection with 64 of 256 hits gives 50.
                        double interArea = inter.Width * inter.Height * hits / (G * G);
                        // Overlaps of 1.0 square unit or less are ignored.
                        if (interArea > 1.0)
                        {
                            // Pads the hit extent by half a sample cell so the box covers the
                            // sampled cells, not just their centres; the element path names the
                            // later zone of the pair.
                            double hs = inter.Width / G * .5, ht = inter.Height / G * .5;
                            diags.Add(new PreflightDiagDto
                            {
                                Code = "BND-OVERLAP-001", Severity = "error", Category = "boundary_crs",
                                Title = RadarText.ZoneOverlapTitle(zoneRects[a].name, zoneRects[b].name),
                                Message = RadarText.ZoneOverlapMessage(interArea),
                                ElementPath = $"flood2d.zones.{zoneRects[b].idx}.polygon", TargetView = "map",
                                Bbox = new[] { x0 - hs, y0 - ht, x1 + hs, y1 + ht },
                            });
                        }
                    }
            }
            // Handles flood2d sections nested elsewhere in the tree; the top-level section was
            // checked above.
            ScanNestedFlood2d(root, "", diags);

            // —— 坐标系：节点坐标落在经纬度范围内（疑似未投影的经纬度）——
            if (NodeAt(root, "flood2d.network.nodes") is JsonArray mnodes)
            {
                // Wraps a clone of the at array in a new array so ReadPts reads it as one point; a
                // JsonNode that already has a parent cannot be added to another array.
                for (int i = 0; i < mnodes.Count; i++)
                {
                    if (mnodes[i]?["at"] is not JsonArray at || at.Count < 2) continue;
                    var p = ReadPts(new JsonArray(at.DeepClone()));
                    // A count other than one means the at value was not readable as a numeric
                    // pair.
                    if (p.Count != 1) continue;
                    // Both axis orders are accepted, so swapped longitude and latitude are also
                    // caught; for example, (121.5, 25.0) and (25.0, 121.5) are both flagged.
                    bool wgs84 = p[0].X is >= 118 and <= 123.5 && p[0].Y is >= 20.5 and <= 26.5
                              || p[0].Y is >= 118 and <= 123.5 && p[0].X is >= 20.5 and <= 26.5;
                    if (!wgs84) continue;
                    diags.Add(new PreflightDiagDto
                    {
                        Code = "CRS-LONLAT-001", Severity = "error", Category = "boundary_crs",
                        Title = RadarText.LonLatTitle(ModelStr(mnodes[i], "id") ?? $"#{i + 1}"),
                        Message = RadarText.LonLatMessage(p[0].X, p[0].Y),
                        ElementPath = $"flood2d.network.nodes.{i}.at", TargetView = "map",
                        Point = new[] { p[0].X, p[0].Y },
                    });
                }
            }

            // The site polygon uses the same BND-POLY-001 code as zone self-intersections.
            if (NodeAt(root, "flood2d.site_polygon") is JsonArray site)
            {
                var rs = ReadPts(site);
                if (rs.Count >= 3 && MapView.SelfIntersects(rs))
                    diags.Add(new PreflightDiagDto
                    {
                        Code = "BND-POLY-001", Severity = "error", Category = "boundary_crs",
                        Title = RadarText.SitePolygonSelfIntersectTitle,
                        Message = RadarText.SitePolygonSelfIntersectMessage,
                        ElementPath = "flood2d.site_polygon", TargetView = "map", Bbox = BboxOf(rs),
                    });
            }

            // ================================================================
            // 计算量预估：Flood2D 网格步数 + 渗流有限元单元数，折算成本档位
            // ================================================================
            var wSummaryParts = new System.Collections.Generic.List<string>();
            // Accumulates weighted work units from Flood2D and seepage FEM; the total selects the
            // cost tier.
            double wWork = 0.0;
            // Evaluates to about 4 × (3.431 + 1.2), roughly 18.53.
            double wCfl = 4.0 * (Math.Sqrt(11.772) + 1.2);                                  // 4·(√(g·h)+|V|)
            if (NodeAt(root, "flood2d") is JsonObject f2)
            {
                workload.HasFlood2d = true;
                double wHFloor = 0.2;
                // The cell size comes from terrain (default 2.0) and is overridden by flood2d's
                // own value; both are floored at 0.2.
                double wDx = Math.Max(wHFloor, ModelNum(NodeAt(root, "terrain"), "cell_size_m") ?? 2.0);
                wDx = Math.Max(wHFloor, ModelNum(f2, "cell_size_m") ?? wDx);
                workload.Flood2dDxM = wDx;
                // Without rings, a default of 2500 cells is assumed.
                int wCells = 2500;
                if (buildings.Count > 0)
                {
                    var allPts = buildings.SelectMany(r => r).ToList();
                    // Cells span the extent of all ring points, each side at least one cell; a 100
                    // by 50 extent with dx 2 gives 50 × 25 = 1250.
                    wCells = Math.Max(1, (int)(Math.Ceiling(Math.Max(wDx, allPts.Max(p => p.X) - allPts.Min(p => p.X)) / wDx)
                                             * Math.Ceiling(Math.Max(wDx, allPts.Max(p => p.Y) - allPts.Min(p => p.Y)) / wDx)));
                }
                workload.Flood2dCells = wCells;
                // CFL defaults to 0.5 and is clamped to the range 0.05 to 1.0.
                double wCflF = Math.Clamp(ModelNum(f2, "cfl") ?? 0.5, 0.05, 1.0);
                // Time step is CFL × dx / wCfl, clamped to 0.005 to 10 s; for example, 0.5 × 2 /
                // 18.53 is about 0.054 s.
                double wDtMin = Math.Clamp(wCflF * wDx / wCfl, 5e-3, 10.0);
                workload.Flood2dDtMinS = wDtMin;
                // Duration is in hours (default 4, minimum 0.1) and is converted to seconds.
                double wHorizon = Math.Max(0.1, ModelNum(f2, "duration_hr") ?? 4.0) * 3600.0;
                // Work is cells times time steps; 1250 × 14400 / 0.054 is about 3.3e8, which lands
                // in the heavy tier.
                wWork += wCells * (wHorizon / wDtMin);
                wSummaryParts.Add(RadarText.FloodWorkloadPart(wCells, wDx, wDtMin));
                if (f2["inflows"] is JsonArray wInflows)
                    for (int ii = 0; ii < wInflows.Count; ii++)
                    {
                        // Inflows without a non-empty q_cms array are skipped.
                        if (wInflows[ii]?["q_cms"] is not JsonArray qa || qa.Count == 0) continue;
                        // q is never empty here unless q_cms holds no JsonValue entries. In that
                        // case the inflow is skipped.
                        var q = qa.OfType<JsonValue>().Select(v => v.TryGetValue<double>(out var dv) ? dv : 0.0).ToList();
                        if (q.Count == 0) continue;
                        // Warns when the first value is at least 0.5 and at least 25% of the peak;
                        // q = [2, 8, 3] qualifies at exactly 25%.
                        double q0 = q[0], peak = q.Max();
                        if (q0 < 0.5 || peak <= 0 || q0 < 0.25 * peak) continue;   // 首值达到峰值 25% 以上才提醒
                        // The inflow location is used as a map point only when at is exactly one
                        // readable pair.
                        var atA = wInflows[ii]?["at"] is JsonArray atA2 ? ReadPts(new JsonArray(atA2.DeepClone())) : new System.Collections.Generic.List<Point>();
                        diags.Add(new PreflightDiagDto
                        {
                            Code = "HYD-WARMUP-001", Severity = "warning", Category = "physical_param",
                            Title = RadarText.WarmupTitle(ModelStr(wInflows[ii], "name") ?? $"#{ii + 1}"),
                            Message = RadarText.WarmupMessage(q0, 100.0 * q0 / peak),
                            ElementPath = $"flood2d.inflows.{ii}.q_cms",
                            TargetView = atA.Count == 1 ? "map" : "param",
                            Point = atA.Count == 1 ? new[] { atA[0].X, atA[0].Y } : null,
                        });
                    }
                if (f2["boundaries"] is JsonObject wB)
                {
                    // 自由出流边界：尾水位高于底高程时提醒
                    var wStage = ModelNum(wB, "tailwater_elev") ?? ModelNum(wB, "stage_elev") ?? ModelNum(wB, "fixed_stage");
                    // Stage and invert each try three keys in order, taking the first that is
                    // present.
                    var wInv = ModelNum(wB, "invert_elev") ?? ModelNum(wB, "bed_elev") ?? ModelNum(wB, "crest_elev");
                    string wBKind = ModelStr(wB, "kind") ?? ModelStr(wB, "type") ?? "";
                    // Applies when the kind is empty or contains "free" (case-insensitive), and
                    // flags an invert lower than the stage by more than 0.0001.
                    if (wStage is double wsv && wInv is double wnv && (wBKind.Length == 0 || wBKind.Contains("free", System.StringComparison.OrdinalIgnoreCase)) && wnv < wsv - 0.0001)
                        diags.Add(new PreflightDiagDto
                        {
                            Code = "HYD-TAILWATER-001", Severity = "warning", Category = "elevation_geometry",
                            Title = RadarText.TailwaterTitle, Message = RadarText.TailwaterMessage(wnv, wsv),
                            ElementPath = "flood2d.boundaries", TargetView = "param",
                        });
                }
            }
            // Every slope with a seepage_fem object adds elements to the shared workload total.
            if (NodeAt(root, "swc.slopes") is JsonArray wSlopes)
            {
                foreach (var ws in wSlopes)
                {
                    if (ws?["seepage_fem"] is not JsonObject wSf) continue;
                    workload.HasSeepageFem = true;
                    double wHFloor = 0.2;
                    // Mesh size defaults to 1.5 and is floored at 0.2.
                    double wDxF = Math.Max(wHFloor, ModelNum(wSf, "mesh_dx_m") ?? 1.5);
                    var wPts = ReadPts(ws?["model"]?["ground"]);
                    // Width and depth come from the ground line, with the depth padded by 8; with
                    // fewer than two points, defaults of 40 and 18 are used.
                    double wL = wPts.Count >= 2 ? Math.Max(10.0, wPts.Max(p => p.X) - wPts.Min(p => p.X)) : 40.0;
                    double wD = wPts.Count >= 2 ? Math.Max(6.0, wPts.Max(p => p.Y) - wPts.Min(p => p.Y) + 8.0) : 18.0;
                    // Counts two elements per grid cell, minimum 16; the defaults give
                    // ceil(40/1.5) × ceil(18/1.5) × 2 = 27 × 12 × 2 = 648.
                    int wNFem = Math.Max(16, (int)(Math.Ceiling(wL / wDxF) * Math.Ceiling(wD / wDxF) * 2));
                    workload.SeepageFemElements += wNFem;
                    // A transient mode weighs each element at 12000 work units; any other mode
                    // weighs 1500.
                    wWork += wNFem * (ModelStr(wSf, "mode") == "transient" ? 12000 : 1500);
                }
                if (workload.HasSeepageFem) wSummaryParts.Add(RadarText.FemWorkloadPart(workload.SeepageFemElements));
            }
            // Tiers: instant when there is neither Flood2D nor FEM, fast below 1.5e7, moderate
            // below 1.2e8, heavy otherwise.
            if (!workload.HasFlood2d && !workload.HasSeepageFem) workload.CostTier = "instant";
            else if (wWork < 1.5e7) workload.CostTier = "fast";
            else if (wWork < 1.2e8) workload.CostTier = "moderate";
            else workload.CostTier = "heavy";
            // The summary joins the per-section parts with the label for the chosen tier.
            string wTierRaw = RadarText.TierLabel(workload.CostTier);
            workload.SummaryText = RadarText.WorkloadSummary(wSummaryParts, wTierRaw);

            // Sorts by IsError in descending order so error entries precede the rest.
            diags.Sort((a, b) => b.IsError.CompareTo(a.IsError));
            return (diags, workload);
        }

        private static double? ModelNum(JsonNode? n, string k) => ReadNumber(n, k);

        private static string? ModelStr(JsonNode? n, string k) => ReadString(n, k);

        /// <summary>[[x, y], …] 讀成點列；不是數對的項目略過。</summary>
        private static System.Collections.Generic.List<Point> ReadPts(JsonNode? n)
        {
            // Input that is not an array yields an empty list, which every caller treats as "no
            // geometry".
            var pts = new System.Collections.Generic.List<Point>();
            if (n is JsonArray arr)
                foreach (var e in arr)
                    if (TryReadPoint(e, out var pt)) pts.Add(pt);
            return pts;
        }

        /// <summary>[minX, minY, maxX, maxY]。</summary>
        private static double[] BboxOf(System.Collections.Generic.IReadOnlyCollection<Point> pts)
            => new[] { pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y) };

        /// <summary>樹中其他位置（非頂層）的 flood2d 段：其分區多邊形自交同樣列為錯誤。</summary>
        private static void ScanNestedFlood2d(JsonNode? node, string path, System.Collections.Generic.List<PreflightDiagDto> diags)
        {
            // Walks objects and arrays recursively, building dotted paths that match the
            // ElementPath format used above.
            if (node is JsonObject obj)
            {
                foreach (var (key, child) in obj)
                {
                    string p = path.Length == 0 ? key : path + "." + key;
                    // Only flood2d keys below the top level are checked here, since the top level
                    // was scanned in the main method. A flood2d value without a zones array is not
                    // recursed into.
                    if (key == "flood2d" && path.Length > 0 && child?["zones"] is JsonArray zones)
                    {
                        for (int i = 0; i < zones.Count; i++)
                        {
                            var ring = ReadPts(zones[i]?["polygon"]);
                            if (ring.Count < 3 || !MapView.SelfIntersects(ring)) continue;
                            diags.Add(new PreflightDiagDto
                            {
                                Code = "BND-POLY-001", Severity = "error", Category = "boundary_crs",
                                Title = RadarText.ZoneSelfIntersectTitle(ModelStr(zones[i], "name") ?? RadarText.ZoneDefaultName(i + 1)),
                                Message = RadarText.ZoneSelfIntersectMessage,
                                ElementPath = $"{p}.zones.{i}.polygon", TargetView = "map", Bbox = BboxOf(ring),
                            });
                        }
                    }
                    else if (key != "flood2d") ScanNestedFlood2d(child, p, diags);
                }
            }
            else if (node is JsonArray arr)
            {
                // Array indices become path segments, as in ponds.3.
                for (int i = 0; i < arr.Count; i++) ScanNestedFlood2d(arr[i], $"{path}.{i}", diags);
            }
        }
    }
}
