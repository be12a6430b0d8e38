using System.Text.Json;
using HydroStudio;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>Section page logic that runs without WPF: the SWCC card's USDA texture choice and curves, the
/// core's words in English and Japanese, and the hatch legend.</summary>
public class SectionTests
{
    [Fact]
    public void UsdaTextureChoiceFindsTypedNames()
    {
        Assert.Equal("sandy_loam", UsdaSoilCatalog.Lookup("Sandy Loam")!.Key);
        Assert.Equal("sandy_loam", UsdaSoilCatalog.Lookup("sandy-loam")!.Key);
        Assert.Equal("silty_clay_loam", UsdaSoilCatalog.Lookup("SiltyClayLoam")!.Key);
        Assert.Equal("sand", UsdaSoilCatalog.Lookup(" 砂土 ")!.Key);
        Assert.Null(UsdaSoilCatalog.Lookup("gravel"));
        Assert.Null(UsdaSoilCatalog.Lookup("  "));
        Assert.Equal(12, UsdaSoilCatalog.TextureKeys.Distinct().Count());
    }

    [Fact]
    public void SwccVanGenuchtenCurveFallsWithSuction()
    {
        var loam = UsdaSoilCatalog.Lookup("loam")!;
        var (se0, th0, kr0) = UsdaSoilCatalog.Evaluate(0, loam.ThetaR, loam.ThetaS, loam.AlphaPerM, loam.VgN);
        Assert.Equal((1.0, loam.ThetaS, 1.0), (se0, th0, kr0));
        // Negative suction counts as saturated.
        Assert.Equal(1.0, UsdaSoilCatalog.Evaluate(-2, loam.ThetaR, loam.ThetaS, loam.AlphaPerM, loam.VgN).Se);

        var (se1, th1, kr1) = UsdaSoilCatalog.Evaluate(0.5, loam.ThetaR, loam.ThetaS, loam.AlphaPerM, loam.VgN);
        var (se2, th2, kr2) = UsdaSoilCatalog.Evaluate(5, loam.ThetaR, loam.ThetaS, loam.AlphaPerM, loam.VgN);
        double m = 1 - 1 / loam.VgN;
        Assert.Equal(Math.Pow(1 + Math.Pow(loam.AlphaPerM * 0.5, loam.VgN), -m), se1, 9);
        Assert.Equal(loam.ThetaR + (loam.ThetaS - loam.ThetaR) * se1, th1, 9);
        Assert.True(se2 < se1 && th2 < th1 && kr2 < kr1);
        Assert.True(kr1 <= se1 && kr2 >= 1e-5);
    }

    [Fact]
    public void CoreWordsReadInEnglishAndJapanese()
    {
        var saved = UiI18n.CurrentLanguage;
        try
        {
            // The slope search kind, a wall case, a check item and a scene clip description, whose
            // "{}" slots are themselves looked up; an unknown text stays as given.
            UiI18n.CurrentLanguage = "en";
            Assert.Equal($"Governing: Circular grid search (Bishop) characteristic FS = {1.5:0.000}", MwResultText.SlopeGoverningHead("圓弧格網搜尋", "Bishop", 1.5));
            Assert.Equal("Retaining wall W1 (Seismic)", MwResultText.WallTitle("W1", "", "地震時"));
            Assert.Equal("Layer 2 pull-out", CoreText.Pick("第 2 層 抗拔"));
            Assert.Equal("Detention pond P1 level routing, 10 minutes a second", CoreText.Pick("滯洪池 P1 水位演算，每秒 10 分鐘"));
            UiI18n.CurrentLanguage = "ja";
            Assert.Equal("砂防堰堤 D1：平常時", MwResultText.DamSectionTitle("D1", "平時", false));
            Assert.Equal("調整池水位（T=50 年）", CoreText.Pick("滯洪池水位（T=50 年）"));
            Assert.Equal("未登錄的文字", CoreText.Pick("未登錄的文字"));
        }
        finally { UiI18n.CurrentLanguage = saved; }
    }

    [Fact]
    public void HatchLegendLabelsEveryHatchKey()
    {
        // Read as Hatches.Label reads it (Hatches itself holds WPF brushes, which do not load here).
        using var doc = JsonDocument.Parse(Native.HatchLegend());
        var labels = doc.RootElement.GetProperty("items").EnumerateArray()
            .ToDictionary(i => i.GetProperty("key").GetString()!, i => i.GetProperty("label").GetString()!);
        Assert.All(Hatches.Keys, k => Assert.False(string.IsNullOrEmpty(labels.GetValueOrDefault(k)), k));
        Assert.Equal("蛇籠／石籠", labels["gabion"]);
    }

    [Fact]
    public void SwccGardnerAndClampedInputs()
    {
        var (se, th, kr) = UsdaSoilCatalog.Evaluate(2, 0.05, 0.40, 0.8, 1.5, isGardner: true);
        Assert.Equal(Math.Exp(-1.6), se, 12);
        Assert.Equal(se, kr, 12);
        Assert.Equal(0.05 + 0.35 * se, th, 12);
        // θs at or below θr is lifted to θr + 0.01, so θ stays between them.
        var (_, thc, _) = UsdaSoilCatalog.Evaluate(1, 0.30, 0.20, 1.0, 2.0);
        Assert.InRange(thc, 0.30, 0.31);
    }
}
