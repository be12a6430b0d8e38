/*
 * Turns an array of metadata leaves into the flat, sorted list of ParamItem rows shown in the
 * parameter panel, using the current file JSON and the header rows to fill in values, groups and
 * labels. Build first gathers path sets from all leaves, then loops over the leaves: it locates
 * each leaf's group and name, lets a matching header row override them, and builds one row
 * according to the leaf's kind. Table lists and table maps also add one header row per element.
 * The label catalog is opened before the loop, given the current path for each leaf, and reset to
 * null afterwards. Its MissingCount is compared before and after each leaf to decide
 * CatalogComplete.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HydroStudio;

/// <summary>
/// 把中繼資料 leaves 依目前檔案展開成控制項列（元素列、for_each 父項／參數列）。
/// </summary>
internal static partial class ParamBuilder
{
    /// <param name="leaves">中繼資料葉子陣列。</param>
    /// <param name="fileJson">目前檔案內容，用來判斷元素數量與補上目錄沒有的列。</param>
    /// <param name="rows">檔頭列（路徑 → 名稱、單位、目前值），用來標出目錄群組、顯示值。</param>
    public static List<ParamItem> Build(JsonElement leaves, JsonNode? fileJson,
                                        IReadOnlyDictionary<string, ParamRowInfo> rows)
    {
        var list = new List<ParamItem>();
        // BeginBuild runs before any catalog call below, so every per-leaf SetBuildPath,
        // MissingCount and RegisterGroup call happens inside one build.
        ParamLabelCatalog.BeginBuild();
        var leafList = leaves.EnumerateArray().ToList();
        // The set of all leaf paths is only consulted by the choice case's "needs" check. A leaf
        // without a string path contributes "".
        var paths = new HashSet<string>(leafList.Select(l => l.GetProperty("path").GetString() ?? ""));
        // 表格清單與點位清單需知道哪些路徑是表格或點位，以判斷是否要壓平
        var tableListParents = new HashSet<string>(leafList
            .Where(l => GetKind(l) == "list" && GetElement(l) == "table")
            .Select(l => l.GetProperty("path").GetString()!));
        // Points-list parents and map paths let the table case tell whether a table leaf is an
        // entry of such a collection, by comparing them with the table's parent path.
        var pointListParents = new HashSet<string>(leafList
            .Where(l => GetKind(l) == "list" && GetElement(l) == "points")
            .Select(l => l.GetProperty("path").GetString()!));
        var mapPaths = new HashSet<string>(leafList.Where(l => GetKind(l) == "map")
            .Select(l => l.GetProperty("path").GetString()!));
        foreach (var leaf in leafList)
        {
            string path = leaf.GetProperty("path").GetString() ?? "";
            bool inFile = leaf.GetProperty("in_file").GetBoolean();
            bool isInt = leaf.GetProperty("integer").GetBoolean();
            var v = leaf.GetProperty("value");
            // virtual_parent is taken only when it is a JSON string; any other value, or its
            // absence, leaves null.
            string? virtualParent = leaf.TryGetProperty("virtual_parent", out var vp) && vp.ValueKind == JsonValueKind.String
                ? vp.GetString() : null;
            var segs = path.Split('.');

            ParamLabelCatalog.SetBuildPath(path);
            // Snapshot of missing catalog labels, compared at the end of this iteration to set
            // CatalogComplete for this row only.
            int missingBefore = ParamLabelCatalog.MissingCount;
            var (group, name, index, _) = Locate(path, fileJson, tableListParents);
            // 宣告為索引鍵的檔頭列：用它給的群組與名稱，定位只當備援
            rows.TryGetValue(path, out var row);
            // The header row's group and name replace the located ones only when Locate reports
            // index -2. For other indices the row is still used below for values.
            if (row != null && index == -2)
            {
                // The top path segment maps through GroupNames or is shown as is, then joins the
                // header row's group with " › ". For example, "swc.x" gives GroupNames["swc"] ›
                // the row group.
                var grp = GroupNames.TryGetValue(segs[0], out var t) ? t : ParamText.Same(segs[0]);
                group = ParamText.Join(" › ", grp, ParamLabelCatalog.RowGroup(row.Group));
                name = ParamLabelCatalog.RowName(path, row.Name);
            }
            // 單一參數列顯示檔頭列填入的預設值
            var pathRow = row != null && !inFile ? ParamLabelCatalog.RowValue(path, row.Raw, row.Value) : ParamText.Same("");

            // 檔頭列的數值：數值列的現值備援與預設值
            double? rowVal = row != null && row.Raw.ValueKind == JsonValueKind.Number
                ? row.Raw.GetDouble() : null;
            // Parent path of this leaf: "a.b.c" gives "a.b", and a single-segment path gives "".
            // This is separate from the leaf's virtual_parent property.
            string virtParent = path.Contains('.') ? path[..path.LastIndexOf('.')] : "";
            ParamItem item;
            switch (GetKind(leaf))
            {
                case "number":
                {
                    double? orig = v.ValueKind == JsonValueKind.Number ? v.GetDouble() : (double?)null;
                    // The current value prefers the file, then a numeric header row value, then 0.
                    // The slider range is current ± half. With cur=8, half=4 and the range is
                    // 4..12. With cur=0, half=1 and the range is -1..1. With cur=20000, half=50
                    // and the range is 19950..20050.
                    double cur = orig ?? rowVal ?? 0;
                    double half = Math.Abs(cur) >= 10000 ? 50 : Math.Abs(cur) > 1e-9 ? Math.Abs(cur) * 0.5 : 1;
                    // Integer rows get a whole half of at least 1. With cur=1, half 0.5 rounds to
                    // 0, is raised to 1, and the range is 0..2.
                    if (isInt) half = Math.Max(1, Math.Round(half));
                    double min = cur - half, max = cur + half;
                    double? dflt = rowVal;
                    bool alwaysSlider = false;
                    // The first matching suffix replaces the generic range with fixed bounds,
                    // supplies a default when no header value exists, and forces the slider. Max
                    // grows to fit a larger current value: theta_s at 0.7 gives 0.20..0.7. For
                    // alpha_per_m the max is 1.5 times orig (or 3.6), so 16 gives 0.05..24.
                    if (path.EndsWith(".search.min_depth_m", StringComparison.Ordinal) || path.EndsWith(".min_slip_depth_m", StringComparison.Ordinal))
                    { min = 0; max = Math.Max(5, orig ?? rowVal ?? 0.5); dflt = dflt ?? 0.5; alwaysSlider = true; }
                    else if (path.EndsWith(".min_volume_m3", StringComparison.Ordinal) || path.EndsWith(".min_slip_volume_m3", StringComparison.Ordinal))
                    { min = 0; max = Math.Max(25, orig ?? rowVal ?? 2); dflt = dflt ?? 0; alwaysSlider = true; }
                    else if (path.EndsWith(".theta_s", StringComparison.Ordinal))
                    { min = 0.20; max = Math.Max(0.65, orig ?? 0.43); dflt = dflt ?? 0.43; alwaysSlider = true; }
                    else if (path.EndsWith(".theta_r", StringComparison.Ordinal))
                    { min = 0; max = Math.Max(0.25, orig ?? 0.078); dflt = dflt ?? 0.078; alwaysSlider = true; }
                    else if (path.EndsWith(".alpha_per_m", StringComparison.Ordinal))
                    { min = 0.05; max = Math.Max(20, (orig ?? 3.6) * 1.5); dflt = dflt ?? 3.6; alwaysSlider = true; }
                    else if (path.EndsWith(".vg_n", StringComparison.Ordinal))
                    { min = 1.02; max = Math.Max(4, orig ?? 1.56); dflt = dflt ?? 1.56; alwaysSlider = true; }
                    // A missing or non-string formula becomes the empty string.
                    string formula = leaf.TryGetProperty("formula", out var ff) && ff.ValueKind == JsonValueKind.String ? ff.GetString() ?? "" : "";
                    item = new ParamItem
                    {
                        Path = path, Kind = ParamKind.Number, IsInteger = isInt, InFile = inFile, VirtualParent = virtualParent,
                        OriginalNumber = orig, DefaultNumber = dflt, DefaultTri = pathRow, Min = min, Max = max,
                        Formula = formula, AlwaysShowSlider = alwaysSlider,
                    };
                    break;
                }
                case "bool":
                {
                    // A real boolean in the file gives a plain Bool row. Otherwise the case falls
                    // through to a three-way choice.
                    if (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    {
                        item = new ParamItem { Path = path, Kind = ParamKind.Bool, InFile = inFile, VirtualParent = virtualParent,
                                               OriginalBool = v.GetBoolean() };
                        break;
                    }
                    // 檔頭列給了布林值時，按該值標出預設選項
                    var fileVal = row is { Raw.ValueKind: JsonValueKind.True or JsonValueKind.False }
                        ? row.Raw.ValueKind == JsonValueKind.True : (bool?)null;
                    // The null choice stands for leaving the value unset. OriginalChoice is null
                    // so that option starts selected, and its label names the header row's boolean
                    // when one is given.
                    item = new ParamItem
                    {
                        Path = path, Kind = ParamKind.Choice, BoolChoice = true, InFile = inFile, VirtualParent = virtualParent,
                        Choices = new List<ChoiceVM>
                        {
                            new() { Value = null, LabelTri = fileVal is { } fv
                                ? ParamPanelText.DefaultWith(ParamPanelText.YesNo(fv)) : ParamPanelText.DefaultChoice },
                            new() { Value = "true", LabelTri = ParamPanelText.YesNo(true) },
                            new() { Value = "false", LabelTri = ParamPanelText.YesNo(false) },
                        },
                        OriginalChoice = null,
                    };
                    break;
                }
                case "choice":
                {
                    string? cur = v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                    var choices = new List<ChoiceVM>();
                    // The default entry is added only when the file has no string value. Its label
                    // comes from the leaf choice whose value matches the header row's string,
                    // falling back to that raw string.
                    if (cur == null)
                    {
                        string? rv = row != null && row.Raw.ValueKind == JsonValueKind.String ? row.Raw.GetString() : null;
                        string shown = rv == null ? ""
                            : leaf.GetProperty("choices").EnumerateArray().Where(c => c.GetProperty("value").GetString() == rv)
                                  .Select(c => c.GetProperty("label").GetString()).FirstOrDefault() ?? rv;
                        var fileLabelTri = rv != null ? ParamLabelCatalog.ChoiceLabel(path, rv, shown) : ParamText.Same("");
                        // 檔頭列有值時寫出它的標籤；沒有值才標一般的預設
                        choices.Add(new ChoiceVM { Value = null, LabelTri = shown.Length > 0
                            ? ParamPanelText.DefaultWith(fileLabelTri) : ParamPanelText.DefaultChoice });
                    }
                    // Every choice must carry "value", "label" and "requires", since GetProperty
                    // throws when a property is missing.
                    foreach (var c in leaf.GetProperty("choices").EnumerateArray())
                    {
                        string cv = c.GetProperty("value").GetString() ?? "";
                        // 選項需要的路徑不存在時不列出（目前選中的除外）
                        if (c.TryGetProperty("needs", out var need) && need.ValueKind == JsonValueKind.String && cv != cur)
                        {
                            // "needs" is resolved relative to the parent path. For path "a.b.mode"
                            // with needs "curve", the choice survives if some leaf path is
                            // "a.b.curve" or starts with "a.b.curve.". The file's current choice
                            // is never dropped.
                            string needed = virtParent.Length > 0 ? $"{virtParent}.{need.GetString()}" : need.GetString()!;
                            if (!paths.Any(p => p == needed || p.StartsWith(needed + "."))) continue;
                        }
                        var reqList = c.GetProperty("requires").EnumerateArray()
                            .Select(r => (r.GetProperty("key").GetString() ?? "", r.GetProperty("integer").GetBoolean())).ToList();
                        choices.Add(new ChoiceVM { Value = cv, LabelTri = ParamLabelCatalog.ChoiceLabel(path, cv, c.GetProperty("label").GetString() ?? cv),
                            Requires = reqList });
                    }
                    item = new ParamItem { Path = path, Kind = ParamKind.Choice, InFile = inFile, VirtualParent = virtualParent,
                                            Choices = choices, OriginalChoice = cur };
                    break;
                }
                case "table":
                {
                    // Column count defaults to 2 when absent or not a number, and is clamped to
                    // 1..3.
                    int tc = leaf.TryGetProperty("columns", out var tcEl) && tcEl.ValueKind == JsonValueKind.Number ? tcEl.GetInt32() : 2;
                    // A table under a points list or a map is a collection entry: it becomes
                    // deletable and records the parent as its ArrayPath. Only map entries are
                    // renamable.
                    bool listEntry = pointListParents.Contains(virtParent) || mapPaths.Contains(virtParent);
                    item = new ParamItem
                    {
                        Path = path, Kind = ParamKind.Table, InFile = inFile, Columns = Math.Clamp(tc, 1, 3),
                        OriginalTable = v.ValueKind == JsonValueKind.Array ? v.GetRawText() : "null",
                        Deletable = listEntry,
                        MapEntry = mapPaths.Contains(virtParent),
                        CanRename = mapPaths.Contains(virtParent),
                        ArrayPath = listEntry ? virtParent : "",
                    };
                    // Points-list entries are numbered from 1, so segment "0" shows as number 1.
                    // int.Parse throws if that last segment is not an integer.
                    if (pointListParents.Contains(virtParent))
                        name = ParamPanelText.NumberedElement(ElementNameTri(virtParent), int.Parse(segs[^1]) + 1);
                    else if (mapPaths.Contains(virtParent))
                        name = ParamPanelText.NamedEntry(ElementNameTri(virtParent), segs[^1]);
                    break;
                }
                case "list":
                {
                    // The list leaf's value is its element count. A non-number gives 0 and no
                    // element headers.
                    int count = v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
                    // 這裡只取群組名
                    var groupProbe = Locate($"{path}.0.x", fileJson,
                        GetElement(leaf) == "table" ? new HashSet<string>(tableListParents) { path } : tableListParents);
                    // Locate is probed with a fake member path of element 0, only to read its
                    // group. For table lists the list itself is added to the table parents for
                    // that probe.
                    var listGroup = groupProbe.Item1;
                    // 非表格清單沿用本身的群組
                    if (GetElement(leaf) != "table") listGroup = group;
                    item = new ParamItem
                    {
                        Path = path, Kind = ParamKind.List, ArrayPath = path, ElementKind = GetElement(leaf),
                        ElementNameTri = ElementNameTri(path), Count = count, InFile = inFile, ElementIndex = -1, IsHeader = true,
                    };
                    // The list row itself takes the probed group, and its label shows the element
                    // count.
                    group = listGroup;
                    name = ParamPanelText.CountedList(ElementNameTri(path), count);
                    // Only table lists expand into per-element header rows. Each one is located
                    // with this list as a table parent and added before the list row, which is
                    // appended after the switch; the final sort puts them in place.
                    if (GetElement(leaf) == "table")
                    for (int i = 0; i < count; i++)
                    {
                        var (elGroup, elName, _, _) = Locate($"{path}.{i}.x", fileJson,
                            new HashSet<string>(tableListParents) { path });
                        var header = new ParamItem
                        {
                            Path = $"{path}.{i}", Kind = ParamKind.Element, ArrayPath = path,
                            ElementNameTri = ElementNameTri(path), ElementIndex = i, IsHeader = true, InFile = inFile,
                            Group = elGroup.Zh, LabelTri = elName.Head(" · "),
                        };
                        // 檔案元素有 id 值時標頭可改名
                        var jo = NodeAtJson(fileJson, $"{path}.{i}") as JsonObject;
                        // An element header is renamable only when the file element at that index
                        // is an object with an "id" value.
                        header.CanRename = jo != null && jo["id"] is JsonValue;

                        ParamLabelCatalog.RegisterGroup(elGroup);
                        // Init runs only after all properties are set, and the same order holds
                        // for every row built here.
                        header.Init();
                        list.Add(header);
                    }
                    break;
                }
                case "map":
                {
                    int count = v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
                    item = new ParamItem
                    {
                        Path = path, Kind = ParamKind.Map, ArrayPath = path, ElementKind = GetElement(leaf),
                        ElementNameTri = ElementNameTri(path), Count = count, InFile = inFile, ElementIndex = -1, IsHeader = true,
                    };
                    name = ParamPanelText.CountedList(ElementNameTri(path), count);
                    // Map entries come from the actual keys of the file object at this path, in
                    // object order. No entries are added when that node is missing or not an
                    // object.
                    if (GetElement(leaf) == "table")
                    {
                        // 具名表項：以實際的鍵建立每一列
                        var jo = NodeAtJson(fileJson, path) as JsonObject;
                        if (jo != null)
                            foreach (var key in jo.Select(kv => kv.Key))
                            {
                                // Entry rows use ElementIndex -2 and IsHeader false, and always
                                // count as in the file because they come from its keys.
                                var head = new ParamItem
                                {
                                    Path = $"{path}.{key}",
                                    Kind = ParamKind.Element,
                                    ArrayPath = path, ElementNameTri = ElementNameTri(path),
                                    MapEntry = true, CanRename = true, InFile = true,
                                    Group = group.Zh, LabelTri = ParamPanelText.NamedEntry(ElementNameTri(path), key),
                                    ElementIndex = -2, IsHeader = false,
                                };
                                ParamLabelCatalog.RegisterGroup(group);
                                head.Init();
                                list.Add(head);
                            }
                    }
                    break;
                }
                case "line":
                {
                    bool names = GetElement(leaf) == "names";
                    // A string is shown as is, and an array is joined with "、", so ["a","b"]
                    // becomes "a、b". Anything else gives "".
                    string line = v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
                                : v.ValueKind == JsonValueKind.Array ? string.Join("、", v.EnumerateArray().Select(x => x.GetString() ?? ""))
                                : "";
                    item = new ParamItem { Path = path, Kind = ParamKind.Text, SingleLine = true, NamesList = names,
                                            InFile = inFile, VirtualParent = virtualParent, OriginalText = line, DefaultTri = pathRow };
                    break;
                }
                default:
                {
                    // Free text falls back to the header row's string when the file has no string.
                    // This case never sets VirtualParent.
                    string text = v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
                                : row != null && row.Raw.ValueKind == JsonValueKind.String ? row.Raw.GetString() ?? "" : "";
                    item = new ParamItem { Path = path, Kind = ParamKind.Text, InFile = inFile, OriginalText = text };
                    break;
                }
            }

            // Group is applied after the switch so the list case's reassignment of group takes
            // effect.
            item.Group = group.Zh;
            ParamLabelCatalog.RegisterGroup(group);
            // Label priority: an explicit PathLabels entry, then the upstream-ditches label for a
            // names list ending in "from", then a non-empty located name, then a label built from
            // the last key.
            item.LabelTri = PathLabels.TryGetValue(path, out var pl) ? pl
                : item.NamesList && segs[^1] == "from" ? ParamPanelText.UpstreamDitches
                : name.Zh.Length > 0 ? name : KeyLabelTri(segs[^1]);
            // 鋼製壁斷面的高即壁高
            if (segs.Length == 5 && segs[0] == "swc" && segs[1] == "walls" && segs[3] == "section" && segs[4] == "height_m"
                && item.LabelTri.Zh.Contains("斷面 · 高", StringComparison.Ordinal))
                item.LabelTri = new ParamText(item.LabelTri.Zh, item.LabelTri.En.Replace("Height", "Wall height"),
                    item.LabelTri.Ja.Replace("高さ", "壁高"));
            // List rows keep the -1 set above. Every other row, maps included, takes the index
            // from Locate, which overwrites the map row's -1.
            if (item.Kind != ParamKind.List) item.ElementIndex = index;

            // 元素成員的標籤有分段時，短標籤只取最後一段
            int elSep = item.Label.IndexOf(" · ", StringComparison.Ordinal);
            // Only element members with index ≥ 0 get a short label, and only when the label has a
            // " · " separator past its first character. The short label keeps the part after the
            // separator.
            if (index >= 0 && item.Kind is not (ParamKind.List or ParamKind.Map) && elSep > 0)
                item.ShortLabelTri = item.LabelTri.Tail(" · ");

            // 布林列：用檔頭列的現值標出目前值
            if (row != null && item.Kind == ParamKind.Bool)
                item.CurrentTri = ParamLabelCatalog.RowValue(path, row.Raw, row.Value);

            // 檔頭列的值為 null 時標為自動
            item.Auto = row != null && row.Raw.ValueKind == JsonValueKind.Null;

            // 建這一列時目錄沒有缺漏
            item.CatalogComplete = ParamLabelCatalog.MissingCount == missingBefore;
            // Init runs after all labels, flags and values are assigned.
            item.Init();

            list.Add(item);
        }
        // The build path is cleared after the loop, so catalog calls made after Build are not tied
        // to the last leaf.
        ParamLabelCatalog.SetBuildPath(null);
        // Rows come out ordered by GetOrderIndex, then group name, then element index, then each element's
        // header before its members; the original build position is the final key, so rows tying
        // on everything else keep the order they were added in.
        return list.Select((p, i) => (p, i)).OrderBy(x => GetOrderIndex(x.p)).ThenBy(x => x.p.Group, StringComparer.Ordinal)
            .ThenBy(x => x.p.ElementIndex).ThenBy(x => x.p.IsHeader ? 0 : 1).ThenBy(x => x.i).Select(x => x.p).ToList();
    }
}
