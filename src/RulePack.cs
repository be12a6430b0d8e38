/*
 * Turns a personal rule pack from JSON text or a file into a RulePack, and checks every rule, band
 * and range before returning it. Parse first restores empty lists where the JSON had none. It then
 * walks Rules, Bands and Ranges in order and throws a FormatException at the first broken entry.
 * The message comes from RuleCoachText and names the entry by its index, such as "bands[2]".
 * CoachAdvice carries one advice item, and AgencyNames gathers the agencies the loaded pack
 * mentions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace HydroStudio
{
    /// <summary>調參教練的一則建議：Kind 為 rule／band／range／memo。</summary>
    public sealed record CoachAdvice(string Kind, string Title, string Subject, string Body)
    {
        /// <summary>
        /// Any Kind other than rule, band or range falls back to the memo label, including an empty
        /// or misspelled one.
        /// </summary>
        public string KindLabel => Kind switch
        {
            "rule" => RuleCoachText.KindRule,
            "band" => RuleCoachText.KindBand,
            "range" => RuleCoachText.KindRange,
            _ => RuleCoachText.KindMemo
        };
    }

    /// <summary>個人法則庫（*.hyrules.json）：調整順序、三線尺規、合理範圍、審查備忘。</summary>
    public sealed class RulePack
    {
        public string Name { get; set; } = "";
        public string Author { get; set; } = "";
        public string Version { get; set; } = "";
        public List<Rule> Rules { get; set; } = new();
        public List<Band> Bands { get; set; } = new();
        public List<Range> Ranges { get; set; } = new();
        public List<Memo> Memos { get; set; } = new();

        public sealed class Rule
        {
            /// <summary>
            /// Codes, Categories and Match together must hold at least one non-blank entry.
            /// Agencies may be empty, but none of its entries may be blank.
            /// </summary>
            public List<string> Codes { get; set; } = new();
            public List<string> Categories { get; set; } = new();
            public List<string> Match { get; set; } = new();
            public List<string> Agencies { get; set; } = new();
            public string Title { get; set; } = "";
            public List<StepItem> Steps { get; set; } = new();
            public List<Forbid> Forbidden { get; set; } = new();
        }
        public sealed class StepItem
        {
            public string Label { get; set; } = "";
            // "step" is the amount of one adjustment, e.g. "t=0.4 m".
            public string Step { get; set; } = "";
            public string Note { get; set; } = "";
        }
        public sealed class Forbid
        {
            public string Label { get; set; } = "";
            public string Reason { get; set; } = "";
        }
        public sealed class Band
        {
            public List<string> Codes { get; set; } = new();
            public List<string> Categories { get; set; } = new();
            public List<string> Match { get; set; } = new();
            public List<string> Agencies { get; set; } = new();
            /// <summary>
            /// Op must be "ge" or "le". A ge band may set only Upper, which must exceed Signoff. A
            /// le band may set only Lower, which must be below Signoff, and it also needs Codes or
            /// Categories, so Match alone is not enough.
            /// </summary>
            public string Op { get; set; } = "";
            public bool Relative { get; set; }
            public double Signoff { get; set; }
            public double? Upper { get; set; }
            public double? Lower { get; set; }
        }
        public sealed class Range
        {
            /// <summary>
            /// PathSuffix is required. A null PathContains is turned into an empty string during
            /// Parse.
            /// </summary>
            public string PathSuffix { get; set; } = "";
            public string PathContains { get; set; } = "";
            public List<string> Agencies { get; set; } = new();
            /// <summary>
            /// At least one bound must be set, and when both are set Min must be strictly below
            /// Max. For example, Min = 2 with Max = 2 is rejected.
            /// </summary>
            public double? Min { get; set; }
            public double? Max { get; set; }
            public string Message { get; set; } = "";
        }
        public sealed class Memo
        {
            /// <summary>
            /// A null Agency is allowed. AgencyNames treats it as an empty name and drops it.
            /// </summary>
            public string? Agency { get; set; }
            public string Text { get; set; } = "";
        }

        /// <summary>
        /// With the snake_case policy, a JSON key such as "path_suffix" binds to PathSuffix and
        /// "categories" binds to Categories. Comments and trailing commas in the file are accepted.
        /// </summary>
        static readonly JsonSerializerOptions Opts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>
        /// File read errors surface as the I/O exception itself, not as a FormatException, because
        /// only Parse wraps problems into FormatException.
        /// </summary>
        public static RulePack Load(string path) => Parse(File.ReadAllText(path));

        /// <summary>解析並驗證法則庫；不合規則丟 FormatException（訊息依介面語系）。</summary>
        public static RulePack Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new FormatException(RuleCoachText.PackEmpty);
            // The JSON literal null deserializes to null and is reported the same way as empty
            // text.
            var pack = JsonSerializer.Deserialize<RulePack>(json, Opts) ?? throw new FormatException(RuleCoachText.PackEmpty);
            // An explicit "rules": null in the JSON leaves the property null. Resetting it to an
            // empty list lets the validation loops and AgencyNames run without a null check.
            pack.Rules ??= new(); pack.Bands ??= new(); pack.Ranges ??= new(); pack.Memos ??= new();
            if (string.IsNullOrWhiteSpace(pack.Name)) throw new FormatException(RuleCoachText.PackNeedsName);
            pack.Author ??= ""; pack.Version ??= "";
            // Each rule needs at least one step or one forbidden item. Every step needs a label,
            // and every forbidden item needs both a label and a reason.
            for (var i = 0; i < pack.Rules.Count; i++)
            {
                var r = pack.Rules[i]; var where = $"rules[{i}]";
                CheckSelector(where, r.Codes, r.Categories, r.Match, r.Agencies);
                if (r.Steps.Count == 0 && r.Forbidden.Count == 0) throw new FormatException(RuleCoachText.RuleNoSteps(where));
                if (r.Steps.Any(s => string.IsNullOrWhiteSpace(s.Label))
                    || r.Forbidden.Any(f => string.IsNullOrWhiteSpace(f.Label) || string.IsNullOrWhiteSpace(f.Reason)))
                    throw new FormatException(RuleCoachText.RuleIncomplete(where));
            }
            for (var i = 0; i < pack.Bands.Count; i++)
            {
                var b = pack.Bands[i]; var where = $"bands[{i}]";
                CheckSelector(where, b.Codes, b.Categories, b.Match, b.Agencies);
                if (b.Op is not ("ge" or "le")) throw new FormatException(RuleCoachText.BandBadOp(where));
                // Signoff is checked before the bounds, so a band with Signoff = 0 reports that
                // error even if its bounds are also wrong.
                if (b.Signoff <= 0) throw new FormatException(RuleCoachText.BandSignoffPositive(where));
                // Example: with Op = "ge", Signoff = 1.5 and Upper = 1.3, Parse throws because 1.3
                // <= 1.5. The same band with Upper = 2.0 passes.
                if (b.Op == "ge")
                {
                    if (b.Lower != null) throw new FormatException(RuleCoachText.BandGeUseUpper(where));
                    if (b.Upper is { } u && u <= b.Signoff) throw new FormatException(RuleCoachText.BandUpperAboveSignoff(where));
                }
                else
                {
                    if (b.Upper != null) throw new FormatException(RuleCoachText.BandLeUseLower(where));
                    if (b.Lower is { } l && l >= b.Signoff) throw new FormatException(RuleCoachText.BandLowerBelowSignoff(where));
                    if (b.Codes.Count == 0 && b.Categories.Count == 0) throw new FormatException(RuleCoachText.BandLeNeedsCodes(where));
                }
            }
            for (var i = 0; i < pack.Ranges.Count; i++)
            {
                var g = pack.Ranges[i]; var where = $"ranges[{i}]";
                g.PathContains ??= "";
                // The checks run in a fixed order, and the first one that fails decides the
                // message. A range missing both its suffix and its bounds reports only the suffix.
                if (string.IsNullOrWhiteSpace(g.PathSuffix)) throw new FormatException(RuleCoachText.RangeNeedsSuffix(where));
                if (g.Min == null && g.Max == null) throw new FormatException(RuleCoachText.RangeNeedsBound(where));
                if (g.Min is { } mn && g.Max is { } mx && mn >= mx) throw new FormatException(RuleCoachText.RangeMinBelowMax(where));
                if (string.IsNullOrWhiteSpace(g.Message)) throw new FormatException(RuleCoachText.RangeNeedsMessage(where));
                if (g.Agencies.Any(string.IsNullOrWhiteSpace)) throw new FormatException(RuleCoachText.EmptyAgency(where));
            }
            return pack;
        }

        /// <summary>
        /// A blank entry in any of the three selector lists is reported as a missing selector, the
        /// same as when all three lists are empty.
        /// </summary>
        static void CheckSelector(string where, List<string> codes, List<string> cats, List<string> match, List<string> agencies)
        {
            var all = codes.Concat(cats).Concat(match).ToList();
            if (all.Count == 0 || all.Any(string.IsNullOrWhiteSpace)) throw new FormatException(RuleCoachText.NoSelector(where));
            if (agencies.Any(string.IsNullOrWhiteSpace)) throw new FormatException(RuleCoachText.EmptyAgency(where));
        }

        /// <summary>法則庫內出現過的審查機關（依出現順序、不重複）。</summary>
        public List<string> AgencyNames() =>
            Rules.SelectMany(r => r.Agencies)
                .Concat(Bands.SelectMany(b => b.Agencies))
                .Concat(Ranges.SelectMany(g => g.Agencies))
                .Concat(Memos.Select(m => m.Agency ?? ""))
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Distinct(StringComparer.Ordinal)
                .ToList();
    }
}
