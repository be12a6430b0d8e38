/*
 * Carries out the buttons on parameter-list rows: OnItemAction picks a branch by action name
 * together with the row's kind, and most branches record the edit as a JSON op in _ops instead of
 * touching the editor text. After queuing an op, the branch calls RebuildParams (with a path remap
 * when existing paths move or vanish) and then SetStatus. Shapefile conversion and renaming first
 * run the whole op buffer plus the new ops through TryEdit on the editor text, and add them to
 * _ops only if the engine accepts; a rejection leaves the buffer as it was. Renaming then rewrites
 * changed text parameters that still hold the old id, including words inside RULE text. Helpers
 * build unique names, shift the coordinates of copies and choose a start point for new shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using HydroStudio.Contracts;
using HydroStudio.Services;
using Microsoft.Win32;
using System.Text.Json.Nodes;
using System.Windows;

namespace HydroStudio;

/// <summary>
/// 参数栏的按钮动作：图 / 加 / 复制 / 删 / 转 SHP，以及整张表的展开编辑（ElementTable）。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>列表项上的一次动作。所有改动走 op 缓冲，引擎兜底；这里只负责“按数据类型分派”。</summary>
    private void OnItemAction(ParamItem p, string action)
    {
        // One snapshot of the working document is read before dispatch; the add, copy and rename
        // branches all look up existing values in it.
        var json = WorkingJson();
        // Each case pairs an action with a kind guard. An action whose guard matches no case does
        // nothing here except the UpdateChangedText call at the end.
        switch (action)
        {
            case "shp" when p.Kind == ParamKind.Action:           // 边界导入：参数表里一键，当场算面积
                ConvertShapefile(p.Path);
                break;
            // The pick actions differ only in the action string, which is passed on so OnRefPick
            // can tell which kind of pick was asked for.
            case "pick-horner" when p.Kind == ParamKind.Action:   // 图上取点
                OnRefPick(p, action);
                break;
            case "pick-rainp" when p.Kind == ParamKind.Action:    // 图上取点
                OnRefPick(p, action);
                break;
            case "pick-rm" when p.Kind == ParamKind.Action:       // 图上取点
                OnRefPick(p, action);
                break;
            case "pick-km" when p.Kind == ParamKind.Action:       // 图上取点
                OnRefPick(p, action);
                break;
            case "pick-qty" when p.Kind == ParamKind.Action:      // 图上选区域
                OnRefPick(p, action);
                break;
            case "pick-mat-ditch" when p.Kind == ParamKind.Action: // 图上框选路段
                OnRefPick(p, action);
                break;
            case "pick-mat-wall" when p.Kind == ParamKind.Action:  // 图上框选路段
                OnRefPick(p, action);
                break;
            case "intl-compare" when p.Kind == ParamKind.Action:
                OnIntlCompare();
                break;
            case "cad-names" when p.Kind == ParamKind.Action:     // CAD 导入：查看/编辑全部图层名
                OnCadLayerNames();
                break;
            case "bulk-table" when p.Kind == ParamKind.List:      // 整张表：弹出编辑器
                OpenElementTable(p.ArrayPath);
                // Returns rather than breaks, so UpdateChangedText is skipped for this branch, as
                // it is for locate, preset and the early exits below.
                return;

            case "add" when p.Kind == ParamKind.List:   // 在表尾追加一行：表格类元素走元素向导
                if (p.ElementKind == "table")
                {
                    // The engine returns a result envelope plus a JsonDocument; the using block
                    // disposes the document after the dialog has read its fields property.
                    var (envelope, doc) = EngineService.GetNewElementDoc(WorkingText(), p.ArrayPath);
                    using (doc)
                    {
                        if (!envelope.Ok)
                        {
                            SetStatus(MwParamText.AddFailed(ProjectErrorText.Localize(envelope.FormatError(""))), Theme.Danger);
                            return;
                        }
                        if (!string.IsNullOrEmpty(envelope.Note))   // 引擎附带的提示：先预警
                            SetStatus(MwParamText.AddNote(p.DisplayElementName, ProjectErrorText.Localize(envelope.Note!)), Theme.Warning);
                        var dlg = MakeNewElementDialog(p, doc.RootElement.GetProperty("fields"), json);   // 全字段填值 + 地图拉点，一次建成
                        // The row is appended only when the dialog is confirmed and produced a
                        // result; cancelling adds no op.
                        if (dlg.ShowDialog() == true && dlg.Result != null) AddElement(p.ArrayPath, dlg.Result);
                    }
                    // This break ends table-kind lists. The bare block below handles every other
                    // list kind.
                    break;
                }
                {
                    // 复制出一条并把坐标平移，再交给 append
                    // 表没行：从默认点起一个小方框
                    var copied = (NodeAt(json, p.ArrayPath) as JsonArray)?.LastOrDefault()?.DeepClone() as JsonArray;
                    JsonNode value;
                    if (copied is { Count: > 0 }) { Offset(copied, 10, 0); value = copied; }
                    else
                    {
                        var at = DefaultPoint(json);
                        // A 10 by 10 square starting at the default point: from (3,4) the corners
                        // are (3,4), (13,4), (13,14), (3,14).
                        value = new JsonArray(Pt(at.X, at.Y), Pt(at.X + 10, at.Y), Pt(at.X + 10, at.Y + 10), Pt(at.X, at.Y + 10));
                    }
                    // 这里也走 op，和其它新增走同一条路：引擎报错能接住，删除/undo 链路不用单做一遍
                    _ops.Add(new JsonObject { ["op"] = "append", ["path"] = p.ArrayPath, ["value"] = value });
                    // No remap is needed because the appended row goes at the end and no existing
                    // path changes.
                    RebuildParams();
                    SetStatus(MwParamText.AddedPending(p.DisplayElementName), Theme.Success);
                    break;
                }
            case "augment" when p.Kind == ParamKind.List:   // 操作向导
                OnAugmentWizard(p);
                break;
            case "add" when p.Kind == ParamKind.Map:   // 起一个新键名
                {
                    // The suggested key appends Count + 1 to the element name, so a map with two
                    // entries proposes a name ending in 3.
                    var dlg = new InputDialog(MwParamText.AddTitle(p.DisplayElementName),
                        MwParamText.NamePrompt(p.DisplayElementName), $"新{p.ElementName}{p.Count + 1}");
                    dlg.Owner = this;
                    if (dlg.ShowDialog() == true) AddMapEntry(p, dlg.Value);
                    break;
                }
            case "copy" when p.Kind == ParamKind.Element:  // 行尾连续性已由引擎兜底
                {
                    var copy = (NodeAt(json, p.Path)?.DeepClone() as JsonObject);
                    // A path that does not resolve to an object leaves nothing to copy, and the
                    // action stops without an op.
                    if (copy == null) return;
                    var siblings = NodeAt(json, p.ArrayPath) as JsonArray ?? new JsonArray();
                    // Both id and name strings of every sibling go into one set, so a new id
                    // cannot reuse an existing name or the other way round; non-string values
                    // become "" and are filtered out.
                    var used = new HashSet<string>(siblings.OfType<JsonObject>().SelectMany(x => new JsonNode?[] { x["id"], x["name"] })
                                                          .OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var t) ? t : "")
                                                          .Where(t => t.Length > 0));
                    // UniqueName adds each result to used, so when id and name are both "c1" the
                    // copy gets id c2 and name c3.
                    foreach (var key in new[] { "id", "name" }) // 名字是表的外键：原样复制就是一张不一致的表
                        if (copy[key] is JsonValue v && v.TryGetValue<string>(out var name))
                            copy[key] = UniqueName(name, used);
                    Offset(copy, 5, 5);                          // 偏一点，免得布置图上和原件重叠
                    AddElement(p.ArrayPath, copy);
                    break;
                }
            case "delete" when p.Kind is ParamKind.Element or ParamKind.Table:
                // The remap drops the entry and everything under it; testing for the path plus "."
                // keeps a sibling such as "a.b10" when "a.b1" is deleted.
                if (p.MapEntry)                  // 这是映射项：从映射里删
                {
                    _ops.Add(new JsonObject { ["op"] = "unset", ["path"] = p.Path });
                    RebuildParams(path => path == p.Path || path.StartsWith(p.Path + ".") ? null : path);
                    SetStatus(MwParamText.Deleted(p.DisplayLabel), Theme.Success);
                }
                else                             // 数组元素 = 一行：就地开 remove op
                {
                    // The index is the text after the last dot, e.g. "x.items.3" gives 3;
                    // int.Parse throws if that segment is not a number. The array path and that
                    // index go to RemapAfterRemove for the rebuild.
                    var idx = int.Parse(p.Path[(p.Path.LastIndexOf('.') + 1)..]);
                    _ops.Add(new JsonObject { ["op"] = "remove", ["path"] = p.Path });
                    RebuildParams(RemapAfterRemove(p.ArrayPath, idx));
                    SetStatus(MwParamText.Deleted(p.DisplayLabel), Theme.Success);
                }
                break;

            case "locate":   // 在布置图上定位本项对应的元素
                LocateElement(p.Path);
                return;
            case "preset":   // 把这一项存成预设
                SaveAsPreset(p, null);
                return;
            case "rename":   // 改名并批量更新引用
                // The current name is read before the dialog opens and is shown as its starting
                // text.
                var old = RenameOld(p, json);
                var dlgR = new InputDialog(MwParamText.RenameTitle(p.DisplayLabel), MwParamText.RenamePrompt(RenameRefsText(p)), old);
                dlgR.Owner = this;
                if (dlgR.ShowDialog() == true) RenameItem(p, dlgR.Value);
                break;
        }
        // Runs after every case that ends with break, including a cancelled dialog.
        UpdateChangedText();
    }

    /// <summary>几何简述：单环是“多少点”，挖空的是“多少环 / 挖掉多少点”。</summary>
    private static string AreaText(JsonNode? a)
    {
        // Anything but an array yields an empty description.
        if (a is not JsonArray rings) return "";
        // When every element is an array, the node is one ring of points and the count is its
        // point count; an empty array also lands here and reports 0.
        if (rings.All(x => x is JsonArray))
            return MwParamText.AreaPoints(rings.Count);
        // Otherwise only object elements count: two polygons of 4 and 5 points, one with a holes
        // list of 2, give AreaPolygons(2, 2, 9). Non-object elements still add to rings.Count.
        var points = rings.OfType<JsonObject>().Sum(o => (o["polygon"] as JsonArray)?.Count ?? 0);
        var holes = rings.OfType<JsonObject>().Sum(o => (o["holes"] as JsonArray)?.Count ?? 0);
        return MwParamText.AreaPolygons(rings.Count, holes, points);
    }

    /// <summary>“这一块还连着哪些参数”——和转换按钮同一张表。</summary>
    private static bool ReadBy(string source, string path) => source switch
    {
        "flood2d.network.import" => path.StartsWith("flood2d.network.import."),
        "flood2d.buildings" => path is "flood2d.buildings.shp" or "flood2d.buildings.post_shp" or "flood2d.buildings.name_field" or "flood2d.buildings.height_field" or "flood2d.buildings.roof_node_field" or "flood2d.buildings.storage_field" or "flood2d.buildings.opening_field",
        "terrain.points" => path == "terrain.points" || path == "terrain.points_csv" || path == "terrain.points_shp" || path == "terrain.z_field",
        _ => path == source,
    };

    /// <summary>
    /// 矢量数据 → 参数节：不可逆。
    /// 改动过的读表参数先一起写成 op，再做转换；成功后这些读表参数从参数表里摘掉。
    /// </summary>
    private bool ConvertShapefile(string source)
    {
        // Only changed parameters that this source reads are collected; Override reports either an
        // unset flag, which wins, or a value to set.
        var ops = new List<JsonObject>();
        foreach (var p in _allParams.Where(x => x.IsChanged && ReadBy(source, x.Path)))
        {
            var (over, unset) = p.Override();
            if (unset) ops.Add(new JsonObject { ["op"] = "unset", ["path"] = p.Path });
            else if (over != null) ops.Add(new JsonObject { ["op"] = "set", ["path"] = p.Path, ["value"] = over.DeepClone() });
        }
        // The conversion op comes last, so the engine applies the edited read parameters before
        // converting.
        ops.Add(new JsonObject { ["op"] = "shapefile_to_explicit", ["path"] = source });
        var prev = WorkingJson();
        // The trial uses the existing buffer plus the new ops; only on success are they added to
        // _ops below.
        if (!TryEdit(Editor.Text, OpsArray(_ops.Concat(ops)), out var text, out var err))
        {
            SetStatus(MwParamText.ConvertFailed(ProjectErrorText.Localize(err)), Theme.Danger);
            return false;
        }
        // The edited TOML is converted to JSON to count what was created; if that fails, json is
        // null and every count reads as 0.
        var toml = Native.TomlToJson(text, out _);
        var json = toml == null ? null : JsonNode.Parse(toml);
        _ops.AddRange(ops);
        // 读表参数已随转换消耗，从参数表里摘掉
        RebuildParams(path => ReadBy(source, path) ? null : path);
        // Counts are differences from the snapshot taken before the edit, e.g. 12 nodes before and
        // 20 after reports 8 new nodes.
        var what = source switch
        {
            "flood2d.network.import" => MwParamText.ConvertedNetwork(
                ArrayCount(json, "flood2d.network.nodes") - ArrayCount(prev, "flood2d.network.nodes"),
                ArrayCount(json, "flood2d.network.links") - ArrayCount(prev, "flood2d.network.links")),
            "flood2d.buildings" => MwParamText.ConvertedBuildings(ArrayCount(json, "flood2d.buildings.items") - ArrayCount(prev, "flood2d.buildings.items")),
            "terrain.boundary_shp" => MwParamText.ConvertedBoundary(AreaText(NodeAt(json, "terrain.boundary"))),
            "terrain.points" => MwParamText.ConvertedPoints(ArrayCount(json, "terrain.points")),
            "terrain.design.points_csv" => MwParamText.ConvertedDesignPoints(ArrayCount(json, "terrain.design.points")),
            "flood2d.network.rules_file" => MwParamText.ConvertedRules(NodeAt(json, "flood2d.network.rules") is JsonValue rv && rv.TryGetValue<string>(out var rt)
                ? rt.Split('\n').Count(l => l.TrimStart().StartsWith("RULE ", StringComparison.OrdinalIgnoreCase)) : 0),
            "flood2d.site_shp" => MwParamText.ConvertedSite(AreaText(NodeAt(json, "flood2d.site_polygon"))),
            _ => MwParamText.ConvertedZone(AreaText(NodeAt(json, source[..^4] + ".polygon"))),
        };
        SetStatus(MwParamText.Converted(what), Theme.Success);
        return true;

        // Returns 0 when the path is missing or not an array.
        static int ArrayCount(JsonNode? j, string path)
            => (NodeAt(j, path) as JsonArray)?.Count ?? 0;
    }

    // ───────── 重命名 & 批量更新引用 ─────────

    /// <summary>改名前参数的名。地图项用的是键名（不在文本里），直接数组元素才读它的 id。</summary>
    private static string RenameOld(ParamItem p, JsonNode? json)
        => p.MapEntry ? Last(p.Path)
                      : NodeAt(json, p.Path + ".id") is JsonValue s && s.TryGetValue<string>(out var id) ? id : "";

    /// <summary>这张表被哪些参数引用，用于改名提示。</summary>
    private static string RenameRefsText(ParamItem p) => Last(p.ArrayPath) switch
    {
        "curves" => MwParamText.RenameRefsCurves,
        "timeseries" => MwParamText.RenameRefsTimeseries,
        "streets" => MwParamText.RenameRefsStreets,
        "nodes" => MwParamText.RenameRefsNodes,
        _ => MwParamText.RenameRefsLinks,
    };

    /// <summary>
    /// 改名并批量更新引用。
    /// 引擎只改这一项的 id / 键名；下游每一处引用它的地方，是这里改 buffer 里那几个参数的文本。
    /// </summary>
    private bool RenameItem(ParamItem p, string to)
    {
        // A name that is empty after trimming, or that equals the old one, returns false without
        // queuing any op.
        to = to.Trim();
        var old = RenameOld(p, WorkingJson());
        if (to.Length == 0 || to == old) return false;

        var rename = new JsonObject { ["op"] = "rename", ["path"] = p.Path, ["to"] = to };
        // 先在正式缓冲上试一次：重名/冲突在这里就被引擎拦下
        if (!TryEdit(Editor.Text, OpsArray(_ops.Append(rename)), out var text, out var err))
        {
            SetStatus(MwParamText.RenameFailed(ProjectErrorText.Localize(err)), Theme.Danger);
            return false;
        }
        _ops.Add(rename);

        // The last segment of the array path chooses the reference keys and RULE keywords below.
        // For nodes, InScope accepts roof_node only under flood2d.buildings and other keys only
        // under flood2d.network; any other array accepts every path.
        var arr = Last(p.ArrayPath);
        // 引用者的作用域：节点改名时，roof_node 只认建筑物那边的，其余只认管网里的；别的表不限。
        bool InScope(string path)
            => arr != "nodes" || (Last(path) == "roof_node" ? path.StartsWith("flood2d.buildings.")
                                                             : path.StartsWith("flood2d.network."));
        // Single-line parameters named by these keys are rewritten only when their whole trimmed
        // text equals the old name. Timeseries and link-like arrays have no such keys and are
        // updated only through rules.
        var keys = arr switch
        {
            "curves" => new[] { "curve", "diversion_curve", "rating_curve" },
            "streets" => new[] { "street" },
            "nodes" => new[] { "from", "to", "roof_node" },
            _ => Array.Empty<string>(),
        };
        // Streets get no RULE keywords, so their rules text is never rewritten.
        var tables = arr switch
        {
            "curves" => new[] { "CURVE" },
            "timeseries" => new[] { "TIMESERIES" },
            "nodes" => new[] { "NODE" },
            _ when arr != "streets" => new[] { "LINK", "CONDUIT", "PUMP", "ORIFICE", "WEIR", "OUTLET" },
            _ => Array.Empty<string>(),
        };
        // Only parameters already marked changed are scanned; ToList fixes the set before any Text
        // is reassigned.
        foreach (var t in _allParams.Where(x => x.IsChanged && x.Kind == ParamKind.Text).ToList())
        {
            if (t.SingleLine && keys.Contains(Last(t.Path)) && t.Text.Trim() == old && InScope(t.Path))
                t.Text = to;
            else if (!t.SingleLine && t.Path.EndsWith(".rules") && tables.Length > 0)
                t.Text = RenameInRules(t.Text, tables, old, to); // RULE 后面的 LINK … / … THEN CONDUIT …
        }
        // 映射项的键名改了，它下面的参数路径跟着挪
        Func<string, string?>? remap = null;
        // For a map entry the key itself moves, e.g. renaming "x.curves.a" to b maps "x.curves.a"
        // to "x.curves.b" and "x.curves.a.0" to "x.curves.b.0".
        if (p.MapEntry)
        {
            var from = p.Path; var np = p.ArrayPath + "." + to;
            remap = path => path == from ? np : path.StartsWith(from + ".") ? np + path[from.Length..] : path;
        }
        RebuildParams(remap);
        SetStatus(MwParamText.Renamed(old, to), Theme.Success);
        UpdateChangedText();
        return true;
    }

    /// <summary>RULE 里这条表后面紧跟 id 的那个词。子串匹配会把 CONDUIT-1 也改成 CONDUIT-X。</summary>
    private static string RenameInRules(string text, string[] kws, string old, string to)
    {
        var lines = text.Split('\n');
        for (var li = 0; li < lines.Length; li++)
        {
            var line = lines[li];
            // Words are runs of non-whitespace with their positions, so a trailing \r stays in the
            // copied text between words.
            var words = Regex.Matches(line, @"\S+").Cast<Match>().ToList();
            var sb = new System.Text.StringBuilder();
            int cut = 0;
            // The loop starts at the second word because a match needs a preceding keyword. "IF
            // LINK C1 FLOW > 5" with C1 renamed to C9 becomes "IF LINK C9 FLOW > 5", while a word
            // like C1X is left alone.
            for (int wi = 1; wi < words.Count; wi++)
            {
                if (words[wi].Value != old) continue;
                if ((kws).Any(k => string.Equals(words[wi - 1].Value, k, StringComparison.OrdinalIgnoreCase)))
                {
                    // The text between the last cut and the match is copied unchanged, then the
                    // new name; cut moves past the old word.
                    sb.Append(line, cut, words[wi].Index - cut).Append(to);
                    cut = words[wi].Index + words[wi].Length;
                }
            }
            // Whatever follows the last replacement, or the whole line when nothing matched, is
            // copied as is.
            sb.Append(line, cut, line.Length - cut);
            lines[li] = sb.ToString();
        }
        return string.Join("\n", lines);
    }

    /// <summary>往映射里加一个键，值按元素类型给一个起始值。</summary>
    private bool AddMapEntry(ParamItem map, string name)
    {
        // An existing key is reported and nothing is queued, so a set op never silently overwrites
        // an entry.
        if (NodeAt(WorkingJson(), map.ArrayPath + "." + name) != null)
        {
            SetStatus(MwParamText.EntryExists(map.DisplayElementName, name), Theme.Danger);
            return false;
        }
        var value = map.ElementKind switch
        {
            "table" => (JsonNode)new JsonObject(),                                              // 名字表：一个空表，字段点开再填
            "numbers" => new JsonArray(JsonNum.Of(0)),                                          // timeseries：一段值，点开再填
            _ => new JsonArray(Pt(0, 0), Pt(1, 1)),                                             // curves：一点现成图形
        };
        // A set op on the new key path rather than an append, because maps are addressed by key.
        _ops.Add(new JsonObject { ["op"] = "set", ["path"] = map.ArrayPath + "." + name, ["value"] = value });
        RebuildParams();
        SetStatus(MwParamText.AddedNamed(map.DisplayElementName, name), Theme.Success);
        return true;
    }

    /// <summary>往数组里追加元素走 op。id、name 由调用方给齐。</summary>
    private void AddElement(string arrayPath, JsonObject value)
    {
        _ops.Add(new JsonObject { ["op"] = "append", ["path"] = arrayPath, ["value"] = value });
        RebuildParams();
        // The status shows id if present, otherwise name; either may be absent.
        var id = value["id"] ?? value["name"];
        SetStatus(MwParamText.AddedElement(ParamBuilder.ElementNameText(arrayPath), id), Theme.Success);
    }

    /// <summary>
    /// A point is a two-number array [x, y].
    /// </summary>
    private static JsonArray Pt(double x, double y) => new(JsonNum.Of(x), JsonNum.Of(y));

    /// <summary>
    /// Walks a node recursively and shifts every point it finds. Only the first two numbers of a
    /// point move, so [1,2,3] becomes [1+dx,2+dy,3]. Object keys other than at, from, to, path,
    /// polygon and holes, such as id, are left untouched, and arrays with fewer than two elements
    /// are only recursed into.
    /// </summary>
    private static void Offset(JsonNode? n, double dx, double dy)
    {
        switch (n)
        {
            case JsonArray a when a.Count >= 2 && a.All(x => x is JsonValue v && v.TryGetValue<double>(out _)):
                a[0] = JsonNum.Of(a[0]!.GetValue<double>() + dx);
                a[1] = JsonNum.Of(a[1]!.GetValue<double>() + dy);
                break;
            case JsonArray a:
                foreach (var x in a) Offset(x, dx, dy);
                break;
            case JsonObject o:
                foreach (var kv in o.ToList())
                    if (kv.Key is "at" or "from" or "to" or "path" or "polygon" or "holes") Offset(kv.Value, dx, dy);
                break;
        }
    }

    /// <summary>给出一个不重名的新名字（conduit26 → conduit27）。</summary>
    private static string UniqueName(string s, HashSet<string> used)
    {
        // b is where the trailing digits start: "conduit26" gives the stem conduit and n = 26, so
        // the first candidate is conduit27, then conduit28 if that is taken.
        var b = s.Length; while (b > 0 && char.IsDigit(s[b - 1])) b--;            // 末尾编号要剥掉
        // BigInteger keeps a digit run of any length, for example a name ending in twelve digits.
        var name = s[..b]; var n = b < s.Length ? BigInteger.Parse(s[b..]) : 1;
        string candidate;
        // Without trailing digits n starts at 1 and a dash is used, so pump becomes pump-2.
        // Leading zeros are lost, so a007 becomes a8.
        do { n++; candidate = b < s.Length ? $"{name}{n}" : $"{name}-{n}"; } while (used.Contains(candidate));
        used.Add(candidate);
        return candidate;
    }

    /// <summary>
    /// 新块的起始点：取地图上最后一次点的位置，
    /// 没有就取第一个节点右边一点的位置。
    /// </summary>
    private Point DefaultPoint(JsonNode? json)
    {
        // The last map click wins. Otherwise the first network node's position shifted 10 in x is
        // used, and the origin when there is no such node.
        if (Map.LastClick is { } p) return p;
        return NodeAt(json, "flood2d.network.nodes.0.at") is JsonArray a && a.Count >= 2
            ? new Point(a[0]!.GetValue<double>() + 10, a[1]!.GetValue<double>())
            : new Point(0, 0);
    }
}
