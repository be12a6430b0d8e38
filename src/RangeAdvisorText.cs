/*
 * Formats warning messages for numeric values that look mistyped or implausible: slope, Manning's
 * n, runoff coefficient, unit weight, concrete and rebar strength, friction angle, cohesion, base
 * friction and seismic coefficient. Each method receives the entered number as siValue and echoes
 * it with fixed-precision formats, sometimes with a recomputed figure that shows the likely
 * intended entry. The thresholds quoted in the text are wording only, since nothing in this class
 * compares a value against them. Callers therefore decide when each message applies.
 */
namespace HydroStudio;

/// <summary>
/// Zh/En/Ja advisories for suspicious numeric input (unit confusion, dimensionless ratios, values
/// outside plausible engineering ranges). Each quantity has exactly one message per language.
/// </summary>
internal static class RangeAdvisorText
{
    /// <summary>
    /// Interpolated only into the English and Japanese texts of BaseFrictionOutOfRange; the Chinese
    /// text there writes a shortened handbook name inline.
    /// </summary>
    private const string SwcHandbook = "水土保持手冊"; // 《水土保持手冊》

    /// <summary>
    /// Interpolated numbers format with the current culture, so the decimal separator follows that
    /// culture.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // Slope: dimensionless m/m written as a percentage.
    public static string SlopeDimensionless(double siValue)
        => P($"⚠ 坡度為無因次比值（m/m），目前 {siValue:0.####} 代表 {siValue * 100:0.#}% 極陡坡；若欲輸入 {siValue:0.##}% 請填 {siValue * 0.01:0.####}（或直接輸入 {siValue:0.##}% 自動換算）。",
          $"⚠ Slope is a dimensionless ratio (m/m): {siValue:0.####} means an extremely steep {siValue * 100:0.#}% slope. For {siValue:0.##}%, enter {siValue * 0.01:0.####} (or type {siValue:0.##}% to convert it automatically).",
          $"⚠ 勾配は無次元比（m/m）です。現在の {siValue:0.####} は {siValue * 100:0.#}% の極めて急な勾配を表します。{siValue:0.##}% のつもりなら {siValue * 0.01:0.####} と入力してください（または {siValue:0.##}% と入力すると自動換算されます）。");

    /// <summary>
    /// In SlopeDimensionless above, siValue 2.5 is reported as 250% and the suggested entry is 2.5
    /// × 0.01 = 0.025. Here, siValue 0.6 is shown as "60%".
    /// </summary>
    public static string SlopeVerySteep(double siValue)
        => P($"⚠ 坡度達 {siValue * 100:0.#}%（> 50%），屬極陡渠道，請確認單位是否為 m/m。",
          $"⚠ A slope of {siValue * 100:0.#}% (> 50%) is an extremely steep channel; check that the unit is m/m.",
          $"⚠ 勾配が {siValue * 100:0.#}%（> 50%）に達し、極めて急な水路です。単位が m/m か確認してください。");

    /// <summary>
    /// Up to six decimals are shown, so 0.00005 prints in full, while anything below 0.0000005
    /// rounds to "0".
    /// </summary>
    public static string SlopeNearlyFlat(double siValue)
        => P($"⚠ 坡度 {siValue:0.######} 小於萬分之一，近乎平坡，請確認小數點位數是否正確。",
          $"⚠ A slope of {siValue:0.######} is below 1/10,000 (nearly flat); check the number of decimal places.",
          $"⚠ 勾配 {siValue:0.######} は 1/10,000 未満でほぼ水平です。小数点以下の桁数を確認してください。");

    // Manning's n.
    public static string ManningTooLow(double siValue)
        => P($"⚠ 曼寧係數 n = {siValue:0.#####} 低於光滑塑膠管下限（約 0.009），請確認是否多打了 0（可點 📖 速查）。",
          $"⚠ Manning's n = {siValue:0.#####} is below the lower limit for smooth plastic pipe (about 0.009); check for an extra 0 (click 📖 for a quick reference).",
          $"⚠ マニングの粗度係数 n = {siValue:0.#####} は平滑なプラスチック管の下限（約 0.009）を下回っています。0 を余分に入力していないか確認してください（📖 で早見表を表示）。");

    /// <summary>
    /// Formats with four decimals against five in ManningTooLow, so 0.3 prints as "0.3".
    /// </summary>
    public static string ManningTooHigh(double siValue)
        => P($"⚠ 曼寧係數 n = {siValue:0.####} 超出一般工程河道範圍（0.010～0.15），請確認是否小數點錯位。",
          $"⚠ Manning's n = {siValue:0.####} is outside the usual range for engineered channels (0.010–0.15); check the decimal point.",
          $"⚠ マニングの粗度係数 n = {siValue:0.####} は一般的な河道の範囲（0.010～0.15）を超えています。小数点の位置を確認してください。");

    // Runoff coefficient.
    public static string RunoffAboveOne
        => P("⚠ 逕流係數 C 理論上限為 1.0（完全不透水），若欲輸入百分比請加 % 號或改填 0～1 小數。",
          "⚠ The runoff coefficient C cannot exceed 1.0 (fully impervious). To enter a percentage, add a % sign, or enter a decimal between 0 and 1.",
          "⚠ 流出係数 C の理論上の上限は 1.0（完全不浸透）です。百分率で入力する場合は % を付けるか、0～1 の小数で入力してください。");

    /// <summary>
    /// RunoffAboveOne above takes no value, so its text is the same for any entry.
    /// </summary>
    public static string RunoffVeryLow(double siValue)
        => P($"⚠ 逕流係數 C = {siValue:0.####} 極低（天然林地通常 ≥ 0.30），請確認數值是否合理。",
          $"⚠ Runoff coefficient C = {siValue:0.####} is very low (natural forest is usually ≥ 0.30); check that the value is reasonable.",
          $"⚠ 流出係数 C = {siValue:0.####} は極めて低い値です（自然林地でも通常 ≥ 0.30）。値が妥当か確認してください。");

    // Unit weight field — suspected tf/m³ entry in a kN/m³ field.
    public static string UnitWeightLooksTf(double siValue)
        => P($"⚠ 欄位單位為 kN/m³（常見 14～25），目前 {siValue:0.##} 疑似誤填為 tf/m³（可直接輸入 {siValue:0.##}tf/m3 自動換算為 {siValue * 9.80665:0.0} kN/m³）。",
          $"⚠ This field is in kN/m³ (typically 14–25); {siValue:0.##} looks like a value in tf/m³ (enter {siValue:0.##}tf/m3 to convert it automatically to {siValue * 9.80665:0.0} kN/m³).",
          $"⚠ この欄の単位は kN/m³ です（一般に 14～25）。現在の {siValue:0.##} は tf/m³ で入力された可能性があります（{siValue:0.##}tf/m3 と入力すると {siValue * 9.80665:0.0} kN/m³ に自動換算されます）。");
    /// <summary>
    /// In UnitWeightLooksTf above, 9.80665 is standard gravity, the number of kN in one
    /// tonne-force. An entry of 1.8 becomes 17.65197, shown as "17.7 kN/m³".
    /// </summary>
    public static string UnitWeightOutOfRange(double siValue)
        => P($"⚠ 單位重 {siValue:0.##} kN/m³ 超出一般土壤／混凝土合理區間（14～25 kN/m³）。",
          $"⚠ Unit weight {siValue:0.##} kN/m³ is outside the usual range for soil / concrete (14–25 kN/m³).",
          $"⚠ 単位体積重量 {siValue:0.##} kN/m³ は一般的な土・コンクリートの範囲（14～25 kN/m³）を外れています。");

    // Concrete.
    public static string ConcreteLooksMpa(double siValue)
        => P($"⚠ 欄位單位為 kgf/cm²（常用 210～350），目前 {siValue:0.#} 疑似誤填為 MPa（可直接輸入 {siValue:0.#}MPa 自動換算）。",
          $"⚠ This field is in kgf/cm² (typically 210–350); {siValue:0.#} looks like a value in MPa (enter {siValue:0.#}MPa to convert it automatically).",
          $"⚠ この欄の単位は kgf/cm² です（一般に 210～350）。現在の {siValue:0.#} は MPa で入力された可能性があります（{siValue:0.#}MPa と入力すると自動換算されます）。");
    /// <summary>
    /// ConcreteLooksMpa computes no kgf/cm² figure itself; it suggests retyping the same number
    /// with an MPa suffix, so 28 yields "28MPa".
    /// </summary>
    public static string ConcreteOutOfRange(double siValue)
        => P($"⚠ 混凝土強度 f'c = {siValue:0.#} kgf/cm² 超出一般結構混凝土範圍（140～600 kgf/cm²）。",
          $"⚠ Concrete strength f'c = {siValue:0.#} kgf/cm² is outside the usual range for structural concrete (140–600 kgf/cm²).",
          $"⚠ コンクリート強度 f'c = {siValue:0.#} kgf/cm² は一般的な構造用コンクリートの範囲（140～600 kgf/cm²）を外れています。");

    // Rebar.
    public static string RebarLooksMpa(double siValue)
        => P($"⚠ 欄位單位為 kgf/cm²（常用 2800、4200），目前 {siValue:0.#} 疑似誤填為 MPa（可直接輸入 {siValue:0.#}MPa 自動換算）。",
          $"⚠ This field is in kgf/cm² (typically 2800 or 4200); {siValue:0.#} looks like a value in MPa (enter {siValue:0.#}MPa to convert it automatically).",
          $"⚠ この欄の単位は kgf/cm² です（一般に 2800、4200）。現在の {siValue:0.#} は MPa で入力された可能性があります（{siValue:0.#}MPa と入力すると自動換算されます）。");
    /// <summary>
    /// RebarLooksMpa above follows the same retype-with-MPa pattern, and this range text quotes the
    /// same 2800 and 4200 values as its bounds.
    /// </summary>
    public static string RebarOutOfRange(double siValue)
        => P($"⚠ 鋼筋降伏強度 fy = {siValue:0.#} kgf/cm² 超出 CNS 560 常見等級（2800～4200 kgf/cm²）。",
          $"⚠ Rebar yield strength fy = {siValue:0.#} kgf/cm² is outside the common CNS 560 grades (2800–4200 kgf/cm²).",
          $"⚠ 鉄筋の降伏強度 fy = {siValue:0.#} kgf/cm² は CNS 560 の一般的な等級（2800～4200 kgf/cm²）を外れています。");

    // Geological.
    public static string FrictionAngleHigh(double siValue)
        => P($"⚠ 內摩擦角 φ = {siValue:0.#}° 超出一般緊密礫石／岩屑常見上限（約 45°～50°）。",
          $"⚠ Friction angle φ = {siValue:0.#}° exceeds the usual upper limit for dense gravel / rock debris (about 45°–50°).",
          $"⚠ 内部摩擦角 φ = {siValue:0.#}° は密な礫・岩屑の一般的な上限（約 45°～50°）を超えています。");
    /// <summary>
    /// Unlike FrictionAngleHigh, this message names two possible causes: rock, or a value in Pa
    /// entered as kPa.
    /// </summary>
    public static string CohesionHigh(double siValue)
        => P($"⚠ 凝聚力 c = {siValue:0.#} kPa 極高（一般土層約 0～100 kPa），請確認是否為岩盤或將 Pa 誤填為 kPa。",
          $"⚠ Cohesion c = {siValue:0.#} kPa is very high (typical soils are about 0–100 kPa); check whether this is rock, or a value in Pa entered as kPa.",
          $"⚠ 粘着力 c = {siValue:0.#} kPa は非常に高い値です（一般的な土層は約 0～100 kPa）。岩盤でないか、Pa の値を kPa として入力していないか確認してください。");
    /// <summary>
    /// Shown with three decimals, so μ 0.8 prints "0.8". Only the Chinese text omits the
    /// interpolated handbook constant.
    /// </summary>
    public static string BaseFrictionOutOfRange(double siValue)
        => P($"⚠ 基底摩擦係數 μ = {siValue:0.###} 超出常見工程範圍（0.30～0.70，水保手冊表 2-1-6）。",
          $"⚠ Base friction coefficient μ = {siValue:0.###} is outside the usual range (0.30–0.70, Soil and Water Conservation Handbook ({SwcHandbook}) Table 2-1-6).",
          $"⚠ 底面摩擦係数 μ = {siValue:0.###} は一般的な範囲（0.30～0.70、『{SwcHandbook}』表 2-1-6）を外れています。");
    /// <summary>
    /// Shown with three decimals like μ. The text asks the user to check whether an unreduced SDS
    /// was entered in place of kh.
    /// </summary>
    public static string SeismicKhHigh(double siValue)
        => P($"⚠ 水平震度 kh = {siValue:0.###} 極大（大地／水保設計常見 0.08～0.32），請確認是否誤填未折減之 SDS。",
          $"⚠ Horizontal seismic coefficient kh = {siValue:0.###} is very large (geotechnical / SWC design typically uses 0.08–0.32); check whether an unreduced SDS was entered.",
          $"⚠ 設計水平震度 kh = {siValue:0.###} は非常に大きい値です（地盤・水土保持の設計では一般に 0.08～0.32）。低減前の SDS を入力していないか確認してください。");
}
