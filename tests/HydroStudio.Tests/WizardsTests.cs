/*
 * Tests the static helpers of ScratchpadManager: folder containment and deletion, drop-file
 * filtering, the TWD97 TM2 projection, TOML path quoting, tool export fallback, page routing and
 * CSV classification. The constructor points the static RootOverride at a per-instance folder and
 * Dispose clears it again. Pad creates a session folder that holds a scratch.toml.
 */
using System;
using System.IO;
using HydroStudio;
using Xunit;

namespace HydroStudio.Tests;

// Scratchpad folder rules and the tool-export fallback. Session creation and orphan lookup build
// titles through UiI18n (WPF), so they are not run here.
public class WizardsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "hs-pad-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A sibling named "scratchpad2" shares this folder's name as a text prefix, which the
    /// containment tests rely on.
    /// </summary>
    private string Pads => Path.Combine(_root, "scratchpad");

    public WizardsTests()
    {
        Directory.CreateDirectory(Pads);
        ScratchpadManager.RootOverride = Pads;
    }

    public void Dispose()
    {
        // Resets the static override so later code sees the default root.
        ScratchpadManager.RootOverride = null;
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private string Pad(string name)
    {
        var dir = Path.Combine(Pads, name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "scratch.toml"), "[project]\n");
        return dir;
    }

    [Fact]
    public void DeleteSession_RemovesPadByItsToml_ButNeverRootOrSibling()
    {
        var pad = Pad("pad_20240101_000000_000");
        // Passing the TOML path deletes the pad folder that contains it.
        Assert.True(ScratchpadManager.DeleteSessionDirectory(Path.Combine(pad, "scratch.toml")));
        Assert.False(Directory.Exists(pad));

        Assert.False(ScratchpadManager.DeleteSessionDirectory(Pads));
        var sibling = Path.Combine(_root, "scratchpad2");
        Directory.CreateDirectory(sibling);
        // The sibling only matches as a string prefix, so it is refused and left in place.
        Assert.False(ScratchpadManager.DeleteSessionDirectory(sibling));
        Assert.True(Directory.Exists(sibling));
        Assert.False(ScratchpadManager.DeleteSessionDirectory(null));
    }

    [Fact]
    public void IsScratchpadPath_InsideOrRoot_NotSiblingPrefix()
    {
        Assert.True(ScratchpadManager.IsScratchpadPath(Path.Combine(Pads, "pad_x", "scratch.toml")));
        Assert.True(ScratchpadManager.IsScratchpadPath(Pads));
        Assert.False(ScratchpadManager.IsScratchpadPath(Path.Combine(_root, "scratchpad2", "a.toml")));
        // A whitespace-only path is not treated as a scratchpad.
        Assert.False(ScratchpadManager.IsScratchpadPath("  "));
    }

    [Fact]
    public void IsSupportedDropFile_ExistingKnownExtension_AnyCase()
    {
        var tif = Path.Combine(_root, "dem.TIF");
        var txt = Path.Combine(_root, "notes.txt");
        File.WriteAllText(tif, "");
        File.WriteAllText(txt, "");
        // The extension check ignores case, so ".TIF" passes; a missing file is refused even with
        // a ".shp" extension.
        Assert.True(ScratchpadManager.IsSupportedDropFile(tif));
        Assert.False(ScratchpadManager.IsSupportedDropFile(txt));
        Assert.False(ScratchpadManager.IsSupportedDropFile(Path.Combine(_root, "missing.shp")));
    }

    [Fact]
    public void Wgs84ToTwd97Tm2_CentralMeridianAndSymmetry()
    {
        var (x0, y0) = ScratchpadManager.Wgs84ToTwd97Tm2(121.0, 23.5);
        // At longitude 121 on the TM2 central meridian, the easting equals the 250000 m false
        // easting.
        Assert.Equal(250000.0, x0, 3);
        Assert.InRange(y0, 2_590_000, 2_610_000);
        var (xe, ye) = ScratchpadManager.Wgs84ToTwd97Tm2(121.4, 23.5);
        var (xw, yw) = ScratchpadManager.Wgs84ToTwd97Tm2(120.6, 23.5);
        // Points 0.4° east and west of the meridian lie at equal distances from it and share one
        // northing, which is larger than the northing on the meridian.
        Assert.Equal(xe - 250000.0, 250000.0 - xw, 2);
        Assert.Equal(ye, yw, 2);
        Assert.True(ye > y0);
    }

    [Fact]
    public void TomlLiteralPath_QuotesOnlyWhenNeeded()
    {
        Assert.Equal(@"'C:\a\b.tif'", ScratchpadManager.TomlLiteralPath(@"C:\a\b.tif"));
        // An apostrophe cannot appear in a TOML literal string, so the helper switches to a basic
        // string and doubles the backslashes.
        Assert.Equal("\"C:\\\\it's\\\\b.tif\"", ScratchpadManager.TomlLiteralPath(@"C:\it's\b.tif"));
    }

    [Fact]
    public void ToolExport_UnknownToolFallsBackToNothing()
    {
        var r = ScratchpadManager.TryNativeToolExport("no_such_tool", "{}");
        Assert.Null(r.Toml);
        Assert.Empty(r.Omitted);
        Assert.Null(r.Error);
    }

    [Fact]
    public void PreferredPage_FollowsToolKind()
    {
        Assert.Equal(3, ScratchpadManager.GetPreferredPageForTool("wall"));
        Assert.Equal(1, ScratchpadManager.GetPreferredPageForTool("swc_detention"));
        Assert.Equal(2, ScratchpadManager.GetPreferredPageForTool("inlet"));
        // Any tool name not in the mapping goes to page 5.
        Assert.Equal(5, ScratchpadManager.GetPreferredPageForTool("anything"));
    }

    [Fact]
    public void TabularDrop_RainHeaderWithHourSteps_IsRainfall()
    {
        var csv = Path.Combine(_root, "storm.csv");
        // The hour column runs 0.00, 0.05 … 0.55, since i*5 is formatted with two digits, and the
        // rain column runs from 10 to 21.
        File.WriteAllLines(csv, new[] { "t_hr,rain_mm" }.Concat(Enumerable.Range(0, 12).Select(i => $"0.{i * 5:00},{10 + i}")));
        ScratchpadManager.BuildTabularDropToml(csv, Pads, out _, out var page, out var kind);
        Assert.Equal(TabularDropKind.RainfallHyetograph, kind);
        Assert.Equal(1, page);
    }
}
