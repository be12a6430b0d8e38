using System.Text.Json;
using HydroStudio.Services;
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

    [Fact]
    public void SeismicWizardPlace_GivesLiquefactionTheLookupsSdsAndSms()
    {
        // What the reference wizard's ④ seismic apply writes (TryAccept) in an English project: the
        // place, Vs30 and fault distance in the content language, sds and sms unset.
        const string place = "county = \"Hsinchu County\"\ntownship = \"Zhubei City\"\nvs30 = 200.0\n"
            + "fault_distances = [{ fault = \"Hsinchu Fault\", r_km = 3.0 }]\n";
        using var look = JsonDocument.Parse(Native.Seismic("新竹縣", "竹北市", null, 200, "[{\"fault\":\"新竹斷層\",\"r_km\":3}]"));
        var sp = look.RootElement.GetProperty("spectrum");
        static List<double> Fl(string liq)
        {
            using var run = Native.PrepareRun("[project]\nname = \"L\"\n\n[geotech.liquefaction]\nmce = true\n" + liq
                + "\n[[geotech.boreholes]]\nname = \"BH-1\"\ngwt_m = 1.0\nlayers = [{ bottom_m = 10.0, gamma_t = 18.0, gamma_sat = 19.0 }]\n"
                + "tests = [{ depth_m = 3.0, n = 6, fc_pct = 10 }, { depth_m = 6.0, n = 10, fc_pct = 15 }]\n", ".", null);
            using var doc = JsonDocument.Parse(run.TakeJson());
            return doc.RootElement.GetProperty("checks").EnumerateArray().Where(c => Code(c).StartsWith("geotech.liquefaction.fl."))
                .Select(c => c.GetProperty("value").GetDouble()).ToList();
        }

        var fromPlace = Fl(place);
        Assert.Equal(4, fromPlace.Count);                                      // two tests, design and MCE
        Assert.All(fromPlace, fl => Assert.True(fl < 10));                     // an acceleration reached the CSR
        Assert.Equal(Fl(FormattableString.Invariant($"sds = {sp.GetProperty("sds").GetDouble()}\nsms = {sp.GetProperty("sms").GetDouble()}\n")), fromPlace);
    }

    [Fact]
    public void NamesThatPointAtNothing_FailTheRunInTheUiLanguage_AndAPileWithoutABoreholeTakesTheFirst()
    {
        // An upstream ditch, a pile's borehole and a profile's borehole that are not there; read as
        // the run button shows a failure.
        const string bh = "[[geotech.boreholes]]\nname = \"BH-1\"\nlayers = [{ bottom_m = 20.0, gamma_t = 18.0 }]\ntests = [{ depth_m = 3.0, n = 6 }]\n";
        static string Error(string toml)
        {
            using var run = Native.PrepareRun("[project]\nname = \"N\"\n\n" + toml, ".", null);
            using var doc = JsonDocument.Parse(run.TakeJson());
            return EngineService.ExtractError(doc.RootElement).FormatError("");
        }
        var errors = new[]
        {
            Error("[[swc.ditches]]\nname = \"D1\"\n\n[[swc.ditches]]\nname = \"D2\"\nfrom = [\"D1\", \"D9\"]\n"),
            Error(bh + "\n[[geotech.piles]]\nname = \"P1\"\nborehole = \"BH-7\"\n"),
            Error(bh + "\n[[geotech.profiles]]\nname = \"A-A\"\nboreholes = [\"BH-1\", \"BH-3\"]\n"),
        };
        var saved = UiI18n.CurrentLanguage;
        try
        {
            UiI18n.CurrentLanguage = "en";
            Assert.Equal(new[] { "System error: Drainage ditch D2: upstream ditch segment “D9” does not exist",
                                 "System error: Pile P1: borehole “BH-7” not found", "System error: Borehole “BH-3” not found" },
                         errors.Select(e => ProjectErrorText.Localize(OsErrorText.Describe(new InvalidOperationException(e)))));
        }
        finally { UiI18n.CurrentLanguage = saved; }

        // The demo's pile without its borehole name is computed on the first borehole, BH-1.
        double Lateral(List<JsonElement> cs) => cs.Single(c => Code(c) == "geotech.pile.lateral.normal").GetProperty("value").GetDouble();
        Assert.Equal(Lateral(Checks()), Lateral(Checks("{\"set\":{},\"unset\":[\"geotech.piles.0.borehole\"]}")));
    }
}
