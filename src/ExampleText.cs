/*
 * Looks up an example file's relative path in a fixed table after lowering it with
 * ToLowerInvariant, and for title, location and note hands the parsed TOML text to one shared
 * comparison step. That step swaps in the text chosen by UiI18n.Pick only when the parsed text
 * equals the table's Chinese exactly; otherwise, and for paths missing from the table, the parsed
 * text comes back untouched. Only case is normalized, so a path must already use forward slashes
 * to match. The table is filled once by its static initializer and nothing in this class modifies
 * it afterwards.
 */
namespace HydroStudio;

// Localization layer for TOML example files: each example's [project] title/location/note are authored in Chinese,
// so parsed text that exactly matches that Chinese is replaced with the translation for the current UI language.
// Exact Chinese match only: a user-edited note simply shows as parsed.
internal static class ExampleText
{
    /// <summary>
    /// Groups the three language variants of one text; Zh doubles as the match key, since only
    /// parsed text equal to Zh is replaced.
    /// </summary>
    internal sealed record Tri(string Zh, string En, string Ja)
    {
        /// <summary>
        /// Hands the fields to UiI18n.Pick in Chinese, English, Japanese order, the same argument
        /// order the other text classes use.
        /// </summary>
        public string Pick() => UiI18n.Pick(Zh, En, Ja);
    }
    /// <summary>
    /// Title is required while Location and Note default to null; a null part makes Localize return
    /// the parsed text, so for w_features_demo.toml, which sets only a title, location and note
    /// always show as parsed.
    /// </summary>
    internal sealed record Entry(Tri Title, Tri? Location = null, Tri? Note = null);

    // Keys = asset-relative path, lower case, forward slashes (examples/<sub-path>)
    private static readonly Dictionary<string, Entry> Map = new()
    {
        ["swc_demo.toml"] = new(
            new("示範山坡地開發（水土保持計畫）", "Demo hillside development (soil and water conservation plan)", "山地開発のサンプル（水土保持計画）"),
            new("示範用基地", "Demo site", "サンプル用の敷地")),
        ["camping_resort_swc.toml"] = new(
            new("示範森林露營區合法化水土保持計畫（階梯營位暨生態護岸工程）", "Demo forest campsite legalization SWC plan (terraced pitches and ecological bank protection)", "森林キャンプ場の合法化に関する水土保持計画サンプル（階段状サイトと生態護岸工）"),
            new("新竹縣尖石鄉示範山坡地露營場", "Demo hillside campsite, Jianshi Township, Hsinchu County", "新竹県尖石郷のサンプル山地キャンプ場")),
        ["solar_farm_hillside.toml"] = new(
            new("示範山坡地太陽能光電發電設施水土保持計畫（5.0 MWp 地面型案場）", "Demo hillside solar PV facility SWC plan (5.0 MWp ground-mounted site)", "山地の太陽光発電設備に関する水土保持計画サンプル（5.0 MWp 野立て）"),
            new("苗栗縣銅鑼鄉示範山坡地基地（TWD97 二度分帶）", "Demo hillside site, Tongluo Township, Miaoli County (TWD97 2-degree TM)", "苗栗県銅鑼郷のサンプル山地敷地（TWD97 2 度帯）")),
        ["outflow_demo.toml"] = new(
            new("示範開發案（出流管制）", "Demo development (runoff control)", "開発案件のサンプル（流出抑制）"),
            new("示範用基地", "Demo site", "サンプル用の敷地")),
        ["flood_demo/flood_demo.toml"] = new(
            new("示範開發案（二維淹水）", "Demo development (2D flooding)", "開発案件のサンプル（2 次元浸水）"),
            new("示範用合成地形（TWD97 E 251000～251600、N 2652000～2652400）", "Synthetic demo terrain (TWD97 E 251000–251600, N 2652000–2652400)", "サンプル用の合成地形（TWD97 E 251000～251600、N 2652000～2652400）")),
        ["geotech_demo.toml"] = new(
            new("示範液化評估（臺北盆地）", "Demo liquefaction assessment (Taipei Basin)", "液状化評価のサンプル（台北盆地）"),
            new("臺北市示範基地", "Demo site, Taipei City", "台北市のサンプル敷地")),
        ["urban_redevelopment_02ha.toml"] = new(
            new("示範都市危老重建案（0.25 ha 新制出流管制暨 LID 透水保水計畫）", "Demo urban redevelopment of an old, unsafe building (0.25 ha new runoff control rule and LID permeable retention plan)", "都市の老朽危険建物の建替えサンプル（0.25 ha 新制度の流出抑制・LID 透水保水計画）"),
            new("臺北市示範危老都更基地（面積 0.25 公頃）", "Demo urban renewal site, Taipei City (area 0.25 ha)", "台北市のサンプル建替え敷地（面積 0.25 ha）")),
        ["w_features_demo.toml"] = new(
            new("W 輪功能示範（涵洞、蛇籠、加勁擋土牆、暴雨入滲 FS(t)、土石方平衡、基地保水、耐震查表）",
                "Round W feature demo (culverts, gabions, reinforced retaining walls, storm infiltration FS(t), earthwork balance, site water retention, seismic tables)",
                "W ラウンドの機能サンプル（カルバート、ふとんかご、補強土擁壁、豪雨浸透 FS(t)、土量バランス、敷地の保水、耐震表）")),
        ["camping_slope_demo.toml"] = new(
            new("示範山坡地森林露營區申請排水暨邊坡補強水土保持計畫", "Demo hillside forest campsite SWC plan for drainage and slope reinforcement", "山地の森林キャンプ場の排水・斜面補強に関する水土保持計画サンプル"),
            new("新竹縣五峰鄉示範山坡地露營場（面積 0.92 公頃）", "Demo hillside campsite, Wufeng Township, Hsinchu County (area 0.92 ha)", "新竹県五峰郷のサンプル山地キャンプ場（面積 0.92 ha）"),
            new("針對山坡地露營場申請案：整合階梯營位截排水與陡坡跌水消能、生態蛇籠擋土牆、配置預力地錨與暴雨入滲 FS(t) 檢核之多層邊坡穩定，並於 3D 場景呈現自由格框護坡、預力地錨承壓鈑與營位坡頂安全護欄。",
              "For a hillside campsite application: drainage for terraced pitches and drop energy dissipation on steep slopes, an ecological gabion retaining wall, and multi-layer slope stability with prestressed ground anchors and storm infiltration FS(t) checks; the 3D scene shows grid frame slope protection, anchor bearing plates and safety railings at the top of the pitch slopes.",
              "山地キャンプ場の申請案件向け：階段状サイトの截排水と急斜面の落差工による減勢、生態に配慮したふとんかご擁壁、プレストレストグラウンドアンカーと豪雨浸透 FS(t) を照査する多層斜面の安定を統合し、3D シーンで格子枠による法面保護、アンカーの支圧板、サイト法肩の安全柵を表示します。")),
        ["extension_modules_demo.toml"] = new(
            new("擴充模組示範", "Extension modules demo", "拡張モジュールのサンプル"),
            new("示範基地", "Demo site", "サンプル敷地"),
            new("全部數值為示範用之合成資料", "All values are synthetic demo data", "すべての値はサンプル用の合成データです")),
        ["industrial_park_demo.toml"] = new(
            new("示範高科技廠房整地土方平衡暨擋土與排水工程整合計畫", "Demo high-tech plant grading: integrated earthwork balance, retaining and drainage works plan", "ハイテク工場の造成に関する土量バランス・擁壁・排水工の統合計画サンプル"),
            new("桃園市龍潭區示範科技產業園區基地（面積 4.50 公頃，TWD97 二度分帶）", "Demo science park site, Longtan District, Taoyuan City (area 4.50 ha, TWD97 2-degree TM)", "桃園市龍潭区のサンプル科学工業団地敷地（面積 4.50 ha、TWD97 2 度帯）"),
            new("針對大型科技廠房整地案：整合水保署表 4-8 全基地挖填土方平衡、廠區出流管制滯洪池、跨路雙孔 RC 箱涵、RC 懸臂式擋土牆、高填方地工格網加勁擋土牆（MSE）、重載場鑄群樁基礎與 3D 擋土排樁＋雙孔箱涵＋牆頂護欄＋鑽孔地質柱。",
              "For grading of a large high-tech plant: site-wide cut and fill balance per SWCB Table 4-8, a runoff control detention pond for the plant area, a twin-cell RC box culvert under a road, an RC cantilever retaining wall, a geogrid-reinforced retaining wall (MSE) for high fill, heavy-load cast-in-place pile groups, and a 3D scene with soldier piles, the twin-cell culvert, wall-top railings and borehole logs.",
              "大規模ハイテク工場の造成案件向け：水土保持署の表 4-8 による敷地全体の切盛土量バランス、工場区域の流出抑制調整池、道路横断の 2 連 RC ボックスカルバート、RC 片持ち式擁壁、高盛土のジオグリッド補強土擁壁（MSE）、重荷重の場所打ち群杭基礎、3D の親杭・2 連カルバート・擁壁天端の柵・ボーリング柱状図を統合しています。")),
        ["solar_pv_demo.toml"] = new(
            new("示範地面型太陽光電案場（水土保持暨出流管制雙軌整合計畫）", "Demo ground-mounted solar PV site (combined SWC and runoff control plan)", "野立て太陽光発電所のサンプル（水土保持・流出抑制の統合計画）"),
            new("苗栗縣銅鑼鄉示範光電開發基地（面積 3.20 公頃，TWD97 二度分帶）", "Demo PV development site, Tongluo Township, Miaoli County (area 3.20 ha, TWD97 2-degree TM)", "苗栗県銅鑼郷のサンプル太陽光開発敷地（面積 3.20 ha、TWD97 2 度帯）"),
            new("整合出流管制 2/5/10/25/50/100 年水位池演算、水保集水區洪峰與永久／臨時沉砂滯洪、U型截排水系統、RC 懸臂擋土牆、多層邊坡穩定及 3D 光電陣列＋出水塔＋溢流堰＋安全護欄。",
                "Combines runoff control pond routing for 2/5/10/25/50/100-year events, SWC catchment peak flows and permanent / temporary sediment detention, a U-ditch interceptor drainage system, an RC cantilever retaining wall, multi-layer slope stability, and a 3D scene with the PV array, outlet tower, overflow weir and safety railings.",
                "流出抑制の 2/5/10/25/50/100 年の池水位追跡、水土保持の集水域ピーク流量と恒久・仮設の沈砂調整池、U 型の截排水系統、RC 片持ち式擁壁、多層斜面の安定、3D の太陽光アレイ・放流塔・余水吐・安全柵を統合しています。")),
        ["urban_renewal_raft_demo.toml"] = new(
            new("示範都會危老都更住商大樓（地下筏基滯洪槽 × 基地保水 × 液化開挖整合計畫）", "Demo urban renewal mixed-use tower (underground raft detention tank × site water retention × liquefaction and excavation plan)", "都市の老朽建物を建て替える住商ビルのサンプル（地下べた基礎貯留槽 × 敷地の保水 × 液状化・掘削の統合計画）"),
            new("臺北市中山區示範都更建築基地（基地面積 3,600 m² = 0.36 公頃）", "Demo urban renewal building site, Zhongshan District, Taipei City (site area 3,600 m² = 0.36 ha)", "台北市中山区のサンプル建替え建築敷地（敷地面積 3,600 m² = 0.36 ha）"),
            new("完整對接都會建築基地三大水環境法規（出流管制 0.2 ha 新制、建築技術規則基地保水指標、水利法 83-13 建築物雨水貯留滯洪三法規勾稽），結合 SWMM 5.1 LID 透水鋪面、臺北盆地土壤液化評估、地下室深開挖穩定與 3D 筏基出水井＋雨水下水道人孔管網＋立體 SPT-N 地質鑽孔柱。",
                "Fully addresses the three water environment regulations for urban building sites, cross-checked: the 0.2 ha runoff control rule, the site water retention index of the Building Technical Regulations (建築技術規則) and building rainwater storage and detention under the Water Act (水利法), Art. 83-13. Combined with SWMM 5.1 LID permeable pavement, Taipei Basin liquefaction assessment, basement deep excavation stability and a 3D scene with raft outlet wells, storm sewer manholes and pipes, and 3D SPT-N borehole columns.",
                "都市建築敷地の 3 つの水環境法令（流出抑制の 0.2 ha 新制度、『建築技術規則』の敷地保水指標、『水利法』第 83 条の 13 による建築物の雨水貯留・調整）の整合に完全対応し、SWMM 5.1 の LID 透水性舗装、台北盆地の液状化評価、地下室の深掘削の安定、3D のべた基礎の放流井・雨水管渠のマンホールと管網・立体的な SPT-N ボーリング柱を組み合わせています。")),
    };

    /// <summary>
    /// Uses ordinal string equality, so any difference, even a trailing space or changed
    /// punctuation, blocks translation. For example, a parsed location for solar_pv_demo.toml equal
    /// to its Chinese entry returns the Pick result, the English text under an English UI, while
    /// the same string with one extra character is returned unchanged.
    /// </summary>
    private static string Localize(Tri? t, string parsed) =>
        t is not null && parsed == t.Zh ? t.Pick() : parsed;

    /// <summary>
    /// Lowers the path before lookup because the dictionary uses the default case-sensitive
    /// comparer, so Flood_Demo/Flood_Demo.toml still finds flood_demo/flood_demo.toml; no other
    /// normalization happens, so a backslash-separated path misses and the parsed title is
    /// returned.
    /// </summary>
    public static string Title(string rel, string parsed) =>
        Map.TryGetValue(rel.ToLowerInvariant(), out var e) ? Localize(e.Title, parsed) : parsed;

    /// <summary>
    /// Because lookup is by path, identical Chinese text in two entries is matched separately per
    /// file; a file absent from the table keeps 示範用基地 untranslated even though other entries list
    /// that text.
    /// </summary>
    public static string Location(string rel, string parsed) =>
        Map.TryGetValue(rel.ToLowerInvariant(), out var e) ? Localize(e.Location, parsed) : parsed;

    /// <summary>
    /// Only the few entries given a third Tri have a note; for all others the parsed note passes
    /// through, which also keeps any user-edited note intact.
    /// </summary>
    public static string Note(string rel, string parsed) =>
        Map.TryGetValue(rel.ToLowerInvariant(), out var e) ? Localize(e.Note, parsed) : parsed;

    // Returns true when this example has an entry in the map
    internal static bool Has(string rel) => Map.ContainsKey(rel.ToLowerInvariant());
}
