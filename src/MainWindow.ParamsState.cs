using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>State of the parameter panel, the element form and the slope widgets.</summary>
public partial class MainWindow
{
    /// <summary>Pending edit ops, applied to the editor text in order.</summary>
    private readonly List<JsonObject> _ops = new();
    /// <summary>The rows the parameter list shows (filtered from _allParams).</summary>
    private readonly ObservableCollection<ParamItem> _params = new();
    /// <summary>Top-level section the panel is narrowed to; empty for all.</summary>
    private string _section = "";
    private string _elementFieldFilter = "";
    /// <summary>Ops signature of the last structural rebuild.</summary>
    private string? _structuralKey;
    private readonly List<Action> _paramOpsLanguageRefreshers = new();

    private int _activeSlopeWidgetIndex = -1;
    private readonly Dictionary<int, double> _slopeMinVolumeCache = new();
    private double _presentationScale = 1.0;

    /// <summary>Scenario overlay: time step (min) and peaks per scenario and return period.</summary>
    private double _scenDt = 1.0;
    private Dictionary<string, Dictionary<int, double>> _scenPeak = new();

    /// <summary>Gabion cases (name, case, geometry, case result, gabion index) and MSE walls
    /// (name, design, wall index) in the section combo; OffGabion and OffMse are where each
    /// block starts there, set by whoever fills the combo.</summary>
    private List<(string, string, JsonElement, JsonElement, int)> _gabionCases = new();
    private List<(string, JsonElement, int)> _mseWalls = new();
    private int OffGabion;
    private int OffMse;

    /// <summary>The last FlashParams call: its rows, a sequence number and whether all lit.</summary>
    internal (List<ParamItem> items, int seq, bool active) LastFlash { get; private set; } = (new List<ParamItem>(), 0, false);

    /// <summary>Changed values under scenarios and sweeps are run variants themselves, so a
    /// scenario never stores them.</summary>
    private static bool IsDeprecatedPath(string path) =>
        path.StartsWith("scenarios.", StringComparison.Ordinal) || path.StartsWith("sweeps.", StringComparison.Ordinal);

    /// <summary>A texture matches when all four van Genuchten numbers agree within rounding.</summary>
    private static bool SoilMatches(UsdaSoilTexture s, double thR, double thS, double alpha, double vgN) =>
        Math.Abs(s.ThetaR - thR) < 1e-4 && Math.Abs(s.ThetaS - thS) < 1e-4
        && Math.Abs(s.AlphaPerM - alpha) < 1e-4 && Math.Abs(s.VgN - vgN) < 1e-4;

    /// <summary>Draft wall, dam and pond sketches are drawn from the parameters, so an edit
    /// under one of the drafts redraws them in place.</summary>
    private void SyncSketchFromParamEdit(string editedPath)
    {
        if (!Section.AnyDraftSketchMode) return;
        if (_draftEntries.Any(d => editedPath.StartsWith(d.Path + ".", StringComparison.Ordinal)))
            RefreshDraftSlopes(keepView: true);
    }

    /// <summary>The list's guided add: the new-element dialog with the list's fields and presets.</summary>
    private void OnAugmentWizard(ParamItem list) => OnItemAction(list, "add");

    /// <summary>A row button of the parameter list: its Tag names the item action (add, copy,
    /// delete, rename, shp, locate, preset, table …) for the row it sits on.</summary>
    private void OnParamItemButton(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ParamItem p, Tag: string action }) OnItemAction(p, action);
    }

    /// <summary>Reads project bytes as UTF-8, or as Big5 when allowBig5 agrees; null when not.</summary>
    internal static string? DecodeProjectText(byte[] bytes, Func<bool> allowBig5, out bool notUtf8)
    {
        var text = ReadProjectText(bytes, out notUtf8);
        if (!notUtf8) return text;
        return allowBig5() ? ReadBig5(bytes) : null;
    }

    internal static IEnumerable<T> FindVisualDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T hit) yield return hit;
            foreach (var deeper in FindVisualDescendants<T>(child)) yield return deeper;
        }
    }

    /// <summary>The plainest element the new-element dialog checks the array with before its own
    /// fields: the fixed fields of the array (copied), else an empty table.</summary>
    private static JsonNode NewElementBase(string arrayPath, int index, List<JsonObject> existing, JsonObject? fixedFields) =>
        fixedFields?.DeepClone() ?? new JsonObject();

    /// <summary>
    /// Checks adding the element the dialog built at <paramref name="index"/> of the array. On
    /// failure the fields of the new element that the engine's message names come back as extra
    /// fields to fill in.
    /// </summary>
    private (string? Error, List<NewElementDialog.Extra> Extras) NewElementPart(string baseDir, string arrayPath, int index,
        List<JsonObject> existing, JsonObject element, Dictionary<string, JsonNode>? presets)
    {
        var ops = OpsArray(new[] { new JsonObject { ["op"] = "add", ["path"] = $"{arrayPath}/{index}", ["value"] = element.DeepClone() } });
        var env = Services.EngineService.EditToml(WorkingText(), ops.ToJsonString(), baseDir);
        if (env.Ok) return (null, new List<NewElementDialog.Extra>());
        string error = ProjectErrorText.Localize(env.FormatError());
        var extras = System.Text.RegularExpressions.Regex.Matches(env.FormatError(), System.Text.RegularExpressions.Regex.Escape($"{arrayPath}.{index}.") + @"([A-Za-z_][\w.]*)")
            .Select(m => m.Groups[1].Value.TrimEnd('.')).Distinct()
            .Select(key => (NewElementDialog.Extra)(key, existing.Select(o => NodeAtJsonPath(o, key)).FirstOrDefault(n => n != null) is JsonValue v && v.TryGetValue<double>(out _) ? "number" : null, false))
            .ToList();
        return (error, extras);
    }

    private static JsonNode? NodeAtJsonPath(JsonObject o, string dotted)
    {
        JsonNode? cur = o;
        foreach (var part in dotted.Split('.')) cur = cur is JsonObject jo ? jo[part] : null;
        return cur;
    }

    /// <summary>A node's text: a string value as it stands, anything else as JSON.</summary>
    private static string StrVal(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToJsonString() ?? "";
}
