/*
 * Maps a parameter path, plus an optional field label, to a list of search synonyms without
 * duplicates. The synonyms come from a static key table, path-fragment topic lists, label keywords
 * and the localized terms returned by ParamAliasIntl. CollectAliases is the single engine:
 * GetAliases, FormatAliasHint, BuildSearchKeywords and BuildExtendedKeywords reshape its output
 * into lists, hint lines or space-separated filter text. Separately, ParseSignoffStatusMap turns a
 * JSON status report into a path-to-badge dictionary, ResolveSignoffBadge picks one path's badge
 * from it, and FormatSignoffBadgeText renders that badge. SplitQueryAndInlineAssignment splits
 * typed input into a query and an assignment.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace HydroStudio;

/// <summary>
/// 工程參數語意別名目錄（繁中為主、英文縮寫並列）。
/// 防止工程師不知道該搜哪種叫法、也防止 AI 把概念錯貼到別的欄位。
/// </summary>
public static class ParamAliasCatalog
{
    /// <summary>
    /// Builds the lookup from a field name to its synonym list, and several field spellings share
    /// one array instance.
    /// </summary>
    private static Dictionary<string, string[]> BuildKeyAliases()
    {
        // Case-insensitive keys, so a path segment such as "Phi_Deg" still finds the "phi_deg"
        // entry.
        var d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        void Add(string[] keys, string[] aliases)
        {
            // Assigns rather than appends, so if a key were listed in two Add calls the later list
            // would replace the earlier one.
            foreach (var k in keys)
                d[k] = aliases;
        }

        Add(new[] { "phi_deg", "phi", "friction_angle", "friction_deg", "internal_friction_deg" },
        [
            "phi", "φ", "phi'", "φ'", "內摩擦角", "摩擦角", "有效摩擦角", "安息角", "土壤摩擦角",
            "friction angle"
        ]);
        Add(new[] { "delta_deg", "wall_friction_deg" }, ["delta", "δ", "牆背摩擦角", "界面摩擦角", "壁面摩擦角"]);
        Add(new[] { "c_kpa", "cohesion_kpa", "cohesion" },
        [
            "c", "c'", "凝聚力", "黏聚力", "有效凝聚力", "土壤凝聚力", "cohesion"
        ]);
        Add(new[] { "su_kpa", "cu_kpa", "undrained_shear_kpa" },
        [
            "su", "cu", "不排水剪力強度", "不排水強度", "黏土強度", "undrained shear"
        ]);

        Add(new[] { "gamma", "gamma_t", "soil_gamma", "unit_weight", "density_t_m3" },
        [
            "gamma", "γ", "γt", "gt", "單位重", "統體單位重", "濕單位重", "土壤單位重", "容重",
            "unit weight"
        ]);
        Add(new[] { "gamma_sat", "soil_gamma_sat" }, ["gamma_sat", "γsat", "gsat", "飽和單位重", "飽和土重"]);
        Add(new[] { "gamma_w", "sediment_gamma_sub" },
        [
            "gamma_w", "γw", "γ'", "水單位重", "泥砂流體單位重", "浮力單位重", "浸水單位重"
        ]);
        Add(new[] { "concrete_unit_weight" }, ["γc", "gamma_c", "混凝土單位重", "RC單位重"]);

        Add(new[] { "ka" }, ["ka", "主動土壓力係數", "主動土壓係數", "庫侖主動", "朗金主動", "active earth pressure"]);
        Add(new[] { "kp" }, ["kp", "被動土壓力係數", "被動土壓係數", "抵抗土壓係數", "passive earth pressure"]);
        Add(new[] { "k0" }, ["k0", "靜止土壓力係數", "靜止側向土壓係數", "at-rest earth pressure"]);

        Add(new[] { "kh_kn_m3" }, ["kh", "ks", "水平地盤反力係數", "基床反力係數", "土壤彈簧常數", "subgrade modulus"]);
        // "ks" also appears under kh_kn_m3, so one alias can point at more than one field;
        // duplicates are removed per call in CollectAliases, not here.
        Add(new[] { "ks_m_s", "k_mm_hr", "infiltration_rate" },
        [
            "k", "ks", "滲透係數", "飽和導水度", "入滲率", "透水係數", "permeability"
        ]);

        Add(new[] { "spt_n", "n60", "n1_60" },
        [
            "N", "SPT", "SPT-N", "N值", "錘擊數", "標準貫入試驗", "貫入擊數"
        ]);
        Add(new[] { "er_pct" }, ["ER", "錘擊能量比", "SPT能量效率", "能量比"]);
        Add(new[] { "fc_pct" }, ["FC", "細料含量", "通過200號篩", "粉土黏土含量", "fines content"]);
        Add(new[] { "fc_kgf_cm2", "fc", "fc_mpa" },
        [
            "fc'", "fc′", "fc", "fck", "混凝土抗壓強度", "混凝土強度", "抗壓強度", "混凝土磅數", "28天強度",
            "concrete strength"
        ]);
        Add(new[] { "fy_kgf_cm2", "fy", "fy_mpa" },
        [
            "fy", "fyt", "鋼筋降伏強度", "降伏強度", "鋼筋強度", "拉力筋降伏", "SD280", "SD420", "yield strength"
        ]);
        Add(new[] { "ei_knm2" },
        [
            "EI", "抗彎剛度", "壁體撓曲剛度", "連續壁剛度", "斷面剛度", "flexural rigidity"
        ]);
        Add(new[] { "stiffness_kn_m" }, ["EA", "k_strut", "支撐勁度", "支撐軸向勁度", "型鋼軸向剛度"]);
        Add(new[] { "preload_kn_m" }, ["preload", "P0", "支撐預力", "千斤頂預壓", "預加軸力", "預壓載重"]);

        Add(new[] { "base_t_m", "base_m", "base_thickness_m", "slab_t_m" },
        [
            "大底厚度", "大底厚", "底版厚", "底板厚度", "基礎版厚", "筏基大底",
            "base slab thickness"
        ]);
        // "大底厚度" is shared with the base-slab entry above, so a search for it reaches both groups
        // of fields.
        Add(new[] { "thickness_m", "concrete_thickness_m" }, ["版厚", "樁帽厚度", "大底厚度", "結構厚度", "樓版厚"]);
        Add(new[] { "wall_m", "face_t_m", "stem_t_m", "wall_thickness_m" },
        [
            "牆身厚", "壁厚", "牆面版厚", "側牆厚度", "池壁厚", "擋土牆厚"
        ]);
        Add(new[] { "top_m", "top_width_m" }, ["頂版厚", "牆頂寬", "冠寬", "壩頂寬", "天端寬"]);
        Add(new[] { "rib_t_m" }, ["扶壁厚", "背肋厚", "肋版厚"]);
        Add(new[] { "cover_cm", "face_cover_cm", "heel_cover_cm", "rib_cover_cm", "clear_cover_cm" },
        [
            "保護層", "保護層厚度", "鋼筋保護層", "淨保護層", "cover", "concrete cover"
        ]);
        Add(new[] { "d_cm" }, ["d", "有效深度", "斷面有效深度", "鋼筋有效深", "effective depth"]);
        Add(new[] { "heel_m", "heel_width_m" }, ["牆踵", "後踵", "踵版寬", "牆後底版", "heel"]);
        Add(new[] { "toe_m", "toe_width_m" }, ["牆趾", "前趾", "趾版寬", "牆前底版", "toe"]);
        Add(new[] { "bar", "rebar_size" },
        [
            "號數", "鋼筋號數", "主筋號數", "竹節鋼筋", "D16", "D19", "D22", "D25", "D29", "D32"
        ]);

        Add(new[] { "pu_kn", "axial_kn" }, ["Pu", "P", "設計軸力", "因數化軸力", "柱底軸力"]);
        Add(new[] { "mu_knm", "moment_knm" }, ["Mu", "M", "設計彎矩", "因數化彎矩"]);
        Add(new[] { "vu_kn", "shear_kn" }, ["Vu", "V", "設計剪力", "因數化剪力"]);

        // When the leaf segment itself is "n", CollectAliases takes its own branch and never reads
        // this entry; it is still used when "n" is the parent segment.
        Add(new[] { "n", "manning_n", "n_imperv", "n_perv", "channel_n" },
        [
            "n", "manning", "曼寧係數", "曼寧n", "糙度係數", "粗糙係數", "渠壁糙度"
        ]);
        Add(new[] { "cn", "cn_pre", "cn_post" }, ["CN", "SCS-CN", "逕流曲線數", "曲線號碼", "保水曲線數", "curve number"]);
        Add(new[] { "c_pre", "c_post", "runoff_c" }, ["C", "逕流係數", "合理化C值", "地表逕流係數", "runoff coefficient"]);
        Add(new[] { "freeboard_m", "min_freeboard_m" }, ["fb", "出水高", "餘裕高", "安全出水高", "防洪超高", "渠頂餘裕", "freeboard"]);
        // "出水高" is also listed under freeboard_m, so the same term surfaces for both bridge
        // clearance and channel freeboard fields.
        Add(new[] { "low_chord_m" }, ["出水高", "梁底高程", "梁底淨空", "橋梁出水高", "通洪淨高", "low chord"]);
        Add(new[] { "q_cms", "design_q_cms", "peak_cms", "allowable_cms" },
        [
            "Q", "Qp", "設計流量", "洪峰流量", "通洪量", "排洪量", "容許出流量", "cms", "discharge"
        ]);
        Add(new[] { "tc_min", "tc_hr", "inlet_time_min" },
        [
            "Tc", "集流時間", "流達時間", "流入時間", "time of concentration"
        ]);
        Add(new[] { "annual_rainfall_mm", "rainfall_mm", "p_mm" }, ["P", "R", "年雨量", "設計雨量", "總雨量", "暴雨深"]);
        Add(new[] { "d50_mm" },
        [
            "D50", "中值粒徑", "河床質粒徑", "泥砂代表粒徑", "median grain size"
        ]);
        Add(new[] { "boulder_d_m" }, ["Db", "D95", "巨石粒徑", "土石流最大礫徑", "開口壩設計粒徑"]);
        Add(new[] { "velocity_mps", "max_vel_mps" }, ["V", "v", "流速", "設計流速", "土石流流速", "容許最大流速"]);
        Add(new[] { "bottom_width", "width_m", "clear_width_m", "bo" },
        [
            "B", "b", "渠底寬", "溝底寬", "淨寬", "河寬", "路寬", "溢洪口底寬"
        ]);
        Add(new[] { "depth_m", "clear_height_m", "basin_depth_m" },
        [
            "H", "h", "y", "水深", "溝深", "池深", "開挖深度", "鑽探深度", "淨高"
        ]);
        Add(new[] { "invert_up", "invert_down", "invert_elev", "bed_elev" },
        [
            "EL", "GL", "IL", "管底高程", "渠底高程", "河床高程", "流水面高程", "仰拱高程"
        ]);
        Add(new[] { "gwt_m", "gwt_out_m", "groundwater_m", "water_depth_m", "outfall_water_elev" },
        [
            "GWT", "WL", "HWL", "地下水位", "常時地下水位", "外水位", "放流口水位", "設計水位"
        ]);
        Add(new[] { "surcharge_kpa" },
        [
            "q", "ws", "超載", "地表超載", "活載重", "路面交通載重", "施工超載"
        ]);
        Add(new[] { "beta_deg", "slope", "bed_slope", "cut_slope", "fill_slope" },
        [
            "S", "S0", "i", "β", "beta", "坡度", "縱坡", "渠底坡度", "邊坡坡比", "挖方坡比", "填方坡比"
        ]);
        Add(new[] { "kh", "seismic_kh" }, ["kh", "水平震度", "設計水平震度", "地震係數"]);
        Add(new[] { "sds", "sms" }, ["SDS", "SMS", "設計譜加速度", "最大考量地震", "工址短週期譜加速度"]);
        Add(new[] { "min_fs", "fs", "safety_factor" }, ["FS", "安全係數", "最小安全係數", "規定安全係數", "factor of safety"]);
        Add(new[] { "w18" }, ["W18", "ESAL", "累積當量單軸載重", "18kip軸重", "設計交通量"]);
        Add(new[] { "mr_mpa" }, ["MR", "CBR", "路基回彈模數", "回彈模數", "路床模數", "resilient modulus"]);
        Add(new[] { "unit_price", "excavation_per_m3", "land_per_m2", "lining_per_m2" },
        [
            "單價", "工料單價", "契約單價", "訪價", "每方單價", "unit price"
        ]);
        Add(new[] { "rate_pct" }, ["費率", "利潤率", "管理費率", "稅什費率", "間接工程費率"]);
        Add(new[] { "budget_t", "carbon_kg_per_unit" },
        [
            "CO2", "tCO2e", "碳預算", "單位碳排係數", "蘊含碳", "減碳指標"
        ]);

        return d;
    }

    /// <summary>
    /// Built once when the class is first used; afterwards it is only read through TryGetValue.
    /// </summary>
    private static readonly Dictionary<string, string[]> KeyAliases = BuildKeyAliases();

    /// <summary>依路徑片段補強模組語意（鑽孔 / 液化 / 樁帽…）。只命中對應模組時才注入，避免雜訊。</summary>
    private static readonly (string Needle, string[] Aliases)[] PathFragmentAliases =
    [
        ("boreholes", ["鑽孔", "地質鑽探", "柱狀圖", "boring", "bh", "spt", "n值", "錘擊數"]),
        ("liquefaction", ["液化", "土壤液化", "hbf", "nceer", "jra", "pl", "fl", "抗液化"]),
        ("pile_caps", ["樁帽", "基礎承台", "大底", "貫穿剪力", "punching"]),
        ("pile_sections", ["基樁配筋", "pm曲線", "p-m", "互制曲線", "軸力彎矩"]),
        ("piles", ["基樁", "單樁", "摩擦樁", "端承樁", "樁基礎", "pile"]),
        ("pile_groups", ["群樁", "群樁效應", "樁頂反力"]),
        ("excavations", ["深開挖", "連續壁", "擋土壁", "隆起", "砂湧", "上舉", "diaphragm wall"]),
        ("braced_cuts", ["內支撐", "型鋼支撐", "表觀土壓", "peck", "開挖支撐", "strut"]),
        ("wall_beams", ["壓梁", "腰梁", "基床反力", "彈塑性梁", "rido", "toro", "waler", "capping beam"]),
        ("counterforts", ["扶壁", "扶壁式擋土牆", "背肋", "高牆"]),
        ("falseworks", ["構台", "施工構台", "模板支撐", "鷹架", "重型支撐"]),
        ("monitors", ["安全觀測", "傾度管", "水位計", "警戒值", "行動值", "注意值", "監測"]),
        ("ditches", ["排水溝", "u型溝", "梯形溝", "側溝", "截水溝", "洩槽", "マンニング"]),
        ("slopes", ["邊坡", "圓弧滑動", "bishop", "janbu", "spencer", "安全係數", "滑動面"]),
        ("walls", ["擋土牆", "重力式", "懸臂式", "抗滑", "抗傾倒", "基底承載"]),
        ("gabion_walls", ["蛇籠", "箱型石籠", "石籠擋土牆"]),
        ("mse_walls", ["加勁擋土牆", "加勁格網", "地工格網", "mse", "geogrid"]),
        ("check_dams", ["防砂壩", "固床工", "潛壩", "野溪", "溢洪口"]),
        ("slit_dams", ["梳子壩", "開口壩", "透過型防砂壩", "土石流壩"]),
        ("bridges", ["跨河橋梁", "橋墩沖刷", "束縮沖刷", "壅水高", "橋梁水理", "通洪檢核"]),
        ("sewer_profiles", ["雨水下水道", "污水管", "水力坡降線", "hgl", "egl", "管線衝突", "人孔"]),
        ("box_culverts", ["箱涵", "過路箱涵", "單孔箱涵", "雙孔箱涵", "頂版", "底版", "側牆"]),
        ("culverts", ["涵管", "涵洞", "rcp", "鋼筋混凝土管", "進口控制", "出口控制"]),
        ("tanks", ["蓄水池", "沉砂滯洪池", "地下貯水槽", "抗浮", "水池配筋", "裂縫寬度"]),
        ("roads", ["坡地道路", "農路", "林道", "平縱面", "豎曲線", "pvi", "路幅"]),
        ("pavements", ["鋪面", "瀝青混凝土", "ac鋪面", "柔性鋪面", "結構數", "sn", "aashto"]),
        ("outflow", ["出流管制", "滯洪池", "開發前", "開發後", "削減洪峰"]),
        ("site_water", ["基地保水", "雨水貯留", "綠建築保水", "透水鋪面", "lid"]),
        ("flood2d", ["二維淹水", "漫地流", "淺水波", "淹水深度", "管網耦合"]),
        ("carbon", ["碳排", "淨零", "碳足跡", "co2", "tco2e", "減碳", "工程碳預算"]),
        ("cost", ["工程費", "造價", "預算", "單價分析", "pcces", "複價"])
    ];

    /// <summary>
    /// A blank or whitespace path returns an empty array without any lookup; otherwise the full
    /// merged list, localized terms included, comes back in insertion order.
    /// </summary>
    public static IReadOnlyList<string> GetAliases(string paramPath, string? label = null) =>
        string.IsNullOrWhiteSpace(paramPath)
            ? Array.Empty<string>()
            : CollectAliases(paramPath, label).Final;

    /// <summary>
    /// Collects terms in a fixed priority: leaf field, parent segment, path-fragment topics,
    /// ParamAliasIntl.ForPath, then label keywords. Final holds every distinct term; Local holds
    /// only those from ParamAliasIntl so callers can treat them differently. The order matters
    /// because the hint builder keeps only the first few entries.
    /// </summary>
    private static (List<string> Final, List<string> Local) CollectAliases(string paramPath, string? label)
    {
        var result = new List<string>(16);
        var localized = new List<string>();
        // Dedup is case-insensitive and first-seen wins. Example: for "boreholes.0.spt_n" the leaf
        // adds "SPT" and "N值", so the boreholes fragment's "spt" and "n值" are skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var localSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Merge(string term)
        {
            if (!string.IsNullOrWhiteSpace(term) && seen.Add(term))
                result.Add(term);
        }

        // Uses its own seen-set so a term already in result from the static tables is still
        // recorded as localized; Merge then adds it to result only if it is new there.
        void MergeLocalized(IEnumerable<string> terms)
        {
            foreach (var t in terms)
            {
                if (string.IsNullOrWhiteSpace(t))
                    continue;
                if (localSeen.Add(t))
                    localized.Add(t);
                Merge(t);
            }
        }

        string path = paramPath.Trim();
        // Example: "walls.0.phi_deg" splits into three segments and the leaf is "phi_deg".
        string[] segments = path.Split('.');
        // project.json 是 flat list：path 末段是數字索引時，改用倒數第二段作為欄位名
        string leaf = segments[^1];
        // Example: "boreholes.2.layers.5" gives leaf "layers". A one-segment numeric path such as
        // "5" keeps "5" and matches nothing in KeyAliases.
        if (int.TryParse(leaf, out _) && segments.Length >= 2)
            leaf = segments[^2];
        // A bare "n" is resolved by path context instead of the KeyAliases entry. Example:
        // "liquefaction.layers.3.n" contains "liquefaction" and gets the SPT blow-count terms;
        // "ditches.0.n" gets the Manning roughness terms.
        if (string.Equals(leaf, "n", StringComparison.OrdinalIgnoreCase))
        {
            // Plain substring checks, so "boreholes" matches "borehole", and any path containing
            // "tests" counts as soil.
            bool soilN = path.Contains("borehole", StringComparison.OrdinalIgnoreCase)
                         || path.Contains("tests", StringComparison.OrdinalIgnoreCase)
                         || path.Contains("liquefaction", StringComparison.OrdinalIgnoreCase);
            if (soilN)
            {
                foreach (string a in new[] { "N", "SPT", "SPT-N", "N值", "錘擊數", "標準貫入試驗", "貫入擊數" })
                    Merge(a);
                MergeLocalized(ParamAliasIntl.ForN(soilN));
            }
            else
            {
                foreach (string a in new[] { "n", "manning", "曼寧係數", "曼寧n", "糙度", "粗糙係數", "渠壁糙度" })
                    Merge(a);
                MergeLocalized(ParamAliasIntl.ForN(soilN));
            }
        }
        else if (KeyAliases.TryGetValue(leaf, out var fromKey))
        {
            foreach (var a in fromKey)
                Merge(a);
            MergeLocalized(ParamAliasIntl.ForKey(leaf));
        }

        // 再看倒數第二段（數字索引除外）
        if (segments.Length >= 2)
        {
            // A numeric parent (a list index) is skipped. When the leaf was numeric it was already
            // replaced by this same segment, so this pass only repeats terms that dedup then
            // drops.
            string penultimate = segments[^2];
            if (!int.TryParse(penultimate, out _) && KeyAliases.TryGetValue(penultimate, out var fromParent))
            {
                foreach (var a in fromParent)
                    Merge(a);
                MergeLocalized(ParamAliasIntl.ForKey(penultimate));
            }
        }

        // Every needle found anywhere in the path contributes, not only the first. Example:
        // "gabion_walls.0.height_m" matches both "walls" and "gabion_walls", and "box_culverts"
        // also matches "culverts"; terms follow the array order.
        foreach (var (needle, aliases) in PathFragmentAliases)
        {
            if (!path.Contains(needle, StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (var a in aliases)
                Merge(a);
        }

        // Called for every non-blank path, whether or not any table above matched.
        MergeLocalized(ParamAliasIntl.ForPath(path));

        // Label keywords are ordinal substring checks; several can fire for one label, and their
        // terms always come after all path-based ones.
        if (!string.IsNullOrEmpty(label))
        {
            if (label.Contains("保護層", StringComparison.Ordinal))
            {
                Merge("保護層");
                Merge("cover");
                MergeLocalized(ParamAliasIntl.ForKey("cover_cm"));
            }
            // Either "底版" or "底厚" triggers the base-slab terms, and a label holding both still
            // fires this block once.
            if (label.Contains("底版", StringComparison.Ordinal) || label.Contains("底厚", StringComparison.Ordinal))
            {
                Merge("大底厚度");
                Merge("基礎版厚");
                MergeLocalized(ParamAliasIntl.ForKey("base_t_m"));
            }
            if (label.Contains("出水高", StringComparison.Ordinal))
            {
                Merge("出水高");
                Merge("餘裕高");
                Merge("freeboard");
                MergeLocalized(ParamAliasIntl.ForKey("freeboard_m"));
            }
            if (label.Contains("摩擦角", StringComparison.Ordinal))
            {
                Merge("phi");
                Merge("φ");
                Merge("摩擦角");
                MergeLocalized(ParamAliasIntl.ForKey("phi"));
            }
            if (label.Contains("凝聚力", StringComparison.Ordinal))
            {
                Merge("c");
                Merge("凝聚力");
                MergeLocalized(ParamAliasIntl.ForKey("c_kpa"));
            }
        }

        return (result, localized);
    }

    /// <summary>是否含中日文字元（CJK 統一漢字、擴充 A、平假名／片假名）。</summary>
    private static bool ContainsCjk(string s)
    {
        // Example: "γt" returns false because Greek letters fall outside these ranges, while "N值"
        // returns true. Fullwidth forms and Hangul are not counted.
        foreach (char ch in s)
        {
            if ((ch >= '\u4e00' && ch <= '\u9fff')
                || (ch >= '\u3400' && ch <= '\u4dbf')
                || (ch >= '\u3040' && ch <= '\u30ff'))
                return true;
        }
        return false;
    }

    /// <summary>AI 對話下方的一行參數名搜尋／計算別名提示（短列，不塞滿整欄）。</summary>
    public static string FormatAliasHint(string paramPath, string? label = null)
    {
        // A blank path or an empty alias list yields "" so the caller can leave the line empty.
        if (string.IsNullOrWhiteSpace(paramPath))
            return "";
        var (aliases, localized) = CollectAliases(paramPath, label);
        if (aliases.Count == 0)
            return "";
        // In Chinese UI the first five entries are shown in collection order, CJK terms included.
        if (UiI18n.IsZh)
            return string.Join(" / ", aliases.Take(5));

        // Otherwise the hint uses up to three non-CJK table terms, then every localized term, then
        // the remaining non-CJK terms, deduplicated and capped at five. CJK terms from the static
        // tables drop out, but localized terms are shown even if they contain CJK. Example: for
        // "walls.0.phi_deg", with none of its terms localized, phi, φ, phi' lead and the two slots
        // left go to localized terms, or else to φ' and friction angle.
        var localSet = new HashSet<string>(localized, StringComparer.OrdinalIgnoreCase);
        var englishFirst = aliases
            .Where(a => !ContainsCjk(a) && !localSet.Contains(a))
            .ToList();
        var show = englishFirst
            .Take(3)
            .Concat(localized)
            .Concat(englishFirst.Skip(3))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5);
        return string.Join(" / ", show);
    }

    /// <summary>工程師卡右下角的一行同義詞徽章（=… 左右直排）。</summary>
    public static string GetAliasBadgeHint(string paramPath, string? label = null) =>
        FormatAliasHint(paramPath, label);

    /// <summary>供 AI 對話面板分組過濾：搜尋字詞可是路徑、工程俗名、AI 習慣名。</summary>
    public static string BuildSearchKeywords(string paramPath, string? label = null)
    {
        // Joins the full alias list with single spaces, so a multi-word alias such as "friction
        // angle" ends up as two separate words.
        var aliases = GetAliases(paramPath, label);
        if (aliases.Count == 0)
            return "";
        var sb = new System.Text.StringBuilder(64);
        for (var i = 0; i < aliases.Count; i++)
        {
            if (i > 0)
                sb.Append(' ');
            sb.Append(aliases[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 分組篩選文字 = 路徑 + 分組名 + 欄位標籤 + 語意別名（空白分隔，AND 比對）。
    /// </summary>
    public static string BuildExtendedKeywords(string paramPath, string group, string label)
    {
        // Example: path "walls.0.phi_deg", group G, label "內摩擦角" gives "walls.0.phi_deg G 內摩擦角 phi
        // φ …". When no aliases exist only the first three parts remain, and a null group or label
        // interpolates as an empty gap.
        string core = BuildSearchKeywords(paramPath, label);
        return string.IsNullOrEmpty(core)
            ? $"{paramPath} {group} {label}"
            : $"{paramPath} {group} {label} {core}";
    }

    // ═══ 差分確認（確認集生命週期 R2）UI 徽章 ═══

    public static ParamSignoffBadgeKind ResolveSignoffBadge(
        string paramPath,
        bool isSignoffCandidate,
        IReadOnlyDictionary<string, ParamSignoffBadgeKind>? signoffMap)
    {
        // A blank path is NotApplicable even if the map lists it; a map entry beats the candidate
        // flag, and only unlisted candidates fall back to Pending. The lookup uses the map's own
        // comparer, which is case-sensitive for maps from ParseSignoffStatusMap.
        if (string.IsNullOrWhiteSpace(paramPath))
            return ParamSignoffBadgeKind.NotApplicable;
        if (signoffMap is not null && signoffMap.TryGetValue(paramPath, out ParamSignoffBadgeKind kind))
            return kind;
        return isSignoffCandidate ? ParamSignoffBadgeKind.Pending : ParamSignoffBadgeKind.NotApplicable;
    }

    /// <summary>
    /// User input "parameter = value": prefix = fuzzy search keyword, suffix = sim_run --apply-inline assignment.
    /// </summary>
    public static (string Query, string? InlineAssignment) SplitQueryAndInlineAssignment(string? rawInput)
    {
        // Null or whitespace-only input gives ("", null).
        string s = (rawInput ?? "").Trim();
        if (s.Length == 0)
            return ("", null);
        // The ASCII '=' is preferred; the fullwidth '＝' is searched only when no ASCII sign
        // exists, so "a＝1=2" splits into "a＝1" and "2".
        int eq = s.IndexOf('=');
        if (eq < 0)
            eq = s.IndexOf('＝');
        // A sign at position 0 leaves no name, so the whole text stays the query. Example: "phi =
        // 30" gives ("phi", "30"), "phi=" gives ("phi", "") with an empty but non-null assignment,
        // and "=30" gives ("=30", null).
        if (eq <= 0)
            return (s, null);
        string left = s[..eq].Trim();
        string right = s[(eq + 1)..].Trim();
        if (left.Length == 0)
            return (s, null);
        return (left, right);
    }

    /// <summary>
    /// 解析 project sign-off status 結果 JSON → 每則參數路徑的徽章狀態。
    /// </summary>
    public static Dictionary<string, ParamSignoffBadgeKind> ParseSignoffStatusMap(string? signoffJson)
    {
        // Paths are keyed case-sensitively, so a later lookup must use the exact spelling from the
        // report.
        var map = new Dictionary<string, ParamSignoffBadgeKind>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(signoffJson))
            return map;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(signoffJson);
            // Expects a root object with ok true and report.params or report.items as an array of
            // objects carrying path and state. A missing or false ok yields an empty map; a
            // non-boolean ok, or a root that is not an object, throws and ends in the catch.
            if (!doc.RootElement.TryGetProperty("ok", out JsonElement okEl) ||
                !okEl.GetBoolean())
                return map;
            if (!doc.RootElement.TryGetProperty("report", out JsonElement report))
                return map;
            // "params" wins when present: "items" is read only if "params" is absent, so a
            // non-array "params" yields an empty map even when "items" exists.
            if (!report.TryGetProperty("params", out JsonElement items)
                && !report.TryGetProperty("items", out items))
                return map;
            if (items.ValueKind != JsonValueKind.Array)
                return map;
            foreach (JsonElement item in items.EnumerateArray())
            {
                // Items with a missing or null path are skipped. A non-string path or a non-object
                // item throws, and entries added before that point stay in the returned map.
                string path = item.TryGetProperty("path", out JsonElement p) ? p.GetString() ?? "" : "";
                if (path.Length == 0)
                    continue;
                string state = item.TryGetProperty("state", out JsonElement st) ? st.GetString() ?? "" : "";
                // A later item with the same path overwrites an earlier one. Any state other than
                // exactly "locked" or "confirmed", including a missing one or different casing,
                // becomes Pending.
                map[path] = state switch
                {
                    "locked" => ParamSignoffBadgeKind.Locked,
                    "confirmed" => ParamSignoffBadgeKind.Confirmed,
                    _ => ParamSignoffBadgeKind.Pending
                };
            }
        }
        catch
        {
            // 舊版 dotnet 引擎或解析失敗：不顯示徽章，不阻斷開檔。
        }
        return map;
    }

    /// <summary>UI 顯示文字。</summary>
    public static string FormatSignoffBadgeText(ParamSignoffBadgeKind kind) => kind switch
    {
        ParamSignoffBadgeKind.Locked => UiI18n.Pick("🔒 已簽證鎖定", "🔒 Locked after sign-off", "🔒 承認済・ロック"),
        ParamSignoffBadgeKind.Confirmed => UiI18n.Pick("✓ 已簽證確認", "✓ Signed off", "✓ 承認確認済"),
        ParamSignoffBadgeKind.Pending => UiI18n.Pick("○ 待簽證確認", "○ Pending sign-off", "○ 承認確認待ち"),
        _ => ""
    };
}
