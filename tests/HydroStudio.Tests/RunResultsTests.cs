/*
 * Runs the native engine on inline TOML projects and checks the JSON result envelope in the shapes
 * the hydrology pages read. There are two base projects: a detention pond with a culvert, and a 2D
 * flood site with a small pipe network. Each test builds a project string and may pass an override
 * document of the form {"set":{path:value},"unset":[paths]} through Run. It then compares result
 * fields with numbers worked out by hand, or with a second run on changed inputs. Some results are
 * also passed to UI helpers (ScenarioAndTornadoEngine, MarkdownView, MwResultText) to check what
 * those pages would show.
 */
using System.Text.Json;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>A run's hydrology results (outflow, 2D flood, scenarios and sweeps, checks, quantities) and
/// report, in the shapes that the overview, charts, scenario page, tornado scan and report read.</summary>
public class RunResultsTests
{
    /// <summary>
    /// Override paths address this text by dotted keys and zero-based array indexes, such as
    /// "outflow.pond.outlets.0.diameter_m". The pond has one outlet, so index 3 in the scenario
    /// test points at nothing.
    /// </summary>
    private const string Pond = "[project]\nname = \"Pond\"\n\n[report]\ntitle = \"Detention calc\"\n\n"
        + "[outflow]\narea_ha = 2.5\n[[outflow.horner]]\nreturn_period = 10\na = 1620.0\nb = 30.0\nc = 0.62\n"
        + "[outflow.pre]\ncn = 70.0\n[outflow.post]\ncn = 89.0\n"
        + "[outflow.pond]\nname = \"P1\"\nbottom_elev = 100.0\ntop_elev = 102.6\nfreeboard_m = 0.3\n"
        + "storage = { length_m = 36.0, width_m = 22.0, side_slope = 0.5 }\n"
        + "[[outflow.pond.outlets]]\ntype = \"orifice\"\nname = \"O1\"\ninvert_elev = 100.0\ndiameter_m = 0.3\n\n"
        + "[[swc.culverts]]\nname = \"C1\"\nbarrel = { shape = \"box\", span_m = 1.8, rise_m = 1.5 }\nlength_m = 28.0\n"
        + "inlet_invert_elev = 101.2\noutlet_invert_elev = 100.8\ndesign_q_cms = 4.2\nallowable_hw_elev = 103.2\n";

    /// <summary>
    /// The flux-line test rewrites this project with a literal string Replace on the flux_lines
    /// text. If that text is edited here, the Replace silently matches nothing and that test runs
    /// on the unchanged lines.
    /// </summary>
    private const string Flood = "[project]\nname = \"Flood\"\n\n[flood2d]\n"
        + "site_polygon = [[0.0, 0.0], [100.0, 0.0], [100.0, 60.0], [0.0, 60.0]]\n"
        + "pre = { cn = 74.0 }\npost = { cn = 92.0 }\nrain_mm_hr = [45.0, 90.0, 120.0, 60.0]\nrain_dt_min = 10.0\n"
        + "flux_lines = [{ name = \"F1\", path = [[0.0, 0.0], [0.0, 60.0]] }, { name = \"F2\", path = [[0.0, 0.0], [100.0, 0.0]] }]\n"
        + "[flood2d.network]\nnodes = [{ id = \"MH1\", at = [10.0, 50.0], rim = 12.0, depth_m = 1.8 }, { id = \"OUT\", at = [90.0, 10.0], rim = 11.0, depth_m = 2.0, kind = \"outfall\" }]\n"
        + "links = [{ id = \"P1\", from = \"MH1\", to = \"OUT\", diameter_m = 0.1 }]\n";

    /// <summary>
    /// The run is resolved against the current directory. Asserting "ok" first makes a failed run
    /// stop here, not later at a missing property.
    /// </summary>
    private static JsonElement Run(string toml, string? overrides = null)
    {
        using var doc = JsonDocument.Parse(Native.Run(toml, ".", overrides, ""));
        Assert.True(doc.RootElement.GetProperty("ok").GetBoolean());
        // The root is cloned because the JsonDocument is disposed when the method returns, and
        // that would invalidate any element still pointing into it.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// The number is written in the invariant culture so a comma decimal separator cannot produce
    /// invalid JSON. For example, Set("outflow.area_ha", 3.0) gives
    /// {"set":{"outflow.area_ha":3},"unset":[]}.
    /// </summary>
    private static string Set(string path, double value)
        => $"{{\"set\":{{\"{path}\":{value.ToString(System.Globalization.CultureInfo.InvariantCulture)}}},\"unset\":[]}}";

    [Fact]
    public void Outflow_RunoffRoutingAndVolumeCheckFollowThePond()
    {
        var of = Run(Pond).GetProperty("results").GetProperty("outflow");
        // Q = C·i·A/360 with C = CN/100, i = a/(tc + b)^c at tc = 10 min.
        double i = 1620.0 / Math.Pow(40.0, 0.62);
        // The one Horner entry gives one runoff row. With tc + b = 40, i = 1620 / 40^0.62 ≈ 164.5
        // mm/h, so the post peak is about 0.89 × 164.5 × 2.5 / 360 ≈ 1.017 m³/s and the pre peak
        // is about 0.800 m³/s.
        var rp = of.GetProperty("runoff")[0];
        Assert.Equal(10, rp.GetProperty("t_rp").GetInt32());
        // The pre peak is taken as the maximum of the hydrograph values, which checks the series
        // itself and not only a stored peak.
        Assert.Equal(0.70 * i * 2.5 / 360, rp.GetProperty("pre").GetProperty("flow").GetProperty("values").EnumerateArray().Max(v => v.GetDouble()), 3);
        Assert.Equal(0.89 * i * 2.5 / 360, rp.GetProperty("post").GetProperty("peak_cms").GetDouble(), 3);
        var routed = of.GetProperty("routed")[0];
        var res = routed.GetProperty("result");
        // The routed outflow series has one value per step of the post-development inflow
        // hydrograph.
        Assert.Equal(rp.GetProperty("post").GetProperty("flow").GetProperty("values").GetArrayLength(), res.GetProperty("outflow_cms").GetArrayLength());
        Assert.True(routed.GetProperty("pass").GetBoolean());
        var vc = of.GetProperty("volume_check");
        // 2261.1 m³ matches a 36 × 22 m base that widens at side slope 0.5 over the full 2.6 m
        // from 100.0 to 102.6: 2.6 × (792 + 58 × 1.3 + 4/3 × 1.3²) ≈ 2261.1.
        Assert.Equal(2261.1, vc.GetProperty("capacity_m3").GetDouble(), 1);
        Assert.Equal(vc.GetProperty("available_m3").GetDouble() / vc.GetProperty("used_10yr_m3").GetDouble(), vc.GetProperty("safety_factor").GetDouble(), 2);
        Assert.Equal("O1", of.GetProperty("orifice_sizing").GetProperty("outlet").GetString());

        // A smaller orifice holds more water back: a lower peak, a higher stage.
        var small = Run(Pond, Set("outflow.pond.outlets.0.diameter_m", 0.15)).GetProperty("results").GetProperty("outflow").GetProperty("routed")[0].GetProperty("result");
        Assert.True(small.GetProperty("peak_outflow_cms").GetDouble() < res.GetProperty("peak_outflow_cms").GetDouble());
        Assert.True(small.GetProperty("max_stage_elev").GetDouble() > res.GetProperty("max_stage_elev").GetDouble());
    }

    [Fact]
    public void TornadoGoverningValue_IsTheDetentionFsAndMovesWithTheCatchment()
    {
        (string Metric, double Fs, double Util) Gov(string? ov)
            => ScenarioAndTornadoEngine.ExtractGoverningSafetyAndUtilization(Run(Pond, ov).GetProperty("results"), System.Array.Empty<CheckRow>());
        var baseGov = Gov(null);
        Assert.Equal("滯洪容積安全係數 FS", baseGov.Metric);
        // With the same pond, a 3.0 ha catchment sends more water than 2.5 ha, so the detention FS
        // must fall.
        Assert.True(Gov(Set("outflow.area_ha", 3.0)).Fs < baseGov.Fs);
    }

    [Fact]
    public void Checks_CarryVerdictLimitAndPaths_AndFailForAnUndersizedCulvertOrPond()
    {
        var checks = Run(Pond).GetProperty("checks").EnumerateArray().ToList();
        // Every check on the base pond passes, so the NG rows in the second run come only from the
        // two overrides.
        Assert.All(checks, c => Assert.Equal("OK", c.GetProperty("verdict").GetString()));
        var hw = checks.Single(c => c.GetProperty("code").GetString() == "swc.culvert.headwater");
        // The headwater limit is the culvert's allowable_hw_elev, 103.2 m, carried through with a
        // less-or-equal operator.
        Assert.Equal(("le", 103.2, "m"), (hw.GetProperty("op").GetString(), hw.GetProperty("limit").GetDouble(), hw.GetProperty("unit").GetString()));

        // Both paths go in one override document. The culvert flow rises from 4.2 to 12.0 m³/s,
        // and the pond top drops to 0.4 m above its bottom, which leaves too little room.
        var bad = Run(Pond, "{\"set\":{\"swc.culverts.0.design_q_cms\":12.0,\"outflow.pond.top_elev\":100.4},\"unset\":[]}");
        var ng = bad.GetProperty("checks").EnumerateArray().Where(c => c.GetProperty("verdict").GetString() == "NG")
            .Select(c => c.GetProperty("code").GetString()).ToList();
        Assert.Contains("swc.culvert.hw_d", ng);
        Assert.Contains("outflow.detention_fs", ng);
        var vc = bad.GetProperty("results").GetProperty("outflow").GetProperty("volume_check");
        Assert.True(vc.GetProperty("overtopped").GetBoolean());
        Assert.False(vc.GetProperty("pass").GetBoolean());
    }

    [Fact]
    public void Flood2d_CasesCarryNetworkSeriesFluxLinesAndComparison()
    {
        var fl = Run(Flood).GetProperty("results").GetProperty("flood2d");
        var cases = fl.GetProperty("cases").EnumerateArray().ToList();
        Assert.Equal(new[] { "pre", "post" }, cases.Select(c => c.GetProperty("key").GetString()));
        double Vol(JsonElement c) => c.GetProperty("flux_lines")[0].GetProperty("net_volume_m3").GetDouble();
        // Index 1 is the post case (CN 92) and index 0 the pre case (CN 74). The higher CN must
        // carry more net volume through F1.
        Assert.True(Vol(cases[1]) > Vol(cases[0]));
        var net = cases[1].GetProperty("network");
        var series = net.GetProperty("series");
        // Each node's head series has one value per entry of t_min.
        Assert.Equal(series.GetProperty("t_min").GetArrayLength(), series.GetProperty("head")[0].GetArrayLength());
        // The small pipe surcharges up to its rim and no higher.
        Assert.Equal(12.0, net.GetProperty("nodes")[0].GetProperty("max_head").GetDouble(), 6);
        Assert.True(fl.GetProperty("comparisons")[0].GetProperty("max_increase_m").GetDouble() > 0);
        // The checks page gets the comparison as a row: the increase against the tolerance (0 when unset).
        var row = Run(Flood).GetProperty("checks").EnumerateArray().Single(c => c.GetProperty("code").GetString() == "flood2d.offsite_increase");
        // The verdict is NG because the increase asserted positive above exceeds the zero
        // tolerance. The row's first path names the key a user would set to change that limit.
        Assert.Equal(("NG", fl.GetProperty("comparisons")[0].GetProperty("max_increase_m").GetDouble(), 0.0, "flood2d.increase_tolerance_m"),
            (row.GetProperty("verdict").GetString(), row.GetProperty("value").GetDouble(), row.GetProperty("limit").GetDouble(), row.GetProperty("paths")[0].GetString()));
    }

    [Fact]
    public void FluxLines_EachCarriesTheShareOfTheSiteBoundaryThatItsPathSpans()
    {
        // The hydrograph page's flux:* sources: F1 spans the 60 m west edge, F2 the 100 m south edge of 320 m.
        var post = Run(Flood).GetProperty("results").GetProperty("flood2d").GetProperty("cases")[1];
        var lines = post.GetProperty("flux_lines");
        // The volume ratio is the ratio of edge lengths: 100 / 60 ≈ 1.667.
        Assert.Equal(100.0 / 60.0, lines[1].GetProperty("net_volume_m3").GetDouble() / lines[0].GetProperty("net_volume_m3").GetDouble(), 1e-3);
        // F1's peak is its boundary share of the case peak: 60 / 320 = 0.1875.
        Assert.Equal(post.GetProperty("peak_cms").GetDouble() * 60 / 320, lines[0].GetProperty("peak_cms").GetDouble(), 1e-3);
    }

    [Fact]
    public void FluxLines_CountOnlyWhereTheyLieOnOrCrossTheSite()
    {
        // F1 runs along the 100 m south edge and 50 m past each end, F2 crosses the site at x = 50
        // (160 m of boundary either side), F3 lies 180 m south of the site.
        var toml = Flood.Replace("path = [[0.0, 0.0], [0.0, 60.0]] }, { name = \"F2\", path = [[0.0, 0.0], [100.0, 0.0]] }",
            "path = [[-50.0, 0.0], [150.0, 0.0]] }, { name = \"F2\", path = [[50.0, -20.0], [50.0, 80.0]] }, "
            + "{ name = \"F3\", path = [[0.0, -180.0], [100.0, -180.0]] }");
        var post = Run(toml).GetProperty("results").GetProperty("flood2d").GetProperty("cases")[1];
        var lines = post.GetProperty("flux_lines");
        double Vol(int k) => lines[k].GetProperty("net_volume_m3").GetDouble();
        // Only the 100 m of F1 lying on the south edge counts, so its share is 100 / 320 = 0.3125;
        // the stubs past each end add nothing.
        Assert.Equal(post.GetProperty("peak_cms").GetDouble() * 100 / 320, lines[0].GetProperty("peak_cms").GetDouble(), 1e-3);
        // 160 m against 100 m gives the ratio 1.6.
        Assert.Equal(160.0 / 100.0, Vol(1) / Vol(0), 1e-3);
        // A line that neither lies on nor crosses the site gets zero volume and zero peak.
        Assert.Equal((0.0, 0.0), (Vol(2), lines[2].GetProperty("peak_cms").GetDouble()));
    }

    [Fact]
    public void Ditches_TakeTheFlowsOfTheDitchesTheirFromNames_WhateverTheirOrder()
    {
        const string u1 = "[[swc.ditches]]\nname = \"U1\"\ndesign_q_cms = 0.18\n\n";
        const string u2 = "[[swc.ditches]]\nname = \"U2\"\ndesign_q_cms = 0.12\nfrom = [\"U1\"]\n\n";
        foreach (var toml in new[] { u1 + u2, u2 + u1 })
        {
            // Each ditch entry is an array whose first element holds the row. ToDictionary would
            // throw on two ditches with the same name.
            var rows = Run("[project]\nname = \"D\"\n\n" + toml).GetProperty("results").GetProperty("swc").GetProperty("ditches")
                .EnumerateArray().Select(r => r[0]).ToDictionary(r => r.GetProperty("name").GetString()!, r => r.GetProperty("design_q_cms").GetDouble());
            Assert.Equal(0.18, rows["U1"], 3);
            // U2 takes its own 0.12 plus U1's 0.18, which gives 0.30 in both declaration orders.
            Assert.Equal(0.30, rows["U2"], 3);
        }
    }

    [Fact]
    public void ScenariosAndSweeps_RunTheProjectAgainWithTheirOverrides()
    {
        var toml = Pond + "\n[[scenarios]]\nname = \"Big\"\nset = { \"outflow.area_ha\" = 4.0 }\n"
            + "\n[[sweeps]]\nname = \"Area\"\npath = \"outflow.area_ha\"\nvalues = [2.0, 3.0]\n";
        var r = Run(toml).GetProperty("results");
        var m = r.GetProperty("scenarios")[0].GetProperty("metrics");
        // The scenario's 4.0 ha reruns the project with a larger catchment than the base 2.5 ha,
        // so its post peak must be higher.
        Assert.True(m.GetProperty("post_peak_cms").GetDouble() > r.GetProperty("outflow").GetProperty("routed")[0].GetProperty("post_peak_cms").GetDouble());
        var sw = r.GetProperty("sweeps")[0];
        Assert.Equal("outflow.area_ha", sw.GetProperty("path").GetString());
        var peaks = sw.GetProperty("metrics").GetProperty("post_peak_cms").EnumerateArray().Select(v => v.GetDouble()).ToList();
        Assert.Equal(2, peaks.Count);
        // The sweep values 2.0 and 3.0 ha give a peak ratio of 1.5, the same as the area ratio.
        Assert.Equal(1.5, peaks[1] / peaks[0], 2);
        // The quantity is compared exactly, so it must pass C1's length_m of 28.0 through
        // unchanged.
        Assert.True(r.GetProperty("quantities").GetProperty("culvert_length_m").GetProperty("value").GetDouble() == 28.0);
    }

    [Fact]
    public void Scenario_WhosePathResolvesToNothing_ShowsAnErrorNamingIt()
    {
        var toml = Pond + "\n[[scenarios]]\nname = \"Outlet 4\"\nset = { \"outflow.pond.outlets.3.diameter_m\" = 0.2 }\n"
            + "\n[[scenarios]]\nname = \"No weir\"\nunset = [\"outflow.pond.weir\"]\n"
            + "\n[[scenarios]]\nname = \"Stricter\"\nset = { \"outflow.detention_fs\" = 1.5 }\n";
        var rows = Run(toml).GetProperty("results").GetProperty("scenarios");
        // FillScenarios shows the error in the row's message column, with no base metrics beside it.
        foreach (var (i, path) in new[] { (0, "outflow.pond.outlets.3.diameter_m"), (1, "outflow.pond.weir") })
        {
            // A scenario whose path resolves to nothing gets an error and no metrics at all.
            Assert.False(rows[i].TryGetProperty("metrics", out _));
            Assert.Contains(path, MwResultText.ScenarioFailed(rows[i].GetProperty("error").GetString()!));
        }
        // A key that the file leaves at its default, in a table that is there, is set.
        Assert.False(rows[2].TryGetProperty("error", out _));
        // Setting outflow.detention_fs succeeds because the outflow table exists, even though the
        // file never writes that key.
        Assert.True(rows[2].GetProperty("metrics").TryGetProperty("detention_fs", out _));
    }

    [Fact]
    public void Report_HasTheTitleAChapterPerPartAndOnlyTheNamedChapters()
    {
        var md = Run(Pond).GetProperty("markdown").GetString()!;
        // The report starts with the [report] title as a level-one heading.
        Assert.StartsWith("# Detention calc", md);
        var titles = MarkdownView.ParseStructure(md).Chapters.Select(c => c.CleanKeyword).ToList();
        Assert.Contains("Outflow control", titles);
        Assert.Contains("SWC culverts", titles);
        // The first chapter's keyword is the summary chapter, and it comes before the per-part
        // chapters.
        Assert.True(MarkdownView.IsSummaryHeading(titles[0]));

        // The chapters list filters chapters by their clean keyword, so the string must match
        // "Outflow control" exactly.
        var only = Run(Pond.Replace("title = \"Detention calc\"", "title = \"X\"\nchapters = [\"Outflow control\"]")).GetProperty("markdown").GetString()!;
        Assert.Equal(new[] { "Outflow control" }, MarkdownView.ParseStructure(only).Chapters.Select(c => c.CleanKeyword));
    }

    [Fact]
    public void Preflight_SaysTheCoreHasNone_SoTheProgramScansItself()
    {
        // The preflight envelope is expected to report Ok as false for this project.
        var env = JsonSerializer.Deserialize<PreflightEnvelopeDto>(Native.PreflightCheck(Pond, "."));
        Assert.False(env!.Ok);
    }
}
