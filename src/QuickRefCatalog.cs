/*
 * Supplies lists of typical engineering values with Chinese, English and Japanese labels, notes
 * and source texts, and picks the list that fits a given parameter. The lists cover roughness,
 * runoff, friction, concrete and rebar strengths, hydraulic coefficients and soil properties.
 * Resolve takes a dotted parameter path and a unit and uses the last path segment as the key. It
 * tests that key in a fixed order, and where a key such as n or c could mean different quantities,
 * it also checks the whole path and the unit. The first match wins. Most lists are static
 * QuickRefCategory instances built once and shared. The soil lists are rebuilt on each call from
 * one preset table, and each soil option also carries the full γ, γsat, c', φ' set in SoilGroup,
 * so a caller can apply the whole group at once. QuickRefCategory and QuickRefOption keep all
 * three language texts and pick the displayed one through UiI18n.Pick when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HydroStudio
{
    /// <summary>
    /// Every fixed list is a static readonly field, so it is built once during type initialization
    /// and each matching Resolve call returns that same instance. The soil lists are the exception:
    /// BuildSoilCategory rebuilds them per call. Field initializers run top to bottom.
    /// SoilPresetsRaw is declared below the fixed lists, so it would still be null if one of those
    /// initializers ever called BuildSoilCategory.
    /// </summary>
    internal static class QuickRefCatalog
    {
        /// <summary>
        /// These title constants are spliced only into the Chinese source citations, between 《 》
        /// brackets. The English and Japanese citations spell the same titles as literals, so
        /// renaming a constant leaves those two texts unchanged.
        /// </summary>
        private const string SwcRegs = "水土保持技術規範"; // Soil and Water Conservation Technical Regulations
        private const string SwcHandbook = "水土保持手冊";   // Soil and Water Conservation Handbook
        private const string UrbanRoadCode = "市區道路及附屬工程設計規範"; // Design Code for Urban Roads and Ancillary Works
        private const string ConcreteCode = "混凝土結構設計規範";   // Design Code for Concrete Structures
        private const string FoundationCode = "建築物基礎構造設計規範"; // Building Foundation Structure Design Code
        private const string HighwayDrainCode = "公路排水設計規範";  // Highway Drainage Design Code

        // -----------------------------------------------------------------
        // Drainage and friction coefficients
        // -----------------------------------------------------------------

        
        public static readonly QuickRefCategory ManningN = new QuickRefCategory(
            "manning_n", 
            "曼寧粗糙係數 n", 
            "Manning's roughness coefficient n", 
            "マニングの粗度係数 n",
            "農村水保署《水土保持技術規範》及《水土保持手冊》工程篇排水章節／HEC-22 表 4-3",
            "Agency of Rural Development and Soil and Water Conservation: Soil and Water Conservation Technical Regulations (水土保持技術規範) and Soil and Water Conservation Handbook (水土保持手冊), Engineering volume, drainage chapters / HEC-22 Table 4-3",
            "農村発展及水土保持署『水土保持技術規範』および『水土保持手冊』工程篇 排水章／HEC-22 表 4-3",
            false,
            new[]
            {
                new QuickRefOption("PVC／HDPE 塑膠光滑管", "PVC/HDPE smooth plastic pipe", "PVC・HDPE 平滑プラスチック管", 0.010, "管壁光滑無接縫塑膠管渠", "Smooth seamless plastic pipe", "管壁が平滑で継目のないプラスチック管"),
                new QuickRefOption("離心法鋼筋混凝土管（RCP）", "Centrifugally cast reinforced concrete pipe (RCP)", "遠心力鉄筋コンクリート管（RCP）", 0.013, "下水道及涵管標準預鑄混凝土管", "Standard precast concrete pipe for sewers and culverts", "下水道・カルバート用の標準プレキャストコンクリート管"),
                new QuickRefOption("預鑄 U 型溝／混凝土版襯砌", "Precast U-ditch / concrete slab lining", "プレキャスト U 形側溝・コンクリート版ライニング", 0.014, "工廠預鑄表面平整排水溝", "Factory-precast ditch with a smooth surface", "工場製で表面が平滑な排水路"),
                new QuickRefOption("場鑄混凝土溝渠（木模／鋼模整平）", "Cast-in-place concrete channel (timber/steel formwork, finished)", "現場打ちコンクリート水路（木製・鋼製型枠仕上げ）", 0.015, "一般水保場鑄 RC 矩形溝／梯形溝常用設計值", "Typical design value for cast-in-place RC rectangular/trapezoidal SWC ditches", "一般的な水土保持の現場打ち RC 矩形・台形水路の常用設計値"),
                new QuickRefOption("瀝青混凝土路面邊溝", "Asphalt concrete road gutter", "アスファルト舗装の路肩側溝", 0.016, "市區道路瀝青鋪面街溝（HEC-22）", "Asphalt street gutter on urban roads (HEC-22)", "市街地道路のアスファルト舗装街渠（HEC-22）"),
                new QuickRefOption("漿砌卵石／塊石排水溝", "Mortared cobble/rubble masonry ditch", "練石積み（玉石・割石）排水路", 0.025, "水泥砂漿勾縫砌石護岸或溝渠", "Cement-mortar-jointed stone masonry revetment or ditch", "セメントモルタル目地の石積み護岸または水路"),
                new QuickRefOption("天然土質水路（平順無雜木）", "Natural earth channel (smooth, no brush)", "素掘りの土水路（平滑・雑木なし）", 0.030, "規則開挖土渠", "Regularly excavated earth channel", "整形掘削した土水路"),
                new QuickRefOption("乾砌塊石／蛇籠／石籠護岸溝", "Dry rubble masonry / gabion-lined ditch", "空石積み・蛇かご・ふとんかご護岸水路", 0.032, "孔隙多孔近自然砌石或箱型石籠", "Porous, near-natural stone masonry or box gabions", "空隙の多い近自然型の石積みまたはふとんかご"),
                new QuickRefOption("植生草皮淺溝（維護良好）", "Vegetated grass swale (well maintained)", "植生芝の浅い水路（維持管理良好）", 0.035, "草溝及生態滯洪邊坡導水路", "Grass swales and slope conveyance channels for ecological detention", "芝の水路および生態型調整池の法面導水路"),
                new QuickRefOption("天然山溪河道（多卵礫石與轉折）", "Natural mountain stream (many cobbles and bends)", "自然の山地渓流（玉石・礫が多く屈曲あり）", 0.045, "野溪治理與防砂壩上下游天然河床", "Natural streambed for torrent control and upstream/downstream of check dams", "渓流整備および砂防堰堤上下流の自然河床"),
            });

        /// <summary>
        /// Rational-method runoff coefficients, listed from 0.95 down to 0.35. Each note keeps the
        /// range the chosen value stands for; for example, the undeveloped hills or forest option
        /// uses 0.60 from a 0.50–0.75 range. Resolve returns this list for the c_pre, c_dev or
        /// c_post style keys, and for a bare c with no unit under a drainage-style path.
        /// </summary>
        public static readonly QuickRefCategory RunoffC = new QuickRefCategory(
            "runoff_c",
            "合理化公式逕流係數 C",
            "Rational method runoff coefficient C",
            "合理式の流出係数 C",
            "《" + SwcRegs + "》第 18 條及內政部《" + UrbanRoadCode + "》",
            "Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 18, and Ministry of the Interior Design Code for Urban Roads and Ancillary Works (市區道路及附屬工程設計規範)",
            "『水土保持技術規範』第 18 条および内政部『市區道路及附屬工程設計規範』",
            false,
            new[]
            {
                new QuickRefOption(
                    "開發整地後：陡峻山地／高度不透水區",
                    "After development grading: steep mountain land / highly impervious area",
                    "開発整地後：急峻な山地・高不浸透域",
                    0.95,
                    "水保技術規範第 18 條開發後上限區（0.90～0.95）",
                    "Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 18: post-development upper range (0.90–0.95)",
                    "『水土保持技術規範』第 18 条 開発後の上限区分（0.90～0.95）"),
                new QuickRefOption(
                    "屋頂、混凝土／瀝青不透水鋪面",
                    "Roofs, concrete/asphalt impervious paving",
                    "屋根、コンクリート・アスファルトの不浸透舗装",
                    0.90,
                    "高度不透水人工鋪面與丘陵整地區（0.85～0.95）",
                    "Highly impervious artificial paving and graded hillside areas (0.85–0.95)",
                    "高不浸透の人工舗装および丘陵地の整地区域（0.85～0.95）"),
                new QuickRefOption(
                    "開發整地後：平坦耕地或施工裸露面",
                    "After development grading: flat farmland or bare construction surface",
                    "開発整地後：平坦な耕地または施工中の裸地",
                    0.85,
                    "平坦整地區（0.85）或施工臨時滯洪設計（0.80～1.00）",
                    "Flat graded area (0.85) or temporary detention design during construction (0.80–1.00)",
                    "平坦な整地区域（0.85）または施工中の仮設調整池の設計（0.80～1.00）"),
                new QuickRefOption(
                    "無開發：山嶺區／陡坡林地",
                    "Undeveloped: mountain ridge / steep forest land",
                    "未開発：山地・急傾斜の林地",
                    0.75,
                    "水保第 18 條山嶺區無開發（0.70～0.80）",
                    "Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 18: undeveloped mountain area (0.70–0.80)",
                    "『水土保持技術規範』第 18 条 未開発の山地（0.70～0.80）"),
                new QuickRefOption(
                    "透水鋪面／連鎖磚停車場",
                    "Permeable paving / interlocking-block parking lot",
                    "透水性舗装・インターロッキングブロック駐車場",
                    0.65,
                    "具基底級配儲水層之半透水鋪面",
                    "Semi-permeable paving with a graded-aggregate storage base",
                    "粒調材の貯留路盤を有する半透水性舗装"),
                new QuickRefOption(
                    "無開發：丘陵地或森林",
                    "Undeveloped: hills or forest",
                    "未開発：丘陵地または森林",
                    0.60,
                    "水保第 18 條丘陵地或森林無開發（0.50～0.75）",
                    "Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 18: undeveloped hills or forest (0.50–0.75)",
                    "『水土保持技術規範』第 18 条 未開発の丘陵地・森林（0.50～0.75）"),
                new QuickRefOption(
                    "無開發：平坦耕地／農地果園",
                    "Undeveloped: flat farmland / orchards",
                    "未開発：平坦な耕地・農地・果樹園",
                    0.50,
                    "水保第 18 條平坦耕地無開發（0.45～0.60）",
                    "Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 18: undeveloped flat farmland (0.45–0.60)",
                    "『水土保持技術規範』第 18 条 未開発の平坦な耕地（0.45～0.60）"),
                new QuickRefOption(
                    "平緩草地／都市公園綠地",
                    "Gentle grassland / urban park green space",
                    "緩やかな草地・都市公園緑地",
                    0.35,
                    "市區道路排水規範植生綠地開放空間（0.30～0.45）",
                    "Vegetated open space per the urban road drainage code (0.30–0.45)",
                    "市街地道路排水基準の植生緑地・オープンスペース（0.30～0.45）"),
            });

        /// <summary>
        /// Dimensionless base friction coefficients μ, ordered from 0.70 for clean bedrock down to
        /// 0.30 for soft clay. Each note carries the range the value was taken from. Any key named
        /// mu, base_friction, friction_coeff or mu_base maps here, whatever the path or unit.
        /// </summary>
        public static readonly QuickRefCategory BaseFriction = new QuickRefCategory(
            "base_friction",
            "結構基底摩擦係數 μ",
            "Base friction coefficient μ",
            "構造物底面の摩擦係数 μ",
            "《" + SwcHandbook + "》工程篇表 2-1-6（混凝土結構底面與基礎材料摩擦係數）",
            "Soil and Water Conservation Handbook (水土保持手冊), Engineering volume, Table 2-1-6 (friction coefficients between concrete bases and foundation materials)",
            "『水土保持手冊』工程篇 表 2-1-6（コンクリート構造物底面と基礎材料との摩擦係数）",
            false,
            new[]
            {
                new QuickRefOption(
                    "堅硬無風化基岩（粗糙接觸面）",
                    "Hard unweathered bedrock (rough contact)",
                    "硬質な未風化岩盤（粗い接触面）",
                    0.70,
                    "岩盤清理乾淨直接澆置混凝土",
                    "Concrete cast directly on cleaned rock",
                    "清掃した岩盤上に直接コンクリートを打設"),
                new QuickRefOption(
                    "密實卵礫石層／級配碎石墊層",
                    "Dense cobble-gravel / graded crushed-stone bedding",
                    "締まった玉石・礫層／粒調砕石の基礎材",
                    0.55,
                    "GW/GP 卵礫石層或夯實碎石級配（0.55～0.60）",
                    "GW/GP cobble-gravel or compacted graded crushed stone (0.55–0.60)",
                    "GW/GP の玉石・礫層または締め固めた粒調砕石（0.55～0.60）"),
                new QuickRefOption(
                    "無黏性中密～密實乾砂土層",
                    "Cohesionless medium-dense to dense dry sand",
                    "非粘性の中密～密な乾燥砂層",
                    0.50,
                    "排水良好砂質基礎（0.45～0.55）",
                    "Well-drained sandy foundation (0.45–0.55)",
                    "排水良好な砂質基礎（0.45～0.55）"),
                new QuickRefOption(
                    "粉土質砂／砂與黏土混合物（SM/ML）",
                    "Silty sand / sand-clay mixture (SM/ML)",
                    "シルト質砂・砂と粘土の混合土（SM/ML）",
                    0.45,
                    "含細粒料之砂粉土基礎（0.40～0.50）",
                    "Sandy-silty foundation with fines (0.40–0.50)",
                    "細粒分を含む砂・シルト基礎（0.40～0.50）"),
                new QuickRefOption(
                    "中等堅實黏土（設底版排水）",
                    "Medium-stiff clay (with base drainage)",
                    "中位の硬さの粘土（底版排水あり）",
                    0.40,
                    "黏性土壤基礎常用保守設計值（0.35～0.45）",
                    "Common conservative design value for cohesive soil foundations (0.35–0.45)",
                    "粘性土基礎の一般的な安全側設計値（0.35～0.45）"),
                new QuickRefOption(
                    "軟弱黏土或被圍濕細砂",
                    "Soft clay or confined wet fine sand",
                    "軟弱粘土または拘束された湿潤細砂",
                    0.30,
                    "建議增設止滑榫或基礎改良（0.30～0.35）",
                    "Consider adding a shear key or foundation improvement (0.30–0.35)",
                    "突起（シアキー）の追加または基礎地盤の改良を推奨（0.30～0.35）"),
            });

        // -----------------------------------------------------------------
        // Concrete & Steel structural properties
        // -----------------------------------------------------------------
        
        public static readonly QuickRefCategory ConcreteFc = new QuickRefCategory(
            "concrete_fc",
            "混凝土規定抗壓強度 f'c",
            "Specified concrete compressive strength f'c",
            "コンクリートの設計基準強度 f'c",
            "內政部《" + ConcreteCode + "》（112 年版）表 19.2.1.1 常用強度等級",
            "Ministry of the Interior Design Code for Concrete Structures (混凝土結構設計規範) (2023 edition), Table 19.2.1.1, common strength grades",
            "内政部『混凝土結構設計規範』（2023 年版）表 19.2.1.1 常用強度区分",
            false,
            new[]
            {
                new QuickRefOption(
                    "140 kgf/cm²（2,000 psi）",
                    "140 kgf/cm² (2,000 psi)",
                    "140 kgf/cm²（2,000 psi）",
                    140.0,
                    "PC 打底墊層、回填無筋混凝土",
                    "PC leveling course and unreinforced backfill concrete",
                    "均しコンクリート（PC）・無筋の埋戻しコンクリート"),
                new QuickRefOption(
                    "210 kgf/cm²（3,000 psi）",
                    "210 kgf/cm² (3,000 psi)",
                    "210 kgf/cm²（3,000 psi）",
                    210.0,
                    "一般水保排水溝、重力式／懸臂式擋土牆標準等級",
                    "Standard grade for typical SWC ditches and gravity/cantilever retaining walls",
                    "一般的な水土保持排水路、重力式・片持ち式擁壁の標準強度"),
                new QuickRefOption(
                    "245 kgf/cm²（3,500 psi）",
                    "245 kgf/cm² (3,500 psi)",
                    "245 kgf/cm²（3,500 psi）",
                    245.0,
                    "滯洪池池壁、箱涵及防砂壩主體常用",
                    "Common for detention pond walls, box culverts and check dam bodies",
                    "調整池の側壁、ボックスカルバート、砂防堰堤本体に常用"),
                new QuickRefOption(
                    "280 kgf/cm²（4,000 psi）",
                    "280 kgf/cm² (4,000 psi)",
                    "280 kgf/cm²（4,000 psi）",
                    280.0,
                    "重要高擋土牆、基樁、地下連續壁常用",
                    "Common for important tall retaining walls, piles and diaphragm walls",
                    "重要な高擁壁、杭、地中連続壁に常用"),
                new QuickRefOption(
                    "350 kgf/cm²（5,000 psi）",
                    "350 kgf/cm² (5,000 psi)",
                    "350 kgf/cm²（5,000 psi）",
                    350.0,
                    "高抗沖磨溢洪口或高載重預力結構",
                    "High abrasion-resistant spillways or heavily loaded prestressed structures",
                    "耐摩耗性が求められる余水吐や高荷重のプレストレスト構造"),
            });

        /// <summary>
        /// Rebar yield strengths in kgf/cm², the same unit as ConcreteFc; the two values are 2800
        /// and 4200. Keys fy and fyt and their _kgf_cm2 forms all resolve here, so fyt fields get
        /// the same two grades as fy fields.
        /// </summary>
        public static readonly QuickRefCategory RebarFy = new QuickRefCategory(
            "rebar_fy",
            "鋼筋規定降伏強度 fy",
            "Specified rebar yield strength fy",
            "鉄筋の規格降伏強度 fy",
            "CNS 560 鋼筋混凝土用鋼筋（竹節鋼筋）",
            "CNS 560 Steel bars for concrete reinforcement (deformed bars)",
            "CNS 560 鉄筋コンクリート用棒鋼（異形棒鋼）",
            false,
            new[]
            {
                new QuickRefOption(
                    "SD280W（fy = 2,800 kgf/cm²）",
                    "SD280W (fy = 2,800 kgf/cm²)",
                    "SD280W（fy = 2,800 kgf/cm²）",
                    2800.0,
                    "D10～D16（#3～#5）箍筋與溫度筋常用",
                    "Common for D10–D16 (#3–#5) stirrups and temperature bars",
                    "D10～D16（#3～#5）のスターラップ・温度鉄筋に常用"),
                new QuickRefOption(
                    "SD420W（fy = 4,200 kgf/cm²）",
                    "SD420W (fy = 4,200 kgf/cm²)",
                    "SD420W（fy = 4,200 kgf/cm²）",
                    4200.0,
                    "D16（#5）以上主筋標準耐震可銲鋼筋",
                    "Standard seismic weldable main bars, D16 (#5) and larger",
                    "D16（#5）以上の主鉄筋に用いる標準の耐震・溶接可能鉄筋"),
            });

        /// <summary>
        /// Values are stored in kN/m³ while the notes quote tf/m³. Each value is the tf/m³ figure
        /// times about 9.81, e.g. 2.50 × 9.81 ≈ 24.5 and 2.30 × 9.81 ≈ 22.6. The gabion option is
        /// lower, at 17.5, because its note nets out about 30% voids.
        /// </summary>
        public static readonly QuickRefCategory UnitWeightConcrete = new QuickRefCategory(
            "unit_weight_concrete",
            "圬工與混凝土單位重 γc",
            "Unit weight of masonry and concrete γc",
            "石積み・コンクリートの単位体積重量 γc",
            "《" + SwcHandbook + "》工程篇 §2.1／《" + ConcreteCode + "》",
            "Soil and Water Conservation Handbook (水土保持手冊), Engineering volume §2.1 / Design Code for Concrete Structures (混凝土結構設計規範)",
            "『水土保持手冊』工程篇 §2.1／『混凝土結構設計規範』",
            false,
            new[]
            {
                new QuickRefOption(
                    "鋼筋混凝土（RC，高配筋）",
                    "Reinforced concrete (RC, heavily reinforced)",
                    "鉄筋コンクリート（RC、高鉄筋比）",
                    24.5,
                    "約 2.50 tf/m³（24.5 kN/m³）",
                    "About 2.50 tf/m³ (24.5 kN/m³)",
                    "約 2.50 tf/m³（24.5 kN/m³）"),
                new QuickRefOption(
                    "一般鋼筋混凝土（RC）",
                    "Ordinary reinforced concrete (RC)",
                    "一般的な鉄筋コンクリート（RC）",
                    23.5,
                    "約 2.40 tf/m³（23.5 kN/m³）",
                    "About 2.40 tf/m³ (23.5 kN/m³)",
                    "約 2.40 tf/m³（23.5 kN/m³）"),
                new QuickRefOption(
                    "無筋巨積混凝土（PC）",
                    "Plain mass concrete (PC)",
                    "無筋マスコンクリート（PC）",
                    22.6,
                    "約 2.30 tf/m³（22.6 kN/m³）",
                    "About 2.30 tf/m³ (22.6 kN/m³)",
                    "約 2.30 tf/m³（22.6 kN/m³）"),
                new QuickRefOption(
                    "漿砌塊石／卵石圬工",
                    "Mortared rubble/cobble masonry",
                    "練石積み（割石・玉石）",
                    21.6,
                    "約 2.20 tf/m³",
                    "About 2.20 tf/m³",
                    "約 2.20 tf/m³"),
                new QuickRefOption(
                    "箱型石籠／蛇籠（扣除孔隙率）",
                    "Box gabions / gabions (net of porosity)",
                    "ふとんかご・蛇かご（空隙率控除後）",
                    17.5,
                    "孔隙率約 30% 之乾砌卵石籠體",
                    "Dry-filled cobble gabion with about 30% porosity",
                    "空隙率約 30% の玉石詰めかご"),
            });

        // -----------------------------------------------------------------
        // Hydraulics & Coefficients (水工與常數)
        // -----------------------------------------------------------------
        
        public static readonly QuickRefCategory OrificeCd = new QuickRefCategory(
            "orifice_cd",
            "孔口流量係數 Cd",
            "Orifice discharge coefficient Cd",
            "オリフィスの流量係数 Cd",
            "《" + SwcHandbook + "》工程篇滯洪沉砂章節及水力學常用孔口試驗值",
            "Soil and Water Conservation Handbook (水土保持手冊), Engineering volume, detention and sediment basin chapters, and common experimental orifice values in hydraulics",
            "『水土保持手冊』工程篇 調整池・沈砂池章および水理学で常用されるオリフィスの実験値",
            false,
            new[]
            {
                new QuickRefOption(
                    "銳緣薄壁圓孔／方孔（標準設計）",
                    "Sharp-edged thin-plate circular/square orifice (standard design)",
                    "刃形薄壁の円形・角形オリフィス（標準設計）",
                    0.60,
                    "滯洪池放流孔口最常用保守設計值（0.60～0.62）",
                    "Most common conservative design value for detention pond outlet orifices (0.60–0.62)",
                    "調整池放流孔で最も一般的な安全側設計値（0.60～0.62）"),
                new QuickRefOption(
                    "厚壁短管放流口（管長約 2～3D）",
                    "Thick-wall short-tube outlet (length about 2–3D)",
                    "厚肉短管の放流口（管長 約 2～3D）",
                    0.75,
                    "穿牆 RC 短管滿流出口（0.72～0.78）",
                    "RC short tube through a wall, flowing full (0.72–0.78)",
                    "壁を貫通する RC 短管の満流放流口（0.72～0.78）"),
                new QuickRefOption(
                    "圓弧倒角鐘形進口（Bell-mouth）",
                    "Rounded bell-mouth entrance",
                    "円弧面取りのベルマウス呑口（Bell-mouth）",
                    0.82,
                    "進口邊緣圓順打磨減少收縮損失（0.80～0.85）",
                    "Rounded, smoothed entrance edge reduces contraction loss (0.80–0.85)",
                    "呑口縁を丸く滑らかに仕上げて縮流損失を低減（0.80～0.85）"),
            });

        /// <summary>
        /// SI coefficients for Q = Cw·L·H^1.5, so a value only fits lengths and heads in metres.
        /// For example, a broad-crested weir with Cw 1.70, L = 2 m and H = 0.5 m gives 1.70 × 2 ×
        /// 0.354 ≈ 1.20 m³/s. The options are not sorted by value; 1.84 comes before 1.77.
        /// </summary>
        public static readonly QuickRefCategory WeirCw = new QuickRefCategory(
            "weir_cw",
            "溢流堰流量係數 Cw（SI：m^0.5/s）",
            "Weir discharge coefficient Cw (SI: m^0.5/s)",
            "越流堰の流量係数 Cw（SI：m^0.5/s）",
            "《" + SwcHandbook + "》工程篇溢洪口及水工設計常用公式 Q = Cw·L·H^1.5",
            "Soil and Water Conservation Handbook (水土保持手冊), Engineering volume, spillways and the common hydraulic design formula Q = Cw·L·H^1.5",
            "『水土保持手冊』工程篇 余水吐および水工設計の常用式 Q = Cw·L·H^1.5",
            false,
            new[]
            {
                new QuickRefOption(
                    "寬頂堰（Broad-crested weir）",
                    "Broad-crested weir",
                    "広頂堰（Broad-crested weir）",
                    1.70,
                    "混凝土厚頂緊急溢洪口常用（1.65～1.77）",
                    "Common for thick-crested concrete emergency spillways (1.65–1.77)",
                    "コンクリート厚頂の非常用余水吐に常用（1.65～1.77）"),
                new QuickRefOption(
                    "標準矩形銳緣堰（Sharp-crested）",
                    "Standard rectangular sharp-crested weir",
                    "標準の矩形刃形堰（Sharp-crested）",
                    1.84,
                    "薄板銳緣堰頂無束縮標準值",
                    "Standard value for a thin-plate sharp crest without end contractions",
                    "薄板刃形堰・端収縮なしの標準値"),
                new QuickRefOption(
                    "自由跌水入口／防砂壩溢洪口",
                    "Free-overfall entrance / check dam spillway notch",
                    "自由越流の呑口・砂防堰堤の水通し",
                    1.77,
                    "水保手冊梯形溢洪口與直線入口常用（1.75～1.80）",
                    "Common in the Soil and Water Conservation Handbook (水土保持手冊) for trapezoidal spillways and straight entrances (1.75–1.80)",
                    "『水土保持手冊』の台形余水吐・直線呑口に常用（1.75～1.80）"),
                new QuickRefOption(
                    "圓弧／駝峰溢流堰頂（Ogee）",
                    "Ogee (curved) spillway crest",
                    "円弧・オージー形の越流頂（Ogee）",
                    2.05,
                    "流線型溢流壩頂高效率斷面（1.95～2.15）",
                    "High-efficiency streamlined overflow dam crest (1.95–2.15)",
                    "流線形の高効率越流頂断面（1.95～2.15）"),
            });

        /// <summary>
        /// Entrance loss coefficients from 0.20 to 0.90. Two options share 0.20, so a stored value
        /// alone cannot tell which of them was picked; only the label can.
        /// </summary>
        public static readonly QuickRefCategory CulvertKe = new QuickRefCategory(
            "culvert_ke",
            "涵洞進口損失係數 Ke",
            "Culvert entrance loss coefficient Ke",
            "カルバート呑口損失係数 Ke",
            "FHWA HDS-5 Table C.2／交通部《" + HighwayDrainCode + "》附錄 O",
            "FHWA HDS-5 Table C.2 / Ministry of Transportation and Communications Highway Drainage Design Code (公路排水設計規範), Appendix O",
            "FHWA HDS-5 Table C.2／交通部『公路排水設計規範』付録 O",
            false,
            new[]
            {
                new QuickRefOption(
                    "翼牆喇叭口且頂緣斜角（Beveled）",
                    "Flared wingwalls with beveled top edge",
                    "ウイング付きラッパ形・上縁面取り（Beveled）",
                    0.20,
                    "水力效率最佳之漸變進口",
                    "Transition entrance with the best hydraulic efficiency",
                    "水理効率が最も高い漸拡形の呑口"),
                new QuickRefOption(
                    "混凝土箱涵／RCP 承口端接頭牆",
                    "Concrete box / RCP socket end with headwall",
                    "コンクリートボックス・RCP 受口端＋頭壁",
                    0.20,
                    "承口溝槽端與端牆齊平（Groove end with headwall）",
                    "Groove end flush with the headwall",
                    "受口（溝付き端）を頭壁と面一に設置（Groove end with headwall）"),
                new QuickRefOption(
                    "端牆方緣進口（Square edge in headwall）",
                    "Square edge in headwall",
                    "頭壁付き角端の呑口（Square edge in headwall）",
                    0.50,
                    "一般道路箱涵及管涵最常見標準端牆",
                    "Most common standard headwall for road box and pipe culverts",
                    "一般道路のボックス・パイプカルバートで最も一般的な標準頭壁"),
                new QuickRefOption(
                    "無端牆斜切配合邊坡（Mitered）",
                    "Mitered to conform to the slope, no headwall",
                    "頭壁なし・法面に合わせた斜め切り（Mitered）",
                    0.70,
                    "涵管口配合路堤邊坡斜切",
                    "Pipe end cut at an angle to match the embankment slope",
                    "管端を盛土法面に合わせて斜めに切断"),
                new QuickRefOption(
                    "涵管突出填土邊坡（Projecting）",
                    "Projecting from fill",
                    "盛土法面から突出（Projecting）",
                    0.90,
                    "薄壁管端直接突出於路堤外，進口損失最大",
                    "Thin-walled pipe end projecting from the embankment; highest entrance loss",
                    "薄肉管端が盛土から突出し、呑口損失が最大"),
            });

        // -----------------------------------------------------------------
        // Piles, riprap, SPT and infiltration parameters
        // -----------------------------------------------------------------
        
        public static readonly QuickRefCategory ConcreteEc = new QuickRefCategory(
            "concrete_ec",
            "混凝土彈性模數 Ec (MPa)",
            "Concrete modulus of elasticity Ec (MPa)",
            "コンクリートの弾性係数 Ec (MPa)",
            "《" + ConcreteCode + "》Ec ≈ 15,000√f'c (kgf/cm²) 換算為 MPa",
            "Design Code for Concrete Structures (混凝土結構設計規範): Ec ≈ 15,000√f'c (kgf/cm²), converted to MPa",
            "『混凝土結構設計規範』Ec ≈ 15,000√f'c (kgf/cm²) を MPa に換算",
            false,
            new[]
            {
                new QuickRefOption(
                    "f'c = 210 kgf/cm²（Ec ≈ 21,300 MPa）",
                    "f'c = 210 kgf/cm² (Ec ≈ 21,300 MPa)",
                    "f'c = 210 kgf/cm²（Ec ≈ 21,300 MPa）",
                    21300.0,
                    "一般場鑄基樁常用混凝土強度",
                    "Common concrete strength for ordinary cast-in-place piles",
                    "一般的な場所打ち杭のコンクリート強度"),
                new QuickRefOption(
                    "f'c = 245 kgf/cm²（Ec ≈ 23,000 MPa）",
                    "f'c = 245 kgf/cm² (Ec ≈ 23,000 MPa)",
                    "f'c = 245 kgf/cm²（Ec ≈ 23,000 MPa）",
                    23000.0,
                    "中等強度場鑄基樁",
                    "Medium-strength cast-in-place piles",
                    "中程度の強度の場所打ち杭"),
                new QuickRefOption(
                    "f'c = 280 kgf/cm²（Ec ≈ 24,600 MPa）",
                    "f'c = 280 kgf/cm² (Ec ≈ 24,600 MPa)",
                    "f'c = 280 kgf/cm²（Ec ≈ 24,600 MPa）",
                    24600.0,
                    "重要橋梁／建築鑽掘樁常用設計值",
                    "Common design value for bored piles of important bridges/buildings",
                    "重要な橋梁・建築物の場所打ち杭の常用設計値"),
                new QuickRefOption(
                    "f'c = 350 kgf/cm²（Ec ≈ 27,500 MPa）",
                    "f'c = 350 kgf/cm² (Ec ≈ 27,500 MPa)",
                    "f'c = 350 kgf/cm²（Ec ≈ 27,500 MPa）",
                    27500.0,
                    "高強度預鑄樁／基樁混凝土",
                    "High-strength precast pile / pile concrete",
                    "高強度の既製杭・杭用コンクリート"),
            });

        /// <summary>
        /// Dimensionless dry specific gravities of rock, from 2.55 to 2.80. Resolve offers this
        /// list only for an ss key whose path contains outlet_riprap, so an ss anywhere else gets
        /// no list.
        /// </summary>
        public static readonly QuickRefCategory StoneSs = new QuickRefCategory(
            "stone_ss",
            "拋石／塊石乾比重 Ss",
            "Riprap/rock dry specific gravity Ss",
            "捨石・割石の乾燥比重 Ss",
            "《" + SwcHandbook + "》護床工與常見母岩物理性質",
            "Soil and Water Conservation Handbook (水土保持手冊): bed protection works and physical properties of common parent rocks",
            "『水土保持手冊』護床工と一般的な母岩の物理的性質",
            false,
            new[]
            {
                new QuickRefOption(
                    "硬質砂岩／沉積岩塊石",
                    "Hard sandstone / sedimentary rock blocks",
                    "硬質砂岩・堆積岩の割石",
                    2.55,
                    "臺灣西部麓山帶常見砂岩塊石（2.50～2.60）",
                    "Sandstone blocks common in the western foothills of Taiwan (2.50–2.60)",
                    "台湾西部の麓山帯に多い砂岩の割石（2.50～2.60）"),
                new QuickRefOption(
                    "花崗岩／安山岩／石英岩",
                    "Granite / andesite / quartzite",
                    "花崗岩・安山岩・珪岩",
                    2.65,
                    "一般河床卵礫石與標準塊石設計基準值",
                    "Standard design value for typical riverbed cobbles and rock blocks",
                    "一般的な河床の玉石・礫および標準割石の設計基準値"),
                new QuickRefOption(
                    "玄武岩／變質硬岩",
                    "Basalt / hard metamorphic rock",
                    "玄武岩・硬質変成岩",
                    2.80,
                    "高比重抗沖刷拋石材料（2.75～2.90）",
                    "High-density scour-resistant riprap (2.75–2.90)",
                    "高比重で耐洗掘性の捨石材（2.75～2.90）"),
            });

        /// <summary>
        /// Energy ratios stored as percentages, so 72.0 means 72% rather than 0.72; a consumer
        /// expecting a fraction must divide by 100. Resolve matches er or er_pct only under
        /// liquefaction or borehole paths, or when the unit is %.
        /// </summary>
        public static readonly QuickRefCategory SptEr = new QuickRefCategory(
            "spt_er",
            "SPT 錘擊能量效率比 ER (%)",
            "SPT hammer energy ratio ER (%)",
            "SPT ハンマーエネルギー効率 ER (%)",
            "內政部《" + FoundationCode + "》（112 年版）液化評估章節",
            "Ministry of the Interior Building Foundation Structure Design Code (建築物基礎構造設計規範) (2023 edition), liquefaction assessment chapter",
            "内政部『建築物基礎構造設計規範』（2023 年版）液状化評価章",
            false,
            new[]
            {
                new QuickRefOption(
                    "傳統拉索式貓頭落錘（Rope & Cathead）",
                    "Traditional rope and cathead hammer",
                    "従来のロープ・キャットヘッド式落錘（Rope & Cathead）",
                    60.0,
                    "早期鑽探常用，N60 基準能量比（55%～60%）",
                    "Common in older borings; N60 reference energy ratio (55%–60%)",
                    "以前のボーリングで一般的、N60 の基準エネルギー比（55%～60%）"),
                new QuickRefOption(
                    "國內常用自動落錘／安全錘",
                    "Automatic / safety hammer commonly used in Taiwan",
                    "台湾で一般的な自動落下式・セーフティハンマー",
                    72.0,
                    "臺灣現行工程地質鑽探常見標定平均值（70%～75%）",
                    "Typical calibrated average in current geotechnical borings in Taiwan (70%–75%)",
                    "台湾の現行の地盤調査ボーリングにおける一般的な校正平均値（70%～75%）"),
                new QuickRefOption(
                    "高效率自動落錘（日本式自由落錘）",
                    "High-efficiency automatic hammer (Japanese free-fall type)",
                    "高効率自動落錘（日本式自由落下）",
                    78.0,
                    "高能量傳遞鑽具（78%～80%）",
                    "High energy-transfer drilling equipment (78%–80%)",
                    "高エネルギー伝達のボーリング機器（78%～80%）"),
            });

        /// <summary>
        /// Saturated conductivities in mm/h. The sand note's cm/s figure is the same number
        /// rescaled: 117.8 mm/h ÷ 10 ÷ 3600 ≈ 3.3×10⁻³ cm/s. The options follow a texture sequence
        /// rather than value order, so loam at 3.4 comes before silt loam at 6.5.
        /// </summary>
        public static readonly QuickRefCategory SoilKs = new QuickRefCategory(
            "soil_ks",
            "土壤飽和透水係數 Ks (mm/h)",
            "Saturated hydraulic conductivity Ks (mm/h)",
            "土の飽和透水係数 Ks (mm/h)",
            "Rawls et al. (1983) Green–Ampt 入滲參數參考表及《" + SwcHandbook + "》",
            "Rawls et al. (1983) Green–Ampt infiltration parameter table and Soil and Water Conservation Handbook (水土保持手冊)",
            "Rawls et al. (1983) Green–Ampt 浸透パラメータ表および『水土保持手冊』",
            false,
            new[]
            {
                new QuickRefOption(
                    "純砂土（Sand）",
                    "Sand",
                    "砂（Sand）",
                    117.8,
                    "高透水粗～中砂層（約 3.3×10⁻³ cm/s）",
                    "Highly permeable coarse to medium sand (about 3.3×10⁻³ cm/s)",
                    "透水性の高い粗砂～中砂層（約 3.3×10⁻³ cm/s）"),
                new QuickRefOption(
                    "壤質砂土（Loamy Sand）",
                    "Loamy sand",
                    "ローム質砂（Loamy Sand）",
                    29.9,
                    "砂質含量高之表土層",
                    "Topsoil with high sand content",
                    "砂分の多い表土層"),
                new QuickRefOption(
                    "砂質壤土（Sandy Loam）",
                    "Sandy loam",
                    "砂質ローム（Sandy Loam）",
                    10.9,
                    "常見山坡地風化砂質壤土",
                    "Weathered sandy loam common on hillslopes",
                    "山腹斜面に多い風化した砂質ローム"),
                new QuickRefOption(
                    "一般壤土（Loam）",
                    "Loam",
                    "ローム（Loam）",
                    3.4,
                    "中等透水壤土層",
                    "Moderately permeable loam",
                    "中程度の透水性のローム層"),
                new QuickRefOption(
                    "坋質壤土（Silt Loam）",
                    "Silt loam",
                    "シルト質ローム（Silt Loam）",
                    6.5,
                    "含粉土之坡地覆土層",
                    "Silty cover soil on slopes",
                    "シルトを含む斜面の被覆土層"),
                new QuickRefOption(
                    "黏質壤土（Clay Loam）",
                    "Clay loam",
                    "粘土質ローム（Clay Loam）",
                    1.0,
                    "低透水黏質壤土",
                    "Low-permeability clay loam",
                    "透水性の低い粘土質ローム"),
                new QuickRefOption(
                    "緊密黏土（Clay）",
                    "Dense clay",
                    "密な粘土（Clay）",
                    0.3,
                    "難透水緻密黏土層",
                    "Nearly impervious dense clay",
                    "ほぼ不透水の緻密な粘土層"),
            });

        // -----------------------------------------------------------------
        // Geotechnical Soil & Rock Material presets (Taiwan)
        // -----------------------------------------------------------------
        public static QuickRefCategory BuildSoilCategory(string targetComponent, string titleZh, string titleEn, string titleJa)
        {
            // Turns each soil preset into one option. The three labels show all four properties,
            // the option value is the one property named by targetComponent, and the SoilGroup
            // dictionary keeps all four so one pick can fill every related field. targetComponent
            // is compared case-sensitively with gamma, gamma_sat and c; anything else, including
            // phi, falls through to Phi. For example, target c on the stiff silty clay row gives
            // value 18.0, and its label reads γ=18, γsat=19.5, c'=18 kPa, φ'=24°, because whole
            // doubles print without a decimal part.
            var options = SoilPresetsRaw
                .Select(s => new QuickRefOption(
                    $"{s.ZhName}（γ={s.Gamma}, γsat={s.GammaSat}, c'={s.Cohesion} kPa, φ'={s.Phi}°）",
                    $"{s.EnName} (γ={s.Gamma}, γsat={s.GammaSat}, c'={s.Cohesion} kPa, φ'={s.Phi}°)",
                    $"{s.JaName}（γ={s.Gamma}, γsat={s.GammaSat}, c'={s.Cohesion} kPa, φ'={s.Phi}°）",
                    targetComponent == "gamma" ? s.Gamma
                        : targetComponent == "gamma_sat" ? s.GammaSat
                        : targetComponent == "c" ? s.Cohesion
                        : s.Phi,
                    s.ZhNote,
                    s.EnNote,
                    s.JaNote,
                    new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["gamma"] = s.Gamma,
                        ["gamma_sat"] = s.GammaSat,
                        ["c"] = s.Cohesion,
                        ["phi"] = s.Phi,
                    }))
                .ToArray();

            // The key is soil_ plus the target, e.g. soil_c or soil_gamma_sat. isSoilPreset is
            // true only here, which marks the options as carrying SoilGroup. All four soil lists
            // share one source text warning that the values are for preliminary trial calculations
            // only. A new category and new options are built on every call, so two resolves of the
            // same soil path return different instances, unlike the fixed lists above.
            return new QuickRefCategory(
                "soil_" + targetComponent,
                titleZh,
                titleEn,
                titleJa,
                "大地工程經驗參考範圍（⚠ 僅供初步試算，正式送審須依工址地質鑽探與室內力學試驗報告）",
                "Empirical geotechnical reference ranges (⚠ for preliminary trial calculations only; submissions for review must be based on site borings and laboratory test reports)",
                "地盤工学の経験的な参考範囲（⚠ 概略試算専用。審査提出には現地ボーリング調査と室内力学試験の報告書に基づく値が必要です）",
                true,
                options);
        }

        /// <summary>
        /// Soil and weak-rock presets, one tuple per material. Each holds unit weight γ and
        /// saturated unit weight γsat in kN/m³, effective cohesion c' in kPa, effective friction
        /// angle φ' in degrees, and notes in three languages. Row order here is the option order in
        /// every soil list. In each row γsat is greater than γ, e.g. 22.0 against 20.5 for the
        /// gravel.
        /// </summary>
        private static readonly (string ZhName, string EnName, string JaName, double Gamma, double GammaSat,
            double Cohesion, double Phi, string ZhNote, string EnNote, string JaNote)[] SoilPresetsRaw =
        {
            ("密實卵礫石層（GW/GP）", "Dense cobble-gravel (GW/GP)", "締まった玉石・礫層（GW/GP）", 20.5, 22.0, 0.0, 38.0,
                "台地礫石層或河床卵礫石；經驗初估值", "Terrace gravel or riverbed cobbles; empirical first estimate", "段丘礫層または河床の玉石・礫；経験的な概略値"),
            ("中密實砂質土層（SM/SP）", "Medium-dense sandy soil (SM/SP)", "中密な砂質土層（SM/SP）", 18.5, 20.0, 2.0, 32.0,
                "一般砂質回填土或沖積砂層；經驗初估值", "Typical sandy backfill or alluvial sand; empirical first estimate", "一般的な砂質埋戻し土または沖積砂層；経験的な概略値"),
            ("坡地崩積層／風化碎屑土", "Hillslope colluvium / weathered debris soil", "斜面の崖錐堆積物・風化砕屑土", 18.5, 20.2, 8.0, 28.0,
                "山坡地常見崩積土層；注意地下水位上升折減", "Colluvium common on hillslopes; allow for strength reduction when groundwater rises", "山腹斜面に多い崖錐堆積土；地下水位上昇時の強度低下に注意"),
            ("堅實粉質黏土層（CL）", "Stiff silty clay (CL)", "硬いシルト質粘土層（CL）", 18.0, 19.5, 18.0, 24.0,
                "低塑性粉質黏土層；經驗初估值", "Low-plasticity silty clay; empirical first estimate", "低塑性のシルト質粘土層；経験的な概略値"),
            ("軟弱沖積黏土層（CH/CL）", "Soft alluvial clay (CH/CL)", "軟弱な沖積粘土層（CH/CL）", 16.5, 17.8, 12.0, 18.0,
                "平原區軟弱黏土；正式設計務必採鑽探試驗值", "Soft clay in plains; final design must use borehole test values", "平野部の軟弱粘土；本設計では必ずボーリング・試験値を採用"),
            ("風化軟岩（泥岩／頁岩／砂頁岩互層）", "Weathered soft rock (mudstone / shale / sandstone-shale interbeds)", "風化軟岩（泥岩・頁岩・砂岩頁岩互層）", 21.5, 22.5, 35.0, 30.0,
                "弱風化～中度風化基岩層；經驗初估值", "Slightly to moderately weathered bedrock; empirical first estimate", "弱～中程度に風化した岩盤；経験的な概略値"),
        };

        // -----------------------------------------------------------------
        // Lookup by parameter path and unit
        // -----------------------------------------------------------------
        public static QuickRefCategory Resolve(string path, string unit, bool isInteger = false)
        {
            // Integer parameters and null, empty or blank paths return null before any matching.
            // This is the same result as a path that matches nothing, so callers see a single "no
            // list" signal.
            if (isInteger || string.IsNullOrWhiteSpace(path))
                return null;

            // Lower-casing with the invariant culture makes every key and substring test below
            // case-insensitive and independent of the current culture. For example, "
            // Drainage.Channel.N_Bed " becomes "drainage.channel.n_bed".
            var fullPath = path.Trim().ToLowerInvariant();
            // For "drainage.channel.n_bed" the last dot is at index 16, so the key is "n_bed". For
            // "fc", LastIndexOf returns -1 and the whole path is the key. "layers[0].c" still
            // gives "c", because only dots split segments.
            int lastDot = fullPath.LastIndexOf('.');
            var key = lastDot < 0 ? fullPath : fullPath.Substring(lastDot + 1);
            // A null unit counts as empty. The unit is trimmed but not lower-cased, so the check
            // for "%" compares the text as given, while MPa, mm/h and kPa are compared ignoring
            // case.
            var unitText = (unit ?? "").Trim();

            // The checks below run in order and the first hit returns, so when two rules could
            // claim the same key, the earlier rule wins. Named roughness keys map to Manning n
            // with any unit. A bare n only counts when it has no unit and the path contains none
            // of the listed words, such as liquefaction, spt, slice, mesh or pile. For example,
            // "liquefaction.layers[0].n" misses here, matches nothing later and returns null.
            if (key is "manning_n" or "roughness" or "n_manning" or "n_channel" or "n_overbank" or "n_bed" or "n_wall"
                || (key == "n" && unitText.Length == 0
                    && !fullPath.Contains("liquefaction") && !fullPath.Contains("pile_lateral")
                    && !fullPath.Contains("slice") && !fullPath.Contains("step")
                    && !fullPath.Contains("grid") && !fullPath.Contains("mesh")
                    && !fullPath.Contains("bolt") && !fullPath.Contains("pile")
                    && !fullPath.Contains("spt") && !fullPath.Contains("borehole")))
                return ManningN;

            // Explicit runoff keys map to C with any unit. A bare c is also handled by the
            // cohesion rule further down, so here it needs an empty unit, a path word such as
            // catchment, outflow, rational, subcatch, swc_detention, inlet or site_water, and none
            // of soil, layer, slope or bearing. "catchment.c" with no unit gives RunoffC, while
            // "catchment.c" with unit kPa falls through to the cohesion rule.
            if (key is "c_pre" or "c_dev" or "c_post" or "c_during" or "runoff_c" or "runoff_coeff" or "c_undev"
                || (key == "c" && unitText.Length == 0
                    && (fullPath.Contains("catchment") || fullPath.Contains("outflow") || fullPath.Contains("rational")
                        || fullPath.Contains("subcatch") || fullPath.Contains("swc_detention")
                        || fullPath.Contains("inlet") || fullPath.Contains("site_water"))
                    && !fullPath.Contains("soil") && !fullPath.Contains("layer")
                    && !fullPath.Contains("slope") && !fullPath.Contains("bearing")))
                return RunoffC;

            if (key is "mu" or "base_friction" or "friction_coeff" or "mu_base")
                return BaseFriction;

            // Concrete strength is matched by key alone; the unit is not consulted, and the
            // options are in kgf/cm².
            if (key is "fc" or "fc_kgf_cm2")
                return ConcreteFc;

            if (key is "fy" or "fy_kgf_cm2" or "fyt" or "fyt_kgf_cm2")
                return RebarFy;

            // Ec is offered only when the unit is MPa, the unit the options use. As a check of the
            // first option, f'c 210 gives 15,000 × √210 ≈ 217,000 kgf/cm², and × 0.0981 that is ≈
            // 21,300 MPa. An ec with any other unit matches no later rule and returns null.
            if (key == "ec" && unitText.Equals("MPa", StringComparison.OrdinalIgnoreCase))
                return ConcreteEc;

            // cd keys map to orifice coefficients with no path or unit test.
            if (key is "cd" or "orifice_cd" or "temporary_orifice_cd")
                return OrificeCd;

            // cw keys map to weir coefficients with no unit test, while the option values are SI
            // values.
            if (key is "cw" or "spillway_cw" or "weir_cw")
                return WeirCw;

            // ke needs either a path containing culvert or an empty unit. "pipe.ke" with no unit
            // qualifies; "pipe.ke" with a unit does not.
            if (key == "ke" && (fullPath.Contains("culvert") || unitText.Length == 0))
                return CulvertKe;

            // outlet_riprap may appear anywhere in the path, not only in the segment just before
            // the key.
            if (key == "ss" && fullPath.Contains("outlet_riprap"))
                return StoneSs;

            // The is-pattern binds before &&, so this reads (key is "er" or "er_pct") && (...).
            // The % unit must match exactly after trimming.
            if (key is "er" or "er_pct"
                && (fullPath.Contains("liquefaction") || fullPath.Contains("borehole") || unitText == "%"))
                return SptEr;

            // Same binding as the ER rule: the key is ks or k_sat, and for either one the unit
            // must be mm/h, ignoring case.
            if (key is "ks" or "k_sat" && unitText.Equals("mm/h", StringComparison.OrdinalIgnoreCase))
                return SoilKs;

            // unit_weight under a path containing wall is taken as masonry or concrete here. The
            // soil rule at the end also rejects wall paths, so the two rules never compete for it.
            if (key is "gamma_c" or "gamma_concrete" or "gamma_wall" or "gamma_dam" or "concrete_unit_weight"
                || (key == "unit_weight" && fullPath.Contains("wall")))
                return UnitWeightConcrete;

            // Catches a bare c that the runoff rule left: either the unit is kPa or the path has a
            // geotechnical word. excavat is a prefix, so both excavation and excavate match. For
            // example, "slope.layers[2].c" with unit kPa gives a fresh soil_c list whose values
            // are the preset c' values, from 0 to 35 kPa.
            if (key is "c_kpa" or "b_c_kpa" or "base_adhesion_kpa" or "cohesion" or "c_eff" or "cs"
                || (key == "c"
                    && (unitText.Equals("kPa", StringComparison.OrdinalIgnoreCase)
                        || fullPath.Contains("soil") || fullPath.Contains("layer") || fullPath.Contains("slope")
                        || fullPath.Contains("wall") || fullPath.Contains("bearing") || fullPath.Contains("mse")
                        || fullPath.Contains("excavat") || fullPath.Contains("rain_fs") || fullPath.Contains("bishop"))))
                return BuildSoilCategory("c", "土壤有效凝聚力 c' (kPa)", "Soil effective cohesion c' (kPa)", "土の有効粘着力 c' (kPa)");

            // Friction-angle keys need no path or unit test. They yield a soil list whose values
            // are φ' in degrees, from 18 to 38.
            if (key is "phi" or "phi_deg" or "phi_eff" or "b_phi_deg" or "passive_phi" or "friction_angle" or "phis" or "backfill_phi" or "base_phi")
                return BuildSoilCategory("phi", "土壤有效內摩擦角 φ' (°)", "Soil effective friction angle φ' (°)", "土の有効内部摩擦角 φ' (°)");

            // Values in this list are the γsat column, from 17.8 to 22.5 kN/m³, while the plain
            // gamma list below uses γ.
            if (key is "gamma_sat" or "gsat")
                return BuildSoilCategory("gamma_sat", "土壤飽和單位重 γsat (kN/m³)", "Soil saturated unit weight γsat (kN/m³)", "土の飽和単位体積重量 γsat (kN/m³)");

            // Plain unit_weight counts as soil only when the path contains none of water, concrete
            // or wall. So "water.unit_weight" returns null, and "retaining_wall.unit_weight" was
            // already taken by the concrete rule. The values offered are γ, from 16.5 to 21.5
            // kN/m³.
            if (key is "gamma" or "gamma_t" or "b_gamma" or "gamma_soil" or "backfill_gamma" or "b_gamma_above" or "passive_gamma"
                || (key == "unit_weight" && !fullPath.Contains("water") && !fullPath.Contains("concrete") && !fullPath.Contains("wall")))
                return BuildSoilCategory("gamma", "土壤單位重 γ (kN/m³)", "Soil unit weight γ (kN/m³)", "土の単位体積重量 γ (kN/m³)");

            // Anything unmatched returns null, including a known key that failed its path or unit
            // test.
            return null;
        }

        /// <summary>
        /// Answers by running the full Resolve, so for soil paths each call builds a whole category
        /// and then discards it.
        /// </summary>
        public static bool HasQuickRef(string path, string unit, bool isInteger = false)
        {
            return Resolve(path, unit, isInteger) != null;
        }
    }

    /// <summary>
    /// One typical-value list: its key, trilingual title and source, whether it is a soil preset
    /// (options then carry the whole soil group), and its options.
    /// </summary>
    internal sealed class QuickRefCategory
    {
        /// <summary>
        /// Stores the arguments without null checks, and keeps the caller's options list itself as
        /// Options rather than a copy.
        /// </summary>
        public QuickRefCategory(string key, string titleZh, string titleEn, string titleJa,
            string sourceZh, string sourceEn, string sourceJa, bool isSoilPreset, IReadOnlyList<QuickRefOption> options)
        {
            Key = key;
            TitleZh = titleZh; TitleEn = titleEn; TitleJa = titleJa;
            SourceZh = sourceZh; SourceEn = sourceEn; SourceJa = sourceJa;
            IsSoilPreset = isSoilPreset;
            Options = options;
        }

        /// <summary>
        /// Key is a fixed name such as manning_n, or soil_ plus the target for soil lists. It tells
        /// the four soil lists apart even though they share one source text.
        /// </summary>
        public string Key { get; }
        public string TitleZh { get; }
        public string TitleEn { get; }
        public string TitleJa { get; }
        public string SourceZh { get; }
        public string SourceEn { get; }
        public string SourceJa { get; }
        /// <summary>
        /// False for every static list in QuickRefCatalog and true only for BuildSoilCategory
        /// results, whose options carry SoilGroup.
        /// </summary>
        public bool IsSoilPreset { get; }
        public IReadOnlyList<QuickRefOption> Options { get; }
        /// <summary>
        /// Title and SourceCitation are computed on every read by passing the three texts to
        /// UiI18n.Pick. Nothing is cached here, so each read reflects whatever Pick returns at that
        /// moment.
        /// </summary>
        public string Title => UiI18n.Pick(TitleZh, TitleEn, TitleJa);
        public string SourceCitation => UiI18n.Pick(SourceZh, SourceEn, SourceJa);
    }

    /// <summary>
    /// One typical value with its trilingual label and note. Soil options also carry every soil
    /// property (gamma, gamma_sat, c, phi) for a group apply.
    /// </summary>
    internal sealed class QuickRefOption
    {
        /// <summary>
        /// soilGroup is optional and stays null for every static list option; only
        /// BuildSoilCategory passes one.
        /// </summary>
        public QuickRefOption(string labelZh, string labelEn, string labelJa, double value,
            string noteZh, string noteEn, string noteJa, IReadOnlyDictionary<string, double>? soilGroup = null)
        {
            LabelZh = labelZh; LabelEn = labelEn; LabelJa = labelJa;
            Value = value;
            NoteZh = noteZh; NoteEn = noteEn; NoteJa = noteJa;
            SoilGroup = soilGroup;
        }

        public string LabelZh { get; }
        public string LabelEn { get; }
        public string LabelJa { get; }
        /// <summary>
        /// The number offered for the field, in the unit of its category, e.g. kN/m³ for unit
        /// weights and percent for SPT ER.
        /// </summary>
        public double Value { get; }
        public string NoteZh { get; }
        public string NoteEn { get; }
        public string NoteJa { get; }
        /// <summary>
        /// Null except on soil options. Keys are gamma, gamma_sat, c and phi, and BuildSoilCategory
        /// builds the dictionary with OrdinalIgnoreCase, so a lookup of "Phi" also finds the entry.
        /// Callers must test for null first.
        /// </summary>
        public IReadOnlyDictionary<string, double>? SoilGroup { get; }
        /// <summary>
        /// Label and Note are chosen through UiI18n.Pick on each read, like the category Title.
        /// </summary>
        public string Label => UiI18n.Pick(LabelZh, LabelEn, LabelJa);
        public string Note => UiI18n.Pick(NoteZh, NoteEn, NoteJa);
    }
}
