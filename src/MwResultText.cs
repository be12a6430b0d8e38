/*
 * Builds every piece of user-facing text for the results views: page titles, summary cards, chart
 * legends and hover lines, map and section editing status messages, report window lines, export
 * format labels and animation clocks. Each member builds a Traditional Chinese, an English and a
 * Japanese string and hands all three to P, which returns the one for the current UI language.
 * Numeric values are formatted inside the interpolations with fixed patterns, and domain terms
 * such as case, stage or kind names pass through CoreText.En or CoreText.Ja for the English and
 * Japanese variants. The class holds no mutable state, so members can be called in any order and
 * from any view. Several builders return fragments that begin with a newline, a comma or a leading
 * space so callers can append them to another line.
 */
using System.Linq;

namespace HydroStudio
{
    /// <summary>
    /// Shared UI strings for the results page, each given in Chinese,
    /// English and Japanese and picked by the current UI language.
    /// </summary>
    internal static class MwResultText
    {
        /// <summary>
        /// Holds the Traditional Chinese title of the building foundation design code; the 7.4.4
        /// overall-stability strings below spell the title out inline.
        /// </summary>
        private const string FoundationCodeName = "建築物基礎構造設計規範";
        /// <summary>
        /// Picks one of three strings via UiI18n.Pick in zh, en, ja order. C# evaluates all three
        /// arguments before the call, so each interpolation and CoreText lookup runs in every
        /// language, not only in the one returned.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        /// <summary>
        /// The [Compliant | Non-compliant] tag every code check line ends with.
        /// </summary>
        public static string VerdictOk => P("符合", "Pass", "適合");
        /// <summary>
        /// The failing counterpart of VerdictOk; the check counts and check-statistics strings use
        /// the same words so the tags and the tallies match.
        /// </summary>
        public static string VerdictNg => P("不符合", "Fail", "不適合");

        /// <summary>
        /// Informational lines carry no compliance judgement.
        /// </summary>
        public static string VerdictRef => P("參考", "Info", "参考");

        /// <summary>
        /// Maps a boolean check result to the localized tag, for example Verdict(false) gives
        /// "Fail" in English and "不符合" in Chinese.
        /// </summary>
        public static string Verdict(bool pass) => pass ? VerdictOk : VerdictNg;

        /// <summary>
        /// Page indexes 0 to 7 map to the result pages in tab order. Any other index, including
        /// negative ones, yields an empty string, not an exception, so out-of-range callers get a
        /// blank title.
        /// </summary>
        public static string PageTitle(int page) => page switch
        {
            0 => P("總覽", "Overview", "概要"),
            1 => P("歷線", "Hydrograph", "ハイドロ"),
            2 => P("平面地圖", "Plan Map", "平面マップ"),
            3 => P("剖面圖", "2D Section", "2D 断面図"),
            4 => P("三維場景", "3D Scene", "3D シーン"),
            5 => P("檢核", "Checks", "基準照査"),
            6 => P("方案比較", "Scenarios", "ケース比較"),
            7 => P("計算書預覽", "Report", "計算書"),
            _ => "",
        };

        /// <summary>
        /// Wraps the page title in curly double quotes for English and in corner brackets for
        /// Chinese and Japanese. The title is inserted verbatim, so pass an already localized
        /// PageTitle result.
        /// </summary>
        public static string KpiTip(string pageTitle)
            => P($"點選前往「{pageTitle}」頁",
                 $"Click to go to the \u201c{pageTitle}\u201d page",
                 $"クリックで「{pageTitle}」ページへ移動");

        /// <summary>
        /// Lists the per-slice force symbols (W, u·l, N′, S, interslice and support forces) in the
        /// same order in all three languages. The English and Japanese texts are split with + only
        /// to keep the source lines short.
        /// </summary>
        public static string SliceInfoDefault
            => P("移動滑鼠至控制滑動面上之切片，可查詢逐片之力（W、u·l、N′、S、層間力、支撐力）。",
                 "Move the mouse over a slice on the governing slip surface to see the "
                 + "forces on each slice (W, u·l, N′, S, interslice and support forces).",
                 "支配すべり面上のスライスにマウスを合わせると、スライスごとの力"
                 + "（W、u·l、N′、S、スライス間力、補強材の抵抗力）を確認できます。");

        /// <summary>
        /// The page name is quoted as given. The pin glyph appears in all three variants so the
        /// instruction still points at the same button whichever language is active.
        /// </summary>
        public static string SplitPageDetached(string page)
            => P($"「{page}」目前已在雙螢幕獨立浮動視窗開啟（可於浮動視窗右上角按「📌 歸位主視窗」收回）",
                 $"\u201c{page}\u201d is currently open in a separate floating window on the "
                 + "second screen (use the 📌 button at the top right of the floating window to dock it back)",
                 $"「{page}」は現在、デュアルモニター用の独立したフローティングウィンドウで"
                 + "開いています（フローティングウィンドウ右上の 📌 ボタンでメインウィンドウに戻せます）");

        // ------------------------------------------------------
        // Slope checks
        // ------------------------------------------------------
        public static string SlopeGoverningHead(string kind, string method, double fs)
            => P($"控制：{kind}（{method}）特徵值 FS = {fs:0.000}",
                 $"Governing: {CoreText.En(kind)} ({CoreText.En(method)}) characteristic FS = {fs:0.000}",
                 $"支配ケース：{CoreText.Ja(kind)}（{CoreText.Ja(method)}）特性値 FS = {fs:0.000}");

        /// <summary>
        /// Builds one design limit-state output including the FSd values.
        /// </summary>
        public static string SlopeDesignCombos(string system,
            System.Collections.Generic.IEnumerable<(string Name, double Value,
                double Threshold)> items, bool pass)
        {
            string tw = $"\n{system}：" + string.Join("；",
                items.Select(x => $"{x.Name} FSd = {x.Value:0.000}（≥ {x.Threshold:0.0#}）"))
                + $"\u3000{Verdict(pass)}";
            // The English line maps the system and each item name through CoreText.En and uses
            // ASCII punctuation with two spaces before the verdict. items is enumerated again
            // here, so it must be a sequence that can be read more than once.
            string en = $"\n{CoreText.En(system)}: " + string.Join("; ", items.Select(x =>
                $"{CoreText.En(x.Name)} FSd = {x.Value:0.000} (≥ {x.Threshold:0.0#})"))
                + $"  {Verdict(pass)}";
            // The Japanese line reuses the Chinese full-width punctuation and maps the names
            // through CoreText.Ja. This is the third pass over items.
            string ja = $"\n{CoreText.Ja(system)}：" + string.Join("；", items.Select(x =>
                $"{CoreText.Ja(x.Name)} FSd = {x.Value:0.000}（≥ {x.Threshold:0.0#}）"))
                + $"\u3000{Verdict(pass)}";
            // All three lines are fully built before P selects one. A threshold formatted with
            // "0.0#" shows 2 as "2.0" and 1.25 as "1.25".
            return P(tw, en, ja);
        }

        /// <summary>
        /// Appends the <paramref name="required"/> minimum, the verdict and the
        /// code <paramref name="basis"/> to a slope check line.
        /// </summary>
        public static string SlopeRequiredWithBasis(double required, bool pass,
            string system, string basis, bool fallbackTw)
        {
            string b = $"，規定 ≥ {required:0.0#}\u3000{Verdict(pass)}\n"
                + (fallbackTw ? system + "：" + basis : system + "（" + basis + "）");
            // English maps both system and basis through CoreText.En in either layout and
            // separates the verdict with two ASCII spaces.
            string e = $", required ≥ {required:0.0#}  {Verdict(pass)}\n"
                + (fallbackTw ? CoreText.En(system) + ": " + CoreText.En(basis)
                              : CoreText.En(system) + " (" + CoreText.En(basis) + ")");
            // The Japanese line inserts system and basis exactly as given, with no CoreText.Ja
            // mapping, and uses the same full-width separators as the Chinese line.
            string j = $"、規定値 ≥ {required:0.0#}\u3000{Verdict(pass)}\n"
                + (fallbackTw ? system + "：" + basis : system + "（" + basis + "）");
            // Like every builder here, all three variants are computed and P returns one.
            return P(b, e, j);
        }

        /// <summary>
        /// The engineer's name is appended unchanged in every language.
        /// </summary>
        public static string Engineer(string name)
            => P("承辦技師：" + name, "Engineer in charge: " + name, "担当技師：" + name);

        // ------------------------------------------------------
        // BuildKpiCards
        // ------------------------------------------------------
        public static string KpiOutflowPeak
            => P("排水出流洪峰（第十二點）", "Peak outflow (Item 12)", "放流ピーク流量（第十二点）");

        /// <summary>
        /// The pre-development peak uses three decimals. The fixed wording says that the 2-, 5- and
        /// 10-year events are all checked, while only the 10-year post-detention value is the
        /// headline.
        /// </summary>
        public static string KpiOutflowPeakSub(double prePeak)
            => P($"10 年滯洪後；開發前 {prePeak:0.000} cms（2、5、10 年皆檢核）",
                 $"10-yr after detention; pre-development {prePeak:0.000} cms "
                 + "(2-, 5- and 10-yr all checked)",
                 $"10 年・調整池通過後；開発前 {prePeak:0.000} cms（2・5・10 年すべて照査）");

        /// <summary>
        /// Card heading for the detention volume item; KpiDetentionVolumeSub supplies the line
        /// below it.
        /// </summary>
        public static string KpiDetentionVolume
            => P("滯洪體積（第十三點）", "Detention volume (Item 13)", "調整容量（第十三点）");

        /// <summary>
        /// The bracketed breakdown of total capacity minus initial storage appears only when
        /// initial &gt; 0, and the overtopping note only when overtopped is true. Example in
        /// English: initial 500, capacity 12000, used10 8000, factor 1.2, not overtopped gives
        /// "Available capacity (total 12,000 − initial storage 500); 10-yr use 8,000 m³, FS 1.20".
        /// The N0 group separator follows the current culture.
        /// </summary>
        public static string KpiDetentionVolumeSub(double initial, double capacity,
            double used10, double factor, bool overtopped)
            => P($"可用容量{(initial > 0 ? $"（總容量 {capacity:N0} − 初始蓄水 {initial:N0}）" : "")}；10 年使用 {used10:N0} m³、安全係數 {factor:0.00}{(overtopped ? "；10 年演算溢頂" : "")}",
                 $"Available capacity{(initial > 0 ? $" (total {capacity:N0} − initial storage {initial:N0})" : "")}; 10-yr use {used10:N0} m³, FS {factor:0.00}{(overtopped ? "; overtopped in the 10-yr routing" : "")}",
                 $"有効容量{(initial > 0 ? $"（総容量 {capacity:N0} − 初期貯留 {initial:N0}）" : "")}；10 年使用 {used10:N0} m³、安全率 {factor:0.00}{(overtopped ? "；10 年の洪水追跡で越流" : "")}");

        /// <summary>
        /// Card heading for orifice sizing; KpiOrificeSub names the outlet and the governing return
        /// period.
        /// </summary>
        public static string KpiOrifice
            => P("孔口反算", "Orifice sizing", "オリフィス逆算");

        /// <summary>
        /// returnPeriod is a string, inserted as given, so callers choose its format. English adds
        /// "-yr governs" directly after it.
        /// </summary>
        public static string KpiOrificeSub(string outlet, string returnPeriod)
            => P($"{outlet}；{returnPeriod} 年控制",
                 $"{outlet}; {returnPeriod}-yr governs",
                 $"{outlet}；{returnPeriod} 年が支配");

        /// <summary>
        /// Card heading for the governing slope stability case.
        /// </summary>
        public static string KpiSlope
            => P("邊坡穩定（控制情況）", "Slope stability (governing case)", "斜面安定（支配ケース）");

        /// <summary>
        /// The slope name is never translated. Stage, case name and kind are kept as given in
        /// Chinese and mapped through CoreText in English and Japanese. minFs uses "0.0#", so 1.5
        /// prints "1.5" and 1.25 prints "1.25".
        /// </summary>
        public static string KpiSlopeSub(string name, string stage, string caseName,
            double minFs, string kind)
            => P($"{name}（{stage}／{caseName}）規定 ≥ {minFs:0.0#}；{kind}",
                 $"{name} ({CoreText.En(stage)}/{CoreText.En(caseName)}) required ≥ {minFs:0.0#}; {CoreText.En(kind)}",
                 $"{name}（{CoreText.Ja(stage)}／{CoreText.Ja(caseName)}）規定値 ≥ {minFs:0.0#}；{CoreText.Ja(kind)}");

        /// <summary>
        /// The same article range 84–87 appears in every language; the Japanese text also quotes
        /// the regulation title.
        /// </summary>
        public static string KpiDitch
            => P("排水溝（水保 84～87 條）", "Drainage ditches (SWC regs Art. 84–87)",
                 "排水路（『水土保持技術規範』第 84～87 条）");

        /// <summary>
        /// Shows passing items over total items, for example KpiDitchValue(5, 7) gives "5 / 7
        /// items".
        /// </summary>
        public static string KpiDitchValue(int ok, int total)
            => P($"{ok} / {total} 項", $"{ok} / {total} items", $"{ok} / {total} 項目");

        /// <summary>
        /// Names the three ditch criteria summarized by the ditch card: flow section, velocity and
        /// freeboard.
        /// </summary>
        public static string KpiDitchSub
            => P("通水斷面、流速、出水高", "Flow section, velocity, freeboard", "通水断面・流速・余裕高");

        /// <summary>
        /// Card heading for the catchment; the D8 label appears unchanged in all three languages.
        /// </summary>
        public static string KpiWatershed
            => P("集水區（DEM D8）", "Catchment (DEM D8)", "集水域（DEM D8）");

        /// <summary>
        /// The longest flow path is shown in whole metres with group separators and the elevation
        /// drop with one decimal, for example 1234.5 and 12.34 give "1,235 m" and "12.3 m".
        /// </summary>
        public static string KpiWatershedSub(double longestPath, double drop)
            => P($"最長流路 {longestPath:N0} m、高差 {drop:0.0} m",
                 $"Longest flow path {longestPath:N0} m, drop {drop:0.0} m",
                 $"最長流路 {longestPath:N0} m、高低差 {drop:0.0} m");

        /// <summary>
        /// Card heading for grading cut and fill.
        /// </summary>
        public static string KpiCutFill
            => P("整地挖填方", "Grading cut/fill", "整地の切土・盛土");

        /// <summary>
        /// The three-section format prints a sign on both sides: 1234.6 gives "+1,235", -50 gives
        /// "-50" and 0 gives "0". A small value such as 0.3, which rounds to zero, also falls to
        /// the third section and prints "0".
        /// </summary>
        public static string KpiCutFillSub(double net)
            => P($"挖方／填方；差 {net:+#,0;-#,0;0} m³",
                 $"Cut / fill; net {net:+#,0;-#,0;0} m³",
                 $"切土／盛土；差 {net:+#,0;-#,0;0} m³");

        /// <summary>
        /// Renders a return period as a label, for example 10 gives "10-yr" in English and "10 年"
        /// in Chinese and Japanese.
        /// </summary>
        public static string FloodReturnPeriod(int years)
            => P($"{years} 年", $"{years}-yr", $"{years} 年");

        /// <summary>
        /// Label for a custom rainfall input, the counterpart of FloodReturnPeriod when no return
        /// period applies.
        /// </summary>
        public static string FloodCustomRain
            => P("自訂降雨", "custom rainfall", "任意降雨");

        /// <summary>
        /// rain is placed inside the brackets unchanged. With FloodReturnPeriod(10) as the
        /// argument, the English text reads "2D flood (10-yr) max. off-site depth".
        /// </summary>
        public static string KpiFloodDepth(string rain)
            => P($"二維淹水（{rain}）基地外最大水深",
                 $"2D flood ({rain}) max. off-site depth",
                 $"二次元氾濫（{rain}）敷地外最大浸水深");

        /// <summary>
        /// The pre-development depth uses two decimals. The case name is raw in Chinese and mapped
        /// in the other two languages.
        /// </summary>
        public static string KpiFloodDepthSub(string caseName, double preDepth)
            => P($"{caseName}；開發前 {preDepth:0.00} m",
                 $"{CoreText.En(caseName)}; pre-development {preDepth:0.00} m",
                 $"{CoreText.Ja(caseName)}；開発前 {preDepth:0.00} m");

        /// <summary>
        /// Card heading for the off-site flood depth increase.
        /// </summary>
        public static string KpiFloodIncrease
            => P("基地外淹水增加", "Off-site flood increase", "敷地外浸水深の増加");

        /// <summary>
        /// The tolerance prints without trailing zeros, so 2.0 gives "2" and 2.5 gives "2.5". The
        /// area above the tolerance uses grouped whole square metres.
        /// </summary>
        public static string KpiFloodIncreaseSub(string caseName, double toleranceCm, double areaM2)
            => P($"{caseName}；門檻 {toleranceCm:0.#} cm、逾門檻 {areaM2:N0} m²",
                 $"{CoreText.En(caseName)}; threshold {toleranceCm:0.#} cm, area above threshold {areaM2:N0} m²",
                 $"{CoreText.Ja(caseName)}；閾値 {toleranceCm:0.#} cm、閾値超過 {areaM2:N0} m²");

        /// <summary>
        /// Card heading for the check tally.
        /// </summary>
        public static string KpiCheckStats
            => P("檢核統計", "Check summary", "照査の集計");

        /// <summary>
        /// Uses the same pass and fail words as VerdictOk and VerdictNg so the card matches the
        /// tags on each check line.
        /// </summary>
        public static string KpiCheckStatsValue(int ok, int ng)
            => P($"{ok} 符合\u3000{ng} 不符合", $"{ok} pass  {ng} fail", $"{ok} 適合\u3000{ng} 不適合");

        /// <summary>
        /// Points to the checks page, where failed items are listed first; the page name in each
        /// variant matches the PageTitle(5) text.
        /// </summary>
        public static string KpiCheckStatsSub
            => P("詳見「檢核」頁；不符合者列於前",
                 "See the \u201cChecks\u201d page; failed items are listed first",
                 "詳細は「基準照査」ページ。不適合の項目を先に表示");

        /// <summary>
        /// Prefixes a free-text note with its topic; the note itself is not translated.
        /// </summary>
        public static string NoteOutflow(string note)
            => P($"出流管制：{note}", $"Runoff control: {note}", $"流出抑制：{note}");

        /// <summary>
        /// Terrain note prefix; Chinese and Japanese share the same label.
        /// </summary>
        public static string NoteTerrain(string note)
            => P($"地形：{note}", $"Terrain: {note}", $"地形：{note}");

        /// <summary>
        /// Prefix for a 2D flood note.
        /// </summary>
        public static string NoteFlood(string note)
            => P($"二維淹水：{note}", $"2D flood: {note}", $"二次元氾濫：{note}");

        /// <summary>
        /// Bracketed placeholder used when there are no notes.
        /// </summary>
        public static string NotesNone => P("（無）", "(none)", "（なし）");

        // ------------------------------------------------------
        // Calculation report window
        // ------------------------------------------------------
        public static string CheckSummary(int count)
            => P($"共 {count} 項", $"{count} items", $"計 {count} 項目");

        /// <summary>
        /// Watermark text for trial report images. The trailing mark after the last separator is
        /// identical in all three languages.
        /// </summary>
        public static string TrialWatermark
            => P("試用評估版 ‧ 非供簽證送審 ‧ DalleRen",
                 "Trial edition ‧ Not for certified submission ‧ DalleRen",
                 "評価版 ‧ 技師認証・審査提出には使用不可 ‧ DalleRen");

        /// <summary>
        /// dpi is rounded to a whole number, for example 1200, 800 and 300.4 give "1200×800 px, 300
        /// DPI".
        /// </summary>
        public static string CopyInfo(int width, int height, double dpi)
            => P($"{width}×{height} px，{dpi:0} DPI",
                 $"{width}×{height} px, {dpi:0} DPI",
                 $"{width}×{height} px、{dpi:0} DPI");

        /// <summary>
        /// The resolution is fixed at 96 DPI in the text, not taken from a parameter, and the trial
        /// preview note is added.
        /// </summary>
        public static string CopyInfoTrial(int width, int height)
            => P($"{width}×{height} px，96 DPI（試用評估浮水印預覽）",
                 $"{width}×{height} px, 96 DPI (trial watermark preview)",
                 $"{width}×{height} px、96 DPI（評価版の透かし入りプレビュー）");

        /// <summary>
        /// The error text is appended verbatim after the localized prefix.
        /// </summary>
        public static string ClipboardAccessFailed(string error)
            => P("無法存取剪貼簿：" + error,
                 "Cannot access the clipboard: " + error,
                 "クリップボードにアクセスできません：" + error);

        /// <summary>
        /// info, for example a CopyInfo string, goes inside the parentheses together with the
        /// white-background note.
        /// </summary>
        public static string ImageCopied(string info)
            => P("已複製報告圖（" + info + "，白底），可直接貼入 Word",
                 "Report image copied (" + info + ", white background); paste it directly into Word",
                 "報告用の図をコピーしました（" + info + "、白背景）。そのまま Word に貼り付けできます");

        /// <summary>
        /// Names the fixed 96 DPI of the trial image and the 300 DPI, watermark-free output
        /// available under a full license covering this field. info is placed inside the
        /// parentheses as given.
        /// </summary>
        public static string TrialImageCopied(string info)
            => P("已複製 96 DPI 試用評估浮水印預覽圖（" + info
                 + "）；啟用涵蓋本領域之正式授權後可輸出 300 DPI 純白底無浮水印報告圖。",
                 "Copied a 96 DPI trial watermark preview image (" + info
                 + "); activate a full license covering this field to output 300 DPI "
                 + "watermark-free report images on a pure white background.",
                 "96 DPI の評価版透かし入りプレビュー図をコピーしました（" + info
                 + "）。この分野を含む正式ライセンスを有効化すると、300 DPI・白背景・"
                 + "透かしなしの報告用図を出力できます。");

        // ------------------------------------------------------
        // UpdateSource — multi-series chart legends and hover lines
        // ------------------------------------------------------
        public static string SourceOutflow
            => P("出流管制歷線（依重現期距）",
                 "Runoff control hydrographs (by return period)",
                 "流出抑制ハイドログラフ（再現期間別）");

        /// <summary>
        /// The node id is inserted unchanged; the title covers all cases plotted together.
        /// </summary>
        public static string SourceNodeHead(string id)
            => P("排水網路節點 " + id + " 水頭（各情境）",
                 "Drainage network node " + id + " head (all cases)",
                 "排水ネットワーク ノード " + id + " の水頭（全ケース）");

        /// <summary>
        /// Conduit counterpart of SourceNodeHead; the id is inserted unchanged.
        /// </summary>
        public static string SourceLinkFlow(string id)
            => P("排水網路管渠 " + id + " 流量（各情境）",
                 "Drainage network conduit " + id + " flow (all cases)",
                 "排水ネットワーク 管路 " + id + " の流量（全ケース）");

        /// <summary>
        /// Source label for the detention pond 2D coupling series: release, overflow and stage.
        /// </summary>
        public static string SourcePond
            => P("滯洪池二維耦合（放流、溢流、水位）",
                 "Detention pond 2D coupling (release, overflow, stage)",
                 "調整池の二次元連成（放流・越流・水位）");

        /// <summary>
        /// Placeholder shown when the project has no runoff control calculation.
        /// </summary>
        public static string NoOutflowCalc
            => P("（專案無出流管制計算）",
                 "(this project has no runoff control calculation)",
                 "（このプロジェクトには流出抑制の計算がありません）");

        /// <summary>
        /// Series names follow the pattern "case | quantity". The separator is a full-width bar in
        /// Chinese and Japanese and " | " with spaces in English.
        /// </summary>
        public static string SeriesInflow(string caseName)
            => P(caseName + "｜入流", CoreText.En(caseName) + " | inflow", CoreText.Ja(caseName) + "｜流入");

        /// <summary>
        /// Legend name for the outlet structure release of one case.
        /// </summary>
        public static string SeriesOutletRelease(string caseName)
            => P(caseName + "｜出水工放流", CoreText.En(caseName) + " | outlet release",
                 CoreText.Ja(caseName) + "｜放流施設からの放流");

        /// <summary>
        /// The legend states the sign convention: positive rim overflow leaves the pond and
        /// negative overflow enters it.
        /// </summary>
        public static string SeriesRimOverflow(string caseName)
            => P(caseName + "｜池緣溢流（＋出、－入）", CoreText.En(caseName) + " | rim overflow (+ out, − in)",
                 CoreText.Ja(caseName) + "｜池縁越流（＋流出、－流入）");

        /// <summary>
        /// Legend for pond stage, with the metre unit in the name so the series reads correctly on
        /// a shared axis.
        /// </summary>
        public static string SeriesPondStage(string caseName)
            => P(caseName + "｜池水位 (m)", CoreText.En(caseName) + " | pond stage (m)",
                 CoreText.Ja(caseName) + "｜池水位 (m)");

        /// <summary>
        /// Short label for the inflow peak, Qp.
        /// </summary>
        public static string PeakInflow
            => P("入流 Qp", "Inflow Qp", "流入 Qp");

        /// <summary>
        /// Short label for the release peak, Qp.
        /// </summary>
        public static string PeakRelease
            => P("放流 Qp", "Release Qp", "放流 Qp");

        /// <summary>
        /// The peak release uses four decimals, the stage three, the overtopping volume one and the
        /// submerged time two. Example: peak 0.12345 gives "0.1235 cms".
        /// </summary>
        public static string PondInfo(string name, double peak, double maxStage,
            double overflowM3, double submergedHr)
            => P($"{name}：放流洪峰 {peak:0.0000} cms、最高水位 {maxStage:0.000} m、溢頂回地表 {overflowM3:0.0} m³、淹沒 {submergedHr:0.00} hr",
                 $"{name}: peak release {peak:0.0000} cms, max. stage {maxStage:0.000} m, overtopping back to ground {overflowM3:0.0} m³, submerged {submergedHr:0.00} hr",
                 $"{name}：放流ピーク {peak:0.0000} cms、最高水位 {maxStage:0.000} m、越流による地表への還流 {overflowM3:0.0} m³、冠水 {submergedHr:0.00} hr");

        /// <summary>
        /// Chart title for the pond coupling view.
        /// </summary>
        public static string PondChartTitle
            => P("滯洪池二維耦合", "Detention pond 2D coupling", "調整池の二次元連成");

        /// <summary>
        /// Flow axis label in cms, the unit used by the peak and release texts.
        /// </summary>
        public static string AxisFlow
            => P("流量 (cms)", "Flow (cms)", "流量 (cms)");

        /// <summary>
        /// Stage axis label in metres.
        /// </summary>
        public static string AxisStage
            => P("水位 (m)", "Stage (m)", "水位 (m)");

        /// <summary>
        /// Head axis label in metres, used for drainage network node heads.
        /// </summary>
        public static string AxisHead
            => P("水頭 (m)", "Head (m)", "水頭 (m)");

        /// <summary>
        /// Time axis label in minutes counted from storm start.
        /// </summary>
        public static string AxisTimeFromStorm
            => P("時間 (分，自暴雨起點)", "Time (min from storm start)", "時間 (分、降雨開始から)");

        /// <summary>
        /// Plain time axis label in minutes.
        /// </summary>
        public static string AxisTimeMin
            => P("時間 (分)", "Time (min)", "時間 (分)");

        /// <summary>
        /// "0.####" keeps up to four decimals and drops trailing zeros, so 1.20000 prints "1.2" and
        /// 0.123456 prints "0.1235".
        /// </summary>
        public static string CaseMax(string caseName, double max)
            => P($"{caseName} 最大 {max:0.####}", $"{CoreText.En(caseName)} max. {max:0.####}",
                 $"{CoreText.Ja(caseName)} 最大 {max:0.####}");

        /// <summary>
        /// Chart title for one node's head, without the "all cases" note of SourceNodeHead.
        /// </summary>
        public static string NodeHeadTitle(string id)
            => P("排水網路節點 " + id + " 水頭", "Drainage network node " + id + " head",
                 "排水ネットワーク ノード " + id + " の水頭");

        /// <summary>
        /// Chart title for one conduit's flow.
        /// </summary>
        public static string LinkFlowTitle(string id)
            => P("排水網路管渠 " + id + " 流量", "Drainage network conduit " + id + " flow",
                 "排水ネットワーク 管路 " + id + " の流量");

        // ------------------------------------------------------
        // UpdateOutflow — single-hydrograph hover notes
        // ------------------------------------------------------
        public static string SeriesPre => P("開發前", "Pre-development", "開発前");

        /// <summary>
        /// Short peak label for the pre-development series.
        /// </summary>
        public static string PeakPre => P("開發前 Qp", "Pre-dev. Qp", "開発前 Qp");

        /// <summary>
        /// Legend name for post-development runoff without detention.
        /// </summary>
        public static string SeriesPostNoDetention
            => P("開發後（未滯洪）", "Post-development (no detention)", "開発後（調整池なし）");

        /// <summary>
        /// Short peak label for the post-development series.
        /// </summary>
        public static string PeakPost => P("開發後 Qp", "Post-dev. Qp", "開発後 Qp");

        /// <summary>
        /// Legend name for the outflow after detention.
        /// </summary>
        public static string SeriesAfterDetention
            => P("滯洪後出流", "Outflow after detention", "調整池通過後の流出");

        /// <summary>
        /// Short peak label for the detained outflow.
        /// </summary>
        public static string PeakOutflow => P("出流 Qp", "Outflow Qp", "流出 Qp");

        /// <summary>
        /// Legend name for pond stage when no case name is attached.
        /// </summary>
        public static string SeriesPondStageOnly => P("池水位 (m)", "Pond stage (m)", "池水位 (m)");

        /// <summary>
        /// Both peaks use four decimals, separated by an ideographic space in Chinese and Japanese
        /// and by two spaces in English.
        /// </summary>
        public static string PrePostPeaks(double pre, double post)
            => P($"開發前洪峰 {pre:0.0000} cms\u3000開發後 {post:0.0000} cms",
                 $"Pre-dev. peak {pre:0.0000} cms  post-dev. {post:0.0000} cms",
                 $"開発前ピーク {pre:0.0000} cms\u3000開発後 {post:0.0000} cms");

        /// <summary>
        /// The allowable discharge is the pre-development peak, shown with up to four decimals and
        /// no trailing zeros.
        /// </summary>
        public static string AllowableDischarge(double allow)
            => P($"第十二點容許排放（開發前洪峰 {allow:0.####}）",
                 $"Item 12 allowable discharge (pre-dev. peak {allow:0.####})",
                 $"第十二点の許容放流量（開発前ピーク {allow:0.####}）");

        /// <summary>
        /// Starts with an ideographic space, or two spaces in English, so it can be appended to
        /// another peak line. The peak uses four decimals and the stage three.
        /// </summary>
        public static string AfterDetentionInfo(double peak, double maxStage)
            => P($"\u3000滯洪後出流 {peak:0.0000} cms\u3000最高水位 {maxStage:0.000} m",
                 $"  after detention {peak:0.0000} cms  max. stage {maxStage:0.000} m",
                 $"\u3000調整池通過後 {peak:0.0000} cms\u3000最高水位 {maxStage:0.000} m");

        /// <summary>
        /// Legend name for the outflow at the network outlet.
        /// </summary>
        public static string SeriesNetworkOutlet
            => P("網路出口出流", "Network outlet outflow", "ネットワーク出口の流出");

        /// <summary>
        /// The name is inserted raw with the metre unit after it.
        /// </summary>
        public static string SeriesNamedStage(string name)
            => P(name + " 水位 (m)", name + " stage (m)", name + " 水位 (m)");

        /// <summary>
        /// The leading space allows appending to another line. The verdict comes from Verdict, for
        /// example 0.05 and false give "  network outlet 0.0500 cms (Fail)".
        /// </summary>
        public static string NetworkOutletInfo(double peak, bool pass)
            => P($"\u3000網路出口 {peak:0.0000} cms（{Verdict(pass)}）",
                 $"  network outlet {peak:0.0000} cms ({Verdict(pass)})",
                 $"\u3000ネットワーク出口 {peak:0.0000} cms（{Verdict(pass)}）");

        /// <summary>
        /// Joins two P results. The scenario suffix is added only when scenarios &gt; 0, so 0 or a
        /// negative count gives the bare title. Example: (10, 2) in English gives "10-yr return
        /// period hydrograph (incl. 2 comparison scenarios)"; only the English suffix starts with a
        /// space.
        /// </summary>
        public static string OutflowChartTitle(int returnPeriod, int scenarios)
            => P($"{returnPeriod} 年重現期距流量歷線",
                 $"{returnPeriod}-yr return period hydrograph",
                 $"再現期間 {returnPeriod} 年の流量ハイドログラフ")
               + (scenarios > 0
                   ? P($"（含 {scenarios} 個比較方案）",
                       $" (incl. {scenarios} comparison scenarios)",
                       $"（比較ケース {scenarios} 件を含む）")
                   : "");

        /// <summary>
        /// Button caption paired with Pause; the glyph stays the same across languages.
        /// </summary>
        public static string Play => P("▶ 播放", "▶ Play", "▶ 再生");

        /// <summary>
        /// The other state of the play toggle.
        /// </summary>
        public static string Pause => P("❚❚ 暫停", "❚❚ Pause", "❚❚ 一時停止");

        // ------------------------------------------------------
        // UpdatePlanMap
        // ------------------------------------------------------
        public static string EditGeometryHint(int shapes)
            => P($"編輯幾何：{shapes} 個（節點與設施位置、管渠與側溝路徑、建物與分區多邊形）；拖曳頂點移動、雙擊邊線插入、右鍵刪除。改動同參數面板之覆寫，重算後生效",
                 $"Edit Geometry: {shapes} shapes (node and facility positions, conduit and gutter paths, building and zone polygons); drag a vertex to move it, double-click an edge to insert one, right-click to delete. Changes are parameter overrides and take effect on recalculation",
                 $"形状編集：{shapes} 個（ノードと施設の位置、管路と側溝の経路、建物と区分のポリゴン）。頂点をドラッグで移動、辺をダブルクリックで挿入、右クリックで削除します。変更はパラメータパネルの上書きと同じで、再計算後に反映されます");

        /// <summary>
        /// Map hint listing the pan and zoom controls.
        /// </summary>
        public static string MapHoverDefault
            => P("移動滑鼠查詢座標；左鍵拖曳平移、滾輪縮放",
                 "Move the mouse to read coordinates; drag with the left button to pan, scroll to zoom",
                 "マウスを動かして座標を表示。左ドラッグで移動、ホイールで拡大縮小");

        /// <summary>
        /// Legend name for the existing survey points layer.
        /// </summary>
        public static string ExistingSurveyPoints
            => P("現況測點", "Existing survey points", "現況測点");

        /// <summary>
        /// Legend name for the design survey points layer.
        /// </summary>
        public static string DesignSurveyPoints
            => P("設計測點", "Design survey points", "計画測点");

        // ------------------------------------------------------
        // OnMapMouse — map geometry editing hover and status notes
        // ------------------------------------------------------
        public static string UndoMove(string label)
            => P("移動 " + label, "Move " + label, label + " を移動");

        /// <summary>
        /// Joins up to three P results: the move itself, a note on connected path endpoints only
        /// when follow &gt; 0, and the override note. Example in English: ("N1", 100, 200, 2) gives
        /// "Moved N1 to E 100.00  N 200.00; 2 connected path endpoints moved with it (override;
        /// takes effect on recalculation)".
        /// </summary>
        public static string MovedPoint(string label, double e, double n, int follow)
            => P($"已移動 {label} 至 E {e:0.00}\u3000N {n:0.00}",
                 $"Moved {label} to E {e:0.00}  N {n:0.00}",
                 $"{label} を E {e:0.00}\u3000N {n:0.00} へ移動しました")
                + (follow > 0 ? P($"，相連之路徑端點 {follow} 處一併移動",
                                  $"; {follow} connected path endpoints moved with it",
                                  $"。接続する経路の端点 {follow} 箇所も移動しました") : "")
                + P("（覆寫；重算後生效）", " (override; takes effect on recalculation)",
                    "（上書き。再計算後に反映）");

        /// <summary>
        /// index is printed exactly as passed, with no offset. Easting and northing use two
        /// decimals.
        /// </summary>
        public static string MovedVertex(string label, int index, double e, double n)
            => P($"已移動 {label} 第 {index} 點至 E {e:0.00}\u3000N {n:0.00}（覆寫；重算後生效）",
                 $"Moved point {index} of {label} to E {e:0.00}  N {n:0.00} (override; takes effect on recalculation)",
                 $"{label} の第 {index} 点を E {e:0.00}\u3000N {n:0.00} へ移動しました（上書き。再計算後に反映）");

        /// <summary>
        /// Reports an inserted vertex with its index and coordinates in the same style as
        /// MovedVertex.
        /// </summary>
        public static string InsertedVertex(string label, int index, double e, double n)
            => P($"已於 {label} 插入第 {index} 點（E {e:0.00}\u3000N {n:0.00}；覆寫，重算後生效）",
                 $"Inserted point {index} in {label} (E {e:0.00}  N {n:0.00}; override, takes effect on recalculation)",
                 $"{label} に第 {index} 点を挿入しました（E {e:0.00}\u3000N {n:0.00}。上書き、再計算後に反映）");

        /// <summary>
        /// Reports a deleted vertex by index only, with no coordinates.
        /// </summary>
        public static string DeletedVertex(string label, int index)
            => P($"已刪除 {label} 第 {index} 點（覆寫，重算後生效）",
                 $"Deleted point {index} of {label} (override, takes effect on recalculation)",
                 $"{label} の第 {index} 点を削除しました（上書き、再計算後に反映）");

        /// <summary>
        /// The wall name stays raw and only the case name is mapped for English and Japanese.
        /// </summary>
        public static string WallCaseLabel(string name, string caseName)
            => P($"擋土牆：{name}（{caseName}）", $"Retaining wall: {name} ({CoreText.En(caseName)})",
                 $"擁壁：{name}（{CoreText.Ja(caseName)}）");

        /// <summary>
        /// Check dam label with the same name and case handling as WallCaseLabel.
        /// </summary>
        public static string DamCaseLabel(string name, string caseName)
            => P($"防砂壩：{name}（{caseName}）", $"Check dam: {name} ({CoreText.En(caseName)})",
                 $"砂防堰堤：{name}（{CoreText.Ja(caseName)}）");

        /// <summary>
        /// Slope label without a kind prefix. English puts spaces around the slash and Chinese and
        /// Japanese use a full-width slash.
        /// </summary>
        public static string SlopeCaseLabel(string name, string stage, string caseName)
            => P($"{name}（{stage}／{caseName}）", $"{name} ({CoreText.En(stage)} / {CoreText.En(caseName)})",
                 $"{name}（{CoreText.Ja(stage)}／{CoreText.Ja(caseName)}）");

        // ------------------------------------------------------
        // UpdateSection
        // ------------------------------------------------------
        public static string NoSections
            => P("專案無水土保持邊坡分析、擋土牆、防砂壩壩體安定、蛇籠、加勁擋土牆或鑽孔地層剖面",
                 "This project has no SWC slope analysis, retaining wall, check dam body "
                 + "stability, gabion, reinforced earth wall or borehole profile",
                 "このプロジェクトには水土保持の斜面解析・擁壁・砂防堰堤の堤体安定・"
                 + "蛇籠・補強土擁壁・ボーリング地層断面がありません");

        /// <summary>
        /// Fallback names numbered as passed, for example 3 gives "Slope #3".
        /// </summary>
        public static string SlopeDefaultName(int number)
            => P($"邊坡 #{number}", $"Slope #{number}", $"斜面 #{number}");

        /// <summary>
        /// Default soil layer name, for example 2 gives "Soil layer 2".
        /// </summary>
        public static string LayerDefaultName(int number)
            => P($"土層 {number}", $"Soil layer {number}", $"土層 {number}");

        /// <summary>
        /// Default support name, for example 1 gives "Support 1".
        /// </summary>
        public static string SupportDefaultName(int number)
            => P($"支撐 {number}", $"Support {number}", $"補強材 {number}");

        /// <summary>
        /// Appends the pre-calculation preview tag to a section name.
        /// </summary>
        public static string DraftTitle(string name)
            => P(name + "（算前預覽）", name + " (pre-calculation preview)", name + "（計算前プレビュー）");

        /// <summary>
        /// count is the number of flagged polyline problems, marked by red circles. The text points
        /// to section editing or the side table, then F5.
        /// </summary>
        public static string DraftGeoWarning(int count)
            => P($"⚠\uFE0F 算前幾何診斷：偵測到 {count} 處折線異常（圖中紅圈），請開啟「編輯幾何」拖曳修正或於右側表格調整後按 F5 計算。",
                 $"⚠\uFE0F Pre-calculation geometry check: {count} polyline problems found (red circles in the drawing); turn on “Edit Section” to drag and fix them, or adjust the table on the right, then press F5 to calculate.",
                 $"⚠\uFE0F 計算前の形状診断：折れ線の異常を {count} 箇所検出しました（図中の赤丸）。「断面編集」をオンにしてドラッグで修正するか、右側の表で調整してから F5 で計算してください。");

        /// <summary>
        /// The water table segment appears only when waterPoints has a value, and a value of 0
        /// still prints. The supports segment appears only when supports &gt; 0. Example in
        /// English: (12, 3, null, 0) gives "ground surface 12 points, 3 layer boundaries." with no
        /// water or support segments.
        /// </summary>
        public static string DraftSummary(int groundPoints, int layers, int? waterPoints, int supports)
            => P($"算前即時預覽：地表 {groundPoints} 點、分界地層 {layers} 層{(waterPoints.HasValue ? $"、地下水位 {waterPoints} 點" : "")}{(supports > 0 ? $"、支撐 {supports} 支" : "")}。開啟「編輯幾何」可直接拖曳折點與圓心搜尋框，按 F5 執行計算。",
                 $"Live pre-calculation preview: ground surface {groundPoints} points, {layers} layer boundaries{(waterPoints.HasValue ? $", water table {waterPoints} points" : "")}{(supports > 0 ? $", {supports} supports" : "")}. Turn on “Edit Section” to drag vertices and the center search box directly; press F5 to calculate.",
                 $"計算前のリアルタイムプレビュー：地表面 {groundPoints} 点、地層境界 {layers} 層{(waterPoints.HasValue ? $"、地下水位 {waterPoints} 点" : "")}{(supports > 0 ? $"、補強材 {supports} 本" : "")}。「断面編集」をオンにすると折点と中心探索範囲を直接ドラッグできます。F5 で計算を実行します。");

        // ------------------------------------------------------
        // On*Edit - along-section editing status notes
        // ------------------------------------------------------
        public static string VertexNotInTable
            => P("此折點與專案檔之表格不對應（如地表經擋土牆修正），請於參數面板編輯",
                 "This vertex does not correspond to the project file table "
                 + "(for example, the ground was adjusted by a retaining wall); edit it "
                 + "in the parameter panel",
                 "この折点はプロジェクトファイルの表と対応していません（擁壁による地表の修正など）。"
                 + "パラメータパネルで編集してください");

        /// <summary>
        /// Refuses vertex insertion or deletion on a wall-adjusted polyline and redirects the user
        /// to the parameter panel.
        /// </summary>
        public static string LineAdjustedByWall
            => P("此折線經擋土牆修正，請於右側參數面板增刪折點",
                 "This polyline was adjusted by a retaining wall; add or delete "
                 + "vertices in the parameter panel on the right",
                 "この折れ線は擁壁により修正されています。右側のパラメータパネルで折点を追加・削除してください");

        /// <summary>
        /// "ground" and "water" select those lines. Any other key, including null, which C# also
        /// sends to the discard arm, is named as a layer bottom.
        /// </summary>
        public static string SectionLine(string kind)
            => kind switch
            {
                "ground" => P("地表", "ground surface", "地表面"),
                "water" => P("地下水位", "water table", "地下水位"),
                _ => P("地層底面", "layer bottom", "地層下面"),
            };

        /// <summary>
        /// Undo entry name built from a line name and point index, for example from SectionLine.
        /// </summary>
        public static string UndoSectionMove(string line, int index)
            => P($"剖面編輯 {line} 第 {index} 點",
                 $"Section edit: {line} point {index}",
                 $"断面編集 {line} 第 {index} 点");

        /// <summary>
        /// Chinese and Japanese place the line name with no spaces around it. x and z use two
        /// decimals in metres, with an F5 reminder.
        /// </summary>
        public static string SectionMoved(string line, int index, double x, double z)
            => P($"已移動{line}第 {index} 點至 x {x:0.00}、z {z:0.00} m（覆寫；按 F5 重算）",
                 $"Moved {line} point {index} to x {x:0.00}, z {z:0.00} m (override; press F5 to recalculate)",
                 $"{line}の第 {index} 点を x {x:0.00}、z {z:0.00} m へ移動しました（上書き。F5 で再計算）");

        /// <summary>
        /// Undo entry name for a section vertex insert.
        /// </summary>
        public static string UndoSectionInsert(string line, int index)
            => P($"剖面插入 {line} 第 {index} 點",
                 $"Section insert: {line} point {index}",
                 $"断面挿入 {line} 第 {index} 点");

        /// <summary>
        /// Adds hints on right-click deletion and F5 recalculation after the inserted point.
        /// </summary>
        public static string SectionInserted(string line, int index, double x, double z)
            => P($"已於{line}插入第 {index} 點（x {x:0.00}、z {z:0.00} m；右鍵可刪除折點，按 F5 重算）",
                 $"Inserted point {index} in {line} (x {x:0.00}, z {z:0.00} m; right-click to delete a vertex, press F5 to recalculate)",
                 $"{line}に第 {index} 点を挿入しました（x {x:0.00}、z {z:0.00} m。右クリックで折点を削除、F5 で再計算）");

        /// <summary>
        /// Undo entry name for a section vertex delete.
        /// </summary>
        public static string UndoSectionDelete(string line, int index)
            => P($"剖面刪除 {line} 第 {index} 點",
                 $"Section delete: {line} point {index}",
                 $"断面削除 {line} 第 {index} 点");

        /// <summary>
        /// Mentions Ctrl+Z so the user knows the deletion can be undone.
        /// </summary>
        public static string SectionDeleted(string line, int index)
            => P($"已刪除{line}第 {index} 點（Ctrl+Z 可復原；按 F5 重算）",
                 $"Deleted {line} point {index} (Ctrl+Z to undo; press F5 to recalculate)",
                 $"{line}の第 {index} 点を削除しました（Ctrl+Z で元に戻せます。F5 で再計算）");

        /// <summary>
        /// Undo entry name for changing the slip-center search rectangle.
        /// </summary>
        public static string UndoSearchRect => P("調整圓心搜尋範圍", "Adjust the center search range",
            "中心探索範囲の調整");

        /// <summary>
        /// Prints both x and z ranges with two decimals in the order given, so x0 larger than x1
        /// prints reversed.
        /// </summary>
        public static string SearchRectUpdated(double x0, double x1, double z0, double z1)
            => P($"已更新圓心搜尋範圍：xc = {x0:0.00}～{x1:0.00} m，zc = {z0:0.00}～{z1:0.00} m（按 F5 重算）",
                 $"Center search range updated: xc = {x0:0.00} to {x1:0.00} m, zc = {z0:0.00} to {z1:0.00} m (press F5 to recalculate)",
                 $"中心探索範囲を更新しました：xc = {x0:0.00}～{x1:0.00} m、zc = {z0:0.00}～{z1:0.00} m（F5 で再計算）");

        /// <summary>
        /// true gives the head end and false gives the far end of a support.
        /// </summary>
        public static string SupportEnd(bool head) => head ? P("頭端", "head", "頭部") : P("尾端", "end", "先端");

        /// <summary>
        /// The end name goes after the number. Japanese uses the particle pattern "の{end}を" around
        /// it.
        /// </summary>
        public static string UndoSupportMove(int number, string end)
            => P($"移動支撐 {number} {end}",
                 $"Move support {number} {end}",
                 $"補強材 {number} の{end}を移動");

        /// <summary>
        /// Uses "#" before the support number and coordinates with two decimals.
        /// </summary>
        public static string SupportMoved(int number, string end, double x, double z)
            => P($"已移動支撐 #{number} {end}至 x {x:0.00}、z {z:0.00} m（按 F5 重算）",
                 $"Moved support #{number} {end} to x {x:0.00}, z {z:0.00} m (press F5 to recalculate)",
                 $"補強材 #{number} の{end}を x {x:0.00}、z {z:0.00} m へ移動しました（F5 で再計算）");

        /// <summary>
        /// Shown when a wall section has no parametric dimensions to drag.
        /// </summary>
        public static string WallNotParametric
            => P("此擋土牆非參數化斷面，請於參數面板編輯多邊形",
                 "This retaining wall is not a parametric section; edit its polygons "
                 + "in the parameter panel",
                 "この擁壁はパラメトリック断面ではありません。パラメータパネルでポリゴンを編集してください");

        /// <summary>
        /// key is inserted raw into the undo name.
        /// </summary>
        public static string UndoWallDim(string key)
            => P("剖面編輯 擋土牆 " + key, "Section edit: retaining wall " + key,
                 "断面編集 擁壁 " + key);

        /// <summary>
        /// Reports a wall dimension set to value in metres with two decimals.
        /// </summary>
        public static string WallDimSet(string label, double value)
            => P($"已設定 {label} = {value:0.00} m（覆寫；按 F5 重算）",
                 $"Set {label} = {value:0.00} m (override; press F5 to recalculate)",
                 $"{label} = {value:0.00} m に設定しました（上書き。F5 で再計算）");

        // ------------------------------------------------------
        // BuildDamSectionText — check dam body-stability section window
        // ------------------------------------------------------
        public static string DamSectionTitle(string name, string caseName, bool nameHasDam)
            => P((nameHasDam ? "" : "防砂壩 ") + name + "：" + caseName,
                 "Check dam " + name + ": " + CoreText.En(caseName),
                 (nameHasDam ? "" : "砂防堰堤 ") + name + "：" + CoreText.Ja(caseName));

        /// <summary>
        /// FS, required values and maximum stress arrive as preformatted strings, so the caller
        /// controls their precision. Only middleThird is decided here.
        /// </summary>
        public static string DamInfo(string fsSliding, string reqSliding,
            string fsOverturning, string reqOverturning, bool middleThird, string sigmaMax)
        {
            // The Chinese sentence says whether the resultant lies in the middle third of the
            // base, using "在" or "不在".
            string tw = $"滑動 FS {fsSliding}（規定 {reqSliding}）、傾倒 FS {fsOverturning}（規定 {reqOverturning}）、合力作用點 {(middleThird ? "在" : "不在")}壩底中央 1/3、最大應力 {sigmaMax} t/m²";
            // English says "within" or "outside" the middle third.
            string en = $"Sliding FS {fsSliding} (required {reqSliding}), overturning FS {fsOverturning} (required {reqOverturning}), resultant {(middleThird ? "within" : "outside")} the middle third of the base, max. stress {sigmaMax} t/m²";
            // Japanese puts inside or outside at the end of the middle-third phrase, following its
            // word order.
            string ja = $"滑動 FS {fsSliding}（規定 {reqSliding}）、転倒 FS {fsOverturning}（規定 {reqOverturning}）、合力の作用点は堤底中央 1/3 の{(middleThird ? "内側" : "外側")}、最大応力 {sigmaMax} t/m²";
            // Returns the variant for the current language.
            return P(tw, en, ja);
        }

        // ------------------------------------------------------
        // BuildWallSectionText — retaining wall section window
        // ------------------------------------------------------
        public static string WallTitle(string name, string kind, string caseName)
            => P($"擋土牆 {name}{kind}（{caseName}）",
                 $"Retaining wall {name}{kind} ({CoreText.En(caseName)})",
                 $"擁壁 {name}{kind}（{CoreText.Ja(caseName)}）");

        /// <summary>
        /// A failure marker is appended only when ok is false, for example (member, bar, false)
        /// gives "member bar (fails)".
        /// </summary>
        public static string RcMember(string member, string bar, bool ok)
            => P(member + " " + bar + (ok ? "" : "（不符）"),
                 member + " " + bar + (ok ? "" : " (fails)"),
                 member + " " + bar + (ok ? "" : "（不適合）"));

        /// <summary>
        /// Starts with a newline and joins members with "、" or ", ". The summary says all pass, or
        /// points to the calculation report when ok is false.
        /// </summary>
        public static string RcSummary(System.Collections.Generic.IEnumerable<string> members, bool ok)
            => P("\nRC 配筋：" + string.Join("、", members) + "\u3000" + (ok ? "皆符合" : "有不符合項目（見計算書）"),
                 "\nRC reinforcement: " + string.Join(", ", members) + "  " + (ok ? "all pass" : "some items fail (see the calculation report)"),
                 "\nRC 配筋：" + string.Join("、", members) + "\u3000" + (ok ? "すべて適合" : "不適合の項目あり（計算書を参照）"));

        /// <summary>
        /// Starts with a newline. Used when the wall is not embedded in a slope section, so clause
        /// 7.4.4 cannot be checked.
        /// </summary>
        public static string WallGlobalNotEmbedded
            => P("\n整體穩定：未嵌入邊坡剖面（基礎規範 7.4.4 規定應檢核）",
                 "\nOverall stability: not embedded in a slope section "
                 + "(a check is required by Building Foundation Design Code (建築物基礎構造設計規範) 7.4.4)",
                 "\n全体安定：斜面断面に組み込まれていません（『建築物基礎構造設計規範』7.4.4 により照査が必要）");

        /// <summary>
        /// Joins the global stability items with a semicolon after the code clause heading, and
        /// starts with a newline.
        /// </summary>
        public static string WallGlobal(System.Collections.Generic.IEnumerable<string> items)
            => P("\n整體穩定（基礎規範 7.4.4）：" + string.Join("；", items),
                 "\nOverall stability (Building Foundation Design Code (建築物基礎構造設計規範) 7.4.4): "
                 + string.Join("; ", items),
                 "\n全体安定（『建築物基礎構造設計規範』7.4.4）：" + string.Join("；", items));

        /// <summary>
        /// The result opens with sliding and overturning FS at two decimals and a summary verdict.
        /// rcText and globalText are appended verbatim, so pass empty strings to omit them.
        /// RcSummary and the wall global texts begin with a newline and land on their own lines.
        /// </summary>
        public static string WallInfo(double fsSliding, double fsOverturning,
            bool allOk, string rcText, string globalText)
        {
            // The Chinese verdict phrase depends on allOk alone, not on the FS values printed
            // before it.
            string tw = $"滑動 FS {fsSliding:0.00}、傾倒 FS {fsOverturning:0.00}\u3000{(allOk ? "各項檢核符合" : "有檢核項目不符合")}{rcText}{globalText}";
            // The English form uses two spaces before the verdict phrase.
            string en = $"Sliding FS {fsSliding:0.00}, overturning FS {fsOverturning:0.00}  {(allOk ? "all checks pass" : "some checks fail")}{rcText}{globalText}";
            // The Japanese form appends the same rcText and globalText.
            string ja = $"滑動 FS {fsSliding:0.00}、転倒 FS {fsOverturning:0.00}\u3000{(allOk ? "すべての照査項目に適合" : "不適合の照査項目あり")}{rcText}{globalText}";
            // Returns the text for the current language.
            return P(tw, en, ja);
        }

        // ------------------------------------------------------
        // BuildSlopeText — slope report window
        // ------------------------------------------------------
        public static string SlopeInfo(string kind, string method, double fs,
            double minFs, bool pass)
            => P($"控制：{kind}（{method}）FS = {fs:0.000}，規定 ≥ {minFs:0.0#}\u3000{Verdict(pass)}",
                 $"Governing: {CoreText.En(kind)} ({CoreText.En(method)}) FS = {fs:0.000}, required ≥ {minFs:0.0#}  {Verdict(pass)}",
                 $"支配ケース：{CoreText.Ja(kind)}（{CoreText.Ja(method)}）FS = {fs:0.000}、規定値 ≥ {minFs:0.0#}\u3000{Verdict(pass)}");

        /// <summary>
        /// Starts with a newline. The wetting front depth uses three decimals, and the
        /// raised-water-table note is added only when raised is true.
        /// </summary>
        public static string Infiltration(double depth, bool raised)
            => P($"\n暴雨入滲（工程模型）：濕潤鋒深度 {depth:0.000} m{(raised ? "，地下水位已抬升" : "")}",
                 $"\nStorm infiltration (engineering model): wetting front depth {depth:0.000} m{(raised ? ", water table raised" : "")}",
                 $"\n豪雨浸透（工学モデル）：湿潤前線の深さ {depth:0.000} m{(raised ? "、地下水位を上昇済み" : "")}");

        /// <summary>
        /// The comparison sign uses the unrounded values. fs 1.4996 against 1.5 prints "1.500 &lt;
        /// 1.5", and NaN also prints "&lt;".
        /// </summary>
        public static string SurficialFs(double fs, double required)
            => P($"；淺層無限邊坡 FS {fs:0.000} {(fs >= required ? "≥" : "<")} {required:0.0#}",
                 $"; shallow infinite slope FS {fs:0.000} {(fs >= required ? "≥" : "<")} {required:0.0#}",
                 $"；表層無限長斜面 FS {fs:0.000} {(fs >= required ? "≥" : "<")} {required:0.0#}");

        /// <summary>
        /// Same structure as WallGlobal, with the heading naming the retaining wall inside the
        /// slope report.
        /// </summary>
        public static string SlopeWallGlobal(System.Collections.Generic.IEnumerable<string> items)
            => P("\n擋土牆整體穩定（基礎規範 7.4.4）：" + string.Join("；", items),
                 "\nRetaining wall overall stability (Building Foundation Design Code (建築物基礎構造設計規範) 7.4.4): "
                 + string.Join("; ", items),
                 "\n擁壁の全体安定（『建築物基礎構造設計規範』7.4.4）：" + string.Join("；", items));

        // ------------------------------------------------------
        // Sensitivity sweep window
        // ------------------------------------------------------
        public static string ColumnScenario => P("方案", "Scenario", "ケース");

        /// <summary>
        /// Column header for the swept parameter value.
        /// </summary>
        public static string ColumnParamValue => P("參數值", "Parameter value", "パラメータ値");

        /// <summary>
        /// Appends the parameter path in brackets after the sweep name; Chinese and Japanese use
        /// identical full-width brackets.
        /// </summary>
        public static string SweepItem(string name, string path) => P(name + "（" + path + "）", name + " (" + path + ")",
            name + "（" + path + "）");

        /// <summary>
        /// Column header for per-scenario messages.
        /// </summary>
        public static string ColumnMessage => P("訊息", "Message", "メッセージ");

        /// <summary>
        /// The error text is appended after a localized "failed" prefix.
        /// </summary>
        public static string ScenarioFailed(string error)
            => P("計算失敗：" + error, "Calculation failed: " + error, "計算に失敗しました：" + error);

        // ------------------------------------------------------
        // BuildChecksText — full-text checks list window
        // ------------------------------------------------------
        public static string NoSweeps
            => P("（無敏感度掃描；快速模式亦略過）",
                 "(no sensitivity sweeps; also skipped in fast mode)",
                 "（感度分析なし。高速モードでも省略されます）");

        // ------------------------------------------------------
        // UpdateChecks — Standards checks page
        // ------------------------------------------------------
        public static string ChecksCount(int ok, int ng, int reference)
            => P($"符合 {ok}\u3000不符合 {ng}\u3000參考 {reference}",
                 $"Pass {ok}  Fail {ng}  Info {reference}",
                 $"適合 {ok}\u3000不適合 {ng}\u3000参考 {reference}");

        /// <summary>
        /// One of three empty states: a search or filter hides all checks.
        /// </summary>
        public static string ChecksNoMatch
            => P("沒有符合搜尋的檢核項目。請清除搜尋或調整篩選。",
                 "No checks match the search. Clear the search or adjust the filter.",
                 "検索に一致する照査項目がありません。検索を解除するか、絞り込みを調整してください。");

        /// <summary>
        /// Empty state when only failures are shown and none exist.
        /// </summary>
        public static string ChecksNoNg
            => P("目前沒有不符合項目。關閉篩選可檢視全部檢核。",
                 "There are no failed items. Turn off the filter to see all checks.",
                 "不適合の項目はありません。絞り込みをオフにするとすべての照査を表示します。");

        /// <summary>
        /// Empty state when the project has no applicable checks at all.
        /// </summary>
        public static string ChecksNone
            => P("目前專案沒有適用的檢核項目。",
                 "This project has no applicable checks.",
                 "このプロジェクトには該当する照査項目がありません。");

        // ------------------------------------------------------
        // File formats — picker rows
        // ------------------------------------------------------
        public static string UseReportDocx
            => P("計算書（送審用文書，含表格）", "Calculation report (submission document with tables)",
                 "計算書（審査提出用の文書、表を含む）");

        /// <summary>
        /// Label for the spreadsheet report with tables and hydrograph charts.
        /// </summary>
        public static string UseReportXlsx
            => P("計算書表格與歷線圖", "Report tables and hydrograph charts",
                 "計算書の表とハイドログラフ");

        /// <summary>
        /// Label for the report's source text export.
        /// </summary>
        public static string UseReportMd
            => P("計算書原文", "Report source text", "計算書の原文");

        /// <summary>
        /// Label for the native 3D scene export.
        /// </summary>
        public static string UseScene
            => P("3D 場景（WPF 播放）", "3D scene (WPF playback)", "3D シーン（WPF で再生）");

        /// <summary>
        /// Label for the full results export.
        /// </summary>
        public static string UseResults
            => P("完整計算結果", "Complete calculation results", "全計算結果");

        /// <summary>
        /// Label for the time series and statistics export.
        /// </summary>
        public static string UseCsv
            => P("時間序列／統計", "Time series / statistics", "時系列・統計");

        /// <summary>
        /// Label for the drainage model export that opens and runs directly.
        /// </summary>
        public static string UseSwmm
            => P("SWMM 5.1+ 模型（可直接開啟執行）", "SWMM 5.1+ model (opens and runs directly)",
                 "SWMM 5.1+ モデル（そのまま開いて実行可能）");

        /// <summary>
        /// Label for the CAD drawing export.
        /// </summary>
        public static string UseDxf
            => P("CAD 圖面（AutoCAD／ezdxf）", "CAD drawing (AutoCAD / ezdxf)", "CAD 図面（AutoCAD／ezdxf）");

        /// <summary>
        /// Label for the static 3D mesh export.
        /// </summary>
        public static string UseObj
            => P("3D 網格", "3D mesh", "3D メッシュ");

        /// <summary>
        /// Label for the animated 3D export.
        /// </summary>
        public static string UseGltf
            => P("3D 動畫（Windows 3D 檢視器／Blender）",
                 "3D animation (Windows 3D Viewer / Blender)",
                 "3D アニメーション（Windows 3D ビューアー／Blender）");

        /// <summary>
        /// Label for the GIS vector export.
        /// </summary>
        public static string UseGeoJson
            => P("GIS 向量（QGIS／網頁地圖）", "GIS vector (QGIS / web maps)", "GIS ベクター（QGIS／Web 地図）");

        /// <summary>
        /// Lists the sidecar files written with the vector export.
        /// </summary>
        public static string UseShp
            => P("GIS 向量（含 .shx／.dbf／.prj／.cpg）", "GIS vector (with .shx / .dbf / .prj / .cpg)",
                 "GIS ベクター（.shx／.dbf／.prj／.cpg を含む）");

        /// <summary>
        /// The coordinate reference code is fixed in the label text.
        /// </summary>
        public static string UseTif
            => P("GIS 網格（EPSG:3826）", "GIS raster (EPSG:3826)", "GIS ラスター（EPSG:3826）");

        /// <summary>
        /// Label for the elevation grid export.
        /// </summary>
        public static string UseAsc
            => P("DEM 網格", "DEM grid", "DEM グリッド");

        // ------------------------------------------------------
        // 3D scene window — animation status
        // ------------------------------------------------------
        public static string AnimTimeStorm(double t, double hours)
            => P($"動畫 {t:0.0} s ＝ 暴雨第 {hours:0.00} 小時",
                 $"Anim. {t:0.0} s = storm hour {hours:0.00}",
                 $"アニメ {t:0.0} s ＝ 降雨開始後 {hours:0.00} 時間");

        /// <summary>
        /// Maps animation seconds to real elapsed hours, with one and two decimals.
        /// </summary>
        public static string AnimTimeReal(double t, double hours)
            => P($"動畫 {t:0.0} s ＝ 實際 {hours:0.00} hr",
                 $"Anim. {t:0.0} s = actual {hours:0.00} hr",
                 $"アニメ {t:0.0} s ＝ 実時間 {hours:0.00} hr");

        /// <summary>
        /// Plain progress display: current time over total animation duration, both with one
        /// decimal.
        /// </summary>
        public static string AnimTime(double t, double duration)
            => P($"動畫 {t:0.0} / {duration:0.0} s",
                 $"Anim. {t:0.0} / {duration:0.0} s",
                 $"アニメ {t:0.0} / {duration:0.0} s");

    }
}
