/*
 * Supplies the tuning coach's user-facing text: validation messages for a loaded rule pack, the
 * wording of the four tip kinds, fragments of the check-code catalog table, and the dialog's
 * labels and summaries. Every member hands its three translations to P. Expression-bodied
 * properties run again on each read, so the language in force at that moment decides the text.
 * Parameterized members interpolate caller values, such as a location label `where` or computed
 * numbers, into all three variants before one is chosen.
 */
namespace HydroStudio;

/// <summary>
/// 調參教練對話框的字串，依目前介面語系取出 zh-TW／en-US／ja-JP。
/// 集中於此以便與其餘介面文字一樣可隨語系切換；法則庫本身內容為
/// 「撰寫當下的語系」，此處僅處理程式自身提示。
/// </summary>
internal static class RuleCoachText
{
    /// <summary>
    /// Arguments go to UiI18n.Pick in fixed zh, en, ja order, so every call below must keep that
    /// order or the wrong language shows up.
    /// </summary>
    private static string P(string zh, string en, string ja) { return UiI18n.Pick(zh, en, ja); }

    // ── 檔案驗證訊息 ──

    public static string PackEmpty => P("法則庫內容為空", "The rule pack is empty", "ルールパックの内容が空です");
    public static string PackNeedsName => P("法則庫需填名稱 name", "The rule pack needs a name (name)", "ルールパックには名称 name が必要です");

    /// <summary>
    /// `where` is placed verbatim at the start, so the caller supplies the full location label. The
    /// message names the three selector fields a rule may use.
    /// </summary>
    public static string NoSelector(string where)
        => P($"{where} 需填檢核代號 codes、標準類別 categories 或文字關鍵字 match（至少一項，且不得為空字串）",
             $"{where} needs check codes (codes), standard categories (categories) or text keywords (match): at least one, and no empty strings",
             $"{where} にはチェックコード codes、標準区分 categories、または文字キーワード match が必要です（1 つ以上、空文字列は不可）");

    public static string RuleNoSteps(string where)
        => P($"{where} 需至少一個調整步驟 steps 或禁用手法 forbidden", $"{where} needs at least one adjustment step (steps) or forbidden method (forbidden)", $"{where} には調整手順 steps または禁止手法 forbidden が 1 つ以上必要です");

    public static string RuleIncomplete(string where)
        => P($"{where} 之步驟需填 label；禁用手法需填 label 與 reason", $"Steps in {where} need a label; forbidden methods need a label and a reason", $"{where} の手順には label が、禁止手法には label と reason が必要です");

    /// <summary>
    /// The two accepted directions are spelled out with examples, so the message alone tells the
    /// author which one fits a given quantity.
    /// </summary>
    public static string BandBadOp(string where)
        => P($"{where} 之比較方向 op 需為 ge（計算值須不小於門檻，如安全係數）或 le（計算值須不大於門檻，如偏心距、裂縫寬度、需求容量比）",
             $"The comparison direction op of {where} must be ge (the computed value must not be below the limit, such as a factor of safety) or le (the computed value must not exceed the limit, such as eccentricity, crack width or demand/capacity ratio)",
             $"{where} の比較方向 op は ge（計算値が限界値以上であること。安全率など）または le（計算値が限界値以下であること。偏心距離、ひび割れ幅、需要耐力比など）にしてください");

    public static string BandSignoffPositive(string where)
        => P($"{where} 之個人簽證線 signoff 需為正數", $"The personal sign-off line (signoff) of {where} must be positive", $"{where} の個人承認ライン signoff は正の数にしてください");

    /// <summary>
    /// For ge the computed value must stay at or above the line, so the over-conservative limit
    /// sits above the sign-off line and only `upper` is meaningful.
    /// </summary>
    public static string BandGeUseUpper(string where)
        => P($"{where} 為 ge 方向：過度保守界線請填 upper（高於簽證線），不適用 lower",
             $"{where} is in the ge direction: give the over-conservative limit as upper (above the sign-off line); lower does not apply",
             $"{where} は ge 方向です：過剰に保守的な境界は upper（承認ラインより上）に入力してください。lower は使用できません");

    /// <summary>
    /// Signoff positivity and `upper &gt; signoff` share one message, so the text reads correctly
    /// whichever of the two conditions failed.
    /// </summary>
    public static string BandUpperAboveSignoff(string where)
        => P($"{where} 之個人簽證線 signoff 需為正數，過度保守上限 upper 需大於 signoff", $"The personal sign-off line (signoff) of {where} must be positive, and the over-conservative upper limit (upper) must exceed signoff", $"{where} の個人承認ライン signoff は正の数、過剰に保守的な上限 upper は signoff より大きくしてください");

    /// <summary>
    /// Mirror of the ge case: for le the over-conservative limit lies below the sign-off line, so
    /// only `lower` applies.
    /// </summary>
    public static string BandLeUseLower(string where)
        => P($"{where} 為 le 方向：過度保守界線請填 lower（低於簽證線），不適用 upper",
             $"{where} is in the le direction: give the over-conservative limit as lower (below the sign-off line); upper does not apply",
             $"{where} は le 方向です：過剰に保守的な境界は lower（承認ラインより下）に入力してください。upper は使用できません");

    public static string BandLowerBelowSignoff(string where)
        => P($"{where} 之過度保守下限 lower 需小於個人簽證線 signoff", $"The over-conservative lower limit (lower) of {where} must be below the personal sign-off line (signoff)", $"{where} の過剰に保守的な下限 lower は個人承認ライン signoff より小さくしてください");

    /// <summary>
    /// The message states the reason itself: a text keyword carries no comparison direction, so an
    /// le band needs codes or categories.
    /// </summary>
    public static string BandLeNeedsCodes(string where)
        => P($"{where} 為 le 方向：需以 codes 或 categories 指定（文字關鍵字無法判別比較方向）",
             $"{where} is in the le direction: specify it with codes or categories (text keywords cannot tell the comparison direction)",
             $"{where} は le 方向です：codes または categories で指定してください（文字キーワードでは比較方向を判別できません）");

    /// <summary>
    /// The four range messages cover, in turn, the missing path suffix, missing both bounds,
    /// inverted bounds and a missing reminder text.
    /// </summary>
    public static string RangeNeedsSuffix(string where) => P($"{where} 需填參數路徑結尾 path_suffix", $"{where} needs a parameter path suffix (path_suffix)", $"{where} にはパラメータパスの末尾 path_suffix が必要です");
    public static string RangeNeedsBound(string where) => P($"{where} 需填下限 min 或上限 max", $"{where} needs a lower limit (min) or an upper limit (max)", $"{where} には下限 min または上限 max が必要です");
    public static string RangeMinBelowMax(string where) => P($"{where} 之下限需小於上限", $"The lower limit of {where} must be below the upper limit", $"{where} の下限は上限より小さくしてください");
    public static string RangeNeedsMessage(string where) => P($"{where} 需填提醒文字 message", $"{where} needs a reminder text (message)", $"{where} には注意メッセージ message が必要です");

    /// <summary>
    /// The parenthetical tells the author to omit the field rather than leave an empty entry for an
    /// item that applies to every agency.
    /// </summary>
    public static string EmptyAgency(string where)
        => P($"{where} 之適用審查機關 agencies 不得含空字串（通用者請省略本欄）",
             $"The review agencies (agencies) of {where} must not contain empty strings (omit the field for general items)",
             $"{where} の対象審査機関 agencies に空文字列は使えません（共通の項目ではこの欄を省略してください）");

    // ── 提示文 ──

    public static string KindRule => P("調整順序", "Adjustment order", "調整の順序");
    /// <summary>
    /// These four kind names also appear as the bracketed counts in PackSummary, so renaming one
    /// here leaves the summary wording out of step.
    /// </summary>
    public static string KindBand => P("三線尺規", "Three-line band", "3 本線スケール");
    public static string KindRange => P("合理範圍", "Reasonable range", "妥当な範囲");
    public static string KindMemo => P("審查備忘", "Review memo", "審査メモ");

    /// <summary>
    /// Builds one numbered step line. For example, n=2, label "Widen footing", step "0.1 m" and a
    /// blank note give "2. Widen footing (0.1 m)" in English.
    /// </summary>
    public static string StepLine(int n, string label, string step, string note)
    {
        // A null, empty or whitespace-only step drops the bracket entirely. zh and ja use
        // full-width brackets with no leading space, while en adds a space.
        string a = string.IsNullOrWhiteSpace(step) ? "" : P($"（{step}）", $" ({step})", $"（{step}）");
        // A blank note likewise adds nothing. Otherwise it follows after a colon, full-width in zh
        // and ja.
        string b = string.IsNullOrWhiteSpace(note) ? "" : P($"：{note}", $": {note}", $"：{note}");
        // The label and number are inserted unchecked, so an empty label still yields "2. "
        // followed by any step and note.
        return $"{n}. {label}{a}{b}";
    }

    public static string ForbiddenLine(string label, string reason)
        => P($"✗ 不採用：{label}——{reason}", $"✗ Do not use: {label} — {reason}", $"✗ 採用しない：{label}——{reason}");

    public static string SubjectWithDetail(string group, string item, string detail)
        => P($"{group}｜{item}（{detail}）", $"{group} | {item} ({detail})", $"{group}｜{item}（{detail}）");

    public static string Subject(string group, string item) => P($"{group}｜{item}", $"{group} | {item}", $"{group}｜{item}");

    /// <summary>
    /// The English variant starts with a space, while zh and ja open with a full-width bracket, so
    /// the text can follow a number directly without extra spacing.
    /// </summary>
    public static string RelativeUnit => P("（計算值 ÷ 門檻值）", " (computed ÷ limit)", "（計算値 ÷ 限界値）");

    /// <summary>
    /// The first three grades read in the ge sense (too low, below sign-off, too high for economy).
    /// The next three mirror them for le. Numbers use "0.###", so 1.23456 shows as 1.235 and 1.5 as
    /// 1.5.
    /// </summary>
    public static string BelowLegal(double limit) => P($"低於法定值 {limit:0.###}", $"below the statutory value {limit:0.###}", $"法定値 {limit:0.###} を下回っています");
    public static string BelowSignoff(double limit, double signoff) => P($"符合法定值 {limit:0.###}，但低於個人簽證線 {signoff:0.###}", $"meets the statutory value {limit:0.###} but is below the personal sign-off line {signoff:0.###}", $"法定値 {limit:0.###} は満たしますが、個人承認ライン {signoff:0.###} を下回っています");
    public static string AboveUpper(double upper) => P($"高於過度保守上限 {upper:0.###}，可檢討經濟性", $"above the over-conservative upper limit {upper:0.###}; consider reviewing economy", $"過剰に保守的な上限 {upper:0.###} を上回っています。経済性を検討できます");
    public static string AboveLegalMax(double limit) => P($"超過法定上限 {limit:0.###}", $"exceeds the statutory upper limit {limit:0.###}", $"法定上限 {limit:0.###} を超えています");
    public static string AboveSignoff(double limit, double signoff) => P($"符合法定上限 {limit:0.###}，但超過個人簽證線 {signoff:0.###}", $"meets the statutory upper limit {limit:0.###} but exceeds the personal sign-off line {signoff:0.###}", $"法定上限 {limit:0.###} は満たしますが、個人承認ライン {signoff:0.###} を超えています");
    public static string BelowLower(double lower) => P($"低於過度保守下限 {lower:0.###}，可檢討經濟性", $"below the over-conservative lower limit {lower:0.###}; consider reviewing economy", $"過剰に保守的な下限 {lower:0.###} を下回っています。経済性を検討できます");

    /// <summary>
    /// `unit` is appended directly after the number with no separator, and the grade follows after
    /// a colon.
    /// </summary>
    public static string BandBody(double value, string unit, string grade) => P($"計算值 {value:0.###}{unit}：{grade}", $"Computed {value:0.###}{unit}: {grade}", $"計算値 {value:0.###}{unit}：{grade}");
    /// <summary>
    /// The value uses up to four decimals, one more than the band text. min and max arrive as
    /// strings already formatted.
    /// </summary>
    public static string RangeBody(double value, string min, string max, string message) => P($"現值 {value:0.####} 不在 {min}～{max} 內：{message}", $"Current value {value:0.####} is outside {min}–{max}: {message}", $"現在値 {value:0.####} は {min}～{max} の範囲外です：{message}");

    public static string MemoGeneral => P("通用", "General", "共通");

    // ── 檢核代號一覽 ──

    public static string CatalogHeader => P("檢核代號\t標準類別\t方向\t筆數（不符合）\t例示項目\n", "Check code\tStandard category\tDirection\tRows (failing)\tExample item\n", "チェックコード\t標準区分\t方向\t件数（不適合）\t例示項目\n");
    public static string DirLowerBound => P("ge（下限）", "ge (lower bound)", "ge（下限）");
    public static string DirUpperBound => P("le（上限）", "le (upper bound)", "le（上限）");
    public static string DirSeparator => P("／", " / ", "／");
    /// <summary>
    /// For example, count 12 and failing 3 give "12 (3)" in English, matching the "Rows (failing)"
    /// column title.
    /// </summary>
    public static string CountWithFailing(int count, int failing) => P($"{count}（{failing}）", $"{count} ({failing})", $"{count}（{failing}）");

    // ── 對話框外觀、摘要 ──

    public static string WindowTitle => P("調參教練（個人法則庫）", "Tuning Coach (Personal Rule Pack)", "調整コーチ（個人ルールパック）");

    /// <summary>
    /// Column titles for the tip list, in display order: kind, topic, subject, advice.
    /// </summary>
    public static string ColKind => P("類別", "Kind", "種別");
    public static string ColTopic => P("主題", "Topic", "テーマ");
    public static string ColSubject => P("對象", "Subject", "対象");
    public static string ColAdvice => P("建議或提醒", "Advice or reminder", "助言・注意");

    public static string AnyAgency => P("（不指定機關：僅套用通用規則）", "(no agency: apply general rules only)", "（機関を指定しない：共通ルールのみ適用）");
    public static string AgencyTip => P("審查機關：法則庫內標示機關之規則，僅於此處選定該機關時套用；可自行輸入機關名稱",
                                        "Review agency: rules tagged with an agency in the rule pack apply only when that agency is selected here; you can also type an agency name",
                                        "審査機関：ルールパックで機関を指定したルールは、ここでその機関を選択したときだけ適用します。機関名を直接入力することもできます");
    /// <summary>
    /// The closing reference quotes the catalog button's wording in each language, so renaming
    /// CodeListButton requires the same change here.
    /// </summary>
    public static string StatutoryOnly => P(
        "法定原版：未載入法則庫，僅依法規檢核。法則庫為資深技師自行撰寫之內控規則（*.hyrules.json），本程式不內建任何內控數值。規則以檢核代號或標準類別比對（與介面語系無關），代號可由「目前檢核代號一覽」查得。",
        "Statutory baseline: no rule pack loaded, checks follow the regulations only. A rule pack is a set of internal rules written by senior engineers (*.hyrules.json); this program has no built-in internal values. Rules match by check code or standard category (independent of the interface language); codes are listed under \"Current check codes\".",
        "法定の原版：ルールパックを読み込んでいないため、法令による照査のみ行います。ルールパックはベテラン技師が独自に作成する社内ルール（*.hyrules.json）で、本プログラムには社内基準値を内蔵していません。ルールはチェックコードまたは標準区分で照合します（表示言語に依存しません）。コードは「現在のチェックコード一覧」で確認できます。");
    /// <summary>
    /// `version` follows `name` with no separator, so any spacing or prefix has to come with the
    /// argument. `total` is printed as given and not compared with the four per-kind counts.
    /// </summary>
    public static string PackSummary(string name, string version, string author, int failing, int total, int rules, int bands, int ranges, int memos)
        => P($"法則庫「{name}」{version}（{author}）：不合格檢核 {failing} 列；提示 {total} 則（調整順序 {rules}、三線尺規 {bands}、合理範圍 {ranges}、審查備忘 {memos}）。提示為該法則庫作者之內控經驗，不取代法規檢核。",
             $"Rule pack \"{name}\"{version} ({author}): {failing} failing check row(s); {total} tip(s) ({rules} adjustment order, {bands} three-line band, {ranges} reasonable range, {memos} review memo). Tips reflect the rule pack author's internal experience and do not replace regulatory checks.",
             $"ルールパック「{name}」{version}（{author}）：不適合の照査 {failing} 行、ヒント {total} 件（調整の順序 {rules}、3 本線スケール {bands}、妥当な範囲 {ranges}、審査メモ {memos}）。ヒントはルールパック作成者の社内経験であり、法令照査に代わるものではありません。");
    /// <summary>
    /// It begins with a full-width space in zh and ja and two spaces in en, which separate it from
    /// whatever text precedes it.
    /// </summary>
    public static string AgencyNotSelected(int skipped) => P($"　審查機關：未指定（標示機關之規則 {skipped} 則不套用）。", $"  Review agency: not selected ({skipped} agency-specific rule(s) not applied).", $"　審査機関：未指定（機関指定のルール {skipped} 件は適用しません）。");
    /// <summary>
    /// With skipped at zero or below, the count clause disappears. For example, skipped 0 gives
    /// "Review agency: X.", while 3 adds "(3 rule(s) for other agencies not applied)".
    /// </summary>
    public static string AgencySelected(string agency, int skipped)
        => skipped <= 0
            ? P($"　審查機關：{agency}。", $"  Review agency: {agency}.", $"　審査機関：{agency}。")
            : P($"　審查機關：{agency}（其他機關之規則 {skipped} 則不套用）。", $"  Review agency: {agency} ({skipped} rule(s) for other agencies not applied).", $"　審査機関：{agency}（他の機関のルール {skipped} 件は適用しません）。");
    /// <summary>
    /// The error text is concatenated untranslated after the localized prefix.
    /// </summary>
    public static string LoadFailed(string error) => P("✗ 法則庫讀取失敗：" + error, "✗ Failed to read the rule pack: " + error, "✗ ルールパックの読み込みに失敗しました：" + error);

    public static string LoadButton => P("載入法則庫…", "Load rule pack…", "ルールパックを読み込む…");
    /// <summary>
    /// Uses the file-dialog filter format of description|pattern pairs. Only the descriptions are
    /// translated, and the patterns stay identical in every language.
    /// </summary>
    public static string PackFilter => P("調參法則庫 (*.hyrules.json)|*.hyrules.json|JSON (*.json)|*.json", "Tuning rule pack (*.hyrules.json)|*.hyrules.json|JSON (*.json)|*.json", "調整ルールパック (*.hyrules.json)|*.hyrules.json|JSON (*.json)|*.json");
    public static string PackDialogTitle => P("選取法則庫", "Select a Rule Pack", "ルールパックを選択");
    public static string StatutoryButton => P("法定原版（不套用法則庫）", "Statutory baseline (no rule pack)", "法定の原版（ルールパックを適用しない）");
    public static string RefreshButton => P("重新整理", "Refresh", "最新の情報に更新");
    public static string CodeListButton => P("目前檢核代號一覽", "Current check codes", "現在のチェックコード一覧");
    public static string CodeListTitle => P("目前檢核代號一覽（撰寫法則庫用）", "Current Check Codes (for writing rule packs)", "現在のチェックコード一覧（ルールパック作成用）");
    public static string NoChecksYet => P("尚無檢核列：請先執行計算。", "No check rows yet: run a calculation first.", "照査行がまだありません：先に計算を実行してください。");
    // ── 調參教練視窗（OnRuleCoach）之清單標頭 ──

    public static string NoRules => P("目前參數與工具無相符之法則庫規則（或尚未載入法則庫）。", "No rule-pack rules match the current parameters and tool (or no rule pack is loaded).", "現在のパラメータとツールに該当するルールパックのルールはありません（またはルールパックが未読み込みです）。");
    /// <summary>
    /// `agency` must not be null because its Length is read. An empty string falls back to the
    /// localized "not selected". `backend` is the value shown as the pack name.
    /// </summary>
    public static string HitHeader(string agency, string backend, int count)
        => P($"法則庫「{backend}」；審查機關：{(agency.Length > 0 ? agency : "未指定")}；相符 {count} 則。",
             $"Rule pack \"{backend}\"; review agency: {(agency.Length > 0 ? agency : "not selected")}; {count} match(es).",
             $"ルールパック「{backend}」；審査機関：{(agency.Length > 0 ? agency : "未指定")}；該当 {count} 件。");
    public static string AllAgencies => P("全部機關", "All agencies", "全機関");
    public static string NoAgencyRules(string label) => P($"法則庫中無「{label}」之規則（或尚未載入法則庫）。", $"The rule pack has no rules for \"{label}\" (or no rule pack is loaded).", $"ルールパックに「{label}」のルールはありません（またはルールパックが未読み込みです）。");
    public static string AgencyListHeader(string label, int count) => P($"「{label}」之規則 {count} 則（含通用規則）。", $"{count} rule(s) for \"{label}\" (general rules included).", $"「{label}」のルール {count} 件（共通ルールを含む）。");
    public static string BandLimits(double signoff, double? soft)
        => P($"個人簽證線 {signoff:0.###}" + (soft is { } s ? $"；過度保守界線 {s:0.###}" : ""),
             $"Personal sign-off line {signoff:0.###}" + (soft is { } s2 ? $"; over-conservative limit {s2:0.###}" : ""),
             $"個人承認ライン {signoff:0.###}" + (soft is { } s3 ? $"；過剰に保守的な境界 {s3:0.###}" : ""));
    /// <summary>
    /// min and max come as preformatted strings. en uses an en dash, while zh and ja use a
    /// full-width tilde.
    /// </summary>
    public static string RangeLimits(string min, string max, string message) => P($"{min}～{max}：{message}", $"{min}–{max}: {message}", $"{min}～{max}：{message}");
    public static string AgencyLabel => P("審查機關：", "Review agency:", "審査機関：");
}
