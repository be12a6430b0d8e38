/*
 * Maps dotted parameter paths of a project document to engineering modules and decides which paths
 * the active perspective shows. A static module catalog with path prefixes, and presets that each
 * name a subset of modules, feed lookup tables built at type initialization. ResolveModuleId maps
 * a path to a module by longest matching prefix, and ShouldShowPath checks that module against the
 * native modules of the current kind. RefreshProjectNonEmptyState scans the working JSON and the
 * parameter items for modules that already hold data, so those stay visible outside their preset
 * and their groups are flagged as retained. All state is static and shared: after SetPerspective,
 * the refresh must run again before the retained groups match the new kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace HydroStudio
{
    public static class ProjectPerspectiveManager
    {
        /// <summary>
        /// Module catalog: each entry holds a unique Id, a category, three localized labels and the
        /// dotted path prefixes that belong to the module. The prefixes drive both ResolveModuleId
        /// and the JSON scan in RefreshProjectNonEmptyState. Ids must be unique ignoring case,
        /// because ModuleById is built with ToDictionary and a duplicate would throw during type
        /// initialization. The later static initializers read this list, so it has to stay declared
        /// first; otherwise they would see null.
        /// </summary>
        public static IReadOnlyList<PerspectiveModuleDef> AllModules { get; } = new PerspectiveModuleDef[]
        {
            // 1. Terrain & Grading
            new PerspectiveModuleDef("terrain", PerspectiveText.CatTerrain, ("數值地形與整地高程 (DEM/TIN)", "Digital terrain & grading elevations (DEM/TIN)", "数値地形・整地標高 (DEM/TIN)"), new[] { "terrain" }),
            new PerspectiveModuleDef("earthwork_balance", PerspectiveText.CatTerrain, ("挖填方平衡與運距最佳化", "Cut-fill balance & haul optimization", "切盛土バランス・運搬距離最適化"), new[] { "earthwork_balance" }),

            // 2. Urban Hydrology
            new PerspectiveModuleDef("outflow", PerspectiveText.CatUrbanHydro, ("出流管制與滯洪池演算", "Runoff control & detention routing", "流出抑制・調整池追跡計算"), new[] { "outflow" }),
            new PerspectiveModuleDef("site_water", PerspectiveText.CatUrbanHydro, ("基地保水與用水計畫", "Site water retention & water use plan", "敷地保水・用水計画"), new[] { "site_water" }),
            new PerspectiveModuleDef("flood2d", PerspectiveText.CatUrbanHydro, ("二維漫地流與雨水下水道管網", "2D overland flow & storm sewer network", "2 次元氾濫流・雨水管網"), new[] { "flood2d" }),
            new PerspectiveModuleDef("sewer_profiles", PerspectiveText.CatUrbanHydro, ("雨污水管線縱斷面水理", "Sewer longitudinal profile hydraulics", "雨水・汚水管路の縦断水理"), new[] { "swc.sewer_profiles", "sewer_profiles" }),

            // 3. SWC & Sabo
            new PerspectiveModuleDef("catchments", PerspectiveText.CatSwcSabo, ("集水區水文與合理化洪峰", "Catchment hydrology & rational peak flow", "集水域水文・合理式ピーク流量"), new[] { "swc.catchments", "swc.rainfall", "swc.horner", "swc.site" }),
            new PerspectiveModuleDef("ditches", PerspectiveText.CatSwcSabo, ("坡地排水溝與跌水消能", "Hillside drainage ditches & drop energy dissipation", "斜面排水路・落差工減勢"), new[] { "swc.ditches" }),
            new PerspectiveModuleDef("usle", PerspectiveText.CatSwcSabo, ("通用土壤流失公式 (USLE)", "Universal Soil Loss Equation (USLE)", "汎用土壌流亡式 (USLE)"), new[] { "swc.usle", "swc.erosion" }),
            new PerspectiveModuleDef("sediment", PerspectiveText.CatSwcSabo, ("泥砂生產與土石流運移", "Sediment yield & debris flow transport", "土砂生産・土石流移動"), new[] { "swc.sediment" }),
            new PerspectiveModuleDef("tanks", PerspectiveText.CatSwcSabo, ("沉砂滯洪池與蓄水設施", "Sediment & detention basins, storage", "沈砂池・調整池・貯水施設"), new[] { "swc.tanks", "swc.ponds" }),
            new PerspectiveModuleDef("slopes", PerspectiveText.CatSwcSabo, ("邊坡穩定圓弧與折線滑動", "Slope stability: circular & non-circular slip", "斜面安定（円弧・折線すべり）"), new[] { "swc.slopes" }),

            // 4. Retaining & Sabo Structures
            new PerspectiveModuleDef("walls", PerspectiveText.CatSwcSabo, ("重力式／懸臂式／扶壁擋土牆", "Gravity / cantilever / counterfort retaining walls", "重力式・片持ち式・控え壁式擁壁"), new[] { "swc.walls" }),
            new PerspectiveModuleDef("gabion_walls", PerspectiveText.CatSwcSabo, ("蛇籠擋土牆與護岸", "Gabion walls & revetments", "かご枠擁壁・護岸"), new[] { "swc.gabion_walls" }),
            new PerspectiveModuleDef("mse_walls", PerspectiveText.CatSwcSabo, ("加勁擋土牆 (MSE Wall)", "Reinforced earth wall (MSE wall)", "補強土壁 (MSE Wall)"), new[] { "swc.mse_walls" }),
            new PerspectiveModuleDef("check_dams", PerspectiveText.CatSwcSabo, ("防砂壩水理與壩體安定", "Check dam hydraulics & stability", "砂防堰堤の水理・堤体安定"), new[] { "swc.check_dams" }),
            new PerspectiveModuleDef("slit_dams", PerspectiveText.CatSwcSabo, ("梳子壩／開口壩土石流攔阻", "Slit / open dams for debris flow", "スリット・透過型砂防堰堤"), new[] { "swc.slit_dams" }),

            // 5. Bridge & Road
            new PerspectiveModuleDef("bridges", PerspectiveText.CatBridgeRoad, ("跨河橋梁水理壅水與橋墩沖刷", "Bridge backwater & pier scour", "橋梁のせき上げ・橋脚洗掘"), new[] { "swc.bridges", "bridges" }),
            new PerspectiveModuleDef("box_culverts", PerspectiveText.CatBridgeRoad, ("鋼筋混凝土箱涵結構配筋", "RC box culvert reinforcement", "RC ボックスカルバート配筋"), new[] { "swc.box_culverts", "box_culverts" }),
            new PerspectiveModuleDef("culverts", PerspectiveText.CatBridgeRoad, ("過路涵管水理檢核", "Road culvert hydraulic check", "横断カルバート水理照査"), new[] { "swc.culverts", "culverts" }),
            new PerspectiveModuleDef("roads", PerspectiveText.CatBridgeRoad, ("坡地道路平縱面幾何線形", "Hillside road horizontal & vertical alignment", "山地道路の平面・縦断線形"), new[] { "swc.roads", "roads" }),
            new PerspectiveModuleDef("pavements", PerspectiveText.CatBridgeRoad, ("AASHTO 柔性與剛性鋪面設計", "AASHTO flexible & rigid pavement design", "AASHTO たわみ性・剛性舗装設計"), new[] { "swc.pavements", "pavements" }),

            // 6. Geotech & Soil
            new PerspectiveModuleDef("boreholes", PerspectiveText.CatGeotech, ("鑽孔柱狀圖與 SPT-N 土層", "Borehole logs & SPT-N strata", "ボーリング柱状図・SPT-N 地層"), new[] { "geotech.boreholes" }),
            new PerspectiveModuleDef("profiles", PerspectiveText.CatGeotech, ("地層剖面空間插值", "Stratigraphic section interpolation", "地層断面の空間補間"), new[] { "geotech.profiles" }),
            new PerspectiveModuleDef("liquefaction", PerspectiveText.CatGeotech, ("土壤液化潛能評估 (HBF/NCEER/JRA)", "Soil liquefaction potential (HBF/NCEER/JRA)", "液状化判定 (HBF/NCEER/JRA)"), new[] { "geotech.liquefaction" }),
            new PerspectiveModuleDef("pl_map", PerspectiveText.CatGeotech, ("基地液化潛能指數 PL 等值圖", "Site liquefaction potential index PL map", "液状化指数 PL 等値線図"), new[] { "geotech.pl_map" }),
            new PerspectiveModuleDef("piles", PerspectiveText.CatGeotech, ("單樁軸向與側向承載力", "Single pile axial & lateral capacity", "単杭の鉛直・水平支持力"), new[] { "geotech.piles" }),
            new PerspectiveModuleDef("pile_groups", PerspectiveText.CatGeotech, ("群樁效應與樁頂力分配", "Pile group effects & head force distribution", "群杭効果・杭頭力配分"), new[] { "geotech.pile_groups" }),
            new PerspectiveModuleDef("pile_caps", PerspectiveText.CatGeotech, ("樁帽厚度、撓曲與貫穿剪力配筋", "Pile cap thickness, flexure & punching shear", "フーチング厚・曲げ・押抜きせん断配筋"), new[] { "geotech.pile_caps" }),
            new PerspectiveModuleDef("pile_sections", PerspectiveText.CatGeotech, ("基樁 RC 斷面 P-M 互制曲線", "Pile RC section P-M interaction", "杭 RC 断面の P-M 相関曲線"), new[] { "geotech.pile_sections" }),
            new PerspectiveModuleDef("excavations", PerspectiveText.CatGeotech, ("深開挖連續壁彈性梁與隆起穩定", "Diaphragm wall elastic beam & basal heave", "連続壁の弾性梁解析・ヒービング安定"), new[] { "geotech.excavations" }),
            new PerspectiveModuleDef("braced_cuts", PerspectiveText.CatGeotech, ("開挖表觀土壓與內支撐軸力", "Apparent earth pressure & strut forces", "見かけの土圧・切梁軸力"), new[] { "geotech.braced_cuts" }),
            new PerspectiveModuleDef("falseworks", PerspectiveText.CatGeotech, ("臨時施工構台與覆工板檢核", "Temporary platforms & deck plate check", "仮設構台・覆工板照査"), new[] { "geotech.falseworks" }),
            new PerspectiveModuleDef("wall_beams", PerspectiveText.CatGeotech, ("擋土壁壓梁與支撐腰梁配筋", "Capping beams & wales reinforcement", "山留め壁の冠梁・腹起し配筋"), new[] { "geotech.wall_beams" }),
            new PerspectiveModuleDef("counterforts", PerspectiveText.CatGeotech, ("高聳扶壁式擋土牆版梁配筋", "Tall counterfort wall slab & beam reinforcement", "高い控え壁式擁壁の版・梁配筋"), new[] { "geotech.counterforts" }),
            new PerspectiveModuleDef("monitors", PerspectiveText.CatGeotech, ("安全觀測傾度管與警戒管理值", "Inclinometer monitoring & alert thresholds", "傾斜計観測・管理基準値"), new[] { "geotech.monitors" }),

            // 7. Carbon & Cost
            new PerspectiveModuleDef("carbon", PerspectiveText.CatCarbonCost, ("工程全生命週期碳排與減碳評估", "Life-cycle carbon & reduction assessment", "ライフサイクル CO₂ 排出・削減評価"), new[] { "carbon" }),
            new PerspectiveModuleDef("cost", PerspectiveText.CatCarbonCost, ("工程數量單價與預算總表", "Quantities, unit prices & budget summary", "数量・単価・工事費総括表"), new[] { "swc.cost", "swc.estimate", "swc.price_index", "cost", "price_index" }),
            new PerspectiveModuleDef("scenarios", PerspectiveText.CatCarbonCost, ("多方案比較與參數敏感度掃描", "Scenario comparison & parameter sensitivity", "ケース比較・パラメータ感度分析"), new[] { "scenarios", "sweeps", "sweep" })
        };

        /// <summary>
        /// Each preset pairs a kind with a persisted code (read by ParseCode and written by
        /// ToCode), a short badge, a title, a description and the ids of its native modules. Those
        /// ids are used verbatim by GetNativeModuleIds, so an id missing from AllModules never
        /// matches a resolved path. The FullExpert entry copies every catalog id, which works only
        /// because AllModules is initialized above this property.
        /// </summary>
        public static IReadOnlyList<PerspectivePresetInfo> Presets { get; } = new[]
        {
            new PerspectivePresetInfo(
                ProjectPerspectiveKind.HillsideSwc,
                "hillside_swc",
                ("① 山坡地水保", "① Hillside SWC", "① 山地水土保持"),
                ("① 山坡地水土保持", "① Hillside soil & water conservation", "① 山地の水土保持"),
                ("聚焦集水區、坡地排水溝、USLE 沖蝕、泥砂運移、沉砂滯洪池、邊坡穩定、各型擋土牆與防砂壩", "Focuses on catchments, hillside ditches, USLE erosion, sediment transport, sediment and detention basins, slope stability, retaining walls and check dams", "集水域、斜面排水路、USLE 侵食、土砂移動、沈砂池・調整池、斜面安定、各種擁壁、砂防堰堤を中心に表示します"),
                new[] { "terrain", "earthwork_balance", "catchments", "ditches", "usle", "sediment", "tanks", "slopes", "walls", "gabion_walls", "mse_walls", "check_dams", "slit_dams", "scenarios" }),

            new PerspectivePresetInfo(
                ProjectPerspectiveKind.UrbanOutflowSewer,
                "urban_outflow_sewer",
                ("② 出流與下水道", "② Runoff & sewers", "② 流出抑制・下水道"),
                ("② 都市出流管制與下水道", "② Urban runoff control & sewers", "② 都市の流出抑制・下水道"),
                ("聚焦都市出流管制、基地保水、二維漫地流與管網耦合、雨污水下水道縱斷面、箱涵與涵管水理", "Focuses on urban runoff control, site water retention, coupled 2D overland flow and pipe networks, sewer longitudinal profiles, and box culvert / culvert hydraulics", "都市の流出抑制、敷地保水、2 次元氾濫流と管網の連成、雨水・汚水管路の縦断、ボックスカルバート・カルバートの水理を中心に表示します"),
                new[] { "terrain", "outflow", "site_water", "flood2d", "sewer_profiles", "box_culverts", "culverts", "catchments", "ditches", "scenarios" }),

            new PerspectivePresetInfo(
                ProjectPerspectiveKind.GeotechDeepExcavation,
                "geotech_excavation",
                ("③ 大地深開挖配筋", "③ Excavation & foundations", "③ 掘削・基礎配筋"),
                ("③ 大地深開挖與基礎配筋", "③ Deep excavation & foundation reinforcement", "③ 大規模掘削・基礎配筋"),
                ("聚焦鑽孔地層、液化評估、基樁／群樁／樁帽 P-M 配筋、深開挖連續壁、內支撐構台、壓梁腰梁與安全觀測", "Focuses on borehole strata, liquefaction assessment, pile / pile group / pile cap P-M reinforcement, diaphragm walls, struts and platforms, capping beams and wales, and monitoring", "ボーリング地層、液状化判定、杭・群杭・フーチングの P-M 配筋、連続壁、切梁・構台、冠梁・腹起し、計測管理を中心に表示します"),
                new[] { "boreholes", "profiles", "liquefaction", "pl_map", "piles", "pile_groups", "pile_caps", "pile_sections", "excavations", "braced_cuts", "falseworks", "wall_beams", "counterforts", "monitors", "slopes", "walls", "mse_walls", "scenarios" }),

            new PerspectivePresetInfo(
                ProjectPerspectiveKind.RiverBridgeSaboworks,
                "river_bridge_sabo",
                ("④ 橋梁河防砂防", "④ Bridges, river & sabo", "④ 橋梁・河川・砂防"),
                ("④ 跨河橋梁河防與砂防", "④ River bridges, flood defense & sabo", "④ 河川橋梁・治水・砂防"),
                ("聚焦跨河橋梁水理與橋墩沖刷、防砂壩、梳子壩、泥砂運移、河道二維水理、箱涵涵管與護岸蛇籠", "Focuses on bridge hydraulics and pier scour, check dams, slit dams, sediment transport, 2D channel hydraulics, box culverts / culverts and gabion revetments", "橋梁の水理・橋脚洗掘、砂防堰堤、スリット堰堤、土砂移動、河道の 2 次元水理、カルバート、かご枠護岸を中心に表示します"),
                new[] { "terrain", "bridges", "check_dams", "slit_dams", "sediment", "flood2d", "box_culverts", "culverts", "gabion_walls", "catchments", "ditches", "liquefaction", "piles", "pile_groups", "scenarios" }),

            new PerspectivePresetInfo(
                ProjectPerspectiveKind.MountainRoadCarbonCost,
                "road_carbon_cost",
                ("⑤ 道路鋪面與淨零預算", "⑤ Roads, pavement & net-zero budget", "⑤ 道路舗装・ネットゼロ積算"),
                ("⑤ 坡地道路鋪面與淨零預算", "⑤ Hillside roads, pavement & net-zero budget", "⑤ 山地道路・舗装・ネットゼロ積算"),
                ("聚焦坡地道路幾何線形、AASHTO 鋪面厚度、挖填土方平衡、路側排水涵管、工程碳排與預算經費", "Focuses on hillside road alignment, AASHTO pavement thickness, cut-fill balance, roadside drainage culverts, construction carbon and budget", "山地道路の線形、AASHTO 舗装厚、切盛土バランス、路側排水カルバート、工事 CO₂ 排出と予算を中心に表示します"),
                new[] { "terrain", "earthwork_balance", "roads", "pavements", "ditches", "culverts", "box_culverts", "walls", "slopes", "carbon", "cost", "scenarios" }),

            new PerspectivePresetInfo(
                ProjectPerspectiveKind.FullExpert,
                "full_expert",
                ("⑥ 全展開專家視角", "⑥ Full expert view", "⑥ 全展開エキスパート表示"),
                ("⑥ 全展開專家視角", "⑥ Full expert view", "⑥ 全展開エキスパート表示"),
                ("完整展開全系統 36+ 個水利、水保、大地、橋梁、道路、碳排與造價模組，無任何收合隱藏", "Shows all 36+ hydraulic, SWC, geotechnical, bridge, road, carbon and cost modules with nothing collapsed", "水理・水土保持・地盤・橋梁・道路・CO₂・積算の全 36 以上のモジュールを折りたたまずにすべて表示します"),
                AllModules.Select(m => m.Id).ToArray())
        };

        /// <summary>
        /// Roots that no perspective may hide. ResolveModuleId tests these before any module rule,
        /// so a path equal to one of them or beneath it (for example "cad.layers") resolves to
        /// null, and null paths are always shown.
        /// </summary>
        private static readonly string[] AlwaysVisiblePrefixes = new[]
        {
            "project", "design_basis", "report", "report_layout", "cad", "scene", "vars", "qc", "custom", "custom_libraries", "materials"
        };

        /// <summary>
        /// Case-insensitive id lookup, used only by SetPerspective to drop unknown ids from a
        /// custom selection.
        /// </summary>
        private static readonly Dictionary<string, PerspectiveModuleDef> ModuleById =
            AllModules.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);

        public static string RetainedBadgeText => PerspectiveText.RetainedBadge;

        /// <summary>
        /// Flattens every (prefix, module id) pair from the catalog and sorts the pairs by prefix
        /// length, longest first. ResolveModuleId returns the first match, so a longer dotted
        /// prefix wins over a shorter prefix it extends. OrderByDescending is a stable sort, so
        /// pairs of equal length keep catalog order, and if two modules shared one prefix the
        /// earlier module would win.
        /// </summary>
        private static Tuple<string, string>[] BuildSortedPrefixRules()
        {
            var rules = new System.Collections.Generic.List<Tuple<string, string>>();
            foreach (var mod in AllModules)
            {
                foreach (var pfx in mod.PathPrefixes)
                    rules.Add(Tuple.Create(pfx, mod.Id));
            }
            return rules.OrderByDescending(x => x.Item1.Length).ToArray();
        }

        /// <summary>
        /// Computed once at type initialization. This depends on AllModules being initialized
        /// earlier in the file.
        /// </summary>
        private static readonly Tuple<string, string>[] SortedPrefixRules = BuildSortedPrefixRules();

        /// <summary>
        /// Starts in FullExpert, so ShouldShowPath shows every path until SetPerspective picks
        /// another kind.
        /// </summary>
        private static ProjectPerspectiveKind _currentKind = ProjectPerspectiveKind.FullExpert;

        /// <summary>
        /// Starts with every catalog id, so choosing Custom before any selection is stored shows
        /// all modules. Its count is the number shown on the Custom capsule and in the Custom
        /// title.
        /// </summary>
        private static readonly HashSet<string> _customModuleIds = new HashSet<string>(AllModules.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ids of modules found to hold data at the last RefreshProjectNonEmptyState. It is filled
        /// in every kind, FullExpert included, and stays unchanged until the next refresh.
        /// </summary>
        private static readonly HashSet<string> _nonEmptyModuleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Parameter group names kept visible because they hold data of modules outside the current
        /// perspective. Matching uses ordinal, case-sensitive comparison, unlike the module id
        /// sets.
        /// </summary>
        private static readonly HashSet<string> _retainedNonEmptyGroups = new HashSet<string>(StringComparer.Ordinal);

        // 待套用的透視鏡：key = 專案路徑（短路徑 / 絕對路徑皆可），value = 預設透視鏡 kind。
        private static readonly Dictionary<string, ProjectPerspectiveKind> _pendingNewProjectPerspectives =
            new Dictionary<string, ProjectPerspectiveKind>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The collection properties below return the live sets typed as read-only, so callers see
        /// every later clear and refill.
        /// </summary>
        public static ProjectPerspectiveKind CurrentKind => _currentKind;
        public static IReadOnlyCollection<string> CustomModuleIds => _customModuleIds;
        public static IReadOnlyCollection<string> NonEmptyModuleIds => _nonEmptyModuleIds;
        public static IReadOnlyCollection<string> RetainedNonEmptyGroups => _retainedNonEmptyGroups;

        /// <summary>
        /// Whitespace-only paths are ignored. The path is normalized with GetFullPath so that
        /// relative and absolute spellings of one project share a key. If normalization throws, the
        /// raw string is stored instead. Registering the same key again overwrites the earlier
        /// kind.
        /// </summary>
        public static void RegisterPendingProjectPerspective(string projectPath, ProjectPerspectiveKind kind)
        {
            if (string.IsNullOrWhiteSpace(projectPath)) return;
            try
            {
                string full = System.IO.Path.GetFullPath(projectPath);
                _pendingNewProjectPerspectives[full] = kind;
            }
            catch
            {
                _pendingNewProjectPerspectives[projectPath] = kind;
            }
        }

        /// <summary>
        /// One-shot lookup: a hit removes the entry, so a second call for the same path returns
        /// false. The empty-table check skips path normalization in the common case. Callers should
        /// use kind only when the method returns true.
        /// </summary>
        public static bool TryConsumePendingProjectPerspective(string? projectPath, out ProjectPerspectiveKind kind)
        {
            kind = ProjectPerspectiveKind.FullExpert;
            if (string.IsNullOrWhiteSpace(projectPath) || _pendingNewProjectPerspectives.Count == 0) return false;
            try
            {
                string full = System.IO.Path.GetFullPath(projectPath);
                if (_pendingNewProjectPerspectives.TryGetValue(full, out kind))
                {
                    _pendingNewProjectPerspectives.Remove(full);
                    return true;
                }
            }
            catch { /* ignore */ }
            // Falls back to the raw string, which finds entries stored raw when GetFullPath failed
            // during registration, and also runs when the normalized key simply missed.
            if (_pendingNewProjectPerspectives.TryGetValue(projectPath, out kind))
            {
                _pendingNewProjectPerspectives.Remove(projectPath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always replaces the kind, but touches the custom list only when a sequence is passed;
        /// passing null keeps the previous custom selection. The method does not recompute the
        /// non-empty state or the retained groups.
        /// </summary>
        public static void SetPerspective(ProjectPerspectiveKind kind, IEnumerable<string>? customModules = null)
        {
            _currentKind = kind;
            if (customModules != null)
            {
                _customModuleIds.Clear();
                foreach (var id in customModules)
                {
                    // Unknown ids are dropped silently, and the lookup ignores case.
                    if (ModuleById.ContainsKey(id))
                        _customModuleIds.Add(id);
                }
                // An empty or fully invalid selection falls back to the whole catalog, so Custom
                // never hides every module. For example, { "foo" } stores all module ids.
                if (_customModuleIds.Count == 0)
                {
                    foreach (var m in AllModules)
                        _customModuleIds.Add(m.Id);
                }
            }
        }

        /// <summary>
        /// Trims the code and compares it ignoring case, so " Hillside_SWC " parses to HillsideSwc.
        /// Null, blank and unknown codes all give FullExpert, so a stored value that is unreadable
        /// opens the widest view.
        /// </summary>
        public static ProjectPerspectiveKind ParseCode(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return ProjectPerspectiveKind.FullExpert;
            string c = code.Trim();
            if (string.Equals(c, "custom", StringComparison.OrdinalIgnoreCase))
                return ProjectPerspectiveKind.Custom;

            foreach (var p in Presets)
            {
                if (string.Equals(p.Code, c, StringComparison.OrdinalIgnoreCase))
                    return p.Kind;
            }
            return ProjectPerspectiveKind.FullExpert;
        }

        /// <summary>
        /// Inverse of ParseCode. A kind that has no preset entry and is not Custom is written as
        /// "full_expert", so it reads back as FullExpert.
        /// </summary>
        public static string ToCode(ProjectPerspectiveKind kind)
        {
            if (kind == ProjectPerspectiveKind.Custom) return "custom";
            return Presets.FirstOrDefault(p => p.Kind == kind)?.Code ?? "full_expert";
        }

        /// <summary>
        /// Custom shows the current custom module count. Other kinds use the preset short badge and
        /// fall back to the full-expert title when no preset matches.
        /// </summary>
        public static string GetCapsuleButtonText(ProjectPerspectiveKind kind)
        {
            if (kind == ProjectPerspectiveKind.Custom)
                return PerspectiveText.CapsuleCustom(_customModuleIds.Count);
            var preset = Presets.FirstOrDefault(p => p.Kind == kind);
            return PerspectiveText.Capsule(preset?.ShortBadge ?? PerspectiveText.FullExpertTitle);
        }

        /// <summary>
        /// Uses the same fallbacks as the capsule text: the Custom title carries the current custom
        /// count, and an unknown kind gets the full-expert title.
        /// </summary>
        public static string GetTitle(ProjectPerspectiveKind kind)
        {
            if (kind == ProjectPerspectiveKind.Custom)
                return PerspectiveText.CustomTitle(_customModuleIds.Count);
            return Presets.FirstOrDefault(p => p.Kind == kind)?.Title ?? PerspectiveText.FullExpertTitle;
        }

        /// <summary>
        /// 依「專案類型」索引推薦一個對應透視鏡。
        ///   0 → UrbanOutflowSewer
        ///   1 → HillsideSwc
        ///   2 → UrbanOutflowSewer
        ///   3 → UrbanOutflowSewer
        ///   其餘 → FullExpert
        /// </summary>
        public static ProjectPerspectiveKind RecommendForProjectKindIndex(int projectKindIdx)
        {
            // Negative indices also fall to the discard arm and get FullExpert.
            return projectKindIdx switch
            {
                0 => ProjectPerspectiveKind.UrbanOutflowSewer,
                1 => ProjectPerspectiveKind.HillsideSwc,
                2 => ProjectPerspectiveKind.UrbanOutflowSewer,
                3 => ProjectPerspectiveKind.UrbanOutflowSewer,
                _ => ProjectPerspectiveKind.FullExpert,
            };
        }

        /// <summary>
        /// Returns a new case-insensitive set on every call, so callers may change it without
        /// affecting shared state. Custom gives a snapshot of the current custom ids. A kind
        /// without a preset entry falls back to all modules, just like FullExpert.
        /// </summary>
        public static HashSet<string> GetNativeModuleIds(ProjectPerspectiveKind kind)
        {
            if (kind == ProjectPerspectiveKind.FullExpert)
                return new HashSet<string>(AllModules.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
            if (kind == ProjectPerspectiveKind.Custom)
                return new HashSet<string>(_customModuleIds, StringComparer.OrdinalIgnoreCase);

            var preset = Presets.FirstOrDefault(p => p.Kind == kind);
            if (preset != null)
                return new HashSet<string>(preset.ModuleIds, StringComparer.OrdinalIgnoreCase);
            
            return new HashSet<string>(AllModules.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the module id that governs a path, or null when the path is blank, sits under an
        /// always-visible root or matches no prefix. Callers treat null as "always show". A prefix
        /// matches only the whole path or a path that continues with a dot, so "swc.ditches2" does
        /// not match "swc.ditches". For example, "swc.usle.k" trims, passes the always-visible
        /// roots and matches "swc.usle", giving "usle".
        /// </summary>
        public static string? ResolveModuleId(string? paramPath)
        {
            if (string.IsNullOrWhiteSpace(paramPath)) return null;
            string p = paramPath.Trim();

            // 永遠常駐可見的前綴
            foreach (var ap in AlwaysVisiblePrefixes)
            {
                if (string.Equals(p, ap, StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith(ap + ".", StringComparison.OrdinalIgnoreCase))
                    return null;
            }

            // Longest prefixes come first, so the first match is the most specific one.
            foreach (var rule in SortedPrefixRules)
            {
                string prefix = rule.Item1;
                string modId = rule.Item2;
                if (string.Equals(p, prefix, StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase))
                    return modId;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds both non-empty sets from scratch. Pass 1 marks a module when any of its
        /// prefixes leads to a populated JSON node, stopping at the first such prefix. Pass 2 marks
        /// modules that own a populated parameter item. In FullExpert the method returns before the
        /// groups are computed, so IsGroupRetainedAsNonEmpty then returns false. The group pass
        /// reads _currentKind, so the method must run again after a perspective change.
        /// </summary>
        public static void RefreshProjectNonEmptyState(IEnumerable<ParamItem>? allParams, System.Text.Json.Nodes.JsonNode workingJson)
        {
            _nonEmptyModuleIds.Clear();
            _retainedNonEmptyGroups.Clear();

            // 1. 檢查原始 JSON 文件中各模組節點是否已有實際內容
            if (workingJson is JsonObject root)
            {
                foreach (var mod in AllModules)
                {
                    foreach (var pfx in mod.PathPrefixes)
                    {
                        var node = GetJsonNodeByPath(root, pfx);
                        if (IsJsonNodeMeaningfullyPopulated(node))
                        {
                            _nonEmptyModuleIds.Add(mod.Id);
                            break;
                        }
                    }
                }
            }

            // 2. 檢查參數面板清單內容
            var paramList = allParams?.ToList() ?? new System.Collections.Generic.List<ParamItem>();
            // The parameters are copied to a list once because both the module pass and the group
            // pass enumerate them. Null gives an empty list.
            foreach (var p in paramList)
            {
                // Paths under always-visible roots, and paths that match no module, cannot mark a
                // module.
                string? modId = ResolveModuleId(p.Path);
                if (modId == null) continue;

                if (IsParamItemMeaningfullyPopulated(p))
                {
                    _nonEmptyModuleIds.Add(modId);
                }
            }

            // 3. 如果本來就在全展開專家模式，無需隱藏任何內容，不需要標記保留組
            if (_currentKind == ProjectPerspectiveKind.FullExpert)
                return;

            // 4. 若在精簡模式，逐一掃描不屬於當前視角 native IDs 的參數項目，若其資料已保存 / 非空，則標記其 Group 為保留組
            var nativeIds = GetNativeModuleIds(_currentKind);
            foreach (var p in paramList)
            {
                string? modId = ResolveModuleId(p.Path);
                if (modId == null) continue;

                // One qualifying item is enough to retain its whole group name, even when other
                // items in that group belong to native modules. Items with no group name are
                // skipped.
                if (!nativeIds.Contains(modId) && _nonEmptyModuleIds.Contains(modId))
                {
                    if (!string.IsNullOrEmpty(p.Group))
                        _retainedNonEmptyGroups.Add(p.Group);
                }
            }
        }

        /// <summary>
        /// Reflects only the last refresh. A null or empty name is never retained.
        /// </summary>
        public static bool IsGroupRetainedAsNonEmpty(string? groupName)
        {
            return !string.IsNullOrEmpty(groupName) && _retainedNonEmptyGroups.Contains(groupName);
        }

        /// <summary>
        /// The checks run in a fixed order. Action items never count. An edited item, or one with
        /// an input error, always counts, so unsaved or invalid input keeps its module visible.
        /// Lists and maps count by element count whether or not they are in the file. Element items
        /// always count. Tables need both presence in the file and at least one row. Every other
        /// kind counts only when present in the file. For example, a table with three rows that is
        /// not in the file gives false.
        /// </summary>
        private static bool IsParamItemMeaningfullyPopulated(ParamItem p)
        {
            if (p.Kind == ParamKind.Action) return false;
            if (p.IsChanged || p.HasInputError) return true;

            if (p.Kind == ParamKind.List || p.Kind == ParamKind.Map)
                return p.Count > 0;

            if (p.Kind == ParamKind.Element)
                return true;

            if (p.Kind == ParamKind.Table)
                return p.InFile && p.Rows.Count > 0;

            return p.InFile;
        }

        /// <summary>
        /// Walks the dotted segments through nested objects only. For "swc.usle" it reads
        /// root["swc"] and then its "usle" property. A missing property, or an array or scalar met
        /// midway, returns null. A property holding JSON null also ends as null, because null is
        /// not a JsonObject, and as the last segment it returns null directly.
        /// </summary>
        private static System.Text.Json.Nodes.JsonNode? GetJsonNodeByPath(JsonObject root, string dottedPath)
        {
            var parts = dottedPath.Split('.');
            System.Text.Json.Nodes.JsonNode? cur = root;
            foreach (var part in parts)
            {
                if (cur is JsonObject obj && obj.TryGetPropertyValue(part, out var next))
                    cur = next;
                else
                    return null;
            }
            return cur;
        }

        /// <summary>
        /// Null is empty and an array needs at least one element. An object counts only when some
        /// property holds a scalar, a non-empty array or a nested object that is itself populated.
        /// This means skeletons such as {"a":{}, "b":[]} are empty, while {"a":{"b":0}} is
        /// populated.
        /// </summary>
        private static bool IsJsonNodeMeaningfullyPopulated(System.Text.Json.Nodes.JsonNode? node)
        {
            if (node == null) return false;
            if (node is JsonArray arr) return arr.Count > 0;
            if (node is JsonObject obj)
            {
                if (obj.Count == 0) return false;
                // 深入確認是否具有非空的值內容 (而不只是預設空骨架欄位)
                foreach (var kvp in obj)
                {
                    if (kvp.Value is JsonArray arrVal && arrVal.Count > 0) return true;
                    // Any scalar counts, including 0, false and "". JSON-null properties are not
                    // JsonValue instances, so they are skipped.
                    if (kvp.Value is JsonValue) return true;
                    if (kvp.Value is JsonObject nestedObj && IsJsonNodeMeaningfullyPopulated(nestedObj)) return true;
                }
                return false;
            }
            // Only a bare scalar node reaches this line, and any scalar counts as populated.
            return true;
        }

        /// <summary>
        /// Decision order: FullExpert shows everything, paths without a module always show, native
        /// modules show, and other modules show only if they held data at the last refresh. Passing
        /// false for includeNonEmptyProtection answers the stricter question of whether a path is
        /// native to the perspective. This method allocates a new native set on every call.
        /// </summary>
        public static bool ShouldShowPath(string? paramPath, bool includeNonEmptyProtection = true)
        {
            if (_currentKind == ProjectPerspectiveKind.FullExpert)
                return true;

            string? modId = ResolveModuleId(paramPath);
            if (modId == null) return true;

            var nativeIds = GetNativeModuleIds(_currentKind);
            if (nativeIds.Contains(modId)) return true;

            if (includeNonEmptyProtection && _nonEmptyModuleIds.Contains(modId))
                return true;

            return false;
        }

        /// <summary>
        /// True exactly when a path is shown only because of non-empty protection: ShouldShowPath
        /// would return true with protection and false without it. It is always false in FullExpert
        /// and for paths with no module.
        /// </summary>
        public static bool IsPathRetainedByNonEmptyProtection(string? paramPath)
        {
            if (_currentKind == ProjectPerspectiveKind.FullExpert)
                return false;

            string? modId = ResolveModuleId(paramPath);
            if (modId == null) return false;

            var nativeIds = GetNativeModuleIds(_currentKind);
            return !nativeIds.Contains(modId) && _nonEmptyModuleIds.Contains(modId);
        }
    }
}
