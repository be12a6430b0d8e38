/*
 * Maps parameter keys and module-path fragments to English or Japanese glossary terms for the
 * current interface language, and returns nothing while the interface is Chinese. Key lookups go
 * through a case-insensitive dictionary that is built once when the type initializes. Path lookups
 * scan an ordered fragment table by substring, and N values use one of two fixed term lists that
 * the caller picks. All three public methods are iterators, so the language check and the lookup
 * run only when the result is enumerated. Each method yields the En or Ja element of its tuples
 * through one shared selector.
 */
using System;
using System.Collections.Generic;

namespace HydroStudio;

/// <summary>
/// English/Japanese glossary terms for parameter keys and design-module paths.
/// The base strings remain Traditional Chinese; these terms are only offered in the
/// English and Japanese interfaces. Unknown keys yield no terms.
/// </summary>
internal static class ParamAliasIntl
{
    /// <summary>
    /// Builds the key-to-terms table that KeyTerms holds for the life of the process. Each group of
    /// aliases shares one ordered term array, and that order is the order ForKey yields the terms
    /// in.
    /// </summary>
    private static Dictionary<string, (string Zh, string En, string Ja)[]> BuildKeyTerms()
    {
        // OrdinalIgnoreCase makes "PHI_DEG", "Phi_Deg" and "phi_deg" resolve to the same entry,
        // with no culture-specific casing rules.
        var d = new Dictionary<string, (string Zh, string En, string Ja)[]>(StringComparer.OrdinalIgnoreCase);
        // Stores the same array instance under every alias in the group. Because it assigns
        // through the indexer instead of calling Add, a key that appeared in two groups would
        // silently take the later group rather than throw.
        void add(string[] keys, params (string Zh, string En, string Ja)[] terms)
        {
            foreach (var key in keys)
            {
                d[key] = terms;
            }
        }

        add(new[] { "phi_deg", "phi", "friction_angle", "friction_deg", "internal_friction_deg" },
            ("內摩擦角", "internal friction angle", "内部摩擦角"),
            ("有效摩擦角", "effective friction angle", "有効内部摩擦角"),
            ("安息角", "angle of repose", "安息角"),
            ("摩擦角", "shear resistance angle", "せん断抵抗角"));

        add(new[] { "delta_deg", "wall_friction_deg" },
            ("牆背摩擦角", "wall friction angle", "壁面摩擦角"),
            ("界面摩擦角", "interface friction angle", "境界面摩擦角"));

        add(new[] { "c_kpa", "cohesion_kpa", "cohesion" },
            ("凝聚力", "cohesion", "粘着力"),
            ("有效凝聚力", "effective cohesion", "有効粘着力"));

        add(new[] { "su_kpa", "cu_kpa", "undrained_shear_kpa" },
            ("不排水剪力強度", "undrained shear strength", "非排水せん断強さ"),
            ("黏土強度", "clay strength", "粘土の強度"));

        add(new[] { "gamma", "gamma_t", "soil_gamma", "unit_weight", "density_t_m3" },
            ("單位重", "unit weight", "単位体積重量"),
            ("濕單位重", "moist unit weight", "湿潤単位体積重量"));

        add(new[] { "gamma_sat", "soil_gamma_sat" },
            ("飽和單位重", "saturated unit weight", "飽和単位体積重量"));

        add(new[] { "gamma_w", "sediment_gamma_sub" },
            ("水單位重", "unit weight of water", "水の単位体積重量"),
            ("浸水單位重", "submerged unit weight", "水中単位体積重量"));

        add(new[] { "concrete_unit_weight" },
            ("混凝土單位重", "concrete unit weight", "コンクリートの単位体積重量"));

        add(new[] { "ka" },
            ("主動土壓力係數", "active earth pressure coefficient", "主働土圧係数"),
            ("庫侖主動", "Coulomb active", "クーロン主働"));

        add(new[] { "kp" }, ("被動土壓力係數", "passive earth pressure coefficient", "受働土圧係数"));

        add(new[] { "k0" }, ("靜止土壓力係數", "at-rest earth pressure coefficient", "静止土圧係数"));

        add(new[] { "kh_kn_m3" },
            ("水平地盤反力係數", "horizontal subgrade reaction coefficient", "水平方向地盤反力係数"),
            ("土壤彈簧常數", "soil spring constant", "地盤ばね定数"));

        add(new[] { "ks_m_s", "k_mm_hr", "infiltration_rate" },
            ("滲透係數", "hydraulic conductivity", "透水係数"),
            ("入滲率", "infiltration rate", "浸透能"));

        // These tuples match SptNTerms, so ForKey("spt_n") and ForN(true) yield the same three
        // terms in the same order.
        add(new[] { "spt_n", "n60", "n1_60" },
            ("錘擊數", "SPT blow count", "N値"),
            ("標準貫入試驗", "standard penetration test", "標準貫入試験"),
            ("貫入擊數", "blow count", "打撃回数"));

        add(new[] { "er_pct" }, ("錘擊能量比", "hammer energy ratio", "ハンマーエネルギー比"));

        add(new[] { "fc_pct" }, ("細料含量", "fines percentage", "細粒分含有率"));

        // Only an exact key matches, so "fc" here and "fc_pct" above stay separate entries: "fc"
        // gives strength terms, while "fc_pct" gives the fines term.
        add(new[] { "fc_kgf_cm2", "fc", "fc_mpa" },
            ("混凝土抗壓強度", "concrete compressive strength", "コンクリート圧縮強度"),
            ("28天強度", "28-day strength", "材齢28日強度"),
            ("混凝土強度", "design strength", "設計基準強度"));

        add(new[] { "fy_kgf_cm2", "fy", "fy_mpa" },
            ("鋼筋降伏強度", "rebar yield strength", "鉄筋降伏強度"),
            ("降伏強度", "yield point", "降伏点"));

        add(new[] { "ei_knm2" },
            ("抗彎剛度", "bending stiffness", "曲げ剛性"),
            ("斷面剛度", "section stiffness", "断面剛性"));

        add(new[] { "stiffness_kn_m" },
            ("支撐勁度", "strut stiffness", "切梁剛性"),
            ("支撐軸向勁度", "axial stiffness", "軸剛性"));

        add(new[] { "preload_kn_m" },
            ("支撐預力", "strut preload", "切梁プレロード"),
            ("預加軸力", "preload force", "導入軸力"));

        add(new[] { "base_t_m", "base_m", "base_thickness_m", "slab_t_m" },
            ("大底厚度", "base slab thickness", "底版厚"),
            ("基礎版厚", "foundation slab thickness", "基礎スラブ厚"));

        add(new[] { "thickness_m", "concrete_thickness_m" },
            ("版厚", "slab thickness", "版厚"),
            ("結構厚度", "member thickness", "部材厚"));

        add(new[] { "wall_m", "face_t_m", "stem_t_m", "wall_thickness_m" },
            ("牆身厚", "wall thickness", "壁厚"),
            ("壁厚", "stem thickness", "たて壁厚"));

        add(new[] { "top_m", "top_width_m" },
            ("頂版厚", "top slab thickness", "頂版厚"),
            ("牆頂寬", "top width", "天端幅"),
            ("壩頂寬", "crest width", "堤頂幅"));

        add(new[] { "rib_t_m" },
            ("扶壁厚", "counterfort thickness", "控え壁厚"),
            ("肋版厚", "rib thickness", "リブ厚"));

        add(new[] { "cover_cm", "face_cover_cm", "heel_cover_cm", "rib_cover_cm", "clear_cover_cm" },
            ("保護層", "concrete cover", "かぶり"),
            ("淨保護層", "clear cover", "純かぶり"));

        add(new[] { "d_cm" }, ("有效深度", "effective depth", "有効高さ"));

        add(new[] { "heel_m", "heel_width_m" },
            ("牆踵", "heel", "かかと"),
            ("踵版寬", "heel width", "かかと版幅"));

        add(new[] { "toe_m", "toe_width_m" },
            ("牆趾", "toe", "つま先"),
            ("趾版寬", "toe width", "つま先版幅"));

        add(new[] { "bar", "rebar_size" },
            ("鋼筋號數", "bar size", "鉄筋径"),
            ("竹節鋼筋", "deformed bar", "異形棒鋼"),
            ("主筋號數", "main bar size", "主鉄筋径"));

        add(new[] { "pu_kn", "axial_kn" },
            ("設計軸力", "design axial force", "設計軸力"),
            ("因數化軸力", "factored axial load", "係数倍軸力"));

        add(new[] { "mu_knm", "moment_knm" },
            ("設計彎矩", "design moment", "設計曲げモーメント"),
            ("因數化彎矩", "factored moment", "係数倍曲げモーメント"));

        add(new[] { "vu_kn", "shear_kn" },
            ("設計剪力", "design shear", "設計せん断力"),
            ("因數化剪力", "factored shear", "係数倍せん断力"));

        // The bare key "n" resolves only to Manning terms. A caller that knows an N value is an
        // SPT blow count has to use ForN(true) instead, because the key alone cannot tell the two
        // apart.
        add(new[] { "n", "manning_n", "n_imperv", "n_perv", "channel_n" },
            ("曼寧係數", "Manning's n", "マニングの粗度係数"),
            ("糙度係數", "roughness coefficient", "粗度係数"));

        add(new[] { "cn", "cn_pre", "cn_post" },
            ("逕流曲線數", "curve number", "カーブナンバー"),
            ("曲線號碼", "SCS curve number", "CN値"));

        add(new[] { "c_pre", "c_post", "runoff_c" },
            ("逕流係數", "runoff coefficient", "流出係数"),
            ("合理化C值", "rational C", "合理式 C"));

        add(new[] { "freeboard_m", "min_freeboard_m" },
            ("出水高", "freeboard", "余裕高"),
            ("安全出水高", "safety freeboard", "安全余裕高"));

        add(new[] { "low_chord_m" },
            ("梁底高程", "low chord elevation", "桁下高"),
            ("梁底淨空", "clearance under girder", "桁下余裕高"));

        add(new[] { "q_cms", "design_q_cms", "peak_cms", "allowable_cms" },
            ("設計流量", "design discharge", "計画流量"),
            ("洪峰流量", "peak discharge", "ピーク流量"),
            ("容許出流量", "allowable discharge", "許容放流量"));

        add(new[] { "tc_min", "tc_hr", "inlet_time_min" },
            ("集流時間", "time of concentration", "到達時間"),
            ("流入時間", "inlet time", "流入時間"));

        add(new[] { "annual_rainfall_mm", "rainfall_mm", "p_mm" },
            ("年雨量", "annual rainfall", "年降水量"),
            ("設計雨量", "design rainfall", "計画降雨量"),
            ("暴雨深", "storm depth", "降雨深"));

        add(new[] { "d50_mm" },
            ("中值粒徑", "median grain size", "中央粒径"),
            ("河床質粒徑", "bed material size", "河床材料粒径"));

        add(new[] { "boulder_d_m" },
            ("巨石粒徑", "boulder size", "巨礫径"),
            ("土石流最大礫徑", "maximum debris-flow boulder size", "土石流の最大礫径"));

        add(new[] { "velocity_mps", "max_vel_mps" },
            ("流速", "velocity", "流速"),
            ("容許最大流速", "maximum allowable velocity", "許容最大流速"));

        // The same key can carry several meanings, and ForKey yields every term in the group;
        // "width_m" returns bottom width, clear width and channel width together.
        add(new[] { "bottom_width", "width_m", "clear_width_m", "bo" },
            ("渠底寬", "bottom width", "底幅"),
            ("淨寬", "clear width", "内幅"),
            ("河寬", "channel width", "川幅"));

        add(new[] { "depth_m", "clear_height_m", "basin_depth_m" },
            ("水深", "water depth", "水深"),
            ("開挖深度", "excavation depth", "掘削深さ"),
            ("淨高", "clear height", "内高"));

        add(new[] { "invert_up", "invert_down", "invert_elev", "bed_elev" },
            ("管底高程", "invert elevation", "管底高"),
            ("河床高程", "bed elevation", "河床高"));

        add(new[] { "gwt_m", "gwt_out_m", "groundwater_m", "water_depth_m", "outfall_water_elev" },
            ("地下水位", "groundwater level", "地下水位"),
            ("外水位", "tailwater level", "外水位"),
            ("設計水位", "design water level", "計画水位"));

        add(new[] { "surcharge_kpa" },
            ("超載", "surcharge", "上載荷重"),
            ("活載重", "live load", "活荷重"));

        add(new[] { "beta_deg", "slope", "bed_slope", "cut_slope", "fill_slope" },
            ("坡度", "gradient", "勾配"),
            ("縱坡", "longitudinal slope", "縦断勾配"),
            ("邊坡坡比", "slope ratio", "法勾配"));

        add(new[] { "kh", "seismic_kh" },
            ("水平震度", "horizontal seismic coefficient", "設計水平震度"),
            ("地震係數", "seismic coefficient", "地震係数"));

        add(new[] { "sds", "sms" },
            ("設計譜加速度", "design spectral acceleration", "設計スペクトル加速度"),
            ("最大考量地震", "maximum considered earthquake", "最大考慮地震"));

        add(new[] { "min_fs", "fs", "safety_factor" },
            ("安全係數", "safety factor", "安全率"),
            ("最小安全係數", "minimum factor of safety", "最小安全率"),
            ("規定安全係數", "required factor of safety", "所要安全率"));

        add(new[] { "w18" },
            ("累積當量單軸載重", "equivalent single axle loads", "等価単軸荷重（ESAL）"),
            ("設計交通量", "design traffic", "設計交通量"));

        add(new[] { "mr_mpa" },
            ("路基回彈模數", "subgrade resilient modulus", "路床のレジリエントモデュラス"),
            ("回彈模數", "resilient modulus", "レジリエントモデュラス"));

        add(new[] { "unit_price", "excavation_per_m3", "land_per_m2", "lining_per_m2" },
            ("單價", "unit cost", "単価"),
            ("工料單價", "material and labor unit price", "材工単価"));

        add(new[] { "rate_pct" },
            ("費率", "rate", "率"),
            ("管理費率", "overhead rate", "諸経費率"),
            ("利潤率", "profit rate", "利益率"));

        add(new[] { "budget_t", "carbon_kg_per_unit" },
            ("碳預算", "carbon budget", "炭素予算"),
            ("單位碳排係數", "emission factor", "排出原単位"),
            ("蘊含碳", "embodied carbon", "内包炭素"));

        return d;
    }

    /// <summary>
    /// Filled once during static initialization by BuildKeyTerms. Every lookup after that only
    /// reads the dictionary.
    /// </summary>
    private static readonly Dictionary<string, (string Zh, string En, string Ja)[]> KeyTerms =
        BuildKeyTerms();

    /// <summary>
    /// Matched by case-insensitive substring, not exact name, so one path can hit several rows.
    /// "gabion_walls" and "mse_walls" both contain "walls", and "box_culverts" contains "culverts".
    /// Row order fixes output order: a path containing "box_culverts" yields the four box-culvert
    /// terms first, then the four culvert terms from the later row.
    /// </summary>
    private static readonly (string Fragment, (string Zh, string En, string Ja)[] Terms)[]
        FragmentTerms =
    {
        ("boreholes", new[]
        {
            ("鑽孔", "borehole", "ボーリング"),
            ("柱狀圖", "boring log", "柱状図"),
            ("錘擊數", "blow count", "N値")
        }),
        ("liquefaction", new[] { ("液化", "liquefaction", "液状化"), ("抗液化", "liquefaction resistance", "液状化抵抗") }),
        ("pile_caps", new[] { ("樁帽", "pile cap", "フーチング"), ("貫穿剪力", "punching shear", "押抜きせん断") }),
        ("pile_sections", new[] { ("基樁配筋", "pile reinforcement", "杭の配筋"), ("互制曲線", "interaction diagram", "相関曲線") }),
        ("piles", new[] { ("基樁", "pile", "杭"), ("單樁", "single pile", "単杭"), ("摩擦樁", "friction pile", "摩擦杭"), ("端承樁", "end-bearing pile", "支持杭") }),
        ("pile_groups", new[] { ("群樁", "pile group", "群杭"), ("樁頂反力", "pile head reaction", "杭頭反力") }),
        ("excavations", new[] { ("深開挖", "deep excavation", "深掘削"), ("連續壁", "diaphragm wall", "地中連続壁"), ("隆起", "basal heave", "ヒービング"), ("砂湧", "boiling", "ボイリング"), ("上舉", "uplift", "盤ぶくれ") }),
        ("braced_cuts", new[] { ("內支撐", "strut", "切梁"), ("表觀土壓", "apparent earth pressure", "見かけの土圧"), ("開挖支撐", "braced excavation", "切梁式土留め") }),
        ("wall_beams", new[] { ("腰梁", "waler beam", "腹起し"), ("壓梁", "cap beam", "頭つなぎ"), ("基床反力", "subgrade reaction", "地盤反力"), ("彈塑性梁", "elasto-plastic beam", "弾塑性梁") }),
        ("counterforts", new[] { ("扶壁", "counterfort", "控え壁"), ("扶壁式擋土牆", "counterfort retaining wall", "控え壁式擁壁") }),
        ("falseworks", new[] { ("構台", "working platform", "作業構台"), ("模板支撐", "formwork shoring", "型枠支保工"), ("鷹架", "scaffolding", "足場") }),
        ("monitors", new[] { ("安全觀測", "monitoring", "計測管理"), ("傾度管", "inclinometer", "傾斜計"), ("水位計", "piezometer", "水位計"), ("警戒值", "alert level", "警戒値"), ("行動值", "action level", "管理値") }),
        ("ditches", new[] { ("排水溝", "drainage ditch", "排水路"), ("側溝", "side ditch", "側溝"), ("截水溝", "interceptor ditch", "截水路"), ("洩槽", "chute", "急流工") }),
        ("slopes", new[] { ("邊坡", "slope", "斜面"), ("圓弧滑動", "circular slip", "円弧すべり"), ("安全係數", "factor of safety", "安全率"), ("滑動面", "slip surface", "すべり面") }),
        ("walls", new[] { ("擋土牆", "retaining wall", "擁壁"), ("重力式", "gravity wall", "重力式擁壁"), ("懸臂式", "cantilever wall", "片持ち式擁壁"), ("抗滑", "sliding", "滑動"), ("抗傾倒", "overturning", "転倒"), ("基底承載", "bearing", "支持力") }),
        ("gabion_walls", new[] { ("蛇籠", "gabion", "蛇かご"), ("箱型石籠", "box gabion", "ふとんかご") }),
        ("mse_walls", new[] { ("加勁擋土牆", "reinforced earth wall", "補強土壁"), ("地工格網", "geogrid", "ジオグリッド") }),
        ("check_dams", new[] { ("防砂壩", "check dam", "砂防堰堤"), ("固床工", "groundsill", "床固工"), ("溢洪口", "spillway notch", "水通し") }),
        ("slit_dams", new[] { ("梳子壩", "slit dam", "スリット砂防堰堤"), ("透過型防砂壩", "open-type check dam", "透過型砂防堰堤"), ("土石流壩", "debris-flow dam", "土石流対策堰堤") }),
        ("bridges", new[] { ("橋墩沖刷", "pier scour", "橋脚洗掘"), ("束縮沖刷", "contraction scour", "縮流洗掘"), ("壅水高", "backwater rise", "せき上げ高"), ("橋梁水理", "bridge hydraulics", "橋梁水理") }),
        ("sewer_profiles", new[] { ("雨水下水道", "storm sewer", "雨水管渠"), ("污水管", "sanitary sewer", "汚水管"), ("水力坡降線", "hydraulic grade line", "動水勾配線"), ("人孔", "manhole", "マンホール") }),
        ("box_culverts", new[] { ("箱涵", "box culvert", "ボックスカルバート"), ("頂版", "top slab", "頂版"), ("底版", "bottom slab", "底版"), ("側牆", "side wall", "側壁") }),
        ("culverts", new[] { ("涵管", "culvert pipe", "管渠"), ("涵洞", "culvert", "カルバート"), ("進口控制", "inlet control", "呑口支配"), ("出口控制", "outlet control", "吐口支配") }),
        ("tanks", new[] { ("蓄水池", "storage tank", "貯水槽"), ("地下貯水槽", "underground tank", "地下貯留槽"), ("抗浮", "flotation", "浮上り"), ("裂縫寬度", "crack width", "ひび割れ幅") }),
        ("roads", new[] { ("坡地道路", "hillside road", "山地道路"), ("農路", "farm road", "農道"), ("林道", "forest road", "林道"), ("豎曲線", "vertical curve", "縦断曲線") }),
        ("pavements", new[] { ("鋪面", "pavement", "舗装"), ("瀝青混凝土", "asphalt concrete", "アスファルト混合物"), ("柔性鋪面", "flexible pavement", "たわみ性舗装"), ("結構數", "structural number", "構造指数") }),
        ("outflow", new[] { ("出流管制", "runoff control", "流出抑制"), ("滯洪池", "detention pond", "調整池"), ("削減洪峰", "peak attenuation", "ピークカット") }),
        ("site_water", new[] { ("基地保水", "on-site water retention", "敷地内保水"), ("雨水貯留", "rainwater harvesting", "雨水貯留"), ("透水鋪面", "permeable pavement", "透水性舗装") }),
        ("flood2d", new[] { ("二維淹水", "2D flood", "2次元氾濫"), ("漫地流", "overland flow", "地表流"), ("淹水深度", "flood depth", "浸水深") }),
        ("carbon", new[] { ("碳排", "carbon emissions", "CO2排出量"), ("碳足跡", "carbon footprint", "カーボンフットプリント"), ("減碳", "carbon reduction", "CO2削減") }),
        ("cost", new[] { ("工程費", "construction cost", "工事費"), ("造價", "cost estimate", "工費"), ("預算", "budget", "予算"), ("單價分析", "unit price analysis", "単価分析") })
    };

    /// <summary>
    /// Fixed list for ForN(true). It does not depend on which key the N value came from.
    /// </summary>
    private static readonly (string Zh, string En, string Ja)[] SptNTerms =
    {
        ("錘擊數", "SPT blow count", "N値"),
        ("標準貫入試驗", "standard penetration test", "標準貫入試験"),
        ("貫入擊數", "blow count", "打撃回数")
    };

    /// <summary>
    /// Differs from the "n" entry in KeyTerms only in its second Zh string. Its En and Ja strings
    /// are identical, so ForN(false) and ForKey("n") give the same output.
    /// </summary>
    private static readonly (string Zh, string En, string Ja)[] ManningNTerms =
    {
        ("曼寧係數", "Manning's n", "マニングの粗度係数"),
        ("糙度", "roughness coefficient", "粗度係数")
    };

    /// <summary>
    /// Returns En whenever UiI18n.IsEn is true and Ja otherwise, so every language that is neither
    /// Chinese nor English shows the Japanese term. Callers check IsZh before reaching this.
    /// </summary>
    private static string Local((string Zh, string En, string Ja) t)
    {
        return UiI18n.IsEn ? t.En : t.Ja;
    }

    /// <summary>English/Japanese terms for one parameter key, or none.</summary>
    public static IEnumerable<string> ForKey(string? key)
    {
        // Runs on first enumeration, not at the call, so the language in effect when the caller
        // iterates decides the result. A null or empty key, or a key with no entry, yields an
        // empty sequence rather than throwing.
        if (UiI18n.IsZh || string.IsNullOrEmpty(key) || !KeyTerms.TryGetValue(key, out var terms))
        {
            yield break;
        }

        // Yields in table order. In English, "Ka" (matched case-insensitively to "ka") gives
        // "active earth pressure coefficient" then "Coulomb active".
        foreach (var term in terms)
        {
            yield return Local(term);
        }
    }

    /// <summary>Terms for every module fragment contained in the given path.</summary>
    public static IEnumerable<string> ForPath(string path)
    {
        // Returns an empty sequence in the Chinese interface, checked at enumeration time as in
        // ForKey.
        if (UiI18n.IsZh)
        {
            yield break;
        }

        // Checks every row with no early exit, so all matching fragments contribute, in table
        // order. Terms are not de-duplicated: a path matching both "boreholes" and "slopes" yields
        // both rows in full.
        foreach (var pair in FragmentTerms)
        {
            // The StringComparison overload of Contains makes "Piles" or "PILES" in a path match
            // the "piles" row.
            if (!path.Contains(pair.Fragment, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var term in pair.Terms)
            {
                yield return Local(term);
            }
        }
    }

    /// <summary>Terms for an N value: SPT blow count or Manning's roughness.</summary>
    public static IEnumerable<string> ForN(bool isSpt)
    {
        if (UiI18n.IsZh)
        {
            yield break;
        }

        // The flag only chooses which array to walk. In Japanese, ForN(true) yields "N値", "標準貫入試験"
        // and "打撃回数", and ForN(false) yields "マニングの粗度係数" and "粗度係数".
        foreach (var term in isSpt ? SptNTerms : ManningNTerms)
        {
            yield return Local(term);
        }
    }
}
