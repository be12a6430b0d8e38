/*
 * Builds interactive longitudinal profiles on the shared Chart for a network HGL path, a sewer
 * trunk or a road's vertical alignment, and keeps the recent-projects list. Each loader fills
 * series arrays from JSON and registers draggable nodes that carry parameter paths. It also
 * installs a LiveSeriesMutator that rewrites those same arrays while a node is dragged. On
 * release, NodeDragCommitted calls CommitProfileNodeElevation, which writes the rounded elevation
 * back through the parameter editor. The recent list is a JSON array of paths in the roaming user
 * folder, capped at ten entries, of which up to eight existing files are shown as buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Node k lies between link path[k-1], whose z_to end it touches, and link path[k], whose
    /// z_from end it touches. When both exist, the second block overwrites dia and zAnchor, so the
    /// downstream link wins. Example: with path=[4,7] and three nodes, node 0 gets links.4.z_from,
    /// node 1 gets links.4.z_to plus links.7.z_from and its elevation from link 7, and node 2 gets
    /// links.7.z_to.
    /// </summary>
    private void BindHglProfileDragNodes(
        List<int> path,
        List<JsonElement> links,
        List<(double Station, string NodeId)> nodeX,
        double[] rimZ,
        double[] invArr,
        double[] crownArr,
        JsonNode workingJson)
    {
        Chart.DraggableNodes.Clear();
        Chart.CrossingObstacles.Clear();
        for (var k = 0; k < nodeX.Count; k++)
        {
            var linkParamPaths = new List<string>();
            // These defaults survive only when neither branch below runs, leaving a node with no
            // adjacent link and no param paths.
            var dia = 0.6;
            var zAnchor = 0.0;
            if (k > 0)
            {
                var ui = path[k - 1];
                linkParamPaths.Add($"flood2d.network.links.{ui}.z_to");
                dia = links[ui].GetProperty("rise_m").GetDouble();
                zAnchor = links[ui].GetProperty("z_to").GetDouble();
            }
            if (k < path.Count)
            {
                var ui = path[k];
                linkParamPaths.Add($"flood2d.network.links.{ui}.z_from");
                dia = links[ui].GetProperty("rise_m").GetDouble();
                zAnchor = links[ui].GetProperty("z_from").GetDouble();
            }
            // When rimZ is shorter than nodeX, ground is synthesized as anchor plus rise plus 1.5
            // m, e.g. 5.0 + 0.6 + 1.5 = 7.1.
            Chart.DraggableNodes.Add(new ProfileDraggableNode
            {
                Index = k,
                NodeId = nodeX[k].NodeId,
                Kind = "sewer_manhole",
                StationM = nodeX[k].Station,
                InvertOrGradeElevM = zAnchor,
                GroundElevM = k < rimZ.Length ? rimZ[k] : (zAnchor + dia + 1.5),
                PipeDiameterM = dia,
                ManningN = 0.013,
                ParamPaths = linkParamPaths
            });
        }
        // Crossings here come from the network-wide utilities array rather than a profile. Missing
        // station and elevation default to 0, diameter to 0.3, and the last argument is a fixed
        // 0.3, the same value the sewer loader uses as its min_clear_m default.
        var utilsRaw = NodeAt(workingJson, "flood2d.network.utilities");
        if (utilsRaw is JsonArray utilities)
        {
            foreach (var uo in utilities.OfType<JsonObject>())
                Chart.CrossingObstacles.Add(new CrossingUtilityObstacle(
                    uo["name"]?.GetValue<string>() ?? ProfileChartText.DefaultCrossingUtility,
                    uo["station_m"]?.GetValue<double>() ?? 0,
                    uo["elev_m"]?.GetValue<double>() ?? 0,
                    uo["diameter_m"]?.GetValue<double>() ?? 0.3,
                    0.3));
        }
        // invArr and crownArr hold two points per pipe: pipe j uses index 2j for its upstream end
        // and 2j+1 for its downstream end. Dragging node idx moves the downstream end of the left
        // pipe (2(idx-1)+1) and the upstream end of the right pipe (2idx), e.g. idx=2 writes
        // indices 3 and 4. Crown follows as the new invert plus that link's rise, and out-of-range
        // indices are skipped.
        Chart.LiveSeriesMutator = (idx, newZ) =>
        {
            if (idx > 0)
            {
                var leftPipe = (idx - 1) * 2 + 1;
                var rise = links[path[idx - 1]].GetProperty("rise_m").GetDouble();
                if (leftPipe < invArr.Length)
                {
                    invArr[leftPipe] = newZ;
                    crownArr[leftPipe] = newZ + rise;
                }
            }
            if (idx < path.Count)
            {
                var rightPipe = idx * 2;
                var rise = links[path[idx]].GetProperty("rise_m").GetDouble();
                if (rightPipe < invArr.Length)
                {
                    invArr[rightPipe] = newZ;
                    crownArr[rightPipe] = newZ + rise;
                }
            }
        };
        Chart.NodeDragCommitted = (node, _, newZ) => CommitProfileNodeElevation(node, newZ);
    }

    /// <summary>
    /// Tries typed reads in order (double, int, long), then a backing JsonElement that is a number
    /// or a numeric string, then parses the value's text with the invariant culture. Example: the
    /// string "12.5" yields 12.5, "abc" yields fallback, and a null, object or array node also
    /// yields fallback.
    /// </summary>
    private static double ReadJsonNum(JsonNode? node, double fallback)
    {
        if (node is not JsonValue v) return fallback;
        if (v.TryGetValue<double>(out var d)) return d;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<JsonElement>(out var je))
        {
            if (je.ValueKind == JsonValueKind.Number && je.TryGetDouble(out var dd)) return dd;
            if (je.ValueKind == JsonValueKind.String && double.TryParse(je.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ds)) return ds;
        }
        return double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z) ? z : fallback;
    }

    /// <summary>
    /// An empty string counts as missing and returns fallback, and a numeric value is not converted
    /// to text, so it also returns fallback.
    /// </summary>
    private static string ReadJsonStr(JsonNode? node, string fallback)
    {
        if (node is not JsonValue v) return fallback;
        if (v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s)) return s;
        if (v.TryGetValue<JsonElement>(out var je) && je.ValueKind == JsonValueKind.String)
        {
            var str = je.GetString();
            if (!string.IsNullOrEmpty(str)) return str;
        }
        return fallback;
    }
    /// <summary>
    /// Expects pts sorted by station. Stations outside the range clamp to the end elevations, and
    /// stations inside are linearly interpolated. Example: with (0,10) and (100,20), s=25 gives 10
    /// + 25/100*10 = 12.5. A zero-length segment returns its first Z, and fallback is reached only
    /// for an empty list or when s compares false everywhere, as NaN does.
    /// </summary>
    private static double InterpGroundAt(List<(double S, double Z)> pts, double s, double fallback)
    {
        if (pts.Count == 0) return fallback;
        if (s <= pts[0].S) return pts[0].Z;
        if (s >= pts[^1].S) return pts[^1].Z;
        for (var k = 0; k + 1 < pts.Count; k++)
        {
            if (s >= pts[k].S && s <= pts[k + 1].S)
            {
                var den = pts[k + 1].S - pts[k].S;
                if (System.Math.Abs(den) < 1e-9) return pts[k].Z;
                return pts[k].Z + (s - pts[k].S) / den * (pts[k + 1].Z - pts[k].Z);
            }
        }
        return fallback;
    }

    /// <summary>
    /// Accepts two schemas. A manholes array with at least two entries takes priority; otherwise a
    /// nodes array with at least two entries is matched against a links array. sewerIdx is
    /// zero-based, and the default title shows it plus one.
    /// </summary>
    internal bool LoadSewerInteractiveProfile(int sewerIdx, JsonNode? file, List<string>? info = null)
    {
        file ??= WorkingJson();
        if (NodeAt(file, $"swc.sewer_profiles.{sewerIdx}") is not JsonObject sp) return false;
        var mhList = (sp["manholes"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        var nodeList = (sp["nodes"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        var linkList = (sp["links"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        var isMh = mhList.Count >= 2;
        var isGeneric = !isMh && nodeList.Count >= 2;
        // The chart is cleared only after the profile is known to be usable, so a false return
        // leaves the previous chart intact.
        if (!isMh && !isGeneric) return false;
        Chart.Data.Clear();
        Chart.ClearExtras();
        Chart.ClearProfileDragContext();
        var title = ReadJsonStr(sp["name"], ProfileChartText.SewerTrunkDefault(sewerIdx + 1));
        double[] manholeSeriesMh = [];
        double[] groundSeriesMh = [];
        double[] invert = [];
        double[] diameters = [];
        double[] crown = [];
        // Each manhole carries its own invert, ground and diameter, with crown = invert +
        // diameter, e.g. 7.5 + 0.6 = 8.1 with both defaults. A drag writes only that manhole's
        // invert_m.
        if (isMh)
        {
            manholeSeriesMh = [.. mhList.Select(m => ReadJsonNum(m["station_m"], 0.0))];
            groundSeriesMh = [.. mhList.Select(m => ReadJsonNum(m["ground_m"], 10.0))];
            invert = [.. mhList.Select(m => ReadJsonNum(m["invert_m"], 7.5))];
            diameters = [.. mhList.Select(m => ReadJsonNum(m["diameter_m"], 0.6))];
            crown = [.. invert.Zip(diameters, (z, d) => z + d)];
            for (var k = 0; k < mhList.Count; k++)
            {
                var id = ReadJsonStr(mhList[k]["id"] ?? mhList[k]["name"], $"MH-{k + 1:00}");
                var n = ReadJsonNum(mhList[k]["manning_n"], 0.013);
                Chart.DraggableNodes.Add(new ProfileDraggableNode
                {
                    Index = k,
                    NodeId = id,
                    Kind = "sewer_manhole",
                    StationM = manholeSeriesMh[k],
                    InvertOrGradeElevM = invert[k],
                    GroundElevM = groundSeriesMh[k],
                    PipeDiameterM = diameters[k],
                    ManningN = n,
                    ParamPaths = [$"swc.sewer_profiles.{sewerIdx}.manholes.{k}.invert_m"]
                });
            }
        }
        else
        {
            // In the generic schema, ui is the first link leaving this node and di the first link
            // arriving at it, both matched by the node's name or id. Diameter, roughness and the
            // preferred invert come from the outgoing link when there is one.
            var m = nodeList.Count;
            manholeSeriesMh = new double[m];
            groundSeriesMh = new double[m];
            invert = new double[m];
            diameters = new double[m];
            crown = new double[m];
            for (var k = 0; k < m; k++)
            {
                var id = ReadJsonStr(nodeList[k]["name"] ?? nodeList[k]["id"], $"M{k + 1}");
                manholeSeriesMh[k] = ReadJsonNum(nodeList[k]["station_m"], 0.0);
                groundSeriesMh[k] = ReadJsonNum(nodeList[k]["ground_elev"] ?? nodeList[k]["ground_m"], 10.0);
                var ui = linkList.FindIndex(l => ReadJsonStr(l["from"], "") == id);
                var di = linkList.FindIndex(l => ReadJsonStr(l["to"], "") == id);
                var attached = ui >= 0 ? linkList[ui] : (di >= 0 ? linkList[di] : null);
                // The diameter comes from shape.diameter_m, height_m or rise_m when a shape object
                // exists, otherwise from the link's diameter_m or rise_m, else 0.8.
                var dia = 0.8;
                if (attached?["shape"] is JsonObject shape)
                    dia = ReadJsonNum(shape["diameter_m"]
                        ?? shape["height_m"] ?? shape["rise_m"], 0.8);
                else if (attached is not null)
                    dia = ReadJsonNum(attached["diameter_m"] ?? attached["rise_m"], 0.8);
                // The invert is taken from the outgoing link's invert_up, else the incoming link's
                // invert_down, else ground minus diameter minus 1.2 m, e.g. 10.0 - 0.8 - 1.2 =
                // 8.0.
                var invy = ui >= 0
                    ? ReadJsonNum(linkList[ui]["invert_up"], groundSeriesMh[k] - dia - 1.2)
                    : di >= 0
                        ? ReadJsonNum(linkList[di]["invert_down"], groundSeriesMh[k] - dia - 1.2)
                        : groundSeriesMh[k] - dia - 1.2;
                var n = attached is not null ? ReadJsonNum(attached["n"] ?? attached["manning_n"], 0.013) : 0.013;
                invert[k] = invy;
                diameters[k] = dia;
                crown[k] = invy + dia;
                // Both link ends are listed, so one drag moves the outgoing invert_up and the
                // incoming invert_down together.
                var linkParamPaths = new List<string>();
                if (ui >= 0) linkParamPaths.Add($"swc.sewer_profiles.{sewerIdx}.links.{ui}.invert_up");
                if (di >= 0) linkParamPaths.Add($"swc.sewer_profiles.{sewerIdx}.links.{di}.invert_down");
                Chart.DraggableNodes.Add(new ProfileDraggableNode
                {
                    Index = k,
                    NodeId = id,
                    Kind = "sewer_manhole",
                    StationM = manholeSeriesMh[k],
                    InvertOrGradeElevM = invy,
                    GroundElevM = groundSeriesMh[k],
                    PipeDiameterM = dia,
                    ManningN = n,
                    ParamPaths = linkParamPaths
                });
            }
        }
        Chart.Data.Add(new ChartView.Series(ProfileChartText.SeriesRimRoad, manholeSeriesMh, groundSeriesMh,
            Color.FromRgb(0x5D, 0x40, 0x37)));
        Chart.Data.Add(new ChartView.Series(ProfileChartText.SeriesCrownElevation, manholeSeriesMh, crown,
            Color.FromRgb(0x02, 0x84, 0xC7), Dashed: true));
        Chart.Data.Add(new ChartView.Series(ProfileChartText.SeriesInvertDraggable, manholeSeriesMh, invert,
            Color.FromRgb(0x1E, 0x29, 0x3B)));
        // With top_elev and bottom_elev, the obstacle centre is their midpoint and its size their
        // gap, floored at 0.05. Example: top 5.4 and bottom 5.0 give cz 5.2 and dz 0.4. Otherwise
        // elev_m and diameter_m are used directly.
        if (sp["utilities"] is JsonArray utils)
            foreach (var u in utils.OfType<JsonObject>())
            {
                var us = ReadJsonNum(u["station_m"], 0.0);
                var mc = ReadJsonNum(u["min_clear_m"], 0.3);
                double cz;
                double dz;
                if (u["top_elev"] != null && u["bottom_elev"] != null)
                {
                    var top = ReadJsonNum(u["top_elev"], 0.0);
                    var bot = ReadJsonNum(u["bottom_elev"], 0.0);
                    dz = Math.Max(0.05, Math.Abs(top - bot));
                    cz = 0.5 * (top + bot);
                }
                else
                {
                    cz = ReadJsonNum(u["elev_m"], 0.0);
                    dz = ReadJsonNum(u["diameter_m"], 0.3);
                }
                Chart.CrossingObstacles.Add(new CrossingUtilityObstacle(
                    ReadJsonStr(u["name"], ProfileChartText.DefaultUtilityLine), us, cz, dz, mc));
            }
        // Writes into the same invert and crown arrays handed to the series above, keeping crown
        // at invert plus that node's diameter.
        Chart.LiveSeriesMutator = (idx, newZ) =>
        {
            if (idx >= 0 && idx < invert.Length)
            {
                invert[idx] = newZ;
                crown[idx] = newZ + diameters[idx];
            }
        };
        Chart.NodeDragCommitted = (node, _, newZ) => CommitProfileNodeElevation(node, newZ);
        Chart.Title = ProfileChartText.SewerTitle(title);
        Chart.XTitle = ProfileChartText.AxisChainage;
        Chart.YTitle = ProfileChartText.AxisElevationEl;
        Chart.Y2Title = "";
        Chart.YFromZero = false;
        Chart.Refresh();
        // The info list, when supplied, receives a one-line summary with the node and crossing
        // counts.
        info?.Add(ProfileChartText.SewerInfo(title, manholeSeriesMh.Length, Chart.CrossingObstacles.Count));
        return true;
    }

    internal bool LoadRoadInteractiveProfile(int roadIdx, JsonNode? file, List<string>? info = null)
    {
        file ??= WorkingJson();
        if (NodeAt(file, $"swc.roads.{roadIdx}") is not JsonObject road) return false;
        var pvisList = (road["pvis"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        // A road needs at least two PVIs to form a grade line.
        if (pvisList.Count < 2) return false;
        Chart.Data.Clear();
        Chart.ClearExtras();
        Chart.ClearProfileDragContext();
        List<(double S, double Z)> groundPts = [];
        // Ground points are [station, elevation] pairs, and entries with fewer than two items are
        // skipped. The list is sorted because InterpGroundAt assumes ascending stations.
        if (road["ground"] as JsonArray is { } gmArr)
        {
            foreach (var pOut in gmArr.OfType<JsonArray>())
            {
                if (pOut.Count < 2) continue;
                groundPts.Add((ReadJsonNum(pOut[0], 0.0), ReadJsonNum(pOut[1], 0.0)));
            }
            groundPts.Sort((a, b) => a.S.CompareTo(b.S));
        }
        var name = ReadJsonStr(road["name"], ProfileChartText.RoadNameDefault(roadIdx + 1));
        var sta = pvisList.Select(p => ReadJsonNum(p["station_m"], 0.0)).ToArray();
        // Grade prefers grade_m, then elev_m, with 50.0 when both are missing.
        var grd = pvisList.Select(p => ReadJsonNum(p["grade_m"] ?? p["elev_m"], 50.0)).ToArray();
        // Each PVI's ground is its own ground_m when present, else interpolated from the ground
        // line, else its grade (the fallback when no ground points exist).
        var ground = pvisList.Select((p, idx) =>
            p["ground_m"] != null ? ReadJsonNum(p["ground_m"], grd[idx])
            : InterpGroundAt(groundPts, sta[idx], grd[idx])).ToArray();
        // Two or more surveyed points draw the full ground line; otherwise the per-PVI ground
        // values are drawn.
        if (groundPts.Count >= 2)
            Chart.Data.Add(new ChartView.Series(ProfileChartText.SeriesExistingGround,
                [.. groundPts.Select(x => x.S)],
                [.. groundPts.Select(x => x.Z)],
                Color.FromRgb(0x78, 0x71, 0x6C), Dashed: true));
        else
            Chart.Data.Add(new ChartView.Series(ProfileChartText.SeriesExistingGround, sta, ground,
                Color.FromRgb(0x78, 0x71, 0x6C), Dashed: true));
        Chart.Data.Add(new ChartView.Series(ProfileChartText.SeriesDesignGrade, sta, grd,
            Color.FromRgb(0x05, 0x96, 0x69)));
        for (var i = 0; i < pvisList.Count; i++)
        {
            // The drag writes back to whichever key supplied the grade. When grade_m is absent it
            // targets elev_m, even if that key is missing too.
            var key = pvisList[i]["grade_m"] != null ? "grade_m" : "elev_m";
            Chart.DraggableNodes.Add(new ProfileDraggableNode
            {
                Index = i,
                NodeId = ReadJsonStr(pvisList[i]["id"] ?? pvisList[i]["name"], $"PVI-{i + 1}"),
                Kind = "road_pvi",
                StationM = sta[i],
                InvertOrGradeElevM = grd[i],
                GroundElevM = ground[i],
                ParamPaths = [$"swc.roads.{roadIdx}.pvis.{i}.{key}"]
            });
        }
        Chart.LiveSeriesMutator = (idx, newZ) =>
        {
            if (idx >= 0 && idx < grd.Length)
                grd[idx] = newZ;
        };
        Chart.NodeDragCommitted = (node, _, newZ) => CommitProfileNodeElevation(node, newZ);
        Chart.Title = ProfileChartText.RoadTitle(name);
        Chart.XTitle = ProfileChartText.AxisRoadChainage;
        Chart.YTitle = ProfileChartText.AxisElevationEl;
        Chart.Y2Title = "";
        Chart.YFromZero = false;
        Chart.Refresh();
        info?.Add(ProfileChartText.RoadInfo(name, pvisList.Count));
        return true;
    }

    /// <summary>
    /// Rounds to three decimals, e.g. 7.12349 becomes 7.123, and applies every write inside a
    /// single BatchEdit labelled with the node and value. Each path is matched to a numeric
    /// parameter by exact path, and unmatched paths are skipped. Only when no path matched is the
    /// first path written directly into the JSON editor.
    /// </summary>
    private void CommitProfileNodeElevation(ProfileDraggableNode node, double newElevM)
    {
        var rounded = Math.Round(newElevM, 3);
        using (BatchEdit(ProfileChartText.DragUndoLabel(node.NodeId, rounded)))
        {
            var anyApplied = false;
            foreach (var path in node.ParamPaths)
            {
                var p = _allParams.FirstOrDefault(x => x.Path == path && x.Kind == ParamKind.Number);
                if (p is null) continue;
                p.Number = rounded;
                anyApplied = true;
            }
            if (!anyApplied && node.ParamPaths.Count > 0)
                ApplyJsonScalarPathToEditor(node.ParamPaths[0], rounded);
        }
        SetStatus(ProfileChartText.DragUpdated(node.NodeId, rounded), Theme.Success);
    }

    /// <summary>
    /// Scratchpad mode is on exactly while a scratchpad session is held.
    /// </summary>
    public bool IsScratchpadMode => _activeScratchpad is not null;
    public ScratchpadSession? ActiveScratchpadSession => _activeScratchpad;

    /// <summary>Per-user, non-admin-writable store (the displayed %APPDATA%
    /// path), so a build under Program Files keeps per-user data writable.</summary>
    private static string RecentPath =>
        RecentOverride ?? UserDataPaths.Roaming("recent.json");

    // ── Recent projects ────────────────────────────────────────────────────
    internal static List<string> LoadRecent()
    {
        // Any read, access or JSON failure yields an empty list, as does a file containing JSON
        // null.
        try
        {
            if (!File.Exists(RecentPath)) return [];
            // Hide any scratchpad path written here by an older build.
            return (JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RecentPath)) ?? [])
                .Where(p => !ScratchpadManager.IsScratchpadPath(p)).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    /// <summary>
    /// Moves the path to the front, dropping case-insensitive duplicates, and keeps at most ten
    /// entries. Example: [a, b, c] plus "B" becomes [B, a, c].
    /// </summary>
    internal static void AddRecent(string path)
    {
        // A scratchpad file is never a real project.
        if (ScratchpadManager.IsScratchpadPath(path)) return;
        try
        {
            var list = LoadRecent();
            list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, path);
            if (list.Count > 10) list.RemoveRange(10, list.Count - 10);
            // The roaming folder may not exist yet on first use, so it is created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(RecentPath)!);
            File.WriteAllText(RecentPath, JsonSerializer.Serialize(list));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            /* recent list is best-effort — never disturb loading or saving */
        }
    }

    /// <summary>
    /// Shows at most eight entries, skipping files no longer on disk, though the stored list keeps
    /// ten. The card collapses when nothing remains, and the method does nothing while RecentList
    /// is unavailable.
    /// </summary>
    private void RefreshRecent()
    {
        if (RecentList is null) return;
        RecentList.Children.Clear();
        foreach (var p in LoadRecent().Where(File.Exists).Take(8))
        {
            // Tag carries the full path that OnOpenRecent reads back.
            var btn = new Button
            {
                Tag = p,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 2),
                ToolTip = p
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = Path.GetFileNameWithoutExtension(p), FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock { Text = Path.GetDirectoryName(p), Foreground = Theme.Muted, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
            btn.Content = stack;
            btn.Click += OnOpenRecent;
            RecentList.Children.Add(btn);
        }
        RecentCard.Visibility = RecentList.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The user is asked to confirm leaving the current model before anything is opened. The file
    /// is rechecked because it may have vanished since the list was built, and the list is
    /// refreshed to drop it.
    /// </summary>
    private void OnOpenRecent(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string path) return;
        // Recent list is a navigation away from the current model — same prompt.
        if (!ConfirmExitOrDiscardScratchpad(ProjectFileText.ActionOpenRecent)) return;
        if (!File.Exists(path)) { SetStatus(ProjectFileText.FileNotFound(path), Theme.Danger); RefreshRecent(); return; }
        try
        {
            // The run started after loading is not awaited; its task is discarded.
            LoadProject(path);
            _ = RunAsync(null);
        }
        catch (Exception ex)
        {
            // A failed load resets _syncingInputs before the localized error is shown.
            _syncingInputs = false;
            SetStatus(ProjectFileText.OpenFailed(ProjectErrorText.Localize(OsErrorText.Describe(ex))), Theme.Danger);
        }
    }
}
