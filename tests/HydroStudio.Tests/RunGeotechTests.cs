using System.Text.Json;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>A run's geotechnical checks (liquefaction, piles, pile groups, excavations) in the rows that
/// the checks page reads, for the welcome card's 液化 → 檢核 demo (examples/geotech_demo.toml).</summary>
public class RunGeotechTests
{
    private static List<JsonElement> Checks(string? overrides = null)
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d!.FullName, "examples"))) d = d.Parent;
        var path = Path.Combine(d.FullName, "examples", "geotech_demo.toml");
        using var run = Native.PrepareRun(File.ReadAllText(path), Path.GetDirectoryName(path)!, overrides);
        using var doc = JsonDocument.Parse(run.TakeJson());
        return doc.RootElement.GetProperty("checks").EnumerateArray().Select(c => c.Clone()).ToList();
    }

    private static string Code(JsonElement c) => c.GetProperty("code").GetString()!;
    private static string Path0(JsonElement c) => c.GetProperty("paths")[0].GetString()!;

    [Fact]
    public void GeotechDemo_GivesChecksPerArea_AndDenserSandRaisesFl()
    {
        var checks = Checks();
        foreach (var code in new[] { "geotech.liquefaction.fl.design", "geotech.liquefaction.pl.design", "geotech.pile.lateral.normal",
                                     "geotech.pile_group.axial", "geotech.excavation.heave", "geotech.excavation.push_in" })
            Assert.Contains(checks, c => Code(c) == code);
        Assert.All(checks, c => Assert.Equal("geotech", c.GetProperty("category").GetString()));
        // No FL above the water table (test 0) nor in clay (test 3).
        var fl = checks.Where(c => Code(c) == "geotech.liquefaction.fl.design").ToList();
        Assert.Equal(new[] { "geotech.boreholes.0.tests.1", "geotech.boreholes.0.tests.2", "geotech.boreholes.0.tests.4" }, fl.Select(Path0));

        double Fl(List<JsonElement> cs) => cs.Single(c => Code(c) == "geotech.liquefaction.fl.design" && Path0(c).EndsWith("tests.1"))
            .GetProperty("value").GetDouble();
        var dense = Checks("{\"set\":{\"geotech.boreholes.0.tests.1.n\":20},\"unset\":[]}");
        Assert.True(Fl(dense) > Fl(checks));
    }
}
