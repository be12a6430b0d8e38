/*
 * Covers the rule-pack parser, the code-pattern and agency matching in the rule coach,
 * governing-safety extraction in the scenario engine, the jargon guard, and referral-summary
 * parsing. Each assertion feeds a small JSON document or string to a static entry point and
 * compares the result as a tuple. The shared rule pack constant is parsed afresh by each test that
 * uses it, so those tests do not share mutable state.
 */
using System.Linq;
using System.Text.Json;
using HydroStudio;
using Xunit;

namespace HydroStudio.Tests;

// Rule coach, scenario engine, plain-diagnostics guard and referral parsing (no WPF, no server).
public class ChartsTests
{
    /// <summary>
    /// Snake-case keys with one wildcard rule for a single agency, one range with only a minimum,
    /// and one memo for a second agency.
    /// </summary>
    private const string Pack = @"{
  ""name"": ""pack"", ""version"": ""1"",
  ""rules"": [ { ""codes"": [""swc.wall.*""], ""agencies"": [""臺北市政府工務局""], ""steps"": [ { ""label"": ""widen heel"", ""step"": ""0.2 m"" } ] } ],
  ""ranges"": [ { ""path_suffix"": "".depth_m"", ""path_contains"": ""ponds"", ""min"": 0.5, ""message"": ""too shallow"", ""agencies"": [""新北市政府""] } ],
  ""memos"": [ { ""agency"": ""新北市政府"", ""text"": ""bring the drainage permit"" } ]
}";

    [Fact]
    public void RuleCoach_PairsComputedAndRequiredFromDetail()
    {
        // The full-width slash with the 規定 label is parsed, and so is the ASCII slash with a unit
        // and the 法規 label; negative values are kept.
        Assert.True(RuleCoach.TryParseComputedRequired("計算 1.25 ／ 規定 1.5", out var c, out var r));
        Assert.Equal((1.25, 1.5), (c, r));
        Assert.True(RuleCoach.TryParseComputedRequired("計算 -0.3 m / 法規 0.5", out c, out r));
        Assert.Equal((-0.3, 0.5), (c, r));
        // A null detail returns false and leaves both outputs at zero.
        Assert.False(RuleCoach.TryParseComputedRequired(null!, out c, out r));
        Assert.Equal((0.0, 0.0), (c, r));
    }

    [Fact]
    public void RuleCoach_CodePatternsMatchExactPrefixSuffixAndSubstring()
    {
        Assert.True(RuleCoach.CodeMatches("swc.wall.sliding", "swc.wall.sliding"));
        // Without a wildcard a pattern must equal the code, so a shorter prefix does not match.
        Assert.False(RuleCoach.CodeMatches("swc.wall", "swc.wall.sliding"));
        Assert.True(RuleCoach.CodeMatches("swc.wall.*", "swc.wall.sliding"));
        Assert.True(RuleCoach.CodeMatches("*.sliding", "swc.wall.sliding"));
        Assert.False(RuleCoach.CodeMatches("*.sliding", "swc.wall.overturning"));
        Assert.True(RuleCoach.CodeMatches("*wall*", "swc.wall.sliding"));
        // Wildcards can match any non-empty code, but a lone "*" does not match an empty one.
        Assert.True(RuleCoach.CodeMatches("**", "x"));
        Assert.False(RuleCoach.CodeMatches("*", ""));
    }

    [Fact]
    public void RulePack_ParsesSnakeCaseAndDetectsAgency()
    {
        var pack = RulePack.Parse(Pack);
        Assert.Equal("pack", pack.Name);
        Assert.Equal("0.2 m", pack.Rules[0].Steps[0].Step);
        // Only a minimum is given, so Max stays null.
        Assert.Equal((".depth_m", "ponds", 0.5), (pack.Ranges[0].PathSuffix, pack.Ranges[0].PathContains, pack.Ranges[0].Min!.Value));
        Assert.Null(pack.Ranges[0].Max);
        // Agency names come from the rule first and then from the range and memo; the repeated
        // second agency appears once.
        Assert.Equal(new[] { "臺北市政府工務局", "新北市政府" }, pack.AgencyNames());

        // The city prefix of an office name matches a location written with the other form of 臺.
        Assert.Equal("臺北市政府工務局", RuleCoach.DetectAgency(pack, "台北市大安區"));
        Assert.Equal("新北市政府", RuleCoach.DetectAgency(pack, "新北市政府旁"));
        Assert.Null(RuleCoach.DetectAgency(pack, "高雄市"));
        // A whitespace-only location detects no agency.
        Assert.Null(RuleCoach.DetectAgency(pack, " "));
    }

    [Fact]
    public void RuleCoach_AgencyFilterAppliesToRulesAndMemos()
    {
        // An empty agency list applies whatever is chosen, even nothing; a non-empty list needs a
        // chosen agency.
        Assert.True(RuleCoach.AgencyApplies(new string[0], null));
        Assert.False(RuleCoach.AgencyApplies(new[] { "新北市政府" }, null));
        // Matching works by city prefix in either direction and treats 臺 and 台 as the same
        // character.
        Assert.True(RuleCoach.AgencyApplies(new[] { "新北市政府" }, "新北市"));
        Assert.True(RuleCoach.AgencyApplies(new[] { "臺北市" }, "台北市政府工務局"));
        Assert.False(RuleCoach.AgencyApplies(new[] { "新北市政府" }, "桃園市"));

        var pack = RulePack.Parse(Pack);
        var none = System.Array.Empty<CheckRow>();
        var nums = System.Array.Empty<(string, string, double)>();
        // With no checks and no numbers only the memo can produce advice; the range rule has
        // nothing to test.
        var memo = Assert.Single(RuleCoach.Advise(pack, none, nums, "新北市政府"));
        Assert.Equal(("memo", "新北市政府", "bring the drainage permit"), (memo.Kind, memo.Title, memo.Body));
        // With no agency chosen every memo shows; another agency hides it.
        Assert.Single(RuleCoach.Advise(pack, none, nums, null));
        Assert.Empty(RuleCoach.Advise(pack, none, nums, "桃園市"));
    }

    [Fact]
    public void ScenarioEngine_GoverningSafetyFollowsResultKind()
    {
        var checks = System.Array.Empty<CheckRow>();
        JsonElement J(string s) => JsonDocument.Parse(s).RootElement;

        // With only a governing FS, the utilization comes from the 1.5 default requirement: 1.5 /
        // 1.8 ≈ 0.833. An explicit max_utilization replaces that value.
        Assert.Equal(("控制安全係數 FS", 1.8, 0.833), ScenarioAndTornadoEngine.ExtractGoverningSafetyAndUtilization(J("{\"governing_fs\":1.8}"), checks));
        Assert.Equal(("控制安全係數 FS", 1.8, 0.9), ScenarioAndTornadoEngine.ExtractGoverningSafetyAndUtilization(J("{\"governing_fs\":1.8,\"max_utilization\":0.9}"), checks));

        // The weakest slope governs, against its own required FS.
        var slopes = J("{\"swc\":{\"slopes\":[{\"name\":\"A\",\"min_fs\":1.2,\"governing\":{\"fs\":1.6}},{\"name\":\"B\",\"min_fs\":1.5,\"governing\":{\"fs\":1.25}}]}}");
        // Slope B has the lowest FS, and its utilization is its own requirement over its FS: 1.5 /
        // 1.25 = 1.2.
        Assert.Equal(("邊坡 FS（B）", 1.25, 1.2), ScenarioAndTornadoEngine.ExtractGoverningSafetyAndUtilization(slopes, checks));

        // The last routed event gives Qpre/Qpost and Qpost/Qpre.
        var routed = J("{\"outflow\":{\"routed\":[{\"pre_peak_cms\":9,\"result\":{\"peak_outflow_cms\":1}},{\"pre_peak_cms\":2.0,\"result\":{\"peak_outflow_cms\":1.6}}]}}");
        // Only the second event counts: 2.0 / 1.6 = 1.25 for the ratio, and 1.6 / 2.0 = 0.8 for
        // utilization.
        Assert.Equal(("洪峰削減控制比 Qpost/Qpre", 1.25, 0.8), ScenarioAndTornadoEngine.ExtractGoverningSafetyAndUtilization(routed, checks));

        // With no result and no checks the default composite FS of 1.5 is reported.
        Assert.Equal(("綜合安全係數 FS", 1.5, 0.67), ScenarioAndTornadoEngine.ExtractGoverningSafetyAndUtilization(null, checks));
    }

    [Fact]
    public void PlainDiagnostics_FlagsForbiddenJargon()
    {
        Assert.False(PlainDiagnosticTranslator.ContainsForbiddenJargon(null));
        Assert.False(PlainDiagnosticTranslator.ContainsForbiddenJargon("擋土牆底部往外滑"));
        // The literal token "nan" counts as jargon that must not reach the user.
        Assert.True(PlainDiagnosticTranslator.ContainsForbiddenJargon("result is nan"));
    }

    [Fact]
    public void Referral_ParsesSummaryAndRejectsUnsafeFields()
    {
        var records = string.Join(",", Enumerable.Range(0, 60).Select(i => $"{{\"month\":\"2025-{i % 12 + 1:00}\",\"seats\":1,\"credit_amount\":12.5}}"));
        // The code has spaces to trim, the share URL has a script scheme, and the currency is
        // lower case and padded. program_enabled is a string rather than a boolean, quoted_count
        // is fractional, and the record list starts with a bare number.
        var json = "{\"license_no\":\"L-1\",\"referral_code\":\" AB-12 \",\"share_url\":\"javascript:alert(1)\",\"currency\":\" usd \","
                 + "\"eligible\":true,\"program_enabled\":\"true\",\"referee_rate_off\":0.1,"
                 + "\"stats\":{\"quoted_count\":2.5,\"pending_seats\":3,\"available_credit\":100.25},"
                 + "\"recent_records\":[1," + records + "]}";
        var s = ReferralSummary.Parse(JsonDocument.Parse(json).RootElement);

        // The code is trimmed, the script URL becomes null and the currency is upper-cased.
        Assert.Equal(("L-1", "AB-12", (string?)null, "USD"), (s.LicenseNo, s.Code, s.ShareUrl, s.Currency));
        Assert.True(s.Eligible);
        // The string "true" does not count as an enabled program.
        Assert.False(s.ProgramEnabled);
        Assert.Equal(0.1, s.RefereeRateOff);
        Assert.Null(s.LockDays);
        // A fractional count falls back to 0.
        Assert.Equal((0L, 3L, 100.25m), (s.QuotedCount, s.PendingSeats, s.AvailableCredit));
        // Sixty records plus one non-object entry are cut down to fifty.
        Assert.Equal(50, s.Records.Count);
        Assert.Equal(12.5m, s.Records[0].Amount);

        // A lower-case code is rejected, an https URL is kept, and an unaccepted currency falls
        // back to TWD.
        var lower = ReferralSummary.Parse(JsonDocument.Parse("{\"referral_code\":\"ab12\",\"share_url\":\"https://x.test/r\",\"currency\":\"EURO\"}").RootElement);
        Assert.Equal(((string?)null, "https://x.test/r", "TWD"), (lower.Code, lower.ShareUrl, lower.Currency));
    }

    [Fact]
    public void ScenarioEngine_SlopeRebarFollowsEachSlopesOwnConcrete()
    {
        // Two slopes with a 10 m profile: each adds 10 × 15 × 0.12 = 18 m³ of concrete and 18 × 0.06 = 1.08 t of rebar.
        var wj = System.Text.Json.Nodes.JsonNode.Parse(
            "{\"swc\":{\"slopes\":[{\"profile\":[[0.0,10.0],[10.0,12.0]]},{\"profile\":[[0.0,10.0],[10.0,12.0]]}]}}");
        var s = ScenarioAndTornadoEngine.ExtractSnapshot("A", "a", null, System.Array.Empty<CheckRow>(), wj);
        // Two slopes at 18 m³ each give 36 m³, and 2 × 1.08 gives 2.16 t of rebar.
        Assert.Equal(36.0, s.ConcreteM3, 6);
        Assert.Equal(2.16, s.RebarTon, 6);
    }
}
