/*
 * Supplies the Chinese, English and Japanese strings for flux lines (cross-section discharge
 * lines), always passing the three variants to UiI18n.Pick in that order. Peak and time texts take
 * the peak discharge in cms and its time in seconds, dividing the time by 60 for display in
 * minutes, so 5400 s reads "@ 90 min". PeakInfo, NetVolume and InfoLine compose the summary line:
 * the series name, then the peak text, then a volume suffix that already carries its own leading
 * separator. ChartTitle chooses the multi-line wording when no single name is given.
 */
namespace HydroStudio;

/// <summary>
/// 斷面流量線相關字串（中、英、日三語）：來源說明、歷線標題與軸標題、洪峰摘要、地圖尖峰標籤、
/// 邊欄說明與新增對話框訊息。流量歷線正值＝沿斷面線繪製方向之左側法向。
/// </summary>
internal static class FluxLineText
{
    /// <summary>情境缺名稱時之備援標籤。</summary>
    public static string CaseFallback(int k) =>
        UiI18n.Pick("情境 " + k, $"Case {k}", $"ケース {k}");

    /// <summary>來源說明：全部斷面流量線（數量）。</summary>
    public static string SourceAll(int count) =>
        UiI18n.Pick($"斷面流量線：全部 {count} 條流量歷線（各情境）", $"Flux lines: all {count} discharge hydrographs (each case)", $"断面流量線：全 {count} 本の流量ハイドログラフ（各ケース）");

    /// <summary>來源說明：單條斷面流量線（名稱）。</summary>
    public static string SourceOne(string name) =>
        UiI18n.Pick("斷面流量線「" + name + "」流量歷線（各情境）", "Flux line \"" + name + "\" discharge hydrograph (each case)", "断面流量線「" + name + "」の流量ハイドログラフ（各ケース）");

    /// <summary>洪峰摘要（含洪峰時間者附加分鐘）；無洪峰者顯示未載。</summary>
    public static string PeakInfo(double? peak, double? tPeakS) =>
        peak is double p
            ? UiI18n.Pick($"洪峰 {p:0.####} cms" + (tPeakS is double tp ? $" @ {tp / 60.0:0.#} 分" : ""), $"peak {p:0.####} cms" + (tPeakS is double tp2 ? $" @ {tp2 / 60.0:0.#} min" : ""), $"ピーク {p:0.####} cms" + (tPeakS is double tp3 ? $" @ {tp3 / 60.0:0.#} 分" : ""))
            : UiI18n.Pick("洪峰未載", "peak not reported", "ピーク未記録");

    /// <summary>左側摘要行之淨通過體積後綴。</summary>
    public static string NetVolume(double v) =>
        UiI18n.Pick($"、淨通過體積 {v:#,0.#} m³", $", net volume passed {v:#,0.#} m³", $"、正味通過体積 {v:#,0.#} m³");

    /// <summary>左側摘要行：「{名}：洪峰 … cms @ … 分、淨通過體積 … m³」。</summary>
    public static string InfoLine(string series, string peak, string volume) =>
        UiI18n.Pick(series + "：" + peak + volume, series + ": " + peak + volume, series + "：" + peak + volume);

    /// <summary>歷線頁標題：單線／多線（條數）。</summary>
    public static string ChartTitle(string? single, int count) =>
        single == null
            ? UiI18n.Pick($"斷面流量線流量歷線（{count} 條）：各輸出時段平均流量（正值＝流向斷面線繪製方向之左側）", $"Flux line discharge hydrographs ({count} lines): mean discharge per output interval (positive = toward the left of the drawing direction)", $"断面流量線の流量ハイドログラフ（{count} 本）：各出力区間の平均流量（正＝断面線の描画方向に対して左側への流れ）")
            : UiI18n.Pick("斷面流量線「" + single + "」流量歷線：各輸出時段平均流量（正值＝流向斷面線繪製方向之左側）", "Flux line \"" + single + "\" discharge hydrograph: mean discharge per output interval (positive = toward the left of the drawing direction)", "断面流量線「" + single + "」の流量ハイドログラフ：各出力区間の平均流量（正＝断面線の描画方向に対して左側への流れ）");

    /// <summary>歷線頁 X／Y 軸標題。</summary>
    public static string XTitle => UiI18n.Pick("時間 (分)", "Time (min)", "時間 (分)");
    /// <summary>
    /// Discharge is labelled cms in every language, matching the units in PeakInfo and MapPeak.
    /// </summary>
    public static string YTitle => UiI18n.Pick("流量 (cms)", "Discharge (cms)", "流量 (cms)");

    /// <summary>歷線頁說明文。</summary>
    public static string ChartNote =>
        UiI18n.Pick("時間自暴雨起點；正值為沿斷面線繪製方向之左側法向（地圖箭頭）；洪峰為逐計算步之步平均流量中絕對值最大者（保留正負號），故可高於時段平均；點選圖例可切換系列", "Time is measured from the start of the storm; positive values follow the left-hand normal of the flux line's drawing direction (map arrow); the peak is the step-mean discharge with the largest absolute value over all computation steps (sign kept), so it can exceed the interval mean; click the legend to toggle series", "時間は降雨開始からの経過時間です。正値は断面線の描画方向に対する左側法線方向（地図の矢印）です。ピークは計算ステップごとのステップ平均流量のうち絶対値が最大のもの（符号を保持）のため、区間平均を上回ることがあります。凡例をクリックすると系列を切り替えられます");

    /// <summary>未命名斷面流量線之清單顯示與地圖備援標籤（含 1 起算序號）。</summary>
    public static string UnnamedLine(int n) => UiI18n.Pick($"斷面流量線 #{n}", $"Flux line #{n}", $"断面流量線 #{n}");

    /// <summary>地圖尖峰標籤「Qp {洪峰} cms [@ {時間} 分]」。</summary>
    public static string MapPeak(double peak, double? tPeakS) =>
        $"Qp {peak:0.###} cms" + (tPeakS is double tp ? UiI18n.Pick($" @ {tp / 60.0:0.#} 分", $" @ {tp / 60.0:0.#} min", $" @ {tp / 60.0:0.#} 分") : "");

    /// <summary>邊欄「斷面流量」區：目標名與說明。</summary>
    public static string TargetTitle => UiI18n.Pick("新增斷面流量線（沿此線）", "Add a flux line (along this line)", "断面流量線を追加（この線に沿って）");
    /// <summary>
    /// The length is formatted with two decimals, so 152.7 m appears as "length 152.70 m". The
    /// point count is inserted as given.
    /// </summary>
    public static string TargetDetail(int points, double length) =>
        UiI18n.Pick($"斷面線 {points} 點、長 {length:0.00} m；計算各情境通過此斷面之流量歷線（歷線頁、地圖標示尖峰）", $"Section line of {points} points, length {length:0.00} m; computes the discharge hydrograph through this section for each case (hydrograph page; peaks labelled on the map)", $"断面線 {points} 点、延長 {length:0.00} m。各ケースでこの断面を通過する流量ハイドログラフを計算します（ハイドログラフページ、地図にピークを表示）");

    /// <summary>
    /// Title and prompt of the dialog that asks for a new flux line's name.
    /// </summary>
    public static string AddDialogTitle => UiI18n.Pick("新增斷面流量線", "Add flux line", "断面流量線の追加");
    public static string AddDialogPrompt => UiI18n.Pick("斷面流量線名稱（歷線頁與地圖標示用）：", "Flux line name (used on the hydrograph page and map labels):", "断面流量線の名称（ハイドログラフページと地図の表示に使用）：");
    /// <summary>
    /// Shown when the entered name is already used by another flux line. The name is quoted with
    /// corner brackets in Chinese and Japanese and with double quotes in English.
    /// </summary>
    public static string NameExists(string name) =>
        UiI18n.Pick("斷面流量線「" + name + "」已存在，請換一個名稱", "A flux line named \"" + name + "\" already exists; choose another name", "断面流量線「" + name + "」は既に存在します。別の名称にしてください");
    /// <summary>
    /// The caller's error text is appended untranslated.
    /// </summary>
    public static string AddFailed(string error) =>
        UiI18n.Pick("無法新增斷面流量線：" + error, "Could not add the flux line: " + error, "断面流量線を追加できません：" + error);
    /// <summary>
    /// The confirmation tells the user the line is not yet saved to the project file, that F5
    /// recalculates it for the hydrograph page, and that Ctrl+Z undoes the addition.
    /// </summary>
    public static string Added(string name, int points) =>
        UiI18n.Pick($"已新增斷面流量線「{name}」（{points} 點；尚未寫入專案檔，F5 重算後於歷線頁檢視；Ctrl+Z 復原）", $"Added flux line \"{name}\" ({points} points; not yet written to the project file. Recalculate with F5 to view it on the hydrograph page; Ctrl+Z to undo)", $"断面流量線「{name}」を追加しました（{points} 点。プロジェクトファイルには未書込みです。F5 で再計算後にハイドログラフページで確認できます。Ctrl+Z で元に戻せます）");
}
