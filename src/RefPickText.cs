/*
 * Supplies the Chinese, English and Japanese text for the reference-data pickers: action labels
 * and notes, dialog titles, list rows, confirmation questions and result messages. Every member
 * passes its three variants through P, which hands them to UiI18n.Pick. The members are
 * expression-bodied, so each read calls Pick again rather than reusing an earlier result. A
 * parameterized member builds all three strings, interpolation included, before Pick runs, so
 * every argument is formatted three times even though only one result is kept.
 */
using System.Linq;

namespace HydroStudio;

/// <summary>
/// 參考資料挑選交談窗之三語文字
/// （Horner 係數 / 年平均降雨量 P / Rm·Km 地名速查 / 排水材質 n / 擋土牆材質 /
/// 工項數量連動 的標題、報告列與 MessageBox 文案）。
/// </summary>
internal static class RefPickText
{
    /// <summary>
    /// This is the only route to UiI18n.Pick in the class. Arguments always go in the order zh, en,
    /// ja, and a member that breaks that order shows the wrong language without any error.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string HornerActionLabel => P("Horner 係數：內建水利署 100.12 版測站", "Horner coefficients: built-in WRA December 2011 edition stations", "Horner 係数：内蔵の水利署 100.12 版観測所");
    public static string ChooseStation => P("選擇測站…", "Choose station…", "観測所を選択…");
    /// <summary>
    /// The key name horner_station appears literally in all three variants. HornerSwcNote spells
    /// out the longer swc.rainfall.horner_station form, so renaming the key means editing both
    /// notes.
    /// </summary>
    public static string HornerOutflowNote => P("選定測站與機率分布後寫入 horner_station（同重現期以明列係數為準，可選擇移除明列係數）。100.12 版非最新版（106.12 版全文未公開）。", "Writes horner_station after you choose a station and probability distribution (explicit coefficients take precedence for the same return period; you can choose to remove them). The December 2011 edition is not the latest (the full text of the December 2017 edition has not been published).", "観測所と確率分布を選択すると horner_station を書き込みます（同じ再現期間では明示係数が優先。明示係数の削除も選択可）。100.12 版は最新版ではありません（106.12 版の全文は未公開）。");
    public static string RainActionLabel => P("年平均降雨量 P：內建測站", "Mean annual rainfall P: built-in stations", "年平均降水量 P：内蔵観測所");
    public static string RainActionNote => P("第 16 條：就近、15 年以上雨量資料。氣象署 1991–2020 常年值、水利署水文年報（滿 15 年且無不完整年份旗標者為合格）、水保手冊附錄一；合格站排在前面。", "Art. 16: nearby rainfall records of 15 years or more. CWA 1991–2020 normals, WRA hydrological yearbooks (qualified if at least 15 years with no incomplete-year flag), Soil and Water Conservation Handbook (水土保持手冊) Appendix 1; qualified stations are listed first.", "第 16 条：近傍の 15 年以上の雨量資料。中央気象署 1991–2020 年平年値、水利署水文年報（15 年以上かつ欠測年フラグなしを適合とする）、『水土保持手冊』付録一。適合観測所を先頭に表示します。");
    public static string HornerSwcNote => P("選定測站與機率分布後寫入 swc.rainfall.horner_station。", "Writes swc.rainfall.horner_station after you choose a station and probability distribution.", "観測所と確率分布を選択すると swc.rainfall.horner_station を書き込みます。");
    /// <summary>
    /// name is spliced into every variant unchanged, so it is never translated. zh and ja wrap it
    /// in corner brackets 「」 and English uses curly quotes. KmActionLabel and QtyActionLabel follow
    /// the same pattern.
    /// </summary>
    public static string RmActionLabel(string name) => P("USLE「" + name + "」Rm：水保手冊附錄四", "USLE “" + name + "” Rm: SWC Handbook Appendix 4", "USLE「" + name + "」Rm：『水土保持手冊』付録四");
    public static string ChoosePlace => P("選擇地點…", "Choose place…", "地点を選択…");
    public static string RmActionNote => P("手冊表為早期資料且只有地名（參考）；水保署現行 Rm 宜以行動水保服務網查詢值與文件編號為準。", "The Handbook table is early data with place names only (reference); current Rm values should follow the values and document numbers looked up on the ARDSWC mobile SWC service website.", "手冊の表は初期の資料で地名のみです（参考）。現行の Rm は水土保持署の行動水保サービスサイトの照会値と文書番号に従ってください。");
    public static string KmActionLabel(string name) => P("USLE「" + name + "」Km：水保手冊附錄五", "USLE “" + name + "” Km: SWC Handbook Appendix 5", "USLE「" + name + "」Km：『水土保持手冊』付録五");
    public static string KmActionNote => P("手冊表為早期資料（參考）；現行 Km 宜以查詢值與文件編號為準。", "The Handbook table is early data (reference); current Km values should follow the looked-up values and document numbers.", "手冊の表は初期の資料です（参考）。現行の Km は照会値と文書番号に従ってください。");
    public static string DitchActionLabel => P("排水溝常用襯砌材質與曼寧 n 速查", "Drainage ditch lining materials and Manning's n quick reference", "排水路の一般的なライニング材とマニング n の早見");
    public static string ChooseMaterial => P("選擇材質…", "Choose material…", "材質を選択…");
    public static string DitchActionNote => P("一鍵帶入水保手冊常用襯砌種類（混凝土、RC、漿砌塊石、蛇籠、植生草溝）與對應曼寧粗糙係數 n（各欄位旁亦可點 📖 單獨帶入）。", "One click fills in common lining types from the Soil and Water Conservation Handbook (水土保持手冊) (concrete, RC, wet masonry, gabion, vegetated grass channel) and the corresponding Manning roughness coefficient n (you can also click 📖 next to each field to fill it individually).", "『水土保持手冊』の一般的なライニング種別（コンクリート、RC、練石積み、蛇かご、植生水路）と対応するマニングの粗度係数 n をワンクリックで設定します（各欄の横の 📖 から個別に設定することもできます）。");
    public static string WallActionLabel => P("擋土牆常用混凝土強度／基底摩擦速查", "Retaining wall concrete strength / base friction quick reference", "擁壁の一般的なコンクリート強度・底面摩擦の早見");
    public static string WallActionNote => P("一鍵帶入混凝土強度等級（f'c、fy、γc）或水保手冊表 2-1-6 基底摩擦係數 μ（各欄位旁亦可點 📖 單獨帶入）。", "One click fills in the concrete strength grade (f'c, fy, γc) or the base friction coefficient μ from Table 2-1-6 of the Soil and Water Conservation Handbook (水土保持手冊) (you can also click 📖 next to each field to fill it individually).", "コンクリート強度等級（f'c、fy、γc）または『水土保持手冊』表 2-1-6 の底面摩擦係数 μ をワンクリックで設定します（各欄の横の 📖 から個別に設定することもできます）。");
    public static string QtyActionLabel(string name) => P("工項「" + name + "」數量連動", "Link quantity of item “" + name + "”", "工種「" + name + "」の数量連動");
    public static string ChooseResult => P("選擇計算結果…", "Choose result…", "計算結果を選択…");
    public static string QtyActionNote => P("由上次計算之可連動數量（挖填方、滯洪量、面積、支撐長度等）擇一；數量 = 該值 × 連動倍數。", "Choose one of the linkable quantities from the last calculation (cut/fill, detention volume, area, strut length, etc.); quantity = that value × link multiplier.", "前回計算の連動可能な数量（切土・盛土量、調整容量、面積、支保工長さなど）から 1 つ選択します。数量 = その値 × 連動倍率。");

    /// <summary>
    /// The layout depends on county.Length. With a county the row gets a place part; with "" it
    /// drops that part and its punctuation entirely. zh and ja write county and township side by
    /// side, while English passes them to RefWizardText.EnPlace. A null county throws
    /// NullReferenceException before P runs. Example: id "A1", name "X", agency "WRA", county "",
    /// years "30" gives the English row "A1  X (WRA; 30)". zh and ja separate id and name with
    /// U+3000, the ideographic space; English uses two ASCII spaces.
    /// </summary>
    public static string HornerRow(string id, string name, string agency, string county, string township, string years)
        => county.Length > 0
            ? P($"{id}\u3000{name}（{agency}、{county}{township}；{years}）", $"{id}  {name} ({agency}, {RefWizardText.EnPlace(county, township)}; {years})", $"{id}\u3000{name}（{agency}、{county}{township}；{years}）")
            : P($"{id}\u3000{name}（{agency}；{years}）", $"{id}  {name} ({agency}; {years})", $"{id}\u3000{name}（{agency}；{years}）");

    public static string HornerTitle => P("Horner 係數 — 水利署 100.12 版測站", "Horner Coefficients — WRA December 2011 Edition Stations", "Horner 係数 — 水利署 2011 年 12 月版観測所");
    public static string HornerSubLabel => P("機率分布（依適合度檢定選定）", "Probability distribution (choose by goodness-of-fit test)", "確率分布（適合度検定により選定）");
    /// <summary>
    /// The \n splits the prompt into a statement line and a question line. count is printed as
    /// given, and the English "set(s)" covers both one and many, so no plural branch is needed.
    /// station and dist are inserted verbatim in every variant.
    /// </summary>
    public static string HornerRemoveExplicitQ(int count, string station, string dist)
        => P($"專案已明列 {count} 組 Horner 係數（同重現期以明列者為準，測站值不會採用）。\n要移除明列係數、改用測站 {station}（{dist}）嗎？",
             $"The project explicitly lists {count} Horner coefficient set(s) (explicit coefficients take precedence for the same return period, so the station values would not be used).\nRemove the explicit coefficients and use station {station} ({dist}) instead?",
             $"プロジェクトに Horner 係数が {count} 組明示されています（同じ再現期間では明示値が優先され、観測所の値は採用されません）。\n明示係数を削除して観測所 {station}（{dist}）を使用しますか？");
    public static string HornerMsgTitle => P("Horner 係數", "Horner Coefficients", "Horner 係数");
    /// <summary>
    /// station and dist are inserted unchanged in all three languages, with dist inside the
    /// parentheses ahead of the edition label.
    /// </summary>
    public static string HornerPicked(string station, string dist) => P($"已選 Horner 測站 {station}（{dist}，水利署 100.12 版）", $"Selected Horner station {station} ({dist}, WRA December 2011 edition)", $"Horner 観測所 {station}（{dist}、水利署 2011 年 12 月版）を選択しました");

    /// <summary>
    /// RainYears(20) yields "20 years" in English and "20 年" in zh and ja.
    /// </summary>
    public static string RainYears(int years) => P($"{years} 年", $"{years} years", $"{years} 年");
    public static string RainYearsUnknown => P("年數未載", "years not stated", "年数記載なし");
    /// <summary>
    /// The qualified flag only controls the leading "(not qualified)" marker; the rest of the row
    /// is the same in both branches. pMm uses the format "0", so it is rounded to a whole number:
    /// 2345.6 gives "P = 2346 mm". years is taken as a ready-made string, so this slot can hold
    /// either the RainYears text or RainYearsUnknown.
    /// </summary>
    public static string RainRow(bool qualified, string name, string id, double pMm, string source, string years)
        => qualified
            ? P($"{name}\u3000{id}\u3000P = {pMm:0} mm（{source}，{years}）", $"{name}  {id}  P = {pMm:0} mm ({source}, {years})", $"{name}\u3000{id}\u3000P = {pMm:0} mm（{source}、{years}）")
            : P($"（不合格）{name}\u3000{id}\u3000P = {pMm:0} mm（{source}，{years}）", $"(not qualified) {name}  {id}  P = {pMm:0} mm ({source}, {years})", $"（不適合）{name}\u3000{id}\u3000P = {pMm:0} mm（{source}、{years}）");
    public static string RainTitle => P("年平均降雨量 P — 內建測站", "Mean Annual Rainfall P — Built-in Stations", "年平均降水量 P — 内蔵観測所");
    public static string RainCaveat => P("第 16 條：就近、十五年以上之雨量資料；無合格測站者以等雨量線圖人工判讀並註明圖號。", "Art. 16: nearby rainfall records of fifteen years or more; where no station qualifies, read the isohyetal map manually and cite the map number.", "第 16 条：近傍の 15 年以上の雨量資料。適合する観測所がない場合は等雨量線図を手作業で読み取り、図番号を明記してください。");
    /// <summary>
    /// Unlike HornerRemoveExplicitQ, this message takes no arguments and stays on one line, because
    /// only one explicit value is involved.
    /// </summary>
    public static string RainRemoveExplicitQ => P("專案已明列年平均降雨量 annual_rainfall_mm（明列者為準，測站值不會採用）。要移除明列值、改用測站嗎？", "The project explicitly sets the mean annual rainfall annual_rainfall_mm (the explicit value takes precedence, so the station value would not be used). Remove the explicit value and use the station instead?", "プロジェクトに年平均降水量 annual_rainfall_mm が明示されています（明示値が優先され、観測所の値は採用されません）。明示値を削除して観測所を使用しますか？");
    public static string RainMsgTitle => P("年平均降雨量", "Mean Annual Rainfall", "年平均降水量");
    public static string RainPicked(string station) => P("已選年雨量測站 " + station, "Selected annual rainfall station " + station, "年雨量観測所 " + station + " を選択しました");

    /// <summary>
    /// English reorders the parts to "place, region", while zh and ja keep region before place. v05
    /// is appended directly after value with no separator, so it must carry its own spacing.
    /// Edition2005 does this with a leading space in English and full-width brackets in zh and ja.
    /// Passing "" leaves just the value.
    /// </summary>
    public static string RmKmRow(string region, string place, string value, string v05)
        => P($"{region}\u3000{place}\u3000{value}{v05}", $"{place}, {region}  {value}{v05}", $"{region}\u3000{place}\u3000{value}{v05}");
    /// <summary>
    /// The format "0.####" keeps up to four decimals and drops trailing zeros: 123.45678 becomes
    /// 123.4568 and 1.50 becomes 1.5.
    /// </summary>
    public static string Edition2005(double value) => P($"（94 年版 {value:0.####}）", $" (2005 edition: {value:0.####})", $"（94 年版 {value:0.####}）");
    public static string RmTitle => P("降雨沖蝕指數 Rm — 水保手冊附錄四", "Rainfall Erosivity Index Rm — Soil and Water Conservation Handbook (水土保持手冊), Appendix 4", "降雨侵食係数 Rm — 『水土保持手冊』付録四");
    public static string KmTitle => P("土壤沖蝕指數 Km — 水保手冊附錄五", "Soil Erodibility Index Km — Soil and Water Conservation Handbook (水土保持手冊), Appendix 5", "土壌侵食性係数 Km — 『水土保持手冊』付録五");
    /// <summary>
    /// Only the zh variant shows source and caveat as given. The en and ja variants first pass them
    /// through CoreText.En and CoreText.Ja. unit is inserted untranslated in all three, and the \n
    /// puts the caveat on its own line.
    /// </summary>
    public static string SourceCaveat(string source, string unit, string caveat) => P($"{source}（單位 {unit}）\n{caveat}", $"{CoreText.En(source)} (unit: {unit})\n{CoreText.En(caveat)}", $"{CoreText.Ja(source)}（単位 {unit}）\n{CoreText.Ja(caveat)}");
    public static string RmKmFilled(string kind, string value, string place) => P($"已填 {kind} = {value}（{place}）", $"Filled {kind} = {value} ({place})", $"{kind} = {value}（{place}）を設定しました");
    public static string NeedRunFirst => P("請先執行計算，以取得可連動之數量", "Run the calculation first to get linkable quantities", "連動可能な数量を取得するため、先に計算を実行してください");
    public static string QtyTitle => P("工項數量連動 — 上次計算結果", "Item Quantity Link — Last Calculation Results", "工種数量の連動 — 前回の計算結果");
    /// <summary>
    /// This states the same multiplier rule as QtyActionNote and adds the blank-means-1 case, so a
    /// change to the rule affects both strings.
    /// </summary>
    public static string QtyCaveat => P("數量 = 所選計算值 × 連動倍數（未填為 1）；計算書列出數量來源。", "Quantity = selected calculated value × link multiplier (1 if blank); the calculation report lists the quantity source.", "数量 = 選択した計算値 × 連動倍率（未入力は 1）。計算書に数量の出典を記載します。");
    public static string QtyLinked(string key) => P("已連動數量 " + key, "Linked quantity " + key, "数量 " + key + " を連動しました");
    public static string AllDitches => P("全部排水溝", "All drainage ditches", "すべての排水路");
    /// <summary>
    /// The lining key and the n value are part of the label text in all three variants. Changing
    /// either means editing every variant; the lining keys stay in English in every language.
    /// </summary>
    public static string DitchConcrete => P("場鑄混凝土溝（lining = concrete, n = 0.015）", "Cast-in-place concrete ditch (lining = concrete, n = 0.015)", "現場打ちコンクリート水路（lining = concrete, n = 0.015）");
    public static string DitchRc => P("鋼筋混凝土溝／預鑄 U 溝（lining = reinforced_concrete, n = 0.014）", "Reinforced concrete ditch / precast U-channel (lining = reinforced_concrete, n = 0.014)", "鉄筋コンクリート水路／プレキャスト U 字溝（lining = reinforced_concrete, n = 0.014）");
    public static string DitchRcp => P("離心法 RC 涵管 RCP（lining = reinforced_concrete, n = 0.013）", "Centrifugally cast RC pipe RCP (lining = reinforced_concrete, n = 0.013)", "遠心力 RC 管 RCP（lining = reinforced_concrete, n = 0.013）");
    public static string DitchWetMasonry => P("漿砌卵塊石溝（lining = wet_masonry, n = 0.025）", "Mortared cobble / rubble masonry ditch (lining = wet_masonry, n = 0.025)", "練石積み水路（玉石・割石）（lining = wet_masonry, n = 0.025）");
    public static string DitchGabion => P("乾砌塊石／蛇籠護岸溝（lining = gabion, n = 0.032）", "Dry rubble masonry / gabion-lined ditch (lining = gabion, n = 0.032)", "空石積み／蛇かご護岸水路（lining = gabion, n = 0.032）");
    public static string DitchGrass => P("植生草皮水道（lining = grass, n = 0.035）", "Vegetated grass waterway (lining = grass, n = 0.035)", "芝張り植生水路（lining = grass, n = 0.035）");
    public static string DitchTitle => P("排水溝常用襯砌材質與曼寧粗糙係數 n", "Drainage Ditch Lining Materials and Manning Roughness n", "排水路の一般的なライニング材とマニング粗度係数 n");
    public static string DitchBasis => P("依據：《水土保持技術規範》第 85 條最大容許流速與《水土保持手冊》工程篇排水章節。", "Basis: maximum permissible velocity in Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 85, and the drainage chapters of the engineering part of the Soil and Water Conservation Handbook (水土保持手冊).", "根拠：『水土保持技術規範』第 85 条の最大許容流速、および『水土保持手冊』工学編の排水の章。");
    public static string ApplyTo => P("套用對象", "Apply to", "適用対象");
    /// <summary>
    /// target is inserted verbatim, so a value such as AllDitches must already be localized when it
    /// is passed in.
    /// </summary>
    public static string DitchApplied(string label, string target) => P("已套用排水溝材質「" + label + "」至 " + target, "Applied ditch material “" + label + "” to " + target, $"排水路の材質「{label}」を {target} に適用しました");
    public static string AllWalls => P("全部擋土牆", "All retaining walls", "すべての擁壁");
    /// <summary>
    /// f'c, fy and μ appear only inside the label text. Keep the three variants of each wall label
    /// in step when a value is edited.
    /// </summary>
    public static string WallStandard => P("標準 RC 擋土牆＋卵礫石基礎（f'c=210, fy=4200, μ=0.55）", "Standard RC retaining wall + cobble/gravel foundation (f'c=210, fy=4200, μ=0.55)", "標準 RC 擁壁＋玉石・礫基礎（f'c=210, fy=4200, μ=0.55）");
    public static string WallSand => P("高強度 RC 擋土牆＋砂質基礎（f'c=280, fy=4200, μ=0.50）", "High-strength RC retaining wall + sandy foundation (f'c=280, fy=4200, μ=0.50)", "高強度 RC 擁壁＋砂質基礎（f'c=280, fy=4200, μ=0.50）");
    public static string WallSiltClay => P("高強度 RC 擋土牆＋粉土／黏土基礎（f'c=280, fy=4200, μ=0.40）", "High-strength RC retaining wall + silt/clay foundation (f'c=280, fy=4200, μ=0.40)", "高強度 RC 擁壁＋シルト・粘土基礎（f'c=280, fy=4200, μ=0.40）");
    public static string WallRock => P("RC 擋土牆直接置於堅固岩盤（f'c=280, fy=4200, μ=0.70）", "RC retaining wall founded directly on sound rock (f'c=280, fy=4200, μ=0.70)", "RC 擁壁を堅固な岩盤に直接設置（f'c=280, fy=4200, μ=0.70）");
    public static string WallTitle => P("擋土牆常用混凝土等級與基底摩擦係數速查", "Retaining Wall Concrete Grades and Base Friction Coefficients", "擁壁の一般的なコンクリート等級と底面摩擦係数の早見");
    public static string WallBasis => P("依據：《混凝土結構設計規範》（112 年版）及《水土保持手冊》工程篇表 2-1-6。", "Basis: Design Code for Concrete Structures (混凝土結構設計規範) (2023 edition) and Table 2-1-6 of the engineering part of the Soil and Water Conservation Handbook (水土保持手冊).", "根拠：『混凝土結構設計規範』（112 年版）および『水土保持手冊』工学編 表 2-1-6。");
    /// <summary>
    /// This works like DitchApplied. label and target are inserted unchanged into every variant.
    /// </summary>
    public static string WallApplied(string label, string target) => P("已套用擋土牆材質「" + label + "」至 " + target, "Applied retaining wall material “" + label + "” to " + target, $"擁壁の材質「{label}」を {target} に適用しました");
    /// <summary>
    /// Wraps an already localized completion message, for example the result of DitchApplied or
    /// WallApplied, by appending the unsaved-changes reminder. done itself is not translated here.
    /// </summary>
    public static string NotSavedSuffix(string done) => P(done + "（尚未寫入專案檔；Ctrl+S 儲存、F5 重算）", done + " (not yet written to the project file; Ctrl+S to save, F5 to recalculate)", done + "（プロジェクトファイルには未書き込み。Ctrl+S で保存、F5 で再計算）");
    /// <summary>
    /// The tip names four filter fields: station name, station ID, county/city and place name.
    /// </summary>
    public static string SearchTip => P("輸入站名、站號、縣市或地名篩選", "Filter by station name, station ID, county/city or place name", "観測所名、観測所番号、県市または地名で絞り込み");
    public static string SelectButton => P("選定", "Select", "選択");
    public static string CancelButton => P("取消", "Cancel", "キャンセル");
}
