/*
 * Matches check results and numeric parameters against a RulePack and turns every hit into a
 * CoachAdvice tagged "rule", "band", "range" or "memo". Advise works in passes: NG checks against
 * rules, every check against bands, numbers against ranges, then memos. The band pass compares a
 * check's Value, Limit and Op when its code or category matches, and otherwise falls back to
 * parsing the computed and required numbers out of its Detail text. Agency filtering goes through
 * AgencyApplies on Norm-normalized names. The window helpers reload the pack from PackPath on each
 * call through ActivePack, and Listing enumerates pack entries without any check results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace HydroStudio
{
    /// <summary>規範教練（規定 §5）— 規則 JSON + 配對偵測（純核心）。</summary>
    public static class RuleCoach
    {
        /// <summary>將缺項 CheckRow.Detail 拆成 (計算值, 規定值)；配對偵測用。</summary>
        public static bool TryParseComputedRequired(string detail, out double computed, out double required)
        {
            // Both outputs start at 0; because && short-circuits, a parsed computed value can
            // remain set while required stays 0 and the method returns false.
            computed = required = 0;
            var m = Pair.Match(detail ?? "");
            return m.Success
                && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out computed)
                && double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out required);
        }
        /// <summary>
        /// Captures the first number after 計算, skips anything but a full-width or ASCII slash, then
        /// needs one of the listed labels and a second number; only plain decimals with an optional
        /// minus sign, so "計算 1.25／規定 1.5" yields 1.25 and 1.5.
        /// </summary>
        static readonly Regex Pair = new(@"計算\s*(-?\d+(?:\.\d+)?)[^／/]*[／/]\s*(?:規定|容許或規定|容許值或規定|法規)\s*(-?\d+(?:\.\d+)?)",
            RegexOptions.Compiled);

        /// <summary>
        /// Blank keys are skipped, so a rule whose Match list holds only blanks never hits; the
        /// substring test is ordinal and case-sensitive.
        /// </summary>
        static bool Hit(IEnumerable<string> keys, string text) =>
            keys.Any(k => !string.IsNullOrWhiteSpace(k) && text.Contains(k, StringComparison.Ordinal));

        /// <summary>
        /// A '*' counts only at either end: "swc.wall.*" matches "swc.wall.sliding" by prefix,
        /// "*.sliding" by suffix, "*wall*" by substring, and a pattern of stars alone matches any
        /// non-empty code; a '*' inside is compared literally.
        /// </summary>
        public static bool CodeMatches(string pattern, string code)
        {
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(code)) return false;
            var wildStart = pattern.StartsWith('*');
            var wildEnd = pattern.EndsWith('*');
            var core = pattern.Trim('*');
            if (core.Length == 0) return true;
            return wildStart && wildEnd ? code.Contains(core, StringComparison.Ordinal)
                 : wildStart            ? code.EndsWith(core, StringComparison.Ordinal)
                 : wildEnd              ? code.StartsWith(core, StringComparison.Ordinal)
                 : code == core;
        }

        /// <summary>
        /// A check is structured-matched by any code pattern or by exact category membership; an
        /// empty category never matches, even if the list contains "".
        /// </summary>
        static bool Structured(List<string> codes, List<string> cats, CheckRow c) =>
            codes.Any(p => CodeMatches(p, c.Code))
            || (c.Category.Length > 0 && cats.Contains(c.Category));

        /// <summary>
        /// Maps 台 to 臺 after trimming, so both spellings of the same place name compare equal.
        /// </summary>
        static string Norm(string s) => s.Trim().Replace('台', '臺');

        /// <summary>規則是否適用於所選機關；規則未限機關＝通案。</summary>
        public static bool AgencyApplies(IReadOnlyCollection<string> agencies, string? selected)
        {
            // An empty agency list marks a general rule that applies even with no selection;
            // otherwise a match is either normalized name containing the other, e.g. selected
            // "臺北市" matches "臺北市政府養護工程處", and blank entries never match.
            if (agencies.Count == 0) return true;
            if (string.IsNullOrWhiteSpace(selected)) return false;
            var sel = Norm(selected!);
            return agencies.Select(Norm).Any(a => a.Length > 0 && (a.Contains(sel, StringComparison.Ordinal)
                || sel.Contains(a, StringComparison.Ordinal)));
        }

        /// <summary>由圖勘工程位置自動推斷機關名稱；找不到回 null（需由使用者手動選）。</summary>
        public static string? DetectAgency(RulePack pack, string location)
        {
            if (string.IsNullOrWhiteSpace(location)) return null;
            var loc = Norm(location);
            // Names are tried in AgencyNames order and the first one to hit wins; since the
            // city-prefix test runs in the same iteration, an earlier agency's prefix can win over
            // a later full-name match; the original, un-normalized name is returned.
            foreach (var name in pack.AgencyNames())
            {
                var n = Norm(name);
                if (loc.Contains(n, StringComparison.Ordinal)) return name;   // 完整機關名命中
                var prefix = Regex.Match(n, "^(.{2,3}[市縣])");               // 「臺北市」→「臺北市政府養護工程處」也應命中
                if (prefix.Success && loc.Contains(prefix.Groups[1].Value, StringComparison.Ordinal)) return name;
            }
            return null;
        }

        /// <summary>
        /// General rules get no tag, so their title shows bare.
        /// </summary>
        static string AgencyTag(IReadOnlyCollection<string> agencies) =>
            agencies.Count == 0 ? "" : $"【{string.Join("、", agencies)}】";

        /// <summary>依驗核結果與計算數值給出教練建議（純函式）。
        /// <paramref name="agency"/> 為目前專案所選機關：規範規則僅對該機關生效（通案規則恆生效）。</summary>
        public static List<CoachAdvice> Advise(RulePack pack,
            IEnumerable<CheckRow> checks,
            IEnumerable<(string path, string name, double value)> numbers,
            string? agency = null)
        {
            var advice = new List<CoachAdvice>();
            // Materialized once because the rule and band passes each enumerate the checks.
            var checkList = checks.ToList();

            // ── 1) 缺項 NG → 對應結構規則（沿用強度、要怎麼補）
            foreach (var c in checkList.Where(c => c.Verdict == "NG"))
            {
                // Group and Item are joined so keyword Match entries can hit either part.
                var text = c.Group + " " + c.Item;
                // Each NG check is tested against every applicable rule, so one rule can produce
                // one advice entry per matching check.
                foreach (var r in pack.Rules.Where(r => AgencyApplies(r.Agencies, agency)
                                                         && (Structured(r.Codes, r.Categories, c) || Hit(r.Match, text))))
                {
                    var sb = new StringBuilder();
                    for (var i = 0; i < r.Steps.Count; i++)
                    {
                        var s = r.Steps[i];
                        sb.Append(RuleCoachText.StepLine(i + 1, s.Label, s.Step, s.Note)).Append('\n');
                    }
                    foreach (var f in r.Forbidden)
                        sb.Append(RuleCoachText.ForbiddenLine(f.Label, f.Reason)).Append('\n');
                    // Without a title, the rule is named by its joined codes, categories and
                    // keywords.
                    var name = !string.IsNullOrWhiteSpace(r.Title) ? r.Title
                             : string.Join("、", r.Codes.Concat(r.Categories).Concat(r.Match));
                    advice.Add(new CoachAdvice("rule",
                        AgencyTag(r.Agencies) + name,
                        RuleCoachText.SubjectWithDetail(c.DisplayGroup, c.DisplayItem, c.DisplayDetail),
                        sb.ToString().TrimEnd()));
                    // 一個缺項常同時命中多條規則；各條並陳，故不在此 break。
                }
            }

            // ── 2) 不足／超過 → 配對偵測（規定 §5.4）
            //     結構化 band（Codes/Categories）優先：條文代號／分類才是市府與法規論壇的語言；
            //     自由字串 Match 僅作無重疊時的 fallback。
            foreach (var c in checkList)
            {
                var text = c.Group + " " + c.Item;
                foreach (var b in pack.Bands.Where(b => AgencyApplies(b.Agencies, agency)))
                {
                    var structured = Structured(b.Codes, b.Categories, c);
                    double value, limit;
                    bool below;
                    // The structured path needs Value, Limit and Op all present; a structured row
                    // missing any of them falls to the else branch, which then skips it.
                    if (structured && c.Value is double cv && c.Limit is double cl && c.Op != null)
                    {
                        // 結構化項：以審查器的計算值與限值比較；比值型以限值為 1.0
                        below = c.Op is "ge" or "gt";   // ge：原量需大於／等於限值
                        // Checks with Op ge or gt pair only with bands whose Op is "ge"; any other
                        // check Op pairs only with bands whose Op is not "ge".
                        if (below != (b.Op == "ge")) continue;   // 同區塊兩條相反方向時各管各的
                        // A zero limit is skipped for relative bands to avoid dividing by zero.
                        if (b.Relative && cl == 0) continue;
                        // Relative bands compare the ratio to 1.0: value 1.8 against limit 1.5
                        // becomes 1.2 against 1.0.
                        value = b.Relative
                            ? cv / cl
                            : cv;
                        limit = b.Relative ? 1.0 : cl;
                    }
                    else
                    {
                        // The text fallback applies only to unstructured rows and to lower-bound
                        // ("ge"), non-relative bands.
                        if (structured || b.Op != "ge" || b.Relative) continue;
                        if (!Hit(b.Match, text)) continue;
                        if (!TryParseComputedRequired(c.Detail, out value, out limit)) continue;
                        // 上限型（le/lt）項目不套用下限帶
                        if (c.Op is "le" or "lt") continue;
                        below = true;
                    }

                    var unit = b.Relative ? RuleCoachText.RelativeUnit : "";
                    string? msg = null;
                    if (below)
                    {
                        // Tested in order: legal limit, then the Signoff threshold, then the
                        // optional Upper bound; with limit 1.5 and Signoff 1.8, a value of 1.4
                        // gives BelowLegal, 1.6 BelowSignoff and 2.0 nothing unless Upper is below
                        // 2.0.
                        if (value < limit) msg = RuleCoachText.BelowLegal(limit);
                        else if (value < b.Signoff) msg = RuleCoachText.BelowSignoff(limit, b.Signoff);
                        else if (b.Upper is { } bu && value > bu) msg = RuleCoachText.AboveUpper(bu);
                    }
                    else
                    {
                        // Mirror of the lower-bound case: over the legal maximum first, then over
                        // Signoff, then under the optional Lower bound.
                        if (value > limit) msg = RuleCoachText.AboveLegalMax(limit);
                        else if (value > b.Signoff) msg = RuleCoachText.AboveSignoff(limit, b.Signoff);
                        else if (b.Lower is { } bl && value < bl) msg = RuleCoachText.BelowLower(bl);
                    }
                    if (msg != null)
                    {
                        // The band is labelled by all of its selectors joined, since a band has no
                        // title.
                        var src = string.Join("、", b.Codes.Concat(b.Categories).Concat(b.Match));
                        advice.Add(new CoachAdvice("band",
                            AgencyTag(b.Agencies) + src,
                            RuleCoachText.Subject(c.DisplayGroup, c.DisplayItem),
                            RuleCoachText.BandBody(value, unit, msg)));
                    }
                }
            }
            // A range hits when the path ends with PathSuffix and, if PathContains is set,
            // contains it; one number can hit several ranges, and a missing Min or Max leaves that
            // side open.
            foreach (var (path, name, value) in numbers)
            {
                foreach (var g in pack.Ranges.Where(g => AgencyApplies(g.Agencies, agency)
                                                          && path.EndsWith(g.PathSuffix, StringComparison.Ordinal)
                                                          && (string.IsNullOrEmpty(g.PathContains) || path.Contains(g.PathContains, StringComparison.Ordinal))))
                {
                    // Advice is produced only outside the bounds; e.g. Min 0.3, Max 0.6, value 0.7
                    // reports with bounds shown to four decimals, a missing bound as −∞ or ∞.
                    if ((g.Min is { } gmin && value < gmin) || (g.Max is { } gmax && value > gmax))
                        advice.Add(new CoachAdvice("range",
                            AgencyTag(g.Agencies) + name,
                            path,
                            RuleCoachText.RangeBody(value, g.Min?.ToString("0.####") ?? "−∞", g.Max?.ToString("0.####") ?? "∞", g.Message)));
                }
            }

            // ── 3) 純資訊
            foreach (var m in pack.Memos.Where(m => !string.IsNullOrWhiteSpace(m.Text)
                                                     && (string.IsNullOrWhiteSpace(agency) || string.IsNullOrWhiteSpace(m.Agency)
                                                         || AgencyApplies(new[] { m.Agency! }, agency))))
                advice.Add(new CoachAdvice("memo",
                    string.IsNullOrWhiteSpace(m.Agency) ? RuleCoachText.MemoGeneral : m.Agency!, "", m.Text));

            // Order of the list follows the passes: rules, bands, ranges, memos.
            return advice;
        }

        // ── 調參教練視窗（MainWindow.OnRuleCoach）：規則取自目前載入之法則庫 ──

        /// <summary>目前載入之法則庫路徑（MainWindow._rulePackPath 即此值）；null＝法定原版。</summary>
        internal static string? PackPath { get; set; }

        /// <summary>A pack that is not set or cannot be read gives null, so the coach shows no rules.</summary>
        static RulePack? ActivePack()
        {
            // Any load failure is swallowed and treated as no pack; the file is read again on
            // every call.
            try { return string.IsNullOrWhiteSpace(PackPath) ? null : RulePack.Load(PackPath); }
            catch { return null; }
        }

        /// <summary>依參數與目前工具配對法則庫規則；機關由工程位置推斷，backend 為法則庫名稱。</summary>
        public static (List<CoachAdvice> rules, (string agency, string backend) what) RulesForContext(
            IEnumerable<(string path, string name, double value)> numbers, string location, string? tool)
        {
            var pack = ActivePack();
            if (pack == null) return (new(), ("", ""));
            var agency = DetectAgency(pack, location);
            // With no checks, the rule and band passes add nothing, so only range and memo advice
            // comes back here.
            var rules = Advise(pack, Array.Empty<CheckRow>(), numbers, agency);
            // A rule whose code pattern or keyword names the current tool is listed too.
            if (!string.IsNullOrEmpty(tool))
                rules.InsertRange(0, Listing(new RulePack { Rules = pack.Rules.Where(r => r.Codes.Any(p => CodeMatches(p, tool)) || Hit(r.Match, tool)).ToList() },
                    a => AgencyApplies(a, agency)));
            // An undetected agency is returned as "", and the pack's Name is reported as the
            // backend.
            return (rules, (agency ?? "", pack.Name));
        }

        /// <summary>工程位置中第一個「○○市／○○縣」；找不到回空字串。</summary>
        public static string CityFrom(string location) => Regex.Match(Norm(location ?? ""), @"\p{IsCJKUnifiedIdeographs}{2}[市縣]").Value;

        /// <summary>列出某機關之規則（含通案）；agency 為 null＝不篩機關，但限於專案所在城市（有城市時）。</summary>
        public static List<CoachAdvice> ForAgency(string? agency, string city)
        {
            // With an agency, rules must apply to it; without one, the city filters instead, and
            // general rules pass either way because their agency list is empty.
            var pack = ActivePack();
            return pack == null ? new()
                : Listing(pack, a => agency != null ? AgencyApplies(a, agency) : string.IsNullOrEmpty(city) || AgencyApplies(a, city));
        }

        /// <summary>目前法則庫所列之機關名稱（機關下拉選單之項目）；無法則庫回空清單。</summary>
        public static List<string> AgencyNames() => ActivePack()?.AgencyNames() ?? new();

        /// <summary>
        /// Text typed into the agency box that looks like a check code (e.g. "swc.wall.sliding",
        /// "GEOM-WALL-001", "swc.wall.*", "§5.3") rather than an agency name; returns the code, or null.
        /// </summary>
        public static string? AmbiguousCodeCandidate(string? text)
        {
            var t = (text ?? "").Trim();
            // Accepts text starting with § or at least two ASCII segments of letters, digits, '_'
            // or '*' joined by '.' or '-'; a single word such as "abc" or any CJK agency name
            // returns null.
            return Regex.IsMatch(t, @"^(?:§.+|[A-Za-z0-9_*]+(?:[.\-][A-Za-z0-9_*]+)+)$") ? t : null;
        }

        /// <summary>法則庫條目逐則列出（不需驗核結果）；applies 決定機關清單是否適用。</summary>
        static List<CoachAdvice> Listing(RulePack pack, Func<IReadOnlyCollection<string>, bool> applies)
        {
            // Joins codes, categories and keywords with 、 as a selector label.
            static string Sel(List<string> codes, List<string> cats, List<string> match) => string.Join("、", codes.Concat(cats).Concat(match));
            var list = new List<CoachAdvice>();
            foreach (var r in pack.Rules.Where(r => applies(r.Agencies)))
                list.Add(new CoachAdvice("rule", AgencyTag(r.Agencies) + (string.IsNullOrWhiteSpace(r.Title) ? Sel(r.Codes, r.Categories, r.Match) : r.Title),
                    Sel(r.Codes, r.Categories, r.Match),
                    string.Join("\n", r.Steps.Select((s, i) => RuleCoachText.StepLine(i + 1, s.Label, s.Step, s.Note))
                        .Concat(r.Forbidden.Select(f => RuleCoachText.ForbiddenLine(f.Label, f.Reason))))));
            // Each band shows its direction plus Signoff and the opposite-side bound: Upper for
            // "ge" bands, Lower for all others.
            foreach (var b in pack.Bands.Where(b => applies(b.Agencies)))
                list.Add(new CoachAdvice("band", AgencyTag(b.Agencies) + Sel(b.Codes, b.Categories, b.Match),
                    b.Op == "ge" ? RuleCoachText.DirLowerBound : RuleCoachText.DirUpperBound,
                    RuleCoachText.BandLimits(b.Signoff, b.Op == "ge" ? b.Upper : b.Lower)));
            foreach (var g in pack.Ranges.Where(g => applies(g.Agencies)))
                list.Add(new CoachAdvice("range", AgencyTag(g.Agencies) + g.PathSuffix, g.PathContains,
                    RuleCoachText.RangeLimits(g.Min?.ToString("0.####") ?? "−∞", g.Max?.ToString("0.####") ?? "∞", g.Message)));
            // A memo without an agency is passed as an empty list, which the AgencyApplies-based
            // filters from the callers in this file accept as general.
            foreach (var m in pack.Memos.Where(m => !string.IsNullOrWhiteSpace(m.Text)
                                                     && applies(string.IsNullOrWhiteSpace(m.Agency) ? Array.Empty<string>() : new[] { m.Agency! })))
                list.Add(new CoachAdvice("memo", string.IsNullOrWhiteSpace(m.Agency) ? RuleCoachText.MemoGeneral : m.Agency!, "", m.Text));
            return list;
        }

        /// <summary>逐條審查清單目錄。
        /// 每款一列、欄以 TAB 分隔：條文代號、分類、要求方向、項次數（含不合格數）、項目。</summary>
        public static string CodeCatalog(IEnumerable<CheckRow> checks)
        {
            // Rows with an empty Code are skipped; groups are ordered ordinally by code, and
            // Category and subject come from each group's first row.
            var sb = new StringBuilder(RuleCoachText.CatalogHeader);
            foreach (var g in checks.Where(c => c.Code.Length > 0).GroupBy(c => c.Code).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var ops = g.Select(c => c.Op).Where(o => o != null).Distinct().ToList();
                // Direction comes from the distinct non-null ops, e.g. ge and le in one code give
                // both labels joined by DirSeparator, and no ops gives "—".
                string dir = ops.Count == 0 ? "—"
                    : string.Join(RuleCoachText.DirSeparator, ops.Select(o => o is "ge" or "gt" ? RuleCoachText.DirLowerBound : RuleCoachText.DirUpperBound).Distinct());
                sb.Append($"{g.Key}\t{g.First().Category}\t{dir}\t{RuleCoachText.CountWithFailing(g.Count(), g.Count(c => c.Verdict == "NG"))}\t{RuleCoachText.Subject(g.First().Group, g.First().Item)}\n");
            }
            return sb.ToString();
        }
    }
}
