using System;
using System.Collections.Generic;

namespace HydroStudio;

/// <summary>Map, selection and draft state of the main window.</summary>
public partial class MainWindow
{
    /// <summary>Every parameter row of the working project (the parameter list filters it).</summary>
    private List<ParamItem> _allParams = new();
    /// <summary>Element prefixes picked by Ctrl-click or box select on the map, in pick order.</summary>
    private readonly List<string> _multiSelectedPrefixes = new();
    /// <summary>Draft sections (slopes, walls, dams, ponds) listed before a run has results.</summary>
    private readonly List<DraftSectionEntry> _draftEntries = new();
    private readonly List<int> _draftSlopeIndices = new();
    /// <summary>Extra header refreshers of the map context menu (items whose text carries a count).</summary>
    private readonly List<Action> _refreshMapContextMenuExtra = new();

    /// <summary>A trailing suffix removed once, e.g. "a.at.0" less ".0" gives "a.at".</summary>
    private static string TrimEnd(string s, string suffix)
        => s.EndsWith(suffix, StringComparison.Ordinal) ? s[..^suffix.Length] : s;

    /// <summary>True when path lies under prefix ("a.b" holds "a.b.c", not "a.bc").</summary>
    private static bool IsChildPathOf(string prefix, string path)
        => path.StartsWith(prefix + ".", StringComparison.Ordinal);

    /// <summary>Tables of map coordinates: polygons, paths and point lists.</summary>
    private static bool IsCoordinateTable(string path)
        => IsPolygonTable(path) || Last(path) is "path" or "points";
}
