/*
 * Checks the map's pure helpers and one core run. It covers XYZ tile index and coordinate
 * conversion and template validation, the NLSC level-to-resolution ladder and overlay pixel
 * styling, DWG and DXF header sniffing, and the slope-layer hover text from a DEM run. It ends
 * with the sewer profile drag evaluation of slope, adverse grade and utility clashes.
 */
using System.IO;
using System.Text;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>Map: tile math, basemap settings, CAD file sniffing and the sewer live-drag solver.</summary>
public class MapTests
{
    [Fact]
    public void XyzTileMath_FollowsWebMercatorGrid()
    {
        // At zoom 1 the grid is 2 × 2, and longitude 0 and latitude 0 both fall on index 1.
        Assert.Equal(1, XyzBasemap.LonToX(0, 1));
        Assert.Equal(1, XyzBasemap.LatToY(0, 1));
        Assert.Equal(0, XyzBasemap.LatToY(60, 1));            // north gives the smaller row
        // Zoom 3 has 8 columns starting at −180°, and row 4 of 8 starts at the equator.
        Assert.Equal(-180.0, XyzBasemap.XToLon(0, 3));
        Assert.Equal(0.0, XyzBasemap.YToLat(4, 3), 9);
    }

    [Fact]
    public void XyzValidate_RejectsBadTemplates()
    {
        // Null means valid. The others are rejected for a non-http scheme, a missing {y}, a blank
        // attribution and a maximum zoom of 23.
        Assert.Null(XyzBasemap.Validate("https://t.example/{z}/{x}/{y}.png", "© src", 19));
        Assert.NotNull(XyzBasemap.Validate("ftp://t.example/{z}/{x}/{y}.png", "© src", 19));
        Assert.NotNull(XyzBasemap.Validate("https://t.example/{z}/{x}.png", "© src", 19));
        Assert.NotNull(XyzBasemap.Validate("https://t.example/{z}/{x}/{y}.png", " ", 19));
        Assert.NotNull(XyzBasemap.Validate("https://t.example/{z}/{x}/{y}.png", "© src", 23));
    }

    [Fact]
    public void NlscLevels_HalveResolutionAndClamp()
    {
        // Level 0 is 2048 and each level halves it: 2048 / 2⁵ = 64. LevelFor inverts this and
        // clamps at MaxLevel and 0.
        Assert.Equal(2048.0, NlscBasemap.Resolution(0));
        Assert.Equal(64.0, NlscBasemap.Resolution(5));
        Assert.Equal(5, NlscBasemap.LevelFor(NlscBasemap.Resolution(5)));
        Assert.Equal(NlscBasemap.MaxLevel, NlscBasemap.LevelFor(0.0001));
        Assert.Equal(0, NlscBasemap.LevelFor(1e6));
    }

    [Fact]
    public void NlscOverlayStyle_MakesWhiteClearAndScalesAlpha()
    {
        // Two RGBA pixels: the near-white one gets alpha 0, and the other's alpha 200 is scaled by
        // 0.5 to 100.
        byte[] px = { 250, 250, 250, 255, 10, 20, 30, 200 };
        NlscBasemap.StylePixels(px, 0.5, transparentWhite: true);
        Assert.Equal(0, px[3]);
        Assert.Equal(100, px[7]);
        byte[] keep = { 250, 250, 250, 255 };
        // Without transparentWhite, the same near-white pixel keeps full alpha at scale 1.
        NlscBasemap.StylePixels(keep, 1, transparentWhite: false);
        Assert.Equal(255, keep[3]);
    }

    [Fact]
    public void DwgGuide_SniffsDwgAndBinaryDxfHeaders()
    {
        string dir = Directory.CreateTempSubdirectory("maptests").FullName;
        try
        {
            string dwg = Path.Combine(dir, "a.dwg"), bin = Path.Combine(dir, "b.dxf"), txt = Path.Combine(dir, "c.dxf");
            // The DWG header's leading version code is read back, and the binary DXF is recognised
            // by its sentinel line. Plain-text DXF is neither and gets no guide.
            File.WriteAllBytes(dwg, Encoding.ASCII.GetBytes("AC1027\0\0\0\0\0\0"));
            File.WriteAllBytes(bin, Encoding.ASCII.GetBytes("AutoCAD Binary DXF\r\n\u001a\0"));
            File.WriteAllText(txt, "0\nSECTION\n");
            var d = DwgTransferGuide.InspectFile(dwg);
            Assert.True(d.IsDwg);
            Assert.Equal("AC1027", d.VersionCode);
            Assert.Equal("AutoCAD 2013", d.ReleaseName);
            Assert.True(DwgTransferGuide.InspectFile(bin).IsBinaryDxf);
            var t = DwgTransferGuide.InspectFile(txt);
            Assert.False(t.IsDwg || t.IsBinaryDxf);
            Assert.Equal("", t.Guide);
            // Without a converter installed the DWG is not converted and the guide explains why.
            Assert.False(DwgTransferGuide.TryAutoConvertWithOda(dwg, out var converted, out var error));
            Assert.Null(converted);
            Assert.NotEqual("", error);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void SlopeLayer_HoverGivesTheHillBlockClassOfTheDem()
    {
        string dir = RunSceneMapTests.TempDir();
        // A plane falling dz per 5 m cell to the south, 10 m blocks, 1 m contours: block 2-2's east and
        // west sides cross 2·dz contours each, S = n·π·Δh / (8·L).
        string Hover(int dz)
        {
            // An 8 × 6 grid of 5 m cells (40 m × 30 m); row r holds 20 + (5 − r)·dz, so the first
            // (northern) row is highest.
            File.WriteAllText(Path.Combine(dir, "plane.asc"), "ncols 8\nnrows 6\nxllcorner 1000\nyllcorner 2000\ncellsize 5\n"
                + string.Join("\n", Enumerable.Range(0, 6).Select(r => string.Join(" ", Enumerable.Repeat(20 + (5 - r) * dz, 8)))));
            var slope = RunSceneMapTests.Run("[terrain]\ndem_asc = \"plane.asc\"\ncontour_interval_m = 1.0\nslope_analysis = { cell_m = 10.0, scheme = \"swc\" }\n", dir)
                .GetProperty("map").GetProperty("slope");
            Assert.Equal(10.0, slope.GetProperty("cell").GetDouble());
            var c = slope.GetProperty("cells").EnumerateArray().Single(x => x[5].GetString() == "2-2");
            // The block's first two entries are its origin at 1010, 2010, one 10 m block in from
            // the grid's corner.
            Assert.Equal((1010.0, 2010.0), (c[0].GetDouble(), c[1].GetDouble()));
            // The class index in the cell is 1-based, hence the −1.
            string cls = slope.GetProperty("classes")[c[2].GetInt32() - 1].GetProperty("name").GetString()!;
            return MapViewText.HoverSlopeCell(c[5].GetString()!, c[4].GetInt32(), c[3].GetDouble(), cls);
        }
        // For dz = 1: n = 4, Δh = 1 and L = 10 give 4π/80 ≈ 0.1571, that is 15.71%. For dz = 2, n
        // = 8 doubles it to 31.42%.
        Assert.Equal(MapViewText.HoverSlopeCell("2-2", 4, 15.71, "三級坡"), Hover(1));
        Assert.Equal(MapViewText.HoverSlopeCell("2-2", 8, 31.42, "四級坡"), Hover(2));
    }

    /// <summary>
    /// All nodes share a 0.4 m pipe, so only station, invert and ground vary.
    /// </summary>
    private static ProfileDraggableNode Node(int i, double sta, double invert, double ground) =>
        new() { Index = i, NodeId = "MH" + i, StationM = sta, InvertOrGradeElevM = invert, GroundElevM = ground, PipeDiameterM = 0.4 };

    [Fact]
    public void SewerLiveDrag_RatesSlopeCoverAndClearance()
    {
        // A 0.4 m pipe at slope 0.005 runs full at about 1.17 m/s; a zero slope gives 0.
        Assert.Equal(1.17, SewerProfileLiveSolver.ComputeFullPipeVelocity(0.4, 0.005), 2);
        Assert.Equal(0, SewerProfileLiveSolver.ComputeFullPipeVelocity(0.4, 0));

        // Three manholes 40 m apart whose inverts fall 0.2 m each, under 13 m ground.
        var nodes = new[] { Node(0, 0, 10.0, 13.0), Node(1, 40, 9.8, 13.0), Node(2, 80, 9.6, 13.0) };
        var ok = SewerProfileLiveSolver.EvaluateNodeDrag(nodes, 1, 9.8);
        // (10.0 − 9.8) / 40 = 0.005, which rates green.
        Assert.Equal(0.005, ok.UpstreamSlope!.Value, 6);
        Assert.Equal(TrafficLightStatus.Green, ok.Light);

        // Raising the middle invert above the upstream one makes the incoming pipe adverse.
        Assert.Equal(TrafficLightStatus.Red, SewerProfileLiveSolver.EvaluateNodeDrag(nodes, 1, 10.1).Light);
        // A utility crossing right at the pipe collides.
        var clash = SewerProfileLiveSolver.EvaluateNodeDrag(nodes, 1, 9.8,
            new[] { new CrossingUtilityObstacle("water", 20, 10.1, 0.2) });
        // The crossing sits at station 20, midway along the pipe from node 0 to the dragged node,
        // and its name is reported.
        Assert.Equal(TrafficLightStatus.Red, clash.Light);
        Assert.Equal("water", clash.CollidingUtilityName);
        // An index outside the list is reported, not thrown.
        Assert.Equal(TrafficLightStatus.Green, SewerProfileLiveSolver.EvaluateNodeDrag(nodes, 5, 9.8).Light);
    }
}
