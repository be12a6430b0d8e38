using HydroStudio;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>Section page logic that runs without WPF: the SWCC card's USDA texture choice and curves.</summary>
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
