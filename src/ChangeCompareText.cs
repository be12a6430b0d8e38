/*
 * Converts Chinese verdict sentences, unit words and field values into English or Japanese,
 * following the UiI18n language flags, and hands the text back unchanged when the UI is Chinese.
 * Tr runs three static tables in a fixed order. An exact whole-sentence dictionary lookup returns
 * at once. Otherwise, the first anchored regex that matches rewrites a sentence that carries
 * numbers, and then known terms are substituted inside whatever text resulted. Quoted user text is
 * swapped for numbered placeholders before term substitution and put back afterwards, so names
 * stay verbatim. TrUnit does only the dictionary lookup, and neither method keeps any state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace HydroStudio
{
    /// <summary>
    /// 「水保變更案計畫書圖差異比較」工具的判定敘述、設施種類與欄位名稱翻譯字典。
    ///
    /// 判定文字由 ViewModel 以中文組好後再經此處轉成目前語言。中文原文即為字典鍵；
    /// 外文語言下查不到的內容保留中文、不拋出。
    /// </summary>
    internal static class ChangeCompareText
    {
        /// <summary>
        /// ViewModel 直接放入判定敘述的固定句與結果表欄值（整句鍵）。
        /// </summary>
        private static readonly Dictionary<string, (string En, string Ja)> Exact =
            new(StringComparer.Ordinal)
            {
                // —— 結果表「類別」欄值 ——
                ["集水區水文"] = ("Catchment hydrology", "集水域の水文"),
                ["排水與涵洞"] = ("Drainage & culverts", "排水・カルバート"),
                ["滯洪與沉砂"] = ("Detention & sediment", "調整池・沈砂池"),
                ["邊坡與擋土"] = ("Slopes & retaining structures", "斜面・擁壁"),
                ["計算結果指標"] = ("Calculated indicators", "計算結果の指標"),
                ["排"] = ("rows", "列"),
                ["組"] = ("sets", "組"),
                ["項"] = ("items", "項目"),
                ["層"] = ("layers", "段"),
                ["有設置 (1)"] = ("Present (1)", "設置あり (1)"),
                ["無 (0)"] = ("None (0)", "なし (0)"),
                ["新增設置 (1)"] = ("Added (1)", "新設 (1)"),
                ["刪除取消 (0)"] = ("Removed (0)", "削除 (0)"),
                ["未設定"] = ("Not set", "未設定"),
                ["（無）"] = ("(none)", "（なし）"),
                ["（已移除）"] = ("(removed)", "（削除済み）"),
                ["⚪ 無變更"] = ("⚪ No change", "⚪ 変更なし"),
                ["🔴 應辦變更設計"] = ("🔴 Formal design change required", "🔴 設計変更が必要"),
                ["🟡 得免辦變更（報請同意）"] = ("🟡 Change may be waived (with approval)", "🟡 変更手続き免除可（承認申請）"),
                ["🟢 免辦變更範圍"] = ("🟢 Within the waiver range", "🟢 変更手続き不要の範囲"),
                ["🔵 設計參數調整"] = ("🔵 Design parameter adjusted", "🔵 設計パラメータの調整"),
                ["🔴 應辦變更設計（新增設施項目）"] = ("🔴 Formal change required (facility item added)", "🔴 設計変更が必要（施設項目の追加）"),
                ["🔴 應辦變更設計（刪除設施項目）"] = ("🔴 Formal change required (facility item removed)", "🔴 設計変更が必要（施設項目の削除）"),
                ["🟡 欄位新增／移除（請人工確認）"] = ("🟡 Field added / removed (check manually)", "🟡 項目の追加・削除（要確認）"),
                ["🟢 免辦變更範圍（≤ ±20%）"] = ("🟢 Within the waiver range (≤ ±20%)", "🟢 変更手続き不要の範囲（±20% 以内）"),
                ["🔴 應辦變更設計（數量逾 ±20%）"] = ("🔴 Formal change required (quantity beyond ±20%)", "🔴 設計変更が必要（数量 ±20% 超過）"),
                ["🟡 得免辦變更（-10%～+20% 內）"] = ("🟡 Change may be waived (within −10% to +20%)", "🟡 変更手続き免除可（−10%～+20% 以内）"),
                ["🔴 應辦變更設計（超出 +20%～-10%）"] = ("🔴 Formal change required (outside +20% to −10%)", "🔴 設計変更が必要（+20%～−10% の範囲外）"),
                ["🔴 應辦變更設計（擴大開發面積）"] = ("🔴 Formal change required (development area enlarged)", "🔴 設計変更が必要（開発面積の拡大）"),
                ["🔴 應辦變更設計（面積減少逾 20%）"] = ("🔴 Formal change required (area reduced by more than 20%)", "🔴 設計変更が必要（面積の 20% 超の減少）"),
                ["🟢 免辦變更範圍（面積未擴大且減幅 ≤20%）"] = ("🟢 Within the waiver range (area not enlarged, reduction ≤ 20%)", "🟢 変更手続き不要の範囲（面積拡大なし・減少 20% 以下）"),
                ["🟠 指標趨向嚴苛（請確認安全裕度）"] = ("🟠 Indicator became less favourable (check the safety margin)", "🟠 指標が厳しい方向へ変化（安全余裕を確認）"),
                ["🔵 設計參數／指標調整"] = ("🔵 Design parameter / indicator adjusted", "🔵 設計パラメータ・指標の調整"),
                ["《水土保持計畫審核監督辦法》第 19 條第 1 項第 6 款：增減水土保持設施項目者，應辦理變更設計。"] = ("Article 19(1)(6) of the Regulations for the Review and Supervision of Soil and Water Conservation Plans: adding or removing soil and water conservation facility items requires a formal design change.", "『水土保持計画審査監督弁法』第 19 条第 1 項第 6 号：水土保持施設の項目を増減する場合は、設計変更の手続きが必要です。"),
                ["原核定版與變更設計版其一未填寫此欄位。"] = ("This field is missing from either the approved or the revised version.", "承認版または変更版の一方にこの項目が入力されていません。"),
                ["原核定與變更設計數值一致。"] = ("The approved and revised values are identical.", "承認版と変更版の値は一致しています。"),
                ["《水土保持計畫審核監督辦法》第 19 條第 1 項第 3 款反面解釋：單項水保設施計量單位數量增減未逾 20%。"] = ("Article 19(1)(3) of the Regulations for the Review and Supervision of Soil and Water Conservation Plans, read conversely: the quantity of each soil and water conservation facility item changed by no more than 20%.", "『水土保持計画審査監督弁法』第 19 条第 1 項第 3 号の反対解釈：各水土保持施設の数量の増減は 20% 以内です。"),
                ["《水土保持計畫審核監督辦法》第 19 條第 1 項第 3 款：單項水土保持設施計量單位順應現地增減超過 20% 者，應辦理變更設計。"] = ("Article 19(1)(3) of the Regulations for the Review and Supervision of Soil and Water Conservation Plans: a formal design change is required when the quantity of a single soil and water conservation facility item changes by more than 20% to suit site conditions.", "『水土保持計画審査監督弁法』第 19 条第 1 項第 3 号：現地条件に応じて単一の水土保持施設の数量が 20% を超えて増減する場合は、設計変更が必要です。"),
                ["《水土保持計畫審核監督辦法》第 19 條第 2 項第 6 款：構造物斷面、通水斷面或量體增加不超過 20% 或減少不超過 10%，不影響原功能並經主管機關同意者免辦變更。"] = ("Article 19(2)(6) of the Regulations for the Review and Supervision of Soil and Water Conservation Plans: an increase of no more than 20% or a decrease of no more than 10% in structure section, flow section or volume that does not impair the original function may be exempted with the competent authority's approval.", "『水土保持計画審査監督弁法』第 19 条第 2 項第 6 号：構造物断面・通水断面・容量の増加が 20% 以内または減少が 10% 以内で、本来の機能に影響せず主務官庁が同意した場合は、変更手続きを免除できます。"),
                ["《水土保持計畫審核監督辦法》第 19 條第 1 項第 7 款：變更構造物斷面、通水斷面或量體逾越第 2 項第 6 款容許範圍（增加 >20% 或減少 >10%）者，應辦理變更設計。"] = ("Article 19(1)(7) of the Regulations for the Review and Supervision of Soil and Water Conservation Plans: changing a structure section, flow section or volume beyond the tolerance of Article 19(2)(6) (increase > 20% or decrease > 10%) requires a formal design change.", "『水土保持計画審査監督弁法』第 19 条第 1 項第 7 号：構造物断面・通水断面・容量の変更が第 2 項第 6 号の許容範囲（増加 20% 超または減少 10% 超）を超える場合は、設計変更が必要です。"),
                ["《水土保持計畫審核監督辦法》第 19 條第 1 項第 1 款：擴大開發面積者應辦理變更設計。"] = ("Article 19(1)(1) of the Regulations for the Review and Supervision of Soil and Water Conservation Plans: enlarging the development area requires a formal design change.", "『水土保持計画審査監督弁法』第 19 条第 1 項第 1 号：開発面積を拡大する場合は、設計変更が必要です。"),
                ["《水土保持計畫審核監督辦法》第 19 條第 1 項第 1 款：水土保持計畫範圍面積減少超過 20% 者應辦理變更設計。"] = ("Article 19(1)(1) of the Regulations for the Review and Supervision of Soil and Water Conservation Plans: reducing the plan area by more than 20% requires a formal design change.", "『水土保持計画審査監督弁法』第 19 条第 1 項第 1 号：計画範囲の面積が 20% を超えて減少する場合は、設計変更が必要です。"),
                ["面積未擴大且減少幅度於 20% 以內。"] = ("The area was not enlarged and the reduction is within 20%.", "面積の拡大はなく、減少幅は 20% 以内です。"),
                ["水文洪峰負荷增加或大地抗剪／安全係數降低，請確認變更後檢核仍符合法規標準。"] = ("The hydrological peak load increased or the geotechnical shear resistance / safety factor decreased; confirm that the revised design still meets the code.", "水文ピーク負荷の増加、または地盤のせん断抵抗・安全率の低下があります。変更後も基準を満たすことを確認してください。"),
                ["水文或大地分析參數／結果指標調整。"] = ("Hydrological or geotechnical analysis parameters / result indicators adjusted.", "水文・地盤解析のパラメータまたは結果指標の調整です。"),
                ["不得增減設施項目"] = ("No facility items may be added or removed", "施設項目の増減不可"),
                ["數量 ±20% 以內"] = ("Quantity within ±20%", "数量 ±20% 以内"),
                ["斷面／量體 +20% ～ -10%"] = ("Section / volume +20% to −10%", "断面・容量 +20%～−10%"),
                ["不得擴大；減少 ≤ 20%"] = ("No enlargement; reduction ≤ 20%", "拡大不可・減少 20% 以下"),
                ["設計參數／安全指標檢核"] = ("Design parameter / safety indicator check", "設計パラメータ・安全指標の照査"),
                ["不得增減設施項目（第19條§1-6）"] = ("No facility items may be added or removed (Art. 19 §1-6)", "施設項目の増減不可（第 19 条 §1-6）"),
                ["設計參數／坡度／安全門檻檢核"] = ("Design parameter / slope / safety threshold check", "設計パラメータ・勾配・安全基準の照査"),
                ["未變更"] = ("No change", "変更なし"),
                ["原核定計畫面積為 0 而變更後新增開發面積：擴大開發面積，應辦變更設計（第 19 條第 1 項第 2 款）"] = ("The approved plan area was 0 and development area has been added: the development area is enlarged, so a formal design change is required (Art. 19(1)(2))", "承認時の計画面積が 0 で、変更により開発面積が追加：開発面積の拡大のため設計変更が必要（第 19 条第 1 項第 2 号）"),
                ["原核定數量為 0 而變更後新增數量：應依第 19 條第 1 項第 3、6 款檢討變更設計"] = ("The approved quantity was 0 and a quantity has been added: review the need for a design change under Art. 19(1)(3) and (6)", "承認時の数量が 0 で、変更により数量が追加：第 19 条第 1 項第 3 号・第 6 号により設計変更を検討"),
                ["原核定斷面／量體為 0 而變更後調整：應辦變更設計（第 19 條第 1 項第 7 款）"] = ("The approved section / volume was 0 and has been changed: formal design change required (Art. 19(1)(7))", "承認時の断面・容量が 0 で、変更により調整：設計変更が必要（第 19 条第 1 項第 7 号）"),
                ["增減水土保持設施項目：應辦變更設計（第 19 條第 1 項第 6 款）"] = ("Soil and water conservation facility items added or removed: formal design change required (Art. 19(1)(6))", "水土保持施設の項目の増減：設計変更が必要（第 19 条第 1 項第 6 号）"),
                ["設計參數調整（請同步確認水理通洪與穩定安全係數符合規範）"] = ("Design parameter adjusted (also confirm that hydraulic conveyance and stability safety factors meet the code)", "設計パラメータの調整（水理的な流下能力と安定安全率が基準を満たすことも確認してください）"),
            };

        /// <summary>含動態數字的整句規則 —— 僅在 `Exact` 未命中時使用。</summary>
        private static readonly (Regex Rx, string En, string Ja)[] Patterns =
        {
            (new Regex("^面積不擴大、減少 ≤ (\\d+)%（第19條§2-1）$"), "No enlargement; reduction ≤ $1% (Art. 19 §2-1)", "拡大不可・減少 $1% 以下（第 19 条 §2-1）"),
            (new Regex("^計量數量 ±(\\d+)%（第19條§1-3）$"), "Quantity ±$1% (Art. 19 §1-3)", "数量 ±$1%（第 19 条 §1-3）"),
            (new Regex("^斷面／量體 \\+(\\d+)% / −(\\d+)%（第19條§2-6）$"), "Section / volume +$1% / −$2% (Art. 19 §2-6)", "断面・容量 +$1% / −$2%（第 19 条 §2-6）"),
            (new Regex("^計畫面積增加 ([+\\-]?[\\d.]+)%：擴大開發範圍或面積，應辦變更設計（第 19 條第 1 項第 2 款）$"), "Plan area increased by $1%: the development scope or area is enlarged, so a formal design change is required (Art. 19(1)(2))", "計画面積が $1% 増加：開発範囲・面積の拡大のため設計変更が必要（第 19 条第 1 項第 2 号）"),
            (new Regex("^計畫面積減少 ([\\d.]+)%（超過 (\\d+)%）：應辦變更設計（第 19 條第 1 項第 2 款）$"), "Plan area reduced by $1% (more than $2%): formal design change required (Art. 19(1)(2))", "計画面積が $1% 減少（$2% 超）：設計変更が必要（第 19 条第 1 項第 2 号）"),
            (new Regex("^計畫面積減少 ([\\d.]+)%（未超過原計畫面積 (\\d+)%）：得免辦變更設計（第 19 條第 2 項第 1 款）$"), "Plan area reduced by $1% (not more than $2% of the original plan area): the design change may be waived (Art. 19(2)(1))", "計画面積が $1% 減少（当初計画面積の $2% 以内）：設計変更手続きの免除可（第 19 条第 2 項第 1 号）"),
            (new Regex("^計量數量增減 ([+\\-]?[\\d.]+)%，超過 ±(\\d+)%：應辦變更設計（第 19 條第 1 項第 3 款）$"), "Quantity changed by $1%, beyond ±$2%: formal design change required (Art. 19(1)(3))", "数量が $1% 増減（±$2% 超）：設計変更が必要（第 19 条第 1 項第 3 号）"),
            (new Regex("^計量數量增減 ([+\\-]?[\\d.]+)%，未超過 ±(\\d+)%：免辦變更設計容許範圍內（第 19 條第 1 項第 3 款）$"), "Quantity changed by $1%, within ±$2%: within the tolerance that needs no design change (Art. 19(1)(3))", "数量が $1% 増減（±$2% 以内）：設計変更不要の許容範囲内（第 19 条第 1 項第 3 号）"),
            (new Regex("^斷面／量體增減 ([+\\-]?[\\d.]+)%（落於 \\+(\\d+)% / −(\\d+)% 界線內）：不影響正常功能且經技師認定安全無虞、主管機關同意者得免辦（第 19 條第 2 項第 6 款）$"), "Section / volume changed by $1% (within +$2% / −$3%): may be exempted if normal function is unaffected, a professional engineer confirms safety and the competent authority agrees (Art. 19(2)(6))", "断面・容量が $1% 増減（+$2% / −$3% の範囲内）：通常の機能に影響せず、技師が安全と認め、主務官庁が同意すれば免除可（第 19 条第 2 項第 6 号）"),
            (new Regex("^斷面／量體增減 ([+\\-]?[\\d.]+)%（超出 \\+(\\d+)% / −(\\d+)% 容許界線）：應辦變更設計（第 19 條第 1 項第 7 款）$"), "Section / volume changed by $1% (outside the +$2% / −$3% tolerance): formal design change required (Art. 19(1)(7))", "断面・容量が $1% 増減（+$2% / −$3% の許容範囲外）：設計変更が必要（第 19 条第 1 項第 7 号）"),
            (new Regex("^設計參數調整 ([+\\-]?[\\d.]+)%（請同步確認水理通洪與穩定安全係數符合規範）$"), "Design parameter changed by $1% (also confirm that hydraulic conveyance and stability safety factors meet the code)", "設計パラメータを $1% 調整（水理的な流下能力と安定安全率が基準を満たすことも確認してください）"),
            (new Regex("^新增(.+?)「(.*)」：增設水土保持設施項目，應辦變更設計（第 19 條第 1 項第 6 款；倘屬必要臨時防災措施得依第 2 項第 5 款檢討）$"), "Added $1 “$2”: adding a soil and water conservation facility item requires a formal design change (Art. 19(1)(6); necessary temporary disaster-prevention measures may be reviewed under Art. 19(2)(5))", "$1「$2」を新設：水土保持施設の項目の追加には設計変更が必要（第 19 条第 1 項第 6 号。必要な仮設防災措置は第 2 項第 5 号により検討可）"),
            (new Regex("^減少(.+?)「(.*)」：刪減水土保持設施項目，應辦變更設計（第 19 條第 1 項第 6 款）$"), "Removed $1 “$2”: removing a soil and water conservation facility item requires a formal design change (Art. 19(1)(6))", "$1「$2」を削除：水土保持施設の項目の削除には設計変更が必要（第 19 条第 1 項第 6 号）"),
        };

        /// <summary>句中出現的設施項目名、欄位名與種類 —— 依中文長度由長到短逐一 Replace，
        /// 以免短詞先把長詞的一部分換掉。</summary>
        private static readonly (string Zh, string En, string Ja)[] Phrases =
            new (string, string, string)[]
        {
            ("工項：", "Work item: ", "工種："),
            ("計量單位數量", "Quantity", "数量"), ("出流管制基地", "Runoff-control site", "流出抑制対象地"), ("申請／集水面積", "Application / catchment area", "申請・集水面積"),
            ("開發前逕流係數 C / CN", "Pre-development runoff coefficient C / CN", "開発前流出係数 C / CN"), ("開發後逕流係數 C / CN", "Post-development runoff coefficient C / CN", "開発後流出係数 C / CN"),
            ("開發後集流時間 Tc", "Post-development time of concentration Tc", "開発後到達時間 Tc"), ("土石方計畫區", "Earthwork plan area", "土工計画区域"), ("申請總面積", "Total application area", "申請総面積"),
            ("分區面積", "Sub-area", "分区面積"), ("開發後 CN / C", "Post-development CN / C", "開発後 CN / C"), ("集水面積", "Catchment area", "集水面積"), ("逕流係數 C", "Runoff coefficient C", "流出係数 C"),
            ("集流時間 Tc", "Time of concentration Tc", "到達時間 Tc"), ("曲線號碼 CN", "Curve number CN", "カーブナンバー CN"), ("渠道長度 L", "Channel length L", "水路延長 L"),
            ("渠底寬／內徑 B", "Bottom width / inner diameter B", "底幅・内径 B"), ("渠道總深 H", "Channel depth H", "水路深さ H"), ("通水全斷面積 A", "Full flow area A", "通水断面積 A"), ("渠床縱坡 S", "Bed slope S", "水路縦断勾配 S"),
            ("曼寧糙率 n", "Manning's n", "マニング粗度係数 n"), ("涵身跨徑／管徑", "Barrel span / pipe diameter", "函渠径間・管径"), ("涵身淨高", "Barrel clear height", "函渠内空高"),
            ("總通水斷面積指標", "Total flow area index", "総通水断面積指標"), ("涵洞長度 L", "Culvert length L", "カルバート延長 L"), ("設計流量 Q", "Design discharge Q", "計画流量 Q"), ("管渠長度 L", "Conduit length L", "管渠延長 L"),
            ("管徑／渠寬", "Pipe diameter / channel width", "管径・水路幅"), ("渠高", "Channel height", "水路高"), ("設計沉砂量體 V", "Design sediment volume V", "計画堆砂容量 V"), ("池深 H", "Basin depth H", "池深 H"),
            ("規定最小安全係數 FSreq", "Required minimum safety factor FSreq", "所要最小安全率 FSreq"), ("地表剖面高差 ΔZ", "Ground profile relief ΔZ", "地表断面の高低差 ΔZ"), ("水平震度 kh", "Horizontal seismic coefficient kh", "水平震度 kh"),
            ("淺層過濾最小深度 Dmin", "Minimum depth for shallow-slip filter Dmin", "浅層すべり除外の最小深さ Dmin"), ("地錨／土釘／抗滑樁排數", "Rows of anchors / soil nails / stabilizing piles", "アンカー・ソイルネイル・抑止杭の列数"),
            ("凝聚力 c′", "Cohesion c′", "粘着力 c′"), ("內摩擦角 φ′", "Friction angle φ′", "内部摩擦角 φ′"), ("牆高 H", "Wall height H", "壁高 H"), ("底版總寬／底寬 B", "Base width B", "底版幅 B"), ("牆身底寬", "Stem base width", "壁体下端幅"),
            ("擋土牆總長 L", "Total wall length L", "擁壁総延長 L"), ("籠牆總高 H", "Gabion wall height H", "ふとんかご壁高 H"), ("底層籠寬 B", "Bottom gabion width B", "最下段かご幅 B"), ("設計牆高 H", "Design wall height H", "設計壁高 H"),
            ("加勁材長度 L", "Reinforcement length L", "補強材長 L"), ("有效壩高／壩高 H", "Effective / dam height H", "有効堤高・堤高 H"), ("溢洪口底寬 bo", "Spillway bottom width bo", "越流部底幅 bo"), ("壩頂厚 t1", "Crest thickness t1", "天端厚 t1"),
            ("滯洪池最大蓄水容量 V", "Maximum detention storage V", "調整池最大貯留量 V"), ("池深（池頂 − 池底）", "Basin depth (top − bottom)", "池深（天端 − 池底）"), ("放流孔／溢流堰組數", "Number of outlets / weirs", "放流孔・越流堰の数"),
            ("年重現期", "-year return period", " 年確率"), ("開發後尖峰流量 Qp,post", "Post-development peak flow Qp,post", "開発後ピーク流量 Qp,post"), ("池後最大放流量 Qout", "Maximum outflow from basin Qout", "池からの最大放流量 Qout"),
            ("控制滑動面安全係數 FS", "Critical slip surface safety factor FS", "臨界すべり面の安全率 FS"), ("混凝土抗壓強度 f'c", "Concrete compressive strength f'c", "コンクリート圧縮強度 f'c"),
            ("主筋配置間距 s", "Main bar spacing s", "主筋間隔 s"), ("預力地錨設計鎖定力 T0", "Prestressed anchor lock-off load T0", "グラウンドアンカー定着時緊張力 T0"),
            ("箱涵混凝土抗壓強度 f'c", "Box culvert concrete strength f'c", "ボックスカルバートのコンクリート圧縮強度 f'c"), ("箱涵主筋間距 s", "Box culvert main bar spacing s", "ボックスカルバート主筋間隔 s"),
            ("涵身曼寧粗糙係數 n", "Barrel Manning's n", "函渠のマニング粗度係数 n"), ("地錨設計預力／支護力", "Anchor design prestress / support force", "アンカー設計緊張力・支保力"),
            ("水保／水利設施項目存廢", "Facility item present / removed", "施設項目の存廃"), ("土層#", "Layer #", "土層 #"), ("預算工項", "Budget item", "予算工種"), ("出流分區", "Runoff sub-area", "流出分区"),
            ("水保集水區", "SWC catchment", "水保集水域"), ("二維子集水區", "2D sub-catchment", "2D 小流域"), ("水保滯洪沉砂池", "SWC detention & sediment basin", "水保調整池・沈砂池"), ("出流滯洪池", "Runoff-control detention basin", "流出抑制調整池"), ("水保滯洪池", "SWC detention basin", "水保調整池"), ("滯洪池出水工", "Detention outlet works", "調整池の放流施設"), ("原核定出水工", "Approved outlet works", "承認版の放流施設"), ("新增出水工", "Added outlet works", "新設の放流施設"),
            ("出水工", "Outlet works", "放流施設"), ("排水溝", "Drainage ditch", "排水路"), ("管網管渠", "Network conduit", "管網管渠"), ("沉砂池", "Sediment basin", "沈砂池"), ("邊坡剖面", "Slope section", "斜面断面"), ("蛇籠擋土牆", "Gabion wall", "ふとんかご擁壁"), ("加勁擋土牆", "Reinforced-soil wall", "補強土壁"), ("擋土牆", "Retaining wall", "擁壁"), ("防砂壩", "Check dam", "砂防えん堤"), ("涵洞", "Culvert", "カルバート"), ("孔口", "Orifice", "オリフィス"), ("溢流堰", "Weir", "越流堰"), ("出流管制", "Runoff control", "流出抑制"), ("邊坡", "Slope", "斜面"),

            ("剖面地形總高差 H", "Total section relief H", "断面地形の総高低差 H"), ("單位長度牆體斷面積（量體指標）", "Wall section area per unit length (volume index)", "単位長さ当たり壁体断面積（容量指標）"),
            ("土地開發利用總面積", "Total development area", "土地開発利用総面積"), ("地錨／土釘／加勁支撐層數", "Layers of anchors / soil nails / reinforcement", "アンカー・ソイルネイル・補強材の段数"),
            ("基礎底版寬度 B", "Footing width B", "基礎底版幅 B"), ("堰頂長度", "Weir crest length", "越流堰の頂長"), ("堰頂高程", "Weir crest elevation", "越流堰の天端標高"),
            ("孔口底緣高程", "Orifice invert elevation", "オリフィス下端標高"), ("孔口總通水斷面積", "Total orifice flow area", "オリフィス総通水断面積"), ("安全係數覆寫", "Safety factor override", "安全率の上書き"),
            ("常時抗傾倒安全係數門檻", "Overturning safety factor threshold (normal)", "常時の転倒安全率基準"), ("常時抗滑安全係數門檻", "Sliding safety factor threshold (normal)", "常時の滑動安全率基準"),
            ("採用安全係數門檻", "Adopted safety factor threshold", "採用安全率基準"), ("擋土牆高度 H", "Retaining wall height H", "擁壁高 H"), ("有效池深（池頂 − 池底）", "Effective basin depth (top − bottom)", "有効池深（天端 − 池底）"),
            ("永久放流孔口斷面積", "Permanent outlet orifice area", "常設放流孔の断面積"), ("池頂以下可用滯洪容量", "Usable detention storage below basin top", "天端以下の有効調整容量"), ("池頂總蓄水容量", "Total storage at basin top", "天端までの総貯留量"),
            ("池頂總容量", "Total capacity at basin top", "天端総容量"), ("涵底縱坡 S0", "Culvert invert slope S0", "函渠底勾配 S0"), ("涵管總長度（L × 孔數）", "Total culvert length (L × barrels)", "函渠総延長（L × 連数）"),
            ("渠底縱坡 S0", "Channel bed slope S0", "水路底勾配 S0"), ("滿槽通水斷面積 A", "Bank-full flow area A", "満流時通水断面積 A"), ("緊急溢洪口堰長", "Emergency spillway weir length", "非常用越流部の堰長"),
            ("總滿管通水斷面積", "Total full-pipe flow area", "満管時総通水断面積"), ("規劃實設永久滯洪池容量", "Provided permanent detention volume", "計画・設置する常設調整池容量"),
            ("規劃實設臨時滯洪池容量", "Provided temporary detention volume", "計画・設置する仮設調整池容量"), ("設施長度（計量數量）", "Facility length (quantity)", "施設延長（数量）"),
            ("設計溝深 H", "Design ditch depth H", "計画水路深 H"), ("邊坡穩定安全係數規定門檻", "Required slope stability safety factor", "斜面安定の所要安全率"),
            ("開發前逕流係數 C,pre", "Pre-development runoff coefficient C,pre", "開発前流出係数 C,pre"), ("開發前集流時間 Tc,pre", "Pre-development time of concentration Tc,pre", "開発前到達時間 Tc,pre"),
            ("開發後逕流係數 C,post", "Post-development runoff coefficient C,post", "開発後流出係数 C,post"), ("開發後集流時間 Tc,post", "Post-development time of concentration Tc,post", "開発後到達時間 Tc,post"),
            ("集水區面積", "Catchment area", "集水域面積"), ("面積加權曲線號碼 CN", "Area-weighted curve number CN", "面積加重カーブナンバー CN"), ("設施項目存廢", "Facility item present / removed", "施設項目の存廃"),
            ("容量", "Capacity", "容量"), ("通水斷面積", "Flow area", "通水断面積"), ("溝長（計量數量）", "Ditch length (quantity)", "水路延長（数量）"), ("孔口通水斷面積", "Orifice flow area", "オリフィス通水断面積"),
            ("集流漫地流長度", "Overland flow length (time of concentration)", "到達時間算定の表面流長"), ("集流側溝流入時間", "Gutter inlet time (time of concentration)", "到達時間算定の側溝流入時間"),
            ("集流雨水幹線流入時間", "Storm-drain trunk inlet time (time of concentration)", "到達時間算定の雨水幹線流入時間"), ("渠槽淨寬 B", "Channel clear width B", "水路内幅 B"),
            ("梯形渠底寬 B", "Trapezoidal bottom width B", "台形水路底幅 B"), ("圓管內徑 D", "Pipe inner diameter D", "円管内径 D"), ("不規則斷面頂寬", "Irregular section top width", "不整形断面の上端幅"),
            ("出流開發前集水區", "Pre-development runoff catchment", "開発前流出集水域"), ("出流開發後集水區", "Post-development runoff catchment", "開発後流出集水域"),
            ("安全係數門檻", "Safety factor thresholds", "安全率基準"), ("集水區與水文設定", "Catchment & hydrology settings", "集水域・水文設定"), ("排水溝與涵洞", "Ditches & culverts", "排水路・カルバート"),
            ("滯洪池與孔口", "Detention basins & orifices", "調整池・オリフィス"), ("邊坡與擋土牆", "Slopes & retaining walls", "斜面・擁壁"),

            ("臨時", "temporary", "仮設"), ("永久", "permanent", "常設"), ("平時", "normal", "常時"), ("暴雨", "storm", "豪雨時"), ("地震", "seismic", "地震時"),
        }.OrderByDescending(p => p.Item1.Length).ToArray();

        /// <summary>
        /// Matches one quoted span, including its quote marks: either a corner-bracket pair 「…」 or
        /// a curly double-quote pair “…”. Each span ends at the first closing mark, and an opening
        /// mark with no closing mark is not matched. Its text is then treated like the rest of the
        /// sentence. Both quote styles are needed because the English templates in Patterns
        /// re-quote the user name with curly quotes, while the Japanese templates keep corner
        /// brackets.
        /// </summary>
        private static readonly Regex UserNameQuote = new(@"「[^」]*」|“[^”]*”");

        /// <summary>ViewModel 的判定敘述字串 → 目前語言。
        /// ① 整句命中 `Exact` → 直接輸出；② 含數字的句子 → 依 `Patterns` 改寫；
        /// ③ 引號「…」內的使用者字串先以占位符保護；④ 其餘詞語依 `Phrases` 逐一替換，最後還原占位符。</summary>
        public static string Tr(string zh)
        {
            // Null and empty input, and every input while the UI is Chinese, leave here. The `??
            // ""` turns a null into an empty string, so a caller never receives null even in
            // Chinese mode. An empty string comes back as it is.
            if (string.IsNullOrEmpty(zh) || UiI18n.IsZh) return zh ?? "";
            // The language is read once for the whole call. Every later branch picks the English
            // text when this is true and the Japanese text otherwise, so any non-Chinese,
            // non-English setting is rendered in Japanese.
            bool en = UiI18n.IsEn;

            // ① 整句命中
            if (Exact.TryGetValue(zh, out var exactText))
                return en ? exactText.En : exactText.Ja;

            // ② 含數字的整句規則，取第一個命中者
            string val = zh;
            // The patterns are tried in declared order, and only the first success is applied.
            // Each one is anchored with ^ and $, so only a complete sentence qualifies, never a
            // fragment. When none matches, val is still the original Chinese and goes straight to
            // the quote-protection and term-substitution steps. Those steps translate whatever
            // known terms it contains.
            foreach (var (rx, pEn, pJa) in Patterns)
            {
                // The match runs on the untouched input. Because of the break below, no earlier
                // rewrite can feed into a later pattern.
                var m = rx.Match(zh);
                // This skips to the next pattern when the current one does not match.
                if (!m.Success) continue;
                // Result expands the $1, $2 and $3 group references in the chosen template, so the
                // captured numbers are copied verbatim, sign and decimal point included. Example:
                // "計量數量增減 -12.5%，未超過 ±20%：…" gives $1 = "-12.5" and $2 = "20", producing "Quantity
                // changed by -12.5%, within ±20%: …". For the added and removed facility patterns,
                // $1 is still the Chinese facility kind. That word is translated later by the
                // Phrases step.
                val = m.Result(en ? pEn : pJa);
                // Stopping here keeps a sentence from being rewritten twice when two patterns
                // could both fit it.
                break;
            }

            // ③ 使用者字串（引號內）先換成占位符，避免其中的詞語被翻掉
            var kept = new List<string>();
            val = UserNameQuote.Replace(val, m =>
            {
                // The list position of each stored span equals the number written into its
                // placeholder. The restore loop depends on this to put every span back in the
                // right place. The stored value includes the quote marks, so they come back too.
                kept.Add(m.Value);
                return "\u0001" + (kept.Count - 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\u0002";
            });

            // ④ 其餘詞語逐一替換（長詞優先）
            foreach (var (zhPhrase, enPhrase, jaPhrase) in Phrases)
            {
                // Phrases was sorted by descending Chinese length when it was built, and that sort
                // is stable, so keys of equal length keep their listed order. Longer keys are
                // replaced first. Example: in "擋土牆高度 H", the seven-character key turns the whole
                // term into "Retaining wall height H". If the three-character "擋土牆" ran first, the
                // result would be "Retaining wall高度 H", and the longer key would no longer match.
                // The Contains check skips Replace when the key is absent, and Replace changes
                // every occurrence of a key that is present.
                if (val.Contains(zhPhrase, StringComparison.Ordinal))
                    val = val.Replace(zhPhrase, en ? enPhrase : jaPhrase, StringComparison.Ordinal);
            }

            // The placeholders are restored by index, each with the exact span text recorded for
            // it, quote marks included. With no quoted spans the list is empty and this loop does
            // nothing.
            for (int i = 0; i < kept.Count; i++)
                val = val.Replace("\u0001" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\u0002", kept[i], StringComparison.Ordinal);
            // Text that no exact entry, pattern or phrase covered stays in Chinese inside the
            // result. Nothing is thrown for unknown input.
            return val;
        }

        /// <summary>結果表「單位」欄的單位字與固定欄值（如 項、排、組、（無））；
        /// 查不到時原文照用。</summary>
        public static string TrUnit(string unit)
        {
            // Null, empty and Chinese-mode input are handled the same way as in Tr: null becomes
            // an empty string, and everything else is returned as given.
            if (string.IsNullOrEmpty(unit) || UiI18n.IsZh) return unit ?? "";
            // Only the exact dictionary is consulted, with no patterns, no quote protection and no
            // term substitution, so only a whole value such as 排, 項 or （無） is translated. Example:
            // 排 becomes "rows" in English or 列 in Japanese. A unit symbol or other value with no
            // entry comes back unchanged. As in Tr, Japanese is chosen whenever the UI is not
            // English.
            return Exact.TryGetValue(unit, out var exactText) ? (UiI18n.IsEn ? exactText.En : exactText.Ja) : unit;
        }
    }
}
