/*
 * Builds, in one static method, the crosswalk from current land-use codes to the old 103-class
 * codes. Each entry carries its current code, a trilingual name, a group label, a flag, an
 * optional code-reuse warning and a list of legacy candidates. Text is held as (zh, en, ja) tuples
 * throughout. Shared phrases are built once as local tuples or by two small local functions and
 * reused across entries. Every call returns a freshly built list, so callers can change their copy
 * without touching later calls.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace HydroStudio;

internal sealed partial class RefWizardDialog : Window
{
    /// <summary>
    /// The local function CurOld builds a note naming both the current code and the old code, and
    /// Old builds one naming only the old code. For example, CurOld("030501", "030301") yields the
    /// English text "Current 030501 maps to old code 030301". Local tuples such as same, plantation
    /// and logLand are shared by several candidates, and logLand serves as both a name and a note
    /// in the 020700 entry. The two-digit prefixed tuples (AgUse through OtherVacant) are the group
    /// labels passed as each entry's third argument.
    /// </summary>
    static List<CrosswalkEntryUi> BuildCrosswalkCatalog()
    {
        (string zh, string en, string ja) CurOld(string cur, string old) =>
            ($"現行 {cur} 對應舊碼 {old}", $"Current {cur} maps to old code {old}", $"現行 {cur} は旧コード {old} に対応");
        (string zh, string en, string ja) Old(string old) => ("對應舊碼 " + old, "Maps to old code " + old, $"旧コード {old} に対応");
        (string zh, string en, string ja) same = ("代碼與定義一致", "Same code and definition", "コード・定義とも一致");
        (string zh, string en, string ja) plantation = ("人工造林地（SCS 分類同為 7）", "Plantation (also SCS class 7)", "人工造林地（SCS 分類も 7）");
        (string zh, string en, string ja) mixedNatural = ("天然竹針闊葉混淆林", "Natural mixed bamboo-coniferous-broadleaf forest", "天然竹針広混交林");
        (string zh, string en, string ja) mixedPlanted = ("人工竹針闊葉混淆林", "Planted mixed bamboo-coniferous-broadleaf forest", "人工竹針広混交林");
        (string zh, string en, string ja) mNatural = ("天然混淆林", "Natural mixed forest", "天然混交林");
        (string zh, string en, string ja) mPlanted = ("人工混淆林", "Planted mixed forest", "人工混交林");
        (string zh, string en, string ja) logLand = ("伐木跡地", "Logged land", "伐採跡地");
        (string zh, string en, string ja) nursery = ("苗圃", "Nursery", "苗畑");
        (string zh, string en, string ja) railLegacy = ("鐵路相關設施", "Railway facilities", "鉄道関連施設");
        (string zh, string en, string ja) railLegacyNote = ("對應舊碼 030203 鐵路相關設施", "Maps to old code 030203 railway facilities", "旧コード 030203 鉄道関連施設に対応");
        (string zh, string en, string ja) highways = ("省道、快速道路", "Provincial highways and expressways", "省道・快速道路");
        (string zh, string en, string ja) otherFacilities = ("其他設施", "Other facilities", "その他の施設");

        (string zh, string en, string ja) AgUse = ("01 農業／農作使用", "01 Agriculture / Crop farming", "01 農業／農作物");
        (string zh, string en, string ja) AgFish = ("01 農業／水產養殖", "01 Agriculture / Aquaculture", "01 農業／水産養殖");
        (string zh, string en, string ja) AgLive = ("01 農業／畜牧", "01 Agriculture / Livestock", "01 農業／畜産");
        (string zh, string en, string ja) AgFac = ("01 農業／農業相關設施", "01 Agriculture / Agricultural facilities", "01 農業／農業関連施設");
        (string zh, string en, string ja) ForCon = ("02 森林／針葉林", "02 Forest / Coniferous forest", "02 森林／針葉樹林");
        (string zh, string en, string ja) ForBroad = ("02 森林／闊葉林", "02 Forest / Broadleaf forest", "02 森林／広葉樹林");
        (string zh, string en, string ja) ForBamboo = ("02 森林／竹林", "02 Forest / Bamboo forest", "02 森林／竹林");
        (string zh, string en, string ja) ForMixed = ("02 森林／混淆林", "02 Forest / Mixed forest", "02 森林／混交林");
        (string zh, string en, string ja) ForShrub = ("02 森林／灌木林", "02 Forest / Shrubland", "02 森林／低木林");
        (string zh, string en, string ja) ForRegen = ("02 森林／待成林地", "02 Forest / Regenerating forest land", "02 森林／未立木地");
        (string zh, string en, string ja) ForOther = ("02 森林／其他森林", "02 Forest / Other forest", "02 森林／その他の森林");
        (string zh, string en, string ja) TrAir = ("03 交通／機場", "03 Transportation / Airports", "03 交通／空港");
        (string zh, string en, string ja) TrRail = ("03 交通／一般鐵路", "03 Transportation / Conventional railways", "03 交通／一般鉄道");
        (string zh, string en, string ja) TrHsr = ("03 交通／高速鐵路", "03 Transportation / High-speed rail", "03 交通／高速鉄道");
        (string zh, string en, string ja) TrMrt = ("03 交通／大眾捷運", "03 Transportation / Mass rapid transit", "03 交通／都市高速鉄道（MRT）");
        (string zh, string en, string ja) TrRoad = ("03 交通／道路及相關設施", "03 Transportation / Roads and related facilities", "03 交通／道路・関連施設");
        (string zh, string en, string ja) TrPort = ("03 交通／港口設施", "03 Transportation / Port facilities", "03 交通／港湾施設");
        (string zh, string en, string ja) WaWater = ("04 水利／河道", "04 Water conservancy / Watercourses", "04 水利／河道");
        (string zh, string en, string ja) WaStorage = ("04 水利／蓄水設施", "04 Water conservancy / Water storage facilities", "04 水利／貯水施設");
        (string zh, string en, string ja) WaBars = ("04 水利／水道沙洲灘地", "04 Water conservancy / Channel bars and flats", "04 水利／河道内の砂州・河原");
        (string zh, string en, string ja) WaFac = ("04 水利／水利構造物", "04 Water conservancy / Hydraulic structures", "04 水利／水利構造物");
        (string zh, string en, string ja) WaFlood = ("04 水利／防汛道路", "04 Water conservancy / Flood-control roads", "04 水利／水防道路");
        (string zh, string en, string ja) WaSea = ("04 水利／海面", "04 Water conservancy / Sea surface", "04 水利／海面");
        (string zh, string en, string ja) Bc = ("05 建築／商業", "05 Built-up / Commercial", "05 建築／商業");
        (string zh, string en, string ja) BcHouse = ("05 建築／純住宅", "05 Built-up / Residential only", "05 建築／専用住宅");
        (string zh, string en, string ja) BcMixed = ("05 建築／混合住宅", "05 Built-up / Mixed-use residential", "05 建築／併用住宅");
        (string zh, string en, string ja) BcInd = ("05 建築／工業", "05 Built-up / Industrial", "05 建築／工業");
        (string zh, string en, string ja) BcWh = ("05 建築／倉儲", "05 Built-up / Warehousing", "05 建築／倉庫");
        (string zh, string en, string ja) BcOther = ("05 建築／其他建築用地", "05 Built-up / Other building land", "05 建築／その他の建築用地");
        (string zh, string en, string ja) PubGov = ("06 公共／政府機關", "06 Public / Government agencies", "06 公共／官公庁");
        (string zh, string en, string ja) PubSchool = ("06 公共／學校", "06 Public / Schools", "06 公共／学校");
        (string zh, string en, string ja) PubMed = ("06 公共／醫療保健", "06 Public / Medical and health care", "06 公共／医療保健");
        (string zh, string en, string ja) PubWelfare = ("06 公共／社會福利", "06 Public / Social welfare", "06 公共／社会福祉");
        (string zh, string en, string ja) PubUtil = ("06 公共／公用設備", "06 Public / Utilities", "06 公共／公益事業施設");
        (string zh, string en, string ja) PubEnv = ("06 公共／環保設施", "06 Public / Environmental facilities", "06 公共／環境保全施設");
        (string zh, string en, string ja) RecCulture = ("07 遊憩／文化設施", "07 Recreation / Cultural facilities", "07 レクリエーション／文化施設");
        (string zh, string en, string ja) RecPark = ("07 遊憩／公園綠地廣場", "07 Recreation / Parks, green space and plazas", "07 レクリエーション／公園・緑地・広場");
        (string zh, string en, string ja) RecLeisure = ("07 遊憩／休閒設施", "07 Recreation / Leisure facilities", "07 レクリエーション／レジャー施設");
        (string zh, string en, string ja) MineMining = ("08 礦鹽／礦業", "08 Mining & salt / Mining", "08 鉱業・塩業／鉱業");
        (string zh, string en, string ja) MineEarth = ("08 礦鹽／土石", "08 Mining & salt / Earth and stone", "08 鉱業・塩業／土石");
        (string zh, string en, string ja) MineSalt = ("08 礦鹽／鹽業", "08 Mining & salt / Salt industry", "08 鉱業・塩業／塩業");
        (string zh, string en, string ja) OtherWet = ("09 其他／濕地", "09 Other / Wetlands", "09 その他／湿地");
        (string zh, string en, string ja) OtherGrass = ("09 其他／草生地", "09 Other / Grassland", "09 その他／草地");
        (string zh, string en, string ja) OtherBare = ("09 其他／裸露地", "09 Other / Bare land", "09 その他／裸地");
        (string zh, string en, string ja) OtherFill = ("09 其他／土資場", "09 Other / Surplus soil facilities", "09 その他／残土処理場");
        (string zh, string en, string ja) OtherVacant = ("09 其他／空置地", "09 Other / Vacant land", "09 その他／空地");

        // Entries are listed in ascending current-code order, and no current code appears twice,
        // though an old code can appear under several entries (020104, 020301, 030203 and 030302
        // do). In every entry, the fourth argument is true exactly when the candidate list holds
        // more than one candidate. In each list, exactly one candidate is passed true, and it is
        // always listed first. A candidate's integer matches the SCS class its text cites: the
        // plantation note says class 7, and those candidates pass 7. CnOverride (55 or 98) appears
        // only where the note states that CN value.
        return new List<CrosswalkEntryUi>
        {
            new("010101", ("水田", "Paddy field", "水田"), AgUse, false, null, new List<LegacyCandidateUi>
            {
                Cand("010101", ("稻作", "Rice", "稲作"), 2, true,
                    ("現行「水田」對應附表三舊碼 010101「稻作」", "Current “Paddy field” maps to Annex 3 old code 010101 “Rice”", "現行の「水田」は付表三の旧コード 010101「稲作」に対応")),
            }),
            new("010102", ("旱田", "Dry farmland", "畑"), AgUse, false, null, new List<LegacyCandidateUi>
            {
                Cand("010102", ("旱作", "Dry-field crops", "畑作"), 1, true,
                    ("現行「旱田」對應舊碼 010102「旱作」", "Current “Dry farmland” maps to old code 010102 “Dry-field crops”", "現行の「畑」は旧コード 010102「畑作」に対応")),
            }),
            new("010103", ("果園", "Orchard", "果樹園"), AgUse, false, null, new List<LegacyCandidateUi>
            {
                Cand("010103", ("果樹", "Fruit trees", "果樹"), 2, true,
                    ("現行「果園」對應舊碼 010103「果樹」", "Current “Orchard” maps to old code 010103 “Fruit trees”", "現行の「果樹園」は旧コード 010103「果樹」に対応")),
            }),
            new("010104", ("休耕地", "Fallow land", "休耕地"), AgUse, false, null, new List<LegacyCandidateUi>
            {
                Cand("010104", ("廢耕地", "Abandoned farmland", "耕作放棄地"), 1, true,
                    ("現行「休耕地」對應舊碼 010104「廢耕地」", "Current “Fallow land” maps to old code 010104 “Abandoned farmland”", "現行の「休耕地」は旧コード 010104「耕作放棄地」に対応")),
            }),
            new("010200", ("水產養殖", "Aquaculture", "水産養殖"), AgFish, true, null, new List<LegacyCandidateUi>
            {
                Cand("010200", ("水產養殖（附表四蓄水空間）", "Aquaculture (Annex 4 storage space)", "水産養殖（付表四 貯留空間）"), 21, true,
                    ("出流管制技術手冊表Ⅱ-4-4：現況養殖池具蓄水空間者擇定 CN = 55", "Runoff Control Technical Manual (出流管制技術手冊), Table Ⅱ-4-4: existing aquaculture ponds with storage space take CN = 55", "『出流管制技術手冊』表Ⅱ-4-4：貯留空間のある既存の養殖池は CN = 55 を採用"), CnOverride: 55),
                Cand("010200", ("水產養殖（附表三常水位水體）", "Aquaculture (Annex 3 permanent water body)", "水産養殖（付表三 常時水位の水域）"), 21, false,
                    ("開發後充作滯洪池常水位水體或無蓄水空間者採 CN = 98", "Use CN = 98 where the pond becomes the permanent pool of a detention pond after development or has no storage space", "開発後に調整池の常時水位水域とする場合、または貯留空間がない場合は CN = 98 を採用")),
            }),
            new("010301", ("畜禽舍", "Livestock and poultry housing", "畜舎・鶏舎"), AgLive, false, null, new List<LegacyCandidateUi>
            {
                Cand("010301", ("畜禽舍", "Livestock and poultry housing", "畜舎・鶏舎"), 9, true, same),
            }),
            new("010302", ("牧場", "Ranch", "牧場"), AgLive, false, null, new List<LegacyCandidateUi>
            {
                Cand("010302", ("牧場", "Ranch", "牧場"), 4, true, same),
            }),
            new("010401", ("農業生產設施", "Agricultural production facilities", "農業生産施設"), AgFac, true, null, new List<LegacyCandidateUi>
            {
                Cand("010401", ("溫室", "Greenhouses", "温室"), 9, true,
                    ("溫網室及栽培設施對應舊碼 010401", "Greenhouses, net houses and cultivation facilities map to old code 010401", "温室・網室および栽培施設は旧コード 010401 に対応")),
                Cand("010404", otherFacilities, 9, false,
                    ("其他農業生產附帶設施對應舊碼 010404", "Other ancillary agricultural production facilities map to old code 010404", "その他の農業生産付帯施設は旧コード 010404 に対応")),
            }),
            new("010402", ("農業產銷及加工設施", "Agricultural marketing and processing facilities", "農産物流通・加工施設"), AgFac, true, null, new List<LegacyCandidateUi>
            {
                Cand("010402", ("倉儲設施", "Storage facilities", "倉庫施設"), 9, true,
                    ("集貨包裝冷藏農機倉儲對應舊碼 010402", "Collection, packing, cold storage and farm-machinery storage map to old code 010402", "集荷・包装・冷蔵・農機格納は旧コード 010402 に対応")),
                Cand("010403", ("農產品展售場", "Farm produce sales venues", "農産物直売所"), 9, false,
                    ("展售批發設施對應舊碼 010403", "Display, sales and wholesale facilities map to old code 010403", "展示販売・卸売施設は旧コード 010403 に対応")),
            }),
            new("020100", ("針葉林", "Coniferous forest", "針葉樹林"), ForCon, true, null, new List<LegacyCandidateUi>
            {
                Cand("020101", ("天然針葉樹純林", "Natural pure coniferous forest", "天然針葉樹純林"), 7, true,
                    ("天然針葉林相", "Natural coniferous stand", "天然針葉樹の林相")),
                Cand("020201", ("人工針葉樹純林", "Planted pure coniferous forest", "人工針葉樹純林"), 7, false, plantation),
            }),
            new("020200", ("闊葉林", "Broadleaf forest", "広葉樹林"), ForBroad, true, null, new List<LegacyCandidateUi>
            {
                Cand("020102", ("天然闊葉樹純林", "Natural pure broadleaf forest", "天然広葉樹純林"), 7, true,
                    ("天然闊葉林相", "Natural broadleaf stand", "天然広葉樹の林相")),
                Cand("020202", ("人工闊葉樹純林", "Planted pure broadleaf forest", "人工広葉樹純林"), 7, false, plantation),
            }),
            new("020300", ("竹林", "Bamboo forest", "竹林"), ForBamboo, true, null, new List<LegacyCandidateUi>
            {
                Cand("020203", ("人工竹林", "Planted bamboo forest", "人工竹林"), 7, true,
                    ("淺山經營栽植竹林", "Bamboo planted and managed in the foothills", "浅山で栽培管理される竹林")),
                Cand("020103", ("天然竹林", "Natural bamboo forest", "天然竹林"), 7, false,
                    ("天然竹林", "Natural bamboo forest", "天然竹林")),
            }),
            new("020401", ("針闊葉混淆林", "Mixed coniferous-broadleaf forest", "針広混交林"), ForMixed, true, null, new List<LegacyCandidateUi>
            {
                Cand("020104", mixedNatural, 7, true, mNatural),
                Cand("020204", mixedPlanted, 7, false, mPlanted),
            }),
            new("020402", ("竹闊葉混淆林", "Mixed bamboo-broadleaf forest", "竹・広葉樹混交林"), ForMixed, true, null, new List<LegacyCandidateUi>
            {
                Cand("020104", mixedNatural, 7, true,
                    ("天然竹闊葉混合林", "Natural mixed bamboo-broadleaf forest", "天然の竹・広葉樹混交林")),
                Cand("020204", mixedPlanted, 7, false,
                    ("人工竹闊葉混合林", "Planted mixed bamboo-broadleaf forest", "人工の竹・広葉樹混交林")),
            }),
            new("020403", ("竹針葉混淆林", "Mixed bamboo-coniferous forest", "竹・針葉樹混交林"), ForMixed, true, null, new List<LegacyCandidateUi>
            {
                Cand("020104", mixedNatural, 7, true,
                    ("天然竹針葉混合林", "Natural mixed bamboo-coniferous forest", "天然の竹・針葉樹混交林")),
                Cand("020204", mixedPlanted, 7, false,
                    ("人工竹針葉混合林", "Planted mixed bamboo-coniferous forest", "人工の竹・針葉樹混交林")),
            }),
            new("020404", ("竹針闊葉混淆林", "Mixed bamboo-coniferous-broadleaf forest", "竹針広混交林"), ForMixed, true, null, new List<LegacyCandidateUi>
            {
                Cand("020104", mixedNatural, 7, true, mNatural),
                Cand("020204", mixedPlanted, 7, false, mPlanted),
            }),
            new("020500", ("灌木林", "Shrubland", "低木林"), ForShrub, true, null, new List<LegacyCandidateUi>
            {
                Cand("090500", ("灌木荒地", "Shrub wasteland", "低木荒地"), 4, true,
                    ("高度未達 5m 低矮灌叢對應舊碼 090500", "Low shrubs under 5 m tall map to old code 090500", "高さ 5 m 未満の低木は旧コード 090500 に対応")),
                Cand("020301", logLand, 6, false,
                    ("林班次生演替疏林可檢討舊碼 020301", "Sparse secondary-succession forest in forest compartments may be reviewed against old code 020301", "林班内の二次遷移の疎林は旧コード 020301 も検討可")),
            }),
            new("020600", ("待成林地", "Regenerating forest land", "未立木地"), ForRegen, true, null, new List<LegacyCandidateUi>
            {
                Cand("020302", nursery, 6, true,
                    ("新植幼木造林地", "Newly planted young-tree plantation", "新植の幼齢造林地")),
                Cand("020301", logLand, 6, false,
                    ("天然更新幼樹地", "Naturally regenerating young-tree land", "天然更新の幼樹地")),
            }),
            new("020700", ("其他森林利用土地", "Other forest land", "その他の森林利用地"), ForOther, true, null, new List<LegacyCandidateUi>
            {
                Cand("020301", logLand, 6, true, logLand),
                Cand("020302", nursery, 6, false,
                    ("林業苗圃", "Forestry nursery", "林業苗畑")),
                Cand("020303", ("防火線", "Firebreak", "防火線"), 6, false,
                    ("防火線", "Firebreak", "防火線")),
                Cand("020304", ("土場", "Log landing", "土場"), 6, false,
                    ("集材土場", "Log yarding landing", "集材土場")),
            }),
            new("030100", ("機場", "Airport", "空港"), TrAir, false, null, new List<LegacyCandidateUi>
            {
                Cand("030100", ("機場", "Airport", "空港"), 17, true, same),
            }),
            new("030201", ("一般鐵路", "Conventional railway", "一般鉄道"), TrRail, false, null, new List<LegacyCandidateUi>
            {
                Cand("030201", ("一般鐵路", "Conventional railway", "一般鉄道"), 19, true, same),
            }),
            new("030202", ("一般鐵路相關設施", "Conventional railway facilities", "一般鉄道関連施設"), TrRail, false,
                ("同碼異義警示：030202 於舊 103 類為「高速鐵路（SCS 19）」，現行版為一般鐵路場站設施！",
                 "Code reuse warning: 030202 was “High-speed rail (SCS 19)” in the old 103 classes; in the current edition it is conventional railway station facilities!",
                 "同一コード異義の警告：030202 は旧 103 分類では「高速鉄道（SCS 19）」、現行版では一般鉄道の駅・関連施設です！"),
                new List<LegacyCandidateUi>
            {
                Cand("030203", railLegacy, 18, true,
                    ("對應舊碼 030203 鐵路場站設施", "Maps to old code 030203 railway station facilities", "旧コード 030203 鉄道駅施設に対応")),
            }),
            new("030301", ("高速鐵路", "High-speed rail", "高速鉄道"), TrHsr, false,
                ("同碼異義警示：030301 於舊 103 類為「國道（SCS 18）」，現行版為「高速鐵路」！切勿字面硬套。",
                 "Code reuse warning: 030301 was “National freeway (SCS 18)” in the old 103 classes; in the current edition it is “High-speed rail”! Do not map by code alone.",
                 "同一コード異義の警告：030301 は旧 103 分類では「国道（SCS 18）」、現行版では「高速鉄道」です！コードだけで機械的に当てはめないでください。"),
                new List<LegacyCandidateUi>
            {
                Cand("030202", ("高速鐵路", "High-speed rail", "高速鉄道"), 19, true,
                    ("對應舊碼 030202 高速鐵路", "Maps to old code 030202 high-speed rail", "旧コード 030202 高速鉄道に対応")),
            }),
            new("030302", ("高速鐵路相關設施", "High-speed rail facilities", "高速鉄道関連施設"), TrHsr, false,
                ("同碼異義警示：030302 於舊 103 類為「省道、快速道路」，現行版為高鐵場站設施！",
                 "Code reuse warning: 030302 was “Provincial highways and expressways” in the old 103 classes; in the current edition it is high-speed rail station facilities!",
                 "同一コード異義の警告：030302 は旧 103 分類では「省道・快速道路」、現行版では高速鉄道の駅・関連施設です！"),
                new List<LegacyCandidateUi>
            {
                Cand("030203", railLegacy, 18, true, railLegacyNote),
            }),
            new("030401", ("捷運路線", "MRT lines", "MRT 路線"), TrMrt, true,
                ("同碼異義警示：030401 於舊 103 類為「商港（SCS 21 水面）」，現行版為捷運路線！",
                 "Code reuse warning: 030401 was “Commercial port (SCS 21, water surface)” in the old 103 classes; in the current edition it is MRT lines!",
                 "同一コード異義の警告：030401 は旧 103 分類では「商港（SCS 21 水面）」、現行版では MRT 路線です！"),
                new List<LegacyCandidateUi>
            {
                Cand("030201", ("一般鐵路", "Conventional railway", "一般鉄道"), 19, true,
                    ("地面碎石道床段建議對應舊碼 030201", "At-grade ballasted sections: suggested old code 030201", "地上のバラスト道床区間は旧コード 030201 を推奨")),
                Cand("030203", railLegacy, 18, false,
                    ("高架混凝土橋面無道碴段可檢討舊碼 030203", "Elevated ballastless concrete deck sections may be reviewed against old code 030203", "高架のコンクリート床版（バラストなし）区間は旧コード 030203 も検討可")),
            }),
            new("030402", ("捷運相關設施", "MRT facilities", "MRT 関連施設"), TrMrt, false,
                ("同碼異義警示：030402 於舊 103 類為「漁港」，現行版為捷運場站機廠！",
                 "Code reuse warning: 030402 was “Fishing port” in the old 103 classes; in the current edition it is MRT stations and depots!",
                 "同一コード異義の警告：030402 は旧 103 分類では「漁港」、現行版では MRT の駅・車両基地です！"),
                new List<LegacyCandidateUi>
            {
                Cand("030203", railLegacy, 18, true, railLegacyNote),
            }),
            new("030501", ("國道", "National freeway", "国道"), TrRoad, false, null, new List<LegacyCandidateUi>
            {
                Cand("030301", ("國道", "National freeway", "国道"), 18, true, CurOld("030501", "030301")),
            }),
            new("030502", ("省道", "Provincial highway", "省道"), TrRoad, false, null, new List<LegacyCandidateUi>
            {
                Cand("030302", highways, 18, true, CurOld("030502", "030302")),
            }),
            new("030503", ("快速道路", "Expressway", "快速道路"), TrRoad, false, null, new List<LegacyCandidateUi>
            {
                Cand("030302", highways, 18, true, CurOld("030503", "030302")),
            }),
            new("030504", ("一般道路", "Local road", "一般道路"), TrRoad, false, null, new List<LegacyCandidateUi>
            {
                Cand("030303", ("一般道路", "Local road", "一般道路"), 18, true,
                    ("現行 030504（市區道路、縣鄉道）對應舊碼 030303", "Current 030504 (urban roads, county and township roads) maps to old code 030303", "現行 030504（市街地道路・県道・郷道）は旧コード 030303 に対応")),
            }),
            new("030505", ("道路相關設施", "Road facilities", "道路関連施設"), TrRoad, false, null, new List<LegacyCandidateUi>
            {
                Cand("030304", ("道路相關設施", "Road facilities", "道路関連施設"), 18, true,
                    CurOld("030505", "030304")),
            }),
            new("030601", ("商港", "Commercial port", "商港"), TrPort, false, null, new List<LegacyCandidateUi>
            {
                Cand("030401", ("商港", "Commercial port", "商港"), 21, true,
                    CurOld("030601", "030401")),
            }),
            new("030602", ("漁港", "Fishing port", "漁港"), TrPort, false, null, new List<LegacyCandidateUi>
            {
                Cand("030402", ("漁港", "Fishing port", "漁港"), 21, true,
                    CurOld("030602", "030402")),
            }),
            new("030603", ("專用港", "Dedicated port", "専用港"), TrPort, false, null, new List<LegacyCandidateUi>
            {
                Cand("030403", ("專用港", "Dedicated port", "専用港"), 21, true,
                    CurOld("030603", "030403")),
            }),
            new("030604", ("其他港口設施", "Other port facilities", "その他の港湾施設"), TrPort, false, null, new List<LegacyCandidateUi>
            {
                Cand("030404", ("其他港口相關設施", "Other port-related facilities", "その他の港湾関連施設"), 21, true,
                    CurOld("030604", "030404")),
            }),
            new("040101", ("河川", "River", "河川"), WaWater, false, null, new List<LegacyCandidateUi>
            {
                Cand("040101", ("河川", "River", "河川"), 21, true, same),
            }),
            new("040102", ("減河", "Flood diversion channel", "放水路"), WaWater, false, null, new List<LegacyCandidateUi>
            {
                Cand("040102", ("減河", "Flood diversion channel", "放水路"), 21, true, same),
            }),
            new("040103", ("運河", "Canal", "運河"), WaWater, false, null, new List<LegacyCandidateUi>
            {
                Cand("040103", ("運河", "Canal", "運河"), 21, true, same),
            }),
            new("040104", ("溝渠", "Ditches and channels", "用排水路"), WaWater, false,
                ("同碼異義警示：040104 於舊 103 類為「堤防」，現行版為「溝渠」！",
                 "Code reuse warning: 040104 was “Levee” in the old 103 classes; in the current edition it is “Ditches and channels”!",
                 "同一コード異義の警告：040104 は旧 103 分類では「堤防」、現行版では「用排水路」です！"),
                new List<LegacyCandidateUi>
            {
                Cand("040200", ("溝渠", "Ditches and channels", "用排水路"), 18, true,
                    ("對應舊碼 040200 溝渠", "Maps to old code 040200 ditches and channels", "旧コード 040200 用排水路に対応")),
            }),
            new("040201", ("水庫", "Reservoir", "ダム貯水池"), WaStorage, true, null, new List<LegacyCandidateUi>
            {
                Cand("040301", ("水庫", "Reservoir", "ダム貯水池"), 21, true,
                    ("水庫水域對應舊碼 040301（CN = 98）", "Reservoir water area maps to old code 040301 (CN = 98)", "ダム貯水池の水域は旧コード 040301 に対応（CN = 98）")),
                Cand("040301", ("水庫（附表四蓄水池特例）", "Reservoir (Annex 4 storage pond special case)", "ダム貯水池（付表四 貯水池特例）"), 21, false,
                    ("若依附表四認定具蓄水調洪空間者檢討 CN = 55", "Review CN = 55 if recognized under Annex 4 as having flood storage capacity", "付表四により洪水調節容量ありと認定される場合は CN = 55 を検討"), CnOverride: 55),
            }),
            new("040202", ("湖泊", "Lake", "湖沼"), WaStorage, true, null, new List<LegacyCandidateUi>
            {
                Cand("040302", ("湖泊", "Lake", "湖沼"), 21, true,
                    ("天然湖泊對應舊碼 040302", "Natural lakes map to old code 040302", "天然湖沼は旧コード 040302 に対応")),
                Cand("040304", ("人工湖", "Artificial lake", "人造湖"), 21, false,
                    ("人工湖對應舊碼 040304", "Artificial lakes map to old code 040304", "人造湖は旧コード 040304 に対応")),
                Cand("040302", ("湖泊（附表四蓄水空間）", "Lake (Annex 4 storage space)", "湖沼（付表四 貯留空間）"), 21, false,
                    ("依附表四具蓄水空間者檢討 CN = 55", "Review CN = 55 where Annex 4 storage space applies", "付表四の貯留空間がある場合は CN = 55 を検討"), CnOverride: 55),
            }),
            new("040203", ("蓄水池", "Storage pond", "貯水池"), WaStorage, true, null, new List<LegacyCandidateUi>
            {
                Cand("040303", ("其他蓄水池（附表四蓄水空間）", "Other storage ponds (Annex 4 storage space)", "その他の貯水池（付表四 貯留空間）"), 21, true,
                    ("技術手冊表Ⅱ-4-4：農塘埤塘具蓄水空間者擇定 CN = 55", "Technical Manual Table Ⅱ-4-4: farm ponds with storage space take CN = 55", "技術マニュアル表Ⅱ-4-4：貯留空間のある農業用ため池は CN = 55 を採用"), CnOverride: 55),
                Cand("040303", ("其他蓄水池（常水位滯洪池）", "Other storage ponds (detention pond with permanent pool)", "その他の貯水池（常時水位のある調整池）"), 21, false,
                    ("開發後充作滯洪池常水位水體者採 CN = 98", "Use CN = 98 where it becomes the permanent pool of a detention pond after development", "開発後に調整池の常時水位水域とする場合は CN = 98 を採用")),
            }),
            new("040300", ("水道沙洲灘地", "Channel bars and flats", "河道内の砂州・河原"), WaBars, false, null, new List<LegacyCandidateUi>
            {
                Cand("040400", ("水道沙洲灘地", "Channel bars and flats", "河道内の砂州・河原"), 21, true,
                    CurOld("040300", "040400")),
            }),
            new("040401", ("堤防", "Levee", "堤防"), WaFac, false, null, new List<LegacyCandidateUi>
            {
                Cand("040104", ("堤防", "Levee", "堤防"), 18, true,
                    CurOld("040401", "040104")),
            }),
            new("040402", ("水閘門", "Sluice gate", "水門"), WaFac, false, null, new List<LegacyCandidateUi>
            {
                Cand("040501", ("水閘門", "Sluice gate", "水門"), 17, true,
                    CurOld("040402", "040501")),
            }),
            new("040403", ("抽水站", "Pumping station", "排水機場"), WaFac, false, null, new List<LegacyCandidateUi>
            {
                Cand("040502", ("抽水站", "Pumping station", "排水機場"), 17, true,
                    CurOld("040403", "040502")),
            }),
            new("040404", ("堰壩", "Weir or dam", "堰・ダム"), WaFac, false, null, new List<LegacyCandidateUi>
            {
                Cand("040503", ("水庫堰壩", "Reservoir weir or dam", "貯水池の堰・ダム"), 17, true,
                    CurOld("040404", "040503")),
            }),
            new("040405", ("地下水取水井", "Groundwater intake well", "地下水取水井"), WaFac, false, null, new List<LegacyCandidateUi>
            {
                Cand("040504", ("地下抽水井", "Groundwater pumping well", "地下水揚水井"), 17, true,
                    CurOld("040405", "040504")),
            }),
            new("040406", ("其他水利設施", "Other water facilities", "その他の水利施設"), WaFac, false, null, new List<LegacyCandidateUi>
            {
                Cand("040505", otherFacilities, 17, true,
                    CurOld("040406", "040505")),
            }),
            new("040500", ("防汛道路", "Flood-control road", "水防道路"), WaFlood, false, null, new List<LegacyCandidateUi>
            {
                Cand("040600", ("防汛道路", "Flood-control road", "水防道路"), 18, true,
                    CurOld("040500", "040600")),
            }),
            new("040600", ("海面", "Sea surface", "海面"), WaSea, false,
                ("同碼異義警示：040600 於舊 103 類為「防汛道路（SCS 18）」，現行版為「海面」！",
                 "Code reuse warning: 040600 was “Flood-control road (SCS 18)” in the old 103 classes; in the current edition it is “Sea surface”!",
                 "同一コード異義の警告：040600 は旧 103 分類では「水防道路（SCS 18）」、現行版では「海面」です！"),
                new List<LegacyCandidateUi>
            {
                Cand("040700", ("海面", "Sea surface", "海面"), 21, true,
                    ("對應舊碼 040700 海面", "Maps to old code 040700 sea surface", "旧コード 040700 海面に対応")),
            }),
            new("050101", ("零售批發", "Retail and wholesale", "小売・卸売"), Bc, false, null, new List<LegacyCandidateUi>
            {
                Cand("050101", ("零售批發", "Retail and wholesale", "小売・卸売"), 10, true, same),
            }),
            new("050102", ("服務業", "Services", "サービス業"), Bc, false, null, new List<LegacyCandidateUi>
            {
                Cand("050102", ("服務業", "Services", "サービス業"), 10, true, same),
            }),
            new("050200", ("純住宅", "Residential only", "専用住宅"), BcHouse, false, null, new List<LegacyCandidateUi>
            {
                Cand("050201", ("純住宅", "Residential only", "専用住宅"), 12, true,
                    CurOld("050200", "050201")),
            }),
            new("050301", ("兼工業使用住宅", "Residential with industrial use", "工業併用住宅"), BcMixed, false,
                ("同碼異義警示：050301 於舊 103 類為「製造業（SCS 11）」，現行版為「兼工業使用住宅（SCS 12）」！",
                 "Code reuse warning: 050301 was “Manufacturing (SCS 11)” in the old 103 classes; in the current edition it is “Residential with industrial use (SCS 12)”!",
                 "同一コード異義の警告：050301 は旧 103 分類では「製造業（SCS 11）」、現行版では「工業併用住宅（SCS 12）」です！"),
                new List<LegacyCandidateUi>
            {
                Cand("050202", ("兼工業使用住宅", "Residential with industrial use", "工業併用住宅"), 12, true, Old("050202")),
            }),
            new("050302", ("兼商業使用住宅", "Residential with commercial use", "商業併用住宅"), BcMixed, false,
                ("同碼異義警示：050302 於舊 103 類為「倉儲（SCS 11）」，現行版為「兼商業使用住宅（SCS 12）」！",
                 "Code reuse warning: 050302 was “Warehousing (SCS 11)” in the old 103 classes; in the current edition it is “Residential with commercial use (SCS 12)”!",
                 "同一コード異義の警告：050302 は旧 103 分類では「倉庫（SCS 11）」、現行版では「商業併用住宅（SCS 12）」です！"),
                new List<LegacyCandidateUi>
            {
                Cand("050203", ("兼商業使用住宅", "Residential with commercial use", "商業併用住宅"), 12, true, Old("050203")),
            }),
            new("050303", ("兼其他使用住宅", "Residential with other use", "その他併用住宅"), BcMixed, false, null, new List<LegacyCandidateUi>
            {
                Cand("050204", ("兼其他使用住宅", "Residential with other use", "その他併用住宅"), 12, true, Old("050204")),
            }),
            new("050400", ("製造業", "Manufacturing", "製造業"), BcInd, false, null, new List<LegacyCandidateUi>
            {
                Cand("050301", ("製造業", "Manufacturing", "製造業"), 11, true,
                    CurOld("050400", "050301")),
            }),
            new("050500", ("倉儲", "Warehousing", "倉庫"), BcWh, false, null, new List<LegacyCandidateUi>
            {
                Cand("050302", ("倉儲", "Warehousing", "倉庫"), 11, true,
                    CurOld("050500", "050302")),
            }),
            new("050601", ("宗教", "Religious", "宗教施設"), BcOther, false, null, new List<LegacyCandidateUi>
            {
                Cand("050401", ("宗教", "Religious", "宗教施設"), 9, true, Old("050401")),
            }),
            new("050602", ("殯葬設施", "Funeral facilities", "葬祭施設"), BcOther, false, null, new List<LegacyCandidateUi>
            {
                Cand("050402", ("殯葬設施", "Funeral facilities", "葬祭施設"), 9, true, Old("050402")),
            }),
            new("050603", ("興建中", "Under construction", "建設中"), BcOther, false, null, new List<LegacyCandidateUi>
            {
                Cand("050403", ("興建中", "Under construction", "建設中"), 9, true, Old("050403")),
            }),
            new("050604", ("其他建築用地", "Other building land", "その他の建築用地"), BcOther, false, null, new List<LegacyCandidateUi>
            {
                Cand("050404", ("其他", "Other", "その他"), 9, true, Old("050404")),
            }),
            new("060100", ("政府機關", "Government agencies", "官公庁"), PubGov, true, null, new List<LegacyCandidateUi>
            {
                Cand("060100", ("政府機關", "Government agencies", "官公庁"), 10, true,
                    ("一般機關辦公用地", "General government office land", "一般官公庁の事務所用地")),
                Cand("090100", ("軍事用地", "Military land", "軍用地"), 9, false,
                    ("若實質屬國防營區（現行版整併取消獨立碼）可檢討舊碼 090100", "If it is actually a military camp (the current edition merged away its separate code), old code 090100 may be reviewed", "実態が国防施設（現行版では独立コードが統合廃止）の場合は旧コード 090100 も検討可")),
            }),
            new("060201", ("幼兒園", "Preschool", "幼稚園・保育所"), PubSchool, false, null, new List<LegacyCandidateUi>
            {
                Cand("060201", ("幼稚園", "Kindergarten", "幼稚園"), 9, true, Old("060201")),
            }),
            new("060202", ("小學", "Elementary school", "小学校"), PubSchool, false, null, new List<LegacyCandidateUi>
            {
                Cand("060202", ("小學", "Elementary school", "小学校"), 9, true, same),
            }),
            new("060203", ("中學", "Secondary school", "中学校・高等学校"), PubSchool, false, null, new List<LegacyCandidateUi>
            {
                Cand("060203", ("中學", "Secondary school", "中学校・高等学校"), 9, true, same),
            }),
            new("060204", ("大專校院", "Colleges and universities", "大学・専門学校"), PubSchool, false, null, new List<LegacyCandidateUi>
            {
                Cand("060204", ("大專院校", "Colleges and universities", "大学・専門学校"), 9, true, Old("060204")),
            }),
            new("060205", ("特種學校", "Special education school", "特別支援学校"), PubSchool, false, null, new List<LegacyCandidateUi>
            {
                Cand("060205", ("特種學校", "Special education school", "特別支援学校"), 9, true, same),
            }),
            new("060300", ("醫療保健", "Medical and health care", "医療保健"), PubMed, false, null, new List<LegacyCandidateUi>
            {
                Cand("060300", ("醫療保健", "Medical and health care", "医療保健"), 9, true, same),
            }),
            new("060400", ("社會福利設施", "Social welfare facilities", "社会福祉施設"), PubWelfare, false, null, new List<LegacyCandidateUi>
            {
                Cand("060400", ("社會福利設施", "Social welfare facilities", "社会福祉施設"), 10, true, same),
            }),
            new("060501", ("氣象", "Meteorological", "気象"), PubUtil, false, null, new List<LegacyCandidateUi>
            {
                Cand("060501", ("氣象", "Meteorological", "気象"), 11, true, same),
            }),
            new("060502", ("電力", "Electric power", "電力"), PubUtil, true, null, new List<LegacyCandidateUi>
            {
                Cand("060502", ("電力（發電廠／變電所）", "Electric power (power plants / substations)", "電力（発電所・変電所）"), 11, true,
                    ("一般電力設施對應舊碼 060502（SCS 11）", "General power facilities map to old code 060502 (SCS 11)", "一般の電力施設は旧コード 060502 に対応（SCS 11）")),
                Cand("060502", ("太陽光電設施（附表四特例）", "Solar PV facilities (Annex 4 special case)", "太陽光発電施設（付表四 特例）"), 11, false,
                    ("地面／水面型光電設施依出流管制附表四採計 CN = 98", "Ground- and water-mounted PV facilities take CN = 98 per runoff control Annex 4", "地上設置型・水上設置型の太陽光発電施設は流出抑制付表四により CN = 98 を採用"), CnOverride: 98),
            }),
            new("060503", ("瓦斯", "Gas", "ガス"), PubUtil, false, null, new List<LegacyCandidateUi>
            {
                Cand("060503", ("瓦斯", "Gas", "ガス"), 11, true, same),
            }),
            new("060504", ("自來水", "Water supply", "上水道"), PubUtil, false, null, new List<LegacyCandidateUi>
            {
                Cand("060504", ("自來水", "Water supply", "上水道"), 11, true, same),
            }),
            new("060505", ("加油站", "Gas station", "給油所"), PubUtil, false, null, new List<LegacyCandidateUi>
            {
                Cand("060505", ("加油站", "Gas station", "給油所"), 11, true, same),
            }),
            new("060600", ("環保設施", "Environmental facilities", "環境保全施設"), PubEnv, false, null, new List<LegacyCandidateUi>
            {
                Cand("060600", ("環保設施", "Environmental facilities", "環境保全施設"), 11, true, same),
            }),
            new("070101", ("法定文化資產", "Designated cultural heritage", "指定文化財"), RecCulture, false, null, new List<LegacyCandidateUi>
            {
                Cand("070101", ("法定文化資產", "Designated cultural heritage", "指定文化財"), 9, true, same),
            }),
            new("070102", ("一般文化設施", "General cultural facilities", "一般文化施設"), RecCulture, false, null, new List<LegacyCandidateUi>
            {
                Cand("070102", ("一般文化資產", "General cultural heritage", "一般文化財"), 9, true,
                    Old("070102")),
            }),
            new("070103", ("其他文化設施", "Other cultural facilities", "その他の文化施設"), RecCulture, false, null, new List<LegacyCandidateUi>
            {
                Cand("070103", ("其他文化設施", "Other cultural facilities", "その他の文化施設"), 9, true, same),
            }),
            new("070200", ("公園綠地廣場", "Parks, green space and plazas", "公園・緑地・広場"), RecPark, false, null, new List<LegacyCandidateUi>
            {
                Cand("070201", ("公園綠地廣場", "Parks, green space and plazas", "公園・緑地・広場"), 8, true,
                    CurOld("070200", "070201")),
            }),
            new("070301", ("遊樂場所", "Amusement venues", "遊戯施設"), RecLeisure, false, null, new List<LegacyCandidateUi>
            {
                Cand("070202", ("遊樂場所", "Amusement venues", "遊戯施設"), 9, true,
                    CurOld("070301", "070202")),
            }),
            new("070302", ("體育場所", "Sports venues", "体育施設"), RecLeisure, false, null, new List<LegacyCandidateUi>
            {
                Cand("070203", ("體育場所", "Sports venues", "体育施設"), 9, true,
                    CurOld("070302", "070203")),
            }),
            new("080100", ("礦業及相關設施", "Mining and related facilities", "鉱業・関連施設"), MineMining, true, null, new List<LegacyCandidateUi>
            {
                Cand("080101", ("礦場", "Mine", "鉱山"), 9, true,
                    ("探採礦場本體", "Mine workings proper", "採掘場本体")),
                Cand("080102", ("礦業相關設施", "Mining-related facilities", "鉱業関連施設"), 9, false,
                    ("選煉礦廠及附屬設施", "Ore dressing and smelting plants and ancillary facilities", "選鉱・製錬工場および付属施設")),
            }),
            new("080200", ("土石及相關設施", "Earth and stone extraction and related facilities", "土石採取・関連施設"), MineEarth, true, null, new List<LegacyCandidateUi>
            {
                Cand("080201", ("土石採取場", "Earth and stone quarry", "土石採取場"), 19, true,
                    ("裸露砂石開採區（SCS 19：CN 76/85/89/91）", "Exposed sand and gravel extraction area (SCS 19: CN 76/85/89/91)", "裸地の砂利採取区域（SCS 19：CN 76/85/89/91）")),
                Cand("080202", ("土石相關設施", "Earth and stone facilities", "土石関連施設"), 17, false,
                    ("碎解洗選廠與硬化鋪面區（SCS 17：CN 98）", "Crushing and washing plants and hard-paved areas (SCS 17: CN 98)", "破砕・洗浄選別工場および舗装区域（SCS 17：CN 98）")),
            }),
            new("080300", ("鹽業及相關設施", "Salt industry and related facilities", "塩業・関連施設"), MineSalt, true, null, new List<LegacyCandidateUi>
            {
                Cand("080301", ("鹽田", "Salt pans", "塩田"), 9, true,
                    ("曬鹽灘池", "Solar salt evaporation ponds", "天日製塩の塩田")),
                Cand("080302", ("鹽業相關設施", "Salt industry facilities", "塩業関連施設"), 9, false,
                    ("鹽廠加工與倉儲", "Salt processing plants and storage", "製塩工場の加工・倉庫")),
            }),
            new("090100", ("濕地", "Wetland", "湿地"), OtherWet, false,
                ("同碼異義高風險警示：090100 於舊 103 類為「軍事用地（SCS 9）」，現行版為「濕地（SCS 21 CN=98）」！",
                 "High-risk code reuse warning: 090100 was “Military land (SCS 9)” in the old 103 classes; in the current edition it is “Wetland (SCS 21, CN=98)”!",
                 "同一コード異義（高リスク）の警告：090100 は旧 103 分類では「軍用地（SCS 9）」、現行版では「湿地（SCS 21 CN=98）」です！"),
                new List<LegacyCandidateUi>
            {
                Cand("090200", ("濕地", "Wetland", "湿地"), 21, true,
                    ("對應舊碼 090200 濕地", "Maps to old code 090200 wetland", "旧コード 090200 湿地に対応")),
            }),
            new("090200", ("草生地", "Grassland", "草地"), OtherGrass, false,
                ("同碼異義高風險警示：090200 於舊 103 類為「濕地（CN=98）」，現行版為「草生地（SCS 5）」！",
                 "High-risk code reuse warning: 090200 was “Wetland (CN=98)” in the old 103 classes; in the current edition it is “Grassland (SCS 5)”!",
                 "同一コード異義（高リスク）の警告：090200 は旧 103 分類では「湿地（CN=98）」、現行版では「草地（SCS 5）」です！"),
                new List<LegacyCandidateUi>
            {
                Cand("090300", ("草生地", "Grassland", "草地"), 5, true,
                    ("對應舊碼 090300 草生地", "Maps to old code 090300 grassland", "旧コード 090300 草地に対応")),
            }),
            new("090301", ("灘地", "Beach or tidal flat", "干潟・浜"), OtherBare, false, null, new List<LegacyCandidateUi>
            {
                Cand("090401", ("灘地", "Beach or tidal flat", "干潟・浜"), 1, true,
                    CurOld("090301", "090401")),
            }),
            new("090302", ("崩塌地", "Landslide area", "崩壊地"), OtherBare, false, null, new List<LegacyCandidateUi>
            {
                Cand("090402", ("崩塌地", "Landslide area", "崩壊地"), 1, true,
                    CurOld("090302", "090402")),
            }),
            new("090303", ("礁岩", "Reef rock", "岩礁"), OtherBare, false, null, new List<LegacyCandidateUi>
            {
                Cand("090403", ("礁岩", "Reef rock", "岩礁"), 1, true,
                    CurOld("090303", "090403")),
            }),
            new("090304", ("裸露空地", "Bare open land", "裸地"), OtherBare, false, null, new List<LegacyCandidateUi>
            {
                Cand("090404", ("裸露空地", "Bare open land", "裸地"), 3, true,
                    CurOld("090304", "090404")),
            }),
            new("090400", ("營建剩餘土石收容處理相關設施", "Construction surplus soil receiving and treatment facilities", "建設発生土の受入・処理施設"), OtherFill, false, null, new List<LegacyCandidateUi>
            {
                Cand("090700", ("營建剩餘土石方", "Construction surplus soil", "建設発生土"), 9, true,
                    CurOld("090400", "090700")),
            }),
            new("090501", ("未使用地", "Unused land", "未利用地"), OtherVacant, false, null, new List<LegacyCandidateUi>
            {
                Cand("090801", ("未使用地", "Unused land", "未利用地"), 9, true,
                    CurOld("090501", "090801")),
            }),
            new("090502", ("人工改變中土地", "Land under artificial alteration", "人工改変中の土地"), OtherVacant, true, null, new List<LegacyCandidateUi>
            {
                Cand("090802", ("人工改變中土地", "Land under artificial alteration", "人工改変中の土地"), 9, true,
                    ("整地開發中土地對應舊碼 090802", "Land being graded or developed maps to old code 090802", "造成・開発中の土地は旧コード 090802 に対応")),
                Cand("090600", ("災害地", "Disaster-affected land", "被災地"), 9, false,
                    ("天然災害待復建地對應舊碼 090600", "Land awaiting reconstruction after natural disasters maps to old code 090600", "自然災害後の復旧待ちの土地は旧コード 090600 に対応")),
                Cand("090803", ("測量標", "Survey marker", "測量標"), 17, false,
                    ("獨立測量標構造物對應舊碼 090803", "Stand-alone survey marker structures map to old code 090803", "独立した測量標構造物は旧コード 090803 に対応")),
            }),
        };
    }
}
