/*
 * Turns a parsed JSON result document into the overview page and refreshes the chart source and
 * return-period pickers. BuildOverview reads the optional "outflow", "swc", "terrain" and
 * "flood2d" sections and adds a KPI card for each figure it finds, collecting their notes on the
 * way. It then summarises the `_checks` list into a stats card and a check list. FillChartChoices
 * builds the chart sources as key/label pairs, keeps the user's previous selection when its key
 * still exists, and redraws the chart through OnChartSourceChanged.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace HydroStudio;

public partial class MainWindow
{
    private void BuildOverview(JsonElement r)
    {
        // Resets the failure flag and reveals the details area, so a successful rebuild replaces
        // any earlier failure display.
        _overviewShowsFailure = false;
        OverviewDetails.Visibility = Visibility.Visible;
        var proj = r.GetProperty("project");
        OverviewTitle.Text = proj.GetProperty("name").GetString() ?? "";
        var bits = new List<string>();
        string? loc = proj.GetProperty("location").GetString();
        if (!string.IsNullOrEmpty(loc)) bits.Add(loc);
        string? eng = proj.GetProperty("engineer").GetString();
        if (!string.IsNullOrEmpty(eng)) bits.Add(MwResultText.Engineer(eng));
        // Only non-empty parts are joined, so a project with neither location nor engineer gets an
        // empty subtitle and no stray separator.
        OverviewSub.Text = string.Join("　·　", bits);

        // Cards are cleared first because every section below appends to the panel.
        KpiPanel.Children.Clear();
        var notes = new List<string>();

        if (Has(r, "outflow", out var of))
        {
            var routed = of.GetProperty("routed").EnumerateArray().ToList();
            // The outflow card's pass flag needs every routed 2, 5 and 10 year event to pass.
            // All() on an empty list is true, so the card shows a pass when none of those periods
            // are present.
            var design = routed.Where(x => new[] { 2, 5, 10 }.Contains(x.GetProperty("return_period").GetInt32())).ToList();
            // FirstOrDefault on a JsonElement yields a default element whose ValueKind is
            // Undefined, which is why the next line tests for Object before reading it.
            var t10 = routed.FirstOrDefault(x => x.GetProperty("return_period").GetInt32() == ToolsPage);
            if (t10.ValueKind == JsonValueKind.Object)
                KpiPanel.Children.Add(Kpi(MwResultText.KpiOutflowPeak,
                    $"{D(t10.GetProperty("result").GetProperty("peak_outflow_cms")):0.000} cms",
                    MwResultText.KpiOutflowPeakSub(D(t10.GetProperty("pre_peak_cms"))),
                    design.All(x => x.GetProperty("pass").GetBoolean()), 1));
            if (Has(of, "volume_check", out var vc))
            {
                // Initial storage defaults to 0 and available volume falls back to capacity_m3
                // when those fields are absent. Capacity is passed to the subtitle only when some
                // initial storage exists, and 0 otherwise.
                double v0 = vc.TryGetProperty("initial_storage_m3", out var iv) ? D(iv) : 0;
                double vav = vc.TryGetProperty("available_m3", out var av) ? D(av) : D(vc.GetProperty("capacity_m3"));
                bool ov = vc.TryGetProperty("overtopped", out var o) && o.GetBoolean();
                KpiPanel.Children.Add(Kpi(MwResultText.KpiDetentionVolume,
                    $"{vav:N0} m³",
                    MwResultText.KpiDetentionVolumeSub(v0, v0 > 0 ? D(vc.GetProperty("capacity_m3")) : 0, D(vc.GetProperty("used_10yr_m3")), D(vc.GetProperty("safety_factor")), ov),
                    vc.GetProperty("pass").GetBoolean(), 1));
            }
            if (Has(of, "orifice_sizing", out var os))
            {
                // A null pass flag gives this card no verdict, unlike the outflow and volume
                // cards.
                KpiPanel.Children.Add(Kpi(MwResultText.KpiOrifice,
                    $"Ø {D(os.GetProperty("diameter_m")):0.000} m",
                    MwResultText.KpiOrificeSub(os.GetProperty("outlet").GetString(), $"{os.GetProperty("governing_return_period")}"), null, 1));
            }
            notes.AddRange(of.GetProperty("notes").EnumerateArray().Select(x => MwResultText.NoteOutflow(CoreText.Pick(x.GetString()))));
        }
        if (Has(r, "swc", out var sl))
        {
            var slopes = sl.GetProperty("slopes").EnumerateArray().ToList();
            if (slopes.Count > 0)
            {
                // The worst slope has the lowest ratio of governing FS to required FS. For
                // example, FS 1.30 against 1.50 gives 0.867 and outranks FS 2.00 against 1.20
                // (1.667), even though its raw FS is lower. The card's pass still needs every
                // slope to pass.
                var worst = slopes.OrderBy(s => D(s.GetProperty("governing").GetProperty("fs")) / D(s.GetProperty("min_fs"))).First();
                KpiPanel.Children.Add(Kpi(MwResultText.KpiSlope,
                    $"FS {D(worst.GetProperty("governing").GetProperty("fs")):0.000}",
                    MwResultText.KpiSlopeSub(worst.GetProperty("name").GetString(), worst.GetProperty("stage").GetString(), worst.GetProperty("case").GetString(),
                        D(worst.GetProperty("min_fs")), worst.GetProperty("governing").GetProperty("kind").GetString()),
                    slopes.All(s => s.GetProperty("pass").GetBoolean()), 3));
            }
            // Each ditch entry is an array, and only its first element's checks are counted. They
            // are flattened into one list across all ditches.
            var dks = sl.GetProperty("ditches").EnumerateArray().SelectMany(d => d[0].GetProperty("checks").EnumerateArray()).ToList();
            if (dks.Count > 0)
            {
                int pass = dks.Count(k => k.GetProperty("pass").GetBoolean());
                // The value shows passed out of total checks, and the card passes only when the
                // two counts are equal.
                KpiPanel.Children.Add(Kpi(MwResultText.KpiDitch, MwResultText.KpiDitchValue(pass, dks.Count), MwResultText.KpiDitchSub, pass == dks.Count, 5));
            }
        }
        if (Has(r, "terrain", out var tr))
        {
            if (Has(tr, "watershed", out var ws))
                KpiPanel.Children.Add(Kpi(MwResultText.KpiWatershed,
                    $"{D(ws.GetProperty("area_ha")):0.00} ha",
                    MwResultText.KpiWatershedSub(D(ws.GetProperty("longest_path_m")), D(ws.GetProperty("drop_m"))), null, 2));
            if (Has(tr, "cut_fill", out var cf))
                KpiPanel.Children.Add(Kpi(MwResultText.KpiCutFill,
                    $"{D(cf.GetProperty("cut_m3")):N0} / {D(cf.GetProperty("fill_m3")):N0} m³",
                    MwResultText.KpiCutFillSub(D(cf.GetProperty("net_m3"))), null, 2));
            notes.AddRange(tr.GetProperty("notes").EnumerateArray().Select(x => MwResultText.NoteTerrain(CoreText.Pick(x.GetString()))));
        }
        if (Has(r, "flood2d", out var fl))
        {
            var cases = fl.GetProperty("cases").EnumerateArray().ToList();
            var comps = fl.GetProperty("comparisons").EnumerateArray().ToList();
            // The label names the return period when one is given and otherwise marks the rain as
            // custom.
            string tag = Has(fl, "return_period", out var rpn)
                ? MwResultText.FloodReturnPeriod(rpn.GetInt32())
                : MwResultText.FloodCustomRain;
            if (cases.Count > 0)
            {
                var before = cases[0];
                // The first case is taken as the baseline and the second as the compared case.
                // With a single case both are the same element.
                var after = cases.Count > 1 ? cases[1] : before;
                KpiPanel.Children.Add(Kpi(MwResultText.KpiFloodDepth(tag),
                    $"{D(after.GetProperty("offsite_max_depth_m")):0.00} m",
                    MwResultText.KpiFloodDepthSub(after.GetProperty("name").GetString(), D(before.GetProperty("offsite_max_depth_m"))), null, 2));
            }
            if (comps.Count > 0)
            {
                var cmp = comps[0];
                KpiPanel.Children.Add(Kpi(MwResultText.KpiFloodIncrease,
                    $"{D(cmp.GetProperty("max_increase_m")) * 100:0.0} cm",
                    MwResultText.KpiFloodIncreaseSub(cmp.GetProperty("case").GetString(), D(cmp.GetProperty("tolerance_m")) * 100, D(cmp.GetProperty("increased_area_m2"))),
                    cmp.GetProperty("pass").GetBoolean(), 2));
            }
            notes.AddRange(fl.GetProperty("notes").EnumerateArray().Select(x => MwResultText.NoteFlood(CoreText.Pick(x.GetString()))));
        }

        // design & performance check summary (the basis)
        int okN = _checks.Count(c => c.Verdict == "OK");
        int ngN = _checks.Count(c => c.Verdict == "NG");
        // This is a tri-state verdict: any NG fails, otherwise at least one OK passes, and with no
        // OK or NG checks it is null. For example, 3 OK and 0 NG gives true.
        KpiPanel.Children.Add(Kpi(MwResultText.KpiCheckStats, MwResultText.KpiCheckStatsValue(okN, ngN), MwResultText.KpiCheckStatsSub, ngN > 0 ? false : (okN > 0 ? true : (bool?)null), 5));

        // The summary reports the full check count even though the list below shows only the first
        // ToolsPage entries.
        CheckSummary.Text = MwResultText.CheckSummary(_checks.Count);
        OverviewChecks.Items.Clear();
        foreach (var c in _checks.Take(ToolsPage))
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var dot = new Ellipse { Width = 8, Height = 8, Fill = c.Brush, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(dot);
            var pill = new TextBlock { Text = c.DisplayDetail, Foreground = Theme.Muted, Margin = new Thickness(10, 0, 0, 0), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 360, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = c.DisplayDetail };
            DockPanel.SetDock(pill, Dock.Right);
            // The pill goes in at index 0 and is docked right, so the panel places it before the
            // dot and the label. The label, added last, then takes the remaining width.
            row.Children.Insert(0, pill);
            row.Children.Add(new TextBlock { Text = c.DisplayGroup + "｜" + c.DisplayItem, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = c.DisplayGroup + "｜" + c.DisplayItem });
            OverviewChecks.Items.Add(row);
        }

        OverviewNotes.Items.Clear();
        // A placeholder note keeps the notes list from being blank.
        if (notes.Count == 0)
            notes.Add(MwResultText.NotesNone);
        // Only the first 12 notes are shown, in section order: outflow, terrain, flood.
        foreach (var n in notes.Take(12))
            OverviewNotes.Items.Add(new TextBlock { Text = "• " + n, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2), Foreground = Theme.Ink });
    }

    /// <summary>
    /// Keys such as "outflow", "node:0", "link:0" and "pond" identify a source across refreshes,
    /// while labels are display text only.
    /// </summary>
    private void FillChartChoices(JsonElement results)
    {
        var sources = new List<(string Key, string Label)>();
        if (Has(results, "outflow", out _))
            sources.Add(("outflow", MwResultText.SourceOutflow));
        if (Has(results, "flood2d", out var fl))
        {
            // Only the first case that has an object-valued "network" provides node and link
            // sources.
            var kase = fl.GetProperty("cases").EnumerateArray().FirstOrDefault(c => c.TryGetProperty("network", out var netProp) && netProp.ValueKind == JsonValueKind.Object);
            if (kase.ValueKind == JsonValueKind.Object)
            {
                var network = kase.GetProperty("network");
                int n = 0;
                foreach (var node in network.GetProperty("nodes").EnumerateArray())
                    sources.Add(($"node:{n++}", MwResultText.SourceNodeHead(node.GetProperty("id").GetString())));
                // Node and link indexes are numbered separately, so "node:0" and "link:0" can both
                // exist.
                n = 0;
                foreach (var link in network.GetProperty("links").EnumerateArray())
                    sources.Add(($"link:{n++}", MwResultText.SourceLinkFlow(link.GetProperty("id").GetString())));
            }
            // A pond source is added when any case has a non-empty ponds array, not only the
            // network case.
            if (fl.GetProperty("cases").EnumerateArray().Any(c => c.TryGetProperty("ponds", out var p) && p.GetArrayLength() > 0))
                sources.Add(("pond", MwResultText.SourcePond));
        }
        AddProfileSources(results, sources);
        AddNewChartSources(results, sources);
        AddFluxChartSources(results, sources);

        // The old key must be read before `_chartSources` is replaced, because the box's index
        // refers to the old list.
        string? prevKey = ChartSourceBox.SelectedIndex >= 0 && ChartSourceBox.SelectedIndex < _chartSources.Count
            ? _chartSources[ChartSourceBox.SelectedIndex].Key : null;
        _chartSources = sources;
        ChartSourceBox.ItemsSource = sources.Select(s => s.Item2).ToList();
        int prev = sources.FindIndex(s => s.Key == prevKey);
        // FindIndex returns -1 when the old key is gone, and Math.Max turns that into the first
        // source.
        ChartSourceBox.SelectedIndex = sources.Count == 0 ? -1 : Math.Max(0, prev);

        // return periods of the outflow runoff
        var scope = new List<int>();
        if (Has(results, "outflow", out var of))
            foreach (var r in of.GetProperty("runoff").EnumerateArray()) scope.Add(r.GetProperty("return_period").GetInt32());
        var keepEv = ReturnPeriodBox.SelectedItem as int?;
        ReturnPeriodBox.ItemsSource = scope;
        // The previous return period is kept if it still exists. Otherwise ToolsPage is used if
        // present, else the last period, and LastOrDefault gives 0 for an empty list.
        ReturnPeriodBox.SelectedItem = keepEv is int ke && scope.Contains(ke) ? ke : (scope.Contains(ToolsPage) ? ToolsPage : scope.LastOrDefault());

        // With nothing to plot, the chart is emptied and titled with a message, and the method
        // returns without a redraw.
        if (scope.Count == 0 && sources.Count == 0)
        {
            Chart.Data.Clear();
            Chart.ClearExtras();
            Chart.Title = MwResultText.NoOutflowCalc;
            Chart.Refresh();
            return;
        }
        // Passing null event args just redraws the chart for whatever source is now selected. When
        // there are periods but no sources, the chart is left as it was.
        if (sources.Count > 0)
            OnChartSourceChanged(this, null);
    }

    /// <summary>
    /// Converts a JSON array of numbers into a double array. GetDouble throws on any element that
    /// is not a number.
    /// </summary>
    private static double[] Arr(JsonElement e) =>
        e.EnumerateArray().Select(v => v.GetDouble()).ToArray();
}
