/*
 * Exercises the core's engineering tools through EngineService and Native: the tool list with the
 * rebar workbench extras, runs and their checks, sketches, and exports into project sections. It
 * also runs scratchpad drafts as whole projects and checks localisation by the _locale field and
 * the catalog titles. Run serialises an anonymous object as the input JSON, fails the test on any
 * error and returns the output DTO. Val reads a named output value as an invariant-culture number.
 * Inputs pass numbers as strings, and fields left out take the tool's defaults.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using HydroStudio;
using HydroStudio.Contracts;
using HydroStudio.Services;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>The core's engineering tools through the program's readers: the tool list, a run, its
/// sketch, its export as a project element and the catalog titles.</summary>
public class CoreToolsTests
{
    private static ToolOutputDto Run(string tool, object input)
    {
        // The tuple's output is only checked for null; the returned DTO comes from the envelope.
        var (env, output) = EngineService.RunTool(tool, JsonSerializer.Serialize(input));
        Assert.True(env.Ok, env.FormatError());
        Assert.NotNull(output);
        return env.Output!;
    }

    private static double Val(ToolOutputDto o, string key)
        => double.Parse(o.Values.First(v => v.Key == key).Value, CultureInfo.InvariantCulture);

    [Fact]
    public void ToolList_GivesFormsForTheRebarPillsAndTheirTrialControls()
    {
        var env = EngineService.GetTools();
        Assert.True(env.Ok, env.FormatError());
        // Engine tools plus the extra rebar DTOs; ToDictionary also asserts that no name repeats.
        var tools = env.Tools.Concat(RebarTrialModules.BuildExtraRebarToolDtos()).ToDictionary(t => t.Name);
        // Every quick-menu pill opens a tool that SelectTool finds, and each trial card's pickers and
        // sliders are fields of its form.
        foreach (var (name, _, _) in RebarTrialModules.WorkbenchQuickPills)
        {
            Assert.True(tools.ContainsKey(name), name);
            // Pills without a trial spec only need to exist.
            if (RebarTrialModules.Resolve(name) is not { } spec) continue;
            var keys = tools[name].Fields.Select(f => f.Key).ToHashSet();
            Assert.All(spec.Choices, c => Assert.Contains(c.FieldKey, keys));
            Assert.All(spec.Sliders, s => Assert.Contains(s.FieldKey, keys));
        }
        // The engine list must not carry these two names, while the unit converter is among its
        // tools.
        Assert.DoesNotContain(env.Tools, t => t.Name is "counterfort" or "wall_beam");
        Assert.Contains(env.Tools, t => t.Name == "units");
        var shape = env.Tools.Single(t => t.Name == "manning_flow").Fields.Single(f => f.Key == "shape");
        Assert.Equal("choice", shape.Kind);
        Assert.Equal("trapezoid", shape.Default.GetString());
        // Field d has a visibility condition keyed on shape.
        Assert.Equal("shape", env.Tools.Single(t => t.Name == "manning_flow").Fields.Single(f => f.Key == "d").When!.Key);
    }

    [Fact]
    public void RunTool_ManningFlow_FollowsTheInputs()
    {
        // _market and _locale are control fields, and a note must mention the market.
        var o = Run("manning_flow", new { shape = "rectangle", b = "1.0", y = "0.5", n = "0.015", s = "0.01", _market = "us", _locale = "en" });
        // A = 0.5, R = 0.25: Q = A·R^(2/3)·√S/n.
        Assert.Equal(0.5 * Math.Pow(0.25, 2.0 / 3) * 0.1 / 0.015, Val(o, "q"), 3);
        Assert.Equal("Manning flow capacity", o.Title);
        Assert.Contains(o.Notes, n => n.Contains("us"));
        Assert.All(o.Checks, c => Assert.Equal("pass", c.Verdict));
        // Raising the slope to 0.04, with n left at its default, must give more flow.
        Assert.True(Val(Run("manning_flow", new { shape = "rectangle", b = "1.0", y = "0.5", s = "0.04" }), "q") > Val(o, "q"));

        // A normal depth is solved back to the same discharge.
        var depth = Run("manning_depth", new { shape = "rectangle", b = "1.0", q = Val(o, "q").ToString(CultureInfo.InvariantCulture), n = "0.015", s = "0.01" });
        // Feeding that Q back recovers the 0.5 m depth.
        Assert.Equal(0.5, Val(depth, "yn"), 3);
    }

    [Fact]
    public void RunTool_RefusesABadFieldByName_AndFailsChecksPastTheirLimit()
    {
        // A non-numeric field fails with no output and is named as the error field.
        var (env, output) = EngineService.RunTool("manning_flow", "{\"b\":\"wide\"}");
        Assert.False(env.Ok);
        Assert.Null(output);
        Assert.Equal("b", env.ErrorField);
        Assert.False(EngineService.RunTool("no_such_tool", "{}").Envelope.Ok);

        // s = 0.5 is past a check limit, so the first check fails and the summary counts one
        // failure.
        var steep = Run("manning_flow", new { shape = "rectangle", s = "0.5" });
        Assert.Equal("fail", steep.Checks.First().Verdict);
        Assert.Equal(1, steep.Summary!.Checks!.Fail);
        // The unit tool keeps the exact factor the project record is rebuilt from.
        Assert.Equal(2 * 9.80665, Val(Run("units", new { quantity = "force", from_force = "kgf", value = "2" }), "si"), 6);
    }

    [Fact]
    public void ModularRebarTool_ChipsAndMomentSketchFollowTheBars()
    {
        var spec = RebarTrialModules.Resolve("pile_section")!;
        var few = Run("pile_section", new { bars = "12" });
        var many = Run("pile_section", new { bars = "20" });
        // Every chip of the trial card has an output value to show.
        Assert.All(spec.Chips, c => Assert.Contains(few.Values, v => v.Key == c.OutputKey));
        // More bars lower the P–M utilisation and raise the steel weight per metre.
        Assert.True(Val(many, "util_pm") < Val(few, "util_pm"));
        Assert.True(Val(many, "rebar_kg_per_m") > Val(few, "rebar_kg_per_m"));
        // Even empty input gives a sketch object in the envelope.
        Assert.Equal(JsonValueKind.Object, EngineService.RunTool("pile_section", "{}").Envelope.Sketch?.ValueKind);

        // A named sketch view at 520 × 340, whose text changes with the bar count and labels the
        // capacity φMn.
        string a = Native.ToolSketch("pile_section:moment", "{\"bars\":\"12\"}", 520, 340);
        string b = Native.ToolSketch("pile_section:moment", "{\"bars\":\"20\"}", 520, 340);
        Assert.NotEqual(a, b);
        Assert.Contains("φMn", b);
        // Without a size, the wall rebar sketch is JSON with more than two polygons.
        using var rebar = JsonDocument.Parse(Native.ToolSketch("wall:rebar", "{}"));
        Assert.True(rebar.RootElement.GetProperty("sketch").GetProperty("polygons").GetArrayLength() > 2);
    }

    [Fact]
    public void ToolExport_GivesTheElementForTheCreateSection_AndAProjectDraft()
    {
        // Export carries b into width_m of an element for geotech.footings.
        var ex = JsonNode.Parse(Native.ToolExport("bearing", "{\"b\":2.5,\"_locale\":\"en\"}"))!;
        Assert.Equal("geotech.footings", (string?)ex["target_section"]);
        Assert.Equal(2.5, (double)ex["element_json"]!["width_m"]!);
        // The required FS is the form's (default 3.0), not the computed qu/q that the sketch shows as "fs".
        Assert.Equal(3.0, (double)ex["element_json"]!["fs_required"]!);
        // Soil strengths left at the tool's defaults are marked for verification inside the element.
        Assert.Contains(ex["placeholders"]!.AsArray(), p => (string?)p!["field_path"] == "geotech.footings[0].soil.c_kpa");
        // The mode field picks the target section.
        Assert.Equal("geotech.braced_cuts", (string?)JsonNode.Parse(Native.ToolExport("tempworks", "{\"mode\":\"braced_cut\"}"))!["target_section"]);

        // The slope draft puts h into the ground profile, so the third point's y is 10.
        var toml = ScratchpadManager.BuildToolScratchpadToml("slope_bishop", new Dictionary<string, object> { ["h"] = 10.0 }, out _, out _);
        var draft = JsonNode.Parse(Native.TomlToJson(toml, out _)!)!;
        Assert.Equal(10.0, (double)draft["swc"]!["slopes"]![0]!["model"]!["ground"]![2]![1]!);
        Assert.False(Native.ToolExportEntitled("slope_bishop"));
    }

    [Fact]
    public void PromotedDitchDraft_RunsOnTheSectionThatTheWindowWrites()
    {
        // A design flow of 1.5 m³/s at a 0.6 m depth.
        var values = new Dictionary<string, object> { ["shape"] = "rectangle", ["q"] = 1.5, ["y"] = 0.6 };
        var toml = ScratchpadManager.BuildToolScratchpadToml("manning_size", values, out _, out _);
        // The draft runs as a whole project; Native.Run returns the result JSON directly.
        using var run = JsonDocument.Parse(Native.Run(toml, ".", null, ""));
        var row = run.RootElement.GetProperty("results").GetProperty("swc").GetProperty("ditches")[0][0];
        // The sized width carries the design flow at the design depth; the ditch depth adds the freeboard.
        Assert.Equal(1.5, row.GetProperty("design_q_cms").GetDouble(), 3);
        Assert.Equal(0.6, row.GetProperty("normal_depth_m").GetDouble(), 2);
        // 0.85 is the 0.6 m design depth plus 0.25 m of freeboard.
        Assert.Equal(0.85, row.GetProperty("ditch_depth_m").GetDouble(), 3);
    }

    [Fact]
    public void CulvertTool_ChecksTheHeadwaterElevation_AsItsPromotedDraftDoes()
    {
        // The allowable headwater is an elevation (the draft's allowable_hw_elev): the check is on hw_elev = eli + hw.
        var o = Run("culvert", new { });
        // The single check's value is hw_elev itself, not the depth hw.
        var check = o.Checks.Single();
        Assert.Equal(Val(o, "hw_elev"), double.Parse(check.Value, CultureInfo.InvariantCulture));
        Assert.Equal("pass", check.Verdict);
        // An allowable elevation of 11.0 is below the default run's headwater elevation, so the
        // check fails.
        Assert.Equal("fail", Run("culvert", new { hw_allow = "11.0" }).Checks.Single().Verdict);

        // The draft promoted with default values passes its headwater check in a full run.
        var toml = ScratchpadManager.BuildToolScratchpadToml("culvert", new Dictionary<string, object>(), out _, out _);
        using var run = JsonDocument.Parse(Native.Run(toml, ".", null, ""));
        var hw = run.RootElement.GetProperty("checks").EnumerateArray().Single(c => c.GetProperty("code").GetString() == "swc.culvert.headwater");
        Assert.Equal("OK", hw.GetProperty("verdict").GetString());
    }

    [Fact]
    public void ToolExport_ScreeningTool_GivesReportCheckRows()
    {
        // A 3 ha screening exports rows for report.custom_checks, and the first row's note ends
        // with its fail verdict.
        var ex = JsonNode.Parse(Native.ToolExport("outflow_screening", "{\"area_ha\":3.0}"))!;
        Assert.Equal("report.custom_checks", (string?)ex["target_section"]);
        var rows = ex["element_json"]!["custom_checks"]!.AsArray();
        Assert.NotEmpty(rows);
        Assert.EndsWith("fail", (string?)rows[0]!["note"]);
    }

    [Fact]
    public void ToolRun_AnswersInTheWindowsLanguage()
    {
        // As the tool page sends it: _locale is the UI language; value labels, check items and their
        // reasons, tables, the basis and the copied plain text follow it. Chinese keeps the catalog's texts.
        static bool Cjk(string s) => s.Any(ch => ch is >= '\u3000' and <= '\u9fff' or >= '\uff00' and <= '\uffef');
        (ToolOutputDto, string) Shown(string lang, string tool, object input)
        {
            // UiI18n.CurrentLanguage is global, so it is restored in finally, and _locale is read
            // from it after the switch.
            var old = UiI18n.CurrentLanguage;
            try
            {
                UiI18n.CurrentLanguage = lang;
                var node = JsonSerializer.SerializeToNode(input)!.AsObject();
                node["_locale"] = UiI18n.CurrentLanguage;
                var (env, _) = EngineService.RunTool(tool, node.ToJsonString());
                Assert.True(env.Ok, env.FormatError());
                return (env.Output!, env.Plain ?? "");
            }
            finally { UiI18n.CurrentLanguage = old; }
        }
        // In English, the labels, check items and reasons, the basis and the plain text must all
        // be free of CJK characters.
        var (culvert, plain) = Shown("en", "culvert", new { hw_allow = "11.0" });
        var texts = culvert.Values.Select(v => v.Label).Concat(culvert.Checks.SelectMany(c => new[] { c.Item, c.Reason }))
            .Append(culvert.Basis).Append(plain).ToList();
        Assert.DoesNotContain(texts, Cjk);
        Assert.StartsWith("Headwater elevation = ", culvert.Checks.Single().Reason);
        Assert.Contains("Headwater elevation", plain);
        // Japanese translates table titles, column heads and check items.
        var (scour, _) = Shown("ja", "drop_scour", new { });
        Assert.Equal("各式の洗掘深", scour.Tables.Single().Title);
        Assert.Equal(["算定式", "式", "洗掘深 (m)"], scour.Tables.Single().Columns);
        Assert.Equal("基礎根入れ深さ ≥ 洗掘深", scour.Checks.Single().Item);
        // zh-TW keeps the catalog's own Chinese text.
        var (zh, _) = Shown("zh-TW", "culvert", new { });
        Assert.Equal("上游水位", zh.Checks.Single().Item);
    }

    [Fact]
    public void CatalogL10n_CarriesToolTitlesAndCategories()
    {
        // Keys join a kind prefix and a name, and category names stay in Chinese.
        Assert.True(ToolCatalogText.Has("wall:title"));
        Assert.True(ToolCatalogText.Has("cat:水理"));
        // The catalog holds more than 37 entries.
        Assert.True(ToolCatalogText.Count > 37);
    }
}
