/*
 * Turns a typed cell entry into a number in the target column's display unit, or into an error
 * message. TryEvaluate normalises the text first: it maps full-width characters to ASCII, drops
 * underscores and strips valid thousands commas. A plain number is returned directly. Anything
 * else goes to ExprParser, which evaluates + - * / and parentheses, and lets each atom carry a V:H
 * slope ratio or a unit suffix. Suffixes are converted through the UnitSpecs table by
 * TryConvertSuffixValue, and ratios by TryConvertSlopeRatio. The optional field key changes how
 * slopes and percentages are read on fields that IsHorizontalRunSlopeField recognises.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace HydroStudio
{
    /// <summary>工程輸入：運算式＋同量綱換算（常用單位）。中文說明見 <see cref="EngineeringInputText"/>。</summary>
    internal static class EngineeringInput
    {
        /// <summary>
        /// Shared by the kgf-based pressure, force, line-load, unit-weight and moment rows so they
        /// all use one value.
        /// </summary>
        private const double KgfToKn = 0.00980665;
        private const double PingToM2 = 3.3057851239669422;

        /// <summary>
        /// Conversion only happens between units of the same dimension, apart from the
        /// Velocity/Intensity bridge in TryConvertSuffixValue; Percent is handled separately and
        /// never goes through a factor ratio.
        /// </summary>
        private enum UnitDim
        {
            Dimensionless,
            Percent,
            Angle,
            Time,
            Length,
            Area,
            Volume,
            Flow,
            SpecificFlow,
            Velocity,
            Intensity,
            Pressure,
            Force,
            LineLoad,
            UnitWeight,
            Moment,
        }

        /// <summary>
        /// Each factor expresses the unit in terms of the base unit of its dimension, the row whose
        /// factor is 1: m, min (so s is 1/60 and h is 60), m², m³, m³/s, m/s, mm/h, kPa, kN, kN/m,
        /// kN/m³ and kN·m. Lookups ignore case, so "MPa" and "mpa" hit the same row.
        /// </summary>
        private static readonly Dictionary<string, (UnitDim Dim, double Factor)> UnitSpecs =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["%"] = (UnitDim.Percent, 0.01),
                ["m/m"] = (UnitDim.Dimensionless, 1),
                ["°"] = (UnitDim.Angle, 1),
                ["deg"] = (UnitDim.Angle, 1),
                ["s"] = (UnitDim.Time, 1.0 / 60.0),
                ["sec"] = (UnitDim.Time, 1.0 / 60.0),
                ["min"] = (UnitDim.Time, 1),
                ["h"] = (UnitDim.Time, 60),
                ["hr"] = (UnitDim.Time, 60),
                ["day"] = (UnitDim.Time, 24 * 60),
                ["mm"] = (UnitDim.Length, 0.001),
                ["cm"] = (UnitDim.Length, 0.01),
                ["m"] = (UnitDim.Length, 1),
                ["km"] = (UnitDim.Length, 1000),
                ["in"] = (UnitDim.Length, 0.0254),
                ["inch"] = (UnitDim.Length, 0.0254),
                ["ft"] = (UnitDim.Length, 0.3048),
                ["mi"] = (UnitDim.Length, 1609.344),
                ["cm2"] = (UnitDim.Area, 1e-4),
                ["cm²"] = (UnitDim.Area, 1e-4),
                ["m2"] = (UnitDim.Area, 1),
                ["m²"] = (UnitDim.Area, 1),
                ["ha"] = (UnitDim.Area, 1e4),
                ["公頃"] = (UnitDim.Area, 1e4),
                ["km2"] = (UnitDim.Area, 1e6),
                ["km²"] = (UnitDim.Area, 1e6),
                ["ft2"] = (UnitDim.Area, 0.09290304),
                ["ft²"] = (UnitDim.Area, 0.09290304),
                ["ac"] = (UnitDim.Area, 43560 * 0.09290304),
                ["坪"] = (UnitDim.Area, PingToM2), // 1 坪＝400/121 m²
                ["甲"] = (UnitDim.Area, 2934 * PingToM2), // 臺灣俗「甲」＝2934 坪
                ["l"] = (UnitDim.Volume, 0.001),
                ["m3"] = (UnitDim.Volume, 1),
                ["m³"] = (UnitDim.Volume, 1),
                ["ft3"] = (UnitDim.Volume, 0.028316846592),
                ["ft³"] = (UnitDim.Volume, 0.028316846592),
                ["cms"] = (UnitDim.Flow, 1),
                ["m3/s"] = (UnitDim.Flow, 1),
                ["m³/s"] = (UnitDim.Flow, 1),
                ["l/s"] = (UnitDim.Flow, 1e-3),
                ["lps"] = (UnitDim.Flow, 1e-3),
                ["cfs"] = (UnitDim.Flow, 0.028316846592),
                ["m3/s/m"] = (UnitDim.SpecificFlow, 1),
                ["m³/s/m"] = (UnitDim.SpecificFlow, 1),
                ["m2/s"] = (UnitDim.SpecificFlow, 1),
                ["m²/s"] = (UnitDim.SpecificFlow, 1),
                ["cms/m"] = (UnitDim.SpecificFlow, 1),
                ["l/s/m"] = (UnitDim.SpecificFlow, 1e-3),
                ["cfs/ft"] = (UnitDim.SpecificFlow, 0.09290304),
                ["ft2/s"] = (UnitDim.SpecificFlow, 0.09290304),
                ["ft²/s"] = (UnitDim.SpecificFlow, 0.09290304),
                ["m/s"] = (UnitDim.Velocity, 1),
                ["cm/s"] = (UnitDim.Velocity, 0.01),
                ["mm/s"] = (UnitDim.Velocity, 1e-3),
                ["ft/s"] = (UnitDim.Velocity, 0.3048),
                ["mm/h"] = (UnitDim.Intensity, 1),
                ["mm/hr"] = (UnitDim.Intensity, 1),
                ["cm/h"] = (UnitDim.Intensity, 10),
                ["cm/hr"] = (UnitDim.Intensity, 10),
                ["m/h"] = (UnitDim.Intensity, 1000),
                ["m/hr"] = (UnitDim.Intensity, 1000),
                ["m/d"] = (UnitDim.Intensity, 1000.0 / 24),
                ["m/day"] = (UnitDim.Intensity, 1000.0 / 24),
                ["cm/d"] = (UnitDim.Intensity, 10.0 / 24),
                ["cm/day"] = (UnitDim.Intensity, 10.0 / 24),
                ["mm/d"] = (UnitDim.Intensity, 1.0 / 24),
                ["mm/day"] = (UnitDim.Intensity, 1.0 / 24),
                ["in/h"] = (UnitDim.Intensity, 25.4),
                ["in/hr"] = (UnitDim.Intensity, 25.4),
                ["pa"] = (UnitDim.Pressure, 0.001),
                ["kpa"] = (UnitDim.Pressure, 1),
                ["kn/m2"] = (UnitDim.Pressure, 1),
                ["kn/m²"] = (UnitDim.Pressure, 1),
                ["mpa"] = (UnitDim.Pressure, 1000),
                ["n/mm2"] = (UnitDim.Pressure, 1000),
                ["n/mm²"] = (UnitDim.Pressure, 1000),
                ["gpa"] = (UnitDim.Pressure, 1_000_000),
                ["bar"] = (UnitDim.Pressure, 100),
                ["kgf/cm2"] = (UnitDim.Pressure, 98.0665),
                ["kgf/cm²"] = (UnitDim.Pressure, 98.0665),
                ["tf/m2"] = (UnitDim.Pressure, 9.80665),
                ["tf/m²"] = (UnitDim.Pressure, 9.80665),
                ["t/m2"] = (UnitDim.Pressure, 9.80665),
                ["t/m²"] = (UnitDim.Pressure, 9.80665),
                ["kgf/m2"] = (UnitDim.Pressure, KgfToKn),
                ["kgf/m²"] = (UnitDim.Pressure, KgfToKn),
                ["psi"] = (UnitDim.Pressure, 6.894757293168361),
                ["ksi"] = (UnitDim.Pressure, 6894.757293168361),
                ["psf"] = (UnitDim.Pressure, 0.04788025898033584),
                ["n"] = (UnitDim.Force, 0.001),
                ["kn"] = (UnitDim.Force, 1),
                ["mn"] = (UnitDim.Force, 1000),
                ["kgf"] = (UnitDim.Force, KgfToKn),
                ["tf"] = (UnitDim.Force, 9.80665),
                ["tonf"] = (UnitDim.Force, 9.80665),
                ["kip"] = (UnitDim.Force, 4.4482216152605),
                ["lbf"] = (UnitDim.Force, 0.0044482216152605),
                ["n/m"] = (UnitDim.LineLoad, 0.001),
                ["kn/m"] = (UnitDim.LineLoad, 1),
                ["kgf/m"] = (UnitDim.LineLoad, KgfToKn),
                ["tf/m"] = (UnitDim.LineLoad, 9.80665),
                ["t/m"] = (UnitDim.LineLoad, 9.80665),
                ["tonf/m"] = (UnitDim.LineLoad, 9.80665),
                ["kip/ft"] = (UnitDim.LineLoad, 14.593902937206366),
                ["lbf/ft"] = (UnitDim.LineLoad, 0.014593902937206365),
                ["kn/m3"] = (UnitDim.UnitWeight, 1),
                ["kn/m³"] = (UnitDim.UnitWeight, 1),
                ["n/m3"] = (UnitDim.UnitWeight, 0.001),
                ["n/m³"] = (UnitDim.UnitWeight, 0.001),
                ["tf/m3"] = (UnitDim.UnitWeight, 9.80665),
                ["tf/m³"] = (UnitDim.UnitWeight, 9.80665),
                ["t/m3"] = (UnitDim.UnitWeight, 9.80665),
                ["t/m³"] = (UnitDim.UnitWeight, 9.80665),
                ["tonf/m3"] = (UnitDim.UnitWeight, 9.80665),
                ["tonf/m³"] = (UnitDim.UnitWeight, 9.80665),
                ["gf/cm3"] = (UnitDim.UnitWeight, 9.80665),
                ["gf/cm³"] = (UnitDim.UnitWeight, 9.80665),
                ["g/cm3"] = (UnitDim.UnitWeight, 9.80665),
                ["g/cm³"] = (UnitDim.UnitWeight, 9.80665),
                ["kgf/m3"] = (UnitDim.UnitWeight, KgfToKn),
                ["kgf/m³"] = (UnitDim.UnitWeight, KgfToKn),
                ["kg/m3"] = (UnitDim.UnitWeight, KgfToKn),
                ["kg/m³"] = (UnitDim.UnitWeight, KgfToKn),
                ["pcf"] = (UnitDim.UnitWeight, 0.15708746384624617),
                ["kn·m"] = (UnitDim.Moment, 1),
                ["kn-m"] = (UnitDim.Moment, 1),
                ["knm"] = (UnitDim.Moment, 1),
                ["tf·m"] = (UnitDim.Moment, 9.80665),
                ["tf-m"] = (UnitDim.Moment, 9.80665),
                ["tfm"] = (UnitDim.Moment, 9.80665),
                ["kgf·m"] = (UnitDim.Moment, KgfToKn),
                ["kgf-m"] = (UnitDim.Moment, KgfToKn),
                ["kgfm"] = (UnitDim.Moment, KgfToKn),
                ["kip·ft"] = (UnitDim.Moment, 1.3558179483314003),
                ["kip-ft"] = (UnitDim.Moment, 1.3558179483314003),
            };

        /// <summary>
        /// Finds a digit run containing commas, optionally preceded by a decimal part (group 1), so
        /// NormalizeText can judge it as a whole.
        /// </summary>
        private static readonly Regex CommaNumberRegex = new(@"(\d*\.)?\d+(?:,\d+)+", RegexOptions.Compiled);
        /// <summary>
        /// Accepts only well-formed thousands grouping: a first group of 1–3 digits not starting
        /// with 0, then groups of exactly three, e.g. "12,345" but not "1,23" or "0,500".
        /// </summary>
        private static readonly Regex ValidThousandsRegex = new(@"^[1-9]\d{0,2}(?:,\d{3})+$", RegexOptions.Compiled);

        /// <summary>Evaluates a number, expression or unit value; returns value in display-unit numeric form.</summary>
        public static bool TryEvaluate(
            string? rawInput,
            string? targetDisplayUnit,
            bool isInteger,
            out double displayValue,
            out bool wasExpressionOrConverted,
            out string error)
            => TryEvaluate(rawInput, targetDisplayUnit, isInteger,
                out displayValue, out wasExpressionOrConverted, out error, out _);

        /// <summary>
        /// Same as <see cref="TryEvaluate"/> but also returns a plain-language note when the
        /// readable formula did not equal the target column unit.
        /// </summary>
        public static bool TryEvaluate(
            string? rawInput,
            string? targetDisplayUnit,
            bool isInteger,
            out double displayValue,
            out bool wasExpressionOrConverted,
            out string error,
            out string conversionNotice,
            string? fieldKeyHint = null)
        {
            // Every out value is set up front so each early return leaves them in a defined state.
            displayValue = 0;
            wasExpressionOrConverted = false;
            error = "";
            conversionNotice = "";
            if (string.IsNullOrWhiteSpace(rawInput))
            {
                error = EngineeringInputText.EnterNumber;
                return false;
            }

            var s = rawInput.Trim();
            // Normalisation runs before any parsing so that full-width digits, operators and
            // thousands commas are handled identically on both the fast path and the parser path.
            var normalized = NormalizeText(s, out var numericModified, out var badGrouping);
            // Comma grouping that is not clean thousands (e.g. "1,5" or "1.2,345") is rejected
            // outright instead of being guessed as a decimal separator.
            if (badGrouping)
            {
                error = EngineeringInputText.AmbiguousComma;
                return false;
            }

            // A leading '=' is accepted as spreadsheet-style formula input; it is stripped and
            // counted as a modification so the result is reported as an expression.
            if (normalized.StartsWith('='))
            {
                normalized = normalized[1..].TrimStart();
                numericModified = true;
            }

            if (normalized.Length == 0)
            {
                error = EngineeringInputText.EnterNumberOrExpression;
                return false;
            }

            // Fast path: input that normalisation did not change and that parses as a finite
            // invariant-culture number (including exponents like "1e3") is returned as is.
            // Non-finite parses and anything with units or operators fall through to the parser.
            if (!numericModified &&
                double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var plainNum) &&
                double.IsFinite(plainNum))
            {
                // Integer fields need a whole value within long range; the upper bound is
                // exclusive, presumably because long.MaxValue is not exactly representable as a
                // double.
                if (isInteger && (plainNum != Math.Truncate(plainNum) || plainNum < long.MinValue || plainNum >= long.MaxValue))
                {
                    error = EngineeringInputText.EnterIntegerInRange;
                    return false;
                }

                displayValue = plainNum;
                return true;
            }

            var target = (targetDisplayUnit ?? "").Trim();
            // The trimmed target unit and field hint travel into the parser because unit suffixes
            // and slope ratios are converted per atom while parsing, not afterwards.
            var parser = new ExprParser(normalized, target, fieldKeyHint);
            if (!parser.TryParseFull(out var value, out var usedOpOrUnit, out var meaningfulUnitOrRatio, out error))
                return false;

            // Catches overflow produced by arithmetic, e.g. multiplying two very large numbers,
            // which the parser itself does not check.
            if (!double.IsFinite(value))
            {
                error = EngineeringInputText.ResultNotFinite;
                return false;
            }

            if (isInteger)
            {
                // Expression results get a 1e-7 tolerance before rounding, so 0.1*30
                // (3.0000000000000004) is accepted as 3 while 2.5 is rejected.
                if (Math.Abs(value - Math.Round(value)) > 1e-7 || value < long.MinValue || value >= long.MaxValue)
                {
                    error = EngineeringInputText.IntegerResultOutOfRange;
                    return false;
                }

                value = Math.Round(value);
            }

            displayValue = value;
            // Reports whether the text was anything other than a plain number, whether through
            // normalisation, a leading '=', an operator, parentheses or a unit.
            wasExpressionOrConverted = numericModified || usedOpOrUnit;
            // A notice is produced only when a ratio was used or a unit was actually changed; "5
            // m" typed into an m column converts silently.
            if (meaningfulUnitOrRatio)
            {
                // The preview is built from the raw input rather than the normalised text, so the
                // user sees their own spelling with superscripts and a digit–letter space added.
                var preview = PrettifyUnitSuperscripts(rawInput.Trim().TrimStart('=').Trim());
                var numText = FormatNoticeNumber(value, isInteger);
                // With no target unit, horizontal-run slope fields get a ratio suffix so a value
                // like 2 reads as a horizontal-to-vertical ratio.
                var suffix = target.Length > 0
                    ? " " + target
                    : (IsHorizontalRunSlopeField(fieldKeyHint, target) ? EngineeringInputText.HorizontalRatioSuffix : "");
                conversionNotice = EngineeringInputText.ConvertedNotice(preview, numText, suffix);
            }

            return true;
        }

        /// <summary>
        /// Formats an evaluated value for writing back into the cell: integers without decimals,
        /// extreme magnitudes in G7 notation, everything else rounded to at most six decimals with
        /// trailing zeros dropped (1234.5 → "1234.5", 0.00012345678 → "0.000123").
        /// </summary>
        public static string FormatEvaluatedDisplay(double displayValue, bool isInteger)
        {
            if (isInteger)
                return Math.Round(displayValue).ToString("0", CultureInfo.InvariantCulture);

            // Zero is excluded so it prints as "0" rather than going through G7; values below 1e-4
            // would otherwise round away under the six-decimal format.
            if (displayValue != 0 && (Math.Abs(displayValue) < 1e-4 || Math.Abs(displayValue) >= 1e9))
                return displayValue.ToString("G7", CultureInfo.InvariantCulture);

            var r = Math.Round(displayValue, 6);
            return r.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shorter formatting for the conversion notice: G5 outside 1e-4..1e7, three decimals from
        /// 10 upward (123.45678 → "123.457"), five decimals below (0.333333 → "0.33333").
        /// </summary>
        private static string FormatNoticeNumber(double v, bool isInt)
        {
            if (isInt) return Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
            if (v != 0 && (Math.Abs(v) < 1e-4 || Math.Abs(v) >= 1e7))
                return v.ToString("G5", CultureInfo.InvariantCulture);
            if (Math.Abs(v) >= 10) return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
            return Math.Round(v, 5).ToString("0.#####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The order of the replacements matters. "cm3" and "mm2" are rewritten before "m3" and
        /// "m2", so the shorter patterns no longer match inside them. The regex then inserts a
        /// space where an ASCII letter directly follows a digit, so "2.5m2" becomes "2.5 m²".
        /// </summary>
        private static string PrettifyUnitSuperscripts(string text) =>
            Regex.Replace(
                text.Replace("cm3", "cm³", StringComparison.OrdinalIgnoreCase)
                    .Replace("m3", "m³", StringComparison.OrdinalIgnoreCase)
                    .Replace("ft3", "ft³", StringComparison.OrdinalIgnoreCase)
                    .Replace("cm2", "cm²", StringComparison.OrdinalIgnoreCase)
                    .Replace("mm2", "mm²", StringComparison.OrdinalIgnoreCase)
                    .Replace("m2", "m²", StringComparison.OrdinalIgnoreCase)
                    .Replace("ft2", "ft²", StringComparison.OrdinalIgnoreCase)
                    .Replace("km2", "km²", StringComparison.OrdinalIgnoreCase),
                @"(?<=\d)(?=[a-zA-Z])",
                " ");

        /// <summary>欄位慣例「橫 : 豎」（如 1 : 3／H:V）時，勿將輸入 m:v 轉成豎除橫。</summary>
        internal static bool IsHorizontalRunSlopeField(string? fieldHint, string? targetUnit)
        {
            // A column with any explicit unit is never treated as a horizontal-run slope, even if
            // its key matches.
            if (!string.IsNullOrEmpty(targetUnit))
                return false;
            if (string.IsNullOrWhiteSpace(fieldHint))
                return false;
            // Only the last dotted segment of the key is compared, so "channel.side_slope" matches
            // as "side_slope"; the full lowercased key is still used for the liquefaction
            // exclusion.
            var h = fieldHint.Trim().ToLowerInvariant();
            var dot = h.LastIndexOf('.');
            var leaf = dot < 0 ? h : h[(dot + 1)..];
            switch (leaf)
            {
                case "front_slope":
                case "side_slope":
                case "side_slope_left":
                case "side_slope_right":
                case "spillway_side_slope":
                case "control_side_slope":
                case "ds_slope":
                case "us_slope":
                case "m":
                case "z":
                    // The short leaves "m" and "z" match too, but none of the listed leaves count
                    // under a key starting with "liquefaction.", e.g. "liquefaction.m" returns
                    // false.
                    return !h.StartsWith("liquefaction.", StringComparison.Ordinal);
                default:
                    // Any other key qualifies only by the "_h_per_v" suffix, e.g.
                    // "dam.face_h_per_v".
                    return leaf.EndsWith("_h_per_v", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Returns the text with ASCII substitutes and thousands commas removed. changed reports
        /// any substitution, dropped underscore or stripped comma; badGrouping reports commas that
        /// could not be read as thousands separators.
        /// </summary>
        private static string NormalizeText(string s, out bool changed, out bool badGrouping)
        {
            var sb = new StringBuilder(s.Length);
            var mod = false;
            // Characters are mapped one at a time, so mixed input like "１２．５＋３" becomes "12.5+3".
            foreach (var ch in s)
            {
                char t;
                switch (ch)
                {
                    case >= '０' and <= '９':
                        t = (char)('0' + (ch - '０'));
                        break;
                    case '＋': t = '+'; break;
                    case '–' or '−' or '－': t = '-'; break;
                    case '×' or '＊': t = '*'; break;
                    case '÷' or '／': t = '/'; break;
                    case '（': t = '('; break;
                    case '）': t = ')'; break;
                    case '。' or '．': t = '.'; break;
                    case '，': t = ','; break;
                    case '：': t = ':'; break;
                    case '＝': t = '='; break;
                    case '％': t = '%'; break;
                    case '　': t = ' '; break;
                    default: t = ch; break;
                }

                if (t != ch) mod = true;
                // Underscores are removed rather than mapped, allowing digit separators like
                // "1_000" to become "1000".
                if (t == '_') mod = true;
                else sb.Append(t);
            }

            var cleaned = sb.ToString();
            var bad = false;
            // Commas are judged only after full-width commas have become ASCII, so "１，０００" is
            // handled like "1,000".
            var stripped = CommaNumberRegex.Replace(cleaned, m =>
            {
                var prefix = m.Groups[1].Success ? m.Groups[1].Value : "";
                var rest = m.Value[prefix.Length..];
                // A decimal prefix before the comma, or grouping that fails ValidThousandsRegex,
                // marks the whole input bad. The match is returned unchanged because the caller
                // stops on badGrouping anyway.
                if (prefix.Length > 0 || !ValidThousandsRegex.IsMatch(rest))
                {
                    bad = true;
                    return m.Value;
                }

                // A valid group such as "12,345,678" collapses to "12345678", and the input is
                // then treated as modified, so it is evaluated by the parser, not by the fast
                // path.
                mod = true;
                return rest.Replace(",", "");
            });

            badGrouping = bad;
            changed = mod;
            return stripped;
        }

        /// <summary>
        /// 依目標欄位的「參考量」解讀 V:H。
        /// 邊坡欄（如 front_slope）→ 橫:豎 → m/m = 橫÷豎（1 : 3 → 0.333）；
        /// 其餘 → 豎÷橫，再依目標單位（m/m、%、°）換算。
        /// </summary>
        private static bool TryConvertSlopeRatio(double vRise, double hRun, string targetUnitRaw,
            string? fieldHint, out double converted, out string err)
        {
            converted = 0;
            err = "";
            // A zero horizontal run is rejected for every column type, since both branches below
            // would otherwise divide by it or form an infinite ratio.
            if (Math.Abs(hRun) < 1e-18)
            {
                err = EngineeringInputText.SlopeRunZero;
                return false;
            }

            var tu = targetUnitRaw.Trim();
            // On horizontal-run slope fields the number before the colon is the divisor, so it
            // must be non-zero.
            if (IsHorizontalRunSlopeField(fieldHint, tu))
            {
                if (Math.Abs(vRise) < 1e-18)
                {
                    err = EngineeringInputText.SideSlopeRiseZero;
                    return false;
                }

                converted = hRun / vRise;
                return true;
            }

            // Other columns: vertical ÷ horizontal
            var ratio = vRise / hRun;
            // For plain ratio columns the result is rise over run, e.g. 1:4 → 0.25.
            if (tu.Length == 0 || string.Equals(tu, "m/m", StringComparison.OrdinalIgnoreCase))
            {
                converted = ratio;
                return true;
            }

            // Percent columns get the same ratio scaled by 100, e.g. 1:4 → 25.
            if (tu == "%")
            {
                converted = ratio * 100.0;
                return true;
            }

            // Degree columns get the angle whose tangent is the ratio, e.g. 1:2 → atan(0.5) ≈
            // 26.565°.
            if (tu == "°" || string.Equals(tu, "deg", StringComparison.OrdinalIgnoreCase))
            {
                converted = Math.Atan(ratio) * (180.0 / Math.PI);
                return true;
            }

            // Any other target unit, such as m or kPa, cannot accept a slope ratio and gets an
            // error naming both numbers and the unit.
            err = EngineeringInputText.SlopeRatioNotApplicable(vRise, hRun, tu);
            return false;
        }

        /// <summary>
        /// Converts a value written with a unit suffix into the target column's unit.
        /// isMeaningfulConversion is true when the number or the unit spelling actually changed,
        /// which drives the notice shown by TryEvaluate.
        /// </summary>
        private static bool TryConvertSuffixValue(double val, string suffixRaw, string targetUnitRaw,
            string? fieldHint, out double converted, out bool isMeaningfulConversion, out string err)
        {
            converted = val;
            isMeaningfulConversion = false;
            err = "";
            var su = suffixRaw.Trim();
            var tu = targetUnitRaw.Trim();
            // An unknown suffix is rejected even when it equals the target unit; the same-name
            // fallback further down only applies to unknown target units.
            if (!UnitSpecs.TryGetValue(su, out var sSpec))
            {
                err = EngineeringInputText.UnknownUnit(su);
                return false;
            }

            // Percent: keep for % columns, otherwise convert to H:V, degrees or m/m
            if (sSpec.Dim == UnitDim.Percent)
            {
                // A percent typed into a percent column is kept unchanged and produces no notice.
                if (tu == "%")
                {
                    converted = val;
                    return true;
                }
                // On horizontal-run slope fields a grade becomes run per unit rise, e.g. 50% → 2;
                // zero percent would mean an infinite run and is rejected.
                if (IsHorizontalRunSlopeField(fieldHint, tu))
                {
                    if (Math.Abs(val) < 1e-18)
                    {
                        err = EngineeringInputText.SidePercentZero;
                        return false;
                    }

                    converted = 100.0 / val;
                    isMeaningfulConversion = true;
                    return true;
                }
                // Degrees are the angle of the grade, e.g. 100% → 45°.
                if (tu == "°" || string.Equals(tu, "deg", StringComparison.OrdinalIgnoreCase))
                {
                    converted = Math.Atan(val * 0.01) * (180.0 / Math.PI);
                    isMeaningfulConversion = true;
                    return true;
                }
                // Empty or m/m targets get the plain fraction, e.g. 5% → 0.05. Because the
                // horizontal-run check above comes first, it wins for empty targets on matching
                // fields.
                if (tu.Length == 0 || string.Equals(tu, "m/m", StringComparison.OrdinalIgnoreCase))
                {
                    converted = val * 0.01;
                    isMeaningfulConversion = true;
                    return true;
                }
                err = EngineeringInputText.PercentNotApplicable(su, tu);
                return false;
            }

            // A column without a unit accepts only the dimensionless "m/m" suffix; length, time
            // and other physical units are refused.
            if (tu.Length == 0)
            {
                if (sSpec.Dim == UnitDim.Dimensionless)
                {
                    if (IsHorizontalRunSlopeField(fieldHint, tu))
                    {
                        if (Math.Abs(val) < 1e-18)
                        {
                            err = EngineeringInputText.SlopeZeroToRatio;
                            return false;
                        }
                        // On horizontal-run fields the reciprocal is taken, e.g. 0.5 m/m → 2; a
                        // zero value has no reciprocal and is rejected just above.
                        converted = 1.0 / (val * sSpec.Factor);
                        isMeaningfulConversion = true;
                        return true;
                    }
                    converted = val * sSpec.Factor;
                    return true;
                }

                err = EngineeringInputText.DimensionlessField(su);
                return false;
            }

            // A target unit missing from UnitSpecs can still take a value whose suffix has exactly
            // the same text (ignoring case), unchanged; any other suffix is refused because there
            // is no factor to convert with.
            if (!UnitSpecs.TryGetValue(tu, out var dSpec))
            {
                if (string.Equals(su, tu, StringComparison.OrdinalIgnoreCase))
                {
                    converted = val;
                    return true;
                }

                err = EngineeringInputText.UnitNotConvertible(su, tu);
                return false;
            }

            if (sSpec.Dim != dSpec.Dim)
            {
                // The only cross-dimension conversion. 3,600,000 turns the m/s base into the mm/h
                // base (1000 mm × 3600 s), so 1e-5 m/s typed into an mm/h column gives 36.
                if (sSpec.Dim == UnitDim.Velocity && dSpec.Dim == UnitDim.Intensity)
                {
                    converted = val * (sSpec.Factor * 3_600_000.0 / dSpec.Factor);
                    isMeaningfulConversion = true;
                    return true;
                }

                // The inverse bridge, e.g. 36 mm/h into a cm/s column: 36 × (1 / 3,600,000 / 0.01)
                // = 0.001.
                if (sSpec.Dim == UnitDim.Intensity && dSpec.Dim == UnitDim.Velocity)
                {
                    converted = val * (sSpec.Factor / 3_600_000.0 / dSpec.Factor);
                    isMeaningfulConversion = true;
                    return true;
                }

                err = EngineeringInputText.UnitDimensionMismatch(su, tu);
                return false;
            }

            // Both factors are relative to the same base unit, so their ratio converts directly,
            // e.g. 2 ft into an m column: 2 × 0.3048 / 1 = 0.6096.
            var factorRatio = sSpec.Factor / dSpec.Factor;
            converted = val * factorRatio;
            var sameIgnoringCase = SameCanonicalUnit(su, tu);
            // A notice is needed when the number changed, or when the spelling differs even though
            // the factor is 1 (kN/m2 typed into a kPa column). "5 hr" into an "h" column counts as
            // the same unit and stays silent.
            isMeaningfulConversion = Math.Abs(factorRatio - 1) > 1e-9 || !sameIgnoringCase;
            return true;
        }

        /// <summary>Case-insensitive match that also treats e.g. hr as h and ² as 2.</summary>
        private static bool SameCanonicalUnit(string a, string b)
        {
            // Canonicalisation turns superscripts into digits and shortens "hr" and "day", so
            // "mm/hr" and "mm/h" compare equal, as do "m³" and "m3".
            static string Canon(string u) => u.Trim()
                .ToLowerInvariant()
                .Replace("²", "2").Replace("³", "3").Replace("hr", "h").Replace("day", "d");
            return Canon(a) == Canon(b);
        }

        /// <summary>
        /// Recursive-descent evaluator over the normalised text. Precedence is add/sub, then
        /// mul/div, then unary, then primary. A single cursor and a single error string are shared
        /// by all levels: once _err is set, each level returns 0 and stops consuming input.
        /// </summary>
        private ref struct ExprParser
        {
            private readonly string _s;
            private readonly string _targetUnit;
            private readonly string? _fieldHint;
            /// <summary>
            /// Cursor into _s. Each parse method leaves it just past what it consumed, and callers
            /// rely on that when checking for the next operator.
            /// </summary>
            private int _pos;
            /// <summary>
            /// Set by binary operators, unary plus, parentheses, a colon ratio or a unit suffix.
            /// Unary minus alone does not set it.
            /// </summary>
            private bool _usedOpOrUnit;
            /// <summary>
            /// Set only by a colon ratio or by a unit conversion that TryConvertSuffixValue reports
            /// as meaningful; TryEvaluate uses it to decide whether to build a notice.
            /// </summary>
            private bool _meaningfulUnitOrRatio;
            /// <summary>
            /// Empty means no error so far; the first error set is the one reported.
            /// </summary>
            private string _err;

            public ExprParser(string s, string targetUnit, string? fieldHint)
            {
                _s = s;
                _targetUnit = targetUnit;
                _fieldHint = fieldHint;
                _pos = 0;
                _usedOpOrUnit = false;
                _meaningfulUnitOrRatio = false;
                _err = "";
            }

            /// <summary>
            /// Any text left after a complete expression, such as "3 4" or "2)", becomes a syntax
            /// error that quotes the unread remainder.
            /// </summary>
            public bool TryParseFull(out double value, out bool usedOpOrUnit, out bool meaningfulUnitOrRatio, out string error)
            {
                value = ParseAddSub();
                SkipSpaces();
                if (_err.Length == 0 && _pos < _s.Length)
                    _err = EngineeringInputText.SyntaxError(_s[_pos..]);
                usedOpOrUnit = _usedOpOrUnit;
                meaningfulUnitOrRatio = _meaningfulUnitOrRatio;
                error = _err;
                return _err.Length == 0;
            }

            private void SkipSpaces()
            {
                while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos]))
                    _pos++;
            }

            /// <summary>
            /// The loop makes + and - left-associative, so 10-3-2 evaluates as (10-3)-2 = 5.
            /// </summary>
            private double ParseAddSub()
            {
                var v = ParseMulDiv();
                if (_err.Length > 0) return 0;
                for (;;)
                {
                    SkipSpaces();
                    if (_pos >= _s.Length) break;
                    var op = _s[_pos];
                    if (op != '+' && op != '-') break;
                    _pos++;
                    _usedOpOrUnit = true;
                    var r = ParseMulDiv();
                    if (_err.Length > 0) return 0;
                    v = op == '+' ? v + r : v - r;
                }

                return v;
            }

            private double ParseMulDiv()
            {
                var v = ParseUnary();
                if (_err.Length > 0) return 0;
                for (;;)
                {
                    SkipSpaces();
                    if (_pos >= _s.Length) break;
                    var op = _s[_pos];
                    if (op != '*' && op != '/') break;
                    _pos++;
                    _usedOpOrUnit = true;
                    var r = ParseUnary();
                    if (_err.Length > 0) return 0;
                    if (op == '/')
                    {
                        // Near-zero divisors (|r| < 1e-18) are refused as well as exact zero, so
                        // 1/1e-20 reports division by zero.
                        if (Math.Abs(r) < 1e-18)
                        {
                            _err = EngineeringInputText.DivideByZero;
                            return 0;
                        }
                        v /= r;
                        continue;
                    }
                    v *= r;
                }

                return v;
            }

            /// <summary>
            /// Prefix signs recurse, so stacked signs like "--5" are accepted and cancel out (5).
            /// </summary>
            private double ParseUnary()
            {
                SkipSpaces();
                if (_pos >= _s.Length)
                {
                    _err = EngineeringInputText.Incomplete;
                    return 0;
                }

                if (_s[_pos] == '+')
                {
                    _pos++;
                    _usedOpOrUnit = true;
                    return ParseUnary();
                }

                // Negation binds tighter than * and /, but its operand still includes the unit or
                // ratio suffix, so "-3 ft" is negated after conversion.
                if (_s[_pos] == '-')
                {
                    _pos++;
                    return -ParseUnary();
                }

                return ParsePrimary();
            }

            private double ParsePrimary()
            {
                SkipSpaces();
                if (_pos >= _s.Length)
                {
                    _err = EngineeringInputText.Incomplete;
                    return 0;
                }

                double v;
                // A parenthesised group is a full sub-expression, and a ratio or unit may follow
                // the closing parenthesis, e.g. "(1+2) ft".
                if (_s[_pos] == '(')
                {
                    _pos++;
                    _usedOpOrUnit = true;
                    v = ParseAddSub();
                    if (_err.Length > 0) return 0;
                    SkipSpaces();
                    if (_pos >= _s.Length || _s[_pos] != ')')
                    {
                        _err = EngineeringInputText.MissingCloseParen;
                        return 0;
                    }

                    _pos++;
                }
                else
                {
                    // A number is digits with at most one dot, so a second dot ends the number and
                    // is then reported as leftover text.
                    var start = _pos;
                    var seenDot = false;
                    while (_pos < _s.Length &&
                           (char.IsDigit(_s[_pos]) || (!seenDot && _s[_pos] == '.')))
                    {
                        if (_s[_pos] == '.') seenDot = true;
                        _pos++;
                    }

                    // The exponent is taken only if at least one digit follows 'e' or the sign. In
                    // "2e" the 'e' is left in place and is then read as an (unknown) unit token.
                    if (_pos > start && _pos < _s.Length && (_s[_pos] == 'e' || _s[_pos] == 'E'))
                    {
                        var ep = _pos + 1;
                        if (ep < _s.Length && (_s[ep] == '+' || _s[ep] == '-')) ep++;
                        if (ep < _s.Length && char.IsDigit(_s[ep]))
                        {
                            _pos = ep;
                            while (_pos < _s.Length && char.IsDigit(_s[_pos]))
                                _pos++;
                        }
                    }

                    // Reached when the atom starts with something that is neither a digit, a dot
                    // nor '(', e.g. a letter or an operator.
                    if (_pos == start)
                    {
                        _err = EngineeringInputText.EnterValidNumber;
                        return 0;
                    }

                    var numText = _s[start.._pos];
                    if (!double.TryParse(numText, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    {
                        _err = EngineeringInputText.CannotParseNumber(numText);
                        return 0;
                    }
                }

                // V:H slope (e.g. 1:3) — after atom, before unit suffix
                SkipSpaces();
                // A colon after an atom is read as a V:H ratio, with the atom as the first number,
                // e.g. "1:3" or "(2/2):3".
                if (_pos < _s.Length && _s[_pos] == ':')
                {
                    _pos++;
                    SkipSpaces();
                    // The second number must be unsigned and cannot be an expression; "1:-2" or
                    // "1:(3)" is rejected.
                    if (!TryReadUnsignedNumber(out var hRun))
                    {
                        _err = EngineeringInputText.SlopeColonNeedsNumber;
                        return 0;
                    }
                    _usedOpOrUnit = true;
                    _meaningfulUnitOrRatio = true;
                    if (!TryConvertSlopeRatio(v, hRun, _targetUnit, _fieldHint, out var rConv, out var eSlope))
                    {
                        _err = eSlope;
                        return 0;
                    }

                    v = rConv;
                    // Returns straight away, so a unit suffix cannot follow a ratio.
                    return v;
                }

                // A unit applies only to the atom just read, so "2 m + 30 cm" into an m column
                // gives 2 + 0.3 = 2.3.
                var unit = TryReadUnitToken();
                if (!string.IsNullOrEmpty(unit))
                {
                    _usedOpOrUnit = true;
                    // The converted value replaces the atom before any surrounding arithmetic, so
                    // mixed units are reconciled per term.
                    if (!TryConvertSuffixValue(v, unit, _targetUnit, _fieldHint, out var conv, out var isMeaningful,
                            out var e2))
                    {
                        _err = e2;
                        return 0;
                    }

                    v = conv;
                    if (isMeaningful)
                        _meaningfulUnitOrRatio = true;
                }

                return v;
            }

            /// <summary>
            /// Uses the same number grammar as ParsePrimary but reports failure instead of setting
            /// _err, so the caller can issue the slope-specific message.
            /// </summary>
            private bool TryReadUnsignedNumber(out double number)
            {
                number = 0;
                var start = _pos;
                var seenDot = false;
                while (_pos < _s.Length &&
                       (char.IsDigit(_s[_pos]) || (!seenDot && _s[_pos] == '.')))
                {
                    if (_s[_pos] == '.') seenDot = true;
                    _pos++;
                }

                if (_pos > start && _pos < _s.Length && (_s[_pos] == 'e' || _s[_pos] == 'E'))
                {
                    var ep = _pos + 1;
                    if (ep < _s.Length && (_s[ep] == '+' || _s[ep] == '-')) ep++;
                    if (ep < _s.Length && char.IsDigit(_s[ep]))
                    {
                        _pos = ep;
                        while (_pos < _s.Length && char.IsDigit(_s[_pos]))
                            _pos++;
                    }
                }

                if (_pos == start) return false;
                return double.TryParse(_s[start.._pos], NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            }

            /// <summary>
            /// Reads the longest unit-looking run at the cursor, or returns null so the atom is
            /// taken as a bare number.
            /// </summary>
            private string? TryReadUnitToken()
            {
                if (_pos >= _s.Length) return null;
                var c = _s[_pos];
                // '%' and '°' are complete tokens by themselves, so "5%" and "30°" need no further
                // scanning.
                if (c == '%' || c == '°')
                {
                    _pos++;
                    return c.ToString();
                }

                // A unit must start with a letter or one of the area characters, so digits and
                // operators after a number are never swallowed.
                if (!IsUnitChar(c)) return null;
                var start = _pos;
                while (_pos < _s.Length)
                {
                    var ch = _s[_pos];
                    // The digits 2 and 3 are allowed inside a token for exponents such as "m2" or
                    // "kN/m3". Any other digit ends the token, so "m4" leaves "4" as leftover
                    // text.
                    if (IsUnitChar(ch) || ch == '2' || ch == '3' || ch == '²' || ch == '³' || ch == '·')
                    {
                        _pos++;
                        continue;
                    }

                    // '/' and '-' stay part of the unit only when a unit character follows. "kN/m"
                    // and "kN-m" are kept whole, while in "5m-2" the '-' is left as subtraction.
                    if ((ch == '/' || ch == '-') && _pos + 1 < _s.Length && IsUnitChar(_s[_pos + 1]))
                    {
                        _pos++;
                        continue;
                    }

                    break;
                }

                return _s[start.._pos];
            }

            /// <summary>
            /// ASCII letters plus the four characters used by the area units 公頃, 坪 and 甲 in
            /// UnitSpecs.
            /// </summary>
            private static bool IsUnitChar(char c) =>
                (c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z') || c is '公' or '坪' or '甲' or '頃';
        }
    }
}
