/*
 * Runs small TOML projects through Native.PrepareRun and checks the per-section results that come
 * back under "results": slope grids and governing circles, wall cases and bodies, check dam cases,
 * and borehole profiles. Override JSON of the form {"set":{path:value}} changes one input per run,
 * so each assertion compares a changed run with the base run. ScenarioAndTornadoEngine then
 * reduces the same results to one governing metric, FS and utilization. The profile test also
 * chains EngineService.EditToml between two runs to write profile data into a slope.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using HydroStudio.Services;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>A run's sections (slopes, walls, check dams, soil profiles) in the shapes that the section
/// page, the profile-to-slope write and the tornado scan's governing FS read.</summary>
public class RunSectionsTests
{
    /// <summary>
    /// One Bishop slope with two soil layers (the lower one has no bottom), a water table, a 9 × 9
    /// grid of circle centres and a tangent-type radius range of 5 to 12 in 6 steps.
    /// </summary>
    private const string Slope = "[project]\nname = \"Slope\"\n\n[[swc.slopes]]\nname = \"S1\"\nmethod = \"bishop\"\n"
        + "[swc.slopes.model]\nground = [[0.0, 10.0], [16.0, 10.0], [32.0, 20.0], [52.0, 20.0]]\n"
        + "layers = [{ soil = { name = \"崩積土\", gamma = 19.0, gamma_sat = 20.0, c = 10.0, phi_deg = 28.0 }, bottom = [[0.0, 7.5], [26.0, 13.5], [52.0, 15.5]] },\n"
        + "  { soil = { name = \"砂頁岩\", gamma = 21.5, gamma_sat = 22.5, c = 28.0, phi_deg = 34.0 } }]\n"
        + "water_table = [[0.0, 8.5], [24.0, 12.0], [52.0, 15.0]]\n"
        + "[swc.slopes.search]\nxc_min = 4.0\nxc_max = 36.0\nnx = 9\nzc_min = 21.0\nzc_max = 46.0\nnz = 9\n"
        + "radius = { type = \"tangent\", z_min = 5.0, z_max = 12.0, n = 6 }\n";

    /// <summary>
    /// An inverted-T wall 4.5 m high with a 0.75 m toe and a 1.8 m heel, a 10 kPa surcharge and kh
    /// = 0.15 for the seismic case.
    /// </summary>
    private const string Wall = "[project]\nname = \"Wall\"\n\n[[swc.walls]]\nname = \"W1\"\n"
        + "backfill = { gamma = 18.5, phi_deg = 32.0 }\nsurcharge_kpa = 10.0\nseismic = { kh = 0.15 }\n"
        + "[swc.walls.section]\ntype = \"inverted_t\"\nheight_m = 4.5\ntoe_m = 0.75\nheel_m = 1.8\n";

    /// <summary>
    /// Both the run and the parsed document are disposed on return, so the "results" element is
    /// cloned to outlive them; a null overrides runs the TOML as written.
    /// </summary>
    private static JsonElement Results(string toml, string? overrides = null)
    {
        using var run = Native.PrepareRun(toml, ".", overrides);
        using var doc = JsonDocument.Parse(run.TakeJson());
        return doc.RootElement.GetProperty("results").Clone();
    }

    /// <summary>
    /// An empty CheckRow list means the governing values come from the results alone.
    /// </summary>
    private static (string Metric, double Fs, double Util) Governing(JsonElement results)
        => ScenarioAndTornadoEngine.ExtractGoverningSafetyAndUtilization(results, System.Array.Empty<CheckRow>());

    [Fact]
    public void Run_GivesSlopeSectionSearchGridAndGoverningCircle()
    {
        var s = Results(Slope).GetProperty("swc").GetProperty("slopes")[0];
        var sec = s.GetProperty("section");
        Assert.Equal(4, sec.GetProperty("ground").GetArrayLength());
        Assert.Equal("崩積土", sec.GetProperty("layer_bottoms")[0][0].GetString());
        Assert.Equal("砂頁岩", sec.GetProperty("base_layer").GetString());
        // 81 grid entries = nx 9 × nz 9 centres.
        Assert.Equal(81, s.GetProperty("grid_fs").GetArrayLength());
        // The governing circle is the lowest FS of the grid, drawn with its slices.
        var gov = s.GetProperty("governing");
        // Grid entries whose fs is not a JSON number are skipped, so Min only sees centres that
        // gave a factor of safety.
        double minGrid = s.GetProperty("grid_fs").EnumerateArray().Where(g => g.GetProperty("fs").ValueKind == JsonValueKind.Number).Min(g => g.GetProperty("fs").GetDouble());
        Assert.Equal(minGrid, gov.GetProperty("fs").GetDouble(), 9);
        // The first analysis entry reports the method as "Bishop" with the same FS as the
        // governing circle.
        Assert.Equal(("Bishop", gov.GetProperty("fs").GetDouble()), (s.GetProperty("analyses")[0].GetProperty("method").GetString(), s.GetProperty("analyses")[0].GetProperty("fs").GetDouble()));
        Assert.True(gov.GetProperty("slices").GetArrayLength() > 0);
        // pass must agree with governing FS >= min_fs, whichever way that comparison comes out.
        Assert.Equal(gov.GetProperty("fs").GetDouble() >= s.GetProperty("min_fs").GetDouble(), s.GetProperty("pass").GetBoolean());
    }

    [Fact]
    public void SlopeFs_FollowsCohesionFrictionUnitWeightAndWaterTable()
    {
        // Each call is a full run with one override, reduced to the governing FS.
        double Fs(string? ov) => Governing(Results(Slope, ov)).Fs;
        double baseFs = Fs(null);
        // Cohesion of the upper layer falls from 10 to 4, so FS must drop.
        Assert.True(Fs("{\"set\":{\"swc.slopes.0.model.layers.0.soil.c\":4.0}}") < baseFs);
        // Friction angle rises from 28° to 34°, so FS must rise.
        Assert.True(Fs("{\"set\":{\"swc.slopes.0.model.layers.0.soil.phi_deg\":34.0}}") > baseFs);
        // Unit weight rises from 19 to 22, and FS is expected to fall.
        Assert.True(Fs("{\"set\":{\"swc.slopes.0.model.layers.0.soil.gamma\":22.0}}") < baseFs);
        // The water table is raised at every point (at x = 24 from 12.0 to 15.5), which must lower
        // FS.
        Assert.True(Fs("{\"set\":{\"swc.slopes.0.model.water_table\":[[0.0,9.8],[24.0,15.5],[52.0,19.0]]}}") < baseFs);
    }

    [Fact]
    public void SlopeWithoutACuttingCircle_FailsWithAWidenSearchNote()
    {
        // The tangent range moves from 5–12 to 25–30, above the highest ground level of 20, which
        // the test expects to leave no circle that cuts the slope.
        var s = Results(Slope.Replace("z_min = 5.0, z_max = 12.0", "z_min = 25.0, z_max = 30.0"))
            .GetProperty("swc").GetProperty("slopes")[0];
        // With no cutting circle there are no analyses, the slope fails, and the first note asks
        // for a wider search.
        Assert.Equal(0, s.GetProperty("analyses").GetArrayLength());
        Assert.False(s.GetProperty("pass").GetBoolean());
        Assert.Contains("擴大搜尋範圍", s.GetProperty("notes")[0].GetString());
    }

    [Fact]
    public void Wall_GivesCasesAndBodies_AndItsWeakestCaseGovernsTheScan()
    {
        var r = Results(Wall);
        // Each wall entry is an array: [0] is the name and [1] the list of load cases.
        var w = r.GetProperty("swc").GetProperty("walls")[0];
        Assert.Equal("W1", w[0].GetString());
        var cases = w[1].EnumerateArray().ToList();
        Assert.Equal(new[] { "常時", "地震時" }, cases.Select(c => c.GetProperty("case").GetString()));
        // The normal case's earth-pressure profile holds 21 points.
        Assert.Equal(21, cases[0].GetProperty("pressure_profile").GetArrayLength());
        // The seismic case (kh = 0.15) must give a lower sliding FS than the normal case.
        Assert.True(cases[1].GetProperty("fs_sliding").GetDouble() < cases[0].GetProperty("fs_sliding").GetDouble());
        // The drawn bodies come from the separate wall_designs list and not from the walls entry.
        var bodies = r.GetProperty("swc").GetProperty("wall_designs")[0].GetProperty("geometry").GetProperty("bodies");
        Assert.Equal(new[] { "RC 底版", "RC 牆身", "回填土" }, bodies.EnumerateArray().Select(b => b.GetProperty("name").GetString()));

        // The worst value is the smallest of sliding and overturning FS over both cases.
        double worst = cases.Min(c => Math.Min(c.GetProperty("fs_sliding").GetDouble(), c.GetProperty("fs_overturning").GetDouble()));
        // The scan's governing metric is the wall's minimum FS, and its value must equal that
        // worst case.
        Assert.Equal(("擋土牆最小安全係數 FS", worst), (Governing(r).Metric, Governing(r).Fs));
        // A longer heel carries more backfill and is safer against sliding.
        var wide = Results(Wall, "{\"set\":{\"swc.walls.0.section.heel_m\":2.6}}").GetProperty("swc").GetProperty("walls")[0][1][0];
        // The heel grows from 1.8 m to 2.6 m.
        Assert.True(wide.GetProperty("fs_sliding").GetDouble() > cases[0].GetProperty("fs_sliding").GetDouble());
    }

    [Fact]
    public void CheckDam_GivesBodyAndNormalAndFloodCases()
    {
        // check_dams sit at the root of results, not under swc.
        var d = Results("[[swc.check_dams]]\nname = \"D1\"\ndam_height_m = 7.0\neffective_height_m = 5.5\ndesign_q_cms = 30.0\n")
            .GetProperty("check_dams")[0];
        Assert.Equal("D1", d.GetProperty("name").GetString());
        var body = d.GetProperty("body");
        // Embedment 1.5 m = dam height 7.0 − effective height 5.5.
        Assert.Equal(1.5, body.GetProperty("embed_m").GetDouble(), 9);
        var cases = body.GetProperty("cases").EnumerateArray().ToList();
        Assert.Equal(new[] { "平時", "洪水時" }, cases.Select(c => c.GetProperty("name").GetString()));
        // The flood case must slide more easily than the normal case.
        Assert.True(cases[1].GetProperty("fs_sliding").GetDouble() < cases[0].GetProperty("fs_sliding").GetDouble());
        Assert.True(cases[0].GetProperty("middle_third_ok").GetBoolean());
    }

    [Fact]
    public void PromotedCheckDamDraft_FloodCaseTakesThePeakFlowWithItsAllowance()
    {
        // The tool's draft writes peak_q_cms = 35 and flow_allowance = 0.1 over a 10 m spillway:
        // Q = 35·1.1 = 38.5, h = (Q / (1.7·b))^(2/3).
        var toml = ScratchpadManager.BuildToolScratchpadToml("check_dam", new Dictionary<string, object>(), out _, out _);
        var body = Results(toml).GetProperty("check_dams")[0].GetProperty("body");
        // Q = 38.5 and b·1.7 = 17 give 38.5 / 17 ≈ 2.265, and 2.265^(2/3) ≈ 1.72 m.
        double h = Math.Pow(35.0 * 1.1 / 17.0, 2.0 / 3);
        double HBar(int i) => body.GetProperty("cases")[i].GetProperty("h_bar").GetDouble();
        Assert.Equal(h, body.GetProperty("h_m").GetDouble(), 6);
        // The flood case's h_bar lies exactly h above the normal case's.
        Assert.Equal(h, HBar(1) - HBar(0), 6);
    }

    [Fact]
    public void Profile_SlopeModelWritesIntoASlopeThatRuns()
    {
        // BH-1 at (0, 0) with ground 10 m and BH-2 at (30, 40) with ground 22 m, each with the
        // same two named units.
        const string bores = "\n[[geotech.boreholes]]\nname = \"BH-1\"\nlocation = [0.0, 0.0]\nground_z = 10.0\ngwt_m = 2.0\n"
            + "layers = [{ name = \"粉土質砂\", bottom_m = 4.0 }, { name = \"砂岩\", bottom_m = 12.0 }]\ntests = [{ depth_m = 2.0, n = 10 }]\n"
            + "\n[[geotech.boreholes]]\nname = \"BH-2\"\nlocation = [30.0, 40.0]\nground_z = 22.0\n"
            + "layers = [{ name = \"粉土質砂\", bottom_m = 5.0 }, { name = \"砂岩\", bottom_m = 14.0 }]\n"
            + "\n[[geotech.profiles]]\nname = \"P1\"\nboreholes = [\"BH-1\", \"BH-2\"]\n";
        var p = Results(Slope + bores).GetProperty("geotech").GetProperty("profiles")[0];
        Assert.Equal(new[] { "粉土質砂", "砂岩" }, p.GetProperty("units").EnumerateArray().Select(u => u.GetString()));
        // The profile length is the distance between the boreholes: √(30² + 40²) = 50 m.
        Assert.Equal(50.0, p.GetProperty("profile").GetProperty("length").GetDouble(), 9);
        var m = p.GetProperty("slope_model");

        // The two set ops that the section page's "write into slope" sends.
        var ops = new JsonArray(
            new JsonObject { ["op"] = "set", ["path"] = "swc.slopes.0.model.ground", ["value"] = JsonNode.Parse(m.GetProperty("ground").GetRawText()) },
            new JsonObject { ["op"] = "set", ["path"] = "swc.slopes.0.model.layers", ["value"] = JsonNode.Parse(m.GetProperty("layers").GetRawText()) });
        // The op list is applied to the TOML text and must succeed before the edited text is run.
        var edited = EngineService.EditToml(Slope + bores, ops.ToJsonString(), ".");
        Assert.True(edited.Ok);
        // The written ground runs from 10 m to 22 m, off the slope the search grid was set for, so
        // the centre and radius ranges are widened by override.
        var s = Results(edited.Text!, "{\"set\":{\"swc.slopes.0.search.xc_min\":-10.0,\"swc.slopes.0.search.zc_min\":24.0,\"swc.slopes.0.search.zc_max\":60.0,\"swc.slopes.0.search.radius.z_min\":0.0}}")
            .GetProperty("swc").GetProperty("slopes")[0];
        // The second ground point carries BH-2's ground level of 22 m, which shows the ground came
        // from the profile.
        Assert.Equal(22.0, s.GetProperty("section").GetProperty("ground")[1][1].GetDouble());
        Assert.True(s.GetProperty("governing").GetProperty("fs").GetDouble() > 0);
    }

    [Fact]
    public void CampingSlopeDemo_AnchorsPointIntoTheHillAndHoldTheSlope()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "examples"))) dir = dir.Parent;
        var r = Results(File.ReadAllText(Path.Combine(dir.FullName, "examples", "camping_slope_demo.toml")));
        // Both anchors cross the governing circle and pull against the slide; the slope meets its min_fs.
        var anchors = r.GetProperty("swc").GetProperty("slopes")[0].GetProperty("governing").GetProperty("supports").EnumerateArray().ToList();
        Assert.Equal(2, anchors.Count);
        // Every anchor must cross the governing circle and carry a tension above zero.
        Assert.All(anchors, a => Assert.True(a.GetProperty("crossed").GetBoolean() && a.GetProperty("t_s_kn").GetDouble() > 0));
        // A utilization of at most 1 means the governing FS reaches min_fs.
        Assert.True(Governing(r).Util <= 1);
    }
}
