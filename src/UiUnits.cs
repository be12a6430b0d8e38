/*
 * Converts numbers and unit labels between the solver's internal SI units and the unit system held
 * in CurrentSystem. This happens only at the input and output boundary. US mode looks the SI label
 * up in Map, which is built from the AllRules table. TW mode looks it up in TwMap, which covers
 * only force-based units. Any other system value leaves numbers and labels unchanged. TryGetFactor
 * is the shared lookup behind the label, conversion and formatting helpers, and those without a
 * system parameter read the static CurrentSystem at call time. CounterpartHint adds a read-only
 * hint that restates a force-based value in the other metric form.
 */
using System;

namespace HydroStudio;

/// <summary>
/// 輸入介面「內部 SI ⇄ 顯示」轉接器。
///
/// 設計準則（內部標準單位、輸入／輸出方便轉換）：
///   · 求解器／專案檔／FormatCode 判定一律用【內部 SI】。
///   · 本類別只在「輸入/輸出介面」換算，並隨目前單位制切換：
///     SI 模式恆等換算；US 模式依 <see cref="AllRules"/> 規則表換算；
///     TW（台灣工程單位）模式僅換算力系單位（1 tf = 9.80665 kN）。
/// </summary>
internal static class UiUnits
{
    /// <summary>目前單位制是否為美制（US）。</summary>
    public static bool IsUs => string.Equals(CurrentSystem, "US", StringComparison.OrdinalIgnoreCase);

    /// <summary>使用者主動選用的單位系統（"SI"／"US"／"TW"）。這是輸入／輸出介面的唯一目標系統。</summary>
    public static string CurrentSystem { get; set; } = "SI";

    /// <summary>是否為台灣工程單位（力單位 = 工程制 tf [1 tf = 9.80665 kN]、長度 m、面積 m²）。
    /// SI／US 模式下為 false。</summary>
    public static bool IsTw => string.Equals(CurrentSystem, "TW", StringComparison.OrdinalIgnoreCase);

    // 介面邊界換算用的物理常數（SI 值 / 1 US 單位）。專案檔／算核一律 SI。
    private const double FootM = 0.3048;
    /// <summary>
    /// InchCm and InchMm express the same inch in two SI units, so the rule's SI label decides
    /// which one applies: 1 in is 2.54 cm or 25.4 mm.
    /// </summary>
    private const double InchCm = 2.54;
    private const double InchMm = 25.4;
    private const double MileKm = 1.609344;
    private const double SqFtM2 = 0.09290304;
    /// <summary>
    /// 1 acre = 0.40468564224 ha, used by the "ha" to "ac" rule.
    /// </summary>
    private const double AcreHa = 0.40468564224000003;
    private const double CuFtM3 = 0.028316846592000004;
    // 力：1 kgf = 9.80665 N；1 lbf = 4.4482216152605 N；1 kip = 4.4482216152605 kN。
    private const double KgfN = 9.80665;
    /// <summary>
    /// LbfN and KipKn share one value because a kip is 1000 lbf and a kN is 1000 N, so the factor
    /// is unchanged.
    /// </summary>
    private const double LbfN = 4.4482216152605;
    private const double KipKn = 4.4482216152605;
    // 單寬力：1 kip/ft = 14.5939 kN/m；彎矩：1 kip·ft = 1.3558 kN·m。
    private const double KlfKnM = 14.593902937206362;
    private const double KipFtKnm = 1.3558179483314003;
    // 壓力／單位重：kN/m² ⇄ psf (lbf/ft²)、kPa ⇄ psi；kN/m³ ⇄ pcf (lbf/ft³)。
    private const double PsfKpa = 0.047880258980335835;
    private const double PsiKpa = 6.894757293168361;
    /// <summary>
    /// 1 pcf = 0.15709 kN/m³, used by the unit-weight rules.
    /// </summary>
    private const double PcfKnM3 = 0.15708746384624617;

    // 土壤流失：t/(ha·yr) ⇄ ton/(ac·yr)（ton = 美制短噸 907.18474 kg）。
    private const double TonAcToTHa = 2.241702312388912;    // (907.18474 kg/ton) ÷ (1000 kg/t) ÷ (0.40468564224 ha/ac)

    /// <summary>查詢 SI 單位對應的 US 單位與換算因子（1 US 單位 = factorToSi SI 單位）。
    /// 無對應規則時回傳 false，usUnit 為原字串。</summary>
    public static bool TryGetUsFactor(string siUnit, out string usUnit, out double factorToSi)
    {
        // On every failure path the out values fall back to the input string (empty for null) and
        // factor 1.0, so callers can use them even when the result is false.
        usUnit = siUnit ?? "";
        factorToSi = 1.0;
        if (string.IsNullOrEmpty(siUnit)) return false;
        // The lookup trims the key but compares ordinally, so case and symbol form must match
        // exactly. The tuple's first item holds the US label that BuildMap stored; for example,
        // "m" gives "ft" and 0.3048.
        if (Map.TryGetValue(siUnit.Trim(), out var v)) { usUnit = v.SiUnit; factorToSi = v.FactorToSi; return true; }
        return false;
    }

    /// <summary>台灣工程單位制特化換算表（力系）：SI（kN、kN/m³、kN/m² 等）→ 台制
    /// （tf、tf/m³、tf/m² 等；1 tf = 9.80665 kN）。僅對應力類單位；
    /// 長度（m）、面積（m²）、體積（m³）、流量（m³/s）、流速（m/s）於台制同為公制，
    /// 不列於此表（DisplayUnitIn 取不到因子時原樣回傳 SI 字串）。</summary>
    private static readonly System.Collections.Generic.Dictionary<string, (string SiUnit, double FactorToSi)>
        TwMap = new(StringComparer.Ordinal)
        {
            // kN/m³ → tf/m³，1 tf/m³ = 9.80665 kN/m³
            ["kN/m³"]  = ("tf/m³", 9.80665), ["kN/m3"]  = ("tf/m³", 9.80665),
            // kN/m²（kPa）→ tf/m²，1 tf/m² = 9.80665 kPa
            ["kPa"]    = ("tf/m²", 9.80665), ["kN/m²"]  = ("tf/m²", 9.80665), ["kN/m2"] = ("tf/m²", 9.80665),
            // MPa → kgf/cm²，1 kgf/cm² = 0.0980665 MPa
            ["MPa"]    = ("kgf/cm²", 0.0980665),
            // kN/m（單寬力）→ tf/m，1 tf/m = 9.80665 kN/m
            ["kN/m"]   = ("tf/m", 9.80665),
            // 彎矩（per unit width／general）→ tf·m(/m)，1 tf·m = 9.80665 kN·m
            ["kN·m/m"] = ("tf·m/m", 9.80665), ["kN-m/m"] = ("tf·m/m", 9.80665),
            ["kN·m"]   = ("tf·m", 9.80665),   ["kN-m"]   = ("tf·m", 9.80665),
            // 力 → tf，1 tf = 9.80665 kN
            ["kN"]     = ("tf", 9.80665),
        };

    /// <summary>台灣工程單位制反向換算表（台制力系 → SI 制）：tf / tf/m³ / tf/m² 等
    /// 各對應力類單位的 SI 值（1 tf = 9.80665 kN）。</summary>
    private static readonly System.Collections.Generic.Dictionary<string, (string SiUnit, double FactorToSi)>
        GravityToSi = new(StringComparer.Ordinal)
        {
            ["tf/m³"] = ("kN/m³", 9.80665), ["tf/m3"] = ("kN/m³", 9.80665),
            ["t/m³"]  = ("kN/m³", 9.80665), ["t/m3"]  = ("kN/m³", 9.80665),
            ["tf/m²"] = ("kPa", 9.80665),   ["tf/m2"] = ("kPa", 9.80665), ["t/m²"] = ("kPa", 9.80665), ["t/m2"] = ("kPa", 9.80665),
            // kgf/cm² → MPa，1 kgf/cm² = 0.0980665 MPa
            ["kgf/cm²"] = ("MPa", 0.0980665), ["kgf/cm2"] = ("MPa", 0.0980665),
            ["tf/m"]  = ("kN/m", 9.80665), ["t/m"]  = ("kN/m", 9.80665),
            ["tf·m/m"] = ("kN·m/m", 9.80665), ["t·m/m"] = ("kN·m/m", 9.80665),
            ["tf·m"]  = ("kN·m", 9.80665),
            ["tf"]    = ("kN", 9.80665),
        };

    /// <summary>
    /// One row of the SI–US table: FactorToSi is how many SI units one US unit equals, and the
    /// three dimension labels are descriptive text only.
    /// </summary>
    internal sealed record UnitRuleInfo(
        string SiUnit,
        string UsUnit,
        double FactorToSi,
        string DimensionZh,
        string DimensionEn,
        string DimensionJa)
    {
        /// <summary>
        /// Passes the Chinese, English and Japanese labels, in that order, to UiI18n.Pick.
        /// </summary>
        public string Dimension => UiI18n.Pick(DimensionZh, DimensionEn, DimensionJa);
    }

    /// <summary>
    /// SI ⇄ US 單位規則表（1 US 單位 = FactorToSi SI 單位）。
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<UnitRuleInfo> AllRules { get; } = new[]
    {
        new UnitRuleInfo("kN·m/m", "kip·ft/ft", KipKn, "單位寬度彎矩", "Moment per unit width", "単位幅当たり曲げモーメント"),
        new UnitRuleInfo("kN-m/m", "kip-ft/ft", KipKn, "單位寬度彎矩", "Moment per unit width", "単位幅当たり曲げモーメント"),
        new UnitRuleInfo("tf·m/m", "kip·ft/ft", 0.45359236999999997, "單位寬度彎矩", "Moment per unit width", "単位幅当たり曲げモーメント"),
        new UnitRuleInfo("t·m/m", "kip·ft/ft", 0.45359236999999997, "單位寬度彎矩", "Moment per unit width", "単位幅当たり曲げモーメント"),
        new UnitRuleInfo("kN·m", "kip·ft", KipFtKnm, "彎矩", "Bending moment", "曲げモーメント"),
        new UnitRuleInfo("kN-m", "kip·ft", KipFtKnm, "彎矩", "Bending moment", "曲げモーメント"),
        new UnitRuleInfo("t/ha/yr", "ton/ac/yr", TonAcToTHa, "年土壤流失率", "Annual soil loss rate", "年間土壌流亡量"),
        new UnitRuleInfo("t/ha", "ton/ac", TonAcToTHa, "單位面積產砂量", "Unit sediment yield", "単位面積当たり流出土砂量"),
        new UnitRuleInfo("m³/ha/yr", "ft³/ac/yr", 0.06997245179063362, "年單位面積泥砂體積", "Annual unit sediment volume", "年間単位面積当たり土砂量"),
        new UnitRuleInfo("m3/ha/yr", "ft³/ac/yr", 0.06997245179063362, "年單位面積泥砂體積", "Annual unit sediment volume", "年間単位面積当たり土砂量"),
        new UnitRuleInfo("m³/ha", "ft³/ac", 0.06997245179063362, "單位面積滯洪／泥砂體積", "Unit storage / sediment volume", "単位面積当たり調整容量・土砂量"),
        new UnitRuleInfo("m3/ha", "ft³/ac", 0.06997245179063362, "單位面積滯洪／泥砂體積", "Unit storage / sediment volume", "単位面積当たり調整容量・土砂量"),
        new UnitRuleInfo("cms/ha", "cfs/ac", 0.06997245179063362, "單位面積洪峰流量", "Unit peak discharge", "単位面積当たりピーク流量"),
        new UnitRuleInfo("m³/s/ha", "cfs/ac", 0.06997245179063362, "單位面積洪峰流量", "Unit peak discharge", "単位面積当たりピーク流量"),
        new UnitRuleInfo("m3/s/ha", "cfs/ac", 0.06997245179063362, "單位面積洪峰流量", "Unit peak discharge", "単位面積当たりピーク流量"),
        new UnitRuleInfo("m³/s/m", "cfs/ft", SqFtM2, "單寬流量", "Unit discharge", "単位幅流量"),
        new UnitRuleInfo("m3/s/m", "cfs/ft", SqFtM2, "單寬流量", "Unit discharge", "単位幅流量"),
        new UnitRuleInfo("cms/m", "cfs/ft", SqFtM2, "單寬流量", "Unit discharge", "単位幅流量"),
        new UnitRuleInfo("m²/s", "ft²/s", SqFtM2, "單寬流量", "Unit discharge", "単位幅流量"),
        new UnitRuleInfo("m2/s", "ft²/s", SqFtM2, "單寬流量", "Unit discharge", "単位幅流量"),
        new UnitRuleInfo("kN/m³", "pcf", PcfKnM3, "單位重", "Unit weight", "単位体積重量"),
        new UnitRuleInfo("kN/m3", "pcf", PcfKnM3, "單位重", "Unit weight", "単位体積重量"),
        new UnitRuleInfo("tf/m³", "pcf", 0.016018463373960137, "單位重", "Unit weight", "単位体積重量"),
        new UnitRuleInfo("tf/m3", "pcf", 0.016018463373960137, "單位重", "Unit weight", "単位体積重量"),
        new UnitRuleInfo("t/m³", "pcf", 0.016018463373960137, "單位重", "Unit weight", "単位体積重量"),
        new UnitRuleInfo("t/m3", "pcf", 0.016018463373960137, "單位重", "Unit weight", "単位体積重量"),
        new UnitRuleInfo("kgf/cm²", "psi", 0.07030695796391594, "材料強度／應力", "Material stress", "材料強度・応力"),
        new UnitRuleInfo("kgf/cm2", "psi", 0.07030695796391594, "材料強度／應力", "Material stress", "材料強度・応力"),
        new UnitRuleInfo("kN/m²", "psf", PsfKpa, "應力／壓力", "Stress / Pressure", "応力・圧力"),
        new UnitRuleInfo("kN/m2", "psf", PsfKpa, "應力／壓力", "Stress / Pressure", "応力・圧力"),
        new UnitRuleInfo("tf/m²", "psf", 0.00488242763638305, "應力／壓力", "Stress / Pressure", "応力・圧力"),
        new UnitRuleInfo("tf/m2", "psf", 0.00488242763638305, "應力／壓力", "Stress / Pressure", "応力・圧力"),
        new UnitRuleInfo("t/m²", "psf", 0.00488242763638305, "應力／壓力", "Stress / Pressure", "応力・圧力"),
        new UnitRuleInfo("t/m2", "psf", 0.00488242763638305, "應力／壓力", "Stress / Pressure", "応力・圧力"),
        new UnitRuleInfo("MPa", "psi", 0.006894757293168361, "應力／彈性模數", "Stress / Modulus", "応力・弾性係数"),
        new UnitRuleInfo("kPa", "psf", PsfKpa, "應力／水壓／凝聚力", "Stress / Pore pressure", "応力・水圧・粘着力"),
        new UnitRuleInfo("kN/m", "kip/ft", KlfKnM, "單位寬度力", "Force per unit width", "単位幅当たり荷重"),
        new UnitRuleInfo("tf/m", "kip/ft", 1.4881639435695537, "單位寬度力", "Force per unit width", "単位幅当たり荷重"),
        new UnitRuleInfo("t/m", "kip/ft", 1.4881639435695537, "單位寬度力", "Force per unit width", "単位幅当たり荷重"),
        new UnitRuleInfo("m³/s", "cfs", CuFtM3, "流量", "Discharge", "流量"),
        new UnitRuleInfo("m3/s", "cfs", CuFtM3, "流量", "Discharge", "流量"),
        new UnitRuleInfo("cms", "cfs", CuFtM3, "流量", "Discharge", "流量"),
        new UnitRuleInfo("mm/hr", "in/hr", InchMm, "降雨強度", "Rainfall intensity", "降雨強度"),
        new UnitRuleInfo("mm/h", "in/hr", InchMm, "降雨強度／入滲率", "Rainfall / Infiltration rate", "降雨強度・浸透能"),
        new UnitRuleInfo("cm/s", "in/s", InchCm, "滲透流速", "Permeability", "浸透流速"),
        new UnitRuleInfo("m/s", "ft/s", FootM, "流速", "Velocity", "流速"),
        new UnitRuleInfo("kN", "kip", KipKn, "力／載重", "Force / Load", "力・荷重"),
        new UnitRuleInfo("m³", "ft³", CuFtM3, "體積／容量", "Volume / Storage", "体積・容量"),
        new UnitRuleInfo("m3", "ft³", CuFtM3, "體積／容量", "Volume / Storage", "体積・容量"),
        new UnitRuleInfo("m²", "ft²", SqFtM2, "面積", "Area", "面積"),
        new UnitRuleInfo("m2", "ft²", SqFtM2, "面積", "Area", "面積"),
        new UnitRuleInfo("ha", "ac", AcreHa, "集水區／基地面積", "Catchment / Site area", "集水域・敷地面積"),
        new UnitRuleInfo("km²", "mi²", 2.5899881103360003, "流域面積", "Watershed area", "流域面積"),
        new UnitRuleInfo("km2", "mi²", 2.5899881103360003, "流域面積", "Watershed area", "流域面積"),
        new UnitRuleInfo("km", "mi", MileKm, "距離", "Distance", "距離"),
        new UnitRuleInfo("mm", "in", InchMm, "雨量／尺寸", "Rainfall depth / Dimension", "雨量・寸法"),
        new UnitRuleInfo("cm", "in", InchCm, "位移／厚度", "Displacement / Thickness", "変位・厚さ"),
        new UnitRuleInfo("m", "ft", FootM, "長度／高程／水深", "Length / Elevation / Depth", "長さ・標高・水深"),
    };

    /// <summary>
    /// Static initializers run in textual order, so this field must stay below AllRules; declared
    /// above it, BuildMap would iterate a null list during type initialization.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (string SiUnit, double FactorToSi)>
        Map = BuildMap();

    private static System.Collections.Generic.Dictionary<string, (string SiUnit, double FactorToSi)> BuildMap()
    {
        // Indexer assignment, not Add, means a repeated SI label keeps the last rule instead of
        // throwing; keys are stored untrimmed and case-sensitive.
        var d = new System.Collections.Generic.Dictionary<string, (string, double)>(StringComparer.Ordinal);
        foreach (var rule in AllRules)
            d[rule.SiUnit] = (rule.UsUnit, rule.FactorToSi);
        return d;
    }

    /// <summary>統一單位系統換算中心。給定目標系統（"US"、"TW" 或其他）及求解器內部 SI 單位字串，
    /// 回傳該系統中對應的顯示單位與換算因子；無對應規則時回傳原字串、因子 1.0 與 false。</summary>
    public static bool TryGetFactor(string system, string nativeUnit, out string displayUnit, out double factorToNative)
    {
        // The defaults match TryGetUsFactor (original string and factor 1.0), so an unmatched unit
        // or a system other than US or TW acts as the identity.
        displayUnit = nativeUnit ?? "";
        factorToNative = 1.0;
        if (string.IsNullOrEmpty(nativeUnit)) return false;
        // System names are compared case-insensitively, so "us" and "US" both select the US table.
        if (string.Equals(system, "US", StringComparison.OrdinalIgnoreCase)) return TryGetUsFactor(nativeUnit, out displayUnit, out factorToNative);
        if (string.Equals(system, "TW", StringComparison.OrdinalIgnoreCase))
            if (TwMap.TryGetValue(nativeUnit.Trim(), out var t)) { displayUnit = t.SiUnit; factorToNative = t.FactorToSi; return true; }
        return false;
    }

    public static string DisplayUnitIn(string system, string nativeUnit, bool isInteger = false)
    {
        // Integer fields keep the native label because their values are never scaled. Otherwise
        // the looked-up label is used, or the native one (empty for null) when no rule exists.
        return isInteger || !TryGetFactor(system, nativeUnit, out string u, out _) ? nativeUnit ?? "" : u;
    }

    /// <summary>介面顯示單位（依目前單位制）。存檔仍走 SI。</summary>
    public static string DisplayUnit(string siUnit, bool isInteger = false) =>
        DisplayUnitIn(CurrentSystem, siUnit, isInteger);

    /// <summary>將內部求解器 SI 值換算為介面顯示值（除以換算因子）。</summary>
    public static double FromSi(double siValue, string siUnit, bool isInteger = false)
    {
        // Integers and NaN or infinite values come back unchanged. Dividing by the factor gives
        // display units: in US mode, 3.048 with "m" becomes 3.048 / 0.3048 = 10 ft.
        if (isInteger || !double.IsFinite(siValue)) return siValue;
        return TryGetFactor(CurrentSystem, siUnit, out _, out var f) ? siValue / f : siValue;
    }

    /// <summary>將介面輸入值換算為內部求解器 SI 值（乘以換算因子）。</summary>
    public static double ToSi(double displayValue, string siUnit, bool isInteger = false)
    {
        // The inverse of FromSi, multiplying instead: 10 ft with "m" becomes 3.048 m. Both read
        // CurrentSystem, so switching systems between display and entry changes the factor
        // applied.
        if (isInteger || !double.IsFinite(displayValue)) return displayValue;
        return TryGetFactor(CurrentSystem, siUnit, out _, out var f) ? displayValue * f : displayValue;
    }

    /// <summary>
    /// Sets the minimum decimals per system: 4 for US, 5 for TW and 6 otherwise; FormatDisplayValue
    /// may raise this for small magnitudes.
    /// </summary>
    private static int DisplayDecimals(string system) =>
        string.Equals(system, "US", StringComparison.OrdinalIgnoreCase) ? 4
            : string.Equals(system, "TW", StringComparison.OrdinalIgnoreCase) ? 5 : 6;

    /// <summary>依介面單位規則將求解器 SI 內部值格式化為顯示字串。</summary>
    public static string FormatDisplayNumber(double siValue, string siUnit, bool isInteger = false)
        => FormatDisplayNumberIn(CurrentSystem, siValue, siUnit, isInteger);

    /// <summary>依指定單位制將內部求解器 SI 值格式化為顯示字串。</summary>
    /// <param name="nativeValue">求解器內部 SI 值。</param>
    public static string FormatDisplayNumberIn(string system, double nativeValue, string nativeUnit, bool isInteger = false)
    {
        // Integer values skip unit conversion and are rounded with Math.Round's default
        // midpoint-to-even rule, so 2.5 prints as "2".
        if (isInteger) return System.Math.Round(nativeValue).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        // TryGetFactor：nativeValue／因子換算 ⇒ displayValue（SI→目標單位）。
        bool ok = TryGetFactor(system, nativeUnit, out _, out var f);
        // When no rule matches, the value prints unconverted with 6 decimals, the same as the SI
        // path.
        return FormatDisplayValue(ok ? nativeValue / f : nativeValue, ok ? DisplayDecimals(system) : 6);
    }

    /// <summary>將介面顯示值格式化為字串；|v| &lt; 1 時依量級增加小數位數以保留約三位有效位，
    /// 所需小數位超過 12 位時改用科學記號。</summary>
    internal static string FormatDisplayValue(double v, int baseDecimals)
    {
        // NaN and infinities are printed by name in the invariant culture rather than being passed
        // to Log10.
        if (!double.IsFinite(v)) return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Zero is handled first because Log10(0) is negative infinity and would break the
        // magnitude cast.
        if (v == 0d) return "0";
        // mag is the power of ten of the leading digit; for example, 0.00123 gives Floor(-2.91) =
        // -3.
        int mag = (int)System.Math.Floor(System.Math.Log10(System.Math.Abs(v)));
        // Requiring 2 - mag decimals keeps about three significant digits. For 0.00123 with base
        // 4, Max(4, 5) = 5 decimals, which prints 0.00123; for 123.456, the base of 4 applies.
        int decimals = System.Math.Max(baseDecimals, 2 - mag);
        // Magnitudes below 1e-10 need 13 or more decimals and switch to scientific notation; for
        // example, 1e-11 prints as 1E-11.
        if (decimals > 12) return v.ToString("0.##E+0", System.Globalization.CultureInfo.InvariantCulture);
        // The '#' placeholders drop trailing zeros, so 1.5 with 4 decimals prints "1.5", not
        // "1.5000".
        return System.Math.Round(v, decimals).ToString("0." + new string('#', decimals), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>輸入換算提示語（唯讀）：非 TW 模式下，力系 SI 單位提示對應台制值；
    /// TW 模式下提示專案檔儲存的 SI 值；台制力系單位提示對應 SI 值。
    /// <paramref name="nativeValue"/> 為 <paramref name="nativeUnit"/> 單位下的數值。
    /// 整數、US 模式或無對應規則時回傳空字串。</summary>
    public static string CounterpartHint(double nativeValue, string nativeUnit, bool isInteger = false)
    {
        // US mode gets no hint at all; the rest of the method only tells TW apart from every other
        // system.
        if (isInteger || string.IsNullOrEmpty(nativeUnit) || !double.IsFinite(nativeValue) || IsUs) return "";
        // Magnitudes of 1000 or more get thousands separators and at most one decimal; smaller
        // ones get up to four decimals.
        string G(double v) => v.ToString(Math.Abs(v) >= 1000 ? "#,0.#" : "0.####", System.Globalization.CultureInfo.InvariantCulture);
        // The label is trimmed for the ordinal lookups below, and the TW-mode message also shows
        // this trimmed label.
        string u = nativeUnit.Trim();
        // SI 力系 → 台制副單位提示，如「9.807 kPa ≈ 1 tf/m²」。
        if (TwMap.TryGetValue(u, out var tw))
        {
            // Outside TW, an SI force-based unit is shown with its TW equivalent: 9.80665 kPa
            // divided by 9.80665 gives "≈ 1 tf/m²".
            if (!IsTw)
            {
                return "≈ " + G(nativeValue / tw.FactorToSi) + " " + tw.SiUnit;
            }
            // In TW mode the value here is still in the SI unit, so the hint restates it as the
            // number written to the project file instead of converting it.
            string gVal = G(nativeValue);
            return UiI18n.Pick(
                $"＝ {gVal} {u}（專案檔儲存值）",
                $"= {gVal} {u} (value stored in the project file)",
                $"＝ {gVal} {u}（プロジェクトファイルの保存値）");
        }
        // 台制力系 → SI 副單位提示，如「1 tf/m² ≈ 9.8067 kPa」。
        if (GravityToSi.TryGetValue(u, out var gr))
            return "≈ " + G(nativeValue * gr.FactorToSi) + " " + gr.SiUnit;
        // Labels in neither table, such as "m", end here with no hint. TW labels were handled just
        // above, where 2 tf/m² gives "≈ 19.6133 kPa" in any mode other than US.
        return "";
    }
}
