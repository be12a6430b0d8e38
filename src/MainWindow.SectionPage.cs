using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

/// <summary>
/// Section page state: the result sections listed in SlopeBox (slopes, wall cases, dam cases, then
/// the soil profiles as new sections), the section context menu and the canvas edit events.
/// </summary>
public partial class MainWindow
{
    /// <summary>Result slopes (swc.slopes), in combo order.</summary>
    private List<JsonElement> _slopes = new();
    /// <summary>Wall cases: (wall name, case name, case result, index in swc.walls).</summary>
    private List<(string, string, JsonElement, int)> _wallCases = new();
    /// <summary>Dam cases: (dam name, case name, body result, case result).</summary>
    private List<(string, string, JsonElement, JsonElement)> _damCases = new();
    /// <summary>swc.wall_designs of the last results, by wall index.</summary>
    private List<JsonElement> _wallDesigns = new();

    /// <summary>Closure of the section context menu: the window and the menu it rebuilds.</summary>
    private sealed partial class SectionMenuScope
    {
        internal MainWindow owner = null!;
        internal ContextMenu secMenu = null!;
        internal Action? toggleSectionEditAction, clearPinnedTrialAction, toggleTrialEnvelopeAction, toggleFsMapAction, resetViewAction, copyFigureAction;
    }

    /// <summary>
    /// Joins the section canvas to the window: its context menu and the drag / insert / delete
    /// edits that write back into the parameters.
    /// </summary>
    private void InitSectionInteractiveTools()
    {
        var menu = new SectionMenuScope { owner = this, secMenu = new ContextMenu() };
        Section.ContextMenu = menu.secMenu;
        Section.ContextMenuOpening += menu.OnSectionMenuOpening;
        Section.VertexMoved += OnSectionVertexMoved;
        Section.VertexInserted += OnSectionVertexInserted;
        Section.VertexDeleted += OnSectionVertexDeleted;
        Section.SearchRectChanged += OnSectionSearchRectChanged;
        Section.SupportEndpointMoved += OnSectionSupportEndpointMoved;
        Section.WallDimChanged += OnSectionWallDim;
        Section.Clicked += OnSectionClicked;
        Section.Info += msg =>
        {
            _sliceInfoIsDefault = string.IsNullOrEmpty(msg);
            SliceInfo.Text = _sliceInfoIsDefault ? MwResultText.SliceInfoDefault : msg;
        };
    }

    /// <summary>
    /// A wall body counts as reinforced concrete when its name says concrete / RC or its unit
    /// weight is that of concrete (at least 23 kN/m³).
    /// </summary>
    private static bool IsRcMat(string name, double unitWeight)
        => name.Contains("混凝土") || name.Contains("鋼筋") || name.Contains("RC", StringComparison.OrdinalIgnoreCase)
           || unitWeight >= 23.0;

    /// <summary>The node id named by a network link's "from" / "to" field (parameter first, then the working JSON).</summary>
    private string? LinkEndpointId(string linkPath, string end, Dictionary<string, ParamItem> byPath)
    {
        if (byPath.TryGetValue($"{linkPath}.{end}", out var p) && p.Text.Length > 0) return p.Text;
        return NodeAt(WorkingJson(), $"{linkPath}.{end}") is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    private static bool SamePoint(PointRow r, Point p) => Math.Abs(r.X - p.X) <= 1e-6 && Math.Abs(r.Y - p.Y) <= 1e-6;

    /// <summary>Appends the soil profiles of geotech.profiles after the slope, wall and dam entries.</summary>
    private void FillNewSections(JsonElement results, List<string> names)
    {
        _profiles = new();
        OffProfile = names.Count;
        if (results.TryGetProperty("geotech", out var geo) && geo.ValueKind == JsonValueKind.Object
            && geo.TryGetProperty("profiles", out var profs) && profs.ValueKind == JsonValueKind.Array)
        {
            int k = 0;
            foreach (var p in profs.EnumerateArray())
            {
                var name = p.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : $"{k + 1}";
                _profiles.Add((name, p, k++));
            }
        }
        names.AddRange(_profiles.Select(p => NewFeaturesText.ProfileItem(p.Item1)));
    }

    private string? NewSectionPath(int sel)
    {
        int pi = sel - OffProfile;
        return pi >= 0 && pi < _profiles.Count ? $"geotech.profiles.{_profiles[pi].Item3}" : null;
    }

    /// <summary>Shows the soil profile at combo index <paramref name="i"/>; false when it is no profile entry.</summary>
    private bool ShowNewSection(int i)
    {
        int pi = i - OffProfile;
        bool isProfile = pi >= 0 && pi < _profiles.Count;
        ProfileToSlopeButton.Visibility = isProfile ? Visibility.Visible : Visibility.Collapsed;
        if (!isProfile) return false;
        var (name, prof, _) = _profiles[pi];
        // SPT tests of the project's boreholes, by borehole name, drawn beside each bore.
        var tests = new Dictionary<string, List<(double Depth, double N)>>();
        if (NodeAt(WorkingJson(), "geotech.boreholes") is JsonArray bhs)
            foreach (var bh in bhs.OfType<JsonObject>())
                if (bh["name"]?.GetValue<string>() is { } bn && bh["tests"] is JsonArray ts)
                    tests[bn] = ts.OfType<JsonObject>()
                        .Where(t => t["depth_m"] is JsonValue && t["n"] is JsonValue)
                        .Select(t => (t["depth_m"]!.GetValue<double>(), t["n"]!.GetValue<double>())).ToList();
        Section.LoadProfile(NewFeaturesText.ProfileTitle(name), prof, tests);
        var bores = prof.TryGetProperty("profile", out var pd) && pd.TryGetProperty("bores", out var ba) && ba.ValueKind == JsonValueKind.Array
            ? string.Join("、", ba.EnumerateArray().Select(b => NewFeaturesText.BoreStation(
                b.TryGetProperty("name", out var bn2) ? bn2.GetString() ?? "" : "",
                b.TryGetProperty("s", out var st) && st.ValueKind == JsonValueKind.Number ? st.GetDouble().ToString("0.0") : "—")))
            : "";
        var units = prof.TryGetProperty("units", out var ua) && ua.ValueKind == JsonValueKind.Array
            ? string.Join("、", ua.EnumerateArray().Select(u => u.GetString() ?? ""))
            : "";
        bool canWrite = prof.TryGetProperty("slope_model", out var sm) && sm.ValueKind == JsonValueKind.Object;
        SlopeInfo.Text = NewFeaturesText.ProfileInfo(bores, units, canWrite);
        SlopeInfo.Foreground = canWrite ? Theme.Success : Theme.Warning;
        return true;
    }
}
