/*
 * Checks the raft-chamber pump sizing on a two-chamber layout, once for a design expected to pass
 * and once with a tight outflow allowance that must fail the drawdown. It also writes a plain box
 * as an OBJ file, imports it through the BIM import, and checks that a 1.75 m figure mesh and one
 * skirt mesh are added beside it.
 */
using System.Text;
using HydroStudio;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>The raft-pump check and the BIM import's added figure and skirt.</summary>
public class DialogFixesTests
{
    /// <summary>
    /// Every chamber shares area, deduction, soffit, girder and vent values and differs only in
    /// name and bottom level, so the bottom-to-soffit gap is 4 m for A (−6 to −2) and 3.5 m for B.
    /// </summary>
    private static RaftChamber Chamber(string name, double bottom) =>
        new() { Name = name, AreaM2 = 300, Deduct = 0.1, BottomEl = bottom, SoffitEl = -2, GirderM = 0.6, VentM = 0.1 };

    [Fact]
    public void RaftPump_SoundDesignDrainsInHoursAndPasses()
    {
        // The second chamber's floor stands higher: once it has drained, its level difference to
        // the sump can move no water and must not keep the routing "wet".
        var x = new RaftPumpInputs { Chambers = { Chamber("A", -6), Chamber("B", -5.5) } };
        var r = RaftPumpSizing.Compute(x);
        Assert.True(r.Valid);
        // The 0.5 h floor catches a drawdown reported as near zero, and the ceiling is the inputs'
        // own limit.
        Assert.All(r.Evals, e => Assert.InRange(e.DrawdownHr, 0.5, x.MaxDrawdownHr));
        Assert.True(r.Design!.Pass);
    }

    [Fact]
    public void RaftPump_TooFewPumpsStillFailsTheDrawdown()
    {
        // Same two chambers, but with a small allowed outflow per hectare and a 6 h limit the
        // sized design must report a drawdown failure.
        var x = new RaftPumpInputs { Chambers = { Chamber("A", -6), Chamber("B", -5.5) }, AllowCmsPerHa = 0.005, MaxDrawdownHr = 6 };
        var r = RaftPumpSizing.Compute(x);
        Assert.True(r.Design!.DrawdownFail);
    }

    [Fact]
    public void BimImport_AddsScaleFigureAndFoundationSkirt()
    {
        // A unique temporary name keeps repeated runs from reading each other's file, and the
        // finally block deletes it.
        string path = Path.Combine(Path.GetTempPath(), "hy_bim_" + Guid.NewGuid().ToString("N") + ".obj");
        // Eight vertices of a 10 × 6 × 8 box (x 0–10, y 0–6, z 0–8) and six quad faces using OBJ's
        // 1-based vertex indices.
        File.WriteAllText(path, "o 建築\nv 0 0 0\nv 10 0 0\nv 10 0 8\nv 0 0 8\nv 0 6 0\nv 10 6 0\nv 10 6 8\nv 0 6 8\n"
            + "f 1 2 3 4\nf 5 6 7 8\nf 1 2 6 5\nf 2 3 7 6\nf 3 4 8 7\nf 4 1 5 8\n", Encoding.UTF8);
        try
        {
            // The last argument is a ground-height function of (e, n) that equals 112 at the given
            // northing and rises 0.2 per metre north of it.
            var r = TacticalBimAlignAndClashManager.ImportAndAlignExternalBim(path, 254320.5, 2681450.25, 112, (e, n) => 112 + (n - 2681450.25) * 0.2);
            var figure = Assert.Single(r.TacticalMeshes, m => m.Name.Contains("1.75m", StringComparison.Ordinal));
            // RelativeVertices is a flat x, y, z list, so index 3·i + 2 picks each vertex's z.
            var z = Enumerable.Range(0, figure.RelativeVertices.Length / 3).Select(i => figure.RelativeVertices[3 * i + 2]).ToList();
            // The figure's z span must be 1.75, checked to three decimals.
            Assert.Equal(1.75, z.Max() - z.Min(), 3);
            Assert.Single(r.TacticalMeshes, m => m.Name.Contains("基礎護裙", StringComparison.Ordinal));
        }
        finally { File.Delete(path); }
    }
}
