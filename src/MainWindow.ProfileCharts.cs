/*
 * Draws one profile or cross-section chart chosen by a text key, adding series to Chart.Data and
 * message lines to info. Sewer and road keys are handed to interactive loaders. An "hgl:" key
 * builds a pipe profile with rim, crown and invert from the first flood case that has a network,
 * then adds per-case maximum heads and, when a time series exists, an instantaneous HGL at the
 * step kept in _hglStep. Receiving-channel keys ("rlong", "xs:") and "ditch:" keys plot results
 * next to the editable section data read from WorkingJson. ChartProfile returns false for any
 * other key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// Returns true when the key was handled, even if there was nothing to draw. Fields taken from
    /// the results come from res, and section edits come from the WorkingJson tree.
    /// </summary>
    bool ChartProfile(string key, JsonElement res, List<string> info)
    {
        // Runs before any branch, so it also runs for keys that end up returning false.
        Chart.ClearProfileDragContext();
        JsonNode root = WorkingJson();
        if (key.StartsWith("sewer:"))
            return LoadSewerInteractiveProfile(int.Parse(key[6..], System.Globalization.CultureInfo.InvariantCulture), root, info);
        if (key.StartsWith("road:"))
            return LoadRoadInteractiveProfile(int.Parse(key[5..], System.Globalization.CultureInfo.InvariantCulture), root, info);
        if (key.StartsWith("hgl:"))
        {
            var linkIndex = int.Parse(key[4..], System.Globalization.CultureInfo.InvariantCulture);
            // Only cases whose "network" is an object are kept. The first of them supplies the
            // pipe geometry for every case.
            var cases = res.GetProperty("flood2d").GetProperty("cases").EnumerateArray()
                .Where(c => c.TryGetProperty("network", out var net) && net.ValueKind == JsonValueKind.Object).ToList();
            // Returns true with no series when no case has a network.
            if (cases.Count == 0) return true;
            var caseJson = cases[0];
            var net0 = caseJson.GetProperty("network");
            var path = NetworkPath(net0, linkIndex);
            var links = net0.GetProperty("links").EnumerateArray().ToList();
            var nodeIds = net0.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("id").GetString() ?? "").ToList();
            JsonElement NodeOf(string id) => net0.GetProperty("nodes")[nodeIds.IndexOf(id)];
            var xs = new List<double>(); var inv0 = new List<double>(); var inv1 = new List<double>();
            var nodes = new List<(double X, string Id)>();
            // Each link adds two x points: its start at the running distance and its end after
            // adding length_m. Joints therefore repeat an x value. For links of 50 m and 30 m, xs
            // is 0, 50, 50, 80 and nodes sit at 0, 50 and 80.
            double x = 0;
            foreach (var idx in path)
            {
                var link = links[idx];
                var from = link.GetProperty("from").GetString() ?? ""; var to = link.GetProperty("to").GetString() ?? "";
                double rise = link.GetProperty("rise_m").GetDouble(), len = link.GetProperty("length_m").GetDouble();
                if (nodes.Count == 0) nodes.Add((x, from));
                // The crown is the invert plus rise_m at each end of the link.
                xs.Add(x); inv0.Add(link.GetProperty("z_from").GetDouble()); inv1.Add(link.GetProperty("z_from").GetDouble() + rise); x += len; xs.Add(x);
                inv0.Add(link.GetProperty("z_to").GetDouble()); inv1.Add(link.GetProperty("z_to").GetDouble() + rise); nodes.Add((x, to));
            }
            double[] nodeX = nodes.Select(n => n.X).ToArray(), rimY = nodes.Select(n => NodeOf(n.Id).GetProperty("rim").GetDouble()).ToArray();
            double[] crownY = inv1.ToArray(), invY = inv0.ToArray();
            Chart.Data.Add(new(ProfileChartText.SeriesRimGround, nodeX, rimY, Color.FromRgb(93, 64, 55), false, false, true));
            Chart.Data.Add(new(ProfileChartText.SeriesCrown, xs.ToArray(), crownY, Color.FromRgb(120, 144, 156), false, false, false));
            Chart.Data.Add(new(ProfileChartText.SeriesInvert, xs.ToArray(), invY, Color.FromRgb(55, 71, 79), false, false, false));
            // rimY, invY and crownY are the same array objects just placed in the rim, invert and
            // crown series. xs is copied for each series.
            BindHglProfileDragNodes(path, links, nodes, rimY, invY, crownY, root);

            // ss is only read further down when series has at least two entries, which means the
            // TryGetProperty calls here succeeded.
            double[] series = net0.TryGetProperty("series", out var ss) && ss.TryGetProperty("t_min", out var tmin)
                ? Arr(tmin) : Array.Empty<double>();
            if (series.Length >= 2)
            {
                // When the key changes, playback stops and the step jumps to the time whose summed
                // head over the path nodes is largest. If the sums are 10 at step 0 and 12 at step
                // 1, the step becomes 1. For the same key, the old step is only clamped into
                // range.
                bool caseChanged = _hglKey != key;
                _hglKey = key;
                _hglStepCount = series.Length;
                if (caseChanged)
                {
                    StopHglPlayback();
                    int bestIdx = 0; double bestMax = double.NegativeInfinity;
                    var heads0 = ss.GetProperty("head");
                    var ids0 = net0.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("id").GetString() ?? "").ToList();
                    // Path nodes missing from the first case, or past the end of its head array,
                    // are left out of the sum.
                    var pathNodeIdx = nodes.Select(n => ids0.IndexOf(n.Id)).Where(i => i >= 0 && i < heads0.GetArrayLength()).ToList();
                    for (int i = 0; i < series.Length; i++)
                    {
                        double m = 0;
                        foreach (int nodeIdx in pathNodeIdx)
                            m += heads0[nodeIdx][i].GetDouble();
                        if (m > bestMax) { bestMax = m; bestIdx = i; }
                    }
                    _hglStep = bestIdx;
                }
                else
                    _hglStep = Math.Clamp(_hglStep, 0, series.Length - 1);
                if (HglTimelineBar != null && HglTimeSlider != null)
                {
                    HglTimelineBar.Visibility = Visibility.Visible;
                    // Maximum is set before Value, because WPF clamps Value to the current
                    // Maximum. The flag stays true only during these two assignments.
                    _hglUpdatingSlider = true;
                    HglTimeSlider.Maximum = series.Length - 1;
                    HglTimeSlider.Value = _hglStep;
                    _hglUpdatingSlider = false;
                }
            }
            else
                HideHglTimeline();
            // HideHglTimeline sets _hglStepCount to zero when this series has fewer than two
            // steps, so series[_hglStep] is only read while it fits that count.
            double tHr = _hglStepCount > 0 ? series[_hglStep] : double.NaN;

            // Collects one frame summary per case. Only the first two are joined into the time
            // text below.
            var m2 = new List<string>();
            var palette = ProfilePalette; int ci = 0;
            foreach (var cj in cases)
            {
                string cname = cj.GetProperty("name").GetString() ?? "";
                var net = cj.GetProperty("network");
                var ids = net.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("id").GetString() ?? "").ToList();
                // Gives the maximum head at each path node for this case, or NaN where the node id
                // is not in this case's network.
                var mh = nodes.Select(n => ids.IndexOf(n.Id) < 0 ? double.NaN : net.GetProperty("nodes")[ids.IndexOf(n.Id)].GetProperty("max_head").GetDouble()).ToArray();
                // Colours cycle through ProfilePalette per case. The max-head line uses the same
                // colour with alpha 170.
                var col = palette[ci++ % palette.Length];
                Chart.Data.Add(new(ProfileChartText.SeriesMaxHead(cname), nodeX, mh, Color.FromArgb(170, col.R, col.G, col.B), false, true, false));
                // Counts path nodes whose max_head reaches the rim, allowing a 1e-6 tolerance.
                int over = nodes.Count(n => { var j = ids.IndexOf(n.Id); return j >= 0 && net.GetProperty("nodes")[j].GetProperty("max_head").GetDouble() >= net.GetProperty("nodes")[j].GetProperty("rim").GetDouble() - 1e-6; });
                info.Add(ProfileChartText.RimReached(cname, over));

                // The instantaneous HGL is drawn only when the timeline is active and this case
                // has series.head.
                if (_hglStepCount > 0 && net.TryGetProperty("series", out var nsProp) && nsProp.TryGetProperty("head", out var heads))
                {
                    // Instant HGL per link: head at each end, never below the invert.
                    var linksProp = net.GetProperty("links").EnumerateArray().ToList();
                    var linkIds = linksProp.Select(l => l.GetProperty("id").GetString() ?? "").ToList();
                    var hgl = new List<double>();
                    int surchargeCount = 0;
                    foreach (var idx in path)
                    {
                        var link = links[idx];
                        var linkId = link.GetProperty("id").GetString() ?? "";
                        // Matches the path link by id in this case's links. When the id is absent,
                        // it falls back to the first case's link.
                        int li = linkIds.IndexOf(linkId);
                        var resLink = li >= 0 ? linksProp[li] : links[idx];
                        var from = resLink.GetProperty("from").GetString() ?? "";
                        var to = resLink.GetProperty("to").GetString() ?? "";
                        double zFrom = resLink.GetProperty("z_from").GetDouble();
                        double zTo = resLink.GetProperty("z_to").GetDouble();
                        double rise = resLink.GetProperty("rise_m").GetDouble();
                        int fi = ids.IndexOf(from), ti = ids.IndexOf(to);
                        // A missing head value gives the invert. For head 101.2 and zFrom 101.5,
                        // tipFrom is 101.5.
                        double tipFrom = fi >= 0 && fi < heads.GetArrayLength() && _hglStep < heads[fi].GetArrayLength()
                            ? Math.Max(heads[fi][_hglStep].GetDouble(), zFrom) : zFrom;
                        double tipTo = ti >= 0 && ti < heads.GetArrayLength() && _hglStep < heads[ti].GetArrayLength()
                            ? Math.Max(heads[ti][_hglStep].GetDouble(), zTo) : zTo;
                        hgl.Add(tipFrom);
                        hgl.Add(tipTo);
                        // A link counts as surcharged when either end reaches its crown within
                        // 0.0001. With zFrom 100 and rise 0.6, a tipFrom of 100.6 counts.
                        if (tipFrom >= zFrom + rise - 0.0001 || tipTo >= zTo + rise - 0.0001)
                            surchargeCount++;
                    }
                    // Uses the raw head, not the invert-clamped value, against the rim with a 1e-5
                    // tolerance.
                    int surchargeNodes = nodes.Count(n =>
                    {
                        int j = ids.IndexOf(n.Id);
                        return j >= 0 && j < heads.GetArrayLength() && _hglStep < heads[j].GetArrayLength()
                            && heads[j][_hglStep].GetDouble() >= net.GetProperty("nodes")[j].GetProperty("rim").GetDouble() - 1e-5;
                    });
                    // hgl holds two values per link, so it lines up point for point with xs.
                    Chart.Data.Add(new(ProfileChartText.SeriesInstantHgl(cname, tHr), xs.ToArray(), hgl.ToArray(), col, false, false, true));
                    m2.Add(ProfileChartText.FrameStats(cname, surchargeCount, surchargeNodes));
                }
            }
            // The step is shown 1-based against _hglStepCount.
            if (_hglStepCount > 0 && HglTimeText != null)
                HglTimeText.Text = ProfileChartText.HglTime(tHr, _hglStep + 1, _hglStepCount,
                    string.Join(ProfileChartText.ListSep, m2.Take(2)));
            // The title lists the path node ids in order, for example "A → B → C".
            Chart.Title = _hglStepCount > 0
                ? ProfileChartText.HglTitleAnimated(string.Join(" → ", nodes.Select(n => n.Id)), tHr)
                : ProfileChartText.HglTitle(string.Join(" → ", nodes.Select(n => n.Id)));
            Chart.XTitle = ProfileChartText.AxisDistanceAlongPipe; Chart.YTitle = ProfileChartText.AxisElevation; Chart.Y2Title = ""; Chart.YFromZero = false;
            return true;
        }
        if (key == "rlong" || key.StartsWith("xs:"))
        {
            // Each receiving row is one return-period case. rows[0] sets the distances and the
            // section lookup.
            var rows = res.GetProperty("outflow").GetProperty("receiving").EnumerateArray().ToList();
            var sections = NodeAt(root, "outflow.receiving_channel.sections") as JsonArray;
            if (key == "rlong")
            {
                var prof = rows[0].GetProperty("profile").GetProperty("rows").EnumerateArray().ToList();
                var x = new List<double>(); double cum = 0;
                foreach (var (r, i) in prof.Select((r, i) => (r, i)))
                {
                    string id = r.GetProperty("id").GetString()!;
                    var es = sections?.OfType<JsonObject>().FirstOrDefault(s => s["id"]?.GetValue<string>() == id);
                    // From the second row on, each row's matching section adds its reach_length_m.
                    // A missing section or length adds 0. With lengths 120 and 80 on rows 1 and 2,
                    // x is 0, 120, 200.
                    if (i > 0 && es?["reach_length_m"] is JsonValue lv && lv.TryGetValue<double>(out double len)) cum += len;
                    x.Add(cum);
                }
                Chart.Data.Add(new(ProfileChartText.SeriesChannelBed, x.ToArray(), prof.Select(r => r.GetProperty("invert_elev").GetDouble()).ToArray(), Color.FromRgb(93, 64, 55), false, false, true));
                int ci = 0;
                foreach (var case_ in rows)
                {
                    var prof2 = case_.GetProperty("profile").GetProperty("rows").EnumerateArray().ToList();
                    // Distances are cut to this case's row count when the case has fewer rows than
                    // rows[0].
                    Chart.Data.Add(new(ProfileChartText.SeriesWaterSurface(case_.GetProperty("return_period").GetInt32()),
                        x.Take(prof2.Count).ToArray(), prof2.Select(x => x.GetProperty("wsel").GetDouble()).ToArray(), ProfilePalette[ci++ % ProfilePalette.Length], false, false, true));
                    info.Add(ProfileChartText.OutfallFloodLevel(case_.GetProperty("return_period").GetInt32(), case_.GetProperty("flood_elev").GetDouble()));
                }
                Chart.Title = ProfileChartText.ReceivingLongTitle; Chart.XTitle = ProfileChartText.AxisDistanceFromStart;
            }
            else
            {
                // The suffix is a row index into each case's profile rows, not a section id.
                int idx = int.Parse(key[3..], System.Globalization.CultureInfo.InvariantCulture);
                var r0 = rows[0].GetProperty("profile").GetProperty("rows")[idx];
                var editSec = sections?.OfType<JsonObject>().FirstOrDefault(s => s["id"]?.GetValue<string>() == (r0.GetProperty("id").GetString() ?? ""));
                double invert = r0.GetProperty("invert_elev").GetDouble();
                // The section is drawn to 1 m above the highest water level of all cases, and at
                // least 1 m tall. For invert 10 and highest wsel 12.3, yMax is 3.3.
                double yMax = Math.Max(1, rows.Max(r => r.GetProperty("profile").GetProperty("rows")[idx].GetProperty("wsel").GetDouble()) - invert + 1);
                var sec = SectionShape(editSec?["section"], invert, yMax);
                // When SectionShape does not return a pair of arrays, only a missing-shape message
                // is added and no series is drawn.
                if (sec is (double[] x2, double[] y2))
                {
                    Chart.Data.Add(new(ProfileChartText.SeriesSection(r0.GetProperty("id").GetString() ?? ""), x2, y2, Color.FromRgb(93, 64, 55), false, false, false));
                    int ci = 0;
                    foreach (var case_ in rows)
                    {
                        double wsel = case_.GetProperty("profile").GetProperty("rows")[idx].GetProperty("wsel").GetDouble();
                        // Each water level is a flat line across the full station range of the
                        // section.
                        Chart.Data.Add(new(ProfileChartText.SeriesWaterLevel(case_.GetProperty("return_period").GetInt32(), wsel), new[] { x2.Min(), x2.Max() }, new[] { wsel, wsel },
                            ProfilePalette[ci++ % ProfilePalette.Length], false, true, false));
                        // Depth is wsel minus the invert from rows[0].
                        info.Add(ProfileChartText.SectionDepthVelocity(case_.GetProperty("return_period").GetInt32(), wsel - invert, case_.GetProperty("profile").GetProperty("rows")[idx].GetProperty("velocity_mps").GetDouble()));
                    }
                }
                else
                    info.Add(ProfileChartText.SectionShapeMissing);
                Chart.Title = ProfileChartText.ReceivingSectionTitle(r0.GetProperty("id").GetString() ?? "");
                Chart.XTitle = ProfileChartText.AxisStation;
            }
            Chart.YTitle = ProfileChartText.AxisElevation; Chart.Y2Title = ""; Chart.YFromZero = false;
            return true;
        }
        if (key.StartsWith("ditch:"))
        {
            int i = int.Parse(key[6..], System.Globalization.CultureInfo.InvariantCulture);
            // Reads the first result row for ditch i. The editable ditch at the same index
            // supplies the depth and section.
            var row = res.GetProperty("swc").GetProperty("ditches")[i][0];
            var editRow = NodeAt(root, $"swc.ditches.{i}") as JsonObject;
            // Unset ditch_depth_m defaults to 1.5 × the normal depth, at least 0.3 m.
            double depth = editRow?["ditch_depth_m"] is JsonValue dv && dv.TryGetValue<double>(out double shown)
                ? shown
                : Math.Max(0.3, row.GetProperty("normal_depth_m").GetDouble() * 1.5);
            var editSec = editRow?["section"];
            // A base of 0 makes y the height above the ditch bottom, matching the axis title.
            var shape = SectionShape(editSec, 0, depth);
            double normal = row.GetProperty("normal_depth_m").GetDouble();
            if (shape is (double[] x, double[] y))
            {
                Chart.Data.Add(new(ProfileChartText.SeriesDitchSection, x, y, Color.FromRgb(55, 71, 79), false, false, false));
                Chart.Data.Add(new(ProfileChartText.SeriesDesignDepth(normal), new[] { x.Min(), x.Max() }, new[] { normal, normal }, ProfilePalette[0], false, true, false));
                Chart.Data.Add(new(ProfileChartText.SeriesDitchDepth(depth), new[] { x.Min(), x.Max() }, new[] { depth, depth }, ProfilePalette[4], false, true, false));
            }
            // The last value is the margin between ditch depth and normal depth. It is added even
            // when no shape could be drawn.
            info.Add(ProfileChartText.DitchInfo(row.GetProperty("design_q_cms").GetDouble(), row.GetProperty("velocity_mps").GetDouble(), row.GetProperty("froude").GetDouble(), depth - normal));
            Chart.Title = ProfileChartText.DitchTitle(row.GetProperty("name").GetString() ?? "");
            Chart.XTitle = ProfileChartText.AxisWidth; Chart.YTitle = ProfileChartText.AxisHeightFromBottom; Chart.Y2Title = ""; Chart.YFromZero = false;
            return true;
        }
        // Any other key is left to the caller.
        return false;
    }
}
