/*
 * Runs the engine on inline TOML and reads the "scene" and "map" parts of the envelope, together
 * with the codec and text helpers that consume them. Project files named by dem_asc are resolved
 * against the directory passed to Run, so the DEM tests write small ESRI ASCII grids into a fresh
 * directory from TempDir. Tests that switch UiI18n.CurrentLanguage restore the saved value in
 * finally so later tests see the same language. Run and TempDir are internal static, so other test
 * classes in this assembly can call them.
 */
using System.Text.Json;
using HydroStudio.Services;
using Xunit;
using Kind = HydroStudio.TacticalBinarySceneCodec.TacticalMaterialKind;

namespace HydroStudio.Tests;

/// <summary>A run's 3D scene and map package, read the way the 3D page, the 3D HTML export and the
/// map page read them.</summary>
public class RunSceneMapTests
{
    /// <summary>
    /// The project has one slope with a two-layer profile, plus a wall, a check dam and a pond. The
    /// scene test expects the wall, dam and pond nodes in that order after the terrain node.
    /// </summary>
    private const string Structures = "[[swc.slopes]]\nname = \"S1\"\n[swc.slopes.model]\n"
        + "ground = [[0.0, 10.0], [16.0, 10.0], [32.0, 20.0], [52.0, 20.0]]\n"
        + "layers = [{ soil = { name = \"崩積土層\" }, bottom = [[0.0, 7.5], [26.0, 13.5], [52.0, 15.5]] }, { soil = { name = \"岩盤\" } }]\n"
        + "[[swc.walls]]\nname = \"W1\"\n[swc.walls.section]\ntype = \"inverted_t\"\nheight_m = 4.5\n"
        + "[[swc.check_dams]]\nname = \"D1\"\ndam_height_m = 6.0\n"
        + "[[swc.ponds]]\nname = \"P1\"\nbottom_elev = 18.0\ntop_elev = 21.0\n";

    // The 3D page's braced cut (MainWindow.Engine3dBracedCutToml): a 24 m × 16 m pit, three strut levels.
    private const string BracedCut = "[[geotech.braced_cuts]]\nname = \"E1\"\ndepth_m = 9.0\ngamma = 18.0\nsoil = { type = \"sand\", ka = 0.3 }\n"
        + "strut_levels_m = [1.5, 4.5, 7.0]\nstrut_spacing_m = 4.0\nstrut = { section = \"300x300\" }\nwaler = { section = \"350x350\" }\n"
        + "[[scene.braced_cuts_3d]]\ndesign = \"E1\"\npolygon = [[250000.0, 2650000.0], [250024.0, 2650000.0], [250024.0, 2650016.0], [250000.0, 2650016.0]]\n"
        + "ground_elev = 100.0\nwall_thickness_m = 0.8\nwall_tip_depth_m = 18.0\ncap_beam_size_m = [1.0, 0.8]\ncorner_brace_offset_m = 3.0\n"
        + "king_posts = [[250012.0, 2650008.0]]\nking_post_section = \"400x400\"\nbracket_spacing_m = 4.0\n";

    /// <summary>
    /// Unlike the results tests' Run, this one does not assert "ok", so error tests can pass a
    /// failed root to EngineService.ExtractError. The three using declarations dispose the
    /// document, the run and the control in reverse order of declaration.
    /// </summary>
    internal static JsonElement Run(string toml, string dir)
    {
        using var ctl = new Native.RunControl();
        using var run = Native.PrepareRunCtl(toml, dir, null, ctl);
        using var doc = JsonDocument.Parse(run.TakeJson());
        return doc.RootElement.Clone();
    }

    internal static string TempDir()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets its own directory.
        // Nothing here deletes it.
        var dir = Path.Combine(Path.GetTempPath(), "hs-scene-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void Run_SceneHasExtrudedTerrainStrataAndPrisms()
    {
        var scene = Run(Structures, ".").GetProperty("scene");
        var names = scene.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("name").GetString()!).ToList();
        var kinds = names.Select(n => TacticalBinarySceneCodec.ClassifyNode(n, 1.0)).ToList();
        Assert.Contains(names, n => n.Contains("地形"));
        // The terrain node is found by name, not position, before its classification is checked.
        Assert.Equal(Kind.NativeTerrain, kinds[names.FindIndex(n => n.Contains("地形"))].KindCode);
        // Skip(1) drops the first node, so this expects the terrain node first and exactly three
        // nodes after it.
        Assert.Equal(new[] { "05", "04", "04" }, kinds.Skip(1).Select(k => k.NodeCode));   // wall, dam, pond
        var strata = scene.GetProperty("strata");
        Assert.Equal("崩積土層", strata[0].GetProperty("name").GetString());
        // One point per vertex of the first layer's three-point bottom.
        Assert.Equal(3, strata[0].GetProperty("points").GetArrayLength());
        Assert.Equal(2.5, strata[0].GetProperty("points")[0][2].GetDouble(), 6);   // ground 10 over a bottom at 7.5
        // The 3D HTML export and the procurement package's 3D file pack every node.
        Assert.Equal(names.Count, TacticalBinarySceneCodec.BuildFromEnvelopeScene(scene).Meshes.Count);
        // The labels come from the node names as a JSON array together with the project TOML.
        // Index 1 is the wall, right after the terrain.
        using var labels = JsonDocument.Parse(Native.SceneNodeLabels(JsonSerializer.Serialize(names), Structures));
        Assert.Equal("3D retaining wall: W1", labels.RootElement.GetProperty("node_labels")[1].GetProperty("en").GetString());
    }

    [Fact]
    public void Run_BracedCutGivesMemberCardsThatFollowTheDesign()
    {
        JsonElement Members(string toml) => Run(toml, ".").GetProperty("scene").GetProperty("members");
        var scene = Run(BracedCut, ".").GetProperty("scene");
        var members = scene.GetProperty("members").EnumerateArray().ToList();
        var meshes = TacticalBinarySceneCodec.BuildFromEnvelopeScene(scene).Meshes;
        // Every card has its own steel node, packed with the card's D/C as its stress ratio.
        Assert.All(members, m => Assert.Equal(m.GetProperty("dc").ValueKind == JsonValueKind.Number ? m.GetProperty("dc").GetDouble() : (double?)null,
            meshes.Single(x => x.Name == m.GetProperty("node_name").GetString()).StressRatio));
        // members[0] is the strut at the first level, 1.5 m, so level_index counts from 1 here.
        var strut = members[0];
        Assert.Equal(("strut", 1, "pass"), (strut.GetProperty("kind").GetString(), strut.GetProperty("level_index").GetInt32(), strut.GetProperty("status").GetString()));
        Assert.Equal(Kind.SteelBracing, meshes.Single(x => x.Name == strut.GetProperty("node_name").GetString()).MaterialKind);
        // 0.65·Ka·γ·H = 31.59 kPa over the first level's 3 m and the 4 m spacing; H300×300 at 0.6·245 MPa.
        Assert.Equal((379.08, 1719.9, 0.22), (strut.GetProperty("n_u_kn").GetDouble(), strut.GetProperty("n_all_kn").GetDouble(), strut.GetProperty("dc").GetDouble()));
        var post = members.Single(m => m.GetProperty("kind").GetString() == "king_post");
        // The king post has no D/C, so the stress-ratio check above expects a null StressRatio on
        // its mesh.
        Assert.Equal((JsonValueKind.Null, "undetermined"), (post.GetProperty("dc").ValueKind, post.GetProperty("status").GetString()));

        // A deeper cut loads the struts more; a small section fails.
        var deeper = Members(BracedCut.Replace("depth_m = 9.0", "depth_m = 12.0"))[0];
        // At 12 m the pressure term becomes 0.65 × 0.3 × 18 × 12 = 42.12 kPa, so both the load and
        // D/C must rise above the 9 m values.
        Assert.True(deeper.GetProperty("n_u_kn").GetDouble() > 379.08 && deeper.GetProperty("dc").GetDouble() > 0.22);
        Assert.Equal("fail", Members(BracedCut.Replace("\"300x300\"", "\"100x100\""))[0].GetProperty("status").GetString());
    }

    [Fact]
    public void Run_MapFromAscDemGivesWatershedFloodFramesAndWaterAnimation()
    {
        var dir = TempDir();
        // A valley falling south and towards column 3; the north-east cell has no data.
        var rows = Enumerable.Range(0, 6).Select(r => string.Join(" ", Enumerable.Range(0, 8)
            .Select(c => r == 0 && c == 7 ? "-9999" : (20 + (5 - r) + Math.Abs(c - 3) * 0.8).ToString(System.Globalization.CultureInfo.InvariantCulture))));
        // The grid is 8 columns by 6 rows of 5 m cells with its lower-left corner at (1000, 2000).
        // Rows are written north first, so row 5 is the southern edge.
        File.WriteAllText(Path.Combine(dir, "dem.asc"),
            "ncols 8\nnrows 6\nxllcorner 1000\nyllcorner 2000\ncellsize 5\nNODATA_value -9999\n" + string.Join("\n", rows));
        // The outlet (1016, 2003) falls in column 3 (x 1015–1020) and row 5 (y 2000–2005), which
        // is the valley's lowest cell at elevation 20.
        var toml = "[terrain]\ndem_asc = \"dem.asc\"\noutlet = [1016.0, 2003.0]\n"
            + "[flood2d]\nsite_polygon = [[1005.0, 2010.0], [1035.0, 2010.0], [1035.0, 2025.0], [1005.0, 2025.0]]\n"
            + "pre = { cn = 70.0 }\npost = { cn = 95.0 }\nrain_mm_hr = [40.0, 90.0, 120.0, 50.0]\nrain_dt_min = 10.0\n";
        var root = Run(toml, dir);
        var map = root.GetProperty("map");
        var dem = map.GetProperty("dem");
        Assert.Equal((8, 6, 1000.0, 2000.0, 5.0), (dem.GetProperty("ncols").GetInt32(), dem.GetProperty("nrows").GetInt32(),
            dem.GetProperty("x0").GetDouble(), dem.GetProperty("y0").GetDouble(), dem.GetProperty("cell").GetDouble()));
        // z is row-major from the north row, so index 7 is row 0, column 7: the NODATA cell.
        Assert.Equal(JsonValueKind.Null, dem.GetProperty("z")[7].ValueKind);

        // Every valid cell drains to the outlet, snapped to the centre of the valley's lowest cell.
        var ws = map.GetProperty("watershed");
        // The outlet snaps to the centre of its cell: (1015 + 2.5, 2000 + 2.5).
        Assert.Equal(new[] { 1017.5, 2002.5 }, ws.GetProperty("outlet").EnumerateArray().Select(v => v.GetDouble()));
        // 48 cells minus the one NODATA cell leaves 47. 47 × 25 m² = 1175 m² = 0.1175 ha.
        Assert.Equal(47 * 25 / 1e4, ws.GetProperty("area_ha").GetDouble(), 0.001);
        Assert.Equal(ws.GetProperty("outlet").GetRawText(), ws.GetProperty("flowpath")[ws.GetProperty("flowpath").GetArrayLength() - 1].GetRawText());
        Assert.Equal(ws.GetProperty("area_ha").GetDouble(),
            root.GetProperty("results").GetProperty("terrain").GetProperty("watershed").GetProperty("area_ha").GetDouble());

        // Time frames for the map's playback; the post-development case runs off more.
        var cases = map.GetProperty("flood").GetProperty("cases");
        Assert.Equal(new[] { "pre", "post" }, cases.EnumerateArray().Select(c => c.GetProperty("key").GetString()));
        Assert.True(cases[1].GetProperty("frames").GetArrayLength() > 1);
        Assert.Equal(cases[1].GetProperty("frames").GetArrayLength(), cases[1].GetProperty("t_s").GetArrayLength());
        // Row 5, column 3 in row-major order over 8 columns gives index 43, the outlet cell.
        int outlet = 5 * 8 + 3;
        Assert.True(cases[1].GetProperty("max_depth")[outlet].GetDouble() > cases[0].GetProperty("max_depth")[outlet].GetDouble());

        // The 3D page plays the post-development water surface frame by frame.
        var scene = root.GetProperty("scene");
        // The first track of the first animation drives the water surface; its node value indexes
        // into scene.nodes.
        var track = scene.GetProperty("animations")[0].GetProperty("tracks")[0];
        Assert.Equal("frames", track.GetProperty("type").GetString());
        var water = scene.GetProperty("nodes")[track.GetProperty("node").GetInt32()];
        Assert.Equal(track.GetProperty("times_s").GetArrayLength(), water.GetProperty("frames_z").GetArrayLength());
        // Each frame holds one z per mesh vertex.
        Assert.Equal(water.GetProperty("mesh").GetProperty("vertices").GetArrayLength(), water.GetProperty("frames_z")[0].GetArrayLength());

        // A platform over the whole DEM: at 10 m every cell is cut, at 40 m filled, Σ |ground − level| · 25 m² over the 47 cells.
        (double, double, double) CutFill(int z)
        {
            // The design polygon covers the whole 40 × 30 m DEM, and its single point sets a flat
            // platform at elevation z.
            var cf = Run($"[terrain]\ndem_asc = \"dem.asc\"\n[terrain.design]\npolygon = [[1000.0, 2000.0], [1040.0, 2000.0], [1040.0, 2030.0], [1000.0, 2030.0]]\npoints = [[1020.0, 2015.0, {z}.0]]\n", dir)
                .GetProperty("results").GetProperty("terrain").GetProperty("cut_fill");
            return (cf.GetProperty("cut_m3").GetDouble(), cf.GetProperty("fill_m3").GetDouble(), cf.GetProperty("net_m3").GetDouble());
        }
        // The 47 valid elevations sum to 1128.6 m. Cut at 10 is (1128.6 − 470) × 25 = 16465 m³,
        // fill at 40 is (1880 − 1128.6) × 25 = 18785 m³, and net is cut minus fill.
        Assert.Equal(new[] { (16465.0, 0.0, 16465.0), (0.0, 18785.0, -18785.0) }, new[] { 10, 40 }.Select(CutFill));
    }

    [Fact]
    public void Run_FailsOnMissingOrDoubleDem()
    {
        var dir = TempDir();
        var missing = EngineService.ExtractError(Run("[terrain]\ndem_asc = \"none.asc\"\n", dir));
        Assert.False(missing.Ok);
        // The message carries the path resolved against the run directory, not the bare name from
        // the TOML.
        Assert.Contains(Path.Combine(dir, "none.asc"), missing.Error);
        var both = EngineService.ExtractError(Run("[terrain]\ndem_asc = \"a.asc\"\ndem_tif = \"a.tif\"\n", dir));
        // Naming both an ASCII and a GeoTIFF DEM fails before either file is read; neither file
        // exists in the directory.
        Assert.Equal("dem_asc 與 dem_tif 請擇一", both.Error);
    }

    [Fact]
    public void Run_FloodMapHasTheNetworkWithEachCaseResultsBuildingsPadAndPond()
    {
        var dir = TempDir();
        // This grid has no NODATA value and rises 1 m per column away from column 3.
        File.WriteAllText(Path.Combine(dir, "dem.asc"), "ncols 8\nnrows 6\nxllcorner 1000\nyllcorner 2000\ncellsize 5\n"
            + string.Join("\n", Enumerable.Range(0, 6).Select(r => string.Join(" ", Enumerable.Range(0, 8).Select(c => 20 + (5 - r) + Math.Abs(c - 3))))));
        // The design polygon is a triangle, so the pad later has three vertices. SU1 is a storage
        // node present only after development, and it feeds MH2 through pump PS1.
        var toml = "[terrain]\ndem_asc = \"dem.asc\"\n[terrain.design]\npolygon = [[1005.0, 2015.0], [1020.0, 2015.0], [1020.0, 2025.0]]\n"
            + "[outflow.pond]\nbottom_elev = 18.0\ntop_elev = 20.0\nstorage = { length_m = 20.0, width_m = 10.0 }\n"
            + "[flood2d]\nsite_polygon = [[1000.0, 2000.0], [1040.0, 2000.0], [1040.0, 2030.0], [1000.0, 2030.0]]\n"
            + "pre = { cn = 70.0 }\npost = { cn = 95.0 }\nrain_mm_hr = [40.0, 90.0, 120.0, 50.0]\n"
            + "[flood2d.buildings]\nitems = [{ polygon = [[1005.0, 2005.0], [1010.0, 2005.0], [1010.0, 2010.0]] }, "
            + "{ polygon = [[1025.0, 2005.0], [1030.0, 2005.0], [1030.0, 2010.0]], post = true }]\n"
            + "[flood2d.network]\nnodes = [{ id = \"MH1\", at = [1010.0, 2020.0], rim = 25.1, invert_elev = 25.0 }, "
            + "{ id = \"MH2\", at = [1015.0, 2005.0], rim = 22.0, invert_elev = 20.0 }, { id = \"SU1\", at = [1030.0, 2020.0], kind = \"storage\", post_only = true }]\n"
            + "links = [{ id = \"P1\", from = \"MH1\", to = \"MH2\", diameter_m = 0.05 }]\npumps = [{ id = \"PS1\", from = \"SU1\", to = \"MH2\" }]\n";
        var root = Run(toml, dir);
        var map = root.GetProperty("map");
        var flood = map.GetProperty("flood");
        var net = flood.GetProperty("network");
        // Pipes and pumps both appear as links, each with a group label and a two-point path
        // between its end nodes.
        Assert.Equal(new[] { ("P1", "管渠", 2), ("PS1", "抽水機", 2) }, net.GetProperty("links").EnumerateArray()
            .Select(l => (l.GetProperty("id").GetString()!, l.GetProperty("group").GetString()!, l.GetProperty("path").GetArrayLength())));
        // The flags follow node order: MH1, MH2, then SU1.
        Assert.Equal(new[] { false, false, true }, net.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("post_only").GetBoolean()));

        // The map's hover cards (MapView.NetworkHover): the 5 cm pipe runs full only after development,
        // and then MH1 overflows its rim.
        var saved = UiI18n.CurrentLanguage;
        try
        {
            UiI18n.CurrentLanguage = "en";
            (string Link, string Node) Cards(JsonElement c)
            {
                var l = c.GetProperty("network").GetProperty("links")[0];
                var n = c.GetProperty("network").GetProperty("nodes")[0];
                // Zero surcharge or overflow minutes become null, so the hover card leaves that
                // part out.
                double s = l.GetProperty("surch_min").GetDouble(), ov = n.GetProperty("overflow").GetDouble();
                return (MapViewText.HoverLinkResult(l.GetProperty("max_q").GetDouble(), l.GetProperty("q_full").GetDouble(), l.GetProperty("ratio").GetDouble(), s > 0 ? s : null),
                        MapViewText.HoverNodeResult(n.GetProperty("max_depth").GetDouble(), null, null, ov > 0 ? ov : null, n.GetProperty("flood_min").GetDouble()));
            }
            var (preLink, preNode) = Cards(flood.GetProperty("cases")[0]);
            var (postLink, postNode) = Cards(flood.GetProperty("cases")[1]);
            Assert.DoesNotContain("surcharged", preLink);
            Assert.Contains("surcharged 20 min", postLink);
            Assert.DoesNotContain("overflow", preNode);
            // MH1's 10 minutes of overflow appear in the post card because its overflow value is
            // above zero there.
            Assert.Contains("(10 min)", postNode);
        }
        finally { UiI18n.CurrentLanguage = saved; }

        // The new building stands only after development; the pad is the design polygon; the pond
        // marker sits at the centre of the 3D scene's outflow pond.
        Assert.Equal(new[] { (false, true, true), (true, false, true) }, flood.GetProperty("buildings").EnumerateArray()
            .Select(b => (b.GetProperty("post").GetBoolean(), b.GetProperty("in_pre").GetBoolean(), b.GetProperty("in_post").GetBoolean())));
        // The pad polygon is the three-vertex design polygon.
        Assert.Equal(3, map.GetProperty("pad").GetProperty("polygon").GetArrayLength());
        var pond = root.GetProperty("scene").GetProperty("nodes").EnumerateArray().Single(n => n.GetProperty("name").GetString()!.Contains("滯洪池"));
        var v = pond.GetProperty("mesh").GetProperty("vertices").EnumerateArray().ToList();
        // Vertices are relative to the node's origin, so the midpoint of their range on axis k is
        // added to origin[k].
        double Mid(int k) => pond.GetProperty("origin")[k].GetDouble() + (v.Max(p => p[k].GetDouble()) + v.Min(p => p[k].GetDouble())) / 2;
        Assert.Equal((Mid(0), Mid(1)), (map.GetProperty("pond").GetProperty("x").GetDouble(), map.GetProperty("pond").GetProperty("y").GetDouble()));
    }

    [Fact]
    public void Run_UnreadableDemFailsInTheUiLanguageWithItsPath()
    {
        // A header that promises 3 × 3 cells over two values; shown as the run button shows a failure.
        var dir = TempDir();
        // The header promises nine values but the body has only two.
        File.WriteAllText(Path.Combine(dir, "bad.asc"), "ncols 3\nnrows 3\nxllcorner 0\nyllcorner 0\ncellsize 1\n1 2\n");
        var error = EngineService.ExtractError(Run("[terrain]\ndem_asc = \"bad.asc\"\n", dir)).FormatError("");
        // The same error string is localized again on each call, so it follows whatever language
        // is set at the time.
        string Shown() => ProjectErrorText.Localize(OsErrorText.Describe(new InvalidOperationException(error)));
        var saved = UiI18n.CurrentLanguage;
        try
        {
            UiI18n.CurrentLanguage = "en";
            Assert.Equal("System error: DEM format error: " + Path.Combine(dir, "bad.asc"), Shown());
            UiI18n.CurrentLanguage = "ja";
            Assert.Equal("システムエラー：DEM 形式エラー：" + Path.Combine(dir, "bad.asc"), Shown());
        }
        finally { UiI18n.CurrentLanguage = saved; }
    }
}
