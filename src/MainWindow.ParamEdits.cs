/*
 * Saves the project and rebuilds the parameter panel from the TOML editor. Queued structural ops
 * in _ops are replayed onto the editor text through EngineService.EditToml, resolved against the
 * project's folder, to give the working text. RebuildParams sends that text to the engine schema
 * call and builds ParamItem rows from it. It also adds header rows for shapefile actions and
 * pick-list suggestions, carries edited or invalid values across the rebuild (optionally through a
 * path remap), and then refreshes the filter, the selection and the map overlays. The remaining
 * handlers serve the point tables: TSV paste and copy through the clipboard, and row insert and
 * delete from buttons or keys, with paste and delete grouped into one undo batch each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Printing;
using System.Windows.Xps;
using HydroStudio.Controls;
using HydroStudio.Contracts;
using HydroStudio.Services;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow : Window
{
    private void OnSave(object sender, RoutedEventArgs e)
    {
        // A template-backed document always goes through the save-as flow instead of writing to
        // _projectPath.
        if (_templateSource != null)
        {
            SaveAsInteractive();
            return;
        }
        var path = _projectPath;
        // An unsaved project asks for a file first; cancelling the dialog leaves without saving
        // anything.
        if (path == null)
        {
            var dlg = new SaveFileDialog { Filter = MwProjectText.SaveFilter };
            if (UiFileDialogs.Show(dlg, this) != true) return;
            path = dlg.FileName;
        }
        SaveProject(path);
    }

    /// <summary>
    /// Any focus loss from the TOML editor re-runs the full rebuild, so hand-typed changes appear
    /// as rows.
    /// </summary>
    private void OnEditorLostFocus(object sender, RoutedEventArgs e) => RebuildParams();

    // Core is permissive (relative paths are stored as typed, for Studio's project convention),
    // and ProjectOpenCore resolves against the CURRENT working directory — not the project's
    // folder — so every editor call would mis-resolve unless we re-enter _projectPath's folder.
    private string ProjectDir => _projectPath != null
        ? System.IO.Path.GetDirectoryName(_projectPath)!
        : Environment.CurrentDirectory;

    // Fresh deep copies per call: EditToml adopts the batch it's handed, shared nodes would
    // be re-parented under two arrays.
    private static JsonArray OpsArray(IEnumerable<JsonObject> ops)
        => new(ops.Select(o => o.DeepClone()).ToArray());

    /// <summary>
    /// On failure, result is the untouched input and error holds the formatted engine message; on
    /// success, error is "" and a null engine text falls back to the input.
    /// </summary>
    private bool TryEdit(string text, JsonArray ops, out string result, out string? error)
    {
        var env = EngineService.EditToml(text, ops.ToJsonString(), ProjectDir);
        result = env.Ok ? env.Text ?? text : text;
        error = env.Ok ? "" : env.FormatError();
        return env.Ok;
    }

    // All structural editing happens here; both the param panel and the hand-written TOML
    // go through the same core-owned batch, so id-keyed blocks keep their identity across
    // reorders and pasted TOML can't disagree with the rows.
    private string WorkingText()
    {
        if (_ops.Count == 0) return Editor.Text; // hot path: typing-heavy projects
        // OpsArray clones every queued op on each call, so _ops itself is never handed to the
        // engine.
        if (TryEdit(Editor.Text, OpsArray(_ops), out var result, out var error)) return result;
        // A failed batch does not throw: the raw editor text is returned so the panel can still
        // render, and the localized error goes to the status bar.
        SetStatus(MwProjectText.StructuralApplyFailed(ProjectErrorText.Localize(error!)), Theme.Danger);
        return Editor.Text;
    }

    // Walks a dotted value path (as sent to ApplyParamEdit) through the project document;
    // numeric segments index arrays. Null when any segment is missing.
    private static System.Text.Json.Nodes.JsonNode? NodeAt(System.Text.Json.Nodes.JsonNode? root, string path)
    {
        // Example: "flood2d.zones.1.shp" goes from the root object to flood2d, then to the zones
        // array, then to element 1, then to key shp. An out-of-range index yields null, and the
        // next segment then returns null. A numeric segment on an object is looked up as an
        // ordinary key.
        var cur = root;
        foreach (var seg in path.Split('.'))
        {
            if (int.TryParse(seg, out var ix) && cur is System.Text.Json.Nodes.JsonArray arr)
                cur = ix < arr.Count ? arr[ix] : null;
            else if (cur is System.Text.Json.Nodes.JsonObject o)
                cur = o[seg];
            else
                return null;
        }
        return cur;
    }

    private System.Text.Json.Nodes.JsonNode? WorkingJson()
    {
        // Returns null when the working TOML cannot be converted; the conversion error text is
        // discarded.
        var json = Native.TomlToJson(WorkingText(), out _);
        return json == null ? null : System.Text.Json.Nodes.JsonNode.Parse(json);
    }

    /// <summary>
    /// remap, when given, maps each old item path to its new path, or to null to drop it, as
    /// RemapAfterRemove does after an array element is deleted.
    /// </summary>
    private void RebuildParams(Func<string, string?>? remap = null)
    {
        var text = WorkingText(); // batched + normalized, so schema/templates see migrated names
        var (env, doc) = EngineService.GetParamSchemaDoc(text, _paramRows.Keys.ToList());
        // The schema JsonDocument is disposed when this block ends, so root must not be kept
        // beyond it.
        using (doc)
        {
            if (!env.Ok)
            {
                var error = env.FormatError();
                SetStatus(ProjectErrorText.Localize(error), Theme.Danger);
                // On a schema failure, the existing rows stay on screen. The error is stored and
                // shown through ApplyFilter only when there are no rows yet.
                if (_allParams.Count == 0)
                {
                    _schemaError = error;
                    ApplyFilter();
                }
                return;
            }
            _schemaError = null;
            // The file JSON comes from the same working text as the schema, so actions and
            // suggestions match the rows being built.
            var leafJson = Native.TomlToJson(text, out _);
            var fileJson = leafJson != null ? JsonNode.Parse(leafJson) : null;
            SyncProjectCrs(fileJson);
            SyncReportLayoutControls();
            var root = doc.RootElement;
            var old = new Dictionary<string, ParamItem>();
            // Only changed or invalid items are carried over, keyed by their remapped path. A null
            // remap drops the item, and TryAdd keeps the first item when two items map to the same
            // key.
            foreach (var p in _allParams.Where(p => p.IsChanged || p.HasInputError))
            {
                var key = remap == null ? p.Path : remap(p.Path);
                if (key != null) old.TryAdd(key, p);
            }
            var items = ParamBuilder.Build(root.GetProperty("leaves"), fileJson, _paramRows);
            if (_showSliders) foreach (var p in items) p.ShowSlider = true;
            AddShapefileActions(items, fileJson);
            AddRefActions(items, fileJson);
            AddCadActions(items, fileJson);
            AddIntlActions(items, fileJson);
            MarkLocatable(items);
            SetSuggestions(items, fileJson);
            foreach (var p in items)
            {
                // When _pendingStates is set, it takes precedence: items restore only from it, and
                // the values collected in old are ignored.
                if (_pendingStates != null)
                {
                    if (_pendingStates.TryGetValue(p.Path, out var st)) p.RestoreState(st);
                }
                else if (old.TryGetValue(p.Path, out var o)) p.Restore(o);
                // Handlers are attached to the fresh items only; the previous items are simply
                // replaced in _allParams.
                p.Changed += OnParamChanged;
                p.ChoiceChanged += OnChoiceChanged;
                p.ActionRequested += OnItemAction;
            }
            _allParams = items;
            ApplyLibWarnings(text);
            foreach (var c in _allParams.Where(p => p.Kind == ParamKind.Choice).ToList()) ApplyRequires(c);
            if (_selPrefix != null)
            {
                // Example: after removing zone 1, a selection "flood2d.zones.2" becomes
                // "flood2d.zones.1". The selection is kept only if some row equals the prefix or
                // lies under it; otherwise the bar and the map highlight are cleared.
                var np = remap == null ? _selPrefix : remap(_selPrefix);
                if (np == null || !_allParams.Any(p => p.Path == np || p.Path.StartsWith(np + ".")))
                {
                    _selPrefix = null;
                    SelectionBar.Visibility = Visibility.Collapsed;
                    Map.SetHighlight(null, null);
                }
                else _selPrefix = np;
            }
            ApplyFilter();
            RefreshEditShapes();
            RefreshFluxLines();
            // Draft slopes are redrawn only while no results are loaded and the section page is
            // showing.
            if (_results == null && IsSectionPageVisible())
            {
                RefreshDraftSlopes();
                UpdatePageEmpty(3);
            }
        }
    }

    /// <summary>
    /// Joins only string values, skipping nulls, non-strings and empty strings. Example: nodes_shp
    /// "a.shp" with links_shp missing gives "a.shp".
    /// </summary>
    private static string Files(params System.Text.Json.Nodes.JsonNode?[] ns) =>
        string.Join(MwParamText.ListSep, ns.OfType<System.Text.Json.Nodes.JsonValue>()
            .Select(v => v.TryGetValue<string>(out var s) ? s : "")
            .Where(s => s.Length > 0));

    private static void AddShapefileActions(List<ParamItem> list, System.Text.Json.Nodes.JsonNode? fileJson)
    {
        var note = MwParamText.PolygonNote;
        // Each entry holds the action row's path, the path or prefix of the row it is inserted
        // before, the label, the tooltip, and a fallback group used when no such row exists.
        var entries = new List<(string Path, string Before, string Label, string Tip, string Group)>();

        if (NodeAt(fileJson, "flood2d.network.import") is System.Text.Json.Nodes.JsonObject imp
            && (imp["nodes_shp"] != null || imp["links_shp"] != null))
            entries.Add(("flood2d.network.import", "flood2d.network.import.",
                MwParamText.NetworkImportLabel(Files(imp["nodes_shp"], imp["links_shp"])),
                MwParamText.NetworkImportNote,
                "二維淹水 › 排水網路"));

        if (NodeAt(fileJson, "flood2d.buildings") is System.Text.Json.Nodes.JsonObject bld
            && (bld["shp"] != null || bld["post_shp"] != null))
            entries.Add(("flood2d.buildings", "flood2d.buildings.",
                MwParamText.BuildingsLabel(Files(bld["shp"], bld["post_shp"])), MwParamText.BuildingsNote, "二維淹水 › 建物阻水"));

        var sitePath = NodeText(NodeAt(fileJson, "flood2d.site_shp"));
        if (!string.IsNullOrEmpty(sitePath))
            entries.Add(("flood2d.site_shp", "flood2d.site_shp",
                MwParamText.SiteLabel(sitePath),
                note, "二維淹水"));

        if (NodeAt(fileJson, "terrain") is System.Text.Json.Nodes.JsonObject terr
            && (terr["points_csv"] != null || terr["points_shp"] != null))
        {
            // When both point sources are set, the CSV row is the insertion anchor.
            var pointsFile = terr["points_csv"] != null ? "terrain.points_csv" : "terrain.points_shp";
            entries.Add(("terrain.points", pointsFile,
                MwParamText.PointsLabel(Files(terr["points_csv"], terr["points_shp"])),
                MwParamText.PointsNote,
                "地形與 GIS"));
        }

        var designPointsPath = NodeText(NodeAt(fileJson, "terrain.design.points_csv"));
        if (!string.IsNullOrEmpty(designPointsPath))
            entries.Add(("terrain.design.points_csv", "terrain.design.points_csv",
                MwParamText.DesignPointsLabel(designPointsPath),
                MwParamText.DesignPointsNote,
                "地形與 GIS"));

        var rulesPath = NodeText(NodeAt(fileJson, "flood2d.network.rules_file"));
        if (!string.IsNullOrEmpty(rulesPath))
            entries.Add(("flood2d.network.rules_file", "flood2d.network.rules_file",
                MwParamText.RulesFileLabel(rulesPath),
                MwParamText.RulesFileNote,
                "二維淹水 › 排水網路"));

        var boundaryPath = NodeText(NodeAt(fileJson, "terrain.boundary_shp"));
        if (!string.IsNullOrEmpty(boundaryPath))
            entries.Add(("terrain.boundary_shp", "terrain.boundary_shp",
                MwParamText.BoundaryLabel(boundaryPath),
                note, "地形與 GIS"));

        if (NodeAt(fileJson, "flood2d.zones") is System.Text.Json.Nodes.JsonArray zoneArr)
            for (var i = 0; i < zoneArr.Count; i++)
            {
                // The null-conditional lets a null zone element be skipped instead of failing.
                var shp = NodeText(zoneArr[i]?["shp"]);
                if (!string.IsNullOrEmpty(shp))
                    entries.Add(($"flood2d.zones.{i}.shp", $"flood2d.zones.{i}.",
                        MwParamText.ZoneLabel(NodeText(zoneArr[i]?["name"]), shp),
                        note,
                        "二維淹水 › 地表分區"));
            }

        foreach (var (path, before, label, tip, group) in entries)
        {
            // The header goes before the first row whose path equals or starts with before. With
            // no match it goes to index 0 and takes the fallback group; otherwise it borrows the
            // anchor row's group.
            var i = list.FindIndex(x => x.Path == before || x.Path.StartsWith(before));
            list.Insert(Math.Max(0, i), new ParamItem
            {
                Path = path, Kind = ParamKind.Action, Group = i >= 0 ? list[i].Group : group,
                Label = label, ActionText = MwParamText.ConvertAction, ActionTag = "shp",
                IsHeader = true, ElementIndex = -1, Note = tip,
            });
        }
    }

    /// <summary>把目前作用中專案的節點/曲線/街渠名稱，塞進對應欄位做「點名挑選」建議。</summary>
    private static void SetSuggestions(List<ParamItem> list, JsonNode? fileJson)
    {
        // Ids collects the string "id" of each object in an array and skips entries without one;
        // Names lists the keys of a table. Both give an empty list when the path is absent or has
        // another shape.
        List<string> Ids(string path) => NodeAt(fileJson, path) is JsonArray a
            ? a.OfType<JsonObject>().Select(o => o["id"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "")
                .Where(s => s.Length > 0).ToList()
            : new List<string>();
        List<string> Names(string path) => NodeAt(fileJson, path) is JsonObject o
            ? o.Select(kv => kv.Key).ToList()
            : new List<string>();

        var nodeIds = Ids("flood2d.network.nodes");
        var curves = Names("flood2d.network.curves");
        var streets = Names("flood2d.network.streets");

        foreach (var p in list.Where(x => x.SingleLine))
        {
            // "from" and "to" get node ids only under flood2d.network; the other keys match by
            // last segment anywhere. Every other single-line item gets an empty list, which clears
            // any earlier suggestions.
            var sug = Last(p.Path) switch
            {
                "from" or "to" when p.Path.StartsWith("flood2d.network.") => nodeIds,
                "curve" or "diversion_curve" or "rating_curve"            => curves,
                "street"                                                  => streets,
                "roof_node"                                               => nodeIds,   // 建物屋頂節點
                _                                                         => new List<string>(),
            };
            p.Suggestions = sug;
        }
    }

    /// <summary>
    /// A path without a dot is returned whole, since LastIndexOf gives -1 and the slice starts at
    /// 0.
    /// </summary>
    private static string Last(string path) => path[(path.LastIndexOf('.') + 1)..];

    /// <summary>刪除陣列元素時的路徑對應：刪的元素 → null；之後的向下位移（.2→.1）。</summary>
    private static Func<string, string?> RemapAfterRemove(string arrayPath, int index) => path =>
    {
        const string sep = ".";
        var prefix = arrayPath + sep;
        // Example with arrayPath "flood2d.zones" and index 1: "flood2d.zones.1.shp" becomes null,
        // "flood2d.zones.0.name" is unchanged, and "flood2d.zones.3.shp" becomes
        // "flood2d.zones.2.shp". Paths outside the array, or whose next segment is not a number,
        // pass through unchanged.
        if (!path.StartsWith(prefix)) return path;
        var rest = path[prefix.Length..];
        var next = rest.Split('.')[0];
        if (!int.TryParse(next, out var n)) return path;
        if (n == index) return null;
        if (n < index) return path;
        return prefix + (n - 1) + rest[next.Length..];
    };

    /// <summary>找编辑面板裡承载這列的 DataGrid。</summary>
    private static DataGrid? FindSiblingDataGrid(DependencyObject fe)
    {
        DependencyObject? cur = fe;
        while (cur != null)
        {
            // The search starts at the element's parent and stops at the first ancestor Panel that
            // has a DataGrid child; it returns null if the root is reached.
            cur = VisualTreeHelper.GetParent(cur);
            if (cur is Panel panel)
            {
                var grid = panel.Children.OfType<DataGrid>().FirstOrDefault();
                if (grid != null) return grid;
            }
        }
        return null;
    }

    // Shared by the paste button and keyboard shortcuts: whole TSV block into params
    // tables; append mode joins, replace mode swaps every table child. One batch either way.
    private void HandleTablePaste(ParamItem p, DataGrid? grid, bool appendMode)
    {
        string text;
        // Clipboard calls can throw, so a read failure is reported in the status bar instead of
        // escaping the handler.
        try
        {
            if (!Clipboard.ContainsText()) { SetStatus(MwParamText.ClipboardNoText, Theme.Warning); return; }
            text = Clipboard.GetText();
        }
        catch (Exception ex) { SetStatus(MwParamText.ClipboardReadFailed(OsErrorText.Describe(ex)), Theme.Danger); return; }
        // Any in-progress cell or row edit is discarded before the rows change underneath the
        // grid.
        grid?.CancelEdit(DataGridEditingUnit.Cell);
        grid?.CancelEdit(DataGridEditingUnit.Row);
        using (BatchEdit(MwParamText.UndoPasteTable(p.DisplayLabel)))
        {
            var (pasted, bad) = p.PasteTabular(text, appendMode);
            // Returning here still disposes the batch, but UpdateChangedText is skipped; the
            // warning reports the expected columns and the count of bad lines.
            if (pasted == 0)
            { SetStatus(MwParamText.PasteNoNumbers(p.Columns, bad), Theme.Warning); return; }
            SetStatus(MwParamText.Pasted(p.DisplayLabel, appendMode, pasted, bad), Theme.Success);
        }
        UpdateChangedText();
    }

    // Sends the table to the clipboard as TSV.
    private void HandleTableCopy(ParamItem p, DataGrid? grid)
    {
        if (p.Rows.Count == 0)
        { SetStatus(MwParamText.TableNoRows(p.DisplayLabel), Theme.Warning); return; }
        // Without a grid the selection is null and the whole table is exported.
        var selected = grid?.SelectedItems.OfType<PointRow>().ToList();
        var tsv = p.ExportTsv(selected);
        try
        {
            Clipboard.SetText(tsv);
            // Copying from the grid selection → count copies only the highlighted rows.
            var copied = selected != null && selected.Count >= 2 ? selected.Count : p.Rows.Count;
            SetStatus(MwParamText.TableCopied(p.DisplayLabel, copied), Theme.Success);
        }
        catch (Exception ex) { SetStatus(MwParamText.CopyFailed(OsErrorText.Describe(ex)), Theme.Danger); }
    }

    // Ctrl+V pastes tabular clipboard text into the table, Ctrl+Shift+V appends instead of
    // replacing, Ctrl+C copies the table out as TSV, Delete removes the selected rows.
    // While a cell TextBox has focus, plain clipboard text and the other keys fall through.
    private void OnParamTableKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not DataGrid grid || grid.DataContext is not ParamItem p) return;
        var mods = Keyboard.Modifiers;
        bool focusInTextBox = System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox;

        // Ctrl+V is matched with any extra modifiers, while copy and delete require exactly Ctrl
        // or no modifiers.
        if ((mods & ModifierKeys.Control) != 0 && e.Key == Key.V)
        {
            var append = (mods & ModifierKeys.Shift) != 0;
            if (focusInTextBox && !append)
            {
                try
                {
                    var clip = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : "";
                    // Text with a tab, newline, carriage return or comma counts as tabular.
                    // Example: "12.5" is left to the TextBox, while "1,2" is pasted into the
                    // table. A clipboard error also leaves the key to the TextBox.
                    if (!clip.Contains('\t') && !clip.Contains('\n') && !clip.Contains('\r') && !clip.Contains(','))
                        return;   // plain clipboard text: let the TextBox paste it
                }
                catch { return; }
            }
            HandleTablePaste(p, grid, append);
            e.Handled = true;
        }
        else if (!focusInTextBox && mods == ModifierKeys.Control && e.Key == Key.C)
        {
            HandleTableCopy(p, grid);
            e.Handled = true;
        }
        else if (!focusInTextBox && mods == ModifierKeys.None && e.Key == Key.Delete)
        {
            var sel = grid.SelectedItems.OfType<PointRow>().ToList();
            // With nothing selected, Delete stays unhandled and reaches the grid's default
            // handling.
            if (sel.Count > 0)
            {
                using (BatchEdit(MwParamText.UndoDeleteSelectedRows(p.DisplayLabel))) p.RemoveRows(sel);
                UpdateChangedText();
                e.Handled = true;
            }
        }
    }

    private void OnParamAction(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not ParamItem p || fe.Tag is not string tag) return;
        switch (tag)
        {
            case "addrow":
                p.AddRow();
                break;
            case "insrow":
            {
                var grid = FindSiblingDataGrid(fe);
                // The new row goes at the selected index, or at the end when nothing is selected.
                int idx = grid?.SelectedIndex >= 0 ? grid.SelectedIndex : p.Rows.Count;
                double x = 0, y = 0;
                if (p.Rows.Count > 0)
                {
                    // Example: rows with X 0 and X 10 and index 1 give X = 5. Index 0 copies the
                    // first row, an index at the end copies the last row, and an empty table
                    // starts at 0, 0. Values are rounded to four decimals.
                    var prev = p.Rows[Math.Max(0, idx - 1)];
                    var next = p.Rows[Math.Min(p.Rows.Count - 1, idx)];
                    x = idx > 0 && idx < p.Rows.Count ? (prev.X + next.X) / 2 : prev.X;
                    y = idx > 0 && idx < p.Rows.Count ? (prev.Y + next.Y) / 2 : prev.Y;
                }
                p.InsertRow(idx, Math.Round(x, 4), Math.Round(y, 4));
                break;
            }
            case "delrow":
            {
                var grid = FindSiblingDataGrid(fe);
                var selected = grid?.SelectedItems.OfType<PointRow>().ToList();
                using (BatchEdit(MwParamText.UndoDeleteRows(p.DisplayLabel))) p.RemoveRows(selected);
                break;
            }
            case "paste":
            {
                var grid = FindSiblingDataGrid(fe);
                // Holding Shift while clicking paste appends the pasted rows instead of replacing
                // the table.
                var append = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                HandleTablePaste(p, grid, append);
                // Paste and copy set their own status and return here, skipping the shared
                // UpdateChangedText below.
                return;
            }
            case "copytsv":
            {
                var grid = FindSiblingDataGrid(fe);
                HandleTableCopy(p, grid);
                return;
            }
            default:
                // Any other tag, such as the "shp" headers added above, goes to the generic item
                // action handler.
                OnItemAction(p, tag);
                break;
        }
        // Reached by addrow, insrow, delrow and any delegated action, so the changed-count display
        // follows every row edit made here.
        UpdateChangedText();
    }
} // partial class MainWindow
