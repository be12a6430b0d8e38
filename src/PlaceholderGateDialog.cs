/*
 * Holds the localized text for three areas: the checklist dialog that holds back export until
 * unconfirmed defaults and placeholder values are fixed or ticked, the trial-edition export
 * dialog, and the headers, footers and page numbers of the generated calculation report. The first
 * two classes pass Chinese, English and Japanese versions to UiI18n.Pick, which chooses among
 * them. DeliverableText does not use UiI18n. It chooses by a locale code passed by the caller,
 * which also covers two bilingual layouts. None of these classes keeps any state.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace HydroStudio
{
    /// <summary>
    /// Strings for the placeholder checklist dialog. Every member is an expression-bodied property
    /// or method, so each read calls UiI18n.Pick again and no translated text is cached in this
    /// class.
    /// </summary>
    internal static class PlaceholderGateText
    {
        /// <summary>
        /// The argument order is always Chinese, English, Japanese. Every member below passes its
        /// translations in that order, so swapping two arguments shows the wrong language without
        /// any error.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);
        public static string WindowTitle => P("⚠️ 簽證前未確認預設值／合成佔位值檢核清單", "⚠️ Unconfirmed defaults and placeholder values — pre-certification checklist", "⚠️ 技師認証前の未確認初期値・仮置き値チェックリスト");
        /// <summary>
        /// The count and action are joined into the sentence in all three languages. For example,
        /// count 3 and action "export" give the English text "⚠️ 3 unconfirmed placeholder value(s)
        /// or default model parameter(s) found (about to run: export)".
        /// </summary>
        public static string Header(int count, string action) => P(
            "⚠️ 偵測到 " + count + " 項未確認之合成佔位值或預設模型參數（準備執行：" + action + "）",
            "⚠️ " + count + " unconfirmed placeholder value(s) or default model parameter(s) found (about to run: " + action + ")",
            "⚠️ 未確認の仮置き値または既定モデルパラメータが " + count + " 件見つかりました（実行予定：" + action + "）");
        public static string Intro => P(
            "為避免單項工具轉入之合成佔位值或經驗預設曲線誤入正式技師簽證計算書導致審查退件，請點擊「🎯 跳轉修改」回填工址實測值，或由簽證／設計人員逐項核實打勾確認後方可放行匯出。",
            "To keep synthetic placeholders carried over from quick calculators, or empirical default curves, out of a certified calculation report (where they would get it returned at review), click “🎯 Jump to field” to enter measured site values, or have the certifying or design engineer verify and tick every item before the export is allowed.",
            "単項目ツールから持ち込んだ仮置き値や経験的な既定曲線が正式な技師認証計算書に混入し、審査で差し戻されるのを防ぐため、「🎯 該当欄へ移動して修正」で現地の実測値を入力するか、認証・設計担当者が全項目を確認してチェックしてから出力してください。");
        public static string BackButton => P("先返回修改參數 (Esc)", "Back to edit parameters (Esc)", "戻ってパラメータを修正 (Esc)");
        public static string ConfirmButton => P("✓ 本人已逐項核實確認，放行匯出", "✓ I have verified every item — allow export", "✓ 全項目を確認しました — 出力を許可");
        public static string JumpButton => P("🎯 跳轉至該欄位修改", "🎯 Jump to field", "🎯 該当欄へ移動して修正");
        public static string LineSuffix(int line) => P("  （第 " + line + " 列）", "  (line " + line + ")", "  （" + line + " 行目）");
        public static string CurrentValue(string value) => P("目前值：" + value, "Current value: " + value, "現在値：" + value);
        public static string ItemCheck => P("本人已核實確認此參數數值與假設確實適用本工程案件，同意納入計算書輸出", "I have verified that this parameter value and its assumptions apply to this project, and I agree to include it in the calculation report", "このパラメータの値と前提条件が本工事案件に適用できることを確認し、計算書への出力に同意します");
        /// <summary>
        /// This and Progress both take the ticked and total counts. This one says that everything
        /// is verified, and Progress says that every item still has to be ticked. For example,
        /// Progress(2, 5) gives "Verified 2 / 5 (every item must be ticked before the export is
        /// allowed)".
        /// </summary>
        public static string AllConfirmed(int done, int total) => P(
            "✓ 已全數核實確認（" + done + " / " + total + " 項），可點擊右側放行匯出。",
            "✓ All items verified (" + done + " / " + total + "); use the button on the right to allow the export.",
            "✓ 全項目を確認しました（" + done + " / " + total + " 件）。右のボタンで出力を許可できます。");
        public static string Progress(int done, int total) => P(
            "已勾選確認 " + done + " / " + total + " 項（須全部逐項打勾確認後方可放行匯出）",
            "Verified " + done + " / " + total + " (every item must be ticked before the export is allowed)",
            "確認済み " + done + " / " + total + " 件（全項目にチェックを付けると出力を許可できます）");

        // gate item (category tag + human-readable explanation of the risk)
        public static string CatPlaceholderTag => P("佔位標記", "Placeholder tag", "仮置きタグ");
        /// <summary>
        /// Category labels for checklist items. They are shown next to the risk explanations that
        /// follow.
        /// </summary>
        public static string CatRainfall => P("水文雨量", "Hydrology & rainfall", "水文・降雨");
        public static string CatChannelLining => P("渠道襯砌", "Channel lining", "水路ライニング");
        public static string CatUnsaturated => P("非飽和滲流", "Unsaturated seepage", "不飽和浸透");
        /// <summary>
        /// This is the general reason text for a value that a quick tool or wizard filled in
        /// automatically. Unlike the risk texts below, it names no specific parameter.
        /// </summary>
        public static string ReasonDefault => P(
            "由單項速算工具或精靈自動補齊之合成佔位預設值，送審簽證前請依工址實測條件核實。",
            "A synthetic placeholder default filled in automatically by a quick calculator or wizard. Verify it against measured site conditions before submission and certification.",
            "単項目計算ツールまたはウィザードが自動で補った仮置きの初期値です。審査提出・技師認証の前に、現地の実測条件で確認してください。");
        public static string ValSyntheticSection => P("合成佔位區段", "Synthetic placeholder section", "仮置きセクション");
        /// <summary>
        /// This and RiskRainfall2500Json are two wordings of the same 2500 mm rainfall warning.
        /// Only the Json variant mentions sediment yield drafts and weather stations, so an edit to
        /// the threshold wording has to be made in both.
        /// </summary>
        public static string RiskRainfall2500Text => P(
            "年平均雨量目前為通用合成預設值 2500 mm，請依工址鄰近雨量站歷年實測年雨量核實。",
            "Mean annual rainfall is still the generic synthetic default of 2500 mm. Verify it against the long-term measured annual rainfall of a rain gauge station near the site.",
            "年平均降水量は汎用の仮置き初期値 2500 mm のままです。現地近傍の雨量観測所の実測年降水量で確認してください。");
        /// <summary>
        /// A short label shown as the value of an item. The explanation that goes with it is
        /// RiskTrialStationText or RiskTrialStationJson.
        /// </summary>
        public static string ValTrialStation => P("【試用合成非真實測站】", "[Synthetic trial station, not a real gauge]", "【評価版の合成値・実在しない観測所】");
        public static string RiskTrialStationText => P(
            "目前採用試用評估合成非真實測站雨量參數，嚴禁直接用於正式技師簽證送審。",
            "The rainfall parameters come from a synthetic trial station that does not exist. Never use them directly in a certified (PE) submission.",
            "評価版の合成（実在しない観測所）の降雨パラメータを使用しています。正式な技師認証・審査提出には使用しないでください。");
        public static string RiskRainfall2500Json => P(
            "年平均雨量仍為通用合成預設值 2500 mm（常見於水保泥砂生產估算初稿），請依工址鄰近氣象／雨量站歷年統計資料核實。",
            "Mean annual rainfall is still the generic synthetic default of 2500 mm (common in first drafts of SWC sediment yield estimates). Verify it against long-term statistics from a weather or rain gauge station near the site.",
            "年平均降水量は汎用の仮置き初期値 2500 mm のままです（水土保持の土砂生産量推定の初稿でよく見られます）。現地近傍の気象・雨量観測所の長期統計で確認してください。");
        public static string RiskTrialStationJson => P(
            "目前引用「試用合成非真實測站」雨量係數，僅供軟體視窗功能體驗，正式送審簽證前請改選真實雨量測站或核實 Horner IDF 參數。",
            "The rainfall coefficients come from a “synthetic trial station that does not exist” and are only for trying out the software. Before a certified submission, choose a real rain gauge station or verify the Horner IDF parameters.",
            "「評価版の合成（実在しない観測所）」の降雨係数を引用しています。ソフトウェアの機能確認用です。正式な審査提出・技師認証の前に、実在する雨量観測所を選ぶか Horner IDF パラメータを確認してください。");
        /// <summary>
        /// The value label used when the intensity coefficients are present but no station is
        /// named. RiskNoStation gives the explanation.
        /// </summary>
        public static string ValNoStation => P("（未註明雨量站名／代碼）", "(rain gauge station name/code not given)", "（雨量観測所の名称・コード未記入）");
        public static string RiskNoStation => P(
            "已填寫降雨強度公式係數 (a, b, c) 但未註明代表雨量測站名稱或統計年限依據，審查時易遭要求補件說明來源。",
            "Rainfall intensity formula coefficients (a, b, c) are filled in, but the representative rain gauge station or record period is not stated; reviewers are likely to ask for the source.",
            "降雨強度式の係数 (a, b, c) は入力されていますが、代表雨量観測所の名称や統計期間の根拠が記載されていません。審査で出典の説明を求められやすくなります。");
        /// <summary>
        /// The "0.000" format always shows three decimals and uses the current culture's decimal
        /// separator. For example, n = 0.02 gives "n = 0.020 (lining basis not given)", and a
        /// comma-decimal culture would show "0,020".
        /// </summary>
        public static string ValManningNoLining(double n) => P(
            "n = " + n.ToString("0.000") + "（未填襯砌依據）",
            "n = " + n.ToString("0.000") + " (lining basis not given)",
            "n = " + n.ToString("0.000") + "（ライニングの根拠未記入）");
        public static string RiskManningLining => P(
            "排水溝採用預設混凝土曼寧粗糙係數但未填註襯砌工法／表面狀況依據（如場鑄混凝土、預鑄溝或砌石），請確認與設計圖說一致。",
            "The drainage ditch uses the default concrete Manning roughness coefficient, but the lining method or surface condition (e.g., cast-in-place concrete, precast channel or masonry) is not given. Confirm that it matches the design drawings.",
            "排水路にコンクリートの既定マニング粗度係数を使用していますが、ライニング工法・表面状態の根拠（現場打ちコンクリート、プレキャスト側溝、石積みなど）が記入されていません。設計図書と一致するか確認してください。");
        /// <summary>
        /// The value label for the default soil-water curve. RiskUnsat names the confirmed = true
        /// marker that is still missing.
        /// </summary>
        public static string ValDefaultUnsatCurve => P("預設經驗質地曲線 (UnsatCurve)", "Default empirical texture curve (UnsatCurve)", "既定の経験的土質曲線 (UnsatCurve)");
        public static string RiskUnsat => P(
            "非飽和滲流／降雨入滲分析採用預設質地經驗特徵曲線（SWCC／滲透函數），尚未標註室內試驗確認（confirmed = true），請技師確認是否適用本案地層。",
            "The unsaturated seepage / rainfall infiltration analysis uses default empirical texture curves (SWCC / permeability function) that are not yet marked as confirmed by laboratory tests (confirmed = true). The engineer should confirm that they suit the site strata.",
            "不飽和浸透・降雨浸透解析に既定の経験的土質特性曲線（SWCC／透水係数関数）を使用していますが、室内試験による確認（confirmed = true）が記入されていません。本案件の地層に適用できるか技師が確認してください。");
    }

    /// <summary>
    /// Strings for the dialog shown when a trial edition exports. They use the same three-language
    /// choice through UiI18n.Pick as PlaceholderGateText.
    /// </summary>
    internal static class TrialExportText
    {
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);
        public static string WindowTitle => P("HyGeoWorks 試用評估版 — 內部呈核驗算與授權啟用選項", "HyGeoWorks trial edition — internal approval samples and license options", "HyGeoWorks 評価版 — 社内稟議用の検算資料とライセンス案内");
        public static string Headline => P(
            "正式無浮水印簽證交付檔需啟用授權 — 但您可立即免費輸出呈核評估包！",
            "Unwatermarked certified deliverables need a license — but you can export the evaluation packs now, free of charge.",
            "透かしのない正式な成果品の出力にはライセンスが必要です — ただし評価パッケージは今すぐ無料で出力できます。");
        /// <summary>
        /// The project title is placed inside quotation marks and the check count is inserted as a
        /// number. For example, ("Dam A", 12) gives "“Dam A” has completed 12 regulatory checks…".
        /// A null title joins as an empty string.
        /// </summary>
        public static string Intro(string projectTitle, int checks) => P(
            "本案「" + projectTitle + "」已完成 " + checks + " 項法規檢核。為協助您向主管／老闆展示本案實測逐步代入驗算成果並順利完成請購核決，以下兩項輸出於試用版完全免費開放：",
            "“" + projectTitle + "” has completed " + checks + " regulatory checks. To help you show your manager the transparent calculation results for this project and get the purchase approved, the trial edition offers these two exports free of charge:",
            "案件「" + projectTitle + "」は " + checks + " 項目の法令照査を完了しています。本案件の透明な検算結果を上司に示して購入承認を得られるよう、評価版でも次の 2 種類の出力を無料でご利用いただけます：");
        public static string LaterButton => P("稍後再說 (Esc)", "Not now (Esc)", "後で (Esc)");
        public static string LicenseButton => P("🔑 輸入授權碼 ／ 檢視方案資訊…", "🔑 Enter license key / view plans…", "🔑 ライセンスキーの入力／プランの確認…");
        public static string ProcButton => P("📑 立即匯出採購呈核包…", "📑 Export procurement pack…", "📑 稟議パッケージを出力…");
        public static string Card1Title => P("1. 一鍵輸出「內部採購呈核評估簡報包」（向老闆／主管請購必備）", "1. Export the internal procurement evaluation pack (what you need to request the purchase from your manager)", "1. 社内稟議用の評価パッケージを一括出力（上司への購入申請に）");
        public static string Card1Body => P(
            "自動產出：① 帶全頁試用評估浮水印與遮罩之本案計算摘要預覽樣張 ＋ ②《導入效益與請購呈核說帖》（跨境標準化軟體直營免外加台灣營業稅、全科旗艦永久買斷實付總價新台幣 95,000 元整低於十萬元機關小額採購免上網公告紅線、系統自動開立統編正式商業帳單 Commercial Invoice、短期通行證 100% 全額折抵公式與簽核欄）。",
            "Generates: ① a calculation summary preview of this project with a full-page trial watermark and masking, and ② the adoption benefits and purchase approval memo (standard cross-border software sold directly with no added Taiwan business tax; the all-discipline flagship perpetual license at NT$ 95,000 in total, below the NT$ 100,000 small-procurement threshold that requires public posting; an official Commercial Invoice issued automatically with the buyer's tax ID; the 100% credit formula for short-term passes; and an approval sign-off block).",
            "自動生成：① 全ページに評価版の透かしとマスクを付けた本案件の計算概要プレビュー ＋ ②「導入効果・購入稟議説明書」（越境標準ソフトウェアの直販で台湾の営業税の上乗せなし、全分野フラッグシップ永久ライセンスの支払総額 NT$ 95,000 は機関の少額調達で公告不要となる 10 万台湾ドル未満、買い手の統一編号入りの正式な Commercial Invoice を自動発行、短期パスの 100% 充当計算式と承認欄）。");
        public static string Card2Title => P("2. 一鍵匯出「免安裝單頁三維淹水／邊坡／地形互動展示檔 (.html)」", "2. Export a no-install single-file 3D flood/slope/terrain interactive page (.html)", "2. インストール不要の単一ファイル 3D 浸水・斜面・地形インタラクティブ展示 (.html) を出力");
        public static string Card2Body => P(
            "零外部依賴單一網頁檔，支援手機雙指與電腦滑鼠 3D 旋轉縮放、拖動退水時間軸與點擊查詢水深高程探針，可直接展示給主管或業主體驗數位交付亮點。",
            "A single web page with no external dependencies: rotate and zoom in 3D with two fingers on a phone or with a mouse, drag the flood recession timeline, and click to probe water depth and elevation — ready to show your manager or client what digital delivery looks like.",
            "外部依存のない単一の Web ページです。スマートフォンの 2 本指操作や PC のマウスで 3D 回転・拡大縮小、退水タイムラインのドラッグ、クリックによる水深・標高の確認ができ、上司や発注者にデジタル納品の魅力をそのまま見せられます。");
    }

    /// <summary>
    /// Report text whose language comes from a locale argument instead of the UI setting. So the
    /// language of a generated document can differ from the language of the application's windows.
    /// </summary>
    internal static class DeliverableText
    {
        /// <summary>
        /// The locale is matched exactly against four codes, and the match is case-sensitive. Any
        /// other value, including null, "EN_US" or an empty string, falls through to the Chinese
        /// text. The bilingual variants put Chinese first, then a slash, then the other language.
        /// </summary>
        private static string ByLocale(string locale, string zh, string en, string ja, string bilingualEn, string bilingualJa) => locale switch {
            "en_us" => en,
            "ja_jp" => ja,
            "bilingual_en" => bilingualEn,
            "bilingual_ja" => bilingualJa,
            _ => zh
        };
        public static string ReportTitle(string locale) => ByLocale(locale, "HyGeoWorks 工程計算書", "HyGeoWorks Engineering Calculation Report", "HyGeoWorks 設計計算書", "HyGeoWorks 工程計算書 / Engineering Calculation Report", "HyGeoWorks 工程計算書 / 設計計算書");
        public static string ReportTitleFor(string locale, string project) => ByLocale(locale, "HyGeoWorks 工程計算書 — " + project, "HyGeoWorks Engineering Calculation Report — " + project, "HyGeoWorks 設計計算書 — " + project, "HyGeoWorks 工程計算書 / Engineering Calculation Report — " + project, "HyGeoWorks 工程計算書 / 設計計算書 — " + project);
        /// <summary>
        /// The date is inserted exactly as the caller passes it, and no formatting happens here. In
        /// the bilingual forms the "Printed" label is itself bilingual.
        /// </summary>
        public static string FooterDefault(string locale, string date) => ByLocale(locale, "HyGeoWorks 水利・水保・大地整合計算（列印日期：" + date + "）", "HyGeoWorks integrated hydraulic, SWC and geotechnical calculation (printed " + date + ")", "HyGeoWorks 水理・水土保持・地盤統合計算（印刷日：" + date + "）", "HyGeoWorks 水利・水保・大地整合計算 / Integrated hydraulic, SWC and geotechnical calculation（列印日期 / Printed：" + date + "）", "HyGeoWorks 水利・水保・大地整合計算 / 水理・水土保持・地盤統合計算（列印日期 / 印刷日：" + date + "）");
        /// <summary>
        /// The result begins with a space so that it can be appended directly after a footer such
        /// as FooterDefault. It marks the output as a trial sample in the chosen language.
        /// </summary>
        public static string TrialFooterSuffix(string locale) => ByLocale(locale, " ［試用評估樣張 — 非供技師簽證送審］", " [Trial evaluation sample — not for PE certification or submission]", " ［評価版見本 — 技師認証・審査提出には使用不可］", " ［試用評估樣張 — 非供技師簽證送審 / Trial evaluation sample — not for certification］", " ［試用評估樣張 — 非供技師簽證送審 / 評価版見本 — 認証・提出不可］");
        /// <summary>
        /// The prefix is put in front of every form. When the total is null, the page is treated as
        /// part of a continued sequence and the total is left out.
        /// </summary>
        public static string PageNumber(string locale, string prefix, int page, int? totalOrNullWhenContinued)
        {
            // Each tuple holds the text before the page number, between the page and the total,
            // and after the total. The default tuple is the Chinese one, so unknown locales behave
            // as they do in ByLocale.
            var trio = locale switch {
                "en_us" => ("Page ", " of ", ""),
                "ja_jp" => ("", " / ", " ページ"),
                "bilingual_en" => ("第 / Page ", " 頁，共 / of ", " 頁"),
                "bilingual_ja" => ("第 ", " 頁 / ", " ページ"),
                _ => ("第 ", " 頁，共 ", " 頁")
            };
            // The pattern unwraps the nullable total. For example, en_us with page 3 and total 10
            // gives "Page 3 of 10", and the default Chinese form gives "第 3 頁，共 10 頁".
            if (totalOrNullWhenContinued is { } t) { return prefix + trio.Item1 + page + trio.Item2 + t + trio.Item3; }
            // Without a total, the four named locales keep only the first part and the page. For
            // page 3, ja_jp gives just "3", bilingual_ja gives "第 3" and bilingual_en gives "第 /
            // Page 3". Every other locale gets the fixed Chinese form "第 3 頁".
            return locale is "en_us" or "ja_jp" or "bilingual_en" or "bilingual_ja" ? prefix + trio.Item1 + page : prefix + $"第 {page} 頁";
        }
    }
}
