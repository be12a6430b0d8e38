/*
 * Exercises the parameter-editing helpers through their static entry points and checks the values
 * they return. It covers quick-reference lookup by path and unit, group labels, command-palette
 * parsing, perspective codes, range hints, expression input, change-comparison verdicts and the
 * raft-pump sizing wizard. Every test is independent. The only call made to change state before a
 * check is SetPerspective.
 */
using System;
using System.Linq;
using HydroStudio;
using Xunit;

namespace HydroStudio.Tests;

public class ParamsTests
{
    // Quick references: a field's path and unit pick its typical-value list.
    [Fact]
    public void QuickRefResolvesManningForChannelRoughness()
    {
        // The two-argument call gives only a path ending in "n" and no unit, and that is enough to
        // pick the roughness list.
        var cat = QuickRefCatalog.Resolve("swc.ditches.0.n", "");
        // Assert.Same checks reference identity, so Resolve must return the shared ManningN
        // instance and not an equal copy.
        Assert.Same(QuickRefCatalog.ManningN, cat);
        Assert.Contains(cat!.Options, o => o.Value == 0.013);
    }

    /// <summary>
    /// The second case is the same path that resolves to ManningN above, so its null here comes
    /// from the integer flag alone.
    /// </summary>
    [Theory]
    [InlineData("geotech.spt.0.n", "")]          // a blow count, not roughness
    [InlineData("swc.ditches.0.n", "")]           // integer fields never get a list
    [InlineData("", "")]
    public void QuickRefSkipsCountsIntegersAndBlankPaths(string path, string unit)
    {
        // The integer flag is derived from the path prefix. Only the "swc." case is passed as an
        // integer, so the SPT path and the empty path must return null on their own.
        bool isInteger = path.StartsWith("swc.");
        Assert.Null(QuickRefCatalog.Resolve(path, unit, isInteger));
    }

    [Fact]
    public void QuickRefTellsRunoffCFromCohesion()
    {
        // The same trailing "c" resolves to the runoff-coefficient list under outflow.catchment
        // with no unit, but to a soil preset under a slope layer given in kPa.
        Assert.Same(QuickRefCatalog.RunoffC, QuickRefCatalog.Resolve("outflow.catchment.c", ""));
        var soil = QuickRefCatalog.Resolve("swc.slopes.0.layers.1.c", "kPa");
        Assert.NotNull(soil);
        Assert.True(soil!.IsSoilPreset);
        Assert.Equal("soil_c", soil.Key);
        // Soil options carry the whole group for a group apply, and the value is the target part.
        var first = soil.Options[0];
        // Each soil option's SoilGroup has four entries, and its "c" entry equals the option's
        // Value. One pick can fill the whole group while the clicked field takes Value.
        Assert.Equal(first.Value, first.SoilGroup!["c"]);
        Assert.Equal(4, first.SoilGroup.Count);
    }

    [Fact]
    public void QuickRefUnitGatesKsAndEc()
    {
        // The same ks path resolves under mm/h but not under cm/s. An ec field given in kgf/cm2
        // gets no list at all.
        Assert.Same(QuickRefCatalog.SoilKs, QuickRefCatalog.Resolve("infiltration.ks", "mm/h"));
        Assert.Null(QuickRefCatalog.Resolve("infiltration.ks", "cm/s"));
        Assert.Null(QuickRefCatalog.Resolve("wall.ec", "kgf/cm2"));
    }

    // Parameter labels: group names fall back to field labels, list indices read 1-based.
    [Fact]
    public void GroupLabelsMergeBothTables()
    {
        // GroupLabelTri looks a key up in both label tables. A key found in neither comes back
        // unchanged as its label, as the third assert shows for Zh.
        Assert.Equal("Basins", ParamBuilder.GroupLabelTri("basins").En);
        Assert.Equal("断面定義", ParamBuilder.GroupLabelTri("section_definition").Zh);
        Assert.Equal("no_such_key", ParamBuilder.GroupLabelTri("no_such_key").Zh);
    }

    // Command palette: "phi = 30" searches phi and assigns 30.
    [Theory]
    [InlineData("phi = 30", "phi", "30")]
    [InlineData("大底厚度＝1.2", "大底厚度", "1.2")]
    [InlineData("=5", "=5", null)]
    [InlineData("manning", "manning", null)]
    public void PaletteSplitsQueryAndInlineAssignment(string raw, string query, string? assign)
    {
        // The full-width equals sign splits the same way as ASCII "=". When "=" comes first there
        // is no query before it, so the whole text stays the query and no assignment is returned.
        var (q, a) = ParamAliasCatalog.SplitQueryAndInlineAssignment(raw);
        Assert.Equal(query, q);
        Assert.Equal(assign, a);
    }

    // Perspectives: codes round-trip, unknown codes fall back to the full expert view.
    [Fact]
    public void PerspectiveCodesRoundTrip()
    {
        Assert.Equal(ProjectPerspectiveKind.Custom, ProjectPerspectiveManager.ParseCode("CUSTOM"));
        // An unrecognised code falls back to FullExpert instead of throwing.
        Assert.Equal(ProjectPerspectiveKind.FullExpert, ProjectPerspectiveManager.ParseCode("nonsense"));
        var kind = ProjectPerspectiveKind.HillsideSwc;
        // ToCode and ParseCode must be inverses, so a code written by one reads back as the same
        // kind.
        Assert.Equal(kind, ProjectPerspectiveManager.ParseCode(ProjectPerspectiveManager.ToCode(kind)));
    }

    [Fact]
    public void FullExpertShowsEveryPath()
    {
        // The perspective is set first because ShouldShowPath answers for the current one. Under
        // FullExpert, a 2D grid path shows even with includeNonEmptyProtection false.
        ProjectPerspectiveManager.SetPerspective(ProjectPerspectiveKind.FullExpert);
        Assert.True(ProjectPerspectiveManager.ShouldShowPath("flood2d.grid.cell_m", includeNonEmptyProtection: false));
    }

    // Range advice: integers and non-finite values never get a hint.
    [Fact]
    public void RangeAdvisorSkipsIntegersAndNaN()
    {
        // An empty string means no hint. A Manning n of 5 is out of range and draws a message, but
        // the same 5 flagged as an integer returns empty.
        Assert.Equal("", EngineeringRangeAdvisor.CheckSoftWarning("section.manning_n", "", double.NaN));
        Assert.Equal("", EngineeringRangeAdvisor.CheckSoftWarning("section.manning_n", "", 5, isInteger: true));
        Assert.NotEqual("", EngineeringRangeAdvisor.CheckSoftWarning("section.manning_n", "", 5));
    }

    // Engineering input: expressions evaluate, garbage is refused with a message.
    [Fact]
    public void EngineeringInputEvaluatesExpressionsAndRejectsText()
    {
        // The arguments are text, unit and flag, then the value, an is-expression flag and an
        // error message. "2*3+1" gives 7 by precedence (2*3 first), and expr reports that the
        // input was an expression rather than a plain number.
        Assert.True(EngineeringInput.TryEvaluate("2*3+1", "", false, out double v, out bool expr, out _));
        Assert.Equal(7, v, 9);
        Assert.True(expr);
        // On failure TryEvaluate returns false and still fills the error text the UI shows.
        Assert.False(EngineeringInput.TryEvaluate("abc", "", false, out _, out _, out string err));
        Assert.NotEmpty(err);
    }

    // Change compare: a revised wall that only lowers its concrete strength is an amethyst (intrinsic) diff.
    [Fact]
    public void ChangeCompareFlagsIntrinsicWallChanges()
    {
        // The two projects differ only in fc_kgf_cm2 (280 against 210); the section height of 6.0
        // is equal.
        var a = System.Text.Json.Nodes.JsonNode.Parse(@"{""swc"":{""walls"":[{""name"":""W1"",""section"":{""height_m"":6.0},""material"":{""fc_kgf_cm2"":280}}]}}")!;
        var b = System.Text.Json.Nodes.JsonNode.Parse(@"{""swc"":{""walls"":[{""name"":""W1"",""section"":{""height_m"":6.0},""material"":{""fc_kgf_cm2"":210}}]}}")!;
        var res = ChangeCompareRules.Compare(a, b, null, null);
        // The diff is keyed by a facility label made from the wall's type label and its name. The
        // value text reads "old → new".
        Assert.Contains("280 → 210", res.IntrinsicAmethystDiffs["擋土牆 W1"]);
        // Only one row is changed, so the unchanged height produces no changed row of its own.
        Assert.Single(res.Rows, r => !r.Unchanged);
    }

    [Fact]
    public void ChangeCompareJudgesAddedAndRemovedFacilities()
    {
        // Facilities are matched by name, not by index. D2 moves from index 1 to index 0 and must
        // still count as unchanged.
        var a = System.Text.Json.Nodes.JsonNode.Parse(@"{""swc"":{""ditches"":[{""name"":""D1""},{""name"":""D2""}]}}")!;
        var b = System.Text.Json.Nodes.JsonNode.Parse(@"{""swc"":{""ditches"":[{""name"":""D2""},{""name"":""D3""}]}}")!;
        var rows = ChangeCompareRules.Compare(a, b, null, null).Rows;
        // D1 exists only before and gets the deletion verdict; D3 exists only after and gets the
        // addition verdict.
        Assert.Contains(rows, r => r.Item == "排水溝「D1」" && r.Verdict == "🔴 應辦變更設計（刪除設施項目）");
        Assert.Contains(rows, r => r.Item == "排水溝「D3」" && r.Verdict == "🔴 應辦變更設計（新增設施項目）");
        Assert.DoesNotContain(rows, r => r.Item == "排水溝「D2」" && !r.Unchanged);
    }

    /// <summary>
    /// The mark is the verdict's first emoji. For length, 100→120 is exactly +20 % (🟢) and 121 is
    /// +21 % (🔴). For width, 1.0→0.9 is −10 % (🟡) and 0.89 is −11 % (🔴). For plan area, 2.0→2.1 is
    /// +5 % (🔴), 1.7 is −15 % (🟢) and 1.5 is −25 % (🔴).
    /// </summary>
    [Theory]
    [InlineData("length_m", false, 100, 120, "🟢")]   // quantity exactly +20 % stays waived
    [InlineData("length_m", false, 100, 121, "🔴")]
    [InlineData("width", false, 1.0, 0.9, "🟡")]        // section −10 % is the edge
    [InlineData("width", false, 1.0, 0.89, "🔴")]
    [InlineData("area_ha", true, 2.0, 2.1, "🔴")]       // any enlargement of the plan area
    [InlineData("area_ha", true, 2.0, 1.7, "🟢")]
    [InlineData("area_ha", true, 2.0, 1.5, "🔴")]       // reduced by more than 20 %
    [InlineData("slope", false, 0.01, 0.02, "🔵")]
    public void ChangeCompareAppliesArticle19Limits(string key, bool projectLevel, double x, double y, string mark)
    {
        var row = ChangeCompareRules.Judge("c", "i", "f", key, projectLevel, x, y);
        Assert.StartsWith(mark, row.Verdict);
    }

    // Raft-pump wizard: chamber volumes under the girders, capped LID credit, pumps sized to the ordinance.
    private static RaftPumpInputs RaftInputs() => new()
    {
        SiteHa = 0.35, AllowCmsPerHa = 0.078, DesignReturnPeriod = 50, LidPavingM3 = 35, LidTankM3 = 60,
        Chambers =
        [
            new RaftChamber { AreaM2 = 180, Deduct = 0.1, BottomEl = -12.5, SoffitEl = -10, GirderM = 0.9, VentM = 0.1 },
            new RaftChamber { AreaM2 = 420, Deduct = 0.1, BottomEl = -12.2, SoffitEl = -10, GirderM = 0.9, VentM = 0.1 },
        ],
    };

    [Fact]
    public void RaftPumpSizesVolumesCreditAndPumps()
    {
        // Expected raft volume is 180·0.9·1.2 + 420·0.9·0.9 = 194.4 + 340.2 = 534.6 m³. The LID
        // credit is 35 + 60·0.5 = 65, capped at 0.3·534.6 = 160.38, so 65 is credited. The allowed
        // outflow is 0.35 ha × 0.078 = 0.0273 cms.
        var r = RaftPumpSizing.Compute(RaftInputs());
        Assert.True(r.Valid);
        Assert.Equal(180 * 0.9 * 1.2 + 420 * 0.9 * 0.9, r.RaftVolume, 6);
        Assert.Equal(35 + 60 * 0.5, r.LidRaw, 6);
        Assert.Equal(Math.Min(r.LidRaw, 0.3 * r.RaftVolume), r.LidCredited, 6);
        Assert.Equal(1, r.Duty);                        // 0.0273 cms fits one pump
        // The 1e-9 tolerance absorbs floating-point rounding when a peak lands exactly on the
        // allowed outflow.
        Assert.All(r.Evals, e => Assert.True(e.OutflowPeak <= r.AllowCms + 1e-9));
        Assert.Contains(r.Evals, e => e.ReturnPeriod == 50);
    }

    [Fact]
    public void RaftPumpFlagsOvertoppingAndBadInputs()
    {
        var small = RaftInputs();
        // Shrinking every chamber to 5 m² leaves too little storage, so the design case overtops
        // and fails.
        foreach (var c in small.Chambers) c.AreaM2 = 5;
        var r = RaftPumpSizing.Compute(small);
        Assert.True(r.Design!.Overtopped);
        Assert.False(r.Design.Pass);

        var bad = RaftInputs();
        // A zero site area makes the whole result invalid instead of yielding numbers.
        bad.SiteHa = 0;
        Assert.False(RaftPumpSizing.Compute(bad).Valid);
        var shallow = RaftInputs();
        // Raising the first soffit to −11.5 leaves 1.0 m above the −12.5 bottom. That span holds
        // no more than the 0.9 m girder plus the 0.1 m vent, and the sizing reports insufficient
        // depth.
        shallow.Chambers[0].SoffitEl = -11.5;
        Assert.True(RaftPumpSizing.Compute(shallow).DepthInsufficient);
    }
}
