/*
 * Builds a navigation tree of categories, then sections or collections, then elements with nested
 * sub-collections, from a flat list of parameter items and the parsed JSON model. A static spec
 * table decides which dotted paths appear as single-object sections and which as array
 * collections. Build indexes the params by array path, walks the specs in order, and uses helpers
 * to read short subtitles from the JSON and to test filter matches. Modified and error flags pass
 * upward by dotted-prefix matching. Top-level lists that no spec claims and that hold items are
 * added to the last category, and expansion comes from the caller's key set when one is given,
 * otherwise from item counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Controls;

namespace HydroStudio;

public static class ModelTreeBuilder
{
    /// <summary>
    /// Sections are paths to single JSON objects shown as section nodes. Arrays are array paths
    /// shown as collections, and a null title there falls back to the list item's element name or
    /// ParamBuilder.ElementNameText. Every title is a zh/en/ja triple resolved through Pick.
    /// </summary>
    private sealed record CategorySpec(
        string Id,
        string Icon,
        (string zh, string en, string ja) Title,
        (string path, string icon, (string zh, string en, string ja) title)[] Sections,
        (string arrPath, string icon, (string zh, string en, string ja)? title)[] Arrays);

    /// <summary>
    /// Titles are resolved during each Build call, so a rebuild picks them again through
    /// UiI18n.Pick.
    /// </summary>
    private static string Pick((string zh, string en, string ja) t) => UiI18n.Pick(t.zh, t.en, t.ja);

    /// <summary>
    /// Category order in the tree follows this array. A path in any spec's Arrays counts as claimed
    /// and is left out of the catch-all pass. All section and array paths together act as known
    /// sub-prefixes: for example, "terrain.design" and "terrain.boundary" are carved out when
    /// deciding whether "terrain" has content of its own.
    /// </summary>
    private static readonly CategorySpec[] Specs =
    {
        new("site_terrain", "🏞️",
            ("基地與地形整地", "Site & terrain grading", "敷地・地形造成"),
            new[]
            {
                ("project", "📋", ("專案基本資料", "Project information", "プロジェクト基本情報")),
                ("terrain", "🗺️", ("數值地形與坡度分析", "DEM & slope analysis", "数値地形・勾配解析")),
                ("terrain.design", "🚜", ("整地設計與挖填邊界", "Grading design & cut/fill boundary", "造成設計・切盛境界"))
            },
            new (string, string, (string, string, string)?)[]
            {
                ("terrain.boundary", "⬠", ("挖填計算範圍多邊形", "Cut/fill boundary polygon", "切盛計算範囲のポリゴン"))
            }),

        new("hydrology_catchment", "🌧️",
            ("水文降雨與集水區", "Hydrology, rainfall & catchments", "水文・降雨・集水区域"),
            new[]
            {
                ("swc.rainfall", "🌦️", ("水保設計降雨設定", "SWC design rainfall", "水土保持の設計降雨")),
                ("outflow.pre", "🌿", ("出流管制：開發前集水區", "Runoff control: pre-development catchment", "流出抑制：開発前の集水区域")),
                ("outflow.post", "🏗️", ("出流管制：開發後集水區", "Runoff control: post-development catchment", "流出抑制：開発後の集水区域")),
                ("flood2d.rain", "⛈️", ("二維淹水：暴雨雨型", "2D flood: design storm", "2次元氾濫：降雨波形"))
            },
            new (string, string, (string, string, string)?)[]
            {
                ("swc.catchments", "🏞️", ("水保集水區", "SWC catchments", "水土保持の集水区域")),
                ("swc.usle", "🌾", ("土壤流失估算分區（USLE）", "Soil loss zones (USLE)", "土壌流亡量の推定区分（USLE）")),
                ("flood2d.zones", "🟩", ("二維地表漫地流分區", "2D overland flow zones", "2次元地表流の区分")),
                ("flood2d.inflows", "💧", ("二維點源入流", "2D point inflows", "2次元の点流入"))
            }),

        new("swc_drainage", "🌊",
            ("水保排水溝與涵洞", "SWC drainage ditches & culverts", "水土保持の排水路・カルバート"),
            Array.Empty<(string, string, (string, string, string))>(),
            new (string, string, (string, string, string)?)[]
            {
                ("swc.ditches", "🌊", ("水保排水溝（含跌水／洩槽）", "SWC drainage ditches (incl. drops/chutes)", "水土保持の排水路（落差工・急流工を含む）")),
                ("swc.culverts", "🕳️", ("水保橫交涵洞", "SWC cross culverts", "水土保持の横断カルバート"))
            }),

        new("network", "🔗",
            ("出流路網與二維管網", "Runoff network & 2D drainage network", "流出ネットワーク・2次元管路網"),
            new[]
            {
                ("flood2d.network", "⚙️", ("二維雨水下水道全域設定", "2D storm sewer global settings", "2次元雨水管路の全体設定"))
            },
            new (string, string, (string, string, string)?)[]
            {
                ("outflow.network.catchments", "🌧️", ("出流路網：子集水區", "Runoff network: subcatchments", "流出ネットワーク：小流域")),
                ("outflow.network.reaches", "〰️", ("出流路網：河道溝渠段", "Runoff network: channel reaches", "流出ネットワーク：河道・水路区間")),
                ("outflow.network.junctions", "🔵", ("出流路網：匯流節點", "Runoff network: junctions", "流出ネットワーク：合流点")),
                ("flood2d.network.nodes", "🔵", ("人孔與放流節點", "Manholes & outfall nodes", "マンホール・放流ノード")),
                ("flood2d.network.links", "➖", ("雨水下水道管渠", "Storm sewer conduits", "雨水管渠")),
                ("flood2d.network.ditches", "〰️", ("二維耦合地表側溝", "2D-coupled surface side ditches", "2次元連成の地表側溝")),
                ("flood2d.network.culverts", "🕳️", ("二維耦合涵洞", "2D-coupled culverts", "2次元連成のカルバート")),
                ("flood2d.network.orifices", "⭕", ("孔口調節設施", "Orifice regulators", "オリフィス調節施設")),
                ("flood2d.network.weirs", "▬", ("溢流堰設施", "Overflow weirs", "越流堰")),
                ("flood2d.network.pumps", "⚡", ("抽水站機組", "Pump units", "ポンプ設備")),
                ("flood2d.network.outlets", "↗️", ("控制出流設施", "Controlled outlets", "放流制御施設")),
                ("flood2d.network.curves", "📈", ("水理特性曲線", "Hydraulic curves", "水理特性曲線")),
                ("flood2d.network.timeseries", "⏱️", ("外水位／入流時間序列", "Stage/inflow time series", "外水位・流入の時系列")),
                ("flood2d.network.streets", "🛣️", ("道路斷面型錄", "Street section catalog", "街路断面カタログ"))
            }),

        new("detention_lid", "💧",
            ("滯洪、沉砂與基地保水", "Detention, sediment & site water retention", "調整池・沈砂池・敷地保水"),
            new[]
            {
                ("outflow.pond", "💧", ("出流管制滯洪池", "Runoff control detention pond", "流出抑制の調整池")),
                ("outflow.optimize", "🎯", ("滯洪池自動尋優設定", "Detention pond auto-optimization", "調整池の自動最適化")),
                ("site_water", "🌱", ("建築基地保水與最小滯洪勾稽", "Site water retention & minimum detention cross-check", "建築敷地保水・最小調整容量の照合"))
            },
            new (string, string, (string, string, string)?)[]
            {
                ("outflow.pond.outlets", "⭕", ("主滯洪池放流構造物", "Main pond outlet structures", "主調整池の放流施設")),
                ("outflow.network.ponds", "💧", ("出流路網：串並聯滯洪池", "Runoff network: series/parallel ponds", "流出ネットワーク：直列・並列の調整池")),
                ("swc.ponds", "💧", ("水保滯洪池", "SWC detention ponds", "水土保持の調整池")),
                ("swc.sediment", "🪣", ("水保臨時／永久沉砂池", "SWC temporary/permanent sediment basins", "水土保持の仮設・恒久沈砂池")),
                ("flood2d.network.ponds", "🌊", ("二維耦合滯洪池", "2D-coupled detention ponds", "2次元連成の調整池")),
                ("site_water.facilities", "🧱", ("基地保水設施項目", "Site water retention facilities", "敷地保水施設")),
                ("site_water.lid", "🌿", ("低衝擊開發（LID）設施", "Low impact development (LID) facilities", "低影響開発（LID）施設"))
            }),

        new("flood2d_objects", "🏢",
            ("二維建物、阻水線與通量線", "2D buildings, barriers & flux lines", "2次元の建物・阻水ライン・流量観測線"),
            new[]
            {
                ("flood2d", "🌊", ("二維淹水網格與模擬設定", "2D flood grid & simulation settings", "2次元氾濫の格子・計算設定")),
                ("flood2d.buildings", "🏢", ("建物圖層與屋頂滯蓄設定", "Building layers & roof storage", "建物レイヤ・屋根貯留の設定"))
            },
            new (string, string, (string, string, string)?)[]
            {
                ("flood2d.buildings.items", "🏠", ("明列建物多邊形", "Listed building polygons", "個別建物のポリゴン")),
                ("flood2d.buildings.polygons", "🏠", ("開發前建物多邊形", "Pre-development building polygons", "開発前の建物ポリゴン")),
                ("flood2d.buildings.post_polygons", "🏗️", ("開發後建物多邊形", "Post-development building polygons", "開発後の建物ポリゴン")),
                ("flood2d.breaklines", "🚧", ("地形阻水線／擋水牆", "Terrain barriers / flood walls", "地形の阻水ライン・止水壁")),
                ("flood2d.flux_lines", "📏", ("斷面流量觀測線", "Cross-section flux lines", "断面流量観測線"))
            }),

        new("slopes", "⛰️",
            ("邊坡穩定分析剖面", "Slope stability sections", "斜面安定解析断面"),
            Array.Empty<(string, string, (string, string, string))>(),
            new (string, string, (string, string, string)?)[]
            {
                ("swc.slopes", "⛰️", ("邊坡穩定剖面", "Slope stability sections", "斜面安定断面"))
            }),

        new("walls", "🧱",
            ("擋土牆、蛇籠與加勁牆", "Retaining, gabion & MSE walls", "擁壁・ふとんかご・補強土壁"),
            Array.Empty<(string, string, (string, string, string))>(),
            new (string, string, (string, string, string)?)[]
            {
                ("swc.walls", "🧱", ("重力式／懸臂式擋土牆", "Gravity/cantilever retaining walls", "重力式・片持ち式擁壁")),
                ("swc.gabion_walls", "🪨", ("多階蛇籠擋土牆", "Multi-tier gabion walls", "多段ふとんかご擁壁")),
                ("swc.mse_walls", "▤", ("加勁擋土牆（MSE）", "MSE walls", "補強土壁（MSE）"))
            }),

        new("check_dams", "🚧",
            ("防砂壩與野溪治理", "Check dams & torrent control", "砂防堰堤・渓流対策"),
            Array.Empty<(string, string, (string, string, string))>(),
            new (string, string, (string, string, string)?)[]
            {
                ("swc.check_dams", "🚧", ("防砂壩／固床工", "Check dams / bed sills", "砂防堰堤・床固工"))
            }),

        new("geotech", "🔩",
            ("大地鑽孔、基樁與深開挖", "Boreholes, piles & deep excavation", "ボーリング・杭・深い掘削"),
            new[]
            {
                ("geotech.liquefaction", "〰️", ("土壤液化潛能評估設定", "Liquefaction potential assessment", "液状化判定の設定"))
            },
            new (string, string, (string, string, string)?)[]
            {
                ("geotech.boreholes", "📍", ("地質鑽探孔位（SPT-N）", "Boreholes (SPT-N)", "ボーリング孔（SPT-N）")),
                ("geotech.profiles", "📐", ("鑽孔地層連線剖面", "Borehole stratigraphic sections", "ボーリング地層断面")),
                ("geotech.piles", "🔩", ("單樁軸向／側向承載", "Single pile axial/lateral capacity", "単杭の鉛直・水平支持力")),
                ("geotech.pile_groups", "🎛️", ("群樁基礎分析", "Pile group foundations", "群杭基礎の解析")),
                ("geotech.excavations", "⛏️", ("深開挖穩定與隆起檢核", "Deep excavation stability & heave checks", "深い掘削の安定・盤ぶくれ照査"))
            }),

        new("scenarios_globals", "🔄",
            ("土石方、替代方案與出圖", "Earthwork, scenarios & drawings", "土工・比較ケース・図面出力"),
            new[]
            {
                ("earthwork_balance", "⚖️", ("全基地土石方平衡表", "Site-wide earthwork balance", "敷地全体の土量バランス")),
                ("scene", "🎬", ("3D 場景與剖切設定", "3D scene & clipping", "3D シーン・切断の設定")),
                ("report", "📄", ("計算書簽證與章節設定", "Report certification & chapters", "計算書の技師認証・章構成")),
                ("cad", "📐", ("CAD 製圖與圖層標準", "CAD drafting & layer standard", "CAD 製図・画層基準")),
                ("vars", "🔢", ("專案共用變數（vars）", "Project variables (vars)", "プロジェクト共通変数（vars）"))
            },
            new (string, string, (string, string, string)?)[]
            {
                ("scenarios", "🔀", ("替代比較方案", "Alternative scenarios", "比較ケース")),
                ("sweeps", "📊", ("單參數敏感度掃描", "One-parameter sensitivity sweeps", "単一パラメータの感度解析"))
            })
    };

    /// <summary>
    /// Returns only categories that end up with at least one child, and an empty allParams gives an
    /// empty list. When expandedKeys is non-null it replaces the count-based default expansion for
    /// categories, collections and elements. filterText is trimmed and matched case-insensitively
    /// against titles, subtitles and prefixes.
    /// </summary>
    public static List<ModelTreeNode> Build(
        IReadOnlyList<ParamItem> allParams,
        JsonNode json,
        HashSet<string>? expandedKeys = null,
        string? filterText = null)
    {
        var roots = new List<ModelTreeNode>();
        if (allParams.Count == 0)
            return roots;

        string filter = (filterText ?? "").Trim();

        // lists maps an array path to its List or Map param, and a later param with the same path
        // overwrites an earlier one. elements groups Element params and deletable Table params by
        // array path, keeping their order in allParams.
        Dictionary<string, ParamItem> lists = new(StringComparer.Ordinal);
        Dictionary<string, List<ParamItem>> elements = new(StringComparer.Ordinal);
        foreach (var p in allParams)
        {
            if ((p.Kind is ParamKind.List or ParamKind.Map) && !string.IsNullOrEmpty(p.ArrayPath))
                lists[p.ArrayPath] = p;
            else if ((p.Kind == ParamKind.Element ||
                      (p.Kind == ParamKind.Table && p.Deletable)) &&
                     !string.IsNullOrEmpty(p.ArrayPath))
            {
                if (!elements.TryGetValue(p.ArrayPath, out var el))
                    elements[p.ArrayPath] = el = new List<ParamItem>();
                el.Add(p);
            }
        }

        // Collected once up front so every HasUnder call scans these short lists instead of all
        // params.
        var changedPaths = allParams.Where(p => p.IsChanged).Select(p => p.Path).ToList();
        var errorPaths = allParams.Where(p => p.HasInputError).Select(p => p.Path).ToList();

        // Matches the prefix itself or a dotted descendant. The added "." means prefix "swc.walls"
        // matches "swc.walls" and "swc.walls.2.height_m" but not "swc.walls_x".
        bool HasUnder(List<string> paths, string prefix)
        {
            string sub = prefix + ".";
            for (int i = 0; i < paths.Count; i++)
                if (paths[i] == prefix || paths[i].StartsWith(sub, StringComparison.Ordinal))
                    return true;
            return false;
        }

        // A section counts as present only if some param under it, outside the excluded
        // sub-prefixes, is in the file, changed or required. The "project" section counts as soon
        // as it has any param at all.
        bool AnyParamInSection(string dt, IEnumerable<string> excludeSubPrefixes)
        {
            string prefix = dt + ".";
            foreach (var p in allParams)
            {
                if (p.Path != dt && !p.Path.StartsWith(prefix, StringComparison.Ordinal))
                    continue;
                if (excludeSubPrefixes.Any(ex => p.Path == ex || p.Path.StartsWith(ex + ".", StringComparison.Ordinal)))
                    continue;
                if (p.InFile || p.IsChanged || p.Required || dt == "project")
                    return true;
            }
            return false;
        }

        // Claimed arrays are skipped in the catch-all pass so that no collection appears twice.
        var claimedArrays = new HashSet<string>(StringComparer.Ordinal);
        foreach (var spec in Specs)
        foreach (var (arrPath, _, _) in spec.Arrays)
            claimedArrays.Add(arrPath);

        // Holds section paths as well as array paths, so a nested section such as "terrain.design"
        // is also excluded from its parent "terrain".
        var knownArrayPaths = Specs
            .SelectMany(s => s.Sections.Select(sec => sec.path).Concat(s.Arrays.Select(a => a.arrPath)))
            .Distinct()
            .ToList();

        foreach (var spec in Specs)
        {
            string catKey = "cat:" + spec.Id;
            var cat = new ModelTreeNode
            {
                Key = catKey,
                NodeKind = ModelNodeKind.Category,
                Icon = spec.Icon,
                Title = Pick(spec.Title)
            };
            int catElements = 0;

            foreach (var (secPath, secIcon, secTitle) in spec.Sections)
            {
                // For "outflow.pond" this yields "outflow.pond.outlets". The pond section then
                // does not appear merely because outlet params exist.
                var subPrefixes = knownArrayPaths
                    .Where(x => x.Length > secPath.Length && x.StartsWith(secPath + ".", StringComparison.Ordinal))
                    .ToList();
                if (!AnyParamInSection(secPath, subPrefixes))
                    continue;

                string desc = DescribeSection(secPath, json, allParams);
                var sec = new ModelTreeNode
                {
                    Key = "sec:" + secPath,
                    NodeKind = ModelNodeKind.Section,
                    Icon = secIcon,
                    Title = Pick(secTitle),
                    Subtitle = desc,
                    Prefix = secPath,
                    HasModifiedParams = HasUnder(changedPaths, secPath),
                    HasErrorParams = HasUnder(errorPaths, secPath)
                };
                // Sections go through the filter but add nothing to the category badge. Their
                // flags reach the category in the loop after the collections.
                if (MatchesFilter(sec, filter))
                    cat.Children.Add(sec);
            }

            foreach (var (arrPath, icon, titleOverride) in spec.Arrays)
            {
                lists.TryGetValue(arrPath, out var listItem);
                elements.TryGetValue(arrPath, out var elList);
                // The number of element params is preferred, then the list item's own Count, then
                // 0. A list with Count 3 and no element params therefore gets a badge of 3.
                int count = elList?.Count ?? (listItem?.Count ?? 0);
                // An array with a list param but zero items continues here, because it may still
                // be shown as addable further down. An array with neither a list param nor
                // elements is skipped.
                if (listItem == null && count == 0)
                    continue;

                string title = titleOverride.HasValue ? Pick(titleOverride.Value) : (listItem?.DisplayElementName ?? ParamBuilder.ElementNameText(arrPath));
                string colKey = "col:" + arrPath;
                // Without expandedKeys, a collection opens by default only when it holds 1 to 15
                // items.
                var col = new ModelTreeNode
                {
                    Key = colKey,
                    NodeKind = ModelNodeKind.Collection,
                    Icon = icon,
                    Title = title,
                    Prefix = arrPath,
                    ArrayPath = arrPath,
                    ListItem = listItem,
                    BadgeCount = count,
                    HasModifiedParams = HasUnder(changedPaths, arrPath),
                    HasErrorParams = HasUnder(errorPaths, arrPath),
                    IsExpanded = expandedKeys != null ? expandedKeys.Contains(colKey) : count > 0 && count <= 15
                };

                if (elList != null)
                {
                    foreach (var el in elList)
                    {
                        var en = BuildElementNode(el, icon, json, allParams, changedPaths, errorPaths, expandedKeys, HasUnder);
                        // An element stays if it or one of its sub-nodes matches, or if the
                        // collection title matches. Searching for a collection's name therefore
                        // lists all of its elements.
                        if (MatchesFilter(en, filter) || MatchesText(title, filter))
                            col.Children.Add(en);
                    }
                }

                // The count and flags are taken before the decision below, so they reach the
                // category whether or not this collection node is added.
                catElements += count;
                cat.HasModifiedParams |= col.HasModifiedParams;
                cat.HasErrorParams |= col.HasErrorParams;

                // With no filter, an empty collection is shown only when IsPrimaryAddableArray
                // allows it. With a filter, a collection is kept if an element matched or it
                // matches itself, and it is then forced open.
                if (filter.Length == 0)
                {
                    if (count > 0 || IsPrimaryAddableArray(arrPath, allParams))
                        cat.Children.Add(col);
                }
                else if (col.Children.Count > 0 || MatchesFilter(col, filter))
                {
                    col.IsExpanded = true;
                    cat.Children.Add(col);
                }
            }

            // The last category also receives every unclaimed list that has items.
            if (spec.Id == "scenarios_globals")
            {
                foreach (var kv in lists)
                {
                    if (claimedArrays.Contains(kv.Key))
                        continue;
                    // A numeric segment such as "swc.slopes.0.model.layers" marks a list nested
                    // inside an array element. BuildElementNode shows such lists as
                    // sub-collections.
                    if (kv.Key.Split('.').Any(seg => int.TryParse(seg, out _)))
                        continue;

                    elements.TryGetValue(kv.Key, out var elList);
                    // The count uses element params when any exist, otherwise the list item's
                    // Count. Zero-count lists are skipped, so unlike spec arrays these never
                    // appear empty.
                    int count = elList?.Count ?? kv.Value.Count;
                    if (count == 0)
                        continue;

                    // The element name is preferred when set; otherwise the param's display label
                    // is used.
                    string title = kv.Value.ElementName.Length > 0
                        ? kv.Value.DisplayElementName
                        : kv.Value.DisplayLabel;
                    // Without expandedKeys, these collections open when they hold at most 10
                    // items, since count is already above zero here.
                    var col = new ModelTreeNode
                    {
                        Key = "col:" + kv.Key,
                        NodeKind = ModelNodeKind.Collection,
                        Icon = "📦",
                        Title = title,
                        Prefix = kv.Key,
                        ArrayPath = kv.Key,
                        ListItem = kv.Value,
                        BadgeCount = count,
                        IsExpanded = expandedKeys?.Contains("col:" + kv.Key) ?? count <= 10
                    };
                    if (elList != null)
                    {
                        // These children are added without a per-element filter. Any collection
                        // that has element params therefore passes the check below, and only
                        // collections without elements must match on their own.
                        foreach (var el in elList)
                            col.Children.Add(BuildElementNode(el, "📦", json, allParams, changedPaths, errorPaths, expandedKeys, HasUnder));
                    }
                    if (filter.Length == 0 || col.Children.Count > 0 || MatchesFilter(col, filter))
                    {
                        cat.Children.Add(col);
                        catElements += count;
                    }
                }
            }

            // Takes flags from every added child, which covers sections and catch-all collections.
            // Spec collections were already merged above, including ones that were not added.
            foreach (var c in cat.Children)
            {
                cat.HasModifiedParams |= c.HasModifiedParams;
                cat.HasErrorParams |= c.HasErrorParams;
            }

            cat.BadgeCount = catElements;
            // Categories without children are dropped. A category opens by default if it holds
            // elements or is "site_terrain", and any active filter forces it open.
            if (cat.Children.Count > 0)
            {
                bool defaultExp = catElements > 0 || spec.Id == "site_terrain";
                cat.IsExpanded = filter.Length > 0 || (expandedKeys != null ? expandedKeys.Contains(catKey) : defaultExp);
                roots.Add(cat);
            }
        }

        return roots;
    }

    /// <summary>
    /// Decides whether an empty array still gets a collection node, so that the first item can be
    /// added. If nothing under the root segment (for example "swc") is in the file or changed, only
    /// slopes, ditches and walls qualify. For instance, "flood2d.zones" gives false when no flood2d
    /// param is in the file or changed.
    /// </summary>
    private static bool IsPrimaryAddableArray(string arrPath, IReadOnlyList<ParamItem> allParams)
    {
        string root = arrPath.Split('.')[0];
        if (!allParams.Any(p => (p.Path == root || p.Path.StartsWith(root + ".", StringComparison.Ordinal)) &&
                                (p.InFile || p.IsChanged)))
        {
            return arrPath is "swc.slopes" or "swc.ditches" or "swc.walls";
        }
        return arrPath switch
        {
            "swc.catchments" or "swc.check_dams" or "swc.ditches" or "swc.culverts" or "swc.slopes" or "swc.walls" or
            "scenarios" or "flood2d.zones" or "flood2d.network.nodes" or
            "flood2d.network.links" or "flood2d.buildings.items" or "flood2d.breaklines" or
            "flood2d.flux_lines" or "geotech.boreholes" => true,
            _ => false
        };
    }

    /// <summary>
    /// Builds an element node plus one sub-collection for each List param nested anywhere beneath
    /// it. hasUnder is Build's local prefix test, passed in because this method is static and
    /// outside that scope.
    /// </summary>
    private static ModelTreeNode BuildElementNode(
        ParamItem el, string icon, JsonNode json,
        IReadOnlyList<ParamItem> allParams,
        List<string> changedPaths, List<string> errorPaths,
        HashSet<string>? expandedKeys,
        Func<List<string>, string, bool> hasUnder)
    {
        string elemKey = "elem:" + el.Path;
        var node = new ModelTreeNode
        {
            Key = elemKey,
            NodeKind = ModelNodeKind.Element,
            Icon = icon,
            Title = CleanElementTitle(el),
            Subtitle = DescribeElement(el.Path, json),
            Prefix = el.Path,
            ArrayPath = el.ArrayPath,
            ElementItem = el,
            HasModifiedParams = hasUnder(changedPaths, el.Path),
            HasErrorParams = hasUnder(errorPaths, el.Path),
            IsExpanded = expandedKeys?.Contains(elemKey) ?? false
        };

        string subPrefix = el.Path + ".";
        // Picks up lists at any depth below the element, such as "swc.slopes.0.model.layers". Only
        // List params are taken here; Map params are not.
        var subLists = allParams.Where(p => p.Kind == ParamKind.List && p.Path.StartsWith(subPrefix, StringComparison.Ordinal))
            .ToList();
        foreach (var sl in subLists)
        {
            // Sub-elements are matched by equal ArrayPath and must be Element params. A sub-list
            // with no elements and a Count of zero is skipped.
            var subEls = allParams.Where(p => p.Kind == ParamKind.Element && p.ArrayPath == sl.ArrayPath).ToList();
            if (subEls.Count == 0 && sl.Count == 0)
                continue;

            string subColKey = "subcol:" + sl.Path;
            // The badge prefers the number of sub-element params and falls back to the list's
            // Count. Expansion is closed by default unless expandedKeys holds the key.
            var subCol = new ModelTreeNode
            {
                Key = subColKey,
                NodeKind = ModelNodeKind.Collection,
                Icon = SubArrayIcon(sl.Path),
                Title = sl.ElementName.Length > 0 ? sl.DisplayElementName : sl.DisplayLabel,
                Prefix = sl.Path,
                ArrayPath = sl.ArrayPath,
                ListItem = sl,
                BadgeCount = subEls.Count > 0 ? subEls.Count : sl.Count,
                HasModifiedParams = hasUnder(changedPaths, sl.Path),
                HasErrorParams = hasUnder(errorPaths, sl.Path),
                IsExpanded = expandedKeys?.Contains(subColKey) ?? false
            };
            foreach (var se in subEls)
            {
                // Sub-elements get no expansion state and no further nesting, so the tree stops at
                // this depth.
                subCol.Children.Add(new ModelTreeNode
                {
                    Key = "elem:" + se.Path,
                    NodeKind = ModelNodeKind.Element,
                    Icon = SubArrayIcon(sl.Path),
                    Title = CleanElementTitle(se),
                    Subtitle = DescribeElement(se.Path, json),
                    Prefix = se.Path,
                    ArrayPath = se.ArrayPath,
                    ElementItem = se,
                    HasModifiedParams = hasUnder(changedPaths, se.Path),
                    HasErrorParams = hasUnder(errorPaths, se.Path)
                });
            }
            node.Children.Add(subCol);
        }
        return node;
    }

    /// <summary>
    /// Chooses an icon from the last path segment, checked in order, with "•" for any other name.
    /// </summary>
    private static string SubArrayIcon(string path)
    {
        if (path.EndsWith(".layers", StringComparison.Ordinal)) return "🥞";
        if (path.EndsWith(".supports", StringComparison.Ordinal)) return "⚓";
        if (path.EndsWith(".surcharges", StringComparison.Ordinal)) return "⬇️";
        if (path.EndsWith(".regions", StringComparison.Ordinal) || path.EndsWith(".bodies", StringComparison.Ordinal)) return "🧱";
        if (path.EndsWith(".tests", StringComparison.Ordinal)) return "🔨";
        if (path.EndsWith(".outlets", StringComparison.Ordinal)) return "⭕";
        return "•";
    }

    /// <summary>
    /// Keeps the text after the first '›', trimmed, so "Slopes › S-1" becomes "S-1". When '›' is
    /// missing or is the last character, the label is returned unchanged.
    /// </summary>
    private static string CleanElementTitle(ParamItem el)
    {
        string t = el.DisplayLabel;
        int i = t.IndexOf('›');
        if (i >= 0 && i + 1 < t.Length)
            t = t[(i + 1)..].Trim();
        return t;
    }

    /// <summary>
    /// Walks a dotted path. Numeric segments index into arrays, a missing key, a non-numeric or
    /// out-of-range index, or a JSON null gives null, and so does stepping into a scalar.
    /// </summary>
    private static JsonNode? GetNode(JsonNode root, string path)
    {
        JsonNode? cur = root;
        foreach (string seg in path.Split('.'))
        {
            if (cur is JsonObject obj)
                cur = obj.TryGetPropertyValue(seg, out var val) ? val : null;
            else if (cur is JsonArray arr && int.TryParse(seg, out int idx) && idx >= 0 && idx < arr.Count)
                cur = arr[idx];
            else
                return null;
            if (cur == null)
                return null;
        }
        return cur;
    }

    /// <summary>
    /// Tries double first and then int. Strings, objects and missing keys give null.
    /// </summary>
    private static double? Num(JsonObject o, string key)
    {
        if (o.TryGetPropertyValue(key, out var n) && n is JsonValue jv)
        {
            if (jv.TryGetValue<double>(out double d)) return d;
            if (jv.TryGetValue<int>(out int i)) return i;
        }
        return null;
    }

    /// <summary>
    /// Returns a value only when it is a JSON string, and null otherwise.
    /// </summary>
    private static string? Str(JsonObject o, string key)
    {
        if (o.TryGetPropertyValue(key, out var n) && n is JsonValue jv && jv.TryGetValue<string>(out string? s))
            return s;
        return null;
    }

    /// <summary>
    /// Only five section paths produce a subtitle. Any other path, or a path that does not lead to
    /// a JSON object, gives "".
    /// </summary>
    private static string DescribeSection(string secPath, JsonNode json, IReadOnlyList<ParamItem> allParams)
    {
        var node = GetNode(json, secPath) as JsonObject;
        if (node == null)
            return "";

        switch (secPath)
        {
            case "project":
                return Str(node, "name") ?? "";
            case "outflow.pre":
            case "outflow.post":
                if (Num(node, "area_ha") is double a)
                    return $"{a:0.##} ha";
                return "";
            case "outflow.pond":
                // Both elevations must be present. For example, bottom 12.34 and top 15 give
                // "EL.12.3～15 m".
                if (Num(node, "top_elev") is double top && Num(node, "bottom_elev") is double bot)
                    return $"EL.{bot:0.#}～{top:0.#} m";
                return "";
            case "terrain":
                // The DEM file name wins, and only without a DEM is the survey point count shown.
                string? dem = Str(node, "dem");
                if (!string.IsNullOrEmpty(dem))
                    return Path.GetFileName(dem);
                if (node["points"] is JsonArray pts)
                    return ModelTreeText.SurveyPoints(pts.Count);
                return "";
            case "flood2d":
                if (Num(node, "dx") is double dx)
                    return ModelTreeText.GridSize(dx);
                return "";
        }
        return "";
    }

    /// <summary>
    /// Prefix checks run in order and the first matching branch returns. A node that is itself an
    /// array is described by its point count, and anything else that is not an object gives "".
    /// </summary>
    private static string DescribeElement(string path, JsonNode json)
    {
        var n = GetNode(json, path);
        if (n is JsonArray arr)
            return ModelTreeText.Points(arr.Count);
        if (n is not JsonObject o)
            return "";

        if (path.StartsWith("flood2d.network.nodes.", StringComparison.Ordinal))
        {
            // A missing or unknown kind is shown as a manhole.
            string kind = Str(o, "kind") switch
            {
                "outfall" => ModelTreeText.Outfall,
                "storage" => ModelTreeText.StorageNode,
                _ => ModelTreeText.Manhole
            };
            if (Num(o, "invert") is double inv && Num(o, "rim") is double rim)
                return ModelTreeText.NodeInvertRim(kind, inv, rim);
            return kind;
        }

        if (path.StartsWith("flood2d.network.links.", StringComparison.Ordinal) ||
            path.StartsWith("flood2d.network.ditches.", StringComparison.Ordinal) ||
            path.StartsWith("flood2d.network.orifices.", StringComparison.Ordinal) ||
            path.StartsWith("flood2d.network.weirs.", StringComparison.Ordinal) ||
            path.StartsWith("flood2d.network.pumps.", StringComparison.Ordinal) ||
            path.StartsWith("flood2d.network.outlets.", StringComparison.Ordinal))
        {
            // Link-like objects read as "J1 → J2 · L=45.5m". A missing end shows as "?", and the
            // length part is left out when absent.
            string from = Str(o, "from") ?? "?";
            string to = Str(o, "to") ?? "?";
            string len = Num(o, "length_m") is double l ? $" · L={l:0.#}m" : "";
            return $"{from} → {to}{len}";
        }

        if (path.StartsWith("swc.ditches.", StringComparison.Ordinal))
        {
            // Slope is stored as a fraction, so 0.025 shows as "S=2.5%". Missing parts are dropped
            // along with their separator.
            var bits = new[]
            {
                Num(o, "slope") is double s ? $"S={s * 100:0.#}%" : "",
                Num(o, "length_m") is double len ? $"L={len:0.#}m" : ""
            };
            return string.Join(" · ", bits.Where(x => x.Length > 0));
        }

        if (path.StartsWith("swc.catchments.", StringComparison.Ordinal))
            return Num(o, "area_ha") is double area ? $"{area:0.###} ha" : "";
        if (path.StartsWith("flood2d.zones.", StringComparison.Ordinal))
            return Num(o, "n") is double manning ? $"n={manning:0.###}" : "";

        // Paths containing ".model." are excluded so that layer elements fall through to the soil
        // branch below. The slope summary counts layers and supports under the model object.
        if (path.StartsWith("swc.slopes.", StringComparison.Ordinal) && !path.Contains(".model.", StringComparison.Ordinal))
        {
            string stage = Str(o, "stage") ?? "";
            int layers = (GetNode(o, "model.layers") as JsonArray)?.Count ?? 0;
            int supports = (GetNode(o, "model.supports") as JsonArray)?.Count ?? 0;
            var bits = new List<string>();
            if (stage.Length > 0) bits.Add(stage);
            if (layers > 0) bits.Add(ModelTreeText.SoilLayers(layers));
            if (supports > 0) bits.Add(ModelTreeText.Supports(supports));
            return string.Join(" · ", bits);
        }

        // This applies to layer elements under any array, provided they carry a soil object.
        if (path.Contains(".model.layers.", StringComparison.Ordinal) &&
            o["soil"] is JsonObject soil)
        {
            string soilName = Str(soil, "name") ?? "";
            string cP = Num(soil, "c") is double cv ? $"c'={cv:0.#}" : "";
            string phiP = Num(soil, "phi_deg") is double pv ? $"φ'={pv:0.#}°" : "";
            return string.Join(" ", new[] { soilName, cP, phiP }.Where(x => x.Length > 0));
        }

        if (path.StartsWith("swc.walls.", StringComparison.Ordinal))
        {
            // The height is read only as a double through TryGetValue<double> on the nested
            // section object.
            if (GetNode(o, "section.height_m") is JsonValue h && h.TryGetValue<double>(out var wh))
                return $"H={wh:0.##} m";
            return "";
        }

        if (path.StartsWith("swc.check_dams.", StringComparison.Ordinal))
            return Num(o, "height_m") is double hDam ? ModelTreeText.DamHeight(hDam) : "";
        if (path.StartsWith("geotech.boreholes.", StringComparison.Ordinal))
        {
            int nt = (o["tests"] as JsonArray)?.Count ?? 0;
            return nt > 0 ? ModelTreeText.SptPoints(nt) : "";
        }
        if (path.StartsWith("scenarios.", StringComparison.Ordinal))
        {
            int nset = (o["set"] as JsonObject)?.Count ?? 0;
            return nset > 0 ? ModelTreeText.Overrides(nset) : "";
        }

        // This fallback for other objects reports a polygon's vertex count first, then a path's
        // bend count.
        if (o["polygon"] is JsonArray poly) return ModelTreeText.Vertices(poly.Count);
        if (o["path"] is JsonArray pth) return ModelTreeText.Bends(pth.Count);
        return "";
    }

    /// <summary>
    /// An empty query matches every text.
    /// </summary>
    private static bool MatchesText(string text, string query)
    {
        return query.Length == 0 || text.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A node matches on its title, subtitle or prefix, or when any descendant matches, checked
    /// recursively. Callers pass nodes whose children are already built, so subtrees count.
    /// </summary>
    private static bool MatchesFilter(ModelTreeNode node, string query)
    {
        if (query.Length == 0) return true;
        if (node.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            node.Subtitle.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (node.Prefix?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            return true;
        return node.Children.Any(c => MatchesFilter(c, query));
    }
}
