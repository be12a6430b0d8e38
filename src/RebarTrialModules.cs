/*
 * Holds the UI description for the modular rebar trial cards and the input field definitions for
 * two of those tools. Specs builds all seven ModuleSpec records through BuildSpecs, caches them,
 * and rebuilds the table whenever UiI18n reports a different language, so every label follows the
 * current language. Resolve and IsModularRebarTool look tools up by exact, case-sensitive name.
 * BuildExtraRebarToolDtos creates ToolInfoDto field lists for the counterfort and wall_beam tools
 * through the NumberField, IntegerField and ChoiceField helpers, whose defaults are stored as
 * JsonElement values. The slider and picker FieldKeys in a spec must match these field keys for
 * the same tool.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using HydroStudio.Contracts;

namespace HydroStudio;

/// <summary>
/// Spec-driven data for the seven rebar trial modules: ① box culvert frame, ② liquid-retaining
/// tank, ③ counterfort retaining wall, ④a rigid pile cap (paired with the ④b circular pile
/// section), ⑤ diaphragm wall excavation, ⑥ open-type slit dam.
/// Each <see cref="ModuleSpec"/> describes one card: bar pickers, sliders and header metric chips.
/// The synthetic <see cref="ToolInfoDto"/> field specs for ③ and ⑤ are built here as well.
/// </summary>
internal static class RebarTrialModules
{
    /// <summary>Tools that use the modular card layout.</summary>
    public static readonly string[] AllNewModuleToolNames =
    {
        "box_culvert", "water_tank", "counterfort", "pile_cap", "pile_section", "wall_beam", "slit_dam"
    };

    /// <summary>
    /// Checks membership against the array with plain string equality, which is ordinal and
    /// case-sensitive, so "Box_Culvert" is rejected. Reading the array does not touch Specs, so
    /// this check never builds the spec table. Null or empty input returns false before the lookup
    /// runs.
    /// </summary>
    public static bool IsModularRebarTool(string? toolName) =>
        !string.IsNullOrEmpty(toolName) && System.Array.IndexOf(AllNewModuleToolNames, toolName) >= 0;

    /// <summary>
    /// Returns null for null, empty or unknown names. Every non-empty call goes through Specs, so
    /// the first call after a language switch rebuilds the whole table. The quick-pill key "wall"
    /// has no entry in the spec table and resolves to null, so that card has no modular spec.
    /// </summary>
    public static ModuleSpec? Resolve(string? toolName)
        => !string.IsNullOrEmpty(toolName) && Specs.TryGetValue(toolName, out var spec) ? spec : null;

    /// <summary>
    /// Workbench quick-entry pills: one result browser per tool. Tuple = (tool key,
    /// button label, tooltip).
    /// </summary>
    public static (string MemberKey, string Label, string Tooltip)[] WorkbenchQuickPills => new[]
    {
        ("wall", P("🧱 懸臂擋土牆", "🧱 Cantilever retaining wall", "🧱 片持ち梁式擁壁"),
            P("既有擋土牆配筋斷面與主筋截斷包絡",
                "Existing retaining wall rebar section and main-bar curtailment envelope",
                "既存擁壁の配筋断面と主鉄筋段落し包絡")),
        ("box_culvert", P("① 箱涵剛架", "① Box culvert frame", "① ボックスカルバート剛結枠"),
            P("單雙孔箱涵頂版／底版／側牆換筋即時試算",
                "Live rebar trial for the top slab, bottom slab and side walls of single/twin-cell box culverts",
                "単連・2 連ボックスカルバートの頂版・底版・側壁の配筋リアルタイム試算")),
        ("water_tank", P("② 盛水池體", "② Liquid-retaining tank", "② 水密貯留槽"),
            P("滯洪池／U 形溝水密裂縫寬度 wk 與抗浮試算",
                "Watertight crack width wk and uplift trial for detention tanks / U-flumes",
                "調整池・U 型水路の水密ひび割れ幅 wk と浮上り試算")),
        ("counterfort", P("③ 扶壁擋土牆", "③ Counterfort wall", "③ 控え壁式擁壁"),
            P("牆面版水平條帶、踵版與扶壁斜背筋（112 年版剪力）",
                "Face-slab horizontal strips, heel slab and counterfort back bars (2023-edition shear)",
                "前壁の水平帯板・かかと版・控え壁斜め筋（2023 年版せん断）")),
        ("pile_cap", P("④a 剛性樁帽", "④a Rigid pile cap", "④a 剛体パイルキャップ"),
            P("群樁承台底筋與厚度連動雙向沖切利用率",
                "Pile cap bottom bars and thickness linked to the two-way punching utilization",
                "パイルキャップ下端筋・厚さと二方向押抜き利用率の連動")),
        ("pile_section", P("④b 圓樁 P-M", "④b Circular pile P-M", "④b 円形杭 P-M"),
            P("圓形基樁主筋支數與箍筋間距即時縮放 P-M 包絡",
                "The number of main bars and the tie spacing rescale the P-M envelope of a circular pile live",
                "円形杭の主鉄筋本数と帯鉄筋間隔で P-M 包絡がリアルタイムに伸縮")),
        ("wall_beam", P("⑤ 連續壁開挖", "⑤ Diaphragm wall excavation", "⑤ 地中連続壁の掘削"),
            P("彈塑性逐階開挖彎矩剪力包絡套疊抵抗能力虛線",
                "Elasto-plastic staged excavation moment/shear envelopes overlaid with dashed capacity lines",
                "弾塑性段階掘削の曲げ・せん断包絡に破線の抵抗能力を重ねて表示")),
        ("slit_dam", P("⑥ 透過型梳子壩", "⑥ Open-type slit dam", "⑥ 透過型スリット砂防堰堤"),
            P("懸臂壩柱受巨礫撞擊主筋支數與箍筋即時調配",
                "Live tuning of main bars and ties for cantilever posts under boulder impact",
                "巨礫衝突を受ける片持ち柱の主鉄筋本数と帯鉄筋をリアルタイムに調整")),
    };

    /// <summary>
    /// Short alias so each label is written as its Chinese, English and Japanese text in that
    /// order. UiI18n chooses the text when the call runs, so a label is fixed at the moment the
    /// spec table or the pill array is built.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// Spec table cache. It stays null until the first read of Specs, and it is replaced as a
    /// whole, never changed in place.
    /// </summary>
    private static Dictionary<string, ModuleSpec>? _specs;
    /// <summary>
    /// Language the cached table was built for. It starts as null, so the first read always builds
    /// the table.
    /// </summary>
    private static string? _specsLang;
    /// <summary>
    /// Lazily built, language-keyed spec table. Resolve is the only reader shown.
    /// </summary>
    private static Dictionary<string, ModuleSpec> Specs
    {
        // Each read compares the current language with the cached one. Reads in the same language
        // reuse the same dictionary and the same ModuleSpec instances.
        get
        {
            // The language is read once, so the comparison and the value stored afterwards refer
            // to the same language even if it changes during the build.
            var lang = UiI18n.CurrentLanguage;
            // A language switch throws away the whole table rather than patching labels. The
            // records are immutable, so a spec a caller fetched before the switch keeps its
            // old-language strings. The caller has to call Resolve again to see the new text.
            if (_specs == null || _specsLang != lang)
            {
                // The table is assigned before the language is recorded. If BuildSpecs throws,
                // _specsLang keeps its old value and the next read tries the build again.
                _specs = BuildSpecs();
                // Recorded only after a successful build, so a later read in this language skips
                // the rebuild.
                _specsLang = lang;
            }
            // The same instance is returned until the next language change, so callers should not
            // change the dictionary.
            return _specs;
        }
    }

    /// <summary>
    /// Builds the seven card specs from scratch on every call and keys them by ToolName with
    /// ordinal comparison. ToDictionary throws ArgumentException on a duplicate ToolName, so each
    /// name may appear only once. The companion pair pile_cap and pile_section refer to each other
    /// by these same keys.
    /// </summary>
    private static Dictionary<string, ModuleSpec> BuildSpecs()
    {
        // every user-visible string goes through UiI18n, evaluated when the spec table is built,
        // i.e. on the first access after a language switch
        string autoText = P("自動", "auto", "自動");
        // Unit label for the count sliders rib_bars, bars and post_bars. Those sliders are also
        // the only ones with IsInteger set to true.
        string barUnitShort = P("支", "bars", "本");
        // Label of the rebar quantity chip in every module, whether its unit is kg/m or kg.
        string rebarUnit = P("鋼筋", "Rebar", "鉄筋");
        // Label of the concrete volume chip in every module, whether its unit is m³/m or m³.
        string concreteUnit = P("混凝土", "Concrete", "コンクリート");
        // Flexure chip label shared by the box culvert and tank cards. The counterfort, pile cap,
        // wall and dam cards use their own wording for the same output key.
        string usFlexure = P("撓曲 Mu／φMn", "Flexure Mu/φMn", "曲げ Mu／φMn");
        // Shear chip label shared by the box culvert and tank cards. The other modules use their
        // own util_shear labels.
        string usShear = P("剪力 Vu／φVc", "Shear Vu/φVc", "せん断 Vu／φVc");
        // Used for the box culvert bottom_bar picker and also for the tank base_bar picker, so
        // both pickers show the same bottom-slab label.
        string mBoxBarLabel = P("底版主筋", "Bottom slab bar", "底版主鉄筋");
        // Base thickness label shared by the tank base_m slider and the counterfort base_t_m
        // slider.
        string mBoxBaseLabel = P("底版厚", "Base t", "底版厚");
        // Count label shared by the circular pile bars slider and the slit dam post_bars slider.
        string labelBarCount = P("主筋支數", "Main bars", "主鉄筋本数");
        // Tie spacing label shared by the circular pile and slit dam tie_spacing_cm sliders.
        string labelSpacing = P("箍筋間距", "Tie spacing", "帯鉄筋間隔");
        // On the spacing sliders running from 0 to 30 cm in 2.5 cm steps with threshold 5,
        // positions 0, 2.5 and 5 show autoText and send no value, so 7.5 cm is the first explicit
        // spacing. The pile cap threshold of 6 also puts its first explicit spacing at 7.5 cm.
        // Slit dam post_bars from 0 to 20 with threshold 2 reads 0, 1 and 2 as auto, so 3 is the
        // first explicit count. A threshold of -1 always sends the number, and every such slider
        // has a positive Min.
        return new[]
        {

            // ① box culvert frame: bar/spacing selectors per wall + top slab thickness
            new ModuleSpec(
                ToolName: "box_culvert",
                BadgeTitle: P("① 單雙孔箱涵剛架換筋試算", "① Single/twin-cell box culvert frame — rebar trial",
                    "① 単連・2 連ボックスカルバート剛結枠の配筋試算"),
                MomentTabLabel: P("剛架彎矩／剪力包絡", "Frame moment / shear envelope", "剛結枠の曲げ・せん断包絡"),
                SketchTip: P("箱涵孔數、淨寬淨高、覆土深與車輛活載重幾何示意",
                    "Geometry sketch of the cell count, clear width and height, cover depth and vehicle live load",
                    "連数・内空幅・内空高・土かぶり・車両活荷重の形状概要図"),
                RebarTip: P("真實比例箱涵配筋斷面：頂版、底版、側牆內外側主筋號數與間距標註",
                    "True-scale box culvert rebar section with bar sizes and spacings for the inner and outer faces of the top slab, bottom slab and side walls",
                    "実寸比のボックスカルバート配筋断面：頂版・底版・側壁の内外面主鉄筋の呼び径と間隔を表示"),
                MomentTip: P("頂版、底版與側牆因數化彎矩 Mu／剪力 Vu 包絡對照目前換筋提供之 φMn／φVc 虛線",
                    "Factored moment Mu / shear Vu envelopes of the top slab, bottom slab and side walls against the φMn / φVc provided by the current bars (dashed)",
                    "頂版・底版・側壁の係数倍曲げ Mu／せん断 Vu 包絡と、現在の配筋による φMn／φVc（破線）の比較"),
                CompanionToolName: null,
                CompanionButtonLabel: null,
                Choices: new[]
                {
                    new ChoiceControlSpec("top_bar", P("頂版主筋", "Top slab bar", "頂版主鉄筋")),
                    new ChoiceControlSpec("bottom_bar", mBoxBarLabel),
                    new ChoiceControlSpec("wall_bar", P("側牆主筋", "Side wall bar", "側壁主鉄筋")),
                },
                Sliders: new[]
                {
                    new SliderControlSpec("top_spacing_cm", P("頂版間距", "Top spacing", "頂版間隔"), "cm", 0, 30, 2.5, 5,
                        autoText, false,
                        P("頂版主筋間距（拉至最左採程式最佳化間距）",
                    "Top slab main bar spacing (drag fully left for the optimized spacing)",
                        "頂版主鉄筋の間隔（左端で最適化間隔を採用）")),
                    new SliderControlSpec("bottom_spacing_cm", P("底版間距", "Bottom spacing", "底版間隔"), "cm", 0, 30, 2.5, 5,
                        autoText, false,
                        P("底版主筋間距（拉至最左採程式最佳化間距）",
                    "Bottom slab main bar spacing (drag fully left for the optimized spacing)",
                        "底版主鉄筋の間隔（左端で最適化間隔を採用）")),
                    new SliderControlSpec("wall_spacing_cm", P("側牆間距", "Wall spacing", "側壁間隔"), "cm", 0, 30, 2.5, 5,
                        autoText, false,
                        P("側牆主筋間距（拉至最左採程式最佳化間距）",
                    "Side wall main bar spacing (drag fully left for the optimized spacing)",
                        "側壁主鉄筋の間隔（左端で最適化間隔を採用）")),
                    new SliderControlSpec("top_m", P("頂版厚", "Top slab t", "頂版厚"), "m", 0.2, 0.8, 0.05, -1, "", false,
                        P("即時調整箱涵頂版厚度並連動單向剪力與自重",
                    "Adjust the top slab thickness live; one-way shear and self-weight update with it",
                        "頂版厚をリアルタイムに調整し、一方向せん断と自重に連動させます")),
                },
                Chips: new[]
                {
                    new MetricChipSpec("util_moment", usFlexure, true, "", 2),
                    new MetricChipSpec("util_shear", usShear, true, "", 2),
                    new MetricChipSpec("util_crack", P("裂縫 fs／上限", "Crack fs/limit", "ひび割れ fs／上限"), true, "", 2),
                    new MetricChipSpec("rebar_kg_per_m", rebarUnit, false, "kg/m", 1),
                    new MetricChipSpec("concrete_m3_per_m", concreteUnit, false, "m³/m", 2),
                }),

            // ② liquid-retaining tank: wall/base mains + thicknesses; the watertight crack chip
            //    also shows the crack width wk in mm.
            new ModuleSpec(
                ToolName: "water_tank",
                BadgeTitle: P("② 盛水池體水密裂縫與換筋試算", "② Liquid-retaining tank — watertight crack & rebar trial",
                    "② 水密貯留槽のひび割れ・配筋試算"),
                MomentTabLabel: P("池壁／底版彎矩與裂縫包絡", "Wall / base moment & crack envelope", "側壁・底版の曲げ・ひび割れ包絡"),
                SketchTip: P("池體淨寬淨高、內水深、外回填土與地下水位上浮力示意",
                    "Sketch of the clear width and height, internal water depth, external backfill and groundwater uplift",
                    "内空幅・内空高・内水深・外側埋戻し土・地下水揚圧力の概要図"),
                RebarTip: P("池壁與底版雙面水密配筋斷面圖，標示實配號數間距與保護層",
                    "Watertight double-face rebar section of the walls and base, labeled with the provided bar sizes, spacings and cover",
                    "側壁・底版の両面水密配筋断面図（配筋の呼び径・間隔・かぶりを表示）"),
                MomentTip: P("池壁與底版內外側彎矩剪力包絡及水密表面裂縫寬度 wk 對照限值",
                    "Inner/outer face moment and shear envelopes of the walls and base, with the watertight surface crack width wk against its limit",
                    "側壁・底版の内外面曲げ・せん断包絡と、水密表面ひび割れ幅 wk と限界値の比較"),
                CompanionToolName: null,
                CompanionButtonLabel: null,
                Choices: new[]
                {
                    new ChoiceControlSpec("wall_bar", P("池壁主筋", "Wall bar", "側壁主鉄筋")),
                    new ChoiceControlSpec("base_bar", mBoxBarLabel),
                },
                Sliders: new[]
                {
                    new SliderControlSpec("wall_spacing_cm", P("池壁間距", "Wall spacing", "側壁間隔"), "cm", 0, 30, 2.5, 5,
                        autoText, false,
                        P("池壁主筋間距（加密間距可顯著壓低表面裂縫寬度 wk）",
                    "Wall main bar spacing (closer spacing markedly reduces the surface crack width wk)",
                        "側壁主鉄筋の間隔（間隔を詰めると表面ひび割れ幅 wk を大きく抑えられます）")),
                    new SliderControlSpec("base_spacing_cm", P("底版間距", "Base spacing", "底版間隔"), "cm", 0, 30, 2.5, 5,
                        autoText, false,
                        P("底版主筋間距（拉至最左採程式自動配筋）",
                            "Base main bar spacing (drag fully left for automatic reinforcement)", "底版主鉄筋の間隔（左端で自動配筋）")),
                    new SliderControlSpec("wall_m", P("池壁厚", "Wall t", "側壁厚"), "m", 0.2, 0.8, 0.05, -1, "", false,
                        P("即時調整池壁厚度並重算水密裂縫與剪力",
                    "Adjust the wall thickness live and recompute watertight cracking and shear",
                        "側壁厚をリアルタイムに調整し、水密ひび割れとせん断を再計算します")),
                    new SliderControlSpec("base_m", mBoxBaseLabel, "m", 0.2, 0.9, 0.05, -1, "", false,
                        P("即時調整底版厚度（加厚可同步提升空池抗浮安全係數）",
                    "Adjust the base thickness live (a thicker base also raises the empty-tank uplift factor of safety)",
                        "底版厚をリアルタイムに調整します（厚くすると空水時の浮上がり安全率も向上）")),
                },
                Chips: new[]
                {
                    new MetricChipSpec("util_crack", P("水密裂縫 wk／限值", "Crack wk/limit", "水密ひび割れ wk／限界値"),
                        true, "", 2, SecondaryValueKey: "crack_wk_mm", SecondaryUnit: "mm"),
                    new MetricChipSpec("util_moment", usFlexure, true, "", 2),
                    new MetricChipSpec("util_shear", usShear, true, "", 2),
                    new MetricChipSpec("rebar_kg_per_m", rebarUnit, false, "kg/m", 1),
                    new MetricChipSpec("concrete_m3_per_m", concreteUnit, false, "m³/m", 2),
                }),

            // ③ counterfort wall: face-slab horizontal bars / heel slab bars / rib back bars /
            //    slab thicknesses.
            new ModuleSpec(
                ToolName: "counterfort",
                BadgeTitle: P("③ 扶壁式擋土牆條帶配筋與 112 年版剪力試算",
                    "③ Counterfort retaining wall — strip rebar & 2023-edition shear trial",
                    "③ 控え壁式擁壁の帯板配筋・2023 年版せん断試算"),
                MomentTabLabel: P("條帶與扶壁彎矩／剪力包絡", "Strip & counterfort moment / shear envelope",
                    "帯板・控え壁の曲げ・せん断包絡"),
                SketchTip: P("扶壁牆牆面版、踵版、趾版與三角形扶壁肋幾何及主動土壓示意",
                    "Sketch of the face slab, heel slab, toe slab, triangular counterforts and active earth pressure",
                    "前壁・かかと版・つま先版・三角形控え壁の形状と主働土圧の概要図"),
                RebarTip: P("扶壁牆配筋斷面：牆面版水平連續筋、踵版縱向筋、扶壁斜背受拉主筋與水平繫筋",
                    "Counterfort wall rebar section: continuous horizontal face-slab bars, longitudinal heel bars, inclined tension bars along the counterfort back and horizontal ties",
                    "控え壁式擁壁の配筋断面：前壁の水平連続鉄筋、かかと版の縦方向鉄筋、控え壁背面の斜め引張主鉄筋と水平つなぎ筋"),
                MomentTip: P("牆面版／踵版／扶壁彎矩與 112 年版規範（含尺寸效應 λs）單向剪力包絡對照虛線",
                    "Face slab, heel slab and counterfort moments, and one-way shear per the 2023-edition code (including the size effect λs), against the dashed capacity lines",
                    "前壁・かかと版・控え壁の曲げと、2023 年版基準（寸法効果 λs を含む）による一方向せん断の包絡と破線の耐力の比較"),
                CompanionToolName: null,
                CompanionButtonLabel: null,
                Choices: new[]
                {
                    new ChoiceControlSpec("face_bar", P("牆面水平筋", "Face horiz. bar", "前壁水平筋")),
                    new ChoiceControlSpec("heel_bar", P("踵版縱筋", "Heel bar", "かかと版縦筋")),
                    new ChoiceControlSpec("rib_bar", P("扶壁斜背筋", "Rib back bar", "控え壁斜め筋")),
                },
                Sliders: new[]
                {
                    new SliderControlSpec("face_spacing_cm", P("牆面間距", "Face spacing", "前壁間隔"), "cm", 7.5, 30, 2.5, -1, "", false,
                        P("牆面版水平連續條帶主筋間距", "Spacing of the continuous horizontal strip bars in the face slab", "前壁の水平連続帯板主鉄筋の間隔")),
                    new SliderControlSpec("heel_spacing_cm", P("踵版間距", "Heel spacing", "かかと版間隔"), "cm", 7.5, 30, 2.5, -1, "", false,
                        P("踵版縱向條帶主筋間距", "Spacing of the longitudinal strip bars in the heel slab", "かかと版の縦方向帯板主鉄筋の間隔")),
                    new SliderControlSpec("rib_bars", P("斜背支數", "Rib bars", "斜め筋本数"), barUnitShort, 3, 12, 1, -1, "", true,
                        P("每道扶壁斜背受拉主筋根數", "Number of inclined tension bars per counterfort", "控え壁 1 枚あたりの斜め引張主鉄筋の本数")),
                    new SliderControlSpec("face_t_m", P("牆面版厚", "Face slab t", "前壁厚"), "m", 0.25, 0.7, 0.05, -1, "", false,
                        P("牆面版厚度 tf（直接影響 112 年版規範單向剪力 φVc）",
                    "Face slab thickness tf (directly governs the one-way shear φVc under the 2023-edition code)",
                        "前壁厚 tf（2023 年版基準の一方向せん断 φVc に直接影響）")),
                    new SliderControlSpec("base_t_m", mBoxBaseLabel, "m", 0.35, 0.95, 0.05, -1, "", false,
                        P("底版厚度 tb（計入 112 年版尺寸效應因子 λs 檢核單向剪力）",
                    "Base slab thickness tb (one-way shear checked with the 2023-edition size-effect factor λs)",
                        "底版厚 tb（2023 年版の寸法効果係数 λs を考慮して一方向せん断を照査）")),
                },
                Chips: new[]
                {
                    new MetricChipSpec("util_shear", P("112版單向剪力 Vu／φVc", "One-way shear (2023) Vu/φVc", "一方向せん断（2023 年版）Vu／φVc"), true, "", 2),
                    new MetricChipSpec("util_moment", P("撓曲最大 Mu／φMn", "Max flexure Mu/φMn", "最大曲げ Mu／φMn"), true, "", 2),
                    new MetricChipSpec("util_rib_m", P("扶壁斜背筋比", "Rib bar ratio", "控え壁斜め筋比"), true, "", 2),
                    new MetricChipSpec("rebar_kg_per_m", rebarUnit, false, "kg/m", 1),
                    new MetricChipSpec("concrete_m3_per_m", concreteUnit, false, "m³/m", 2),
                }),

            // ④a rigid pile cap: bottom bars + thickness. Companion: ④b circular pile section.
            new ModuleSpec(
                ToolName: "pile_cap",
                BadgeTitle: P("④a 剛性群樁樁帽沖切與底筋試算", "④a Rigid pile cap — punching shear & bottom rebar trial",
                    "④a 剛体パイルキャップの押抜きせん断・下端筋試算"),
                MomentTabLabel: P("單雙向剪力／撓曲包絡", "One/two-way shear & flexure envelope", "一方向・二方向せん断／曲げ包絡"),
                SketchTip: P("群樁平面配置、柱位、臨界沖切周界 d/2 與基樁反力分布示意",
                    "Sketch of the pile layout, column position, critical punching perimeter at d/2 and pile reactions",
                    "杭配置・柱位置・押抜き照査断面（d/2）・杭反力分布の概要図"),
                RebarTip: P("樁帽真實比例剖面與底層雙向鋼筋網配置（含樁頭埋入深度與端部彎鉤錨定）",
                    "True-scale pile cap section with the two-way bottom mesh (including pile head embedment and end hook anchorage)",
                    "パイルキャップの実寸比断面と下端二方向鉄筋網（杭頭の埋込み深さと端部フック定着を含む）"),
                MomentTip: P("雙向柱周沖切、單樁貫穿、單向梁剪力與柱面撓曲需求對照設計強度包絡",
                    "Two-way punching around the column, single-pile punch-through, one-way beam shear and flexure at the column face against the design strength envelope",
                    "柱周りの二方向押抜き、単杭の押抜き、一方向はりせん断、柱面の曲げの所要値と設計耐力包絡の比較"),
                CompanionToolName: "pile_section",
                CompanionButtonLabel: P("⇄ 切換至圓形基樁 P-M 斷面", "⇄ Switch to circular pile P-M section", "⇄ 円形杭 P-M 断面に切替"),
                Choices: new[]
                {
                    new ChoiceControlSpec("bar", P("底層主筋", "Bottom bar", "下端主鉄筋")),
                },
                Sliders: new[]
                {
                    new SliderControlSpec("bar_spacing_cm", P("底筋間距", "Bottom spacing", "下端筋間隔"), "cm", 0, 30, 2.5, 6,
                        autoText, false,
                        P("樁帽底層雙向主筋間距（拉至最左採程式自動配筋）",
                    "Spacing of the two-way bottom main bars (drag fully left for automatic reinforcement)",
                        "下端二方向主鉄筋の間隔（左端で自動配筋）")),
                    new SliderControlSpec("thickness_m", P("樁帽厚度", "Cap thickness", "キャップ厚"), "m", 0.6, 2.2, 0.05, -1, "", false,
                        P("即時調整樁帽厚度（直接控制有效深度 d 與雙向沖切利用率 vu／φvc）",
                    "Adjust the cap thickness live (directly controls the effective depth d and the two-way punching utilization vu/φvc)",
                        "キャップ厚をリアルタイムに調整します（有効高さ d と二方向押抜き利用率 vu／φvc を直接左右）")),
                },
                Chips: new[]
                {
                    new MetricChipSpec("util_punch", P("雙向沖切 vu／φvc", "Punching vu/φvc", "押抜き vu／φvc"), true, "", 2),
                    new MetricChipSpec("util_shear", P("單向剪力 Vu／φVc", "One-way shear Vu/φVc", "一方向せん断 Vu／φVc"), true, "", 2),
                    new MetricChipSpec("util_moment", P("底筋撓曲 Mu／φMn", "Bottom flexure Mu/φMn", "下端筋曲げ Mu／φMn"), true, "", 2),
                    new MetricChipSpec("rebar_kg", rebarUnit, false, "kg", 0),
                    new MetricChipSpec("concrete_m3", concreteUnit, false, "m³",
                        2),
                }),

            // ④b circular pile section: main bar and tie pickers; bar count, tie spacing and
            //    diameter sliders. Companion: ④a rigid pile cap.
            new ModuleSpec(
                ToolName: "pile_section",
                BadgeTitle: P("④b 圓形基樁斷面與 P-M 包絡動態試算", "④b Circular pile section — live P-M envelope trial",
                    "④b 円形杭断面と P-M 包絡の動的試算"),
                MomentTabLabel: P("P–M 軸力彎矩交互包絡", "P–M interaction envelope", "P–M 軸力・曲げ相関包絡"),
                SketchTip: P("圓形基樁幾何與軸力 Pu、彎矩 Mu、剪力 Vu 作用示意",
                    "Circular pile geometry with the axial load Pu, moment Mu and shear Vu",
                    "円形杭の形状と軸力 Pu・曲げ Mu・せん断 Vu の作用図"),
                RebarTip: P("圓樁環狀主筋排列、閉合箍筋／螺箍筋與淨保護層真實比例斷面（檢核最小淨間距）",
                    "True-scale section with the ring of main bars, closed hoops/spirals and clear cover (minimum clear spacing checked)",
                    "円形配置の主鉄筋、閉合帯鉄筋・スパイラル筋、かぶりの実寸比断面（最小あきを照査）"),
                MomentTip: P("名目強度 Pn–Mn 與折減設計強度 φPn–φMn 交互作用包絡曲線（隨主筋支數即時動態縮放！）",
                    "Nominal Pn–Mn and reduced design φPn–φMn interaction curves (they rescale live with the number of main bars!)",
                    "公称耐力 Pn–Mn と低減設計耐力 φPn–φMn の相関曲線（主鉄筋本数に応じてリアルタイムに伸縮！）"),
                CompanionToolName: "pile_cap",
                CompanionButtonLabel: P("⇄ 切換至剛性群樁樁帽", "⇄ Switch to rigid pile cap", "⇄ 剛体パイルキャップに切替"),
                Choices: new[]
                {
                    new ChoiceControlSpec("bar", P("主筋號數", "Main bar size", "主鉄筋径")),
                    new ChoiceControlSpec("tie", P("箍筋號數", "Tie size", "帯鉄筋径")),
                },
                Sliders: new[]
                {
                    new SliderControlSpec("bars", labelBarCount, barUnitShort, 6, 28, 2, -1, "", true,
                        P("圓樁環狀主筋總支數（拖動即時動態縮放 P-M 軸力彎矩包絡曲線！）",
                    "Total number of main bars around the pile (drag to rescale the P-M interaction curve live!)",
                        "円形配置の主鉄筋の総本数（ドラッグで P-M 相関曲線がリアルタイムに伸縮！）")),
                    new SliderControlSpec("tie_spacing_cm", labelSpacing, "cm", 5, 30, 2.5, -1, "", false,
                        P("橫向箍筋／螺箍筋間距（即時連動圓樁設計剪力強度 φVn）",
                    "Spacing of the hoops/spirals (updates the pile design shear strength φVn live)",
                        "帯鉄筋・スパイラル筋の間隔（杭の設計せん断耐力 φVn にリアルタイムに連動）")),
                    new SliderControlSpec("diameter_m", P("基樁直徑", "Pile diameter", "杭径"), "m", 0.5, 2.0, 0.1, -1, "", false,
                        P("圓形基樁外徑 D", "Outer diameter D of the circular pile", "円形杭の外径 D")),
                },
                Chips: new[]
                {
                    new MetricChipSpec("util_pm", P("P-M 利用率 Mu／φMn", "P-M ratio Mu/φMn", "P-M 利用率 Mu／φMn"), true, "", 2),
                    new MetricChipSpec("util_shear", P("剪力 Vu／φVn", "Shear Vu/φVn", "せん断 Vu／φVn"), true, "", 2),
                    new MetricChipSpec("rho_pct", P("主筋比", "Steel ratio", "主鉄筋比"), false, "%", 2),
                    new MetricChipSpec("rebar_kg_per_m", rebarUnit, false, "kg/m", 1),
                    new MetricChipSpec("concrete_m3_per_m", concreteUnit, false, "m³/m", 2),
                }),

            // ⑤ diaphragm wall excavation
            new ModuleSpec(
                ToolName: "wall_beam",
                BadgeTitle: P("⑤ 彈塑性連續壁逐階開挖與抵抗包絡試算", "⑤ Elasto-plastic diaphragm wall — staged excavation & capacity envelope trial",
                    "⑤ 弾塑性地中連続壁の段階掘削・抵抗包絡試算"),
                MomentTabLabel: P("多階段彎矩／剪力包絡", "Multi-stage moment / shear envelope", "多段階の曲げ・せん断包絡"),
                SketchTip: P("連續壁貫入深度、分層土壤彈簧、地下水位與各道支撐預力配置示意",
                    "Sketch of the wall embedment, layered soil springs, groundwater level and strut preloads",
                    "連続壁の根入れ深さ・層別地盤ばね・地下水位・各段切梁のプレロード配置の概要図"),
                RebarTip: P("連續壁單元雙側對稱主筋籠、剪力肋筋／繫筋與開挖面／擋土面保護層斷面",
                    "Panel section with symmetric main bar cages on both faces, shear links/ties and cover on the excavation and retained sides",
                    "連続壁エレメントの両面対称主鉄筋かご、せん断補強筋・つなぎ筋、掘削側・背面側かぶりの断面"),
                MomentTip: P("逐階開挖最大彎矩與剪力包絡實線，即時套疊目前壁厚與主筋配置之抵抗能力虛線（φMn/LF、φVn/LF）",
                    "Maximum moment and shear envelopes over all excavation stages (solid), overlaid live with the capacity of the current thickness and reinforcement (dashed; φMn/LF, φVn/LF)",
                    "段階掘削の最大曲げ・せん断包絡（実線）に、現在の壁厚・配筋による抵抗能力（破線、φMn/LF・φVn/LF）をリアルタイムに重ねて表示"),
                CompanionToolName: null,
                CompanionButtonLabel: null,
                Choices: new[]
                {
                    new ChoiceControlSpec("main_bar", P("雙側主筋", "Main bar (both faces)", "両面主鉄筋")),
                    new ChoiceControlSpec("shear_bar", P("剪力肋筋", "Shear link", "せん断補強筋")),
                },
                Sliders: new[]
                {
                    new SliderControlSpec("wall_t_m", P("連續壁厚", "Wall t", "壁厚"), "m", 0.5, 1.5, 0.05, -1, "", false,
                        P("連續壁厚度 t（同步改變壁體抗彎勁度 EI、逐階側移與抵抗包絡虛線！）",
                    "Diaphragm wall thickness t (also changes the bending stiffness EI, the stage deflections and the dashed capacity envelope!)",
                        "連続壁厚 t（曲げ剛性 EI・各段階の変位・破線の抵抗包絡も同時に変化！）")),
                    new SliderControlSpec("main_spacing_cm", P("主筋間距", "Main spacing", "主鉄筋間隔"), "cm", 7.5, 30, 2.5, -1, "", false,
                        P("連續壁雙側主筋間距（即時移動彎矩包絡圖上之抵抗能力虛線）",
                    "Spacing of the main bars on both faces (moves the dashed capacity line on the moment envelope live)",
                        "両面主鉄筋の間隔（曲げ包絡図上の破線の抵抗能力がリアルタイムに移動）")),
                    new SliderControlSpec("shear_spacing_cm", P("剪力筋距", "Shear spacing", "せん断筋間隔"), "cm", 10, 35, 2.5, -1, "", false,
                        P("剪力肋筋垂直間距（即時移動剪力包絡圖上之抵抗能力虛線）",
                    "Vertical spacing of the shear links (moves the dashed capacity line on the shear envelope live)",
                        "せん断補強筋の鉛直間隔（せん断包絡図上の破線の抵抗能力がリアルタイムに移動）")),
                },
                Chips: new[]
                {
                    new MetricChipSpec("util_moment", P("包絡彎矩 Mu／φMn", "Envelope moment Mu/φMn", "包絡曲げ Mu／φMn"),
                        true, "", 2),
                    new MetricChipSpec("util_shear", P("包絡剪力 Vu／φVn", "Envelope shear Vu/φVn", "包絡せん断 Vu／φVn"),
                        true, "", 2),
                    new MetricChipSpec("max_deflection_mm", P("最大側移", "Max deflection", "最大変位"), false, "mm", 1),
                    new MetricChipSpec("rebar_kg_per_m", rebarUnit, false, "kg/m", 1),
                    new MetricChipSpec("concrete_m3_per_m", concreteUnit, false, "m³/m",
                        2),
                }),

            // ⑥ open-type slit dam: upstream main bar and closed tie pickers; bar count,
            //    tie spacing and post depth sliders.
            new ModuleSpec(
                ToolName: "slit_dam",
                BadgeTitle: P("⑥ 透過型砂防混凝土梳子壩柱換筋試算", "⑥ Open-type concrete slit sabo dam — post rebar trial",
                    "⑥ 透過型コンクリートスリット砂防堰堤の柱配筋試算"),
                MomentTabLabel: P("壩柱衝擊彎矩／剪力包絡", "Post impact moment / shear envelope", "柱の衝撃曲げ・せん断包絡"),
                SketchTip: P("梳子壩開口淨寬 b_op、設計巨礫粒徑 DE 與上游淤砂／流體衝擊作用示意",
                    "Sketch of the slit clear width b_op, design boulder size DE and upstream sediment / debris-flow impact",
                    "スリット純幅 b_op・設計巨礫径 DE・上流側の堆砂と流体衝撃の作用図"),
                RebarTip: P("懸臂壩柱水平斷面：上游迎水面受拉主筋排數與雙肢閉合抗剪箍筋配置",
                    "Horizontal section of the cantilever post: rows of tension bars on the upstream face and two-leg closed shear ties",
                    "片持ち柱の水平断面：上流面の引張主鉄筋の段数と 2 脚閉合せん断帯鉄筋の配置"),
                MomentTip: P("懸臂壩柱沿高程之巨礫撞擊＋水土壓彎矩與剪力分布對照壩柱配筋抵抗能力虛線",
                    "Moment and shear from boulder impact plus water and earth pressure along the post height, against the dashed capacity of the post reinforcement",
                    "片持ち柱の高さ方向の巨礫衝突＋水圧・土圧による曲げ・せん断分布と、柱配筋の抵抗能力（破線）の比較"),
                CompanionToolName: null,
                CompanionButtonLabel: null,
                Choices: new[]
                {
                    new ChoiceControlSpec("bar", P("上游主筋", "Upstream bar", "上流面主鉄筋")),
                    new ChoiceControlSpec("tie_bar", P("閉合箍筋", "Closed tie", "閉合帯鉄筋")),
                },
                Sliders: new[]
                {
                    new SliderControlSpec("post_bars", labelBarCount, barUnitShort, 0, 20, 1, 2,
                        autoText, true,
                        P("壩柱上游受拉面主筋總支數（拉至最左採自動建議支數；拖動時自動啟用配筋壩柱模式）",
                    "Total number of tension bars on the upstream face of the post (drag fully left for the suggested count; dragging switches to RC post mode)",
                        "柱の上流引張面の主鉄筋総本数（左端で推奨本数を採用。ドラッグすると RC 柱モードに自動切替）")),
                    new SliderControlSpec("tie_spacing_cm", labelSpacing, "cm", 0, 30, 2.5, 5,
                        P("不計箍筋", "no ties", "帯鉄筋なし"), false,
                        P("雙肢閉合箍筋間距（拉至最左僅計混凝土抗剪 φVc）",
                    "Spacing of the two-leg closed ties (drag fully left to count the concrete shear φVc only)",
                        "2 脚閉合帯鉄筋の間隔（左端でコンクリートのせん断耐力 φVc のみ考慮）")),
                    new SliderControlSpec("post_depth_m", P("順流柱深", "Post depth", "流下方向柱幅"), "m", 1.2, 5.0, 0.2, -1, "", false,
                        P("壩柱順水流方向深度 h（顯著影響懸臂有效深度 d 與抗彎剪強度）",
                    "Post depth h in the flow direction (strongly affects the cantilever effective depth d and the flexural/shear strength)",
                        "柱の流下方向の奥行き h（片持ちの有効高さ d と曲げ・せん断耐力に大きく影響）")),
                },
                Chips: new[]
                {
                    new MetricChipSpec("util_moment", P("壩柱抗彎 M／φMn", "Post flexure M/φMn", "柱の曲げ M／φMn"), true, "", 2),
                    new MetricChipSpec("util_shear", P("壩柱抗剪 V／φVn", "Post shear V/φVn", "柱のせん断 V／φVn"), true, "", 2),
                    new MetricChipSpec("util_opening", P("開口比 b_op／限值", "Opening b_op/limit", "開口比 b_op／限界値"), true, "", 2),
                    new MetricChipSpec("rebar_kg", P("單柱鋼筋", "Rebar per post", "柱 1 本の鉄筋"),
                        false, "kg",
                        1),
                    new MetricChipSpec("concrete_m3", P("單柱混凝土", "Concrete per post", "柱 1 本のコンクリート"), false, "m³",
                        2),
                }),
        }.ToDictionary(s => s.ToolName, System.StringComparer.Ordinal);
    }

    // ──── synthetic field specs for the modular tools ③ and ⑤ ───────────────────────

    internal static List<ToolInfoDto> BuildExtraRebarToolDtos()
    {
        // #4–#11 for the main bars; #3–#6 for the shear links / ties
        var chPile = new List<ToolChoiceDto>
        {
            new() { Value = "D13", Label = "D13 (#4)" }, new() { Value = "D16", Label = "D16 (#5)" },
            new() { Value = "D19", Label = "D19 (#6)" }, new() { Value = "D22", Label = "D22 (#7)" },
            new() { Value = "D25", Label = "D25 (#8)" }, new() { Value = "D29", Label = "D29 (#9)" },
            new() { Value = "D32", Label = "D32 (#10)" }, new() { Value = "D36", Label = "D36 (#11)" },
        };
        // Smaller sizes from D10 to D19 for shear links and ties. The default "D13" for shear_bar
        // is in this list, while the main-bar list starts at D13 and runs to D36.
        var chWide = new List<ToolChoiceDto>
        {
            new() { Value = "D10", Label = "D10 (#3)" }, new() { Value = "D13", Label = "D13 (#4)" },
            new() { Value = "D16", Label = "D16 (#5)" }, new() { Value = "D19", Label = "D19 (#6)" },
        };

        // Input form for the counterfort tool. Its keys face_bar, heel_bar, rib_bar,
        // face_spacing_cm, heel_spacing_cm, rib_bars, face_t_m and base_t_m are the FieldKeys the
        // counterfort card's pickers and sliders drive. The defaults fall inside those slider
        // ranges: 15 cm within 7.5–30, 6 bars within 3–12, 0.35 m within 0.25–0.7 and 0.70 m
        // within 0.35–0.95. Unlike the spec table, these labels are fixed Chinese strings and do
        // not follow the UI language.
        var counterfortDto = new ToolInfoDto
        {
            Name = "counterfort",
            Category = "結構",
            Title = "扶壁式擋土牆配筋（條帶法）",
            Summary = "牆面版水平連續條帶、踵版縱向條帶、扶壁斜背受拉主筋與水平／垂直繫筋設計，含 112 年版規範計入尺寸效應 λs 之單向剪力檢核與撿料估算",
            Basis = "建築物混凝土結構設計規範（112 年版）表 6.5.2、表 6.5.4、表 22.5.5.1；水土保持技術規範第 119、120 條",
            Groups = new List<ToolGroupDto>
            {
                new() { Key = "geometry", Label = "幾何尺寸" }, new() { Key = "backfill", Label = "背填土與水" },
                new() { Key = "foundation", Label = "基礎與承載" }, new() { Key = "rebar", Label = "材料與配筋" },
            },
            Fields = new List<ToolFieldDto>
            {
                NumberField("height_m", "牆面版高度 H", "m", 6.0, group: "geometry"),
                NumberField("face_t_m", "牆面版厚 tf", "m", 0.35, group: "geometry"),
                NumberField("base_t_m", "底版厚 tb", "m", 0.70, group: "geometry"),
                NumberField("rib_t_m", "扶壁厚 tw", "m", 0.40, group: "geometry"),
                NumberField("clear_spacing_m", "扶壁淨間距 ℓn", "m", 2.0, "相鄰兩道扶壁內側面間之水平淨距", group: "geometry"),
                NumberField("heel_m", "踵版長", "m", 3.20, "牆背至踵端（牆面版背側至基礎踵端之水平懸挑長度）", group: "geometry"),
                NumberField("toe_m", "趾版外挑長", "m", 0.80, "牆面版前側至基礎趾端之外挑長度", group: "geometry"),
                IntegerField("ribs", "扶壁道數", 4, "至少 3 道", group: "geometry"),
                NumberField("gamma", "回填土單位重 γ", "kN/m³", 18.0, group: "backfill"),
                NumberField("phi_deg", "回填土內摩擦角 φ", "°", 32.0, group: "backfill"),
                NumberField("surcharge_kpa", "地表超載 q", "kPa", 10.0, group: "backfill"),
                NumberField("heel_bearing_kpa", "踵端因數化基底反力", "kPa", 40.0, group: "foundation"),
                NumberField("fc_kgf_cm2", "混凝土強度 fc′", "kgf/cm²", 280.0, group: "rebar"),
                NumberField("fy_kgf_cm2", "鋼筋強度 fy", "kgf/cm²", 4200.0, group: "rebar"),
                NumberField("face_cover_cm", "牆面版保護層", "cm", 6.0, "至鋼筋中心", group: "rebar", advanced: true),
                NumberField("heel_cover_cm", "踵版保護層", "cm", 8.5, "至鋼筋中心", group: "rebar", advanced: true),
                NumberField("rib_cover_cm", "扶壁斜背保護層", "cm", 7.5, "至鋼筋中心", group: "rebar", advanced: true),
                ChoiceField("face_bar", "牆面版水平主筋號數", "D16", chPile, group: "rebar"),
                NumberField("face_spacing_cm", "牆面版水平筋間距", "cm", 15.0, group: "rebar"),
                ChoiceField("heel_bar", "踵版縱向主筋號數", "D19", chPile, group: "rebar"),
                NumberField("heel_spacing_cm", "踵版縱筋間距", "cm", 15.0, group: "rebar"),
                ChoiceField("rib_bar", "扶壁斜背受拉主筋號數", "D25", chPile, group: "rebar"),
                IntegerField("rib_bars", "每道扶壁斜背主筋支數", 6, group: "rebar"),
            },
        };

        // Input form for the wall_beam tool. wall_t_m, main_bar, main_spacing_cm, shear_bar and
        // shear_spacing_cm match the card's controls, with defaults 0.80 m, 15 cm and 25 cm inside
        // the slider ranges. The default stages deepen from 2 to 5 to 8 m, and the struts at 1 m
        // and 4 m each sit above the next stage depth. Following the help text, a defl_limit_pct
        // of 0.50 % of the 8.0 m final depth gives 40 mm.
        var beamDto = new ToolInfoDto
        {
            Name = "wall_beam",
            Category = "結構",
            Title = "彈塑性連續壁逐階開挖（基床反力法）",
            Summary = "依基礎構造設計規範彈塑性土壤彈簧模式模擬多階段開挖與預力支撐架設，計算各階側移、彎矩剪力包絡，並即時對照連續壁配筋抵抗能力虛線",
            Basis = "建築物基礎構造設計規範（112 年版）8.7.3 解說圖 8.7-5 彈塑性基床反力法；建築物混凝土結構設計規範（112 年版）第 21、22 章",
            Groups = new List<ToolGroupDto>
            {
                new() { Key = "geometry", Label = "幾何尺寸" },
                new() { Key = "boundary", Label = "邊界條件" },
                new() { Key = "layer1", Label = "第一層土" },
                new() { Key = "layer2", Label = "第二層土" },
                new() { Key = "excavation", Label = "開挖與支撐" },
                new() { Key = "rebar", Label = "材料與配筋" },
                new() { Key = "criteria", Label = "檢核條件" },
            },
            Fields = new List<ToolFieldDto>
            {
                NumberField("wall_t_m", "連續壁厚 t", "m", 0.80, group: "geometry"),
                NumberField("wall_tip_m", "壁底貫入總深 L", "m", 18.0, group: "geometry"),
                NumberField("gwt_out_m", "擋土側地下水位深", "m", 3.0, group: "boundary"),
                NumberField("surcharge_kpa", "地表超載 q", "kPa", 10.0, group: "boundary"),
                NumberField("layer1_bottom_m", "第一層土底深", "m", 9.0, group: "layer1"),
                NumberField("layer1_gamma", "第一層單位重 γt", "kN/m³", 18.0, group: "layer1"),
                NumberField("layer1_gamma_sat", "第一層飽和單位重 γsat", "kN/m³", 19.5, group: "layer1"),
                NumberField("layer1_phi", "第一層摩擦角 φ′", "°", 32.0, group: "layer1"),
                NumberField("layer1_c", "第一層凝聚力 c′", "kPa", 2.0, group: "layer1"),
                NumberField("layer1_kh", "第一層水平地盤反力 kh", "kN/m³", 20000.0, group: "layer1"),
                NumberField("layer2_gamma", "第二層單位重 γt", "kN/m³", 19.5, "第二層自第一層土底至壁底", group: "layer2"),
                NumberField("layer2_gamma_sat", "第二層飽和單位重 γsat", "kN/m³", 21.0, group: "layer2"),
                NumberField("layer2_phi", "第二層摩擦角 φ′", "°", 34.0, group: "layer2"),
                NumberField("layer2_c", "第二層凝聚力 c′", "kPa", 5.0, group: "layer2"),
                NumberField("layer2_kh", "第二層水平地盤反力 kh", "kN/m³", 26000.0, group: "layer2"),
                NumberField("stage1_depth_m", "第 1 階開挖深", "m", 2.0, "懸臂階段（尚未架設支撐）", group: "excavation"),
                NumberField("stage2_depth_m", "第 2 階開挖深", "m", 5.0, group: "excavation"),
                NumberField("strut1_depth_m", "第 1 道支撐架設深", "m", 1.0, group: "excavation"),
                NumberField("strut1_k", "第 1 道支撐軸向勁度", "kN/m/m", 50000.0, group: "excavation"),
                NumberField("strut1_preload", "第 1 道支撐預力", "kN/m", 50.0, group: "excavation"),
                NumberField("stage3_depth_m", "第 3 階最終開挖深", "m", 8.0, group: "excavation"),
                NumberField("strut2_depth_m", "第 2 道支撐架設深", "m", 4.0, group: "excavation"),
                NumberField("strut2_k", "第 2 道支撐軸向勁度", "kN/m/m", 50000.0, group: "excavation"),
                NumberField("strut2_preload", "第 2 道支撐預力", "kN/m", 80.0, group: "excavation"),
                NumberField("fc_kgf_cm2", "混凝土強度 fc′", "kgf/cm²", 280.0, group: "rebar"),
                NumberField("fy_kgf_cm2", "鋼筋強度 fy", "kgf/cm²", 4200.0, group: "rebar"),
                NumberField("cover_cm", "保護層", "cm", 9.0, "至主筋中心", group: "rebar", advanced: true),
                ChoiceField("main_bar", "連續壁雙側主筋號數", "D25", chPile, group: "rebar"),
                NumberField("main_spacing_cm", "主筋間距", "cm", 15.0, group: "rebar"),
                ChoiceField("shear_bar", "剪力肋筋／繫筋號數", "D13", chWide, group: "rebar"),
                NumberField("shear_spacing_cm", "剪力筋垂直間距", "cm", 25.0, group: "rebar"),
                NumberField("shear_leg_spacing_cm", "剪力筋水平肢距", "cm", 30.0, "沿壁長方向每隔此距離配置一肢剪力筋", group: "rebar"),
                NumberField("load_factor", "側向土水壓載重因數 LF", "", 1.6, group: "criteria", advanced: true),
                NumberField("ei_factor", "抗彎剛度折減係數", "", 0.70, "EI = 係數 × Ec·Ig；未開裂之牆 0.70、開裂之牆 0.35（混凝土結構設計規範表 6.6.3.1.1(a)）", group: "criteria", advanced: true),
                NumberField("defl_limit_pct", "側移管理值", "%", 0.50, "占最終開挖深之百分比；非法規定值；依鄰近構造物之保護需求訂定", group: "criteria"),
            },
        };

        // Counterfort comes first and wall_beam second. Each call builds new DTOs and new
        // JsonElement defaults.
        return new List<ToolInfoDto> { counterfortDto, beamDto };
    }

    /// <summary>
    /// Turns a double into a standalone JSON number element by formatting it and parsing the text.
    /// For example, 0.7 becomes "0.7" and 4200.0 becomes "4200", which still parses as a Number
    /// element. NaN or infinity give text that is not valid JSON, so JsonDocument.Parse throws.
    /// </summary>
    internal static System.Text.Json.JsonElement JsonNumber(double v)
    {
        // The invariant culture keeps the decimal point as "." everywhere. A culture that writes
        // 0,7 would produce text that is not a valid JSON number.
        using var d = System.Text.Json.JsonDocument.Parse(v.ToString("G", CultureInfo.InvariantCulture));
        // Clone copies the element out of the pooled document, so the returned value stays valid
        // after the using declaration disposes that document.
        return d.RootElement.Clone();
    }

    /// <summary>
    /// Integer version of JsonNumber. An int always formats as valid JSON, for example 4 as "4" and
    /// -3 as "-3".
    /// </summary>
    internal static System.Text.Json.JsonElement JsonInteger(int v)
    {
        // The invariant culture keeps the minus sign as a plain ASCII hyphen in any UI culture.
        using var d = System.Text.Json.JsonDocument.Parse(v.ToString(CultureInfo.InvariantCulture));
        // Cloning detaches the element from the document that is disposed when the method returns.
        return d.RootElement.Clone();
    }

    /// <summary>
    /// Builds a JSON string element whose value is exactly the given text.
    /// </summary>
    internal static System.Text.Json.JsonElement JsonString(string s)
    {
        // The serializer adds the quotes and escapes the text into a valid JSON string literal,
        // and parsing decodes those escapes back. Parsing raw text directly would fail, because
        // unquoted text is not JSON.
        using var d = System.Text.Json.JsonDocument.Parse(JsonSerializer.Serialize(s));
        // Clone keeps the element usable after the parsed document is disposed.
        return d.RootElement.Clone();
    }

    /// <summary>
    /// Creates a numeric input whose default is stored through JsonNumber. help, group and advanced
    /// are optional and default to empty text, no group and false, which is how most fields above
    /// are declared.
    /// </summary>
    internal static HydroStudio.Contracts.ToolFieldDto NumberField(string key, string label, string unit, double def, string help = "", string group = "", bool advanced = false)
        => new() { Key = key, Label = label, Unit = unit, Kind = "number", Default = JsonNumber(def), Help = help, Group = group, Advanced = advanced };

    /// <summary>
    /// Like NumberField, but with Kind "integer", a fixed empty unit and a default built with
    /// JsonInteger. Counts such as ribs and rib_bars use it, so their defaults are JSON integers.
    /// </summary>
    internal static HydroStudio.Contracts.ToolFieldDto IntegerField(string key, string label, int def, string help = "", string group = "", bool advanced = false)
        => new() { Key = key, Label = label, Unit = "", Kind = "integer", Default = JsonInteger(def), Help = help, Group = group, Advanced = advanced };

    /// <summary>
    /// Creates a select field with Kind "choice" whose default is a JSON string. The default should
    /// be one of the option Values, as "D16" is in the main-bar list, and the card's pickers bind
    /// to these keys.
    /// </summary>
    internal static HydroStudio.Contracts.ToolFieldDto ChoiceField(string key, string label, string def, List<HydroStudio.Contracts.ToolChoiceDto> opts, string help = "", string group = "", bool advanced = false)
        => new() { Key = key, Label = label, Unit = "", Kind = "choice", Default = JsonString(def), Choices = opts, Help = help, Group = group, Advanced = advanced };

    // ------------------------------------------------------------ module spec records

    internal sealed record ModuleSpec(
        string ToolName,
        string BadgeTitle,
        string MomentTabLabel,
        string SketchTip,
        string RebarTip,
        string MomentTip,
        string? CompanionToolName,
        string? CompanionButtonLabel,
        ChoiceControlSpec[] Choices,
        SliderControlSpec[] Sliders,
        MetricChipSpec[] Chips);

    /// <summary>
    /// One picker DataGrid. <paramref name="FieldKey"/> is a select field of the module.
    /// </summary>
    internal sealed record ChoiceControlSpec(string FieldKey, string Label);

    /// <summary>
    /// One slider (+ number box). <paramref name="AutoBelowThreshold"/> ⇒ slider values at or
    /// below it emit <paramref name="AutoDisplayText"/> as the text and send no value (module
    /// default); <c>&lt; 0</c> disables the mechanism and always emits the number.
    /// </summary>
    internal sealed record SliderControlSpec(
        string FieldKey,
        string Label,
        string Unit,
        double Min,
        double Max,
        double Step,
        double AutoBelowThreshold,
        string AutoDisplayText,
        bool IsInteger,
        string Tooltip);

    /// <summary>One header metric chip; <paramref name="IsUtilization"/> picks the color rule
    /// (utilization = the traffic-light one, unit values neutral).
    /// Contract: when <paramref name="UnitSuffix"/> is "mm", <paramref name="OutputKey"/> must
    /// be a field name emitted in mm (no ×1000).</summary>
    internal sealed record MetricChipSpec(
        string OutputKey,
        string Label,
        bool IsUtilization,
        string? UnitSuffix,
        int Decimals,
        string? SecondaryValueKey = null,
        string? SecondaryUnit = null);
}
