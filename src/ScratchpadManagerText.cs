/*
 * Supplies the text for the no-project scratchpad: session titles, template card labels and
 * badges, and the wording of the vector-import purpose dialog. Each entry is written once as a
 * Chinese, English and Japanese triple. Every member passes its triple through P, so the choice of
 * language is made in UiI18n.Pick and not here. Members are expression-bodied, so nothing is
 * cached and each read builds its text again. Title and summary methods insert caller values into
 * all three variants before the pick.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace HydroStudio
{
    /// <summary>集中管理「免建案試作」的各項文字：以目前介面語系（中文／英文／日文）挑選。</summary>
    internal static class ScratchpadManagerText
    {
        /// <summary>
        /// Keep the argument order as Chinese, English, Japanese on every call, because P forwards
        /// the three strings to UiI18n.Pick by position. A swapped pair would compile but show the
        /// wrong language. The expression-bodied members below call P on every read, so a later
        /// change of language shows up the next time a property is read.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        // ── 試作作用中標題與狀態提示 ───────────────────────────────────────────
        public static string DefaultTitle => P("試作草稿", "Scratchpad draft", "試作ドラフト");
        /// <summary>
        /// Differs from DefaultTitle only by the "untitled" wording; both are fixed strings with no
        /// inserted value.
        /// </summary>
        public static string UntitledTitle => P("未命名試作草稿", "Untitled scratchpad draft", "無題の試作ドラフト");
        /// <summary>
        /// The file name is inserted unchanged into each variant, so RasterTitle("dem.tif") gives
        /// "Terrain trial: dem.tif" in English. A null name interpolates as empty text, leaving
        /// only the prefix.
        /// </summary>
        public static string RasterTitle(string file) => P($"地形試作：{file}", $"Terrain trial: {file}", $"地形の試作：{file}");
        /// <summary>
        /// Follows the same pattern as RasterTitle; only the prefix differs.
        /// </summary>
        public static string VectorTitle(string file) => P($"向量試作：{file}", $"Vector trial: {file}", $"ベクターの試作：{file}");
        /// <summary>
        /// Follows the same pattern as RasterTitle; only the prefix differs.
        /// </summary>
        public static string OverlayTitle(string file) => P($"背景套疊試作：{file}", $"Background overlay trial: {file}", $"背景重ね合わせの試作：{file}");
        /// <summary>
        /// Follows the same pattern as RasterTitle; only the prefix differs.
        /// </summary>
        public static string PointsTitle(string file) => P($"測點地形試作：{file}", $"Survey-point terrain trial: {file}", $"測点地形の試作：{file}");
        /// <summary>
        /// Follows the same pattern as RasterTitle; only the prefix differs.
        /// </summary>
        public static string SeismicTitle(string file) => P($"地震歷時試作：{file}", $"Earthquake record trial: {file}", $"地震波形の試作：{file}");
        /// <summary>
        /// Follows the same pattern as RasterTitle; only the prefix differs.
        /// </summary>
        public static string RainTitle(string file) => P($"雨量歷線試作：{file}", $"Hyetograph trial: {file}", $"ハイエトグラフの試作：{file}");
        /// <summary>
        /// Takes an existing title rather than a file name, and wraps it with a toolbox prefix.
        /// </summary>
        public static string ToolPromotedTitle(string title) => P($"工具升維：{title}", $"From toolbox: {title}", $"ツールから展開：{title}");

        // ── 模板卡片 ────────────────────────────────────────────────────────────
        public static string CardBlankTerrainTitle => P("① 空白地形與淹水畫布", "① Blank terrain & flood canvas", "① 空の地形・浸水キャンバス");
        /// <summary>
        /// Each card has three entries: a Title that carries a circled number, a Subtitle with the
        /// description, and a Session string. The Session string repeats the Title text without the
        /// number, so edit the pair together to keep them matching.
        /// </summary>
        public static string CardBlankTerrainSubtitle => P("內建微傾地形網格與暴雨情境，可直接拖入 DEM／Shapefile 或於地圖手繪建物與阻水線", "Built-in gently sloping terrain grid and storm scenario; drag in a DEM/Shapefile or draw buildings and barrier lines on the map", "緩やかに傾いた地形メッシュと豪雨シナリオを内蔵。DEM／Shapefile をドラッグするか、地図上で建物や止水線を手描きできます");
        public static string CardBlankTerrainSession => P("空白地形與淹水畫布", "Blank terrain & flood canvas", "空の地形・浸水キャンバス");
        /// <summary>
        /// The circled numbers ① to ⑤ give the card order shown to the user; renumbering one card
        /// means renumbering the rest.
        /// </summary>
        public static string CardSlopeTitle => P("② 單一邊坡穩定與支撐試算", "② Single slope stability & support trial", "② 単一斜面の安定・抑止工試算");
        public static string CardSlopeSubtitle => P("雙層邊坡剖面＋地下水位＋圓弧滑動檢核，立即檢視 2D 剖面與安全係數", "Two-layer slope section + groundwater table + circular slip check; view the 2D section and factor of safety right away", "2 層の斜面断面＋地下水位＋円弧すべり照査。2D 断面と安全率をすぐに確認できます");
        public static string CardSlopeSession => P("單一邊坡穩定與支撐試算", "Single slope stability & support trial", "単一斜面の安定・抑止工試算");
        public static string CardWallTitle => P("③ 單一擋土牆穩定與配筋試算", "③ Single retaining wall stability & rebar trial", "③ 単一擁壁の安定・配筋試算");
        public static string CardWallSubtitle => P("懸臂式 RC 擋土牆滑動／傾覆／承載力與牆身基礎版配筋一次到位", "Sliding, overturning and bearing checks plus stem and base slab rebar for a cantilever RC retaining wall in one pass", "片持ち梁式 RC 擁壁の滑動・転倒・支持力と、たて壁・底版の配筋を一度に試算");
        public static string CardWallSession => P("單一擋土牆穩定與配筋試算", "Single retaining wall stability & rebar trial", "単一擁壁の安定・配筋試算");
        public static string CardCulvertPondTitle => P("④ 單一涵洞／滯洪池水理試算", "④ Single culvert / detention pond hydraulics trial", "④ 単一カルバート・調整池の水理試算");
        /// <summary>
        /// "HY-8" is kept unchanged in all three languages.
        /// </summary>
        public static string CardCulvertPondSubtitle => P("箱涵進出口控制水理（HY-8）搭配滯洪池孔口與溢流堰削峰歷線演算", "Box culvert inlet/outlet control hydraulics (HY-8) with detention pond orifice and weir peak-attenuation routing", "ボックスカルバートの入口・出口支配水理（HY-8）と、調整池のオリフィス・越流堰によるピークカット洪水追跡");
        public static string CardCulvertPondSession => P("單一涵洞／滯洪池水理試算", "Single culvert / detention pond hydraulics trial", "単一カルバート・調整池の水理試算");
        public static string CardDrainageTitle => P("⑤ 排水溝／下水道管網草稿", "⑤ Drainage ditch / sewer network draft", "⑤ 排水路・下水道管網ドラフト");
        public static string CardDrainageSubtitle => P("明渠陡坡跌水溝段＋雨水人孔與下水道管網二維耦合水力坡降線（HGL）", "Open-channel steep and drop ditch reaches + storm manholes and sewer network with a 2D-coupled hydraulic grade line (HGL)", "開水路の急勾配・落差工区間＋雨水マンホールと下水道管網の 2 次元連成動水勾配線（HGL）");
        public static string CardDrainageSession => P("排水溝／下水道管網草稿", "Drainage ditch / sewer network draft", "排水路・下水道管網ドラフト");
        /// <summary>
        /// These four badge labels are short, stand-alone words and take no inserted values.
        /// </summary>
        public static string BadgeGisMap => P("GIS 地圖", "GIS map", "GIS 地図");
        public static string BadgeSection2D => P("2D 剖面", "2D section", "2D 断面");
        public static string BadgeHydrograph => P("流量歷線", "Hydrograph", "ハイドログラフ");
        public static string BadgeNetworkMap => P("管網地圖", "Network map", "管網地図");

        // ── 向量匯入用途選單 ────────────────────────────────────────────────────
        public static string VectorDialogTitle => P("匯入向量圖資至試作模式 — 請選擇用途", "Import vector data into the scratchpad — choose a purpose", "ベクターデータを試作モードに取込み — 用途を選択");
        /// <summary>
        /// The file name is inserted as given, after the lightning-bolt marker that all three
        /// variants share.
        /// </summary>
        public static string VectorDetected(string file) => P($"⚡ 偵測到向量圖資：{file}", $"⚡ Vector data detected: {file}", $"⚡ ベクターデータを検出しました：{file}");
        /// <summary>
        /// These three geometry labels are meant to be passed as the geometry argument of
        /// GeometrySummary.
        /// </summary>
        public static string GeomPoint => P("點圖層（Point）", "Point layer", "ポイントレイヤー（Point）");
        public static string GeomPolyline => P("線圖層（Polyline）", "Polyline layer", "ラインレイヤー（Polyline）");
        public static string GeomPolygon => P("多邊形圖層（Polygon）", "Polygon layer", "ポリゴンレイヤー（Polygon）");
        /// <summary>
        /// The wgs84 flag selects between two sets of text, and the true branch adds the note about
        /// converting coordinates to TWD97 TM2. For example, ("Point layer", 12, false) in English
        /// gives "Geometry: Point layer (12 features) — choose a purpose to open a no-project
        /// scratchpad:". The count is printed as-is, with no change for singular.
        /// </summary>
        public static string GeometrySummary(string geometry, int count, bool wgs84) => wgs84
            ? P($"幾何型態：{geometry}（共 {count} 筆圖徵 · 已自動轉換 WGS84 經緯度 → TWD97 TM2）— 點選用途立即開啟免建案試作：",
                $"Geometry: {geometry} ({count} features · WGS84 longitude/latitude converted to TWD97 TM2 automatically) — choose a purpose to open a no-project scratchpad:",
                $"ジオメトリ：{geometry}（地物 {count} 件 · WGS84 経緯度 → TWD97 TM2 に自動変換済み）— 用途を選ぶとプロジェクト不要の試作をすぐに開きます：")
            : P($"幾何型態：{geometry}（共 {count} 筆圖徵）— 點選用途立即開啟免建案試作：",
                $"Geometry: {geometry} ({count} features) — choose a purpose to open a no-project scratchpad:",
                $"ジオメトリ：{geometry}（地物 {count} 件）— 用途を選ぶとプロジェクト不要の試作をすぐに開きます：");
        /// <summary>
        /// The title is followed by two spaces and then the star mark, so Recommended("X") gives "X
        /// ★ Recommended".
        /// </summary>
        public static string Recommended(string title) => P($"{title}  ★ 推薦", $"{title}  ★ Recommended", $"{title}  ★ おすすめ");
        /// <summary>
        /// Unlike most entries here, the caption carries no number or decoration.
        /// </summary>
        public static string Cancel => P("取消", "Cancel", "キャンセル");

        /// <summary>
        /// Each purpose has a Role label and a matching Desc sentence, numbered ① to ⑦. The keyword
        /// in parentheses, such as site_shp / boundary, is the same in every language, so change it
        /// in all three strings at once.
        /// </summary>
        public static string RoleSiteBoundary => P("① 作為基地邊界（site_shp / boundary）", "① Site boundary (site_shp / boundary)", "① 敷地境界として使用（site_shp / boundary）");
        public static string RoleSiteBoundaryDesc => P("建立基地範圍與微地形淹水試作畫布，立即可跑出流與二維水深", "Creates a site extent and micro-terrain flood scratchpad that can compute runoff and 2D water depth right away", "敷地範囲と微地形の浸水試作キャンバスを作成し、流出量と 2 次元水深をすぐに計算できます");
        /// <summary>
        /// The buildings keyword is left untranslated, as in the other roles.
        /// </summary>
        public static string RoleBuildings => P("② 作為建物阻水範圍（buildings）", "② Buildings that block flow (buildings)", "② 建物（止水範囲）として使用（buildings）");
        public static string RoleBuildingsDesc => P("將多邊形設為不透水阻水建物，模擬基地周邊地表逕流繞流效應", "Treats the polygons as impervious buildings that block flow, simulating surface runoff diverting around them", "ポリゴンを不浸透の建物として扱い、敷地周辺の表面流出の迂回を再現します");
        /// <summary>
        /// CN and Manning's n appear in all three variants of both the label and the description.
        /// </summary>
        public static string RoleSurfaceZone => P("③ 作為地表分區（zones · CN／曼寧 n）", "③ Surface zones (zones · CN / Manning's n)", "③ 地表区分として使用（zones · CN／マニング n）");
        public static string RoleSurfaceZoneDesc => P("匯入為土地利用分區，可逐區設定 SCS CN 值與地表粗糙係數", "Imports land-use zones; set the SCS CN and surface roughness for each zone", "土地利用区分として取り込み、区分ごとに SCS CN 値と地表粗度係数を設定できます");
        /// <summary>
        /// The network keyword is shared by all three variants.
        /// </summary>
        public static string RolePipeNetwork => P("④ 作為排水管網或人孔節點（network）", "④ Drainage network or manhole nodes (network)", "④ 排水管網・マンホール節点として使用（network）");
        public static string RolePipeNetworkDesc => P("匯入為雨水下水道管段或人孔節點，支援耦合模擬與 HGL 歷線", "Imports storm sewer links or manhole nodes, with coupled simulation and HGL plots", "雨水下水道の管路またはマンホール節点として取り込み、連成解析と HGL 表示に対応します");
        /// <summary>
        /// The description refers to vertex elevations, so this role depends on the features
        /// carrying heights.
        /// </summary>
        public static string RoleTerrainPoints => P("⑤ 作為地形測點／高程控制點（terrain）", "⑤ Survey points / elevation control points (terrain)", "⑤ 地形測点・標高基準点として使用（terrain）");
        public static string RoleTerrainPointsDesc => P("以圖徵頂點高程建立基地三角網與等高線地形", "Builds a site TIN and contours from the feature vertex elevations", "地物の頂点標高から敷地の TIN と等高線地形を作成します");
        /// <summary>
        /// The label says breaklines and the description refers to polylines.
        /// </summary>
        public static string RoleBreakline => P("⑥ 作為擋水堤／阻水線（breaklines）", "⑥ Levees / barrier lines (breaklines)", "⑥ 堤防・止水線として使用（breaklines）");
        public static string RoleBreaklineDesc => P("將折線轉為指定高度之線狀擋水構造物", "Converts polylines into linear flood barriers of a given height", "折れ線を指定高さの線状止水構造物に変換します");
        /// <summary>
        /// This is the last role, ⑦; a new purpose would continue the numbering from ⑧.
        /// </summary>
        public static string RoleOverlayOnly => P("⑦ 僅作為平面地圖背景套疊圖層", "⑦ Background overlay on the plan map only", "⑦ 平面地図の背景重ね合わせレイヤーのみ");
        /// <summary>
        /// The description says the layer is placed under the GIS map on a blank terrain canvas.
        /// </summary>
        public static string RoleOverlayOnlyDesc => P("開啟空白地形畫布並將此圖資掛載於 GIS 地圖底層套疊比對", "Opens a blank terrain canvas and attaches this layer beneath the GIS map for comparison", "空の地形キャンバスを開き、このデータを GIS 地図の下層に重ねて比較します");
    }
}
