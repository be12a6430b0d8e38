/*
 * Backs two editor features in the main window: custom CAD layer names and the draft section
 * preview. For layer names, AddCadActions places a button row in the parameter list.
 * OnCadLayerNames collects the layers of the last run, from a cad_layers.csv or DXF files,
 * exporting the prepared result to a temporary folder when no output folder exists. It merges them
 * with the current mapping and opens the dialog, and WriteCadLayerNames validates the result and
 * commits it as one set or unset op. For drafts, RefreshDraftSectionsCore rebuilds the slope,
 * wall, check dam and pond entries behind SlopeBox, and each load method reads edited parameters
 * first, then the working JSON, then fixed defaults, before handing a sketch to Section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>按鈕項：直接執行 GUI 動作（寫 JSON 設定）。</summary>
    private static void AddCadActions(List<ParamItem> list, JsonNode fileJson)
    {
        // Adds nothing when the file has no cad object.
        if (NodeAt(fileJson, "cad") is not JsonObject cad) return;
        // An absent or non-object layer_names map counts as zero entries for the label.
        var nLayers = (cad["layer_names"] as JsonObject)?.Count ?? 0;
        // Anchor the button after cad.layer_standard; failing that, after the last item whose path
        // starts with cad.layer.
        var idx = list.FindIndex(x => x.Path == "cad.layer_standard");
        if (idx < 0) idx = list.FindLastIndex(x => x.Path == "cad.layer_colors" || x.Path.StartsWith("cad.layer"));
        // With an anchor at index 5 the row lands at 6 and takes that item's group; with no anchor
        // it is appended under the CAD output group.
        list.Insert(idx < 0 ? list.Count : idx + 1, new ParamItem
        {
            Path = "cad.layer_names", Kind = ParamKind.Action, Group = idx >= 0 ? list[idx].Group : "CAD 輸出",
            Label = CadLayerText.ActionLabel(nLayers), ActionText = CadLayerText.ActionButton, ActionTag = "cad-names",
            IsHeader = false, ElementIndex = -1, Note = CadLayerText.ActionNote,
        });
    }

    /// <summary>取 DXF 各層名稱（去重）。</summary>
    internal static IEnumerable<string> DxfLayers(string[] lines)
    {
        // Ordinal, so names differing only in case stay separate; a HashSet keeps no order, which
        // is why the DXF path in LastRunLayersAsync sorts the union.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // True while walking the records that follow a 0/LAYER pair, i.e. layer table entries.
        var inLayer = false;
        // DXF text is read as group-code/value line pairs; a trailing unpaired line is ignored.
        for (var i = 0; i + 1 < lines.Length; i += 2)
        {
            var code = lines[i].Trim(); var val = lines[i + 1].Trim();
            // Every 0 code starts a new entity or record, so the flag resets unless that record is
            // a LAYER.
            if (code == "0") inLayer = val == "LAYER";
            else if (code == "8" && val.Length > 0) seen.Add(val); // 實體所在圖層
            else if (code == "2" && inLayer && val.Length > 0) seen.Add(val); // 圖層定義（含尚未被實體使用者）
        }
        return seen;
    }

    /// <summary>切開一行 CSV（支援雙引號與 "" 跳脫），並去掉 BOM。</summary>
    private static List<string> SplitCsv(string line)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        // Quote state carries across commas, so a comma inside quotes stays in the cell: a,"b,c",d
        // gives a | b,c | d.
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                // Inside quotes a doubled quote is one literal quote and both characters are
                // consumed; "x""y" yields x"y.
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (ch == '"') inQuotes = false;
                else sb.Append(ch);
            }
            else if (ch == '"') inQuotes = true;
            else if (ch == ',') { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        // The last cell is added after the loop, so an empty line yields one empty cell and a
        // trailing comma yields a final empty cell; index 0 is therefore always present.
        cells.Add(sb.ToString());
        // Strips the byte-order mark from both ends of each cell, which matters for the first cell
        // of a file's first line; other whitespace is left for the caller.
        return cells.Select(s => s.Trim('\uFEFF')).ToList();
    }

    /// <summary>CAD 圖層命名驗證：每個輸出名需符合保守檔名規則；圖層不在已知清單中則回提示。
    /// 純函式，方便單元測試。</summary>
    internal static (List<string> Errors, List<string> Advice) ValidateLayerNames(
        IReadOnlyDictionary<string, string> map, IReadOnlyCollection<string> known)
    {
        var errors = new List<string>();
        var advice = new List<string>();
        // Each entry maps an internal layer name to its output name; both checks run per entry, so
        // one entry can produce an error and advice.
        foreach (var (name, output) in map)
        {
            if (!LayerNameRule.IsMatch(output))
                errors.Add(CadLayerText.BadOutputName(name, output));
            // An empty known collection turns the unknown-layer check off, which
            // WriteCadLayerNames relies on by passing an empty list.
            if (known.Count > 0 && !known.Contains(name))
                advice.Add(CadLayerText.UnknownLayer(name));
        }
        // 不同圖層被對到同一個輸出名 = 在 CAD 裡會合併，顯然不是工程師的意圖
        foreach (var dup in map.GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            advice.Add(CadLayerText.SharedOutputName(dup.Key, string.Join(CadLayerText.ListSeparator, dup.Select(x => x.Key))));
        // Output names are grouped case-insensitively, so ROAD and road assigned to two layers
        // count as shared; WriteCadLayerNames uses only Errors and discards Advice.
        return (errors, advice);
    }

    /// <summary>
    /// Async void as a UI action handler: the status is set before awaiting the layer scan, which
    /// may run an export, and the dialog opens only after it completes.
    /// </summary>
    private async void OnCadLayerNames()
    {
        SetStatus(CadLayerText.ReadingLayers, Theme.Warning);
        var (layers, source) = await LastRunLayersAsync();

        // 目前的自訂對應（讀檔值 + 本次 GUI 尚未寫回的修改）
        var current = NodeAt(WorkingJson(), "cad.layer_names") is JsonObject map
            ? map.Where(kv => kv.Value is JsonValue jv && jv.TryGetValue<string>(out _)).ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<string>())
            : new Dictionary<string, string>();
        // Pending text edits under cad.layer_names override the working JSON values, of which only
        // strings were kept; the key is the path tail, so cad.layer_names.ROAD sets ROAD.
        foreach (var p in _allParams.Where(p => p.IsChanged && p.Kind == ParamKind.Text && p.Path.StartsWith("cad.layer_names.")))
            current[p.Path["cad.layer_names.".Length..]] = p.Text;

        // An empty layer list still opens the dialog; the status turns to a warning naming the
        // source or the reason.
        SetStatus(layers.Count > 0 ? CadLayerText.LayersFound(layers.Count, source) : CadLayerText.NoLayers(source), layers.Count > 0 ? Theme.Muted : Theme.Warning);

        var dlg = new CadLayerNamesDialog(layers, current, source) { Owner = this };
        // Only an accepted dialog writes; cancel leaves both the JSON and pending edits untouched.
        if (dlg.ShowDialog() == true) WriteCadLayerNames(dlg.Result);
    }

    /// <summary>寫回 cad.layer_names（一個 undo 單位）。
    /// 回傳是否寫回 —— 驗證失敗時保留 GUI 欄位，方便改完再按。</summary>
    internal bool WriteCadLayerNames(IReadOnlyDictionary<string, string> map)
    {
        // Passing no known layers means only name-format errors are collected here.
        var (errors, _) = ValidateLayerNames(map, []); // 名稱不合法時寧可當場不寫
        // On failure nothing is queued and the GUI fields stay as they are.
        if (errors.Count > 0) { SetStatus(CadLayerText.NamesInvalid(string.Join(CadLayerText.ErrorSeparator, errors)), Theme.Danger); return false; }

        var hasNode = NodeAt(WorkingJson(), "cad.layer_names") != null;
        JsonObject op;
        if (map.Count == 0)
        {
            // An empty map with no existing node needs no op and still reports success.
            if (!hasNode) return true; // 沒有自訂對應可清：不寫 no-op
            op = new JsonObject { ["op"] = "unset", ["path"] = "cad.layer_names" }; // 退回內建預設名
        }
        else
        {
            var obj = new JsonObject();
            // 固定順序（Ordinal）：同一份對應無論按幾次按鈕，寫出來的 JSON 都一致。
            foreach (var (name, output) in map.OrderBy(kv => kv.Key, StringComparer.Ordinal)) obj[name] = output;
            op = new JsonObject { ["op"] = "set", ["path"] = "cad.layer_names", ["value"] = obj };
        }
        // The edit is tried against the editor text with the new op appended before anything is
        // committed, so a rejected op leaves _ops unchanged.
        if (!TryEdit(Editor.Text, OpsArray([.. _ops, op]), out _, out var err))
        { SetStatus(CadLayerText.WriteFailed(err), Theme.Danger); return false; }

        using (BatchEdit(CadLayerText.UndoStep(map.Count)))
        {
            // The whole map is now written as one object, so per-key edits and input errors under
            // cad.layer_names are reset rather than left pending beside it; the items are
            // snapshotted before any Reset runs.
            foreach (var p in _allParams.Where(p => (p.IsChanged || p.HasInputError) && p.Path.StartsWith("cad.layer_names.")).ToList()) p.Reset();
            _ops.Add(op);
            // Rebuilding comes after the op is queued so the parameter list reads the new state.
            RebuildParams(null);
        }
        MarkInputsChanged();
        SetStatus(CadLayerText.Written(map.Count), Theme.Success);
        return true;
    }

    /// <summary>是否有任一草稿截面可選（邊坡、隔牆、坎、雨水池，可同時存在）。</summary>
    internal bool HasAnyDraftSection => _draftEntries.Count > 0;
    /// <summary>
    /// Same order as the SlopeBox items, so a selected index addresses an entry directly.
    /// </summary>
    internal IReadOnlyList<DraftSectionEntry> DraftEntries => _draftEntries;

    /// <summary>
    /// 直接列舉 ParamItem 與工作版 JSON 路徑來重建 DraftSectionEntry 清單，並重新填入截面選單。</summary>
    internal void RefreshDraftSectionsCore(bool keepView = false)
    {
        // Hooks the language watch on the first refresh; later calls return at once.
        EnsureDraftLanguageWatch();

        // 檢視執行結果時沒有可編輯的草稿截面。
        if (_results != null) { _draftSlopeIndices.Clear(); _draftEntries.Clear(); return; }

        // 由 ParamItem 與工作版 JSON（NodeAt）讀出真值重建每一章節。
        var wj = WorkingJson();
        var byPath = new Dictionary<string, ParamItem>();
        // TryAdd keeps the first item when several share a path.
        foreach (var p in _allParams) byPath.TryAdd(p.Path, p);

        // Prefers a non-empty single-line parameter text, then a non-empty JSON string, then the
        // given fallback.
        string ReadStr(string path, string fallback)
        {
            if (byPath.TryGetValue(path, out var p) && p.SingleLine && p.Text.Length > 0) return p.Text;
            if (NodeAt(wj, path) is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s)) return s;
            return fallback;
        }

        // Collects the index captured by group 1 from every matching parameter path, deduplicated
        // and ascending; swc.walls.0.name, swc.walls.2.height and swc.walls.0.x give [0, 2].
        List<int> DistinctIndices(string prefixRegex) =>
            _allParams
                .Select(p => Regex.Match(p.Path, prefixRegex))
                .Where(@as => @as.Success)
                .Select(at => int.Parse(at.Groups[1].Value))
                .Distinct().OrderBy(k => k).ToList();

        // 每次重建前先清舊狀態
        _draftSlopeIndices.Clear();
        _draftEntries.Clear();

        // 邊坡：以地形表格參數（model.ground）認定
        var slideIdx = _allParams
            .Where(p => p.Kind == ParamKind.Table && Regex.IsMatch(p.Path, @"^swc\.slopes\.(\d+)\.model\.ground$"))
            .Select(p => int.Parse(p.Path.Split('.')[2]))
            .Distinct().OrderBy(k => k).ToList();
        // Slope indices come from the third path segment, so swc.slopes.3.model.ground gives 3;
        // _draftSlopeIndices keeps them apart from the mixed entry list.
        _draftSlopeIndices.AddRange(slideIdx);
        foreach (var rawI in slideIdx)
        {
            // Default names are numbered from 1 while the stored index stays zero-based.
            var name = ReadStr($"swc.slopes.{rawI}.name", SectionViewText.SlopeDefaultName(rawI + 1));
            _draftEntries.Add(new DraftSectionEntry("slope", rawI, $"swc.slopes.{rawI}", SectionViewText.SlopeDraftEntry(name)));
        }

        // 隔牆：無對應參數時用陣列長度兜底
        var wallIdx = DistinctIndices(@"^swc\.walls\.(\d+)\.");
        // With no parameter for any wall, every element of the JSON array still gets an entry,
        // index 0 to Count − 1.
        if (wallIdx.Count == 0 && NodeAt(wj, "swc.walls") is JsonArray wa) wallIdx = [.. Enumerable.Range(0, wa.Count)];
        foreach (var rawI in wallIdx)
        {
            var name = ReadStr($"swc.walls.{rawI}.name", SectionViewText.WallDefaultName(rawI + 1));
            _draftEntries.Add(new DraftSectionEntry("wall", rawI, $"swc.walls.{rawI}", SectionViewText.WallDraftEntry(name)));
        }

        // 坎：無對應參數時用陣列長度兜底
        var damIdx = DistinctIndices(@"^swc\.check_dams\.(\d+)\.");
        // Same array fallback as walls.
        if (damIdx.Count == 0 && NodeAt(wj, "swc.check_dams") is JsonArray da) damIdx = [.. Enumerable.Range(0, da.Count)];
        foreach (var rawI in damIdx)
        {
            var name = ReadStr($"swc.check_dams.{rawI}.name", SectionViewText.DamDefaultName(rawI + 1));
            _draftEntries.Add(new DraftSectionEntry("dam", rawI, $"swc.check_dams.{rawI}", SectionViewText.DamDraftEntry(name)));
        }

        // 雨水池：出流端節點存在或出現參數即列出
        if (NodeAt(wj, "outflow.pond") is JsonObject || _allParams.Any(p => p.Path.StartsWith("outflow.pond.") && (p.InFile || p.IsChanged)))
        {
            // The outflow pond is a single object, so its entry always carries index 0.
            var nm = ReadStr("outflow.pond.name", SectionViewText.OutflowPondDefaultName);
            _draftEntries.Add(new DraftSectionEntry("outflow_pond", 0, "outflow.pond", SectionViewText.PondDraftEntry(nm)));
        }
        // Ponds under swc.ponds follow the outflow pond, with the same array fallback as walls and
        // dams.
        var pondIdx = DistinctIndices(@"^swc\.ponds\.(\d+)\.");
        if (pondIdx.Count == 0 && NodeAt(wj, "swc.ponds") is JsonArray pa) pondIdx = [.. Enumerable.Range(0, pa.Count)];
        foreach (var rawI in pondIdx)
        {
            var name = ReadStr($"swc.ponds.{rawI}.name", SectionViewText.SwcPondDefaultName(rawI + 1));
            _draftEntries.Add(new DraftSectionEntry("swc_pond", rawI, $"swc.ponds.{rawI}", SectionViewText.PondDraftEntry(name)));
        }

        // With nothing to show, the list and the section view are cleared instead of keeping the
        // last sketch.
        if (_draftEntries.Count == 0)
        {
            SlopeBox.ItemsSource = null;
            Section.Load(null);
            return;
        }

        // 重新填清單
        var prevSel = SlopeBox.SelectedIndex;
        var labels = _draftEntries.Select(e => e.Label).ToList();
        SlopeBox.ItemsSource = labels;
        // Keeps the previous position clamped to the new list: selection 4 with only 3 entries now
        // becomes 2; no prior selection picks 0.
        var newSel = Math.Clamp(prevSel < 0 ? 0 : prevSel, 0, labels.Count - 1);
        // A different index goes through the combo box's selection change; an equal index raises
        // no change in WPF, so the entry is loaded here directly with keepView passed on.
        if (SlopeBox.SelectedIndex != newSel) SlopeBox.SelectedIndex = newSel;
        else LoadDraftSectionEntry(_draftEntries[newSel], keepView);
    }

    internal void LoadDraftSectionEntry(DraftSectionEntry entry, bool keepView = false)
    {
        // Kinds match the strings written in RefreshDraftSectionsCore; an unknown kind loads
        // nothing.
        switch (entry.Kind)
        {
            case "slope": LoadSlopeDraftIntoSection(entry.Index, keepView); break;
            case "wall": LoadWallDraftIntoSection(entry.Index, keepView); break;
            case "dam": LoadDamDraftIntoSection(entry.Index, keepView); break;
            // The outflow pond has no array index; the prefix in LoadPondDraftIntoSection ignores
            // the 0 passed here.
            case "outflow_pond": LoadPondDraftIntoSection(isOutflow: true, 0, keepView); break;
            case "swc_pond": LoadPondDraftIntoSection(isOutflow: false, entry.Index, keepView); break;
        }
    }

    /// <summary>路徑 → 既有 ParamItem。</summary>
    private Dictionary<string, ParamItem> ParamMapByPath()
    {
        // First item wins on duplicate paths, matching the map built in RefreshDraftSectionsCore.
        var byPath = new Dictionary<string, ParamItem>();
        foreach (var p in _allParams) byPath.TryAdd(p.Path, p);
        return byPath;
    }

    /// <summary>
    /// A Number parameter holding a value beats the JSON; the JSON is tried as double, then int;
    /// anything else, including a missing path, gives null so callers apply their defaults.
    /// </summary>
    private static double? ReadParamNum(Dictionary<string, ParamItem> byPath, JsonNode? wj, string path)
    {
        if (byPath.TryGetValue(path, out var p) && p.Kind == ParamKind.Number && p.HasNumber) return p.Number;
        if (NodeAt(wj, path) is JsonValue v)
        {
            if (v.TryGetValue<double>(out var d)) return d;
            if (v.TryGetValue<int>(out var n)) return n;
        }
        return null;
    }

    private static bool ReadParamBool(Dictionary<string, ParamItem> byPath, JsonNode? wj, string path, bool fallback = false)
    {
        // A Bool parameter wins even when unchanged; the JSON is read only when no such parameter
        // exists.
        if (byPath.TryGetValue(path, out var p) && p.Kind == ParamKind.Bool) return p.BoolValue;
        if (NodeAt(wj, path) is JsonValue v && v.TryGetValue<bool>(out var b)) return b;
        return fallback;
    }

    private static string ReadParamChoiceOrStr(Dictionary<string, ParamItem> byPath, JsonNode? wj, string path, string fallback)
    {
        if (byPath.TryGetValue(path, out var p))
        {
            // A choice with a non-empty selected value wins, then non-empty single-line text, then
            // a non-empty JSON string, else the fallback.
            if (p.Kind == ParamKind.Choice && p.Selected?.Value is { Length: > 0 } sv) return sv;
            if (p.SingleLine && p.Text.Length > 0) return p.Text;
        }
        if (NodeAt(wj, path) is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s)) return s;
        return fallback;
    }

    /// <summary>把 swc.walls.N 載入為截面檢視草稿（含自訂斷面）。與 SlopeBox 共用同一個選項清單。值由 ParamItem
    /// 或工作版 JSON（NodeAt）讀入。</summary>
    internal void LoadWallDraftIntoSection(int wallIdx, bool keepView = false)
    {
        var byPath = ParamMapByPath();
        var wj = WorkingJson();
        var prefix = $"swc.walls.{wallIdx}";

        var name = ReadParamChoiceOrStr(byPath, wj, $"{prefix}.name", SectionViewText.WallDefaultName(wallIdx + 1));

        // A missing type falls back to inverted_t, which also selects the toe + stem + heel base
        // width below.
        var wtype = ReadParamChoiceOrStr(byPath, wj, $"{prefix}.section.type", "inverted_t");
        List<(System.Windows.Point[] Pts, bool Drag, string Label)>? wcustom = null;
        // 未設參數化斷面（無高度、section.type 未定義）時，才以 bodies 繪自訂斷面。
        var hasParametric = ReadParamNum(byPath, wj, $"{prefix}.section.height_m").HasValue
            || (byPath.TryGetValue($"{prefix}.section.type", out var typeItem) && (typeItem.InFile || typeItem.IsChanged));
        // Bodies are drawn only when neither a height nor a type set in file or GUI marks the wall
        // as parametric, and the bodies array is non-empty.
        if (!hasParametric && NodeAt(wj, $"{prefix}.bodies") is JsonArray wba && wba.Count > 0)
        {
            wcustom = [.. wba.OfType<JsonObject>().Select(b =>
            {
                // Each polygon point is a JSON array whose first two numbers are x and y; shorter
                // points are dropped.
                var poly = b["polygon"] is JsonArray pa
                    ? pa.OfType<JsonArray>().Where(p => p.Count >= 2).Select(p => new System.Windows.Point(p[0].GetValue<double>(), p[1].GetValue<double>())).ToArray()
                    : [];
                // The second tuple item is the Drag flag from IsConcreteUnitWeight; a body with no
                // numeric unit_weight uses 23.5, which is at least 23 and so counts as concrete.
                // Bodies left with fewer than three points are skipped.
                return (poly, IsConcreteUnitWeight(b["name"]?.GetValue<string>() ?? "",
                        b["unit_weight"] is JsonValue v && v.TryGetValue<double>(out var w) ? w : 23.5),
                    Label: b["name"]?.GetValue<string>() ?? "牆體");
            }).Where(x => x.poly.Length >= 3)];
        }

        // Each field takes the parameter or JSON value, else a fixed default; KeyX falls back to
        // the toe length, itself 0.7 when unset.
        var draft = new SectionView.WallSketchData {
            Type = wtype,
            Height = ReadParamNum(byPath, wj, $"{prefix}.section.height_m") ?? 4.0,
            StemTop = ReadParamNum(byPath, wj, $"{prefix}.section.stem_top_m") ?? 0.30,
            StemBottom = ReadParamNum(byPath, wj, $"{prefix}.section.stem_bottom_m") ?? 0.45,
            BaseThickness = ReadParamNum(byPath, wj, $"{prefix}.section.base_thickness_m") ?? 0.50,
            Toe = ReadParamNum(byPath, wj, $"{prefix}.section.toe_m") ?? 0.70,
            Heel = ReadParamNum(byPath, wj, $"{prefix}.section.heel_m") ?? 1.65,
            BatterFront = ReadParamBool(byPath, wj, $"{prefix}.section.batter_front"),
            TopWidth = ReadParamNum(byPath, wj, $"{prefix}.section.top_width_m") ?? 0.50,
            BaseWidth = ReadParamNum(byPath, wj, $"{prefix}.section.base_width_m") ?? 2.20,
            FrontSlope = ReadParamNum(byPath, wj, $"{prefix}.section.front_slope") ?? 0.2,
            KeyDepth = ReadParamNum(byPath, wj, $"{prefix}.key_depth_m") ?? 0.0,
            KeyWidth = ReadParamNum(byPath, wj, $"{prefix}.key_width_m") ?? 0.40,
            KeyX = ReadParamNum(byPath, wj, $"{prefix}.key_x_m") ?? (ReadParamNum(byPath, wj, $"{prefix}.section.toe_m") ?? 0.7),
            PassiveDepth = ReadParamNum(byPath, wj, $"{prefix}.passive.depth_m") ?? 0.0,
            BackfillSlopeDeg = ReadParamNum(byPath, wj, $"{prefix}.backfill.slope_deg") ?? 0.0,
            SurchargeKpa = ReadParamNum(byPath, wj, $"{prefix}.surcharge_kpa") ?? 0.0,
            WaterHeight = ReadParamNum(byPath, wj, $"{prefix}.water_height_m") ?? 0.0,
            CustomBodies = wcustom,
        };
        Section.LoadWallDraft(SectionViewText.WallDraftTitle(name), draft, keepView);
        // Geometry warnings from Section replace the summary and show in the danger colour.
        if (Section.GeoWarningCount > 0)
            { SlopeInfo.Text = SectionViewText.WallDraftDiag(Section.GeoWarningMessages); SlopeInfo.Foreground = Theme.Danger; }
        else
        {
            // Base width by type: gravity uses BaseWidth, l_shape stem bottom + heel, any other
            // toe + stem bottom + heel; with defaults that is 0.70 + 0.45 + 1.65 = 2.80.
            var bw = string.Equals(wtype, "gravity", StringComparison.OrdinalIgnoreCase) ? draft.BaseWidth
                : string.Equals(wtype, "l_shape", StringComparison.OrdinalIgnoreCase) ? draft.StemBottom + draft.Heel
                : draft.Toe + draft.StemBottom + draft.Heel;
            SlopeInfo.Text = SectionViewText.WallDraftInfo(draft.Height, bw, draft.KeyDepth, draft.KeyX);
            SlopeInfo.Foreground = Theme.Muted;
        }
    }
    /// <summary>Concrete bodies (by name, or by a unit weight of 23 kN/m³ or more) are the wall's material, not soil.</summary>
    internal static bool IsConcreteUnitWeight(string name, double unitWeight)
        => name.Contains("混凝土") || name.Contains("コンクリート") || name.Contains("concrete", StringComparison.OrdinalIgnoreCase)
           || unitWeight >= 23.0;

    /// <summary>
    /// Set once the handler is attached, so repeated refreshes do not add more handlers.
    /// </summary>
    private bool _draftLanguageWatch;

    /// <summary>Once: a language switch rebuilds the draft section list so its labels follow the language.</summary>
    private void EnsureDraftLanguageWatch()
    {
        // While LangButton is still null the flag stays false, so a later refresh tries again.
        if (_draftLanguageWatch || LangButton == null) return;
        _draftLanguageWatch = true;
        // Watches the button's Content; the refresh is queued at Background priority so it runs
        // after the current dispatcher work of the switch, and is skipped while results are shown.
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(System.Windows.Controls.ContentControl.ContentProperty, typeof(System.Windows.Controls.ContentControl))
            ?.AddValueChanged(LangButton, (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                (Action)(() => { if (_results == null) RefreshDraftSectionsCore(keepView: true); })));
    }

    /// <summary>把 swc.check_dams.N 載入為截面檢視草稿。</summary>
    internal void LoadDamDraftIntoSection(int damIdx, bool keepView = false)
    {
        var byPath = ParamMapByPath();
        var wj = WorkingJson();
        var prefix = $"swc.check_dams.{damIdx}";
        var name = ReadParamChoiceOrStr(byPath, wj, $"{prefix}.name", SectionViewText.DamDefaultName(damIdx + 1));
        // Local reader for keys under this dam's prefix.
        double? N(string key) => ReadParamNum(byPath, wj, $"{prefix}.{key}");
        var draft = new SectionView.DamSketchData
        {
            Ha = N("dam_height_m") ?? 7.0,
            He = N("effective_height_m") ?? 5.5,
            Crest = N("crest_width_m") ?? 2.0,
            DsSlope = N("ds_slope") ?? 0.20,
            UsSlope = N("us_slope") ?? 0.80,
            BedSlope = N("bed_slope") ?? 0.08,
            DepositRatio = N("deposit_slope_ratio") ?? 0.6667,
            ToeKey = N("toe_key_m") ?? 0.0,
            SpillwayBottom = N("spillway_bottom_m") ?? 8.0,
            SpillwaySlope = N("spillway_side_slope") ?? 0.5,
        };
        Section.LoadDamDraft(SectionViewText.DamDraftTitle(name), draft, keepView);
        if (Section.GeoWarningCount > 0)
            { SlopeInfo.Text = SectionViewText.DamDraftDiag(Section.GeoWarningMessages); SlopeInfo.Foreground = Theme.Danger; }
        else
        {
            // Base length = crest + (downstream + upstream batter) × dam height; embedment = Ha − He.
            var baseLength = draft.Crest + (draft.DsSlope + draft.UsSlope) * draft.Ha;
            // With defaults: base length 2.0 + (0.20 + 0.80) × 7.0 = 9.0 and embedment 7.0 − 5.5 =
            // 1.5; embedment never goes below zero.
            SlopeInfo.Text = SectionViewText.DamDraftInfo(draft.Ha, draft.He, Math.Max(0, draft.Ha - draft.He), baseLength, draft.SpillwayBottom);
            SlopeInfo.Foreground = Theme.Muted;
        }
    }

    /// <summary>把 outflow.pond 或 swc.ponds.N 載入為截面檢視草稿（高程與尺寸）。</summary>
    internal void LoadPondDraftIntoSection(bool isOutflow, int pondIdx, bool keepView = false)
    {
        var byPath = ParamMapByPath();
        var wj = WorkingJson();
        // The outflow pond ignores pondIdx.
        var prefix = isOutflow ? "outflow.pond" : $"swc.ponds.{pondIdx}";
        var name = ReadParamChoiceOrStr(byPath, wj, $"{prefix}.name",
            isOutflow ? SectionViewText.OutflowPondDefaultName : SectionViewText.SwcPondDefaultName(pondIdx + 1));
        // Keys are read on the pond itself first, then under its storage block.
        double? N(string key) => ReadParamNum(byPath, wj, $"{prefix}.{key}") ?? ReadParamNum(byPath, wj, $"{prefix}.storage.{key}");
        // The first orifice and weir among the outlets stand in when the pond has no direct keys.
        var outlets = (NodeAt(wj, $"{prefix}.outlets") as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        // Looks only at the first outlet of the given kind; a missing key or a non-number there
        // gives null even if a later outlet of that kind has the value.
        double? Outlet(string kind, string key) => outlets.FirstOrDefault(o => o["kind"]?.GetValue<string>() == kind)?[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
        // Curve points are [x, y] arrays; entries with fewer than two items are dropped, and the
        // curve is used only when two or more points remain.
        var curve = NodeAt(wj, $"{prefix}.storage.curve") is JsonArray ca
            ? ca.OfType<JsonArray>().Where(p => p.Count >= 2).Select(p => new System.Windows.Point(p[0]!.GetValue<double>(), p[1]!.GetValue<double>())).ToList()
            : null;
        var draft = new SectionView.PondSketchData
        {
            BottomElev = N("bottom_elev") ?? 20.0,
            TopElev = N("top_elev") ?? 22.5,
            Length = N("length_m") ?? 40.0,
            Width = N("width_m") ?? 24.0,
            SideSlope = N("side_slope") ?? 0.5,
            Freeboard = N("freeboard_m") ?? 0.30,
            OrificeInvert = N("orifice_invert_elev") ?? Outlet("orifice", "invert_elev"),
            OrificeDia = N("orifice_diameter_m") ?? Outlet("orifice", "diameter_m"),
            WeirCrest = N("spillway_crest_elev") ?? Outlet("weir", "crest_elev"),
            WeirLength = N("spillway_length_m") ?? Outlet("weir", "length_m"),
            StorageCurve = curve is { Count: >= 2 } ? curve : null,
        };
        Section.LoadPondDraft(SectionViewText.PondDraftTitle(name), draft, keepView);
        if (Section.GeoWarningCount > 0)
            { SlopeInfo.Text = SectionViewText.PondDraftDiag(Section.GeoWarningMessages); SlopeInfo.Foreground = Theme.Danger; }
        else
        {
            // Top is at least 0.4 above bottom: bottom 20.0 and top 20.2 draw to 20.4; with
            // defaults, top 22.5 gives depth 2.5 and 22.2 after freeboard.
            var top = Math.Max(draft.BottomElev + 0.4, draft.TopElev);
            SlopeInfo.Text = SectionViewText.PondDraftInfo(draft.BottomElev, top, top - draft.BottomElev, top - draft.Freeboard, draft.OrificeInvert, draft.WeirCrest);
            SlopeInfo.Foreground = Theme.Muted;
        }
    }

    /// <summary>
    /// Internal layer names of the last run: the cad_layers.csv or the DXF files of the last export,
    /// else the prepared result written to a temporary folder. An empty list comes with the reason.
    /// </summary>
    private async System.Threading.Tasks.Task<(List<string> layers, string source)> LastRunLayersAsync()
    {
        // The last output folder is used when it still exists; otherwise the prepared result is
        // exported afresh.
        var dir = _lastOutDir;
        if (dir == null || !System.IO.Directory.Exists(dir))
        {
            // Both a prepared job and shown results are needed for a fresh export.
            if (_prepared == null || !_results.HasValue) return ([], CadLayerText.SourceNoResults);
            // A new temporary folder per call, named with the first 8 hex digits of a GUID.
            dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hydrostudio-cad-" + Guid.NewGuid().ToString("N")[..8]);
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                var job = new PreparedExport { prepared = _prepared, dir = dir };
                // Export runs on the thread pool so the window stays responsive; its returned text
                // is parsed as JSON to read the engine's status.
                using var doc = JsonDocument.Parse(await System.Threading.Tasks.Task.Run(job.Export));
                var err = Services.EngineService.ExtractError(doc.RootElement);
                if (!err.Ok) return ([], CadLayerText.SourceExportFailed(err.FormatError("")));
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                // Only the listed failures become a reason string; other exceptions propagate to
                // the caller.
                return ([], CadLayerText.SourceExportFailed(ex.Message));
            }
        }
        try
        {
            // A cad_layers.csv anywhere under the folder wins over DXF files; the first one found
            // is used.
            var csv = System.IO.Directory.EnumerateFiles(dir, "cad_layers.csv", System.IO.SearchOption.AllDirectories).FirstOrDefault();
            if (csv != null)
            {
                // First column of each row after the header is the internal layer.
                var rows = (await System.IO.File.ReadAllLinesAsync(csv)).Skip(1).Select(l => SplitCsv(l)[0].Trim()).Where(n => n.Length > 0);
                // CSV names keep file order after duplicates are removed; the DXF path below sorts
                // instead.
                return (rows.Distinct(StringComparer.Ordinal).ToList(), CadLayerText.SourceCsv);
            }
            var dxfs = System.IO.Directory.EnumerateFiles(dir, "*.dxf", System.IO.SearchOption.AllDirectories).ToList();
            var layers = new List<string>();
            // Every DXF file is read whole and its layers merged; the source text reports how many
            // files were read.
            foreach (var f in dxfs) layers.AddRange(DxfLayers(await System.IO.File.ReadAllLinesAsync(f)));
            return (layers.Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList(), CadLayerText.SourceDxf(dxfs.Count));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            return ([], CadLayerText.SourceReadFailed(ex.Message));
        }
    }
}
