/*
 * Assembles the user-facing feedback, tooltip, menu-header and undo-label strings shared by the
 * parameter quick reference and the expression calculator. Each public method builds a Traditional
 * Chinese, an English and a Japanese version and hands all three to UiI18n.Pick through P, which
 * returns the one to show. Values are only formatted here, never recomputed, and UnitSuffix drops
 * the leading space when the unit is empty.
 */
namespace HydroStudio;

/// <summary>
/// 「參數速查 / 表達式計算器」相關使用者可見文字的三語組裝。
/// 這批字串由「參數速查」與「表達式計算器」共用（含「一鍵整組帶入」與回饋訊息），透過 UiI18n.Pick 組出
/// 繁中 / 英文 / 日文版本；僅組字串，不重算任何數值。
/// </summary>
internal static class QuickRefText
{
    /// <summary>依 UiI18n.Pick 從 zh/en/ja 三段字串中選出目前語言的版本。</summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>顯示用單位尾字：單位為空字串時不加。</summary>
    private static string UnitSuffix(string unit) => unit.Length > 0 ? " " + unit : "";

    /// <summary>「已計算並帶入 …」回饋（lbl 由呼叫端給，數值以 0.###### 格式化）。</summary>
    public static string ExpressionApplied(string label, double shown, string unit)
        => P($"已計算並帶入 {label} = {shown:0.######}{UnitSuffix(unit)}",
             $"Calculated and entered {label} = {shown:0.######}{UnitSuffix(unit)}",
             $"計算して入力しました：{label} = {shown:0.######}{UnitSuffix(unit)}");

    /// <summary>欄位下拉的提示（選項備註 + 「\n依據：…」/ English/日本語 對應詞）。</summary>
    public static string OptionTip(string note, string source)
        => P(note + "\n依據：" + source,
             note + "\nSource: " + source,
             note + "\n根拠：" + source);

    /// <summary>下拉右鍵選單「僅帶入此欄（標籤 = 值）」標頭。</summary>
    public static string ApplyThisFieldOnly(string label, string value)
        => P($"僅帶入此欄（{label} = {value}）",
             $"Apply to this field only ({label} = {value})",
             $"この欄にのみ入力（{label} = {value}）");

    /// <summary>下拉右鍵選單「一鍵整組帶入（count 欄）」標頭。</summary>
    public static string ApplyWholeSoilGroup(int count)
        => P($"⚡ 一鍵整組帶入同層土壤參數（共 {count} 欄）",
             $"⚡ Apply the whole set to this layer's soil parameters ({count} fields)",
             $"⚡ 同じ層の土質パラメータを一括入力（計 {count} 欄）");

    /// <summary>整組帶入 Undo 標籤（帶原選項標籤）。</summary>
    public static string UndoLabel(string optionLabel)
        => P("速查帶入：" + optionLabel,
             "Quick reference: " + optionLabel,
             "早見表から入力：" + optionLabel);

    /// <summary>「已帶入參考值 …」回饋。wholeGroup=true 為整組帶入訊息（不含數值）。</summary>
    public static string Applied(string optionLabel, bool wholeGroup, double shown, string unit, string source)
    {
        // A single-field apply shows the value with at most four decimals and trailing zeros
        // dropped, so 18.50000 becomes 18.5 and 0.123456 becomes 0.1235. ExpressionApplied uses
        // six decimals instead, so the two messages can show the same number differently.
        if (!wholeGroup)
            return P($"已帶入參考值「{optionLabel}」（{shown:0.####}{UnitSuffix(unit)}） — 依據：{source}",
                     $"Applied reference value \"{optionLabel}\" ({shown:0.####}{UnitSuffix(unit)}) — Source: {source}",
                     $"参考値「{optionLabel}」を入力しました（{shown:0.####}{UnitSuffix(unit)}） — 根拠：{source}");
        // A whole-group apply fills several fields, so shown and unit are ignored and only the
        // option label and source are quoted.
        return P("已帶入參考值「" + optionLabel + "」（已整組帶入同層土壤參數） — 依據：" + source,
                 "Applied reference value \"" + optionLabel + "\" (to the whole set of this layer's soil parameters) — Source: " + source,
                 "参考値「" + optionLabel + "」を入力しました（同じ層の土質パラメータを一括入力） — 根拠：" + source);
    }
}
