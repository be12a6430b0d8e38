/*
 * Wires several window actions to the working JSON and the chart view: section-sheet layer
 * toggles, copying a soil profile result into a slope as undoable edit operations, listing and
 * drawing synchronized charts, and the scenario overlay toggle. A profile is written in two steps.
 * The combo selection and a slope-choice dialog pick the target, then the new operations are first
 * tried together with all pending operations against the editor text and committed inside one
 * batch edit only if that trial succeeds. Chart sources are listed under keys "fst:i", "culvert:i"
 * and "pondopt", and ChartNew recognizes exactly those keys. The small Ax/Sx/Nx/Bx/Fx readers let
 * most chart fields be absent without throwing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace HydroStudio;

public partial class MainWindow : Window
{
    // ── paper viewer: layers of the section sheet ───────────────────────────────

    private void OnSectionLayer(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so comparing with true turns an indeterminate or null
        // state into a hidden layer.
        Section.ShowHatch = SecLyrHatch.IsChecked == true;
        Section.ShowSlices = SecLyrSlices.IsChecked == true;
        Section.ShowStress = SecLyrStress.IsChecked == true;
        Section.ShowDims = SecLyrDims.IsChecked == true;
        Section.ShowWater = SecLyrWater.IsChecked == true;
    }

    // ── write the selected soil profile into a chosen slope (undoable) ──────────

    /// <summary>Soil profiles listed in the section combo: (name, profile result, index in geotech.profiles).</summary>
    private List<(string, JsonElement, int)> _profiles = new();
    /// <summary>Combo index of the first profile entry; set where the profiles are appended to the section combo.</summary>
    private int OffProfile;

    private void OnProfileToSlope(object sender, RoutedEventArgs e)
    {
        // Profile entries sit after OffProfile in the combo, so subtracting gives the index into
        // _profiles; with OffProfile 3 and SelectedIndex 5, pi is 2, while a selection before the
        // profiles goes negative and returns.
        var pi = SlopeBox.SelectedIndex - OffProfile;
        if (pi < 0 || pi >= _profiles.Count) return;
        // When swc.slopes is missing or not an array, names falls back to an empty list and the
        // warning below fires instead of an empty dialog.
        var slopes = NodeAt(WorkingJson(), "swc.slopes") as JsonArray;
        // Labels are 1-based, e.g. the first slope with no name shows as "1. " plus the default
        // name for 1.
        var names = slopes?.OfType<JsonObject>().Select((s, k) =>
                $"{k + 1}. {s["name"]?.GetValue<string>() ?? NewFeaturesText.SlopeDefault(k + 1)}").ToList()
            ?? [];
        if (names.Count == 0) { SetStatus(NewFeaturesText.NoSlopes, Theme.Warning); return; }
        var dlg = new ChoiceDialog(NewFeaturesText.WriteSlopeTitle, NewFeaturesText.WriteSlopePrompt(_profiles[pi].Item1), names) { Owner = this };
        // A cancelled dialog or no selection leaves the document untouched; the zero-based choice
        // is passed on as the slope index.
        if (dlg.ShowDialog() != true || dlg.Index < 0) return;
        WriteProfileToSlope(pi, dlg.Index);
    }

    // drop null-valued fields, so the profile's optional blocks (water_table, …) that
    // the profile didn't carry don't overwrite the slope's own plugin stanzas
    private static JsonNode StripNulls(JsonNode n)
    {
        // Null-valued keys are collected into a list before removal, so the object is not changed
        // while it is being enumerated; the remaining values are then cleaned recursively, e.g.
        // {"a":1,"b":null} becomes {"a":1}.
        if (n is JsonObject o) { foreach (var k in o.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList()) o.Remove(k); foreach (var kv in o.ToList()) StripNulls(kv.Value); }
        else if (n is JsonArray a) foreach (var jn in a) StripNulls(jn);
        // The node is cleaned in place and the same instance is returned, which lets the caller
        // strip inline while building an operation.
        return n;
    }

    /// <summary>
    /// Returns true only after the operations are committed. It returns false, and nothing is
    /// changed, when slope_model is missing or not an object, when the slope index has no object,
    /// or when the trial edit fails.
    /// </summary>
    internal bool WriteProfileToSlope(int pi, int si)
    {
        var (key, prof, _) = _profiles[pi];
        if (!prof.TryGetProperty("slope_model", out var m) || m.ValueKind != JsonValueKind.Object)
        { SetStatus(NewFeaturesText.ProfileLacksSoil(key), Theme.Warning); return false; }
        // A missing slope gives no status message, unlike the missing-soil case above.
        if (NodeAt(WorkingJson(), $"swc.slopes.{si}") is not JsonObject slope) return false;
        var prefix = $"swc.slopes.{si}.model";
        var ops = new List<JsonObject>
        {
            new()
            {
                // Ground and layers are replaced as whole values; slope_model must contain both,
                // because GetProperty throws on a missing property.
                ["op"] = "set", ["path"] = prefix + ".ground",
                ["value"] = StripNulls(JsonNode.Parse(m.GetProperty("ground").GetRawText(), null, default))!,
            },
            new()
            {
                ["op"] = "set", ["path"] = prefix + ".layers",
                ["value"] = StripNulls(JsonNode.Parse(m.GetProperty("layers").GetRawText(), null, default))!,
            },
        };
        // Either 2 or 3 operations result. An array water table is set without stripping;
        // otherwise an existing slope water table is unset so the slope does not keep one that no
        // longer matches the new layers.
        if (m.TryGetProperty("water_table", out var wt) && wt.ValueKind == JsonValueKind.Array)
            ops.Add(new JsonObject { ["op"] = "set", ["path"] = prefix + ".water_table", ["value"] = JsonNode.Parse(wt.GetRawText(), null, default)! });
        else if (slope["model"]?["water_table"] != null)
            ops.Add(new JsonObject { ["op"] = "unset", ["path"] = prefix + ".water_table" });
        // The trial runs all pending operations plus the new ones against the editor text, so a
        // conflict with earlier edits shows up here before anything is recorded.
        var res = TryEdit(Editor.Text, OpsArray(_ops.Concat(ops)), out var t, out var err);
        if (!res) { SetStatus(NewFeaturesText.WriteSlopeFailed(err), Theme.Danger); return false; }
        var sname = slope["name"]?.GetValue<string>() ?? NewFeaturesText.SlopeDefault(si + 1);
        // Everything inside this block becomes a single undo step labelled with the profile and
        // slope names.
        using (BatchEdit(NewFeaturesText.WriteSlopeUndoLabel(key, sname)))
        {
            // Only parameters at or under the model path are reset; the "." suffix keeps e.g.
            // "swc.slopes.1.modelX" from matching while "swc.slopes.1.model.layers" does. The list
            // is snapshotted before Reset is called on each parameter.
            foreach (var p in _allParams.Where(p => (p.IsChanged || p.HasInputError) && (p.Path == prefix || p.Path.StartsWith(prefix + "."))).ToList()) p.Reset();
            _ops.AddRange(ops);
            RebuildParams();
        }
        MarkInputsChanged();
        // The last flag is true only when a third operation exists and it is a set, so an unset
        // water table reports false.
        SetStatus(NewFeaturesText.WroteSlope(key, sname, m.GetProperty("ground").GetArrayLength(), m.GetProperty("layers").GetArrayLength(), ops.Count > 2 && ops[2]["op"]!.GetValue<string>() == "set"), Theme.Success);
        return true;
    }

    // ── synchronized charts: per-profile FST + per-culvert EGL/HGL ──────────────

    private void AddNewChartSources(JsonElement results, List<(string Key, string Label)> sources)
    {
        if (Has(results, "swc", out var swc))
        {
            // The index advances for every slope, including those without history, so keys match
            // array positions; history on slopes 0 and 2 gives "fst:0" and "fst:2".
            var si = 0;
            foreach (var s in Ax(swc, "slopes"))
            {
                if (s.TryGetProperty("infiltration", out var f) && f.ValueKind == JsonValueKind.Object &&
                    f.TryGetProperty("history", out var h) && h.ValueKind == JsonValueKind.Object)
                    sources.Add(($"fst:{si}", NewFeaturesText.FstSource(Sx(s, "name"))));
                si++;
            }

            var ci = 0;
            foreach (var c in Ax(swc, "culverts"))
            {
                // Every culvert gets a source, with no check that a profile is present.
                sources.Add(($"culvert:{ci}", NewFeaturesText.CulvertSource(Sx(c, "name"))));
                ci++;
            }
        }

        // The pond source needs pond_optimize.result.best_routing to exist.
        if (Has(results, "pond_optimize", out var po) && po.TryGetProperty("result", out var por) && Has(por, "best_routing", out _))
            sources.Add(("pondopt", NewFeaturesText.PondOptSource));
    }

    /// <summary>
    /// Returns true when the key is recognized and series, marks, titles and an info line were
    /// added to Chart and info; any other key returns false with nothing added.
    /// </summary>
    private bool ChartNew(string key, JsonElement res, List<string> info)
    {
        // per-slope FST time series: rain hyetograph above the factor-of-safety curve,
        // the wetting-front depth below, against the country's required F.S.
        if (key.StartsWith("fst:") && int.TryParse(key[4..], out var si))
        {
            // Unlike the tolerant readers, these GetProperty calls and the indexer throw if the
            // path or index is absent.
            var swc = res.GetProperty("swc")!.GetProperty("slopes")[si];
            var inf = swc.GetProperty("infiltration");
            var hist = inf.GetProperty("history");
            var sol = hist.GetProperty("result");
            var pts = Ax(sol, "points").ToList();
            // Every point needs t_h, while a missing fs or depth becomes NaN rather than dropping
            // the point, so all three arrays stay the same length.
            var hrs = pts.Select(p => p.GetProperty("t_h").GetDouble()).ToArray();
            var fs = pts.Select(p => Nx(p, "fs") ?? double.NaN).ToArray();
            var wd = pts.Select(p => Nx(p, "depth_m") ?? double.NaN).ToArray();
            var steps = Ax(inf, "steps").ToList();
            // Step times are interval end times, and each bar starts at the previous end; ends [1,
            // 2.5, 4] give starts [0, 1, 2.5].
            var spanH = steps.Select(p => p.GetProperty("t_h").GetDouble()).ToArray();
            var starts = spanH.Select((v, k) => k == 0 ? 0d : spanH[k - 1]).ToArray();
            var ints = steps.Select(p => Nx(p, "i_mm_h") ?? 0d).ToArray();
            var pond = steps.Select(p => Bx(p, "ponded") ?? false).ToArray();
            // The required factor of safety falls back to 1.2 when the result omits it.
            var req = Nx(sol, "required") ?? 1.2;
            // The required-F.S. line spans 0 to the last point time, or 0 to 1 when there are no
            // points.
            var xmax = hrs.Length > 0 ? hrs[^1] : 1;
            Chart.Bars = new ChartView.BarPanel(
                NewFeaturesText.RainIntensity, starts, spanH, ints, pond,
                CRain, CRainDark, NewFeaturesText.Unsaturated, NewFeaturesText.SurfaceSaturated);
            var fsColor = Color.FromRgb(0xAD, 0x14, 0x57);
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesFst, hrs, fs, fsColor, false, false, hrs.Length <= 60, false, null));
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesRequired(req), [0, xmax], [req, req], Color.FromRgb(0xC6, 0x28, 0x28), false, true, false, false));
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesWettingFront, hrs, wd, Color.FromRgb(0x15, 0x65, 0xC0), true, true, false, false));
            var fb = Nx(sol, "first_below_t_h"); var mfs = Nx(sol, "min_fs"); var mth = Nx(sol, "min_t_h");
            // A first-below-required time takes precedence; otherwise the minimum is marked only
            // when both its value and its time exist.
            if (fb is { } fbv) Chart.VMarks.Add((fbv, NewFeaturesText.MarkFirstBelow(fbv), Color.FromRgb(0xC6, 0x28, 0x28)));
            else if (mth is { } mthv && mfs is { } mfsv) Chart.VMarks.Add((mthv, NewFeaturesText.MarkMinFs(mfsv, mthv), Color.FromRgb(0x37, 0x47, 0x4F)));
            // With req 1.2 and min_fs 1.5 this gives max(3.0, 2.4) = 3.0; when min_fs is missing
            // the second term is 1.6·req, so 2.5·req always wins.
            Chart.YMax = Math.Max(2.5 * req, (mfs ?? req) * 1.6);
            Chart.Title = NewFeaturesText.FstSource(Sx(swc, "name"));
            Chart.XTitle = NewFeaturesText.AxisTimeFromRain;
            Chart.YTitle = NewFeaturesText.AxisFs;
            Chart.Y2Title = NewFeaturesText.AxisWettingFront;
            Chart.YFromZero = true;
            var xs = Ax(hist, "x");
            // Scenario values are formatted with one optional decimal, e.g. 10 → "10" and 12.5 →
            // "12.5", and are joined into one range string.
            var scen = xs.Select(v => v.GetDouble().ToString("0.#")).ToList();
            info.Add(NewFeaturesText.FstInfo(
                CoreText.Pick(Sx(inf, "rain_source")), string.Join("～", scen),
                Fx(hist, "beta_deg", "0.0"), Fx(sol, "min_fs", "0.000"), Fx(sol, "min_t_h", "0.##"),
                fb, req, pond.Count(p => p), pond.Length));
            return true;
        }

        // per-culvert control chart: inlet/outlet control curves, tailwater, and the
        // culvert's own driving HGL/EGL profile
        if (key.StartsWith("culvert:") && int.TryParse(key[8..], out var ci))
        {
            var c = res.GetProperty("swc")!.GetProperty("culverts")[ci];
            var p = c.GetProperty("profile");
            var len = p.GetProperty("length_m").GetDouble();
            // The view extends a quarter of the length beyond each end, e.g. length 40 gives −10
            // to 50. Control headwaters are drawn upstream of the inlet and tailwater downstream
            // of the outlet.
            var x0 = -0.25 * len; var x1 = 1.25 * len;
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesCulvertInvert, [0, len], [p.GetProperty("inlet_invert_elev").GetDouble(), p.GetProperty("outlet_invert_elev").GetDouble()], Color.FromRgb(0x37, 0x47, 0x4F), false, false, false, false));
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesCulvertCrown, [0, len], [p.GetProperty("inlet_crown_elev").GetDouble(), p.GetProperty("outlet_crown_elev").GetDouble()], Color.FromRgb(0x78, 0x90, 0x9C), false, false, false, false));
            var cic = p.GetProperty("inlet_control_elev").GetDouble();
            var coc = p.GetProperty("outlet_control_elev").GetDouble();
            var tw = p.GetProperty("tailwater_elev").GetDouble();
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesInletControlHw(cic), [x0, 0], [cic, cic], Color.FromRgb(0xEF, 0x6C, 0x00), false, true, false, false));
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesOutletControlHw(coc), [x0, 0], [coc, coc], Color.FromRgb(0x8E, 0x24, 0xAA), false, true, false, false));
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesTailwater(tw), [len, x1], [tw, tw], Color.FromRgb(0x00, 0x83, 0x8F), false, true, false, false));
            // Each hgl/egl entry is read as a [station, elevation] pair; a missing array gives an
            // empty list and the series is skipped.
            var hgl = Ax(p, "hgl").Select(v => (v[0].GetDouble(), v[1].GetDouble())).ToList();
            var egl = Ax(p, "egl").Select(v => (v[0].GetDouble(), v[1].GetDouble())).ToList();
            if (hgl.Count > 0) Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesHgl, hgl.Select(v => v.Item1).ToArray(), hgl.Select(v => v.Item2).ToArray(), Color.FromRgb(0x15, 0x65, 0xC0), false, false, true, false));
            if (egl.Count > 0) Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesEgl, egl.Select(v => v.Item1).ToArray(), egl.Select(v => v.Item2).ToArray(), Color.FromRgb(0xC6, 0x28, 0x28), false, false, true, false));
            Chart.Title = NewFeaturesText.CulvertTitle(Sx(c, "name"), Sx(c, "control") == "outlet", Fx(c, "headwater_elev", "0.000"));
            Chart.XTitle = NewFeaturesText.AxisStationFromInlet;
            Chart.YTitle = NewFeaturesText.AxisElevation;
            // Culvert charts have no secondary axis, and elevations are not forced to start at
            // zero.
            Chart.Y2Title = "";
            Chart.YFromZero = false;
            info.Add(NewFeaturesText.CulvertInfo(
                Fx(c, "design_q_cms", "0.000"), Fx(c, "hw_d", "0.000"), Fx(c, "outlet_velocity_mps", "0.00"), Sx(c, "outlet_velocity_basis")));
            return true;
        }

        // dynamic-routing hydrograph at the optimized pond
        if (key == "pondopt")
        {
            var po = res.GetProperty("pond_optimize");
            var r = po.GetProperty("result");
            var rt = r.GetProperty("best_routing");
            // The routing step is converted from seconds to minutes; T(n) then yields 0, dt, 2dt,
            // …, so dt_s 300 gives T(3) = [0, 5, 10].
            var dt = rt.GetProperty("dt_s").GetDouble() / 60;
            double[] T(int n) => Enumerable.Range(0, n).Select(i => i * dt).ToArray();
            var qin = Arr(rt.GetProperty("inflow_cms"));
            var qo = Arr(rt.GetProperty("outflow_cms"));
            var sto = Arr(rt.GetProperty("stage_elev"));
            var qa = r.GetProperty("q_allow_cms").GetDouble();
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesInflowPost, T(qin.Length), qin, Color.FromRgb(0xEF, 0x6C, 0x00), false, false, false, true, NewFeaturesText.PeakInflow));
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesOptimalOutflow, T(qo.Length), qo, Color.FromRgb(0x2E, 0x86, 0xC1), false, false, false, true, NewFeaturesText.PeakOutflow));
            // LastOrDefault returns 0 for an empty outflow, which collapses the allowable line to
            // a single x.
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesAllowable(qa), [0, T(qo.Length).LastOrDefault()], [qa, qa], Color.FromRgb(0xC6, 0x28, 0x28), false, true, false, false));
            Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesPondLevel, T(sto.Length), sto, Color.FromRgb(0x6A, 0x1B, 0x9A), true, true, false, false));
            // The two series are named by the same labels used when adding them above, so the
            // labels must match.
            Chart.Reduction = (NewFeaturesText.SeriesInflowPost, NewFeaturesText.SeriesOptimalOutflow);
            var best = r.GetProperty("best");
            Chart.Title = NewFeaturesText.PondOptTitle(po.GetProperty("return_period").GetInt32());
            Chart.XTitle = NewFeaturesText.AxisTimeMin;
            Chart.YTitle = NewFeaturesText.AxisFlowCms;
            Chart.Y2Title = NewFeaturesText.AxisWaterLevel;
            Chart.YFromZero = true;
            // Only candidates with feasible explicitly true are counted; a missing or non-boolean
            // flag counts as infeasible.
            info.Add(NewFeaturesText.PondOptInfo(
                Fx(best, "depth_m", "0.##"), Fx(best, "bottom_width_m", "0.##"), Fx(best, "bottom_length_m", "0.##"),
                Fx(best, "orifice_diameter_m", "0.000"), Fx(best, "cost", "#,0"),
                Ax(r, "candidates").Count(), Ax(r, "candidates").Count(x => Bx(x, "feasible") == true), Fx(r, "evaluations", "0")));
            return true;
        }

        // Reached for any key not listed by AddNewChartSources.
        return false;
    }

    // Tolerant readers of result JSON: a missing, null or mistyped field gives empty, null or "—".
    private static IEnumerable<JsonElement> Ax(JsonElement e, string k) =>
        Has(e, k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
    /// <summary>
    /// A JSON string that is present but reads as null also becomes "".
    /// </summary>
    private static string Sx(JsonElement e, string k) =>
        Has(e, k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static double? Nx(JsonElement e, string k) =>
        Has(e, k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
    private static bool? Bx(JsonElement e, string k) =>
        Has(e, k, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
    /// <summary>
    /// Invariant culture keeps "." as the decimal separator, e.g. 1.23456 with "0.000" gives
    /// "1.235"; a missing or non-number value shows "—".
    /// </summary>
    private static string Fx(JsonElement e, string k, string fmt) =>
        Nx(e, k) is { } d ? d.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture) : "—";

    // ── scenario consumption: overlay ───────────────────────────────────────────

    /// <summary>Scenario peak runoff (m³/s): (indicator key → country → R) → Q.</summary>
    internal IReadOnlyDictionary<string, Dictionary<int, double>> ScenarioPeaks => _scenPeak;
    internal bool ScenarioBusy => _scenBusy;
    /// <summary>Scenario hydrographs: (indicator key → country → R) → Q(t[1:n_rd]), m³/s, 0 before the rise.</summary>
    internal IReadOnlyDictionary<string, Dictionary<int, double[]>> ScenarioCurves => _scenQ;

    /// <summary>
    /// True only for a non-empty scenarios array; a missing node or any other kind counts as none.
    /// </summary>
    private bool HasScenarios => NodeAt(WorkingJson(), "scenarios") is JsonArray a && a.Count > 0;

    /// <summary>
    /// Curves are loaded only when the overlay is checked, but the return-period refresh runs in
    /// both cases, so unchecking also redraws.
    /// </summary>
    private async void OnScenarioOverlay(object sender, RoutedEventArgs e)
    {
        if (ScenarioOverlay.IsChecked == true) await LoadScenarioCurvesAsync();
        OnReturnPeriodChanged(this, null);
    }
}
