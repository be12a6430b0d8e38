/*
 * Provides the localized strings for the retaining-wall foreign code comparison: the
 * parameter-list row and its note, the write and undo messages, and the selection dialog. Each
 * member returns the result of UiI18n.Pick over a Chinese, English and Japanese variant, rebuilt
 * on every access. Counts, error text and code values from the caller are spliced in unchanged.
 */
namespace HydroStudio;

// Retaining-wall foreign code comparison (params.comparison.codes): reference-only rows beside the Taiwan verdicts;
// partial factor codes are listed but not compared.
internal static class IntlCompareText
{
    /// <summary>
    /// Same three-variant helper as in the CAD layer texts; the argument order is Chinese, English,
    /// Japanese, and a swap would go unnoticed at compile time because all three are strings.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // Params row action (Params list)
    public static string ActionLabel(int count) =>
        P($"國外規範對照（參考，非臺灣法規）：已選 {count} 項", $"Foreign code comparison (reference only, not Taiwan regulations): {count} selected", $"海外基準との比較（参考、台湾法令ではありません）：{count} 件選択");
    /// <summary>
    /// Every variant ends with an ellipsis, the same convention as CadLayerText.ActionButton.
    /// </summary>
    public static string ActionButton =>
        P("選擇規範…", "Choose codes…", "基準を選択…");
    // Under ActionLabel: what the comparison does
    public static string ActionNote =>
        P("擋土牆以所選國外規範之安全係數／偏心限值並列對照（計算書「擋土牆國外規範對照」表、檢核頁參考列）；臺灣法規之判定不變。",
          "Retaining walls are compared side by side with the factors of safety and eccentricity limits of the selected foreign codes (the \"Retaining wall foreign code comparison\" table in the calculation report and reference rows on the Checks page). Verdicts under Taiwan regulations are unchanged.",
          "選択した海外基準の安全率・偏心限界値と擁壁を並べて比較します（計算書の「擁壁 海外基準比較」表、照査ページの参考行）。台湾法令による判定は変わりません。");

    // Write failed
    public static string WriteFailed(string error) =>
        P("寫入國外規範對照失敗：" + error, "Failed to write the foreign code comparison: " + error, "海外基準比較の書き込みに失敗しました：" + error);

    // Undo description
    public static string UndoStep(int count) =>
        P($"國外規範對照（{count} 項）", $"Foreign code comparison ({count})", $"海外基準比較（{count} 件）");

    // Written
    public static string Written(int count) =>
        P($"已設定國外規範對照 {count} 項（參考，非臺灣法規；F5 重算後見計算書與檢核頁參考列）",
          $"Foreign code comparison set to {count} code(s) (reference only, not Taiwan regulations; press F5 to recalculate, then see the calculation report and the reference rows on the Checks page)",
          $"海外基準比較を {count} 件設定しました（参考、台湾法令ではありません。F5 で再計算後、計算書と照査ページの参考行を確認してください）");

    // Dialog
    public static string DialogTitle =>
        P("擋土牆國外規範對照（參考，非臺灣法規）", "Retaining Wall Foreign Code Comparison (reference only, not Taiwan regulations)", "擁壁の海外基準比較（参考、台湾法令ではありません）");

    // Dialog intro; call out the calculation scope (retaining walls, partial factor rows excluded)
    public static string DialogIntro =>
        P("勾選之規範以其安全係數／偏心限值並列對照擋土牆（計算書附表、檢核頁參考列）；分項係數法者僅列不對照說明。臺灣法規之判定不受影響。",
          "Retaining walls are compared side by side with the factors of safety and eccentricity limits of the checked codes (calculation report appendix table and reference rows on the Checks page). Partial factor codes are only listed with a note that they are not compared. Verdicts under Taiwan regulations are not affected.",
          "チェックした基準の安全率・偏心限界値と擁壁を並べて比較します（計算書の付表、照査ページの参考行）。部分係数法の基準は比較しない旨のみ記載します。台湾法令による判定には影響しません。");

    // Code checkbox label (value first)
    public static string ChoiceLabel(string value, string label) =>
        P(value + "：" + label, value + ": " + label, value + "：" + label);
    /// <summary>
    /// These button texts repeat CadLayerText's WriteButton and CancelButton word for word; each
    /// class holds its own copy, so editing one leaves the other unchanged.
    /// </summary>
    public static string WriteButton =>
        P("寫入", "Apply", "書き込む");
    public static string CancelButton =>
        P("取消", "Cancel", "キャンセル");
}
