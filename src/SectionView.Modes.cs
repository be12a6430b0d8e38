/*
 * Exposes the section view's mode flags and counts read from stored JSON, resets the state of
 * every mode, and loads a gabion wall section. LoadGabion clones the JSON it keeps so the data
 * outlives the caller's document. It then sets gabion mode and fits the world and view rectangle
 * around the cage polygons before asking for a repaint.
 */
using System.Text.Json;
using System.Windows;

namespace HydroStudio;

public sealed partial class SectionView
{
    internal bool GabionMode => _gabionMode;

    internal bool MseMode => _mseMode;

    internal bool ProfileMode => _profileMode;

    internal bool CulvertMode => _culvertMode;

    internal bool TankMode => _tankMode;

    internal bool ChannelMode => _channelMode;

    internal System.Collections.Generic.IReadOnlyList<string> ProfileHatches => _profHatches;

    /// <summary>
    /// Counts the entries of the stored MSE element's "levels" array, or gives 0 when no MSE data
    /// is loaded.
    /// </summary>
    internal int MseLevelCount =>
        _mse is { } m ? m.GetProperty("levels").GetArrayLength() : 0;

    internal int CageCount =>
        _gGeo is { } geo ? geo.GetProperty("cages").GetArrayLength() : 0;

    /// <summary>
    /// Turns every mode flag off and drops all mode data, so a later load starts with no leftovers
    /// from the previous mode.
    /// </summary>
    private void ClearModes()
    {
        _gabionMode = _mseMode = _profileMode = false;
        _culvertMode = _tankMode = _channelMode = false;
        _gGeo = _gCase = _mse = _prof = null;
        _culvertSpec = null;
        _tankSpec = null;
        _channelSpec = null;
        _profHatches.Clear();
        _profUnits.Clear();
        _profTests.Clear();
        Resultants.Clear();
        BoreLabels.Clear();
    }

    /// <summary>
    /// Reads a two-element JSON array as an (x, y) point.
    /// </summary>
    private static Point Pt(JsonElement p)
    {
        return new Point(p[0].GetDouble(), p[1].GetDouble());
    }

    /// <summary>Draw a gabion retaining-wall section.</summary>
    public void LoadGabion(string title,
        JsonElement geometry, JsonElement gabionCase)
    {
        Clear();
        _gabionMode = true;
        _gGeo = geometry.Clone();
        _gCase = gabionCase.Clone();
        _title = title;
        var all = geometry.GetProperty("cages").EnumerateArray()
            .SelectMany(c => Pts(c.GetProperty("polygon"))).ToList();
        // With no cage vertices there is nothing to fit, so the view is repainted without changing
        // its extent.
        if (all.Count == 0)
        {
            InvalidateVisual();
            return;
        }
        var x0 = all.Min(p => p.X);
        var x1 = all.Max(p => p.X);
        var yHi = all.Max(p => p.Y);
        // Width and height are floored at 1 so a degenerate wall still gets a usable view.
        var width = Math.Max(x1 - x0, 1.0);
        var height = Math.Max(yHi, 1.0);
        // The frame adds 0.75 width on each side, and 0.85 height below ground, 0.3 above the
        // crest. For cages spanning x 0..4 and top 3, this gives x -3..9 and y -2.55..3.9.
        var vx0 = x0 - 0.75 * width;
        var yBot = -0.85 * height;
        _w = _view = new Rect(vx0, yBot, width * 3, height * 2.15);
        InvalidateVisual();
    }
}
