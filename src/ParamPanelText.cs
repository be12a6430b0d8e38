/*
 * Builds the parameter panel's localized labels: status badges and their tooltips, default and
 * current lines, row counts, and option captions. String members return the text picked by
 * UiI18n.Pick. ParamText members instead return all three languages together, so callers can keep
 * composing names. AddElement, NumberedElement, NamedEntry and CountedList each wrap every
 * language of a given name separately, keeping the pieces aligned per language.
 */
namespace HydroStudio;

/// <summary>
/// Zh/En/Ja UI strings for the parameter panel's badges, tooltips and choice dropdowns.
/// </summary>
internal static class ParamPanelText
{
    /// <summary>
    /// A compile-time constant that ValueRequired reuses below as its Chinese variant.
    /// </summary>
    public const string ValueRequiredZh = "請輸入數值，或使用還原。";

    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string ValueRequired => P(ValueRequiredZh, "Enter a number, or use Reset.", "数値を入力するか、元に戻してください。");
    public static string Required => P("必填", "Required", "必須");
    public static string DefaultWord => P("預設", "Default", "既定");
    public static string Overridden => P("已覆寫", "Overridden", "上書き");
    public static string SetInFile => P("設定", "Set", "設定");

    public static string DefaultLine(string text) => P($"預設：{text}", $"Default: {text}", $"既定：{text}");
    public static string CurrentLine(string text) => P($"目前：{text}", $"Current: {text}", $"現在：{text}");

    public static string RowCountUnset => P("未填（預設）", "Not set (default)", "未入力（既定）");

    /// <summary>
    /// As with the tree labels, only English distinguishes 1 row from 0 or 2 rows.
    /// </summary>
    public static string RowCount(int n)
    {
        string zh = $"{n} 列";
        string en = $"{n} {(n == 1 ? "row" : "rows")}";
        return P(zh, en, $"{n} 行");
    }

    public static string TsvValueHeader => P("值", "Value", "値");

    /// <summary>
    /// Only the English name passes through LowerFirst, since Chinese has no letter case and
    /// Japanese puts the name before the verb. For example, En "Support" gives "＋ Add support".
    /// "SPT point" stays unchanged because its second letter is uppercase, and names shorter than
    /// two characters or starting with "Horner" keep their capital.
    /// </summary>
    public static string AddElement(ParamText name)
        => P("＋ 新增" + name.Zh, "＋ Add " + LowerFirst(name.En), "＋ " + name.Ja + "を追加");

    // Acronyms and names starting with "Horner" keep their case.
    private static string LowerFirst(string s)
        => s.Length > 1 && char.IsUpper(s[0]) && char.IsLower(s[1]) && !s.StartsWith("Horner", System.StringComparison.Ordinal)
            ? char.ToLowerInvariant(s[0]) + s[1..]
            : s;

    // Choice-dropdown options.
    public static string HintRequiredByChoice => P("必填：所選選項需要此數值", "Required: the selected option needs this value", "必須：選択した項目にこの値が必要です");

    // Badge tooltips.
    public static string ChangedFromNumber(string orig) => P($"已變更（原值 {orig}）", $"Changed (was {orig})", $"変更済み（元の値 {orig}）");
    /// <summary>
    /// Together with ChangedFromNumber and ChangedFromChoice, this covers the three kinds of
    /// earlier value a badge can report: a number, no value, or a dropdown choice.
    /// </summary>
    public static string ChangedFromUnset => P("已變更（原未填）", "Changed (was not set)", "変更済み（元は未入力）");
    public static string ChangedFromChoice(string orig) => P($"已變更（原為{orig}）", $"Changed (was {orig})", $"変更済み（元は{orig}）");
    public static string ChangedUnsaved => P("已變更（尚未儲存）", "Changed (not saved yet)", "変更済み（未保存）");
    public static string FormulaHint(string formula) => P($"公式 = {formula}（改數值將以數值取代公式）", $"Formula = {formula} (entering a number replaces the formula)", $"式 = {formula}（数値を入力すると式が数値に置き換わります）");
    /// <summary>
    /// The tooltip counterpart of ChangedUnsaved; it also names the Ctrl+S shortcut that writes the
    /// file.
    /// </summary>
    public static string TipChangedUnsaved => P("已變更（尚未儲存；Ctrl+S 寫入專案檔）", "Changed (not saved yet; Ctrl+S writes the project file)", "変更済み（未保存。Ctrl+S でプロジェクトファイルに書き込みます）");
    public static string TipInFile => P("專案檔已設定", "Set in the project file", "プロジェクトファイルで設定済み");
    public static string TipAuto => P("未填：由程式自動決定", "Not set: determined automatically by the program", "未入力：プログラムが自動で決定");
    public static string TipDefault => P("未填：採預設值", "Not set: default value used", "未入力：既定値を使用");
    public static string TipFormula(string formula) => P($"參數公式：= {formula}", $"Parameter formula: = {formula}", $"パラメータ式：= {formula}");

    /// <summary>
    /// Each tuple literal converts to ParamText. Unlike the string members, YesNo picks no language
    /// and hands all three back to the caller.
    /// </summary>
    public static ParamText YesNo(bool v)
        => v ? ("是", "Yes", "はい") : ("否", "No", "いいえ");
    public static ParamText DefaultChoice => ("預設", "Default", "既定");
    /// <summary>
    /// Wraps each language of d in its own default label, so En "Yes" becomes "Default (Yes)".
    /// </summary>
    public static ParamText DefaultWith(ParamText d)
        => new($"預設（{d.Zh}）", $"Default ({d.En})", $"既定（{d.Ja}）");

    /// <summary>
    /// Only the English caption also allows commas as separators alongside "、".
    /// </summary>
    public static ParamText UpstreamDitches
        => ("上游溝段（以「、」分隔）", "Upstream ditch segments (separated by “、” or commas)", "上流側の排水路区間（「、」区切り）");
    public static ParamText NumberedElement(ParamText name, int n)
        => new($"{name.Zh} {n}", $"{name.En} {n}", $"{name.Ja} {n}");
    public static ParamText NamedEntry(ParamText name, string key)
        => new($"{name.Zh}「{key}」", $"{name.En} “{key}”", $"{name.Ja}「{key}」");
    public static ParamText CountedList(ParamText name, int n)
        => new($"{name.Zh}（{n}）", $"{name.En} ({n})", $"{name.Ja}（{n}）");
}
