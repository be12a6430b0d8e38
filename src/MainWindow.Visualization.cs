using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>Chart source list behind ChartSourceBox: key ("outflow", "pond", "node:i", …) and label.</summary>
    private List<(string Key, string Label)> _chartSources = new();
    /// <summary>Table paths of closed polygons whose repeated last point was dropped for editing.</summary>
    private readonly HashSet<string> _dupClosed = new();

    /// <summary>
    /// Backing field for the lazily created playback timer; it stays null until _mapTimer is first
    /// read.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _mapTimerCore;
    /// <summary>Flood playback on the map: each tick advances a quarter frame.</summary>
    private System.Windows.Threading.DispatcherTimer _mapTimer => _mapTimerCore ??= NewMapTimer();

    /// <summary>
    /// The timer ticks every 100 ms, and OnMapTick adds 0.25 frame per tick, so playback runs at
    /// about 2.5 frames per second.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer NewMapTimer()
    {
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        t.Tick += OnMapTick;
        return t;
    }

    // 結果表示
    void OnChartSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Nothing is drawn when the selection is out of range of _chartSources or no results are
        // loaded yet.
        var idx = ChartSourceBox.SelectedIndex;
        if (idx < 0 || idx >= _chartSources.Count || _results is not { } results) return;
        var key = _chartSources[idx].Key;
        // The HGL timeline only belongs to "hgl:" sources, so it is hidden for every other key.
        if (!key.StartsWith("hgl:")) HideHglTimeline();

        // The return-period picker applies only to the outflow chart, and the scenario overlay
        // also needs scenarios to exist; OnReturnPeriodChanged then builds the whole outflow chart
        // itself.
        ReturnPeriodBox.Visibility = key == "outflow" ? Visibility.Visible : Visibility.Collapsed;
        ScenarioOverlay.Visibility = key == "outflow" && HasScenarios ? Visibility.Visible : Visibility.Collapsed;
        if (key == "outflow") { OnReturnPeriodChanged(sender, e); return; }

        // Clears the series, extras, the reduction pair and the Y-axis setting left by the
        // previous chart before any builder runs.
        Chart.Data.Clear();
        Chart.ClearExtras();
        Chart.Reduction = null;
        Chart.YFromZero = true;
        var notes = new List<string>();
        // The builders are tried in order, and the first one that returns true owns the chart; the
        // rest are skipped. Their notes are joined with an ideographic space.
        if (ChartNew(key, results, notes) || ChartProfile(key, results, notes) || ChartFlux(key, results, notes))
        {
            ChartInfo.Text = string.Join("　", notes);
            Chart.Refresh();
            return;
        }

        // The pond chart uses fixed palette slots, while node and link series cycle through all
        // five colours by case.
        var palette = new[]
        {
            Color.FromRgb(46, 125, 50), Color.FromRgb(239, 108, 0),
            Color.FromRgb(21, 101, 192), Color.FromRgb(142, 36, 170), Color.FromRgb(198, 40, 40)
        };
        var n = 0;
        var notesList = new List<string>();
        if (key == "pond")
        {
            // Every pond of every flood case adds four series. Chart.Reduction is reassigned on
            // each pass, so it ends up comparing the last pond's inflow and release.
            foreach (var cs in results.GetProperty("flood2d").GetProperty("cases").EnumerateArray())
            foreach (var p in cs.GetProperty("ponds").EnumerateArray())
            {
                // Storm time is stored in seconds and plotted in minutes, so 5400 s becomes 90
                // min.
                var t = Arr(p.GetProperty("t_storm_s")).Select(v => v / 60.0).ToArray();
                var pn = cs.GetProperty("name").GetString() ?? "";
                Chart.Data.Add(new ChartView.Series(MwResultText.SeriesInflow(pn), t, Arr(p.GetProperty("inflow_cms")), palette[0],
                    false, false, false, true, MwResultText.PeakInflow));
                Chart.Data.Add(new ChartView.Series(MwResultText.SeriesOutletRelease(pn), t, Arr(p.GetProperty("outflow_cms")), palette[2],
                    false, false, false, true, MwResultText.PeakRelease));
                Chart.Reduction = (MwResultText.SeriesInflow(pn), MwResultText.SeriesOutletRelease(pn));
                Chart.Data.Add(new ChartView.Series(MwResultText.SeriesRimOverflow(pn), t, Arr(p.GetProperty("overflow_cms")), palette[4], false, true));
                Chart.Data.Add(new ChartView.Series(MwResultText.SeriesPondStage(pn), t, Arr(p.GetProperty("stage_elev")), palette[3], true, true));
                // Submerged duration is converted from seconds to hours, so 5400 s is passed as
                // 1.5.
                notesList.Add(MwResultText.PondInfo(p.GetProperty("name").GetString(), D(p.GetProperty("peak_outflow_cms")),
                    D(p.GetProperty("max_stage_elev")), D(p.GetProperty("overflow_m3")), D(p.GetProperty("submerged_s")) / 3600.0));
            }
            Chart.Title = MwResultText.PondChartTitle; Chart.YTitle = MwResultText.AxisFlow; Chart.Y2Title = MwResultText.AxisStage;
        }
        else // node:i / link:i: 1D の節点=内水頭 / 管渠=流量を全ケース比較
        {
            // The index follows the colon, so "link:3" selects link 3. Parsing uses the invariant
            // culture and throws if the suffix is not an integer.
            var isNode = key.StartsWith("node:");
            var i = int.Parse(key[(key.IndexOf(':') + 1)..], CultureInfo.InvariantCulture);
            var id = "";
            foreach (var cs in results.GetProperty("flood2d").GetProperty("cases").EnumerateArray())
            {
                // Cases without a network object or without a "series" member add nothing to the
                // comparison.
                if (!cs.TryGetProperty("network", out var net)
                    || net.ValueKind != JsonValueKind.Object
                    || !net.TryGetProperty("series", out var ser)) continue;
                var vals = ser.GetProperty(isNode ? "head" : "q");
                // Cases whose network has fewer elements than the index are skipped rather than
                // failing.
                if (i >= vals.GetArrayLength()) continue;
                // The title id comes from the last case that had this index, so it reflects that
                // case if cases name elements differently.
                id = net.GetProperty(isNode ? "nodes" : "links")[i].GetProperty("id").GetString() ?? "";
                var y = Arr(vals[i]);
                Chart.Data.Add(new ChartView.Series(cs.GetProperty("name").GetString() ?? "", Arr(ser.GetProperty("t_min")), y,
                    palette[n++ % palette.Length]));
                // An empty series reports a maximum of 0 instead of letting Max throw.
                notesList.Add(MwResultText.CaseMax(cs.GetProperty("name").GetString(), y.Length > 0 ? y.Max() : 0));
            }
            Chart.Title = isNode ? MwResultText.NodeHeadTitle(id) : MwResultText.LinkFlowTitle(id);
            Chart.YTitle = isNode ? MwResultText.AxisHead : MwResultText.AxisFlow;
            Chart.Y2Title = "";
        }

        Chart.XTitle = MwResultText.AxisTimeFromStorm;
        ChartInfo.Text = string.Join("　", notesList);
        Chart.Refresh();
    }

    void OnReturnPeriodChanged(object sender, SelectionChangedEventArgs e)
    {
        // This also runs as a chart-source handler, so it backs out unless the selected source is
        // "outflow" or the selection is invalid.
        if (ChartSourceBox.SelectedIndex >= 0 && ChartSourceBox.SelectedIndex < _chartSources.Count
            && _chartSources[ChartSourceBox.SelectedIndex].Key != "outflow") return;
        Chart.Data.Clear();
        Chart.ClearExtras();
        Chart.YFromZero = true;
        // With no results, no integer return period selected, or no "outflow" block, the chart is
        // refreshed empty.
        if (!_results.HasValue || ReturnPeriodBox.SelectedItem is not int t
            || !Has(_results.Value, "outflow", out var outflow)) { Chart.Refresh(); return; }

        // First throws if the runoff list has no entry for the selected return period.
        var rp = outflow.GetProperty("runoff").EnumerateArray().First(r => r.GetProperty("t_rp").GetInt32() == t);
        var preFlow = rp.GetProperty("pre").GetProperty("flow");
        var postFlow = rp.GetProperty("post").GetProperty("flow");
        // The time step comes from the post flow and is reused for the pre, routed and scenario
        // series. For example, dt_s = 60 gives 1 min, and Ramp(4) gives 0, 1, 2, 3.
        var dt = postFlow.GetProperty("dt_s").GetDouble() / 60.0;
        double[] Ramp(int count) => Enumerable.Range(0, count).Select(i => i * dt).ToArray();
        var pre = Arr(preFlow.GetProperty("values"));
        var post = Arr(postFlow.GetProperty("values"));
        Chart.Data.Add(new ChartView.Series(MwResultText.SeriesPre, Ramp(pre.Length), pre, Color.FromRgb(0x2e, 0x7d, 0x32),
            false, false, false, true, MwResultText.PeakPre));
        Chart.Data.Add(new ChartView.Series(MwResultText.SeriesPostNoDetention, Ramp(post.Length), post, Color.FromRgb(0xef, 0x6c, 0x00),
            false, false, false, true, MwResultText.PeakPost));
        Chart.Reduction = null;
        // Max throws when the pre or post values are empty, so both series are expected to be
        // non-empty.
        var prePost = MwResultText.PrePostPeaks(pre.Max(), post.Max());

        // FirstOrDefault yields a default JsonElement whose ValueKind is Undefined, which is why
        // the next check tests for Object.
        var routed = outflow.GetProperty("routed").EnumerateArray()
            .FirstOrDefault(r => r.GetProperty("t_rp").GetInt32() == t);
        if (routed.ValueKind == JsonValueKind.Object)
        {
            var res = routed.GetProperty("result");
            var q = Arr(res.GetProperty("outflow_cms"));
            var h = Arr(res.GetProperty("stage_elev"));
            Chart.Data.Add(new ChartView.Series(MwResultText.SeriesAfterDetention, Ramp(q.Length), q, Color.FromRgb(0x2e, 0x86, 0xc1),
                false, false, false, true, MwResultText.PeakOutflow));
            Chart.Data.Add(new ChartView.Series(MwResultText.SeriesPondStageOnly, Ramp(h.Length), h, Color.FromRgb(0x6a, 0x1b, 0x9a), true, true));
            var pa = routed.GetProperty("pre_peak_cms").GetDouble();
            // The allowable line spans to the last time of the longer of the routed and post
            // series. LastOrDefault gives 0 when both are empty.
            var horizon = Ramp(Math.Max(q.Length, post.Length)).LastOrDefault();
            // Two points at the same flow draw a horizontal allowable-discharge line from time 0
            // to the horizon.
            Chart.Data.Add(new ChartView.Series(MwResultText.AllowableDischarge(pa), new[] { 0, horizon }, new[] { pa, pa },
                Color.FromRgb(198, 40, 40), false, true));
            // Once detention results exist, the reduction compares post flow without detention
            // against flow after detention, replacing the null set earlier.
            Chart.Reduction = (MwResultText.SeriesPostNoDetention, MwResultText.SeriesAfterDetention);
            prePost += MwResultText.AfterDetentionInfo(q.Max(), h.Max());
        }

        // 流域内の下水道網: 本地点着（出口）流量と各貯留施設の応答
        if (outflow.TryGetProperty("network", out var net))
        {
            // As with the routed results, a missing return period leaves an Undefined element and
            // the network block is skipped.
            var res = net.EnumerateArray().FirstOrDefault(r => r.GetProperty("t_rp").GetInt32() == t);
            if (res.ValueKind == JsonValueKind.Object)
            {
                var drain = Arr(res.GetProperty("outlet_flow_cms"));
                // The network results carry their own time step, so their axis is built separately
                // from dt.
                var ndt = res.GetProperty("dt_s").GetDouble() / 60.0;
                Chart.Data.Add(new ChartView.Series(MwResultText.SeriesNetworkOutlet, Enumerable.Range(0, drain.Length).Select(i => i * ndt).ToArray(),
                    drain, Color.FromRgb(0x2e, 0x86, 0xc1)));
                // Pond stage series cycle through three colours, so the fourth pond reuses the
                // first colour.
                var pal = new[] { Color.FromRgb(106, 27, 154), Color.FromRgb(0, 131, 143), Color.FromRgb(173, 20, 87) };
                var k = 0;
                foreach (var pond in res.GetProperty("ponds").EnumerateArray())
                {
                    var stage = Arr(pond.GetProperty("result").GetProperty("stage_elev"));
                    Chart.Data.Add(new ChartView.Series(MwResultText.SeriesNamedStage(pond.GetProperty("name").GetString()),
                        Enumerable.Range(0, stage.Length).Select(i => i * ndt).ToArray(), stage, pal[k++ % pal.Length], true, true));
                }
                prePost += MwResultText.NetworkOutletInfo(res.GetProperty("outlet_peak_cms").GetDouble(),
                    res.GetProperty("pass").GetBoolean());
            }
        }

        var scNotes = new List<string>();
        // Scenario series use the post-flow time step, and their notes are appended only when at
        // least one was added.
        AddScenarioSeries(t, dt, scNotes);
        if (scNotes.Count > 0) prePost = prePost + "　" + string.Join("　", scNotes);

        // The title receives the scenario count.
        Chart.Title = MwResultText.OutflowChartTitle(t, scNotes.Count);
        Chart.XTitle = MwResultText.AxisTimeMin;
        Chart.YTitle = MwResultText.AxisFlow; Chart.Y2Title = MwResultText.AxisStage;
        ChartInfo.Text = prePost;
        Chart.Refresh();
    }

    // ---- 可視化タブ ----
    void FillMap(JsonElement map)
    {
        // The map is loaded first because the case names, keys and layer flags read below come
        // from it.
        Map.Load(map);
        CoreText.Prefetch(Map.CaseNames);
        FloodCaseBox.ItemsSource = Map.CaseNames.Select(CoreText.Pick).ToList();
        // The "post" case is preselected when its key exists, otherwise the first case; with no
        // cases the box is left without a selection (-1).
        var postIdx = Map.CaseKeys.IndexOf("post");
        FloodCaseBox.SelectedIndex = Map.CaseNames.Count == 0 ? -1 : postIdx >= 0 ? postIdx : 0;
        var hasFlood = Map.CaseNames.Count > 0;
        // The chained assignment gives the case box, mode box, slider and play button the same
        // enabled state.
        FloodCaseBox.IsEnabled = FloodModeBox.IsEnabled = MapTimeSlider.IsEnabled = MapPlayButton.IsEnabled = hasFlood;
        LyrFlood.IsEnabled = hasFlood;
        LyrBuild.IsEnabled = Map.HasBuildings;
        LyrNet.IsEnabled = Map.HasNetwork;
        LyrSlope.IsEnabled = Map.HasSlope;
        // Watershed sync is offered only when the loaded map has a watershed.
        WatershedSyncButton.IsEnabled = Map.Watershed != null;
        RefreshSnapTargets();
        RefreshFluxLines();
        // Called with a null event so the selected case and mode are applied to the map right
        // away.
        OnFloodChanged(this, null);
    }

    void OnLayerChanged(object sender, RoutedEventArgs e)
    {
        Map.ShowHillshade = LyrHill.IsChecked == true;
        Map.ShowContours = LyrContour.IsChecked == true;
        Map.ShowWatershed = LyrWatershed.IsChecked == true;
        Map.ShowSlope = LyrSlope.IsChecked == true;
        Map.ShowSite = LyrSite.IsChecked == true;
        Map.ShowFlood = LyrFlood.IsChecked == true;
        Map.ShowBuildings = LyrBuild.IsChecked == true;
        Map.ShowNetwork = LyrNet.IsChecked == true;
        Map.ShowFluxLines = LyrFlux.IsChecked == true;
        Map.InvalidateVisual();
    }

    void OnFloodChanged(object sender, SelectionChangedEventArgs? e)
    {
        // The handler can fire before the map or slider exists, so it returns until both are
        // available.
        if (Map == null || MapTimeSlider == null) return;
        // Mode index 1 maps to Frame, 2 to Diff and 3 to Speed; any other index, including -1,
        // falls back to Max.
        var mode = FloodModeBox.SelectedIndex switch
        {
            1 => MapView.FloodMode.Frame,
            2 => MapView.FloodMode.Diff,
            3 => MapView.FloodMode.Speed,
            _ => MapView.FloodMode.Max
        };
        Map.SetFlood(FloodCaseBox.SelectedIndex, mode, MapTimeSlider.Value);
        if (LyrParticles != null)
        {
            // Particles stay on only in Speed mode. In any other mode a checked particle layer is
            // unchecked and hidden.
            if (mode != MapView.FloodMode.Speed && LyrParticles.IsChecked == true)
            {
                LyrParticles.IsChecked = false;
                Map.ShowParticles = false;
            }
            else if (LyrParticles.IsChecked == true)
            {
                Map.ShowParticles = true;
            }
            // The particle toggle is usable only when the map has velocity data, whatever the
            // mode.
            LyrParticles.IsEnabled = Map.HasVelocity;
        }
        var frames = Map.FrameCount;
        // The slider runs from frame 0 to the last frame, with a maximum of at least 1. Ten frames
        // give a maximum of 9; zero or one frame gives 1.
        MapTimeSlider.Maximum = Math.Max(1, frames - 1);
        // Scrubbing and playback are allowed only in Frame mode and only when there is more than
        // one frame to move between.
        MapTimeSlider.IsEnabled = MapPlayButton.IsEnabled = mode == MapView.FloodMode.Frame && frames > 1;
        UpdateMapTime();
    }

    void OnMapTimeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (Map == null) return;
        // The slider value is passed through unrounded, so FrameIndex can be fractional, such as
        // 2.25.
        Map.FrameIndex = e.NewValue;
        UpdateMapTime();
    }

    void UpdateMapTime() => MapTimeText.Text = Map.TimeLabel;

    void OnMapPlay(object sender, RoutedEventArgs e)
    {
        // The button toggles: if playback is running, it stops and the label switches back to
        // Play.
        if (_mapTimer.IsEnabled)
        {
            _mapTimer.Stop();
            MapPlayButton.Content = MwResultText.Play;
            return;
        }
        // Playback needs Frame mode, so the mode box is switched to index 1 first.
        if (FloodModeBox.SelectedIndex != 1) FloodModeBox.SelectedIndex = 1;
        // A slider sitting at the end, within 1e-6, is rewound to 0 so that Play starts over.
        if (MapTimeSlider.Value >= MapTimeSlider.Maximum - 1e-6) MapTimeSlider.Value = 0;
        _mapTimer.Start();
        MapPlayButton.Content = MwResultText.Pause;
    }

    void OnMapTick(object sender, EventArgs e)
    {
        // From 0 with a maximum of 9, it takes 36 ticks (about 3.6 s) to reach the end.
        var next = MapTimeSlider.Value + 0.25;
        // The last step is clamped to the maximum, and the timer stops there so playback does not
        // run past the final frame.
        if (next >= MapTimeSlider.Maximum)
        {
            next = MapTimeSlider.Maximum;
            _mapTimer.Stop();
            MapPlayButton.Content = MwResultText.Play;
        }
        MapTimeSlider.Value = next;
    }

    void OnMapFit(object sender, RoutedEventArgs e) => Map.Fit();

    // ---------------- 図形編集 ----------------

    void OnEditGeometry(object sender, RoutedEventArgs e)
    {
        // Turning editing on forces the Browse tool so that another active tool cannot compete
        // with shape editing.
        if (EditGeom.IsChecked == true && Map.ActiveTool != MapView.Tool.Browse) SetMapTool(MapView.Tool.Browse);
        Map.EditMode = EditGeom.IsChecked == true;
        RefreshEditShapes();
        MapHover.Text = Map.EditMode ? MwResultText.EditGeometryHint(Map.EditShapes.Count) : MwResultText.MapHoverDefault;
    }

    void RefreshEditShapes()
    {
        // Outside edit mode, shapes are cleared only when some are still shown, which avoids a
        // needless reset.
        if (!Map.EditMode)
        {
            if (Map.EditShapes.Count > 0)
                Map.SetEditShapes(Array.Empty<MapView.EditShape>(), Array.Empty<(string, string)>());
            return;
        }
        // Shapes are rebuilt from the working JSON on every call rather than kept between edits.
        var (shapes, links) = BuildShapes(WorkingJson());
        Map.SetEditShapes(shapes, links);
    }

    (List<MapView.EditShape> Shapes, List<(string A, string B)> Links) BuildShapes(System.Text.Json.Nodes.JsonNode json)
    {
        // 正本の該当行を引けるように、行パス→ParamItem の索引を一度だけ作る（図形ごとの走査をやめる）
        var byPath = new Dictionary<string, ParamItem>();
        // TryAdd keeps the first item for each path, so duplicate paths resolve to the earliest
        // parameter.
        foreach (var p in _allParams) byPath.TryAdd(p.Path, p);

        var shapes = new List<MapView.EditShape>();
        // A point is a numeric ".0" item whose key ends in a PointKeys name and whose ".1" sibling
        // is also numeric. For example, "a.outlet.0" and "a.outlet.1" form one point keyed
        // "a.outlet".
        foreach (var p in _allParams.Where(p => p.Kind == ParamKind.Number && p.Path.EndsWith(".0") && p.HasNumber))
        {
            var key = p.Path[..^2];
            var last = key[(key.LastIndexOf('.') + 1)..];
            if (!PointKeys.Contains(last)) continue;
            if (!byPath.TryGetValue(key + ".1", out var y) || !y.HasNumber) continue;
            var label = p.DisplayLabel;
            // A trailing ".E" is trimmed from the label. Labels left as "0" or "E" are replaced
            // with the text for the key name.
            if (label.EndsWith(".E")) label = label[..^2];
            if (label is "0" or "E") label = ParamBuilder.KeyLabelText(last);
            shapes.Add(new MapView.EditShape { Key = key, Label = label, IsPoint = true, Pts = { new Point(p.Number!.Value, y.Number!.Value) } });
        }
        // The set of closed tables is rebuilt along with the shapes, so it always matches the
        // current shapes.
        _dupClosed.Clear();
        foreach (var p in _allParams.Where(p => p.Kind == ParamKind.Table && p.Columns >= 2 && p.Rows.Count > 0))
        {
            var seg = p.Path.Split('.');
            // A table counts as a polygon when its last segment is in PolygonKeys, or when it is
            // an indexed entry of a PolygonLists list, such as "x.zones.2". Other tables are kept
            // only as open "path" lines.
            var isPoly = PolygonKeys.Contains(seg[^1])
                || (seg.Length > 1 && int.TryParse(seg[^1], out _) && PolygonLists.Contains(seg[^2]));
            if (!isPoly && seg[^1] != "path") continue;
            var pts = p.Rows.Select(r => new Point(r.X, r.Y)).ToList();
            // A ring of four or more rows whose last row repeats the first loses the repeat, and
            // its path is recorded. A triangle stored as 4 rows is edited as 3 points.
            if (isPoly && pts.Count >= 4 && pts[0] == pts[^1])
            {
                pts.RemoveAt(pts.Count - 1);
                _dupClosed.Add(p.Path);
            }
            shapes.Add(new MapView.EditShape { Key = p.Path, Label = p.DisplayLabel, Closed = isPoly, Pts = pts });
        }
        // Three-column survey point tables for existing and design terrain are shown as point
        // sets, using only X and Y.
        foreach (var p in _allParams.Where(p => p.Kind == ParamKind.Table && p.Columns == 3 && p.Rows.Count > 0
                                               && p.Path is "terrain.points" or "terrain.design.points"))
            shapes.Add(new MapView.EditShape
            {
                Key = p.Path,
                Label = p.Path == "terrain.points" ? MwResultText.ExistingSurveyPoints : MwResultText.DesignSurveyPoints,
                IsSet = true,
                Pts = p.Rows.Select(r => new Point(r.X, r.Y)).ToList()
            });
        var links = new List<(string, string)>();
        var nodeKey = new Dictionary<string, string>();
        // Each network node id is mapped to the path of its "at" field. A repeated id keeps the
        // later node.
        if (NodeAt(json, "flood2d.network.nodes") is System.Text.Json.Nodes.JsonArray nodes)
            for (var i = 0; i < nodes.Count; i++)
                if (nodes[i]?["id"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var nid))
                    nodeKey[nid] = $"flood2d.network.nodes.{i}.at";
        // Links that have their own path table with at least two rows are already drawn as path
        // shapes and are skipped. The others become straight links when both end ids resolve to
        // known nodes.
        foreach (var key in LinkArrays)
        {
            if (NodeAt(json, "flood2d.network." + key) is not System.Text.Json.Nodes.JsonArray arr) continue;
            for (var i = 0; i < arr.Count; i++)
            {
                var el = $"flood2d.network.{key}.{i}";
                if (byPath.TryGetValue(el + ".path", out var ppath) && ppath.Rows.Count >= 2) continue;
                if (LinkEndId("from", byPath, el) is { } a && LinkEndId("to", byPath, el) is { } b
                    && nodeKey.TryGetValue(a, out var A) && nodeKey.TryGetValue(b, out var B))
                    links.Add((A, B));
            }
        }
        return (shapes, links);
    }

    /// <summary>The node id written in a link's from/to field; null when the field is missing or blank.</summary>
    static string? LinkEndId(string end, Dictionary<string, ParamItem> byPath, string el)
        => byPath.TryGetValue(el + "." + end, out var p) && p.Text.Trim().Length > 0 ? p.Text.Trim() : null;

    /// <summary>
    /// Rounds to two decimals, so 1.2345 becomes 1.23.
    /// </summary>
    static double R2(double v) => Math.Round(v, 2);

    /// <summary>
    /// Tries double first, then long, then int. Non-value nodes and values that are not numbers,
    /// such as strings, give null.
    /// </summary>
    static double? Dbl(System.Text.Json.Nodes.JsonNode n)
        => n is System.Text.Json.Nodes.JsonValue v
           ? (v.TryGetValue<double>(out var d) ? d : v.TryGetValue<long>(out var l) ? l : v.TryGetValue<int>(out var i) ? i : null)
           : null;
}
