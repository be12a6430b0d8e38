/*
 * Supplies the user-visible text of a nearby-reference wizard in Chinese, English and Japanese.
 * The wizard covers Horner rainfall stations, annual rainfall, the Rm erosivity index, seismic
 * zone coefficients, land-use curve numbers and survey-file cleanup. Most members pass three
 * ready-made variants to the private helper, which defers the choice to UiI18n.Pick. Methods
 * splice values the caller has already formatted into the templates; a few apply their own numeric
 * format specifiers. The class holds no state, so every property read rebuilds its text and
 * follows whatever language Pick selects at that moment.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace HydroStudio
{
    /// <summary>
    /// "查鄰近參考資料" wizard (Horner / annual rainfall / Rm / seismic code / land use ⇄
    /// CN, plus the survey-drawing cleanup wizard) — every user-visible string.
    /// </summary>
    internal static class RefWizardText
    {
        /// <summary>
        /// Arguments are evaluated before Pick is called, so all three variants are built on every
        /// call. This includes any CoreText.En or CoreText.Ja conversion inside them, even when
        /// Chinese is the language shown.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        // ---- Horner — generic ----
        public static string ListSep => P("、", ", ", "、");
        /// <summary>
        /// Window caption for the wizard; it is rebuilt on each read, like every property here.
        /// </summary>
        public static string WindowTitle => P("查鄰近參考資料", "Nearby Reference Data", "近傍参照データの検索");

        /// <summary>
        /// e and n arrive as already formatted strings and are shown unchanged. The label states
        /// TWD97 TM2, so callers must pass coordinates in that grid rather than latitude and
        /// longitude.
        /// </summary>
        public static string HeaderAt(string e, string n) => P(
            $"查鄰近參考資料：E {e}　N {n}（TWD97 TM2）",
            $"Nearby reference data: E {e}  N {n} (TWD97 TM2)",
            $"近傍参照データ：E {e}　N {n}（TWD97 TM2）");

        /// <summary>
        /// Warns that distances are plan distances only. It also promises that checked items become
        /// undoable structural edits that apply after F5 recalculation, so this note must match how
        /// the write actually behaves.
        /// </summary>
        public static string HeadNote => P(
            "距離為點選位置與測站站址之平面直線距離；測站之代表性（地形、高程、迎風背風、集水區）仍須技師判斷。勾選之項目以結構變更寫入專案（尚未存檔，Ctrl+Z 可復原、F5 重算後生效）。",
            "Distances are straight-line plan distances from the picked point to each station site; station representativeness (terrain, elevation, windward/leeward side, catchment) still requires the professional engineer's judgment. Checked items are written to the project as structural edits (not saved yet; Ctrl+Z to undo; takes effect after F5 recalculation).",
            "距離はクリック地点と観測所位置との平面直線距離です。観測所の代表性（地形、標高、風上・風下、集水域）は技師の判断が必要です。チェックした項目は構造変更としてプロジェクトに書き込まれます（未保存。Ctrl+Z で元に戻せ、F5 再計算後に反映されます）。");

        /// <summary>
        /// Label of the button that leaves without writing; ErrNothingChecked refers back to it by
        /// name.
        /// </summary>
        public static string CloseButton => P("關閉", "Close", "閉じる");
        /// <summary>
        /// Label of the commit button; its wording claims the edit can be undone.
        /// </summary>
        public static string WriteButton => P("寫入專案（可復原）", "Write to project (undoable)", "プロジェクトに書き込む（元に戻せます）");

        // ---- Horner ----
        public static string SectionHorner(string edition) => P(
            "① Horner 降雨強度公式：最近 3 站（" + edition + "）",
            "① Horner rainfall intensity formula: nearest 3 stations (" + edition + ")",
            "① Horner 降雨強度式：最寄りの 3 観測所（" + edition + "）");

        /// <summary>
        /// Heading of section ② of the wizard, citing Art. 16 as the basis for choosing a gauge.
        /// </summary>
        public static string SectionRain => P(
            "② 年平均降雨量 P（水土保持技術規範第 16 條）：最近測站",
            "② Mean annual rainfall P (Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 16): nearest gauge stations",
            "② 年平均降水量 P（『水土保持技術規範』第 16 条）：最寄りの観測所");

        /// <summary>
        /// Heading of section ③; the Rm table lists place names only, as RmNoCoordWarn explains.
        /// </summary>
        public static string SectionRm => P(
            "③ 降雨沖蝕指數 Rm（水土保持手冊附錄四）",
            "③ Rainfall erosivity index Rm — Soil and Water Conservation Handbook (水土保持手冊), Appendix 4",
            "③ 降雨侵食係数 Rm（『水土保持手冊』付録四）");

        /// <summary>
        /// Heading of section ④; the values looked up here feed SDS and SMS for the liquefaction
        /// assessment.
        /// </summary>
        public static string SectionSeismic => P(
            "④ 耐震規範震區係數（建築物耐震設計規範 113.03.01）→ 液化評估 SDS、SMS",
            "④ Seismic zone coefficients — Seismic Design Code for Buildings (建築物耐震設計規範), 2024-03-01 edition → liquefaction assessment SDS, SMS",
            "④ 耐震基準の地震地域係数（『建築物耐震設計規範』113.03.01 版）→ 液状化評価 SDS、SMS");

        /// <summary>
        /// Heading of section ⑤, naming both code systems that the crosswalk bridges.
        /// </summary>
        public static string SectionLandUse => P(
            "⑤ 國土利用現況（現行 93 類碼 ⇄ 出流管制附表三舊 103 類碼）曲線號碼 CN 輔助對照",
            "⑤ Curve number CN crosswalk for current land use (current 93-class codes ⇄ old 103-class codes of runoff control Annex 3)",
            "⑤ 国土利用現況（現行 93 分類コード ⇄ 流出抑制付表三の旧 103 分類コード）の曲線番号 CN 対照補助");

        /// <summary>
        /// Heading of section ⑥, the survey-file cleanup wizard.
        /// </summary>
        public static string SectionSurveyClean => P(
            "⑥ 測量髒圖健檢與自動清理精靈 ＋ 原生 .dwg 免費離線轉檔引導",
            "⑥ Survey drawing health check and auto-cleanup wizard ＋ free offline conversion guide for native .dwg",
            "⑥ 測量図面の健全性チェック・自動クリーンアップ ＋ ネイティブ .dwg の無料オフライン変換ガイド");

        /// <summary>
        /// Chinese shows source unchanged, while English and Japanese pass it through CoreText.
        /// Source text is therefore expected in Chinese, and the conversion runs whichever language
        /// is active.
        /// </summary>
        public static string Source(string source) => P(
            "來源：" + source,
            "Source: " + CoreText.En(source),
            "出典：" + CoreText.Ja(source));

        /// <summary>
        /// Same pattern as Source, applied to a limitation or caveat text.
        /// </summary>
        public static string Limitation(string caveat) => P(
            "限制：" + caveat,
            "Limitations: " + CoreText.En(caveat),
            "制約：" + CoreText.Ja(caveat));

        /// <summary>
        /// Only source is converted for English and Japanese; unit is inserted as given in every
        /// language.
        /// </summary>
        public static string SourceWithUnit(string source, string unit) => P(
            $"來源：{source}（單位 {unit}）",
            $"Source: {CoreText.En(source)} (unit: {unit})",
            $"出典：{CoreText.Ja(source)}（単位 {unit}）");

        /// <summary>
        /// No unit is appended after km, so the caller's string must already carry it, e.g. "3.2
        /// km" gives "ID  Name  3.2 km away".
        /// </summary>
        public static string StationDistance(string id, string name, string km) => P(
            $"{id}　{name}　距 {km}",
            $"{id}  {name}  {km} away",
            $"{id}　{name}　距離 {km}");

        /// <summary>
        /// label and current are joined with no separator, so current is meant to come from
        /// CurrentValue. Its English text starts with a space: WriteTarget("X",
        /// CurrentValue("k","5")) gives "Write X (current k = 5)".
        /// </summary>
        public static string WriteTarget(string label, string current) => P(
            "寫入" + label + current,
            "Write " + label + current,
            "書き込み：" + label + current);

        /// <summary>
        /// Alternative to WriteTarget for when the project lacks the target section; section is
        /// wrapped in square brackets as a TOML-style table name.
        /// </summary>
        public static string WriteTargetNotApplicable(string label, string section) => P(
            $"寫入{label}（專案無 [{section}]，不適用）",
            $"Write {label} (the project has no [{section}]; not applicable)",
            $"書き込み：{label}（プロジェクトに [{section}] がないため対象外）");

        /// <summary>
        /// Bare form of the missing-section message, without the write label.
        /// </summary>
        public static string ProjectLacksSection(string section) => P(
            "專案無 [" + section + "]",
            "The project has no [" + section + "]",
            "プロジェクトに [" + section + "] がありません");

        /// <summary>
        /// The leading space in English, and the full-width parentheses in Chinese and Japanese,
        /// let this result attach directly after a label.
        /// </summary>
        public static string CurrentValue(string key, string value) => P(
            $"（目前 {key} = {value}）",
            $" (current {key} = {value})",
            $"（現在 {key} = {value}）");

        /// <summary>
        /// The three counts are shown as passed; nothing here derives one from another. The text
        /// assumes noCoord = total − withCoord, e.g. 120 stations with 115 located means 5 are left
        /// out of the distance ranking.
        /// </summary>
        public static string HornerRegistry(int total, int withCoord, int noCoord) => P(
            $"站籍：縣市、鄉鎮與經緯度非原表內容，係以站號對照現行官方站籍；{total} 站中 {withCoord} 站有經緯度（{noCoord} 站無座標，未列入距離比較）。經緯度以 TWD97 TM2（中央經線 121°）換算。",
            $"Station registry: county/city, township and latitude/longitude are not part of the original table; they were matched by station ID against the current official station registry. {withCoord} of {total} stations have coordinates ({noCoord} without coordinates are excluded from the distance comparison). Latitude/longitude are converted to TWD97 TM2 (central meridian 121°).",
            $"観測所台帳：県市・郷鎮と緯度経度は原表の内容ではなく、観測所番号で現行の公式台帳と照合したものです。{total} 観測所のうち {withCoord} 観測所に緯度経度があります（座標のない {noCoord} 観測所は距離比較の対象外）。緯度経度は TWD97 TM2（中央子午線 121°）に換算しています。");

        /// <summary>
        /// Shown when no Horner station has coordinates, so no distance ranking is possible.
        /// </summary>
        public static string HornerNone => P(
            "無可比較距離之測站。", "No stations with coordinates are available for distance comparison.", "距離を比較できる観測所がありません。");

        /// <summary>
        /// Builds the Horner station's detail line. An empty county selects the "location not
        /// recorded" variant, which drops township too. English orders the place smallest-first
        /// through EnPlace, while Chinese and Japanese run county and township together.
        /// </summary>
        public static string HornerStationInfo(string agency, string county, string township,
                                               string years, IEnumerable<string> dists)
        {
            // dists is enumerated once into a list because the three templates each join it; a
            // lazy query would otherwise run three times.
            var d = dists.ToList();
            // Tests Length, so county must be a string; an empty string means the station registry
            // gave no site.
            if (county.Length == 0)
                return P($"{agency}、站址未載；資料年限 {years}；可用分布：{string.Join("、", d)}",
                         $"{agency}, location not recorded; record period {years}; available distributions: {string.Join(", ", d)}",
                         $"{agency}、所在地記載なし；資料期間 {years}；利用可能な分布：{string.Join("、", d)}");
            // Example: county "A" and township "B" give "AB" in Chinese and Japanese but "B, A" in
            // English.
            return P($"{agency}、{county}{township}；資料年限 {years}；可用分布：{string.Join("、", d)}",
                     $"{agency}, {EnPlace(county, township)}; record period {years}; available distributions: {string.Join(", ", d)}",
                     $"{agency}、{county}{township}；資料期間 {years}；利用可能な分布：{string.Join("、", d)}");
        }

        /// <summary>
        /// No distribution is preselected; ErrHornerDist is the matching error when the user leaves
        /// it unchosen.
        /// </summary>
        public static string HornerDistLabel => P(
            "機率分布（應依適合度檢定選定，無預設）",
            "Probability distribution (choose by goodness-of-fit test; no default)",
            "確率分布（適合度検定により選定、既定値なし）");
        /// <summary>
        /// Target option for the outflow section; its text states that unspecified return periods
        /// default to 2, 5 and 10 years.
        /// </summary>
        public static string HornerTargetOutflow => P(
            "出流管制 [outflow] horner_station（未指定重現期者帶入 2、5、10 年）",
            "runoff control [outflow] horner_station (2, 5 and 10 years are used where no return periods are specified)",
            "流出抑制 [outflow] horner_station（再現期間未指定の場合は 2・5・10 年を設定）");
        /// <summary>
        /// Target option for the SWC rainfall section, which takes all return periods when none are
        /// given.
        /// </summary>
        public static string HornerTargetSwc => P(
            "水土保持 [swc.rainfall] horner_station（未指定重現期者帶入全部重現期）",
            "SWC [swc.rainfall] horner_station (all return periods are used where none are specified)",
            "水土保持 [swc.rainfall] horner_station（再現期間未指定の場合は全再現期間を設定）");
        /// <summary>
        /// Same attach-after-label form as CurrentValue, but shows the current station ID and
        /// distribution.
        /// </summary>
        public static string CurrentHornerStation(string id, string dist) => P(
            $"（目前：{id} {dist}）",
            $" (current: {id} {dist})",
            $"（現在：{id} {dist}）");
        /// <summary>
        /// prefix names the project section, e.g. "swc.rainfall" gives "swc.rainfall.horner". The
        /// text explains that explicit coefficients outrank a station for the same return period.
        /// </summary>
        public static string RemoveExplicitHorner(int count, string prefix) => P(
            $"同時移除明列之 Horner 係數 {count} 組（{prefix}.horner；同重現期以明列者為準，不移除則測站值不會採用）",
            $"Also remove the {count} explicitly listed Horner coefficient set(s) ({prefix}.horner; explicit coefficients take precedence for the same return period, so the station values are not used unless they are removed)",
            $"明示された Horner 係数 {count} 組も削除（{prefix}.horner；同じ再現期間では明示値が優先されるため、削除しないと観測所の値は採用されません）");

        // ---- Annual rainfall ----
        public static string RainReasonUnder15 => P("紀錄未滿 15 年", "record shorter than 15 years", "記録が 15 年未満");
        /// <summary>
        /// One of three failure reasons for Art. 16; in English it is worded as a lowercase
        /// fragment so it can follow "reason not qualified:".
        /// </summary>
        public static string RainReasonNoYears => P("來源未載統計年數", "the source does not state the number of years", "出典に統計年数の記載なし");
        /// <summary>
        /// Flags a station whose minimum year is below 25% of the mean, as a sign of incomplete
        /// years.
        /// </summary>
        public static string RainReasonMinLow => P(
            "年報最小年雨量低於平均 25%（統計可能含不完整年份）",
            "the minimum annual rainfall in the yearbook is below 25% of the mean (the statistics may include incomplete years)",
            "年報の最小年雨量が平均の 25% 未満（統計に欠測年を含む可能性）");

        /// <summary>
        /// Defines "qualified" as at least 15 years with no incomplete-year flag; RainStationLine
        /// only prints the caller's verdict.
        /// </summary>
        public static string RainNote => P(
            "第 16 條：採用就近、十五年以上雨量資料；合格 = 滿 15 年且無不完整年份旗標（氣象署 1991–2020 常年值、水利署水文年報、水保手冊附錄一）。各站來源列於站名後。",
            "Art. 16: use nearby rainfall records of fifteen years or more; qualified = at least 15 years with no incomplete-year flag (CWA 1991–2020 normals, WRA hydrological yearbooks, Soil and Water Conservation Handbook (水土保持手冊) Appendix 1). Each station's source is listed after its name.",
            "第 16 条：近傍の 15 年以上の雨量資料を採用。適合＝15 年以上かつ欠測年フラグなし（中央気象署 1991–2020 年平年値、水利署水文年報、『水土保持手冊』付録一）。各観測所の出典は観測所名の後に記載しています。");

        /// <summary>
        /// Shown when the built-in table has no station with coordinates.
        /// </summary>
        public static string RainNone => P(
            "內建表無具座標之測站（手冊附錄一無座標）。",
            "The built-in table has no stations with coordinates (Handbook Appendix 1 has no coordinates).",
            "内蔵表に座標付きの観測所がありません（『水土保持手冊』付録一には座標がありません）。");

        /// <summary>
        /// The ternary evaluates only the chosen branch, so just one P call runs. qualified is
        /// decided by the caller; this method only labels it.
        /// </summary>
        public static string RainStationLine(string id, string name, string p, string km, bool qualified) =>
            qualified
                ? P($"{id}　{name}　P = {p} mm　距 {km}　第 16 條合格",
                    $"{id}  {name}  P = {p} mm  {km} away  qualified under Art. 16",
                    $"{id}　{name}　P = {p} mm　距離 {km}　第 16 条適合")
                : P($"{id}　{name}　P = {p} mm　距 {km}　不合格",
                    $"{id}  {name}  P = {p} mm  {km} away  not qualified",
                    $"{id}　{name}　P = {p} mm　距離 {km}　不適合");

        /// <summary>
        /// A null years ignores period and prints "not stated". A non-empty period adds
        /// parentheses: (30, "1991–2020") gives "30 years (1991–2020)", and (30, "") gives "30
        /// years".
        /// </summary>
        public static string RainYears(int? years, string period) => years is int y
            ? (period.Length > 0
                ? P($"{y} 年（{period}）", $"{y} years ({period})", $"{y} 年（{period}）")
                : P($"{y} 年", $"{y} years", $"{y} 年"))
            : P("年數未載", "number of years not stated", "年数記載なし");

        /// <summary>
        /// A null reason marks the station as qualified and drops the failure clause. An empty
        /// reason still prints the clause, with nothing after the colon. Only source goes through
        /// CoreText; reason is inserted as given.
        /// </summary>
        public static string RainSourceLine(string source, string years, string reason) => reason != null
            ? P($"來源：{source}；{years}；不合格原因：{reason}",
                $"Source: {CoreText.En(source)}; {years}; reason not qualified: {reason}",
                $"出典：{CoreText.Ja(source)}；{years}；不適合の理由：{reason}")
            : P("來源：" + source + "；" + years,
                "Source: " + CoreText.En(source) + "; " + years,
                "出典：" + CoreText.Ja(source) + "；" + years);

        /// <summary>
        /// current attaches directly, as in WriteTarget.
        /// </summary>
        public static string RainApply(string current) => P(
            "寫入水土保持 [swc.rainfall] 年平均降雨量" + current,
            "Write mean annual rainfall to SWC [swc.rainfall]" + current,
            "書き込み：水土保持 [swc.rainfall] 年平均降水量" + current);
        /// <summary>
        /// Used in place of RainApply when the project has no swc section.
        /// </summary>
        public static string RainApplyNotApplicable => P(
            "寫入水土保持 [swc.rainfall]（專案無 [swc]，不適用）",
            "Write to SWC [swc.rainfall] (the project has no [swc]; not applicable)",
            "書き込み：水土保持 [swc.rainfall]（プロジェクトに [swc] がないため対象外）");
        /// <summary>
        /// One of two mutually exclusive write modes: a fixed millimetre value.
        /// </summary>
        public static string RainAsValue => P("寫入數值 annual_rainfall_mm", "Write the value annual_rainfall_mm", "数値を書き込む annual_rainfall_mm");
        /// <summary>
        /// The other write mode stores only the station code, leaving source, period and years for
        /// the core to state in the report.
        /// </summary>
        public static string RainAsStation => P(
            "寫入測站代號 annual_rainfall_station（計算書由核心註明來源、統計期間與年數）",
            "Write the station ID annual_rainfall_station (the calculation report states the source, statistical period and number of years)",
            "観測所コードを書き込む annual_rainfall_station（計算書に出典・統計期間・年数を明記）");

        // ---- Rm ----
        public static string RmSearchTip => P(
            "輸入地名或舊縣市分區篩選（中文、英文或拼音皆可；「台／臺」「恒／恆」視為相同）",
            "Filter by place name or former county/city district: type English, Hanyu Pinyin or Chinese characters (Chinese variant characters are treated as identical)",
            "地名または旧県市区分で絞り込み（日本語・中国語の字形、英語、ピンインのいずれも可；『台／臺』『恒／恆』は同一視）");
        /// <summary>
        /// Explains why Rm has no nearest-station ranking: the table carries no coordinates, so the
        /// user must pick by name.
        /// </summary>
        public static string RmNoCoordWarn => P(
            "手冊表只有地名（舊縣市分區與地名），沒有座標，無法依距離求最近站；請以地名搜尋後選定。",
            "The Handbook table has place names only (former county/city districts and place names) and no coordinates, so the nearest station cannot be found by distance; search by place name and select one.",
            "『水土保持手冊』の表には地名（旧県市区分と地名）しかなく座標がないため、距離で最寄りの観測所を求められません。地名で検索して選択してください。");
        /// <summary>
        /// Label of the place-name search box.
        /// </summary>
        public static string RmSearchLabel => P("搜尋地名", "Search place name", "地名を検索");
        /// <summary>
        /// key is shown inside quotes on a button that searches by the nearest station's name.
        /// </summary>
        public static string RmSearchBy(string key) => P("以「" + key + "」搜尋", "Search “" + key + "”", "「" + key + "」で検索");
        /// <summary>
        /// Warns that a matching name is not proof of the same location.
        /// </summary>
        public static string RmSearchByTip => P(
            "以最近測站之站名搜尋手冊地名（同名不代表同一地點，請確認）",
            "Search the Handbook place names by the nearest station's name (the same name does not mean the same location; please confirm)",
            "最寄りの観測所名で手冊の地名を検索（同名でも同じ地点とは限らないため確認してください）");
        /// <summary>
        /// name identifies one USLE area; current shows its existing rm value.
        /// </summary>
        public static string RmWriteUsle(string name, string rm) => P(
            $"寫入 USLE「{name}」rm 與 rm_source（目前 rm = {rm}）",
            $"Write rm and rm_source to USLE “{name}” (current rm = {rm})",
            $"USLE「{name}」に rm と rm_source を書き込む（現在 rm = {rm}）");
        /// <summary>
        /// Shown when no USLE area exists, leaving Rm as lookup only.
        /// </summary>
        public static string RmNoUsle => P(
            "專案無 [[swc.usle]]，僅供查詢。",
            "The project has no [[swc.usle]]; lookup only.",
            "プロジェクトに [[swc.usle]] がないため、参照のみです。");
        /// <summary>
        /// Joins up to three separately translated parts. A null value2005 omits the older-edition
        /// value and an empty page omits the page reference; page must not be null because Length
        /// is read. Example: value "9,000", value2005 null, page "" gives only "R  X  Rm = 9,000".
        /// </summary>
        public static string RmRowLabel(string region, string place, string value, string? value2005, string page) =>
            P($"{region}　{place}　Rm = {value}", $"{region}  {place}  Rm = {value}", $"{region}　{place}　Rm = {value}")
            + (value2005 != null ? P("（94 年版 " + value2005 + "）", " (2005 edition: " + value2005 + ")", "（94 年版 " + value2005 + "）") : "")
            + (page.Length > 0 ? P("　〔手冊 " + page + "〕", "  [Handbook " + page + "]", "　〔手冊 " + page + "〕") : "");

        // ---- Seismic code ----
        public static string SeisNoBoundaryWarn => P(
            "本程式沒有離線之鄉鎮市區界資料，不由座標推定行政區；請選擇工址所在之縣市、鄉鎮市區（臺北市、新北市依第 2.7 節另選里）。",
            "This program has no offline township/district boundary data and does not infer the administrative area from coordinates; select the county/city and township/district of the site (for Taipei City and New Taipei City, also select the village (li) per Sec. 2.7).",
            "本プログラムには郷鎮市区の境界データ（オフライン）がないため、座標から行政区を推定しません。工事地点の県市・郷鎮市区を選択してください（台北市・新北市は第 2.7 節により里も選択）。");
        /// <summary>
        /// Combo label; CountyLabel, TownLabel and LiLabel name the three levels of the site
        /// selection.
        /// </summary>
        public static string CountyLabel => P("縣市", "County/city", "県市");
        public static string TownLabel => P("鄉鎮市區", "Township/district", "郷鎮市区");
        public static string LiLabel => P("里", "Village (li)", "里");
        /// <summary>
        /// States the site-class bands: VS30 ≥ 270 is Class 1, 180–270 Class 2, below 180 Class 3,
        /// so 200 m/s falls in Class 2. The classifying itself happens elsewhere.
        /// </summary>
        public static string Vs30Tip => P(
            "工址地表下 30 m 平均剪力波速 VS30 (m/s)；第 2.5 節依地盤分類（≥ 270 第一類、180～270 第二類、< 180 第三類）由表2-4 內插 Fa、Fv",
            "Average shear-wave velocity in the top 30 m at the site, VS30 (m/s); per Sec. 2.5, Fa and Fv are interpolated from Table 2-4 by site class (≥ 270 Class 1, 180–270 Class 2, < 180 Class 3)",
            "工事地点の地表から深さ 30 m までの平均せん断波速度 VS30 (m/s)；第 2.5 節により地盤種別（≥ 270 第 1 種、180～270 第 2 種、< 180 第 3 種）に応じて表2-4 から Fa、Fv を内挿");
        /// <summary>
        /// Lists the keys written to the liquefaction section, after which SDS and SMS come from
        /// the township lookup.
        /// </summary>
        public static string SeisApply => P(
            "寫入 [geotech.liquefaction] county、township、li、vs30、fault_distances（液化評估依鄉鎮市區自動帶入 SDS、SMS）",
            "Write county, township, li, vs30 and fault_distances to [geotech.liquefaction] (the liquefaction assessment then takes SDS and SMS from the township/district automatically)",
            "[geotech.liquefaction] に county、township、li、vs30、fault_distances を書き込む（液状化評価は郷鎮市区から SDS、SMS を自動設定）");
        /// <summary>
        /// Write option shown when the project has no liquefaction assessment.
        /// </summary>
        public static string SeisApplyNotApplicable => P(
            "寫入 [geotech.liquefaction]（專案無液化評估，僅供查詢）",
            "Write to [geotech.liquefaction] (the project has no liquefaction assessment; lookup only)",
            "[geotech.liquefaction] に書き込む（プロジェクトに液状化評価がないため参照のみ）");
        /// <summary>
        /// items are joined with the language's own list separator. The text explains that an
        /// explicit sds overrides the township lookup.
        /// </summary>
        public static string SeisRemoveExplicit(IReadOnlyList<string> items) => P(
            "同時移除明列之 " + string.Join("、", items) + "（明列 sds 者不依鄉鎮市區查表；taipei_basin 由查表判定）",
            "Also remove the explicitly listed " + string.Join(", ", items) + " (an explicit sds bypasses the township/district lookup; taipei_basin is determined by the lookup)",
            "明示された " + string.Join("、", items) + " も削除（sds を明示すると郷鎮市区の表引きを行いません。taipei_basin は表引きで判定）");
        /// <summary>
        /// Informs the user that explicit ground accelerations stay in place and still outrank the
        /// SDS-derived values.
        /// </summary>
        public static string SeisExplicitAccel(IReadOnlyList<string> keys) => P(
            "專案明列地表加速度 " + string.Join("、", keys) + "，優先於 SDS 計算值（不移除）。",
            "The project explicitly lists ground accelerations " + string.Join(", ", keys) + "; they take precedence over the values computed from SDS (not removed).",
            "プロジェクトに地表加速度 " + string.Join("、", keys) + " が明示されており、SDS からの計算値より優先されます（削除しません）。");
        /// <summary>
        /// Li tip for counties other than the two that are looked up by village.
        /// </summary>
        public static string LiTipNotTaipei => P(
            "僅臺北市、新北市依里查表（第 2.7 節）",
            "Only Taipei City and New Taipei City are looked up by village (li) (Sec. 2.7)",
            "里による表引きは台北市・新北市のみ（第 2.7 節）");
        /// <summary>
        /// Li tip when the table covers every village of the district, so no entry is needed.
        /// </summary>
        public static string LiTipAllLi => P(
            "表2-6 列「全區所有里」，免填",
            "Table 2-6 lists “all villages in the district”; no entry needed",
            "表2-6 は「全区のすべての里」のため入力不要");
        /// <summary>
        /// Li tip when only listed villages appear in the table; free entry stays allowed for the
        /// rest.
        /// </summary>
        public static string LiTipListed => P(
            "表2-6(a)(b) 所列之里；未列之里依圖2-1 決定（可輸入）",
            "Villages listed in Table 2-6(a)(b); villages not listed are determined from Figure 2-1 (you may type one)",
            "表2-6(a)(b) に記載の里。記載のない里は図2-1 により決定（入力可）");

        /// <summary>
        /// Describes the near-fault rule. Values are interpolated by distance r, the maximum over
        /// several faults is taken, and the Table 2-1 values apply at r ≥ 14 km or when r is left
        /// blank.
        /// </summary>
        public static string FaultNote => P(
            "表2-1 標示鄰近斷層：依第 2.4 節由表2-3-1～2-3-4 依工址至斷層之最短水平距離 r 線性內插（多條時各參數取最大值）；未填者以表2-1 值計（可能偏低），r ≥ 14 km 同表2-1。距離應依經濟部地質調查及礦業管理中心公開之最新活動斷層位置量取。",
            "Table 2-1 marks nearby faults: per Sec. 2.4, values are linearly interpolated from Tables 2-3-1 to 2-3-4 by the shortest horizontal distance r from the site to the fault (with several faults, the maximum of each parameter is used); if left blank, the Table 2-1 values are used (possibly unconservative), and for r ≥ 14 km the Table 2-1 values apply. Measure the distances from the latest active fault locations published by the Geological Survey and Mining Management Agency (GSMMA), MOEA.",
            "表2-1 で近傍断層が示されています：第 2.4 節により、工事地点から断層までの最短水平距離 r で表2-3-1～2-3-4 から線形内挿します（複数の場合は各パラメータの最大値）。未入力の場合は表2-1 の値で計算し（過小の可能性）、r ≥ 14 km は表2-1 と同じです。距離は経済部地質調査及鉱業管理センターが公開する最新の活断層位置から計測してください。");
        /// <summary>
        /// Prompt shown until both county and township are chosen.
        /// </summary>
        public static string SeisPickPrompt => P("請選擇縣市與鄉鎮市區。", "Select the county/city and township/district.", "県市と郷鎮市区を選択してください。");
        /// <summary>
        /// Input label for one fault; the value typed next to it is r in km.
        /// </summary>
        public static string FaultDistanceLabel(string fault) => P(fault + "　r =", fault + "  r =", fault + "　r =");
        /// <summary>
        /// Takes parts largest-first, drops null or whitespace parts and reverses the rest.
        /// ("County", "Town", "") gives "Town, County", and no non-blank part gives "". It is
        /// language-neutral and does not go through P.
        /// </summary>
        internal static string EnPlace(params string[] largeToSmall) =>
            string.Join(", ", largeToSmall.Where(x => !string.IsNullOrWhiteSpace(x)).Reverse());

        /// <summary>Handbook provenance note for Rm (Appendix 4) or Km (Appendix 5, by which).</summary>
        public static string RmKmSourceNote(string lang, int appendix, string region, string place) => RefNames.PickFor(lang,
            $"水土保持手冊（106.12）附錄{(appendix == 4 ? "四" : "五")}：{region}{place}（參考值）",
            $"Soil and Water Conservation Handbook (Dec. 2017), Appendix {appendix}: {EnPlace(region, place)} (reference value)",
            $"『水土保持手冊』（2017 年 12 月）付録{(appendix == 4 ? "四" : "五")}：{region}{place}（参考値）");
        /// <summary>
        /// Fixes the appendix at 4, which selects the Rm wording of RmKmSourceNote.
        /// </summary>
        public static string RmSourceNote(string lang, string region, string place) =>
            RmKmSourceNote(lang, 4, region, place);
        /// <summary>
        /// Validation message for a fault distance that is negative or not a number.
        /// </summary>
        public static string FaultDistanceInvalid(string fault) => P(
            "「" + fault + "」距離需為不小於 0 之數值（km）",
            "The distance for “" + fault + "” must be a number not less than 0 (km)",
            "「" + fault + "」の距離は 0 以上の数値（km）で入力してください");
        /// <summary>
        /// Validation message for a VS30 that is not a positive number.
        /// </summary>
        public static string Vs30Invalid => P(
            "VS30 需為正數（m/s）", "VS30 must be a positive number (m/s)", "VS30 は正の数値（m/s）で入力してください");

        /// <summary>
        /// page is an int printed after "PDF p."; English orders the place smallest-first through
        /// EnPlace.
        /// </summary>
        public static string SiteLine(string county, string township, string li, string zone, string table, int page) =>
            P($"{county}{township}{li}：{zone}，依{table}（PDF p.{page}）",
              $"{EnPlace(county, township, li)}: {zone}, per {table} (PDF p.{page})",
              $"{county}{township}{li}：{zone}、{table}による（PDF p.{page}）");
        /// <summary>
        /// Builds the four-coefficient string that TableCoefs, NearFaultInterp and AdoptedCoefs
        /// take as coefs.
        /// </summary>
        public static string Coefs(string ssD, string s1D, string ssM, string s1M) => P(
            $"SsD {ssD}、S1D {s1D}、SsM {ssM}、S1M {s1M}", $"SsD {ssD}, S1D {s1D}, SsM {ssM}, S1M {s1M}", $"SsD {ssD}、S1D {s1D}、SsM {ssM}、S1M {s1M}");
        /// <summary>
        /// The tabulated coefficients, i.e. those before any near-fault adjustment.
        /// </summary>
        public static string TableCoefs(string coefs) => P(
            "表列震區係數（堅實地盤）：" + coefs, "Tabulated zone coefficients (firm ground): " + coefs, "表の地震地域係数（堅固な地盤）：" + coefs);
        /// <summary>
        /// One line per fault: its distance r and the interpolated coefficients.
        /// </summary>
        public static string NearFaultInterp(string fault, string r, string coefs) => P(
            $"近斷層內插：{fault} r = {r} km → {coefs}", $"Near-fault interpolation: {fault} r = {r} km → {coefs}", $"近断層内挿：{fault} r = {r} km → {coefs}");
        /// <summary>
        /// The final coefficients, taking the maximum of each parameter.
        /// </summary>
        public static string AdoptedCoefs(string coefs) => P(
            "採用（各參數取最大值）：" + coefs, "Adopted (maximum of each parameter): " + coefs, "採用値（各パラメータの最大値）：" + coefs);
        /// <summary>
        /// faults lists those left without a distance, which makes the adopted values possibly too
        /// low.
        /// </summary>
        public static string MissingFaultDistance(IReadOnlyList<string> faults) => P(
            "未輸入距離之斷層（" + string.Join("、", faults) + "）未計入，採用值可能偏低",
            "Faults without a distance (" + string.Join(", ", faults) + ") are not included; the adopted values may be unconservative",
            "距離未入力の断層（" + string.Join("、", faults) + "）は考慮されていないため、採用値が過小の可能性があります");
        /// <summary>
        /// Ends with its own separator ("；" or "; ") so that it slots into SpectrumLine's factors
        /// just before "SDS".
        /// </summary>
        public static string SpectrumFactors(string faD, string faM, string fvD, string fvM) => P(
            $"Fa(SsD) {faD}、Fa(SsM) {faM}、Fv(S1D) {fvD}、Fv(S1M) {fvM}；",
            $"Fa(SsD) {faD}, Fa(SsM) {faM}, Fv(S1D) {fvD}, Fv(S1M) {fvM}; ",
            $"Fa(SsD) {faD}、Fa(SsM) {faM}、Fv(S1D) {fvD}、Fv(S1M) {fvM}；");
        /// <summary>
        /// Starts with a separator so SpectrumLine can take it as sd1, or take an empty string when
        /// it is absent.
        /// </summary>
        public static string SpectrumSd1(string sd1, string sm1) => P(
            "、SD1 = " + sd1 + "、SM1 = " + sm1, ", SD1 = " + sd1 + ", SM1 = " + sm1, "、SD1 = " + sd1 + "、SM1 = " + sm1);
        /// <summary>
        /// The leading space in English lets it sit right after the site class in SpectrumLine.
        /// </summary>
        public static string SpectrumVs30(string vs30) => P("（VS30 = " + vs30 + " m/s）", " (VS30 = " + vs30 + " m/s)", "（VS30 = " + vs30 + " m/s）");
        /// <summary>
        /// The fragments above are spliced in without added separators. Example: ("Class 2", "
        /// (VS30 = 200 m/s)", "", "0.6", "0.9", "", "0.1") gives "Class 2 (VS30 = 200 m/s): SDS =
        /// 0.6, SMS = 0.9, T0D = 0.1 s".
        /// </summary>
        public static string SpectrumLine(string siteClass, string vs30, string factors,
                                          string sds, string sms, string sd1, string t0d) => P(
            $"{siteClass}{vs30}：{factors}SDS = {sds}、SMS = {sms}{sd1}、T0D = {t0d} s",
            $"{siteClass}{vs30}: {factors}SDS = {sds}, SMS = {sms}{sd1}, T0D = {t0d} s",
            $"{siteClass}{vs30}：{factors}SDS = {sds}、SMS = {sms}{sd1}、T0D = {t0d} s");
        /// <summary>
        /// Shows the formula used; basis is inserted as given.
        /// </summary>
        public static string Basis(string basis) => P("算式：" + basis, "Formula: " + basis, "算定式：" + basis);
        /// <summary>
        /// Prompts for VS30, noting the liquefaction assessment also needs it when it looks up the
        /// township.
        /// </summary>
        public static string NeedVs30 => P(
            "請輸入 VS30 以依地盤分類計算 SDS、SMS（第 2.5 節）；液化評估依鄉鎮市區查表時亦需 vs30。",
            "Enter VS30 to compute SDS and SMS by site class (Sec. 2.5); the liquefaction assessment also needs vs30 when it looks up the township/district.",
            "地盤種別により SDS、SMS を算定するため VS30 を入力してください（第 2.5 節）。液状化評価で郷鎮市区から表引きする場合も vs30 が必要です。");
        /// <summary>
        /// Blocks writing while a Horner target is checked but no station is chosen.
        /// </summary>
        public static string ErrHornerStation => P("Horner：請選擇測站", "Horner: select a station", "Horner：観測所を選択してください");
        /// <summary>
        /// Blocks writing when no distribution is chosen, matching HornerDistLabel's "no default".
        /// </summary>
        public static string ErrHornerDist => P(
            "Horner：請選擇機率分布（應依適合度檢定選定，本程式不預設）",
            "Horner: select a probability distribution (choose it by goodness-of-fit test; this program sets no default)",
            "Horner：確率分布を選択してください（適合度検定により選定。本プログラムは既定値を設けません）");
        /// <summary>
        /// Begins with a comma so that it can be passed as SumHorner's extra.
        /// </summary>
        public static string RemovedExplicit(int count) => P($"，移除明列係數 {count} 組", $", removed {count} explicit coefficient set(s)", $"、明示係数 {count} 組を削除");
        /// <summary>
        /// Summary line after a write; path is the key written, and extra is empty or comes from
        /// RemovedExplicit.
        /// </summary>
        public static string SumHorner(string id, string name, string dist, string edition, string km, string path, string extra) => P(
            $"Horner 測站 {id} {name}（{dist}，{edition}，距 {km}）→ {path}{extra}",
            $"Horner station {id} {name} ({dist}, {edition}, {km} away) → {path}{extra}",
            $"Horner 観測所 {id} {name}（{dist}、{edition}、距離 {km}）→ {path}{extra}");
        /// <summary>
        /// Error when the rainfall item is checked without a station.
        /// </summary>
        public static string ErrRainStation => P("年平均降雨量：請選擇測站", "Mean annual rainfall: select a station", "年平均降水量：観測所を選択してください");
        /// <summary>
        /// "#,0.#" keeps at most one decimal and groups thousands by the current culture, e.g.
        /// 2345.67 becomes "2,345.7" and 2400 becomes "2,400".
        /// </summary>
        public static string SumRainStation(string id, string name, double pMm, string source) => P(
            $"年雨量測站 {id} {name}（P = {pMm:#,0.#} mm，{source}）→ swc.rainfall.annual_rainfall_station",
            $"Annual rainfall station {id} {name} (P = {pMm:#,0.#} mm, {source}) → swc.rainfall.annual_rainfall_station",
            $"年雨量観測所 {id} {name}（P = {pMm:#,0.#} mm、{source}）→ swc.rainfall.annual_rainfall_station");
        /// <summary>
        /// Same number format as SumRainStation, but for the write-the-value mode.
        /// </summary>
        public static string SumRainValue(string id, string name, double pMm, string source) => P(
            $"年平均降雨量 P = {pMm:#,0.#} mm（{id} {name}，{source}）→ swc.rainfall.annual_rainfall_mm",
            $"Mean annual rainfall P = {pMm:#,0.#} mm ({id} {name}, {source}) → swc.rainfall.annual_rainfall_mm",
            $"年平均降水量 P = {pMm:#,0.#} mm（{id} {name}、{source}）→ swc.rainfall.annual_rainfall_mm");
        /// <summary>
        /// Error when Rm is checked but no place name is selected.
        /// </summary>
        public static string ErrRmPlace => P(
            "Rm：請於清單選定地名（手冊表無座標，須人工選定）",
            "Rm: select a place name in the list (the Handbook table has no coordinates, so it must be chosen manually)",
            "Rm：一覧から地名を選択してください（手冊の表には座標がないため手動で選択）");
        /// <summary>
        /// "#,0" rounds to a whole number, e.g. 9876.4 prints "9,876"; count is the number of USLE
        /// areas written.
        /// </summary>
        public static string SumRm(double value, string region, string place, int count) => P(
            $"Rm = {value:#,0}（手冊附錄四 {region}{place}）→ USLE {count} 區",
            $"Rm = {value:#,0} (Handbook Appendix 4, {EnPlace(region, place)}) → {count} USLE area(s)",
            $"Rm = {value:#,0}（『水土保持手冊』付録四 {region}{place}）→ USLE {count} 区域");
        /// <summary>
        /// A null error means the only missing piece is VS30; any other text is shown inside the
        /// parentheses.
        /// </summary>
        public static string ErrSeisNotReady(string? error) => error == null
            ? P("耐震規範：查表未完成（需 VS30）", "Seismic code: lookup not completed (VS30 required)", "耐震基準：表引きが完了していません（VS30 が必要）")
            : P("耐震規範：查表未完成（" + error + "）", "Seismic code: lookup not completed (" + error + ")", "耐震基準：表引きが完了していません（" + error + "）");
        /// <summary>
        /// sds and sms print with up to three decimals, and a null sms prints nothing after "SMS
        /// =".
        /// </summary>
        public static string SumSeismic(string county, string township, string li, string zone, double sds, double? sms) => P(
            $"耐震規範 {county}{township}{li}（{zone}，SDS = {sds:0.###}、SMS = {sms:0.###}）→ [geotech.liquefaction]",
            $"Seismic code {EnPlace(county, township, li)} ({zone}, SDS = {sds:0.###}, SMS = {sms:0.###}) → [geotech.liquefaction]",
            $"耐震基準 {county}{township}{li}（{zone}、SDS = {sds:0.###}、SMS = {sms:0.###}）→ [geotech.liquefaction]");

        // ---- Land use ⇄ CN ----
        public static string ErrLuiEntry => P(
            "國土利用 CN 對照：請先選擇現行 93 類項目",
            "Land-use CN crosswalk: select a current 93-class item first",
            "国土利用 CN 対照：先に現行 93 分類の項目を選択してください");
        /// <summary>
        /// Error when a current-class item is chosen but no candidate old code is checked.
        /// </summary>
        public static string ErrLuiCandidate => P(
            "國土利用 CN 對照：請確認勾選對應之出流管制附表三舊 103 類碼候選項",
            "Land-use CN crosswalk: confirm by checking the matching old 103-class candidate code of runoff control Annex 3",
            "国土利用 CN 対照：対応する流出抑制付表三の旧 103 分類コード候補を確認して選択してください");
        /// <summary>
        /// 0, 1 and 2 map to A, B and C in every language. Any other index, including negatives,
        /// gives the D reference label, e.g. 3 gives "D (reference)".
        /// </summary>
        public static string HsgName(int index) => index switch
        {
            0 => "A",
            1 => "B",
            2 => "C",
            _ => P("D(參考)", "D (reference)", "D（参考）"),
        };
        /// <summary>
        /// cn prints with at most one decimal; paths are the written keys, joined with the
        /// language's separator.
        /// </summary>
        public static string SumLandUse(string code93, string name93, string legacyCode,
                                        string legacyName, int scs, string hsg, double cn,
                                        IReadOnlyList<string> paths) => P(
            $"國土利用 93⇄103 對照：{code93} {name93} → 舊碼 {legacyCode} {legacyName}（SCS {scs}，土壤 {hsg} 組，CN = {cn:0.#}）→ {string.Join("、", paths)}",
            $"Land use 93⇄103 crosswalk: {code93} {name93} → old code {legacyCode} {legacyName} (SCS {scs}, soil group {hsg}, CN = {cn:0.#}) → {string.Join(", ", paths)}",
            $"国土利用 93⇄103 対照：{code93} {name93} → 旧コード {legacyCode} {legacyName}（SCS {scs}、土壌 {hsg} 群、CN = {cn:0.#}）→ {string.Join("、", paths)}");
        /// <summary>
        /// Shown when writing is requested with nothing checked.
        /// </summary>
        public static string ErrNothingChecked => P(
            "尚未勾選要寫入之項目（僅查詢者按「關閉」）",
            "No items are checked for writing (to only look up, press “Close”)",
            "書き込む項目が選択されていません（参照のみの場合は「閉じる」を押してください）");

        /// <summary>
        /// oneToMany only picks the tag: candidate list versus one-to-one suggestion.
        /// </summary>
        public static string CrosswalkLabel(string code, string name, string category, bool oneToMany) => oneToMany
            ? P($"{code}　{name}（{category}）　〔一對多候選〕", $"{code}  {name} ({category})  [one-to-many candidates]", $"{code}　{name}（{category}）　〔一対多の候補〕")
            : P($"{code}　{name}（{category}）　〔一對一建議〕", $"{code}  {name} ({category})  [one-to-one suggestion]", $"{code}　{name}（{category}）　〔一対一の推奨〕");

        /// <summary>
        /// Explains why codes cannot be copied across directly: numbers such as 030504 mean
        /// different things in the two systems.
        /// </summary>
        public static string LuiNote => P(
            "說明：內政部國土測繪中心現行「國土利用現況調查成果」採《國土利用現況調查辦法》附表一（93 類），而《出流管制計畫書與規劃書檢核基準及洪峰流量計算方法》附表三沿用 95～104 年版舊碼（103 類），多處代碼重用但地目不同（如 030504 一般道路、090100 濕地）。本輔助表提供嚴謹候選對照，由技師審閱確認後採用，絕不黑箱硬套。",
            "Note: the current land-use survey results of the National Land Surveying and Mapping Center (NLSC), MOI, follow Annex 1 (93 classes) of the Regulations for the Survey of Current Land Use (國土利用現況調查辦法), whereas Annex 3 of the Review Criteria for Runoff Control Plans and Planning Reports and Peak Flow Calculation Methods (出流管制計畫書與規劃書檢核基準及洪峰流量計算方法) still uses the old codes of the ROC 95–104 editions (103 classes); many codes are reused with different land categories (e.g. 030504 local roads, 090100 wetlands). This aid lists rigorous candidate mappings to be reviewed and confirmed by the professional engineer before use; nothing is applied as a black box.",
            "説明：内政部国土測絵センターの現行「国土利用現況調査成果」は『國土利用現況調查辦法』付表一（93 分類）を採用していますが、『出流管制計畫書與規劃書檢核基準及洪峰流量計算方法』付表三は 95～104 年版の旧コード（103 分類）を踏襲しており、多くのコードが再利用されつつ地目が異なります（例：030504 一般道路、090100 湿地）。本補助表は厳密な候補対照を示すもので、技師が審査・確認したうえで採用し、ブラックボックス的な当てはめは行いません。");
        /// <summary>
        /// Button that queries the picked point online.
        /// </summary>
        public static string LuiQueryButton => P(
            "線上點查此座標國土利用現況（NLSC API）",
            "Look up land use at this point online (NLSC API)",
            "この座標の国土利用現況をオンライン照会（NLSC API）");
        /// <summary>
        /// Label of the filter box over the current classes.
        /// </summary>
        public static string LuiFilterLabel => P("篩選代碼／名稱", "Filter code/name", "コード・名称で絞り込み");
        /// <summary>
        /// Tip giving example codes that can be typed into the filter.
        /// </summary>
        public static string LuiFilterTip => P(
            "輸入現行 93 類碼（如 030504、020100、090100）或中文名稱篩選",
            "Filter by current 93-class code (e.g. 030504, 020100, 090100) or name",
            "現行 93 分類コード（例：030504、020100、090100）または名称で絞り込み");
        /// <summary>
        /// Label of the current-class selector.
        /// </summary>
        public static string LuiCurrentItem => P("現行 93 類項目", "Current 93-class item", "現行 93 分類項目");
        /// <summary>
        /// Label of the soil-group selector.
        /// </summary>
        public static string LuiHsgLabel => P("水文土壤群組", "Hydrologic soil group", "水文学的土壌群");
        /// <summary>
        /// Returns a new array on every read, so callers can change it freely. Its order A, B, C, D
        /// matches the indexes HsgName maps.
        /// </summary>
        public static string[] LuiHsgItems => new[]
        {
            P("A 組（砂土／高入滲）", "Group A (sand / high infiltration)", "A 群（砂質土／浸透能大）"),
            P("B 組（壤土／中入滲）", "Group B (loam / moderate infiltration)", "B 群（ローム／浸透能中）"),
            P("C 組（黏壤土／低入滲）", "Group C (clay loam / low infiltration)", "C 群（埴壌土／浸透能小）"),
            P("D 組（TR-55 參考）", "Group D (TR-55 reference)", "D 群（TR-55 参考）"),
        };
        /// <summary>
        /// The copied note is Traditional Chinese whatever the UI language, and the English and
        /// Japanese labels say so.
        /// </summary>
        public static string LuiCopyButton => P(
            "複製 CN 對照簽證說明文字", "Copy CN crosswalk certification note (Traditional Chinese)", "CN 対照の技師認証用説明文をコピー（繁体字中国語）");
        /// <summary>
        /// Confirms the copy and repeats that the note is in Traditional Chinese.
        /// </summary>
        public static string LuiCopied => P(
            "已複製 CN 對照簽證說明至剪貼簿。", "Copied the CN crosswalk certification note (Traditional Chinese) to the clipboard.", "CN 対照の技師認証用説明文（繁体字中国語）をクリップボードにコピーしました。");
        /// <summary>
        /// key is the pre-development CN field and current its value; CnPost is the
        /// post-development counterpart.
        /// </summary>
        public static string CnPre(string key, string current) => P(
            $"出流管制開發前曲線號碼 {key}（目前 = {current}）", $"Runoff control pre-development curve number {key} (current = {current})", $"流出抑制 開発前の曲線番号 {key}（現在 = {current}）");
        public static string CnPost(string key, string current) => P(
            $"出流管制開發後曲線號碼 {key}（目前 = {current}）", $"Runoff control post-development curve number {key} (current = {current})", $"流出抑制 開発後の曲線番号 {key}（現在 = {current}）");
        /// <summary>
        /// Label for the single outflow.cn field.
        /// </summary>
        public static string CnOutflow(string current) => P(
            "出流管制曲線號碼 outflow.cn（目前 = " + current + "）", "Runoff control curve number outflow.cn (current = " + current + ")", "流出抑制 曲線番号 outflow.cn（現在 = " + current + "）");
        /// <summary>
        /// Label for one named outflow subarea.
        /// </summary>
        public static string CnOutflowSub(string name, string current) => P(
            $"出流管制分區「{name}」cn（目前 = {current}）", $"Runoff control subarea “{name}” cn (current = {current})", $"流出抑制 分区「{name}」cn（現在 = {current}）");
        /// <summary>
        /// Label for one named hydrology subcatchment.
        /// </summary>
        public static string CnHydroSub(string name, string current) => P(
            $"水文集水分區「{name}」cn（目前 = {current}）", $"Hydrology subcatchment “{name}” cn (current = {current})", $"水文 集水分区「{name}」cn（現在 = {current}）");
        /// <summary>
        /// Shown when no CN field exists to write to; lookup and copying still work.
        /// </summary>
        public static string CnNoTargets => P(
            "專案目前無明列之 CN 欄位（如 outflow.cn_pre／subcatchments.cn），可於上方查表並複製簽證說明文字。",
            "The project has no explicit CN fields (such as outflow.cn_pre / subcatchments.cn); you can look up the table above and copy the certification note.",
            "プロジェクトに明示された CN 欄（outflow.cn_pre／subcatchments.cn など）がありません。上の表で確認し、技師認証用説明文をコピーできます。");
        /// <summary>
        /// Wraps one of the CN labels above as a checkbox caption.
        /// </summary>
        public static string WriteCnTarget(string label) => P("寫入 " + label, "Write " + label, "書き込み：" + label);
        /// <summary>
        /// The three tags are meant for CandLine's tag argument.
        /// </summary>
        public static string CandTagPriority => P("〔優先檢視候選〕", "[priority candidate]", "〔優先確認の候補〕");
        public static string CandTagOneToOne => P("〔一對一建議對應〕", "[one-to-one suggested mapping]", "〔一対一の推奨対応〕");
        public static string CandTagAlternative => P("〔替代候選項〕", "[alternative candidate]", "〔代替候補〕");
        /// <summary>
        /// cn keeps one decimal while a–d use "0", which rounds to whole numbers, e.g. a = 68.4
        /// shows "68".
        /// </summary>
        public static string CandAnnex4(double cn, double a, double b, double c, double d) => P(
            $"附表四固定採用 CN = {cn:0.#}（原附表二 A/B/C/D = {a:0}/{b:0}/{c:0}/{d:0}）",
            $"Annex 4 fixes CN = {cn:0.#} (original Annex 2 A/B/C/D = {a:0}/{b:0}/{c:0}/{d:0})",
            $"付表四により CN = {cn:0.#} 固定（元の付表二 A/B/C/D = {a:0}/{b:0}/{c:0}/{d:0}）");
        /// <summary>
        /// hsg is the group letter, e.g. from HsgName; the same rounding as CandAnnex4 applies.
        /// </summary>
        public static string CandGroupCn(string hsg, double cn, double a, double b, double c, double d) => P(
            $"目前 {hsg} 組採用 CN = {cn:0.#}　（A={a:0}、B={b:0}、C={c:0}、D={d:0}）",
            $"Group {hsg} currently uses CN = {cn:0.#}  (A={a:0}, B={b:0}, C={c:0}, D={d:0})",
            $"現在 {hsg} 群は CN = {cn:0.#} を採用　（A={a:0}、B={b:0}、C={c:0}、D={d:0}）");
        /// <summary>
        /// cnDetail is the output of CandAnnex4 or CandGroupCn; tag is one of the Cand tags.
        /// </summary>
        public static string CandLine(string tag, string legacyCode, string legacyName, int scs, string cnDetail) => P(
            $"{tag} 舊碼 {legacyCode}「{legacyName}」→ SCS 分類 {scs}｜{cnDetail}",
            $"{tag} old code {legacyCode} “{legacyName}” → SCS class {scs} | {cnDetail}",
            $"{tag} 旧コード {legacyCode}「{legacyName}」→ SCS 分類 {scs}｜{cnDetail}");
        /// <summary>
        /// Status text while the online query runs.
        /// </summary>
        public static string LuiQuerying => P(
            "正在向內政部國土測繪中心開放 API (COM_017) 查詢此座標之國土利用現況…",
            "Querying the open API (COM_017) of the National Land Surveying and Mapping Center (NLSC), MOI, for land use at this point…",
            "内政部国土測絵センターのオープン API (COM_017) でこの座標の国土利用現況を照会しています…");
        /// <summary>
        /// Query succeeded but returned no record for the point.
        /// </summary>
        public static string LuiNoData => P(
            "查詢完成：此點位無國土利用現況調查成果資料（圖資來源：內政部國土測繪中心）。",
            "Query complete: there are no land-use survey results at this point (map data source: NLSC, MOI).",
            "照会完了：この地点には国土利用現況調査の成果データがありません（図面出典：内政部国土測絵センター）。");
        /// <summary>
        /// year is an ROC calendar year string, not a Gregorian one.
        /// </summary>
        public static string LuiFound(string year, string code, string name) => P(
            $"查詢成功：民國 {year} 年調查成果 → 現行碼 {code}「{name}」（圖資來源：內政部國土測繪中心 COM_017）。已自動定位下方候選舊碼供確認。",
            $"Query succeeded: survey results of ROC year {year} → current code {code} “{name}” (map data source: NLSC, MOI, COM_017). The matching old-code candidates below have been selected for your confirmation.",
            $"照会成功：民国 {year} 年の調査成果 → 現行コード {code}「{name}」（図面出典：内政部国土測絵センター COM_017）。下の旧コード候補を自動で選択しましたので確認してください。");
        /// <summary>
        /// error is appended unchanged, and the text points the user back to the manual list.
        /// </summary>
        public static string LuiQueryFailed(string error) => P(
            "線上查詢失敗（離線時可直接於下方選單手動查表）：" + error,
            "Online query failed (when offline, look up the table manually in the list below): " + error,
            "オンライン照会に失敗しました（オフライン時は下の一覧で手動で確認してください）：" + error);

        // ---- Cleanup wizard ----
        public static string CleanIntro => P(
            "自動診斷並修復測量地形圖四大痛點：① 剔除零高程（Z=0）圖框點與漏小數點統計離群刺點；② 合併微米／毫米級過密重複贅點；③ 縫合斷線缺口並自動閉合／去扭結自相交多邊形；④ 解析純文字 DXF 中散落之 TEXT／MTEXT 高程文字實體轉為有效 3D 測點！選取原生 .dwg 時自動偵測版本並引導或呼叫本機免費離線工具 ODA File Converter。",
            "Automatically diagnoses and fixes the four main problems of survey topographic drawings: ① removes zero-elevation (Z=0) frame points and statistical outlier spikes caused by missing decimal points; ② merges over-dense duplicate points at micrometre/millimetre spacing; ③ stitches gaps in broken lines and automatically closes/untwists self-intersecting polygons; ④ converts scattered TEXT/MTEXT elevation labels in plain-text DXF into valid 3D survey points! When a native .dwg is selected, its version is detected automatically and the free local offline tool ODA File Converter is suggested or called.",
            "測量地形図の 4 大問題を自動診断・修復します：① 標高ゼロ（Z=0）の図枠点と小数点脱落による統計的外れ値（スパイク点）を除去；② マイクロメートル～ミリメートル級の過密な重複点を統合；③ 途切れた線の隙間をつなぎ、自己交差ポリゴンを自動で閉合・ねじれ解消；④ テキスト形式 DXF に散在する TEXT／MTEXT 標高文字を有効な 3D 測点に変換！ネイティブ .dwg を選択すると版を自動検出し、本機の無料オフラインツール ODA File Converter を案内または呼び出します。");
        /// <summary>
        /// Distance below which points are merged, in metres.
        /// </summary>
        public static string CleanMergeTol => P("過密合併間距 (m)", "Merge spacing (m)", "過密点の統合間隔 (m)");
        /// <summary>
        /// Largest gap that the cleanup will close, in metres.
        /// </summary>
        public static string CleanGapTol => P("斷線閉合容許缺口 (m)", "Gap closing tolerance (m)", "断線閉合の許容隙間 (m)");
        /// <summary>
        /// Option that removes zero-elevation points and statistical spikes.
        /// </summary>
        public static string CleanDropZero => P(
            "剔除零高程（Z=0）與統計離群刺點", "Remove zero elevations (Z=0) and statistical outlier spikes", "標高ゼロ（Z=0）と統計的外れ値（スパイク点）を除去");
        /// <summary>
        /// Option that turns elevation text labels into points.
        /// </summary>
        public static string CleanExtractText => P(
            "解析 DXF TEXT／MTEXT 高程文字轉 3D 測點", "Convert DXF TEXT/MTEXT elevation labels into 3D survey points", "DXF の TEXT／MTEXT 標高文字を 3D 測点に変換");
        /// <summary>
        /// Button that picks a survey file for checking and cleanup.
        /// </summary>
        public static string CleanPickButton => P(
            "選取測量圖檔健檢清理（.dxf / .dwg / .csv）…", "Choose a survey file to check and clean (.dxf / .dwg / .csv)…", "測量図面ファイルを選択してチェック・クリーンアップ（.dxf / .dwg / .csv）…");
        /// <summary>
        /// Button that exports the cleaned points as CSV.
        /// </summary>
        public static string CleanExportButton => P("匯出清理後乾淨 3D 測點 (.csv)…", "Export cleaned 3D survey points (.csv)…", "クリーンアップ後の 3D 測点を出力 (.csv)…");
        /// <summary>
        /// Button that copies the conversion command line.
        /// </summary>
        public static string CleanCopyCliButton => P("複製 ODA 轉檔命令列", "Copy ODA conversion command line", "ODA 変換コマンドラインをコピー");
        /// <summary>
        /// Title of the open-file dialog.
        /// </summary>
        public static string CleanOpenTitle => P(
            "選取測量地形圖檔進行髒圖健檢與清理", "Choose a survey topographic file to check and clean", "チェック・クリーンアップする測量地形図ファイルを選択");
        /// <summary>
        /// Alternating description|pattern pairs for a file dialog's Filter. Only descriptions are
        /// translated; the patterns and the pair count must stay the same in every language.
        /// </summary>
        public static string CleanOpenFilter => P(
            "測量與 CAD 圖檔 (*.dxf;*.dwg;*.csv;*.xyz;*.txt)|*.dxf;*.dwg;*.csv;*.xyz;*.txt|所有檔案 (*.*)|*.*",
            "Survey and CAD files (*.dxf;*.dwg;*.csv;*.xyz;*.txt)|*.dxf;*.dwg;*.csv;*.xyz;*.txt|All files (*.*)|*.*",
            "測量・CAD ファイル (*.dxf;*.dwg;*.csv;*.xyz;*.txt)|*.dxf;*.dwg;*.csv;*.xyz;*.txt|すべてのファイル (*.*)|*.*");
        /// <summary>
        /// Status text naming which step needs a full license: the CSV export.
        /// </summary>
        public static string CleanTrialStatus => P(
            "試用評估版免費開放測量髒圖健檢診斷統計報告；匯出清理後之乾淨測點 CSV 需啟用正式授權。",
            "The trial edition includes the survey drawing health check report free of charge; exporting the cleaned point CSV requires an activated full license.",
            "評価版では測量図面の健全性チェック診断レポートを無料でご利用いただけます。クリーンアップ後の測点 CSV の出力には正式ライセンスの有効化が必要です。");
        /// <summary>
        /// The \n breaks lay the text out on several lines, and it ends in a question, so it
        /// belongs in a yes/no prompt.
        /// </summary>
        public static string CleanLicenseMessage => P(
            "測量髒圖健檢診斷統計報告於視窗內維持免費體驗；\n匯出清理後乾淨 3D 測點（.csv）需具備生效中之 DalleRen 正式授權。\n\n是否立即開啟「關於與授權管理」以啟用或匯入正式授權？",
            "The survey drawing health check report remains free to view in this window;\nexporting the cleaned 3D survey points (.csv) requires an active DalleRen full license.\n\nOpen “About & License Management” now to activate or import a license?",
            "測量図面の健全性チェック診断レポートはウィンドウ内で引き続き無料でご利用いただけます。\nクリーンアップ後の 3D 測点（.csv）の出力には、有効な DalleRen 正式ライセンスが必要です。\n\n今すぐ「DalleRen について・ライセンス管理」を開いて、ライセンスを有効化または取り込みますか？");
        /// <summary>
        /// Title of that license prompt.
        /// </summary>
        public static string CleanLicenseTitle => P(
            "匯出乾淨測點需正式授權", "License Required to Export Cleaned Points", "クリーンアップ済み測点の出力には正式ライセンスが必要です");
        /// <summary>
        /// Title of the save-file dialog for the export.
        /// </summary>
        public static string CleanSaveTitle => P(
            "匯出清理後之乾淨 3D 地形測點 CSV", "Export cleaned 3D topographic points as CSV", "クリーンアップ後の 3D 地形測点を CSV 出力");
        /// <summary>
        /// A single description|pattern pair limiting the save dialog to .csv.
        /// </summary>
        public static string CleanSaveFilter => P(
            "CSV 座標高程檔 (*.csv)|*.csv", "CSV coordinate/elevation file (*.csv)|*.csv", "CSV 座標・標高ファイル (*.csv)|*.csv");
        /// <summary>
        /// "N0" groups digits by the current culture with no decimals, e.g. 12345 gives "12,345".
        /// </summary>
        public static string CleanExported(int count, string file) => P(
            $"已匯出 {count:N0} 筆乾淨 3D 測點至 {file}。",
            $"Exported {count:N0} cleaned 3D survey points to {file}.",
            $"クリーンアップ済み 3D 測点 {count:N0} 点を {file} に出力しました。");
        /// <summary>
        /// Confirms that the conversion command was copied.
        /// </summary>
        public static string CleanCliCopied => P(
            "已複製 ODAFileConverter 離線轉檔命令至剪貼簿。",
            "Copied the ODAFileConverter offline conversion command to the clipboard.",
            "ODAFileConverter のオフライン変換コマンドをクリップボードにコピーしました。");
        /// <summary>
        /// Placeholder shown in the report area before any file is loaded.
        /// </summary>
        public static string CleanReportEmpty => P(
            "尚未載入測量檔。點擊上方按鈕選取 .dxf、.dwg 或 .csv 即可檢視髒圖健檢摘要與清理結果。",
            "No survey file loaded. Click the button above and choose a .dxf, .dwg or .csv file to view the health check summary and cleanup results.",
            "測量ファイルが読み込まれていません。上のボタンで .dxf、.dwg または .csv を選択すると、健全性チェックの概要とクリーンアップ結果を表示します。");
        /// <summary>
        /// version is inserted as given, at the start of the Japanese sentence and mid-sentence in
        /// the other two.
        /// </summary>
        public static string CleanDwgDetected(string version) => P(
            "偵測到 " + version + " 二進位圖檔，請參考轉檔引導或安裝 ODA File Converter 自動轉換。",
            "Detected a " + version + " binary drawing; follow the conversion guide or install ODA File Converter for automatic conversion.",
            version + " のバイナリ図面を検出しました。変換ガイドを参照するか、ODA File Converter をインストールして自動変換してください。");
        /// <summary>
        /// points is the final count; the three bracketed counts are shown as passed, not summed
        /// here.
        /// </summary>
        public static string CleanDone(int points, int textRecovered, int removed, int merged) => P(
            $"健檢完成：有效地形測點 {points:N0} 點（文字救回 {textRecovered:N0} 點、剔除異常 {removed:N0} 點、合併贅點 {merged:N0} 點）。",
            $"Check complete: {points:N0} valid terrain points ({textRecovered:N0} recovered from text, {removed:N0} anomalies removed, {merged:N0} duplicates merged).",
            $"チェック完了：有効な地形測点 {points:N0} 点（文字から復元 {textRecovered:N0} 点、異常点除去 {removed:N0} 点、重複点統合 {merged:N0} 点）。");
        /// <summary>
        /// Generic parse failure; error is appended unchanged.
        /// </summary>
        public static string CleanFileParseFailed(string error) => P(
            "檔案解析失敗：" + error, "Failed to parse the file: " + error, "ファイルの解析に失敗しました：" + error);
        /// <summary>
        /// Parse failure specific to the survey file.
        /// </summary>
        public static string CleanSurveyParseFailed(string error) => P(
            "測量檔解析失敗：" + error, "Failed to parse the survey file: " + error, "測量ファイルの解析に失敗しました：" + error);
    }
}
