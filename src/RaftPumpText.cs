/*
 * Supplies the text for a wizard that sizes stormwater detention across basement raft chambers,
 * subtracts low-impact-development storage credit and sizes duty and standby pumps. That text
 * covers the window and section titles, input labels, table column headers, verdicts, warnings and
 * the commented header lines of a generated TOML snippet. Each member passes its Chinese, English
 * and Japanese wording to UiI18n.Pick through the private helper P and returns whatever that call
 * gives back. Properties are expression-bodied, so their text is rebuilt on every read rather than
 * stored. Methods splice caller-supplied numbers or preformatted strings into all three templates,
 * so any placeholder change must be made three times.
 */
using System.Collections.Generic;
using System.Windows;

namespace HydroStudio;

internal static class RaftPumpText
{
    /// <summary>
    /// Full titles of two municipal runoff standards, used only in the English and Japanese
    /// presets. The Chinese presets spell the title inline, so editing a constant leaves the
    /// Chinese text unchanged.
    /// </summary>
    private const string TaipeiStd = "臺北市基地開發排入雨水下水道逕流量標準";
    private const string TaoyuanStd = "桃園市建築基地開發排入雨水下水道逕流量標準";

    /// <summary>
    /// Argument order is Chinese, English, Japanese in every caller in this class; swapping two
    /// arguments anywhere would make that member show the wrong language.
    /// </summary>
    private static string P(string zh, string en, string ja)
    {
        return UiI18n.Pick(zh, en, ja);
    }

    public static string WindowTitle =>
        P("建築地下室筏基分倉滯洪 ＋ 機械抽水機排放 ＋ 保水折抵快速配算精靈", "Basement raft-chamber detention + pumped discharge + retention credit sizing wizard", "地下ピット貯留 ＋ ポンプ排水 ＋ 保水控除 簡易配算ウィザード");

    public static string DefaultFacilityName =>
        P("都會都更案地下B3F筏基滯洪池", "Urban renewal B3F raft detention tank", "都市再開発 B3F べた基礎貯留槽");

    /// <summary>
    /// Every snippet line starts with '#', which TOML reads as a comment, so these headers annotate
    /// the generated snippet without adding keys or values.
    /// </summary>
    public static string SnipHeader(string name) =>
        P($"# === 建築地下室筏基分倉滯洪與機械抽排自動配算片段（{name}） ===",
          $"# === Basement raft-chamber detention and pumped discharge, auto-sized snippet ({name}) ===",
          $"# === 地下べた基礎の分室貯留・ポンプ排水 自動配算スニペット（{name}） ===");

    /// <summary>
    /// All four values arrive as preformatted strings, so the caller chooses the decimal places.
    /// The total is printed as passed and is not derived here from raft plus lid.
    /// </summary>
    public static string SnipVolumes(string a, string raft, string lid, string total) =>
        P($"# 基地面積：{a} ha｜筏基有效容量：{raft} m³｜LID/雨水貯留折抵：{lid} m³｜總調蓄：{total} m³",
          $"# Site area: {a} ha | raft effective storage: {raft} m³ | LID / rainwater storage credit: {lid} m³ | total storage: {total} m³",
          $"# 敷地面積：{a} ha｜べた基礎の有効容量：{raft} m³｜LID・雨水貯留の控除：{lid} m³｜総貯留量：{total} m³");

    /// <summary>
    /// Only the unit count is computed here: duty 3 and standby 1 print "3 duty + 1 standby (4 in
    /// total)". Both flow units arrive as strings, so keeping them consistent (0.05 cms is 3
    /// m³/min) is left to the caller.
    /// </summary>
    public static string SnipPumps(int duty, int standby, string unitCms, string unitM3min, string totalCms) =>
        P($"# 抽水機配置：{duty} 台主機 + {standby} 台備援（共 {duty + standby} 台），單台 {unitCms} cms ({unitM3min} m³/min)，並聯上限 {totalCms} cms",
          $"# Pumps: {duty} duty + {standby} standby ({duty + standby} in total), {unitCms} cms ({unitM3min} m³/min) each, parallel limit {totalCms} cms",
          $"# ポンプ構成：常用 {duty} 台 + 予備 {standby} 台（計 {duty + standby} 台）、1 台 {unitCms} cms ({unitM3min} m³/min)、並列上限 {totalCms} cms");

    /// <summary>
    /// Prints four caller-formatted elevations after "EL." in a fixed order: stop, start, alarm,
    /// vent limit.
    /// </summary>
    public static string SnipLevels(string stop, string on, string alarm, string vent) =>
        P($"# 水位控制：停機 EL.{stop} m｜起抽 EL.{on} m｜超高警報 EL.{alarm} m｜大梁通氣上限 EL.{vent} m",
          $"# Level control: pump off EL. {stop} m | pump on EL. {on} m | high-level alarm EL. {alarm} m | girder venting limit EL. {vent} m",
          $"# 水位制御：停止 EL.{stop} m｜起動 EL.{on} m｜高水位警報 EL.{alarm} m｜大梁通気上限 EL.{vent} m");

    /// <summary>
    /// The bracketed [outflow.pond] sits inside the comment text, so it only names the table the
    /// stage–area rows are meant for; it does not open that TOML table.
    /// </summary>
    public static string SnipStageTable =>
        P("# 1. 等效筏基分倉分段面積表（供 [outflow.pond] 或管網貯留節點使用）",
          "# 1. Equivalent stage–area table of the raft chambers (for [outflow.pond] or a network storage node)",
          "# 1. べた基礎分室の等価な水位－面積表（[outflow.pond] または管網の貯留ノード用）");

    public static string SnipPumpCurve =>
        P("# 2. 二維／管網機械抽水機分段啟閉控制曲線（對應 SWMM Type 2 階梯抽水曲線）",
          "# 2. Staged on/off pump control curve for 2D / network models (SWMM Type 2 stepped pump curve)",
          "# 2. 2 次元・管網モデルのポンプ段階起動停止曲線（SWMM Type 2 の階段状ポンプ曲線に対応）");

    /// <summary>
    /// Each preset label appends a rate the caller has already formatted; for example, rate "0.078"
    /// ends the English text with "(0.078 cms/ha)". The English and Japanese forms quote the
    /// standard's full title from the constants above.
    /// </summary>
    public static string PresetTaipei(string rate) =>
        P($"臺北市基地開發排入雨水下水道逕流量標準第 6 條 ({rate} cms/ha)",
          $"Taipei City Standard for Runoff Discharged from Site Development into Storm Sewers ({TaipeiStd}), Art. 6 ({rate} cms/ha)",
          $"『{TaipeiStd}』第 6 条 ({rate} cms/ha)");

    public static string PresetNewTaipei(string rate) =>
        P($"新北市透水保水技術規則 ({rate} cms/ha)",
          $"New Taipei City permeability & retention rules ({rate} cms/ha)",
          $"新北市透水・保水技術規則 ({rate} cms/ha)");

    public static string PresetTaoyuan(string rate) =>
        P($"桃園市建築基地開發排入雨水下水道逕流量標準第 6 條 ({rate} cms/ha)",
          $"Taoyuan City Standard for Runoff Discharged from Building Site Development into Storm Sewers ({TaoyuanStd}), Art. 6 ({rate} cms/ha)",
          $"『{TaoyuanStd}』第 6 条 ({rate} cms/ha)");

    public static string PresetCentral(string rate) =>
        P($"中央出流管制簡化檢核 ({rate} cms/ha)",
          $"Central runoff control, simplified check ({rate} cms/ha)",
          $"中央政府の流出抑制簡易照査 ({rate} cms/ha)");

    public static string PresetTaipeiRunoffControl(string rate) =>
        P($"臺北市雨水流出抑制 ({rate} cms/ha)",
          $"Taipei City stormwater runoff control ({rate} cms/ha)",
          $"台北市雨水流出抑制 ({rate} cms/ha)");

    public static string PresetNewTaipeiOrdinance(string rate) =>
        P($"新北市透水保水自治條例 ({rate} cms/ha)",
          $"New Taipei City permeability & retention ordinance ({rate} cms/ha)",
          $"新北市透水・保水自治条例 ({rate} cms/ha)");

    public static string PresetSimplifiedOutflow(string rate) =>
        P($"桃園／臺中／高雄／簡易出流 ({rate} cms/ha)",
          $"Taoyuan / Taichung / Kaohsiung / simplified runoff control ({rate} cms/ha)",
          $"桃園・台中・高雄・簡易流出抑制 ({rate} cms/ha)");

    /// <summary>
    /// Unlike the other presets, this one takes no rate, because the limit is the value the user
    /// enters.
    /// </summary>
    public static string PresetCustom =>
        P("自訂單位面積排放率上限", "Custom discharge limit per unit area", "単位面積当たり放流量上限（任意設定）");

    /// <summary>
    /// Prints the allowed range of automatic pump counts: min 1 and max 4 give "Auto sizing (1–4
    /// units)" in English, while Chinese and Japanese use a full-width tilde as the range mark.
    /// </summary>
    public static string DutyAuto(int min, int max) =>
        P($"自動配算 ({min}～{max}台)",
          $"Auto sizing ({min}–{max} units)",
          $"自動配算（{min}～{max} 台）");

    public static string DutyFixed(int count) =>
        P($"指定 {count} 台主機", $"{count} duty pumps", $"主ポンプ {count} 台を指定");

    /// <summary>
    /// The chamber labels insert a single character as the chamber's tag: 'A' gives "Chamber A
    /// (main pump sump)". The three role variants differ only in the parenthesised role, and
    /// Chamber gives the bare name.
    /// </summary>
    public static string ChamberMain(char tag) =>
        P($"{tag}倉（主抽水倉）", $"Chamber {tag} (main pump sump)", $"{tag} ピット（主ポンプピット）");

    public static string ChamberCentral(char tag) =>
        P($"{tag}倉（中央筏基倉）", $"Chamber {tag} (central raft)", $"{tag} ピット（中央ピット）");

    public static string ChamberSouth(char tag) =>
        P($"{tag}倉（南側筏基倉）", $"Chamber {tag} (south raft)", $"{tag} ピット（南側ピット）");

    public static string Chamber(char tag) =>
        P($"{tag}倉", $"Chamber {tag}", $"{tag} ピット");

    public static string CopyToml =>
        P("複製專案 TOML 片段至剪貼簿",
          "Copy project TOML snippet to clipboard",
          "プロジェクト TOML 断片をクリップボードにコピー");

    public static string CopiedMessage =>
        P("已將筏基分倉面積表與機械抽水機控制曲線 TOML 片段複製至剪貼簿！",
          "The raft-chamber area table and pump control curve TOML snippet has been copied to the clipboard.",
          "ピット面積表とポンプ制御曲線の TOML 断片をクリップボードにコピーしました。");

    public static string CopiedTitle =>
        P("複製成功", "Copied", "コピー完了");

    public static string Apply =>
        P("完成配算並帶回", "Finish & apply", "配算を完了して反映");

    public static string Close =>
        P("關閉", "Close", "閉じる");

    public static string FixInputsMessage =>
        P("請先修正輸入參數錯誤後再套用。",
          "Fix the input parameter errors before applying.",
          "入力パラメータのエラーを修正してから適用してください。");

    public static string FixInputsTitle =>
        P("參數未通過檢查", "Parameters did not pass validation", "パラメータの検証エラー");

    public static string SecSite =>
        P("一、基地水文與縣市自治條例抽排上限",
          "1. Site hydrology & local ordinance discharge limit",
          "1. 敷地水文・自治体条例の排水上限");

    public static string SecChambers =>
        P("二、地下室筏基各分倉幾何（含大梁淨高與通氣孔限制）",
          "2. Raft chamber geometry (girder clearance & vent limits)",
          "2. 地下ピット各槽の形状（大梁下端・通気孔の制約を含む）");

    public static string SecLid =>
        P("三、低衝擊開發（LID）與雨水貯留再利用折抵",
          "3. Low impact development (LID) & rainwater harvesting credit",
          "3. 低影響開発（LID）・雨水貯留利用の控除");

    public static string SecPumps =>
        P("四、機械抽水機組（N+1 備援）與排空檢核門檻",
          "4. Pump set (N+1 standby) & drawdown check thresholds",
          "4. 排水ポンプ（N+1 予備）・排水完了照査の閾値");

    public static string SecToml =>
        P("一鍵產生專案 TOML 片段（池體分段面積表 ＋ 抽水機控制曲線）",
          "Generated project TOML snippet (stage-area table + pump control curve)",
          "プロジェクト TOML 断片の自動生成（水位別面積表 ＋ ポンプ制御曲線）");

    /// <summary>
    /// Joins the return periods with a full-width slash in Chinese and Japanese and an ASCII slash
    /// in English: {2, 10, 25} gives "2/10/25-year". An empty sequence joins to an empty string,
    /// leaving the title without numbers.
    /// </summary>
    public static string SecEvalTable(IEnumerable<int> periods) =>
        P($"{string.Join("／", periods)} 年重現期多倉耦合水理檢核表",
          $"Coupled multi-chamber hydraulic check for {string.Join("/", periods)}-year return periods",
          $"{string.Join("／", periods)} 年再現期間の多槽連成水理照査表");

    public static string FacilityName =>
        P("滯洪設施名稱", "Detention facility name", "調整池の施設名");

    public static string SiteArea =>
        P("基地開發面積 (ha)", "Development site area (ha)", "開発敷地面積 (ha)");

    public static string SiteAreaHint(string min, string max) =>
        P($"危老／都更／廠房典型 {min}～{max} ha",
          $"Typical {min}–{max} ha for rebuilds, urban renewal and factories",
          $"建替え・都市再生・工場で一般に {min}～{max} ha");

    public static string Jurisdiction =>
        P("縣市自治條例範本", "Local ordinance preset", "自治体条例テンプレート");

    public static string UnitAllow =>
        P("容許抽排率上限 (cms/ha)", "Allowable discharge rate limit (cms/ha)", "許容排水量上限 (cms/ha)");

    /// <summary>
    /// This and some other labels below carry their own leading spaces or joining marks (" × ", " /
    /// ", " + ") and trailing colons, so that padding is part of the displayed text.
    /// </summary>
    public static string DesignRp =>
        P("  主檢核重現期(年)：", "  Design return period (yr): ", "  主照査の再現期間(年)：");

    public static string RunoffCoeff =>
        P("開發前／後逕流係數 C", "Pre/post-development runoff coefficient C", "開発前・後の流出係数 C");

    public static string RainIntensity10 =>
        P("10年降雨強度 (mm/hr)", "10-yr rainfall intensity (mm/hr)", "10 年確率降雨強度 (mm/hr)");

    public static string Duration =>
        P("  控制延時(分)：", "  Design duration (min): ", "  対象継続時間(分)：");

    public static string AddChamber =>
        P("＋ 新增分倉", "+ Add chamber", "＋ ピット追加");

    public static string RemoveChamber =>
        P("－ 移除末倉", "− Remove last", "－ 末尾ピット削除");

    public static string LinkDiameter =>
        P("分倉地梁連通套管徑 (m)", "Inter-chamber sleeve diameter (m)", "ピット間連通管径 (m)");

    public static string LinkCount =>
        P(" × 並列孔數：", " × openings: ", " × 並列孔数：");

    public static string LidPavingGarden =>
        P("透水鋪面／雨水花園 (m³)", "Permeable paving / rain garden (m³)", "透水性舗装・雨庭 (m³)");

    public static string LidRoofTank =>
        P("綠屋頂／雨水貯留槽 (m³)", "Green roof / rainwater tank (m³)", "屋上緑化・雨水貯留槽 (m³)");

    public static string LidFactor =>
        P("貯留槽折抵係數／總上限比", "Tank credit factor / total cap ratio", "貯留槽控除係数・上限比率");

    public static string LidCapRatio =>
        P(" ／ 上限比例 ", " / cap ratio ", " ／ 上限比率 ");

    public static string DutyConfig =>
        P("主抽水機組配置", "Duty pump configuration", "主ポンプ構成");

    public static string StandbyCount =>
        P(" ＋ 法定備援台數：", " + required standby units: ", " ＋ 法定の予備台数：");

    public static string DrawdownFs =>
        P("排空上限(hr)／容量FS下限", "Max drawdown (hr) / min volume FS", "排水完了上限(hr)・容量 FS 下限");

    public static string ColChamber =>
        P("分倉名稱", "Chamber", "ピット名");

    public static string ColArea =>
        P("面積(m²)", "Area(m²)", "面積(m²)");

    public static string ColDeduct =>
        P("結構折減", "Deduct", "構造控除");

    public static string ColBottomEl =>
        P("大底EL(m)", "Floor EL(m)", "底版EL(m)");

    public static string ColSoffitEl =>
        P("版底EL(m)", "Slab EL(m)", "版下EL(m)");

    public static string ColGirder =>
        P("梁深(m)", "Beam(m)", "梁成(m)");

    public static string ColVent =>
        P("通氣(m)", "Vent(m)", "通気(m)");

    public static string ColEffVol =>
        P("有效容積(m³)", "Eff. vol.(m³)", "有効容量(m³)");

    public static string ColReturnPeriod =>
        P("重現期(年)", "T (yr)", "再現期間(年)");

    public static string ColInflowPeak =>
        P("入流洪峰(cms)", "Inflow peak(cms)", "流入ピーク(cms)");

    public static string ColOutflowPeak =>
        P("抽排峰值(cms)", "Pumped peak(cms)", "排水ピーク(cms)");

    public static string ColReduction =>
        P("削峰率", "Reduction", "ピーク低減率");

    public static string ColUsedVol =>
        P("動用庫容(m³)", "Used vol.(m³)", "使用容量(m³)");

    public static string ColVolFs =>
        P("容量FS", "Volume FS", "容量FS");

    public static string ColDrawdown =>
        P("排空時間", "Drawdown", "排水完了時間");

    public static string ColHeadDiff =>
        P("倉間差(m)", "Head diff.(m)", "槽間水位差(m)");

    public static string ColVerdict =>
        P("檢核結果", "Result", "照査結果");

    public static string InvalidInputs =>
        P("輸入數值格式超出合理工程範圍（請確認面積、降雨強度、係數與門檻均為有效數值）。",
          "Input values are outside a reasonable engineering range (check that area, rainfall intensity, coefficients and thresholds are valid numbers).",
          "入力値が工学的に妥当な範囲外です（面積、降雨強度、係数、閾値が有効な数値か確認してください）。");

    /// <summary>
    /// The format "0.00" rounds the depth to two places, using the current culture's decimal
    /// separator as interpolation does; for example, 0.3 prints as "0.30".
    /// </summary>
    public static string ChamberDepthInsufficient(double minDepth) =>
        P($"筏基分倉有效儲水深不足（大梁底扣除通氣孔後須高於池底加死水深至少 {minDepth:0.00} m）。",
          $"Effective storage depth of a raft chamber is insufficient (the girder soffit minus the vent margin must be at least {minDepth:0.00} m above the floor plus dead storage depth).",
          $"ピットの有効貯留水深が不足しています（大梁下端から通気余裕を差し引いた高さは、底面＋死水深より {minDepth:0.00} m 以上高くする必要があります）。");

    public static string StageStop(double elev) =>
        P($"停機保護 EL.{elev:0.00} m", $"Stop protection EL.{elev:0.00} m", $"停止保護 EL.{elev:0.00} m");

    /// <summary>
    /// This fragment and the alarm fragment begin with a " | " separator, while StageStop does not,
    /// so they read as continuations after the stop text. For example, pump 1 with start 12.346 and
    /// stop 11.8 gives " | P-1 start EL.12.35 m (stop EL.11.80 m)".
    /// </summary>
    public static string StagePump(int pump, double startElev, double stopElev) =>
        P($" ｜ P-{pump} 起抽 EL.{startElev:0.00} m（停 EL.{stopElev:0.00} m）",
          $" | P-{pump} start EL.{startElev:0.00} m (stop EL.{stopElev:0.00} m)",
          $" ｜ P-{pump} 起動 EL.{startElev:0.00} m（停止 EL.{stopElev:0.00} m）");

    public static string StageAlarm(double alarmElev, double ventElev) =>
        P($" ｜ 超高警報 EL.{alarmElev:0.00} m ｜ 梁底通氣上限 EL.{ventElev:0.00} m",
          $" | High alarm EL.{alarmElev:0.00} m | Girder vent limit EL.{ventElev:0.00} m",
          $" ｜ 高水位警報 EL.{alarmElev:0.00} m ｜ 梁下通気上限 EL.{ventElev:0.00} m");

    /// <summary>
    /// capPercent is printed with format "0" and a percent sign and no scaling, so 30 shows "30%"
    /// but a ratio of 0.3 would show "0%". Volumes print to one decimal place.
    /// </summary>
    public static string LidCapped(double rawLid, double capPercent, double credited) =>
        P($"LID／雨水貯留原始體積 ({rawLid:0.0} m³) 超過折抵上限比例 ({capPercent:0}%)，已截斷採計 {credited:0.0} m³。",
          $"LID / rainwater storage volume ({rawLid:0.0} m³) exceeds the credit cap ratio ({capPercent:0}%); {credited:0.0} m³ is credited.",
          $"LID・雨水貯留の容量 ({rawLid:0.0} m³) が控除上限比率 ({capPercent:0}%) を超えるため、{credited:0.0} m³ で打ち切りました。");

    /// <summary>
    /// The flows print to four decimal places, so 0.01234 shows as "0.0123" and small gaps between
    /// the needed flow and the allowed flow stay visible.
    /// </summary>
    public static string DrainExceeds(double volume, double hours, double needCms, double allowCms) =>
        P($"物理極限提醒：有效容量 {volume:0.0} m³ 於 {hours:0.0} hr 排空需 {needCms:0.0000} cms，大於容許上限 {allowCms:0.0000} cms。",
          $"Physical limit: draining the effective volume of {volume:0.0} m³ within {hours:0.0} hr needs {needCms:0.0000} cms, more than the allowable limit of {allowCms:0.0000} cms.",
          $"物理的限界：有効容量 {volume:0.0} m³ を {hours:0.0} hr で排水するには {needCms:0.0000} cms が必要で、許容上限 {allowCms:0.0000} cms を超えます。");

    /// <summary>
    /// Both counts print as integers, and the same sentence is used whatever the gap between
    /// current and minimum.
    /// </summary>
    public static string NoStandby(int current, int minimum) =>
        P($"可靠度提醒：目前備援機為 {current} 台，建議至少配置 {minimum} 台法定備援抽水機（N+1 台制）。",
          $"Reliability: there are {current} standby pumps; provide at least {minimum} required standby pump (N+1).",
          $"信頼性：現在の予備ポンプは {current} 台です。法定予備ポンプを {minimum} 台以上配置してください（N+1 方式）。");

    /// <summary>
    /// Both the head difference and its limit are rounded to two places, so a difference of 0.304
    /// against a 0.30 limit prints as "0.30 m (&gt; 0.30 m)".
    /// </summary>
    public static string LinkBottleneck(double headDiff, double limit) =>
        P($"分倉連通孔口瓶頸警示：倉間最大水頭差達 {headDiff:0.00} m (> {limit:0.00} m)，建議加大穿梁套管直徑或增設並列連通孔數。",
          $"Inter-chamber opening bottleneck: the maximum head difference between chambers reaches {headDiff:0.00} m (> {limit:0.00} m); enlarge the sleeves through the girders or add more openings.",
          $"ピット間連通孔のボトルネック：槽間の最大水位差が {headDiff:0.00} m (> {limit:0.00} m) に達しています。梁貫通スリーブ径を大きくするか、連通孔を追加してください。");

    /// <summary>
    /// Builds the closing summary line; the pass flag selects only the bracketed verdict, and the
    /// volume and pump text is the same in both branches.
    /// </summary>
    public static string Summary(bool pass, double raftVol, double lidVol, int duty, int standby,
                                 double unitCms, double unitCmm, double totalCms, double allowCms)
    {
        // The total storage is summed from the unrounded inputs before formatting, so it can
        // differ from the sum of the displayed parts: raft 100.04 and lid 20.04 show "100.0 + 20.0
        // = 120.1". Flows print to four places, except m³/min, which prints to two.
        if (!pass)
        {
            return P($"【需調整容量或控制】筏基總淨容量 {raftVol:0.0} m³ ＋ 保水折抵 {lidVol:0.0} m³ ＝ 總調蓄 {raftVol + lidVol:0.0} m³ ｜ 抽水機：{duty} 主 + {standby} 備（共 {duty + standby} 台），單台 {unitCms:0.0000} cms ({unitCmm:0.00} m³/min)，並聯 {totalCms:0.0000} ≤ 上限 {allowCms:0.0000} cms",
                     $"[Adjust volume or controls] Raft net volume {raftVol:0.0} m³ + retention credit {lidVol:0.0} m³ = total storage {raftVol + lidVol:0.0} m³ | Pumps: {duty} duty + {standby} standby ({duty + standby} total), {unitCms:0.0000} cms each ({unitCmm:0.00} m³/min), combined {totalCms:0.0000} ≤ limit {allowCms:0.0000} cms",
                     $"【容量または制御の調整が必要】ピット総有効容量 {raftVol:0.0} m³ ＋ 保水控除 {lidVol:0.0} m³ ＝ 総貯留量 {raftVol + lidVol:0.0} m³ ｜ ポンプ：主 {duty} 台 + 予備 {standby} 台（計 {duty + standby} 台）、1 台 {unitCms:0.0000} cms ({unitCmm:0.00} m³/min)、並列 {totalCms:0.0000} ≤ 上限 {allowCms:0.0000} cms");
        }

        return P($"【配算合格】筏基總淨容量 {raftVol:0.0} m³ ＋ 保水折抵 {lidVol:0.0} m³ ＝ 總調蓄 {raftVol + lidVol:0.0} m³ ｜ 抽水機：{duty} 主 + {standby} 備（共 {duty + standby} 台），單台 {unitCms:0.0000} cms ({unitCmm:0.00} m³/min)，並聯 {totalCms:0.0000} ≤ 上限 {allowCms:0.0000} cms",
                 $"[Sizing OK] Raft net volume {raftVol:0.0} m³ + retention credit {lidVol:0.0} m³ = total storage {raftVol + lidVol:0.0} m³ | Pumps: {duty} duty + {standby} standby ({duty + standby} total), {unitCms:0.0000} cms each ({unitCmm:0.00} m³/min), combined {totalCms:0.0000} ≤ limit {allowCms:0.0000} cms",
                 $"【配算合格】ピット総有効容量 {raftVol:0.0} m³ ＋ 保水控除 {lidVol:0.0} m³ ＝ 総貯留量 {raftVol + lidVol:0.0} m³ ｜ ポンプ：主 {duty} 台 + 予備 {standby} 台（計 {duty + standby} 台）、1 台 {unitCms:0.0000} cms ({unitCmm:0.00} m³/min)、並列 {totalCms:0.0000} ≤ 上限 {allowCms:0.0000} cms");
    }

    public static string AllClear =>
        P("✓ 物理合理性診斷：分倉連通水頭順暢、N+1 備援與排空時間均無異常。",
          "✓ Physical plausibility: inter-chamber heads, N+1 standby and drawdown time show no issues.",
          "✓ 物理的妥当性診断：ピット間の水位差、N+1 予備、排水完了時間に異常はありません。");

    /// <summary>
    /// Single-cell verdicts for the check table; only the volume FS and drawdown verdicts embed a
    /// threshold.
    /// </summary>
    public static string VerdictAllPass =>
        P("✓ 全數合格", "✓ All pass", "✓ すべて合格");

    public static string VerdictOvertopped =>
        P("✗ 滿倉溢頂/觸梁", "✗ Overtopped / hits girder", "✗ 満水・梁到達");

    /// <summary>
    /// The required FS prints to two places, so 1.2 appears as "✗ Volume FS&lt;1.20".
    /// </summary>
    public static string VerdictVolumeFs(double reqFs) =>
        P($"✗ 容量FS<{reqFs:0.00}", $"✗ Volume FS<{reqFs:0.00}", $"✗ 容量FS<{reqFs:0.00}");

    public static string VerdictOverDischarge =>
        P("✗ 超容許排放", "✗ Exceeds allowable discharge", "✗ 許容放流量超過");

    /// <summary>
    /// The hour limit is rounded to a whole number by format "0", so 48.6 appears as "✗
    /// Drawdown&gt;49h".
    /// </summary>
    public static string VerdictDrawdown(double maxHours) =>
        P($"✗ 排空>{maxHours:0}h", $"✗ Drawdown>{maxHours:0}h", $"✗ 排水完了>{maxHours:0}h");
}
