/*
 * Turns a dotted parameter path from a design file into a display location made of a group label
 * and an item label, each carrying Chinese, English and Hindi text. Locate splits the path, labels
 * the first segment as the group, and searches from the right for the deepest segment that names a
 * list in the given element-list set and is followed by a numeric index. Segments before that list
 * become " › " breadcrumbs, the element is named by its "id" or "name" in the JSON or by a 1-based
 * "#n", and the remaining segments are translated into a " · " joined field label. Static label
 * tables back every lookup, and keys missing from the field table fall back to the raw key and are
 * passed to ParamLabelCatalog.NoteRawKey. ElementNames is public and starts empty, so element
 * lookups only find entries that callers have added before asking.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HydroStudio;

/// <summary>
/// Folds the schema into <c>{group, item}</c> rows plus three-language labels.
/// </summary>
internal static partial class ParamBuilder {
    // Labels for the top-level groups of a design file.
    private static readonly Dictionary<string,(string zh,string en,string hi)> GroupNames = new() {
        ["basins"] = ("池体", "Basins", "बेसिन"), ["inflow"] = ("进水/来料", "Inflow", "प्रवेश"),
        ["sbr"] = ("SBR池", "SBR basin", "एसबीआर बेसिन"), ["pond_hydraulics"] = ("池内水力", "Pond hydraulics", "ताल की जलगति"),
        ["pond_appurtenances"] = ("池内附属构件", "Basin appurtenances", "ताल के उपकरण"),
        ["bridge_crane"] = ("行车桥", "Overhead crane", "ओवरहैड क्रेन"),
        ["pumps"] = ("水泵", "Pumps", "पंप"), ["blowers"] = ("风机", "Blowers", "ब्लोअर"),
        ["water_supply"] = ("供水", "Water supply", "जल आपूर्ति"),
        ["anaerobic_reactor"] = ("厌氧消化池", "Anaerobic reactor", "अवायवीय रिएक्टर"),
        ["chemical_dosing"] = ("搅拌系统", "Agitators", "आंदोलक"),
        ["trench"] = ("渠道", "Trench", "खाई"), ["conveyance"] = ("输送", "Conveyance", "को-वहन"),
        ["galleries"] = ("交换廊道", "Galleries", "आदान-प्रदान गलियारे"),
        ["filling"] = ("填埋/运行", "Landfill ops", "लैंडफिल संचालन"),
        ["lift_stations"] = ("提升站", "Lift stations", "उत्थापन स्टेशन"),
        ["thickeners"] = ("浓缩池", "Thickeners", "गाढ़ापन"),
        ["dryers"] = ("干化设备", "Dryers", "सुखाने वाले"),
        ["chutes"] = ("料斗", "Chutes", "चूट"),
        ["screw_conveyors"] = ("螺旋输送机", "Screw conveyors", "स्क्रू कन्वेयर"),
        ["belt_conveyors"] = ("带式输送机", "Belt conveyors", "बेल्ट कन्वेयर"),
        ["compressed_air"] = ("气力输送", "Compressed air", "संपीड़ित वायु"),
        ["bin"] = ("料仓", "Silos", "साइलो"), ["furnace"] = ("焚烧炉", "Furnace", "भट्ठी"),
        ["fans"] = ("通风机", "Fans", "पंखे"), ["ducts"] = ("烟道", "Ducts", "नाली"),
        ["aftertreatment"] = ("尾处理", "Aftertreatment", "उपरांत उपचार"),
        ["wha_line"] = ("焚烧线·废热锅炉", "Boiler", "बॉयलर"),
        ["warm_up_burners"] = ("暖炉", "Warm-up burners", "वार्म-अप बर्नर"),
        ["corrosive_chems"] = ("腐蚀性药剂", "Corrosive chems", "संक्षारक रसायन"),
        ["explosive_chems"] = ("易爆药剂", "Explosive chems", "विस्फोटक रसायन"),
        ["filter"] = ("除尘器", "Filter", "फ़िल्टर"), ["leachate"] = ("渗滤液", "Leachate", "रिसाव"),
        ["gas"] = ("气体", "Gas", "गैस"),
        ["sludge"] = ("污泥含水率", "Sludge moisture", "कीचड़ की नमी"),
        ["sludge_cake"] = ("泥饼性质", "Sludge cake", "कीचड़ का केक"),
        ["sb_bucket"] = ("斗式出渣", "Bucket discharge", "बाल्टी निर्वहन"),
        ["sb_chain"] = ("链板", "Chain plate", "चेन प्लेट"),
        ["caisson"] = ("沉井", "Caisson", "कचाली"),
        ["floc_spec"] = ("絮粒规格", "Floc spec", "फ्लोक विनिर्देश"),
        ["waler_spec"] = ("围檩规格", "Waler spec", "वेलर विनिर्देश"), ["g1"] = ("G1组号", "G1 code", "G1 कोड"),
        ["pipes"] = ("管道", "Pipes", "पाइप"), ["conduits"] = ("明渠", "Conduits", "खुली नाली"),
        ["structures"] = ("结构物", "Structures", "संरचनाएँ"), ["channel"] = ("航道", "Channel", ""),
        ["plant_treatment"] = ("净水厂处理系统", "Plant train", "संयंत्र"),
        ["distribution"] = ("配水系统", "Distribution", "वितरण"),
        ["macro"] = ("宏观设施", "Macro", ""),
        ["eclipse_pipeline"] = ("Eclipse管道", "Eclipse pipes", ""),
        ["eclipse_nodes"] = ("Eclipse节点", "Eclipse nodes", ""),
        ["river_network"] = ("河网", "River network", "नदी गलियारा"),
        ["ei_network"] = ("EI管网", "Effluent network", "निकासी नेटवर्क"),
        ["pumping_station"] = ("泵站", "Pump station", "पंप स्टेशन"), ["stormwater_bmp"] = ("雨水 BMP", "Stormwater BMPs", ""),
        ["solar"] = ("太阳能电池组", "Solar module group", "सौर मॉड्यूल समूह"),
        ["wta_bins"] = ("原水料仓", "Raw water bins", "कच्चे जल साइलो"),
        ["wtp_units"] = ("水处理单元", "Treatment trains", "उपचार रेलगाड़ियाँ"),
        ["section_definition"] = ("断面定義", "断面定义", "断面定義"),
        ["swc"] = ("鋼製固定壁シミュレーション用パラメータ", "钢制固定壁模拟用参数", "鋼製固定壁シミュレーション用パラメータ"),
        ["compressed_air_net"] = ("压缩空气管网", "Compressed-air network", "संपीड़ित वायु नेटवर्क"),
        ["stm_cone"] = ("料锥", "Cone", "शंकु"),
        ["kiln_tube"] = ("转筒窑", "Kiln tube", "ट्यूब भट्ठा"),
        ["cyclones"] = ("旋风预热器", "Cyclones", "चक्रवात"),
        ["preheater"] = ("预分解炉", "Preheater", "पूर्व-भट्ठी"),
        ["burner"] = ("燃烧器", "Burner", "बर्नर"),
        ["cooler"] = ("篦冷机", "Grate cooler", "ग्रेट कूलर"),
        ["cone"] = ("出灰锥", "Cone", "शंकु"),
        ["chutes_cp"] = ("溜灰管", "Chute", "नाली"),
    };

    /// <summary>
    /// Labels for second-level segments directly under a group, checked by SubName before any key
    /// lookup; "floc_spec" and "waler_spec" also appear in GroupNames with different labels, so
    /// which label shows depends on whether the key is the first or the second segment.
    /// </summary>
    private static readonly Dictionary<string,(string zh,string en,string hi)> SubNames = new() {
        ["g1_list"] = ("实体/等级组表", "Channel tables", ""),
        ["elevation"] = ("高程", "Elevations", ""),
        ["materials"] = ("材料", "Materials", "सामग्री"),
        ["G1_ele_table"] = ("高程/累距", "Elev/chainage", ""),
        ["G1_g_cg_table"] = ("节点坐标", "Node coords", ""),
        ["river_mouth"] = ("河口下游边界", "Downstream boundary", ""),
        ["storm_marker_point"] = ("入口标记点", "Entry marker", ""),
        ["hubs"] = ("Eclipse水厂枢纽", "Eclipse plant hub", ""),
        ["floc_spec"] = ("混凝池絮粒规格", "Floc spec", ""),
        ["waler_spec"] = ("围檩规格", "Waler spec", ""),
        ["waler_notch_spec"] = ("槽坑规格", "Notch spec", ""),
        ["waler_SW_SW_spec"] = ("SW-SW围檩规格", "SW-SW waler", ""),
        ["waler_W_W_spec"] = ("W-W围檩规格", "W-W waler", ""),
        ["row_to_S_spec"] = ("上下方向围檩规格", "Row-to-S spec", ""),
        ["column_to_E_spec"] = ("左右方向围檩规格", "Column-to-E spec", ""),
        ["moisture9"] = ("废水污泥含水率", "Wastewater moisture", ""),
        ["moisture9_ceiling"] = ("渗滤液含水率上限", "Moisture ceiling", ""),
        ["waterbed_contour"] = ("水底等高线", "Lake bed contours", ""),
    };

    // Names for the elements of a list, keyed by the list's last one or two path segments.
    public static readonly Dictionary<string,(string zh,string en,string hi)> ElementNames = new();

    // Labels for the individual field keys.
    private static readonly Dictionary<string,(string zh,string en,string hi)> Keys =
        new() { ["id"] = ("编号", "ID", "पहचान"), ["name"] = ("名称", "Name", "नाम"),
        ["aligned"] = ("对齐", "aligned", ""), ["F"] = ("F", "F", ""), ["x"] = ("x", "x", ""),
        ["node_index"] = ("节点索引", "node index", ""),
        ["center_x"] = ("圆心x", "center x", ""),
        ["center_y"] = ("圆心y", "center y", ""),
        ["thickness_f"] = ("厚度F", "thickness F", ""),
        ["verbose"] = ("详细输出", "Verbose output", ""),
        ["print"] = ("默认输出目录", "Default output directory", ""),
        ["load_inflow"] = ("载入进水", "Load inflow", ""),
        ["load_history"] = ("载入历史", "Load history", ""),
        ["load_capacity_curve"] = ("载入容量曲线", "Load capacity curve", ""),
        ["load_performance"] = ("载入性能", "Load performance", ""),
        ["load_setting"] = ("载入设置", "Load settings", ""),
        ["load_sludge"] = ("载入污泥", "Load sludge", ""),
        ["load_snapshot"] = ("载入快照", "Load snapshot", ""),
        ["load_state"] = ("载入状态", "Load state", ""),
        ["load_state_of_charge"] = ("载入充电状态", "Load state of charge", ""),
        ["load_q_table"] = ("载入Q表", "Load Q table", ""),
        ["csv_file"] = ("csv文件", "csv file", ""),
        ["history_file"] = ("历史文件", "history file", ""),
        ["capacity_curve_file"] = ("容量曲线文件", "capacity curve file", ""),
        ["performance_file"] = ("性能文件", "performance file", ""),
        ["sludge_file"] = ("污泥文件", "sludge file", ""),
        ["snapshot_file"] = ("快照文件", "snapshot file", ""),
        ["state_file"] = ("状态文件", "state file", ""),
        ["state_of_charge_file"] = ("充电状态文件", "state of charge file", ""),
        ["history"] = ("历史", "History", ""), ["update_interval"] = ("更新间隔", "Update interval", ""),
        ["number_of_chlorinators"] = ("加氯机台数", "Chlorinators", ""),
        ["chlorinator_id"] = ("加氯机编号", "Chlorinator ID", ""),
        ["inventory_file"] = ("库存文件", "Inventory file", ""),
        ["incremental_sets"] = ("增量批次", "Incremental sets", ""),
        ["methane_production_factor"] = ("甲烷生产因子", "CH₄ factor", ""),
        ["dissolved_methane_fraction"] = ("甲烷溶解分-Omega", "CH₄ dissolved fraction", ""),
        ["offgas_fraction_multiplier"] = ("逸气分-Theta", "Off-gas multiplier", ""),
        ["external_csv_dir"] = ("外部csv目录", "External csv dir", ""),
        ["schema"] = ("模式", "Schema", ""),
        ["version"] = ("版本", "Version", ""), ["title"] = ("标题", "Title", ""), ["symbol"] = ("符号", "Symbol", ""),
        ["unit"] = ("单位", "Unit", ""), ["units"] = ("单位", "Units", ""),
        ["default_unit"] = ("默认单位", "Default unit", ""), ["unit_options"] = ("单位选项", "Unit options", ""),
        ["default"] = ("默认", "Default", ""), ["minimum"] = ("最小值", "Min", ""),
        ["maximum"] = ("最大值", "Max", ""), ["min_length"] = ("最小长度", "Min length", ""),
        ["element_type"] = ("元素类型", "Element type", ""),
        ["element_schema"] = ("元素模式", "Element schema", ""),
        ["optional_fields"] = ("可选字段", "Optional fields", ""),
        ["inherits_from"] = ("继承自", "Inherits", ""), ["depth"] = ("深度", "Depth", ""),
        ["side"] = ("侧", "Side", ""), ["direction"] = ("方向", "Direction", ""),
        ["l1"] = ("L1长", "L1", ""), ["rise"] = ("净升程", "Net Rise", ""), ["setback"] = ("台阶退进", "Setback", ""),
        ["speed_m_s"] = ("航速", "Speed", ""), ["modelType"] = ("模型类别", "Model type", ""),
        ["groupCode"] = ("组号", "Group code", ""), ["mainModuleName"] = ("主实体名称", "Main entity", ""),
        ["profileValueNInFrame1"] = ("第1幅节点值", "Frame 1 values", ""),
        ["profileValueNInFrame2"] = ("第2幅节点值", "Frame 2 values", ""),
        ["profileValueNInFrame3"] = ("第3幅节点值", "Frame 3 values", ""),
        ["profileType"] = ("形态类型", "Profile type", ""),
        ["profileTypeDefs"] = ("形态类型定义", "Profile definitions", ""),
        ["afterkeyPoints"] = ("关键点后置参数", "Control points after", ""),
        ["afterProfileValueNs"] = ("逐节点后置参数", "Per-node after values", ""),
        ["Fittingsprofile"] = ("附件配置", "Fittings", ""), ["Fittings"] = ("配件", "Fittings", ""),
        ["material"] = ("材料", "Material", ""), ["Capacity Scale Factor"] = ("容量缩放系数", "Capacity scale", ""),
        ["Data Rows"] = ("数据行数", "Rows", ""), ["Profile Type"] = ("形态类型", "Profile type", ""),
        ["Fitting"] = ("附件", "Fitting", ""), ["number"] = ("编号", "Number", ""), ["type"] = ("类型", "Type", ""),
        ["diameter"] = ("直径", "Diameter", ""), ["thickness"] = ("壁厚", "Thickness", ""),
        ["c_factor"] = ("C系数", "C factor", ""), ["maxDepth"] = ("水位线", "Max depth", ""),
        ["is_open"] = ("明渠", "Open channel", ""), ["fromNodeKey"] = ("上游节点", "From node", ""),
        ["toNodeKey"] = ("下游节点", "To node", ""), ["diameter_mm"] = ("直径", "Diameter", ""),
        ["liningMaterial"] = ("内衬材料", "Lining", ""), ["c_factor_mode"] = ("C系数模式", "C-factor mode", ""),
        ["toe_node"] = ("坡脚节点", "Toe node", ""), ["levee_node"] = ("堤顶节点", "Levee node", ""),
        ["side_slope"] = ("边坡", "Side slope", ""), ["rectangle"] = ("矩形", "Rectangle", ""),
        ["Structures"] = ("结构物", "Structures", ""), ["kind"] = ("种类", "Kind", ""),
        ["sub"] = ("子类型", "Subtype", ""), ["track"] = ("轨道", "Track", ""), ["Track"] = ("轨道", "Track", ""),
        ["structureName"] = ("结构物名称", "Structure name", ""),
        ["lake_wall_depth"] = ("湖壁水深", "Lake wall depth", ""), ["k_multiplier"] = ("K系数倍率", "K multiplier", ""),
        ["settings_variable"] = ("设置变量", "Settings variable", ""), ["coefficients"] = ("系数", "Coefficients", ""),
        ["safety_bump"] = ("安全凸台", "Safety bump", ""), ["bottom_elev"] = ("坝底高程", "Bottom elev", ""),
        ["density"] = ("密度", "Density", ""), ["lift_type"] = ("升力方式", "Lift type", ""),
        ["width"] = ("宽度", "Width", ""), ["height"] = ("高度", "Height", ""), ["volume"] = ("体积", "Volume", ""),
        ["capacity"] = ("容量", "Capacity", ""), ["stationary_media"] = ("固定介质", "Media", ""),
        ["area_per_unit"] = ("单位面积", "Area/unit", ""), ["count"] = ("数量", "Count", ""),
        ["perimeter"] = ("周长", "Perimeter", ""),
        ["volume_flow_rate"] = ("流量", "Flow rate", ""), ["flow_to_basin"] = ("注入池子", "Flow to basin", ""),
        ["tank"] = ("水泵", "Pump", ""), ["drive"] = ("电机", "Drive", ""), ["ii"] = ("台数", "Units", ""),
        ["number_controllers"] = ("控制器台数", "Controllers", ""), ["load2"] = ("工况2负荷", "Load 2", ""),
        ["control_channel"] = ("控制通道类型", "Control channel", ""),
        ["contents"] = ("内容", "Contents", ""), ["series"] = ("系列", "Series", ""),
        ["capacity_curve"] = ("容量曲线", "Capacity curve", ""),
        ["performance"] = ("性能", "Performance", ""), ["setting"] = ("设置", "Settings", ""),
        ["sludge"] = ("污泥", "Sludge", ""), ["state_of_charge"] = ("充电状态", "State of charge", ""),
        ["q_table"] = ("Q表", "Q table", ""), ["snapshot"] = ("快照", "Snapshot", ""), ["state"] = ("状态", "State", ""),
        ["influent_capacity"] = ("进水容量", "Inflow capacity", ""),
        ["evaporation_limit"] = ("蒸发上限", "Evaporation limit", ""),
        ["infiltration_limit"] = ("渗漏上限", "Seepage limit", ""),
        ["daily_evaporation_rate"] = ("日蒸发率", "Daily evaporation", ""),
        ["infiltration_rate"] = ("渗漏率", "Seepage rate", ""),
        ["cell_size"] = ("网格尺寸", "Cell size", ""), ["radius"] = ("半径", "Radius", ""),
        ["wave_motionless"] = ("静止波浪", "Waves", ""),
        ["screens"] = ("平台按钮组屏幕", "Button screens", ""), ["controls"] = ("平台按钮组控件", "Module controls", ""),
        ["api_client"] = ("API客户端", "API client", ""), ["default_port"] = ("默认端口", "Default port", ""),
        ["r_can_remote_control"] = ("r_can_remote_control", "r_can_remote_control", ""),
        ["__metadata__"] = ("参数元数据", "Parameter metadata", ""),
        ["restrictions_smaller_objects"] = ("小型对象限制", "Smaller-object limits", ""),
        ["module_group"] = ("模块组", "Module group", ""),
        ["module_code"] = ("模块代码", "Module code", ""),
        ["variable_name"] = ("变量名", "Variable name", ""),
        ["defaultValues"] = ("缺省值", "Defaults", ""), ["Enum"] = ("枚举", "Enums", ""),
        ["enumOption"] = ("枚举选项", "Enum option", ""), ["displayValue"] = ("显示值", "Display value", ""),
        ["optionValue"] = ("选项值", "Option value", ""), ["Enum Description"] = ("枚举说明", "Enum notes", ""),
        ["format"] = ("格式", "Format", ""), ["expression"] = ("表达式", "Expression", ""),
        ["applies_to"] = ("适用对象", "Applies to", ""), ["applies_if"] = ("适用条件", "Applies if", ""),
        ["control_node"] = ("控制节点", "Control node", ""), ["alt"] = ("备选", "Alternate", ""),
        ["max_designed"] = ("设计上限", "Designed max", ""), ["max_rate"] = ("最大流量", "Max rate", ""),
        ["even_spread"] = ("铺设", "Even spread", ""), ["type_"] = ("类型(字段名type_)", "Type field, type-underscore", ""),
    };

    // Keys whose value is a coordinate pair: a trailing 0 or 1 under them reads as E or N.
    private static readonly HashSet<string> CoordKeys = new() { "x", "y", "z", "E", "L", "chainage" };

    // Labels that depend on the parent key, looked up as "parent.key".
    private static readonly Dictionary<string,(string zh,string en,string hi)> CtxKeys = new() {
        ["garden.index"] = ("花园编号", "Garden number", ""),
    };

    // Labels for structural paths that the field labels cannot carry.
    private static readonly Dictionary<string,(string zh,string en,string hi)> PathLabels = new() { ["__metadata__"] = ("控件对","Control pairs",""),
        ["elevation_profiles.streambed"] = ("创建床面标高-3D-2D", "Streambed elevation", "निकई तल ऊँचाई"),
        ["elevation_profiles.swe_upstream_end"] = ("SWE上游端面", "Upstream face", "अपस्ट्रीम फ़ेस"),
        ["elevation_profiles.swe_downstream_end"] = ("SWE下游端面", "Downstream face", "डाउनस्ट्रीम फ़ेस"),
        ["structure_groups.Structures"] = ("结构物组", "Structure groups", ""),
        ["swc.recurrence_yr"] = ("鋼製工用", "钢制工", "鋼製工"),
    };

    /// <summary>
    /// Maps each segment to a label part and joins the parts with " · ". For example, segments
    /// ["garden", "0", "index"] give the key label for "garden", then "#1", then "Garden number"
    /// from CtxKeys, because the numeric "0" leaves the context at "garden".
    /// </summary>
    private static ParamText Translate(IEnumerable<string> segs, string? parent = null) {
        // Materialised so that the axis check can look at the previous segment and at the count.
        List<string> list = segs.ToList();
        var parts = new List<ParamText>();
        // Context starts at the caller's parent key, so the first segment can still match a
        // "parent.key" entry in CtxKeys.
        string? context = parent;
        for (int i = 0; i < list.Count; i++) {
            string seg = list[i];
            // An axis needs all four conditions: it is the last segment, it is "0" or "1", it is
            // not the first segment, and the segment before it is in CoordKeys. So ["x", "1"]
            // gives "x · N", while ["x", "2"] gives "x · #3", and a lone "0" gives "#1" even when
            // the parent is "x".
            bool isAxis = i == list.Count - 1 && (seg == "0" || seg == "1") && i > 0 && CoordKeys.Contains(list[i - 1]);
            if (isAxis) {
                // Axis parts are the same in all three languages.
                parts.Add(ParamText.Same(seg == "0" ? "E" : "N"));
            } else if (int.TryParse(seg, out int index)) {
                // Indexes are shown 1-based, so "0" becomes "#1".
                parts.Add(ParamText.Same($"#{index + 1}"));
            } else {
                // Named segments go through the context lookup first and then the plain key table.
                parts.Add(KeyLabelCtxTri(context, seg));
            }
            // Only named segments move the context, so a field after an index or an axis is still
            // looked up against the key that named its list.
            if (!int.TryParse(seg, out _)) {
                context = seg;
            }
        }
        // With no segments the part list is empty, and Locate tests the Chinese text for emptiness
        // to decide whether to use the result.
        return ParamText.Join(" · ", parts);
    }

    /// <summary>
    /// Looks up the field-key table; a hit is converted from the tuple, and a miss is reported to
    /// ParamLabelCatalog.NoteRawKey and returns the key itself for every language.
    /// </summary>
    public static ParamText KeyLabelTri(string key) {
        if (Keys.TryGetValue(key, out var label)) {
            return (ParamText)label;
        }
        ParamLabelCatalog.NoteRawKey(key);
        return ParamText.Same(key);
    }

    /// <summary>
    /// Reads the Chinese label straight from Keys, skipping both CtxKeys and the NoteRawKey report;
    /// a miss returns the key unchanged.
    /// </summary>
    public static string KeyLabel(string key) =>
        Keys.TryGetValue(key, out var label) ? label.zh : key;

    /// <summary>
    /// Goes through KeyLabelTri, so unlike KeyLabel a miss here is reported.
    /// </summary>
    public static string KeyLabelText(string key) => KeyLabelTri(key).Text;

    /// <summary>
    /// A context-specific label wins over the plain key label; a null parent skips straight to the
    /// plain lookup.
    /// </summary>
    public static ParamText KeyLabelCtxTri(string? parent, string key) {
        // The composite key is "parent.key", as in "garden.index".
        if (parent != null && CtxKeys.TryGetValue(parent + "." + key, out var label)) {
            return (ParamText)label;
        }
        return KeyLabelTri(key);
    }

    /// <summary>
    /// Chinese text of the context-aware label.
    /// </summary>
    public static string KeyLabelCtx(string? parent, string key) => KeyLabelCtxTri(parent, key).Zh;

    /// <summary>
    /// Top-level groups use GroupNames first and otherwise fall back to the field-key table, which
    /// reports the key if it is missing there too.
    /// </summary>
    public static ParamText GroupLabelTri(string top) =>
        GroupNames.TryGetValue(top, out var label) ? (ParamText)label : KeyLabelTri(top);

    /// <summary>
    /// Chinese text of the group label.
    /// </summary>
    public static string GroupLabel(string top) => GroupLabelTri(top).Zh;

    /// <summary>
    /// Text property of the group label.
    /// </summary>
    public static string GroupLabelText(string top) => GroupLabelTri(top).Text;

    /// <summary>
    /// SubNames is keyed by the segment alone and ignores the parent; only the fallback uses the
    /// parent for a CtxKeys match.
    /// </summary>
    private static ParamText SubName(string key, string parent) =>
        SubNames.TryGetValue(key, out var label) ? (ParamText)label : KeyLabelCtxTri(parent, key);

    /// <summary>
    /// Names the elements of a list from its dotted path: first the last two segments together,
    /// then the last segment alone, then the field-key label of the last segment. For
    /// "distribution.pipes" it tries "distribution.pipes", then "pipes", then the key label for
    /// "pipes".
    /// </summary>
    public static ParamText ElementNameTri(string arrayPath) {
        string[] segs = arrayPath.Split('.');
        // The pair lookup only applies when the path has at least two segments; a single segment
        // goes straight to the one-segment lookup.
        if (segs.Length >= 2 && ElementNames.TryGetValue(segs[^2] + "." + segs[^1], out var pairLabel)) {
            return (ParamText)pairLabel;
        }
        if (ElementNames.TryGetValue(segs[^1], out var label)) {
            return (ParamText)label;
        }
        return KeyLabelTri(segs[^1]);
    }

    /// <summary>
    /// Chinese text of the element name.
    /// </summary>
    public static string ElementName(string arrayPath) => ElementNameTri(arrayPath).Zh;

    /// <summary>
    /// Text property of the element name.
    /// </summary>
    public static string ElementNameText(string arrayPath) => ElementNameTri(arrayPath).Text;

    /// <summary>
    /// Concatenates the values of all six label tables in a fixed order without removing
    /// duplicates. Concat and Select are deferred, so what an enumeration yields reflects the
    /// tables, including anything added to ElementNames, at the moment it is iterated.
    /// </summary>
    internal static IEnumerable<ParamText> CatalogEntries() =>
        Keys.Values
            .Concat(CtxKeys.Values)
            .Concat(SubNames.Values)
            .Concat(GroupNames.Values)
            .Concat(ElementNames.Values)
            .Concat(PathLabels.Values)
            .Select(t => (ParamText)t);

    /// <summary>
    /// Walks a dotted path through a JSON tree. A numeric segment indexes an array, any other
    /// segment reads an object property, and anything else yields null, which then stays null for
    /// the remaining segments.
    /// </summary>
    private static JsonNode? NodeAtJson(JsonNode? root, string path) {
        JsonNode? node = root;
        foreach (string seg in path.Split('.')) {
            // A numeric segment on an object is not treated as an index; it falls to the property
            // branch and is read as a property named, for example, "0".
            if (int.TryParse(seg, out int index) && node is JsonArray array) {
                // An index past the end gives null instead of failing.
                node = index < array.Count ? array[index] : null;
            } else {
                // A missing property gives null, and so does a non-object node, which covers value
                // nodes and an earlier null.
                node = node is JsonObject obj ? obj[seg] : null;
            }
        }
        return node;
    }

    /// <summary>
    /// Returns a display identifier for the element at the given path: its "id" if that is a
    /// non-empty string, otherwise its "name" under the same rule, otherwise null. Null is also
    /// returned when the path does not lead to a JSON object.
    /// </summary>
    public static string? ElementId(JsonNode? root, string elementPath) {
        if (NodeAtJson(root, elementPath) is JsonObject obj) {
            foreach (string key in new[] { "id", "name" }) {
                // Only a string value with at least one character counts, so an empty "id" falls
                // through to "name".
                if (obj[key] is JsonValue value && value.TryGetValue(out string? text) && text.Length > 0) {
                    return text;
                }
            }
        }
        // Callers replace null with a 1-based "#n".
        return null;
    }

    /// <summary>
    /// Returns the group label, the item label, the element index, and the element list path. The
    /// index is -2 and the path is null when no element list was matched.
    /// </summary>
    private static (ParamText group, ParamText item, int index, string? elementPath) Locate(string path, JsonNode fileJson, HashSet<string> elementLists) {
        string[] segs = path.Split('.');
        // The first segment is always the group, whatever follows it.
        ParamText group = GroupLabelTri(segs[0]);

        // -1 means no element list was found in the path.
        int listAt = -1;
        // The scan runs right to left so the deepest list wins. It starts at Length - 2 because an
        // index must follow the list key, and it stops at 1, so a list at the top level is never
        // found by this loop.
        for (int j = segs.Length - 2; j >= 1; j--) {
            // Example: "distribution.pipes.3.diameter_mm" with "distribution.pipes" in the set. At
            // j = 2, "diameter_mm" is not numeric; at j = 1, "3" is numeric and
            // "distribution.pipes" is listed, so listAt = 1.
            if (int.TryParse(segs[j + 1], out _) && elementLists.Contains(string.Join(".", segs.Take(j + 1)))) {
                listAt = j;
                break;
            }
        }

        // The loop above cannot see lists at the top level, so this branch handles only
        // "pond_appurtenances" when it is itself listed and at least one field follows the index.
        if (listAt < 0 && segs.Length > 2 && segs[0] == "pond_appurtenances" && int.TryParse(segs[1], out int topIndex) && elementLists.Contains(segs[0])) {
            // Example: "pond_appurtenances.0.width" names the element by its id or name, or "#1",
            // and the item becomes that label · "Width", with index 0.
            ParamText element = ParamText.Same(ElementId(fileJson, $"{segs[0]}.{topIndex}") ?? $"#{topIndex + 1}");
            ParamText rest = Translate(segs.Skip(2), segs[0]);
            // If the translated remainder has no Chinese text, the element label alone is the
            // item.
            return (group, rest.Zh.Length > 0 ? ParamText.Join(" · ", new[] { element, rest }) : element, topIndex, segs[0]);
        }

        // With no list found, the path is read as group, then an optional sub-group, then field
        // segments.
        if (listAt < 0) {
            if (segs.Length > 2) {
                // For three or more segments the group becomes "group › subgroup", and the field
                // is translated with the second segment as its context.
                return (ParamText.Join(" › ", new[] { group, SubName(segs[1], segs[0]) }), Translate(segs.Skip(2), segs[1]), -2, null);
            }
            // Example: "inflow.volume_flow_rate" gives group "Inflow" and item "Flow rate"; a
            // one-segment path gives an item built from no segments.
            return (group, Translate(segs.Skip(1), segs[0]), -2, null);
        }

        // Breadcrumbs cover the segments between the group and the matched list key, with both
        // ends excluded.
        var crumbs = new List<ParamText> { group };
        // Starting at 1 skips the group segment, which is already the first crumb.
        for (int i = 1; i < listAt; i++) {
            // An index on the way to the matched list is named by its element's id or name, but
            // only when the prefix before it is a listed element list.
            if (int.TryParse(segs[i], out int index)) {
                // The prefix before the index is the path of the list that the index selects from.
                string listPath = string.Join(".", segs.Take(i));
                string label = elementLists.Contains(listPath)
                    ? ElementId(fileJson, $"{listPath}.{index}") ?? $"#{index + 1}"
                    : $"#{index + 1}";
                // Index crumbs have the same text in every language.
                crumbs.Add(ParamText.Same(label));
            } else {
                // A named segment that is directly followed by an index, and whose prefix is a
                // listed element list, is labelled as a list of elements. The check i + 1 < listAt
                // keeps that index inside the breadcrumbs.
                bool opensList = i + 1 < listAt && int.TryParse(segs[i + 1], out _) && elementLists.Contains(string.Join(".", segs.Take(i + 1)));
                // Otherwise the segment is a sub-group, labelled with the previous segment as its
                // context, and that previous segment may itself be a numeric index.
                crumbs.Add(opensList ? ElementNameTri(string.Join(".", segs.Take(i + 1))) : SubName(segs[i], segs[i - 1]));
            }
        }

        // The list path runs through the matched list key.
        string elementListPath = string.Join(".", segs.Take(listAt + 1));
        // The matched list's element name is the last breadcrumb.
        crumbs.Add(ElementNameTri(elementListPath));
        // This parse cannot fail, because the scan only set listAt where the following segment
        // parsed as an integer.
        int elementIndex = int.Parse(segs[listAt + 1]);
        // The element is named by its own id or name when it has one, otherwise by its 1-based
        // position.
        ParamText elementLabel = ParamText.Same(ElementId(fileJson, $"{elementListPath}.{elementIndex}") ?? $"#{elementIndex + 1}");
        // The field segments after the index are translated with the list key as their context, so
        // CtxKeys entries keyed by the list name apply.
        ParamText field = Translate(segs.Skip(listAt + 2), segs[listAt]);
        // A path that ends at the index, such as "distribution.pipes.3", has no field segments, so
        // its item is just the element label.
        return (ParamText.Join(" › ", crumbs), field.Zh.Length > 0 ? ParamText.Join(" · ", new[] { elementLabel, field }) : elementLabel, elementIndex, elementListPath);
    }
}
