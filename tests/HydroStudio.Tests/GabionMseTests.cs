/*
 * Runs a small project with one two-tier gabion wall and one MSE wall through the core and reads
 * the swc results. It checks the gabion's cages, load cases and interfaces, the MSE reinforcement
 * levels and forces, the triangular base pressure once the resultant leaves the middle third, and
 * the effect of a surcharge. The case labels are also checked in the UI's English and Japanese
 * wording.
 */
using System.Text.Json;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>A run's gabion and MSE wall results, in the shapes that the section list and
/// SectionView.LoadGabion / LoadMse read.</summary>
public class GabionMseTests
{
    /// <summary>
    /// The gabion has a 2 m base tier and a 1.5 m tier set back 0.5 m, with kh 0.1. The MSE wall is
    /// 6 m high with 4.2 m length, 0.6 m spacing and 0.8 m embedment; later tests alter these lines
    /// by text replacement.
    /// </summary>
    private const string Project = "[project]\nname = \"Walls\"\n\n"
        + "[[swc.gabion_walls]]\nname = \"G1\"\nkh = 0.1\n"
        + "tiers = [{ width_m = 2.0, height_m = 1.0 }, { width_m = 1.5, height_m = 1.0, setback_m = 0.5 }]\n\n"
        + "[[swc.mse_walls]]\nname = \"M1\"\nheight_m = 6.0\nlength_m = 4.2\nspacing_m = 0.6\nembed_m = 0.8\n";

    /// <summary>
    /// The swc results are cloned because both the run and its document are disposed on return.
    /// </summary>
    private static JsonElement Swc(string toml)
    {
        using var run = Native.PrepareRun(toml, ".", null);
        using var doc = JsonDocument.Parse(run.TakeJson());
        return doc.RootElement.GetProperty("results").GetProperty("swc").Clone();
    }

    [Fact]
    public void Run_GivesGabionCasesAndMseDesign()
    {
        var swc = Swc(Project);
        var g = swc.GetProperty("gabion_walls")[0];
        Assert.Equal(2, g.GetProperty("geometry").GetProperty("cages").GetArrayLength());
        var cases = g.GetProperty("cases");
        // The two cases come in a fixed order, and the tests below index them: 0 is the normal
        // case and 1 the seismic case.
        Assert.Equal(new[] { "常時", "地震" }, cases.EnumerateArray().Select(c => c.GetProperty("case").GetString()));
        // Each tier above the base has one interface, and the seismic case is the less safe one.
        Assert.Equal(1, cases[0].GetProperty("interfaces").GetArrayLength());
        double FsSliding(JsonElement c) => c.GetProperty("base").GetProperty("fs_sliding").GetDouble();
        Assert.True(FsSliding(cases[1]) < FsSliding(cases[0]));
        // The section list's entry and the drawing's title give the case in the UI's language.
        var saved = UiI18n.CurrentLanguage;
        try
        {
            UiI18n.CurrentLanguage = "en";
            Assert.Equal("Gabion wall: G1 (Normal)", NewFeaturesText.GabionItem("G1", cases[0].GetProperty("case").GetString()!));
            UiI18n.CurrentLanguage = "ja";
            Assert.Equal("かご枠擁壁 G1（地震時）", NewFeaturesText.GabionTitle("G1", cases[1].GetProperty("case").GetString()!));
        }
        finally { UiI18n.CurrentLanguage = saved; }

        var m = swc.GetProperty("mse_walls")[0].GetProperty("design");
        Assert.Equal(10, m.GetProperty("levels").GetArrayLength());  // 6 m at 0.6 m spacing
        Assert.Equal(0.8, m.GetProperty("embed_m").GetDouble());
        // The expected 2.1 is half of length_m 4.2.
        Assert.Equal(2.1, m.GetProperty("external").GetProperty("forces").GetProperty("v1_x").GetDouble(), 6);
        Assert.Contains(m.GetProperty("checks").EnumerateArray(), c => c.GetProperty("item").GetString() == "第 1 層 抗拉");
    }

    [Fact]
    public void PastTheMiddleThird_BasePressureIsTheTriangleAndNeverNegative()
    {
        // The seismic case's resultant and the short MSE mass's lie past B/6: the pressure is a triangle over 3·(B/2 − |e|).
        var swc = Swc(Project.Replace("kh = 0.1", "kh = 0.1\nsurcharge_kpa = 20.0").Replace("length_m = 4.2", "length_m = 2.6"));
        // Case 1 is the seismic case, made heavier here by a 20 kPa surcharge.
        var a = swc.GetProperty("gabion_walls")[0].GetProperty("cases")[1].GetProperty("base").GetProperty("analysis");
        double w = a.GetProperty("normal_kn").GetDouble(), b = a.GetProperty("width_m").GetDouble(), e = Math.Abs(a.GetProperty("eccentricity_m").GetDouble());
        Assert.True(e > b / 6);
        // Example: W = 100 kN, B = 2 m, e = 0.5 m gives 200 / (3 · 0.5) ≈ 133.3 kPa, and the far
        // edge is 0 rather than negative.
        Assert.Equal(2 * w / (3 * (b / 2 - e)), a.GetProperty("q_max_kpa").GetDouble(), 1e-9);
        Assert.Equal(0.0, a.GetProperty("q_min_kpa").GetDouble());
        var m = swc.GetProperty("mse_walls")[0].GetProperty("design").GetProperty("external").GetProperty("combinations")[0];
        double me = m.GetProperty("e").GetDouble();
        Assert.True(me > 2.6 / 6);
        // The expected load is 19.0 · 6.0 · 2.6 divided by 3 · (1.3 − e), where 1.3 is half the
        // shortened 2.6 m length.
        Assert.Equal(2 * 19.0 * 6.0 * 2.6 / (3 * (1.3 - me)), m.GetProperty("sigma_v").GetDouble(), 1e-6);
    }

    [Fact]
    public void Surcharge_LowersSlidingSafetyAndCanFailTheChecks()
    {
        var light = Swc(Project);
        // An 80 kPa surcharge is added, and the normal case (index 0) is compared with and without
        // it.
        var heavy = Swc(Project.Replace("kh = 0.1", "kh = 0.1\nsurcharge_kpa = 80.0"));
        double Fs(JsonElement s) => s.GetProperty("gabion_walls")[0].GetProperty("cases")[0].GetProperty("base").GetProperty("fs_sliding").GetDouble();
        Assert.True(Fs(heavy) < Fs(light));
        bool AllPass(JsonElement s) => s.GetProperty("gabion_walls")[0].GetProperty("cases")[0].GetProperty("checks").EnumerateArray().All(c => c.GetProperty("pass").GetBoolean());
        // At least one check of the normal case must fail under the heavy surcharge.
        Assert.False(AllPass(heavy));
    }
}
