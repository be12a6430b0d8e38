/*
 * Turns failed design-check rows and raw solver or error messages into plain-language diagnostic
 * cards, with each sentence picked from three language variants. BuildCards runs RuleCoach.Advise
 * at most once and shares that advice across every card it builds. A raw message, when present,
 * becomes the first card, and each "NG" row becomes one card after it. Each row is sorted into a
 * category by keyword tests over its text, which selects a reason and action pair from
 * PlainDiagText, and every visible string passes through SanitizeNoJargon. Relocalize rebuilds a
 * card's text from the row or message stored on it, so existing cards can follow a language
 * switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;

namespace HydroStudio
{
    /// <summary>
    /// Stateless helpers; the only shared data are the two read-only token tables below.
    /// </summary>
    public static class PlainDiagnosticTranslator
    {
        // Dictionary of execution jargon that must never surface in translated copy
        private static readonly (Regex Pattern, string TZh, string TEn, string TJp)[] JargonSanitizers = new[]
        {
            (new Regex(@"\bNaN\b", RegexOptions.Compiled | RegexOptions.IgnoreCase), "無效計算值（請檢查分母為零或負值開根號之幾何輸入）", "invalid computed value (check the geometry inputs for division by zero or square roots of negative values)", "無効な計算値（ゼロ除算や負の値の平方根となる形状入力がないか確認してください）"),
            (new Regex(@"-?Infinity\b", RegexOptions.Compiled | RegexOptions.IgnoreCase), "數值發散超限", "value diverged beyond limits", "数値が発散して上限を超過"),
            (new Regex(@"singular\s+matrix|matrix\s+is\s+singular|non-invertible", RegexOptions.Compiled | RegexOptions.IgnoreCase), "結構或水理勁度系統缺乏足夠邊界支承（自由度未束制）", "the structural or hydraulic stiffness system lacks sufficient boundary supports (unrestrained degrees of freedom)", "構造または水理の剛性系に十分な境界支持がありません（自由度が拘束されていません）"),
            (new Regex(@"not\s+positive\s+definite|ill-conditioned", RegexOptions.Compiled | RegexOptions.IgnoreCase), "局部構件剛度差異過大或支承勁度不足", "excessive stiffness contrast between members or insufficient support stiffness", "部材間の剛性差が大きすぎるか、支持剛性が不足しています"),
            (new Regex(@"Newton[- ]?Raphson|Jacobian", RegexOptions.Compiled | RegexOptions.IgnoreCase), "水理或非線性力平衡逐步逼近程序", "the iterative hydraulic or nonlinear force-equilibrium procedure", "水理または非線形の力のつり合いの逐次近似計算"),
            (new Regex(@"Courant|CFL\s*(condition|number)?", RegexOptions.Compiled | RegexOptions.IgnoreCase), "水流波速與網格時間步長穩定條件", "the stability condition between flow wave speed and grid time step", "流れの波速と格子の時間刻みの安定条件"),
            (new Regex(@"\b(NullReferenceException|IndexOutOfRangeException|InvalidOperationException|ArgumentException|JsonException|FormatException|DivideByZeroException)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase), "輸入資料結構欄位缺漏或數值異常", "missing input fields or abnormal input values", "入力データの項目欠落または数値異常"),
            (new Regex(@"panicked\s+at|unwrap\(\)|StackTrace|at\s+System\.[^\n\r]+", RegexOptions.Compiled | RegexOptions.IgnoreCase), "內部檢核保護攔截", "stopped by an internal safety check", "内部保護チェックにより停止"),
            (new Regex(@"\beigenvalue\b", RegexOptions.Compiled | RegexOptions.IgnoreCase), "系統穩定特徵值", "system stability indicator", "系の安定性指標")
        };

        /// <summary>
        /// Tokens that ContainsForbiddenJargon checks for. They are matched as plain
        /// case-insensitive substrings, not with the word-bounded regexes used by the sanitizer.
        /// </summary>
        private static readonly string[] ForbiddenTokensForAssertion = new[]
        {
            "NullReferenceException",
            "IndexOutOfRangeException",
            "InvalidOperationException",
            "StackTrace",
            "unwrap()",
            "panicked at",
            "singular matrix",
            "Jacobian",
            "NaN"
        };

        /// <summary>
        /// Replaces each jargon pattern with a phrase in the current language, then removes source
        /// locations. Patterns run in array order, so a phrase inserted by an earlier pattern is
        /// also scanned by later ones. For example, "matrix is singular (solver.rs:42)" becomes the
        /// supports phrase, and the location suffix is then stripped.
        /// </summary>
        public static string SanitizeNoJargon(string? raw)
        {
            // Null, empty or whitespace-only input yields an empty string, never null.
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var text = raw.Trim();

            // Replace known jargon
            foreach (var (pattern, tZh, tEn, tJp) in JargonSanitizers)
            {
                // The language variant is chosen on each call, so text sanitized earlier keeps
                // whatever language was current then.
                text = pattern.Replace(text, UiI18n.Pick(tZh, tEn, tJp));
            }

            // Strip raw source code locations such as "(file.rs:123)"
            text = Regex.Replace(text, @"\([A-Za-z0-9_./\\-]+\.(rs|cs):\d+(:\d+)?\)", "");

            // Trims again because removing a trailing location can leave a dangling space.
            return text.Trim();
        }

        /// <summary>Runtime check for automated tests / QA (no forbidden industrial jargon).</summary>
        public static bool ContainsForbiddenJargon(string? text)
        {
            // Null or empty text counts as clean.
            if (string.IsNullOrEmpty(text)) return false;
            return ForbiddenTokensForAssertion.Any(tok =>
                text.Contains(tok, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the raw-issue card first, if any, and then one card per failed row, in input
        /// order. Without a rulePack no coaching is computed and cards carry no coach notes.
        /// </summary>
        public static List<PlainDiagnosticCard> BuildCards(
            IEnumerable<CheckRow>? checks,
            string? rawIssueMessage,
            JsonNode? workingJson = null,
            RulePack? rulePack = null,
            IEnumerable<(string Key, string Str, double Num)>? coachNumbers = null,
            string? agency = null)
        {
            var cards = new List<PlainDiagnosticCard>();
            // A null checks sequence is handled like an empty one and is enumerated only once.
            var list = checks?.ToList() ?? new List<CheckRow>();
            var coach = rulePack != null
                ? RuleCoach.Advise(rulePack, list, coachNumbers ?? Array.Empty<(string Key, string Str, double Num)>(), agency)
                : new List<CoachAdvice>();

            if (!string.IsNullOrWhiteSpace(rawIssueMessage))
            {
                cards.Add(TranslateRawIssue(rawIssueMessage, workingJson, coach));
            }

            // Counts failed rows only, so index 0 is the first "NG" row even when passing rows
            // come before it in the list.
            var idx = 0;
            // Verdict is compared to "NG" by exact, case-sensitive string equality.
            foreach (var failedRow in list.Where(c => c.Verdict == "NG"))
            {
                cards.Add(TranslateFailedCheckRow(failedRow, idx++, workingJson, coach));
            }

            return cards;
        }

        /// <summary>
        /// Classifies a failed row by keywords and fills in a localized reason, action, coach notes
        /// and an optional canvas focus point.
        /// </summary>
        public static PlainDiagnosticCard TranslateFailedCheckRow(CheckRow row, int index = 0, JsonNode? workingJson = null, IReadOnlyList<CoachAdvice>? precomputedCoach = null)
        {
            // Code, category, group, item and detail are joined into one search string.
            // Lowercasing leaves CJK keywords unchanged.
            var lowerText = $"{row.Code} {row.Category} {row.Group} {row.Item} {row.Detail}".ToLowerInvariant();
            var locationLabel = BuildLocationLabel(row);

            // Build localized value fragment
            var valuePlain = BuildValueComparisonPlain(row);

            // Physical reasoning mapping based on keyword evaluation
            string physicalReasonPlain;
            string suggestedAction;

            // Categories are tested top to bottom and the first match wins. A sewer row that also
            // says "slope" therefore lands here and not in the slope-stability branch.
            if (ContainsAny(lowerText, "逆坡", "adverse", "invert", "覆土", "cover", "管底", "人孔", "sewer", "storm_pipe", "滿管流速", "淤積"))
            {
                // Counts as an adverse grade either by keyword or by a non-positive value on a
                // slope item. For example, "sewer slope" with Value = -0.002 takes this branch.
                if (ContainsAny(lowerText, "逆坡", "adverse") ||
                    (row.Value.HasValue && row.Value.Value <= 0 && ContainsAny(lowerText, "坡度", "slope")))
                {
                    physicalReasonPlain = PlainDiagText.SewerAdverseReason(valuePlain);
                    suggestedAction = PlainDiagText.SewerAdverseAction;
                }
                else if (ContainsAny(lowerText, "覆土", "cover"))
                {
                    physicalReasonPlain = PlainDiagText.SewerCoverReason(valuePlain);
                    suggestedAction = PlainDiagText.SewerCoverAction;
                }
                else
                {
                    physicalReasonPlain = PlainDiagText.SewerHydraulicReason(valuePlain);
                    suggestedAction = PlainDiagText.SewerHydraulicAction;
                }
            }
            else if (ContainsAny(lowerText, "excav", "開挖", "連續壁", "鋼板樁", "壁體", "貫入", "embed", "踢腳", "隆起", "heave", "boiling", "砂湧"))
            {
                // Embedment, kick-out and unsupported-wall wording takes priority; every other
                // excavation match is treated as heave or boiling.
                if (ContainsAny(lowerText, "壁體總長", "超過壁長", "無支承", "懸空", "embed", "貫入", "踢腳"))
                {
                    physicalReasonPlain = PlainDiagText.ExcavationKickOutReason(valuePlain);
                    suggestedAction = PlainDiagText.ExcavationKickOutAction;
                }
                else
                {
                    physicalReasonPlain = PlainDiagText.ExcavationHeaveReason(valuePlain);
                    suggestedAction = PlainDiagText.ExcavationHeaveAction;
                }
            }
            else if (ContainsAny(lowerText, "slope", "邊坡", "滑動圓", "bishop", "spencer", "janbu", "切片", "折線"))
            {
                // Geometry problems such as crossing or non-increasing polylines get a fixed text
                // without a value fragment.
                if (ContainsAny(lowerText, "非遞增", "交叉", "幾何", "矛盾", "越界"))
                {
                    physicalReasonPlain = PlainDiagText.SlopeGeometryReason;
                    suggestedAction = PlainDiagText.SlopeGeometryAction;
                }
                else
                {
                    physicalReasonPlain = PlainDiagText.SlopeStabilityReason(valuePlain);
                    suggestedAction = PlainDiagText.SlopeStabilityAction;
                }
            }
            else if (ContainsAny(lowerText, "剪力", "shear", "彎矩", "moment", "配筋", "rebar", "strength", "箱涵", "culvert", "頂版", "底版", "側牆", "裂縫", "crack"))
            {
                // Shear is tested before cracking, so a row mentioning both is reported as shear.
                if (ContainsAny(lowerText, "剪力", "shear"))
                {
                    physicalReasonPlain = PlainDiagText.RcShearReason(valuePlain);
                    suggestedAction = PlainDiagText.RcShearAction;
                }
                else if (ContainsAny(lowerText, "裂縫", "crack"))
                {
                    physicalReasonPlain = PlainDiagText.RcCrackReason(valuePlain);
                    suggestedAction = PlainDiagText.RcCrackAction;
                }
                else
                {
                    physicalReasonPlain = PlainDiagText.RcMomentReason(valuePlain);
                    suggestedAction = PlainDiagText.RcMomentAction;
                }
            }
            else if (ContainsAny(lowerText, "sliding", "overturning", "bearing", "eccentricity", "擋土牆", "防砂壩", "止滑榫", "偏心", "中央 1/3", "承載力"))
            {
                // Overturning or eccentricity wins over bearing, and bearing wins over sliding,
                // which is the fallback.
                if (ContainsAny(lowerText, "overturning", "傾倒", "偏心", "eccentricity", "中央 1/3"))
                {
                    physicalReasonPlain = PlainDiagText.WallOverturningReason(valuePlain);
                    suggestedAction = PlainDiagText.WallOverturningAction;
                }
                else if (ContainsAny(lowerText, "bearing", "承載力", "應力"))
                {
                    physicalReasonPlain = PlainDiagText.WallBearingReason(valuePlain);
                    suggestedAction = PlainDiagText.WallBearingAction;
                }
                else
                {
                    physicalReasonPlain = PlainDiagText.WallSlidingReason(valuePlain);
                    suggestedAction = PlainDiagText.WallSlidingAction;
                }
            }
            else if (ContainsAny(lowerText, "uplift", "抗浮", "浮力", "揚壓力"))
            {
                physicalReasonPlain = PlainDiagText.UpliftReason(valuePlain);
                suggestedAction = PlainDiagText.UpliftAction;
            }
            else if (ContainsAny(lowerText, "不收斂", "converg", "管網", "溢淹", "surcharge", "flood", "淹水", "出流", "滯洪", "detention"))
            {
                if (ContainsAny(lowerText, "滯洪", "detention", "出流", "削減"))
                {
                    physicalReasonPlain = PlainDiagText.DetentionReason(valuePlain);
                    suggestedAction = PlainDiagText.DetentionAction;
                }
                else
                {
                    physicalReasonPlain = PlainDiagText.NetworkFloodReason(valuePlain);
                    suggestedAction = PlainDiagText.NetworkFloodAction;
                }
            }
            else if (ContainsAny(lowerText, "scour", "沖刷", "pile", "基樁"))
            {
                physicalReasonPlain = PlainDiagText.ScourPileReason(valuePlain);
                suggestedAction = PlainDiagText.ScourPileAction;
            }
            else
            {
                // The generic reason embeds the location label and value, so it is sanitized here
                // and sanitized again when the card is built.
                physicalReasonPlain = SanitizeNoJargon(PlainDiagText.GenericCheckReason(locationLabel, valuePlain));
                suggestedAction = PlainDiagText.GenericCheckAction;
            }

            var ruleNotes = new List<string>();
            // Coach advice applies when its Subject contains "Group｜Item" (full-width bar) or the
            // bare Item. Any "memo" advice is attached to every row card.
            if (precomputedCoach != null && precomputedCoach.Count > 0)
            {
                var itemKey = row.Group + "｜" + row.Item;
                foreach (var ca in precomputedCoach)
                {
                    if (ca.Subject.Contains(itemKey, StringComparison.Ordinal) ||
                        (!string.IsNullOrEmpty(row.Item) && ca.Subject.Contains(row.Item, StringComparison.Ordinal)) ||
                        ca.Kind == "memo")
                    {
                        ruleNotes.Add(PlainDiagText.CoachNote(ca.KindLabel, ca.Title, SanitizeNoJargon(ca.Body)));
                    }
                }
            }

            // Needs workingJson; with null JSON there is no focus point.
            var focusPt = TryExtractWorldFocusPoint(row, workingJson);

            // Id combines the failed-row index and the code. Index 2 with Code "S-01" gives
            // "chk-2-S-01".
            return new PlainDiagnosticCard(
                Id: $"chk-{index}-{row.Code}",
                Severity: "NG",
                LocationAndMember: SanitizeNoJargon(locationLabel),
                PhysicalReasonPlain: SanitizeNoJargon(physicalReasonPlain),
                SuggestedAction: SanitizeNoJargon(suggestedAction),
                RuleCoachNotes: ruleNotes,
                TargetPaths: row.Paths ?? Array.Empty<string>(),
                SourceCheckRow: row,
                CanvasTarget: row.Target,
                WorldFocusPoint: focusPt,
                SourceRawIssue: null,
                SourceCoach: precomputedCoach,
                SourceIndex: index
            );
        }

        /// <summary>
        /// Maps a free-form error message to one fixed card per category, with data paths and an
        /// optional canvas target for navigation.
        /// </summary>
        public static PlainDiagnosticCard TranslateRawIssue(string rawMessage, JsonNode? workingJson = null, IReadOnlyList<CoachAdvice>? precomputedCoach = null)
        {
            // A null message is searched as an empty string and ends in the generic branch.
            var lowerMsg = (rawMessage ?? "").ToLowerInvariant();

            string loc = PlainDiagText.RawIssueDefaultLocation;
            string reason;
            string action;
            var paths = new List<string>();
            string? targetField = null;

            // Both keyword lists must match. A message containing "singular matrix" satisfies
            // both, but one containing only "wall_length" fails the second list and falls through
            // to later branches.
            if (ContainsAny(lowerMsg, "excav", "開挖", "wall_length", "壁體總長", "超過壁", "singular matrix") &&
                ContainsAny(lowerMsg, "excav", "開挖", "壁", "支撐", "embed", "singular"))
            {
                loc = PlainDiagText.RawExcavationLocation;
                reason = PlainDiagText.RawExcavationReason;
                action = PlainDiagText.RawExcavationAction;
                paths.Add("swc.excavations");
            }
            else if (ContainsAny(lowerMsg, "converg", "不收斂", "newton", "jacobian", "courant", "cfl", "nan", "infinity", "管網", "network", "flood2d"))
            {
                loc = PlainDiagText.RawNetworkLocation;
                reason = PlainDiagText.RawNetworkReason;
                action = PlainDiagText.RawNetworkAction;
                paths.Add("flood2d");
                // Fixed canvas target string for this category; only this branch and the slope
                // branch set one.
                targetField = "map:max:主情境";
            }
            else if (ContainsAny(lowerMsg, "逆坡", "覆土", "sewer", "人孔", "invert"))
            {
                loc = PlainDiagText.RawSewerLocation;
                reason = PlainDiagText.RawSewerReason;
                action = PlainDiagText.RawSewerAction;
                paths.Add("swc.sewer_profiles");
            }
            else if (ContainsAny(lowerMsg, "slope", "邊坡", "折線", "非遞增", "地層", "交叉"))
            {
                loc = PlainDiagText.RawSlopeLocation;
                reason = PlainDiagText.RawSlopeReason;
                action = PlainDiagText.RawSlopeAction;
                // Always points at the first slope entry, whichever slope is involved.
                paths.Add("swc.slopes.0");
                targetField = "slope:0";
            }
            else if (ContainsAny(lowerMsg, "剪力", "shear", "配筋", "箱涵", "culvert", "rebar"))
            {
                loc = PlainDiagText.RawRcLocation;
                reason = PlainDiagText.RawRcReason;
                action = PlainDiagText.RawRcAction;
                paths.Add("swc.culverts");
            }
            else
            {
                // Only the generic branch shows the message itself, and it is jargon-stripped
                // first.
                reason = PlainDiagText.RawGenericReason(SanitizeNoJargon(rawMessage));
                action = PlainDiagText.RawGenericAction;
            }

            // Keeps at most three "rule" or "range" advice items, in coach order. Unlike row
            // cards, memos are excluded and subjects are not matched. Null coach gives an empty
            // list.
            var ruleNotes = precomputedCoach?.Where(a => a.Kind == "rule" || a.Kind == "range")
                                            .Take(3)
                                            .Select(a => PlainDiagText.CoachNote(a.KindLabel, a.Title, SanitizeNoJargon(a.Body)))
                                            .ToList()
                            ?? new List<string>();

            // The Id is constant, so a card list holds at most one raw-issue card.
            return new PlainDiagnosticCard(
                Id: "raw-issue-0",
                Severity: "ERROR",
                LocationAndMember: loc,
                PhysicalReasonPlain: SanitizeNoJargon(reason),
                SuggestedAction: SanitizeNoJargon(action),
                RuleCoachNotes: ruleNotes,
                TargetPaths: paths,
                SourceCheckRow: null,
                CanvasTarget: targetField,
                WorldFocusPoint: null,
                SourceRawIssue: rawMessage,
                SourceCoach: precomputedCoach,
                SourceIndex: 0
            );
        }

        /// <summary>
        /// Recomputes only the four text fields in the current language and keeps Id, severity,
        /// paths, canvas target and focus point. Translation runs with null JSON for that reason,
        /// since the focus point is not recomputed.
        /// </summary>
        public static PlainDiagnosticCard Relocalize(PlainDiagnosticCard card)
        {
            PlainDiagnosticCard upd;
            if (card.SourceCheckRow is not null)
            {
                upd = TranslateFailedCheckRow(card.SourceCheckRow, card.SourceIndex, null, card.SourceCoach);
            }
            else if (card.SourceRawIssue is not null)
            {
                upd = TranslateRawIssue(card.SourceRawIssue, null, card.SourceCoach);
            }
            else
            {
                // A card with neither a source row nor a source message cannot be rebuilt and is
                // returned as is.
                return card;
            }

            return card with
            {
                LocationAndMember = upd.LocationAndMember,
                PhysicalReasonPlain = upd.PhysicalReasonPlain,
                SuggestedAction = upd.SuggestedAction,
                RuleCoachNotes = upd.RuleCoachNotes
            };
        }

        /// <summary>
        /// Joins display group, subject and display item with " ｜ ", skipping any that are blank.
        /// </summary>
        private static string BuildLocationLabel(CheckRow row)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(row.DisplayGroup))
            {
                parts.Add(row.DisplayGroup.Trim());
            }

            // The subject is localized through CoreText.Pick before its duplicate test.
            var subject = string.IsNullOrWhiteSpace(row.Subject) ? "" : CoreText.Pick(row.Subject.Trim());
            // Skips the subject when the group already contains it, in either localized or raw
            // form, so labels do not repeat the same name.
            if (subject.Length > 0 && !parts.Any(p => p.Contains(subject, StringComparison.Ordinal) || p.Contains(row.Subject, StringComparison.Ordinal)))
            {
                parts.Add(subject);
            }
            if (!string.IsNullOrWhiteSpace(row.DisplayItem))
            {
                parts.Add(row.DisplayItem.Trim());
            }

            // With no usable parts the label falls back to a generic unnamed-element text.
            return parts.Count > 0 ? string.Join(" ｜ ", parts) : PlainDiagText.UnnamedElement;
        }

        /// <summary>
        /// Prefers a numeric comparison, then the sanitized display detail, then a generic "check
        /// failed" text.
        /// </summary>
        private static string BuildValueComparisonPlain(CheckRow row)
        {
            // Needs both Value and Limit; one of them alone falls through to the detail text.
            if (row.Value.HasValue && row.Limit.HasValue)
            {
                // The unit gets a leading space only when present, so a blank unit adds nothing.
                var unit = string.IsNullOrWhiteSpace(row.Unit) ? "" : " " + row.Unit.Trim();
                return PlainDiagText.ValueComparison(row.Op, row.Value.Value, row.Limit.Value, unit);
            }
            if (!string.IsNullOrWhiteSpace(row.DisplayDetail))
            {
                return SanitizeNoJargon(row.DisplayDetail);
            }
            return PlainDiagText.CheckFailed;
        }

        /// <summary>
        /// Returns the first path that resolves to an object with finite coordinates, or null.
        /// </summary>
        private static Point? TryExtractWorldFocusPoint(CheckRow row, JsonNode? workingJson)
        {
            if (workingJson == null || row.Paths == null) return null;

            foreach (var path in row.Paths)
            {
                var node = NavigateJson(workingJson, path);
                if (node is JsonObject obj)
                {
                    // Within one object "x"/"y" are preferred over "e"/"n"; both keys of a pair
                    // must be present.
                    if (TryNum(obj, "x", out var x) && TryNum(obj, "y", out var y))
                        return new Point(x, y);
                    if (TryNum(obj, "e", out var e) && TryNum(obj, "n", out var n))
                        return new Point(e, n);
                }
            }
            return null;
        }

        /// <summary>
        /// Walks a dotted path where numeric segments index arrays. For example, "swc.slopes.0"
        /// reaches root["swc"]["slopes"][0].
        /// </summary>
        private static JsonNode? NavigateJson(JsonNode root, string path)
        {
            if (root == null || string.IsNullOrWhiteSpace(path)) return null;
            // Empty segments are dropped, so "a..b" resolves like "a.b".
            var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
            JsonNode? current = root;

            foreach (var part in parts)
            {
                if (current is JsonObject obj)
                {
                    // A property that is present but holds JSON null sets current to null, and the
                    // next segment then returns null.
                    if (!obj.TryGetPropertyValue(part, out current)) return null;
                }
                else if (current is JsonArray arr)
                {
                    // A non-numeric, negative or out-of-range index ends the walk with null.
                    if (int.TryParse(part, out var idx) && idx >= 0 && idx < arr.Count)
                    {
                        current = arr[idx];
                    }
                    else return null;
                }
                else return null;
            }
            return current;
        }

        /// <summary>
        /// Succeeds only for a JSON value readable as a finite double; NaN and infinities are
        /// rejected and val stays 0.
        /// </summary>
        private static bool TryNum(JsonObject obj, string key, out double val)
        {
            val = 0;
            if (obj[key] is JsonValue jv && jv.TryGetValue<double>(out var d) && double.IsFinite(d))
            {
                val = d;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True if any non-empty needle appears, compared ordinally and ignoring case. Null or
        /// empty needles are skipped.
        /// </summary>
        private static bool ContainsAny(string haystack, params string[] needles)
        {
            foreach (var n in needles)
            {
                if (!string.IsNullOrEmpty(n) && haystack.Contains(n, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
