/*
 * Attaches help cards to engineering input fields and shows them in one floating popup. Resolve
 * matches a dotted field path, and sometimes the field label, against a fixed table of card specs.
 * The attach methods then wrap the field's label with a '?' badge and give it a delayed hover.
 * Opening a card builds a new element holding a vector diagram, a sign convention, a citation
 * switchable between four jurisdiction tags, a typical range and an expression hint. Static fields
 * hold the popup, anchor, spec, citation block and pills, so only one card exists at a time and
 * pill clicks act on the last card built.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Linq;

namespace HydroStudio
{
    /// <summary>
    /// 參數浮動說明卡：懸停或點擊項目名稱右側 ?
    /// 顯示幾何示意圖（橙色尺寸標註）、符號規範、可切換轄區之規範條文、常見經驗值與算式提示。
    /// </summary>
    public static partial class ParamGeometryTooltipCard
    {
        /// <summary>
        /// Delay before a hover opens the card; every hovered element's timer uses it, so a pointer
        /// that only passes over a label opens nothing. A click on the badge skips this wait.
        /// </summary>
        public const int HoverDelayMs = 400;

        /// <summary>
        /// ShowCard creates this popup on first use and reuses it for every card after that. Its
        /// Child is swapped on each show, so opening a second card replaces the first instead of
        /// stacking a new popup.
        /// </summary>
        private static Popup? _sharedPopup;
        /// <summary>
        /// Element the open card is placed under. ScheduleAutoClose keeps the card open while the
        /// pointer is over this element, and HideCard clears it.
        /// </summary>
        private static FrameworkElement? _activeAnchor;
        /// <summary>
        /// Spec of the card most recently built or shown. BuildCardElement and ShowCard set it, and
        /// SwitchActiveCardJurisdiction reads it to fetch a new citation. HideCard leaves it set,
        /// so ActiveSpec still reports the last card after it closes.
        /// </summary>
        private static GeometryCardSpec? _activeSpec;
        /// <summary>
        /// Diagram canvas of the last card built by BuildCardElement; it is replaced on every
        /// build.
        /// </summary>
        private static Canvas? _activeDiagramCanvas;
        /// <summary>
        /// Citation TextBlock of the last card built. SwitchActiveCardJurisdiction rewrites its
        /// Text in place, so a pill click changes the citation without rebuilding the card.
        /// </summary>
        private static TextBlock? _activeCitationBlock;

        /// <summary>
        /// Selects which drawing RenderVectorDiagram makes. Several specs can share one member and
        /// tell their variant apart through HighlightPart (toe or heel, key or height).
        /// RebarCoverSection and any value without a case of its own fall to the same default
        /// drawing.
        /// </summary>
        public enum DiagramFamily
    {
        CounterfortHeelToe,
        CounterfortSpacing,
        CantileverWallDim,
        SlitDamOpening,
        BridgeSkewAngle,
        ChannelSideSlope,
        ChannelBedSlope,
        BoxCulvertSection,
        WaterTankSection,
        FoundationEccentricity,
        PileCapPunching,
        DiaphragmWallExcav,
        RebarCoverSection
    }

    /// <summary>
    /// 卡片文案的三語容器。ToString() 會依 UI 語系回傳 zh-Hant／en／ja 之值，
    /// 並支援由 (string, string, string) 隱式轉換。
    /// </summary>
    public readonly record struct CardText(string Zh, string En, string Ja)
    {
        /// <summary>
        /// The language is picked on every call, not when the value is constructed. A card built
        /// after a UI language change therefore shows the new language without rebuilding the spec
        /// table.
        /// </summary>
        public override string ToString() => UiI18n.Pick(Zh, En, Ja);
        /// <summary>
        /// Lets the spec table write each text as a three-element tuple in zh, en, ja order. The
        /// mapping is positional, so swapping two tuple entries swaps those languages without any
        /// error.
        /// </summary>
        public static implicit operator CardText((string, string, string) t)
            => new(t.Item1, t.Item2, t.Item3);
    }

    /// <summary>說明卡片規格：標題、示意圖族群、符號規範、四區規範條文、經驗值與算式提示</summary>
    public sealed record GeometryCardSpec(
            string Id,
            CardText TitleText,
            DiagramFamily Family,
            string HighlightPart,
            CardText SignConventionText,  // ← 物理量符號規範
            CardText CodeTwText,
            CardText CodeUsText,
            CardText CodeJpText,
            CardText CodeEuText,
            CardText EmpiricalRangeText,  // ← 常見合理經驗值範圍
            CardText ExpressionHintText)  // ← 算式與單位自動換算提示
    {
        /// <summary>
        /// These wrappers call ToString on every read and cache nothing. Each card build therefore
        /// gets the text for whatever language UiI18n.Pick returns at that moment.
        /// </summary>
        public string Title => TitleText.ToString();
        public string SignConvention => SignConventionText.ToString();
        public string CodeTw => CodeTwText.ToString();
        public string CodeUs => CodeUsText.ToString();
        public string CodeJp => CodeJpText.ToString();
        public string CodeEu => CodeEuText.ToString();
        public string EmpiricalRange => EmpiricalRangeText.ToString();
        public string ExpressionHint => ExpressionHintText.ToString();

        /// <summary>
        /// Runs any jurisdiction string through NormalizeJurisdiction, so inputs such as 'ACI 318'
        /// and 'en-US' both select the US text. Anything that normalizes to TW, including blank
        /// input, takes the default arm and returns the Taiwan text.
        /// </summary>
        public string GetCitation(string jurisdiction)
        {
            return NormalizeJurisdiction(jurisdiction) switch
            {
                "US" => CodeUs,
                "JP" => CodeJp,
                "EU" => CodeEu,
                _ => CodeTw
            };
        }
    }

        /// <summary>
        /// Built once when the class initializes and keyed by Id without regard to case. Resolve
        /// looks specs up by literal Id, so every Id it names must exist here; a missing one makes
        /// the lookup throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, GeometryCardSpec> SpecsById = BuildSpecs();

        /// <summary>
        /// Returns the fixed table of 15 cards. Each entry gives, in order: the Id, the title, the
        /// diagram family, and the highlight part that picks the diagram variant. Then come the
        /// sign convention, the citations for TW, US, JP and EU, the typical range and the
        /// expression hint. Every text is a zh, en, ja tuple converted to CardText.
        /// </summary>
        private static Dictionary<string, GeometryCardSpec> BuildSpecs()
        {
            // ToDictionary throws ArgumentException when an Id repeats, and Ids are compared
            // ignoring case. Because this runs in a static initializer, the error surfaces as a
            // type initialization failure the first time the class is used. Each new entry
            // therefore needs a unique Id.
            return new GeometryCardSpec[]
            {
                // ---- 1. 扶壁式擋土牆踵版長 counterfort_heel ----
                new("counterfort_heel",
                    ("扶壁式擋土牆 — 踵版長 B_heel",
                     "Counterfort retaining wall — heel length B_heel",
                     "控え壁式擁壁 — かかと版長 B_heel"),
                    DiagramFamily.CounterfortHeelToe, "heel",
                    ("由牆面版背面（填土側）水平向後量至底版踵端外緣（恆為正值）；扶壁肋板配置於此區上方受拉。",
                     "Measured horizontally from the back face of the stem (fill side) to the outer edge of the heel (always positive); the counterfort ribs sit above this zone and act in tension.",
                     "前壁背面（裏込め側）から底版かかと端の外縁まで水平に測ります（常に正）。控え壁はこの範囲の上に配置され、引張を受けます。"),
                    ("臺灣：內政部《建築物基礎構造設計規範》(112) §7.4、§7.5 及《混凝土結構設計規範》(112) §13.3",
                     "Taiwan: MOI Building Foundation Structural Design Code (建築物基礎構造設計規範) (2023) §7.4, §7.5 and Concrete Structure Design Code (混凝土結構設計規範) (2023) §13.3",
                     "台湾：内政部『建築物基礎構造設計規範』（2023 年版）§7.4・§7.5 および『混凝土結構設計規範』（2023 年版）§13.3"),
                    ("美國：ACI 318-19 §13.3.3 / AASHTO LRFD §11.6.3（扶壁底版撓曲與剪力條款）",
                     "United States: ACI 318-19 §13.3.3 / AASHTO LRFD §11.6.3 (flexure and shear of counterfort base slabs)",
                     "米国：ACI 318-19 §13.3.3 / AASHTO LRFD §11.6.3（控え壁式擁壁底版の曲げ・せん断）"),
                    ("日本：國土交通省《道路土工—擁壁工指針》第 5 章扶壁式擁壁底版設計規定",
                     "Japan: MLIT Road Earthwork – Retaining Wall Guidelines (道路土工－擁壁工指針), Ch. 5, design of counterfort wall base slabs",
                     "日本：国土交通省『道路土工－擁壁工指針』第 5 章 控え壁式擁壁の底版設計"),
                    ("歐盟：EN 1997-1 §9.5 及 EN 1992-1-1 §6.1（擋土基礎底版極限狀態檢核）",
                     "EU: EN 1997-1 §9.5 and EN 1992-1-1 §6.1 (ultimate limit state checks of retaining wall base slabs)",
                     "欧州：EN 1997-1 §9.5 および EN 1992-1-1 §6.1（擁壁底版の終局限界状態照査）"),
                    ("常見合理經驗值：約為牆總高 H 之 0.40H ～ 0.55H（例：8 m 高扶壁牆常取 3.2 ～ 4.4 m）。",
                     "Typical range: about 0.40H–0.55H of the total wall height H (e.g. 3.2–4.4 m for an 8 m counterfort wall).",
                     "一般的な目安：壁全高 H の約 0.40H ～ 0.55H（例：高さ 8 m の控え壁式擁壁で 3.2 ～ 4.4 m）。"),
                    ("支援算式與換算：可輸入 `0.45 * 8`、`350cm` 或 `3.2 + 0.3` 自動轉為公尺 (m)。",
                     "Expressions and units: enter `0.45 * 8`, `350cm` or `3.2 + 0.3`; the value is converted to metres (m) automatically.",
                     "計算式・単位：`0.45 * 8`、`350cm`、`3.2 + 0.3` などを入力するとメートル (m) に自動換算されます。")
                ),

                // ---- 2. 擋土牆趾版長 counterfort_toe ----
                new("counterfort_toe",
                    ("擋土牆 — 趾版長（前趾外挑長）B_toe",
                     "Retaining wall — toe length B_toe",
                     "擁壁 — つま先版長 B_toe"),
                    DiagramFamily.CounterfortHeelToe, "toe",
                    ("由牆身前緣（臨空側）水平向前量至底版趾端外緣（≥ 0）；控制基底前趾最大承載應力 q_max 與抗傾覆力臂。",
                     "Measured horizontally from the front face of the stem (open side) to the outer edge of the toe (≥ 0); it governs the maximum toe bearing pressure q_max and the lever arm resisting overturning.",
                     "壁前面（前面側）から底版つま先端の外縁まで水平に測ります（≥ 0）。つま先の最大地盤反力 q_max と転倒抵抗のアーム長を左右します。"),
                    ("臺灣：《水土保持手冊》工程篇 §2.1 擋土牆設計及《建築物基礎構造設計規範》(112) §7.4.2",
                     "Taiwan: Soil and Water Conservation Handbook (水土保持手冊), Engineering volume §2.1 (retaining wall design) and Building Foundation Structural Design Code (建築物基礎構造設計規範) (2023) §7.4.2",
                     "台湾：『水土保持手冊』工程編 §2.1 擁壁設計 および『建築物基礎構造設計規範』（2023 年版）§7.4.2"),
                    ("美國：AASHTO LRFD §11.6.3.2 及 ACI 318-19 §13.3.2（懸臂趾版單向剪力臨界斷面距牆面 d）",
                     "United States: AASHTO LRFD §11.6.3.2 and ACI 318-19 §13.3.2 (one-way shear critical section of the cantilever toe at d from the wall face)",
                     "米国：AASHTO LRFD §11.6.3.2 および ACI 318-19 §13.3.2（片持ちつま先版の一方向せん断の照査断面は壁面から d）"),
                    ("日本：國土交通省《道路土工—擁壁工指針》§4.5 前趾版外挑長與抗傾覆偏心距（e ≤ B/6）",
                     "Japan: MLIT Road Earthwork – Retaining Wall Guidelines (道路土工－擁壁工指針) §4.5, toe projection and eccentricity against overturning (e ≤ B/6)",
                     "日本：国土交通省『道路土工－擁壁工指針』§4.5 つま先版の張出し長と転倒に対する偏心量（e ≤ B/6）"),
                    ("歐盟：EN 1997-1 §6.5.4 偏心承載有效面積法（B′ = B − 2e）",
                     "EU: EN 1997-1 §6.5.4 effective area method for eccentric loading (B′ = B − 2e)",
                     "欧州：EN 1997-1 §6.5.4 偏心荷重に対する有効面積法（B′ = B − 2e）"),
                    ("常見合理經驗值：約為牆高 H 之 0.10H ～ 0.20H（一般常取 0.6 ～ 1.5 m）。",
                     "Typical range: about 0.10H–0.20H of the wall height H (commonly 0.6–1.5 m).",
                     "一般的な目安：壁高 H の約 0.10H ～ 0.20H（一般に 0.6 ～ 1.5 m）。"),
                    ("支援算式與換算：可輸入 `5 * 0.15`、`110cm` 或 `3.6ft`。",
                     "Expressions and units: enter `5 * 0.15`, `110cm` or `3.6ft`.",
                     "計算式・単位：`5 * 0.15`、`110cm`、`3.6ft` などを入力できます。")
                ),

                // ---- 3. 扶壁淨間距 / 中心距 counterfort_spacing ----
                new("counterfort_spacing",
                    ("扶壁式擋土牆 — 扶壁淨間距 ℓn 與中心距 S",
                     "Counterfort retaining wall — clear spacing ℓn and centre spacing S",
                     "控え壁式擁壁 — 控え壁の純間隔 ℓn と中心間隔 S"),
                    DiagramFamily.CounterfortSpacing, "spacing",
                    ("平面縱向相鄰兩道扶壁內側面之水平淨距 ℓn（中心距 S = ℓn + 扶壁厚 t_rib）；決定牆面版與踵版雙向連續板跨度彎矩 w·ℓn²/10～12。",
                     "Horizontal clear distance ℓn between the inner faces of two adjacent counterforts along the wall (centre spacing S = ℓn + rib thickness t_rib); it sets the span moments w·ℓn²/10–12 of the stem and heel slabs acting as continuous slabs.",
                     "壁軸方向に隣り合う控え壁の内面間の水平純間隔 ℓn（中心間隔 S = ℓn + 控え壁厚 t_rib）。前壁とかかと版を連続版とみなしたスパン曲げモーメント w·ℓn²/10～12 を決めます。"),
                    ("臺灣：《建築物混凝土結構設計規範》(112) 表 6.5.2 連續單向版彎矩係數、表 22.5.5.1 單向剪力尺寸效應 λs",
                     "Taiwan: Building Concrete Structure Design Code (建築物混凝土結構設計規範) (2023) Table 6.5.2 moment coefficients for continuous one-way slabs; Table 22.5.5.1 size effect λs for one-way shear",
                     "台湾：『建築物混凝土結構設計規範』（2023 年版）表 6.5.2 連続一方向版の曲げモーメント係数、表 22.5.5.1 一方向せん断の寸法効果 λs"),
                    ("美國：ACI 318-19 Table 6.5.2 及 §22.5.5.1.3（連續單向版近似彎矩係數與單向剪力）",
                     "United States: ACI 318-19 Table 6.5.2 and §22.5.5.1.3 (approximate moment coefficients for continuous one-way slabs; one-way shear)",
                     "米国：ACI 318-19 Table 6.5.2 および §22.5.5.1.3（連続一方向版の略算曲げモーメント係数と一方向せん断）"),
                    ("日本：土木學會 JSCE《混凝土標準示方書・設計編》扶壁肋間距與前面版連續撓曲計算",
                     "Japan: JSCE Standard Specifications for Concrete Structures – Design (コンクリート標準示方書［設計編］), counterfort spacing and continuous flexure of the face slab",
                     "日本：土木学会『コンクリート標準示方書［設計編］』控え壁の間隔と前壁の連続版としての曲げ計算"),
                    ("歐盟：EN 1992-1-1 §5.3.2.2 有效跨度與連續版支承折減係數",
                     "EU: EN 1992-1-1 §5.3.2.2 effective span and support moment reduction for continuous slabs",
                     "欧州：EN 1992-1-1 §5.3.2.2 有効スパンと連続版の支点モーメント低減"),
                    ("常見合理經驗值：淨間距 ℓn 約取 0.30H ～ 0.50H（常見 2.0 ～ 3.5 m），扶壁厚 t_rib ≥ 0.30 m。",
                     "Typical range: clear spacing ℓn of about 0.30H–0.50H (commonly 2.0–3.5 m); rib thickness t_rib ≥ 0.30 m.",
                     "一般的な目安：純間隔 ℓn は約 0.30H ～ 0.50H（一般に 2.0 ～ 3.5 m）、控え壁厚 t_rib ≥ 0.30 m。"),
                    ("支援算式與換算：如中心距 2.4m、扶壁厚 0.4m，可直接輸入 `2.4 - 0.4` 自動求得淨距 2.0 m。",
                     "Expressions and units: with a centre spacing of 2.4m and a rib thickness of 0.4m, enter `2.4 - 0.4` to get the clear spacing of 2.0 m.",
                     "計算式・単位：中心間隔 2.4m、控え壁厚 0.4m の場合、`2.4 - 0.4` と入力すると純間隔 2.0 m が求まります。")
                ),

                // ---- 4. 擋土牆總高 cantilever_wall_height ----
                new("cantilever_wall_height",
                    ("擋土牆 — 結構總高度 H 與止滑榫幾何",
                     "Retaining wall — total height H and shear key geometry",
                     "擁壁 — 全高 H と突起（せん断キー）の形状"),
                    DiagramFamily.CantileverWallDim, "height",
                    ("牆總高 H 由底版底面（不含止滑榫深）垂直向上量至牆頂（牆身淨高 h_s = H − 底版厚 t_b）；止滑榫位置 x_k 自趾端向後起算。",
                     "Total height H is measured vertically from the underside of the base slab (excluding the shear key depth) to the top of the wall (net stem height h_s = H − base thickness t_b); the shear key position x_k is measured back from the toe.",
                     "全高 H は底版下面（突起の深さを除く）から壁天端まで鉛直に測ります（壁の純高 h_s = H − 底版厚 t_b）。突起の位置 x_k はつま先端から背面側へ測ります。"),
                    ("臺灣：《水土保持技術規範》第 118～122 條、《混凝土結構設計規範》(112) 第 13、22 章",
                     "Taiwan: Soil and Water Conservation Technical Regulations (水土保持技術規範), Arts. 118–122; Concrete Structure Design Code (混凝土結構設計規範) (2023), Chs. 13 and 22",
                     "台湾：『水土保持技術規範』第 118～122 条、『混凝土結構設計規範』（2023 年版）第 13・22 章"),
                    ("美國：ACI 318-19 第 13 章基礎設計與 ASCE 7 側向土壓力規定",
                     "United States: ACI 318-19 Ch. 13 (foundations) and ASCE 7 lateral earth pressure provisions",
                     "米国：ACI 318-19 第 13 章（基礎）および ASCE 7 の水平土圧規定"),
                    ("日本：國土交通省《道路土工—擁壁工指針》懸臂式ＲＣ擁壁適用高度（H ≤ 7～8 m）",
                     "Japan: MLIT Road Earthwork – Retaining Wall Guidelines (道路土工－擁壁工指針), applicable height of cantilever RC walls (H ≤ 7–8 m)",
                     "日本：国土交通省『道路土工－擁壁工指針』片持ばり式 RC 擁壁の適用高さ（H ≤ 7～8 m）"),
                    ("歐盟：EN 1997-1 §9.3 擋土構造物極限狀態檢核（EQU / STR / GEO）",
                     "EU: EN 1997-1 §9.3 limit state checks of retaining structures (EQU / STR / GEO)",
                     "欧州：EN 1997-1 §9.3 土留め構造物の限界状態照査（EQU / STR / GEO）"),
                    ("常見合理經驗值：一般懸臂牆經濟高度 H = 2.5 ～ 6.5 m；底版厚約 H/12 ～ H/10；牆頂厚 ≥ 0.25～0.30 m。",
                     "Typical range: economical cantilever wall height H = 2.5–6.5 m; base thickness about H/12–H/10; top thickness ≥ 0.25–0.30 m.",
                     "一般的な目安：片持ばり式擁壁の経済的な高さ H = 2.5 ～ 6.5 m、底版厚は約 H/12 ～ H/10、天端厚 ≥ 0.25～0.30 m。"),
                    ("支援算式與換算：可輸入 `4.5 + 0.6`、`500cm` 或 `16ft`。",
                     "Expressions and units: enter `4.5 + 0.6`, `500cm` or `16ft`.",
                     "計算式・単位：`4.5 + 0.6`、`500cm`、`16ft` などを入力できます。")
                ),

                // ---- 4b. 止滑榫深度 / 位置 cantilever_wall_key ----
                new("cantilever_wall_key",
                    ("擋土牆 — 止滑榫深度 d_k 與起算位置 x_k",
                     "Retaining wall — shear key depth d_k and position x_k",
                     "擁壁 — 突起の深さ d_k と位置 x_k"),
                    DiagramFamily.CantileverWallDim, "key",
                    ("止滑榫深 d_k 由底版底面向下垂直量測；水平位置 x_k 自底版最前緣（趾端）向填土側量至榫前緣（設於踵版下方時抗滑效率最佳）。",
                     "Key depth d_k is measured vertically down from the underside of the base slab; the horizontal position x_k is measured from the front edge of the base (toe) toward the fill to the front face of the key (most effective against sliding when placed under the heel).",
                     "突起の深さ d_k は底版下面から鉛直下向きに測ります。水平位置 x_k は底版前端（つま先）から裏込め側へ突起前面まで測ります（かかと版の下に設けると滑動抵抗の効率が最もよくなります）。"),
                    ("臺灣：《水土保持手冊》工程篇 §2.1.4 止滑榫被動土壓力折減與抗滑安全係數 FS ≥ 1.5（地震 1.2）",
                     "Taiwan: Soil and Water Conservation Handbook (水土保持手冊), Engineering volume §2.1.4, passive pressure reduction at the shear key and sliding factor of safety FS ≥ 1.5 (1.2 under earthquake)",
                     "台湾：『水土保持手冊』工程編 §2.1.4 突起前面の受働土圧の低減と滑動安全率 FS ≥ 1.5（地震時 1.2）"),
                    ("美國：AASHTO LRFD §11.6.3.6 止滑榫被動土壓抵抗檢核",
                     "United States: AASHTO LRFD §11.6.3.6 passive resistance of shear keys",
                     "米国：AASHTO LRFD §11.6.3.6 せん断キーの受働抵抗の照査"),
                    ("日本：國土交通省《道路土工—擁壁工指針》基底止滑突起之滑動抵抗檢核",
                     "Japan: MLIT Road Earthwork – Retaining Wall Guidelines (道路土工－擁壁工指針), sliding resistance of base shear keys",
                     "日本：国土交通省『道路土工－擁壁工指針』底版突起による滑動抵抗の照査"),
                    ("歐盟：EN 1997-1 §9.5.2 含基底止滑齒牆之抗滑穩定檢核",
                     "EU: EN 1997-1 §9.5.2 sliding stability check including base shear keys",
                     "欧州：EN 1997-1 §9.5.2 底版突起を含む滑動安定照査"),
                    ("常見合理經驗值：榫深 d_k 約 0.40 ～ 0.80 m、榫寬 ≥ 0.35 m，常設於牆身正下方或偏踵端處。",
                     "Typical range: key depth d_k about 0.40–0.80 m, key width ≥ 0.35 m, usually directly below the stem or toward the heel.",
                     "一般的な目安：突起の深さ d_k は約 0.40 ～ 0.80 m、幅 ≥ 0.35 m。壁の直下またはかかと寄りに設けるのが一般的です。"),
                    ("支援算式與換算：可輸入 `50cm`、`1.1 + 0.55` 等算式。",
                     "Expressions and units: enter `50cm`, `1.1 + 0.55` and similar expressions.",
                     "計算式・単位：`50cm`、`1.1 + 0.55` などの計算式を入力できます。")
                ),

                // ---- 5. 透水梳子壩柱間開口淨寬 slit_dam_opening ----
                new("slit_dam_opening",
                    ("透過型砂防梳子壩 — 柱間開口淨寬 b_op 與開口率",
                     "Open-type slit check dam — clear opening b_op between posts and opening ratio",
                     "透過型砂防堰堤 — 柱間の純間隔 b_op と開口率"),
                    DiagramFamily.SlitDamOpening, "opening",
                    ("相鄰兩根懸臂壩柱內側面之水平最小淨開距 b_op（非柱中心距！柱中心距 = b_op + 柱寬 b）；以 b_op / 設計最大礫石粒徑 D_95 控制土石流攔阻率。",
                     "Minimum horizontal clear gap b_op between the inner faces of two adjacent cantilever posts (not the centre spacing! centre spacing = b_op + post width b); the ratio b_op / design maximum boulder size D_95 controls debris-flow trapping.",
                     "隣り合う 2 本の片持ち柱の内面間の最小水平純間隔 b_op（中心間隔ではありません！中心間隔 = b_op + 柱幅 b）。b_op / 設計最大礫径 D_95 で土石流の捕捉率を制御します。"),
                    ("臺灣：農村水保署《水土保持手冊》工程篇透過型防砂壩設計準則（b_op = 1.0 ～ 2.0 D_E）",
                     "Taiwan: ARDSWC Soil and Water Conservation Handbook (水土保持手冊), Engineering volume, design criteria for open-type check dams (b_op = 1.0–2.0 D_E)",
                     "台湾：農村発展及水土保持署『水土保持手冊』工程編 透過型砂防堰堤の設計基準（b_op = 1.0 ～ 2.0 D_E）"),
                    ("美國：USBR / USACE 攔砂壩開口狹縫淨距準則（b_op / D_max = 1.0 ～ 1.5）",
                     "United States: USBR / USACE criteria for slit openings of sediment-retention dams (b_op / D_max = 1.0–1.5)",
                     "米国：USBR / USACE 砂防ダムのスリット純間隔の基準（b_op / D_max = 1.0 ～ 1.5）"),
                    ("日本：國土交通省 MLIT《砂防基本計畫策定指針（土石流與流木對策編）》透過型砂防堰堤純間隔 b = 1.0～1.5 D_95",
                     "Japan: MLIT Guidelines for Sabo Master Plans – Debris Flow and Driftwood Countermeasures (砂防基本計画策定指針（土石流・流木対策編）), clear spacing of open-type sabo dams b = 1.0–1.5 D_95",
                     "日本：国土交通省『砂防基本計画策定指針（土石流・流木対策編）』透過型砂防堰堤の純間隔 b = 1.0～1.5 D_95"),
                    ("歐盟：奧地利 ONR 24801 野溪治理開放式防砂壩狹縫淨寬標準",
                     "EU: Austrian ONR 24801 slit widths of open check dams for torrent control",
                     "欧州：オーストリア ONR 24801 渓流砂防の透過型堰堤のスリット幅基準"),
                    ("常見合理經驗值：礫石型土石流常取 b_op / D_E = 1.0 ～ 1.5（例 D_E = 1.0 m 時，b_op = 1.0 ～ 1.5 m）；流木攔阻另核樹高。",
                     "Typical range: for boulder-type debris flows b_op / D_E = 1.0–1.5 (e.g. b_op = 1.0–1.5 m for D_E = 1.0 m); check tree height separately for driftwood trapping.",
                     "一般的な目安：礫型土石流では b_op / D_E = 1.0 ～ 1.5（例：D_E = 1.0 m のとき b_op = 1.0 ～ 1.5 m）。流木の捕捉は樹高を別途照査します。"),
                    ("支援算式與換算：可直接輸入粒徑倍數算式如 `1.5 * 0.8` 或 `120cm`。",
                     "Expressions and units: enter a multiple of the grain size such as `1.5 * 0.8`, or `120cm`.",
                     "計算式・単位：`1.5 * 0.8` のような粒径の倍数や `120cm` を直接入力できます。")
                ),

                // ---- 6. 跨河橋墩水流攻角 θ bridge_skew_angle ----
                new("bridge_skew_angle",
                    ("跨河橋墩 — 水流攻角（斜交角）θ 起算基準",
                     "River bridge pier — reference for the angle of attack (skew) θ",
                     "河川橋脚 — 流向角（斜角）θ の基準"),
                    DiagramFamily.BridgeSkewAngle, "skew",
                    ("以「橋墩縱軸線」與「洪水主流方向線」之銳角夾角 θ 起算（0° 代表完全順流正交無斜交放大；> 0° 時有效迎水投影寬急遽放大）！切勿誤填為 90° − θ！",
                     "θ is the acute angle between the pier's longitudinal axis and the main flood flow direction (0° means aligned with the flow, with no skew amplification; above 0° the effective projected width grows rapidly)! Do not enter 90° − θ by mistake!",
                     "θ は「橋脚の長軸」と「洪水の主流方向」のなす鋭角です（0° は流れに平行で斜角による増大なし。0° を超えると流れに対する有効投影幅が急増します）。90° − θ と入力しないよう注意してください！"),
                    ("臺灣：交通部《公路橋梁設計規範》及水利署《跨河構造物設置審核要點》HEC-18 局部沖刷攻角修正係數 K2",
                     "Taiwan: MOTC Highway Bridge Design Code (公路橋梁設計規範) and WRA Review Guidelines for River-Crossing Structures (跨河構造物設置審核要點), HEC-18 angle-of-attack factor K2 for local scour",
                     "台湾：交通部『公路橋梁設計規範』および水利署『跨河構造物設置審核要點』HEC-18 局所洗掘の流向角補正係数 K2"),
                    ("美國：FHWA HEC-18 第 5 版 §7.2 CSU 橋墩沖刷公式水流攻角 θ（K2 = (cosθ + (L/a)sinθ)^0.65）",
                     "United States: FHWA HEC-18 5th ed. §7.2 CSU pier scour equation, angle of attack θ (K2 = (cosθ + (L/a)sinθ)^0.65)",
                     "米国：FHWA HEC-18 第 5 版 §7.2 CSU 橋脚洗掘式の流向角 θ（K2 = (cosθ + (L/a)sinθ)^0.65）"),
                    ("日本：日本道路協會《道路橋示方書・下部構造編》橋墩對流水偏角 θ 與局部洗掘深補正",
                     "Japan: JRA Specifications for Highway Bridges – Substructures (道路橋示方書・同解説 Ⅳ下部構造編), pier skew θ to the flow and local scour depth correction",
                     "日本：日本道路協会『道路橋示方書・同解説 Ⅳ下部構造編』橋脚の流向に対する偏角 θ と局所洗掘深の補正"),
                    ("歐盟：EN 1991-1-6 及英國 CIRIA C742 橋梁沖刷手冊斜交對齊修正係數",
                     "EU: EN 1991-1-6 and UK CIRIA C742 Manual on scour at bridges, skew alignment correction factor",
                     "欧州：EN 1991-1-6 および英国 CIRIA C742 橋梁洗掘マニュアルの斜角補正係数"),
                    ("常見合理經驗值：優良橋位宜控制 θ ≤ 5°～15°；若 θ > 20° 建議改採圓形單柱墩（圓墩 K2 = 1.0 不受攻角影響）。",
                     "Typical range: a good bridge site keeps θ ≤ 5°–15°; if θ > 20°, consider single circular piers (circular piers have K2 = 1.0, unaffected by the angle of attack).",
                     "一般的な目安：良好な橋位では θ ≤ 5°～15° に抑えます。θ > 20° の場合は円形単柱橋脚を推奨します（円形橋脚は K2 = 1.0 で流向角の影響を受けません）。"),
                    ("支援算式與換算：角度單位為度 (°)，如量得法線夾角 75° 可輸入 `90 - 75` 自動得 15°。",
                     "Expressions and units: angles are in degrees (°); if you measured 75° from the normal, enter `90 - 75` to get 15°.",
                     "計算式・単位：角度は度 (°) 単位です。法線とのなす角 75° を測定した場合は `90 - 75` と入力すると 15° になります。")
                ),

                // ---- 7. 側坡比 channel_side_slope ----
                new("channel_side_slope",
                    ("邊坡與明渠 — 邊坡坡比 m（水平 m : 垂直 1）",
                     "Slopes and open channels — side slope ratio m (horizontal m : vertical 1)",
                     "斜面・開水路 — 法勾配 m（水平 m：鉛直 1）"),
                    DiagramFamily.ChannelSideSlope, "side_slope",
                    ("定義為「每垂直升高 1 單位對應之水平退縮距離 m（即 1V : mH）」，m = 0 為直立矩形壁，m 愈大代表坡面愈平緩（cot β = m）。",
                     "Defined as the horizontal setback m per unit of vertical rise (1V : mH); m = 0 is a vertical rectangular wall, and a larger m means a flatter slope (cot β = m).",
                     "鉛直 1 に対する水平距離 m（1V : mH）として定義します。m = 0 は鉛直壁で、m が大きいほど緩い勾配です（cot β = m）。"),
                    ("臺灣：《水土保持技術規範》第 78、92 條（挖方填方邊坡與梯形排水溝側壁坡比）",
                     "Taiwan: Soil and Water Conservation Technical Regulations (水土保持技術規範), Arts. 78 and 92 (cut / fill slopes and side slopes of trapezoidal drainage ditches)",
                     "台湾：『水土保持技術規範』第 78・92 条（切土・盛土斜面と台形排水路の側壁勾配）"),
                    ("美國：FHWA HEC-15 及 USBR 小型渠道構造物設計手冊側坡比 z（zH : 1V）",
                     "United States: FHWA HEC-15 and USBR Design of Small Canal Structures, side slope z (zH : 1V)",
                     "米国：FHWA HEC-15 および USBR 小規模水路構造物設計マニュアルの側壁勾配 z（zH : 1V）"),
                    ("日本：農林水產省《土地改良事業計畫設計基準・水路工》法面坡比 1 : m（1 割 5 分即 m = 1.5）",
                     "Japan: MAFF Design Standards for Land Improvement Projects – Canals (土地改良事業計画設計基準・設計「水路工」), slope ratio 1 : m (“1-wari 5-bu” means m = 1.5)",
                     "日本：農林水産省『土地改良事業計画設計基準・設計「水路工」』法勾配 1 : m（1 割 5 分は m = 1.5）"),
                    ("歐盟：EN 1997-1 邊坡幾何與明渠水理學梯形側坡係數 z",
                     "EU: EN 1997-1 slope geometry and the trapezoidal side slope factor z of open-channel hydraulics",
                     "欧州：EN 1997-1 斜面形状と開水路水理の台形側壁勾配係数 z"),
                    ("常見合理經驗值：RC 矩形溝 m = 0；漿砌卵石梯形溝 m = 0.3 ～ 0.5；植生草溝與滯洪池邊坡 m = 1.5 ～ 3.0。",
                     "Typical range: RC rectangular ditch m = 0; mortared cobble trapezoidal ditch m = 0.3–0.5; grassed swales and detention pond slopes m = 1.5–3.0.",
                     "一般的な目安：RC 矩形水路 m = 0、練石積み台形水路 m = 0.3 ～ 0.5、植生水路・調整池法面 m = 1.5 ～ 3.0。"),
                    ("支援算式與換算：支援直接輸入坡比語法如 `1:1.5`、`0.5` 或 `1/2`。",
                     "Expressions and units: slope ratio syntax such as `1:1.5`, `0.5` or `1/2` is accepted.",
                     "計算式・単位：`1:1.5`、`0.5`、`1/2` のような勾配表記を直接入力できます。")
                ),

                // ---- 8. 底床坡度 (含單位自動換算情境) channel_bed_slope ----
                new("channel_bed_slope",
                    ("明渠與下水道 — 渠底／管底縱坡 S₀",
                     "Open channels and sewers — channel / pipe invert slope S₀",
                     "開水路・下水道 — 水路底・管底の縦断勾配 S₀"),
                    DiagramFamily.ChannelBedSlope, "bed_slope",
                    ("沿水流方向每單位水平長度之渠底下降高差 S₀ = (Z_上游 − Z_下游) / L（正值表示順流向下；負值為逆坡告警）！注意區分無因次比值 (m/m) 與百分比 (%)。",
                     "Drop in invert per unit horizontal length along the flow, S₀ = (Z_up − Z_down) / L (positive means falling downstream; negative triggers an adverse-slope warning)! Distinguish a dimensionless ratio (m/m) from a percentage (%).",
                     "流下方向の単位水平距離あたりの底高の低下量 S₀ = (Z_上流 − Z_下流) / L（正は下り勾配、負は逆勾配として警告）。無次元比 (m/m) と百分率 (%) を区別してください。"),
                    ("臺灣：《水土保持技術規範》第 82 條（流速 0.8～2.5 m/s，超過設跌水消能）、內政部《下水道工程設施標準》",
                     "Taiwan: Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 82 (velocity 0.8–2.5 m/s; provide drops for energy dissipation above that); MOI Sewerage Facility Standards (下水道工程設施標準)",
                     "台湾：『水土保持技術規範』第 82 条（流速 0.8～2.5 m/s、超える場合は落差工で減勢）、内政部『下水道工程設施標準』"),
                    ("美國：FHWA HEC-22 都市排水設計手冊管渠縱坡 S₀ 與最小自清流速規定",
                     "United States: FHWA HEC-22 Urban Drainage Design Manual, pipe slope S₀ and minimum self-cleansing velocity",
                     "米国：FHWA HEC-22 都市排水設計マニュアルの管渠勾配 S₀ と最小自浄流速"),
                    ("日本：日本下水道協會《下水道施設計畫・設計指針》管渠縱坡與最小流速（0.6～0.8 m/s 以上）",
                     "Japan: JSWA Design Guidelines for Sewerage Facilities (下水道施設計画・設計指針と解説), pipe slope and minimum velocity (0.6–0.8 m/s or more)",
                     "日本：日本下水道協会『下水道施設計画・設計指針と解説』管渠勾配と最小流速（0.6～0.8 m/s 以上）"),
                    ("歐盟：EN 752 建築物外排水與下水道系統水力坡降規定",
                     "EU: EN 752 drain and sewer systems outside buildings, hydraulic gradient requirements",
                     "欧州：EN 752 建物外の排水・下水道システムの動水勾配規定"),
                    ("常見合理經驗值：雨水幹管 S₀ ≈ 0.001 ～ 0.015（0.1% ～ 1.5%）；坡地排水溝 S₀ ≈ 0.01 ～ 0.10（大於 10% 為陡槽）。",
                     "Typical range: storm trunk sewers S₀ ≈ 0.001–0.015 (0.1%–1.5%); hillside drainage ditches S₀ ≈ 0.01–0.10 (above 10% is a steep chute).",
                     "一般的な目安：雨水幹線 S₀ ≈ 0.001 ～ 0.015（0.1% ～ 1.5%）、山腹排水路 S₀ ≈ 0.01 ～ 0.10（10% を超えると急流工）。"),
                    ("支援算式與換算：若欄位單位為 m/m，輸入 `1.5%` 或 `(12.8 - 11.3) / 100` 皆自動換算為 `0.015`！",
                     "Expressions and units: if the field is in m/m, `1.5%` or `(12.8 - 11.3) / 100` is converted to `0.015` automatically!",
                     "計算式・単位：欄の単位が m/m の場合、`1.5%` または `(12.8 - 11.3) / 100` と入力すると `0.015` に自動換算されます！")
                ),
                // ───── 鋼筋混凝土箱涵剛架尺寸 box_culvert_dim ─────
                new("box_culvert_dim",
                    ("單雙孔箱涵剛架 — 覆土深 H_fill 與頂底版淨跨結構",
                     "Single / twin-cell box culvert frame — fill depth H_fill and clear spans of the top and bottom slabs",
                     "単連・2 連ボックスカルバート — 土かぶり H_fill と頂版・底版の内空スパン"),
                    DiagramFamily.BoxCulvertSection, "box",
                    ("覆土深 H_fill 由箱涵頂版上表面垂直量至路基／地表設計高程（H_fill < 0.6 m 時輪重集中活載衝擊效應顯著放大）；淨跨 B、淨高 H 為孔內通水淨尺寸。",
                     "Fill depth H_fill is measured vertically from the top surface of the top slab to the design subgrade / ground level (below 0.6 m, concentrated wheel loads and impact effects increase markedly); clear span B and clear height H are the inside waterway dimensions.",
                     "土かぶり H_fill は頂版上面から路床・地表の計画高まで鉛直に測ります（H_fill < 0.6 m では輪荷重の集中と衝撃の影響が顕著に大きくなります）。内空幅 B・内空高 H は通水断面の内法寸法です。"),
                    ("臺灣：交通部《公路橋梁設計規範》剛架箱涵活載分布與《混凝土結構設計規範》(112) 第 21、24 章",
                     "Taiwan: MOTC Highway Bridge Design Code (公路橋梁設計規範), live load distribution on rigid-frame box culverts; Concrete Structure Design Code (混凝土結構設計規範) (2023), Chs. 21 and 24",
                     "台湾：交通部『公路橋梁設計規範』ラーメン式ボックスカルバートの活荷重分布、『混凝土結構設計規範』（2023 年版）第 21・24 章"),
                    ("美國：AASHTO LRFD §12.11 場鑄鋼筋混凝土箱涵剛架與覆土活載擴散規定",
                     "United States: AASHTO LRFD §12.11 cast-in-place reinforced concrete box culverts and live load distribution through fill",
                     "米国：AASHTO LRFD §12.11 場所打ち RC ボックスカルバートと土かぶりによる活荷重分散"),
                    ("日本：日本道路協會《道路土工—涵洞工指針》ＲＣ箱涵剛結構架解析規定",
                     "Japan: JRA Road Earthwork – Culvert Guidelines (道路土工－カルバート工指針), rigid-frame analysis of RC box culverts",
                     "日本：日本道路協会『道路土工－カルバート工指針』RC ボックスカルバートの剛結骨組解析"),
                    ("歐盟：EN 1991-2 埋設箱涵交通載重分布與 EN 1992-1-1 配筋規定",
                     "EU: EN 1991-2 traffic load distribution on buried box culverts and EN 1992-1-1 reinforcement rules",
                     "欧州：EN 1991-2 埋設ボックスカルバートの交通荷重分布と EN 1992-1-1 の配筋規定"),
                    ("常見合理經驗值：頂底版厚約為單孔淨跨之 1/12 ～ 1/9（且 ≥ 0.25～0.30 m），側牆厚約 1/12 淨高且 ≥ 0.25 m。",
                     "Typical range: top and bottom slabs about 1/12–1/9 of the cell clear span thick (and ≥ 0.25–0.30 m); side walls about 1/12 of the clear height and ≥ 0.25 m.",
                     "一般的な目安：頂版・底版厚は 1 連あたり内空幅の約 1/12 ～ 1/9（かつ ≥ 0.25～0.30 m）、側壁厚は内空高の約 1/12 かつ ≥ 0.25 m。"),
                    ("支援算式與換算：可輸入 `30cm`、`2.5 / 10` 等算式。",
                     "Expressions and units: enter `30cm`, `2.5 / 10` and similar expressions.",
                     "計算式・単位：`30cm`、`2.5 / 10` などの計算式を入力できます。")
                ),
                // ───── 盛水滯洪池體尺寸 water_tank_dim ─────
                new("water_tank_dim",
                    ("盛水滯洪池體 — 地下水位抗浮與池壁水密版厚",
                     "Water-retaining detention tank — groundwater uplift and watertight wall / slab thickness",
                     "貯水型調整池の躯体 — 地下水による浮上りと水密な壁・版厚"),
                    DiagramFamily.WaterTankSection, "tank",
                    ("設計地下水位自池底板下緣或地表起算（注意欄位標示基準）：空池檢核時水浮力 U 向上頂舉，仰賴池體自重＋底版外挑壓重土對抗（抗浮 FS ≥ 1.20）。",
                     "The design groundwater level is measured from the underside of the base slab or from the ground surface (check the field's reference): in the empty-tank check, uplift U pushes upward and is resisted by the tank self-weight plus the soil on the projecting base slab (uplift FS ≥ 1.20).",
                     "設計地下水位は底版下面または地表から測ります（欄の基準を確認してください）。空水時の照査では揚圧力 U が上向きに作用し、躯体自重と底版張出し部上の土の重量で抵抗します（浮上り安全率 FS ≥ 1.20）。"),
                    ("臺灣：《建築物基礎構造設計規範》(112) 抗浮穩定與《混凝土結構設計規範》水密裂縫控制",
                     "Taiwan: Building Foundation Structural Design Code (建築物基礎構造設計規範) (2023), uplift stability; Concrete Structure Design Code (混凝土結構設計規範), crack control for watertightness",
                     "台湾：『建築物基礎構造設計規範』（2023 年版）浮上り安定、『混凝土結構設計規範』水密性のためのひび割れ制御"),
                    ("美國：ACI 350-20 環境工程水密混凝土結構設計規範（環境折減與應力控制）",
                     "United States: ACI 350-20 Code Requirements for Environmental Engineering Concrete Structures (environmental durability factors and stress control)",
                     "米国：ACI 350-20 環境工学用コンクリート構造物の設計基準（環境耐久性係数と応力制御）"),
                    ("日本：日本下水道事業團《下水道構造物設計基準》池狀構造物抗上浮檢核（FS ≥ 1.2）與裂縫寬度限值",
                     "Japan: JS Design Standards for Sewerage Structures (下水道構造物設計基準), uplift check of tank structures (FS ≥ 1.2) and crack width limits",
                     "日本：日本下水道事業団『下水道構造物設計基準』池状構造物の浮上り照査（FS ≥ 1.2）とひび割れ幅の制限値"),
                    ("歐盟：EN 1992-3 盛水與貯液混凝土結構規範（水密等級 1：wk ≤ 0.05～0.20 mm）",
                     "EU: EN 1992-3 liquid retaining and containment structures (tightness class 1: wk ≤ 0.05–0.20 mm)",
                     "欧州：EN 1992-3 液体貯蔵・格納構造物（水密等級 1：wk ≤ 0.05～0.20 mm）"),
                    ("常見合理經驗值：RC 水池壁厚與底版厚一般 ≥ 0.25 ～ 0.45 m；外挑底版壓重寬度常取 0.4 ～ 1.0 m。",
                     "Typical range: RC tank walls and base slabs are generally ≥ 0.25–0.45 m thick; the projecting base slab used as ballast is commonly 0.4–1.0 m wide.",
                     "一般的な目安：RC 水槽の壁厚・底版厚は一般に ≥ 0.25 ～ 0.45 m、浮上り防止の底版張出し幅は 0.4 ～ 1.0 m 程度。"),
                    ("支援算式與換算：支援輸入 `35cm`、`0.25 + 0.10` 等算式。",
                     "Expressions and units: enter `35cm`, `0.25 + 0.10` and similar expressions.",
                     "計算式・単位：`35cm`、`0.25 + 0.10` などの計算式を入力できます。")
                ),
                // ───── 直接基礎承載基礎偏心距 foundation_eccentricity ─────
                new("foundation_eccentricity",
                    ("淺基礎承載 — 基底偏心距 e 與有效承載寬度 B′",
                     "Shallow foundation bearing — base eccentricity e and effective width B′",
                     "直接基礎の支持力 — 底面の偏心量 e と有効幅 B′"),
                    DiagramFamily.FoundationEccentricity, "ecc",
                    ("偏心距 e = M / V 自基礎形心起算（|e| ≤ B/6 時全斷面受壓無脫開；|e| < B/2 時 Meyerhof 折減有效寬度 B′ = B − 2|e|）。",
                     "Eccentricity e = M / V is measured from the footing centroid (|e| ≤ B/6: the whole base is in compression with no uplift; |e| < B/2: Meyerhof effective width B′ = B − 2|e|).",
                     "偏心量 e = M / V は基礎の図心から測ります（|e| ≤ B/6 で全断面圧縮となり浮上りなし、|e| < B/2 で Meyerhof の有効幅 B′ = B − 2|e|）。"),
                    ("臺灣：內政部《建築物基礎構造設計規範》(112) §6.2.3 偏心載重有效基礎面積與傾覆檢核",
                     "Taiwan: MOI Building Foundation Structural Design Code (建築物基礎構造設計規範) (2023) §6.2.3, effective footing area under eccentric load and overturning check",
                     "台湾：内政部『建築物基礎構造設計規範』（2023 年版）§6.2.3 偏心荷重時の有効基礎面積と転倒照査"),
                    ("美國：AASHTO LRFD §10.6.3.1.2c Meyerhof 偏心有效基礎寬度（B′ = B − 2e_B）",
                     "United States: AASHTO LRFD §10.6.3.1.2c Meyerhof effective footing width under eccentricity (B′ = B − 2e_B)",
                     "米国：AASHTO LRFD §10.6.3.1.2c Meyerhof の偏心時有効基礎幅（B′ = B − 2e_B）"),
                    ("日本：日本建築學會《建築基礎構造設計指針》偏心荷重直接基礎有效載荷寬度",
                     "Japan: AIJ Recommendations for Design of Building Foundations (建築基礎構造設計指針), effective loaded width of shallow foundations under eccentric load",
                     "日本：日本建築学会『建築基礎構造設計指針』偏心荷重を受ける直接基礎の有効載荷幅"),
                    ("歐盟：EN 1997-1 附錄 D3 偏心載重有效面積解析法（B′ = B − 2e）",
                     "EU: EN 1997-1 Annex D.3 effective area method for eccentric loads (B′ = B − 2e)",
                     "欧州：EN 1997-1 附属書 D.3 偏心荷重に対する有効面積法（B′ = B − 2e）"),
                    ("常見合理經驗值：常時載重宜控制 |e| ≤ B / 6（核心區內基底零拉力）；地震短期載重不得超出 |e| ≤ B / 3。",
                     "Typical range: keep |e| ≤ B / 6 under permanent loads (within the kern, no tension at the base); under short-term seismic loads |e| must not exceed B / 3.",
                     "一般的な目安：常時荷重では |e| ≤ B / 6（核内で底面に引張なし）、地震時の短期荷重でも |e| ≤ B / 3 を超えないようにします。"),
                    ("支援算式與換算：可直接輸入力矩除以軸力算式如 `120 / 450` 或 `15cm`。",
                     "Expressions and units: enter moment divided by axial force, e.g. `120 / 450`, or `15cm`.",
                     "計算式・単位：`120 / 450` のようにモーメント÷軸力の式や `15cm` を直接入力できます。")
                ),
                // ───── 剛性群樁樁帽尺寸與內部沖切 pile_cap_punching ─────
                new("pile_cap_punching",
                    ("剛性群樁樁帽 — 樁帽總厚 t 與 d/2 雙向沖切臨界周界",
                     "Rigid pile cap — total thickness t and two-way punching critical perimeter at d/2",
                     "剛な杭基礎フーチング — 全厚 t と d/2 位置の押抜きせん断照査周長"),
                    DiagramFamily.PileCapPunching, "cap",
                    ("樁帽總厚 t 扣除樁頭埋入（常 10 cm）與底筋保護層後為有效深度 d；雙向沖切臨界斷面位於柱面外擴 d/2 矩形周界 b₀，單向梁剪力位於距柱面 d 處。",
                     "Effective depth d is the total cap thickness t minus the pile embedment (usually 10 cm) and the bottom bar cover; the two-way punching critical section is the rectangular perimeter b₀ at d/2 outside the column faces, and one-way beam shear is checked at d from the column face.",
                     "有効高さ d はフーチング全厚 t から杭頭の埋込み（通常 10 cm）と下端筋のかぶりを差し引いたものです。押抜きせん断の照査断面は柱面から d/2 外側の矩形周長 b₀、一方向（梁）せん断は柱面から d の位置で照査します。"),
                    ("臺灣：《建築物混凝土結構設計規範》(112) §13.4.2 樁帽設計、§22.6 雙向剪力尺寸效應係數 λs = √(2/(1+0.004d)) ≤ 1.0",
                     "Taiwan: Building Concrete Structure Design Code (建築物混凝土結構設計規範) (2023) §13.4.2 pile cap design; §22.6 two-way shear size effect factor λs = √(2/(1+0.004d)) ≤ 1.0",
                     "台湾：『建築物混凝土結構設計規範』（2023 年版）§13.4.2 フーチング設計、§22.6 押抜きせん断の寸法効果係数 λs = √(2/(1+0.004d)) ≤ 1.0"),
                    ("美國：ACI 318-19 §13.4.2 及 §22.6.5.2 含尺寸效應因子 λs 之雙向沖切剪力檢核",
                     "United States: ACI 318-19 §13.4.2 and §22.6.5.2 two-way punching shear check including the size effect factor λs",
                     "米国：ACI 318-19 §13.4.2 および §22.6.5.2 寸法効果係数 λs を含む押抜きせん断照査"),
                    ("日本：日本道路協會《道路橋示方書・下部構造編》群樁承台（樁頭結合部）雙向貫穿剪力檢核",
                     "Japan: JRA Specifications for Highway Bridges – Substructures (道路橋示方書・同解説 Ⅳ下部構造編), punching shear check of pile group footings (pile head connections)",
                     "日本：日本道路協会『道路橋示方書・同解説 Ⅳ下部構造編』杭基礎フーチング（杭頭結合部）の押抜きせん断照査"),
                    ("歐盟：EN 1992-1-1 §6.4 柱周外擴控制周界雙向沖切剪力檢核",
                     "EU: EN 1992-1-1 §6.4 punching shear check at the control perimeter around the column",
                     "欧州：EN 1992-1-1 §6.4 柱周りの照査周長における押抜きせん断照査"),
                    ("常見合理經驗值：樁帽厚度常取 1.2 ～ 1.8 倍樁徑 D（一般 ≥ 0.80 ～ 1.50 m），樁中心距 S ≥ 2.5D ～ 3.0D。",
                     "Typical range: cap thickness commonly 1.2–1.8 times the pile diameter D (generally ≥ 0.80–1.50 m); pile centre spacing S ≥ 2.5D–3.0D.",
                     "一般的な目安：フーチング厚は杭径 D の 1.2 ～ 1.8 倍（一般に ≥ 0.80 ～ 1.50 m）、杭中心間隔 S ≥ 2.5D ～ 3.0D。"),
                    ("支援算式與換算：可輸入 `1.5 * 0.8`、`110cm` 等算式。",
                     "Expressions and units: enter `1.5 * 0.8`, `110cm` and similar expressions.",
                     "計算式・単位：`1.5 * 0.8`、`110cm` などの計算式を入力できます。")
                ),
                // ───── 地連續壁彈塑性開挖尺寸 diaphragm_wall_excav ─────
                new("diaphragm_wall_excav",
                    ("彈塑性連續壁 — 壁厚 t、貫入深 L 與地盤反力係數 kh",
                     "Elasto-plastic diaphragm wall — thickness t, embedment L and subgrade reaction coefficient kh",
                     "弾塑性法による地中連続壁 — 壁厚 t、根入れ L、水平地盤反力係数 kh"),
                    DiagramFamily.DiaphragmWallExcav, "wall_beam",
                    ("開挖深 H_e 與支撐深皆自地表 GL-0.0 向下為正；壁底總長 L − 最終開挖深 H_e 為貫入深度 D_p；kh 為土體水平彈簧勁度（隨變位達主動／被動極限自動進入塑性平台）。",
                     "Excavation depth H_e and strut depths are positive downward from ground level GL-0.0; the embedment depth D_p is the total wall length L minus the final excavation depth H_e; kh is the horizontal soil spring stiffness (it becomes plastic automatically once the displacement reaches the active / passive limit).",
                     "掘削深 H_e と切梁深さはいずれも地表 GL-0.0 から下向きを正とします。根入れ長 D_p は壁全長 L − 最終掘削深 H_e です。kh は地盤の水平ばね剛性で、変位が主働・受働の限界に達すると自動的に塑性域に入ります。"),
                    ("臺灣：內政部《建築物基礎構造設計規範》(112) §8.7.3 解說圖 8.7-5 彈塑性基床反力法與第 21、22 章配筋",
                     "Taiwan: MOI Building Foundation Structural Design Code (建築物基礎構造設計規範) (2023) §8.7.3, commentary Fig. 8.7-5 elasto-plastic subgrade reaction method; reinforcement per Chs. 21 and 22",
                     "台湾：内政部『建築物基礎構造設計規範』（2023 年版）§8.7.3 解説図 8.7-5 弾塑性地盤反力法、第 21・22 章の配筋"),
                    ("美國：FHWA-IF-99-015 深開挖支撐擋土牆設計與 ACI 318-19 結構牆條款",
                     "United States: FHWA-IF-99-015 design of braced walls for deep excavations and ACI 318-19 structural wall provisions",
                     "米国：FHWA-IF-99-015 深い掘削の支保土留め壁設計と ACI 318-19 の構造壁規定"),
                    ("日本：日本建築學會《山留設計施工指針》彈塑性基床反力法水平地盤反力係數 kh",
                     "Japan: AIJ Recommendations for Design and Construction of Earth Retaining Structures (山留め設計施工指針), elasto-plastic subgrade reaction method, horizontal subgrade reaction coefficient kh",
                     "日本：日本建築学会『山留め設計施工指針』弾塑性地盤反力法の水平地盤反力係数 kh"),
                    ("歐盟：EN 1997-1 §9.7 深開挖支撐擋土壁彈簧基床反力模型",
                     "EU: EN 1997-1 §9.7 spring subgrade reaction model for braced walls in deep excavations",
                     "欧州：EN 1997-1 §9.7 深い掘削の支保土留め壁のばね地盤反力モデル"),
                    ("常見合理經驗值：連續壁厚 t 約開挖深之 1/12 ～ 1/10（常見 0.60 ～ 1.20 m）；砂土貫入比 D_p/H_e ≈ 0.6 ～ 1.0，軟弱黏土 ≈ 0.8 ～ 1.3。",
                     "Typical range: wall thickness t about 1/12–1/10 of the excavation depth (commonly 0.60–1.20 m); embedment ratio D_p/H_e ≈ 0.6–1.0 in sand and ≈ 0.8–1.3 in soft clay.",
                     "一般的な目安：壁厚 t は掘削深の約 1/12 ～ 1/10（一般に 0.60 ～ 1.20 m）、根入れ比 D_p/H_e は砂質土で ≈ 0.6 ～ 1.0、軟弱粘性土で ≈ 0.8 ～ 1.3。"),
                    ("支援算式與換算：壁厚可輸 `80cm`，kh 支援科學記號如 `2e4` (kN/m³)。",
                     "Expressions and units: enter the thickness as `80cm`; kh accepts scientific notation such as `2e4` (kN/m³).",
                     "計算式・単位：壁厚は `80cm` のように入力でき、kh は `2e4` (kN/m³) のような指数表記に対応します。")
                ),
                // ───── 配筋保護層 rebar_cover ─────
                new("rebar_cover",
                    ("配筋保護層 — 淨保護層 c_c 與有效深度中心距 d′",
                     "Reinforcement cover — clear cover c_c and distance to bar centroid d′",
                     "配筋のかぶり — 純かぶり c_c と鉄筋図心までの距離 d′"),
                    DiagramFamily.RebarCoverSection, "cover",
                    ("請特別留意欄位說明為「淨保護層（混凝土外緣至最外層箍筋／主筋表面）」或「至主筋重心距離 d′ = c_c + d_tie + d_b/2」！有效深度 d = h − d′。",
                     "Check whether the field means clear cover (concrete face to the surface of the outermost tie / main bar) or the distance to the main bar centroid d′ = c_c + d_tie + d_b/2! Effective depth d = h − d′.",
                     "欄の定義が「純かぶり（コンクリート表面から最外側の帯鉄筋・主鉄筋の表面まで）」か「主鉄筋図心までの距離 d′ = c_c + d_tie + d_b/2」かに特に注意してください！有効高さ d = h − d′。"),
                    ("臺灣：《建築物混凝土結構設計規範》(112) 表 20.5.1.3.1：直接澆置接觸土壤且永久暴露者淨保護層 ≥ 7.5 cm",
                     "Taiwan: Building Concrete Structure Design Code (建築物混凝土結構設計規範) (2023) Table 20.5.1.3.1: concrete cast against and permanently exposed to earth, clear cover ≥ 7.5 cm",
                     "台湾：『建築物混凝土結構設計規範』（2023 年版）表 20.5.1.3.1：土に接して打設され常時土に接する部材の純かぶり ≥ 7.5 cm"),
                    ("美國：ACI 318-19 表 20.5.1.3.1 直接澆置並永久接觸土壤構件淨保護層 ≥ 3 in. (75 mm)",
                     "United States: ACI 318-19 Table 20.5.1.3.1, members cast against and permanently in contact with ground: clear cover ≥ 3 in. (75 mm)",
                     "米国：ACI 318-19 Table 20.5.1.3.1 土に接して打設され常時土に接する部材の純かぶり ≥ 3 in.（75 mm）"),
                    ("日本：土木學會 JSCE《混凝土標準示方書》接觸水中或土中構件最小保護層 ≥ 70～75 mm",
                     "Japan: JSCE Standard Specifications for Concrete Structures (コンクリート標準示方書), minimum cover ≥ 70–75 mm for members in water or soil",
                     "日本：土木学会『コンクリート標準示方書』水中・土中の部材の最小かぶり ≥ 70～75 mm"),
                    ("歐盟：EN 1992-1-1 §4.4.1.2 標稱保護層 c_nom = c_min,dur + Δc_dev（環境等級 XC2/XC4：40～75 mm）",
                     "EU: EN 1992-1-1 §4.4.1.2 nominal cover c_nom = c_min,dur + Δc_dev (exposure classes XC2/XC4: 40–75 mm)",
                     "欧州：EN 1992-1-1 §4.4.1.2 公称かぶり c_nom = c_min,dur + Δc_dev（環境区分 XC2/XC4：40～75 mm）"),
                    ("常見合理經驗值：基礎底版／連續壁／基樁接觸土壤面 ≥ 7.5 cm（至主筋中心約 9 ～ 10 cm）；池壁接觸水面 ≥ 5.0 cm。",
                     "Typical range: ≥ 7.5 cm on faces in contact with soil for footings / diaphragm walls / piles (about 9–10 cm to the main bar centre); ≥ 5.0 cm on tank wall faces in contact with water.",
                     "一般的な目安：基礎底版・地中連続壁・杭の土に接する面で ≥ 7.5 cm（主鉄筋中心まで約 9 ～ 10 cm）、水槽壁の水に接する面で ≥ 5.0 cm。"),
                    ("支援算式與換算：欄位單位為 cm 時，輸入 `75mm` 或 `3in` 自動轉為 `7.5` cm！",
                     "Expressions and units: when the field is in cm, `75mm` or `3in` is converted to `7.5` cm automatically!",
                     "計算式・単位：欄の単位が cm の場合、`75mm` または `3in` と入力すると `7.5` cm に自動換算されます！")
                )
            }.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when Resolve finds a card for the same path and label. It runs the full matching,
        /// so a caller that also needs the spec should call Resolve once rather than calling both.
        /// </summary>
        public static bool HasCard(string pathOrKey, string label = null) => Resolve(pathOrKey, label) != null;

        /// <summary>依參數路徑與項目名稱解析對應的說明卡片；無對應時回傳 null</summary>
        public static GeometryCardSpec? Resolve(string pathOrKey, string label = null)
        {
            // A blank or whitespace path matches nothing. The label alone never yields a card
            // unless a path is also given.
            if (string.IsNullOrWhiteSpace(pathOrKey)) return null;
            // Matching works on lower-case text, so every key fragment tested below must be
            // written in lower case. Example: 'Tools.Cantilever_Wall.Key_X_m' becomes
            // 'tools.cantilever_wall.key_x_m'.
            string key = pathOrKey.Trim().ToLowerInvariant();
            // lastToken is the segment after the final dot, or the whole key when there is no dot;
            // for the example above it is 'key_x_m'. Structure tests below look at the whole key,
            // while field tests look at lastToken.
            string lastToken = key.Contains('.') ? key[(key.LastIndexOf('.') + 1)..] : key;
            // A null label is treated as empty so the Contains calls below cannot throw. The label
            // is only trimmed, not lower-cased, which matters little because its keywords here are
            // Chinese.
            string lbl = (label ?? "").Trim();

            // 鋼筋混凝土保護層優先匹配
            if (lastToken.Contains("cover") || lbl.Contains("保護層"))
                return SpecsById["rebar_cover"];

            // 扶壁式擋土牆 (Counterfort Retaining Wall)
            if (key.Contains("counterfort"))
            {
                // Blocks run in order and the first hit returns. A key that enters a structure
                // block but matches none of its fields falls through to the later blocks. Example:
                // 'counterfort_wall.heel_m' returns counterfort_heel here.
                // 'counterfort_wall.stem_top_m' misses this block, reaches the general wall block
                // below and returns cantilever_wall_height.
                if (lastToken is "clear_spacing_m" or "rib_t_m" or "ribs")
                    return SpecsById["counterfort_spacing"];
                if (lastToken is "heel_m")
                    return SpecsById["counterfort_heel"];
                if (lastToken is "toe_m")
                    return SpecsById["counterfort_toe"];
                // Stem face and base thickness share the height card, whose diagram shows the
                // whole wall section.
                if (lastToken is "height_m" or "face_t_m" or "base_t_m")
                    return SpecsById["cantilever_wall_height"];
            }

            // 透水壩柱式開口 (Slit Check Dam)
            if (key.Contains("slit_dam"))
            {
                // Every slit-dam field listed here, including the post sizes and the opening rule,
                // opens the same opening card.
                if (lastToken is "opening_m" or "boulder_d_m" or "post_width_m" or "post_depth_m" or "opening_rule")
                    return SpecsById["slit_dam_opening"];
            }

            // 跨河橋墩 (Bridge Scour Pier)
            if (key.Contains("bridge"))
            {
                // Unlike most blocks, this one tests substrings of the field name and also accepts
                // the two label keywords. Any bridge field whose name contains 'skew', 'attack',
                // 'angle' or 'pier' therefore gets the skew card; for example,
                // 'bridge.pier_width_m' contains 'pier' and returns bridge_skew_angle.
                if (lastToken.Contains("skew") || lastToken.Contains("attack") || lastToken.Contains("angle") || lastToken.Contains("pier") ||
                    lbl.Contains("攻角") || lbl.Contains("偏角"))
                {
                    return SpecsById["bridge_skew_angle"];
                }
            }

            // 連續壁彈塑性開挖 (Diaphragm Wall Excavation)
            if (key.Contains("wall_beam"))
            {
                // This test must come before the general wall test, because 'wall_beam' also
                // contains 'wall'. The wall block below also excludes wall_beam explicitly.
                // Diaphragm-wall fields not listed here therefore skip the cantilever cards and go
                // on to the slope checks, or end with null.
                if (lastToken is "wall_t_m" or "kh_kn_m3" or "wall_tip_m" or "ei_knm2" or "depth_m" or
                                 "layer1_kh" or "layer2_kh" or "stage1_depth_m" or "stage2_depth_m" or "stage3_depth_m")
                    return SpecsById["diaphragm_wall_excav"];
            }

            // 懸臂式擋土牆 (Cantilever Retaining Wall) 與 一般牆身幾何
            if (key.Contains("wall") && !key.Contains("wall_beam"))
            {
                // Cantilever walls reuse the counterfort heel and toe cards and their heel/toe
                // drawing. A tank key that contains 'wall', such as 'water_tank.wall_m', passes
                // through this block without a match and is caught by the tank block further down.
                if (lastToken is "heel_m") return SpecsById["counterfort_heel"];
                if (lastToken is "toe_m") return SpecsById["counterfort_toe"];
                if (lastToken is "key_depth_m" or "key_width_m" or "key_x_m")
                    return SpecsById["cantilever_wall_key"];
                // stem_cutoff_m and base_thickness_m also open the height card, whose diagram
                // shows the base and the key below it.
                if (lastToken is "height_m" or "stem_top_m" or "stem_bottom_m" or "base_thickness_m" or "stem_cutoff_m")
                    return SpecsById["cantilever_wall_height"];
            }

            // 鋼筋混凝土箱涵剛架 (Box Culvert)
            if (key.Contains("box_culvert"))
            {
                // All box culvert dimensions share one card, although its diagram marks only the
                // fill depth and the clear span.
                if (lastToken is "span_m" or "rise_m" or "fill_m" or "wall_m" or "wing_m" or "top_m" or "bottom_m")
                    return SpecsById["box_culvert_dim"];
            }

            // 盛水滯洪池體 (Water Detention Tank)
            if (key.Contains("water_tank") || key.Contains(".tanks."))
            {
                // Matches either 'water_tank' or a '.tanks.' segment. The dots on both sides
                // require 'tanks' to be a whole middle segment of the path.
                if (lastToken is "wall_m" or "base_m" or "water_m" or "gwt_m" or "toe_m" or "height_m")
                    return SpecsById["water_tank_dim"];
            }

            // 剛性群樁承台 (Rigid Pile Cap)
            if (key.Contains("pile_cap"))
            {
                // Every pile cap dimension listed here opens the punching card.
                if (lastToken is "thickness_m" or "pile_d_m" or "length_x_m" or "width_y_m" or "column_x_m" or "column_y_m")
                    return SpecsById["pile_cap_punching"];
            }

            // 直接基礎承載基礎 (Shallow Foundation Bearing)
            if (key.Contains("bearing"))
            {
                // Keys containing 'bearing' map the eccentricity, embedment and width fields to
                // one card. Each name is matched exactly, so a field that merely ends in 'b_m' is
                // not caught.
                if (lastToken is "ex_m" or "ey_m" or "ecc_m" or "df_m" or "b_m")
                    return SpecsById["foundation_eccentricity"];
            }

            // 側坡比 / 邊坡比 (Side Slope / Slope)
            if (lastToken is "side_slope" or "z_slope" or "m_slope" or "beta_deg" || lbl.Contains("側坡") || lbl.Contains("坡比") || lbl.Contains("坡角"))
            {
                // The last two tests apply to any key that no structure block returned for. A
                // field named 'side_slope', or a label with one of these keywords, gets a card
                // even outside the blocks above. Side slope is tested first, so a label containing
                // both '坡比' and '縱坡' opens the side-slope card.
                return SpecsById["channel_side_slope"];
            }

            // 底床坡度 / 管底坡度 / 縱坡 (Longitudinal Slope / Invert Slope)
            if (lastToken is "slope" or "bed_slope" or "s0" or "grade" || lbl.Contains("縱坡") || lbl.Contains("渠底坡度") || lbl.Contains("管底坡度"))
            {
                // 'slope' is matched as an exact field name, so 'side_slope' never reaches this
                // check; the test above has already taken it.
                return SpecsById["channel_bed_slope"];
            }

            // With no card, HasCard returns false, AttachToToolFieldLabel attaches nothing, and
            // RefreshParamContainerBinding hides any badge left from an earlier item.
            return null;
        }

        // =====================================================================
        //  工具欄位標籤掛載說明卡片
        // =====================================================================

        /// <summary>
        /// 為工具欄位標籤掛載懸停說明與「?」按鈕；若標籤位於 Grid 中，
        /// 則以 DockPanel 包裝標籤與按鈕並置回原儲存格。
        /// </summary>
        public static Button? AttachToToolFieldLabel(string toolName, string fieldKey, string fieldLabel, TextBlock labelBlock)
        {
            // Tool name and field key are joined with a dot so that Resolve's lastToken is the
            // field key. Example: 'pile_cap' + 'thickness_m' gives 'pile_cap.thickness_m', which
            // resolves to pile_cap_punching. If the field key itself contains dots, only its last
            // segment is tested.
            var spec = Resolve(toolName + "." + fieldKey, fieldLabel);
            // Without a card the label is left untouched and null is returned, so callers have to
            // allow for a missing badge.
            if (spec == null) return null;

            // The label itself gets the delayed hover, in addition to the badge's click.
            AttachHoverBehavior(labelBlock, spec);

            // 建立「?」按鈕
            var badge = CreateQuestionBadgeButton(spec);

            // Only a Grid parent is rewired. For any other parent, the badge comes back without a
            // parent and the caller has to place it.
            if (labelBlock.Parent is Grid g)
            {
                // Row and column are read before the label is removed, so the wrapper can take
                // over the label's cell.
                int col = Grid.GetColumn(labelBlock);
                int row = Grid.GetRow(labelBlock);
                var labelMargin = labelBlock.Margin;
                // The label must leave the Grid before it can be added to the DockPanel, because a
                // WPF element can have only one logical parent.
                g.Children.Remove(labelBlock);

                // 原 Margin 移至外層 DockPanel
                labelBlock.Margin = new Thickness(0, 0, 4, 0);

                // The badge is docked right and added before the label. With LastChildFill, the
                // label, added last, takes the remaining width, so the badge stays at the right
                // edge of the cell.
                var wrap = new DockPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = labelMargin,
                    LastChildFill = true
                };
                DockPanel.SetDock(badge, Dock.Right);
                wrap.Children.Add(badge);
                wrap.Children.Add(labelBlock);

                Grid.SetColumn(wrap, col);
                Grid.SetRow(wrap, row);
                // The wrapper is inserted at index 0, so it is drawn beneath any later sibling
                // that shares its cell.
                g.Children.Insert(0, wrap);
            }

            // The badge is returned so the caller can adjust it further. Its click handler reads
            // the spec stored on the button at click time.
            return badge;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  通用參數容器之卡片掛載：首列為 [名稱 TextBlock]，於容器載入或
        //  DataContext 變更時補掛「?」按鈕與懸停說明。
        // ─────────────────────────────────────────────────────────────────────
        private static readonly System.Windows.DependencyProperty
            ContainerHookedProperty = System.Windows.DependencyProperty.RegisterAttached(
                "ContainerHooked", typeof(bool), typeof(ParamGeometryTooltipCard),
                new System.Windows.PropertyMetadata(false));

        /// <summary>參數容器之說明卡片掛接點</summary>
        internal static void EnhanceParamContainer(DependencyObject container)
        {
            // The hook relies on Loaded and DataContextChanged, which only FrameworkElement
            // provides, so any other container is ignored.
            if (container is not FrameworkElement fe) return;
            // The attached flag means Loaded and DataContextChanged are subscribed only once per
            // container. A container passed in again therefore gets a new refresh, but its
            // handlers are not multiplied.
            if ((bool)fe.GetValue(ContainerHookedProperty))
            {
                // 已掛接（同一容器被複用）：延後重新整理
                fe.Dispatcher.BeginInvoke(new System.Action(() => RefreshParamContainerBinding(fe)),
                                          System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }

            fe.SetValue(ContainerHookedProperty, true);
            // Loaded runs the refresh directly because the template's visual tree exists by then.
            // Loaded also fires again whenever the container is added back to the tree, which
            // gives another refresh.
            fe.Loaded += (_, _) => RefreshParamContainerBinding(fe);
            // On a DataContext change, the refresh is queued at Loaded priority. It then runs
            // after the dispatcher has processed layout, when the presenter for the new item is in
            // place, rather than searching the tree as it was before the change.
            fe.DataContextChanged += (_, _) =>
                fe.Dispatcher.BeginInvoke(new System.Action(() => RefreshParamContainerBinding(fe)),
                                          System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>依目前 DataContext（ParamItem）解析卡片，於首列名稱右側掛載「?」按鈕並更新懸停說明。</summary>
        private static void RefreshParamContainerBinding(FrameworkElement container)
        {
            // A DataContext that isn't a ParamItem leaves spec null. That hides any existing badge
            // and clears the spec stored on the label.
            var paramItem = container.DataContext as ParamItem;
            var spec = paramItem != null ? Resolve(paramItem.Path, paramItem.Label) : null;

            // Table parameters get the spreadsheet behaviour on their nested DataGrid. This step
            // runs on every refresh, whether or not a card exists.
            if (paramItem != null && paramItem.Kind == ParamKind.Table)
            {
                var nestedGrid = FindDescendant<DataGrid>(container);
                if (nestedGrid != null)
                {
                    SmartSpreadsheetGrid.AttachToParamDataGrid(nestedGrid);
                }
            }

            // The head presenter is the one showing the item's name. Presenters that contain a
            // DataGrid are skipped, so a table body is not mistaken for the head.
            var presenter = FindParamHeadPresenter(container);
            if (presenter == null) return;
            // The first StackPanel found depth-first inside the head is taken as the name row. Its
            // first child is expected to be either the bare name TextBlock or the DockPanel this
            // method wrapped it in earlier.
            var head = FindDescendant<StackPanel>(presenter);
            if (head == null || head.Children.Count == 0) return;

            // The badge made on an earlier refresh is kept on the StackPanel. Later refreshes can
            // then find and retarget it instead of adding a second one.
            var badge = head.GetValue(QuestionBadgeProperty) as Button;
            TextBlock? labelTb = null;

            // First pass, while the name is still a bare TextBlock. It is wrapped only when a card
            // exists, so a row without a card keeps its plain layout until a later DataContext
            // brings one.
            if (head.Children[0] is TextBlock tb)
            {
                labelTb = tb;
                if (spec != null)
                {
                    // 將名稱 TextBlock 以 DockPanel 包裝，右側置入「?」按鈕
                    head.Children.RemoveAt(0);
                    // The TextBlock is removed first so it can join the DockPanel. Re-inserting
                    // the wrapper at index 0 keeps the rest of the head in its earlier order.
                    var hostDock = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
                    badge = CreateQuestionBadgeButton(spec);
                    // A new badge is created here, since this branch is reached only while the
                    // name is still unwrapped and no badge has been stored for it yet.
                    badge.Margin = new Thickness(4, 0, 2, 0);
                    DockPanel.SetDock(badge, Dock.Right);
                    hostDock.Children.Add(badge);
                    hostDock.Children.Add(tb);
                    head.Children.Insert(0, hostDock);
                    head.SetValue(QuestionBadgeProperty, badge);
                }
            }
            else if (head.Children[0] is DockPanel hostDock)
            {
                // 已包裝過：取回其中的名稱 TextBlock
                labelTb = hostDock.Children.OfType<TextBlock>().FirstOrDefault();
            }

            // The spec is stored on the label even when it is null, and this controls hover.
            // MouseEnter only starts the timer when a spec is present, so a null here silences
            // hover left over from an earlier item.
            if (labelTb != null)
            {
                labelTb.SetValue(AttachedSpecProperty, spec);
                // AttachHoverBehavior adds its handlers only the first time for each element.
                // Calling it on every refresh therefore updates the spec without stacking timers.
                if (spec != null) AttachHoverBehavior(labelTb, spec);
            }
            if (badge != null)
            {
                // The badge's click handler reads this property when clicked, so setting it
                // retargets the existing badge. Collapsed removes the badge from layout when the
                // new item has no card.
                badge.SetValue(AttachedSpecProperty, spec);
                badge.Visibility = spec != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Depth-first search that returns the first ContentPresenter showing a ParamItem,
        /// containing a StackPanel and containing no DataGrid. A presenter that fails the test is
        /// still searched inside, so a nested match beneath it can be found. It returns null when
        /// nothing matches, and the refresh then stops.
        /// </summary>
        private static ContentPresenter? FindParamHeadPresenter(DependencyObject root)
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is ContentPresenter cp
                    && cp.Content is ParamItem
                    && FindDescendant<StackPanel>(cp) != null
                    && FindDescendant<DataGrid>(cp) == null)
                    return cp;
                var hit = FindParamHeadPresenter(child);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Pre-order depth-first search of the visual tree: each child is tested, then its whole
        /// subtree, before the next sibling, and the first match in that order is returned. The
        /// root itself is never tested. Elements whose templates are not yet applied have no visual
        /// children to search.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is T hit) return hit;
                var deeper = FindDescendant<T>(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>
        /// Attached to the head StackPanel to remember the badge created for it, so repeated
        /// refreshes reuse that one button.
        /// </summary>
        private static readonly System.Windows.DependencyProperty
            QuestionBadgeProperty = System.Windows.DependencyProperty.RegisterAttached(
                "QuestionBadge", typeof(System.Windows.Controls.Button), typeof(ParamGeometryTooltipCard),
                new System.Windows.PropertyMetadata(null));

        /// <summary>
        /// Builds a 16×16 '?' button. Its background, foreground and border brushes come from theme
        /// resources by reference, so they follow a theme change.
        /// </summary>
        private static Button CreateQuestionBadgeButton(GeometryCardSpec initialSpec)
        {
            var btn = new Button
            {
                Content = "?",
                Width = 16,
                Height = 16,
                Padding = new Thickness(0),
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            LiveToolTip.Set(btn, () => GeometryCardText.BadgeTip);
            // The initial spec is stored on the button rather than captured by the click handler.
            // Callers can therefore retarget the badge later just by setting the property.
            btn.SetValue(AttachedSpecProperty, initialSpec);
            btn.SetResourceReference(Button.BackgroundProperty, "AccentSoft");
            btn.SetResourceReference(Button.ForegroundProperty, "Primary");
            btn.SetResourceReference(Button.BorderBrushProperty, "Line");
            btn.BorderThickness = new Thickness(1);
            System.Windows.Automation.AutomationProperties.SetName(btn, GeometryCardText.BadgeAutomationName);

            // A click opens the card at once, skipping the hover delay, and Handled stops the
            // click from bubbling further. A button with no spec stored does nothing when clicked.
            btn.Click += (s, e) =>
            {
                if (s is FrameworkElement fe && fe.GetValue(AttachedSpecProperty) is GeometryCardSpec spec)
                {
                    ShowCard(fe, spec);
                    e.Handled = true;
                }
            };
            return btn;
        }

        // =====================================================================
        //  懸停行為與浮動卡片共用邏輯
        // =====================================================================

        private static readonly DependencyProperty HoverTimerProperty =
            DependencyProperty.RegisterAttached("HoverTimer", typeof(DispatcherTimer), typeof(ParamGeometryTooltipCard), new PropertyMetadata(null));

        /// <summary>
        /// Spec attached to a label or badge. The hover tick, MouseEnter and the badge click all
        /// read it when they fire, so updating it redirects the existing handlers. A null value
        /// disables hover on that element.
        /// </summary>
        private static readonly DependencyProperty AttachedSpecProperty =
            DependencyProperty.RegisterAttached("AttachedSpec", typeof(GeometryCardSpec), typeof(ParamGeometryTooltipCard), new PropertyMetadata(null));

        /// <summary>
        /// Gives an element a delayed open: entering starts a per-element timer, and leaving stops
        /// it and schedules the shared close timer.
        /// </summary>
        private static void AttachHoverBehavior(FrameworkElement target, GeometryCardSpec spec)
        {
            // The spec is updated on every call, even when the handlers already exist.
            target.SetValue(AttachedSpecProperty, spec);
            // An existing timer means the handlers were attached earlier. Returning here keeps one
            // timer and one pair of mouse handlers per element.
            if (target.GetValue(HoverTimerProperty) is DispatcherTimer) return;

            // Each element gets its own timer, so hovering one label doesn't reset another's
            // countdown. DispatcherTimer ticks on the UI dispatcher, so the tick can read the
            // element's state directly.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HoverDelayMs) };
            // The tick fires once: it stops itself, then opens the card only if the pointer is
            // still over the element and a spec is still attached. Example: enter at 0 ms and
            // leave at 300 ms; the timer is stopped before its 400 ms tick, so no card opens.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (target.IsMouseOver && target.GetValue(AttachedSpecProperty) is GeometryCardSpec s)
                    ShowCard(target, s);
            };
            // Stored on the element both as the 'already attached' marker and to keep exactly one
            // timer per element.
            target.SetValue(HoverTimerProperty, timer);

            target.MouseEnter += (_, _) =>
            {
                // Entering cancels a pending close, so moving from the card back to its label
                // keeps the card open. Stopping before starting restarts the full HoverDelayMs
                // wait.
                if (target.GetValue(AttachedSpecProperty) is GeometryCardSpec)
                {
                    _closeTimer?.Stop();
                    timer.Stop();
                    timer.Start();
                }
            };
            target.MouseLeave += (_, _) =>
            {
                // Leaving does not close the card at once. The shared close timer gives the
                // pointer time to travel from the label to the card.
                timer.Stop();
                ScheduleAutoClose();
            };
        }

        /// <summary>
        /// One close timer shared by every anchor and card, created on first use. A MouseEnter on
        /// any anchor or on the card stops it.
        /// </summary>
        private static DispatcherTimer? _closeTimer;

        /// <summary>
        /// Restarts a 260 ms countdown; when it ends, the card closes unless the pointer is over
        /// the card or its anchor. Repeated calls only push the deadline back. Example: leave the
        /// label at 0 ms and enter the card at 150 ms; the card's MouseEnter stops the timer, so
        /// the card stays open.
        /// </summary>
        private static void ScheduleAutoClose()
        {
            if (_closeTimer == null)
            {
                _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
                _closeTimer.Tick += (_, _) =>
                {
                    _closeTimer.Stop();
                    // Checked at tick time, so a pointer resting on the card or the anchor keeps
                    // the card open even without a new enter event.
                    if (_sharedPopup?.Child is FrameworkElement fe && fe.IsMouseOver) return;
                    if (_activeAnchor != null && _activeAnchor.IsMouseOver) return;
                    HideCard();
                };
            }
            _closeTimer.Stop();
            _closeTimer.Start();
        }

        /// <summary>
        /// True only while the shared popup exists and is open; false before any card has been
        /// shown.
        /// </summary>
        public static bool IsPopupOpen => _sharedPopup?.IsOpen == true;

        /// <summary>
        /// Last spec set by BuildCardElement or ShowCard. HideCard doesn't clear it.
        /// </summary>
        public static GeometryCardSpec? ActiveSpec => _activeSpec;

        /// <summary>
        /// Closes without disposing anything: the popup and its last card are kept for the next
        /// ShowCard. Clearing the anchor means the close timer's anchor check no longer refers to
        /// the old element.
        /// </summary>
        public static void HideCard()
        {
            if (_sharedPopup != null) _sharedPopup.IsOpen = false;
            _activeAnchor = null;
        }

        /// <summary>
        /// Number of dimension arrows drawn by the last BuildCardElement. Orange lines and outlines
        /// drawn in other ways are not counted: the skew axis, the eccentric load line and the
        /// punching perimeter.
        /// </summary>
        public static int LastRenderedOrangeArrowCount { get; private set; }

        /// <summary>
        /// When set, DetectJurisdiction uses this ahead of any window setting; null or blank
        /// restores normal detection.
        /// </summary>
        public static string? OverrideJurisdiction { get; set; } = null;

        /// <summary>
        /// 將規範代碼正規化為 TW / US / JP / EU 四大規範標籤。<paramref name="raw"/> 可為
        /// 含轄區字樣之規範代碼或語系代碼；空白時回傳 TW。
        /// </summary>
        public static string NormalizeJurisdiction(string raw)
        {
            // Blank input normalizes to TW, which GetCitation also treats as its default.
            if (string.IsNullOrWhiteSpace(raw)) return "TW";
            // The tests are plain substring checks on the upper-cased text, run in the order US,
            // JP, EU, and the first group that matches wins. Examples: 'en-US' becomes 'EN-US',
            // which contains 'US' and returns US even though it also contains 'EN'. 'ja-JP'
            // returns JP, 'EN1997' returns EU, and 'zh-TW' matches nothing and returns TW.
            string u = raw.Trim().ToUpperInvariant();
            if (u.Contains("US") || u.Contains("ACI") || u.Contains("AASHTO") || u.Contains("FHWA") || u.Contains("ASCE"))
                return "US";
            if (u.Contains("JP") || u.Contains("JA") || u.Contains("JIS") || u.Contains("JSCE") || u.Contains("MLIT"))
                return "JP";
            if (u.Contains("EU") || u.Contains("EN") || u.Contains("EC") || u.Contains("EURO"))
                return "EU";
            // Any text matching no keyword, including unknown codes, is treated as TW.
            return "TW";
        }

        /// <summary>
        /// 偵測當前規範轄區：優先採用 <see cref="OverrideJurisdiction"/>，
        /// 再取所屬 MainWindow 之專案規範代碼或工具市場設定。
        /// </summary>
        public static string DetectJurisdiction(DependencyObject? anchor = null)
        {
            // The override takes precedence over the window's settings. ShowCard's
            // forceJurisdiction bypasses this method altogether.
            if (!string.IsNullOrWhiteSpace(OverrideJurisdiction))
                return NormalizeJurisdiction(OverrideJurisdiction);
            // With an anchor, only the anchor's own window is consulted. An anchor not currently
            // in a window gets null from Window.GetWindow, and the result is TW without trying the
            // application's main window. Without an anchor the main window is used. Either way,
            // only a MainWindow can supply settings.
            if ((anchor != null ? Window.GetWindow(anchor) : Application.Current?.MainWindow) is MainWindow mw)
            {
                // The project's code takes precedence over the tool market setting, and both go
                // through NormalizeJurisdiction.
                string ovr = mw.TryGetProjectJurisdictionCode();
                if (!string.IsNullOrWhiteSpace(ovr)) return NormalizeJurisdiction(ovr);
                return NormalizeJurisdiction(mw.EffectiveToolMarket);
            }
            return "TW";
        }

        /// <summary>建構說明卡片</summary>
        public static Border BuildCardElement(GeometryCardSpec spec, string jurisdiction)
        {
            // Has side effects on shared state: it sets the active spec, citation block and
            // diagram canvas, and it refills the pill table. Building a card, even one never
            // shown, therefore retargets later jurisdiction switches to that card.
            string jur = NormalizeJurisdiction(jurisdiction);
            _activeSpec = spec;
            // The previous card's pills are dropped so UpdateJurisdictionPillVisuals restyles only
            // this card's four.
            _jurPills.Clear();

            // A fixed width keeps text wrapping and the fixed-size diagram predictable; the card
            // grows only in height.
            const double CardWidth = 376.0;
            var border = new Border
            {
                Width = CardWidth,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1.2),
                Padding = new Thickness(12, 10, 12, 11),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16, ShadowDepth = 4, Opacity = 0.22, Color = Colors.Black
                }
            };
            // Card background and border come from theme resources by reference. The diagram uses
            // fixed frozen brushes, so it looks the same in any theme.
            border.SetResourceReference(Border.BackgroundProperty, "Surface");
            border.SetResourceReference(Border.BorderBrushProperty, "Primary");

            var stack = new StackPanel();

            // ── 第一列：標題 + 右側關閉鈕 ──
            var headerGrid = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The close button calls HideCard directly, bypassing the close timer's pointer
            // checks.
            var closeBtn = new Button
            {
                Content = "×",
                Width = 20,
                Height = 20,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0),
                FontSize = 12,
                ToolTip = GeometryCardText.CloseTip
            };
            closeBtn.Click += (_, _) => HideCard();
            DockPanel.SetDock(closeBtn, Dock.Right);
            headerGrid.Children.Add(closeBtn);

            // The spec's title is read here, so its language is whatever CardText picks at build
            // time.
            var title = new TextBlock
            {
                Text = "📐 " + spec.Title,
                FontWeight = FontWeights.Bold,
                FontSize = 12.8,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            headerGrid.Children.Add(title);

            stack.Children.Add(headerGrid);

            // ── 第二列：示意圖（342 寬矢量畫板）──
            var diagramBorder = new Border
            {
                Background = DiagramBgBrush,
                BorderBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4),
                Margin = new Thickness(0, 0, 0, 7)
            };

            // The diagram is drawn in fixed canvas coordinates, x 0–342 and y 0–132. ClipToBounds
            // cuts off anything outside that box, so RenderVectorDiagram's coordinates must stay
            // inside it.
            var diagramCanvas = new Canvas
            {
                Width = 342,
                Height = 132,
                ClipToBounds = true
            };
            _activeDiagramCanvas = diagramCanvas;
            // The diagram is drawn while the card is built, and the arrow count is kept for
            // callers that inspect the last render.
            LastRenderedOrangeArrowCount = RenderVectorDiagram(diagramCanvas, spec);
            diagramBorder.Child = diagramCanvas;
            stack.Children.Add(diagramBorder);

            // ── 第三列：橙色底之物理量符號規範 ──
            var signCell = new Border
            {
                Background = HighlightOrangeSoftBrush,
                BorderBrush = HighlightOrangeBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 0, 7),
                Child = new TextBlock
                {
                    Text = GeometryCardText.SignConventionPrefix + spec.SignConvention,
                    FontSize = 11.3,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(154, 52, 18)),
                    TextWrapping = TextWrapping.Wrap
                }
            };
            stack.Children.Add(signCell);

            // ── 第四列：規範引用條文與轄區切換 ──
            var citationHeaderRow = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
            var pillsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The pills are docked right and added to the row before the heading, because a
            // DockPanel gives the fill to its last child. Added after the heading, they would take
            // the remaining width instead.
            DockPanel.SetDock(pillsPanel, Dock.Right);

            // Starts with the citation for the jurisdiction chosen at build time.
            // SwitchActiveCardJurisdiction replaces this text later.
            var citationText = new TextBlock
            {
                Text = spec.GetCitation(jur),
                FontSize = 11.3,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            citationText.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            // Kept so that pill clicks can update this block in place.
            _activeCitationBlock = citationText;

            // 四大規範切換膠囊
            foreach (string code in new[] { "TW", "US", "JP", "EU" })
            {
                // Pill labels come from GeometryCardText, while Tag and the dictionary key use the
                // normalized code. A click therefore passes NormalizeJurisdiction a code it
                // returns unchanged.
                string labelTxt = GeometryCardText.JurisdictionPill(code);

                var pill = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(5, 1, 5, 1),
                    Margin = new Thickness(2, 0, 0, 0),
                    Cursor = Cursors.Hand,
                    Tag = code,
                    Child = new TextBlock { Text = labelTxt, FontSize = 10.5, FontWeight = FontWeights.SemiBold }
                };

                // Each pill's handler calls the switch with its own code. Handled stops the
                // mouse-up from bubbling to the card's ancestors.
                string capCode = code;
                pill.MouseLeftButtonUp += (_, e) =>
                {
                    SwitchActiveCardJurisdiction(capCode);
                    e.Handled = true;
                };

                // Pills are registered before the styling pass below, so the initial highlight
                // reaches all four.
                _jurPills[code] = pill;
                pillsPanel.Children.Add(pill);
            }
            // Highlights the pill for the build-time jurisdiction and gives the other three the
            // muted style.
            UpdateJurisdictionPillVisuals(jur);

            citationHeaderRow.Children.Add(pillsPanel);

            // Added after the docked pills, so the heading fills the row's remaining width to
            // their left.
            var citationHead = new TextBlock
            {
                Text = GeometryCardText.SectionCode,
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            citationHead.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
            citationHeaderRow.Children.Add(citationHead);

            stack.Children.Add(citationHeaderRow);
            stack.Children.Add(citationText);

            // ── 第五列：實務常見合理經驗值 ──
            stack.Children.Add(BuildInfoRow(GeometryCardText.SectionRange, spec.EmpiricalRange));

            // ── 第六列：算式與單位轉換提示 ──
            stack.Children.Add(BuildInfoRow(GeometryCardText.SectionExpression, spec.ExpressionHint));

            // The card is returned unshown. ShowCard puts it in the popup and attaches its hover
            // handlers.
            border.Child = stack;
            return border;
        }

        /// <summary>
        /// A frozen brush can't be changed afterwards and can be shared across elements and
        /// threads. That lets the static brushes below be reused by every card.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Opens a card under the anchor: it stops any pending close, records the anchor and spec,
        /// builds a new card and swaps it into the shared popup. The hover tick and the badge click
        /// both call it.
        /// </summary>
        public static void ShowCard(FrameworkElement anchor, GeometryCardSpec spec, string? forceJurisdiction = null)
        {
            _closeTimer?.Stop();
            _activeAnchor = anchor;
            _activeSpec = spec;

            // The jurisdiction is chosen once per opening: a forced value is normalized, otherwise
            // DetectJurisdiction checks the override and the anchor's window. The pills let the
            // user change it afterwards without reopening.
            string jur = forceJurisdiction != null ? NormalizeJurisdiction(forceJurisdiction) : DetectJurisdiction(anchor);

            // 建構卡片；滑鼠停留於卡片上時維持開啟
            var card = BuildCardElement(spec, jur);
            // A new card is built on each call, so these handlers are attached once per card.
            // Entering the card cancels the close, and leaving it starts the countdown again.
            card.MouseEnter += (_, _) => _closeTimer?.Stop();
            card.MouseLeave += (_, _) => ScheduleAutoClose();

            // StaysOpen is true, so clicking elsewhere doesn't close the popup; closing depends on
            // the close timer, the close button or HideCard. The Fade animation only takes effect
            // with AllowsTransparency set, which also lets the card's rounded corners and shadow
            // show.
            if (_sharedPopup == null)
            {
                _sharedPopup = new Popup
                {
                    AllowsTransparency = true,
                    PopupAnimation = PopupAnimation.Fade,
                    StaysOpen = true,
                    Placement = PlacementMode.Bottom
                };
            }

            _sharedPopup.Child = card;
            // Retargeting the placement before opening makes the popup appear under the new
            // anchor, even if it was already open under another one.
            _sharedPopup.PlacementTarget = anchor;
            // 於錨點下方彈出
            _sharedPopup.HorizontalOffset = -6;
            // With Bottom placement, the origin is the anchor's bottom-left corner; these offsets
            // move the card 6 units left and 4 units down from there.
            _sharedPopup.VerticalOffset = 4;
            // Setting IsOpen while the popup is already open leaves it open and shows the card
            // just swapped in.
            _sharedPopup.IsOpen = true;
        }

        /// <summary>
        /// Orange used for every dimension arrow, its label box and the active jurisdiction pill.
        /// The soft brush is the same colour at low alpha, used behind the sign convention text.
        /// </summary>
        public static readonly System.Windows.Media.Color HighlightOrangeColor = System.Windows.Media.Color.FromRgb(234, 88, 12);
        public static readonly SolidColorBrush HighlightOrangeBrush = CreateFrozenBrush(HighlightOrangeColor);
        public static readonly SolidColorBrush HighlightOrangeSoftBrush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(40, 234, 88, 12));

        /// <summary>
        /// Fixed frozen colours for the diagram's concrete, soil, water, reinforcement, dashed
        /// reference lines and background. They don't depend on the UI theme.
        /// </summary>
        private static readonly SolidColorBrush ConcreteFillBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
        private static readonly SolidColorBrush ConcreteStrokeBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(51, 65, 85));
        private static readonly SolidColorBrush SoilFillBrush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(85, 217, 119, 6));
        private static readonly SolidColorBrush WaterFillBrush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(72, 2, 132, 199));
        private static readonly SolidColorBrush WaterStrokeBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(2, 132, 199));
        private static readonly SolidColorBrush RebarStrokeBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(22, 163, 74)); // Green

        private static readonly SolidColorBrush RefDashBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
        private static readonly SolidColorBrush DiagramBgBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(248, 250, 252));

        /// <summary>
        /// Pills of the last card built, keyed by TW, US, JP or EU ignoring case. BuildCardElement
        /// clears and refills it, so only one card's pills are ever restyled.
        /// </summary>
        private static readonly Dictionary<string, Border> _jurPills = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 依示意圖族群繪製矢量示意圖，回傳所繪橙色尺寸標註的數量。
        /// </summary>
        private static int RenderVectorDiagram(Canvas c, GeometryCardSpec spec)
        {
            // Counts dimension arrows only; each AddDimensionArrow call adds one.
            int orangeArrows = 0;
            // Clearing first means the method can be called again on the same canvas without
            // duplicating shapes.
            c.Children.Clear();

            // The local helpers add shapes straight to the canvas in call order, so later calls
            // draw over earlier ones. Most families below draw soil first, concrete next and
            // dimensions last.
            void AddPolygon(System.Windows.Point[] pts, Brush? fill, Brush stroke, double thickness = 1.5, bool dashed = false)
            {
                // A null fill becomes Transparent, so the outline is still drawn.
                var poly = new Polygon { Points = new PointCollection(pts), Fill = fill ?? Brushes.Transparent, Stroke = stroke, StrokeThickness = thickness, StrokeLineJoin = PenLineJoin.Round };
                if (dashed) poly.StrokeDashArray = new DoubleCollection { 3, 2 };
                c.Children.Add(poly);
            }

            void AddRect(double x, double y, double w, double h, Brush fill, Brush stroke, double thickness = 1.5)
            {
                var rect = new Rectangle { Width = w, Height = h, Fill = fill, Stroke = stroke, StrokeThickness = thickness };
                Canvas.SetLeft(rect, x);
                Canvas.SetTop(rect, y);
                c.Children.Add(rect);
            }

            void AddLine(double x1, double y1, double x2, double y2, Brush stroke, double thickness = 1.3, bool dashed = false)
            {
                var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = stroke, StrokeThickness = thickness };
                if (dashed) line.StrokeDashArray = new DoubleCollection { 3, 2 };
                c.Children.Add(line);
            }

            void AddText(string txt, double x, double y, Brush fg, double size = 10.5, bool bold = false)
            {
                var tb = new TextBlock { Text = txt, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold, Foreground = fg };
                Canvas.SetLeft(tb, x);
                Canvas.SetTop(tb, y);
                c.Children.Add(tb);
            }

            // Draws a two-headed orange dimension: optional dashed extension lines, the shaft, an
            // arrowhead at each end and a label box at the midpoint. extDx and extDy give the
            // extension direction and length; values within 0.1 of zero draw no extension lines.
            void AddDimensionArrow(double x1, double y1, double x2, double y2, string label, double extDx = 0, double extDy = 0)
            {
                orangeArrows++;

                if (Math.Abs(extDx) > 0.1 || Math.Abs(extDy) > 0.1)
                {
                    // Each extension runs from the end point minus the offset to a quarter of the
                    // offset past the end. Example: end (70,118) with offset (0,12) gives a dashed
                    // line from (70,106) to (70,121).
                    AddLine(x1 - extDx, y1 - extDy, x1 + extDx * 0.25, y1 + extDy * 0.25, HighlightOrangeBrush, 1.1, true);
                    AddLine(x2 - extDx, y2 - extDy, x2 + extDx * 0.25, y2 + extDy * 0.25, HighlightOrangeBrush, 1.1, true);
                }

                var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = HighlightOrangeBrush, StrokeThickness = 2.4 };
                c.Children.Add(line);

                double dx = x2 - x1, dy = y2 - y1;
                // The length is clamped to at least 1 so a zero-length arrow can't divide by zero.
                // (ux, uy) is the unit direction and (nx, ny) its left-hand normal.
                double dist = Math.Max(1.0, Math.Sqrt(dx * dx + dy * dy));
                double ux = dx / dist, uy = dy / dist;
                double nx = -uy, ny = ux;
                double arrSize = 7.0, arrWide = 3.8;

                // Each head is a triangle with its tip on the end point, 7 units long and 3.8
                // units to either side of the shaft. Example: a horizontal arrow from (70,118) has
                // unit (1,0) and normal (0,1), so its first head is (70,118), (77,121.8),
                // (77,114.2).
                AddPolygon(new[] { new System.Windows.Point(x1, y1), new System.Windows.Point(x1 + ux * arrSize + nx * arrWide, y1 + uy * arrSize + ny * arrWide), new System.Windows.Point(x1 + ux * arrSize - nx * arrWide, y1 + uy * arrSize - ny * arrWide) }, HighlightOrangeBrush, HighlightOrangeBrush, 1.0, false);
                AddPolygon(new[] { new System.Windows.Point(x2, y2), new System.Windows.Point(x2 - ux * arrSize + nx * arrWide, y2 - uy * arrSize + ny * arrWide), new System.Windows.Point(x2 - ux * arrSize - nx * arrWide, y2 - uy * arrSize - ny * arrWide) }, HighlightOrangeBrush, HighlightOrangeBrush, 1.0, false);

                double cx = 0.5 * (x1 + x2), cy = 0.5 * (y1 + y2);
                var labBd = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = HighlightOrangeBrush,
                    BorderThickness = new Thickness(1.2),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 1, 5, 1),
                    Child = new TextBlock { Text = label, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = HighlightOrangeBrush }
                };
                // The label is measured with unlimited space to get its size before layout, so it
                // can be centred on the midpoint using its own width and height.
                labBd.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                Canvas.SetLeft(labBd, cx - labBd.DesiredSize.Width * 0.5);
                // Near-horizontal arrows (|dy| under 5) raise the label 12 units so it sits above
                // the shaft instead of covering it; steeper arrows keep the label centred.
                Canvas.SetTop(labBd, cy - labBd.DesiredSize.Height * 0.5 - (Math.Abs(dy) < 5 ? 12 : 0));
                c.Children.Add(labBd);
            }

            // Arrows per family: one each for heel/toe, spacing, slit dam, bridge skew, side
            // slope, bed slope and pile cap. Two each for box culvert, tank, eccentricity,
            // diaphragm wall and rebar cover. The wall family draws two for the key variant and
            // one for the height variant.
            switch (spec.Family)
            {
                case DiagramFamily.CounterfortHeelToe:
                    AddPolygon([new(142, 22), new(260, 22), new(260, 88), new(142, 88)], SoilFillBrush, RefDashBrush, 1.0, true);
                    AddPolygon([new(142, 22), new(252, 88), new(142, 88)], CreateFrozenBrush(System.Windows.Media.Color.FromArgb(144, 148, 163, 184)), ConcreteStrokeBrush, 1.3, true);
                    AddRect(124, 20, 18, 68, ConcreteFillBrush, ConcreteStrokeBrush, 1.6);
                    AddRect(70, 88, 190, 16, ConcreteFillBrush, ConcreteStrokeBrush, 1.6);
                    AddText(GeometryCardText.OpenSide, 66, 66, RefDashBrush, 9.8, false);
                    AddText(GeometryCardText.FillAndRibs, 172, 30, ConcreteStrokeBrush, 9.8, false);
                    // 'toe' measures from the toe edge (x 70) to the stem's front face (x 124).
                    // Any other part, 'heel' included, measures from the stem's back face (x 142)
                    // to the heel end (x 260).
                    if (spec.HighlightPart == "toe") AddDimensionArrow(70, 118, 124, 118, GeometryCardText.ToeLength, 0, 12);
                    else AddDimensionArrow(142, 118, 260, 118, GeometryCardText.HeelLength, 0, 12);
                    break;

                case DiagramFamily.CounterfortSpacing:
                    AddRect(34, 24, 274, 20, ConcreteFillBrush, ConcreteStrokeBrush, 1.6);
                    AddText(GeometryCardText.FaceSlabPlan, 122, 26, ConcreteStrokeBrush, 9.8, true);
                    // Three ribs, each 22 wide, at x 56, 160 and 264. The clear gap between the
                    // first two therefore runs from 78 to 160, as the arrow below shows.
                    foreach (double ribX in new[] { 56, 160, 264 })
                        AddRect(ribX, 44, 22, 62, ConcreteFillBrush, ConcreteStrokeBrush, 1.6);
                    AddText(GeometryCardText.Rib(1), 48, 108, RefDashBrush, 9.5, false);
                    AddText(GeometryCardText.Rib(2), 152, 108, RefDashBrush, 9.5, false);

                    AddDimensionArrow(78, 76, 160, 76, GeometryCardText.ClearSpacing, 0, -16);
                    // Dashed lines at x 171 and 275 mark the centres of the second and third ribs,
                    // 104 apart. That is the 82-unit clear gap plus one 22-unit rib, which is what
                    // centre spacing means.
                    AddLine(171, 44, 171, 104, RefDashBrush, 1.0, true);
                    AddLine(275, 44, 275, 104, RefDashBrush, 1.0, true);
                    AddText(GeometryCardText.CentreSpacing, 184, 54, RefDashBrush, 9.5, false);
                    break;

                case DiagramFamily.CantileverWallDim:
                    AddPolygon([new(146, 20), new(268, 20), new(268, 86), new(146, 86)], SoilFillBrush, RefDashBrush, 1.0, true);
                    // One polygon draws the stem, base and key together: the base underside is at
                    // y 102, and the key hangs below it from y 102 to 122 between x 132 and 152.
                    AddPolygon([new(126, 18), new(142, 18), new(148, 86), new(256, 86), new(256, 102), new(152, 102), new(152, 122), new(132, 122), new(132, 102), new(74, 102), new(74, 86), new(120, 86)], ConcreteFillBrush, ConcreteStrokeBrush, 1.6, false);

                    // 'key' draws two arrows: x_k from the toe edge (x 74) to the key's front face
                    // (x 132), and the key depth beside the key. Any other part draws the total
                    // height from the stem top (y 18) to the base underside (y 102), stopping
                    // above the key.
                    if (spec.HighlightPart == "key")
                    {
                        AddDimensionArrow(74, 114, 132, 114, "x_k", 0, 10);
                        AddDimensionArrow(168, 102, 168, 122, GeometryCardText.KeyDepth, 14, 0);
                    }
                    else
                    {
                        AddDimensionArrow(46, 18, 46, 102, GeometryCardText.TotalHeight, -26, 0);
                        AddText(GeometryCardText.ExcludingKey, 180, 106, RefDashBrush, 9.5, false);
                    }
                    break;

                case DiagramFamily.SlitDamOpening:
                    AddRect(26, 98, 290, 18, ConcreteFillBrush, ConcreteStrokeBrush, 1.5);
                    // Posts are 34 wide at x 58, 152 and 246. The opening arrow spans the clear
                    // gap from 92 to 152, not the centre-to-centre distance.
                    foreach (double postX in new[] { 58, 152, 246 })
                        AddRect(postX, 24, 34, 74, ConcreteFillBrush, ConcreteStrokeBrush, 1.6);
                    var bouldersEllipse = new Ellipse { Width = 34, Height = 34, Fill = SoilFillBrush, Stroke = ConcreteStrokeBrush, StrokeThickness = 1.4 };
                    Canvas.SetLeft(bouldersEllipse, 198); Canvas.SetTop(bouldersEllipse, 46);
                    c.Children.Add(bouldersEllipse);

                    AddText(GeometryCardText.Boulder, 196, 82, ConcreteStrokeBrush, 9.5, false);

                    AddDimensionArrow(92, 58, 152, 58, GeometryCardText.ClearOpening, 0, -18);
                    AddText(GeometryCardText.Post, 60, 10, RefDashBrush, 9.5, false);
                    break;

                case DiagramFamily.BridgeSkewAngle:
                    // Three dashed horizontal lines at y 28, 64 and 100 stand for the flow
                    // direction.
                    for (int i = 0; i < 3; i++)
                    {
                        double yPos = 28 + i * 36;
                        AddLine(24, yPos, 110, yPos, WaterStrokeBrush, 1.5, true);
                    }
                    AddText(GeometryCardText.MainFlood, 24, 8, WaterStrokeBrush, 10.0, true);

                    AddLine(120, 68, 316, 68, RefDashBrush, 1.3, true);
                    // A border whose corner radius is half its height draws a capsule-shaped pier.
                    // It is rotated −24° about a point 20% along its length.
                    var pierBd = new Border
                    {
                        Width = 136,
                        Height = 28,
                        CornerRadius = new CornerRadius(14),
                        Background = ConcreteFillBrush,
                        BorderBrush = ConcreteStrokeBrush,
                        BorderThickness = new Thickness(1.8),
                        RenderTransformOrigin = new System.Windows.Point(0.2, 0.5),
                        RenderTransform = new RotateTransform(-24)
                    };
                    Canvas.SetLeft(pierBd, 132); Canvas.SetTop(pierBd, 54);
                    c.Children.Add(pierBd);

                    // Dashed orange line along the pier's axis; it is drawn with AddLine, so it
                    // isn't counted as an arrow. The arrow below marks the angle between this axis
                    // and the dashed flow line at y 68.
                    AddLine(145, 68, 286, 6, HighlightOrangeBrush, 1.6, true);
                    AddDimensionArrow(258, 68, 244, 24, GeometryCardText.AttackAngle, 0, 0);
                    break;

                case DiagramFamily.ChannelSideSlope:
                    // The polygon outlines the trapezoidal lining. The dashed lines from (222,98)
                    // to (276,98) and up to (276,26) form the right triangle showing the
                    // horizontal run m against the vertical rise labelled 1.
                    AddPolygon([new(54, 26), new(108, 98), new(222, 98), new(276, 26), new(292, 26), new(232, 110), new(98, 110), new(38, 26)], ConcreteFillBrush, ConcreteStrokeBrush, 1.5, false);
                    AddLine(80, 62, 250, 62, WaterStrokeBrush, 1.6, true);
                    AddLine(222, 98, 276, 98, RefDashBrush, 1.2, true);
                    AddLine(276, 26, 276, 98, RefDashBrush, 1.2, true);

                    AddText(GeometryCardText.Vertical1, 282, 56, ConcreteStrokeBrush, 10, true);
                    AddDimensionArrow(222, 98, 276, 98, GeometryCardText.HorizontalM, 0, 0);
                    break;

                case DiagramFamily.ChannelBedSlope:
                    // The bed line falls from y 34 to y 86 across the width. The arrow at x 298
                    // spans that drop, measured against the dashed horizontal at y 86.
                    AddLine(34, 34, 298, 86, ConcreteStrokeBrush, 3.0, false);
                    AddLine(34, 20, 298, 72, WaterStrokeBrush, 1.8, true);
                    AddLine(34, 86, 298, 86, RefDashBrush, 1.2, true);
                    AddText(GeometryCardText.FlowDownslope, 52, 8, WaterStrokeBrush, 10.0, true);
                    AddText(GeometryCardText.HorizontalLength, 142, 92, RefDashBrush, 10.0, false);
                    AddDimensionArrow(298, 34, 298, 86, "ΔZ = S₀·L", 16, 0);
                    break;

                case DiagramFamily.BoxCulvertSection:
                    // The soil band from the surface line (y 18) to the culvert top (y 50) is the
                    // fill depth the first arrow measures. The two cells are drawn in the
                    // background colour so they read as openings.
                    AddRect(36, 18, 270, 32, SoilFillBrush, RefDashBrush, 1.0);
                    AddLine(36, 18, 306, 18, ConcreteStrokeBrush, 2.0, false);
                    AddRect(96, 50, 150, 68, ConcreteFillBrush, ConcreteStrokeBrush, 1.8);
                    AddRect(112, 64, 54, 40, DiagramBgBrush, ConcreteStrokeBrush, 1.4);
                    AddRect(176, 64, 54, 40, DiagramBgBrush, ConcreteStrokeBrush, 1.4);
                    AddDimensionArrow(64, 18, 64, 50, GeometryCardText.FillDepth, -24, 0);
                    AddDimensionArrow(176, 84, 230, 84, GeometryCardText.ClearSpan, 0, 0);
                    break;

                case DiagramFamily.WaterTankSection:
                    // The water rectangle is drawn first, so the concrete outline covers it
                    // wherever they overlap. The outline's open U shape leaves the tank interior
                    // showing water.
                    AddRect(44, 58, 254, 60, WaterFillBrush, WaterStrokeBrush, 1.2);
                    AddPolygon([new(86, 22), new(102, 22), new(102, 92), new(240, 92), new(240, 22), new(256, 22), new(256, 92), new(282, 92), new(282, 108), new(60, 108), new(60, 92), new(86, 92)], ConcreteFillBrush, ConcreteStrokeBrush, 1.6, false);

                    AddText(GeometryCardText.Uplift, 132, 112, WaterStrokeBrush, 9.8, true);
                    AddDimensionArrow(60, 74, 86, 74, GeometryCardText.AntiUpliftToe, 0, 16);
                    AddDimensionArrow(240, 44, 256, 44, GeometryCardText.WallThickness, 0, 0);
                    break;

                case DiagramFamily.FoundationEccentricity:
                    // The column is centred on x 171 (156 + 30/2) above the footing. The dashed
                    // line marks the centroid and the solid orange line at x 208 the resultant, so
                    // the e arrow spans the 37 units between them.
                    AddRect(62, 84, 218, 22, ConcreteFillBrush, ConcreteStrokeBrush, 1.6);
                    AddRect(156, 36, 30, 48, ConcreteFillBrush, ConcreteStrokeBrush, 1.6);
                    AddLine(171, 16, 171, 112, RefDashBrush, 1.2, true);
                    AddLine(208, 18, 208, 84, HighlightOrangeBrush, 2.0, false);
                    AddText(GeometryCardText.Centroid, 124, 16, RefDashBrush, 9.5, false);
                    AddDimensionArrow(171, 56, 208, 56, "e = M/V", 0, 0);
                    AddDimensionArrow(100, 118, 280, 118, GeometryCardText.EffectiveWidth, 0, -10);
                    break;

                case DiagramFamily.PileCapPunching:
                    // The column is 46×38 at (148,50). The dashed perimeter, 94×76 at (124,31),
                    // sits 24 units out on the left and right and 19 units out at top and bottom.
                    // The d/2 arrow spans the 24-unit gap on the right, from 194 to 218.
                    AddRect(68, 26, 206, 86, ConcreteFillBrush, ConcreteStrokeBrush, 1.6);
                    AddRect(148, 50, 46, 38, CreateFrozenBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)), ConcreteStrokeBrush, 1.6);
                    var orangeRect = new Rectangle { Width = 94, Height = 76, Stroke = HighlightOrangeBrush, StrokeThickness = 2.0, StrokeDashArray = new DoubleCollection { 4, 2 } };
                    Canvas.SetLeft(orangeRect, 124); Canvas.SetTop(orangeRect, 31);
                    c.Children.Add(orangeRect);

                    AddDimensionArrow(194, 69, 218, 69, "d/2", 0, 0);
                    AddText(GeometryCardText.CriticalPerimeter, 224, 34, HighlightOrangeBrush, 9.8, true);
                    break;

                case DiagramFamily.DiaphragmWallExcav:
                    // Retained soil fills the left side at full height, while on the right the
                    // soil starts at y 72, the final excavation level. The excavation and
                    // embedment arrows meet at that depth.
                    AddRect(34, 18, 112, 104, SoilFillBrush, RefDashBrush, 1.0);
                    AddRect(164, 72, 140, 50, SoilFillBrush, RefDashBrush, 1.0);
                    AddRect(146, 18, 18, 104, ConcreteFillBrush, ConcreteStrokeBrush, 1.8);
                    AddLine(164, 38, 290, 38, ConcreteStrokeBrush, 2.5, false);
                    AddText(GeometryCardText.PrestressedStrut, 216, 22, ConcreteStrokeBrush, 9.5, false);
                    AddDimensionArrow(92, 18, 92, 72, GeometryCardText.ExcavationDepth, 50, 0);
                    AddDimensionArrow(196, 72, 196, 122, GeometryCardText.EmbedmentDepth, -30, 0);
                    break;

                case DiagramFamily.RebarCoverSection:
                // Any family without a case of its own also draws this section.
                default:
                    // The concrete face is the bottom edge at y 106. The bar dots span y 50–66
                    // with centres at y 58, so the centroid arrow runs from 58 to the face. The
                    // clear-cover arrow runs from the green line at y 68.
                    AddRect(44, 28, 254, 78, ConcreteFillBrush, ConcreteStrokeBrush, 1.8);
                    AddLine(44, 68, 298, 68, RebarStrokeBrush, 3.0, false);
                    foreach (double rx in new[] { 86, 146, 206, 266 })
                    {
                        var barDot = new Ellipse { Width = 16, Height = 16, Fill = RebarStrokeBrush, Stroke = ConcreteStrokeBrush, StrokeThickness = 1.2 };
                        Canvas.SetLeft(barDot, rx - 8); Canvas.SetTop(barDot, 50);
                        c.Children.Add(barDot);
                    }
                    AddText(GeometryCardText.ConcreteFace, 62, 108, ConcreteStrokeBrush, 9.8, false);
                    AddDimensionArrow(116, 68, 116, 106, GeometryCardText.ClearCover, 0, 0);
                    AddDimensionArrow(236, 58, 236, 106, GeometryCardText.BarCentroid, 0, 0);
                    break;
            }

            return orangeArrows;
        }

        /// <summary>
        /// Builds a heading over wrapped body text, used for the range and expression rows; both
        /// colours follow theme resources.
        /// </summary>
        private static FrameworkElement BuildInfoRow(string heading, string content)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
            var head = new TextBlock { Text = heading, FontSize = 11.3, FontWeight = FontWeights.Bold };
            head.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
            var body = new TextBlock { Text = content, FontSize = 11.2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
            body.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            panel.Children.Add(head);
            panel.Children.Add(body);
            return panel;
        }

        /// <summary>卡片開啟後切換顯示的規範轄區條文</summary>
        public static void SwitchActiveCardJurisdiction(string jurisdiction)
        {
            // The input is normalized first, so both pill codes and free-form codes such as 'ACI'
            // work.
            string jur = NormalizeJurisdiction(jurisdiction);
            // Acts on the last card built. With none built yet, only the pill styling runs, and it
            // does nothing while the pill table is empty.
            if (_activeSpec != null && _activeCitationBlock != null)
            {
                _activeCitationBlock.Text = _activeSpec.GetCitation(jur);
            }
            UpdateJurisdictionPillVisuals(jur);
        }

        /// <summary>
        /// Restyles every pill in the shared table. The matching pill gets an orange fill with
        /// white text; the others get a transparent fill with a muted border and text.
        /// </summary>
        private static void UpdateJurisdictionPillVisuals(string activeJur)
        {
            foreach (var kv in _jurPills)
            {
                bool isActive = string.Equals(kv.Key, activeJur, StringComparison.OrdinalIgnoreCase);
                var pill = kv.Value;
                pill.Background = isActive ? HighlightOrangeBrush : Brushes.Transparent;
                pill.BorderBrush = isActive ? HighlightOrangeBrush : RefDashBrush;
                if (pill.Child is TextBlock tb)
                {
                    tb.Foreground = isActive ? Brushes.White : RefDashBrush;
                }
            }
        }
    }
}
