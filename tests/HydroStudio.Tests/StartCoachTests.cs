using System.IO;
using System.Linq;
using HydroStudio;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>The Tuning Coach window (MainWindow.OnRuleCoach): lists from the active rule pack.</summary>
public class StartCoachTests
{
    private const string Pack = @"{ ""name"": ""p"",
  ""rules"": [ { ""codes"": [""wall*""], ""agencies"": [""臺北市政府工務局""], ""title"": ""heel"", ""steps"": [ { ""label"": ""widen heel"" } ] },
               { ""match"": [""pond""], ""steps"": [ { ""label"": ""deepen"" } ] } ],
  ""ranges"": [ { ""path_suffix"": "".depth_m"", ""min"": 0.5, ""message"": ""too shallow"", ""agencies"": [""新北市政府""] } ] }";

    [Fact]
    public void TuningCoach_ListsActivePackRulesForContextAndAgency()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, Pack);
        try
        {
            RuleCoach.PackPath = file;
            var nums = new[] { ("ponds.0.depth_m", "depth", 0.3) };
            // The agency comes from the location: the Taipei-only wall rule stays out, the New Taipei range fires.
            var (rules, what) = RuleCoach.RulesForContext(nums, "新北市板橋區", "wall");
            Assert.Equal(("新北市政府", "p"), what);
            Assert.Equal("range", Assert.Single(rules).Kind);
            // In Taipei the rule whose code pattern names the current tool is listed instead.
            Assert.Equal("heel", Assert.Single(RuleCoach.RulesForContext(nums, "台北市", "wall_rebar").rules).Title[^4..]);

            // The agency drop-down offers the pack's agencies.
            Assert.Equal(new[] { "臺北市政府工務局", "新北市政府" }, RuleCoach.AgencyNames());
            Assert.Equal(2, RuleCoach.ForAgency("臺北市政府工務局", "").Count);
            Assert.Equal(new[] { "rule", "range" }, RuleCoach.ForAgency(null, RuleCoach.CityFrom("新北市板橋區")).Select(a => a.Kind));
            Assert.Equal(3, RuleCoach.ForAgency(null, "").Count);
            RuleCoach.PackPath = null;
            Assert.Empty(RuleCoach.ForAgency(null, ""));
            Assert.Empty(RuleCoach.RulesForContext(nums, "台北市", "wall").rules);
        }
        finally
        {
            RuleCoach.PackPath = null;
            File.Delete(file);
        }
    }

    [Fact]
    public void TuningCoach_FindsCityAndTellsCodesFromAgencyNames()
    {
        Assert.Equal("臺北市", RuleCoach.CityFrom("位於台北市大安區"));
        Assert.Equal("", RuleCoach.CityFrom("Tokyo"));
        Assert.Equal("swc.wall.*", RuleCoach.AmbiguousCodeCandidate(" swc.wall.* "));
        Assert.Equal("GEOM-WALL-001", RuleCoach.AmbiguousCodeCandidate("GEOM-WALL-001"));
        Assert.Null(RuleCoach.AmbiguousCodeCandidate("新北市政府"));
        Assert.Null(RuleCoach.AmbiguousCodeCandidate("Taipei City"));
    }
}
