/*
 * Gathers the trilingual status, legend and caption strings for the geometry sketch panel. Every
 * member goes through P, so each read picks the text again for the current UI language rather than
 * caching it. Formatted members use the same numeric format in all three languages. For example,
 * FlowDirection(0.012345) shows S = 0.0123 in each language, because "0.####" keeps at most four
 * decimals and drops trailing zeros.
 */
namespace HydroStudio
{
    /// <summary>
    /// 幾何斷面詳圖狀態訊息字串的三語集中包裝。
    /// 各屬性與方法依目前 UI 語言回傳繁中 / 英文 / 日文字串。
    /// </summary>
    internal static class ToolSketchText
    {
        /// <summary>
        /// Arguments go to UiI18n.Pick in Chinese, English, Japanese order, and every property
        /// below relies on that order. Swapping two of them would show text in the wrong language.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        /// <summary>尚未選擇工具時的預設提示字串。</summary>
        public static string Placeholder => P("請由左側選擇工程工具以顯示即時幾何斷面圖", "Select an engineering tool on the left to show its live geometry sketch", "左側でツールを選択すると形状スケッチを表示します");

        /// <summary>部分欄位待修正時的草圖狀態字。</summary>
        public static string PartialSketch => P("即時草圖（部分欄位待修正）", "Live sketch (some fields need fixing)", "スケッチ（一部の入力を修正してください）");

        /// <summary>順向流向標示。</summary>
        public static string FlowDirection(double slope) => P($"順流向 (S = {slope:0.####} m/m)", $"Downstream (S = {slope:0.####} m/m)", $"流下方向 (S = {slope:0.####} m/m)");

        /// <summary>滿管標註。</summary>
        public static string FullPipe => P(" (滿管)", " (full)", " (満管)");

        /// <summary>流向 Q 標示。</summary>
        public static string FlowQ => P("流向 Q", "Flow Q", "流れ Q");

        /// <summary>流速未超限、免設跌水時的說明字。</summary>
        public static string DropNotNeeded(double dh, double s0) => P($"H = {dh:0.00} m（流速未超限，免設跌水）· S0 = {s0:0.000}", $"H = {dh:0.00} m (velocity within limit; no drop needed) · S0 = {s0:0.000}", $"H = {dh:0.00} m（流速は許容内のため落差工は不要）· S0 = {s0:0.000}");

        /// <summary>液化評估方法：HBF。</summary>
        public static string LiqHbf => P("HBF (2012) 本土法", "HBF (2012) Taiwan", "HBF (2012) 台湾法");

        /// <summary>AIJ 日本建築學會。</summary>
        public static string LiqAij => P("AIJ 日本建築學會", "AIJ Recommendations", "AIJ 日本建築学会");

        /// <summary>JRA 道路橋示方書。</summary>
        public static string LiqJra => P("JRA 道路橋示方書", "JRA Highway Bridge", "JRA『道路橋示方書』");

        /// <summary>液化門檻 FL 標示。</summary>
        public static string FlThreshold => P("門檻 FL = 1.00", "Threshold FL = 1.00", "閾値 FL = 1.00");

        /// <summary>最小安全係數標示。</summary>
        public static string MinFs(double minFs, double required) => P($"min FS = {minFs:0.000} (規定 FS = {required:0.00})", $"min FS = {minFs:0.000} (required FS = {required:0.00})", $"min FS = {minFs:0.000} (所要 FS = {required:0.00})");

        /// <summary>
        /// Earthwork balance labels, starting with the total cut volume row.
        /// </summary>
        public static string EarthCutTotal => P("挖方合計", "Total cut", "切土計");
        /// <summary>
        /// Label for the part of the cut that is reused on site.
        /// </summary>
        public static string EarthReused => P("場內利用", "Reused on site", "場内利用");
        public static string EarthFillTotal => P("填方合計", "Total fill", "盛土計");
        /// <summary>
        /// Label for leftover cut material to be hauled away as spoil.
        /// </summary>
        public static string EarthSurplus => P("剩餘棄方", "Surplus (spoil)", "残土");
        /// <summary>
        /// Label for the shortfall that needs borrowed material.
        /// </summary>
        public static string EarthBorrow => P("不足借方", "Borrow needed", "不足土（購入土）");

        /// <summary>土地利用幾何面板圖例。</summary>
        public static string LandUseLegend => P("建物 · 綠地 · 透水鋪面 · 滯洪池", "Building · green · permeable · pond", "建物 · 緑地 · 透水性舗装 · 調整池");

        /// <summary>保水指標檢核標示。</summary>
        public static string GaugeRetention => P("保水指標檢核（λ > λc）", "Water retention index check (λ > λc)", "保水指標の照査（λ > λc）");

        /// <summary>83-13 最小滯洪量檢核標示。</summary>
        public static string GaugeMinDetention => P("83-13 最小滯洪量（ΣVc ≥ Vmin）", "83-13 minimum detention volume (ΣVc ≥ Vmin)", "83-13 最小調整容量（ΣVc ≥ Vmin）");

        /// <summary>對數等值標尺的輸入提示。</summary>
        public static string LogScalePlaceholder => P("輸入任意非零數值即可預覽多單位對數等值標尺", "Enter any non-zero value to preview the multi-unit logarithmic scale", "0 以外の値を入力すると多単位の対数換算スケールを表示します");

        /// <summary>
        /// Caption for the multi-unit log scale. The formula takes the absolute value, which lets
        /// negative inputs appear on the scale. Zero is still excluded because log₁₀ of zero is
        /// undefined, which matches the placeholder's request for a non-zero value.
        /// </summary>
        public static string LogScaleCaption => P("對數尺度 log₁₀(|數值|) 等值換算標尺（CNS / ISO 80000 / NIST SP 811）", "Logarithmic scale log₁₀(|value|) equivalence ruler (CNS / ISO 80000 / NIST SP 811)", "対数尺度 log₁₀(|値|) 換算スケール（CNS / ISO 80000 / NIST SP 811）");
    }
}
