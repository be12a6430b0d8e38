/*
 * Flags input values that fall outside common geotechnical and hydraulic ranges and returns a
 * reminder string without blocking the calculation. CheckSoftWarning trims and lowercases the key,
 * takes the leaf after the last dot, then tests ten categories in a fixed order, mostly by leaf
 * name plus SI unit. The first category that takes the input decides the result, even when its
 * answer is an empty string, so a key claimed early never reaches a later check. Message text
 * comes from RangeAdvisorText, and an empty string means no warning.
 */
using System;

namespace HydroStudio;

/// <summary>
/// 軟性範圍提示：自動偵測輸入數值是否超出土工／水力工程常見範圍，
/// 不阻擋計算，僅供提醒使用者再確認。
///
/// 設計原則：
/// 1. 只認 <c>pathOrKey</c> + <c>siUnit</c> 的組合，以降低誤判：
///    例如「單位重 = 13」是不合理的 kN/m³，
///    但「單孔通過流量 = 13」就是完全合理的細縫溢流堰了，
///    只看數值不看單位必然誤報。
/// 2. 每個偵測都有明確的工程依據，文案須能接受土木專家挑戰。
/// 3. 比對時一律用 SI 值（由呼叫端先依 <see cref="FieldUnitConverter.GetDisplayUnit"/> 反轉），
///    不受 CGS／MKS／FPS 顯示切換影響。
/// </summary>
internal static class EngineeringRangeAdvisor
{
    /// <summary>
    /// 依 path 或 key 與 SI 單位判斷是否落在異常區間，回傳提示文字；
    /// 正常時回傳空字串。
    /// </summary>
    /// <param name="pathOrKey">欄位路徑或鍵名，例如 "section.manning_n"。</param>
    /// <param name="siUnit">SI 單位字串，由 <see cref="FieldUnitConverter.GetDisplayUnit"/> 反轉取得；無法判斷時傳空字串。</param>
    /// <param name="siValue">SI 值；須為有限數值（<see cref="double.IsFinite"/>）。</param>
    /// <param name="isInteger">整數欄位（如迴圈數）不檢查，避免誤判。</param>
    /// <param name="toolName">工具名稱，僅作為路徑比對的輔助線索。</param>
    public static string CheckSoftWarning(string pathOrKey, string siUnit, double siValue, bool isInteger = false, string toolName = null)
    {
        // Integer fields, NaN or infinite values and blank keys get no warning at all.
        if (isInteger || !double.IsFinite(siValue) || string.IsNullOrWhiteSpace(pathOrKey))
        {
            return "";
        }

        // Only the part after the last dot is matched as the leaf, so "section.manning_n" gives
        // leaf "manning_n"; the full key is kept for the substring tests.
        var key = pathOrKey.Trim().ToLowerInvariant();
        var leaf = key;
        var dotIndex = key.LastIndexOf('.');
        if (dotIndex >= 0)
        {
            leaf = key[(dotIndex + 1)..];
        }

        // The unit is trimmed but keeps its case; the later unit tests use OrdinalIgnoreCase,
        // except the exact match on the degree sign.
        var unit = (siUnit ?? "").Trim();
        var tool = (toolName ?? "").Trim().ToLowerInvariant();

        // ── 1. 坡度（量綱一）：m/m，或「無單位」的 s / s0 / slope ──
        var isSlope = unit.Equals("m/m", StringComparison.OrdinalIgnoreCase)
            || (unit.Length == 0 && leaf is "s" or "s0" or "so" or "slope" or "bed_slope" or "long_slope" or "cross_slope" or "channel_slope" or "ground_slope");
        // Keys containing one of the listed weir-face slope names skip this branch and fall
        // through to the later checks.
        if (isSlope
            // 堰斜率（斜側／前斜／上斜）數值約 0.5～1.0，不屬縱坡／渠底坡
            && !leaf.Contains("side_slope") && !leaf.Contains("front_slope") && !leaf.Contains("ds_slope") && !leaf.Contains("us_slope"))
        {
            // Worked example: 1.2 reports a dimensionless slope, 0.6 a very steep one, 0.00005 a
            // nearly flat one, and 0 or a negative value nothing.
            if (siValue >= 1.0)
            {
                return RangeAdvisorText.SlopeDimensionless(siValue);
            }

            if (siValue >= 0.5)
            {
                return RangeAdvisorText.SlopeVerySteep(siValue);
            }

            if (siValue > 0 && siValue < 0.0001)
            {
                return RangeAdvisorText.SlopeNearlyFlat(siValue);
            }

            return "";
        }

        // ── 2. Manning 粗糙係數 n：依鍵名判斷，單獨的 n 須無單位且排除其他 n ──
        var isManning = leaf is "manning_n" or "roughness" or "n_manning" or "n_channel" or "n_overbank" or "n_bed" or "n_wall"
            || (leaf == "n" && unit.Length == 0 && tool != "liquefaction" && tool != "pile_lateral"
                && !key.Contains("slice") && !key.Contains("step") && !key.Contains("grid") && !key.Contains("mesh")
                && !key.Contains("bolt") && !key.Contains("pile") && !key.Contains("spt") && !key.Contains("borehole")
                && !key.Contains("front_slope"));
        if (isManning)
        {
            // Accepted n runs from 0.008 up to 0.15 inclusive; 0.2 is too high, and zero or
            // negative values pass without a message.
            if (siValue > 0 && siValue < 0.008)
            {
                return RangeAdvisorText.ManningTooLow(siValue);
            }

            if (siValue > 0.15)
            {
                return RangeAdvisorText.ManningTooHigh(siValue);
            }

            return "";
        }

        // ── 3. 逕流係數 C：路徑名 + 無單位 ＝ C（避免抓到孔數／內聚力 c 等其他 c）──
        var isRunoffC = leaf is "c_pre" or "c_post" or "runoff_c" or "runoff_coeff" or "c_dev" or "c_undev"
            || (leaf == "c" && unit.Length == 0
                && (key.Contains("catchment") || key.Contains("outflow") || key.Contains("rational") || key.Contains("subcatch") || tool == "swc_detention")
                && !key.Contains("soil") && !key.Contains("layer") && !key.Contains("slope"));
        // Because this runs before step 8, a bare unitless c under a catchment path is judged as a
        // runoff coefficient, while a c in kPa fails the empty-unit test and goes on to the
        // cohesion check.
        if (isRunoffC)
        {
            if (siValue > 1.0)
            {
                return RangeAdvisorText.RunoffAboveOne;
            }

            if (siValue > 0 && siValue < 0.05)
            {
                return RangeAdvisorText.RunoffVeryLow(siValue);
            }

            return "";
        }

        // ── 4. 土壤單位重 γ：明確單位 kN/m³ 或 kN/m3 ──
        if (unit.Equals("kN/m³", StringComparison.OrdinalIgnoreCase) || unit.Equals("kN/m3", StringComparison.OrdinalIgnoreCase))
        {
            // 惱怒區：1～3.2 像 tf/m³；>28 或 <10 kN/m³ 極不合理
            if (siValue >= 1.0 && siValue <= 3.2)
            {
                // The tf/m³-like band is tested first, so 1.9 is reported as a likely unit mix-up
                // rather than out of range; 5 and 30 are out of range, and 18 passes.
                return RangeAdvisorText.UnitWeightLooksTf(siValue);
            }

            if (siValue > 28 || (siValue > 0 && siValue < 10))
            {
                return RangeAdvisorText.UnitWeightOutOfRange(siValue);
            }

            return "";
        }

        // ── 5. 抗壓強度 fc：10～75 像 MPa（單位為 kgf/cm² 或未標示時才檢查）──
        if (leaf is "fc" or "fc_kgf_cm2")
        {
            // Only a kgf unit or no unit is checked; any other unit leaves this branch without
            // returning and falls through to the later checks.
            if (unit.Contains("kgf", StringComparison.OrdinalIgnoreCase) || unit.Length == 0)
            {
                // Example: 28 looks like MPa, 80 is out of range for being under 100, and 280
                // passes.
                if (siValue >= 10 && siValue <= 75)
                {
                    return RangeAdvisorText.ConcreteLooksMpa(siValue);
                }

                if (siValue > 700 || (siValue > 0 && siValue < 100))
                {
                    return RangeAdvisorText.ConcreteOutOfRange(siValue);
                }

                return "";
            }
        }

        // ── 6. 鋼筋屈服強度：200～650 像 MPa ──
        if (leaf is "fy" or "fy_kgf_cm2" or "fyt" or "fyt_kgf_cm2")
        {
            // There is no unit test here: 420 looks like MPa, 1000 is out of range, and 4200
            // passes.
            if (siValue >= 200 && siValue <= 650)
            {
                return RangeAdvisorText.RebarLooksMpa(siValue);
            }

            if (siValue > 6000 || (siValue > 0 && siValue < 2000))
            {
                return RangeAdvisorText.RebarOutOfRange(siValue);
            }

            return "";
        }

        // ── 7. 內摩擦角 φ：經驗模式 <50°（單位 °）──
        if (leaf is "phi" or "phi_deg" or "backfill_phi" or "b_phi_deg" or "passive_phi")
        {
            // Any unit other than the exact degree sign or none falls through to the later checks.
            if (unit == "°" || unit.Length == 0)
            {
                if (siValue > 50)
                {
                    return RangeAdvisorText.FrictionAngleHigh(siValue);
                }

                return "";
            }
        }

        // ── 8. 內聚力 c：經驗模式 <300 kPa（單位 kPa）──
        if (leaf is "c" or "c_kpa" or "b_c_kpa" or "cohesion" && unit.Equals("kPa", StringComparison.OrdinalIgnoreCase))
        {
            // The is-pattern binds before &&, so reaching here needs both a cohesion leaf and a
            // kPa unit.
            if (siValue > 300)
            {
                return RangeAdvisorText.CohesionHigh(siValue);
            }

            return "";
        }

        // ── 9. 重力壩 base_friction：經驗模式 0.2～0.85 ──
        if (leaf is "base_friction" or "mu" or "friction_coef")
        {
            // Values above zero but under 0.2 or over 0.85 are flagged; zero or negative values
            // are not.
            if (siValue > 0 && (siValue < 0.2 || siValue > 0.85))
            {
                return RangeAdvisorText.BaseFrictionOutOfRange(siValue);
            }

            return "";
        }

        // ── 10. 地震係數 kh：經驗模式 0～0.5 ──
        if (leaf is "kh" or "seismic_kh")
        {
            if (siValue > 0.5)
            {
                return RangeAdvisorText.SeismicKhHigh(siValue);
            }

            return "";
        }

        // No category matched the key and unit, so there is nothing to report.
        return "";
    }
}
