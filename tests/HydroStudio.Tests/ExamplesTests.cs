using System.Text.Json;
using System.Text.Json.Nodes;
using HydroStudio.Services;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>The example projects in examples/, opened and run the way the window opens an example
/// (parameter schema and file JSON read into the panel's rows, then the prepared run) against hy_ffi.dll
/// beside the tests.</summary>
public class ExamplesTests
{
    // Every example the program opens or names: the welcome buttons and demo cards, the
    // catalog's cards, the new-project templates, the --wave1-selftest project and the shots' copies.
    private static readonly string[] Named =
    {
        "outflow_demo.toml", "swc_demo.toml", "flood_demo/flood_demo.toml", "geotech_demo.toml",
        "extension_modules_demo.toml", "w_features_demo.toml", "industrial_park_demo.toml",
        "urban_renewal_raft_demo.toml", "urban_redevelopment_02ha.toml", "solar_pv_demo.toml",
        "solar_farm_hillside.toml", "camping_resort_swc.toml", "camping_slope_demo.toml",
        "en/industrial_park_demo.toml", "ja/industrial_park_demo.toml",
    };

    // The program walks up from its own folder to the first "examples" folder.
    private static string Examples()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "examples"))) return Path.Combine(d.FullName, "examples");
        throw new DirectoryNotFoundException("examples");
    }

    [Fact]
    public void EveryNamedExample_OpensAndRuns()
    {
        var opened = new Dictionary<string, List<ParamItem>>();
        foreach (var rel in Named)
        {
            var path = Path.Combine(Examples(), rel);
            var text = File.ReadAllText(path);
            var json = Native.TomlToJson(text, out var error);
            Assert.True(json != null, rel + ": " + error);
            // As RebuildParams: the schema's leaves and the file's JSON into the parameter rows.
            var rows = new Dictionary<string, ParamRowInfo>();
            var (schema, schemaDoc) = EngineService.GetParamSchemaDoc(text, rows.Keys.ToList());
            using (schemaDoc)
            {
                Assert.True(schema.Ok, rel + ": " + schema.FormatError());
                opened[rel] = ParamBuilder.Build(schemaDoc.RootElement.GetProperty("leaves"), JsonNode.Parse(json!), rows);
            }
            Assert.NotEmpty(opened[rel]);
            var name = (string?)JsonNode.Parse(json!)!["project"]!["name"];
            // The catalog card and its translations are keyed by the path without the language folder.
            Assert.True(ExampleText.Has(rel.StartsWith("en/") || rel.StartsWith("ja/") ? rel[3..] : rel), rel);

            using var ctl = new Native.RunControl();
            using var run = Native.PrepareRunCtl(text, Path.GetDirectoryName(path)!, null, ctl);
            using var doc = JsonDocument.Parse(run.TakeJson());
            Assert.True(EngineService.ExtractError(doc.RootElement).Ok, rel);
            Assert.Equal(name, doc.RootElement.GetProperty("results").GetProperty("project").GetProperty("name").GetString());
        }
        // A ditch's upstream names, a list of text and a list of polygons, each in the row that reads it.
        Assert.True(opened["camping_slope_demo.toml"].Single(p => p.Path == "swc.ditches.1.from").NamesList);
        Assert.True(opened["w_features_demo.toml"].Single(p => p.Path == "swc.intl_compare").NamesList);
        Assert.Equal(4, opened["flood_demo/flood_demo.toml"].Single(p => p.Path == "flood2d.buildings.polygons.1").Rows.Count);
    }

    [Fact]
    public void ExtensionModulesDemo_HoldsWhatTheWave1SelfTestChanges()
    {
        var text = File.ReadAllText(Path.Combine(Examples(), "extension_modules_demo.toml"));
        // The presentation-mask check replaces these lines literally; a missing one leaves nothing to mask.
        Assert.Contains("unit_price = 3200.0", text);
        Assert.Contains("unit_price = 600.0", text);
        Assert.Contains("note = \"全部數值為示範用之合成資料\"", text);
        var leaves = EngineService.GetParamSchema(text).Leaves;
        Assert.Contains(leaves, l => l.Path == "geotech.counterforts.0.phi_deg" && l.Kind == "number");
        Assert.Contains(leaves, l => l.Path == "geotech.counterforts.0.base_t_m" && l.Kind == "number");
        Assert.Contains(leaves, l => l.Path.StartsWith("swc.tanks.0."));
        // The hillside view hides the empty runoff-control and flood modules; the file has neither.
        Assert.DoesNotContain(leaves, l => l.Path.StartsWith("outflow") || l.Path.StartsWith("flood2d"));
    }
}
