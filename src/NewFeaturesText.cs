/*
 * Supplies the three-language (Chinese, English, Japanese) labels, titles and status-bar summaries
 * for the off-screen figures: gabion and MSE walls, borehole sections, rainfall infiltration
 * FS(t), culvert profiles, detention pond optimization and multi-scenario overlays. It also
 * supplies the messages for writing a borehole section into a slope. Every member passes its three
 * variants to P, and each property is expression-bodied, so the text is rebuilt on every read
 * rather than cached. Most numbers arrive already formatted as strings, so the caller decides
 * their rounding; only the members that take a double apply a format here. Load-case names are
 * passed through CoreText.En and CoreText.Ja for the English and Japanese variants, while the
 * Chinese variant shows the raw value.
 */
namespace HydroStudio;

// 新功能離屏示意圖之三語字串：圖面標籤 + 狀態列結論
internal static class NewFeaturesText
{
    /// <summary>
    /// All three interpolated strings are built before UiI18n.Pick is called, so each call formats
    /// every variant; the argument order zh, en, ja has to match Pick's parameter order.
    /// </summary>
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// Chinese and Japanese join list items with the ideographic comma and no spaces, while English
    /// uses a comma and a space; callers building lists should use these instead of a hard-coded
    /// comma.
    /// </summary>
    public static string ListSep   => P("、", ", ", "、");
    public static string SlashSep  => P("／", " / ", "／");

    // ---- 圖表項目標籤 ----
    public static string GabionItem(string name, string loadCase)
        => P($"蛇籠擋土牆：{name}（{loadCase}）", $"Gabion wall: {name} ({CoreText.En(loadCase)})", $"かご枠擁壁：{name}（{CoreText.Ja(loadCase)}）");
    /// <summary>
    /// Unlike GabionItem, there is no load case here, so no CoreText translation is involved;
    /// Chinese and Japanese use a full-width colon.
    /// </summary>
    public static string MseItem(string name)
        => P($"加勁擋土牆：{name}", $"MSE wall: {name}", $"補強土壁：{name}");
    public static string ProfileItem(string name)
        => P($"鑽孔地層剖面：{name}", $"Borehole stratigraphic section: {name}", $"ボーリング地層断面：{name}");

    // ---- 離屏圖面：蛇籠擋土牆 ----
    public static string GabionTitle(string name, string loadCase)
        => P($"蛇籠擋土牆 {name}（{loadCase}）", $"Gabion wall {name} ({CoreText.En(loadCase)})", $"かご枠擁壁 {name}（{CoreText.Ja(loadCase)}）");
    /// <summary>
    /// ng is the number of failing checks. Zero selects the all-pass wording, and any other value,
    /// including a negative one, selects the failure wording that prints ng. For example, ng = 2
    /// gives "... 2 checks fail". English separates the verdict with two ASCII spaces where Chinese
    /// and Japanese use one ideographic space.
    /// </summary>
    public static string GabionInfo(string fsSliding, string fsOverturning, int interfaces, int ng)
        => ng == 0
            ? P($"基底滑動 FS {fsSliding}、傾倒 FS {fsOverturning}；{interfaces} 處層間介面　各項安定檢核符合",
                $"Base sliding FS {fsSliding}, overturning FS {fsOverturning}; {interfaces} layer interfaces  all stability checks pass",
                $"底面滑動 FS {fsSliding}、転倒 FS {fsOverturning}；層間境界 {interfaces} か所　安定照査はすべて満足")
            : P($"基底滑動 FS {fsSliding}、傾倒 FS {fsOverturning}；{interfaces} 處層間介面　{ng} 項不符合",
                $"Base sliding FS {fsSliding}, overturning FS {fsOverturning}; {interfaces} layer interfaces  {ng} checks fail",
                $"底面滑動 FS {fsSliding}、転倒 FS {fsOverturning}；層間境界 {interfaces} か所　{ng} 項目が不適合");

    // ---- 離屏圖面：加勁土擋土牆 ----
    public static string MseTitle(string name) => P($"加勁擋土牆 {name}", $"MSE wall {name}", $"補強土壁 {name}");
    /// <summary>
    /// This has the same zero/non-zero branching on ng as GabionInfo. The failure wording tells the
    /// reader to look for the red layers in the figure.
    /// </summary>
    public static string MseInfo(int levels, string ka, string kab, int ng)
        => ng == 0
            ? P($"加勁材 {levels} 層、Ka {ka}、Kab {kab}　外部與內部穩定皆符合",
                $"{levels} reinforcement layers, Ka {ka}, Kab {kab}  external and internal stability OK",
                $"補強材 {levels} 層、Ka {ka}、Kab {kab}　外的・内的安定ともに満足")
            : P($"加勁材 {levels} 層、Ka {ka}、Kab {kab}　{ng} 項不符合（紅色層）",
                $"{levels} reinforcement layers, Ka {ka}, Kab {kab}  {ng} checks fail (red layers)",
                $"補強材 {levels} 層、Ka {ka}、Kab {kab}　{ng} 項目が不適合（赤色の層）");

    // ---- 離屏圖面：鑽孔地層剖面 ----
    public static string BoreStation(string name, string station)
        => P($"{name} 里程 {station} m", $"{name} station {station} m", $"{name} 追加距離 {station} m");
    public static string ProfileTitle(string name)
        => P($"鑽孔地層剖面 {name}", $"Borehole stratigraphic section {name}", $"ボーリング地層断面 {name}");
    /// <summary>
    /// The canWrite suffix is appended outside the interpolation in every language. When it is
    /// false, the suffix gives the same reason as ProfileLacksSoil: missing soil parameters.
    /// </summary>
    public static string ProfileInfo(string bores, string units, bool canWrite)
        => P($"{bores}；地層 {units}" + (canWrite ? "　可寫入邊坡" : "　（部分單元缺土壤參數，無法寫入邊坡）"),
             $"{bores}; strata {units}" + (canWrite ? "  can be written to a slope" : "  (some units lack soil parameters; cannot be written to a slope)"),
             $"{bores}；地層 {units}" + (canWrite ? "　斜面に書込み可" : "　（一部の地層に土質パラメータがないため斜面に書き込めません）"));

    // ---- 鑽孔剖面寫入邊坡 ----
    public static string CheckLocateSource => P("檢核定位", "From check", "照査から");
    /// <summary>
    /// n is printed exactly as given; the caller decides whether numbering starts at 0 or 1.
    /// </summary>
    public static string SlopeDefault(int n) => P($"邊坡 {n}", $"Slope {n}", $"斜面 {n}");
    /// <summary>
    /// The double-bracket name follows TOML array-of-tables syntax and stays untranslated in all
    /// three languages, so it matches the key in the project file.
    /// </summary>
    public static string NoSlopes => P(
        "專案無 [[swc.slopes]]：請先於參數面板新增邊坡分析，再寫入鑽孔剖面",
        "The project has no [[swc.slopes]]: add a slope analysis in the parameter panel first, then write the borehole section.",
        "プロジェクトに [[swc.slopes]] がありません。先にパラメータパネルで斜面解析を追加してから、ボーリング断面を書き込んでください。");
    public static string WriteSlopeTitle => P("寫入邊坡", "Write to slope", "斜面に書込み");
    /// <summary>
    /// The prompt names the keys being replaced (ground, layers, water_table under
    /// [swc.slopes.model]) and promises that other settings stay unchanged and that the write can
    /// be undone. If the write logic changes, this text must be updated with it.
    /// </summary>
    public static string WriteSlopePrompt(string profile) => P(
        $"以鑽孔剖面「{profile}」之地表、地層（含土壤參數）與地下水位取代下列邊坡之剖面模型（[swc.slopes.model] 之 ground、layers、water_table）；其餘設定不變，可復原：",
        $"Replace the section model of the slope below ([swc.slopes.model] ground, layers, water_table) with the ground surface, strata (with soil parameters) and groundwater level of borehole section \"{profile}\". Other settings are unchanged; this can be undone:",
        $"ボーリング断面「{profile}」の地表面・地層（土質パラメータを含む）・地下水位で、下記の斜面の断面モデル（[swc.slopes.model] の ground、layers、water_table）を置き換えます。その他の設定は変更されず、元に戻せます：");
    public static string ProfileLacksSoil(string profile) => P(
        $"剖面 {profile} 部分單元缺土壤參數，無法寫入邊坡",
        $"Section {profile}: some units lack soil parameters; cannot write to a slope",
        $"断面 {profile} は一部の地層に土質パラメータがないため、斜面に書き込めません");
    /// <summary>
    /// error is inserted verbatim in every language and is not translated.
    /// </summary>
    public static string WriteSlopeFailed(string error)
        => P($"寫入邊坡失敗：{error}", $"Failed to write to slope: {error}", $"斜面への書込みに失敗しました：{error}");
    public static string WriteSlopeUndoLabel(string profile, string slope)
        => P($"鑽孔剖面 {profile} 寫入邊坡「{slope}」", $"Write borehole section {profile} to slope \"{slope}\"", $"ボーリング断面 {profile} を斜面「{slope}」に書込み");
    /// <summary>
    /// withWaterTable only decides whether "groundwater level" is listed after the point and layer
    /// counts. Both branches cite Ctrl+Z and F5, so the text must stay in step with those key
    /// bindings.
    /// </summary>
    public static string WroteSlope(string profile, string slope, int groundPts, int layers, bool withWaterTable)
        => withWaterTable
            ? P($"已將鑽孔剖面「{profile}」寫入邊坡「{slope}」之剖面模型（地表 {groundPts} 點、地層 {layers} 層、地下水位；結構變更，Ctrl+Z 復原、F5 重算）",
                $"Wrote borehole section \"{profile}\" to the section model of slope \"{slope}\" ({groundPts} ground points, {layers} strata, groundwater level; structural change, Ctrl+Z to undo, F5 to recalculate)",
                $"ボーリング断面「{profile}」を斜面「{slope}」の断面モデルに書き込みました（地表 {groundPts} 点、地層 {layers} 層、地下水位。構成変更：Ctrl+Z で元に戻す、F5 で再計算）")
            : P($"已將鑽孔剖面「{profile}」寫入邊坡「{slope}」之剖面模型（地表 {groundPts} 點、地層 {layers} 層；結構變更，Ctrl+Z 復原、F5 重算）",
                $"Wrote borehole section \"{profile}\" to the section model of slope \"{slope}\" ({groundPts} ground points, {layers} strata; structural change, Ctrl+Z to undo, F5 to recalculate)",
                $"ボーリング断面「{profile}」を斜面「{slope}」の断面モデルに書き込みました（地表 {groundPts} 点、地層 {layers} 層。構成変更：Ctrl+Z で元に戻す、F5 で再計算）");

    // ---- 圖表來源標籤 ----
    public static string FstSource(string slope)
        => P($"暴雨入滲 FS(t)：{slope}", $"Rainfall infiltration FS(t): {slope}", $"降雨浸透 FS(t)：{slope}");
    /// <summary>
    /// The culvert name is the only variable part; the HGL and EGL abbreviations are the same in
    /// all languages.
    /// </summary>
    public static string CulvertSource(string culvert)
        => P($"涵洞縱斷面：{culvert}（進出口控制、HGL／EGL）", $"Culvert profile: {culvert} (inlet/outlet control, HGL / EGL)", $"カルバート縦断：{culvert}（入口・出口制御、HGL／EGL）");
    public static string PondOptSource => P("滯洪池自動尋優：最佳解演算歷線", "Detention pond optimization: optimal routing hydrograph", "調整池自動最適化：最適解の追跡ハイドログラフ");

    // ---- 離屏圖面：暴雨入滲 FS(t) ----
    public static string RainIntensity => P("降雨強度 (mm/h)", "Rainfall intensity (mm/h)", "降雨強度 (mm/h)");
    public static string Unsaturated => P("未飽和（全數入滲）", "Unsaturated (full infiltration)", "不飽和（全量浸透）");
    public static string SurfaceSaturated => P("地表飽和（積水、超滲）", "Surface saturated (ponding, excess)", "地表飽和（湛水・浸透超過）");
    public static string SeriesFst => P("FS(t)（淺層無限邊坡）", "FS(t) (shallow infinite slope)", "FS(t)（表層無限長斜面）");
    /// <summary>
    /// The "0.0#" format keeps one or two decimals: 1 becomes "1.0" and 1.25 stays "1.25". String
    /// interpolation formats with the current culture's decimal separator.
    /// </summary>
    public static string SeriesRequired(double req) => P($"規定值 {req:0.0#}", $"Required {req:0.0#}", $"規定値 {req:0.0#}");
    public static string SeriesWettingFront => P("濕潤鋒深度 h (m)", "Wetting front depth h (m)", "湿潤前線深さ h (m)");
    /// <summary>
    /// The "0.##" format drops trailing zeros: 3 prints as "3", 2.5 as "2.5" and 2.456 as "2.46".
    /// </summary>
    public static string MarkFirstBelow(double t)
        => P($"跌破規定值 t = {t:0.##} h", $"Below required at t = {t:0.##} h", $"規定値を下回る t = {t:0.##} h");
    /// <summary>
    /// FS always shows three decimals (1.2 prints as "1.200"), while t uses "0.##" as in
    /// MarkFirstBelow.
    /// </summary>
    public static string MarkMinFs(double fs, double t)
        => P($"最小 FS {fs:0.000} @ {t:0.##} h（未跌破）", $"Min FS {fs:0.000} @ {t:0.##} h (not below)", $"最小 FS {fs:0.000} @ {t:0.##} h（規定値以上）");
    public static string AxisTimeFromRain => P("時間 (h，自降雨起點)", "Time (h, from rainfall start)", "時間 (h、降雨開始から)");
    public static string AxisFs => P("安全係數 FS", "Factor of safety FS", "安全率 FS");
    public static string AxisWettingFront => P("濕潤鋒深度 (m)", "Wetting front depth (m)", "湿潤前線深さ (m)");
    /// <summary>
    /// When firstBelowH has a value, the pattern match unwraps it into below and the "falls below"
    /// wording is chosen. For example, 3.5 with req 1.2 gives "falls below 1.2 at 3.5 h". When it
    /// is null, the "never below" wording is chosen and req goes unused. ponded and steps are
    /// printed as a count out of a total, such as 4/24.
    /// </summary>
    public static string FstInfo(string rainSource, string xs, string beta, string minFs, string minT, double? firstBelowH, double req, int ponded, int steps)
        => firstBelowH is double below
            ? P($"{rainSource}；坡段 x {xs} m、β {beta}°；最小 FS {minFs} @ {minT} h；第 {below:0.##} h 跌破 {req:0.0#}；地表飽和 {ponded}／{steps} 時段",
                $"{rainSource}; slope segment x {xs} m, β {beta}°; min FS {minFs} @ {minT} h; falls below {req:0.0#} at {below:0.##} h; surface saturated in {ponded}/{steps} steps",
                $"{rainSource}；斜面区間 x {xs} m、β {beta}°；最小 FS {minFs} @ {minT} h；{below:0.##} h で {req:0.0#} を下回る；地表飽和 {ponded}／{steps} 時間帯")
            : P($"{rainSource}；坡段 x {xs} m、β {beta}°；最小 FS {minFs} @ {minT} h；全程未跌破；地表飽和 {ponded}／{steps} 時段",
                $"{rainSource}; slope segment x {xs} m, β {beta}°; min FS {minFs} @ {minT} h; never below the required value; surface saturated in {ponded}/{steps} steps",
                $"{rainSource}；斜面区間 x {xs} m、β {beta}°；最小 FS {minFs} @ {minT} h；全期間で規定値以上；地表飽和 {ponded}／{steps} 時間帯");

    // ---- 離屏圖面：涵洞縱斷面 ----
    public static string SeriesCulvertInvert => P("涵底", "Culvert invert", "カルバート底");
    public static string SeriesCulvertCrown => P("涵頂", "Culvert crown", "カルバート頂");
    /// <summary>
    /// The inlet-control and outlet-control headwater labels both fix three decimals, so the two
    /// series align in the legend.
    /// </summary>
    public static string SeriesInletControlHw(double hw)
        => P($"進口控制頂水位 {hw:0.000}", $"Inlet-control headwater {hw:0.000}", $"入口制御の上流水位 {hw:0.000}");
    public static string SeriesOutletControlHw(double hw)
        => P($"出口控制頂水位 {hw:0.000}", $"Outlet-control headwater {hw:0.000}", $"出口制御の上流水位 {hw:0.000}");
    public static string SeriesTailwater(double tw) => P($"尾水位 {tw:0.000}", $"Tailwater {tw:0.000}", $"下流水位 {tw:0.000}");
    public static string SeriesHgl => P("HGL（出口控制滿流近似）", "HGL (outlet control, full-flow approx.)", "HGL（出口制御・満流近似）");
    public static string SeriesEgl => P("EGL（出口控制能量線）", "EGL (outlet control energy line)", "EGL（出口制御エネルギー線）");
    /// <summary>
    /// outletControl only switches the control-type wording; hw arrives preformatted and is shown
    /// in metres.
    /// </summary>
    public static string CulvertTitle(string culvert, bool outletControl, string hw)
        => outletControl
            ? P($"涵洞縱斷面 {culvert}：出口控制 HW = {hw} m", $"Culvert profile {culvert}: outlet control HW = {hw} m", $"カルバート縦断 {culvert}：出口制御 HW = {hw} m")
            : P($"涵洞縱斷面 {culvert}：進口控制 HW = {hw} m", $"Culvert profile {culvert}: inlet control HW = {hw} m", $"カルバート縦断 {culvert}：入口制御 HW = {hw} m");
    /// <summary>
    /// Stations are measured from the inlet face, which is station 0.
    /// </summary>
    public static string AxisStationFromInlet => P("站距 (m，0 = 進口面)", "Station (m, 0 = inlet face)", "距離 (m、0 = 入口面)");
    public static string AxisElevation => P("高程 (m)", "Elevation (m)", "標高 (m)");
    public static string CulvertInfo(string q, string hwd, string velocity, string basis)
        => P($"設計流量 {q} cms、HW/D {hwd}、出口流速 {velocity} m/s（{basis}）",
             $"Design flow {q} cms, HW/D {hwd}, outlet velocity {velocity} m/s ({basis})",
             $"設計流量 {q} cms、HW/D {hwd}、出口流速 {velocity} m/s（{basis}）");

    // ---- 離屏圖面：滯洪池自動尋優 ----
    public static string SeriesInflowPost => P("入流（開發後）", "Inflow (post-development)", "流入（開発後）");
    public static string PeakInflow => P("入流 Qp", "Inflow Qp", "流入 Qp");
    public static string SeriesOptimalOutflow => P("最佳解出流", "Optimal outflow", "最適解の流出");
    public static string PeakOutflow => P("出流 Qp", "Outflow Qp", "流出 Qp");
    /// <summary>
    /// The "0.####" format allows up to four decimals and drops trailing zeros, so 0.25 prints as
    /// "0.25" and 0.12345 as "0.1235".
    /// </summary>
    public static string SeriesAllowable(double qa)
        => P($"容許排放 Qallow {qa:0.####}", $"Allowable discharge Qallow {qa:0.####}", $"許容放流量 Qallow {qa:0.####}");
    public static string SeriesPondLevel => P("池水位 (m)", "Pond level (m)", "池水位 (m)");
    /// <summary>
    /// returnPeriod is a whole number of years.
    /// </summary>
    public static string PondOptTitle(int returnPeriod)
        => P($"滯洪池自動尋優 {returnPeriod} 年：最佳解演算歷線", $"Detention pond optimization, {returnPeriod}-year: optimal routing hydrograph", $"調整池自動最適化 {returnPeriod} 年：最適解の追跡ハイドログラフ");
    public static string AxisTimeMin => P("時間 (分)", "Time (min)", "時間 (分)");
    public static string AxisFlowCms => P("流量 (cms)", "Flow (cms)", "流量 (cms)");
    public static string AxisWaterLevel => P("水位 (m)", "Water level (m)", "水位 (m)");
    /// <summary>
    /// Every measure except the candidate and feasible counts arrives preformatted, including
    /// evaluations.
    /// </summary>
    public static string PondOptInfo(string depth, string width, string length, string orifice, string cost, int candidates, int feasible, string evaluations)
        => P($"池深 {depth} m、池底 {width} × {length} m、孔口 Ø {orifice} m、造價 {cost}；候選 {candidates} 列（可行 {feasible}）、演算 {evaluations} 次",
             $"Pond depth {depth} m, bottom {width} × {length} m, orifice Ø {orifice} m, cost {cost}; {candidates} candidates ({feasible} feasible), {evaluations} evaluations",
             $"池深 {depth} m、池底 {width} × {length} m、オリフィス Ø {orifice} m、工事費 {cost}；候補 {candidates} 件（実行可能 {feasible}）、計算 {evaluations} 回");

    // ---- 多方案疊圖 ----
    public static string NoScenarios => P(
        "專案無 [[scenarios]]：可於參數面板「更多 › 存為比較方案」新增",
        "The project has no [[scenarios]]: add one with \"More › Save as comparison scenario\" in the parameter panel",
        "プロジェクトに [[scenarios]] がありません。パラメータパネルの「その他 › 比較ケースとして保存」で追加できます");
    public static string ScenarioDefault(int n) => P($"方案 {n}", $"Scenario {n}", $"ケース {n}");
    /// <summary>
    /// index and count are printed as given; the caller decides whether index starts at 0 or 1.
    /// </summary>
    public static string OverlayComputing(int index, int count, string name)
        => P($"多方案疊圖：計算方案 {index}／{count}「{name}」…", $"Scenario overlay: computing scenario {index}/{count} \"{name}\"…", $"複数ケース重ね表示：ケース {index}／{count}「{name}」を計算中…");
    public static string OverlayFailed(string error)
        => P($"多方案疊圖失敗：{error}", $"Scenario overlay failed: {error}", $"複数ケース重ね表示に失敗しました：{error}");
    public static string OverlayDone(int count)
        => P($"多方案疊圖：已計算 {count} 個方案（快速模式）", $"Scenario overlay: computed {count} scenarios (fast mode)", $"複数ケース重ね表示：{count} ケースを計算しました（高速モード）");
    public static string SeriesScenario(string name) => P($"方案｜{name}", $"Scenario | {name}", $"ケース｜{name}");
    /// <summary>
    /// The peak always prints with four decimals in cms, so 0.5 prints as "0.5000".
    /// </summary>
    public static string ScenarioPeak(string name, double peak)
        => P($"方案「{name}」出流洪峰 {peak:0.0000} cms", $"Scenario \"{name}\" peak outflow {peak:0.0000} cms", $"ケース「{name}」流出ピーク {peak:0.0000} cms");
    /// <summary>
    /// The envelope label states it is the maximum over scenarios.
    /// </summary>
    public static string SeriesEnvelope => P("包絡線（各方案最大）", "Envelope (max of scenarios)", "包絡線（各ケース最大）");
}
